using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.MobileCannon.Infrastructure;

/// <summary>
/// The hands: the arms of the character pulling the cannon are put on the handle's two grips, a two-bone fit
/// on either side, applied after the animation has run. The hand is oriented as well as placed: the fingers
/// point toward the cannon and somewhat down, and the palm faces down. The hand's roll comes from the
/// wrist, the middle-finger knuckle and the thumb.
/// </summary>
internal static class MobileCannonHands
{
    /// <summary>Put both arms on the handle: true when the animator is humanoid, both grips were found and both
    /// arms have the bones needed for the fit.</summary>
    internal static bool Hold(Animator animator, Transform gripA, Transform gripB, Vector3 towardsCannon)
    {
        if (RuleLog.Due("MobileCannonHands.Hold", 2.0)) ModLog.Every("MobileCannonHands.Hold", 2.0,
            $"MobileCannonHands.Hold(animator={RuleLog.Shown(animator)}, gripA={RuleLog.Shown(gripA)}, gripB={RuleLog.Shown(gripB)}, towardsCannon={RuleLog.Shown(towardsCannon)})");
        // GetBoneTransform only finds the arm and finger bones on a humanoid avatar, so any other
        // rig is refused here.
        if (animator == null || !animator.isHuman || gripA == null || gripB == null) return false;
        Transform body = animator.transform;
        Vector3 right = body.right;
        // which grip goes to the right hand: the one farther along the body's right
        bool aOnRight = Vector3.Dot(gripA.position - body.position, right) > Vector3.Dot(gripB.position - body.position, right);
        // Both arms are fitted into separate locals so the second is still posed when the first
        // fails; && here would skip it.
        bool armA = Arm(animator, true, aOnRight ? gripA.position : gripB.position, towardsCannon, body);
        bool armB = Arm(animator, false, aOnRight ? gripB.position : gripA.position, towardsCannon, body);
        bool result = armA && armB;
        if (RuleLog.Due("MobileCannonHands.Hold:24", 2.0)) ModLog.Every("MobileCannonHands.Hold:24", 2.0, $"MobileCannonHands.Hold: returns {result} (line 24)");
        return result;
    }

    private static bool Arm(Animator a, bool right, Vector3 grip, Vector3 forward, Transform body)
    {
        if (RuleLog.Due("MobileCannonHands.Arm", 2.0)) ModLog.Every("MobileCannonHands.Arm", 2.0,
            $"MobileCannonHands.Arm(a={RuleLog.Shown(a)}, right={RuleLog.Shown(right)}, grip={RuleLog.Shown(grip)}, forward={RuleLog.Shown(forward)}, body={RuleLog.Shown(body)})");
        var upper = a.GetBoneTransform(right ? HumanBodyBones.RightUpperArm : HumanBodyBones.LeftUpperArm);
        var lower = a.GetBoneTransform(right ? HumanBodyBones.RightLowerArm : HumanBodyBones.LeftLowerArm);
        var hand = a.GetBoneTransform(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
        var mid = a.GetBoneTransform(right ? HumanBodyBones.RightMiddleProximal : HumanBodyBones.LeftMiddleProximal);
        var thumb = a.GetBoneTransform(right ? HumanBodyBones.RightThumbProximal : HumanBodyBones.LeftThumbProximal);
        if (upper == null || lower == null || hand == null || mid == null || thumb == null)
        {
            if (RuleLog.Due("MobileCannonHands.Arm:35", 2.0)) ModLog.Every("MobileCannonHands.Arm:35", 2.0, "MobileCannonHands.Arm: returns false because upper == null || lower == null || hand == null || mid == null || thumb == null (line 35)");
            return false;
        }

        // The fingers point toward the cannon and somewhat down; the palm faces down.
        Vector3 local = (forward - body.up * 0.6f).normalized;
        // The finger line mixes a level forward with 0.6 of down: for a unit forward that is about
        // 31° below level. The palm is straight down and only counts after Orient projects it off
        // that line.
        Vector3 worldPalm = -body.up;
        // the elbow hint: below the shoulder and out to this arm's side
        Vector3 point = upper.position - body.up * 0.5f + (right ? body.right : -body.right) * 0.3f;
        // a few passes: orient to the arm's current shape, shift where the wrist must sit so the fingers
        // still land where they did under the new orientation, refit
        for (int pass = 0; pass < 3; pass++)
        {
            // Re-oriented on every pass because the previous Solve moved the wrist and knuckle
            // bones this reads.
            Orient(hand, mid, thumb, right ? 1f : -1f, local, worldPalm);
            // Half the wrist-to-knuckle span, measured after Orient, so the grip lands mid-palm
            // under the new orientation rather than at the wrist.
            Vector3 offset = (mid.position - hand.position) * 0.5f;
            // For example, with the knuckle 8 cm along the fingers, the wrist is aimed 4 cm back
            // along them and 3 cm up from the grip.
            Vector3 target = grip - offset + body.up * 0.03f;
            var handStart = hand.rotation;
            Solve(upper, lower, hand, target, point);
            // Solve turns the upper and lower arm, which drags the hand as their child. Restoring
            // its world rotation keeps what Orient set.
            hand.rotation = handStart;
        }
        if (RuleLog.Due("MobileCannonHands.Arm:48", 2.0)) ModLog.Every("MobileCannonHands.Arm:48", 2.0, $"MobileCannonHands.Arm: returns true (line 48)");
        return true;
    }

    /// <summary>Turn the hand so the line from the wrist to the middle-finger knuckle runs along
    /// <paramref name="fingers"/> and the side away from the thumb faces <paramref name="palm"/>. Nothing if
    /// either direction comes out empty, so the animation's hand is kept.</summary>
    private static void Orient(Transform hand, Transform mid, Transform thumb, float side, Vector3 fingers, Vector3 palm)
    {
        if (RuleLog.Due("MobileCannonHands.Orient", 2.0)) ModLog.Every("MobileCannonHands.Orient", 2.0, $"MobileCannonHands.Orient(hand={RuleLog.Shown(hand)}, mid={RuleLog.Shown(mid)}, thumb={RuleLog.Shown(thumb)}, side={RuleLog.Shown(side)}, fingers={RuleLog.Shown(fingers)}, palm={RuleLog.Shown(palm)})");
        Vector3 cn = (mid.position - hand.position).normalized;
        // The side away from the thumb: the cross product is mirrored between hands by side and
        // then made square to the finger line.
        Vector3 dn = Vector3.ProjectOnPlane(Vector3.Cross(cn, (thumb.position - hand.position).normalized) * side, cn).normalized;
        Vector3 pn = Vector3.ProjectOnPlane(palm, fingers).normalized;
        // Zero when the thumb lies along the finger line, or when the wanted palm is parallel to
        // the fingers (for example, a zero forward turns the fingers straight down).
        if (dn.sqrMagnitude < 1e-6f || pn.sqrMagnitude < 1e-6f)
        {
            if (RuleLog.Due("MobileCannonHands.Orient:58", 2.0)) ModLog.Every("MobileCannonHands.Orient:58", 2.0, "MobileCannonHands.Orient: returns because cn.sqrMagnitude < 1e-6f || dn.sqrMagnitude < 1e-6f (line 58)");
            return;
        }
        // Maps the hand's current (fingers, palm) frame onto the wanted one, applied in world
        // space on top of the current rotation.
        hand.rotation = Quaternion.LookRotation(fingers, pn) * Quaternion.Inverse(Quaternion.LookRotation(cn, dn)) * hand.rotation;
    }

    /// <summary>Two bones end to end: the elbow angle comes from the law of cosines, bent in the plane through
    /// the target and <paramref name="hint"/>, then the upper and lower bones are turned onto it. The reach is
    /// clamped to what the two bones can span, so an unreachable target leaves the arm as far as it goes.</summary>
    private static void Solve(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 hint)
    {
        if (RuleLog.Due("MobileCannonHands.Solve", 2.0)) ModLog.Every("MobileCannonHands.Solve", 2.0,
            $"MobileCannonHands.Solve(upper={RuleLog.Shown(upper)}, lower={RuleLog.Shown(lower)}, end={RuleLog.Shown(end)}, target={RuleLog.Shown(target)}, hint={RuleLog.Shown(hint)})");
        Vector3 pos = upper.position;            // the animation's own shoulder
        float ab = (lower.position - pos).magnitude;
        float bc = (end.position - lower.position).magnitude;
        if (ab < 1e-4f || bc < 1e-4f)
        {
            if (RuleLog.Due("MobileCannonHands.Solve:68", 2.0)) ModLog.Every("MobileCannonHands.Solve:68", 2.0, "MobileCannonHands.Solve: returns because ab < 1e-4f || bc < 1e-4f (line 68)");
            return;
        }
        Vector3 dvec = target - pos;
        // Keeps the three sides a real triangle, with 1 mm spare so the cosine stays off ±1. With
        // bones of 0.3 and 0.25 the reach is held within 0.051–0.549.
        float ac = Mathf.Clamp(dvec.magnitude, Mathf.Abs(ab - bc) + 0.001f, ab + bc - 0.001f);
        Vector3 df = dvec.sqrMagnitude > 1e-8f ? dvec.normalized : upper.forward;
        // The bend plane goes through the shoulder, target and hint. If the hint lies on the reach
        // line, world up is used instead.
        Vector3 axis = Vector3.Cross(df, hint - pos);
        if (axis.sqrMagnitude < 1e-8f) axis = Vector3.Cross(df, Vector3.up);
        axis.Normalize();
        // Cosine of the angle at the shoulder between the upper bone and the reach line. For bones
        // of 0.3 and 0.25 and a reach of 0.4: 0.1875 / 0.24 = 0.78125, about 38.6°.
        float c = Mathf.Clamp((ab * ab + ac * ac - bc * bc) / (2f * ab * ac), -1f, 1f);
        Vector3 newLowerP = pos + Quaternion.AngleAxis(Mathf.Acos(c) * Mathf.Rad2Deg, axis) * df * ab;
        upper.rotation = Quaternion.FromToRotation(lower.position - pos, newLowerP - pos) * upper.rotation;
        // Done after the upper bone, so it reads the elbow's new position. It aims at the clamped
        // reach point, not at the target itself.
        lower.rotation = Quaternion.FromToRotation(end.position - lower.position,
                                (pos + df * ac) - lower.position) * lower.rotation;
    }
}
