using System;
using GunPowdered.Core;

namespace GunPowdered.Features.MobileCannon.Domain
{
    /// <summary>
    ///     Mobile Cannon pull: the speed cap, how much stamina a slice of it costs, and when the rider
    ///     lets go.
    /// </summary>
    internal static class MobileCannonPullRules
    {
        /// <summary>
        ///     At or below this the rider counts as standing still and pays no stamina.
        /// </summary>
        internal const float StandingSpeed = 0.3f;

        /// <summary>
        ///     Clamps <paramref name="speed" /> between zero and <paramref name="maxSpeed" />.
        /// </summary>
        internal static float CapSpeed(float speed, float maxSpeed)
        {
            if (RuleLog.Due("MobileCannonPullRules.CapSpeed", 2)) RuleLog.Every("MobileCannonPullRules.CapSpeed", 2, "MobileCannonPullRules.CapSpeed(speed=" + RuleLog.Shown(speed) + ", maxSpeed=" + RuleLog.Shown(maxSpeed) + ")");
            // A negative maximum counts as zero, so the result always lies between zero and the
            // ceiling. For example, with max 5, speed 7 gives 5 and speed -2 gives 0.
            float ceiling = Math.Max(maxSpeed, 0f);
            float capped = Math.Min(Math.Max(speed, 0f), ceiling);
            if (RuleLog.Due("MobileCannonPullRules.CapSpeed:19", 2)) RuleLog.Every("MobileCannonPullRules.CapSpeed:19", 2, "MobileCannonPullRules.CapSpeed: returns " + capped + " (line 19)");
            return capped;
        }

        /// <summary>
        ///     Stamina for one slice of pulling: the per-second cost times the slice. Idle costs nothing.
        /// </summary>
        internal static float StaminaCost(float speed, float deltaSeconds, float perSecond)
        {
            if (RuleLog.Due("MobileCannonPullRules.StaminaCost", 2)) RuleLog.Every("MobileCannonPullRules.StaminaCost", 2, "MobileCannonPullRules.StaminaCost(speed=" + RuleLog.Shown(speed) + ", deltaSeconds=" + RuleLog.Shown(deltaSeconds) + ", perSecond=" + RuleLog.Shown(perSecond) + ")");
            // Any speed up to and including StandingSpeed is free. A zero or negative slice or
            // rate also costs nothing, rather than giving stamina back.
            if (speed <= StandingSpeed || deltaSeconds <= 0f || perSecond <= 0f)
                return 0f;

            // For example, 5 stamina a second over a 0.02 s frame costs 0.1.
            float cost = perSecond * deltaSeconds;
            if (RuleLog.Due("MobileCannonPullRules.StaminaCost:27", 2)) RuleLog.Every("MobileCannonPullRules.StaminaCost:27", 2, "MobileCannonPullRules.StaminaCost: returns " + cost + " (line 27)");
            return cost;
        }

        /// <summary>Whether the rider lets go because the stamina is spent.</summary>
        internal static bool LetsGo(float stamina)
        {
            // A small margin instead of exactly zero, so a tiny float remainder left after
            // subtracting costs still lets go.
            return stamina <= 0.01f;
        }
    }
}
