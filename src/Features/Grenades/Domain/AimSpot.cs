using System.Globalization;
using GunPowdered.Core;

namespace GunPowdered.Features.Grenades.Domain
{
    /// Where the grenade is aimed: how far ahead, and how many degrees to the side.
    internal readonly struct AimSpot
    {
        internal AimSpot(float distance, float sideDegrees)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("AimSpot.AimSpot(distance=" + RuleLog.Shown(distance) + ", sideDegrees=" + RuleLog.Shown(sideDegrees) + ")");
            }
            Distance = distance;
            SideDegrees = sideDegrees;
        }

        internal float Distance { get; }
        internal float SideDegrees { get; }

        /// The straight-ahead spot at the given distance, clamped to its range.
        internal static AimSpot Start(float distance, AimTuning tuning)
        {
            // The side angle always starts at zero, straight ahead.
            return new AimSpot(Clamp(distance, tuning.MinDistance, tuning.MaxDistance), 0f);
        }

        /// This spot after one step of the mouse, each axis clamped to its range.
        internal AimSpot Move(float mouseRight, float mouseUp, AimTuning tuning)
        {
            // Example: distance 10, mouseUp 2, MetersPerUnit 0.5, max 12 gives 11; mouseUp 6 would
            // give 13, clamped to 12.
            return new AimSpot(
                Clamp(Distance + mouseUp * tuning.MetersPerUnit, tuning.MinDistance, tuning.MaxDistance),
                Clamp(SideDegrees + mouseRight * tuning.DegreesPerUnit, -tuning.MaxSideDegrees, tuning.MaxSideDegrees));
        }

        private static float Clamp(float v, float min, float max)
        {
            // NaN passes through unclamped, since both comparisons are false for it.
            return v < min ? min : (v > max ? max : v);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0} m, {1:0.0} deg", Distance, SideDegrees);
        }
    }
}
