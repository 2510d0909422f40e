/*
 * Tests the musket rules. They cover gamepad binding text, when reloading is refused, which
 * off-hand items fit, cartridge counts for a load of at most five, recoil force, shot and reload
 * timing, and parsing of the stored count. They also cover the pose rules, which turn an action,
 * its elapsed time and a carry value into per-channel values. Those values are written into a
 * caller's float array of MusketPoses.Count entries, blended between the fixed MusketPoses rows.
 * The raise, lower and carry rules produce the carry that drives the blend.
 */
using System;
using GunPowdered.Features.Musket.Domain;
using Xunit;

namespace GunPowdered.Tests.Rules
{
    public class MusketRulesTests
    {
        [Fact]
        public void PadBinding_BlankOrNoneSwitchesOff_JoyPrefixAddedCaseSensitively()
        {
            // Null, blank and a trimmed "none" switch the binding off. Other names are trimmed and
            // get "Joy" prepended unless they already start with it, checked case-sensitively, so
            // "joyButton0" becomes "JoyjoyButton0".
            Assert.Null(MusketRules.PadBinding(null));
            Assert.Null(MusketRules.PadBinding("   "));
            Assert.Null(MusketRules.PadBinding(" none "));
            Assert.Equal("JoyButton0", MusketRules.PadBinding("JoyButton0"));
            Assert.Equal("JoyjoyButton0", MusketRules.PadBinding("joyButton0"));
            Assert.Equal("JoyButton3", MusketRules.PadBinding(" Button3 "));
        }

        [Fact]
        public void PadReloadAllowed_RefusedOnlyForUseWhileHovering()
        {
            // Only a trimmed "use" binding is refused, and only while hovering; other bindings and
            // null are allowed.
            Assert.False(MusketRules.PadReloadAllowed(" use ", true));
            Assert.True(MusketRules.PadReloadAllowed("Use", false));
            Assert.True(MusketRules.PadReloadAllowed("JoyButton2", true));
            Assert.True(MusketRules.PadReloadAllowed(null, true));
        }

        [Fact]
        public void ReloadMoving_SwimmingBeforeInAir_GroundedIsFine()
        {
            // Swimming is reported before being in the air; on the ground the result is null.
            Assert.Equal(MusketRules.ReloadSwimming, MusketRules.WhyNotReloadMoving(false, true));
            Assert.Equal(MusketRules.ReloadInAir, MusketRules.WhyNotReloadMoving(false, false));
            Assert.Null(MusketRules.WhyNotReloadMoving(true, false));
        }

        [Fact]
        public void Hands_OnlyTorchOrShieldBesideLoweredMusket_AimHintNamesTheKey()
        {
            // Item names must match exactly, so "torch" in lower case and null do not fit.
            Assert.True(MusketRules.FitsBesideLoweredMusket("Torch"));
            Assert.True(MusketRules.FitsBesideLoweredMusket("Shield"));
            Assert.False(MusketRules.FitsBesideLoweredMusket("torch"));
            Assert.False(MusketRules.FitsBesideLoweredMusket(null));

            // The key is added in parentheses only when one is given; null and empty leave the
            // plain hint.
            Assert.Equal(MusketRules.NotAimed, MusketRules.AimFirst(null));
            Assert.Equal(MusketRules.NotAimed, MusketRules.AimFirst(""));
            Assert.Equal(MusketRules.NotAimed + " (R)", MusketRules.AimFirst("R"));
        }

        [Fact]
        public void Reload_FreeChambersCappedByCarried_CountsClampedFirst()
        {
            // Free chambers (5 minus loaded) are capped by the cartridges carried: 3 loaded with
            // 10 carried gives 2. Loaded counts are clamped into 0..5 first, and negative carried
            // counts give 0.
            Assert.Equal(2, MusketRules.CartridgesToLoad(3, 10));
            Assert.Equal(1, MusketRules.CartridgesToLoad(3, 1));
            Assert.Equal(5, MusketRules.CartridgesToLoad(-3, 10));
            Assert.Equal(0, MusketRules.CartridgesToLoad(9, 10));
            Assert.Equal(0, MusketRules.CartridgesToLoad(2, -1));

            // The clamped count plus the cartridges carried, capped at 5: 3 + 1 = 4, 3 + 9 stops
            // at 5, -3 counts as 0 so adding 2 gives 2, and 8 becomes 5.
            Assert.Equal(4, MusketRules.AfterReload(3, 1));
            Assert.Equal(5, MusketRules.AfterReload(3, 9));
            Assert.Equal(2, MusketRules.AfterReload(-3, 2));
            Assert.Equal(5, MusketRules.AfterReload(8, 3));
        }

        [Fact]
        public void Reload_WhyNot_FullBeforeNoCartridges()
        {
            // Full is reported before a lack of cartridges, and any count of 5 or more counts as
            // full.
            Assert.Equal(MusketRules.Full, MusketRules.WhyNotReload(5, 0));
            Assert.Equal(MusketRules.Full, MusketRules.WhyNotReload(7, 3));
            Assert.Equal(MusketRules.NoCartridges, MusketRules.WhyNotReload(2, 0));
            Assert.Null(MusketRules.WhyNotReload(2, 1));
        }

        [Fact]
        public void Shot_EmptyCannotFire_AfterShotNeverBelowZero_AutoReloadWhenEmptiedAndCarrying()
        {
            // Zero or fewer loaded cannot fire. AfterShot clamps into 0..5 and then removes one,
            // so 9 gives 4 and 0 stays 0. Auto-reload needs an empty count of 0 or less and at
            // least one cartridge carried.
            Assert.Equal(MusketRules.Empty, MusketRules.WhyNotFire(0));
            Assert.Equal(MusketRules.Empty, MusketRules.WhyNotFire(-2));
            Assert.Null(MusketRules.WhyNotFire(1));

            Assert.Equal(2, MusketRules.AfterShot(3));
            Assert.Equal(0, MusketRules.AfterShot(0));
            Assert.Equal(4, MusketRules.AfterShot(9));

            Assert.True(MusketRules.AutoReloads(0, 1));
            Assert.True(MusketRules.AutoReloads(-1, 1));
            Assert.False(MusketRules.AutoReloads(1, 5));
            Assert.False(MusketRules.AutoReloads(0, 0));
        }

        [Fact]
        public void Recoil_TwoTimesMetresTimesMassOverFactor_CappedFactor_NoPushForBadInput()
        {
            // Force is 2 × metres × mass / (1 + factor): 2 × 0.25 × 50 = 25 with factor 0. The
            // factor is capped at 0, so 0.5 still gives 25, while -0.5 gives 50. A factor of -1,
            // zero metres or zero mass gives 0.
            Assert.Equal(25f, MusketRules.RecoilPushForce(0.25f, 50f, 0f), 4);
            Assert.Equal(25f, MusketRules.RecoilPushForce(0.25f, 50f, 0.5f), 4);
            Assert.Equal(50f, MusketRules.RecoilPushForce(0.25f, 50f, -0.5f), 4);
            Assert.Equal(0f, MusketRules.RecoilPushForce(0.25f, 50f, -1f));
            Assert.Equal(0f, MusketRules.RecoilPushForce(0f, 50f, 0f));
            Assert.Equal(0f, MusketRules.RecoilPushForce(0.25f, 0f, 0f));
        }

        [Fact]
        public void Timing_ShotIntervalInclusive_CartridgesDueFloorOfStrokes()
        {
            // At least 0.8 s must have passed since the last shot, inclusive; a last-shot time
            // later than now never counts as over.
            Assert.True(MusketRules.ShotIntervalOver(0.8f, 0f));
            Assert.False(MusketRules.ShotIntervalOver(0.79f, 0f));
            Assert.False(MusketRules.ShotIntervalOver(5f, 6f));

            // 3.6 / 1.2 is 2.9999998 in float: the margin keeps it at 3.
            Assert.Equal(3, MusketRules.CartridgesDue(0f, 3.6f));
            // With the default 1.2 s stroke, 10 s gives floor(8.33) = 8; no elapsed time or
            // negative time gives 0. A third argument of 2 s gives 2 over 5 s, while 0.01 falls
            // back to the default and still gives 3.
            Assert.Equal(8, MusketRules.CartridgesDue(0f, 10f));
            Assert.Equal(0, MusketRules.CartridgesDue(5f, 5f));
            Assert.Equal(0, MusketRules.CartridgesDue(5f, 4f));
            Assert.Equal(3, MusketRules.CartridgesDue(0f, 3.6f, 0.01f));
            Assert.Equal(2, MusketRules.CartridgesDue(0f, 5f, 2f));
        }

        [Fact]
        public void Stored_ParseLoadedClamps_UnparsableIsZero_LoadTextShowsClamped()
        {
            // Parsed counts are clamped into 0..5; null, non-numeric or too-large text gives 0.
            // LoadText shows the clamped count out of 5.
            Assert.Equal(3, MusketRules.ParseLoaded("3"));
            Assert.Equal(0, MusketRules.ParseLoaded("-2"));
            Assert.Equal(5, MusketRules.ParseLoaded("12"));
            Assert.Equal(0, MusketRules.ParseLoaded(null));
            Assert.Equal(0, MusketRules.ParseLoaded("abc"));
            Assert.Equal(0, MusketRules.ParseLoaded("99999999999"));

            Assert.Equal("3/5", MusketRules.LoadText(3));
            Assert.Equal("5/5", MusketRules.LoadText(7));
            Assert.Equal("0/5", MusketRules.LoadText(-1));
        }

        [Fact]
        public void Pose_IsNewAction_FirstSightSyncs_ThenActsOnChange()
        {
            // -1 means no value. A current value of -1 keeps the seen value (or 0), and a first
            // sight with seen -1 adopts the current value without acting. Only a real change
            // returns true and updates what was seen.
            int seen;
            Assert.False(MusketPoseRules.IsNewAction(-1, -1, out seen));
            Assert.Equal(0, seen);
            Assert.False(MusketPoseRules.IsNewAction(-1, 4, out seen));
            Assert.Equal(4, seen);
            Assert.False(MusketPoseRules.IsNewAction(3, -1, out seen));
            Assert.Equal(3, seen);
            Assert.True(MusketPoseRules.IsNewAction(4, 3, out seen));
            Assert.Equal(4, seen);
            Assert.False(MusketPoseRules.IsNewAction(4, 4, out seen));
        }

        /// <summary>
        /// Compares only the first MusketPoses.Count channels, each to four decimals.
        /// </summary>
        private static void Near(float[] expected, float[] actual)
        {
            for (int i = 0; i < MusketPoses.Count; i++) Assert.Equal(expected[i], actual[i], 4);
        }

        [Fact]
        public void Pose_Evaluate_CarryBlendsHoldToSide_FireFadesRecoil_ReloadStrokes()
        {
            // A null array or one of the wrong length is refused with false.
            Assert.False(MusketPoseRules.Evaluate(MusketAction.Hold, 0f, 0f, null));
            Assert.False(MusketPoseRules.Evaluate(MusketAction.Hold, 0f, 0f, new float[57]));

            var into = new float[MusketPoses.Count];
            Assert.True(MusketPoseRules.Evaluate(MusketAction.Hold, 0f, 0f, into));
            Near(MusketPoses.Hold, into);
            // Carry 5 is clamped to 1, which gives the Side row.
            MusketPoseRules.Evaluate(MusketAction.Hold, 0f, 5f, into);
            Near(MusketPoses.Side, into);

            // Fire at a negative time is clamped to 0, which is full Recoil. At 0.175 s channel 2
            // is a quarter of the way from Hold to Recoil, and at FireSeconds it is back to Hold.
            MusketPoseRules.Evaluate(MusketAction.Fire, -1f, 0f, into);
            Near(MusketPoses.Recoil, into);
            MusketPoseRules.Evaluate(MusketAction.Fire, 0.175f, 0f, into);
            Assert.Equal(MusketPoses.Hold[2] + (MusketPoses.Recoil[2] - MusketPoses.Hold[2]) * 0.25f, into[2], 4);
            MusketPoseRules.Evaluate(MusketAction.Fire, MusketPoseRules.FireSeconds, 0f, into);
            Near(MusketPoses.Hold, into);

            // At time 0 the reload weight is still 0, so the pose is Hold. The stroke then picks
            // between ReloadLow at 0 and ReloadHigh at 1, and carry 1 does not move the pose off
            // ReloadHigh.
            MusketPoseRules.Evaluate(MusketAction.Reload, 0f, 0f, into);
            Near(MusketPoses.Hold, into);
            MusketPoseRules.Evaluate(MusketAction.Reload, 0.6f, 1f, into);
            Near(MusketPoses.ReloadHigh, into);
            MusketPoseRules.Evaluate(MusketAction.Reload, 1.2f, 0f, into);
            Near(MusketPoses.ReloadLow, into);
        }

        [Fact]
        public void Pose_Stroke_SinePerCycle_ShortStrokeFallsBack_RodFollowsIt()
        {
            // The stroke is sin(π t / 1.2) on the time within each 1.2 s cycle: 0.6 s gives 1, and
            // 1.5 s is 0.3 s into the second cycle, giving sin(π/4). Negative time gives 0. A
            // stroke length of 0.01 falls back to the default, while 2 s puts the peak at 1 s. The
            // rod runs from RodLow at stroke 0 to RodHigh at stroke 1.
            Assert.Equal(1f, MusketPoseRules.Stroke(0.6f), 4);
            Assert.Equal((float)Math.Sin(Math.PI * 0.25), MusketPoseRules.Stroke(1.5f), 4);
            Assert.Equal(0f, MusketPoseRules.Stroke(-1f));
            Assert.Equal(1f, MusketPoseRules.Stroke(0.6f, 0.01f), 4);
            Assert.Equal(1f, MusketPoseRules.Stroke(1f, 2f), 4);
            Assert.Equal(MusketPoses.RodLow, MusketPoseRules.RodAboveMuzzle(0f), 5);
            Assert.Equal(MusketPoses.RodHigh, MusketPoseRules.RodAboveMuzzle(0.6f), 4);
        }

        [Fact]
        public void Pose_RaiseLowerAndReadiness()
        {
            // Lowering needs a run of at least LowerAfterSeconds; 0.19 s is too short.
            Assert.True(MusketPoseRules.RunsLongEnough(MusketPoseRules.LowerAfterSeconds));
            Assert.False(MusketPoseRules.RunsLongEnough(0.19f));

            Assert.False(MusketPoseRules.NextRaised(true, true, true));
            Assert.True(MusketPoseRules.NextRaised(false, false, true));
            Assert.True(MusketPoseRules.NextRaised(true, false, false));
            Assert.False(MusketPoseRules.NextRaised(false, false, false));

            // GameOwnsPose is true when any of its flags is set, in both overloads; FacesAim needs
            // both flags.
            Assert.True(MusketPoseRules.GameOwnsPose(false, false, true));
            Assert.True(MusketPoseRules.GameOwnsPose(true, false));
            Assert.True(MusketPoseRules.GameOwnsPose(false, true));
            Assert.False(MusketPoseRules.GameOwnsPose(false, false));
            Assert.False(MusketPoseRules.FacesAim(true, false));
            Assert.True(MusketPoseRules.FacesAim(true, true));

            // Ready only with the first flag set and carry at most ReadyCarry, so -1 passes and
            // 0.03 is too far from ready.
            Assert.True(MusketPoseRules.ReadyToFire(true, MusketPoseRules.ReadyCarry));
            Assert.True(MusketPoseRules.ReadyToFire(true, -1f));
            Assert.False(MusketPoseRules.ReadyToFire(true, 0.03f));
            Assert.False(MusketPoseRules.ReadyToFire(false, 0f));
        }

        [Fact]
        public void Pose_NextCarry_RaiseOverPointFour_LowerOverQuarter_NoOvershoot()
        {
            // Raising lowers carry by step / 0.4 (0.5 to 0.45), and lowering raises it by step /
            // 0.25 (0.5 to 0.58). Results clamp into 0..1 without overshooting, and even a zero
            // step clamps an out-of-range carry, 1.5 to 1.
            Assert.Equal(0.45f, MusketPoseRules.NextCarry(0.5f, true, 0.02f), 5);
            Assert.Equal(0.58f, MusketPoseRules.NextCarry(0.5f, false, 0.02f), 5);
            Assert.Equal(0f, MusketPoseRules.NextCarry(0.03f, true, 0.02f));
            Assert.Equal(1f, MusketPoseRules.NextCarry(0.95f, false, 0.02f));
            Assert.Equal(0.5f, MusketPoseRules.NextCarry(0.5f, true, 0f));
            Assert.Equal(1f, MusketPoseRules.NextCarry(1.5f, false, 0f));
        }

        [Fact]
        public void Pose_Weights_LeftArmChannelsAndBlendWeights()
        {
            // The checked boundaries put the left arm at channels 0 through 8 and 18 through 37.
            foreach (int i in new[] { 0, 8, 18, 37 }) Assert.True(MusketPoseRules.IsLeftArm(i), i.ToString());
            foreach (int i in new[] { -1, 9, 17, 38, 57 }) Assert.False(MusketPoseRules.IsLeftArm(i), i.ToString());

            // The weight blends from 1 toward the second value by the first and is clamped to
            // 0..1: (1, 0.4) gives 0.4, (0.5, 0) gives 0.5, and (2, -1) gives 0.
            Assert.Equal(1f, MusketPoseRules.LeftArmWeight(0f, 0f));
            Assert.Equal(0.4f, MusketPoseRules.LeftArmWeight(1f, 0.4f), 5);
            Assert.Equal(0.5f, MusketPoseRules.LeftArmWeight(0.5f, 0f));
            Assert.Equal(0f, MusketPoseRules.LeftArmWeight(2f, -1f));

            // ReloadWeight is 0 outside Reload and ramps with time: 0.125 s gives 0.5 and 1 s
            // gives 1. SpineSteadiness is 0 during Reload and 1 minus the value for Hold, so 0.25
            // gives 0.75.
            Assert.Equal(0f, MusketPoseRules.ReloadWeight(MusketAction.Fire, 1f));
            Assert.Equal(0.5f, MusketPoseRules.ReloadWeight(MusketAction.Reload, 0.125f));
            Assert.Equal(1f, MusketPoseRules.ReloadWeight(MusketAction.Reload, 1f));

            Assert.Equal(0f, MusketPoseRules.SpineSteadiness(MusketAction.Reload, 0f));
            Assert.Equal(0.75f, MusketPoseRules.SpineSteadiness(MusketAction.Hold, 0.25f));
        }

        [Fact]
        public void Pose_FollowFactor_FrameRateIndependent()
        {
            // The factor is 1 - e^(-dt/τ): a zero dt gives 0, and a zero τ snaps to 1. Two 0.05
            // steps compound to the same result as one 0.1 step, so the result does not depend on
            // frame rate. Clamp01 passes NaN through unchanged.
            Assert.Equal(0f, MusketPoseRules.FollowFactor(0f, 1f));
            Assert.Equal(1f, MusketPoseRules.FollowFactor(0.1f, 0f));
            Assert.Equal(1f - (float)Math.Exp(-1), MusketPoseRules.FollowFactor(1f, 1f), 5);
            float one = MusketPoseRules.FollowFactor(0.05f, 0.2f);
            Assert.Equal(MusketPoseRules.FollowFactor(0.1f, 0.2f), 1f - (1f - one) * (1f - one), 5);
            Assert.True(float.IsNaN(MusketPoseRules.Clamp01(float.NaN)));
        }

        [Fact]
        public void Poses_EveryRowHasCountEntries_RecoilAndReloadDifferOnlyWhereDocumented()
        {
            // Every row has Count entries, and channels 0, 1, 9 and 10 are the same in all rows.
            // Recoil differs from Hold only below channel 18, and ReloadLow and ReloadHigh differ
            // only in channels 2 to 8.
            var rows = new[] { MusketPoses.Hold, MusketPoses.Recoil, MusketPoses.Side, MusketPoses.ReloadLow, MusketPoses.ReloadHigh };
            foreach (var row in rows)
            {
                Assert.Equal(MusketPoses.Count, row.Length);
                foreach (int i in new[] { 0, 1, 9, 10 }) Assert.Equal(MusketPoses.Hold[i], row[i]);
            }
            for (int i = 18; i < MusketPoses.Count; i++) Assert.Equal(MusketPoses.Hold[i], MusketPoses.Recoil[i]);
            for (int i = 0; i < MusketPoses.Count; i++)
            {
                if (i < 2 || i > 8) Assert.Equal(MusketPoses.ReloadLow[i], MusketPoses.ReloadHigh[i]);
            }
        }
    }
}
