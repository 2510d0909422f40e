/*
 * Holds the cannon's pure rules: the launch speed for a wanted range, where a ball lands after
 * striking something, what an impact does to it, whether a creature can be hit under the PvP
 * flags, how momentum fades through creatures, and how an aim is clamped. Every method is static
 * and keeps no state, so each takes plain values and returns one result. HitCheck bundles the four
 * flags that HitsCreature combines.
 */
using System;
using GunPowdered.Core;

namespace GunPowdered.Features.Cannon.Domain
{
    /// <summary>
    /// The cannon's rules, with no Unity or game references in it.
    /// </summary>
    internal static class CannonRules
    {
        /// <summary>
        /// The launch speed that carries a ball this far over flat ground under this gravity at
        /// this pitch.
        /// </summary>
        internal static float SpeedForRange(float range, float gravity, float pitchDegrees)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("CannonRules.SpeedForRange(range=" + RuleLog.Shown(range) +
                    ", gravity=" + RuleLog.Shown(gravity) + ", pitchDegrees=" + RuleLog.Shown(pitchDegrees) + ")");
            }
            // Zero and negative ranges are rejected, so a zero range never yields a speed of 0.
            if (range <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(range), range, "the range must be above 0");
            }
            if (gravity <= 0f)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("CannonRules.SpeedForRange: throws new ArgumentOutOfRangeException(nameof(gravity), gravity, \"the gravity must be  because gravity <= 0f (line 66)");
                }
                throw new ArgumentOutOfRangeException(nameof(gravity), gravity, "the gravity must be above 0");
            }
            // The pitch must lie strictly between 0 and 90 degrees, because sin(2 × pitch) is 0 at
            // both ends and the division below would then have no finite result.
            if (pitchDegrees <= 0f || pitchDegrees >= 90f)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("CannonRules.SpeedForRange: throws new ArgumentOutOfRangeException(nameof(pitchDegrees), pitchDegrees, \"the pitch  (line 68)");
                }
                throw new ArgumentOutOfRangeException(nameof(pitchDegrees), pitchDegrees, "the pitch must be between 0 and 90 degrees");
            }

            // This inverts the flat-ground range formula range = v² sin(2θ) / g into v =
            // sqrt(range × g / sin 2θ). For example, range 100, gravity 10 and pitch 45 give sin
            // 90° = 1 and v = sqrt(1000) ≈ 31.62. At pitch 30, sin 60° ≈ 0.866, so v ≈ 33.98.
            double sin = Math.Sin(2d * pitchDegrees * Math.PI / 180d);
            float result = (float)Math.Sqrt(range * gravity / sin);
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("CannonRules.SpeedForRange: returns " + result + " (line 70)");
            }
            return result;
        }

        /// <summary>
        /// Where a ball aimed at this range lands after striking something on the way: half-way
        /// from the hit to the target, and never short of the hit.
        /// </summary>
        internal static float PassThroughLanding(float target, float hit)
        {
            if (RuleLog.Due("CannonRules.PassThroughLanding", 2d))
            {
                RuleLog.Every("CannonRules.PassThroughLanding", 2d, "CannonRules.PassThroughLanding(target=" + RuleLog.Shown(target) + ", hit=" + RuleLog.Shown(hit) + ")");
            }
            // Negative targets and hits both count as 0. With target 40 and hit 10 the result is
            // 10 + 30 / 2 = 25. With hit 50 and target 40 the floor is already past the ceiling,
            // so the result is 50 and never falls short of the hit.
            float ceiling = Math.Max(0f, target);
            float floor = Math.Max(0f, hit);
            float result = floor >= ceiling ? floor : floor + (ceiling - floor) / 2f;
            if (RuleLog.Due("CannonRules.PassThroughLanding:82", 2d))
            {
                RuleLog.Every("CannonRules.PassThroughLanding:82", 2d, "CannonRules.PassThroughLanding: returns " + result + " (line 82)");
            }
            return result;
        }

        /// <summary>What striking a thing does to a ball.</summary>
        internal static ImpactOutcome OnImpact(ImpactKind kind, int passedSoFar)
        {
            if (RuleLog.Due("CannonRules.OnImpact", 2d))
            {
                RuleLog.Every("CannonRules.OnImpact", 2d, "CannonRules.OnImpact(kind=" + RuleLog.Shown(kind) + ", passedSoFar=" + RuleLog.Shown(passedSoFar) + ")");
            }
            // Ground stops the ball without damage, and Solid stops it with damage. Every other
            // kind passes through.
            if (kind == ImpactKind.Ground)
            {
                return ImpactOutcome.Stop;
            }
            if (kind == ImpactKind.Solid)
            {
                ImpactOutcome result = ImpactOutcome.StopWithDamage;
                if (RuleLog.Due("CannonRules.OnImpact:94", 2d))
                {
                    RuleLog.Every("CannonRules.OnImpact:94", 2d, "CannonRules.OnImpact: returns " + result + " because kind == ImpactKind.Solid (line 94)");
                }
                return result;
            }

            // The first creature passed leaves the ball at full strength. From the second on
            // (passedSoFar > 0), the outcome is the weakened pass-through.
            ImpactOutcome fallback = passedSoFar > 0 ? ImpactOutcome.PassThroughWeakened : ImpactOutcome.PassThrough;
            if (RuleLog.Due("CannonRules.OnImpact:95", 2d))
            {
                RuleLog.Every("CannonRules.OnImpact:95", 2d, "CannonRules.OnImpact: returns " + fallback + " (line 95)");
            }
            return fallback;
        }

        /// <summary>Whether a creature may be hit by the ball, taking PvP into account.</summary>
        internal static bool HitsCreature(HitCheck c)
        {
            if (RuleLog.Due("CannonRules.HitsCreature", 2d))
            {
                RuleLog.Every("CannonRules.HitsCreature", 2d, "CannonRules.HitsCreature(c=" + RuleLog.Shown(c) + ")");
            }
            // The PvP route needs the shooter's PvP on, and also needs either a non-player target
            // or a target that has PvP on too. An enemy of the shooter is hit whatever the PvP
            // flags are.
            bool pvpKill = c.ShooterPvp && (!c.TargetIsPlayer || c.TargetPvp);
            bool result = c.EnemyOfShooter || pvpKill;
            if (RuleLog.Due("CannonRules.HitsCreature:107", 2d))
            {
                RuleLog.Every("CannonRules.HitsCreature:107", 2d, "CannonRules.HitsCreature: returns " + result + " (line 107)");
            }
            return result;
        }

        /// <summary>The momentum left after passing through <paramref name="passed"/> creatures.</summary>
        internal static float MomentumAfter(int passed, float factor)
        {
            if (RuleLog.Due("CannonRules.MomentumAfter", 2d))
            {
                RuleLog.Every("CannonRules.MomentumAfter", 2d, "CannonRules.MomentumAfter(passed=" + RuleLog.Shown(passed) + ", factor=" + RuleLog.Shown(factor) + ")");
            }
            // The factor is clamped to [0, 1], so momentum can never grow. Zero or negative counts
            // give full momentum. For example, factor 0.6 after 3 creatures gives 0.6³ = 0.216,
            // and factor 1.5 is clamped to 1 and keeps 1.
            float f = factor < 0f ? 0f : factor > 1f ? 1f : factor;
            float result = passed <= 0 ? 1f : (float)Math.Pow(f, passed);
            if (RuleLog.Due("CannonRules.MomentumAfter:118", 2d))
            {
                RuleLog.Every("CannonRules.MomentumAfter:118", 2d, "CannonRules.MomentumAfter: returns " + result + " (line 118)");
            }
            return result;
        }

        /// <summary>An aim limited to its band.</summary>
        internal static float ClampAim(float wanted, float min, float max)
        {
            if (RuleLog.Due("CannonRules.ClampAim", 2d))
            {
                RuleLog.Every("CannonRules.ClampAim", 2d, "CannonRules.ClampAim(wanted=" + RuleLog.Shown(wanted) + ", min=" + RuleLog.Shown(min) + ", max=" + RuleLog.Shown(max) + ")");
            }
            // The max test comes first, so the result never exceeds max, even when min is above
            // max. With min 10 and max 5, a wanted 7 returns 5 here, and a wanted 3 reaches the
            // next step and returns Math.Min(10, 5) = 5.
            if (wanted > max)
            {
                return max;
            }

            float result = wanted < min ? Math.Min(min, max) : wanted;
            if (RuleLog.Due("CannonRules.ClampAim:126", 2d))
            {
                RuleLog.Every("CannonRules.ClampAim:126", 2d, "CannonRules.ClampAim: returns " + result + " (line 126)");
            }
            return result;
        }
    }

    /// <summary>
    /// Immutable carrier for the inputs of HitsCreature. ToString gives a short readable line of
    /// the four flags.
    /// </summary>
    internal readonly struct HitCheck
    {
        internal HitCheck(bool enemyOfShooter, bool shooterPvp, bool targetIsPlayer, bool targetPvp)
        {
            if (RuleLog.Due("HitCheck.HitCheck", 2d))
            {
                RuleLog.Every("HitCheck.HitCheck", 2d, "HitCheck.HitCheck(enemyOfShooter=" + RuleLog.Shown(enemyOfShooter) + ", shooterPvp=" + RuleLog.Shown(shooterPvp) + ", targetIsPlayer=" + RuleLog.Shown(targetIsPlayer) + ", targetPvp=" + RuleLog.Shown(targetPvp) + ")");
            }
            EnemyOfShooter = enemyOfShooter;
            ShooterPvp = shooterPvp;
            TargetIsPlayer = targetIsPlayer;
            TargetPvp = targetPvp;
        }

        internal bool EnemyOfShooter { get; }
        internal bool ShooterPvp { get; }
        internal bool TargetIsPlayer { get; }
        internal bool TargetPvp { get; }

        public override string ToString()
        {
            return "enemy " + EnemyOfShooter + ", shooter PvP " + ShooterPvp + ", player " + TargetIsPlayer + ", target PvP " + TargetPvp;
        }
    }
}
