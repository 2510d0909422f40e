/*
 * Flies one cannon ball on the owning machine, step by step in FixedUpdate, and applies its hits.
 * Launch records the start point, velocity, horizontal direction and aimed distance. Each physics
 * step advances the arc with ThrowArcRules.Step, then sweeps a sphere along the step's segment and
 * hands the nearest collider that isn't ignored to Impact. CannonRules decides whether the ball
 * stops, stops after dealing damage, or passes through with less momentum and is re-aimed by
 * LaunchSolver at a new landing point. Stop drops one ball item, hides the ball, fills the static
 * Last* fields that every instance shares, and schedules removal of the network object. MakeHit
 * reads _mobile, _ball and _blunt as Arm and Launch last set them, and _momentum as it stands at
 * hit time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Cannon.Domain;
using GunPowdered.Features.Grenades.Domain;
using GunPowdered.Features.Skilling.Domain;
using GunPowdered.Features.Skilling.Infrastructure;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using UnityEngine;

namespace GunPowdered.Features.Cannon.Infrastructure
{
    // One cannon ball in flight. It's a network object; the owner's machine does the flying
    // and the hitting.
    internal sealed class CannonBallFlight : MonoBehaviour
    {
        /// <summary>
        /// Radius of the swept sphere, and the height above the stop point at which the dropped
        /// ball item appears.
        /// </summary>
        private const float BallRadius = 0.05f;
        /// <summary>
        /// Seconds between Stop and Remove. The ball is hidden during this time and destroyed when
        /// it ends.
        /// </summary>
        private const float RemoveDelay = 0.4f;
        /// <summary>
        /// Horizontal distance from the last tree passed through within which TreeLog colliders are
        /// ignored.
        /// </summary>
        private const float TreeLogReach = 4f;
        /// <summary>
        /// Static hit buffer shared by every ball. SphereCastNonAlloc fills at most its 32 slots,
        /// so any further hits in one segment are not seen.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        /// <summary>
        /// Layer mask cached by Mask(). 0 means it has not been built yet.
        /// </summary>
        private static int _mask;

        private ZNetView _nview;
        private bool _flying;
        /// <summary>
        /// Simulated position. Between a clear segment's write to transform.position and the next
        /// step, it can run ahead of the transform.
        /// </summary>
        private Vector3 _pos;
        private Vector3 _vel;
        /// <summary>
        /// Launch point. Every flat distance (pass point, landing point, report) is measured from
        /// here.
        /// </summary>
        private Vector3 _origin;
        /// <summary>
        /// Unit horizontal direction of the launch. Re-aimed landing points are placed along it,
        /// and it is the fallback hit direction when velocity is zero.
        /// </summary>
        private Vector3 _flatDir;
        private float _age;
        /// <summary>
        /// Aimed horizontal distance in metres from _origin.
        /// </summary>
        private float _target;
        /// <summary>
        /// Launch speed. After a pass-through, the new speed is this value times _momentum.
        /// </summary>
        private float _speed;
        /// <summary>
        /// Number of objects passed through so far. CannonRules reads it to choose the next
        /// impact's outcome and the momentum left.
        /// </summary>
        private int _passed;
        /// <summary>
        /// Multiplier on every damage type and on push force. It starts at full and is reset only
        /// by CannonRules.MomentumAfter on a pass-through.
        /// </summary>
        private float _momentum = 1f;
        private Character _shooter;
        private Transform _ignore;
        /// <summary>
        /// Contact point of the last tree passed through, or null when no tree has been passed.
        /// </summary>
        private Vector3? _passedTreeAt;
        private bool _mobile;
        /// <summary>
        /// Item name of the loaded ball. This default is used for damage and for the dropped item
        /// until Arm replaces it.
        /// </summary>
        private string _ball = "GP_CannonBall";
        /// <summary>
        /// Instance IDs (from RootId) of whole objects already passed through. Other colliders of
        /// the same object are then skipped rather than hit again.
        /// </summary>
        private readonly HashSet<int> _passedRoots = new HashSet<int>();
        /// <summary>
        /// One "name damage" entry per damaging impact, joined into the landing report by Stop.
        /// </summary>
        private readonly List<string> _hits = new List<string>();

        /// <summary>
        /// Skill factor that scales only the cannon's blunt damage. Launch sets it from the
        /// shooter's cannon skill.
        /// </summary>
        private float _blunt = 1f;

        // what it last did, for the log
        internal static string LastReport { get; private set; } = "no shot yet";
        /// <summary>
        /// Where the latest ball stopped. Null until it stops, and again after Launch or ClearLast.
        /// </summary>
        internal static Vector3? LastStop { get; private set; }
        internal static float LastDistance { get; private set; }
        internal static int LastPassed { get; private set; }
        internal static int LastHitCount { get; private set; }
        internal static float LastAimed { get; private set; }
        /// <summary>
        /// Damage of each damaging impact of the latest shot, in order. Launch and ClearLast empty
        /// it.
        /// </summary>
        internal static readonly List<float> LastDamages = new List<float>();
        /// <summary>
        /// Flat distance of the latest pass-through from the launch point. 0 when nothing was
        /// passed.
        /// </summary>
        internal static float LastPassAt { get; private set; }

        /// <summary>
        /// Resets only the stop point, report, damages, pass count and pass distance. LastDistance,
        /// LastHitCount, LastAimed, LastBall, LastShotDamage and InFlight keep their values.
        /// </summary>
        internal static void ClearLast()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonBallFlight.ClearLast()");
            LastStop = null;
            LastReport = "not fired yet";
            LastDamages.Clear();
            LastPassed = 0;
            LastPassAt = 0f;
        }

        internal static string LastBall { get; private set; } = "";

        internal static string LastShotDamage { get; private set; } = "";

        /// <summary>
        /// A single static flag for all balls. Launch of any ball sets it, and Stop of any ball
        /// clears it.
        /// </summary>
        internal static bool InFlight { get; private set; }

        private void Awake()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonBallFlight.Awake()");
            // Launch, FixedUpdate and Remove all check this view and do nothing useful without a
            // valid one.
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Returns false without flying when the network view is missing or invalid. Otherwise it
        /// resets the shared Last* state and starts the flight from the object's current position.
        /// </summary>
        internal bool Launch(Character shooter, Transform ignoreRoot, Vector3 velocity, float targetFlat)
        {
            if (_nview == null || !_nview.IsValid())
            {
                if (RuleLog.Due("CannonBallFlight.Launch:82", 2.0)) ModLog.Every("CannonBallFlight.Launch:82", 2.0, "CannonBallFlight.Launch: returns false because _nview == null || !_nview.IsValid() (line 82)");
                return false;
            }
            _shooter = shooter;
            // The factor is read before the skill is raised on the next line, so this shot uses
            // the level from before it was fired.
            _blunt = SkillRules.CannonBluntFactor(GunSkills.Level(shooter, GunSkills.Cannons));
            GunSkills.Raise(shooter, GunSkills.Cannons, 1f);
            // Recomputed here because _blunt has just changed. It overwrites any value Arm wrote
            // earlier.
            LastShotDamage =
                Damage().ToString();
            _ignore = ignoreRoot;
            _pos = _origin = transform.position;
            _vel = velocity;
            _speed = velocity.magnitude;
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            // A straight-up or zero velocity has no horizontal part to normalize, so forward is
            // used instead.
            _flatDir = flat.sqrMagnitude > 0f ? flat.normalized : Vector3.forward;
            _target = targetFlat;
            _flying = true;
            InFlight = true;
            LastStop = null;
            LastDamages.Clear();
            LastAimed = targetFlat;
            LastPassAt = 0f;
            LastReport = "in flight";
            ModLog.Verbose("CannonBallFlight: launched at " + Fmt(_speed) + " m/s towards "
                + Fmt(targetFlat) + " m, from " + _origin.ToString("0.0"));
            return true;
        }

        /// <summary>
        /// Only the owner of the network object simulates. Every other machine returns at once. Any
        /// exception stops the ball where it is, so the ball item still drops.
        /// </summary>
        private void FixedUpdate()
        {
            try
            {
                if (!_flying || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
                {
                    if (RuleLog.Due("CannonBallFlight.FixedUpdate:110", 2.0)) ModLog.Every("CannonBallFlight.FixedUpdate:110", 2.0, "CannonBallFlight.FixedUpdate: returns because !_flying || _nview == null || !_nview.IsValid() || !_nview.IsOwner() (line 110)");
                    return;
                }
                float dt = Time.fixedDeltaTime;
                _age += dt;

                // The position before the step is kept so the sweep covers exactly this tick's
                // movement.
                Vector3 from = _pos;

                ArcVector p = ToArc(_pos);
                ArcVector v = ToArc(_vel);
                // Moves p and v forward by one fixed step under the configured cannon gravity.
                ThrowArcRules.Step(ref p, ref v, ModSettings.CannonGravity.Value, 0f, dt);
                _pos = ToVec(p);
                _vel = ToVec(v);

                if (RuleLog.Due("cannon-ball-flight", 2.0))
                    ModLog.Every("cannon-ball-flight", 2.0, "CannonBallFlight: ball at " + _pos.ToString("0.0") + ", " + Fmt(_vel.magnitude) + " m/s, " + Fmt(Flat(_origin, _pos))
                        + " m out, passed " + _passed + ", age " + Fmt(_age) + " s");

                // When Segment returns true, the ball has either stopped or been moved to a pass
                // point by PassThrough, which already set both _pos and the transform. The write
                // below and the time check are therefore skipped for this tick.
                if (Segment(from, _pos))
                {
                    if (RuleLog.Due("CannonBallFlight.FixedUpdate:120", 2.0)) ModLog.Every("CannonBallFlight.FixedUpdate:120", 2.0, "CannonBallFlight.FixedUpdate: returns because Segment(from, _pos) (line 120)");
                    return;
                }

                transform.position = _pos;

                // Limits the flight to the configured time. The ball stops at its current point in
                // the air and the item drops there.
                if (_age >= ModSettings.CannonMaxFlightSeconds.Value)
                    Stop(_pos, "time ran out in the air");
            }
            catch (NullReferenceException ex)
            {
                ModLog.Warn("CannonBallFlight.FixedUpdate: NullReferenceException - an object it used is not set or was taken away - "
                    + ex.GetType().Name + ": " + ex.Message + " - the ball drops where it is\n" + ex.StackTrace);
                Stop(_pos, "error");
            }
            catch (MissingReferenceException ex)
            {
                ModLog.Warn("CannonBallFlight.FixedUpdate: MissingReferenceException - a destroyed Unity object was used - "
                    + ex.GetType().Name + ": " + ex.Message + " - the ball drops where it is\n" + ex.StackTrace);
                Stop(_pos, "error");
            }
            catch (Exception ex)
            {
                ModLog.Warn("CannonBallFlight.FixedUpdate: " + ex.GetType().Name + ": " + ex.Message + " - the ball drops where it is\n" + ex.StackTrace);
                Stop(_pos, "error");
            }
        }

        // True when the ball stopped or was turned somewhere along this segment.
        private bool Segment(Vector3 from, Vector3 to)
        {
            if (RuleLog.Due("CannonBallFlight.Segment", 2.0)) ModLog.Every("CannonBallFlight.Segment", 2.0, "CannonBallFlight.Segment(from=" + RuleLog.Shown(from) + ", to=" + RuleLog.Shown(to) + ")");
            // A zero-length step casts nothing and reports no impact.
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len <= 0f)
            {
                if (RuleLog.Due("CannonBallFlight.Segment:147", 2.0)) ModLog.Every("CannonBallFlight.Segment:147", 2.0, "CannonBallFlight.Segment: returns false because len <= 0f (line 147)");
                return false;
            }
            int n = Physics.SphereCastNonAlloc(from, BallRadius, d / len, Hits, len, Mask(),
                QueryTriggerInteraction.Ignore);
            // SphereCastNonAlloc does not guarantee distance order, and the loop must reach the
            // nearest collider first, so the hits are sorted.
            Array.Sort(Hits, 0, n, HitOrder.Instance);

            // Impact returns true on every path, so only the first collider that isn't ignored is
            // handled. Colliders farther along this segment are not processed.
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = Hits[i];
                if (Ignored(h.collider))
                {
                    if (RuleLog.Due("CannonBallFlight.Segment:153", 2.0)) ModLog.Every("CannonBallFlight.Segment:153", 2.0, "CannonBallFlight.Segment: skips to the next item (continue) because Ignored(h.collider) (line 153)");
                    continue;
                }
                // A distance of 0 means the sphere already overlapped the collider at the segment
                // start. That hit's point is not used; the segment start stands in for it.
                Vector3 at = h.distance > 0f ? h.point : from;
                // A zero normal is replaced by the reverse of the travel direction, so Stop's
                // offset moves the ball back along its path.
                if (Impact(h.collider, at, h.normal.sqrMagnitude > 0f ? h.normal : -d / len))
                {
                    if (RuleLog.Due("CannonBallFlight.Segment:155", 2.0)) ModLog.Every("CannonBallFlight.Segment:155", 2.0, "CannonBallFlight.Segment: returns true because Impact(h.collider, at, h.normal.sqrMagnitude > 0f ? h.normal : -d / len) (line 155)");
                    return true;
                }
            }
            if (RuleLog.Due("CannonBallFlight.Segment:157", 2.0)) ModLog.Every("CannonBallFlight.Segment:157", 2.0, "CannonBallFlight.Segment: returns false (line 157)");
            return false;
        }

        /// <summary>
        /// Checks run in order: missing collider, anything under the ignore root given to Launch,
        /// the shooter, the ball itself, creatures that shouldn't be hit, logs near the last tree
        /// passed, and objects already passed. The first match returns true.
        /// </summary>
        private bool Ignored(Collider c)
        {
            if (RuleLog.Due("CannonBallFlight.Ignored", 2.0)) ModLog.Every("CannonBallFlight.Ignored", 2.0, "CannonBallFlight.Ignored(c=" + RuleLog.Shown(c) + ")");
            if (c == null) return true;
            Transform t = c.transform;
            if (_ignore != null && t.IsChildOf(_ignore))
            {
                if (RuleLog.Due("CannonBallFlight.Ignored:165", 2.0)) ModLog.Every("CannonBallFlight.Ignored:165", 2.0, "CannonBallFlight.Ignored: returns true because _ignore != null && t.IsChildOf(_ignore) (line 165)");
                return true;
            }
            if (_shooter != null && t.IsChildOf(_shooter.transform))
            {
                if (RuleLog.Due("CannonBallFlight.Ignored:166", 2.0)) ModLog.Every("CannonBallFlight.Ignored:166", 2.0, "CannonBallFlight.Ignored: returns true because _shooter != null && t.IsChildOf(_shooter.transform) (line 166)");
                return true;
            }
            if (t.IsChildOf(transform))
            {
                if (RuleLog.Due("CannonBallFlight.Ignored:167", 2.0)) ModLog.Every("CannonBallFlight.Ignored:167", 2.0, "CannonBallFlight.Ignored: returns true because t.IsChildOf(transform) (line 167)");
                return true;
            }

            // Any creature that HitsCreature rejects is flown through. Note that HitsCreature
            // writes a decision log on each call.
            Character ch = c.GetComponentInParent<Character>();
            if (ch != null && !HitsCreature(ch))
            {
                if (RuleLog.Due("CannonBallFlight.Ignored:169", 2.0)) ModLog.Every("CannonBallFlight.Ignored:169", 2.0, "CannonBallFlight.Ignored: returns true because ch != null && !HitsCreature(ch) (line 169)");
                return true;
            }

            // Logs within TreeLogReach horizontally of the last tree passed are ignored, so the
            // ball is not stopped by pieces of that tree.
            if (_passedTreeAt != null && c.GetComponentInParent<TreeLog>() != null
                && Flat(_passedTreeAt.Value, c.transform.position) < TreeLogReach)
            {
                if (RuleLog.Due("CannonBallFlight.Ignored:171", 2.0)) ModLog.Every("CannonBallFlight.Ignored:171", 2.0, "CannonBallFlight.Ignored: returns true because _passedTreeAt.HasValue && c.GetComponentInParent<TreeLog>() != null && Flat(_passedTreeAt.Value, c.transform.position) < TreeLogReach (line 171)");
                return true;
            }

            // Returns false for anything new, so it becomes an impact.
            bool ignored = _passedRoots.Contains(RootId(c));
            if (RuleLog.Due("CannonBallFlight.Ignored:172", 2.0)) ModLog.Every("CannonBallFlight.Ignored:172", 2.0, $"CannonBallFlight.Ignored: returns {ignored} (line 172)");
            return ignored;
        }

        /// <summary>
        /// With a shooter, a creature counts as an enemy when BaseAI says so, or when it has an
        /// aggravatable AI and the shooter is a player. Without a shooter, any creature that is
        /// neither a player nor tamed counts as an enemy.
        /// </summary>
        private bool HitsCreature(Character ch)
        {
            bool isEnemy = _shooter != null
                ? (BaseAI.IsEnemy(_shooter, ch)
                   || (ch.GetBaseAI() != null && ch.GetBaseAI().IsAggravatable() && _shooter.IsPlayer()))
                : (!ch.IsPlayer() && !ch.IsTamed());

            // CannonRules receives the enemy flag together with both sides' PvP state and whether
            // the target is a player, and makes the final call.
            HitCheck check = new HitCheck(
                isEnemy,
                _shooter != null && _shooter.IsPVPEnabled(),
                ch.IsPlayer(),
                ch.IsPVPEnabled());

            bool hit = CannonRules.HitsCreature(check);
            ModLog.Decision("cannon ball target", hit ? "hit" : "flies through",
                Utils.GetPrefabName(ch.gameObject.name) + " (" + check + ", tamed " + ch.IsTamed() + ")");
            bool hitsCreature = hit;
            if (RuleLog.Due("CannonBallFlight.HitsCreature:185", 2.0)) ModLog.Every("CannonBallFlight.HitsCreature:185", 2.0, $"CannonBallFlight.HitsCreature: returns {hitsCreature} (line 185)");
            return hitsCreature;
        }

        // True when the ball stops or passes through and flies on from here.
        private bool Impact(Collider c, Vector3 at, Vector3 normal)
        {
            if (RuleLog.Due("CannonBallFlight.Impact", 2.0)) ModLog.Every("CannonBallFlight.Impact", 2.0, "CannonBallFlight.Impact(c=" + RuleLog.Shown(c) + ", at=" + RuleLog.Shown(at) + ", normal=" + RuleLog.Shown(normal) + ")");
            // Creatures and trees (TreeBase, else TreeLog) are passable. A solid is looked up only
            // when neither is present, so a creature or tree always takes priority over a building
            // or rock on the same object.
            Character creature = c.GetComponentInParent<Character>();
            IDestructible tree = c.GetComponentInParent<TreeBase>() ?? (IDestructible)c.GetComponentInParent<TreeLog>();
            IDestructible solid = (creature != null || tree != null) ? null : SolidOf(c);

            ImpactKind kind = KindOf(creature != null || tree != null, solid);
            // The outcome depends on the kind and on how many objects have already been passed.
            ImpactOutcome outcome = CannonRules.OnImpact(kind, _passed);

            // The impact effect plays for every outcome, including the one that deals no damage.
            Spark(at, normal);

            if (outcome == ImpactOutcome.Stop)
            {
                // Stops 0.07 m off the surface along the normal, with no damage dealt.
                Stop(at + normal * 0.07f, "stopped by " + Name(c));
                if (RuleLog.Due("CannonBallFlight.Impact:201", 2.0)) ModLog.Every("CannonBallFlight.Impact:201", 2.0, "CannonBallFlight.Impact: returns true (line 201)");
                return true;
            }

            // For any outcome other than Stop, damage is applied first and logged, whether the
            // ball then stops or passes.
            float was = Damage(creature, tree, solid, c, at);
            _hits.Add(Name(c) + " " + Fmt(was));
            LastDamages.Add(was);

            if (outcome == ImpactOutcome.StopWithDamage)
            {
                // Only buildings and rocks push the stop point off the surface. Creatures and
                // trees stop at the contact point.
                Vector3 spot = solid != null ? at + normal * 0.07f : at;
                Stop(spot,
                    "stopped by " + Name(c) + (solid != null ? " (building / rock, damaged)" : " (second target)"));
                if (RuleLog.Due("CannonBallFlight.Impact:210", 2.0)) ModLog.Every("CannonBallFlight.Impact:210", 2.0, "CannonBallFlight.Impact: returns true (line 210)");
                return true;
            }

            if (tree != null)
            {
                // Recorded before PassThrough so that Ignored skips that tree's logs on the
                // following steps.
                _passedTreeAt = at;
            }
            PassThrough(c, at);
            if (RuleLog.Due("CannonBallFlight.Impact:214", 2.0)) ModLog.Every("CannonBallFlight.Impact:214", 2.0, "CannonBallFlight.Impact: returns true (line 214)");
            return true;
        }

        /// <summary>
        /// Re-aims the ball from the contact point toward a new, shorter landing point. The current
        /// velocity is discarded and replaced by the solver's direction at reduced speed.
        /// </summary>
        private void PassThrough(Collider c, Vector3 at)
        {
            _passed++;
            _passedRoots.Add(RootId(c));
            // Momentum depends only on the pass count and the configured pass factor. It applies
            // to later hits and to the new speed.
            _momentum = CannonRules.MomentumAfter(_passed, ModSettings.CannonPassFactor.Value);

            float across = Flat(_origin, at);
            // CannonRules picks the new landing distance from the aimed distance and how far out
            // the pass happened.
            float landFlat = CannonRules.PassThroughLanding(_target, across);
            LastPassAt = across;

            Vector3 aim = _origin + _flatDir * landFlat;
            // The landing point takes the height of whatever surface is under it, so the solver
            // aims at real ground.
            aim.y = GroundY(aim);

            // Speed has a floor of 0.5 m/s. For example, 40 m/s at momentum 0.6 gives 24 m/s,
            // while 40 at 0.01 gives 0.4, which is raised to 0.5.
            float speed = Mathf.Max(0.5f, _speed * _momentum);
            LaunchSolution sol = LaunchSolver.Solve(ToArc(at), ToArc(aim), speed,
                ModSettings.CannonGravity.Value, Time.fixedDeltaTime);

            _pos = at;
            // The direction is used even when the solver reports the landing point as out of
            // reach. Reachability is only logged.
            _vel = ToVec(sol.Direction) * speed;
            transform.position = _pos;
            ModLog.Verbose("CannonBallFlight: passed " + Name(c) + " at " + Fmt(across) + " m, now "
                + Fmt(speed) + " m/s, lands at " + Fmt(landFlat) + " m (aimed " + Fmt(_target)
                + " m), reachable " + sol.Reachable);
        }

        private float HitCreature(Character creature, Vector3 at)
        {
            if (RuleLog.Due("CannonBallFlight.HitCreature", 2.0)) ModLog.Every("CannonBallFlight.HitCreature", 2.0, "CannonBallFlight.HitCreature(creature=" + RuleLog.Shown(creature) + ", at=" + RuleLog.Shown(at) + ")");
            HitData h = MakeHit(at);
            creature.Damage(h);

            // Record the hit with the damage read out of the hit itself, momentum included.
            string hit = "cannon ball hit " + creature.m_name;
            // The recorded total is pierce plus blunt taken from the HitData. Fire and pickaxe are
            // not counted.
            float total = h.m_damage.m_pierce + h.m_damage.m_blunt;
            FlightRecorder.Track(creature, hit,
                () => "hit by a cannon ball for " + Fmt(total) + " (pierce + blunt), pass " + _passed);
            float dealt = total;
            if (RuleLog.Due("CannonBallFlight.HitCreature:243", 2.0)) ModLog.Every("CannonBallFlight.HitCreature:243", 2.0, $"CannonBallFlight.HitCreature: returns {dealt} (line 243)");
            return dealt;
        }

        private float HitTree(IDestructible tree, Vector3 at)
        {
            if (RuleLog.Due("CannonBallFlight.HitTree", 2.0)) ModLog.Every("CannonBallFlight.HitTree", 2.0, "CannonBallFlight.HitTree(tree=" + RuleLog.Shown(tree) + ", at=" + RuleLog.Shown(at) + ")");
            HitData h = MakeHit(at);
            // The chop has to come off to fell the log, so make it fell the log.
            h.m_damage.m_chop = h.m_damage.m_pierce + h.m_damage.m_blunt;
            tree.Damage(h);
            float hitTreeReturn = h.m_damage.m_pierce + h.m_damage.m_blunt;
            if (RuleLog.Due("CannonBallFlight.HitTree:252", 2.0)) ModLog.Every("CannonBallFlight.HitTree:252", 2.0, $"CannonBallFlight.HitTree: returns {hitTreeReturn} (line 252)");
            return hitTreeReturn;
        }

        /// <summary>
        /// Passable wins over everything else. Otherwise a found solid means Solid, and nothing
        /// found means Ground.
        /// </summary>
        private static ImpactKind KindOf(bool passable, IDestructible solid)
        {
            if (RuleLog.Due("CannonBallFlight.KindOf", 2.0)) ModLog.Every("CannonBallFlight.KindOf", 2.0, "CannonBallFlight.KindOf(passable=" + RuleLog.Shown(passable) + ", solid=" + RuleLog.Shown(solid) + ")");
            if (passable) return ImpactKind.Passable;
            var kindOfReturn = solid != null ? ImpactKind.Solid : ImpactKind.Ground;
            if (RuleLog.Due("CannonBallFlight.KindOf:259", 2.0)) ModLog.Every("CannonBallFlight.KindOf:259", 2.0, $"CannonBallFlight.KindOf: returns {kindOfReturn} (line 259)");
            return kindOfReturn;
        }

        private float Damage(Character creature, IDestructible tree, IDestructible solid, Collider c, Vector3 at)
        {
            if (RuleLog.Due("CannonBallFlight.Damage", 2.0)) ModLog.Every("CannonBallFlight.Damage", 2.0, "CannonBallFlight.Damage(creature=" + RuleLog.Shown(creature) + ", tree=" + RuleLog.Shown(tree) + ", solid=" + RuleLog.Shown(solid) + ", c=" + RuleLog.Shown(c) + ", at=" + RuleLog.Shown(at) + ")");
            // A creature takes precedence, then a tree. Only when neither is present does the
            // solid path run.
            if (creature != null) return HitCreature(creature, at);
            float damageReturn = tree != null ? HitTree(tree, at) : HitSolid(solid, c, at);
            if (RuleLog.Due("CannonBallFlight.Damage:267", 2.0)) ModLog.Every("CannonBallFlight.Damage:267", 2.0, $"CannonBallFlight.Damage: returns {damageReturn} (line 267)");
            return damageReturn;
        }

        private static IDestructible SolidOf(Collider c)
        {
            if (RuleLog.Due("CannonBallFlight.SolidOf", 2.0)) ModLog.Every("CannonBallFlight.SolidOf", 2.0, "CannonBallFlight.SolidOf(c=" + RuleLog.Shown(c) + ")");
            // The first match wins in this order: building piece, MineRock5, MineRock,
            // Destructible. The result is null when none is found.
            return (IDestructible)c.GetComponentInParent<WearNTear>()
                ?? (IDestructible)c.GetComponentInParent<MineRock5>()
                ?? (IDestructible)c.GetComponentInParent<MineRock>()
                ?? (IDestructible)c.GetComponentInParent<Destructible>();
        }

        private float HitSolid(IDestructible solid, Collider c, Vector3 at)
        {
            HitData h = MakeHit(at);
            // Vanilla rejects a hit on a building piece with a null hit collider.
            h.m_hitCollider = c;
            // Unlike the creature and tree paths, pickaxe damage is counted here. The total is
            // read before the hit is applied.
            float dealt = h.m_damage.m_pierce + h.m_damage.m_blunt + h.m_damage.m_pickaxe;
            bool building = solid is WearNTear;
            solid.Damage(h);
            ModLog.Verbose("CannonBallFlight: " + (building ? "building piece " : "rock ") + Name(c)
                + " takes " + Fmt(dealt) + " (momentum " + Fmt(_momentum) + ")");
            if (RuleLog.Due("CannonBallFlight.HitSolid:291", 2.0)) ModLog.Every("CannonBallFlight.HitSolid:291", 2.0, $"CannonBallFlight.HitSolid: returns {dealt} (line 291)");
            return dealt;
        }

        // Sets which cannon fired this round and which ball it carries; the shot's damage is
        // worked out again from them.
        internal void Arm(bool mobileCannon, string ball)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonBallFlight.Arm(mobileCannon=" + RuleLog.Shown(mobileCannon) + ", ball=" + RuleLog.Shown(ball) + ")");
            _mobile = mobileCannon;
            // CannonAmmoRules decides which name is kept. LastBall and LastShotDamage then reflect
            // that name.
            _ball = CannonAmmoRules.LoadedOrOld(ball);
            LastBall = _ball;
            LastShotDamage = Damage().ToString();
            ModLog.Verbose("CannonBallFlight: armed by the " + (_mobile ? "Mobile Cannon" : "Hand Cannon") + " with "
                + _ball + ": " + LastShotDamage);
        }

        // What a shot from this cannon with this ball is worth, before the momentum it has
        // built up by the time it lands.
        private ShotDamage Damage()
        {
            if (RuleLog.Due("CannonBallFlight.Damage", 2.0)) ModLog.Every("CannonBallFlight.Damage", 2.0, "CannonBallFlight.Damage()");
            // The cannon part comes from the mobile or hand cannon settings, chosen by _mobile.
            // Only its blunt setting is scaled by _blunt: for example, a blunt of 40 with _blunt
            // 1.2 gives 48. The ball's own damage is added to it.
            var damageReturn = ShotDamage.Sum(
                _mobile ? new ShotDamage(0f,
                    ModSettings.MobileCannonBlunt.Value * _blunt,
                    ModSettings.MobileCannonPickaxe.Value,
                    ModSettings.MobileCannonFire.Value, 0)
                        : new ShotDamage(0f,
                    ModSettings.CannonBlunt.Value * _blunt,
                    ModSettings.CannonPickaxe.Value,
                    ModSettings.CannonFire.Value, 0),
                BallDamage(_ball));
            if (RuleLog.Due("CannonBallFlight.Damage:40", 2.0)) ModLog.Every("CannonBallFlight.Damage:40", 2.0, $"CannonBallFlight.Damage: returns {damageReturn} (line 40)");
            return damageReturn;
        }

        internal static ShotDamage BallDamage(string ball)
        {
            if (RuleLog.Due("CannonBallFlight.BallDamage", 2.0)) ModLog.Every("CannonBallFlight.BallDamage", 2.0, "CannonBallFlight.BallDamage(ball=" + RuleLog.Shown(ball) + ")");
            // Only this exact name gets flametal values. Any other name, including the default,
            // gets the iron values.
            if (ball == "GP_FlametalCannonBall")
                return new ShotDamage(ModSettings.FlametalBallPierce.Value, 0f, 0f, 0f,
                    Mathf.RoundToInt(ModSettings.FlametalBallToolTier.Value));
            var ballDamageReturn = new ShotDamage(ModSettings.IronBallPierce.Value, 0f, 0f, 0f,
                    Mathf.RoundToInt(ModSettings.IronBallToolTier.Value));
            if (RuleLog.Due("CannonBallFlight.BallDamage:48", 2.0)) ModLog.Every("CannonBallFlight.BallDamage:48", 2.0, $"CannonBallFlight.BallDamage: returns {ballDamageReturn} (line 48)");
            return ballDamageReturn;
        }

        private HitData MakeHit(Vector3 at)
        {
            if (RuleLog.Due("CannonBallFlight.MakeHit", 2.0)) ModLog.Every("CannonBallFlight.MakeHit", 2.0, "CannonBallFlight.MakeHit(at=" + RuleLog.Shown(at) + ")");
            HitData hit = new HitData();
            // Every damage type is scaled by the current momentum, so each pass-through weakens
            // later hits.
            ShotDamage dealt = Damage().Times(_momentum);
            hit.m_damage.m_pierce = dealt.Pierce;
            hit.m_damage.m_blunt = dealt.Blunt;
            hit.m_damage.m_pickaxe = dealt.Pickaxe;
            // The fire value is the per-second figure turned into a total by BurnRules.
            hit.m_damage.m_fire = BurnRules.Total(dealt.FirePerSecond);
            hit.m_point = at;
            // The hit direction follows the current velocity, or the launch's horizontal direction
            // when velocity is zero.
            hit.m_dir = _vel.sqrMagnitude > 0f ? _vel.normalized : _flatDir;
            // Push force scales with momentum, for example 30 at full momentum or 15 at momentum
            // 0.5.
            hit.m_pushForce = 30f * _momentum;
            hit.m_toolTier = (short)dealt.ToolTier;
            // Hits without a shooter carry no attacker.
            if (_shooter != null)
                hit.SetAttacker(_shooter);
            HitData makeHitReturn = hit;
            if (RuleLog.Due("CannonBallFlight.MakeHit:65", 2.0)) ModLog.Every("CannonBallFlight.MakeHit:65", 2.0, $"CannonBallFlight.MakeHit: returns {makeHitReturn} (line 65)");
            return makeHitReturn;
        }

        private void Spark(Vector3 at, Vector3 normal)
        {
            if (RuleLog.Due("CannonBallFlight.Spark", 2.0)) ModLog.Every("CannonBallFlight.Spark", 2.0, "CannonBallFlight.Spark(at=" + RuleLog.Shown(at) + ", normal=" + RuleLog.Shown(normal) + ")");
            CannonEffects.PlayImpact(at, normal);
        }

        private void Stop(Vector3 at, string why)
        {
            // A second call does nothing, so the ball drops only one item and schedules only one
            // removal.
            if (!_flying)
            {
                if (RuleLog.Due("CannonBallFlight.Stop:77", 2.0)) ModLog.Every("CannonBallFlight.Stop:77", 2.0, "CannonBallFlight.Stop: returns because !_flying (line 77)");
                return;
            }
            _flying = false;
            InFlight = false;

            // The item is lifted by BallRadius above the stop point.
            CannonInventory.Drop(_ball, 1, at + Vector3.up * BallRadius);
            // The object lives on until Remove, so it is hidden at once.
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
                r.enabled = false;

            LastStop = at;
            LastDistance = Flat(_origin, at);
            LastPassed = _passed;
            LastHitCount = _hits.Count;
            LastReport = "landed at " + Fmt(LastDistance) + " m (aimed " + Fmt(_target) + " m), passed "
                + _passed + ", " + why + ", hits: " + (_hits.Count == 0 ? "none" : string.Join(", ", _hits.ToArray()));
            ModLog.Info("CannonBallFlight: " + LastReport);
            // Invoke finds Remove by name. nameof keeps that name in step with the method if it is
            // renamed.
            Invoke(nameof(Remove), RemoveDelay);
        }

        private void Remove()
        {
            if (RuleLog.Due("CannonBallFlight.Remove", 2.0)) ModLog.Every("CannonBallFlight.Remove", 2.0, "CannonBallFlight.Remove()");
            // Only the owner destroys the network object, and only while its view is still valid.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                ZNetScene.instance.Destroy(gameObject);
        }

        // What's under a spot, for the ball's landing point.
        private static float GroundY(Vector3 spot)
        {
            if (RuleLog.Due("CannonBallFlight.GroundY", 2.0)) ModLog.Every("CannonBallFlight.GroundY", 2.0, "CannonBallFlight.GroundY(spot=" + RuleLog.Shown(spot) + ")");
            // Casts down 200 m from 60 m above the spot, so it finds surfaces from 60 m above to
            // 140 m below it.
            if (Physics.Raycast(spot + Vector3.up * 60f, Vector3.down, out RaycastHit h, 200f,
                    LayerMask.GetMask("Default", "static_solid", "terrain", "piece"),
                    QueryTriggerInteraction.Ignore))
            {
                float groundReturn = h.point.y;
                if (RuleLog.Due("CannonBallFlight.GroundY:103", 2.0)) ModLog.Every("CannonBallFlight.GroundY:103", 2.0, $"CannonBallFlight.GroundY: returns {groundReturn} because Physics.Raycast(spot + (Vector3.up * 60f), Vector3.down, out h, 200f, ground, QueryTriggerInteraction.Ignore) (line 103)");
                return groundReturn;
            }
            // With no surface hit, it falls back to the zone system's ground height, or to the
            // spot's own height when there is no zone system.
            float terrainY = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y;
            if (RuleLog.Due("CannonBallFlight.GroundY:104", 2.0)) ModLog.Every("CannonBallFlight.GroundY:104", 2.0, $"CannonBallFlight.GroundY: returns {terrainY} (line 104)");
            return terrainY;
        }

        internal static int Mask()
        {
            if (RuleLog.Due("CannonBallFlight.Mask", 2.0)) ModLog.Every("CannonBallFlight.Mask", 2.0, "CannonBallFlight.Mask()");
            // Built on first use and reused after that. The character and hitbox layers are
            // included so creatures can be swept.
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "vehicle", "character", "character_net", "character_ghost", "character_noenv", "hitbox");
            int maskReturn = _mask;
            if (RuleLog.Due("CannonBallFlight.Mask:113", 2.0)) ModLog.Every("CannonBallFlight.Mask:113", 2.0, $"CannonBallFlight.Mask: returns {maskReturn} (line 113)");
            return maskReturn;
        }

        private static int RootId(Collider c)
        {
            if (RuleLog.Due("CannonBallFlight.RootId", 2.0)) ModLog.Every("CannonBallFlight.RootId", 2.0, "CannonBallFlight.RootId(c=" + RuleLog.Shown(c) + ")");
            // A collider is often one of many belonging to one object, so the whole thing they
            // belong to counts as being passed through.
            GameObject o = (c.GetComponentInParent<Character>()
                ?? (UnityEngine.Component)c.GetComponentInParent<TreeBase>()
                ?? c.GetComponentInParent<TreeLog>()
                ?? (UnityEngine.Component)c.transform.root).gameObject;
            // This is the key stored in _passedRoots. The object chosen is the creature, else the
            // tree, else the log, else the collider's top-level transform.
            int rootReturn = o.GetInstanceID();
            if (RuleLog.Due("CannonBallFlight.RootId:121", 2.0)) ModLog.Every("CannonBallFlight.RootId:121", 2.0, $"CannonBallFlight.RootId: returns {rootReturn} (line 121)");
            return rootReturn;
        }

        private static string Name(Collider c)
        {
            if (RuleLog.Due("CannonBallFlight.Name", 2.0)) ModLog.Every("CannonBallFlight.Name", 2.0, "CannonBallFlight.Name(c=" + RuleLog.Shown(c) + ")");
            Character ch = c.GetComponentInParent<Character>();
            // Uses the creature's object, else the collider's rigidbody object, else the top-level
            // object, and strips the name down to its prefab name.
            string nameReturn = Utils.GetPrefabName((ch != null ? ch.gameObject
                : c.attachedRigidbody != null ? c.attachedRigidbody.gameObject : c.transform.root.gameObject).name);
            if (RuleLog.Due("CannonBallFlight.Name:129", 2.0)) ModLog.Every("CannonBallFlight.Name:129", 2.0, $"CannonBallFlight.Name: returns {nameReturn} (line 129)");
            return nameReturn;
        }

        /// <summary>
        /// Horizontal distance, ignoring height: from (0,0,0) to (3,10,4) it is 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
            => new Vector2(b.x - a.x, b.z - a.z).magnitude;

        /// <summary>
        /// These convert between Unity vectors and the ArcVector used by ThrowArcRules and
        /// LaunchSolver.
        /// </summary>
        private static ArcVector ToArc(Vector3 v) => new ArcVector(v.x, v.y, v.z);
        private static Vector3 ToVec(ArcVector v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>
        /// Formats to one decimal with the invariant culture, so 12.345 becomes "12.3" on any
        /// locale.
        /// </summary>
        private static string Fmt(float f)
            => f.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Sorts hits by ascending distance. The single Instance is reused for every sort.
        /// </summary>
        private sealed class HitOrder : IComparer<RaycastHit>
        {
            internal static readonly HitOrder Instance = new HitOrder();
            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
        }
    }
}
