/*
 * Keeps one placed flag per cave spot in the networked object's ZDO so that only one peer fills
 * that spot. A peer calls Request, which sends a claim RPC. OnClaim does work only on the owning
 * peer: it checks and sets the flag in one step, then replies to the asker alone. The asker's
 * OnClaimed runs the stored callback. Placed reads the same flag directly, and Awake must find a
 * valid ZNetView before either RPC is registered.
 */
using System;
using KydlCore.Common;
using UnityEngine;
using GunPowdered.Core;

namespace GunPowdered.Features.Guano.Infrastructure
{
    /// <summary>
    ///     Lets the peer that owns a cave spot decide whether a proxy was already placed there, so that two peers
    ///     do not both fill the same spot.
    /// </summary>
    internal sealed class CaveClaim : MonoBehaviour
    {
        /// <summary>
        /// ZDO key of the placed flag. Placed reads it, and OnClaim is the only code here that sets
        /// it.
        /// </summary>
        internal const string KeyPlaced = "gp_guano_placed";
        private const string RpcClaim = "GP_CaveClaim";
        private const string RpcClaimed = "GP_CaveClaimed";

        private ZNetView _nview;
        /// <summary>
        /// Holds the callback of the one pending request. A second Request before the answer
        /// replaces it, so only the latest caller hears back.
        /// </summary>
        private Action<bool> _onAnswer;

        private void Awake()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CaveClaim.Awake()");
            _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid())
            {
                if (RuleLog.IsOn()) ModLog.Verbose("CaveClaim.Awake: returns because _nview == null || !_nview.IsValid() (line 25)");
                return;
            }

            _nview.Register(RpcClaim, new Action<long>(OnClaim));
            _nview.Register<bool>(RpcClaimed, new Action<long, bool>(OnClaimed));
        }

        /// <summary>True once the owning peer has recorded a proxy in this spot.</summary>
        internal bool Placed
        {
            get { return _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(KeyPlaced, false); }
        }

        /// <summary>Asks the owner; <paramref name="onAnswer" /> runs with whether the claim was granted.</summary>
        internal bool Request(Action<bool> onAnswer)
        {
            if (_nview == null || !_nview.IsValid())
            {
                // In this branch the view is missing or invalid, so the result is always false,
                // nothing is sent and onAnswer never runs.
                bool answer = _nview != null && _nview.IsValid();
                if (RuleLog.Due("CaveClaim.Request:36", 2)) ModLog.Every("CaveClaim.Request:36", 2, "CaveClaim.Request: returns " + answer + " because _nview == null || !_nview.IsValid() (line 36)");
                return answer;
            }

            _onAnswer = onAnswer;
            // Sent without a target peer. OnClaim ignores it on any peer that is not the owner.
            _nview.InvokeRPC(RpcClaim, new object[0]);
            ModLog.Verbose("CaveClaim: asked the owner of " + name + " (owner is me " + _nview.IsOwner() + ")");
            return _nview.IsValid();
        }

        private void OnClaim(long sender)
        {
            if (!_nview.IsOwner())
            {
                if (RuleLog.IsOn()) ModLog.Verbose("CaveClaim.OnClaim: returns because !_nview.IsOwner() (line 46)");
                return;
            }

            ZDO zdo = _nview.GetZDO();
            // The test and the set run together on the owner. If two claims reach a fresh spot,
            // the first sees false and is granted, and the second sees true and is refused.
            bool granted = !zdo.GetBool(KeyPlaced, false);
            if (granted)
                zdo.Set(KeyPlaced, true);
            ModLog.Decision("cave claim", granted ? "granted" : "refused, already filled", "asked by " + sender + ", cave proxy at " + transform.position.ToString("0"));
            // The reply goes only to the asking peer, so no other peer's pending callback is run.
            _nview.InvokeRPC(sender, RpcClaimed, new object[] { granted });
        }

        private void OnClaimed(long sender, bool granted)
        {
            ModLog.Verbose("CaveClaim: answer from " + sender + ": " + (granted ? "granted" : "refused"));
            Action<bool> callback = _onAnswer;
            // The field is cleared before the callback runs, so a repeated answer finds null and
            // does nothing.
            _onAnswer = null;
            if (callback == null)
                return;

            callback(granted);
        }
    }
}
