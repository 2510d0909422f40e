using GunPowdered.Core;
using GunPowdered.Configuration;
using GunPowdered.Features.MobileCannon.Domain;
using GunPowdered.Features.MobileCannon.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.MobileCannon.Infrastructure
{
    /// <summary>
    /// Elevation for the Mobile Cannon: turning the crank raises or lowers the barrel and its bands, turns
    /// the crank and lowers the elevation screw.
    /// The owner writes the pitch into the cannon's ZDO (KeyPitch); every peer reads the same float and
    /// draws the same pose on the parts of the gp_model child.
    /// </summary>
    internal sealed class MobileCannonAim : MonoBehaviour
    {
        /// <summary>The cannon's pitch in its ZDO (deg).</summary>
        internal const string KeyPitch = "gp_mc_pitch";

        /// <summary>
        /// Sent to everybody, but only the owner acts on it.
        /// </summary>
        internal const string RpcTurn = "GP_MC_Turn";

        // the model's moving children
        private const string Barrel = "cannon_barrel";
        private const string Bands = "cannon_bands";
        private const string Crank = "elevation_crank";
        private const string Screw = "elevation_screw";

        private ZNetView _nview;
        private Transform _barrel;
        private Transform _bands;
        private Transform _crank;
        private Transform _screw;

        // piece-local rest poses
        private Quaternion _barrelRest;
        private Quaternion _bandsRest;
        private Quaternion _crankRest;
        private Vector3 _screwRest;

        /// <summary>The cannon's pitch - deg, nose up positive; 0 when there is no ZDO.</summary>
        internal float Pitch
        {
            get => _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetFloat(KeyPitch, 0f)
                : 0f;
        }

        /// <summary>The barrel child.</summary>
        internal Transform BarrelPart => _barrel;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();

            var model = transform.Find("gp_model");
            if (model != null)
            {
                _barrel = model.Find(Barrel);
                _bands = model.Find(Bands);
                _crank = model.Find(Crank);
                _screw = model.Find(Screw);
            }
            // Rest poses are taken before LateUpdate first applies a pitch, so each frame sets
            // rest times raise instead of piling rotations up.
            if (_barrel != null) _barrelRest = _barrel.localRotation;
            if (_bands != null) _bandsRest = _bands.localRotation;
            if (_crank != null) _crankRest = _crank.localRotation;
            if (_screw != null) _screwRest = _screw.localPosition;

            // The turn RPC is registered only when the view has a ZDO; otherwise turns sent to it
            // are lost.
            if (_nview != null && _nview.GetZDO() != null)
                _nview.Register<int>(RpcTurn, RPC_Turn);

            AddCrankHandle();

            ModLog.Verbose($"MobileCannonAim: {name} parts barrel {_barrel != null} crank {_crank != null} screw {_screw != null}");
        }

        /// <summary>
        /// The crank handle's collider - a box at the crank, found through the player's hover object
        /// (MobileCannonCrank.Hovered).
        /// </summary>
        private void AddCrankHandle()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("MobileCannonAim.AddCrankHandle()");
            // No crank means no handle, and an existing handle is not added twice.
            if (_crank == null || transform.Find(MobileCannonCrank.ObjectName) != null) return;

            var handle = new GameObject(MobileCannonCrank.ObjectName) { layer = gameObject.layer };
            // Child of the cannon, not of the crank, placed at the crank's pose. The crank's spin
            // in LateUpdate therefore does not carry the collider round.
            handle.transform.SetParent(transform, false);
            handle.transform.position = _crank.position;
            handle.transform.rotation = _crank.rotation;
            var collider = handle.AddComponent<BoxCollider>();
            collider.size = new Vector3(0.45f, 0.3f, 0.3f);
            collider.center = new Vector3(-0.15f, -0.05f, 0f);
            handle.AddComponent<MobileCannonCrank>().Aim = this;
        }

        /// <summary>Raises or lowers the barrel - the turn is sent to everybody, and the owner writes the new pitch.</summary>
        internal bool Turn(int notches)
        {
            if (RuleLog.Due("MobileCannonAim.Turn", 2.0))
                ModLog.Every("MobileCannonAim.Turn", 2.0, $"MobileCannonAim.Turn(notches={RuleLog.Shown(notches)})");

            // Zero notches or an invalid view send nothing and return false.
            if (notches == 0 || _nview == null || !_nview.IsValid())
                return false;
            _nview.InvokeRPC(ZNetView.Everybody, RpcTurn, notches);
            if (RuleLog.Due("MobileCannonAim.Turn:71", 2.0))
                ModLog.Every("MobileCannonAim.Turn:71", 2.0, $"MobileCannonAim.Turn: returns true (line 71)");
            return true;
        }

        private void RPC_Turn(long sender, int notches)
        {
            if (!_nview.IsOwner())
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose($"MobileCannonAim.RPC_Turn: returns because !_nview.IsOwner() (line 76)");
                return;
            }

            // Only the owner reads and writes, so turns from several players apply one after
            // another to the latest stored pitch.
            float was = Pitch;
            float pitch = MobileCannonAimRules.Turn(
                was,
                notches,
                ModSettings.MobileCannonPitchStep.Value,
                ModSettings.MobileCannonMinPitch.Value,
                ModSettings.MobileCannonMaxPitch.Value);

            // Peers pick the new pitch up from the ZDO in their next LateUpdate; nothing else is
            // sent to them.
            _nview.GetZDO().Set(KeyPitch, pitch);
            ModLog.Decision(
                "mobile cannon crank",
                pitch.ToString("0.0") + " deg",
                "was " + was.ToString("0.0") + ", " + notches + " notch(es) from " + sender);
        }

        /// <summary>Reads the float every frame so every peer draws the same angle.</summary>
        private void LateUpdate()
        {
            float pitch = Pitch;
            // A negative X angle lifts the +Z nose in Unity, so a positive pitch raises the
            // barrel.
            var raise = Quaternion.Euler(-pitch, 0f, 0f);

            if (_barrel != null)
                _barrel.localRotation = _barrelRest * raise;
            if (_bands != null)
                _bands.localRotation = _bandsRest * raise;
            if (_crank != null)
                _crank.localRotation = _crankRest * Quaternion.Euler(MobileCannonAimRules.CrankAngle(pitch), 0f, 0f);
            if (_screw != null)
                _screw.localPosition = _screwRest - Vector3.up * MobileCannonAimRules.ScrewDrop(pitch);

            ModLog.Every("mobilecannon-aim-" + GetInstanceID(), 10.0,
                $"MobileCannonAim: {name} barrel at {pitch:0.0} deg, crank " +
                $"{MobileCannonAimRules.CrankAngle(pitch):0} deg");
        }
    }
}
