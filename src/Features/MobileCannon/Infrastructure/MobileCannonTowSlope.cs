using GunPowdered.Core;

namespace GunPowdered.Features.MobileCannon.Infrastructure
{
    using KydlCore.Common;
    using UnityEngine;
    using GunPowdered.Features.MobileCannon.Domain;

    /// <summary>
    /// Slope geometry for the tow, kept out of <see cref="MobileCannonTow"/> so the wiring
    /// stays readable.
    /// </summary>
    internal static class MobileCannonTowSlope
    {
        /// <summary>
        /// Where the joint's connected anchor sits on the animal: the harness hook,
        /// <c>hookDrop</c> metres further down.
        /// </summary>
        internal static Vector3 HookAt(float hookDrop) => AsksvinHarness.HookLocal + (Vector3.down * hookDrop);

        /// <summary>
        /// Drops the hook as much as the ground under the animal is above the ground
        /// under the hook, so the hitch follows a hill.
        /// Per-fixed-step clamped so <c>connectedAnchor</c> cannot jump across a terrain
        /// step at the hook's feet.
        /// </summary>
        internal static float FollowGround(ConfigurableJoint joint, Transform animal, float hookDrop) {
            // With nothing to move, the drop comes back unchanged, so the caller's stored value
            // carries over to the next step.
            if (joint == null || animal == null || ZoneSystem.instance == null) {
                if (RuleLog.Due("MobileCannonTowSlope.FollowGround:none", 2.0)) {
                    ModLog.Every("MobileCannonTowSlope.FollowGround:none", 2.0, $"MobileCannonTowSlope.FollowGround: no joint, animal or zone system - returns {hookDrop}");
                }
                return hookDrop;
            }

            float under_animal = ZoneSystem.instance.GetGroundHeight(animal.position);
            // The ground is sampled under the undropped hook point, so the drop never changes
            // where the ground is measured.
            float under_hook = ZoneSystem.instance.GetGroundHeight(animal.TransformPoint(AsksvinHarness.HookLocal));
            // 4 m/s matches HookDropSpeed. At a 0.02 s fixed step the hook moves at most 0.08 m
            // per step, so a 1 m terrain step takes 13 steps to follow.
            float goal = AsksvinTowRules.HookDrop(under_animal, under_hook, hookDrop, 4f * Time.fixedDeltaTime);
            // The returned drop has to be stored and passed back as hookDrop on the next step, or
            // the step limit is measured from a stale value.
            joint.connectedAnchor = HookAt(goal);
            if (RuleLog.Due("MobileCannonTowSlope.FollowGround:end", 2.0)) {
                ModLog.Every("MobileCannonTowSlope.FollowGround:end", 2.0, $"MobileCannonTowSlope.FollowGround: ground under animal {under_animal:0.00}, under hook {under_hook:0.00}, hook drop {goal:0.00} m - returns");
            }
            return goal;
        }

        /// <summary>
        /// Spins the cannon about its vertical axis while the animal backs up, so it
        /// stays straight behind the animal. The angle is measured across the ground
        /// plane between the cannon's axis towards the ring and the animal's heading.
        /// </summary>
        internal static void KeepStraightBacking(Rigidbody b, Transform cannon, Transform ring, Transform animal, AsksvinReverse reverse) {
            // When not backing, the angular velocity is left alone and the joint alone steers the
            // cannon.
            if (b == null || cannon == null || ring == null || animal == null || reverse == null || !reverse.IsBacking) {
                if (RuleLog.Due("MobileCannonTowSlope.KeepStraightBacking:none", 2.0)) {
                    ModLog.Every("MobileCannonTowSlope.KeepStraightBacking:none", 2.0, "MobileCannonTowSlope.KeepStraightBacking: not backing - returns");
                }
                return;
            }
            // Both vectors are flattened onto the ground so slope pitch does not enter the angle.
            // The sign tells the spin which way to close the gap.
            Vector3 axis = Vector3.ProjectOnPlane(ring.position - cannon.position, Vector3.up);
            Vector3 heading = Vector3.ProjectOnPlane(animal.forward, Vector3.up);
            float off = Vector3.SignedAngle(axis, heading, Vector3.up);
            // Only y is replaced. The physics keeps its x and z spin, so roll and pitch are not
            // damped here.
            Vector3 w = b.angularVelocity;
            // Worked number: 10 degrees off gives 10 x 0.01745 x 3, about 0.52 rad/s. From about
            // 67 degrees the spin stays at MaxTowSpin, 3.5.
            w.y = AsksvinReverseRules.StraightSpin(off, AsksvinTowRules.MaxTowSpin);
            b.angularVelocity = w;
            ModLog.Every($"tow-back-{cannon.GetInstanceID()}", 2.0, $"MobileCannonTowSlope: {cannon.name} backing, {off:0} deg off straight, spin {w.y:0.00} rad/s");
        }

        /// <summary>
        /// Where the clevis ring sits next to the harness hook, both in the cannon's own
        /// frame, for the log. A sideways (x) gap under a centimetre means the plates
        /// hold the hook ring.
        /// </summary>
        internal static string ClevisReport(Transform cannon, Transform towRing, Transform animal, Vector3 hookLocal) {
            if (RuleLog.Due("MobileCannonTowSlope.ClevisReport", 2.0)) {
                ModLog.Every("MobileCannonTowSlope.ClevisReport", 2.0, $"MobileCannonTowSlope.ClevisReport(animal={RuleLog.Shown(animal)})");
            }
            if (cannon == null || towRing == null || animal == null) {
                if (RuleLog.Due("MobileCannonTowSlope.ClevisReport:none", 2.0)) {
                    ModLog.Every("MobileCannonTowSlope.ClevisReport:none", 2.0, $"MobileCannonTowSlope.ClevisReport: returns \"clevis: no ring or no animal\"");
                }
                return "clevis: no ring or no animal";
            }
            // Both points are taken into the cannon's frame, so x is always sideways across the
            // cannon, whatever its heading.
            Vector3 ring = cannon.InverseTransformPoint(towRing.position);
            Vector3 hook = cannon.InverseTransformPoint(animal.TransformPoint(hookLocal));
            Vector3 gap = hook - ring;
            // The 0.01 m test uses only the sideways gap. Gaps along y and z do not change the
            // verdict.
            string value = "clevis ring " + ring.ToString("0.000") + ", harness hook " + hook.ToString("0.000") + ", gap " + gap.ToString("0.000") + " (" + gap.magnitude.ToString("0.000") + " m), plates " + (Mathf.Abs(gap.x) < 0.01f ? "hold the hook ring" : "MISS the hook ring");
            if (RuleLog.Due("MobileCannonTowSlope.ClevisReport:end", 2.0)) {
                ModLog.Every("MobileCannonTowSlope.ClevisReport:end", 2.0, "MobileCannonTowSlope.ClevisReport: returns " + value);
            }
            return value;
        }
    }
}
