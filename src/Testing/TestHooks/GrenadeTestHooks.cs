using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using GunPowdered.Bootstrap;
using GunPowdered.Core;
using GunPowdered.Features.Grenades.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    // The grenade's test hooks: checks of the drawn landing against the place
    // of the grenade's blast, probes around the burst, and the measure of the
    // fuse.
    internal static class GrenadeTestHooks
    {
        // How far the burst may lie from the drawn landing, and how long the
        // watch waits for the burst.
        private const Single Tolerance = 0.75f;
        /// <summary>
        /// In seconds. The watcher fixes its deadline when it starts, so a later BeginWatch does
        /// not extend it.
        /// </summary>
        private const Single WaitBlast = 10f;

        // The landing the sight drew at the throw, the place the burst was
        // seen, and whether the watcher runs. WatchBlast looks for the
        // grenade's blast, so other bursts in the game do not count.
        private static Nullable<Vector3> _predicted;
        /// <summary>
        /// Cleared by every BeginWatch, so a burst from the previous throw never answers for this
        /// one.
        /// </summary>
        private static Nullable<Vector3> _blast;
        private static Boolean _running;
        private static Single _thrownAt;
        private static String _note = "no throw yet";

        // The test flight drag at the throw.
        private static Single _throwTestDrag;

        // Where the drawn arc ends and how far from the thrower.
        [TestHook("GunPowdered.arcShown")]
        private static String ArcShown()
        {
            var l = ThrowArcView.LastLanding;
            var p = Player.m_localPlayer;
            // The distance is in 3D from the player's position, so it includes the height drop to
            // the landing.
            if (!l.HasValue || p == null) return "hidden";
            return "landing at (" + l.Value.x.ToString("0.0", CultureInfo.InvariantCulture)
                + ", " + l.Value.z.ToString("0.0", CultureInfo.InvariantCulture) + "), "
                + Vector3.Distance(p.transform.position, l.Value).ToString("0.0", CultureInfo.InvariantCulture)
                + " m, red=" + ThrowArcView.LastInBlast.ToString();
        }

        // Throws the grenade in the right hand.
        [TestHook("GunPowdered.throwGrenade")]
        private static Boolean ThrowGrenade()
        {
            var p = Player.m_localPlayer;
            if (p == null || !GrenadeSetup.IsGrenade(p.GetCurrentWeapon()))
            {
                _note = "no grenade in hand";
                ModLog.Verbose("GrenadeTestHooks: throw refused - " + _note);
                return false;
            }

            // Watch from the throw, with the landing the sight drew now.
            BeginWatch(ThrowArcView.LastLanding);
            var threw = p.StartAttack(null, false);
            _note = threw ? "thrown" : "the attack did not start";
            ModLog.Verbose("GrenadeTestHooks: throw " + _note);
            // If the attack does not start, the watch stays begun with no watcher. BlastSeen then
            // stays false until the next throw.
            if (threw) WatchBlastOnce();
            return threw;
        }

        // Starts a watch for one throw, with the landing the sight drew.
        internal static void BeginWatch(Nullable<Vector3> predicted)
        {
            _predicted = predicted;
            _blast = null;
            _thrownAt = Time.time;
            // Captured at the throw, so changing the drag afterwards does not change how
            // FollowedArc judges this throw.
            _throwTestDrag = GrenadeSetup.TestFlightDrag;

            // The bursts that are there already do not count.
            OldBlasts.Clear();
            foreach (var a in UnityEngine.Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None))
                OldBlasts.Add(a.GetInstanceID());

            ModLog.Verbose("GrenadeTestHooks: watching a throw, predicted landing "
                + (predicted.HasValue ? predicted.Value.ToString("0.00") : "none")
                + ", " + OldBlasts.Count + " older blast(s) ignored");
        }

        // Starts WatchBlast when nothing watches already.
        internal static void WatchBlastOnce()
        {
            // A second throw while a watcher runs only resets the fields. The running watcher
            // picks up the new throw with its old deadline.
            if (_running)
            {
                ModLog.Verbose("GrenadeTestHooks: the blast watcher already runs");
                return;
            }
            Plugin.Instance.StartCoroutine(WatchBlast());
        }

        // Sets the test flight drag applied to the grenade before a throw: the
        // negative test throws with a drag so the arc misses.
        [TestHook("GunPowdered.grenadeTestDrag")]
        private static String GrenadeTestDrag(String value)
        {
            // Throws on a value that does not parse. 0 turns the drag off again, and FollowedArc
            // then checks the tolerance.
            GrenadeSetup.TestFlightDrag = Single.Parse(value, CultureInfo.InvariantCulture);
            var applied = GrenadeSetup.ApplyIfChanged();
            ModLog.Verbose("GrenadeTestHooks: test flight drag " + GrenadeSetup.TestFlightDrag.ToString()
                + ", applied " + applied);
            return GrenadeSetup.Projectile == null ? "no flight prefab"
                : GrenadeSetup.Projectile.GetComponent<Projectile>().m_drag.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // True if a burst of the grenade's blast has been seen since the test
        // began watching the last throw.
        [TestHook("GunPowdered.grenadeBlastSeen")]
        private static Boolean BlastSeen()
        {
            return _blast.HasValue;
        }

        // Compares the burst to the drawn landing, on x and z.
        [TestHook("GunPowdered.grenadeFollowedArc")]
        private static String FollowedArc()
        {
            if (!_predicted.HasValue)
                return "bad: no landing was drawn when it was thrown (" + _note + ")";
            if (!_blast.HasValue)
                return "bad: no blast seen (" + _note + ")";

            // Only x and z are compared, so a blast 2 m below the drawn point still matches. For
            // example, drawn (10, 0, 5) and blast (10.6, 2, 5.3) are 0.67 m apart, which is ok.
            var gap = Vector2.Distance(
                new Vector2(_predicted.Value.x, _predicted.Value.z),
                new Vector2(_blast.Value.x, _blast.Value.z));
            var detail = "drawn " + _predicted.Value.ToString("0.00")
                + ", blast " + _blast.Value.ToString("0.00") + ", "
                + gap.ToString("0.00", CultureInfo.InvariantCulture) + " m apart";

            // A throw through a test flight drag misses on purpose, so the
            // distance is reported, not held to the tolerance.
            if (_throwTestDrag > 0f)
            {
                ModLog.Info("GrenadeTestHooks: intended miss of the negative test"
                    + " (test flight drag " + _throwTestDrag.ToString("0.###", CultureInfo.InvariantCulture)
                    + " at the throw): " + detail);
            }
            else
            {
                ModLog.Check("grenade blast distance from the drawn landing",
                             (Double)gap, 0, Tolerance, "m");
            }
            ModLog.Verbose("GrenadeTestHooks: " + detail);
            // A gap of exactly 0.75 is ok. A dragged throw still returns "bad" when it misses,
            // which is what the negative test looks for.
            return gap <= Tolerance ? "ok" : "bad: " + detail;
        }

        // The characters and the other colliders within the given radius of
        // the seen burst.
        [TestHook("GunPowdered.blastProbe")]
        private static String BlastProbe(Double radius)
        {
            if (!_blast.HasValue) return "no burst seen";
            // Characters are only counted here and are not listed in the rows.
            var characters = Physics.OverlapSphere(_blast.Value, (Single)radius, LayerMask.GetMask("character", "character_net", "character_ghost")).Length;
            var zone = Physics.OverlapSphere(_blast.Value, (Single)radius, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "hitbox", "character_noenv", "vehicle"));
            var counts = new Dictionary<String, Int32>();
            foreach (var c in zone)
            {
                // A collider that belongs to a larger hit object is named after that object, so
                // one piece with many colliders shows as one name with a count.
                var name = LayerMask.LayerToName(c.gameObject.layer) + ":" + Utils.GetPrefabName(Projectile.FindHitObject(c) ?? c.gameObject);
                counts[name] = counts.TryGetValue(name, out var n) ? n + 1 : 1;
            }

            // The rows sorted, the first twelve reported.
            var rows = new List<String>();
            foreach (var kv in counts) rows.Add(kv.Key + " x" + kv.Value);
            // Ordinal order gives the same list on every machine's culture.
            rows.Sort((a, b) => String.CompareOrdinal(a, b));
            // "props" counts every collider found, so it can exceed the sum of the distinct rows.
            var info = "chars " + characters + ", props " + zone.Length + ", first: "
                + String.Join(", ", rows.GetRange(0, Math.Min(12, rows.Count)).ToArray());
            ModLog.Info("GrenadeTestHooks: blastProbe " + info);
            return info;
        }

        // True if the nearest piece of that prefab is damaged.
        [TestHook("GunPowdered.pieceDamaged")]
        private static Boolean PieceDamaged(String prefab)
        {
            var health = PieceHealth(prefab);
            // A missing piece (-1) is not damaged. Anything from 99.9 % up counts as whole.
            return health >= 0f && health < 99.9f;
        }

        // The health in per cent of the nearest piece of that prefab, or -1.
        [TestHook("GunPowdered.pieceHealth")]
        private static Single PieceHealth(String prefab)
        {
            var p = Player.m_localPlayer;
            WearNTear best = null;
            // Only pieces nearer than 20 m are considered. When none is found, the log shows 20.0
            // m and the hook returns -1.
            var bestDist = 20f;
            foreach (var wnt in UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
            {
                // With no player every distance is 0, so the first match found wins and later ones
                // never replace it.
                var dist = p != null ? Vector3.Distance(p.transform.position, wnt.transform.position) : 0f;
                if (Utils.GetPrefabName(wnt.gameObject) == prefab && dist < bestDist) { best = wnt; bestDist = dist; }
            }
            var pct = best != null ? best.GetHealthPercentage() * 100f : -1f;
            ModLog.Verbose("GrenadeTestHooks: pieceHealth " + prefab + " = " + pct.ToString("0.0") + " % at " + bestDist.ToString("0.0") + " m");
            return pct;
        }

        // Moves the nearest creature of that prefab within 40 m of the player
        // onto the drawn landing and stops its velocity. True if it ended on
        // the landing.
        [TestHook("GunPowdered.creatureToLanding")]
        private static Boolean CreatureToLanding(String prefab)
        {
            var l = ThrowArcView.LastLanding;
            var p = Player.m_localPlayer;
            if (!l.HasValue || p == null)
            {
                ModLog.Verbose("GrenadeTestHooks: creatureToLanding - no landing drawn");
                return false;
            }
            Character best = null;
            var bestDist = 40f;
            foreach (var c in Character.GetAllCharacters())
            {
                var dist = Vector3.Distance(p.transform.position, c.transform.position);
                // The player itself is never moved, even when the prefab name matches.
                if (c != p && Utils.GetPrefabName(c.gameObject) == prefab && dist < bestDist)
                {
                    best = c;
                    bestDist = dist;
                }
            }
            if (best == null)
            {
                ModLog.Verbose("GrenadeTestHooks: creatureToLanding - no " + prefab + " within 40 m");
                return false;
            }
            // The creature is lifted 0.1 m so it does not start inside the ground. This is well
            // within the 0.5 m check below.
            best.transform.position = l.Value + Vector3.up * 0.1f;
            best.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            ModLog.Verbose("GrenadeTestHooks: " + prefab + " moved onto the landing " + l.Value.ToString("0.00"));
            return Vector3.Distance(best.transform.position, l.Value) < 0.5f;
        }

        // Places an instance of that prefab on the drawn landing.
        [TestHook("GunPowdered.spawnAtLanding")]
        private static String SpawnAtLanding(String prefab)
        {
            var l = ThrowArcView.LastLanding;
            // Looked up before the landing check. A missing ZNetScene reads as "no prefab".
            var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (!l.HasValue) return "no landing drawn";
            if (source == null) return "no prefab " + prefab;

            var o = UnityEngine.Object.Instantiate(source, l.Value, Quaternion.identity);
            // Kept so removeLandingPieces can take it away later. Nothing else tracks it.
            if (o != null) Placed.Add(o);
            ModLog.Verbose("GrenadeTestHooks: " + prefab + " placed on the landing " + l.Value.ToString("0.00"));
            return o != null ? "placed " + prefab : "could not place " + prefab;
        }

        // Destroys the pieces placed on the landing, on the network too.
        [TestHook("GunPowdered.removeLandingPieces")]
        private static String RemoveLandingPieces()
        {
            var destroyed = 0;
            foreach (var go in Placed)
            {
                // Entries already destroyed by the game are skipped and not counted.
                if (go == null) continue;
                var z = go.GetComponent<ZNetView>();
                if (z != null && z.IsValid())
                {
                    // Ownership is claimed before the ZNetScene destroy so the removal reaches the
                    // network. Objects without a valid ZNetView are destroyed only locally.
                    z.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
                else UnityEngine.Object.Destroy(go);
                destroyed++;
            }
            // The list is emptied even for skipped entries, so a second call removes 0.
            Placed.Clear();
            ModLog.Verbose("GrenadeTestHooks: removed " + destroyed + " piece(s) placed on landings");
            return "removed " + destroyed;
        }

        // Destroys the mod's pieces within 20 m of the player.
        [TestHook("GunPowdered.removeStationsNearby")]
        private static String RemoveStationsNearby()
        {
            var p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null) return "removed 0 (no player)";
            var removed = 0;
            foreach (var piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                // Only prefabs named with the "GP_" prefix are removed. A piece at exactly 20 m is
                // still removed.
                if (!Utils.GetPrefabName(piece.gameObject).StartsWith("GP_")
                    || Vector3.Distance(p.transform.position, piece.transform.position) > 20f) continue;
                var z = piece.GetComponent<ZNetView>();
                if (z != null && z.IsValid())
                {
                    z.ClaimOwnership();
                    ZNetScene.instance.Destroy(piece.gameObject);
                }
                else UnityEngine.Object.Destroy(piece.gameObject);
                removed++;
            }
            ModLog.Verbose("GrenadeTestHooks: removed " + removed + " station piece(s) of the mod near the thrower");
            return "removed " + removed;
        }

        // The fuse the last grenade ran, the bursts so far and the fused
        // grenades lying in the world now.
        [TestHook("GunPowdered.grenadeFuse")]
        private static String Fuse()
        {
            ModLog.Verbose("GrenadeTestHooks.Fuse()");
            // Counts the fuse components still in the scene, meaning grenades that have not burst
            // yet.
            var landed = UnityEngine.Object.FindObjectsByType<GrenadeFuse>(FindObjectsSortMode.None).Length;
            var s = "fuse " + GrenadeFuse.LastFuse.ToString("0.00", CultureInfo.InvariantCulture)
                + " s, bursts " + GrenadeFuse.Bursts.ToString() + ", landed now " + landed.ToString();
            ModLog.Info("GrenadeTestHooks.Fuse: returns " + s);
            return s;
        }

        // Watches until a burst shows or the wait runs out. `Aoe` is the
        // game's radius damage, so the grenade's blast is the one named like
        // the grenade's; other bursts are not it.
        private static IEnumerator WatchBlast()
        {
            _running = true;
            // The deadline is fixed here, and the scene is checked once per frame until then.
            var until = Time.time + WaitBlast;
            while (Time.time < until && !_blast.HasValue)
            {
                foreach (var a in UnityEngine.Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None))
                {
                    // The name is checked before the older-blast set, and the first new match ends
                    // the scan.
                    if (!a.name.StartsWith(GrenadeSetup.ExplosionId)) continue;
                    if (OldBlasts.Contains(a.GetInstanceID())) continue;

                    _blast = a.transform.position;
                    break;
                }
                yield return null;
            }
            // The note is only written when the watch ends. Until then it keeps the throw's note.
            _note = _blast.HasValue
                ? "burst at " + _blast.Value.ToString("0.00") + ", " + (Time.time - _thrownAt).ToString("0.00") + " s after the throw"
                : "no blast within " + WaitBlast.ToString() + " s";
            ModLog.Verbose("GrenadeTestHooks: " + _note);
            // Cleared only at the end, so WatchBlastOnce refuses a new watcher for up to the whole
            // wait.
            _running = false;
        }

        // The objects placed on landings, kept until removeLandingPieces.
        private static readonly List<GameObject> Placed = new List<GameObject>();

        // The blasts that were there before a throw. A blast left by an earlier
        // throw would finish a watch saying what this throw's burst did, so the
        // watch takes only ones that come later.
        private static readonly HashSet<Int32> OldBlasts = new HashSet<Int32>();
    }

    // The ground height at a point dz metres ahead of the player: groundNote
    // notes it, groundDelta reports how far it moved since the note, and
    // digTerrain applies a terrain operation there.
    internal static class GroundNoteTestHooks
    {
        /// <summary>
        /// Starts at 0, so groundDelta before any groundNote reports the absolute height.
        /// </summary>
        private static Single _noted;

        [TestHook("GunPowdered.groundNote")]
        private static String GroundNote(Double dz)
        {
            if (Player.m_localPlayer == null) return "no ground";
            // Vector3.forward is world +z, not the player's facing, so note and delta hit the same
            // point whatever the player looks at.
            var at = Player.m_localPlayer.transform.position + Vector3.forward * (Single)dz;
            if (!ZoneSystem.instance.GetGroundHeight(at, out var h)) return "no ground";
            _noted = h;
            ModLog.Verbose("GroundNoteTestHooks: ground noted " + h.ToString("0.00")
                + " at " + at.ToString("F0"));
            return h.ToString("0.00", CultureInfo.InvariantCulture);
        }

        [TestHook("GunPowdered.groundDelta")]
        private static String GroundDelta(Double dz)
        {
            if (Player.m_localPlayer == null) return "no ground";
            var at = Player.m_localPlayer.transform.position + Vector3.forward * (Single)dz;
            if (!ZoneSystem.instance.GetGroundHeight(at, out var h)) return "no ground";
            // Rounded to centimetres. For example, 12.347 noted and 12.352 now give 0.01.
            var delta = (Mathf.Round((h - _noted) * 100f) / 100f).ToString("0.00", CultureInfo.InvariantCulture);
            ModLog.Verbose("GroundNoteTestHooks: ground now " + h.ToString("0.00")
                + ", " + delta + " from the note");
            // A tiny drop that rounds to negative zero is reported as plain "0.00".
            return delta == "-0.00" ? "0.00" : delta;
        }

        // Applies a terrain operation at a point dz metres ahead of the player
        // at ground level.
        [TestHook("GunPowdered.digTerrain")]
        private static String DigTerrain(Double dz)
        {
            if (Player.m_localPlayer == null) return "no player";
            // The first of these terrain operations the game knows.
            string chosen = null;
            TerrainOp op = null;
            foreach (var name in new[] { "path_v2", "cultivate_v2", "paved_road_v2", "mud_road_v2", "raise_v2", "digg_v2" })
                if (ObjectDB.instance.TryGetTerrainOp(name.GetStableHashCode(), out op)) { chosen = name; break; }
            if (chosen == null) return "no terrain operation prefab";
            var at = Player.m_localPlayer.transform.position + Vector3.forward * (Single)dz;
            // The point is moved to ground height, so dz only picks the spot on x and z.
            at.y = ZoneSystem.instance.GetGroundHeight(at);

            // A copy of the operation is put under the object while it is inactive,
            // so it runs once the object is set active at its place.
            var go = new GameObject(chosen);
            go.SetActive(false);
            go.transform.position = at;
            UnityEngine.Object.Instantiate(op, go.transform);
            go.SetActive(true);
            UnityEngine.Object.Destroy(go);
            ModLog.Info("GroundNoteTestHooks: terrain op " + chosen + " applied at " + at.ToString("F0"));
            return "dug with " + chosen + " at " + at.ToString("F0");
        }
    }
}
