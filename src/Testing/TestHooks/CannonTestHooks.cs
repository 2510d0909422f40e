/*
 * Static hooks, each exposed under a TestHook name, drive a cannon against the running game and
 * read back what happened. SpawnStock or AdoptStock must run first: they set the shared _stock,
 * its spot _stockAt and the effect-count baselines. Use, Aim, State, PlaceOnLine and Dismantle all
 * act through that stock. Light fires as the local player, and the read-back hooks then report the
 * last shot from CannonBallFlight, effect counts from CannonEffects relative to the baselines, and
 * item drops found near the stop point or the stock's spot. Cleanup ends aiming, turns PvP off and
 * destroys the stock, every object in Placed and rock debris around the player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GunPowdered.Core;
using GunPowdered.Features.Cannon.Domain;
using GunPowdered.Features.Cannon.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// Test hooks for the cannon: places or takes over a stock, aims and lights it,
    /// spawns targets on its line and reads back the shot, the effects and the drops.
    /// </summary>
    internal static class CannonTestHooks
    {
        /// <summary>
        /// Objects spawned by PlaceOnLine, read by Hurt, PlacedLeft and Tame and emptied by
        /// Cleanup; entries can be destroyed meanwhile, which makes them compare equal to null, so
        /// every reader checks g != null.
        /// </summary>
        private static readonly List<GameObject> Placed = new List<GameObject>();
        /// <summary>
        /// The stock the hooks act on, set by SpawnStock or AdoptStock and cleared by RemoveStock
        /// and Dismantle; while null, most hooks return early with a message or false.
        /// </summary>
        private static CannonMount _stock;
        /// <summary>
        /// Where the stock was placed or adopted; Dismantle leaves it set, so RecoveredNearStock
        /// can still count drops there after the stock is gone.
        /// </summary>
        private static Vector3 _stockAt;
        /// <summary>
        /// Snapshots of the CannonEffects counters taken when a stock is set; Effects reports
        /// against them so effects from earlier shots are not counted.
        /// </summary>
        private static int _fuse0;
        private static int _muzzle0;
        private static int _impact0;

        /// <summary>
        /// Spawns a stock in front of the local player, ground snapped, with the player
        /// as its creator, and notes the effect counts it starts from.
        /// </summary>
        [TestHook("GunPowdered.cannonSpawnStock")]
        private static string SpawnStock(double dz)
        {
            var p = Player.m_localPlayer;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("GP_CannonStock") : null;
            if (p == null || prefab == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.SpawnStock: returns \"no player or no stock prefab\" because p == null || prefab == null (line 30)");
                return "no player or no stock prefab";
            }

            // Any previous stock is destroyed first, whether it was spawned or adopted, so the
            // hooks hold one stock at a time.
            RemoveStock();
            // The forward vector is flattened and renormalised so dz is a horizontal distance even
            // when the player looks up or down; dz = 5 puts the stock 5 m ahead on the ground
            // plane.
            var fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            var at = p.transform.position + fwd * (float)dz;
            at.y = Ground(at);

            // LookRotation(fwd) turns the stock to face the same way as the player.
            var got = Object.Instantiate(prefab, at, Quaternion.LookRotation(fwd));
            _stock = got.GetComponent<CannonMount>();
            var piece = got.GetComponent<Piece>();
            var nv = got.GetComponent<ZNetView>();
            // The creator is written both to the networked ZDO and, through reflection, to Piece's
            // private m_creator field, and only when the net view is valid.
            if (piece != null && nv != null && nv.IsValid())
            {
                nv.GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID());
                AccessTools.Field(typeof(Piece), "m_creator").SetValue(piece, p.GetPlayerID());
            }

            _stockAt = at;
            // Baselines are taken after placing, and TestAim is cleared so no forced aim from an
            // earlier run carries over.
            _fuse0 = CannonEffects.FuseCount;
            _muzzle0 = CannonEffects.MuzzleCount;
            _impact0 = CannonEffects.ImpactCount;
            CannonAim.TestAim = null;

            ModLog.Verbose("CannonTestHooks: stock placed at " + at.ToString ("0.0")
                + ", behaviour " + (_stock != null));
            // A spawned object without a CannonMount stays in the world, but _stock is null and
            // later hooks will see no stock.
            if (_stock == null) return "stock without CannonMount";
            return "stock at (" + F (at.x) + ", " + F (at.z) + ")";
        }

        /// <summary>
        /// Takes over the nearest stock within 30 m instead of spawning one, and notes
        /// the effect counts it starts from.
        /// </summary>
        [TestHook("GunPowdered.cannonAdoptStock")]
        private static string AdoptStock()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.AdoptStock()");
            var p = Player.m_localPlayer;
            if (p == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.AdoptStock: returns \"no player\" because p == null (line 62)");
                return "no player";
            }
            CannonMount best = null;
            // bestD starts at 30, so only stocks strictly closer than 30 m qualify, and the
            // nearest one wins; on equal distances the first one found stays.
            var bestD = 30f;
            foreach (var m in Object.FindObjectsByType<CannonMount>(FindObjectsSortMode.None))
            {
                var d = Vector3.Distance(p.transform.position, m.transform.position);
                if (d < bestD) { best = m; bestD = d; }
            }
            if (best == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.AdoptStock: returns \"no stock within 30 m\" because best == null (line 70)");
                return "no stock within 30 m";
            }

            // Adopting only replaces the reference: the previously held stock is not removed, and
            // unlike SpawnStock, TestAim is left as it is.
            _stock = best;
            _stockAt = best.transform.position;
            _fuse0 = CannonEffects.FuseCount;
            _muzzle0 = CannonEffects.MuzzleCount;
            _impact0 = CannonEffects.ImpactCount;
            // Gives text such as "adopted at 12.3 m".
            var r = "adopted at " + F (bestD) + " m";
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.AdoptStock: returns " + r + " (line 76)");
            return r;
        }

        /// <summary>
        /// Interacts with the stock as the local player, calling Interact on the stock
        /// itself, with no walk-up and no raycast.
        /// </summary>
        [TestHook("GunPowdered.cannonUse")]
        private static bool Use(bool alt)
        {
            var p = Player.m_localPlayer;
            // Without a player or a stock nothing is interacted with and false is returned.
            if (p == null || _stock == null) { if (RuleLog.Due("CannonTestHooks.Use:84", 2d)) KydlCore.Common.ModLog.Every("CannonTestHooks.Use:84", 2d, "CannonTestHooks.Use: returns false because p == null || _stock == null (line 84)"); return false; }
            var done = _stock.Interact(p, false, alt);
            // Newlines in the hover text become " | " so the log entry stays on one line.
            ModLog.Verbose("CannonTestHooks: use (alt " + alt + ") -> " + done
                + ", hover now: " + _stock.GetHoverText().Replace("\n", " | "));
            return done;
        }

        [TestHook("GunPowdered.cannonState")]
        private static string State()
        {
            if (RuleLog.Due("CannonTestHooks.State", 2d)) KydlCore.Common.ModLog.Every("CannonTestHooks.State", 2d, "CannonTestHooks.State()");
            if (_stock == null) return "no stock";
            var s = _stock.Status();
            // activeSelf reads the barrel object's own active flag, not whether its parents are
            // active too.
            var barrelShown = _stock.Barrel != null && _stock.Barrel.gameObject.activeSelf;
            // Reports the stock's Status flags, the barrel visibility, Loading, and whether
            // CannonAim is currently aiming with this stock.
            var r = "mounted " + s.Mounted + ", loaded " + s.Loaded
                + ", barrel shown " + barrelShown + ", loading " + _stock.Loading
                + ", aiming " + (CannonAim.Current == (CannonMount)_stock);
            if (RuleLog.Due("CannonTestHooks.State:98", 2d)) KydlCore.Common.ModLog.Every("CannonTestHooks.State:98", 2d, "CannonTestHooks.State: returns " + r + " (line 98)");
            return r;
        }

        /// <summary>True if the local player holds the cannon ball on the right-hand item
        /// slot.</summary>
        [TestHook("GunPowdered.cannonBallInHand")]
        private static bool BallInHand()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.BallInHand()");
            var p = Player.m_localPlayer;
            var nv = p != null ? p.GetComponent<ZNetView>() : null;
            // Reads the right-hand item hash from the player's networked ZDO and compares it with
            // the stable hash of the ball's prefab name, so it reflects the equipped state other
            // clients see, not the inventory; false when there is no player or valid view.
            var r = nv != null && nv.IsValid()
                && nv.GetZDO().GetInt(ZDOVars.s_rightItem, 0) == "GP_CannonBall".GetStableHashCode();
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("CannonTestHooks.BallInHand: returns {0} (line 108)", r));
            return r;
        }

        [TestHook("GunPowdered.cannonAim")]
        private static string Aim(double distance, double side)
        {
            if (RuleLog.Due("CannonTestHooks.Aim", 2d)) KydlCore.Common.ModLog.Every("CannonTestHooks.Aim", 2d, string.Format("CannonTestHooks.Aim(distance={0}, side={1})", distance, side));
            var p = Player.m_localPlayer;
            if (p == null || _stock == null) { if (RuleLog.Due("CannonTestHooks.Aim:117", 2d)) KydlCore.Common.ModLog.Every("CannonTestHooks.Aim:117", 2d, "CannonTestHooks.Aim: returns \"no stock\" because p == null || _stock == null (line 117)"); return "no stock"; }
            // The forced distance and side are in place before any Interact call, so they are
            // already set when aiming starts.
            CannonAim.TestAim = new Vector2((float)distance, (float)side);
            // Interact is called only when aiming is not already on this stock, so a repeated Aim
            // just changes TestAim.
            if (CannonAim.Current != (CannonMount)_stock) _stock.Interact(p, false, false);
            // Gives text such as "aiming True at 40.0 m", using the distance CannonAim reports
            // after the call.
            var r = "aiming " + (CannonAim.Current == (CannonMount)_stock)
                + " at " + F (CannonAim.TargetDistance) + " m";
            if (RuleLog.Due("CannonTestHooks.Aim:120", 2d)) KydlCore.Common.ModLog.Every("CannonTestHooks.Aim:120", 2d, "CannonTestHooks.Aim: returns " + r + " (line 120)");
            return r;
        }

        /// <summary>
        /// Clears the last shot and starts an attack as the local player; the result is
        /// what the aim reports about the light.
        /// </summary>
        [TestHook("GunPowdered.cannonLight")]
        private static string Light()
        {
            if (RuleLog.Due("CannonTestHooks.Light", 2d)) KydlCore.Common.ModLog.Every("CannonTestHooks.Light", 2d, "CannonTestHooks.Light()");
            var p = Player.m_localPlayer;
            if (p == null) { if (RuleLog.Due("CannonTestHooks.Light:129", 2d)) KydlCore.Common.ModLog.Every("CannonTestHooks.Light:129", 2d, "CannonTestHooks.Light: returns \"no player\" because p == null (line 129)"); return "no player"; }
            // The previous shot's record is cleared before attacking, so Shot, ShotDone and the
            // other read-backs describe this shot.
            CannonBallFlight.ClearLast();
            // Starts the player's normal attack; the result is whatever CannonAim.LastLight holds
            // once that call returns.
            p.StartAttack(null, false);
            var r = CannonAim.LastLight;
            if (RuleLog.Due("CannonTestHooks.Light:132", 2d)) KydlCore.Common.ModLog.Every("CannonTestHooks.Light:132", 2d, "CannonTestHooks.Light: returns " + r + " (line 132)");
            return r;
        }

        [TestHook("GunPowdered.cannonShot")]
        private static string Shot()
        {
            // The flight's report text of the last shot, as CannonBallFlight recorded it.
            return CannonBallFlight.LastReport;
        }

        [TestHook("GunPowdered.cannonShotDone")]
        private static bool ShotDone()
        {
            // A shot counts as done only when no ball is in flight and a stop point has been
            // recorded.
            return !CannonBallFlight.InFlight && CannonBallFlight.LastStop.HasValue;
        }

        [TestHook("GunPowdered.cannonLandedNear")]
        private static bool LandedNear(double distance, double tolerance)
        {
            // True when the shot is done and the landing distance is within the tolerance either
            // side: landed 41.2 m, wanted 40 m, tolerance 2 gives 1.2 <= 2, true.
            var r = ShotDone()
                && Mathf.Abs(CannonBallFlight.LastDistance - (float)distance) <= (float)tolerance;
            // The landing distance is logged even when the shot is not done, so the log can show a
            // stale value.
            ModLog.Verbose("CannonTestHooks: landed " + F (CannonBallFlight.LastDistance)
                + " m, wanted " + F ((float)distance) + " +- " + F ((float)tolerance) + " -> " + r);
            return r;
        }

        [TestHook("GunPowdered.cannonLandingRule")]
        private static string LandingRule(double tolerance)
        {
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("CannonTestHooks.LandingRule(tolerance={0})", tolerance));
            // Only a finished shot that passed through at least one target can be checked against
            // the pass-through rule.
            if (!ShotDone() || CannonBallFlight.LastPassed < 1) return "no pass-through shot";
            // The expected landing comes from CannonRules.PassThroughLanding given the aimed
            // distance and the pass point, and it is "held" when the actual landing is within the
            // tolerance of it.
            var expected = CannonRules.PassThroughLanding(CannonBallFlight.LastAimed,
                CannonBallFlight.LastPassAt);
            var held = Mathf.Abs(CannonBallFlight.LastDistance - expected) <= (float)tolerance;
            var r = (held ? "held" : "broken") + ", expected " + F (expected)
                + ", landed " + F (CannonBallFlight.LastDistance);
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.LandingRule: returns " + r + " (line 160)");
            return r;
        }

        [TestHook("GunPowdered.cannonDamages")]
        private static string Damages()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.Damages()");
            // With no recorded damage the result is "none"; otherwise each value is formatted to
            // one decimal and comma-joined, as in "12.0, 8.5".
            if (CannonBallFlight.LastDamages.Count == 0) return "none";
            var each = new List<string>();
            foreach (var d in CannonBallFlight.LastDamages) each.Add(F (d));
            var r = string.Join(", ", each.ToArray());
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.Damages: returns " + r + " (line 171)");
            return r;
        }

        [TestHook("GunPowdered.cannonPassed")]
        private static int Passed()
        {
            // Number of targets the last shot passed through, as CannonBallFlight recorded it.
            return CannonBallFlight.LastPassed;
        }

        [TestHook("GunPowdered.cannonEffects")]
        private static string Effects()
        {
            // Fuse is only a yes or no on whether any fuse effect fired since the baseline, while
            // muzzle and impact are counts: an impact baseline of 3 and a current count of 5 gives
            // "impact 2".
            return "fuse " + (CannonEffects.FuseCount > _fuse0)
                + ", muzzle " + (CannonEffects.MuzzleCount - _muzzle0)
                + ", impact " + (CannonEffects.ImpactCount - _impact0);
        }

        /// <summary>
        /// Falls back to "GP_CannonBall" when no ball name was recorded, so drop searches always
        /// have a prefab name.
        /// </summary>
        private static string StoppedBall()
        {
            return string.IsNullOrEmpty(CannonBallFlight.LastBall) ? "GP_CannonBall"
                : CannonBallFlight.LastBall;
        }

        [TestHook("GunPowdered.cannonShotDamage")]
        private static string ShotDamageText()
        {
            // "no shot yet" while no ball name is recorded, otherwise the ball name and the damage
            // CannonBallFlight recorded for it.
            return string.IsNullOrEmpty(CannonBallFlight.LastBall)
                ? "no shot yet"
                : CannonBallFlight.LastBall + ": " + CannonBallFlight.LastShotDamage;
        }

        [TestHook("GunPowdered.cannonBallsAtStop")]
        private static int BallsAtStop()
        {
            // Sums the stack sizes of drops of the stopped ball within 1.5 m of the stop point; 0
            // when no stop was recorded.
            return CannonBallFlight.LastStop.HasValue
                ? Drops(StoppedBall(), CannonBallFlight.LastStop.Value, 1.5f) : 0;
        }

        [TestHook("GunPowdered.cannonPickBall")]
        private static bool PickBall()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.PickBall()");
            var p = Player.m_localPlayer;
            if (p == null || !CannonBallFlight.LastStop.HasValue)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.PickBall: returns false because p == null || !CannonBallFlight.LastStop.HasValue (line 201)"); return false;
            }
            // Picks up the first matching drop found strictly within 1.5 m of the stop point; the
            // scan order is unspecified, and the pickup result is returned.
            foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (Utils.GetPrefabName(d.gameObject) != StoppedBall()) continue;
                if (Vector3.Distance(d.transform.position,
                        CannonBallFlight.LastStop.Value) < 1.5f)
                {
                    var r = p.Pickup(d.gameObject, false, false);
                    if (RuleLog.IsOn()) ModLog.Verbose(string.Format("CannonTestHooks.PickBall: returns {0} (line 204)", r));
                    return r;
                }
            }
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.PickBall: returns false (line 205)");
            return false;
        }

        [TestHook("GunPowdered.invCount")]
        private static int InvCount(string prefab)
        {
            // -1 when there is no local player, so a missing player is not mistaken for a count of
            // zero.
            return Player.m_localPlayer != null
                ? CannonInventory.Count(Player.m_localPlayer.GetInventory(), prefab) : -1;
        }

        [TestHook("GunPowdered.cannonDismantle")]
        private static string Dismantle()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.Dismantle()");
            // The stock is removed through its WearNTear rather than destroyed directly as
            // RemoveStock does; _stockAt is kept so recovered items can still be counted there.
            var w = _stock != null ? _stock.GetComponent<WearNTear>() : null;
            if (w == null) { if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.Dismantle: returns \"no stock\" because w == null (line 218)"); return "no stock"; }
            w.Remove(false);
            _stock = null;
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.Dismantle: returns \"removed\" (line 221)");
            return "removed";
        }

        /// <summary>Items near the stock's spot plus those in the player's inventory.</summary>
        [TestHook("GunPowdered.recoveredNearStock")]
        private static int RecoveredNearStock(string prefab)
        {
            // Drops within 4 m of the stock's recorded spot plus the same prefab in the player's
            // inventory.
            return Drops(prefab, _stockAt, 4f) + InvCount(prefab);
        }

        /// <summary>
        /// Places a prefab on the stock's barrel line, ground snapped: a creature gets
        /// its AI switched off, a building piece is stood on the ground.
        /// </summary>
        [TestHook("GunPowdered.cannonPlaceOnLine")]
        private static string PlaceOnLine(string prefab, double distance)
        {
            var src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (src == null || _stock == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.PlaceOnLine: returns " + ("no prefab " + prefab + " or no stock") + " because go == null || _stock == null (line 233)"); return "no prefab " + prefab + " or no stock";
            }
            // Uses the stock's full forward vector, which is not flattened as in SpawnStock, then
            // ground snaps the point; the object is turned to face back toward the stock.
            var fwd = _stock.transform.forward;
            var at = _stock.transform.position + fwd * (float)distance;
            at.y = Ground(at);
            var go = Object.Instantiate(src, at, Quaternion.LookRotation(-fwd));
            // Every placed object is recorded so the read-back hooks can find it and Cleanup can
            // destroy it.
            Placed.Add(go);
            var c = go.GetComponent<Character>();
            if (c != null)
            {
                // All AI components in the hierarchy are switched off so the creature stays on the
                // line; the tracked health text is built each time FlightRecorder calls the
                // lambda.
                foreach (var ai in go.GetComponentsInChildren<BaseAI>()) ai.enabled = false;
                FlightRecorder.Track(c, "cannon test target " + prefab,
                    () => "AI off, stands on the shot line, health " + F (c.GetHealth()));
            }
            // Creatures are left as placed, building pieces are lifted by StandOnGround and get
            // its report, and anything else is left at the ground point.
            var how = c != null ? "creature"
                 : go.GetComponent<Piece>() != null ? StandOnGround(go, at.y)
                : "not a building piece, left as placed";

            KydlCore.Common.ModLog.Info("CannonTestHooks: placed " + prefab + " at " + F ((float)distance)
                + " m on the line, " + at.ToString ("0.0") + ", " + how);
            return "placed " + prefab;
        }

        /// <summary>
        /// Lifts a placed building piece so that the lowest of its colliders rests on
        /// the ground, if any of them reaches below it.
        /// </summary>
        private static string StandOnGround(GameObject made, float groundY)
        {
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("CannonTestHooks.StandOnGround(made={0}, groundY={1})", made, groundY));
            var cols = made.GetComponentsInChildren<Collider>();
            if (cols.Length == 0) { if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.StandOnGround: returns " + ("no collider") + " because cols.Length == 0 (line 255)"); return "no collider"; }
            // Merges the bounds of all colliders, including children, into one box.
            var b = cols[0].bounds;
            foreach (var c in cols) b.Encapsulate(c.bounds);
            // lifted is how far the box bottom sits below the ground: ground at 10.0 and bottom at
            // 9.6 gives 0.4 m up. A bottom above the ground gives a negative value, so the piece
            // is never lowered, and the report shows 0.
            var lifted = groundY - b.min.y;
            if (lifted > 0.01f) made.transform.position += Vector3.up * lifted;
            var r = "colliders y " + F (b.min.y) + ".." + F (b.max.y)
                + ", lifted " + F (lifted > 0.01f ? lifted : 0f) + " m";
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.StandOnGround: returns " + r + " (line 260)");
            return r;
        }

        [TestHook("GunPowdered.cannonHurt")]
        private static int Hurt(string prefab)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.Hurt(prefab=" + prefab + ")");
            var n = 0;
            foreach (var g in Placed)
            {
                var c = g != null ? g.GetComponent<Character>() : null;
                if (c == null || Utils.GetPrefabName(g) != prefab) continue;
                // A creature counts as hurt when dead or more than 0.5 below max health: with max
                // 100, health 99.6 is not counted and 99.4 is.
                if (c.IsDead() || c.GetHealth() < c.GetMaxHealth() - 0.5f) n += 1;
            }
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("CannonTestHooks.Hurt: returns {0} (line 274)", n));
            return n;
        }

        /// <summary>
        /// How many renderers the right hand holds, how big and how far from the hand
        /// the enabled ones are, and the names of its children.
        /// </summary>
        [TestHook("GunPowdered.rightHandInfo")]
        private static string RightHandInfo()
        {
            var p = Player.m_localPlayer;
            var vis = p != null ? p.GetComponent<VisEquipment>() : null;
            if (vis == null || vis.m_rightHand == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.RightHandInfo: returns " + ("no hand") + " because vis == null || vis.m_rightHand == null (line 283)");
                return "no hand";
            }
            var renderers = 0;
            var seen = 0;
            // The bounds start as a zero-size box at the hand, so the hand point is always inside
            // and the centre distance is measured from it.
            var rendered = new Bounds(vis.m_rightHand.position, Vector3.zero);
            // Inactive renderers are included in the total, but only those enabled and active in
            // the hierarchy are counted as enabled and grow the bounds.
            foreach (var r in vis.m_rightHand.GetComponentsInChildren<Renderer>(true))
            {
                renderers += 1;
                if (!r.enabled || !r.gameObject.activeInHierarchy)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.RightHandInfo: skips to the next item (continue) because !r.enabled || !r.gameObject.activeInHierarchy (line 289)");
                    continue;
                }
                seen += 1;
                rendered.Encapsulate(r.bounds);
            }
            var children = new List<string>();
            // Iterating a Transform lists its direct children only.
            foreach (Transform child in vis.m_rightHand) children.Add(child.name);
            // Size is the length of the bounds' diagonal, and centre is the distance from the
            // bounds' centre to the hand.
            var report = renderers + " renderers, enabled " + seen
                + ", size " + F (rendered.size.magnitude) + " m"
                + ", centre " + F (Vector3.Distance(rendered.center, vis.m_rightHand.position))
                + " m from the hand, hand lossy scale "
                + vis.m_rightHand.lossyScale.ToString ("0.00") + ", children: " + string.Join(", ", children.ToArray());
            ModLog.Info("CannonTestHooks: right hand " + report);
            return report;
        }

        /// <summary>
        /// Sets the camera's distance; returns the distance it replaced.
        /// </summary>
        [TestHook("GunPowdered.cameraDistance")]
        private static float CameraDistance(double metres)
        {
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("CannonTestHooks.CameraDistance(metres={0})", metres));
            if (GameCamera.instance == null) return -1f;
            // Reads and writes GameCamera's private m_distance through reflection; -1 signals that
            // no camera exists.
            var field = AccessTools.Field(typeof(GameCamera), "m_distance");
            var was = (float)field.GetValue(GameCamera.instance);
            field.SetValue(GameCamera.instance, (float)metres);
            var r = was;
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("CannonTestHooks.CameraDistance: returns {0} (line 310)", r));
            return r;
        }

        [TestHook("GunPowdered.cannonPlacedLeft")]
        private static int PlacedLeft(string prefab)
        {
            var still = 0;
            foreach (var g in Placed)
            {
                // Destroyed objects compare equal to null, so only surviving objects of the prefab
                // are counted.
                if (g != null && Utils.GetPrefabName(g) == prefab) still += 1;
            }
            ModLog.Verbose("CannonTestHooks: " + still + " placed " + prefab + " left");
            return still;
        }

        /// <summary>
        /// Tames the placed creatures of a prefab through the game's own call and counts
        /// those that then report tamed.
        /// </summary>
        [TestHook("GunPowdered.cannonTame")]
        private static int Tame(string prefab)
        {
            var n = 0;
            foreach (var g in Placed)
            {
                var c = g != null && Utils.GetPrefabName(g) == prefab ? g.GetComponent<Character>() : null;
                if (c == null)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.Tame: skips to the next item (continue) because c == null (line 332)");
                    continue;
                }
                // Counts only those creatures that report tamed after SetTamed(true).
                c.SetTamed(true);
                if (c.IsTamed()) n += 1;
            }
            ModLog.Verbose("CannonTestHooks: tamed " + n + " " + prefab);
            return n;
        }

        /// <summary>
        /// Sets the local player's PvP flag and returns what the game then reports.
        /// </summary>
        [TestHook("GunPowdered.setPvp")]
        private static bool SetPvp(bool on)
        {
            var p = Player.m_localPlayer;
            // With no local player this throws instead of returning false, so the caller cannot
            // mistake a missing player for PvP being off.
            if (p == null) { if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.SetPvp: throws new System.InvalidOperationException(\"no local player\") because p == null (line 345)"); throw new InvalidOperationException("no local player"); }
            p.SetPVP(on);
            ModLog.Verbose("CannonTestHooks: PvP asked " + on + ", now " + p.IsPVPEnabled());
            return p.IsPVPEnabled();
        }

        [TestHook("GunPowdered.cannonCleanup")]
        private static string Cleanup()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.Cleanup()");
            // Aiming is ended and the forced aim cleared before the stock is destroyed.
            CannonAim.End("test cleanup");
            CannonAim.TestAim = null;
            var p = Player.m_localPlayer;
            // PvP is switched off only when it is on.
            if (p != null && p.IsPVPEnabled()) p.SetPVP(false);
            RemoveStock();
            var n = 0;
            foreach (var g in Placed)
            {
                // Each object is claimed by the local client before ZNetScene destroys it; objects
                // without a valid net view are skipped, but the list is cleared anyway.
                var nv = g != null ? g.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid())
                {
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(g);
                    n += 1;
                }
            }
            Placed.Clear();
            // Debris is swept within 60 m of the player, or around the world origin when there is
            // no player.
            var fragments = RemoveRockFragments(
                p != null ? p.transform.position : Vector3.zero, 60f);
            var r = "cleaned " + n + ", rock fragments " + fragments;
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.Cleanup: returns " + r + " (line 370)");
            return r;
        }

        /// <summary>
        /// Removes mine rocks and rock fragments (prefab names ending in "_frac") within
        /// the radius around the area the tests used.
        /// </summary>
        private static int RemoveRockFragments(Vector3 around, float radius)
        {
            var n = 0;
            foreach (var nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nv == null || !nv.IsValid()
                    || Vector3.Distance(nv.transform.position, around) > radius)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.RemoveRockFragments: skips to the next item (continue) because nv == null || !nv.IsValid() || Vector3.Distance(nv.transform.position, around) > radius (line 380)"); continue;
                }
                // An object counts as debris when it has a MineRock5 component or its prefab name
                // ends in "_frac"; any such object within the radius is destroyed, whatever
                // created it.
                var debris = nv.GetComponent<MineRock5>() != null
                    || Utils.GetPrefabName(nv.gameObject).EndsWith("_frac");
                if (!debris) { if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.RemoveRockFragments: skips to the next item (continue) because !debris (line 382)"); continue;
                }
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(nv.gameObject);
                n += 1;
            }
            ModLog.Verbose("CannonTestHooks: removed " + n + " rock fragment(s) within "
                + F (radius) + " m");
            return n;
        }

        private static void RemoveStock()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonTestHooks.RemoveStock()");
            // Does nothing without a stock; the reference is cleared even when the net view is
            // invalid and nothing was destroyed.
            if (_stock == null) return;
            var nv = _stock.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(_stock.gameObject);
            }
            _stock = null;
        }

        private static int Drops(string prefab, Vector3 at, float radius)
        {
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("CannonTestHooks.Drops(prefab={0}, at={1}, radius={2})", prefab, at, radius));
            int n = 0;
            foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (Utils.GetPrefabName(d.gameObject) == prefab
                    && Vector3.Distance(d.transform.position, at) <= radius)
                {
                    // Adds stack sizes, not drop objects, within the inclusive radius: two drops
                    // with stacks 1 and 3 give 4.
                    n += d.m_itemData.m_stack;
                }
            }
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("CannonTestHooks.Drops: returns {0} (line 406)", n));
            return n;
        }

        private static float Ground(Vector3 at)
        {
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("CannonTestHooks.Ground(at={0})", at));
            // The ray starts 50 m above the point and runs 120 m down, so ground from 50 m above
            // to 70 m below the point is found; triggers are ignored and only the three named
            // layers are hit. Without a hit, the point's own height is returned.
            if (Physics.Raycast(at + Vector3.up * 50f, Vector3.down, out var h, 120f,
                LayerMask.GetMask("Default", "static_solid", "terrain"), QueryTriggerInteraction.Ignore))
            {
                var r = h.point.y;
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose(string.Format("CannonTestHooks.Ground: returns {0} because Physics.Raycast(at + (Vector3.up * 50f), Vector3.down, out h, 120f, LayerMask.GetMask(\"Default\", \"static_solid\", \"terrain\"), QueryTriggerInteraction.Ignore) (line 413)", r));
                return r;
            }
            { if (RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose(string.Format("CannonTestHooks.Ground: returns {0} (line 414)", at.y)); return at.y; }
        }

        private static string F(float f)
        {
            // One decimal with the invariant culture, so the decimal point is always "." whatever
            // the locale: 3.14159 gives "3.1".
            return f.ToString ("0.0", CultureInfo.InvariantCulture);
        }
    }
}
