#if DEBUG
using GunPowdered.Core;
using KydlCore.Common;
using HarmonyLib;
using UnityEngine;
namespace GunPowdered.Testing.TestHooks
{
    // Test hooks for the Ashlands rules: go there, put up a wall beside the cannon, and watch both take ash and fire damage.
    internal static class AshlandsTestHooks
    {
        const string WallPrefab = "woodwall";

        // The wall put up by testWallPlace, kept so it can be taken away again.
        static GameObject _wall;

        // The spot ashSpot found - testWallPlace puts the wall beside it.
        static Vector3 _spot;

        // The place ashlandsGo picked - ashSpot searches around it.
        static Vector3 _goal;

        // Least ground height for a dry place picked by ashlandsGo.
        const float AboveSea = 36f;

        [TestHook("GunPowdered.spawnBlock")]
        static string SpawnBlockArm(double radius)
        {
            return SpawnBlock.Arm((float)radius);
        }

        [TestHook("GunPowdered.ashDamageReset")]
        static string AshDamageReset()
        {
            if (Game.instance == null || float.IsNaN(_ashBefore))
            {
                ModLog.Verbose("AshlandsTestHooks.AshDamageReset: returns \"unchanged\" because Game.instance == null || float.IsNaN(_ashBefore)");
                return "unchanged";
            }
            Game.instance.m_ashDamage = _ashBefore;
            string r = $"ash damage back to {_ashBefore:0.##}";
            _ashBefore = float.NaN;
            ModLog.Info($"{nameof(AshlandsTestHooks)}: {r}");
            return r;
        }

        // Scans the far south of the world for a place deep in the Ashlands - lava or dry high ground - and teleports there.
        [TestHook("GunPowdered.ashlandsGo")]
        static string AshlandsGo(bool lava)
        {
            Player p = Player.m_localPlayer;
            WorldGenerator g = WorldGenerator.instance;
            if (p == null || g == null)
            {
                ModLog.Verbose("AshlandsTestHooks.AshlandsGo: returns \"no player or no world generator\" because p == null || g == null (line 50)");
                return "no player or no world generator";
            }
            for (float z = -6000f; z >= -10000f; z -= 37f)
            {
                for (float x = -2000f; x <= 2000f; x += 41f)
                {
                    if (!DeepInAshlands(g, x, z))
                    {
                        if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(AshlandsGo)}:biome")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(AshlandsGo)}:biome", message: $"AshlandsTestHooks.{nameof(AshlandsGo)}: skips to the next item (continue) because the point is not deep in the Ashlands (line 54)"); }
                        continue;
                    }
                    float lv = MaskLava(g, x, z), lvS = MaskLava(g, x - 2.5f, z);
                    bool fits = lava ? lv >= 0.7f && lvS >= 0.7f : g.GetHeight(x, z) > AboveSea && g.GetHeight(x - 2.5f, z) > AboveSea && DryAround(g, x, z, 8f);
                    if (!fits) { if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(AshlandsGo)}:fit")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(AshlandsGo)}:fit", message: $"AshlandsTestHooks.{nameof(AshlandsGo)}: skips to the next item (continue) because the point does not fit (line 58)"); } continue; }
                    Vector3 to = new Vector3(x, g.GetHeight(x, z) + 3f, z - 4f);
                    _goal = new Vector3(x, 0f, z);
                    if (!p.TeleportTo(to, Quaternion.identity, true))
                    {
                        ModLog.Verbose($"AshlandsTestHooks.{nameof(AshlandsGo)}: returns \"teleport refused\" because the game's TeleportTo said no (teleporting {p.IsTeleporting()})");
                        return $"teleport refused (teleporting {p.IsTeleporting()})";
                    }
                    string r = $"going to ({x:0}, {z:0}), lava {lv:0.00}";
                    ModLog.Info($"{nameof(AshlandsTestHooks)}: {r}");
                    return r;
                }
            }
            ModLog.Verbose($"AshlandsTestHooks.{nameof(AshlandsGo)}: returns \"no place found\" because the scan found none (line 67)");
            return "no place found";
        }

        // Ashlands at the point and 48 m away in each direction
        static bool DeepInAshlands(WorldGenerator g, float x, float z)
        {
            bool r = g.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.AshLands
                && g.GetBiome(x + 48f, z, 0.02f, false) == Heightmap.Biome.AshLands
                && g.GetBiome(x - 48f, z, 0.02f, false) == Heightmap.Biome.AshLands
                && g.GetBiome(x, z + 48f, 0.02f, false) == Heightmap.Biome.AshLands
                && g.GetBiome(x, z - 48f, 0.02f, false) == Heightmap.Biome.AshLands;
            if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(DeepInAshlands)}")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(DeepInAshlands)}", message: $"AshlandsTestHooks.{nameof(DeepInAshlands)}: returns {r} at ({x:0}, {z:0})"); }
            return r;
        }

        // The lava share the world generator's mask gives a point - no loaded ground needed
        static float MaskLava(WorldGenerator g, float x, float z)
        {
            g.GetHeight(x, z, out Color mask);
            if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(MaskLava)}")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(MaskLava)}", message: $"AshlandsTestHooks.{nameof(MaskLava)}: returns {mask.a:0.00} at ({x:0}, {z:0})"); }
            return mask.a;
        }

        static bool DryAround(WorldGenerator g, float x, float z, float radius)
        {
            for (float dx = -radius; dx <= radius; dx += 2f)
            {
                for (float dz = -radius; dz <= radius; dz += 2f)
                {
                    if (MaskLava(g, x + dx, z + dz) > 0.02f) { if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(DryAround)}:no")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(DryAround)}:no", message: $"AshlandsTestHooks.{nameof(DryAround)}: returns false because there is lava nearby (line 95)"); } return false; }
                }
            }
            if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(DryAround)}:yes")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(DryAround)}:yes", message: $"AshlandsTestHooks.{nameof(DryAround)}: returns true - no lava within {radius} m (line 96)"); }
            return true;
        }

        [TestHook("GunPowdered.whereAmI")]
        static string WhereAmI()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                ModLog.Verbose("AshlandsTestHooks.WhereAmI: returns \"no player\" because p == null (line 105)");
                return "no player";
            }
            Vector3 at = p.transform.position;
            bool loaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(at);
            string r = $"biome {Heightmap.FindBiome(at)}, teleporting {p.IsTeleporting()}, zone loaded {loaded}";
            if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(WhereAmI)}")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(WhereAmI)}", message: $"AshlandsTestHooks.{nameof(WhereAmI)}: returns {r}"); }
            return r;
        }

        // Finds a spot around the ashlandsGo place (or the player) for the wall test: on lava, or dry, open to the sky
        // and on high ground. Walks out to 60 m in 2 m rings, looking every 20 degrees, then puts the player 4 m south
        // of the spot, facing it.
        [TestHook("GunPowdered.ashSpot")]
        static string AshSpot(bool lava)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                ModLog.Verbose("AshlandsTestHooks.AshSpot: returns \"no player\" because p == null (line 120)");
                return "no player";
            }
            Vector3 goal = _goal != Vector3.zero ? new Vector3(_goal.x, p.transform.position.y, _goal.z) : p.transform.position;
            for (float dist = 0f; dist <= 60f; dist += 2f)
            {
                for (float angle = 0f; angle < 360f; angle += dist == 0f ? 360f : 20f)
                {
                    Vector3 at = goal + Quaternion.Euler(0, angle, 0) * Vector3.forward * dist;
                    Vector3 side = at + Vector3.left * 2.5f;   // Where the wall stands, a little beside the spot
                    float lvA = Lava(at), lvS = Lava(side);
                    if (float.IsNaN(lvA) || float.IsNaN(lvS))
                    {
                        if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(AshSpot)}:nan")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(AshSpot)}:nan", message: $"AshlandsTestHooks.{nameof(AshSpot)}: skips to the next item (continue) because the ground there is not loaded (line 128)"); }
                        continue;            // The ground there is not loaded - the next one might be
                    }
                    bool fits = lava ? lvA >= 0.6f && lvS >= 0.6f : Dry(at, 6f) && Dry(side, 6f) && OpenSky(at) && OpenSky(side) && Ground(at) > 33f && Ground(side) > 33f;
                    if (!fits) { if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(AshSpot)}:no")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(AshSpot)}:no", message: $"AshlandsTestHooks.{nameof(AshSpot)}: skips to the next item (continue) because the spot does not fit (line 130)"); } continue; }
                    _spot = at;

                    Vector3 look = Vector3.forward;       // Faces north, towards the spot
                    Vector3 beside = at - look * 4f;     // A little back, with the wall beside it
                    beside.y = Ground(beside) + 0.2f;    // Just above the ground
                    p.transform.position = beside;
                    p.transform.rotation = Quaternion.LookRotation(look);
                    p.SetLookDir(look);
                    string r = $"{(lava ? "lava" : "dry")} spot {at:F1} lava {lvA:0.00}/{lvS:0.00}, biome {Heightmap.FindBiome(at)}";
                    ModLog.Info($"{nameof(AshlandsTestHooks)}: {r}");
                    return r;
                }
            }
            ModLog.Verbose($"AshlandsTestHooks.{nameof(AshSpot)}: returns \"no spot\" because the scan found none within 60 m of the goal");
            return "no spot within 60 m";
        }

        // Nothing above the spot within 60 m, cast from just above the ground so the ground itself does not count.
        static bool OpenSky(Vector3 at)
        {
            Vector3 from = new Vector3(at.x, Ground(at) + 0.5f, at.z);
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            bool r = !Physics.Raycast(from, Vector3.up, 60f, mask, QueryTriggerInteraction.Ignore);
            if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(OpenSky)}")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(OpenSky)}", message: $"AshlandsTestHooks.{nameof(OpenSky)}: returns {r} at {from:F0}"); }
            return r;
        }

        static float Lava(Vector3 at)
        {
            Heightmap hm = Heightmap.FindHeightmap(at);
            float r = hm != null ? hm.GetLava(at) : float.NaN;
            if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(Lava)}")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(Lava)}", message: $"AshlandsTestHooks.{nameof(Lava)}: returns {r} at {at:F0}"); }
            return r;
        }

        // No lava, and loaded ground, everywhere within the radius
        static bool Dry(Vector3 at, float radius)
        {
            for (float dx = -radius; dx <= radius; dx += 2f)
            {
                for (float dz = -radius; dz <= radius; dz += 2f)
                {
                    float lv = Lava(at + new Vector3(dx, 0, dz));
                    if (float.IsNaN(lv) || lv > 0.05f) { if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(Dry)}:no")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(Dry)}:no", message: $"AshlandsTestHooks.{nameof(Dry)}: returns false because there is lava (or no ground) nearby (line 167)"); } return false; }
                }
            }
            if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(Dry)}:yes")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(Dry)}:yes", message: $"AshlandsTestHooks.{nameof(Dry)}: returns true - no lava within {radius} m of {at:F0}"); }
            return true;
        }

        // Height of the ground under a point - the nearest hit of a ray down, trees skipped; the heightmap if the ray finds nothing
        internal static float Ground(Vector3 at)
        {
            Vector3 o = new Vector3(at.x, at.y + 40f, at.z);
            int mask = LayerMask.GetMask("terrain", "static_solid", "Default");
            RaycastHit[] hits = Physics.RaycastAll(o, Vector3.down, 200f, mask, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                if (IsTree(h.collider)) { if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(Ground)}:tree")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(Ground)}:tree", message: $"AshlandsTestHooks.{nameof(Ground)}: skips to the next item (continue) because {h.collider.name} at {h.point.y:0.0} m is part of a tree (line 185)"); } continue; }   // Trunks and crowns are not ground
                if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(Ground)}:ray")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(Ground)}:ray", message: $"AshlandsTestHooks.{nameof(Ground)}: returns {h.point.y:0.0} - the ray down hit {h.collider.name}"); }
                return h.point.y;
            }
            float r = Heightmap.GetHeight(at, out float hmh) ? hmh : ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float zoneh) ? zoneh : at.y;
            if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(Ground)}:map")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(Ground)}:map", message: $"AshlandsTestHooks.{nameof(Ground)}: returns {r:0.0} from the heightmap - the ray down hit nothing"); }
            return r;
        }

        static bool IsTree(Collider c) { bool r = c.GetComponentInParent<TreeBase>() != null || c.transform.root.name.IndexOf("Tree", System.StringComparison.OrdinalIgnoreCase) >= 0; if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(IsTree)}")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(IsTree)}", message: $"AshlandsTestHooks.{nameof(IsTree)}: returns {r} for {c.transform.root.name}"); } return r; }

        [TestHook("GunPowdered.testWallPlace")]
        static string TestWallPlace()
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(WallPrefab) : null;
            if (p == null || prefab == null)
            {
                ModLog.Verbose($"AshlandsTestHooks.{nameof(TestWallPlace)}: returns \"no player or no wall prefab\" because p == null || prefab == null (line 208)");
                return "no player or no wall prefab";
            }
            Vector3 spot = _spot == Vector3.zero ? p.transform.position + p.transform.forward * 4f + p.transform.rotation * Vector3.left * 2.5f : _spot + Vector3.left * 2.5f;
            spot.y = Ground(spot);              // On the ground - a tree below is not ground
            _wall = Object.Instantiate(prefab, spot, p.transform.rotation);
            Piece piece = _wall.GetComponent<Piece>();
            ZNetView znv = _wall.GetComponent<ZNetView>();
            if (piece != null && znv != null && znv.IsValid())
            {
                // Let it take ash damage right away: make the local player its creator
                znv.GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID());
                AccessTools.Field(typeof(Piece), "m_creator").SetValue(piece, p.GetPlayerID());
            }
            string r = $"wall placed at {spot:F1}";
            ModLog.Info($"{nameof(AshlandsTestHooks)}: {r}");
            return r;
        }

        // Health the cannon and the wall have, kept by the last healthMark call
        static float _cannonBefore = float.NaN, _wallBefore = float.NaN;

        [TestHook("GunPowdered.healthMark")]
        static string HealthMark()
        {
            _cannonBefore = Health(MobileCannonTestHooks.Cannon);
            _wallBefore   = Health(_wall);
            string r = $"marked cannon {_cannonBefore:0}, wall {_wallBefore:0}";
            ModLog.Info($"{nameof(AshlandsTestHooks)}: {r}");
            return r;
        }

        [TestHook("GunPowdered.healthCompare")]
        static string HealthCompare()
        {
            float cannon = Health(MobileCannonTestHooks.Cannon), wall = Health(_wall);
            string r = $"cannon {Lost(_cannonBefore, cannon)}, wall {Lost(_wallBefore, wall)}";
            ModLog.Info($"{nameof(AshlandsTestHooks)}: {r} (cannon {_cannonBefore:0} -> {cannon:0}, wall {_wallBefore:0} -> {wall:0}; wall {WearState(_wall)}; cannon {WearState(MobileCannonTestHooks.Cannon)})");
            return r;
        }

        static string WearState(GameObject piece)
        {
            WearNTear w = piece != null ? piece.GetComponent<WearNTear>() : null;
            if (w == null) { if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(WearState)}:none")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(WearState)}:none", message: $"AshlandsTestHooks.{nameof(WearState)}: returns \"gone\" because there is no WearNTear"); } return "gone"; }
            Traverse t = Traverse.Create(w);
            GameObject roof = t.Field("m_ashroof").GetValue<GameObject>();
            string r = $"biome {t.Field("m_biome").GetValue<Heightmap.Biome>()}, in Ashlands {t.Field("m_inAshlands").GetValue<bool>()}, ash roof {t.Field("m_haveAshRoof").GetValue<bool>()} ({(roof != null ? roof.name + " under " + (roof.transform.parent != null ? roof.transform.parent.name : "-") : "none")}), lava {t.Field("m_lavaValue").GetValue<float>():0.00}";
            if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(WearState)}")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(WearState)}", message: $"AshlandsTestHooks.{nameof(WearState)}: returns {r}"); }
            return r;
        }

        static string Lost(float before, float now)
        {
            if (float.IsNaN(before)) return "unknown";
            if (float.IsNaN(now)) return $"lost {before:0} (destroyed)";
            return before - now < 0.5f ? "same" : $"lost {before - now:0}";
        }

        static float Health(GameObject piece)
        {
            if (piece == null) { if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(Health)}:none")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(Health)}:none", message: $"AshlandsTestHooks.{nameof(Health)}: returns NaN because piece == null (line 261)"); } return float.NaN; }
            WearNTear w = piece.GetComponent<WearNTear>();
            ZNetView nv = piece.GetComponent<ZNetView>();
            float r = w == null ? float.NaN
                : nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(ZDOVars.s_health, w.m_health)
                : w.m_health;
            if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(Health)}")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(Health)}", message: $"AshlandsTestHooks.{nameof(Health)}: returns {r} for {piece.name}"); }
            return r;
        }

        [TestHook("GunPowdered.coverCheckNow")]
        static string CoverCheckNow()
        {
            WearNTear wall = _wall != null ? _wall.GetComponent<WearNTear>() : null;
            WearNTear cannon = MobileCannonTestHooks.Cannon != null ? MobileCannonTestHooks.Cannon.GetComponent<WearNTear>() : null;
            if (wall == null || cannon == null)
            {
                ModLog.Verbose($"AshlandsTestHooks.CoverCheckNow: returns why not because wall == null || cannon == null");
                return $"wall {wall != null}, cannon {cannon != null}";
            }
            wall.UpdateCover(100f);       // A long elapsed time, so the roof check runs now
            cannon.UpdateCover(100f);
            string r = $"roof checked: wall roof {Traverse.Create(wall).Field("m_haveAshRoof").GetValue<bool>()}, cannon roof {Traverse.Create(cannon).Field("m_haveAshRoof").GetValue<bool>()}";
            ModLog.Info($"{nameof(AshlandsTestHooks)}: {r}");
            return r;
        }

        // Game ash damage before the ashDamage call - NaN while not changed
        static float _ashBefore = float.NaN;

        [TestHook("GunPowdered.ashDamage")]
        static string AshDamage(double value)
        {
            if (Game.instance == null) { ModLog.Verbose($"AshlandsTestHooks.AshDamage: returns \"no game\" because Game.instance == null (line 289)"); return "no game"; }
            float before = Game.instance.m_ashDamage;
            if (float.IsNaN(_ashBefore)) _ashBefore = before;
            Game.instance.m_ashDamage = (float)value;
            string r = $"ash damage {before:0.##} -> {value:0.##}";
            ModLog.Info($"{nameof(AshlandsTestHooks)}: {r}");
            return r;
        }

        [TestHook("GunPowdered.fireAtBoth")]
        static string FireAtBoth()
        {
            // One of the game's own fires - the first prefab that has a Fire component
            GameObject fire = null;
            if (ZNetScene.instance != null)
            {
                foreach (GameObject pr in ZNetScene.instance.m_prefabs)
                {
                    if (pr != null && pr.GetComponent<Fire>() != null)
                    {
                        fire = pr;
                        ModLog.Verbose($"AshlandsTestHooks.{nameof(FireAtBoth)}: stops the search (break) because {pr.name} has the game's Fire"); break;
                    }
                }
            }
            GameObject cannon = MobileCannonTestHooks.Cannon;
            if (fire == null || cannon == null || _wall == null)
            {
                ModLog.Verbose($"AshlandsTestHooks.{nameof(FireAtBoth)}: returns why not because fire == null || cannon == null || _wall == null (fire {fire != null}, cannon {cannon != null}, wall {_wall != null}) (line 310)");
                return $"fire {fire != null}, cannon {cannon != null}, wall {_wall != null}";
            }
            Object.Instantiate(fire, cannon.transform.position + Vector3.up * 0.4f, Quaternion.identity);
            Object.Instantiate(fire, _wall.transform.position + Vector3.up * 0.4f, Quaternion.identity);
            string r = $"fire {fire.name} at cannon and wall";
            ModLog.Info($"{nameof(AshlandsTestHooks)}: {r}");
            return r;
        }

        [TestHook("GunPowdered.testWallRemove")]
        static string TestWallRemove()
        {
            if (Game.instance != null && !float.IsNaN(_ashBefore))
            {
                Game.instance.m_ashDamage = _ashBefore;        // Back to what the game had
                _ashBefore = float.NaN;
            }
            _spot = Vector3.zero;                             // No spot left behind
            _goal = Vector3.zero;                             // And no goal
            if (_wall == null) { ModLog.Verbose($"AshlandsTestHooks.TestWallRemove: returns \"no wall\" because _wall == null (spot, goal and ash damage reset)"); return "no wall"; }
            ZNetView znv = _wall.GetComponent<ZNetView>();
            if (znv != null && znv.IsValid()) { znv.ClaimOwnership(); znv.Destroy(); }   // Claim first, then destroy
            else Object.Destroy(_wall);
            _wall = null;
            _spot = Vector3.zero;
            _goal = Vector3.zero;                                        // No place left to stand in
            int gone = 0;
            Player p = Player.m_localPlayer;
            foreach (Fire f in Object.FindObjectsByType<Fire>(FindObjectsSortMode.None))
            {
                if (p != null && Vector3.Distance(f.transform.position, p.transform.position) > 40f) { if (RuleLog.Due($"{nameof(AshlandsTestHooks)}.{nameof(TestWallRemove)}:far")) { ModLog.Every($"{nameof(AshlandsTestHooks)}.{nameof(TestWallRemove)}:far", message: $"AshlandsTestHooks.{nameof(TestWallRemove)}: skips to the next item (continue) because the fire is far away"); } continue; }   // Only fires near the player
                ZNetView fnv = f.GetComponent<ZNetView>();
                if (fnv != null && fnv.IsValid()) { fnv.ClaimOwnership(); fnv.Destroy(); }
                else Object.Destroy(f.gameObject);
                gone++;
            }
            ModLog.Info($"{nameof(AshlandsTestHooks)}: wall removed, {gone} fire(s) put out");
            ModLog.Verbose($"AshlandsTestHooks.TestWallRemove: returns \"wall removed\" (line 342)");
            return "wall removed";
        }
    }
}
#endif
