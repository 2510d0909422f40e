/*
 * Tests the grenade throwing rules. An aim state machine decides, for each input, whether to
 * intercept attack, throw or cancel. An aim spot is moved by input within tuned limits. A launch
 * solver picks an elevation that reaches a target. A stepped flight simulation finds where the
 * throw lands. Solve and Simulate share ArcVector and the same speed, gravity and step values, so
 * a test can pass a solved direction through LaunchVelocity and Simulate and measure how far the
 * stepped flight lands from the target.
 */
using System;
using System.Collections.Generic;
using GunPowdered.Features.Grenades.Domain;
using Xunit;

namespace GunPowdered.Tests.Rules
{
    public class GrenadeRulesTests
    {
        /// <summary>
        /// Compares all five AimStep fields in one tuple, so a failure shows the whole step at
        /// once.
        /// </summary>
        private static void Step(AimStep s, AimPhase next, bool intercept, bool attack, bool suppressBlock, AimEvent happened)
        {
            Assert.Equal((next, intercept, attack, suppressBlock, happened), (s.Next, s.Intercept, s.Attack, s.SuppressBlock, s.Happened));
        }

        [Fact]
        public void Aim_IdlePressStartsAndIntercepts_BlockIgnoredWhileIdle()
        {
            // Pressing attack while idle starts aiming, and on that same step it intercepts the
            // attack and suppresses block; block alone while idle does nothing.
            Step(GrenadeAimRules.Next(AimPhase.Idle, true, false), AimPhase.Aiming, true, false, true, AimEvent.Started);
            Step(GrenadeAimRules.Next(AimPhase.Idle, false, true), AimPhase.Idle, false, false, false, AimEvent.None);
        }

        [Fact]
        public void Aim_WhileAiming_BlockCancelsOverHold_HoldKeeps_ReleaseThrowsOnce()
        {
            // While aiming, block wins over a held attack and cancels; holding attack alone keeps
            // aiming; releasing attack throws and returns to Idle, and Attack is true only on that
            // release step.
            Step(GrenadeAimRules.Next(AimPhase.Aiming, true, true), AimPhase.Cancelled, true, false, true, AimEvent.Cancelled);
            Step(GrenadeAimRules.Next(AimPhase.Aiming, true, false), AimPhase.Aiming, true, false, true, AimEvent.None);
            Step(GrenadeAimRules.Next(AimPhase.Aiming, false, false), AimPhase.Idle, true, true, true, AimEvent.Thrown);
        }

        [Fact]
        public void Aim_AfterCancel_HeldAttackStaysInterceptedButMayBlock_ReleaseFreesIt()
        {
            // After a cancel, the attack that is still held stays intercepted but block is no
            // longer suppressed; once attack is released the phase returns to Idle with nothing
            // intercepted.
            Step(GrenadeAimRules.Next(AimPhase.Cancelled, true, false), AimPhase.Cancelled, true, false, false, AimEvent.None);
            Step(GrenadeAimRules.Next(AimPhase.Cancelled, false, true), AimPhase.Idle, false, false, false, AimEvent.None);
        }

        [Fact]
        public void AimSpot_StartsStraightAheadInRange_MoveClampsEachAxis()
        {
            // From these asserts, distance stays within 2..12 and the side angle within ±30; in
            // Move, the second input scales by 0.5 into distance and the first scales by 2 into
            // degrees.
            var tuning = new AimTuning(0.5f, 2f, 2f, 12f, 30f);
            // Start keeps the side angle at 0 and clamps the wanted distance, so 20 becomes 12 and
            // 0 becomes 2.
            var far = AimSpot.Start(20f, tuning);
            Assert.Equal((12f, 0f), (far.Distance, far.SideDegrees));
            Assert.Equal(2f, AimSpot.Start(0f, tuning).Distance);

            var spot = new AimSpot(10f, 0f);
            // The side moves 3 × 2 = 6 degrees and the distance moves 10 + 2 × 0.5 = 11.
            var moved = spot.Move(3f, 2f, tuning);
            Assert.Equal((11f, 6f), (moved.Distance, moved.SideDegrees));
            Assert.Equal(12f, spot.Move(0f, 6f, tuning).Distance);
            Assert.Equal(2f, spot.Move(0f, -100f, tuning).Distance);
            Assert.Equal(30f, spot.Move(100f, 0f, tuning).SideDegrees);
            Assert.Equal(-30f, spot.Move(-100f, 0f, tuning).SideDegrees);
        }

        [Fact]
        public void Solve_RejectsBadSpeedGravityOrStep()
        {
            var a = new ArcVector(0, 0, 0);
            var b = new ArcVector(5, 0, 0);
            // Non-positive speed or gravity, or a negative step, throws
            // ArgumentOutOfRangeException naming that parameter.
            Assert.Equal("speed", Assert.Throws<ArgumentOutOfRangeException>(() => LaunchSolver.Solve(a, b, 0f, 10f)).ParamName);
            Assert.Equal("gravity", Assert.Throws<ArgumentOutOfRangeException>(() => LaunchSolver.Solve(a, b, 10f, 0f)).ParamName);
            Assert.Equal("step", Assert.Throws<ArgumentOutOfRangeException>(() => LaunchSolver.Solve(a, b, 10f, 10f, -0.01f)).ParamName);
        }

        [Fact]
        public void Solve_StraightAboveAimsUp_ReachableTakesTheLowArc_UnreachableFallsBack()
        {
            // A target 50 up and only 0.005 off to the side gives a straight-up aim at 90°,
            // reported as reachable.
            var up = LaunchSolver.Solve(new ArcVector(1, 0, 1), new ArcVector(1, 50, 1.005f), 10f, 10f);
            Assert.True(up.Reachable);
            Assert.Equal(90f, up.ElevationDegrees);
            Assert.Equal((0f, 1f, 0f), (up.Direction.X, up.Direction.Y, up.Direction.Z));

            // v 10, g 10, d 5: tan θ = (100 - √7500) / 50, about 15°, toward -z.
            var low = LaunchSolver.Solve(new ArcVector(0, 0, 0), new ArcVector(0, 0, -5), 10f, 10f);
            Assert.True(low.Reachable);
            Assert.Equal(15f, low.ElevationDegrees, 3);
            Assert.Equal(0f, low.Direction.X, 5);
            // The unit direction splits into cos 15° horizontally along -z and sin 15° vertically.
            Assert.Equal(-Math.Cos(Math.PI / 12), low.Direction.Z, 4);
            Assert.Equal(Math.Sin(Math.PI / 12), low.Direction.Y, 4);

            // d 20 is out of reach: tan θ = v² / (g d) = 0.5.
            var far = LaunchSolver.Solve(new ArcVector(0, 0, 0), new ArcVector(20, 0, 0), 10f, 10f);
            Assert.False(far.Reachable);
            Assert.Equal(Math.Atan(0.5) * 180 / Math.PI, far.ElevationDegrees, 3);
            // When nothing is in reach, the fallback elevation ignores the step: step 0.02 gives
            // the same angle as no step.
            Assert.Equal(far.ElevationDegrees, LaunchSolver.Solve(new ArcVector(0, 0, 0), new ArcVector(20, 0, 0), 10f, 10f, 0.02f).ElevationDegrees);
        }

        [Fact]
        public void Solve_StepCorrectionAimsHigher_AndLandsTheSteppedFlightNearerTheTarget()
        {
            var spawn = new ArcVector(0, 0, 0);
            var target = new ArcVector(5, 0, 0);
            var plain = LaunchSolver.Solve(spawn, target, 10f, 10f);
            // With step 0.02 the solver aims higher than the exact-arc answer, to make up for the
            // stepped flight falling short.
            var corrected = LaunchSolver.Solve(spawn, target, 10f, 10f, 0.02f);
            Assert.True(corrected.Reachable);
            Assert.True(corrected.ElevationDegrees > plain.ElevationDegrees);

            // Ground hit for Simulate: when a segment crosses y = 0 going down, it returns the
            // fraction of the segment at the crossing, p.Y / (p.Y - q.Y), so going from 0.3 to
            // -0.1 gives 0.75; otherwise it returns null.
            Func<ArcVector, ArcVector, float?> ground = (p, q) => q.Y <= 0f && p.Y > 0f ? p.Y / (p.Y - q.Y) : (float?)null;
            var points = new List<ArcVector>();
            // Flies the solved direction at speed 10 with gravity 10, no drag, 0.02 steps and a 6
            // second limit, and measures how far the landing x is from 5.
            float Miss(LaunchSolution s) => Math.Abs(ThrowArcRules.Simulate(spawn, ThrowArcRules.LaunchVelocity(s.Direction, 10f), 10f, 0f, 0.02f, 6f, ground, points).Landing.X - 5f);
            float plainMiss = Miss(plain);
            float correctedMiss = Miss(corrected);
            // The corrected aim must land at least four times nearer to the target than the plain
            // aim.
            Assert.True(correctedMiss < plainMiss / 4, $"corrected {correctedMiss}, plain {plainMiss}");
        }

        [Fact]
        public void ArcStep_VelocityFirstThenPosition_QuadraticDrag()
        {
            var p = new ArcVector(0, 0, 0);
            var v = new ArcVector(1, 0, 0);
            // With gravity 10 and step 0.1, velocity is updated first (y goes from 0 to -1) and
            // the position then moves by the new velocity, so y reaches -0.1 instead of staying at
            // 0.
            ThrowArcRules.Step(ref p, ref v, 10f, 0f, 0.1f);
            Assert.Equal((1f, -1f), (v.X, v.Y));
            Assert.Equal(0.1f, p.X, 6);
            Assert.Equal(-0.1f, p.Y, 6);

            p = new ArcVector(0, 0, 0);
            v = new ArcVector(10, 0, 0);
            // Drag 0.1 at speed 10 removes 0.1 × 10² × 0.1 = 1, leaving 9, and the position
            // advances 0.9 using the slowed velocity.
            ThrowArcRules.Step(ref p, ref v, 0f, 0.1f, 0.1f);
            Assert.Equal(9f, v.X, 5);
            Assert.Equal(0.9f, p.X, 5);
        }

        [Fact]
        public void Simulate_RejectsZeroStep_TimesOutWithoutHit()
        {
            var points = new List<ArcVector> { new ArcVector(9, 9, 9) };
            var start = new ArcVector(1, 2, 3);
            // A zero step throws, naming dt.
            Assert.Equal("dt", Assert.Throws<ArgumentOutOfRangeException>(() => ThrowArcRules.Simulate(start, start, 10f, 0f, 0f, 1f, (a, b) => null, points)).ParamName);

            // A zero time limit takes no step: the throw is not landed, steps and seconds are
            // zero, the landing is the start, and the points list ends with a single entry.
            var none = ThrowArcRules.Simulate(start, new ArcVector(1, 0, 0), 0f, 0f, 0.02f, 0f, (a, b) => 0f, points);
            Assert.False(none.Landed);
            Assert.Equal((1f, 0, 0f), (none.Landing.X, none.Steps, none.Seconds));
            Assert.Single(points);

            // Steps of 0.25 under a one-second limit take 4 steps at speed 1, ending at x = 1 + 1
            // = 2 without landing; the list holds the start plus one point per step, 5 in all.
            var timeout = ThrowArcRules.Simulate(start, new ArcVector(1, 0, 0), 0f, 0f, 0.25f, 1f, (a, b) => null, points);
            Assert.False(timeout.Landed);
            Assert.Equal((4, 1f, 2f), (timeout.Steps, timeout.Seconds, timeout.Landing.X));
            Assert.Equal(5, points.Count);
            Assert.Equal(start.X, points[0].X);
        }

        [Fact]
        public void Simulate_HitCutsTheStep_ContactClamped()
        {
            var points = new List<ArcVector>();
            int calls = 0;
            // The hit test reports contact at half a step on its third call, so two full 0.02
            // steps plus half a step give 0.05 seconds and x = 0.05, and that cut point is stored
            // as the last of 4 points.
            var hit = ThrowArcRules.Simulate(new ArcVector(0, 0, 0), new ArcVector(1, 0, 0), 0f, 0f, 0.02f, 6f,
                (a, b) => ++calls == 3 ? 0.5f : (float?)null, points);
            Assert.True(hit.Landed);
            Assert.Equal(3, hit.Steps);
            Assert.Equal(0.05f, hit.Seconds, 6);
            Assert.Equal(0.05f, hit.Landing.X, 6);
            Assert.Equal(4, points.Count);
            Assert.Equal(0.05f, points[3].X, 6);

            // A contact fraction above 1 is clamped to 1, so a hit on the first step lands at the
            // end of the full step, 0.02.
            var late = ThrowArcRules.Simulate(new ArcVector(0, 0, 0), new ArcVector(1, 0, 0), 0f, 0f, 0.02f, 6f, (a, b) => 1.7f, points);
            Assert.Equal((1, 0.02f, 0.02f), (late.Steps, late.Seconds, late.Landing.X));
        }

        [Fact]
        public void LaunchVelocity_ScalesAimToSpeed_ZeroAimGivesZero_BlastUses3dDistanceInclusive()
        {
            // Direction (0, 3, 4) has length 5, so it is normalized and scaled to speed 10, giving
            // (0, 6, 8); a zero direction stays zero instead of dividing by zero.
            var v = ThrowArcRules.LaunchVelocity(new ArcVector(0, 3, 4), 10f);
            Assert.Equal((0f, 6f, 8f), (v.X, v.Y, v.Z));
            var zero = ThrowArcRules.LaunchVelocity(new ArcVector(0, 0, 0), 10f);
            Assert.Equal((0f, 0f, 0f), (zero.X, zero.Y, zero.Z));

            // InBlast uses 3D distance and includes the radius itself: distance 5 is inside radius
            // 5 but outside 4.99, while FlatDistanceTo ignores y and gives 3.
            Assert.True(ThrowArcRules.InBlast(new ArcVector(0, 0, 0), new ArcVector(3, 4, 0), 5f));
            Assert.False(ThrowArcRules.InBlast(new ArcVector(0, 0, 0), new ArcVector(3, 4, 0), 4.99f));
            Assert.Equal(3f, new ArcVector(0, 0, 0).FlatDistanceTo(new ArcVector(3, 4, 0)));
        }
    }
}
