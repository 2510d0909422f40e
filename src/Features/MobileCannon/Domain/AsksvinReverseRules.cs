using GunPowdered.Core;

namespace GunPowdered.Features.MobileCannon.Domain
{
    using System;

    /// <summary>
    /// Back-up rules for the Asksvin when it is hitched to the Mobile Cannon by its
    /// harness - see <see cref="AsksvinHarness"/>: when a press means backing up, how
    /// fast it turns, which way the chest rope has to be led, and how hard the cannon
    /// is spun to stay straight behind it.
    /// </summary>
    public static class AsksvinReverseRules
    {
        /// <summary>The back step as a fraction of the Asksvin's normal walking and run speed.</summary>
        public const float BackSpeedFactor = 0.5f;

        /// <summary>How fast the back step turns, in degrees a second at a full stick to the side.</summary>
        public const float BackTurnRate = 30f;

        /// <summary>
        /// How far the ring may stray from where it was grabbed, in metres, before the
        /// rope is led back or forward.
        /// </summary>
        public const float LeadBand = 0.3f;

        /// <summary>How far the ring can be from the Asksvin before the rope is let go, in metres.</summary>
        public const float LeadLetGo = 6f;

        /// <summary>What the ring's hover text reads while the rope is being held.</summary>
        public const string LeadHover = "Lead (walk back or forward with it)";

        /// <summary>What it reads once the rope has been let go.</summary>
        public const string LetGoHover = "Let go of the chest rope";

        /// <summary>
        /// Whether this is a press of back-up. A run is never a back-up, so a back-sprint
        /// keeps running rather than walking backwards at half pace.
        /// </summary>
        public static bool WantsBack(float moveZ, bool run) => !run && moveZ < -0.5f;

        /// <summary>
        /// The turn to apply while backing up: -1, 0 or +1 from the sideways input, with
        /// half the stick as the dead zone.
        /// </summary>
        public static int TurnInput(float moveX) => moveX > 0.5f ? 1 : (moveX < -0.5f ? -1 : 0);

        /// <summary>
        /// How far to turn this step, in degrees: the turn input clamped to -1..+1 at
        /// <see cref="BackTurnRate"/> over <paramref name="dt"/> seconds.
        /// </summary>
        /// <param name="turn">The turn input, -1 to +1.</param>
        public static float TurnStep(float turn, float dt) {
            if (RuleLog.Due("AsksvinReverseRules.TurnStep", 2.0)) {
                RuleLog.Every("AsksvinReverseRules.TurnStep", 2.0, $"AsksvinReverseRules.TurnStep(turn={RuleLog.Shown(turn)}, dt={RuleLog.Shown(dt)})");
            }
            // The clamp keeps an overshooting analogue input from turning faster than the rate. At
            // full stick and a 0.02 s step the turn is 30 x 0.02 = 0.6 degrees.
            turn = turn > 1f ? 1f : (turn < -1f ? -1f : turn);
            float value = turn * BackTurnRate * dt;
            if (RuleLog.Due("AsksvinReverseRules.TurnStep:end", 2.0)) {
                RuleLog.Every("AsksvinReverseRules.TurnStep:end", 2.0, $"AsksvinReverseRules.TurnStep: returns {RuleLog.Shown(value)}");
            }
            return value;
        }

        /// <summary>
        /// Which way the rope has to be led: "let go" once the ring is further than
        /// <see cref="LeadLetGo"/> from the Asksvin, otherwise "back", "forward" or
        /// "stay" by how far the ring has moved from where it was grabbed, with
        /// <see cref="LeadBand"/> either side.
        /// </summary>
        /// <param name="ahead">How far ahead the ring is along the Asksvin's forward axis, in metres.</param>
        /// <param name="grabAhead">How far ahead it was when the rope was grabbed, in metres.</param>
        /// <param name="distance">The ring's whole distance from the Asksvin, in metres.</param>
        public static string Lead(float ahead, float grabAhead, float distance) {
            if (RuleLog.Due("AsksvinReverseRules.Lead", 2.0)) {
                RuleLog.Every("AsksvinReverseRules.Lead", 2.0, $"AsksvinReverseRules.Lead(ahead={RuleLog.Shown(ahead)}, grabAhead={RuleLog.Shown(grabAhead)}, distance={RuleLog.Shown(distance)})");
            }
            // A positive value means the ring is now further ahead than where it was grabbed.
            float moved = ahead - grabAhead;
            // Let-go is tested first, so a ring past 6 m lets go even inside the band. Exactly
            // plus or minus 0.3 still reads "stay". Worked number: grabbed at 1.0 m ahead, now at
            // 0.6 m, moved is -0.4, so "back".
            string value = distance > LeadLetGo ? "let go" : (moved < -LeadBand ? "back" : (moved > LeadBand ? "forward" : "stay"));
            if (RuleLog.Due("AsksvinReverseRules.Lead:end", 2.0)) {
                RuleLog.Every("AsksvinReverseRules.Lead:end", 2.0, $"AsksvinReverseRules.Lead: returns {RuleLog.Shown(value)}");
            }
            return value;
        }

        /// <summary>
        /// The spin to put on the cannon's vertical axis to bring it back onto the
        /// straight behind the animal: three radians a second per radian off, clamped.
        /// </summary>
        /// <param name="angleDeg">How far off the straight the cannon is right now, across the ground.</param>
        /// <param name="maxSpin">The fastest the cannon is allowed to spin, in radians a second.</param>
        public static float StraightSpin(float angleDeg, float maxSpin) {
            if (RuleLog.Due("AsksvinReverseRules.StraightSpin", 2.0)) {
                RuleLog.Every("AsksvinReverseRules.StraightSpin", 2.0, $"AsksvinReverseRules.StraightSpin(angleDeg={RuleLog.Shown(angleDeg)}, maxSpin={RuleLog.Shown(maxSpin)})");
            }
            // Taking the size means a negative maximum still caps both directions.
            float full = Math.Abs(maxSpin);
            // 0.0174533 turns degrees into radians, and the gain is 3 per second. The 3.5 cap is
            // reached at 3.5 / 3 = 1.167 rad, about 66.8 degrees.
            float wanted = angleDeg * 0.0174533f * 3f;
            // The clamp keeps the sign, so the spin still turns back towards straight.
            wanted = wanted > full ? full : (wanted < -full ? -full : wanted);
            if (RuleLog.Due("AsksvinReverseRules.StraightSpin:end", 2.0)) {
                RuleLog.Every("AsksvinReverseRules.StraightSpin:end", 2.0, $"AsksvinReverseRules.StraightSpin: returns {RuleLog.Shown(wanted)}");
            }
            return wanted;
        }
    }
}
