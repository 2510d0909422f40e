using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Grenades.Domain;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Grenades.Infrastructure
{
    // Move the mouse to move the aim spot, right mouse button cancels.
    internal static class GrenadeAim
    {
        /// <summary>
        /// How long Target keeps the spot after a throw, for readers that run after the game has
        /// thrown.
        /// </summary>
        private const float LatchSeconds = 2f;
        private const float DefaultStartDistance = 8f;

        private static AimSpot _spot;
        private static Vector3 _latchedTarget;
        private static float _latchedUntil;
        private static bool _testHold;
        private static bool _testBlock;
        private static bool _testActive;
        private static Vector2 _testMouse;
        /// <summary>
        /// Idle outside aiming. Only FilterControls moves it out of Idle.
        /// </summary>
        private static AimPhase _phase = AimPhase.Idle;
        /// <summary>
        /// Horizontal unit vector fixed when aiming starts. Side degrees and distance are measured
        /// from it, so looking around while aiming does not swing the spot.
        /// </summary>
        private static Vector3 _forward = Vector3.forward;

        internal static bool Aiming
        {
            get { return _phase == AimPhase.Aiming; }
        }

        // Where the aim spot is: the drag point while aiming, otherwise the spot
        // it was last thrown onto, for a few seconds, because the throw condition
        // reads it after the game has already done the throw. Null when there is
        // nothing to aim at.
        internal static Vector3? Target
        {
            get
            {
                // Computed again on every read, so the ground height follows the current spot.
                if (_phase == AimPhase.Aiming && Player.m_localPlayer != null)
                    return TargetPoint(Player.m_localPlayer, _spot);
                // Reset, Cancelled and a new Begin all set this to zero, which ends the latch.
                if (Time.time < _latchedUntil)
                    return _latchedTarget;
                return null;
            }
        }

        // The screenshot rig calls this, nothing else does: the real keys go
        // through the game's own input, which the tests do not start.
        internal static void SetTestInput(bool active, bool hold, bool block)
        {
            _testActive = active;
            _testHold = hold;
            _testBlock = block;
            // Drops any leftover test mouse, so real input never inherits it.
            if (!active) _testMouse = Vector2.zero;
            ModLog.Verbose("GrenadeAim: test input " + (active ? "on, hold " + hold + ", block " + block : "off"));
        }

        internal static string Describe()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("GrenadeAim.Describe()");
            Vector3? target = Target;
            Player player = Player.m_localPlayer;
            // Distance is measured on the ground plane, ignoring the height difference.
            string where = target.HasValue && player != null
                ? "target " + target.Value.ToString("0.0") + ", "
                    + Vector3.Distance(new Vector3(player.transform.position.x, 0f, player.transform.position.z),
                        new Vector3(target.Value.x, 0f, target.Value.z))
                        .ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m"
                : "no target";
            string result = _phase + ", spot " + _spot + ", " + where;
            if (RuleLog.IsOn())
                ModLog.Verbose("GrenadeAim.Describe: returns " + result + " (line 58)");
            return result;
        }

        // The mouse is what moves the spot, and tests do not have a mouse.
        internal static void AddTestMouse(float right, float up)
        {
            _testMouse += new Vector2(right, up);
            ModLog.Verbose("GrenadeAim: test mouse " + _testMouse.ToString("0.0"));
        }

        // No aiming over a menu, a grenade of another kind leaving the hand or
        // the player going down.
        internal static void Reset(string why)
        {
            if (_phase != AimPhase.Idle)
                ModLog.State("grenade aim", _phase.ToString(), AimPhase.Idle.ToString(), why);
            _phase = AimPhase.Idle;
            // Dropping the latch means AimFor cannot later aim a throw at an old spot.
            _latchedUntil = 0f;
        }

        // The whole button input of one frame: while aiming, the throw is held
        // back and taken out of the button flags until the aim rules let it go.
        internal static void FilterControls(Player player, ref bool attack, ref bool attackHold,
                                            ref bool block, ref bool blockHold)
        {
            if (RuleLog.Due("GrenadeAim.FilterControls", 2.0)) ModLog.Every("GrenadeAim.FilterControls", 2.0, "GrenadeAim.FilterControls(player=" + RuleLog.Shown(player) + ", attack=" + RuleLog.Shown(attack) + ", attackHold=" + RuleLog.Shown(attackHold) + ", block=" + RuleLog.Shown(block) + ", blockHold=" + RuleLog.Shown(blockHold) + ")");
            if (!Applies(player))
            {
                // Only an active phase is reset. When already idle, a latched target keeps its
                // remaining seconds.
                if (_phase != AimPhase.Idle) Reset("no grenade in hand, menu open or feature off");
                if (RuleLog.Due("GrenadeAim.FilterControls:86", 2.0)) ModLog.Every("GrenadeAim.FilterControls:86", 2.0, "GrenadeAim.FilterControls: returns (line 86)");
                return;
            }
            // Test input replaces the real flags. Attack is forced off, so only the hold flag
            // starts and throws.
            if (_testActive)
            {
                attack = false;
                attackHold = _testHold;
                block = _testBlock;
                blockHold = _testBlock;
            }
            // The event is handled before the phase changes. Begin sets _spot, and a throw latches
            // the spot of the aim just ended.
            AimStep step = GrenadeAimRules.Next(_phase, attack || attackHold, block);
            if (step.Happened != AimEvent.None)
                Handle(player, step.Happened);
            _phase = step.Next;

            // Without an intercept the game sees the button flags unchanged.
            if (!step.Intercept)
            {
                if (RuleLog.Due("GrenadeAim.FilterControls:98", 2.0)) ModLog.Every("GrenadeAim.FilterControls:98", 2.0, "GrenadeAim.FilterControls: returns because !step.Intercept (line 98)");
                return;
            }
            attack = step.Attack;
            // The hold flag is always cleared, so the game only sees the single attack the rules
            // release.
            attackHold = false;
            if (step.SuppressBlock) { block = false; blockHold = false; }
        }

        // The mouse moves the spot while aiming, and the look stays still, so
        // the player stays where he throws from.
        internal static void FilterLook(Player player, ref Vector2 look)
        {
            if (RuleLog.Due("GrenadeAim.FilterLook", 2.0)) ModLog.Every("GrenadeAim.FilterLook", 2.0, "GrenadeAim.FilterLook(player=" + RuleLog.Shown(player) + ", look=" + RuleLog.Shown(look) + ")");
            // Outside aiming, and for any player but the local one, look passes through untouched.
            if (_phase != AimPhase.Aiming || player != Player.m_localPlayer) return;
            Vector2 mouse = _testActive ? _testMouse : look;
            // Test movement is consumed every aiming frame, so each AddTestMouse counts only once.
            _testMouse = Vector2.zero;
            if (mouse != Vector2.zero)
                _spot = _spot.Move(mouse.x, mouse.y, Tuning());
            // Zeroed look keeps the camera and the facing still while the mouse moves the spot.
            look = Vector2.zero;
        }

        // A launch direction towards the aim spot, turned by the launch angle;
        // false when there is no spot.
        internal static bool AimFor(Vector3 spawn, float launchAngle, out Vector3 aim)
        {
            aim = Vector3.zero;
            Vector3? target = Target;
            if (!target.HasValue)
            {
                if (RuleLog.Due("GrenadeAim.AimFor:130", 2.0)) ModLog.Every("GrenadeAim.AimFor:130", 2.0, "GrenadeAim.AimFor: returns false because !target.HasValue (line 130)");
                return false;
            }
            LaunchSolution solution = LaunchSolver.Solve(ToArc(spawn), ToArc(target.Value),
                ModSettings.GrenadeSpeed.Value, ModSettings.GrenadeGravity.Value, Time.fixedDeltaTime);
            aim = new Vector3(solution.Direction.X, solution.Direction.Y, solution.Direction.Z);
            // Tilts the solved direction within its own vertical plane, leaving the heading alone.
            if (launchAngle != 0f)
                aim = Quaternion.AngleAxis(-launchAngle, Vector3.Cross(Vector3.up, aim)) * aim;
            // An unreachable spot still returns true, with the solver's best elevation towards it.
            if (!solution.Reachable && ModLog.IsDue("grenade aim out of reach", 2.0))
                ModLog.Every("grenade aim out of reach", 2.0, "the spot " + target.Value.ToString("0.0")
                    + " is beyond the throw; aiming as far towards it as possible ("
                    + solution.ElevationDegrees.ToString("0.0") + " deg)");
            return true;
        }

        private static void Handle(Player player, AimEvent happened)
        {
            switch (happened)
            {
                case AimEvent.Started:
                    Begin(player);
                    if (RuleLog.Due("GrenadeAim.Handle:145", 2.0)) ModLog.Every("GrenadeAim.Handle:145", 2.0, "GrenadeAim.Handle: leaves the loop / case (break) (line 145)");
                    break;
                case AimEvent.Thrown:
                    // The point is copied at the throw, so the latched target no longer follows
                    // the player.
                    _latchedTarget = TargetPoint(player, _spot);
                    _latchedUntil = Time.time + LatchSeconds;
                    ModLog.Info("GrenadeAim: thrown onto " + _latchedTarget.ToString("0.0") + " (spot " + _spot + ")");
                    break;
                case AimEvent.Cancelled:
                    _latchedUntil = 0f;
                    ModLog.Info("GrenadeAim: cancelled with the right button, nothing thrown");
                    break;
                default:
                    ModLog.Verbose("GrenadeAim: nothing to do for " + happened);
                    break;
            }
        }

        // At the end of the arc the mod draws, or at a default distance along
        // the player's line of sight when there is no arc yet.
        private static void Begin(Player player)
        {
            Vector3 look = player.GetLookDir();
            _forward = new Vector3(look.x, 0f, look.z);
            // Looking almost straight up or down leaves a near-zero horizontal part, below 0.001 m
            // in length. The body's forward is used then instead.
            _forward = _forward.sqrMagnitude > 1e-6f ? _forward.normalized : player.transform.forward;

            Vector3? landing = ThrowArcView.LastLanding;
            float distance = DefaultStartDistance;
            if (landing.HasValue)
            {
                Vector3 flat = landing.Value - player.transform.position;
                // Only the horizontal distance to the arc's landing is used. Its height is found
                // again by TargetPoint.
                distance = new Vector2(flat.x, flat.z).magnitude;
            }
            _spot = AimSpot.Start(distance, Tuning());
            _latchedUntil = 0f;
            ModLog.Info("GrenadeAim: aiming started at " + _spot + (landing.HasValue
                ? " (where the arc pointed)" : " (no arc yet, default distance)"));
        }

        private static bool Applies(Player player)
        {
            if (RuleLog.Due("GrenadeAim.Applies", 2.0)) ModLog.Every("GrenadeAim.Applies", 2.0, "GrenadeAim.Applies(player=" + RuleLog.Shown(player) + ")");
            // Only the living local player aims.
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            if (!ModSettings.FeatureOn(ModSettings.EnableGrenades))
            {
                if (RuleLog.Due("GrenadeAim.Applies:183", 2.0)) ModLog.Every("GrenadeAim.Applies:183", 2.0, "GrenadeAim.Applies: returns false because !ModSettings.FeatureOn(ModSettings.EnableGrenades) (line 183)");
                return false;
            }
            if (InventoryGui.IsVisible() || Menu.IsVisible())
            {
                if (RuleLog.Due("GrenadeAim.Applies:184", 2.0)) ModLog.Every("GrenadeAim.Applies:184", 2.0, "GrenadeAim.Applies: returns false because InventoryGui.IsVisible() || Menu.IsVisible() (line 184)");
                return false;
            }
            bool result = GrenadeSetup.IsGrenade(player.GetCurrentWeapon());
            if (RuleLog.Due("GrenadeAim.Applies:185", 2.0)) ModLog.Every("GrenadeAim.Applies:185", 2.0, "GrenadeAim.Applies: returns " + result + " (line 185)");
            return result;
        }

        // Where a distance and a side ask for: the viewing direction turned by
        // the side, out from the player, onto the ground. No ground in that
        // direction (a drop) keeps the height of the player.
        private static Vector3 TargetPoint(Player player, AimSpot spot)
        {
            if (RuleLog.Due("GrenadeAim.TargetPoint", 2.0)) ModLog.Every("GrenadeAim.TargetPoint", 2.0, "GrenadeAim.TargetPoint(player=" + RuleLog.Shown(player) + ", spot=" + RuleLog.Shown(spot) + ")");
            // Example: SideDegrees 0 and Distance 10 give a point 10 m along _forward, at the
            // player's height before the ground is found.
            Vector3 direction = Quaternion.AngleAxis(spot.SideDegrees, Vector3.up) * _forward;
            Vector3 point = player.transform.position + direction * spot.Distance;
            // The ray starts 30 m above the point and reaches 50 m below it, ignoring triggers.
            // Its first hit is the highest solid, so a roof above ground wins. Nothing hit keeps
            // the player's height.
            if (Physics.Raycast(point + Vector3.up * 30f, Vector3.down, out var hit, 80f,
                ThrowArcView.SolidsMask(), QueryTriggerInteraction.Ignore))
                point.y = hit.point.y;
            {
                Vector3 vector_ = point;
                if (RuleLog.Due("GrenadeAim.TargetPoint:196", 2.0)) ModLog.Every("GrenadeAim.TargetPoint:196", 2.0, "GrenadeAim.TargetPoint: returns " + RuleLog.Shown(vector_) + " (line 196)");
                return vector_;
            }
        }

        private static AimTuning Tuning()
        {
            // Read on every call, so changed settings apply to the next move.
            return new AimTuning(
                ModSettings.GrenadeAimMetersPerUnit.Value,
                ModSettings.GrenadeAimDegreesPerUnit.Value,
                ModSettings.GrenadeAimMinDistance.Value,
                ModSettings.GrenadeAimMaxDistance.Value,
                ModSettings.GrenadeAimMaxSide.Value);
        }

        private static ArcVector ToArc(Vector3 v) { return new ArcVector(v.x, v.y, v.z); }
    }
}
