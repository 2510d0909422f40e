using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using GunPowdered.Bootstrap;
using GunPowdered.Core;
using GunPowdered.Features.Guano.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// Walks through the known spots of one kind of cave or crypt, one after the other.
    /// At each spot the location is waited for, its way in is found, the player is stood
    /// in front of it and goes in, and the run waits for the guano placement in that cave.
    /// </summary>
    internal static class CaveEntryRun
    {
        /// <summary>How long to wait for a cave or crypt to come alive in a loading zone.</summary>
        private const float WaitLocation = 20f;

        /// <summary>How long to wait for the guano placement in a cave to be done.</summary>
        private const float WaitFill = 25f;

        /// <summary>How long to stay in a cave that was filled earlier.</summary>
        private const float WaitBack = 3f;

        /// <summary>How long to wait for the game to stand the player where it is asked to.</summary>
        private const float WaitTeleport = 30f;

        /// <summary>How long to wait for a player when there is none yet, and for them to be ready to teleport.</summary>
        private const float WaitPlayer = 60f;

        /// <summary>How long the game makes the player wait after a teleport before they may be teleported again.</summary>
        private const float Cooldown = 2.2f;

        private static int _left;
        private static string _name = "";

        /// <summary>Caves the current run has still to visit.</summary>
        internal static int Left { get { return _left; } }
        private static int _count;
        private static int _spawned;
        private static int _withEntrance;
        private static int _entered;
        private static int _filledBefore;
        private static int _plannedAtStart;
        private static int _placedAtStart;
        private static int _filledAtStart;

        /// <summary>Forgets the last cave run so a new one can be started.</summary>
        internal static void Forget()
        {
            // A running run keeps its counts so Verdict can still report on it. The start totals
            // from Start are left as they are, since Verdict ignores them while _count is 0.
            if (_left > 0)
            {
                ModLog.Verbose("CaveEntryRun.Forget: a run is still going - kept");
                return;
            }
            _count = 0;
            _spawned = 0;
            _withEntrance = 0;
            _entered = 0;
            _filledBefore = 0;
            _name = "";
            ModLog.Verbose("CaveEntryRun.Forget: last cave run forgotten");
        }

        /// <summary>Says how the run went, caves and crypts reached and the fresh placements into them.</summary>
        internal static string Result()
        {
            return _name + ": caves " + _spawned + ", entrance " + _withEntrance + ", entered " + _entered
                + " of " + _withEntrance + ", filled earlier " + _filledBefore + ", "
                + CaveEntryPlacer.Stats.Text();
        }

        /// <summary>Says whether nothing went wrong: every cave reached, each one's opening found, gone into and filled.</summary>
        internal static string Verdict()
        {
            // Stats are totals that only grow, so the snapshots taken in Start are subtracted to
            // count only this run. For example, Planned at 40 when the run started and 52 now
            // gives 12 planned.
            int planned = CaveEntryPlacer.Stats.Planned - _plannedAtStart;
            int placed = CaveEntryPlacer.Stats.Placed - _placedAtStart;
            int filled = CaveEntryPlacer.Stats.Filled - _filledAtStart;
            // Only the first stage that fell short is reported, in the order reach, find, enter,
            // fill, place. Caves found already claimed count toward the fill. With 8 caves, 5
            // fills this run and 3 filled earlier, the fill check passes.
            string bad = _count == 0 ? "no cave run yet" : _left > 0 ? "still running, " + _left + " left"
                : _spawned < _count ? "location found at " + _spawned + " of " + _count + " known spots"
                : _withEntrance < _count ? "entrance found in " + _withEntrance + " of " + _count + " caves"
                : _entered < _count ? "entrance used in " + _entered + " of " + _count + " caves"
                : filled + _filledBefore < _count
                    ? "guano placement ran in " + filled + " of " + _count + " caves (" + _filledBefore + " filled earlier)"
                : placed < planned ? "placed " + placed + " of " + planned + " planned deposits" : "";
            string verdict = bad.Length == 0 ? "ok" : ("bad: " + bad);
            ModLog.Verbose("CaveEntryRun: verdict " + verdict + " (" + Result()
                + ", this run filled " + filled + ", planned " + planned + ", placed " + placed + ")");
            return verdict;
        }

        /// <summary>
        /// Starts a run through [count] caves of the kind [name] names, at their known spots.
        /// Only one can be going at a time.
        /// </summary>
        /// <returns>About the run that has been started, or about why it has not.</returns>
        internal static string Start(string name, int count)
        {
            if (RuleLog.Due("CaveEntryRun.Start", 2.0))
            {
                ModLog.Every("CaveEntryRun.Start", 2.0, "CaveEntryRun.Start(name=" + name + ", count=" + count + ")");
            }
            if (_left > 0) { return "FAIL: a cave run is still going (" + _left + " left)"; }
            // _left is set before the coroutine is started, so a second Start in the same frame is
            // refused and Left reads non-zero at once.
            _left = count;
            _count = count;
            _spawned = 0;
            _withEntrance = 0;
            _entered = 0;
            _filledBefore = 0;
            _name = name;
            _plannedAtStart = CaveEntryPlacer.Stats.Planned;
            _placedAtStart = CaveEntryPlacer.Stats.Placed;
            _filledAtStart = CaveEntryPlacer.Stats.Filled;
            // The run goes on in a coroutine on the plugin, so this returns before any cave has
            // been visited.
            Plugin.Instance.StartCoroutine(Run(name, count));
            string res = "started " + count;
            if (RuleLog.Due("CaveEntryRun.Start:63", 2.0))
            {
                ModLog.Every("CaveEntryRun.Start:63", 2.0, "CaveEntryRun.Start: returns " + res + " (line 63)");
            }
            return res;
        }

        /// <summary>The known spots of the caves or crypts of the given kind.</summary>
        internal static Vector3[] SpotsFor(string name)
        {
            if (name.StartsWith("TrollCave"))
            {
                return new Vector3[]
                {
                    new Vector3(-2169f, 37f, -2883f), new Vector3(-1913f, 46f, -3142f),
                    new Vector3(-2172f, 54f, -3261f), new Vector3(-1657f, 37f, -3330f),
                    new Vector3(-1157f, 35f, -4860f), new Vector3(133f, 41f, -3646f),
                    new Vector3(1032f, 33f, -1145f), new Vector3(-261f, 55f, -827f)
                };
            }
            if (name.StartsWith("Crypt"))
            {
                return new Vector3[]
                {
                    new Vector3(-575f, 31f, 323f), new Vector3(-770f, 33f, 117f),
                    new Vector3(-1090f, 48f, 327f), new Vector3(2299f, 54f, 5374f),
                    new Vector3(-1015f, 50f, 67f), new Vector3(-1082f, 44f, -71f),
                    new Vector3(-1223f, 50f, 118f), new Vector3(-1410f, 58f, 201f)
                };
            }
            if (name.StartsWith("MountainCave"))
            {
                return new Vector3[]
                {
                    new Vector3(-1216f, 132f, 960f), new Vector3(-1408f, 315f, 960f),
                    new Vector3(-1344f, 270f, 832f), new Vector3(-1344f, 236f, 768f),
                    new Vector3(-1408f, 130f, 1216f), new Vector3(-1600f, 226f, 768f),
                    new Vector3(-1728f, 132f, 896f), new Vector3(-1472f, 146f, 384f)
                };
            }
            // An unknown kind gives no spots. Run then treats every index as having no known spot,
            // and the verdict stops at 0 locations found.
            return new Vector3[0];
        }

        private static IEnumerator Run(string name, int count)
        {
            Vector3[] spots = SpotsFor(name);
            for (int i = 0; i < count; i = i + 1)
            {
                string tag = name + " #" + i;
                // Indices past the known spots are neither travelled to nor searched. They still
                // count in _count, so such a run can never be ok.
                bool known = i < spots.Length;
                Vector3 pos = known ? spots[i] : Vector3.zero;
                if (known) { yield return TravelTo(tag + " spot", pos + Vector3.up * 3f); }
                Teleport entrance = null;
                float waited = 0f;
                // Polls every 0.5 s, giving at most 40 tries in the 20 s. The location and its
                // teleports may appear only after the player arrives.
                while (known && entrance == null && waited < WaitLocation)
                {
                    entrance = Entrance(pos);
                    if (entrance == null)
                    {
                        waited += 0.5f;
                        yield return new WaitForSeconds(0.5f);
                    }
                }
                // Looked up after the wait, so a location that came alive without a usable
                // entrance still counts as reached.
                Location loc = known ? Location.GetLocation(pos, false) : null;
                if (loc != null) { _spawned = _spawned + 1; }
                ModLog.Verbose("CaveEntryRun: " + tag + " at " + pos.ToString("0")
                    + (known ? "" : " (no known spot)") + ": location "
                    + (loc != null ? loc.name : "none") + ", entrance "
                    + (entrance != null ? entrance.transform.position.ToString("0") : "none")
                    + " after " + waited.ToString("0.0") + " s");
                if (entrance != null)
                {
                    _withEntrance = _withEntrance + 1;
                    yield return UseEntrance(tag, entrance, loc);
                }
                // Happens after every spot, whether or not the cave was entered, followed by a
                // fixed 3 s pause before the next spot.
                TestArena.MovePlayer();
                yield return new WaitForSeconds(3f);
                // Counts down only after the pause, so Left stays above 0 until the last spot's
                // pause has passed.
                _left = count - i - 1;
                entrance = null;
            }
            ModLog.Verbose("CaveEntryRun: done - " + Result());
            // Also brings _left back to 0 when count was 0 or negative and the loop never ran.
            _left = 0;
        }

        /// <summary>
        /// Stands the player by a cave's or a crypt's entrance, asks the game to put them in front of it, and goes in through it.
        /// </summary>
        private static IEnumerator UseEntrance(string tag, Teleport entrance, Location loc)
        {
            // How many caves have been filled so far, so the fill of this one can be noticed.
            int filledBefore = CaveEntryPlacer.Stats.Filled;
            // The claim sits on the ZNetView in the location's parents. If it is already Placed,
            // no new fill is coming, so only WaitBack is spent inside.
            ZNetView nv = loc != null ? loc.GetComponentInParent<ZNetView>() : null;
            CaveClaim claim = nv != null ? nv.GetComponent<CaveClaim>() : null;
            bool earlier = claim != null && claim.Placed;
            if (earlier) { _filledBefore = _filledBefore + 1; }
            // The player is stood 1.5 units along the entrance's forward direction.
            yield return TravelTo(tag + " entrance", entrance.transform.position + entrance.transform.forward * 1.5f);
            Player p = Player.m_localPlayer;
            // The teleport is not allowed while one has just happened, so hold off until it no longer is.
            float ready = 0f;
            // Waits until the cooldown value has reached 2.2 s, giving up after 30 s. Once it
            // gives up, the entrance is tried anyway.
            while (p != null && (p.IsTeleporting() || CooldownOf(p) < Cooldown) && ready < WaitTeleport)
            {
                ready = ready + 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            ModLog.Verbose("CaveEntryRun: " + tag + " before the entrance: player " + (p != null)
                + ", teleporting " + (p != null && p.IsTeleporting()) + ", cooldown "
                + (p != null ? CooldownOf(p).ToString("0.0") : "-") + " s (needs 2), waited "
                + ready.ToString("0.0") + " s, at " + (p != null ? p.transform.position.ToString("0") : "-"));
            // Entering counts only when Interact reports success. With no player it is never
            // tried.
            bool used = p != null && entrance.Interact(p, false, false);
            if (used) { _entered = _entered + 1; }
            float waited = 0f;
            float wait = earlier ? WaitBack : WaitFill;
            // Ends as soon as the total Filled rises above the value taken on arrival. A cave
            // filled earlier waits the full WaitBack instead.
            while (used && waited < wait && (earlier || CaveEntryPlacer.Stats.Filled == filledBefore))
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            ModLog.Verbose("CaveEntryRun: " + tag + " entrance used " + used + ", filled earlier "
                + earlier + ", filled " + (CaveEntryPlacer.Stats.Filled > filledBefore) + " after "
                + waited.ToString("0.0") + " s, player at " + (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position.ToString("0") : "-"));
        }

        /// <summary>Asks the game to stand the player where it says to, and waits until that has happened.</summary>
        internal static IEnumerator TravelTo(string what, Vector3 to)
        {
            float waited = 0f;
            // The same waited counter runs on into the cooldown wait, so both waits together are
            // held to WaitPlayer.
            while (Player.m_localPlayer == null && waited < WaitPlayer)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            Player p = Player.m_localPlayer;
            while (p != null && (p.IsTeleporting() || CooldownOf(p) < Cooldown) && waited < WaitPlayer)
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            // Keeps the player's current rotation. If the teleport is refused, there is no travel
            // wait and took stays 0.
            bool asked = p != null && p.TeleportTo(to, p.transform.rotation, true);
            float travel = 0f;
            while (asked && p != null && p.IsTeleporting() && travel < WaitTeleport)
            {
                travel += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            ModLog.Verbose("CaveEntryRun: travel to " + what + " " + to.ToString("0") + ": player "
                + (p != null) + ", teleport asked " + asked + ", took " + travel.ToString("0.0")
                + " s (waited " + waited.ToString("0.0") + " s before), now at "
                + (p != null ? p.transform.position.ToString("0") : "-"));
        }

        private static float CooldownOf(Player p)
        {
            if (RuleLog.Due("CaveEntryRun.CooldownOf", 2.0))
            {
                ModLog.Every("CaveEntryRun.CooldownOf", 2.0, "CaveEntryRun.CooldownOf(p=" + p + ")");
            }
            // The field is read by reflection. A missing field or a value that is not a float
            // gives 0, which stays below Cooldown, so the callers' waits run to their time limits.
            FieldInfo f = AccessTools.Field(typeof(Player), "m_teleportCooldown");
            object v = f == null ? null : f.GetValue(p);
            float res = v is float ? (float)v : 0f;
            if (RuleLog.Due("CaveEntryRun.CooldownOf:150", 2.0))
            {
                ModLog.Every("CaveEntryRun.CooldownOf:150", 2.0, "CaveEntryRun.CooldownOf: returns " + res + " (line 150)");
            }
            return res;
        }

        /// <summary>Finds the opening standing by a cave or a crypt, the access to it.</summary>
        private static Teleport Entrance(Vector3 pos)
        {
            if (RuleLog.Due("CaveEntryRun.Entrance", 2.0))
            {
                ModLog.Every("CaveEntryRun.Entrance", 2.0, "CaveEntryRun.Entrance(pos=" + pos + ")");
            }
            // Gives null until the location exists around pos, which is why Run polls this.
            Location loc = Location.GetLocation(pos, false);
            if (loc == null) {
                if (RuleLog.Due("CaveEntryRun.Entrance:158", 2.0))
                {
                    ModLog.Every("CaveEntryRun.Entrance:158", 2.0, "CaveEntryRun.Entrance: returns null because loc == null (line 158)");
                }
                return null;
            }
            // A location holds two teleports: the one going in, which stands outside on the ground,
            // and the one coming back out, which sits high up inside the dungeon. Only the one
            // outside whose target lies high up is the way in.
            foreach (Teleport t in loc.GetComponentsInChildren<Teleport>())
                if (t.m_targetPoint != null && t.transform.position.y < 3000f
                        && t.m_targetPoint.transform.position.y > 3000f)
                {
                    Teleport logRes = t;
                    if (RuleLog.Due("CaveEntryRun.Entrance:160", 2.0))
                    {
                        ModLog.Every("CaveEntryRun.Entrance:160", 2.0, "CaveEntryRun.Entrance: returns " + logRes + " because t.m_targetPoint != null && t.transform.position.y < 3000f && t.m_targetPoint.transform.position.y > 3000f (line 160)");
                    }
                    return logRes;
                }
            if (RuleLog.Due("CaveEntryRun.Entrance:161", 2.0))
            {
                ModLog.Every("CaveEntryRun.Entrance:161", 2.0, "CaveEntryRun.Entrance: returns null (line 161)");
            }
            return null;
        }
    }
}
