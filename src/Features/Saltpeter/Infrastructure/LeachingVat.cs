/*
 * The base batch station does the running; this class hands it one shared, static config and two
 * hooks. FindParts caches four child objects once, and ShowState switches them on and off from the
 * run state, the held amounts and the ready output. The config's lambdas read the mod settings
 * each time they are called, so the batch size, the output and the batch time follow the current
 * settings.
 */
using UnityEngine;

namespace GunPowdered.Features.Saltpeter.Infrastructure;

/// <summary>
/// The leaching vat: a batch station that turns bat guano and water into saltpeter,
/// burning wood. Its parts show the state: the fire while a batch runs, the liquid
/// and the flow while something is in it, the salt while there is saltpeter to collect.
/// </summary>
internal sealed class LeachingVat : Integrations.Valheim.BatchStation
{
    private const string WoodSharedName = "$item_wood";

    private GameObject _fire;
    private GameObject _liquid;
    private GameObject _flow;
    private GameObject _salt;

    protected override Integrations.Valheim.BatchStationConfig Config => Settings;

    /// <summary>
    /// Each part is looked up by its child name; a null field means that part was not found, as the
    /// log line reports.
    /// </summary>
    protected override void FindParts()
    {
        _fire = Part("cauldron_fire");
        _liquid = Part("cauldron_liquid");
        _flow = Part("leach_flow");
        _salt = Part("cauldron_salt");
        if (Core.RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose($"{nameof(LeachingVat)}.{nameof(FindParts)}: fire {_fire != null}, liquid {_liquid != null}, flow {_flow != null}, salt {_salt != null}");
    }

    protected override void ShowState(bool running, Core.BatchAmounts held, int ready)
    {
        // Only guano (First) or water (Second) makes the vat look wet; wood alone does not. For
        // example, with 0/0/4 held and no run, the liquid and flow stay off.
        var wet = running || held.First > 0 || held.Second > 0;
        Integrations.Valheim.BatchStation.SetActive(_fire, running);
        Integrations.Valheim.BatchStation.SetActive(_liquid, wet);
        Integrations.Valheim.BatchStation.SetActive(_flow, wet);
        // The salt shows while at least one unit of output waits to be collected.
        Integrations.Valheim.BatchStation.SetActive(_salt, ready > 0);
        if (Core.RuleLog.Due($"{nameof(LeachingVat)}.{nameof(ShowState)}", 2.0)) KydlCore.Common.ModLog.Every($"{nameof(LeachingVat)}.{nameof(ShowState)}", 2.0, $"{nameof(LeachingVat)}.{nameof(ShowState)}(running={running}, held={Core.BatchStationRules.Text(held)}, ready={ready}): wet {wet}");
    }

    /// <summary>
    /// The input names, the prefabs and the Unit amounts are all in the same order: guano, water,
    /// wood. This order matches the First, Second and Third keys.
    /// </summary>
    private static readonly Integrations.Valheim.BatchStationConfig Settings = new()
    {
        Label = "leaching station",
        HoverName = Core.ItemCatalog.LeachingVat.Name,
        StationKey = "GP_LeachingVat",
        Spec = Features.Saltpeter.Domain.LeachingUpgradeRules.Spec,
        RunVerb = "Leaching",
        RunningMessage = "The saltpeter is forming",
        KeyState = "gp_vat_state", KeyFirst = "gp_vat_guano", KeySecond = "gp_vat_water", KeyThird = "gp_vat_fuel",
        KeyStart = "gp_vat_start", KeyMinutes = "gp_vat_minutes", KeyUnits = "gp_vat_units", KeyOut = "gp_vat_out", KeyReady = "gp_vat_ready",
        RpcAdd = "GP_VatAdd", RpcCollect = "GP_VatCollect", RpcCollected = "GP_VatCollected",
        InputSharedNames = new[] { Core.ItemCatalog.BatGuano.Name, Core.ItemCatalog.Water.Name, WoodSharedName },
        InputPrefabs = new[] { "GP_BatGuano", "GP_Water", "Wood" },
        HeldInputSharedName = WoodSharedName,
        OutputPrefab = "GP_Saltpeter",
        OutputName = Core.ItemCatalog.Saltpeter.Name,
        Unit = () => new Core.BatchAmounts(Configuration.ModSettings.VatGuano.Value, Configuration.ModSettings.VatWater.Value, Configuration.ModSettings.VatFuel.Value),
        OutputPerUnit = () => Configuration.ModSettings.VatSaltpeter.Value,
        MinutesAt = step => Features.Saltpeter.Domain.LeachingUpgradeRules.Minutes(step, Configuration.ModSettings.VatBaseMinutes.Value, Configuration.ModSettings.VatMinutesPerStep.Value),
        FeatureOn = () => Configuration.ModSettings.FeatureOn(Configuration.ModSettings.EnableSaltpeter),
    };
}
