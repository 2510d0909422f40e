using System.Collections;
using System.Collections.Generic;
using BepInEx;
using GunPowdered.Core;
using GunPowdered.Bootstrap;
using GunPowdered.Presentation.Hub.Commands;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// Test hooks for this mod - the one place mod test hooks are written. The test lab
    /// finds hooks by their attribute and calls them by the name it carries. A hook is a
    /// plain method returning bool, int, double or string; its arguments are scalars too.
    /// Setup hooks put the game into the state under test, assert hooks read it back.
    /// </summary>
    internal static partial class ModTestHooks
    {
        // how long the arena step holds the player on the spot at most while the ground
        // beside it settles; the hold ends early once the ground reads level
        internal const float HoldSeconds = 15f;
        // realtimeSinceStartup at the arena step; 0 before any arena step ran
        private static float _arenaPlacedAt;
        // the seconds until the arena ground was level are reported once per arena step
        private static bool _arenaGroundReported;
        // how close the ray-cast terrain height must be to the heightmap height, and the
        // heightmap at the feet to the heightmap 6 m ahead
        private const float GroundTolerance = 0.3f;

        // how far the ground under the player may stand off the arena's own level
        private const float LevelTolerance = 0.5f;

        // The arena step seeds the game's RNG with this value, so the spawn runs that
        // follow it are reproducible.
        internal const int RandomSeed = 20261123;

        // how far from the player the spawner sweep reaches
        private const float SpawnerMetres = 300f;

        // objects of the current spawn run still to spawn
        private static int _spawnLeft;

        /// <summary>
        /// The testing arena step: move the player to the testing arena, hold him there while
        /// the ground settles, clean the arena and seed the game's RNG.
        /// </summary>
        [KydlCore.Common.TestHook("GunPowdered.arena")]
        static string Arena()
        {
            string move = TestArena.MovePlayer();
            // The timestamp is taken after the move and before the hold starts, so the seconds
            // reported by ArenaGround count from the moment the player reached the arena.
            _arenaPlacedAt = Time.realtimeSinceStartup;
            // Reset on every arena step, so ArenaGround logs the level time and runs the band
            // check once per step, not once per session.
            _arenaGroundReported = false;
            // hold the player on the spot until the ground reads level
            string hold = HoldForGround();
            // clean the items and spawners around the player and clear the test switches
            string clean = CleanArena();
            // the game's RNG seeded so a run reproduces; every spawn hook after the arena
            // step spawns deterministically
            UnityEngine.Random.InitState(RandomSeed);
            // The flatness result is thrown away. This reading comes straight after the hold
            // started, so it shows the ground as the run first met it, not the settled ground.
            string ret = move + "; " + hold + "; " + clean
                + "; random seed " + RandomSeed + "; " + GroundCheck(out bool _);
            ModLog.Info("ModTestHooks.Arena: returns " + ret);
            return ret;
        }

        /// <summary>Whether the player body currently stands on the arena's ground.</summary>
        [KydlCore.Common.TestHook("GunPowdered.arenaGround")]
        static string ArenaGround()
        {
            string check = GroundCheck(out bool flat);
            // Before any arena step, _arenaPlacedAt is 0, so this is seconds since startup. The
            // `_arenaPlacedAt > 0f` test below keeps that value out of the report.
            float after = Time.realtimeSinceStartup - _arenaPlacedAt;
            string ret = (flat ? "ground flat: " : "ground NOT flat: ") + check
                + string.Format(" ({0:0.0} s after the arena step)", after);
            // once per arena step, on the first flat reading after the step: seconds until
            // the ground reads level
            if (flat && !_arenaGroundReported && _arenaPlacedAt > 0f)
            {
                // The flag is set before logging. Later flat readings in the same arena step leave
                // the log and the check alone.
                _arenaGroundReported = true;
                ModLog.Info(string.Format("ModTestHooks.ArenaGround: the arena ground was level {0:0.0} s after the arena step", after));
                // a checked band over the same fact - the fail line names the band
                ModLog.Check("TestArena: seconds until the arena ground was level", after, 10, 20, "s");
            }
            ModLog.Verbose("ModTestHooks.ArenaGround: returns " + ret);
            return ret;
        }

        /// <summary>
        /// Holds the player body on the arena spot until the ground beside it reads level,
        /// for at most HoldSeconds.
        /// </summary>
        private static string HoldForGround()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ModTestHooks.HoldForGround()");
            }

            Player p = Player.m_localPlayer;
            // A null body also covers a missing player, so the single test below handles both
            // cases.
            Rigidbody body = p == null ? null : p.GetComponent<Rigidbody>();
            if (body == null)
            {
                string ret = "no hold (no player)";
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("ModTestHooks.HoldForGround: returns \"no hold\" because there is no player or body");
                }
                return ret;
            }
            // a coroutine on the player itself: it survives this hook's return
            p.StartCoroutine(HoldLoop(p, body, TestArena.Spot));
            // StartCoroutine runs HoldLoop up to its first yield before it returns. By the time
            // this line runs, the player has already been put on the spot once.
            string what = string.Format("player held on the spot until the ground is level (max {0:0} s)", HoldSeconds);
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ModTestHooks.HoldForGround: returns " + what);
            }
            return what;
        }

        /// <summary>
        /// The hold runs on real time, so Time.timeScale and a paused game do not stretch it. It
        /// ends on level ground, at HoldSeconds, or when the player or body is destroyed.
        /// </summary>
        private static IEnumerator HoldLoop(Player p, Rigidbody body, Vector3 spot)
        {
            // The deadline is fixed once at the start. With HoldSeconds 15, a hold started at
            // 100.0 s stops by 115.0 s at the latest.
            float until = Time.realtimeSinceStartup + HoldSeconds;
            float start = Time.realtimeSinceStartup;
            bool flat = false;
            // Unity's null test is also true for a destroyed player or body, so the loop stops
            // instead of touching a dead object.
            while (p != null && body != null && Time.realtimeSinceStartup < until)
            {
                GroundCheck(out flat);
                // the hold releases as soon as the ground has caught up
                if (flat)
                {
                    ModLog.Verbose("ModTestHooks.HoldLoop: the ground is level - stops holding the player");
                    break;
                }
                // Each physics step, the velocity is cleared and the body put back on the spot, so
                // the player cannot fall or drift while the ground is not level.
                body.linearVelocity = Vector3.zero;
                body.position = spot;
                // One check and one reset per physics step, never more than once per step.
                yield return new WaitForFixedUpdate();
            }
            // If the loop ran out of time or lost the player, flat still holds the last reading,
            // which was false.
            ModLog.Info(string.Format("ModTestHooks.HoldLoop: player released after {0:0.0} s, ground level {1}", Time.realtimeSinceStartup - start, flat));
        }

        /// <summary>Reports whether the local player is alive, or why not - loaded into a world.</summary>
        [KydlCore.Common.TestHook("GunPowdered.playerAlive")]
        static string PlayerAlive()
        {
            Player p = Player.m_localPlayer;
            // A dead player is reported as "player dead", not as missing. Both cases need the game
            // to be loaded.
            string ret = p == null ? "no player" : p.IsDead() ? "player dead" : "player alive";
            // at most every 2 s in rule-log mode: this hook is polled often
            if (RuleLog.Due("ModTestHooks.PlayerAlive", 2))
            {
                ModLog.Every("ModTestHooks.PlayerAlive", 2, "ModTestHooks.PlayerAlive: returns " + ret);
            }
            return ret;
        }

        /// <summary>
        /// Compares the heightmap and the ray-cast terrain surface at the player's feet and
        /// 6 m ahead, and the surface at the feet with the arena's own level - the measure
        /// the arena's hold waits for.
        /// </summary>
        private static string GroundCheck(out bool flat)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ModTestHooks.GroundCheck()");
            }

            Player p = Player.m_localPlayer;
            // The out value must be set on every path, so each early return below reports "not
            // flat".
            flat = false;
            if (p == null)
            {
                string ret = "ground not checked (no player)";
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("ModTestHooks.GroundCheck: returns \"ground not checked (no player)\" because p == null (line 63)");
                }
                return ret;
            }
            if (p.IsDead())
            {
                string ret = "ground not checked (player dead)";
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("ModTestHooks.GroundCheck: returns \"ground not checked (player dead)\" because p.IsDead()");
                }
                return ret;
            }

            Vector3 feet = p.transform.position;
            // "Ahead" is world +z, not the way the player faces.
            Vector3 six = feet + Vector3.forward * 6f;
            // Where the heightmap has no height, the value is NaN. Any NaN comparison with a
            // tolerance below is false, so flat stays false without a separate test.
            float hmFeet = Heightmap.GetHeight(feet, out float hm) ? hm : float.NaN;
            float hmSix = Heightmap.GetHeight(six, out float hh) ? hh : float.NaN;
            float rayFeet = Ray(feet);
            float raySix = Ray(six);
            // the arena's own level sits just below the spot
            float level = TestArena.Spot == default(Vector3) ? float.NaN : TestArena.Spot.y - 0.2f;
            bool levelOk = float.IsNaN(level) || Mathf.Abs(rayFeet - level) <= LevelTolerance;
            // Flat needs all of these: the ray hit both points, the heightmap differs by 0.3 m or
            // less between feet and 6 m ahead, and the ray agrees with the heightmap within 0.3 m
            // at both points.
            flat = levelOk
                && !float.IsNaN(rayFeet) && !float.IsNaN(raySix)
                && Mathf.Abs(hmFeet - hmSix) <= GroundTolerance
                && Mathf.Abs(rayFeet - hmFeet) <= GroundTolerance
                && Mathf.Abs(raySix - hmSix) <= GroundTolerance;

            string what = string.Format("ground y {0:0.00} here, {1:0.00} 6 m ahead (ray {2}, {3}), arena level {4}",
                hmFeet, hmSix,
                float.IsNaN(rayFeet) ? "no hit" : rayFeet.ToString("0.00"),
                float.IsNaN(raySix) ? "no hit" : raySix.ToString("0.00"),
                float.IsNaN(level) ? "unknown" : level.ToString("0.00"));
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ModTestHooks.GroundCheck: returns " + what + " (line 73)");
            }
            return what;
        }

        /// <summary>The terrain surface under a point, straight down - NaN where nothing is.</summary>
        private static float Ray(Vector3 at)
        {
            // The cast starts 5 m above the point and runs 20 m down, so it only finds terrain
            // from 5 m above to 15 m below. Example: feet at y 30 find terrain between y 35 and y
            // 15. Only the "terrain" layer counts, and triggers are ignored.
            if (Physics.Raycast(at + Vector3.up * 5f, Vector3.down, out RaycastHit hit,
                20f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }
            return float.NaN;
        }

        /// <summary>Destroys every item lying on the ground within 80 m of the player and the spawners around him - the arena step's clean.</summary>
        private static string CleanArena()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                ModLog.Verbose("ModTestHooks.CleanArena: no player - returns why");
                return "no player to clean around";
            }

            // Items are cleared within 80 m of the player. Spawners are cleared within
            // SpawnerMetres (300 m).
            int cleaned = 0;
            // a drop belongs to the host/world, not the player: claim its ZNetView, then destroy it
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop == null || Vector3.Distance(drop.transform.position, p.transform.position) > 80f)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Verbose("ModTestHooks.CleanArena: skips to the next item (continue) because drop == null || UnityEngine.Vector3.Distance(drop.transform.position, p.transform.position) > 80f (line 98)");
                    }
                    continue;
                }
                ZNetView nv = drop.GetComponent<ZNetView>();
                // An item with no valid network view is left where it is and not counted.
                if (nv == null || !nv.IsValid())
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Verbose("ModTestHooks.CleanArena: skips to the next item (continue) because nv == null || !nv.IsValid() (line 100)");
                    }
                    continue;
                }
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(drop.gameObject);
                cleaned++;
            }

            // the monster spawners around the player too
            int spawners = CleanSpawners(p.transform.position);

            // plain off: the player stands under no ghost or fly switch
            string plain = PlainPlayer(p);
            // The remembered state of the other hook sets is reset too, so a fresh arena starts
            // from nothing left over by earlier runs.
            TowEndTestHooks.ForgetDropSpot();
            PersistTestHooks.Forget();
            CaveEntryRun.Forget();
            // a spawn still due would land in the clean arena
            SpawnBlock.Disarm();
            // the musket test switches too - a speed multiplier or a trace still counting
            // would carry state into a fresh arena the run did not ask for
            GunPowdered.Features.Musket.Infrastructure.MusketRig.TestSpeed = -1f;
            GunPowdered.Features.Musket.Infrastructure.MusketRig.TraceFrames = 0;
            // The text from PlainPlayer starts with ", " or is empty, so it joins straight on
            // after the spawner count.
            string ret = "cleaned " + cleaned + " item(s) on the ground, " + spawners + " spawner(s)" + plain
                + ", musket test switches off";
            ModLog.Verbose("ModTestHooks.CleanArena: returns " + ret);
            return ret;
        }

        /// <summary>Destroys the spawners near a point - ZNetView owners of the two spawn components.</summary>
        private static int CleanSpawners(Vector3 at)
        {
            // A set, because one network object can carry both spawn components, or several of
            // them under one parent. It is destroyed and counted only once.
            HashSet<ZNetView> doomed = new HashSet<ZNetView>();
            foreach (CreatureSpawner sp in UnityEngine.Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
            {
                Mark(sp, at, doomed);
            }
            foreach (SpawnArea sa in UnityEngine.Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None))
            {
                Mark(sa, at, doomed);
            }
            // All marking finishes before any destroying starts. The count returned is of distinct
            // network objects, not components.
            foreach (ZNetView nv in doomed)
            {
                ModLog.Verbose("ModTestHooks.CleanSpawners: destroys " + nv.name + " at " + nv.transform.position.ToString("0"));
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(nv.gameObject);
            }
            {
                int doomedCount = doomed.Count;
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose(string.Format("ModTestHooks.CleanSpawners: returns {0} (line 136)", doomedCount));
                }
                return doomedCount;
            }
        }

        private static void Mark(Component c, Vector3 at, HashSet<ZNetView> seen)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("ModTestHooks.Mark(c={0}, at={1}, seen={2})", c, at, seen));
            }
            if (c == null || Vector3.Distance(c.transform.position, at) > SpawnerMetres)
            {
                return;
            }
            // GetComponentInParent checks the component's own GameObject first, then its parents.
            ZNetView nv = c.GetComponentInParent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                seen.Add(nv);
            }
        }

        /// <summary>
        /// Turns the player's own test switches off without moving him: ghost mode and fly
        /// mode - the player stands on real collision and takes damage. A switch is only
        /// flipped while it is ON: a toggle flips whatever it finds, so flipping an off one
        /// would switch it on.
        /// </summary>
        [KydlCore.Common.TestHook("GunPowdered.playerPlain")]
        static string PlayerPlain()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                ModLog.Verbose("ModTestHooks.PlayerPlain: no player - returns why");
                return "no player";
            }
            string switched = PlainPlayer(p);
            // The switched text already starts with ", ", so it follows the colon directly.
            ModLog.Info("ModTestHooks.PlayerPlain: ghost off, fly off (switched:" + (switched.Length > 0 ? switched : " nothing") + ")");
            return "ghost off, fly off";
        }

        /// <summary>
        /// Turns the ghost and fly switches off on a player; returns what it switched off,
        /// empty when nothing was on.
        /// </summary>
        private static string PlainPlayer(Player p)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("ModTestHooks.PlainPlayer(p={0})", p));
            }
            // Empty when nothing was on. Each part that is switched off adds text starting with ",
            // ".
            string switched = "";
            if (p.InGhostMode())
            {
                p.SetGhostMode(false);
                switched += ", ghost mode off";
            }
            if (p.InDebugFlyMode())
            {
                p.ToggleDebugFly();
                switched += ", fly mode off";
            }
            string ret = switched;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ModTestHooks.PlainPlayer: returns " + ret + " (line 168)");
            }
            return ret;
        }

        /// <summary>Runs the mod's own checks in the loaded game; "All N passed" or the failures.</summary>
        [KydlCore.Common.TestHook("GunPowdered.selftest")]
        static string SelfTest()
        {
            return TestLabSupport.RunInGameTests(typeof(InGameTests), true);
        }

        /// <summary>Whether one feature is running after its last toggle - e.g. gunpowdered.featureRunning(example).</summary>
        [KydlCore.Common.TestHook("GunPowdered.featureRunning")]
        static bool FeatureRunning(string id)
        {
            // False when the mod is not installed, as well as when the feature is stopped.
            return ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id);
        }

        /// <summary>Whether this mod's own tab is registered with the hub - isolates tab loss from command loss in a drop.</summary>
        [KydlCore.Common.TestHook("GunPowdered.exampleTab")]
        static bool ExampleTab()
        {
            return KyHub.HasTab("com.velvemex.GunPowdered", "example");
        }

        /// <summary>Runs this mod's command through the hub's entry point with an explicit value.</summary>
        [KydlCore.Common.TestHook("GunPowdered.example.set")]
        static string ExampleSet(double value)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("ModTestHooks.ExampleSet(value={0})", value));
            }
            if (ModInstaller.Current == null)
            {
                return "Failed: mod not installed";
            }
            // The test tool passes a double, and the command takes a float, so precision beyond
            // float is lost here.
            string ret = ExampleCommands.SetValue(ModInstaller.Current.Deps.Commands, (float)value).ToString();
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ModTestHooks.ExampleSet: returns " + ret + " (line 189)");
            }
            return ret;
        }

        /// <summary>
        /// Starts a run that spawns count objects of the named prefab near the local player,
        /// with waitSeconds per spawn. While the run is going, another spawn run fails fast;
        /// poll spawnLeft for its progress.
        /// </summary>
        [KydlCore.Common.TestHook("GunPowdered.spawnNear")]
        static string SpawnNear(string name, int count, double waitSeconds)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("ModTestHooks.SpawnNear(name={0}, count={1}, waitSeconds={2})", name, count, waitSeconds));
            }
            // Only a positive count blocks a new run. A count of zero or less leaves nothing to
            // block the next call.
            if (_spawnLeft > 0)
            {
                return "FAIL: a spawn run is still going (" + _spawnLeft + " left)";
            }
            // Set before the coroutine starts, so a second call made at once already sees the run
            // as going.
            _spawnLeft = count;
            // Started on the plugin, so the run outlives this hook's return.
            Plugin.Instance.StartCoroutine(SpawnNearRun(name, count, (float)waitSeconds));
            string ret = "started " + count;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ModTestHooks.SpawnNear: returns " + ret + " (line 240)");
            }
            return ret;
        }

        /// <summary>How many objects of one config are left to spawn - poll after spawnNear.</summary>
        [KydlCore.Common.TestHook("GunPowdered.spawnLeft")]
        static int SpawnLeft()
        {
            return _spawnLeft;
        }

        /// <summary>How many ZNetView objects live in the world right now whose GameObject name starts with prefix.</summary>
        [KydlCore.Common.TestHook("GunPowdered.countObjects")]
        static int CountObjects(string prefix)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ModTestHooks.CountObjects(prefix=" + prefix + ")");
            }
            int count = 0;
            foreach (ZNetView nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // A prefix match also counts instances whose name carries a suffix added by
                // Instantiate, such as "(Clone)". StartsWith(string) compares by the current
                // culture.
                if (nv != null && nv.gameObject.name.StartsWith(prefix))
                {
                    count++;
                }
            }
            {
                int countCount = count;
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose(string.Format("ModTestHooks.CountObjects: returns {0} (line 298)", countCount));
                }
                return countCount;
            }
        }

        /// <summary>How many guano deposit entries the Bat Swamp alternative biomes carry - 0 when generation broke.</summary>
        [KydlCore.Common.TestHook("GunPowdered.batSwampEntries")]
        static int BatSwampEntries()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ModTestHooks.BatSwampEntries()");
            }
            int count = 0;
            // ZoneSystem.instance is read without a check, so this hook needs a loaded world.
            foreach (AltBiomeList list in ZoneSystem.instance.m_altBiomeLists)
            {
                foreach (AltBiome alt in list.m_alts)
                {
                    // The name must match exactly, with the same case. If the biome appears in
                    // several lists, its entries count once per list.
                    if (alt.m_name != "Bat Swamp")
                    {
                        continue;
                    }
                    foreach (ZoneSystem.ZoneVegetation z in alt.m_addVegetation)
                    {
                        if (z.m_name == "GP_GuanoDeposit")
                        {
                            count++;
                        }
                    }
                }
            }
            {
                int countCount = count;
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose(string.Format("ModTestHooks.BatSwampEntries: returns {0} (line 310)", countCount));
                }
                return countCount;
            }
        }
        [KydlCore.Common.TestHook("GunPowdered.enterCaves")]
        static string EnterCaves(string name, int count)
        {
            return CaveEntryRun.Start(name, count);
        }

        [KydlCore.Common.TestHook("GunPowdered.caveRunLeft")]
        static int CaveRunLeft()
        {
            return CaveEntryRun.Left;
        }

        [KydlCore.Common.TestHook("GunPowdered.caveRunResult")]
        static string CaveRunResult()
        {
            return CaveEntryRun.Result();
        }

        [KydlCore.Common.TestHook("GunPowdered.caveRunVerdict")]
        static string CaveRunVerdict()
        {
            return CaveEntryRun.Verdict();
        }

        /// <summary>The example value read back from the mod's own state - proves a scripted catalogue run left the value behind in the game.</summary>
        [KydlCore.Common.TestHook("GunPowdered.example.value")]
        static double ExampleValue()
        {
            if (GunPowdered.Features.Example.Infrastructure.ExampleFeature.Instance == null)
            {
                // NaN rather than 0, so a missing feature cannot pass for a stored value of zero.
                return double.NaN;
            }
            return GunPowdered.Features.Example.Infrastructure.ExampleFeature.Instance.Value;
        }

    }
}
