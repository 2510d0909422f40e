/*
 * Gives the messages that block loading or lighting the Mobile Cannon and the flat-ground range of
 * a shot. Each Why method checks its conditions in a fixed order and returns the first message
 * that applies. It returns null when the action may go ahead, so callers test for null rather than
 * for an empty string. Range uses the drag-free projectile formula with a guard on speed and
 * gravity.
 */
using System;
using GunPowdered.Core;

namespace GunPowdered.Features.MobileCannon.Domain
{
    /// <summary>
    ///     Mobile Cannon load, light and range.
    /// </summary>
    internal static class MobileCannonFireRules
    {
        /// <summary>
        /// These texts are returned unchanged by WhyNotLoad and WhyNotLight, so a caller can
        /// compare a result with them.
        /// </summary>
        internal const string AlreadyLoaded = "The Mobile Cannon is already loaded";
        internal const string NotLoaded = "Load the Mobile Cannon first (gunpowder and a Flametal Cannon Ball at the muzzle)";
        internal const string NeedBall = "You need a Flametal Cannon Ball or a better one";
        internal const string NeedTorch = "Hold a torch to light the fuse";
        internal const string FuseBurning = "The fuse is already burning";

        internal static string WhyNotLoad(bool loaded, int powderHave, int powderNeed, int ballsHave)
        {
            if (RuleLog.Due("MobileCannonFireRules.WhyNotLoad", 2)) RuleLog.Every("MobileCannonFireRules.WhyNotLoad", 2, "MobileCannonFireRules.WhyNotLoad(loaded=" + RuleLog.Shown(loaded) + ", powderHave=" + RuleLog.Shown(powderHave) + ", powderNeed=" + RuleLog.Shown(powderNeed) + ", ballsHave=" + RuleLog.Shown(ballsHave) + ")");
            // Being loaded is checked before any stock. A loaded cannon reports AlreadyLoaded even
            // with no powder or balls.
            if (loaded)
                return AlreadyLoaded;

            if (powderHave < powderNeed)
            {
                // The message carries the required amount. For example, powderHave 2 and
                // powderNeed 3 gives "You need 3 Gunpowder".
                string needPowder = "You need " + powderNeed + " Gunpowder";
                if (RuleLog.Due("MobileCannonFireRules.WhyNotLoad:20", 2)) RuleLog.Every("MobileCannonFireRules.WhyNotLoad:20", 2, "MobileCannonFireRules.WhyNotLoad: returns " + needPowder + " because powderHave < powderNeed (line 20)");
                return needPowder;
            }

            // Balls are checked only after powder. One ball is enough, and null means loading may
            // go ahead.
            string reason = ballsHave >= 1 ? null : NeedBall;
            if (RuleLog.Due("MobileCannonFireRules.WhyNotLoad:21", 2)) RuleLog.Every("MobileCannonFireRules.WhyNotLoad:21", 2, "MobileCannonFireRules.WhyNotLoad: returns " + reason + " (line 21)");
            return reason;
        }

        internal static string WhyNotLight(bool loaded, bool lit, bool torchInHand)
        {
            if (RuleLog.Due("MobileCannonFireRules.WhyNotLight", 2)) RuleLog.Every("MobileCannonFireRules.WhyNotLight", 2, "MobileCannonFireRules.WhyNotLight(loaded=" + RuleLog.Shown(loaded) + ", lit=" + RuleLog.Shown(lit) + ", torchInHand=" + RuleLog.Shown(torchInHand) + ")");
            // The checks run in order: not loaded, then fuse already lit, then no torch. Only the
            // first failing one is reported.
            if (!loaded)
                return NotLoaded;
            if (lit)
            {
                if (RuleLog.Due("MobileCannonFireRules.WhyNotLight:29", 2)) RuleLog.Every("MobileCannonFireRules.WhyNotLight:29", 2, "MobileCannonFireRules.WhyNotLight: returns " + FuseBurning + " because lit (line 29)");
                return FuseBurning;
            }

            string reason = torchInHand ? null : NeedTorch;
            if (RuleLog.Due("MobileCannonFireRules.WhyNotLight:30", 2)) RuleLog.Every("MobileCannonFireRules.WhyNotLight:30", 2, "MobileCannonFireRules.WhyNotLight: returns " + reason + " (line 30)");
            return reason;
        }

        /// <summary>
        ///     Distance flown by a shot that leaves the muzzle at <paramref name="speed" /> m s-1 at
        ///     <paramref name="pitchDegrees" />, with drag ignored and ground level equal to the muzzle.
        ///     Zero for straight up, straight down, or no speed at all.
        /// </summary>
        internal static float Range(float speed, float pitchDegrees, float gravity)
        {
            if (RuleLog.Due("MobileCannonFireRules.Range", 2)) RuleLog.Every("MobileCannonFireRules.Range", 2, "MobileCannonFireRules.Range(speed=" + RuleLog.Shown(speed) + ", pitchDegrees=" + RuleLog.Shown(pitchDegrees) + ", gravity=" + RuleLog.Shown(gravity) + ")");
            // A speed or gravity of zero or below returns 0 at once, which also keeps the division
            // below from dividing by zero.
            if (gravity <= 0f || speed <= 0f)
                return 0f;

            // Uses R = v² sin(2θ) / g with the pitch converted to radians. For example, speed 20,
            // pitch 45 and gravity 10 give 400 × 1 / 10 = 40.
            double range = speed * speed * Math.Sin(2.0 * pitchDegrees * Math.PI / 180.0) / gravity;
            // A negative sine gives a negative range and is clamped to 0. That happens for a
            // downward pitch such as -10 degrees, or for a pitch past vertical such as 120
            // degrees, where sin 240° is below zero.
            float result = range > 0.0 ? (float)range : 0f;
            if (RuleLog.Due("MobileCannonFireRules.Range:39", 2)) RuleLog.Every("MobileCannonFireRules.Range:39", 2, "MobileCannonFireRules.Range: returns " + result + " (line 39)");
            return result;
        }
    }
}
