/*
 * Test hooks for driving and inspecting the dynamite feature in a running game. Each hook returns
 * a short text, a flag or a count to the caller that invokes it by its hook name. The hooks share
 * four pieces of static state: the marked position, the ground height at that mark, a snapshot of
 * the blast counter, and a list of spawned pieces. PlaceAt or MarkAt must run first, because
 * Light, Sparkle, Sticks and the ground and piece hooks all work around that mark. GroundMark must
 * come before HoleAtLeast or GroundBack, and PlacePieceNear must come before PieceHurt or
 * RemovePieces.
 */
using System.Collections.Generic;
using GunPowdered.Core;
using GunPowdered.Features.Dynamite.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

/// Commands for dynamite - drive the attack, place a stick, light it, look at
/// what it would do.
internal static class DynamiteTestHooks
{
    /// <summary>
    /// Set by PlaceAt to the stick found near the placement, or to null when none lies within 3 m
    /// of it. MarkAt sets it to any point. While it is null, the dependent hooks return "no stick"
    /// or false.
    /// </summary>
    private static Vector3? _placed;
    /// <summary>
    /// Holds the value of DynamiteCharge.Blasts taken when Light last ran. It stays zero until the
    /// first light, so BlastsSinceLight reports every blast counted so far until then.
    /// </summary>
    private static int _blastsAtLight;

    /// What the dynamite would do it times out - its settings read off the live objects

    [TestHook("GunPowdered.dynamiteInfo")]
    private static string Info()
    {
        if (RuleLog.Due("DynamiteTestHooks.Info", 2)) ModLog.Every("DynamiteTestHooks.Info", 2, "DynamiteTestHooks.Info()");
        // The blast template is read from DynamiteSetup, not from a placed stick, so this works
        // before anything is placed.
        if (DynamiteSetup.Explosion == null) return "no blast";
        var a = DynamiteSetup.Explosion.GetComponent<Aoe>();
        // A child object named gp_creature_blast carries a second Aoe used against characters. If
        // that child is absent, the report says "none" for creatures.
        var c = DynamiteSetup.Explosion.transform.Find("gp_creature_blast");
        var creature = c != null ? c.GetComponent<Aoe>() : null;
        // The crater is reported as diameter by depth. The diameter is twice the raise radius and
        // the depth is the negated raise delta, so a radius of 2.5 and a delta of -1.5 read "5.0 x
        // 1.5".
        var crater = DynamiteSetup.Crater != null ? DynamiteSetup.Crater.GetComponent<TerrainOp>() : null;
        return "stick " + (DynamiteSetup.Stick != null) +
               ", radius " + a.m_radius.ToString("0.#") +
               ", damage " + a.m_damage.m_blunt.ToString("0") + " tier " + a.m_toolTier +
               ", props " + a.m_hitProps + " chars " + a.m_hitCharacters +
               ", creatures " + (creature != null
                                     ? creature.m_damage.m_blunt.ToString("0") + " chars " + creature.m_hitCharacters + " props " + creature.m_hitProps
                                     : "none") +
               ", crater " + (crater != null
                                 ? (crater.m_settings.m_raiseRadius * 2).ToString("0.0") + " x " + (-crater.m_settings.m_raiseDelta).ToString("0.0")
                                 : "none");
    }

    /// Where the stick sits in the hand

    [TestHook("GunPowdered.dynamiteHandState")]
    private static string HandState()
    {
        var p = Player.m_localPlayer;
        var vis = p != null ? p.GetComponent<VisEquipment>() : null;
        if (vis == null)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.HandState: returns \"no player\" because vis == null (line 41)");
            return "no player";
        }
        // The instance fields are private, so they are read through reflection. The right hand is
        // tried first, then the left.
        var g = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance")?.GetValue(vis) as GameObject;
        if (g == null) g = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance")?.GetValue(vis) as GameObject;
        if (g == null)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.HandState: returns \"nothing in the hand\" because inst == null (line 44)");
            return "nothing in the hand";
        }
        // The model is looked for as a child named gp_model. If there is none, the first renderer
        // found under the item stands in for it.
        var model = g.transform.Find("gp_model");
        if (model == null)
        {
            var r = g.GetComponentInChildren<Renderer>();
            model = r != null ? r.transform : null;
        }
        // The item instance hangs under the hand bone, so its parent is reported as the hand.
        var hand = g.transform.parent;
        var report = "hand item " + g.name + ", on " + (hand != null ? hand.name : "?") +
                     " local " + g.transform.localPosition.ToString("0.000") + " rot "
                     + g.transform.localEulerAngles.ToString("0") +
                     ", model " + (model != null ? model.name : "none");
        if (model != null)
        {
            // The bounds start from the first enabled renderer instead of a default Bounds.
            // Encapsulating into a default would pull the world origin into the box and skew the
            // centre.
            var center = new Bounds();
            var any = false;
            foreach (var r in model.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                if (any) center.Encapsulate(r.bounds);
                else
                {
                    center = r.bounds;
                    any = true;
                }
            }
            // The length of the model against the forearm: along means laid
            // over it, across means tilted.
            var forearm = hand != null && hand.parent != null ? (hand.position - hand.parent.position).normalized : Vector3.zero;
            // The model's local up axis is taken as the length of the stick. An angle near 0 or
            // 180 degrees means it lies along the forearm.
            var length = model.up;
            report += ", model local " + model.localPosition.ToString("0.000")
                      + ", centre in hand space " + (any && hand != null ? hand.InverseTransformPoint(center.center).ToString("0.000") : "?")
                      + ", length axis " + length.ToString("0.00")
                      + ", angle to forearm " + (forearm != Vector3.zero ? Vector3.Angle(length, forearm).ToString("0") : "?")
                      + " deg, hand world " + (hand != null ? hand.position.ToString("0.00") : "?");
        }
        // The report is also logged at Info level, so it appears in the log even when verbose
        // rules are off.
        ModLog.Info("DynamiteTestHooks: " + report);
        return report;
    }

    /// Walks the player out to measured places and runs the attack there

    [TestHook("GunPowdered.dynamitePlaceAt")]
    private static string PlaceAt(double metres, bool stay = false)
    {
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.PlaceAt(metres=" + metres + ", stay=" + stay + ")");
        var p = Player.m_localPlayer;
        if (p == null)
        {
            ModLog.Verbose("DynamiteTestHooks.PlaceAt: returns \"no player\" because Player.m_localPlayer == null");
            return "no player";
        }
        var from = p.transform.position;
        // Forward is flattened onto the horizontal plane, so a player looking up or down still
        // walks level.
        var forward = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
        // The walk stops 1.2 m short, because the stick is looked for 1.2 m ahead of the player.
        // For example, 5 m walks 3.8 m, while anything up to 1.2 m does not walk at all.
        var walk = Mathf.Max(0, (float)metres - 1.2f);
        if (walk > 0.01f) StepTo(p, from + forward * walk);
        // Cleared before the attack, so text left over from an earlier placement cannot be
        // reported as this one. If it stays empty, the fallback message is returned instead.
        DynamiteSetup.LastPlace = "";
        p.StartAttack(null, false);
        var report = DynamiteSetup.LastPlace.Length > 0 ? DynamiteSetup.LastPlace
            : "the attack did not reach the placement (dynamite not in hand?)";
        // Nearest only accepts a stick within 3 m of the expected landing point. Otherwise the
        // mark is cleared to null.
        var c = Nearest(p.transform.position + forward * 1.2f);
        _placed = c != null ? c.transform.position : null;
        // The player returns to the start point unless stay is set. The mark remains at the stick
        // either way.
        if (!stay && walk > 0.01f) StepTo(p, from);
        ModLog.Verbose("DynamiteTestHooks.PlaceAt: walked " + walk.ToString("0.0") + " m, " + (stay ? "stays there" : "walked back")
                  + ", placement: " + report + " - returns it");
        return report;
    }

    /// Puts the player down on the ground - they are a rigidbody, transform alone snaps them back

    private static void StepTo(Player p, Vector3 to)
    {
        // If the heightmap has a height at that spot, the player is put on the ground there.
        // Otherwise the given height is kept.
        if (Heightmap.GetHeight(to, out var ground)) to.y = ground;
        p.transform.position = to;
        var body = p.GetComponent<Rigidbody>();
        if (body != null)
        {
            // The rigidbody's position and velocity are set along with the transform.
            // SyncTransforms then pushes the move into physics, so later queries in the same frame
            // see the new spot.
            body.position = to;
            body.linearVelocity = Vector3.zero;
        }
        Physics.SyncTransforms();
        ModLog.Verbose("DynamiteTestHooks.StepTo: player now at " + to.ToString("0.00"));
    }

    /// Lights what was placed, without an attack to do it

    [TestHook("GunPowdered.dynamiteLight")]
    private static string Light()
    {
        if (RuleLog.Due("DynamiteTestHooks.Light", 2)) ModLog.Every("DynamiteTestHooks.Light", 2, "DynamiteTestHooks.Light()");
        // The stick must still lie within 3 m of the mark. One that has blown up or been removed
        // yields "no stick".
        var c = _placed.HasValue ? Nearest(_placed.Value) : null;
        if (c == null)
        {
            if (RuleLog.Due("DynamiteTestHooks.Light:107", 2)) ModLog.Every("DynamiteTestHooks.Light:107", 2, "DynamiteTestHooks.Light: returns \"no stick\" because c == null (line 107)");
            return "no stick";
        }
        // The counter is snapshotted before lighting, so any blast that follows counts as one
        // since this light.
        _blastsAtLight = DynamiteCharge.Blasts;
        // A null result from Light is reported as "lit". Any text it returns is passed on as it
        // stands.
        var R = c.Light(Player.m_localPlayer) ?? "lit";
        if (RuleLog.Due("DynamiteTestHooks.Light:110", 2)) ModLog.Every("DynamiteTestHooks.Light:110", 2, "DynamiteTestHooks.Light: returns " + R + " (line 110)");
        return R;
    }

    /// What the stick did with its sparkle - the packaged particles must go off, not sit inert

    [TestHook("GunPowdered.dynamiteSparkle")]
    private static string Sparkle()
    {
        ModLog.Verbose("DynamiteTestHooks.Sparkle()");
        var c = _placed.HasValue ? Nearest(_placed.Value) : null;
        var r = c == null ? "no stick" : c.SparkleReport();
        ModLog.Info("DynamiteTestHooks.Sparkle: returns " + r);
        return r;
    }

    /// The emote the attack put on the player

    [TestHook("GunPowdered.playerEmote")]
    private static string Emote()
    {
        ModLog.Verbose("DynamiteTestHooks.Emote()");
        var p = Player.m_localPlayer;
        var view = p != null ? p.GetComponent<ZNetView>() : null;
        // The emote is read from the player's networked ZDO string. When the view is missing or
        // invalid, the result is treated as no emote.
        var e = view != null && view.IsValid() ? view.GetZDO().GetString(ZDOVars.s_emote, "") : "";
        var report = "emote " + (string.IsNullOrEmpty(e) ? "none" : e);
        ModLog.Info("DynamiteTestHooks.Emote: returns " + report);
        return report;
    }

    /// How many sticks there are around the measured place - the attack must add exactly one

    [TestHook("GunPowdered.dynamiteSticks")]
    private static int Sticks()
    {
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.Sticks()");
        var n = 0;
        // Only sticks within 20 m of the mark are counted. With no mark, every DynamiteCharge in
        // the scene counts.
        foreach (var c in Object.FindObjectsByType<DynamiteCharge>(FindObjectsSortMode.None))
            if (!_placed.HasValue || Vector3.Distance(c.transform.position, _placed.Value) < 20) n++;
        { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.Sticks: returns " + n + " (line 145)"); return n; }
    }

    /// How many times a stick has gone off since the last light - the timer must run once

    [TestHook("GunPowdered.dynamiteBlastsSinceLight")]
    private static int BlastsSinceLight()
    {
        // Current blasts minus the snapshot from Light. For example, 7 now against 6 at light
        // gives 1.
        return DynamiteCharge.Blasts - _blastsAtLight;
    }

    /// The ground where the stick sits, for judging what a blast did to it

    [TestHook("GunPowdered.dynamiteGroundMark")]
    private static string GroundMark()
    {
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.GroundMark()");
        if (!_placed.HasValue) return "no stick";
        // The mark height is stored for HoleAtLeast and GroundBack. It is NaN when the zone has no
        // ground height.
        _ground = Ground(_placed.Value);
        var R = float.IsNaN(_ground) ? "ground not loaded" : "marked " + _ground.ToString("0.00");
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.GroundMark: returns " + R + " (line 160)");
        return R;
    }

    /// Whether the ground is now at least these many metres below the mark - the crater exists

    [TestHook("GunPowdered.dynamiteHoleAtLeast")]
    private static bool HoleAtLeast(double metres)
    {
        if (!_placed.HasValue || float.IsNaN(_ground)) { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.HoleAtLeast: returns false because !_placed.HasValue || float.IsNaN(_ground) (line 167)"); return false; }
        var now = Ground(_placed.Value);
        ModLog.Info("DynamiteTestHooks: ground " + _ground.ToString("0.00") + " -> " + now.ToString("0.00") + " at the stick");
        // The depth is the mark minus the current height. A mark of 30.00 and a current height of
        // 28.40 give 1.60, which passes a request for 1.5 m. A current height of NaN gives false.
        return !float.IsNaN(now) && _ground - now >= metres;
    }

    /// Drops the crater's earth back - the zone rebuilds from the heightmap template, as at save time

    [TestHook("GunPowdered.dynamiteTerrainReset")]
    private static string TerrainReset()
    {
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.TerrainReset()");
        if (!_placed.HasValue) { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.TerrainReset: returns \"no stick\" because !_placed.HasValue (line 179)"); return "no stick"; }
        // The returned number is the count of zones the restore put back.
        var n = TestTerrainRestore.Run(ModContexts.For(typeof(DynamiteTestHooks)), _placed.Value);
        var R = "reset " + n + " zone(s) put back to the template";
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.TerrainReset: returns " + R + " (line 181)");
        return R;
    }

    /// Where the ground is now, for comparing against the mark after a reset

    [TestHook("GunPowdered.dynamiteGroundBack")]
    private static string GroundBack()
    {
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.GroundBack()");
        if (!_placed.HasValue || float.IsNaN(_ground)) return "nothing marked";
        var now = Ground(_placed.Value);
        // A difference of up to 5 cm still counts as back, to allow for small height noise.
        var R = Mathf.Abs(now - _ground) <= 0.05f ? "back" : "differs by " + (now - _ground).ToString("0.00") + " m";
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.GroundBack: returns " + R + " (line 195)");
        return R;
    }

    /// Places a piece of that prefab the measured distance away from the stick

    [TestHook("GunPowdered.placePieceNearDynamite")]
    private static string PlacePieceNear(string prefab, double metres)
    {
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.PlacePieceNear(prefab=" + prefab + ", metres=" + metres + ")");
        var p = Player.m_localPlayer;
        var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (!_placed.HasValue || p == null || source == null)
        {
            var f = "no stick or no prefab " + prefab;
            if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.PlacePieceNear: returns " + f + " because !_placed.HasValue || p == null || source == null (line 205)");
            return f;
        }
        // The piece is offset along the player's right from the mark, and turned to face the
        // player. It is then dropped onto the ground height when one is known.
        var at = _placed.Value + p.transform.right * (float)metres;
        var g = Ground(at);
        if (!float.IsNaN(g)) at.y = g;
        var go = Object.Instantiate(source, at, Quaternion.LookRotation(-p.transform.forward));
        // Kept in Pieces so that PieceHurt and RemovePieces can find it later.
        if (go != null) Pieces.Add(go);
        var R = go != null ? "placed " + prefab : "could not place " + prefab;
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.PlacePieceNear: returns " + R + " (line 211)");
        return R;
    }

    /// Whether a placed piece lost health since

    [TestHook("GunPowdered.dynamitePieceHurt")]
    private static bool PieceHurt()
    {
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.PieceHurt()");
        foreach (var go in Pieces)
        {
            // A piece that has been destroyed compares equal to null in Unity. A piece wrecked
            // outright by a blast therefore counts as hurt.
            if (go == null) { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.PieceHurt: returns true because go == null (line 221)"); return true; }
            var w = go.GetComponent<WearNTear>();
            // Health below 99.9 percent counts as damage, so tiny rounding errors in health do not
            // register.
            if (w != null && w.GetHealthPercentage() < 0.999f) { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.PieceHurt: returns true because w != null && w.GetHealthPercentage() < 0.999f (line 223)"); return true; }
        }
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.PieceHurt: returns false (line 225)");
        return false;
    }

    /// Takes out the pieces placed - the next blast finds none, so a crater comes of it

    [TestHook("GunPowdered.dynamiteRemovePieces")]
    private static string RemovePieces()
    {
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.RemovePieces()");
        var n = 0;
        foreach (var go in Pieces)
        {
            if (go == null) { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.RemovePieces: skips to the next item (continue) because go == null (line 236)"); continue; }
            var view = go.GetComponent<ZNetView>();
            // Networked pieces are claimed and then destroyed through ZNetScene, so the removal
            // goes through the network. Objects without a valid view are destroyed locally.
            if (view != null && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
            else Object.Destroy(go);
            n++;
        }
        // The list is emptied even though destroyed entries were skipped, so later hooks start
        // from no pieces.
        Pieces.Clear();
        { var R = "removed " + n; if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.RemovePieces: returns " + R + " (line 243)"); return R; }
    }

    /// Whether the nearest living creature of that prefab lost health in the given range

    [TestHook("GunPowdered.creatureLostBetween")]
    private static bool CreatureLostBetween(string prefab, double min, double max)
    {
        var p = Player.m_localPlayer;
        Character target = null;
        // Only creatures closer than 40 m to the player are considered. With no player, every
        // distance is 0, so the first living match is kept.
        var bestDistance = 40f;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || Utils.GetPrefabName(c.gameObject) != prefab) { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.CreatureLostBetween: skips to the next item (continue) because c == null || c.IsDead() || Utils.GetPrefabName(c.gameObject) != prefab (line 258)"); continue; }
            var d = p != null ? Vector3.Distance(p.transform.position, c.transform.position) : 0f;
            if (d < bestDistance) { target = c; bestDistance = d; }
        }
        if (target == null) { ModLog.Info("DynamiteTestHooks: no living " + prefab); return false; }
        // Lost health is maximum minus current. The range check includes both ends, so a loss of
        // 20 passes for a min of 20 and a max of 30.
        var lost = target.GetMaxHealth() - target.GetHealth();
        ModLog.Info("DynamiteTestHooks: " + prefab + " lost " + lost.ToString("0.0") + " of " + target.GetMaxHealth().ToString("0"));
        return lost >= min && lost <= max;
    }

    /// Takes out what the attacks placed, so a test leaves a clean camp

    [TestHook("GunPowdered.dynamiteRemoveSticks")]
    private static string RemoveSticks()
    {
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.RemoveSticks()");
        var p = Player.m_localPlayer;
        var n = 0;
        foreach (var c in Object.FindObjectsByType<DynamiteCharge>(FindObjectsSortMode.None))
        {
            // Only sticks within 30 m of the player are removed. With no player, all sticks are
            // removed.
            if (p != null && Vector3.Distance(c.transform.position, p.transform.position) > 30) { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.RemoveSticks: skips to the next item (continue) because p != null && Vector3.Distance(c.transform.position, p.transform.position) > 30f (line 277)"); continue; }
            var view = c.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
            else Object.Destroy(c.gameObject);
            n++;
        }
        { var R = "removed " + n; if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.RemoveSticks: returns " + R + " (line 282)"); return R; }
    }

    /// What the player holds in the right hand, and whether it carries a model

    [TestHook("GunPowdered.rightHand")]
    private static string RightHand()
    {
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.RightHand()");
        var p = Player.m_localPlayer;
        if (p == null) { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.RightHand: returns \"no player\" because p == null (line 291)"); return "no player"; }
        // The right-hand item is a private Humanoid field read through reflection. The item is
        // named by its drop prefab when it has one, otherwise by its shared name.
        var item = AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(p) as ItemDrop.ItemData;
        var vis = p.GetComponent<VisEquipment>();
        var model = vis != null ? AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance")?.GetValue(vis) as GameObject : null;
        var R = (item == null ? "none" : item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name)
                + ", model " + (model != null);
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.RightHand: returns " + R + " (line 296)");
        return R;
    }

    /// <summary>
    /// Scans every DynamiteCharge and keeps the closest one strictly under 3 m from the given
    /// point. It returns null when none is that close.
    /// </summary>
    private static DynamiteCharge Nearest(Vector3 at)
    {
        if (RuleLog.Due("DynamiteTestHooks.Nearest", 2)) ModLog.Every("DynamiteTestHooks.Nearest", 2, $"DynamiteTestHooks.Nearest(at={at})");
        DynamiteCharge best = null;
        var bestDistance = 3f;
        foreach (var c in Object.FindObjectsByType<DynamiteCharge>(FindObjectsSortMode.None))
        {
            var d = Vector3.Distance(c.transform.position, at);
            if (d < bestDistance)
            {
                best = c;
                bestDistance = d;
            }
        }
        { if (RuleLog.Due("DynamiteTestHooks.Nearest:309", 2)) ModLog.Every("DynamiteTestHooks.Nearest:309", 2, $"DynamiteTestHooks.Nearest: returns {best} (line 309)"); return best; }
    }

    /// Records a mark directly

    internal static string MarkAt(Vector3 at)
    {
        // Sets the mark and the ground height without placing a stick. The ground and terrain
        // hooks then work, but Light still needs a real stick within 3 m.
        _placed = at;
        _ground = Ground(at);
        var R = float.IsNaN(_ground) ? "ground not loaded" : "marked " + _ground.ToString("0.00");
        ModLog.Verbose("DynamiteTestHooks.MarkAt: returns " + R + " (line 311)");
        return R;
    }

    /// <summary>
    /// Returns the ZoneSystem ground height at that point, or NaN when there is no zone system or
    /// no height there. Callers test for NaN instead of a sentinel height.
    /// </summary>
    internal static float Ground(Vector3 at)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"DynamiteTestHooks.Ground(at={at})");
        var R = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var h) ? h : float.NaN;
        if (RuleLog.IsOn()) ModLog.Verbose("DynamiteTestHooks.Ground: returns " + R + " (line 316)");
        return R;
    }

    /// <summary>
    /// Starts as NaN, so HoleAtLeast and GroundBack refuse to compare until a mark is recorded.
    /// </summary>
    private static float _ground = float.NaN;

    /// <summary>
    /// Pieces spawned by PlacePieceNear. Entries can turn null once a blast destroys them.
    /// </summary>
    private static readonly List<GameObject> Pieces = new();
}
