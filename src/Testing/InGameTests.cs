/*
 * Runs a set of self-checks against the loaded mod and the running game world, each returning one
 * line of text that starts with PASS, FAIL or SKIP. The Startup checks look at the bound config,
 * the feature registry of the installer, whether the core library plugin is present in BepInEx,
 * and the asset bundle. The World checks read prefabs from ZNetScene, the grenade's attack and
 * blast settings, the Powder Mill's components and the local player, so they only give useful
 * results once a world scene exists. When RuleLog is on, each method also writes a verbose trace
 * of its decisions; the summary ModLog.Verbose calls are written regardless.
 */
namespace GunPowdered.Testing;

using System;
using System.Text;
using BepInEx.Bootstrap;
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Gunpowder.Infrastructure;
using KydlCore.Common;
using UnityEngine;

internal static class InGameTests
{
    /// <summary>
    /// An unbound EnableMod entry is reported as FAIL. A mod switched off in the config yields SKIP
    /// rather than FAIL, so a deliberately disabled mod is not reported as broken.
    /// </summary>
    private static string Startup_ConfigBound()
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose("InGameTests.Startup_ConfigBound()");
        }
        if (ModSettings.EnableMod == null)
        {
            return "FAIL: ModSettings.Bind did not run (EnableMod is null)";
        }
        string result = ModSettings.On ? "PASS: EnableMod on" : "SKIP: EnableMod is off in the config";
        if (RuleLog.IsOn())
        {
            ModLog.Verbose("InGameTests.Startup_ConfigBound: returns " + result + " (line 23)");
        }
        return result;
    }

    /// <summary>
    /// Counts every registered feature and how many of them the registry reports as running. Only
    /// an empty registry fails; registered but stopped features still pass, with the shortfall
    /// visible in the text. For example, 3 registered and 2 running gives "PASS: 3 feature(s), 2
    /// running".
    /// </summary>
    private static string Startup_FeaturesInstalled()
    {
        ModInstaller inst = ModInstaller.Current;
        if (inst == null)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("InGameTests.Startup_FeaturesInstalled: returns \"FAIL: ModInstaller.Install did not run\" because inst == null (line 30)");
            }
            return "FAIL: ModInstaller.Install did not run";
        }

        int running = 0;
        foreach (KydlCore.Core.IFeature f in inst.Features.All)
        {
            if (inst.Features.IsRunning(f.Id))
            {
                running++;
            }
        }
        ModLog.Verbose("InGameTests: Startup_FeaturesInstalled " + inst.Features.Count + " feature(s), " + running + " running");

        if (inst.Features.Count <= 0)
        {
            return "FAIL: no feature registered";
        }
        return "PASS: " + inst.Features.Count + " feature(s), " + running + " running";
    }

    /// <summary>
    /// Looks the core library up by its exact plugin GUID in the BepInEx Chainloader.PluginInfos
    /// dictionary, so a different GUID string counts as not loaded.
    /// </summary>
    private static string Startup_CoreLoaded()
    {
        bool loaded = Chainloader.PluginInfos.ContainsKey("com.velvemex.KydlCore");
        ModLog.Verbose("InGameTests: Startup_CoreLoaded " + loaded);
        return loaded ? "PASS: com.velvemex.KydlCore is loaded" : "FAIL: com.velvemex.KydlCore is not loaded (this mod requires it)";
    }

    /// <summary>
    /// A null bundle fails outright. Otherwise only the number of asset names is checked, not which
    /// assets they are. The threshold of 22 is the figure given in the message (11 prefabs plus 11
    /// icons), so 21 assets fails and 22 or more passes.
    /// </summary>
    private static string Startup_BundleLoaded()
    {
        AssetBundle b = Plugin.Bundle;
        if (b == null)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("InGameTests.Startup_BundleLoaded: returns \"FAIL: Plugin.Bundle is null, the mod runs on placeholder looks\" because b == null (line 49)");
            }
            return "FAIL: Plugin.Bundle is null, the mod runs on placeholder looks";
        }
        int n = b.GetAllAssetNames().Length;
        ModLog.Verbose("InGameTests: Startup_BundleLoaded " + n + " assets");
        if (n < 22)
        {
            return "FAIL: bundle has " + n + " assets, expected at least 22 (11 prefabs + 11 icons)";
        }
        return "PASS: bundle has " + n + " assets";
    }

    /// <summary>
    /// Walks every catalog item and checks its prefab, world model, renderers, materials, meshes
    /// and icon. Problems are collected into one FAIL message rather than stopping at the first
    /// one. A missing prefab, model or renderer skips the remaining checks for that item. Shader,
    /// mesh and icon problems are recorded, but the item is still counted in good, so good is only
    /// reported when there are no problems at all.
    /// </summary>
    private static string World_BundleModels()
    {
        StringBuilder problems = new StringBuilder();
        int good = 0;

        foreach (ItemSpec spec in ItemCatalog.All)
        {
            GameObject go = KyPrefabs.Get(spec.Id);
            if (go == null)
            {
                problems.Append(spec.Id).Append(" missing; ");
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("InGameTests.World_BundleModels: skips to the next item (continue) because go == null (line 63)");
                }
                continue;
            }
            Transform model = WorldModel(go.transform);
            if (model == null)
            {
                problems.Append(spec.Id).Append(" no gp_model; ");
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("InGameTests.World_BundleModels: skips to the next item (continue) because model == null (line 65)");
                }
                continue;
            }
            // includeInactive is true, so renderers on disabled children are found and checked
            // too.
            Renderer[] rends = model.GetComponentsInChildren<Renderer>(true);
            if (rends.Length == 0)
            {
                problems.Append(spec.Id).Append(" no renderer; ");
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("InGameTests.World_BundleModels: skips to the next item (continue) because rends.Length == 0 (line 67)");
                }
                continue;
            }
            foreach (Renderer rend in rends)
            {
                foreach (Material mat in rend.sharedMaterials)
                {
                    // Flags a null material, a missing shader, or Unity's InternalErrorShader,
                    // which Unity puts in place of a shader it cannot use. Each bad slot adds its
                    // own entry, so one renderer can be listed more than once.
                    if (mat == null || mat.shader == null || mat.shader.name.Contains("InternalErrorShader"))
                    {
                        problems.Append(spec.Id).Append('/').Append(rend.name).Append(" bad shader; ");
                    }
                }
            }
            MeshFilter[] mfs = model.GetComponentsInChildren<MeshFilter>(true);
            foreach (MeshFilter mf in mfs)
            {
                // Only meshes that exist but are not readable are flagged. A MeshFilter with no
                // mesh passes this check.
                if (mf.sharedMesh != null && !mf.sharedMesh.isReadable)
                {
                    problems.Append(spec.Id).Append('/').Append(mf.name).Append(" mesh not readable; ");
                }
            }
            ItemDrop drop = go.GetComponent<ItemDrop>();
            // Prefabs without an ItemDrop skip the icon check. For the rest, an empty or null icon
            // array or a null first icon counts as missing; later icons are not inspected.
            if (drop != null && (drop.m_itemData.m_shared.m_icons == null
                || drop.m_itemData.m_shared.m_icons.Length == 0
                || drop.m_itemData.m_shared.m_icons[0] == null))
            {
                problems.Append(spec.Id).Append(" no icon; ");
            }
            good++;
        }

        ModLog.Verbose("InGameTests: World_BundleModels " + good + " of " + ItemCatalog.All.Count + " ok");
        if (problems.Length != 0)
        {
            return "FAIL: " + problems;
        }
        return "PASS: " + good + " prefabs use the bundle model";
    }

    /// <summary>
    /// Finds the world model in two steps. First it looks for a direct child named gp_model, then
    /// for gp_model one level below each direct child. The first match in child order wins, deeper
    /// nesting is never searched, and the method returns null when nothing matches.
    /// </summary>
    private static Transform WorldModel(Transform root)
    {
        Transform direct = root.Find("gp_model");
        if (direct != null)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("InGameTests.WorldModel: returns " + direct + " because direct != null (line 87)");
            }
            return direct;
        }

        foreach (Transform child in root)
        {
            // The attach child holds the in-hand model that World_GrenadeReady looks for. It is
            // skipped so that a gp_model found only there does not count as the world model.
            if (child.name == "attach")
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("InGameTests.WorldModel: skips to the next item (continue) because child.name == \"attach\" (line 90)");
                }
                continue;
            }
            Transform m = child.Find("gp_model");
            if (m != null)
            {
                ModLog.Verbose("InGameTests: " + root.name + " carries its model under " + child.name);
                return m;
            }
        }
        if (RuleLog.IsOn())
        {
            ModLog.Verbose("InGameTests.WorldModel: returns null (line 98)");
        }
        return null;
    }

    /// <summary>
    /// Every name from GunPowderedApi.AllPrefabs must resolve in ZNetScene. With no scene instance,
    /// every name is listed as missing. An empty name list passes as "all 0".
    /// </summary>
    private static string World_ApiPrefabs()
    {
        StringBuilder missing = new StringBuilder();
        foreach (string name in GunPowderedApi.AllPrefabs)
        {
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(name) == null)
            {
                missing.Append(name).Append(' ');
            }
        }
        int total = GunPowderedApi.AllPrefabs.Count;
        ModLog.Verbose("InGameTests: World_ApiPrefabs " + total + " names, missing: " + (missing.Length == 0 ? "none" : missing.ToString()));
        if (missing.Length != 0)
        {
            return "FAIL: not registered: " + missing;
        }
        return "PASS: all " + total + " API prefab names exist (API version 1)";
    }

    /// <summary>
    /// The mill prefab must carry both the PowderMill and the PowderMillSpin components. Having a
    /// CraftingStation is itself a failure, so a prefab with all three parts still fails.
    /// </summary>
    private static string World_PowderMillAutomatic()
    {
        GameObject mill = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab("GP_PowderMill")
            : null;
        if (mill == null)
        {
            ModLog.Verbose("InGameTests: World_PowderMillAutomatic prefab missing");
            return "FAIL: GP_PowderMill is not registered";
        }
        bool grinds = mill.GetComponent<PowderMill>() != null;
        bool turns = mill.GetComponent<PowderMillSpin>() != null;
        bool hasStation = mill.GetComponent<CraftingStation>() != null;
        ModLog.Verbose("InGameTests: World_PowderMillAutomatic mill " + grinds + ", arm " + turns + ", crafting station " + hasStation);
        if (!(grinds && turns))
        {
            return "FAIL: the Powder Mill lacks its automatic parts (mill " + grinds + ", arm " + turns + ")";
        }

        string result = hasStation
            ? "FAIL: the Powder Mill still has a crafting station"
            : "PASS: the Powder Mill grinds by itself (no crafting station)";
        if (RuleLog.IsOn())
        {
            ModLog.Verbose("InGameTests.World_PowderMillAutomatic: returns " + result + " (line 123)");
        }
        return result;
    }

    /// <summary>
    /// Fetches the item, projectile and explosion prefabs and logs their key values before any
    /// check, so the diagnostics appear even when the method fails. The checks then run in a fixed
    /// order and the first one that fails decides the returned message.
    /// </summary>
    private static string World_GrenadeReady()
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject item = scene != null ? scene.GetPrefab("GP_SpikedGrenade") : null;
        GameObject flight = scene != null ? scene.GetPrefab("GP_SpikedGrenade_projectile") : null;
        GameObject blast = scene != null ? scene.GetPrefab("GP_SpikedGrenade_explosion") : null;
        Attack attack = item != null ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack : null;
        Aoe aoe = blast != null ? blast.GetComponent<Aoe>() : null;
        Transform attach = item != null ? item.transform.Find("attach") : null;
        ModLog.Verbose("InGameTests: World_GrenadeReady item " + (item != null) + ", flight " + (flight != null) + ", blast " + (blast != null)
            + (attack != null ? ", accuracy " + attack.m_projectileAccuracy + "/" + attack.m_projectileAccuracyMin + ", projectile "
               + (attack.m_attackProjectile != null ? attack.m_attackProjectile.name : "none") : "")
            + (aoe != null ? ", blast hits props " + aoe.m_hitProps + ", radius " + aoe.m_radius : ""));
        if (item == null || flight == null || blast == null)
        {
            string msg = "FAIL: missing prefab - item " + (item != null) + ", flight " + (flight != null) + ", blast " + (blast != null);
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("InGameTests.World_GrenadeReady: returns " + msg + " because item == null || flight == null || blast == null (line 140)");
            }
            return msg;
        }
        // This is a reference comparison, so the attack must point to the exact prefab registered
        // under the projectile name, not a copy with the same name.
        if (attack.m_attackProjectile != flight)
        {
            string msg = "FAIL: the grenade throws " + (attack.m_attackProjectile != null ? attack.m_attackProjectile.name : "nothing") + ", not its own flight";
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("InGameTests.World_GrenadeReady: returns " + msg + " because attack.m_attackProjectile != flight (line 141)");
            }
            return msg;
        }
        // Any accuracy value above zero, or random velocity being on, counts as spread.
        if (attack.m_projectileAccuracy > 0 || attack.m_projectileAccuracyMin > 0 || attack.m_randomVelocity)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("InGameTests.World_GrenadeReady: returns \"FAIL: the throw has random spread, it would not follow the arc\" because attack.m_projectileAccuracy > 0f || attack.m_projectileAccuracyMin > 0f || attack.m_randomVelocity (line 142)");
            }
            return "FAIL: the throw has random spread, it would not follow the arc";
        }
        // The blast must hit props and must not hit terrain. The message names the first failing
        // reason, checked in the order: no Aoe, props not hit, terrain hit.
        if (aoe == null || !aoe.m_hitProps || aoe.m_hitTerrain)
        {
            string msg = "FAIL: the blast " + (aoe == null ? "has no Aoe" : !aoe.m_hitProps ? "spares buildings (D-100: it must damage them)" : "changes the terrain");
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("InGameTests.World_GrenadeReady: returns " + msg + " because aoe == null || !aoe.m_hitProps || aoe.m_hitTerrain (line 143)");
            }
            return msg;
        }
        // Recoil must be strictly positive; a value of zero fails.
        if (attack.m_recoilPushback <= 0)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("InGameTests.World_GrenadeReady: returns \"FAIL: the throw has no recoil (D-045: every weapon has some)\" because attack.m_recoilPushback <= 0f (line 144)");
            }
            return "FAIL: the throw has no recoil (D-045: every weapon has some)";
        }
        // The hand model is accepted only as a gp_model that is a direct child of attach.
        if (attach == null || attach.Find("gp_model") == null)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("InGameTests.World_GrenadeReady: returns \"FAIL: no clay pot in the hand model (attach)\" because attach == null || attach.Find(\"gp_model\") == null (line 145)");
            }
            return "FAIL: no clay pot in the hand model (attach)";
        }
        string result = "PASS: grenade, flight and blast ready (radius " + aoe.m_radius + " m, speed " + attack.m_projectileVel
            + " m/s, no spread, recoil " + attack.m_recoilPushback + ", buildings hit)";
        if (RuleLog.IsOn())
        {
            ModLog.Verbose("InGameTests.World_GrenadeReady: returns " + result + " (line 146)");
        }
        return result;
    }

    /// <summary>
    /// Reads Player.m_localPlayer once. The failure text assumes the caller runs this check five
    /// seconds after the world loads; the method itself does not wait.
    /// </summary>
    private static string World_PlayerPresent()
    {
        Player p = Player.m_localPlayer;
        ModLog.Verbose("InGameTests: World_PlayerPresent player " + (p != null ? p.GetPlayerName() : "null"));
        if (p == null)
        {
            return "FAIL: no local player 5 s after the world loaded";
        }
        return "PASS: " + p.GetPlayerName() + " at " + p.transform.position.ToString("F1");
    }
}
