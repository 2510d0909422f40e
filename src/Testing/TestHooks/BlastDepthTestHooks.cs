/*
 * Sets off dynamite and grenade effects near the local player and reads back blast, crater, aim
 * and reload state as text. Spawn points lie dz metres along the player's facing. The ground
 * height there comes from DynamiteTestHooks.Ground, and DynamiteTestHooks.MarkAt reads the spot's
 * mark before anything spawns. BlastAbove runs DynamiteSetup.Blast with the stick or pack kind,
 * and GrenadeLand instantiates the landed-grenade prefab. The other hooks only read state from
 * GrenadeSetup, GrenadeFuse, MusketReloader and ModSettings.
 */
using System.Reflection;
using GunPowdered.Configuration;
using GunPowdered.Features.Dynamite.Infrastructure;
using GunPowdered.Features.Grenades.Infrastructure;
using GunPowdered.Features.Musket.Infrastructure;
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

// Dev-only: sets off a charge's explosion at a height relative to the local ground and reports blast,
// grenade, aim and crater state.
internal static class BlastDepthTestHooks
{
    /// <summary>
    /// Looked up once by reflection with both public and non-public instance flags. If the method
    /// is not found, this stays null and FacesAim answers "no player".
    /// </summary>
    static readonly MethodInfo AlwaysRotate = typeof(Player).GetMethod("AlwaysRotateCamera",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    [TestHook("GunPowdered.blastAbove")]
    static string BlastAbove(string kind, double up, double dz)
    {
        var player = Player.m_localPlayer;
        // Any kind other than "pack" falls back to the stick charge.
        var charge = kind == "pack" ? DynamiteSetup.PackKind : DynamiteSetup.StickKind;

        if (player == null || charge.Explosion == null)
        {
            ModLog.Verbose("BlastDepthTestHooks.BlastAbove: returns \"no player or no blast\" because p == null || k.Explosion == null (line 27)"); return "no player or no blast";
        }

        var point = player.transform.position + player.transform.forward * (float)dz;
        var before = DynamiteTestHooks.MarkAt(point);
        var ground = DynamiteTestHooks.Ground(point);

        // A NaN height from Ground stops the hook before any blast, and it returns the mark text
        // that was read beforehand.
        if (float.IsNaN(ground))
        {
            ModLog.Verbose("BlastDepthTestHooks.BlastAbove: returns the mark because the ground is not loaded (line 31)"); return before;
        }

        // The height is relative to the local ground: up 2 on ground at 30.00 puts the blast at y
        // 32.00, and a negative up places it below the surface.
        point.y = ground + (float)up;

        // The count returned by Blast is reported as the number of objects the blast reached.
        int n = DynamiteSetup.Blast(charge, point, player);
        var result = $"blast {n} object(s), {up:0.0} m above ground {ground:0.00}";
        ModLog.Info($"BlastDepthTestHooks: {charge.Name} {result}");
        return result;
    }

    [TestHook("GunPowdered.grenadeLand")]
    static string GrenadeLand(double dz)
    {
        var player = Player.m_localPlayer;

        if (player == null || GrenadeSetup.Landed == null)
        {
            ModLog.Verbose("BlastDepthTestHooks.GrenadeLand: returns \"no player or no landed grenade\" because p == null || GrenadeSetup.Landed == null (line 46)"); return "no player or no landed grenade";
        }

        var point = player.transform.position + player.transform.forward * (float)dz;
        var before = DynamiteTestHooks.MarkAt(point);
        // The grenade is placed 0.05 m above the ground height at that point, with no rotation.
        point.y = DynamiteTestHooks.Ground(point) + 0.05f;
        Object.Instantiate(GrenadeSetup.Landed, point, Quaternion.identity);

        // The returned text carries the mark read before spawning, not any state after the grenade
        // goes off.
        var after = $"grenade landed, {before}";
        ModLog.Info($"BlastDepthTestHooks: {after}");
        return after;
    }

    /// <summary>How many grenade bursts have gone off.</summary>
    [TestHook("GunPowdered.grenadeBursts")]
    static int GrenadeBursts() => GrenadeFuse.Bursts;

    /// <summary>The grenade blast's pickaxe damage and tool tier, and the crater's width and depth.</summary>
    [TestHook("GunPowdered.grenadeBlastStats")]
    static string GrenadeBlastStats()
    {
        var blast = GrenadeSetup.Explosion != null ? GrenadeSetup.Explosion.GetComponent<Aoe>() : null;
        var dig = GrenadeSetup.Crater != null ? GrenadeSetup.Crater.GetComponent<TerrainOp>() : null;

        if (blast == null || dig == null)
        {
            ModLog.Verbose("BlastDepthTestHooks.GrenadeBlastStats: returns \"no blast or no crater\" because blast == null || dig == null (line 67)"); return "no blast or no crater";
        }

        // Crater width is twice the raise radius, and depth is the negated raise delta. For
        // example, a radius of 2 and a delta of -1.5 read as "crater 4.0 x 1.5".
        var result = $"pickaxe {blast.m_damage.m_pickaxe:0} tier {blast.m_toolTier}, " +
                     $"crater {dig.m_settings.m_raiseRadius * 2f:0.0} x {-dig.m_settings.m_raiseDelta:0.0}";
        ModLog.Info($"BlastDepthTestHooks: grenade {result}");
        return result;
    }

    /// <summary>Whether the local player's AlwaysRotateCamera currently returns true.</summary>
    [TestHook("GunPowdered.facesAim")]
    static string FacesAim()
    {
        var player = Player.m_localPlayer;

        if (player == null || AlwaysRotate == null)
        {
            ModLog.Verbose("BlastDepthTestHooks.FacesAim: returns \"no player\" because p == null || AlwaysRotate == null (line 80)"); return "no player";
        }

        // The method takes no arguments, so null is passed, and its boxed result is cast to bool.
        var result = "faces the aim " + (bool)AlwaysRotate.Invoke(player, null);
        ModLog.Info($"BlastDepthTestHooks: {result}");
        return result;
    }

    /// <summary>The musket reloader's last automatic-reload status.</summary>
    [TestHook("GunPowdered.musketAutoReload")]
    static string MusketAutoReload() => MusketReloader.LastAuto;

    /// <summary>Each charge's crater depth setting in one read.</summary>
    [TestHook("GunPowdered.craterDepths")]
    static string CraterDepths() =>
        $"stick {ModSettings.DynamiteCraterDepth.Value:0.0}, pack {ModSettings.PackCraterDepth.Value:0.0}, grenade {ModSettings.GrenadeCraterDepth.Value:0.0}";
}
