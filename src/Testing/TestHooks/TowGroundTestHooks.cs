/*
 * Test hooks that move the player and the tow onto awkward ground and measure that ground. GroundY
 * is the height helper that FollowSlope and GroundSlopeHere sample through. Two pieces of state
 * connect the hooks: GoToMountainCliffTop records the player's spot and facing in _arenaSpot and
 * _arenaRot, which BackFromCliff later reads, and TreesOnPath appends the trees it creates to
 * Trees, which TreesRemove destroys and empties. So each of those pairs has to be run in that
 * order. The remaining hooks read the player, the Asksvin or the cannon without changing them,
 * except FollowSlope, which moves the player so the Asksvin follows.
 */
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Infrastructure;
using KydlCore.Common;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// Puts the tow on sloped or cluttered ground, and measures the ground there.
    /// </summary>
    internal static class TowGroundTestHooks
    {
        /// <summary>
        /// Where the player stood before going to the cliff. Vector3.zero means nothing is
        /// recorded, and BackFromCliff refuses to teleport in that case.
        /// </summary>
        private static Vector3 _arenaSpot;

        /// <summary>Ground height at a spot: the zone system's ground height where it gives a
        /// non-zero one, otherwise the world generator's height, otherwise the spot's own height.</summary>
        internal static float GroundY(Vector3 at)
        {
            if (RuleLog.Due("TowGroundTestHooks.GroundY", 2.0)) ModLog.Every("TowGroundTestHooks.GroundY", 2.0, "TowGroundTestHooks.GroundY(at=" + at + ")");
            float zoneHeight;
            // A zero height from the zone system counts as no answer and falls through to the
            // generator, so terrain truly at height 0 is read from the world generator instead.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out zoneHeight) && zoneHeight != 0f)
            {
                if (RuleLog.Due("TowGroundTestHooks.GroundY:109", 2.0)) ModLog.Every("TowGroundTestHooks.GroundY:109", 2.0, "TowGroundTestHooks.GroundY: returns " + (zoneHeight) + " because ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out h) && h != 0f (line 109)");
                return zoneHeight;
            }
            // If there is no world generator, the result is the spot's own y, so the caller gets
            // back the height it passed in.
            float generated = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(at.x, at.z) : at.y;
            if (RuleLog.Due("TowGroundTestHooks.GroundY:110", 2.0)) ModLog.Every("TowGroundTestHooks.GroundY:110", 2.0, "TowGroundTestHooks.GroundY: returns " + (generated) + " (line 110)");
            return generated;
        }

        /// <summary>The foot and the top of the mountain cliff used for the tow tests.</summary>
        internal static readonly Vector3 MountainCliffBottom = new Vector3(200f, 53f, -116f);
        internal static readonly Vector3 MountainCliffTop = new Vector3(200f, 73f, -145f);
        /// <summary>
        /// Saved together with _arenaSpot so that BackFromCliff restores the player's facing as
        /// well as the position.
        /// </summary>
        private static Quaternion _arenaRot = Quaternion.identity;

        [TestHook("GunPowdered.goToMountainCliffTop")]
        private static string GoToMountainCliffTop(double metres)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.GoToMountainCliffTop: returns \"no player\" because p == null (line 129)");
                return "no player";
            }
            // Overwritten on every call, so a second call before BackFromCliff records the
            // cliff-top position and the return trip goes back to the cliff.
            _arenaSpot = p.transform.position;
            _arenaRot = p.transform.rotation;
            // Vector3.back is minus z, and the foot of the cliff lies at larger z, so this moves
            // away from the edge; for example, 5 m gives (200, 73, -150).
            Vector3 at = MountainCliffTop + Vector3.back * (float)metres;
            // The arrival is the fixed cliff-top height plus 0.5 m; the actual ground height there
            // is not measured.
            p.TeleportTo(at + Vector3.up * 0.5f, p.transform.rotation, true);
            ModLog.Info("TowGroundTestHooks: teleport to " + at.ToString("0") + ", " + metres.ToString("0") + " m behind the mountain cliff's edge");
            return "on the mountain cliff top, " + metres.ToString("0") + " m from the edge";
        }

        [TestHook("GunPowdered.cannonHeightBetween")]
        private static bool CannonHeightBetween(double min, double max)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.CannonHeightBetween(min=" + min + ", max=" + max + ")");
            GameObject cannon = MobileCannonTestHooks.Cannon;
            // Both bounds are inclusive, and a missing cannon gives false rather than an error.
            bool result = cannon != null && cannon.transform.position.y >= min && cannon.transform.position.y <= max;
            if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.CannonHeightBetween: returns " + result + " (line 143)");
            return result;
        }

        [TestHook("GunPowdered.backFromCliff")]
        private static string BackFromCliff()
        {
            Player p = Player.m_localPlayer;
            // Without a recorded spot there is nowhere to return to, so this returns without
            // teleporting.
            if (p == null || _arenaSpot == Vector3.zero)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.BackFromCliff: returns \"no player or no arena spot\" because p == null || _arenaSpot == Vector3.zero (line 158)");
                return "no player or no arena spot";
            }
            p.TeleportTo(_arenaSpot + Vector3.up * 0.3f, _arenaRot, true);
            ModLog.Info("TowGroundTestHooks: back to the arena spot " + _arenaSpot.ToString("0"));
            return "back to the arena spot";
        }

        /// <summary>Whether there is terrain under the player: a ray from 1 m above the feet,
        /// 4 m down, onto the terrain layer.</summary>
        [TestHook("GunPowdered.groundUnderPlayer")]
        private static bool GroundUnderPlayer()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.GroundUnderPlayer()");
            Player p = Player.m_localPlayer;
            // While a teleport is in progress the player's position is not treated as settled, so
            // the check reports false.
            if (p == null || p.IsTeleporting())
            {
                if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.GroundUnderPlayer: returns false because p == null || p.IsTeleporting() (line 170)");
                return false;
            }
            // Starting 1 m up and casting 4 m means terrain up to 3 m below the feet counts as
            // ground under the player.
            bool result = Physics.Raycast(p.transform.position + Vector3.up * 1f, Vector3.down, 4f, LayerMask.GetMask("terrain"));
            if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.GroundUnderPlayer: returns " + result + " (line 171)");
            return result;
        }

        /// <summary>Beech trees planted beside the path between the Asksvin and the player,
        /// alternating sides, on the ground where the zone system knows it.</summary>
        private static readonly List<GameObject> Trees = new List<GameObject>();
        [TestHook("GunPowdered.treesOnPath")]
        private static string TreesOnPath(double count)
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Beech1") : null;
            if (p == null || AsksvinTowTestHooks.Animal == null || prefab == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.TreesOnPath: returns \"no player, asksvin or tree prefab\" because p == null || AsksvinTowTestHooks.Animal == null || prefab == null (line 183)");
                return "no player, asksvin or tree prefab";
            }
            Vector3 asksvin = AsksvinTowTestHooks.Animal.transform.position;
            Vector3 player = p.transform.position;
            // A horizontal unit vector at right angles to the Asksvin-to-player line. If the two
            // are exactly above one another the projection is zero, and the trees then sit on the
            // line itself.
            Vector3 across = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(player - asksvin, Vector3.up).normalized);
            // The count is truncated, so 2.9 plants 2 trees, and zero or a negative count plants
            // none.
            int n = (int)count;
            for (int i = 0; i < n; i++)
            {
                // Trees are spaced evenly between the two ends, never at the ends themselves. With
                // n = 3 they go at 1/4, 1/2 and 3/4 of the way, offset +1.2 m, -1.5 m and +1.8 m
                // to the sides.
                Vector3 at = Vector3.Lerp(asksvin, player, (i + 1f) / (n + 1f))
                           + across * ((i % 2 == 0 ? 1f : -1f) * (1.2f + 0.3f * (i % 3)));
                float g;
                // Where the zone system has no ground height, the tree keeps the height
                // interpolated between the Asksvin and the player.
                if (ZoneSystem.instance.GetGroundHeight(at, out g)) at.y = g;
                // Each call adds to the list without clearing it, so repeated calls build up trees
                // until TreesRemove runs.
                Trees.Add(Object.Instantiate(prefab, at, Quaternion.identity));
            }
            ModLog.Info("TowGroundTestHooks: " + n + " trees beside the path");
            return "trees " + n;
        }

        [TestHook("GunPowdered.treesRemove")]
        private static string TreesRemove()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.TreesRemove()");
            int n = 0;
            foreach (GameObject t in Trees)
            {
                if (t == null)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.TreesRemove: skips to the next item (continue) because t == null (line 206)");
                    continue;
                }
                // Only trees with a valid network view are destroyed and counted; the rest are
                // dropped from the list at the Clear below without being destroyed.
                ZNetView view = t.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // Ownership is claimed first, then the object is destroyed through the network
                    // scene.
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(t);
                    n++;
                }
            }
            // Cleared even for entries that were null or not destroyed, so a later call never sees
            // them again.
            Trees.Clear();
            string result = "trees removed " + n;
            if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.TreesRemove: returns " + result + " (line 211)");
            return result;
        }

        /// <summary>Move the player so the Asksvin following it has to walk a slope: "across"
        /// sends it across the steepest gradient at its feet, to the side it is facing; any other
        /// mode up the steepest rise found all round it. Reports the rise, the gradient as rise
        /// per 12 m and its angle.</summary>
        [TestHook("GunPowdered.asksvinFollowSlope")]
        private static string FollowSlope(string mode, double metres)
        {
            Player p = Player.m_localPlayer;
            MonsterAI ai = AsksvinTowTestHooks.Animal != null ? AsksvinTowTestHooks.Animal.GetComponent<MonsterAI>() : null;
            if (p == null || ai == null || ZoneSystem.instance == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.FollowSlope: returns \"no player or no asksvin\" because p == null || ai == null || ZoneSystem.instance == null (line 24)");
                return "no player or no asksvin";
            }
            Vector3 from = AsksvinTowTestHooks.Animal.transform.position;
            float here = GroundY(from);
            // Starting below zero means that in the all-round search any direction rising less
            // steeply than -1 m per 12 m is never picked. If every sample is lower than that, the
            // target stays straight forward at the requested distance.
            float gradient = -1f;       // rise per 12 m, whichever way is steepest
            Vector3 up = Vector3.forward;
            Vector3 to;
            if (mode == "across")
            {
                // the steepest direction at the Asksvin's feet, from 4 m either side
                float rx = GroundY(from + Vector3.right * 4f), lx = GroundY(from - Vector3.right * 4f);
                // A central difference over 8 m on each axis; rx and lx are the heights 4 m east
                // and west, fz and bz 4 m north and south.
                float fz = GroundY(from + Vector3.forward * 4f), bz = GroundY(from - Vector3.forward * 4f);
                Vector3 gradientVec = new Vector3(rx - lx, 0f, fz - bz);
                // For example, rx - lx = 2 and fz - bz = 0 gives magnitude 2, which is 2 / 8 * 12
                // = 3 m of rise per 12 m.
                gradient = gradientVec.magnitude / 8f * 12f;
                // On flat ground the vector has no usable direction, so forward stands in as the
                // uphill direction.
                up = gradientVec.sqrMagnitude > 0.0001f ? gradientVec.normalized : Vector3.forward;
                // across the slope, on the side the Asksvin is facing
                Vector3 across = Vector3.Cross(Vector3.up, up).normalized;
                // Crossing with up gives one of the two directions along the slope's contour; this
                // keeps the one within 90 degrees of the Asksvin's facing.
                if (Vector3.Dot(across, AsksvinTowTestHooks.Animal.transform.forward) < 0f) across = -across;
                to = from + across * (float)metres;
            }
            else
            {
                // the steepest rise found all round the Asksvin, out to twice the distance
                to = from + Vector3.forward * (float)metres;
                // Sample rings start at 10 m and step 5 m out to twice the requested distance, so
                // a distance under 5 m samples nothing and keeps the forward default.
                for (float d = 10f; d <= 2f * (float)metres; d += 5f)
                    for (int a = 0; a < 24; a++)
                    {
                        // 24 directions 15 degrees apart cover the full circle.
                        Vector3 direction = Quaternion.Euler(0f, a * 15f, 0f) * Vector3.forward;
                        float rise = GroundY(from + direction * d);
                        // Rise is scaled to 12 m of horizontal distance so rings at different
                        // distances compare fairly; a 3 m rise at 20 m gives 1.8.
                        if ((rise - here) / d * 12f > gradient)
                        {
                            gradient = (rise - here) / d * 12f;
                            up = direction;
                            to = from + direction * d;
                        }
                    }
            }
            // The chosen target, whichever branch picked it, is set onto the ground height there.
            to.y = GroundY(to);
            Rigidbody body = p.GetComponent<Rigidbody>();
            p.transform.position = to;
            // The rigidbody is moved too and its velocity cleared, so the next physics step starts
            // from the new place at rest.
            if (body != null) { body.position = to; body.linearVelocity = Vector3.zero; }
            GameObject cannon = MobileCannonTestHooks.Cannon;
            // The cannon's position is recorded here, before the Asksvin starts to walk.
            if (cannon != null) AsksvinTowTestHooks.CannonStart = cannon.transform.position;
            ai.SetFollowTarget(p.gameObject);
            // The angle comes from Atan2 of rise over 12 m, so a gradient of 3 reports 14 degrees.
            string ok = "slope " + mode + ", rise " + (to.y - here).ToString("0.0") + " m over " +
                        Vector3.Distance(AsksvinTowTestHooks.Flat(to), AsksvinTowTestHooks.Flat(from)).ToString("0") +
                        " m, gradient as rise per 12 m " + gradient.ToString("0.0") + " m (" +
                        (Mathf.Atan2(gradient, 12f) * Mathf.Rad2Deg).ToString("0") + " deg), asksvin " +
                        from.ToString("0.0") + " facing " + AsksvinTowTestHooks.Animal.transform.forward.ToString("0.0") +
                        " -> player " + to.ToString("0.0");
            ModLog.Info("TowGroundTestHooks: " + ok);
            return ok;
        }

        /// <summary>The ground's angle from level at the player's feet, in degrees, over 8 m of spread.</summary>
        [TestHook("GunPowdered.groundSlopeHere")]
        private static string GroundSlopeHere()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.GroundSlopeHere: returns \"no player\" because p == null (line 73)");
                return "no player";
            }
            Vector3 at = p.transform.position;
            float rx = GroundY(at + Vector3.right * 4f) - GroundY(at - Vector3.right * 4f);
            float fz = GroundY(at + Vector3.forward * 4f) - GroundY(at - Vector3.forward * 4f);
            // For example, rx = 2 and fz = 0 gives atan(2 / 8) = 14 degrees. The slope is measured
            // in whatever direction is steepest, not along the player's facing.
            float degrees = Mathf.Atan(new Vector2(rx, fz).magnitude / 8f) * Mathf.Rad2Deg;
            ModLog.Info("TowGroundTestHooks: ground slope " + degrees.ToString("0") + " deg at " + at.ToString("0"));
            return "ground slope " + degrees.ToString("0") + " deg";
        }

        /// <summary>The terrain height around the player, in eight directions and out to 90 m,
        /// three ways: the zone system's ground height, a ray down onto the terrain layer, and the
        /// world generator's height.</summary>
        [TestHook("GunPowdered.groundProfile")]
        private static string GroundProfile()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("TowGroundTestHooks.GroundProfile: returns \"no player\" because p == null (line 86)");
                return "no player";
            }
            Vector3 at = p.transform.position;
            StringBuilder s = new StringBuilder("ground profile at " + at.ToString("0") + ":");
            int terrain = LayerMask.GetMask("terrain");
            // Rings every 15 m from 0 to 90 m make 7 distances; the 0 m ring is sampled once and
            // the others 8 times, 49 samples in all.
            for (float d = 0f; d <= 90f; d += 15f)
                for (int a = 0; a < (d == 0 ? 1 : 8); a++)
                {
                    // Directions are 45 degrees apart, turning around the vertical axis from world
                    // forward.
                    Vector3 spot = at + Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward * d;
                    float zs;
                    bool hasZs = ZoneSystem.instance.GetGroundHeight(spot, out zs);
                    RaycastHit hit;
                    // The ray starts at y 1000 and travels 2000 m, so it finds terrain anywhere
                    // down to y -1000. A miss is printed as "-".
                    string ray = Physics.Raycast(new Vector3(spot.x, 1000f, spot.z), Vector3.down, out hit, 2000f, terrain)
                        ? hit.point.y.ToString("0.0") : "-";
                    s.Append(" [r" + d.ToString("0") + " a" + (a * 45).ToString() + " zs " +
                             (hasZs ? zs.ToString("0.0") : "-") + " ray " + ray + " gen " +
                             WorldGenerator.instance.GetHeight(spot.x, spot.z).ToString("0.0") + "]");
                }
            ModLog.Info("TowGroundTestHooks: " + s);
            return s.ToString();
        }
    }
}
