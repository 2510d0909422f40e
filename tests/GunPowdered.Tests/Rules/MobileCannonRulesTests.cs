/*
 * Tests the rules for the mobile cannon and the Asksvin that tows it. They cover standing at the
 * handle, pull speed and stamina, notch-based barrel aiming, loading, lighting, range, reversing
 * and steering the animal, and the towing checks and forces. Each rule is a static function of
 * numbers and flags, so edge values are fed in directly. The WhyNot methods return the first
 * failing reason in a fixed priority order, or null when the action may go ahead.
 */
using GunPowdered.Features.MobileCannon.Domain;
using Xunit;

namespace GunPowdered.Tests.Rules
{
    public class MobileCannonRulesTests
    {
        [Fact]
        public void OnHandle_WithinInclusiveReach_NaNNever()
        {
            // Reach is inclusive, 1.21 is already out of reach, and NaN never counts as being on
            // the handle.
            Assert.True(CartUseRules.OnHandle(CartUseRules.HandleReach));
            Assert.False(CartUseRules.OnHandle(1.21f));
            Assert.False(CartUseRules.OnHandle(float.NaN));
        }

        [Fact]
        public void Pull_CapSpeedBetweenZeroAndMax_StaminaOnlyWhenMoving_LetsGoNearZero()
        {
            // CapSpeed clamps the speed into 0..max; a negative max gives 0 instead of a negative
            // cap.
            Assert.Equal(5f, MobileCannonPullRules.CapSpeed(7f, 5f));
            Assert.Equal(0f, MobileCannonPullRules.CapSpeed(-2f, 5f));
            Assert.Equal(3f, MobileCannonPullRules.CapSpeed(3f, 5f));
            Assert.Equal(0f, MobileCannonPullRules.CapSpeed(3f, -1f));

            // Stamina cost is speed × step × rate, so 1 × 0.02 × 5 = 0.1; standing still, a
            // negative step or a negative rate costs nothing.
            Assert.Equal(0.1f, MobileCannonPullRules.StaminaCost(1f, 0.02f, 5f), 6);
            Assert.Equal(0f, MobileCannonPullRules.StaminaCost(MobileCannonPullRules.StandingSpeed, 0.02f, 5f));
            Assert.Equal(0f, MobileCannonPullRules.StaminaCost(1f, -0.02f, 5f));
            Assert.Equal(0f, MobileCannonPullRules.StaminaCost(1f, 0.02f, -5f));

            // Letting go triggers at small speeds: 0.01 lets go and 0.02 does not.
            Assert.True(MobileCannonPullRules.LetsGo(0.01f));
            Assert.False(MobileCannonPullRules.LetsGo(0.02f));
        }

        [Fact]
        public void Aim_TurnByNotchesOnly_ClampedToSortedBand()
        {
            // 10 minus 2 notches of 2.5 gives 5. The band's ends are sorted first and the step's
            // sign is ignored, so swapped ends with a step of -2.5 give the same 5.
            Assert.Equal(5f, MobileCannonAimRules.Turn(10f, -2, 2.5f, 0f, 30f));
            Assert.Equal(5f, MobileCannonAimRules.Turn(10f, -2, -2.5f, 30f, 0f));
            // 28 + 7.5 clamps to 30, and 2 - 7.5 clamps to 0.
            Assert.Equal(30f, MobileCannonAimRules.Turn(28f, 3, 2.5f, 0f, 30f));
            Assert.Equal(0f, MobileCannonAimRules.Turn(2f, -3, 2.5f, 0f, 30f));
        }

        [Fact]
        public void Aim_ScrollAndPadGiveOneNotch_CrankAndScrewFollowPitch()
        {
            // A scroll delta gives one notch in its own sign once it clears a small dead zone:
            // -0.002 counts and 0.001 does not.
            Assert.Equal(1, MobileCannonAimRules.Notches(0.5f));
            Assert.Equal(-1, MobileCannonAimRules.Notches(-0.002f));
            Assert.Equal(0, MobileCannonAimRules.Notches(0.001f));
            // Both pad buttons or neither cancel to 0; the first alone gives +1 and the second
            // alone gives -1.
            Assert.Equal(0, MobileCannonAimRules.PadNotches(true, true));
            Assert.Equal(0, MobileCannonAimRules.PadNotches(false, false));
            Assert.Equal(1, MobileCannonAimRules.PadNotches(true, false));
            Assert.Equal(-1, MobileCannonAimRules.PadNotches(false, true));
            // CrankAngle scales pitch by 30, so 2 gives 60; ScrewDrop at 30° is half of BreechArm.
            Assert.Equal(60f, MobileCannonAimRules.CrankAngle(2f));
            Assert.Equal(MobileCannonAimRules.BreechArm / 2f, MobileCannonAimRules.ScrewDrop(30f), 5);
        }

        [Fact]
        public void Fire_WhyNotLoad_LoadedThenPowderThenBall()
        {
            // Priority order: already loaded, then too little powder (the message names the
            // required count), then no ball; null means loading may go ahead.
            Assert.Equal(MobileCannonFireRules.AlreadyLoaded, MobileCannonFireRules.WhyNotLoad(true, 0, 3, 0));
            Assert.Equal("You need 3 Gunpowder", MobileCannonFireRules.WhyNotLoad(false, 2, 3, 5));
            Assert.Equal(MobileCannonFireRules.NeedBall, MobileCannonFireRules.WhyNotLoad(false, 3, 3, 0));
            Assert.Null(MobileCannonFireRules.WhyNotLoad(false, 3, 3, 1));
        }

        [Fact]
        public void Fire_WhyNotLight_NotLoadedThenBurningThenTorch()
        {
            // Priority order for lighting: not loaded, then the fuse already burning, then no
            // torch.
            Assert.Equal(MobileCannonFireRules.NotLoaded, MobileCannonFireRules.WhyNotLight(false, true, true));
            Assert.Equal(MobileCannonFireRules.FuseBurning, MobileCannonFireRules.WhyNotLight(true, true, false));
            Assert.Equal(MobileCannonFireRules.NeedTorch, MobileCannonFireRules.WhyNotLight(true, false, false));
            Assert.Null(MobileCannonFireRules.WhyNotLight(true, false, true));
        }

        [Fact]
        public void Fire_RangeIsFlatGroundFormula_NeverNegative()
        {
            // Flat-ground range is v² sin 2θ / g: 400 × sin 90° / 9.81. Zero gravity or zero speed
            // gives 0, and so do angles where sin 2θ is negative, such as -10° and 100°.
            Assert.Equal(400f / 9.81f, MobileCannonFireRules.Range(20f, 45f, 9.81f), 3);
            Assert.Equal(0f, MobileCannonFireRules.Range(20f, 45f, 0f));
            Assert.Equal(0f, MobileCannonFireRules.Range(0f, 45f, 9.81f));
            Assert.Equal(0f, MobileCannonFireRules.Range(20f, -10f, 9.81f));
            Assert.Equal(0f, MobileCannonFireRules.Range(20f, 100f, 9.81f));
        }

        [Fact]
        public void Reverse_BackOnlyWithoutRun_TurnInputDeadZone_TurnStepClamped()
        {
            // Backing up needs the stick below -0.5 and no run: -0.6 without run backs up, -0.6
            // with run does not, and -0.5 itself does not.
            Assert.True(AsksvinReverseRules.WantsBack(-0.6f, false));
            Assert.False(AsksvinReverseRules.WantsBack(-0.6f, true));
            Assert.False(AsksvinReverseRules.WantsBack(-0.5f, false));
            // Turn input beyond ±0.5 becomes ±1; anything within that band becomes 0.
            Assert.Equal(1, AsksvinReverseRules.TurnInput(0.6f));
            Assert.Equal(-1, AsksvinReverseRules.TurnInput(-0.6f));
            Assert.Equal(0, AsksvinReverseRules.TurnInput(0.5f));
            // The turn per step is held to 30 per second in either direction: inputs 1 and 3 both
            // give 0.6 over 0.02, and -2 over 0.1 gives -3.
            Assert.Equal(0.6f, AsksvinReverseRules.TurnStep(1f, 0.02f), 5);
            Assert.Equal(0.6f, AsksvinReverseRules.TurnStep(3f, 0.02f), 5);
            Assert.Equal(-3f, AsksvinReverseRules.TurnStep(-2f, 0.1f), 5);
        }

        [Fact]
        public void Reverse_Lead_LetGoBeyondSixMetres_ElseBackForwardOrStayByBand()
        {
            // Beyond 6 m the lead lets go. Within that, a gap of 0.4 between the first two values
            // moves the animal back or forward, and a gap of 0.3 either way leaves it where it is.
            Assert.Equal("let go", AsksvinReverseRules.Lead(1f, 1f, 6.1f));
            Assert.Equal("back", AsksvinReverseRules.Lead(0.6f, 1f, 6f));
            Assert.Equal("forward", AsksvinReverseRules.Lead(1.4f, 1f, 2f));
            Assert.Equal("stay", AsksvinReverseRules.Lead(0.3f, 0f, 2f));
            Assert.Equal("stay", AsksvinReverseRules.Lead(-0.3f, 0f, 2f));
        }

        [Fact]
        public void Reverse_StraightSpin_ThreePerRadianOff_CappedBothWays()
        {
            // Degrees off straight become radians × 3, so 10° gives about 0.524; the magnitude is
            // capped at 3.5 both ways, even when the cap is passed as -3.5.
            Assert.Equal(10f * 0.0174533f * 3f, AsksvinReverseRules.StraightSpin(10f, 3.5f), 5);
            Assert.Equal(3.5f, AsksvinReverseRules.StraightSpin(90f, 3.5f));
            Assert.Equal(-3.5f, AsksvinReverseRules.StraightSpin(-90f, -3.5f));
        }

        [Fact]
        public void Tow_WhyNotHarness_TameThenSaddleThenHarness()
        {
            // Harness priority: not tamed, then no saddle, then already harnessed.
            Assert.Equal(AsksvinTowRules.NotTamed, AsksvinTowRules.WhyNotHarness(false, false, true));
            Assert.Equal(AsksvinTowRules.NoSaddle, AsksvinTowRules.WhyNotHarness(true, false, true));
            Assert.Equal(AsksvinTowRules.HasHarness, AsksvinTowRules.WhyNotHarness(true, true, true));
            Assert.Null(AsksvinTowRules.WhyNotHarness(true, true, false));
        }

        [Fact]
        public void Tow_WhyNotHitch_TowedThenHeldThenNoAnimalInRange()
        {
            // Hitch priority: already towed, then held by a player, then no harnessed animal in
            // range; the message names the range.
            Assert.Equal(AsksvinTowRules.AlreadyTowed, AsksvinTowRules.WhyNotHitch(true, true, true, 8f));
            Assert.Equal(AsksvinTowRules.HeldByPlayer, AsksvinTowRules.WhyNotHitch(false, true, true, 8f));
            Assert.Equal("No harnessed Asksvin within 8 m of the tow ring", AsksvinTowRules.WhyNotHitch(false, false, false, 8f));
            Assert.Null(AsksvinTowRules.WhyNotHitch(false, false, true, 8f));
        }

        [Fact]
        public void Tow_KeepsTowingAndNearer()
        {
            Assert.True(AsksvinTowRules.KeepsTowing(true, false, true));
            Assert.False(AsksvinTowRules.KeepsTowing(false, false, true));
            Assert.False(AsksvinTowRules.KeepsTowing(true, true, true));
            Assert.False(AsksvinTowRules.KeepsTowing(true, false, false));

            // Nearer: with no best yet (-1) a candidate must be within the range inclusively;
            // after that it must be strictly closer than the best, so a tie of 3 against 3 loses.
            Assert.True(AsksvinTowRules.Nearer(5f, -1f, 5f));
            Assert.False(AsksvinTowRules.Nearer(5.1f, -1f, 5f));
            Assert.True(AsksvinTowRules.Nearer(2f, 3f, 5f));
            Assert.False(AsksvinTowRules.Nearer(3f, 3f, 5f));
        }

        [Fact]
        public void Tow_SaddleWeight_LinearRearToFront_StepWhenBandInverted()
        {
            // Weight runs linearly from 0 at the rear end to 1 at the front and is clamped, so the
            // midpoint 0 gives 0.5. When both ends are equal it becomes a step: above gives 1,
            // below gives 0.
            Assert.Equal(0.5f, AsksvinTowRules.SaddleWeight(0f, 1f, -1f));
            Assert.Equal(1f, AsksvinTowRules.SaddleWeight(2f, 1f, -1f));
            Assert.Equal(0f, AsksvinTowRules.SaddleWeight(-2f, 1f, -1f));
            Assert.Equal(1f, AsksvinTowRules.SaddleWeight(0.5f, 0f, 0f));
            Assert.Equal(0f, AsksvinTowRules.SaddleWeight(-0.1f, 0f, 0f));
        }

        [Fact]
        public void Tow_UprightSpringDamper_SlipScaleBackToLimit()
        {
            // A spring-damper: the tilt in radians × 60 plus the tilt rate × 14, with the sign
            // flipped. 10° gives about -10.47, and a rate of 1 gives -14.
            Assert.Equal(-10f * 0.0174533f * 60f, AsksvinTowRules.UprightAccel(10f, 0f), 4);
            Assert.Equal(-14f, AsksvinTowRules.UprightAccel(0f, 1f), 5);
            // Slip above the limit is scaled back to it: 15 against MaxTowSlip gives 10/15. Slip
            // within the limit, or a negative limit, leaves the scale at 1.
            Assert.Equal(10f / 15f, AsksvinTowRules.SlipScale(15f, AsksvinTowRules.MaxTowSlip), 5);
            Assert.Equal(1f, AsksvinTowRules.SlipScale(5f, AsksvinTowRules.MaxTowSlip));
            Assert.Equal(1f, AsksvinTowRules.SlipScale(-1f, -5f));
        }

        [Fact]
        public void Tow_SidePush_AwayFromObstacle_FullBehind_TaperedAhead_NothingOutside()
        {
            // Pushes away from the obstacle's side: full DodgeStrength (15) behind, tapering ahead
            // so that 2.25 ahead gives half. Nothing is pushed at 1.6 sideways, 4.6 ahead or 1.6
            // behind.
            Assert.Equal(-7.5f, AsksvinTowRules.SidePush(0.8f, 2.25f), 4);
            Assert.Equal(15f, AsksvinTowRules.SidePush(-0.8f, -1f), 4);
            Assert.Equal(AsksvinTowRules.DodgeStrength, AsksvinTowRules.SidePush(0f, -1.5f));
            Assert.Equal(0f, AsksvinTowRules.SidePush(1.6f, 0f));
            Assert.Equal(0f, AsksvinTowRules.SidePush(0f, 4.6f));
            Assert.Equal(0f, AsksvinTowRules.SidePush(0f, -1.6f));
        }

        [Fact]
        public void Tow_TighterAndExcess()
        {
            // Tighter keeps whichever value has the larger magnitude, sign included, and keeps the
            // first on a tie. Excess is the part of the magnitude above the limit, with the sign
            // kept: 50 gives 10, -50 gives -10, 30 gives 0.
            Assert.Equal(-3f, AsksvinTowRules.Tighter(-3f, 2f));
            Assert.Equal(2f, AsksvinTowRules.Tighter(2f, -2f));
            Assert.Equal(10f, AsksvinTowRules.Excess(50f, 40f));
            Assert.Equal(-10f, AsksvinTowRules.Excess(-50f, 40f));
            Assert.Equal(0f, AsksvinTowRules.Excess(30f, 40f));
        }

        [Fact]
        public void Tow_HookDrop_FollowsGroundFallClampedToThreeMetres_AtMostOneStep()
        {
            // The hook moves toward the ground's fall between the two heights by at most one step,
            // whatever the step's sign: fall 1 from 0 gives 0.08, and a fall of 0.05 is reached
            // exactly. The target is clamped to ±MaxHookDrop.
            Assert.Equal(0.08f, AsksvinTowRules.HookDrop(5f, 4f, 0f, 0.08f));
            Assert.Equal(0.08f, AsksvinTowRules.HookDrop(5f, 4f, 0f, -0.08f));
            Assert.Equal(0.92f, AsksvinTowRules.HookDrop(0f, 0f, 1f, 0.08f), 5);
            Assert.Equal(0.05f, AsksvinTowRules.HookDrop(1f, 0.95f, 0f, 0.08f), 5);
            Assert.Equal(AsksvinTowRules.MaxHookDrop, AsksvinTowRules.HookDrop(10f, 0f, 2.9f, 1f));
            Assert.Equal(-AsksvinTowRules.MaxHookDrop, AsksvinTowRules.HookDrop(0f, 10f, -2.9f, 1f));
        }

        [Fact]
        public void Tow_OwnerMove_PushOwnCannon_PullOwnAnimal_ElseNothing()
        {
            // Push when the player owns the cannon and someone else owns the animal; pull when the
            // player owns the animal but not the cannon. Owning both, owning neither, or an animal
            // owner of 0 gives null.
            Assert.Equal("push", AsksvinTowRules.OwnerMove(1, 1, 2));
            Assert.Equal("pull", AsksvinTowRules.OwnerMove(1, 2, 1));
            Assert.Null(AsksvinTowRules.OwnerMove(1, 1, 1));
            Assert.Null(AsksvinTowRules.OwnerMove(1, 2, 3));
            Assert.Null(AsksvinTowRules.OwnerMove(1, 1, 0));
        }
    }
}
