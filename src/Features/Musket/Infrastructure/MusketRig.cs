/*
 * Rewrites a character's humanoid arm, finger and spine muscles in LateUpdate, after the game's
 * animator has posed the body, and then places the musket model and its ramrod under the
 * right-hand attach point. Each frame it first finds the held model. It then syncs the raised
 * state and the current action through ZDO keys, where the owner writes and simulated copies read.
 * Next it advances a carry weight and decides whether the game keeps its own pose. Otherwise it
 * writes a HumanPose, restores the hips and shoulders, pitches the chest, bends the right arm out
 * by two-bone IK and places the model. It remembers the upper-arm rotations it wrote, so a frame
 * in which the animator did not run only re-places the model. Measurement fields and Trace feed
 * diagnostic reports.
 */
using GunPowdered.Core;
using GunPowdered.Features.Musket.Domain;
using GunPowdered.Integrations.HarmonyPatches;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GunPowdered.Features.Musket.Infrastructure
{
    /// <summary>
    /// Moves the arms of a character's own humanoid animator: the firing shoulder behind,
    /// the support arm out to the musket, and the musket's own transform from the
    /// hold grip to the carry and reload grips. The game's own animator runs first and
    /// writes its arms; this runs in LateUpdate with the pose handler, so it gets the
    /// last word.
    /// </summary>
    internal sealed class MusketRig : MonoBehaviour
    {
        /// <summary>
        /// AimChest clamps the chest pitch to plus or minus this many degrees, then scales the
        /// clamped value down by the carry weight.
        /// </summary>
        internal const float MaxAimPitch = 40f;

        /// <summary>
        /// These three are bound only by AttachTo. Until then _character is null, so LateUpdate
        /// finds nothing held and returns before posing.
        /// </summary>
        private Character _character;
        private VisEquipment _vis;
        private ZNetView _nview;

        // The player animates itself, so the pose that rides ZDOs is for the other players:
        // fires and reload strokes travel as a counter, raising as a bool, all read by every
        // client that has the character loaded.
        private int _seq;
        /// <summary>
        /// This is the last counter value this rig played or wrote. Share sets it to its own write,
        /// and FollowOwner updates it through IsNewAction. The start value of -1 is the same
        /// default FollowOwner reads when the ZDO has no counter yet.
        /// </summary>
        private int _seenSeq = -1;

        // The arm rotations this rig wrote last frame: when the next frame still shows them,
        // the animator did not run in between.
        private Transform _upperL;
        private Transform _upperR;
        /// <summary>
        /// RememberWrite reads these back after the whole write, including the chest pitch and the
        /// side-arm IK. _wrote marks them valid and is cleared on every frame that returns without
        /// writing, so a stale pair is never compared.
        /// </summary>
        private Quaternion _wroteL;
        private Quaternion _wroteR;
        private bool _wrote;
        /// <summary>
        /// This switch is static and shared by all rigs. When true, LateUpdate writes the full pose
        /// even on frames that AnimatorDidNotRun reports as frozen.
        /// </summary>
        internal static bool NoSkipGuard;
        /// <summary>
        /// Counts frames taken by the skip branch. Only ResetMeasure clears it, and ShakeReport
        /// shows it.
        /// </summary>
        internal int SkippedFrames { get; private set; }
        /// <summary>
        /// _maxStep is the largest frame-to-frame change in model height, in metres. _measured
        /// counts measured frames. ShakeReport turns both into its text.
        /// </summary>
        private float _maxStep;
        private int _measured;

        // The spine muscles the pose handler steadies against the game's own sway.
        internal const int SpineMuscles = 9;
        /// <summary>
        /// SteadySpine passes this to FollowFactor as the time scale over which the followed spine
        /// values catch up with the game's values.
        /// </summary>
        internal const float SpineSeconds = 1.5f;
        /// <summary>
        /// These are the followed values for pose muscles 0 to 8. While _spineSet is false, the
        /// next SteadySpine seeds them from the game's values instead of blending.
        /// </summary>
        private readonly float[] _spine = new float[SpineMuscles];
        private bool _spineSet;
        /// <summary>
        /// This is the Time.time of the last SteadySpine call, used to get the elapsed seconds for
        /// the follow factor.
        /// </summary>
        private float _lastPosed;

        /// <summary>
        /// Evaluate fills these target values, one per MusketPoses entry. LateUpdate writes them
        /// into pose muscles 37 onward.
        /// </summary>
        private readonly float[] _muscles = new float[MusketPoses.Count];
        private Animator _animator;
        /// <summary>
        /// EnsureHandler creates the handler lazily and OnDestroy disposes it. _pose is the buffer
        /// reused for every read and write.
        /// </summary>
        private HumanPoseHandler _handler;
        private HumanPose _pose;

        private Transform _model;
        /// <summary>
        /// The ramrod is found by name under the model. _rodHome is its local position at that
        /// moment, and PlaceModel puts the rod back there while the reload weight is 0.5 or less.
        /// </summary>
        private Transform _rod;
        private Vector3 _rodHome;

        /// <summary>
        /// NaN marks that there is no previous height, so the first Measure records no step. The
        /// min and max start at the opposite extremes, so the first sample sets both.
        /// </summary>
        private float _lastHeight = float.NaN;
        private float _minHeight = float.MaxValue;
        private float _maxHeight = float.MinValue;

        /// <summary>
        /// The carry weight goes from 0 at the hold grip to 1 at the carry grip. NextCarry advances
        /// it on each frame that reaches the pose code.
        /// </summary>
        private float _carry;
        /// <summary>
        /// This is the local Time.time at which the current action began. Fire timing, reload
        /// weights and the ramrod offset are all measured from it.
        /// </summary>
        private float _actionStarted;
        /// <summary>
        /// True when the last LateUpdate found the model under the right hand. TryMuzzle reads this
        /// stored result, not a fresh search.
        /// </summary>
        private bool _wasHolding;
        private MusketAction _action;
        // How long one cartridge takes: the fired blend and the reload strokes are both
        // timed to it, so the pose and the sound of the stroke are the same motion.
        private float _stroke = MusketPoseRules.ReloadSecondsPerCartridge;
        /// <summary>
        /// The rig starts raised, which matches the default false of the lowered flag on the ZDO.
        /// </summary>
        private bool _raised = true;
        // The other players' state lives on the owner's ZDO, the same place the pose itself rides.
        internal const string LoweredKey = "gp_musket_lowered";
        /// <summary>
        /// The text of the last written frame, or of the last dodge frame that the game posed.
        /// </summary>
        internal string LastReport { get; private set; } = "not posed yet";

        internal MusketAction CurrentAction => _action;

        /// <summary>
        /// Reuses the MusketRig already on the character or adds one, and rebinds the three
        /// component references on every call, so calling it twice gives the same component. A null
        /// character is logged at a limited rate and gives null.
        /// </summary>
        internal static MusketRig AttachTo(Character character)
        {
            if (character == null) { if (RuleLog.Due("MusketRig.AttachTo:68", 2)) ModLog.Every("MusketRig.AttachTo:68", 2, "MusketRig.AttachTo: returns null because character == null (line 68)"); return null; }

            var rig = character.GetComponent<MusketRig>() ?? character.gameObject.AddComponent<MusketRig>();
            rig._character = character;
            rig._vis = character.GetComponent<VisEquipment>();
            rig._nview = character.GetComponent<ZNetView>();
            ModLog.Verbose($"MusketRig: on {character.name}, visuals {rig._vis != null}");
            return rig;
        }

        /// <summary>
        /// Where a projectile leaves the held musket: 0.8 m along the model's own z axis.
        /// False when there is no held musket.
        /// </summary>
        internal bool TryMuzzle(out Vector3 at)
        {
            if (RuleLog.Due("MusketRig.TryMuzzle", 2)) ModLog.Every("MusketRig.TryMuzzle", 2, "MusketRig.TryMuzzle()");
            at = Vector3.zero;
            // _wasHolding is the previous LateUpdate's result, so this is false until one
            // LateUpdate has run with the musket in hand.
            if (_model == null || !_wasHolding)
            {
                if (RuleLog.Due("MusketRig.TryMuzzle:82", 2)) ModLog.Every("MusketRig.TryMuzzle:82", 2, "MusketRig.TryMuzzle: returns false because _model == null || !_wasHolding (line 82)");
                return false;
            }
            // The local point (0, 0, 0.8) goes through the model's full world transform, so the
            // model's scale applies too. At scale 1 the muzzle is 0.8 m ahead along the model's
            // forward axis.
            at = _model.TransformPoint(new Vector3(0f, 0f, 0.8f));
            if (RuleLog.Due("MusketRig.TryMuzzle:84", 2)) ModLog.Every("MusketRig.TryMuzzle:84", 2, "MusketRig.TryMuzzle: returns true (line 84)");
            return true;
        }

        /// <summary>
        /// Starts an action. The same action with a newer counter simply restarts it.
        /// </summary>
        internal void Play(MusketAction action, float strokeSeconds = MusketPoseRules.ReloadSecondsPerCartridge)
        {
            ModLog.Verbose($"MusketRig: {_character?.name} {_action} -> {action}{(action == MusketAction.Reload ? $" ({strokeSeconds:0.00} s per cartridge)" : "")}");
            // The local state is set first, and then Share publishes it. On a non-owner Share
            // writes nothing, so the action plays only on that client.
            _action = action;
            _stroke = strokeSeconds;
            // Restarting the clock is what makes a repeated action of the same kind start over
            // from zero.
            _actionStarted = Time.time;
            Share(action);
        }

        /// <summary>
        /// Writes the counter and the action: the simulated (non-owner) copies watch both
        /// each frame (FollowOwner) and play along.
        /// </summary>
        private void Share(MusketAction action)
        {
            if (RuleLog.Due("MusketRig.Share", 2)) ModLog.Every("MusketRig.Share", 2, "MusketRig.Share(action=" + RuleLog.Shown(action) + ")");
            // Only a valid owner view writes, so a rig without a ZNetView keeps the action to
            // itself.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            var zdo = _nview.GetZDO();
            // The counter is read back from the ZDO and incremented, rather than taken from _seq,
            // so it continues from whatever the ZDO holds. For example, a stored 4 becomes 5.
            _seq = zdo.GetInt(ActionSeqKey, 0) + 1;
            zdo.Set(ActionKey, (int)action);
            // The stroke travels too: the simulated copies play the same timing as the owner's.
            zdo.Set(StrokeKey, _stroke);
            zdo.Set(ActionSeqKey, _seq);
            // The written counter is recorded as seen, because it is the value FollowOwner
            // compares later counters against.
            _seenSeq = _seq;
        }

        /// <summary>
        /// These keys are shared by Share, FollowOwner and every client reading the owner's ZDO.
        /// Renaming one breaks the sync.
        /// </summary>
        internal const string ActionKey = "gp_musket_action";
        internal const string ActionSeqKey = "gp_musket_seq";
        internal const string StrokeKey = "gp_musket_stroke";

        /// <summary>
        /// The simulated character (a player in another player's view) plays what its owner
        /// started, once per new counter value.
        /// </summary>
        private bool FollowOwner()
        {
            // An owner, or a rig without a valid view, never follows. Its actions come only from
            // Play.
            if (_nview == null || !_nview.IsValid() || _nview.IsOwner()) { if (RuleLog.Due("MusketRig.FollowOwner:113", 2)) ModLog.Every("MusketRig.FollowOwner:113", 2, "MusketRig.FollowOwner: returns false because _nview == null || !_nview.IsValid() || _nview.IsOwner() (line 113)"); return false; }

            var zdo = _nview.GetZDO();
            // A missing counter reads as -1, the same value _seenSeq starts at.
            var seq = zdo.GetInt(ActionSeqKey, -1);
            // IsNewAction also writes _seenSeq back through its out parameter, whatever it
            // returns.
            if (!MusketPoseRules.IsNewAction(seq, _seenSeq, out _seenSeq)) { if (RuleLog.Due("MusketRig.FollowOwner:117", 2)) ModLog.Every("MusketRig.FollowOwner:117", 2, "MusketRig.FollowOwner: returns false because !MusketPoseRules.IsNewAction(seq, _seenSeq, out _seenSeq) (line 117)"); return false; }

            // A missing action key reads as the enum's zero value, and a missing stroke falls back
            // to the default per-cartridge reload time.
            _action = (MusketAction)zdo.GetInt(ActionKey, 0);
            _stroke = zdo.GetFloat(StrokeKey, MusketPoseRules.ReloadSecondsPerCartridge);
            // Timing starts when this client sees the counter, not when the owner started, so the
            // copy runs behind by however late the ZDO update arrives.
            _actionStarted = Time.time;
            ModLog.Verbose($"MusketRig: {_character?.name} plays {_action} from its owner (step {seq})");
            return true;
        }

        /// <summary>
        /// These hold the previous traced frame's values, so Trace can log how far things moved
        /// between traced frames.
        /// </summary>
        private readonly Vector3[] _traceLinks = new Vector3[4];
        /// <summary>
        /// This countdown is static and shared, so every traced call on any rig uses up one frame.
        /// </summary>
        internal static int TraceFrames;
        private Quaternion _traceArm;
        private Quaternion _traceFore;
        private Quaternion _traceHand;

        /// <summary>
        /// Called once, from the static LeftMask initializer. Entry i is true when IsLeftArm says
        /// pose muscle i belongs to the left arm.
        /// </summary>
        private static bool[] BuildLeftMask()
        {
            var mask = new bool[MusketPoses.Count];
            for (var i = 0; i < mask.Length; i++) mask[i] = MusketPoseRules.IsLeftArm(i);
            ModLog.Verbose($"MusketRig.BuildLeftMask: {MusketPoses.Count} pose muscles mapped");
            return mask;
        }

        internal bool Raised => _raised;

        /// <summary>
        /// Firing depends on both the raised flag and the carry weight, so a musket that has just
        /// been raised may not be ready until the carry weight falls.
        /// </summary>
        internal bool ReadyToFire => MusketPoseRules.ReadyToFire(_raised, _carry);

        /// <summary>True on the owner's rig, where raising means aiming and the next fire depends on it.</summary>
        private bool IsOwnRig => _nview == null || !_nview.IsValid() || _nview.IsOwner();

        /// <summary>True while the character moves fast on the ground and is not dodging.</summary>
        private bool FastNow()
        {
            // Only horizontal speed counts, because the y component is dropped, so falling or
            // jumping does not count as running.
            var v = _character.GetVelocity();
            // Measurement override (mus.forcerun): the speed the run rules read for the local player.
            var speed = TestSpeed >= 0f && _character == Player.m_localPlayer ? TestSpeed : new Vector3(v.x, 0f, v.z).magnitude;
            // The threshold is strict: a velocity of (3, -10, 4) gives a flat speed of exactly 5,
            // which is not fast.
            var fast = speed > 5f && !_character.InDodge();
            if (RuleLog.Due("MusketRig.FastNow", 2)) ModLog.Every("MusketRig.FastNow", 2, $"MusketRig.FastNow: returns {fast}");
            return fast;
        }

        private bool Running()
        {
            // _runningFor is accumulated in UpdateRaised, and RunsLongEnough decides whether that
            // much unbroken fast movement counts as running.
            var running = MusketPoseRules.RunsLongEnough(_runningFor);
            if (RuleLog.Due("MusketRig.Running", 2)) ModLog.Every("MusketRig.Running", 2, $"MusketRig.Running: returns {running} (fast for {_runningFor:0.00} s)");
            return running;
        }

        private void UpdateRaised()
        {
            // Only the own rig decides and writes the value the ZDO carries; on a simulated
            // player the ZDO has the last word.
            bool raised;
            // IsOwnRig being false implies a non-null, valid view, so the ZDO read further down
            // cannot hit a missing view.
            if (IsOwnRig)
            {
                // Time accumulates only over consecutive fast frames. One slow frame or a dodge
                // frame resets it to 0, so running has to be unbroken.
                _runningFor = FastNow() ? _runningFor + Time.deltaTime : 0f;
                // The third argument is false here and true only in Aim. This per-frame path never
                // asks to raise, it only passes the running state on.
                var next = MusketPoseRules.NextRaised(_raised, Running(), false);
                // The ZDO is written only when the value changes, not every frame.
                if (next != _raised) { _raised = next; ShareRaised(); }
                if (RuleLog.Due("MusketRig.UpdateRaised:own", 2)) ModLog.Every("MusketRig.UpdateRaised:own", 2, $"MusketRig.UpdateRaised: own rig, raised {_raised}");
                return;
            }
            // The simulated character: the state comes from the owner's ZDO.
            raised = !_nview.GetZDO().GetBool(LoweredKey, false);
            if (raised != _raised) ModLog.Verbose($"MusketRig: {_character?.name} {(raised ? "raises" : "lowers")} the musket (from its owner)");
            _raised = raised;
        }

        /// <summary>Only the owner writes; the other rigs read it.</summary>
        private void ShareRaised()
        {
            ModLog.Verbose($"MusketRig: {_character?.name} musket {(_raised ? "raised" : "lowered")}");
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) { if (RuleLog.Due("MusketRig.ShareRaised:none", 2)) ModLog.Every("MusketRig.ShareRaised:none", 2, "MusketRig.ShareRaised: not the owner - nothing written"); return; }
            // Stored inverted as lowered, so the key's default of false agrees with a rig that
            // starts raised.
            _nview.GetZDO().Set(LoweredKey, !_raised);
            // The animation-state patch is refreshed after the ZDO write, so it sees the new
            // value.
            MusketAnimationStatePatch.Refresh(_character as Humanoid);
        }

        /// <summary>
        /// The player's own act of raising: returns why it did not happen, or "raising".
        /// </summary>
        internal string Aim()
        {
            // The order of the checks decides which reason comes back. For example, an owner who
            // is already raised and also running gets "already aimed".
            if (!IsOwnRig) { ModLog.Verbose("MusketRig.Aim: not the owner - returns why"); return "not the owner"; }
            if (_raised) { ModLog.Verbose("MusketRig.Aim: already aimed - returns why"); return "already aimed"; }
            if (Running()) { ModLog.Verbose("MusketRig.Aim: running - returns why"); return "running"; }
            // The new value comes from the rules with an explicit raise request and no running,
            // rather than being set to true directly.
            _raised = MusketPoseRules.NextRaised(false, false, true);
            ShareRaised();
            // The text returned here, either empty or the name of what was taken off, is appended
            // to the log line.
            var other = UnequipOffhand();
            ModLog.Info($"MusketRig: {_character.name} raises the musket{other}");
            return "raising";
        }

        /// <summary>
        /// Takes off whatever else the right hand holds: the game would pose it beside the musket.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        /// <summary>Measurement only (mus.forcerun): the speed the run rules read instead of the velocity.</summary>
        internal static float TestSpeed = -1f;

        private string UnequipOffhand()
        {
            var humanoid = _character as Humanoid;
            // A non-Humanoid character has no right item here, so nothing is taken off.
            var other = humanoid != null ? RightItem(humanoid) : null;
            // When the right item is the held musket itself, it stays equipped and the empty
            // suffix leaves Aim's log line unchanged.
            if (other == null || other == MusketGun.Held(humanoid as Player)) { ModLog.Verbose("MusketRig.UnequipOffhand: nothing in the other hand"); return ""; }
            humanoid.UnequipItem(other, true);
            ModLog.Verbose($"MusketRig.UnequipOffhand: took off {other.m_shared.m_name}");
            return $", took off {other.m_shared.m_name}";
        }

        /// <summary>
        /// An item left over in the right attach point would only pose beside the musket:
        /// it moves to the left hand, keeping its local position and rotation.
        /// </summary>
        private void MoveOffhandItem()
        {
            var other = _vis != null ? RightInstance(_vis) : null;
            // Nothing moves when there is no right item instance or no left hand, when the item is
            // already under the left hand, or when the musket model sits inside that instance,
            // which means the instance is the musket.
            if (other == null || _vis.m_leftHand == null || other.transform.parent == _vis.m_leftHand || (_model != null && _model.IsChildOf(other.transform))) { if (RuleLog.Due("MusketRig.MoveOffhandItem", 2)) ModLog.Every("MusketRig.MoveOffhandItem", 2, "MusketRig.MoveOffhandItem: nothing to move"); return; }
            // SetParent with worldPositionStays false, followed by re-applying the saved local
            // position and rotation, keeps the item's offset relative to a hand, now the left one.
            var position = other.transform.localPosition;
            var rotation = other.transform.localRotation;
            other.transform.SetParent(_vis.m_leftHand, false);
            other.transform.localPosition = position;
            other.transform.localRotation = rotation;
            ModLog.Verbose($"MusketRig: {_character?.name} - {other.name} moved to the left hand (the musket is in the right)");
        }
        /// <summary>
        /// These are Harmony field references to private VisEquipment and Player fields. LateUpdate
        /// treats a wakeup timer of 0 or more as the player getting up.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<Player, float> WakeupTimer = AccessTools.FieldRefAccess<Player, float>("m_wakeupTimer");
        /// <summary>
        /// The previous frame's held state, kept so the frame on which the musket is taken up can
        /// be detected.
        /// </summary>
        private bool _itemWasHeld;
        /// <summary>
        /// Seconds of unbroken fast ground movement, reset to 0 on any slow frame and whenever the
        /// musket is taken up.
        /// </summary>
        private float _runningFor;

        /// <summary>
        /// SideArm fills these right-arm bones on first use, and checks them all each call before
        /// any IK.
        /// </summary>
        private Transform _rUpper;
        private Transform _rLower;
        private Transform _rHand;
        private Transform _rMid;
        private Transform _rThumb;

        private void LateUpdate()
        {
            // The HUD and input are polled for the local player before the holding check, so they
            // run even while the musket is not in hand.
            if (_character != null && _character == Player.m_localPlayer)
            {
                MusketAmmoHud.Refresh(Player.m_localPlayer);
                MusketInput.Poll(Player.m_localPlayer);
            }

            // FindModel runs only when the earlier conditions hold, and it may also reparent the
            // musket's attach point to the right hand.
            var holding = _character != null && _vis != null && _vis.m_rightHand != null && FindModel();
            if (holding != _wasHolding) ModLog.Verbose($"MusketRig: {_character?.name} {(holding ? "holds" : "no longer holds")} the musket");

            // Taking the musket in hand raises it.
            var owner = IsOwnRig ? _character as Player : null;
            var itemHeld = owner != null && MusketGun.Held(owner) != null;
            // True only on the single frame on which the held item goes from absent to present.
            var tookUp = itemHeld && !_itemWasHeld;
            _itemWasHeld = itemHeld;
            // Taking the musket up raises it directly, without going through NextRaised, and
            // resets the carry weight and the running time, so it starts shouldered.
            if (tookUp && !_raised)
            {
                _raised = true;
                _carry = 0f;
                _runningFor = 0f;
                ShareRaised();
                ModLog.Info($"MusketRig: {_character.name} took the musket in hand - raised");
            }
            _wasHolding = holding;

            // Clearing _wrote stops a later first write from being compared with stale rotations.
            // Clearing _spineSet makes the spine start again from the game's values.
            if (!holding || !EnsureHandler())
            {
                Trace(holding ? "no pose handler" : "not holding");
                _wrote = false;
                _spineSet = false;
                if (RuleLog.Due("MusketRig.LateUpdate:271", 2)) ModLog.Every("MusketRig.LateUpdate:271", 2, "MusketRig.LateUpdate: returns (line 271)");
                return;
            }

            // Following the owner comes before UpdateRaised and Evaluate, so an action started
            // remotely shapes this same frame.
            FollowOwner();
            UpdateRaised();
            // The carry weight moves by the frame's deltaTime, toward the value the raised state
            // calls for.
            _carry = MusketPoseRules.NextCarry(_carry, _raised, Time.deltaTime);
            MoveOffhandItem();

            var dodging = _character.InDodge();
            var player = _character as Player;
            // When the game owns the pose (getting up, a cutscene or a dodge), neither the muscles
            // nor the model are touched. Only a dodge updates LastReport.
            if (MusketPoseRules.GameOwnsPose(player != null && WakeupTimer(player) >= 0f, _character.InCutscene(), dodging))
            {
                if (dodging) LastReport = $"game pose (dodge), {(_raised ? "raised" : "lowered")}, carry {_carry:0.00}";
                _wrote = false;
                _spineSet = false;
                Trace("game pose (wakeup / cutscene)");
                if (RuleLog.Due("MusketRig.LateUpdate:wakeup", 2)) ModLog.Every("MusketRig.LateUpdate:wakeup", 2, "MusketRig.LateUpdate: the game's own pose (getting up or cutscene) - returns");
                return;
            }

            // The animator did not write the arms this frame: the pose from last frame still
            // stands, only the model follows the action.
            if (!NoSkipGuard && AnimatorDidNotRun())
            {
                SkippedFrames++;
                var since = Time.time - _actionStarted;
                PlaceModel(MusketPoseRules.ReloadWeight(_action, since), since);
                Trace("skip");
                if (RuleLog.Due("MusketRig.LateUpdate:298", 2)) ModLog.Every("MusketRig.LateUpdate:298", 2, "MusketRig.LateUpdate: returns (line 298)");
                return;
            }

            var seconds = Time.time - _actionStarted;
            // Fire falls back to Hold once FireSeconds have passed, and the pose then uses the
            // Hold values with the same start time.
            if (_action == MusketAction.Fire && seconds > MusketPoseRules.FireSeconds) _action = MusketAction.Hold;
            // Evaluate fills _muscles. When it returns false, the frame writes nothing and
            // returns.
            if (!MusketPoseRules.Evaluate(_action, seconds, _carry, _muscles, _stroke)) { if (RuleLog.Due("MusketRig.LateUpdate:303", 2)) ModLog.Every("MusketRig.LateUpdate:303", 2, "MusketRig.LateUpdate: returns because !MusketPoseRules.Evaluate(_action, seconds, _carry, _muscles, _stroke) (line 303)"); return; }

            var reload = MusketPoseRules.ReloadWeight(_action, seconds);
            var leftArm = MusketPoseRules.LeftArmWeight(_carry, reload);
            // This reads the animator's pose for the frame into the reused buffer, so unlisted
            // muscles keep the game's values.
            _handler.GetHumanPose(ref _pose);
            // The arm and finger muscles start at 37 in the human pose.
            for (var i = 0; i < MusketPoses.Count; i++)
            {
                var muscle = 37 + i;
                // Left-arm muscles blend from the game's value toward the target by leftArm, and
                // all others are replaced outright. For example, a game value of 0.2, a target of
                // 0.6 and leftArm 0.5 give 0.4.
                _pose.muscles[muscle] = LeftMask[i] ? _pose.muscles[muscle] + (_muscles[i] - _pose.muscles[muscle]) * leftArm : _muscles[i];
            }
            // The spine is steadied in the same buffer before the single SetHumanPose, which
            // covers muscles 0 to 8.
            SteadySpine(MusketPoseRules.SpineSteadiness(_action, _carry));

            // Writing the pose must not move the hips or the shoulders.
            var hips = _animator.GetBoneTransform(HumanBodyBones.Hips);
            var leftShoulder = _animator.GetBoneTransform(HumanBodyBones.LeftShoulder);
            var rightShoulder = _animator.GetBoneTransform(HumanBodyBones.RightShoulder);
            // The hips' local position and rotation and the shoulders' local positions are saved
            // before SetHumanPose and put back after it, so only the rotations below them change.
            var hipsPosition = hips != null ? hips.localPosition : Vector3.zero;
            var leftShoulderPosition = leftShoulder != null ? leftShoulder.localPosition : Vector3.zero;
            var rightShoulderPosition = rightShoulder != null ? rightShoulder.localPosition : Vector3.zero;
            var hipsRotation = hips != null ? hips.localRotation : Quaternion.identity;
            _handler.SetHumanPose(ref _pose);
            if (hips != null)
            {
                hips.localPosition = hipsPosition;
                hips.localRotation = hipsRotation;
            }
            if (leftShoulder != null) leftShoulder.localPosition = leftShoulderPosition;
            if (rightShoulder != null) rightShoulder.localPosition = rightShoulderPosition;

            // The order matters. The chest pitch moves the shoulders, SideArm solves from the
            // shoulder's new world position, and RememberWrite must come after SideArm because the
            // IK rotates the upper arm it records.
            var chestPitch = AimChest();
            // The side-arm weight is the carry weight reduced by the reload grip. For example,
            // carry 1 and reload 0.25 give 0.75.
            SideArm(_carry * (1f - reload));
            PlaceModel(reload, seconds);
            RememberWrite();
            Measure();
            Trace("write");
            LastReport = $"{_action} {seconds:0.00} s, {(_raised ? "raised" : "lowered")}, carry {_carry:0.00}, chest pitch {chestPitch:0.0}, reload grip {reload:0.00}, left arm {leftArm:0.00}";
            // This log is rate limited per character instance, so several rigs do not share one
            // limit.
            ModLog.Every("musket-rig-" + _character.GetInstanceID(), 2, $"MusketRig: {_character.name} {LastReport}");
        }

        /// <summary>Pitches the chest toward the look direction while the musket is held up; returns the pitch.</summary>
        private float AimChest()
        {
            if (RuleLog.Due("MusketRig.AimChest", 2)) ModLog.Every("MusketRig.AimChest", 2, "MusketRig.AimChest()");
            // There is no chest pitch during a reload or when the carry weight is above 0.5.
            if (_action == MusketAction.Reload || _carry > 0.5f) return 0f;
            var chest = _animator.GetBoneTransform(HumanBodyBones.UpperChest) ?? _animator.GetBoneTransform(HumanBodyBones.Chest);
            if (chest == null) { if (RuleLog.Due("MusketRig.AimChest:342", 2)) ModLog.Every("MusketRig.AimChest:342", 2, "MusketRig.AimChest: returns 0f because chest == null (line 342)"); return 0f; }
            var root = _character.transform;
            var look = _character.GetLookDir();
            // The look direction is flattened onto the character's horizontal plane. A nearly
            // vertical look leaves too short a vector to measure against, so it returns 0.
            var flat = Vector3.ProjectOnPlane(look, root.up);
            if (flat.sqrMagnitude < 1e-4f) { if (RuleLog.Due("MusketRig.AimChest:346", 2)) ModLog.Every("MusketRig.AimChest:346", 2, "MusketRig.AimChest: returns 0f because flat.sqrMagnitude < 1e-4f (line 346)"); return 0f; }
            // The signed angle between the flat and the real look direction about the character's
            // right axis is clamped and then scaled by 1 - carry. For example, 30 degrees with
            // carry 0.2 gives 24.
            var pitch = Mathf.Clamp(Vector3.SignedAngle(flat.normalized, look, root.right), -MaxAimPitch, MaxAimPitch) * (1f - _carry);
            // Applied in world space after SetHumanPose, so the pose write does not undo it, and
            // the arms ride along with the chest.
            chest.rotation = Quaternion.AngleAxis(pitch, root.right) * chest.rotation;
            if (RuleLog.Due("MusketRig.AimChest:349", 2)) ModLog.Every("MusketRig.AimChest:349", 2, $"MusketRig.AimChest: returns {pitch} (line 349)");
            return pitch;
        }

        private bool FindModel()
        {
            // An equipped musket is recognised by item hash in either hand. Otherwise the cached
            // model is dropped.
            if (LeftHash(_vis) != MusketHash && RightHash(_vis) != MusketHash) { _model = null; if (RuleLog.Due("MusketRig.FindModel:none", 2)) ModLog.Every("MusketRig.FindModel:none", 2, "MusketRig.FindModel: no musket equipped - returns false"); return false; }
            // A cached model that is still active and under the right hand skips the hierarchy
            // search.
            if (_model != null && _model.gameObject.activeInHierarchy && _model.IsChildOf(_vis.m_rightHand)) { if (RuleLog.Due("MusketRig.FindModel:140", 2)) ModLog.Every("MusketRig.FindModel:140", 2, "MusketRig.FindModel: returns true because _model != null && _model.gameObject.activeInHierarchy && _model.IsChildOf(_vis.m_rightHand) (line 140)"); return true; }
            _model = null;

            // The musket model rides in the right attach point normally; from the left it is moved over.
            var found = Search(_vis.m_rightHand) ?? Search(_vis.m_leftHand);
            if (found == null) { if (RuleLog.Due("MusketRig.FindModel:143", 2)) ModLog.Every("MusketRig.FindModel:143", 2, "MusketRig.FindModel: returns false because found == null (line 143)"); return false; }

            // The attach point is moved rather than the model, so the model keeps its local offset
            // under it, while the attach point is reset to the hand's origin.
            var attach = found.parent;
            if (!attach.IsChildOf(_vis.m_rightHand))
            {
                attach.SetParent(_vis.m_rightHand, false);
                attach.localPosition = Vector3.zero;
                attach.localRotation = Quaternion.identity;
                ModLog.Verbose($"MusketRig: {_character?.name} - musket moved from the left hand to the right hand ({attach.name})");
            }
            _model = found;

            // The ramrod is told apart from the musket by its name only.
            _rod = null;
            // The search includes inactive children, and when several match, the last one found
            // wins.
            foreach (var child in _model.GetComponentsInChildren<Transform>(true))
            {
                if (child.name.StartsWith(RodName)) _rod = child;
            }
            if (_rod != null) _rodHome = _rod.localPosition;
            ModLog.Verbose($"MusketRig: {_character?.name} musket found, ramrod {(_rod != null ? $"{_rod.name} at {_rodHome.ToString("0.000")} under {_rod.parent.name}" : "missing")}");
            // True when the model now sits under the right hand, which also holds right after a
            // move from the left.
            return _model.IsChildOf(_vis.m_rightHand);
        }

        private const string ModelName = "gp_model";
        private const string BarrelName = "musket_barrel";
        private const string RodName = "musket_ramrod";

        /// <summary>
        /// The stable hash of the item name, computed once and compared with VisEquipment's current
        /// left and right item hashes.
        /// </summary>
        private static readonly int MusketHash = "GP_Musket".GetStableHashCode();
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");

        private static Transform Search(Transform hand)
        {
            if (RuleLog.Due("MusketRig.Search", 2)) ModLog.Every("MusketRig.Search", 2, "MusketRig.Search(hand=" + RuleLog.Shown(hand) + ")");
            if (hand == null) return null;
            // An attach point holding gp_model with a barrel under it.
            foreach (Transform child in hand)
            {
                // Only direct children whose name starts with "attach" are checked, each for a
                // direct child named gp_model.
                var model = child.name.StartsWith("attach") ? child.Find(ModelName) : null;
                // The barrel check separates the musket from other items that also have a gp_model
                // child.
                if (model != null && HasChild(model, BarrelName)) { if (RuleLog.Due("MusketRig.Search:167", 2)) ModLog.Every("MusketRig.Search:167", 2, $"MusketRig.Search: returns {model} because m != null && HasChild(m, BarrelName) (line 167)"); return model; }
            }
            if (RuleLog.Due("MusketRig.Search:169", 2)) ModLog.Every("MusketRig.Search:169", 2, "MusketRig.Search: returns null (line 169)");
            return null;
        }

        private static bool HasChild(Transform root, string name)
        {
            if (RuleLog.Due("MusketRig.HasChild", 2)) ModLog.Every("MusketRig.HasChild", 2, "MusketRig.HasChild(root=" + RuleLog.Shown(root) + ", name=" + RuleLog.Shown(name) + ")");
            // The search covers the whole subtree, including inactive transforms and the root
            // itself, and matches by name prefix.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith(name)) return true;
            }
            if (RuleLog.Due("MusketRig.HasChild:176", 2)) ModLog.Every("MusketRig.HasChild:176", 2, "MusketRig.HasChild: returns false (line 176)");
            return false;
        }

        private bool _traceSet;
        private Vector3 _traceModel;
        private Vector3 _traceHips;
        private Vector3 _traceRoot;
        private Vector3 _traceVisual;
        private int _traceId;

        /// <summary>
        /// Logs, for a number of frames on a simulated rig, how far the arm, the hand, the
        /// hips, the attach points and the model moved since the last traced frame.
        /// </summary>
        private void Trace(string what)
        {
            // Only simulated rigs trace, and only while the shared countdown is above zero.
            if (TraceFrames <= 0 || IsOwnRig) { if (RuleLog.Due("MusketRig.Trace:off", 2)) ModLog.Every("MusketRig.Trace:off", 2, "MusketRig.Trace: off or own rig - returns"); return; }
            // The countdown is shared, so with a start value of 10 and two simulated rigs, the ten
            // traced calls are split between them.
            TraceFrames--;
            var arm = _animator != null ? _animator.GetBoneTransform(HumanBodyBones.RightUpperArm) : null;
            var armRot = arm != null ? arm.localRotation : Quaternion.identity;
            // Positions are taken in the character root's space, so the character's own travel
            // drops out. Only the root itself is compared in world space.
            var modelPos = _model != null ? _character.transform.InverseTransformPoint(_model.position) : Vector3.zero;
            var modelId = _model != null ? _model.GetInstanceID() : 0;
            var lower = _animator != null ? _animator.GetBoneTransform(HumanBodyBones.RightLowerArm) : null;
            var hand = _animator != null ? _animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
            var hips = _animator != null ? _animator.GetBoneTransform(HumanBodyBones.Hips) : null;
            var fore = lower != null ? lower.localRotation : Quaternion.identity;
            var handRot = hand != null ? hand.localRotation : Quaternion.identity;
            var hipsPos = hips != null ? _character.transform.InverseTransformPoint(hips.position) : Vector3.zero;
            var rootPos = _character.transform.position;
            var visual = _animator != null ? _character.transform.InverseTransformPoint(_animator.transform.position) : Vector3.zero;
            // Deltas appear only after a first traced frame has set the previous values.
            var between = _traceSet
                ? $", fore {Quaternion.Angle(_traceFore, fore):0.0}, hand {Quaternion.Angle(_traceHand, handRot):0.0} deg, hips {(hipsPos - _traceHips).magnitude * 1000f:0.0} mm, root {(rootPos - _traceRoot).magnitude * 1000f:0.0} mm, visual {(visual - _traceVisual).magnitude * 1000f:0.0} mm"
                : "";
            _traceFore = fore; _traceHand = handRot; _traceHips = hipsPos; _traceRoot = rootPos; _traceVisual = visual;
            // The links between hand bone, hand attach point, item attach point and the hips' parent.
            var rightHand = _vis != null ? _vis.m_rightHand : null;
            var attach = _model != null ? _model.parent : null;
            var hipsParent = hips != null ? hips.parent : null;
            var handPos = hand != null ? _character.transform.InverseTransformPoint(hand.position) : Vector3.zero;
            var rightHandPos = rightHand != null ? _character.transform.InverseTransformPoint(rightHand.position) : Vector3.zero;
            var attachPos = attach != null ? _character.transform.InverseTransformPoint(attach.position) : Vector3.zero;
            var hipsParentPos = hipsParent != null ? _character.transform.InverseTransformPoint(hipsParent.position) : Vector3.zero;
            between += $", links mm: hand {(handPos - _traceLinks[0]).magnitude * 1000f:0.0}, hand attach {(rightHandPos - _traceLinks[1]).magnitude * 1000f:0.0} ({(rightHand != null ? rightHand.parent?.name : "-")}), item attach {(attachPos - _traceLinks[2]).magnitude * 1000f:0.0} local {(attach != null ? attach.localPosition.ToString("0.000") : "-")}, model local {(_model != null ? _model.localPosition.ToString("0.000") : "-")}, hips parent {(hipsParentPos - _traceLinks[3]).magnitude * 1000f:0.0} ({(hipsParent != null ? hipsParent.name : "-")})";
            _traceLinks[0] = handPos; _traceLinks[1] = rightHandPos; _traceLinks[2] = attachPos; _traceLinks[3] = hipsParentPos;
            // The raw lowered flag from the ZDO, logged next to _raised so the two can be
            // compared.
            var zdo = _nview != null && _nview.IsValid() && _nview.GetZDO() != null ? _nview.GetZDO().GetBool(LoweredKey, false) : false;
            var line = $"MusketRig.Trace: {_character.name} frame {Time.frameCount} {what}{between}, zdo lowered {zdo}, arm turned {(_traceSet ? Quaternion.Angle(_traceArm, armRot).ToString("0.0") : "-")} deg, model moved {(_traceSet ? ((modelPos - _traceModel).magnitude * 1000f).ToString("0.0") : "-")} mm, model {modelId}{(modelId != _traceId && _traceSet ? " (NEW)" : "")} under {(_model != null && _model.parent != null ? _model.parent.name : "-")}, carry {_carry:0.00}, {(_raised ? "raised" : "lowered")}, action {_action}, left {TraceFrames}";
            _traceArm = armRot;
            _traceModel = modelPos;
            _traceId = modelId;
            _traceSet = true;
            ModLog.Info(line);
        }

        /// <summary>
        /// True when both upper arms still hold the rotations this rig wrote last frame:
        /// the animator did not write them in between. False before the first write.
        /// </summary>
        private bool AnimatorDidNotRun()
        {
            if (RuleLog.Due("MusketRig.AnimatorDidNotRun", 2)) ModLog.Every("MusketRig.AnimatorDidNotRun", 2, "MusketRig.AnimatorDidNotRun()");
            // There is nothing to compare before a first write, or after a frame that cleared
            // _wrote.
            if (!_wrote || _upperL == null || _upperR == null) return false;
            // Both upper arms must still hold the written rotations. Unity's Quaternion equality
            // is a near-equality test, not a bitwise one.
            var frozen = _upperL.localRotation == _wroteL && _upperR.localRotation == _wroteR;
            if (RuleLog.Due("MusketRig.AnimatorDidNotRun:53", 2)) ModLog.Every("MusketRig.AnimatorDidNotRun:53", 2, $"MusketRig.AnimatorDidNotRun: returns {frozen} (line 53)");
            return frozen;
        }

        private void RememberWrite()
        {
            if (RuleLog.Due("MusketRig.RememberWrite", 2)) ModLog.Every("MusketRig.RememberWrite", 2, "MusketRig.RememberWrite()");
            // The upper-arm bones are cached on first use, and the same transforms are then
            // compared every frame.
            if (_upperL == null) _upperL = _animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            if (_upperR == null) _upperR = _animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            if (_upperL == null || _upperR == null) { if (RuleLog.Due("MusketRig.RememberWrite:61", 2)) ModLog.Every("MusketRig.RememberWrite:61", 2, "MusketRig.RememberWrite: returns because _upperL == null || _upperR == null (line 61)"); return; }
            _wroteL = _upperL.localRotation;
            _wroteR = _upperR.localRotation;
            _wrote = true;
        }

        /// <summary>The height of the model above the character's root, and the hips, upper chest and shoulder heights.</summary>
        private void Measure()
        {
            if (RuleLog.Due("MusketRig.Measure", 2)) ModLog.Every("MusketRig.Measure", 2, "MusketRig.Measure()");
            // Height is measured in the character root's space. For example, heights of 1.20 and
            // then 1.23 give a step of 0.03 m, shown as 30.0 mm.
            var y = _character.transform.InverseTransformPoint(_model.position).y;
            if (!float.IsNaN(_lastHeight)) _maxStep = Mathf.Max(_maxStep, Mathf.Abs(y - _lastHeight));
            _lastHeight = y;
            _minHeight = Mathf.Min(_minHeight, y);
            _maxHeight = Mathf.Max(_maxHeight, y);
            _measured++;

            var root = _character.transform;
            var hips = _animator.GetBoneTransform(HumanBodyBones.Hips);
            var chest = _animator.GetBoneTransform(HumanBodyBones.UpperChest);
            var shoulder = _animator.GetBoneTransform(HumanBodyBones.RightShoulder);
            // The hips, upper chest and right shoulder only widen their own min and max, and no
            // step is kept for them.
            if (hips != null) { var v = root.InverseTransformPoint(hips.position).y; _hipMin = Mathf.Min(_hipMin, v); _hipMax = Mathf.Max(_hipMax, v); }
            if (chest != null) { var v = root.InverseTransformPoint(chest.position).y; _chestMin = Mathf.Min(_chestMin, v); _chestMax = Mathf.Max(_chestMax, v); }
            if (shoulder != null) { var v = root.InverseTransformPoint(shoulder.position).y; _shoulderMin = Mathf.Min(_shoulderMin, v); _shoulderMax = Mathf.Max(_shoulderMax, v); }
        }

        private float _hipMin = float.MaxValue, _hipMax = float.MinValue;
        private float _chestMin = float.MaxValue, _chestMax = float.MinValue;
        private float _shoulderMin = float.MaxValue, _shoulderMax = float.MinValue;


        /// <summary>
        /// Starts a new measurement window and also clears the skipped-frame count.
        /// </summary>
        internal void ResetMeasure()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("MusketRig.ResetMeasure()");
            _lastHeight = float.NaN;
            _minHeight = float.MaxValue;
            _maxHeight = float.MinValue;
            _maxStep = 0f;
            _measured = 0;
            _hipMin = _chestMin = _shoulderMin = float.MaxValue;
            _hipMax = _chestMax = _shoulderMax = float.MinValue;
            SkippedFrames = 0;
        }

        internal string ShakeReport()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("MusketRig.ShakeReport()");
            // With no measured frames the range is 0 rather than the gap between the unset
            // extremes.
            var range = _measured > 0 ? (_maxHeight - _minHeight) * 1000f : 0f;
            var report = $"frames {_measured}, skipped {SkippedFrames}, range {range:0.0} mm, max step {_maxStep * 1000f:0.0} mm; hips {Range(_hipMin, _hipMax)}, chest {Range(_chestMin, _chestMax)}, shoulder {Range(_shoulderMin, _shoulderMax)}";
            if (RuleLog.IsOn()) ModLog.Verbose($"MusketRig.ShakeReport: returns {report}");
            return report;
        }

        private static string Range(float min, float max)
        {
            if (RuleLog.Due("MusketRig.Range", 2)) ModLog.Every("MusketRig.Range", 2, "MusketRig.Range(min=" + RuleLog.Shown(min) + ", max=" + RuleLog.Shown(max) + ")");
            // A pair that was never sampled (max still MinValue) or a NaN fails max >= min and
            // shows "n/a". For example, 0.95 and 0.97 show "20.0 mm".
            return !(max >= min) ? "n/a" : ((max - min) * 1000f).ToString("0.0") + " mm";
        }

        private bool EnsureHandler()
        {
            if (_handler != null) { if (RuleLog.Due("MusketRig.EnsureHandler:115", 2)) ModLog.Every("MusketRig.EnsureHandler:115", 2, "MusketRig.EnsureHandler: returns true because _handler != null (line 115)"); return true; }

            // This takes the first Animator found in the character's children.
            _animator = _character.GetComponentInChildren<Animator>();
            if (_animator == null || !_animator.isHuman || _animator.avatar == null)
            {
                // No handler is cached on failure, so the lookup and the warning run again on
                // every later call while the musket is held.
                ModLog.Warn($"MusketRig: {_character.name} has no humanoid animator - the musket keeps the crossbow hold");
                return _handler != null;
            }
            // The handler is bound to the avatar and the animator's transform, and OnDestroy
            // disposes it.
            _handler = new HumanPoseHandler(_animator.avatar, _animator.transform);
            _pose = default;
            ModLog.Verbose($"MusketRig: pose handler for {_character.name} (avatar {_animator.avatar.name})");
            return _handler != null;
        }

        // Which arm muscles belong to the left arm: those blend with the left arm weight.
        private static readonly bool[] LeftMask = BuildLeftMask();

        /// <summary>
        /// The right arm out to the side while the musket is carried: the hand is turned
        /// toward the carry grip and reached to the side palm point by two-bone IK.
        /// </summary>
        private void SideArm(float weight)
        {
            // A near-zero weight skips the IK entirely and leaves the right arm as the pose write
            // left it.
            if (weight <= 0.001f) { if (RuleLog.Due("MusketRig.SideArm:off", 2)) ModLog.Every("MusketRig.SideArm:off", 2, "MusketRig.SideArm: musket shouldered - no side IK"); return; }
            if (_rUpper == null) { _rUpper = _animator.GetBoneTransform(HumanBodyBones.RightUpperArm); _rLower = _animator.GetBoneTransform(HumanBodyBones.RightLowerArm); _rHand = _animator.GetBoneTransform(HumanBodyBones.RightHand); _rMid = _animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal); _rThumb = _animator.GetBoneTransform(HumanBodyBones.RightThumbProximal); }
            if (_rUpper == null || _rLower == null || _rHand == null || _rMid == null || _rThumb == null) { if (RuleLog.Due("MusketRig.SideArm:bones", 2)) ModLog.Every("MusketRig.SideArm:bones", 2, "MusketRig.SideArm: arm bones missing - no side IK"); return; }
            var cfwd = _character.transform.forward;
            var up = _character.transform.up;
            var cright = _character.transform.right;
            // The palm point is taken as midway between the wrist and the middle finger's proximal
            // bone.
            var palm = (_rMid.position + _rHand.position) * 0.5f;
            // SidePalm holds offsets along the character's right, up and forward axes, measured
            // from the upper-arm position.
            var supported = _rUpper.position + cright * MusketPoses.SidePalm[0] + up * MusketPoses.SidePalm[1] + cfwd * MusketPoses.SidePalm[2];
            // The target slides from the current palm to the side point by weight, so a partial
            // carry reaches only part of the way.
            var target = Vector3.Lerp(palm, supported, weight);
            // The hint lies 0.30 below, 0.15 behind and 0.20 outward from the shoulder, which
            // bends the elbow down and out.
            var hint = _rUpper.position - up * 0.30f - cfwd * 0.15f + cright * 0.20f;
            // The game's hand rotation is captured once, before the passes, so each pass blends
            // from the same start.
            var gameRotation = _rHand.rotation;
            // Each IK pass moves the hand, which changes the palm offset used for the wrist
            // target, so three passes narrow the gap.
            for (var pass = 0; pass < 3; pass++)
            {
            // The fingers point down and slightly forward, and the palm faces the character's
            // left.
            OrientHand(-up + cfwd * 0.15f, -cright);
            var orientRotation = _rHand.rotation;
                _rHand.rotation = Quaternion.Slerp(gameRotation, orientRotation, weight);
                var wrist = _rHand.rotation;
                // The wrist target is half a palm back from the palm target.
                TwoBoneIk(target - (_rMid.position - _rHand.position) * 0.5f, hint);
                // The IK rotates the parent bones, so the hand's world rotation is put back to the
                // blended one afterwards.
                _rHand.rotation = wrist;
            }
            if (RuleLog.Due("MusketRig.SideArm", 2)) ModLog.Every("MusketRig.SideArm", 2, $"MusketRig.SideArm: weight {weight:0.00}, palm miss {((_rMid.position + _rHand.position) * 0.5f - target).magnitude:0.000} m");
        }

        /// <summary>
        /// Turns the hand so that the ray from the wrist to the middle knuckle follows
        /// <paramref name="fingers"/> and the palm normal follows <paramref name="palmNormal"/> (world space).
        /// </summary>
        private void OrientHand(Vector3 fingers, Vector3 palmNormal)
        {
            // The current finger axis a and palm normal n come from the knuckle and thumb
            // directions, with n made perpendicular to a.
            var a = (_rMid.position - _rHand.position).normalized;
            var b = (_rThumb.position - _rHand.position).normalized;
            var n = Vector3.ProjectOnPlane(Vector3.Cross(a, b), a).normalized;
            // The requested palm normal is made perpendicular to the requested fingers. Collinear
            // inputs normalise to zero and are caught just below.
            var g = Vector3.ProjectOnPlane(palmNormal, fingers).normalized;
            if (a.sqrMagnitude < 1e-6f || n.sqrMagnitude < 1e-6f || g.sqrMagnitude < 1e-6f) { if (RuleLog.Due("MusketRig.OrientHand:none", 2)) ModLog.Every("MusketRig.OrientHand:none", 2, "MusketRig.OrientHand: degenerate hand - left as it is"); return; }
            // This maps the hand's current frame (a, n) onto the requested frame (fingers, g) and
            // applies the result in world space.
            _rHand.rotation = Quaternion.LookRotation(fingers.normalized, g) * Quaternion.Inverse(Quaternion.LookRotation(a, n)) * _rHand.rotation;
            if (RuleLog.Due("MusketRig.OrientHand", 2)) ModLog.Every("MusketRig.OrientHand", 2, "MusketRig.OrientHand: turned");
        }

        /// <summary>
        /// Two-bone analytic IK over the right arm: upper -> lower -> hand, the elbow bent
        /// toward the hint.
        /// </summary>
        private void TwoBoneIk(Vector3 target, Vector3 hint)
        {
            var a = _rUpper.position;
            // Bone lengths are measured from the current positions on each call.
            var l1 = (_rLower.position - a).magnitude;
            var l2 = (_rHand.position - _rLower.position).magnitude;
            var toTarget = target - a;
            // The distance is clamped just inside the reachable range, so acos stays defined and
            // the arm never locks straight. For example, l1 0.3, l2 0.25 and a target 0.7 away
            // give 0.549.
            var d = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f);
            var dir = toTarget.normalized;
            // The bend plane comes from the target direction and the hint. A hint on that line
            // gives no plane, and the arm is left as it is.
            var normal = Vector3.Cross(dir, hint - a).normalized;
            if (normal.sqrMagnitude < 1e-6f) { if (RuleLog.Due("MusketRig.TwoBoneIk:none", 2)) ModLog.Every("MusketRig.TwoBoneIk:none", 2, "MusketRig.TwoBoneIk: hint on the line - no bend"); return; }
            // The law of cosines gives the shoulder angle. For l1 0.3, l2 0.25 and d 0.4, cos =
            // 0.1875 / 0.24 = 0.78, about 38.6 degrees.
            var cos = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2f * l1 * d), -1f, 1f);
            var elbow = a + Quaternion.AngleAxis(Mathf.Acos(cos) * Mathf.Rad2Deg, normal) * dir * l1;
            // The upper arm turns so the elbow lands on the solved point. The forearm then turns
            // toward a + dir * d, which is the target when reachable and the clamped point
            // otherwise.
            _rUpper.rotation = Quaternion.FromToRotation(_rLower.position - a, elbow - a) * _rUpper.rotation;
            _rLower.rotation = Quaternion.FromToRotation(_rHand.position - _rLower.position, a + dir * d - _rLower.position) * _rLower.rotation;
            if (RuleLog.Due("MusketRig.TwoBoneIk", 2)) ModLog.Every("MusketRig.TwoBoneIk", 2, $"MusketRig.TwoBoneIk: reach {d:0.00} of {(l1 + l2):0.00} m");
        }

        /// <summary>
        /// Places the model between the hold and carry grips by the carry weight, and toward
        /// the reload grip by <paramref name="w"/>; while reloading the ramrod rides above the muzzle.
        /// </summary>
        private void PlaceModel(float w, float seconds)
        {
            if (RuleLog.Due("MusketRig.PlaceModel", 2)) ModLog.Every("MusketRig.PlaceModel", 2, $"MusketRig.PlaceModel(w={RuleLog.Shown(w)}, seconds={RuleLog.Shown(seconds)})");
            var hold = MusketPoses.GripHold;
            var side = MusketPoses.GripSide;
            var reload = MusketPoses.GripReload;
            // Each grip array holds a position (indices 0 to 2) followed by Euler angles (3 to 5).
            // Hold blends to the carry grip by the carry weight.
            var pos = Vector3.Lerp(new Vector3(hold[0], hold[1], hold[2]), new Vector3(side[0], side[1], side[2]), _carry);
            var rot = Quaternion.Slerp(Quaternion.Euler(hold[3], hold[4], hold[5]), Quaternion.Euler(side[3], side[4], side[5]), _carry);
            // The reload grip then blends in by w. For example, carry 0 and w 0.5 put the model
            // halfway between the hold and reload grips.
            _model.localPosition = Vector3.Lerp(pos, new Vector3(reload[0], reload[1], reload[2]), w);
            _model.localRotation = Quaternion.Slerp(rot, Quaternion.Euler(reload[3], reload[4], reload[5]), w);

            if (_rod == null) { if (RuleLog.Due("MusketRig.PlaceModel:75", 2)) ModLog.Every("MusketRig.PlaceModel:75", 2, "MusketRig.PlaceModel: returns because _rod == null (line 75)"); return; }
            // The inward rod position is the home position raised by 0.06 and moved along its
            // parent's z by 0.8 + RodAboveMuzzle - 0.61.
            var inward = new Vector3(_rodHome.x, _rodHome.y + 0.06f, _rodHome.z + 0.8f + MusketPoseRules.RodAboveMuzzle(seconds, _stroke) - 0.61f);
            // The rod switches between inward and home at w 0.5, with no blend between them.
            _rod.localPosition = w > 0.5f ? inward : _rodHome;
        }

        private void OnDestroy()
        {
            // Releases the pose handler created by EnsureHandler.
            _handler?.Dispose();
        }

        /// <summary>
        /// Holds the spine muscles steady: each follows the game's value slowly, and the pose
        /// takes the followed value by <paramref name="steadiness"/>.
        /// </summary>
        private void SteadySpine(float steadiness)
        {
            if (RuleLog.Due("MusketRig.SteadySpine", 2)) ModLog.Every("MusketRig.SteadySpine", 2, "MusketRig.SteadySpine(steadiness=" + RuleLog.Shown(steadiness) + ")");
            var now = Time.time;
            // A first call after the spine was reset uses 0 seconds, and the loop below seeds the
            // followed values from the game's.
            var seconds = _spineSet ? now - _lastPosed : 0f;
            _lastPosed = now;
            var follow = MusketPoseRules.FollowFactor(seconds, SpineSeconds);
            for (var i = 0; i < SpineMuscles; i++)
            {
                var game = _pose.muscles[i];
                _spine[i] = _spineSet ? _spine[i] + (game - _spine[i]) * follow : game;
                // Steadiness 0 keeps the game's value and 1 uses the followed value. For example,
                // game 0.4, followed 0.2 and steadiness 0.5 give 0.3.
                _pose.muscles[i] = game + (_spine[i] - game) * steadiness;
            }
            _spineSet = true;
        }
    }
}
