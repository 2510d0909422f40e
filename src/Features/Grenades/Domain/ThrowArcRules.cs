/*
 * Simulates a thrown ball's flight step by step under gravity and quadratic drag. The flight stops
 * at the first contact reported by the caller's hit test, and the result gives where and when the
 * ball landed, along with the path points. LaunchVelocity turns an aim direction into the starting
 * velocity. InBlast tells whether the thrower stands within the blast radius of the landing spot.
 * ArcResult carries the landed flag, the landing spot, the elapsed seconds and the step count.
 */
using System;
using System.Collections.Generic;
using GunPowdered.Core;

namespace GunPowdered.Features.Grenades.Domain
{
    internal readonly struct ArcResult
    {
        internal ArcResult(bool landed, ArcVector landing, float seconds, int steps)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("ArcResult.ArcResult(landed=" + RuleLog.Shown(landed) + ", landing=" + RuleLog.Shown(landing) + ", seconds=" + RuleLog.Shown(seconds) + ", steps=" + RuleLog.Shown(steps) + ")");
            Landed = landed;
            Landing = landing;
            Seconds = seconds;
            Steps = steps;
        }
        internal bool Landed { get; }
        internal ArcVector Landing { get; }
        internal float Seconds { get; }
        internal int Steps { get; }
    }

    internal static class ThrowArcRules
    {
        /// <summary>
        /// With these defaults a flight is cut off after 6 / 0.02 = 300 steps.
        /// </summary>
        internal const float DefaultStep = 0.02f;
        internal const float DefaultMaxSeconds = 6f;

        // One step of explicit Euler flight - acceleration first, then the
        // position - with a drag that is quadratic in the speed.
        internal static void Step(
            ref ArcVector position,
            ref ArcVector velocity,
            float gravity,
            float drag,
            float dt)
        {
            if (RuleLog.Due("ThrowArcRules.Step", 2f)) RuleLog.Every("ThrowArcRules.Step", 2f, "ThrowArcRules.Step(position=" + RuleLog.Shown(position) + ", velocity=" + RuleLog.Shown(velocity) + ", gravity=" + RuleLog.Shown(gravity) + ", drag=" + RuleLog.Shown(drag) + ", dt=" + RuleLog.Shown(dt) + ")");
            // Gravity is added before drag, so the drag is computed from the speed that already
            // includes this step's fall.
            velocity = velocity + new ArcVector(0f, -gravity * dt, 0f);
            float speed = velocity.Length;
            if (speed > 0f && drag > 0f)
            {
                // The deceleration is speed*speed*drag along the velocity.
                float deceleration = speed * speed * drag * dt;
                // Scaling the velocity by -deceleration/speed removes that amount along its own
                // direction: for example, a speed of 10 with drag 0.01 and dt 0.02 gives a
                // deceleration of 0.02, leaving a speed of 9.98.
                velocity = velocity + velocity * (-deceleration / speed);
            }

            position = position + velocity * dt;
        }

        // Flies the arc until hit says the ball has met something. hit is given
        // the position before and the position after one step and answers with how
        // far between them, 0..1, the meeting happened, or null for none. The
        // path is one point per step, plus the last step cut at the spot, and
        // points is emptied first.
        internal static ArcResult Simulate(
            ArcVector start,
            ArcVector velocity,
            float gravity,
            float drag,
            float dt,
            float maxSeconds,
            Func<ArcVector, ArcVector, float?> hit,
            List<ArcVector> points)
        {
            // The check runs before points is touched, so a bad dt leaves the caller's list
            // unchanged.
            if (dt <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    "dt", dt, "the step must be above 0");
            }
            points.Clear();
            points.Add(start);

            ArcVector position = start;
            ArcVector current = velocity;
            // Ceiling rounds a partial step up: 6 / 0.02 gives 300 steps, and 0.05 / 0.02 gives 3
            // steps covering 0.06 s. A maxSeconds of zero or less gives no steps, so the result is
            // not landed, at start, with 0 seconds.
            int steps = (int)Math.Ceiling(maxSeconds / dt);
            for (int i = 1; i <= steps; i++)
            {
                ArcVector before = position;
                Step(ref position, ref current, gravity, drag, dt);
                float? contact = hit(before, position);
                // The fraction is clamped to 0..1, so the landing point always lies on the segment
                // from before to after.
                if (contact != null)
                {
                    ArcVector landing = before
                        + (position - before) * Clamp01(contact.Value);
                    points.Add(landing);
                    // The time is the steps already completed plus the fraction of this one: for
                    // example, i = 5, fraction 0.5 and dt 0.02 give 0.08 + 0.01 = 0.09 s.
                    return new ArcResult(true, landing,
                        (i - 1) * dt + Clamp01(contact.Value) * dt, i);
                }
                points.Add(position);
            }
            // With no contact, the last simulated position is reported as not landed, with the
            // full simulated time.
            return new ArcResult(false, position, steps * dt, steps);
        }

        internal static ArcVector LaunchVelocity(ArcVector aimDirection, float speed)
        {
            if (RuleLog.Due("ThrowArcRules.LaunchVelocity", 2f)) RuleLog.Every("ThrowArcRules.LaunchVelocity", 2f, "ThrowArcRules.LaunchVelocity(aimDirection=" + RuleLog.Shown(aimDirection) + ", speed=" + RuleLog.Shown(speed) + ")");
            float length = aimDirection.Length;
            // The aim is rescaled to the requested speed, so (3, 4, 0) at speed 10 becomes (6, 8,
            // 0); a zero-length aim gives zero velocity instead of dividing by zero.
            ArcVector answer = length > 0f
                ? aimDirection * (speed / length)
                : new ArcVector(0f, 0f, 0f);
            if (RuleLog.Due("ThrowArcRules.LaunchVelocity:84", 2f)) RuleLog.Every("ThrowArcRules.LaunchVelocity:84", 2f, string.Format("ThrowArcRules.LaunchVelocity: returns {0} (line 84)", answer));
return answer;
        }

        internal static bool InBlast(ArcVector thrower, ArcVector landing, float radius)
        {
            // The comparison is inclusive, so a thrower standing exactly at the radius counts as
            // inside the blast.
            return thrower.DistanceTo(landing) <= radius;
        }

        private static float Clamp01(float f)
        {
            return f < 0f ? 0f : (f > 1f ? 1f : f);
        }
    }
}
