/*
 * Unit tests for the cannon rules kept apart from game objects: load-animation steps, which
 * cannonballs a cannon accepts and picks, flat-ground shot speed, what a ball does on impact, when
 * a creature may be hit, momentum loss, aim clamping, the ordered reasons a mount, load, aim or
 * light is refused, and how shot damage combines. Every call is a pure static function on literal
 * inputs, so each expected value can be traced by hand.
 */
using System;
using GunPowdered.Core;
using GunPowdered.Features.Cannon.Domain;
using Xunit;

namespace GunPowdered.Tests.Rules
{
    public class CannonRulesTests
    {
        /// <summary>
        /// Literal prefab ids that Choose and LoadedOrOld are expected to return, so a renamed
        /// catalog id fails these tests.
        /// </summary>
        private const string Iron = "GP_CannonBall";
        private const string Flametal = "GP_FlametalCannonBall";

        [Fact]
        public void LoadStep_FilledBarrelStops_ElseAnimatesOrWaits()
        {
            // A filled barrel stops loading whatever the times are.
            Assert.Equal(CannonLoadStep.StopFilled, CannonLoadRules.Step(true, 4f, 0f, 10f, 1.5f));
            // Reading the arguments as current time, next-animation time, end time and tail: at 4
            // with the next animation due at 3 and the end at 10, 6 s remain, more than the 1.5
            // tail, so it animates. With the end at 5 only 1 s remains, so it waits. At time 2 the
            // next animation is not yet due, so it waits.
            Assert.Equal(CannonLoadStep.Animate, CannonLoadRules.Step(false, 4f, 3f, 10f, 1.5f));
            // Less than the tail left before the end: wait.
            Assert.Equal(CannonLoadStep.Wait, CannonLoadRules.Step(false, 4f, 3f, 5f, 1.5f));
            // The next animation is not due yet: wait.
            Assert.Equal(CannonLoadStep.Wait, CannonLoadRules.Step(false, 2f, 3f, 10f, 1.5f));
        }

        [Fact]
        public void OffersLoad_OnlyEmptyUnlitAndNotLoading()
        {
            // A load is offered only when all three flags are false; any one of them set refuses.
            Assert.True(CannonLoadRules.OffersLoad(false, false, false));
            Assert.False(CannonLoadRules.OffersLoad(true, false, false));
            Assert.False(CannonLoadRules.OffersLoad(false, true, false));
            Assert.False(CannonLoadRules.OffersLoad(false, false, true));
        }

        [Fact]
        public void Ammo_BallsAreTheCatalogBallsCheapestFirst()
        {
            // Balls lists iron before flametal, cheapest first, which is the order Choose scans. A
            // non-ball id or null has tier 0.
            Assert.Equal(new[] { ItemCatalog.CannonBall.Id, ItemCatalog.FlametalCannonBall.Id }, CannonAmmoRules.Balls);
            Assert.Equal(CannonAmmoRules.IronTier, CannonAmmoRules.TierOf(ItemCatalog.CannonBall.Id));
            Assert.Equal(CannonAmmoRules.FlametalTier, CannonAmmoRules.TierOf(ItemCatalog.FlametalCannonBall.Id));
            Assert.Equal(0, CannonAmmoRules.TierOf("GP_Gunpowder"));
            Assert.Equal(0, CannonAmmoRules.TierOf(null));
        }

        [Fact]
        public void Ammo_Takes_KnownBallAtOrAboveTheCannonsTier()
        {
            // A ball is taken when its tier is at least the cannon's minimum: the hand cannon
            // takes both balls, the mobile cannon only flametal. "Stone" has tier 0 and is refused
            // even at minimum 0, so tier 0 means not a ball at all.
            Assert.True(CannonAmmoRules.Takes(CannonAmmoRules.HandCannonMinTier, Iron));
            Assert.True(CannonAmmoRules.Takes(CannonAmmoRules.HandCannonMinTier, Flametal));
            Assert.False(CannonAmmoRules.Takes(CannonAmmoRules.MobileCannonMinTier, Iron));
            Assert.True(CannonAmmoRules.Takes(CannonAmmoRules.MobileCannonMinTier, Flametal));
            Assert.False(CannonAmmoRules.Takes(0, "Stone"));
        }

        [Fact]
        public void Ammo_ChooseCheapestAcceptable_CountOnlyAcceptable_MissingTiersCountAsNone()
        {
            // Counts are indexed like Balls, iron then flametal, and the first accepted ball with
            // a positive count wins. {3, 2} at minimum 1 gives iron, while minimum 2 skips iron
            // for flametal. {0, 2} has no iron left, so flametal. {3} has no flametal entry, so at
            // minimum 2 nothing is chosen, and a null array also gives null.
            Assert.Equal(Iron, CannonAmmoRules.Choose(1, new[] { 3, 2 }));
            Assert.Equal(Flametal, CannonAmmoRules.Choose(2, new[] { 3, 2 }));
            Assert.Equal(Flametal, CannonAmmoRules.Choose(1, new[] { 0, 2 }));
            Assert.Null(CannonAmmoRules.Choose(2, new[] { 3 }));
            Assert.Null(CannonAmmoRules.Choose(1, null));

            // CountTaken sums only accepted balls: {3, 2} at minimum 1 is 5, at minimum 2 is 2. A
            // negative count adds nothing, so {-4, 2} gives 2.
            Assert.Equal(5, CannonAmmoRules.CountTaken(1, new[] { 3, 2 }));
            Assert.Equal(2, CannonAmmoRules.CountTaken(2, new[] { 3, 2 }));
            Assert.Equal(2, CannonAmmoRules.CountTaken(1, new[] { -4, 2 }));
            Assert.Equal(0, CannonAmmoRules.CountTaken(2, new[] { 3 }));
            Assert.Equal(0, CannonAmmoRules.CountTaken(1, null));
        }

        [Fact]
        public void Ammo_LoadedOrOld_KeepsOurBall_ElseIron()
        {
            // A known ball id is kept, while null or an unknown id such as "junk" falls back to
            // the iron ball.
            Assert.Equal(Flametal, CannonAmmoRules.LoadedOrOld(Flametal));
            Assert.Equal(Iron, CannonAmmoRules.LoadedOrOld(null));
            Assert.Equal(Iron, CannonAmmoRules.LoadedOrOld("junk"));
        }

        [Fact]
        public void SpeedForRange_FlatGroundFormula_RejectsBadArguments()
        {
            // Flat-ground range is v² · sin(2θ) / g, so v = √(range · g / sin 2θ). At 45°: 40 × 10
            // / sin 90° = 400, giving a speed of 20.
            Assert.Equal(20f, CannonRules.SpeedForRange(40f, 10f, 45f), 4);
            // Lower pitch needs more speed for the same range: sin(60°) < 1.
            Assert.Equal((float)Math.Sqrt(400 / Math.Sin(Math.PI / 3)), CannonRules.SpeedForRange(40f, 10f, 30f), 4);
            // Range and gravity must be positive and the pitch strictly between 0° and 90°; each
            // bad argument is named in the exception's ParamName.
            Assert.Equal("range", Assert.Throws<ArgumentOutOfRangeException>(() => CannonRules.SpeedForRange(0f, 10f, 45f)).ParamName);
            Assert.Equal("gravity", Assert.Throws<ArgumentOutOfRangeException>(() => CannonRules.SpeedForRange(40f, 0f, 45f)).ParamName);
            Assert.Equal("pitchDegrees", Assert.Throws<ArgumentOutOfRangeException>(() => CannonRules.SpeedForRange(40f, 10f, 0f)).ParamName);
            Assert.Equal("pitchDegrees", Assert.Throws<ArgumentOutOfRangeException>(() => CannonRules.SpeedForRange(40f, 10f, 90f)).ParamName);
        }

        [Fact]
        public void PassThroughLanding_HalfwayFromHitToTarget_NeverShortOfHit()
        {
            // With 60 and 20 the landing is halfway, at 40. A hit at 70 lies past the halfway
            // point, so the landing stays at 70. The expected 30 for -20 equals halfway from 0, as
            // if a negative hit counted as 0. For -10 and 5 the halfway point would be short of
            // the hit, so 5 wins.
            Assert.Equal(40f, CannonRules.PassThroughLanding(60f, 20f));
            Assert.Equal(70f, CannonRules.PassThroughLanding(60f, 70f));
            Assert.Equal(30f, CannonRules.PassThroughLanding(60f, -20f));
            Assert.Equal(5f, CannonRules.PassThroughLanding(-10f, 5f));
        }

        [Fact]
        public void OnImpact_GroundStops_SolidStopsWithDamage_OthersPassWeakenedAfterFirst()
        {
            // Ground stops the ball whatever the pass count, a solid object stops it with damage,
            // and a passable one lets it through, weakened from the second object on (count 1 and
            // up).
            Assert.Equal(ImpactOutcome.Stop, CannonRules.OnImpact(ImpactKind.Ground, 3));
            Assert.Equal(ImpactOutcome.StopWithDamage, CannonRules.OnImpact(ImpactKind.Solid, 0));
            Assert.Equal(ImpactOutcome.PassThrough, CannonRules.OnImpact(ImpactKind.Passable, 0));
            Assert.Equal(ImpactOutcome.PassThroughWeakened, CannonRules.OnImpact(ImpactKind.Passable, 1));
        }

        [Fact]
        public void HitsCreature_EnemiesAlways_OthersNeedPvp_PlayersNeedTheirsToo()
        {
            // Reading the flags as enemy, shooter PvP, target is a player and target's PvP: an
            // enemy is always hit. Otherwise the shooter's PvP must be on, and a player target
            // also needs its own PvP on. The last case fails because the shooter's PvP is off.
            Assert.True(CannonRules.HitsCreature(new HitCheck(true, false, true, false)));
            Assert.True(CannonRules.HitsCreature(new HitCheck(false, true, false, false)));
            Assert.False(CannonRules.HitsCreature(new HitCheck(false, true, true, false)));
            Assert.True(CannonRules.HitsCreature(new HitCheck(false, true, true, true)));
            Assert.False(CannonRules.HitsCreature(new HitCheck(false, false, false, true)));
        }

        [Fact]
        public void MomentumAfter_FactorPerPass_Clamped()
        {
            // Momentum is the factor raised to the pass count, with the factor clamped into 0..1
            // and negative counts treated as 0: 0.5³ = 0.125, a factor of 2 clamps to 1, and -1
            // clamps to 0, giving 0² = 0.
            Assert.Equal(0.125f, CannonRules.MomentumAfter(3, 0.5f));
            Assert.Equal(1f, CannonRules.MomentumAfter(0, 0.5f));
            Assert.Equal(1f, CannonRules.MomentumAfter(-2, 0f));
            Assert.Equal(1f, CannonRules.MomentumAfter(2, 2f));
            Assert.Equal(0f, CannonRules.MomentumAfter(2, -1f));
        }

        [Fact]
        public void ClampAim_IntoBand_MaxWinsWhenBandInverted()
        {
            Assert.Equal(4f, CannonRules.ClampAim(4f, 0f, 10f));
            Assert.Equal(10f, CannonRules.ClampAim(12f, 0f, 10f));
            Assert.Equal(0f, CannonRules.ClampAim(-1f, 0f, 10f));
            // With an inverted band the max wins: 3 first rises to the min of 10, then is cut to
            // the max of 5.
            Assert.Equal(5f, CannonRules.ClampAim(3f, 10f, 5f));
        }

        [Fact]
        public void State_MountAndUnmount()
        {
            // Reading CannonStatus as mounted, loaded and fuse lit: being mounted is checked
            // before having a cannon, and WhyNotMount's last argument must be true to mount.
            Assert.Equal(CannonStateRules.AlreadyMounted, CannonStateRules.WhyNotMount(new CannonStatus(true, false, false), false));
            Assert.Equal(CannonStateRules.NeedCannon, CannonStateRules.WhyNotMount(new CannonStatus(false, false, false), false));
            Assert.Null(CannonStateRules.WhyNotMount(new CannonStatus(false, false, false), true));
            // Unmounting needs the cannon mounted and no fuse burning; a loaded cannon with an
            // unlit fuse may still be unmounted.
            Assert.Equal(CannonStateRules.NotMounted, CannonStateRules.WhyNotUnmount(new CannonStatus(false, false, true)));
            Assert.Equal(CannonStateRules.FuseBurning, CannonStateRules.WhyNotUnmount(new CannonStatus(true, true, true)));
            Assert.Null(CannonStateRules.WhyNotUnmount(new CannonStatus(true, true, false)));
        }

        [Fact]
        public void State_Load_FirstFailingReasonInOrder()
        {
            // Reasons come in a fixed order: not mounted is reported even when loaded, then
            // already loaded, then too little powder, then no ball.
            Assert.Equal(CannonStateRules.NotMounted, CannonStateRules.WhyNotLoad(new CannonStatus(false, true, false), 0, 3, 0));
            Assert.Equal(CannonStateRules.AlreadyLoaded, CannonStateRules.WhyNotLoad(new CannonStatus(true, true, false), 0, 3, 0));
            // The powder message is built from the required amount, so 2 of 3 held reads "You need
            // 3 Gunpowder".
            Assert.Equal("You need 3 Gunpowder", CannonStateRules.WhyNotLoad(new CannonStatus(true, false, false), 2, 3, 0));
            Assert.Equal(CannonStateRules.NeedBall, CannonStateRules.WhyNotLoad(new CannonStatus(true, false, false), 3, 3, 0));
            Assert.Null(CannonStateRules.WhyNotLoad(new CannonStatus(true, false, false), 3, 3, 1));
            // When the requirement is 0, holding no powder passes.
            Assert.Null(CannonStateRules.WhyNotLoad(new CannonStatus(true, false, false), 0, 0, 1));
        }

        [Fact]
        public void State_AimWhileLit_LightChecksAimThenFuseThenTorch()
        {
            Assert.Equal(CannonStateRules.NotMounted, CannonStateRules.WhyNotAim(new CannonStatus(false, true, false)));
            Assert.Equal(CannonStateRules.NotLoaded, CannonStateRules.WhyNotAim(new CannonStatus(true, false, false)));
            // Aiming stays allowed while the fuse burns; only mounted and loaded are required.
            Assert.Null(CannonStateRules.WhyNotAim(new CannonStatus(true, true, true)));

            // Lighting checks loaded before the fuse and the torch, so an unloaded cannon reports
            // NotLoaded even with a torch in hand.
            Assert.Equal(CannonStateRules.NotLoaded, CannonStateRules.WhyNotLight(new CannonStatus(true, false, true), true));
            Assert.Equal(CannonStateRules.FuseBurning, CannonStateRules.WhyNotLight(new CannonStatus(true, true, true), false));
            Assert.Equal(CannonStateRules.NeedTorch, CannonStateRules.WhyNotLight(new CannonStatus(true, true, false), false));
            Assert.Null(CannonStateRules.WhyNotLight(new CannonStatus(true, true, false), true));
        }

        [Fact]
        public void ShotDamage_SumAddsKindsTakesHigherTier_TimesScalesKindsKeepsTier()
        {
            // Sum adds each damage kind and keeps the higher tool tier, whichever argument holds
            // it: 20 + 30 pierce gives 50, and tiers 2 and 3 give 3.
            var sum = ShotDamage.Sum(new ShotDamage(20f, 5f, 1f, 2f, 2), new ShotDamage(30f, 35f, 9f, 2f, 3));
            Assert.Equal((50f, 40f, 10f, 4f, 3), (sum.Pierce, sum.Blunt, sum.Pickaxe, sum.FirePerSecond, sum.ToolTier));
            Assert.Equal(3, ShotDamage.Sum(new ShotDamage(0, 0, 0, 0, 3), new ShotDamage(0, 0, 0, 0, 1)).ToolTier);
            // Times scales every damage kind but not the tool tier: half of 50, 40, 10 and 4 gives
            // 25, 20, 5 and 2 at tier 3.
            var half = sum.Times(0.5f);
            Assert.Equal((25f, 20f, 5f, 2f, 3), (half.Pierce, half.Blunt, half.Pickaxe, half.FirePerSecond, half.ToolTier));
        }
    }
}
