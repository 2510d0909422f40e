using GunPowdered.Core;

namespace GunPowdered.Features.Grenades.Domain
{
    /// How one step of the mouse moves the aim: meters of forward distance and
    /// degrees of sideways angle, each clamped to a range.
    internal readonly struct AimTuning
    {
        /// <summary>
        /// Expects minDistance &lt;= maxDistance. maxSideDegrees bounds both sides, so the side
        /// range is ±maxSideDegrees.
        /// </summary>
        internal AimTuning(float metersPerUnit, float degreesPerUnit, float minDistance, float maxDistance, float maxSideDegrees)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("AimTuning.AimTuning(metersPerUnit=" + RuleLog.Shown(metersPerUnit) + ", degreesPerUnit=" + RuleLog.Shown(degreesPerUnit) + ", minDistance=" + RuleLog.Shown(minDistance) + ", maxDistance=" + RuleLog.Shown(maxDistance) + ", maxSideDegrees=" + RuleLog.Shown(maxSideDegrees) + ")");
            }
            MetersPerUnit = metersPerUnit;
            DegreesPerUnit = degreesPerUnit;
            MinDistance = minDistance;
            MaxDistance = maxDistance;
            MaxSideDegrees = maxSideDegrees;
        }

        internal float MetersPerUnit { get; }
        internal float DegreesPerUnit { get; }
        internal float MinDistance { get; }
        internal float MaxDistance { get; }
        internal float MaxSideDegrees { get; }
    }
}
