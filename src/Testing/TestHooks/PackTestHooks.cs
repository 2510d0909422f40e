using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GunPowdered.Core;
using GunPowdered.Features.Dynamite.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// Hooks for checking the deep north pack beyond the numbers: what the pack's blast is set to, things put out at
    /// given distances from a charge and what is left of them, the game-wide flags a test switches, the pack recipe in
    /// the game's own copy, and the hits a nearby creature is delivered.
    /// </summary>
    internal static class PackTestHooks
    {
        /// <summary>
        /// What the deep north pack blasts with, read out of the game's own copy: the pack blast's radius and hits, the
        /// mining part's reach and the rock power it hits with, and the creature blast's too.
        /// </summary>
        [TestHook("GunPowdered.packInfo")]
        private static string Info()
        {
            // The throttle key and the two-second gap are shared with the log call, so this line
            // logs at most once every two seconds.
            if (RuleLog.Due("Target.Info", 2.0)) ModLog.Every("Target.Info", 2.0, "Target.Info()");

            DynamiteSetup.ChargeKind k = DynamiteSetup.PackKind;
            // Only the explosion prefab is checked. If its Aoe component is missing, the read of
            // main below fails instead of returning a message.
            if (k.Explosion == null)
            {
                if (RuleLog.Due("Target.Info:27", 2.0)) ModLog.Every("Target.Info:27", 2.0, "Target.Info: returns \"no pack blast\" because k.Explosion == null (line 27)");
                return "no pack blast";
            }
            Aoe main = k.Explosion.GetComponent<Aoe>();
            // The creature blast is found only as a direct child with exactly this name. Without
            // it the report says "none" for creatures.
            Transform beast = k.Explosion.transform.Find("gp_creature_blast");
            Aoe beastPart = beast != null ? beast.GetComponent<Aoe>() : null;
            TerrainOp crater = k.Crater != null ? k.Crater.GetComponent<TerrainOp>() : null;
            // Crater width is the raise radius doubled, and depth is the raise delta negated. For
            // example, a radius of 2.5 and a delta of -1.5 print "5.0 x 1.5". The "0.#" format
            // drops a zero tenth, so 6.0 prints as "6".
            return "pack " + (k.Charge != null) + ", radius " + main.m_radius.ToString("0.#")
                + ", pickaxe " + main.m_damage.m_pickaxe.ToString("0") + ", blunt " + main.m_damage.m_blunt.ToString("0")
                + " chop " + main.m_damage.m_chop.ToString("0") + " tier " + main.m_toolTier
                + ", props " + main.m_hitProps + " chars " + main.m_hitCharacters
                + ", creatures " + (beastPart != null
                    ? beastPart.m_damage.m_blunt.ToString("0") + " + fire " + beastPart.m_damage.m_fire.ToString("0")
                        + " radius " + beastPart.m_radius.ToString("0.#")
                    : "none")
                + ", crater " + (crater != null
                    ? (crater.m_settings.m_raiseRadius * 2f).ToString("0.0") + " x " + (-crater.m_settings.m_raiseDelta).ToString("0.0")
                    : "none");
        }

        /// <summary>
        /// Puts one of the world's own things a given number of metres straight out from where the charge lies, on the
        /// ground, facing the charge - so there is something for the deep north pack to go at.
        /// </summary>
        [TestHook("GunPowdered.packSpawnBeyond")]
        private static string SpawnBeyond(string prefab, double metres)
        {
            Player player = Player.m_localPlayer;
            DynamiteCharge charge = NearestCharge();
            // The prefab is looked up before the player and charge checks, but a missing player or
            // charge is still reported first. With no scene, this gives "no prefab".
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (player == null || charge == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("Target.SpawnBeyond: returns \"no player or no charge\" because p == null || c == null (line 48)");
                return "no player or no charge";
            }
            if (pf == null)
            {
                string s = "no prefab " + prefab;
                if (RuleLog.IsOn()) ModLog.Verbose("Target.SpawnBeyond: returns " + s + " because pf == null (line 49)");
                return s;
            }

            // Outward is the direction from the player to the charge, flattened to the ground
            // plane, so the thing lands on the far side of the charge. For a charge at (10,0,0), a
            // player at (0,5,0) and 4 metres, it lands at (14,0,0) before the ground snap. With
            // the player straight above the charge the flattened vector is zero, so the thing
            // lands on the charge itself.
            Vector3 outward = Vector3.ProjectOnPlane(charge.transform.position - player.transform.position, Vector3.up).normalized;
            Vector3 spot = charge.transform.position + outward * (float)metres;
            // If no ground height is found, the spot keeps the charge's own height.
            if (ZoneSystem.instance.GetGroundHeight(spot, out float groundY)) spot.y = groundY;
            GameObject go = UnityEngine.Object.Instantiate(pf, spot, Quaternion.LookRotation(-outward));
            // Parts are counted at spawn so TargetState can compare later counts against the
            // starting number.
            Target target = new Target { Go = go, Name = prefab, Metres = (float)metres, PartsAtStart = Parts(go) };
            Targets.Add(target);
            ModLog.Info("PackTestHooks: " + prefab + " " + metres.ToString("0") + " m beyond the charge at " + spot.ToString("0.0")
                + ", parts " + target.PartsAtStart);
            return "spawned " + prefab + " " + metres.ToString("0") + " m beyond the charge (" + target.PartsAtStart + " parts)";
        }

        /// <summary>
        /// Whether each thing put out stands, and how many of its pieces are left.
        /// </summary>
        [TestHook("GunPowdered.packTargets")]
        private static string TargetState()
        {
            // A destroyed Unity object compares equal to null, so a blown-apart target shows as
            // "gone" instead of throwing.
            string s = string.Join("; ", Targets.Select(t => t.Name + "@" + t.Metres.ToString("0") + " "
                + (t.Go == null ? "gone" : "standing (" + Parts(t.Go) + "/" + t.PartsAtStart + " parts)")).ToArray());

            ModLog.Info("PackTestHooks: targets - " + s);
            return s;
        }

        /// <summary>
        /// Takes back what was put out, so the world is left as it was found.
        /// </summary>
        [TestHook("GunPowdered.packCleanup")]
        private static string Cleanup()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("Target.Cleanup()");
            int n = 0;
            foreach (Target t in Targets)
            {
                // Targets already gone are skipped and not counted in the removed total.
                if (t.Go == null)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("Target.Cleanup: skips to the next item (continue) because t.Go == null (line 78)");
                    continue;
                }
                ZNetView nv = t.Go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    // Ownership is claimed first so this client is the owner when the networked
                    // destroy runs. Objects without a valid view go through a plain Unity destroy
                    // instead.
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(t.Go);
                }
                else UnityEngine.Object.Destroy(t.Go);
                n++;
            }
            // The list is emptied even of targets that were already gone, so the next run starts
            // with no leftovers.
            Targets.Clear();
            string r = "removed " + n;
            if (RuleLog.IsOn()) ModLog.Verbose("Target.Cleanup: returns " + r + " (line 84)");
            return r;
        }

        /// <summary>
        /// Whether the timer on the pack is showing, and to what.
        /// </summary>
        [TestHook("GunPowdered.packTimer")]
        private static string Timer()
        {
            return "shows " + DynamiteCharge.TimerShows + ", last '" + DynamiteCharge.LastTimerText + "'";
        }

        /// <summary>
        /// Sets a game-wide flag on or off, so a test can switch the death-protection flags off or back on.
        /// </summary>
        [TestHook("GunPowdered.globalKey")]
        private static string GlobalKey(string key, bool on)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("Target.GlobalKey(key=" + key + ", on=" + on + ")");
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("Target.GlobalKey: returns \"no zone system\" because zs == null (line 97)");
                return "no zone system";
            }
            bool was = zs.GetGlobalKey(key);
            // Only the value before the first change is kept. If a key is off at start, then
            // switched on, off and on again, a restore still removes it.
            if (!KeysAtStart.ContainsKey(key)) KeysAtStart[key] = was;
            if (on) zs.SetGlobalKey(key);
            else zs.RemoveGlobalKey(key);
            string s = "key " + key + " was " + was + ", now " + zs.GetGlobalKey(key);
            if (RuleLog.IsOn()) ModLog.Verbose("Target.GlobalKey: returns " + s + " (line 101)");
            return s;
        }

        /// <summary>
        /// Puts every game flag back the way it was before this driver changed any of them, so the place it ran cannot
        /// come out with a flag left switched off.
        /// </summary>
        [TestHook("GunPowdered.globalKeysRestore")]
        private static string GlobalKeysRestore()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("Target.GlobalKeysRestore()");
            ZoneSystem zs = ZoneSystem.instance;
            int n = 0;
            // With no zone system nothing is put back, yet the record is still cleared below. A
            // later restore then no longer knows these keys.
            if (zs != null) foreach (KeyValuePair<string, bool> k in KeysAtStart)
                {
                    if (k.Value) zs.SetGlobalKey(k.Key);
                    else zs.RemoveGlobalKey(k.Key);
                    n++;
                }
            KeysAtStart.Clear();
            string s = "restored " + n;
            if (RuleLog.IsOn()) ModLog.Verbose("Target.GlobalKeysRestore: returns " + s + " (line 114)");
            return s;
        }

        /// <summary>
        /// The deep north pack's recipe in the game's own copy - its station, its level and what it costs.
        /// </summary>
        [TestHook("GunPowdered.packRecipe")]
        private static string Recipe()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("Target.Recipe()");
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("Target.Recipe: returns \"no player\" because p == null || ObjectDB.instance == null (line 126)");
                return "no player";
            }
            List<Recipe> can = new List<Recipe>();
            p.GetAvailableRecipes(ref can);
            // Only the first recipe whose item prefab is named exactly GP_DeepNorthPack is
            // reported.
            Recipe r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && (x.m_item).name == "GP_DeepNorthPack");
            if (r == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("Target.Recipe: returns \"no recipe\" because r == null (line 130)");
                return "no recipe";
            }
            return "recipe on " + r.m_enabled + ", station "
                + (r.m_craftingStation != null ? (r.m_craftingStation).name : "none") + " level " + r.m_minStationLevel
                + ", needs " + string.Join(", ", r.m_resources.Select(x => (x.m_resItem != null ? (x.m_resItem).name : "?") + " " + x.m_amount).ToArray());
        }

        /// <summary>
        /// Spends the right to a nearby thing's first hit on someone, the way that first hit would - so the next hit is
        /// given either way the AI stands. Reports which was taken.
        /// </summary>
        [TestHook("GunPowdered.creatureBackstabUsed")]
        private static string BackstabUsed(string prefab)
        {
            Player player = Player.m_localPlayer;
            Character best = null;
            // Only things closer than 60 metres count. With no player, every distance is 0, so the
            // first match wins because later ties fail the strict less-than.
            float bestD = 60f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == player || c.IsDead() || Utils.GetPrefabName((c).gameObject) != prefab)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("Target.BackstabUsed: skips to the next item (continue) because c == null || c == p || c.IsDead() || Utils.GetPrefabName(c.gameObject) != prefab (line 149)");
                    continue;
                }
                float d = player != null ? Vector3.Distance((c).transform.position, (player).transform.position) : 0f;
                if (d < bestD) { best = c; bestD = d; }
            }
            if (best == null)
            {
                string s = "no " + prefab;
                if (RuleLog.IsOn()) ModLog.Verbose("Target.BackstabUsed: returns " + s + " because best == null (line 153)");
                return s;
            }
            // This writes the game's private backstab time as if a first hit had just landed. If
            // the field name does not match, AccessTools.Field gives null and SetValue throws.
            AccessTools.Field(typeof(Character), "m_backstabTime").SetValue(best, Time.time);
            ModLog.Info("PackTestHooks: backstab of " + (best).name + " used up (alerted "
                + ((best).GetComponent<BaseAI>() != null && (best).GetComponent<BaseAI>().IsAlerted()) + ")");
            return "backstab used on " + prefab;
        }

        /// <summary>
        /// Counts hits delivered to a nearby thing of the given prefab - one per DamageTypes instance, however many
        /// material layers the AI loop re-delivers the same instance with.
        /// </summary>
        [TestHook("GunPowdered.creatureDamageWatch")]
        private static string DamageWatch(string prefab)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("Target.DamageWatch(prefab=" + prefab + ")");
            Player player = Player.m_localPlayer;
            // Cleared before the search so that a failed search leaves nothing watched from an
            // earlier call.
            _watched = null;
            float bestD = 60f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == player || c.IsDead() || Utils.GetPrefabName((c).gameObject) != prefab)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("Target.DamageWatch: skips to the next item (continue) because c == null || c == p || c.IsDead() || Utils.GetPrefabName(c.gameObject) != prefab (line 171)");
                    continue;
                }
                float d = player != null ? Vector3.Distance((c).transform.position, (player).transform.position) : 0f;
                if (d < bestD) { _watched = c; bestD = d; }
            }
            if (_watched == null)
            {
                string s = "no " + prefab;
                if (RuleLog.IsOn()) ModLog.Verbose("Target.DamageWatch: returns " + s + " because _watched == null (line 175)");
                return s;
            }
            // The test reads _watched on every hit rather than a copy taken here. A later failed
            // DamageWatch therefore stops every match.
            Integrations.HarmonyPatches.DamageWatchTestPatch.Apply(c => c != null && c == _watched);
            string watching = "watching " + prefab;
            if (RuleLog.IsOn()) ModLog.Verbose("Target.DamageWatch: returns " + watching + " (line 177)");
            return watching;
        }

        /// <summary>
        /// How many hits the watched thing has been delivered.
        /// </summary>
        [TestHook("GunPowdered.creatureDamageHits")]
        private static string DamageHits() { return "hits " + Integrations.HarmonyPatches.DamageWatchTestPatch.Hits; }

        /// <summary>
        /// The charge lying nearest the player.
        /// </summary>
        private static DynamiteCharge NearestCharge()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("Target.NearestCharge()");
            Player player = Player.m_localPlayer;
            DynamiteCharge best = null;
            float bestD = float.MaxValue;
            // Charges come back unsorted. Without a player, the first one found is returned, and
            // with no charges the result is null.
            foreach (DynamiteCharge c in UnityEngine.Object.FindObjectsByType<DynamiteCharge>(FindObjectsSortMode.None))
            {
                float d = player != null ? Vector3.Distance((c).transform.position, (player).transform.position) : 0f;
                if (d < bestD) { bestD = d; best = c; }
            }
            DynamiteCharge result = best;
            if (RuleLog.IsOn()) ModLog.Verbose("Target.NearestCharge: returns " + result + " (line 195)");
            return result;
        }

        /// <summary>
        /// How many of the rock's hit areas still have health; a thing that is not such a rock counts as one part.
        /// </summary>
        private static int Parts(GameObject go)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("Target.Parts(go=" + go + ")");
            // A null gives 0 and a thing that is not a MineRock5 gives 1. -1 means the hit-area
            // field could not be read, which keeps it apart from a rock with every part gone.
            if (go == null) return 0;
            MineRock5 rock = go.GetComponent<MineRock5>();
            if (rock == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("Target.Parts: returns 1 because rock == null (line 204)");
                return 1;
            }
            System.Collections.IList areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas")?.GetValue(rock) as System.Collections.IList;
            if (areas == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("Target.Parts: returns -1 because areas == null (line 206)");
                return -1;
            }
            int n = 0;
            foreach (var a in areas)
            {
                var h = a != null ? AccessTools.Field((a).GetType(), "m_health")?.GetValue(a) : null;
                // Only areas whose boxed float health is above zero count. For example, 8 areas
                // with 3 at zero give 5.
                if (h is float && (float)h > 0f) n++;
            }
            int result = n;
            if (RuleLog.IsOn()) ModLog.Verbose("Target.Parts: returns " + result + " (line 213)");
            return result;
        }

        /// <summary>
        /// These fields are static, so they last across hook calls until Cleanup, GlobalKeysRestore
        /// or a new DamageWatch resets them.
        /// </summary>
        private static readonly List<Target> Targets = new List<Target>();

        private static readonly Dictionary<string, bool> KeysAtStart = new Dictionary<string, bool>();

        private static Character _watched;

        private sealed class Target { internal GameObject Go; internal string Name; internal float Metres; internal int PartsAtStart; }
    }
}
