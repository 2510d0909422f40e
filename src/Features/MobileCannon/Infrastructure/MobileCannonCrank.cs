/*
 * Gives the cannon's elevation crank a hover target. Its hover text shows the current pitch from
 * MobileCannonAim and the keys to turn it, and while the local player looks at this crank its
 * Update turns D-pad presses into notches passed to Aim.Turn. Aim is set by MobileCannonAim when
 * it builds the handle. The first crank to wake claims the D-pad up and down bindings, on the
 * condition that some crank is hovered. Hovered is the one test shared by that claim and each
 * crank's Update.
 */
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.MobileCannon.Infrastructure
{
    /// <summary>
    /// The handle on the elevation crank - its hover text shows the barrel's pitch, and while the player
    /// looks at it the claimed D-pad up and down (KyPadMask) turn the cannon a notch per press.
    /// Looked-at is Player.GetHoverObject -> GetComponent.
    /// </summary>
    internal sealed class MobileCannonCrank : MonoBehaviour, Hoverable
    {
        /// <summary>The name of the handle object MobileCannonAim adds.</summary>
        internal const string ObjectName = "gp_crank_handle";

        // the D-pad bindings the crank claims
        internal const string PadUp = "JoyDPadUp";
        internal const string PadDown = "JoyDPadDown";

        /// <summary>
        /// Shared by all cranks and set only when both claims succeed, so a later crank tries again
        /// if either failed.
        /// </summary>
        private static bool _padClaimed;

        internal MobileCannonAim Aim
        {
            get;
            set;
        }

        public string GetHoverName()
        {
            return "Elevation crank";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // Shows "?" for the pitch until Aim is set.
            return "Elevation crank: " +
                (Aim != null ? Aim.Pitch.ToString("0") : "?") +
                " deg\n[<color=yellow><b>" + TurnKeys() + "</b></color>] Raise / lower the barrel";
        }

        private static string TurnKeys()
        {
            // Bound key names need an active gamepad and Localization; otherwise the hint names
            // the mouse wheel.
            bool pad = ZInput.IsGamepadActive() && Localization.instance != null;
            var keys = pad ? Localization.instance.GetBoundKeyString(PadUp, true) + " " + Localization.instance.GetBoundKeyString(PadDown, true) : "Mouse wheel";
            if (RuleLog.Due("MobileCannonCrank.TurnKeys", 2.0))
                ModLog.Every("MobileCannonCrank.TurnKeys", 2.0, $"MobileCannonCrank.TurnKeys: returns '{keys}' (gamepad {pad})");
            return keys;
        }

        /// <summary>When set, Hovered returns it first.</summary>
        internal static MobileCannonCrank TestHover
        {
            get;
            set;
        }

        private void Awake()
        {
            if (RuleLog.Due("MobileCannonCrank.Awake", 2.0))
                ModLog.Every("MobileCannonCrank.Awake", 2.0, "MobileCannonCrank.Awake()");
            // The claim is made once for all cranks, not once per handle.
            if (_padClaimed)
            {
                if (RuleLog.Due("MobileCannonCrank.Awake:claimed", 5.0))
                    ModLog.Every("MobileCannonCrank.Awake:claimed", 5.0, "MobileCannonCrank.Awake: the D-pad claim is already there");
                return;
            }
            // Each binding is claimed while any crank is looked at, not just this one.
            var up = KyPadMask.Add(PadUp, () => Hovered() != null, "the player looks at a Mobile Cannon crank");
            var down = KyPadMask.Add(PadDown, () => Hovered() != null, "the player looks at a Mobile Cannon crank");
            _padClaimed = up && down;
            ModLog.Verbose($"MobileCannonCrank: D-pad claimed for the crank (up {up}, down {down})");
        }

        private void Update()
        {
            // Only the looked-at crank reacts, so several cannons in view do not all turn on one
            // press.
            if (Aim == null || Hovered() != this)
            {
                if (RuleLog.Due("MobileCannonCrank.Update:idle", 5.0))
                    ModLog.Every("MobileCannonCrank.Update:idle", 5.0, "MobileCannonCrank.Update: not looked at - nothing");
                return;
            }
            int notches = MobileCannonAimRules.PadNotches(KyPadMask.RealDown(PadUp), KyPadMask.RealDown(PadDown));
            if (notches == 0)
            {
                if (RuleLog.Due("MobileCannonCrank.Update:none", 2.0))
                    ModLog.Every("MobileCannonCrank.Update:none", 2.0, "MobileCannonCrank.Update: no D-pad press");
                return;
            }
            // Turn returns false for zero notches or an invalid view; the owner applies the change
            // in RPC_Turn.
            bool sent = Aim.Turn(notches);
            ModLog.Info($"MobileCannonCrank: D-pad {(notches > 0 ? "up" : "down")} -> {notches} notch, sent {sent}, pitch {Aim.Pitch:0.0}");
        }

        /// <summary>The crank the player is looking at, or null.</summary>
        internal static MobileCannonCrank Hovered()
        {
            if (RuleLog.Due("MobileCannonCrank.Hovered", 2.0))
                ModLog.Every("MobileCannonCrank.Hovered", 2.0, $"MobileCannonCrank.Hovered()");
            var player = Player.m_localPlayer;
            // A test crank set here is returned first, even with no local player.
            if (TestHover != null)
            {
                if (RuleLog.Due("MobileCannonCrank.Hovered:test", 2.0))
                    ModLog.Every("MobileCannonCrank.Hovered:test", 2.0, "MobileCannonCrank.Hovered: returns the test crank");
                return TestHover;
            }
            // Null when there is no local player, nothing is hovered, or the hovered object has no
            // crank.
            var o = player != null ? player.GetHoverObject() : null;
            var hovered = o != null ? o.GetComponent<MobileCannonCrank>() : null;
            if (RuleLog.Due("MobileCannonCrank.Hovered:26", 2.0))
                ModLog.Every("MobileCannonCrank.Hovered:26", 2.0, $"MobileCannonCrank.Hovered: returns {hovered} (line 26)");
            return hovered;
        }
    }
}
