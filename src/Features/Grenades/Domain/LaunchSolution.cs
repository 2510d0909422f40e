using GunPowdered.Core;

namespace GunPowdered.Features.Grenades.Domain
{
    /// The direction to launch in, its elevation, and whether the target can be reached.
    internal readonly struct LaunchSolution
    {
        /// <summary>
        /// Only carries the values. An unreachable target still comes with a direction and an
        /// elevation.
        /// </summary>
        internal LaunchSolution(ArcVector direction, float elevationDegrees, bool reachable)
        {
            if (RuleLog.Due("LaunchSolution.LaunchSolution", 2))
            {
                RuleLog.Every("LaunchSolution.LaunchSolution", 2, "LaunchSolution.LaunchSolution(direction=" + RuleLog.Shown(direction) + ", elevationDegrees=" + RuleLog.Shown(elevationDegrees) + ", reachable=" + RuleLog.Shown(reachable) + ")");
            }
            Direction = direction;
            ElevationDegrees = elevationDegrees;
            Reachable = reachable;
        }

        internal ArcVector Direction { get; }

        internal float ElevationDegrees { get; }

        /// Whether the target is inside the weapon's range at its best elevation.
        internal bool Reachable { get; }
    }
}
