using System.Collections.Generic;

namespace GunPowdered.Features.Saltpeter.Domain;

/// <summary>
/// The leaching vat's upgrade ladder: the vat's amounts mapped onto the generic
/// batch station rules (<see cref="Core.BatchStationRules"/>) over this station's
/// <see cref="Spec"/> — bat guano, water and wood, up to <see cref="MaxStep"/> rungs.
/// </summary>
internal static class LeachingUpgradeRules
{
    /// <summary>
    /// This value is passed into Spec, which is how the shared rules learn the top rung.
    /// </summary>
    internal const int MaxStep = 5;

    /// <summary>
    /// The default batch time: 30 minutes on the first rung, 5 minutes more per rung,
    /// never below one minute.
    /// </summary>
    internal const double DefaultBaseMinutes = 30;
    internal const double DefaultMinutesPerStep = 5;
    internal const double MinMinutes = 1;

    /// <summary>
    /// Guano maps to First, water to Second and fuel to Third, the same order as the Spec kinds and
    /// the vat's input arrays. Swapping two here would cross the amounts in every rule below.
    /// </summary>
    internal static Core.BatchAmounts ToBatch(LeachingVatRules.VatAmounts a) => new(a.Guano, a.Water, a.Fuel);
    /// <summary>
    /// This is the inverse of ToBatch, so a round trip returns the same amounts.
    /// </summary>
    internal static LeachingVatRules.VatAmounts ToVat(Core.BatchAmounts a) => new(a.First, a.Second, a.Third);

    /// <summary>The rung reached by the kinds in range, within 0-<see cref="MaxStep"/>.</summary>
    internal static int Step(IEnumerable<string> kindsInRange) => Core.BatchStationRules.Step(Spec, kindsInRange);

    /// <summary>The units per batch at a rung.</summary>
    internal static int UnitsPerBatch(int step) => Core.BatchStationRules.UnitsPerBatch(Spec, step);

    /// <summary>The full batch at a rung.</summary>
    internal static LeachingVatRules.VatAmounts FullBatch(LeachingVatRules.VatAmounts unit, int step) => ToVat(Core.BatchStationRules.FullBatch(Spec, ToBatch(unit), step));

    /// <summary>One fill per use at a rung.</summary>
    internal static LeachingVatRules.VatAmounts FillPerUse(LeachingVatRules.VatAmounts unit, int step) => ToVat(Core.BatchStationRules.FillPerUse(Spec, ToBatch(unit), step));

    /// <summary>What one feed takes from the player.</summary>
    internal static LeachingVatRules.VatAmounts Take(LeachingVatRules.VatAmounts have, LeachingVatRules.VatAmounts full, LeachingVatRules.VatAmounts perUse, LeachingVatRules.VatAmounts player) => ToVat(Core.BatchStationRules.Take(ToBatch(have), ToBatch(full), ToBatch(perUse), ToBatch(player)));

    /// <summary>
    /// The units the held amounts cover at a rung.
    /// </summary>
    internal static int Units(LeachingVatRules.VatAmounts have, LeachingVatRules.VatAmounts unit, int step) => Core.BatchStationRules.Units(Spec, ToBatch(have), ToBatch(unit), step);

    /// <summary>The amounts a number of units uses.</summary>
    internal static LeachingVatRules.VatAmounts Used(LeachingVatRules.VatAmounts unit, int units) => ToVat(Core.BatchStationRules.Used(ToBatch(unit), units));

    /// <summary>
    /// Whether an idle vat starts now with what it holds.
    /// </summary>
    internal static bool StartsNow(int state, LeachingVatRules.VatAmounts have, LeachingVatRules.VatAmounts unit, int step) => Core.BatchStationRules.StartsNow(Spec, state == LeachingVatRules.StateIdle, ToBatch(have), ToBatch(unit), step);

    internal static int Pile(int ready, int runSaltpeter) => Core.BatchStationRules.Pile(ready, runSaltpeter);

    /// <summary>What is still missing before a batch can start.</summary>
    internal static string Missing(LeachingVatRules.VatAmounts have, LeachingVatRules.VatAmounts unit) => Core.BatchStationRules.Missing(Spec, ToBatch(have), ToBatch(unit));

    /// <summary>The batch time of a rung in minutes.</summary>
    internal static double Minutes(int step, double baseMinutes, double minutesPerStep) => Core.BatchStationRules.Minutes(Spec, step, baseMinutes, minutesPerStep);

    /// <summary>Debug form only: guano/water/fuel. Diagnostic output, not user-facing text.</summary>
    internal static string Text(LeachingVatRules.VatAmounts a) => $"{a.Guano}/{a.Water}/{a.Fuel}";

    /// <summary>The station's batch spec: its rungs and its three kinds, guano, water and wood.</summary>
    internal static readonly Core.BatchStationSpec Spec = new(MaxStep, "Bat Guano", "Water", "Wood");
}
