using System;
using GunPowdered.Core;

namespace GunPowdered.Features.Grenades.Domain
{
    /// <summary>
    /// Finds the launch direction and elevation at a fixed speed that land on a target, and can aim
    /// a little higher to make up for a fixed-step simulation.
    /// </summary>
    internal static class LaunchSolver
    {
        /// <summary>
        /// Below this horizontal distance the target counts as straight above or below; the unit
        /// direction divides by this distance.
        /// </summary>
        internal const float MinFlatDistance = 0.01f;
        private const int Refinements = 3;

        internal static LaunchSolution Solve(
            ArcVector spawn,
            ArcVector target,
            float speed,
            float gravity)
        {
            return Solve(spawn, target, speed, gravity, 0f);
        }

        internal static LaunchSolution Solve(
            ArcVector spawn,
            ArcVector target,
            float speed,
            float gravity,
            float step)
        {
            if (RuleLog.Due("LaunchSolver.Solve", 2f)) RuleLog.Every("LaunchSolver.Solve", 2f, "LaunchSolver.Solve(spawn=" + RuleLog.Shown(spawn) + ", target=" + RuleLog.Shown(target) + ", speed=" + RuleLog.Shown(speed) + ", gravity=" + RuleLog.Shown(gravity) + ", step=" + RuleLog.Shown(step) + ")");
            // Speed and gravity must be above zero because Elevation divides by g and squares v; a
            // step of zero means no step correction.
            if (speed <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    "speed", speed, "the speed must be above 0");
            }
            if (gravity <= 0f)
            {
                if (RuleLog.Due("LaunchSolver.Solve:31", 2f)) RuleLog.Every("LaunchSolver.Solve:31", 2f, "LaunchSolver.Solve: throws new ArgumentOutOfRangeException(nameof(gravity), gravity, \"the gravity must be  because gravity <= 0f (line 31)");
                throw new ArgumentOutOfRangeException(
                    "gravity", gravity, "the gravity must be above 0");
            }
            if (step < 0f)
            {
                if (RuleLog.Due("LaunchSolver.Solve:32", 2f)) RuleLog.Every("LaunchSolver.Solve:32", 2f, "LaunchSolver.Solve: throws new ArgumentOutOfRangeException(nameof(step), step, \"the step must not be negat because step < 0f (line 32)");
                throw new ArgumentOutOfRangeException(
                    "step", step, "the step must not be negative");
            }

            float flat = spawn.FlatDistanceTo(target);
            // Straight up is returned with reach true, without checking whether the height can
            // actually be reached.
            if (flat < MinFlatDistance)
            {
                LaunchSolution result = new LaunchSolution(new ArcVector(0f, 1f, 0f), 90f, true);
                if (RuleLog.Due("LaunchSolver.Solve:35", 2f)) RuleLog.Every("LaunchSolver.Solve:35", 2f, string.Format("LaunchSolver.Solve: returns {0} because flat < MinFlatDistance (line 35)", result));
return result;
            }

            double v = speed;
            double g = gravity;
            double d = flat;
            double dy = target.Y - spawn.Y;

            bool reach;
            double angle = Elevation(v, g, d, dy, out reach);

            // Where the ball really is at the step boundary is in the middle of
            // that step: well below the flat line between the two discrete
            // points, because the flight is still curving down at that moment
            // instead of holding still. Small achievable angle becomes big miss.
            double dip = g * step / 2.0;
            // Each pass adds dip times the flight time to dy, so the arc aims higher. For example,
            // g 9.81 and step 0.02 give dip 0.0981, so a 1 s flight aims about 0.098 m higher. A
            // pass that finds no reach stops the loop and keeps the fallback angle.
            for (int i = 0; i < Refinements && step > 0f && reach; i++)
            {
                // Horizontal distance divided by horizontal speed, with drag left out.
                double estimatedTime = d / (v * Math.Cos(angle));
                angle = Elevation(v, g, d, dy + dip * estimatedTime, out reach);
            }

            // Unit horizontal direction toward the target; flat is at least MinFlatDistance here.
            float ux = (target.X - spawn.X) / flat;
            float uz = (target.Z - spawn.Z) / flat;
            float cos = (float)Math.Cos(angle);
            ArcVector direction = new ArcVector(
                ux * cos, (float)Math.Sin(angle), uz * cos);

            LaunchSolution answer = new LaunchSolution(
                direction, (float)(angle * 180.0 / Math.PI), reach);
            if (RuleLog.Due("LaunchSolver.Solve:50", 2f)) RuleLog.Every("LaunchSolver.Solve:50", 2f, string.Format("LaunchSolver.Solve: returns {0} (line 50)", answer));
return answer;
        }

        // The angle for range d and height dy at speed v: tan(theta) equals
        // (v*v - sqrt(v^4 - g*(g*d*d + 2*dy*v*v))) / (g*d). Flat air has one
        // good answer, the low arc, so when the square root would go negative
        // there is simply no combination that reaches and the angle where the
        // square root would be zero, tan(theta) = v*v / (g*d), is used instead.
        private static double Elevation(double v, double g, double d, double dy, out bool reachable)
        {
            if (RuleLog.Due("LaunchSolver.Elevation", 2f)) RuleLog.Every("LaunchSolver.Elevation", 2f, "LaunchSolver.Elevation(v=" + RuleLog.Shown(v) + ", g=" + RuleLog.Shown(g) + ", d=" + RuleLog.Shown(d) + ", dy=" + RuleLog.Shown(dy) + ")");
            // Example: v 10, g 10, d 5, dy 0 gives disc 7500 and tan 0.268, an angle of about 15
            // degrees, whose range v*v*sin(2*theta)/g is 5.
            double vv = v * v;
            double disc = vv * vv - g * (g * d * d + 2.0 * dy * vv);
            reachable = disc >= 0.0;
            double angle = Math.Atan(
                reachable
                    ? (vv - Math.Sqrt(disc)) / (g * d)
                    : vv / (g * d));
            if (RuleLog.Due("LaunchSolver.Elevation:61", 2f)) RuleLog.Every("LaunchSolver.Elevation:61", 2f, string.Format("LaunchSolver.Elevation: returns {0} (line 61)", angle));
return angle;
        }
    }
}
