using GunPowdered.Core;

namespace GunPowdered.Features.MobileCannon.Domain
{
    using System;

    /// <summary>
    /// Scroll-and-clamp rules for the mobile cannon's aim. All the arithmetic is here
    /// so it can be tested and so the behaviours cannot drift apart between features.
    /// </summary>
    internal static class MobileCannonAimRules
    {
        /// <summary>
        /// Degrees the crank handle turns per degree of gun pitch.
        /// </summary>
        internal const float CrankDegreesPerPitch = 30f;

        /// <summary>
        /// Metres from the barrel pivot to the elevation screw, used for
        /// <see cref="ScrewDrop"/>.
        /// </summary>
        internal const float BreechArm = 0.43f;

        /// <summary>
        /// Turns the current pitch by <paramref name="notches"/> notches at the cannon's
        /// step, clamped to the elevation band.
        /// </summary>
        /// <param name="pitch">Current gun pitch, in degrees.</param>
        /// <param name="notches">Signed count of notches.</param>
        /// <param name="step">Degrees per notch. Its sign is ignored - up is always towards the sky.</param>
        /// <param name="min">One end of the elevation band, in degrees.</param>
        /// <param name="max">The other end of the elevation band, in degrees.</param>
        internal static float Turn(float pitch, int notches, float step, float min, float max) {
            if (RuleLog.Due("MobileCannonAimRules.Turn", 2.0)) {
                RuleLog.Every("MobileCannonAimRules.Turn", 2.0, $"MobileCannonAimRules.Turn(pitch={RuleLog.Shown(pitch)}, notches={RuleLog.Shown(notches)}, step={RuleLog.Shown(step)}, min={RuleLog.Shown(min)}, max={RuleLog.Shown(max)})");
            }
            // The ends are sorted, so min and max may be passed either way round.
            float low = Math.Min(min, max);
            float high = Math.Max(min, max);
            // Only the notches set the direction. Worked number: pitch 10, notches -2, step 2.5 or
            // -2.5 gives 5.
            float target = pitch + (notches * Math.Abs(step));
            // The target is clamped after adding, so a turn past an end stops on that end instead
            // of being refused.
            float value = target < low ? low : (target > high ? high : target);
            if (RuleLog.Due("MobileCannonAimRules.Turn:24", 2.0)) {
                RuleLog.Every("MobileCannonAimRules.Turn:24", 2.0, $"MobileCannonAimRules.Turn: returns {value} (line 24)");
            }
            return value;
        }

        /// <summary>
        /// Net direction of a scroll reading: -1, 0 or +1, ignoring tiny movements.
        /// </summary>
        internal static int Notches(float scroll) => scroll > 0.001f ? 1 : (scroll < -0.001f ? -1 : 0);

        /// <summary>
        /// Net direction from one up and one down pad reading, which is -1, 0 or +1.
        /// Pressing both cancels out.
        /// </summary>
        internal static int PadNotches(bool up, bool down) {
            // Both pressed or neither pressed gives 0.
            int value = up == down ? 0 : (up ? 1 : -1);
            if (RuleLog.Due("MobileCannonAimRules.PadNotches", 2.0)) {
                RuleLog.Every("MobileCannonAimRules.PadNotches", 2.0, $"MobileCannonAimRules.PadNotches(up={up}, down={down}): returns {value}");
            }
            return value;
        }
        
        /// <summary>
        /// Angle of the crank handle, in crank degrees, at this gun pitch.
        /// </summary>
        internal static float CrankAngle(float pitch) => pitch * CrankDegreesPerPitch;

        /// <summary>
        /// How far the elevation screw drops, in metres, at this gun pitch: the
        /// <see cref="BreechArm"/> times the sine of the pitch.
        /// </summary>
        internal static float ScrewDrop(float pitch) => BreechArm * (float)Math.Sin((pitch * Math.PI) / 180);
    }
}
