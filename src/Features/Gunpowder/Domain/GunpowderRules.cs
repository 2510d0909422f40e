using System;
using GunPowdered.Core;

namespace GunPowdered.Features.Gunpowder.Domain
{
    /// <summary>
    ///     What the powder mill does with its materials, with no Valheim or Unity types.
    /// </summary>
    internal static class GunpowderRules
    {
        /// <summary>Default amounts per batch and yield of the mill.</summary>
        internal const int DefaultSaltpeter = 3;
        internal const int DefaultCharcoal = 1;
        internal const int DefaultSulfur = 1;
        internal const int DefaultYield = 5;

        /// <summary>How fast the arm and the stones turn while grinding, in degrees a second.</summary>
        internal const float TurnDegreesPerSecond = 40f;

        /// <summary>
        ///     Batches that fit in a pile. The rarest material decides. An amount per batch below one
        ///     gives no batches.
        /// </summary>
        internal static int Batches(int saltpeter, int charcoal, int sulfur, int saltpeterPer, int charcoalPer, int sulfurPer)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("GunpowderRules.Batches(saltpeter=" + RuleLog.Shown(saltpeter) + ", charcoal=" + RuleLog.Shown(charcoal) + ", sulfur=" + RuleLog.Shown(sulfur) + ", saltpeterPer=" + RuleLog.Shown(saltpeterPer) + ", charcoalPer=" + RuleLog.Shown(charcoalPer) + ", sulfurPer=" + RuleLog.Shown(sulfurPer) + ")");
            // An amount per batch below one gives zero batches. This also keeps the divisions
            // below from dividing by zero.
            if (saltpeterPer < 1 || charcoalPer < 1 || sulfurPer < 1)
                return 0;

            // Integer division rounds down, and the smallest count wins. For example, 10
            // saltpeter, 4 charcoal and 2 sulfur at 3/1/1 give min(3, 4, 2) = 2. Negative piles
            // give 0, never a negative count.
            int batches = Math.Max(0, Math.Min(saltpeter / saltpeterPer, Math.Min(charcoal / charcoalPer, sulfur / sulfurPer)));
            if (RuleLog.IsOn()) RuleLog.Verbose("GunpowderRules.Batches: returns " + batches + " (line 19)");
            return batches;
        }

        /// <summary>Whole pieces a run of <paramref name="batches" /> makes; zero when there is nothing to make them from.</summary>
        internal static int Output(int batches, int yieldPerBatch)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("GunpowderRules.Output(batches=" + RuleLog.Shown(batches) + ", yieldPerBatch=" + RuleLog.Shown(yieldPerBatch) + ")");
            // For example, 2 batches at the default yield of 5 make 10. A batch count or yield
            // below one makes nothing.
            return batches >= 1 && yieldPerBatch >= 1 ? batches * yieldPerBatch : 0;
        }
    }

    /// <summary>
    ///     The powder mill's upgrade step from the kinds of upgrade pieces in range, and how long a batch
    ///     takes at each step.
    /// </summary>
    internal static class MillUpgradeRules
    {
        internal const int MaxStep = 3;
        internal const double DefaultBaseMinutes = 10.0;
        internal const double DefaultMinutesPerStep = 2.5;

        /// <summary>
        /// Spec is used by Step, Minutes and the mill's config alike, so a change here affects all
        /// three.
        /// </summary>
        internal static readonly global::GunPowdered.Core.BatchStationSpec Spec = new global::GunPowdered.Core.BatchStationSpec(MaxStep,
            "Saltpeter", "Charcoal", "Sulfur");

        internal static int Step(global::System.Collections.Generic.IEnumerable<string> kindsInRange)
        {
            return global::GunPowdered.Core.BatchStationRules.Step(Spec, kindsInRange);
        }

        /// <summary>
        /// Defaults are 10 base minutes and 2.5 per step. The timing formula lives in
        /// BatchStationRules.
        /// </summary>
        internal static double Minutes(int step, double baseMinutes, double minutesPerStep)
        {
            return global::GunPowdered.Core.BatchStationRules.Minutes(Spec, step, baseMinutes, minutesPerStep);
        }
    }
}
