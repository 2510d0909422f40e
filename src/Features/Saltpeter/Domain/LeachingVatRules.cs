using System;

namespace GunPowdered.Features.Saltpeter.Domain;

/// <summary>
/// The leaching vat's pure rules: saltpeter made by leaching bat guano with water in
/// batches fired with wood. Unit-testable without Valheim or Unity.
/// </summary>
internal static class LeachingVatRules
{
    /// <summary>
    /// Defaults: ten guano and ten water make five saltpeter per batch, fired with four wood.
    /// </summary>
    internal const int DefaultGuanoPerBatch = 10;
    internal const int DefaultWaterPerBatch = 10;
    internal const int DefaultSaltpeterPerBatch = 5;
    /// <summary>
    /// 1800 game seconds per day. With half a day and a start of 1000, ReadyAt gives 1900.
    /// </summary>
    internal const double DefaultDayLengthSeconds = 1800;
    internal const int DefaultFuelPerBatch = 4;

    /// <summary>Whether a new run may start: the barrel is loaded and there is wood enough for one batch.</summary>
    internal static bool CanStart(bool barrelLoaded, int fuel, int fuelPerBatch)
    {
        if (Core.RuleLog.Due($"{nameof(LeachingVatRules)}.{nameof(CanStart)}", 2.0)) Core.RuleLog.Every($"{nameof(LeachingVatRules)}.{nameof(CanStart)}", 2.0, $"{nameof(LeachingVatRules)}.{nameof(CanStart)}(barrelLoaded={Core.RuleLog.Shown(barrelLoaded)}, fuel={Core.RuleLog.Shown(fuel)}, fuelPerBatch={Core.RuleLog.Shown(fuelPerBatch)})");
        // A per-batch wood of zero or less never lets a run start. Wood exactly equal to the
        // per-batch amount is enough.
        return barrelLoaded && fuelPerBatch >= 1 && fuel >= fuelPerBatch;
    }

    /// <summary>Which input an add takes: bat guano, water or wood while it is still needed; anything else is <see cref="Feed.Refused"/>.</summary>
    internal static Feed Accept(string prefab, VatAmounts have, VatAmounts need)
    {
        if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"{nameof(VatAmounts)}.{nameof(Accept)}(prefab={Core.RuleLog.Shown(prefab)}, have={Core.RuleLog.Shown(have)}, need={Core.RuleLog.Shown(need)})");
        // Null and empty prefab names are refused before the switch.
        if (string.IsNullOrEmpty(prefab)) { return Feed.Refused; }
        switch (prefab)
        {
            // The test is strict: a kind is taken only while it is below its need. Once it reaches
            // the need, more of it is refused.
            case "GP_BatGuano": { var _derived_value = have.Guano < need.Guano ? Feed.Guano : Feed.Refused; if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"{nameof(VatAmounts)}.{nameof(Accept)}: returns {_derived_value} because prefab == \"GP_BatGuano\" (line 48)"); return _derived_value; }
            case "GP_Water": { var _derived_value = have.Water < need.Water ? Feed.Water : Feed.Refused; if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"{nameof(VatAmounts)}.{nameof(Accept)}: returns {_derived_value} because prefab == \"GP_Water\" (line 49)"); return _derived_value; }
            // Wood is matched by the game's own prefab name, not a GP_ one.
            case "Wood": { var _derived_value = have.Fuel < need.Fuel ? Feed.Wood : Feed.Refused; if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"{nameof(VatAmounts)}.{nameof(Accept)}: returns {_derived_value} because prefab == \"Wood\" (line 50)"); return _derived_value; }
            default: { var _derived_value = Feed.Refused; if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"{nameof(VatAmounts)}.{nameof(Accept)}: returns {_derived_value} (line 51)"); return _derived_value; }
        }
    }

    /// <summary>Whether the barrel holds the guano and water a batch needs.</summary>
    internal static bool BarrelFull(int guano, int water, int guanoNeed, int waterNeed) => guanoNeed > 0 && waterNeed > 0 && guano >= guanoNeed && water >= waterNeed;

    /// <summary>Batches the barrel content could pay for: bat guano and water limited, the leftovers stay; 0 while either per-batch is missing.</summary>
    internal static int Batches(int guano, int water, int guanoPerBatch, int waterPerBatch)
    {
        if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"{nameof(VatAmounts)}.{nameof(Batches)}(guano={Core.RuleLog.Shown(guano)}, water={Core.RuleLog.Shown(water)}, guanoPerBatch={Core.RuleLog.Shown(guanoPerBatch)}, waterPerBatch={Core.RuleLog.Shown(waterPerBatch)})");
        // Per-batch amounts below one answer 0 here, which also keeps the divisions below from
        // dividing by zero.
        if (guanoPerBatch < 1 || waterPerBatch < 1) { return 0; }
        // Integer division drops partial batches: 25 guano and 12 water at 10 each give min(2, 1)
        // = 1. Negative holdings give 0.
        var _derived_value = Math.Max(0, Math.Min(guano / guanoPerBatch, water / waterPerBatch));
        if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"{nameof(VatAmounts)}.{nameof(Batches)}: returns {_derived_value} (line 63)");
        return _derived_value;
    }

    internal static int Saltpeter(int batches, int saltpeterPerBatch)
    {
        if (Core.RuleLog.Due($"{nameof(VatAmounts)}.{nameof(Saltpeter)}", 2.0)) Core.RuleLog.Every($"{nameof(VatAmounts)}.{nameof(Saltpeter)}", 2.0, $"{nameof(VatAmounts)}.{nameof(Saltpeter)}(batches={Core.RuleLog.Shown(batches)}, saltpeterPerBatch={Core.RuleLog.Shown(saltpeterPerBatch)})");
        // Three batches at five per batch give 15; a count or yield below one gives 0.
        return batches >= 1 && saltpeterPerBatch >= 1 ? batches * saltpeterPerBatch : 0;
    }

    /// <summary>
    /// The game-seconds timestamp a batch run is due at: the start plus
    /// <paramref name="days"/> days of <paramref name="dayLengthSeconds"/> each.
    /// </summary>
    internal static double ReadyAt(double startSeconds, double dayLengthSeconds, double days)
    {
        if (Core.RuleLog.Due($"{nameof(VatAmounts)}.{nameof(ReadyAt)}", 2.0)) Core.RuleLog.Every($"{nameof(VatAmounts)}.{nameof(ReadyAt)}", 2.0, $"{nameof(VatAmounts)}.{nameof(ReadyAt)}(startSeconds={Core.RuleLog.Shown(startSeconds)}, dayLengthSeconds={Core.RuleLog.Shown(dayLengthSeconds)}, days={Core.RuleLog.Shown(days)})");
        // days may be fractional: a start of 1000 with 0.5 days of 1800 s is due at 1900.
        return startSeconds + (days * dayLengthSeconds);
    }

    internal static bool IsReady(double startSeconds, double nowSeconds, double dayLengthSeconds, double days)
    {
        if (Core.RuleLog.Due($"{nameof(VatAmounts)}.{nameof(IsReady)}", 2.0)) Core.RuleLog.Every($"{nameof(VatAmounts)}.{nameof(IsReady)}", 2.0, $"{nameof(VatAmounts)}.{nameof(IsReady)}(startSeconds={Core.RuleLog.Shown(startSeconds)}, nowSeconds={Core.RuleLog.Shown(nowSeconds)}, dayLengthSeconds={Core.RuleLog.Shown(dayLengthSeconds)}, days={Core.RuleLog.Shown(days)})");
        // Reaching the due time exactly counts as ready.
        return nowSeconds >= ReadyAt(startSeconds, dayLengthSeconds, days);
    }

    internal static double SecondsLeft(double startSeconds, double nowSeconds, double dayLengthSeconds, double days)
    {
        if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"{nameof(VatAmounts)}.{nameof(SecondsLeft)}(startSeconds={Core.RuleLog.Shown(startSeconds)}, nowSeconds={Core.RuleLog.Shown(nowSeconds)}, dayLengthSeconds={Core.RuleLog.Shown(dayLengthSeconds)}, days={Core.RuleLog.Shown(days)})");
        var raw = ReadyAt(startSeconds, dayLengthSeconds, days) - nowSeconds;
        // Once the run is past due this stays at 0 and never goes negative.
        var _derived_value = Math.Max(0.0, raw);
        if (Core.RuleLog.Due($"{nameof(VatAmounts)}.{nameof(SecondsLeft)}:92", 2.0)) Core.RuleLog.Every($"{nameof(VatAmounts)}.{nameof(SecondsLeft)}:92", 2.0, $"{nameof(VatAmounts)}.{nameof(SecondsLeft)}: returns {_derived_value} (line 92)");
        return _derived_value;
    }

    // The station's state: idle, burning while a batch runs, done until collected.
    internal const int StateIdle = 0;
    /// <summary>
    /// LeachingUpgradeRules.StartsNow checks only StateIdle, so burning and done both count as not
    /// idle there.
    /// </summary>
    internal const int StateBurning = 1;
    internal const int StateDone = 2;

    /// <summary>The bat guano, water and wood of the leaching vat, as named fields.</summary>
    internal readonly struct VatAmounts
    {
        /// <summary>
        /// The fields run guano, water, fuel, the order LeachingUpgradeRules maps to First, Second
        /// and Third.
        /// </summary>
        internal VatAmounts(int guano, int water, int fuel)
        {
            Guano = guano;
            Water = water;
            Fuel = fuel;
        }

        internal int Guano { get; }
        internal int Water { get; }
        internal int Fuel { get; }
    }

    /// <summary>
    /// Refused comes first, so a default Feed is a refusal.
    /// </summary>
    internal enum Feed { Refused, Guano, Water, Wood }
}
