/*
 * These checks decide whether a hand cannon may be mounted, unmounted, loaded, aimed or lit. Each
 * returns null when the action may go ahead, or else the player-facing sentence for the first
 * condition that fails. They read only the Mounted, Loaded and Lit flags of a CannonStatus plus
 * the counts or flags passed in. The checks run in a fixed order, so the earliest failure wins: an
 * unmounted cannon reports NotMounted before anything about powder, balls or torches. WhyNotLight
 * builds on WhyNotAim, so lighting first needs everything aiming needs.
 */
using GunPowdered.Core;

namespace GunPowdered.Features.Cannon.Domain
{
    /// <summary>Why something cannot happen to a hand cannon, or null when it can. What is shown
    /// to the player and what decides are the same sentence, so they cannot drift apart.</summary>
    internal static class CannonStateRules
    {
        /// <summary>
        /// These strings are both what the player reads and the decision itself. Callers treat any
        /// non-null result as a refusal, so editing a sentence changes the wording without changing
        /// the rule.
        /// </summary>
        internal const string NeedCannon = "You need a Hand Cannon to mount";
        internal const string AlreadyMounted = "A Hand Cannon is already mounted";
        internal const string NotMounted = "Mount a Hand Cannon first";
        internal const string AlreadyLoaded = "The Hand Cannon is already loaded";
        internal const string NotLoaded = "Load the Hand Cannon first";
        internal const string NeedBall = "You need an Iron Cannon Ball or a better one";
        internal const string NeedTorch = "Hold a torch to light the fuse";
        internal const string FuseBurning = "The fuse is already burning";

        /// <summary>
        /// The mounted check comes first. A player with no cannon who faces one that is already
        /// mounted is told AlreadyMounted, not NeedCannon.
        /// </summary>
        internal static string WhyNotMount(CannonStatus s, bool haveCannon)
        {
            if (RuleLog.Due("CannonStateRules.WhyNotMount", 2.0))
            {
                RuleLog.Every("CannonStateRules.WhyNotMount", 2.0, "CannonStateRules.WhyNotMount(s=" + RuleLog.Shown(s) + ", haveCannon=" + RuleLog.Shown(haveCannon) + ")");
            }
            if (s.Mounted) return AlreadyMounted;
            string result = haveCannon ? null : NeedCannon;
            if (RuleLog.Due("CannonStateRules.WhyNotMount:37", 2.0))
            {
                RuleLog.Every("CannonStateRules.WhyNotMount:37", 2.0, "CannonStateRules.WhyNotMount: returns " + result + " (line 37)");
            }
            return result;
        }

        /// <summary>
        /// Unmounting is refused while the fuse burns. Lit is only consulted once the cannon is
        /// known to be mounted.
        /// </summary>
        internal static string WhyNotUnmount(CannonStatus s)
        {
            if (RuleLog.Due("CannonStateRules.WhyNotUnmount", 2.0))
            {
                RuleLog.Every("CannonStateRules.WhyNotUnmount", 2.0, "CannonStateRules.WhyNotUnmount(s=" + RuleLog.Shown(s) + ")");
            }
            if (!s.Mounted) return NotMounted;
            string result = s.Lit ? FuseBurning : null;
            if (RuleLog.Due("CannonStateRules.WhyNotUnmount:45", 2.0))
            {
                RuleLog.Every("CannonStateRules.WhyNotUnmount:45", 2.0, "CannonStateRules.WhyNotUnmount: returns " + result + " (line 45)");
            }
            return result;
        }

        /// <summary>
        /// The checks run in this order: mounted, not yet loaded, enough powder, then at least one
        /// ball. For example, with powderHave 2, powderNeed 3 and no balls, the result is the
        /// powder sentence, because the ball check is never reached.
        /// </summary>
        internal static string WhyNotLoad(CannonStatus s, int powderHave, int powderNeed, int ballsHave)
        {
            if (RuleLog.Due("CannonStateRules.WhyNotLoad", 2.0))
            {
                RuleLog.Every("CannonStateRules.WhyNotLoad", 2.0, "CannonStateRules.WhyNotLoad(s=" + RuleLog.Shown(s) + ", powderHave=" + RuleLog.Shown(powderHave) + ", powderNeed=" + RuleLog.Shown(powderNeed) + ", ballsHave=" + RuleLog.Shown(ballsHave) + ")");
            }
            if (!s.Mounted) return NotMounted;
            if (s.Loaded)
            {
                if (RuleLog.Due("CannonStateRules.WhyNotLoad:53", 2.0))
                {
                    RuleLog.Every("CannonStateRules.WhyNotLoad:53", 2.0, "CannonStateRules.WhyNotLoad: returns " + AlreadyLoaded + " because s.Loaded (line 53)");
                }
                return AlreadyLoaded;
            }
            // This message is built on each call so it can carry the needed count, which is why it
            // has no constant. A caller comparing the result against the constants will never
            // match it. When powderNeed is zero or less, this check always passes.
            if (powderHave < powderNeed)
            {
                string needPowder = "You need " + powderNeed + " Gunpowder";
                if (RuleLog.Due("CannonStateRules.WhyNotLoad:54", 2.0))
                {
                    RuleLog.Every("CannonStateRules.WhyNotLoad:54", 2.0, "CannonStateRules.WhyNotLoad: returns " + needPowder + " because powderHave < powderNeed (line 54)");
                }
                return needPowder;
            }
            string result = ballsHave >= 1 ? null : NeedBall;
            if (RuleLog.Due("CannonStateRules.WhyNotLoad:55", 2.0))
            {
                RuleLog.Every("CannonStateRules.WhyNotLoad:55", 2.0, "CannonStateRules.WhyNotLoad: returns " + result + " (line 55)");
            }
            return result;
        }

        /// <summary>
        /// Aiming needs the cannon mounted and loaded. Lit is not checked, so aiming is still
        /// allowed while the fuse burns.
        /// </summary>
        internal static string WhyNotAim(CannonStatus s)
        {
            if (RuleLog.Due("CannonStateRules.WhyNotAim", 2.0))
            {
                RuleLog.Every("CannonStateRules.WhyNotAim", 2.0, "CannonStateRules.WhyNotAim(s=" + RuleLog.Shown(s) + ")");
            }
            if (!s.Mounted) return NotMounted;
            string result = s.Loaded ? null : NotLoaded;
            if (RuleLog.Due("CannonStateRules.WhyNotAim:63", 2.0))
            {
                RuleLog.Every("CannonStateRules.WhyNotAim:63", 2.0, "CannonStateRules.WhyNotAim: returns " + result + " (line 63)");
            }
            return result;
        }

        /// <summary>
        /// The order is: everything aiming needs, then a fuse that is not already burning, then a
        /// torch in hand.
        /// </summary>
        internal static string WhyNotLight(CannonStatus s, bool torchInHand)
        {
            if (RuleLog.Due("CannonStateRules.WhyNotLight", 2.0))
            {
                RuleLog.Every("CannonStateRules.WhyNotLight", 2.0, "CannonStateRules.WhyNotLight(s=" + RuleLog.Shown(s) + ", torchInHand=" + RuleLog.Shown(torchInHand) + ")");
            }
            // Reusing the aim check means lighting can never pass in a state where aiming would be
            // refused.
            string aim = WhyNotAim(s);
            if (aim != null)
            {
                if (RuleLog.Due("CannonStateRules.WhyNotLight:71", 2.0))
                {
                    RuleLog.Every("CannonStateRules.WhyNotLight:71", 2.0, "CannonStateRules.WhyNotLight: returns " + aim + " because aim != null (line 71)");
                }
                return aim;
            }
            if (s.Lit)
            {
                if (RuleLog.Due("CannonStateRules.WhyNotLight:72", 2.0))
                {
                    RuleLog.Every("CannonStateRules.WhyNotLight:72", 2.0, "CannonStateRules.WhyNotLight: returns " + FuseBurning + " because s.Lit (line 72)");
                }
                return FuseBurning;
            }
            string result = torchInHand ? null : NeedTorch;
            if (RuleLog.Due("CannonStateRules.WhyNotLight:73", 2.0))
            {
                RuleLog.Every("CannonStateRules.WhyNotLight:73", 2.0, "CannonStateRules.WhyNotLight: returns " + result + " (line 73)");
            }
            return result;
        }
    }
}
