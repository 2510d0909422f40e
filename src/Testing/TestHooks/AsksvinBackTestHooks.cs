/*
 * Measures an Asksvin walking backwards on its lead rope and drives its lead from test hooks. Mark
 * stores a start position and flat facing in static fields, then attaches or clears an
 * AsksvinBackProbe on the animal. While the reverse component reports backing, the probe samples
 * every physics step and keeps peak values. State later reads both the stored start and the probe.
 * The remaining hooks hand the lead to the local player, cast toward the rope point, and place the
 * player ahead of it, all using Flat to level directions.
 */
using System;
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Infrastructure;
using UnityEngine;
using KydlCore.Common;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>An Asksvin goes backwards on its lead rope. These hooks mark where the test
    /// starts, report how far back it has come and how fast, take the lead from the player,
    /// and probe the rope and the player's place before it.</summary>
    internal static class AsksvinBackTestHooks
    {
        /// <summary>
        /// World position taken by Mark. It is shared by every hook, so a new Mark overwrites the
        /// last one.
        /// </summary>
        private static Vector3 _start;
        /// <summary>
        /// Flat unit forward at the mark. Until Mark first runs it is the zero vector, so State
        /// reports 0 m back.
        /// </summary>
        private static Vector3 _startFwd;

        /// <summary>
        /// Re-read on every access, so each hook acts on whatever the tow hooks currently hold.
        /// </summary>
        private static GameObject Animal
        {
            get { return AsksvinTowTestHooks.Animal; }
        }

        /// <summary>test/asksvin-back: remembers the Asksvin's position and flat forward and
        /// puts a cleared probe on it.</summary>
        [TestHook("GunPowdered.asksvinBackMark")]
        private static string Mark()
        {
            ModLog.Verbose("AsksvinBackTestHooks.Mark()");
            if (Animal == null) { ModLog.Verbose("AsksvinBackTestHooks.Mark: no Asksvin - returns why"); return "no Asksvin"; }
            _start = Animal.transform.position;
            _startFwd = Flat(Animal.transform.forward);
            // An existing probe is reused so repeated marks never stack components, and Clear
            // resets its peaks for the new run.
            AsksvinBackProbe probe = Animal.GetComponent<AsksvinBackProbe>();
            if (probe == null) probe = Animal.AddComponent<AsksvinBackProbe>();
            probe.Clear();
            string result = "marked at " + _start.ToString("0.0");
            ModLog.Verbose("AsksvinBackTestHooks.Mark: returns " + result);
            return result;
        }

        /// <summary>test/asksvin-back: how far back the Asksvin has come since the mark, its top
        /// backwards speed against its walk speed, how far it has turned, and the towed
        /// cannon's angle if there is one.</summary>
        [TestHook("GunPowdered.asksvinBackState")]
        private static string State()
        {
            ModLog.Verbose("AsksvinBackTestHooks.State()");
            if (Animal == null) { ModLog.Verbose("AsksvinBackTestHooks.State: no Asksvin - returns why"); return "no Asksvin"; }
            Character character = Animal.GetComponent<Character>();
            AsksvinBackProbe probe = Animal.GetComponent<AsksvinBackProbe>();
            // Projects the displacement onto the start facing, so sideways drift is ignored. For
            // example, a mark at (0,0,0) facing +z and a position now at (0,0,-2) give
            // (0,0,2)·(0,0,1) = 2 m back.
            float back = Vector3.Dot(_start - Animal.transform.position, _startFwd);
            float walk = character != null ? character.m_walkSpeed : 0f;
            float top = probe != null ? probe.TopBack : 0f;
            // Turning about world up reads positive to the right: a start facing of +z and a
            // current facing of +x give 90 degrees.
            float turned = Vector3.SignedAngle(_startFwd, Flat(Animal.transform.forward), Vector3.up);
            GameObject cannon = MobileCannonTestHooks.Cannon;
            GunPowdered.Features.MobileCannon.Infrastructure.MobileCannonTow tow = cannon != null ? cannon.GetComponent<GunPowdered.Features.MobileCannon.Infrastructure.MobileCannonTow>() : null;
            string towing = "no cannon";
            // Without a ring, or without an active tow, the report stays "no cannon" even if a
            // cannon exists.
            if (tow != null && tow.Ring != null && tow.Towed)
            {
                // Unsigned angle from 0 to 180 between the flat cannon-to-ring direction and the
                // animal's flat facing. 0 means the ring lies straight along the animal's facing
                // from the cannon.
                float off = Vector3.Angle(Flat(tow.Ring.position - cannon.transform.position), Flat(Animal.transform.forward));
                // Upright means the cannon's up has a y above 0.7, which is a tilt under about
                // 45.6 degrees.
                towing = string.Format("cannon off straight {0:0} deg (worst {1:0}), upright {2}", off, probe != null ? probe.WorstOff : 0f, cannon.transform.up.y > 0.7f);
            }
            // The ratio is guarded, so a missing Character or a zero walk speed gives 0 instead of
            // dividing by zero.
            string result = string.Format("back {0:0.00} m, max back speed {1:0.00} m/s (walk {2:0.00} m/s, ratio {3:0.00}), turned {4:0} deg, backing seen {5}, {6}",
                back, top, walk, walk > 0f ? top / walk : 0f, turned, probe != null && probe.Seen, towing);
            ModLog.Info("AsksvinBackTestHooks.State: returns " + result);
            return result;
        }

        /// <summary>Interacts with the Asksvin's lead rope as the player and reports the rope's
        /// hover text and whether the player is now the leader.</summary>
        [TestHook("GunPowdered.asksvinLead")]
        private static string Lead()
        {
            ModLog.Verbose("AsksvinBackTestHooks.Lead()");
            Player p = Player.m_localPlayer;
            // The rope is found by child name, so a renamed child makes this hook report that
            // there is no rope.
            Transform ropeNode = Animal != null ? Animal.transform.Find("gp_lead_rope") : null;
            GunPowdered.Features.MobileCannon.Infrastructure.AsksvinLeadRope rope = ropeNode != null ? ropeNode.GetComponent<GunPowdered.Features.MobileCannon.Infrastructure.AsksvinLeadRope>() : null;
            if (p == null || rope == null) { ModLog.Verbose("AsksvinBackTestHooks.Lead: no player or no chest rope - returns why"); return "no player or no chest rope"; }
            // Read before Interact, so the text shows the state before the lead changes. Newlines
            // are swapped so the result stays on one line.
            string hover = rope.GetHoverText().Replace("\n", " / ");
            bool sent = rope.Interact(p, false, false);
            GunPowdered.Features.MobileCannon.Infrastructure.AsksvinReverse chest = Animal.GetComponent<GunPowdered.Features.MobileCannon.Infrastructure.AsksvinReverse>();
            // Leadership is compared by ZDOID, not by object reference.
            string result = "lead sent " + sent + ", rope at " + ropeNode.localPosition.ToString("0.00") + ", hover '" + hover + "', leader me " + (chest != null && chest.Leader == p.GetZDOID());
            ModLog.Info("AsksvinBackTestHooks.Lead: returns " + result);
            return result;
        }

        /// <summary>test/asksvin-back: casts from `metres` along the Asksvin's flat forward from
        /// the lead rope's point, 0.8 m up, back toward that point, and names the first thing
        /// hit, the player left out, and whether it is the lead rope.</summary>
        [TestHook("GunPowdered.ropeFirstHit")]
        private static string RopeFirstHit(double metres)
        {
            ModLog.Verbose($"AsksvinBackTestHooks.RopeFirstHit(metres={metres})");
            GunPowdered.Features.MobileCannon.Infrastructure.AsksvinReverse chest = Animal != null ? Animal.GetComponent<GunPowdered.Features.MobileCannon.Infrastructure.AsksvinReverse>() : null;
            Player p = Player.m_localPlayer;
            if (chest == null) { ModLog.Verbose("AsksvinBackTestHooks.RopeFirstHit: no Asksvin - returns why"); return "no Asksvin"; }
            Vector3 point = GunPowdered.Features.MobileCannon.Infrastructure.AsksvinLeadRope.WorldPoint(chest);
            // The ray starts `metres` ahead of the rope point along the flat facing and 0.8 m
            // higher. With metres 2 the start is about 2.15 m from the point, well inside the 10 m
            // cast.
            Vector3 probe = point + Flat(Animal.transform.forward) * (float)metres + Vector3.up * 0.8f;
            // The character layers are included, so the player can be hit. The loop below filters
            // the player out.
            int dock = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle", "character_ghost");
            // RaycastAll returns hits in no set order, so they are sorted by distance to find the
            // nearest one.
            RaycastHit[] hits = Physics.RaycastAll(probe, (point - probe).normalized, 10f, dock);
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            // A default hit has a null collider, which the result reads as "nothing".
            RaycastHit first = new RaycastHit();
            foreach (RaycastHit h in hits)
            {
                // A hit is skipped only when its collider's attached rigidbody belongs to the
                // player. Colliders with no rigidbody are always kept, and with no player every
                // hit counts.
                if (p == null || h.collider.attachedRigidbody == null || h.collider.attachedRigidbody.gameObject != p.gameObject)
                {
                    first = h;
                    if (RuleLog.IsOn()) ModLog.Verbose("AsksvinBackTestHooks.RopeFirstHit: leaves the loop / case (break) because p == null || h.collider.attachedRigidbody == null || h.collider.attachedRigidbody.gameObject != p.gameObject (line 93)");
                    break;
                }
            }
            // Only the first kept hit is tested for an AsksvinLeadRope component, on the collider
            // itself.
            string result = first.collider != null ? "first hit " + first.collider.name + ", rope " + (first.collider.GetComponent<GunPowdered.Features.MobileCannon.Infrastructure.AsksvinLeadRope>() != null) : "first hit nothing, rope False";
            ModLog.Info("AsksvinBackTestHooks.RopeFirstHit: returns " + result);
            return result;
        }

        /// <summary>test/asksvin-back: whether the player is the reverse lead's lead-rope leader.</summary>
        [TestHook("GunPowdered.asksvinLeader")]
        private static string Leader()
        {
            ModLog.Verbose("AsksvinBackTestHooks.Leader()");
            Player p = Player.m_localPlayer;
            GunPowdered.Features.MobileCannon.Infrastructure.AsksvinReverse chest = Animal != null ? Animal.GetComponent<GunPowdered.Features.MobileCannon.Infrastructure.AsksvinReverse>() : null;
            string result = "leader me " + (p != null && chest != null && chest.Leader == p.GetZDOID());
            ModLog.Verbose("AsksvinBackTestHooks.Leader: returns " + result);
            return result;
        }

        /// <summary>test/asksvin-back: puts the player `metres` before the mount, on the Asksvin's
        /// flat forward from its lead-rope shoulder, facing it.</summary>
        [TestHook("GunPowdered.playerBeforeRope")]
        private static string BeforeRope(double metres)
        {
            ModLog.Verbose($"AsksvinBackTestHooks.BeforeRope(metres={metres})");
            Player p = Player.m_localPlayer;
            GunPowdered.Features.MobileCannon.Infrastructure.AsksvinReverse chest = Animal != null ? Animal.GetComponent<GunPowdered.Features.MobileCannon.Infrastructure.AsksvinReverse>() : null;
            if (p == null || chest == null) { ModLog.Verbose("AsksvinBackTestHooks.BeforeRope: no player or Asksvin - returns why"); return "no player or Asksvin"; }
            Vector3 dir = Flat(Animal.transform.forward);
            Vector3 at = GunPowdered.Features.MobileCannon.Infrastructure.AsksvinLeadRope.WorldPoint(chest) + dir * (float)metres;
            // Uses the ground height under the target when the zone system finds one. Otherwise it
            // falls back to the Asksvin's own height.
            float ground; at.y = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out ground, 1000) ? ground : Animal.transform.position.y;
            // Facing the negative of the animal's forward turns the player toward the rope.
            p.transform.SetPositionAndRotation(at, Quaternion.LookRotation(-dir));
            Rigidbody body = p.GetComponent<Rigidbody>();
            // The rigidbody is moved as well and its velocity zeroed, so physics does not carry
            // the player's old motion past the new spot.
            if (body != null) { body.position = at; body.linearVelocity = Vector3.zero; }
            // The look direction is set separately from the body rotation.
            p.SetLookDir(-dir, 0f);
            string result = "before the rope at " + at.ToString("0.0") + " (rope " + GunPowdered.Features.MobileCannon.Infrastructure.AsksvinLeadRope.WorldPoint(chest).ToString("0.0") + ", Asksvin " + Animal.transform.position.ToString("0.0") + ")";
            ModLog.Verbose("AsksvinBackTestHooks.BeforeRope: returns " + result);
            return result;
        }

        /// <summary>The vector laid flat and normalised; world forward when nothing is left.</summary>
        private static Vector3 Flat(Vector3 v)
        {
            // Logging is throttled to once every 2 s because this runs on every hook call.
            if (RuleLog.Due("AsksvinBackTestHooks.Flat", 2d)) ModLog.Every("AsksvinBackTestHooks.Flat", 2d, "AsksvinBackTestHooks.Flat()");
            v.y = 0f;
            // Vectors shorter than 0.001 fall back to world forward. For example, (0,5,0) flattens
            // to zero and returns (0,0,1).
            Vector3 flat = v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
            if (RuleLog.Due("AsksvinBackTestHooks.Flat:136", 2d)) ModLog.Every("AsksvinBackTestHooks.Flat:136", 2d, $"AsksvinBackTestHooks.Flat: returns {flat} (line 136)");
            return flat;
        }
    }

    /// <summary>Records, while an Asksvin's reverse state is up: the top speed along its own
    /// backwards, and the worst angle off dead astern its towed cannon's rig has ever been.</summary>
    internal sealed class AsksvinBackProbe : MonoBehaviour
    {
        /// <summary>
        /// Peak speed in m/s along the animal's current backwards direction, sampled only while
        /// backing. Forward motion gives a negative dot product and never raises it.
        /// </summary>
        internal float TopBack;
        /// <summary>
        /// Largest angle in degrees, seen while backing, between the cannon's ring direction and
        /// the animal's flat facing.
        /// </summary>
        internal float WorstOff;
        /// <summary>
        /// Once set, this stays true until Clear, even after backing stops.
        /// </summary>
        internal bool Seen;

        /// <summary>
        /// Called by Mark so each run's peaks start from zero.
        /// </summary>
        internal void Clear()
        {
            TopBack = 0f;
            WorstOff = 0f;
            Seen = false;
            ModLog.Verbose("AsksvinBackProbe.Clear: cleared");
        }

        /// <summary>
        /// Components are looked up on every physics step, so a reverse component or a cannon added
        /// later is picked up.
        /// </summary>
        private void FixedUpdate()
        {
            Rigidbody body = GetComponent<Rigidbody>();
            GunPowdered.Features.MobileCannon.Infrastructure.AsksvinReverse chest = GetComponent<GunPowdered.Features.MobileCannon.Infrastructure.AsksvinReverse>();
            bool back = chest != null && chest.IsBacking;
            Seen = Seen || back;
            // Uses the facing at this step, not the start facing that State measures distance
            // against.
            if (body != null && back) TopBack = Mathf.Max(TopBack, Vector3.Dot(body.linearVelocity, -transform.forward));
            GameObject cannon = MobileCannonTestHooks.Cannon;
            GunPowdered.Features.MobileCannon.Infrastructure.MobileCannonTow tow = cannon != null ? cannon.GetComponent<GunPowdered.Features.MobileCannon.Infrastructure.MobileCannonTow>() : null;
            if (back && tow != null && tow.Towed && tow.Ring != null)
            {
                // Same angle as State's cannon angle. Angle ignores length, so the unnormalised
                // projections need no scaling.
                Vector3 off = Vector3.ProjectOnPlane(tow.Ring.position - cannon.transform.position, Vector3.up);
                WorstOff = Mathf.Max(WorstOff, Vector3.Angle(off, Vector3.ProjectOnPlane(transform.forward, Vector3.up)));
            }
            // The key includes the instance ID, so several probes each log on their own 2 s
            // schedule.
            ModLog.Every("asksvin-back-probe-" + GetInstanceID(), 2d, "AsksvinBackProbe: backing " + back + ", top back speed " + TopBack.ToString("0.00") + " m/s, worst cannon angle " + WorstOff.ToString("0") + " deg");
        }
    }
}
