using GunPowdered.Core;

namespace GunPowdered.Features.Cannon.Domain
{
    /// <summary>
    /// Which balls a cannon takes. The balls form a ladder of tiers, cheapest first, and each
    /// cannon has the lowest tier it will fire.
    /// </summary>
    internal static class CannonAmmoRules
    {
        /// <summary>The balls a cannon will take, cheapest first.</summary>
        internal static readonly string[] Balls = { "GP_CannonBall", "GP_FlametalCannonBall" };

        /// <summary>
        /// A tier is a ball's index in Balls plus one. 0 is left for unknown ids.
        /// </summary>
        internal const int IronTier = 1;
        internal const int FlametalTier = 2;

        /// <summary>The weakest ball a hand cannon will take.</summary>
        internal const int HandCannonMinTier = IronTier;

        /// <summary>The weakest ball the mobile cannon will take.</summary>
        internal const int MobileCannonMinTier = FlametalTier;

        /// <summary>The tier of a ball, or 0 when the id is not one of ours.</summary>
        internal static int TierOf(string ball)
        {
            if (RuleLog.Due("CannonAmmoRules.TierOf", 2d))
            {
                RuleLog.Every("CannonAmmoRules.TierOf", 2d, "CannonAmmoRules.TierOf(ball=" + RuleLog.Shown(ball) + ")");
            }
            int tier = 0;
            // There is no break, so with a duplicate id the later index wins.
            for (int i = 0; i < Balls.Length; i++)
            {
                if (Balls[i] == ball)
                {
                    tier = i + 1;
                }
            }

            if (RuleLog.Due("CannonAmmoRules.TierOf:25", 2d))
            {
                RuleLog.Every("CannonAmmoRules.TierOf:25", 2d, "CannonAmmoRules.TierOf: returns " + tier + " (line 25)");
            }
            return tier;
        }

        /// <summary>Whether a cannon with this lowest tier will fire this ball.</summary>
        internal static bool Takes(int minTier, string ball)
        {
            if (RuleLog.Due("CannonAmmoRules.Takes", 2d))
            {
                RuleLog.Every("CannonAmmoRules.Takes", 2d, "CannonAmmoRules.Takes(minTier=" + RuleLog.Shown(minTier) + ", ball=" + RuleLog.Shown(ball) + ")");
            }
            int tier = TierOf(ball);
            // tier > 0 rejects unknown ids even when minTier is 0 or below.
            bool takes = tier > 0 && tier >= minTier;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("CannonAmmoRules.Takes: returns " + takes + " (line 33)");
            }
            return takes;
        }

        /// <summary>The ball it takes from what is carried, null for none.</summary>
        internal static string Choose(int minTier, int[] carried)
        {
            if (RuleLog.Due("CannonAmmoRules.Choose", 2d))
            {
                RuleLog.Every("CannonAmmoRules.Choose", 2d, "CannonAmmoRules.Choose(minTier=" + RuleLog.Shown(minTier) + ", carried=" + RuleLog.Shown(carried) + ")");
            }
            string chosen = null;
            // The loop counts down and overwrites, so the last match kept is the cheapest
            // acceptable ball. With carried {3, 2}, minTier 1 gives "GP_CannonBall" and minTier 2
            // gives "GP_FlametalCannonBall".
            for (int tier = Balls.Length - 1; tier >= 0; tier--)
            {
                // carried[i] is the count of Balls[i]. A null or short array counts as carrying
                // none of the missing tiers.
                if (tier + 1 >= minTier && carried != null && tier < carried.Length && carried[tier] > 0)
                {
                    chosen = Balls[tier];
                }
            }

            if (RuleLog.Due("CannonAmmoRules.Choose:46", 2d))
            {
                RuleLog.Every("CannonAmmoRules.Choose:46", 2d, "CannonAmmoRules.Choose: returns " + chosen + " (line 46)");
            }
            return chosen;
        }

        /// <summary>How many of the carried balls it can use.</summary>
        internal static int CountTaken(int minTier, int[] carried)
        {
            if (RuleLog.Due("CannonAmmoRules.CountTaken", 2d))
            {
                RuleLog.Every("CannonAmmoRules.CountTaken", 2d, "CannonAmmoRules.CountTaken(minTier=" + RuleLog.Shown(minTier) + ", carried=" + RuleLog.Shown(carried) + ")");
            }
            int count = 0;
            for (int tier = 0; tier < Balls.Length; tier++)
            {
                // With carried {3, 2}, minTier 1 counts 5 and minTier 2 counts 2.
                if (tier + 1 >= minTier && carried != null && tier < carried.Length && carried[tier] > 0)
                {
                    count += carried[tier];
                }
            }

            if (RuleLog.Due("CannonAmmoRules.CountTaken:56", 2d))
            {
                RuleLog.Every("CannonAmmoRules.CountTaken:56", 2d, "CannonAmmoRules.CountTaken: returns " + count + " (line 56)");
            }
            return count;
        }

        /// <summary>
        /// The stored ball id when it is one of ours, otherwise the cheapest ball.
        /// </summary>
        internal static string LoadedOrOld(string stored)
        {
            if (RuleLog.Due("CannonAmmoRules.LoadedOrOld", 2d))
            {
                RuleLog.Every("CannonAmmoRules.LoadedOrOld", 2d, "CannonAmmoRules.LoadedOrOld(stored=" + RuleLog.Shown(stored) + ")");
            }
            // Null and unknown ids fall back to the cheapest ball.
            if (TierOf(stored) <= 0)
            {
                return "GP_CannonBall";
            }
            return stored;
        }
    }
}
