using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.MobileCannon.Infrastructure
{
    /// <summary>
    /// Steers a moving tow around obstacles: static colliders found by an overlap scan
    /// ahead of the cart add up to a sideways acceleration away from them.
    /// </summary>
    internal static class MobileCannonDodge
    {
        /// <summary>
        /// The layer mask is looked up on the first call and then kept; 0 means it has not been
        /// resolved yet.
        /// </summary>
        private static int _mask;
        /// <summary>
        /// The unclamped push sum from the previous call; its sign breaks the tie for an obstacle
        /// dead ahead, and 0 turns that tie-break off. The class is static, so there is one value
        /// for every cart.
        /// </summary>
        private static float _lastPush;

        /// <summary>
        /// Returns the sideways acceleration applied this call, clamped to -30..30 m/s2 (positive
        /// is to the cart's right), or 0 when nothing pushes.
        /// </summary>
        internal static float Apply(Rigidbody body, Transform cart)
        {
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");

            Vector3 forward = Vector3.ProjectOnPlane(cart.forward, Vector3.up).normalized;
            // Cross(up, forward) is the cart's right in Unity's left-handed axes: forward (0,0,1)
            // gives right (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 center = body.worldCenterOfMass;

            // The scan sphere sits ahead of the mass center, so obstacles in front are seen first.
            int found = Physics.OverlapSphereNonAlloc(center + forward * 1.5f, 4.5f,
                Near, _mask, QueryTriggerInteraction.Ignore);
            // A full buffer (32 hits) means more colliders may be in range; the warning comes at
            // most every 5 s.
            if (found == Near.Length && ModLog.IsDue("MobileCannonDodge.full", 5.0))
                ModLog.Warn("MobileCannonDodge: " + found + " colliders near the cart fill the buffer - some obstacles are not seen");

            float push = 0f;
            Collider strongest = null;
            float strongestSigned = 0f;
            float strongestSide = 0f;
            float strongestAhead = 0f;

            for (int i = 0; i < found; i++)
            {
                Collider c = Near[i];
                // Only static obstacles count. Bodies with a rigidbody and the cart's own parts
                // are skipped, so the cart is never pushed away from itself.
                if (c == null || c.attachedRigidbody != null || c.transform.IsChildOf(cart))
                {
                    if (RuleLog.Due("MobileCannonDodge.Apply:skip")) ModLog.Every("MobileCannonDodge.Apply:skip", 2d, "MobileCannonDodge.Apply: skips to the next item (continue) because c == null || c.attachedRigidbody != null || c.transform.IsChildOf(cart)");
                    continue;
                }

                // Non-convex mesh colliders (terrain and the like) are measured from their
                // bounding-box center at the height of the mass center.
                Vector3 closest = c is MeshCollider mesh && !mesh.convex
                    ? new Vector3(c.bounds.center.x, center.y, c.bounds.center.z)
                    : c.ClosestPoint(center);
                Vector3 fromCart = closest - center;
                // Side is positive for an obstacle to the right; ahead is positive for one in
                // front.
                float side = Vector3.Dot(fromCart, right);
                float ahead = Vector3.Dot(fromCart, forward);

                // An obstacle dead ahead keeps the previous push direction, so the cart
                // does not flip from one side to the other.
                if (Mathf.Abs(side) < 0.001f && _lastPush != 0f)
                    side = _lastPush < 0f ? 0.001f : -0.001f;

                float impulse = AsksvinTowRules.SidePush(side, ahead);
                push += impulse;
                // The strongest obstacle is tracked only for the log line.
                if (Mathf.Abs(impulse) > Mathf.Abs(strongestSigned))
                {
                    strongest = c;
                    strongestSigned = impulse;
                    strongestSide = side;
                    strongestAhead = ahead;
                }
            }

            // This is stored before the clamp, and even when zero, so a clear frame resets the
            // tie-break.
            _lastPush = push;
            if (push == 0f)
            {
                if (RuleLog.Due("MobileCannonDodge.Apply:clear")) ModLog.Every("MobileCannonDodge.Apply:clear", 2d, $"MobileCannonDodge.Apply: returns 0 because no obstacle is inside the field ({found} collider(s) near)");
                return 0f;
            }

            push = Mathf.Clamp(push, -30f, 30f);

            body.AddForce(right * push, ForceMode.Acceleration);

            // Strongest is always set here, because a nonzero sum needs at least one nonzero
            // impulse.
            if (ModLog.IsDue("MobileCannonDodge.push", 0.5))
                ModLog.Decision("mobile cannon dodge",
                    push > 0f ? "right" : "left",
                    $"push {push:0.0} m/s2, strongest {strongest.name} side {strongestSide:0.00} m ahead {strongestAhead:0.00} m, colliders {found}");

            return push;
        }

        /// <summary>
        /// One shared buffer that is reused on every call, so the scan allocates nothing.
        /// </summary>
        private static readonly Collider[] Near = new Collider[32];
    }
}
