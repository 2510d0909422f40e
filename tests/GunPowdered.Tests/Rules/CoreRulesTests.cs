/*
 * Unit tests for shared pure rules: burn totals, deposit refill timing, which creatures react to a
 * fuse's noise, recipe gating by a global key, chance rolls, the seeded random generator and the
 * item catalog's consistency. The catalog tests reflect over ItemCatalog's public static ItemSpec
 * fields. A spec declared there but missing from ItemCatalog.All, a duplicate id, or an id without
 * the "GP_" prefix therefore fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GunPowdered.Core;
using Xunit;

namespace GunPowdered.Tests.Rules
{
    public class CoreRulesTests
    {
        [Fact]
        public void BurnTotal_RateOverTheFiveSecondWindow_NoneForNegativeOrNaN()
        {
            // The total is the rate over a 5 s window: 4 per second gives 20. A negative or NaN
            // rate gives 0.
            Assert.Equal(20f, BurnRules.Total(4f));
            Assert.Equal(0f, BurnRules.Total(-3f));
            Assert.Equal(0f, BurnRules.Total(float.NaN));
        }

        [Fact]
        public void DepositRefill_RefillAt_AddsDaysOfDayLength_NaNForBadInput()
        {
            // The refill moment is start plus days × day length: 100 + 0.5 × 1800 = 1000, and 0
            // days refills at once. Infinite days never refill, giving infinity. A non-finite
            // start, negative or NaN days, or a zero or NaN day length all give NaN.
            Assert.Equal(1000.0, DepositRefill.RefillAt(100, 0.5, 1800));
            Assert.Equal(100.0, DepositRefill.RefillAt(100, 0, 1800));
            Assert.Equal(double.PositiveInfinity, DepositRefill.RefillAt(100, double.PositiveInfinity, 1800));
            Assert.True(double.IsNaN(DepositRefill.RefillAt(double.NaN, 1, 1800)));
            Assert.True(double.IsNaN(DepositRefill.RefillAt(double.PositiveInfinity, 1, 1800)));
            Assert.True(double.IsNaN(DepositRefill.RefillAt(100, -0.1, 1800)));
            Assert.True(double.IsNaN(DepositRefill.RefillAt(100, double.NaN, 1800)));
            Assert.True(double.IsNaN(DepositRefill.RefillAt(100, 1, 0)));
            Assert.True(double.IsNaN(DepositRefill.RefillAt(100, 1, double.NaN)));
        }

        [Fact]
        public void DepositRefill_IsFull_FromTheRefillMoment_NeverForBadTimes()
        {
            // Full from the refill moment 1000 on, inclusive, and not at 999.9. When the refill
            // moment is NaN, as with negative days, or the current time is NaN, it is never full.
            Assert.True(DepositRefill.IsFull(100, 1000, 0.5, 1800));
            Assert.False(DepositRefill.IsFull(100, 999.9, 0.5, 1800));
            Assert.False(DepositRefill.IsFull(100, 5000, -1, 1800));
            Assert.False(DepositRefill.IsFull(100, double.NaN, 0.5, 1800));
        }

        [Fact]
        public void DepositRefill_SecondsLeft_CountsDown_ZeroWhenPastOrBad()
        {
            // The seconds left are the refill moment minus now, 1000 - 400 = 600. Once past, or
            // when the day length or the time is bad, it gives 0. Infinite days keep an infinite
            // countdown.
            Assert.Equal(600.0, DepositRefill.SecondsLeft(100, 400, 0.5, 1800));
            Assert.Equal(0.0, DepositRefill.SecondsLeft(100, 2000, 0.5, 1800));
            Assert.Equal(0.0, DepositRefill.SecondsLeft(100, 400, 0.5, -1));
            Assert.Equal(0.0, DepositRefill.SecondsLeft(100, double.NaN, 0.5, 1800));
            Assert.Equal(double.PositiveInfinity, DepositRefill.SecondsLeft(100, 400, double.PositiveInfinity, 1800));
        }

        [Fact]
        public void DepositRefill_Gives_AmountOnlyWhenFullAndPositive()
        {
            // The amount is given only when the deposit is full and the amount is positive.
            Assert.Equal(3, DepositRefill.Gives(true, 3));
            Assert.Equal(0, DepositRefill.Gives(false, 3));
            Assert.Equal(0, DepositRefill.Gives(true, -2));
        }

        [Fact]
        public void NoiseReacts_OnlyLiveUntamedIdleHostiles_WithinInclusiveRadius()
        {
            // The distance must lie from 0 to the radius inclusive: exactly r reacts, r + 0.01
            // does not, and a negative distance never does. The first flag must be true and each
            // of the other three false; flipping any one alone stops the reaction.
            float r = NoiseRules.FuseRadius;
            Assert.True(NoiseRules.Reacts(10f, r, true, false, false, false));
            Assert.True(NoiseRules.Reacts(r, r, true, false, false, false));
            Assert.False(NoiseRules.Reacts(r + 0.01f, r, true, false, false, false));
            Assert.False(NoiseRules.Reacts(-1f, r, true, false, false, false));
            Assert.False(NoiseRules.Reacts(1f, r, false, false, false, false));
            Assert.False(NoiseRules.Reacts(1f, r, true, true, false, false));
            Assert.False(NoiseRules.Reacts(1f, r, true, false, true, false));
            Assert.False(NoiseRules.Reacts(1f, r, true, false, false, true));
        }

        [Fact]
        public void RecipeGate_OffFeatureNeverOn_EmptyKeyFree_KeyNeedsTheGivenKey()
        {
            // A switched-off feature is never on, even when the key check would say yes.
            Assert.False(RecipeGate.IsOn(false, null, k => true));
            // A null or empty key needs no check, so a null callback is never called.
            Assert.True(RecipeGate.IsOn(true, null, null));
            Assert.True(RecipeGate.IsOn(true, "", k => false));
            // With a key set, a missing callback or a false answer keeps the recipe off.
            Assert.False(RecipeGate.IsOn(true, ItemCatalog.FaderKey, null));
            Assert.False(RecipeGate.IsOn(true, ItemCatalog.FaderKey, k => false));
            string asked = null;
            // The callback must be asked for exactly the required key.
            Assert.True(RecipeGate.IsOn(true, ItemCatalog.FaderKey, k => { asked = k; return true; }));
            Assert.Equal(ItemCatalog.FaderKey, asked);
        }

        [Fact]
        public void RollChance_HitsStrictlyBelowProbability()
        {
            // A hit needs the roll strictly below the probability, so a roll equal to it misses
            // and probability 0 never hits.
            Assert.True(Roll.Chance(0.3, 0.29));
            Assert.False(Roll.Chance(0.3, 0.3));
            Assert.False(Roll.Chance(0.0, 0.0));
            Assert.True(Roll.Chance(1.0, 0.9999999));
        }

        [Fact]
        public void RollIntInclusive_MapsRollOntoBothEnds_ClampsRoll_EmptyRangeGivesMin()
        {
            // The roll is clamped into 0..1 and spread over the three values 2, 3 and 4: 0.5 lands
            // on the middle value 3, 0.999 on 4. A roll of 1.0 is still held at 4, and -0.5 clamps
            // to 2. When max is below min, the result is min.
            Assert.Equal(3, Roll.IntInclusive(2, 4, 0.5));
            Assert.Equal(2, Roll.IntInclusive(2, 4, 0.0));
            Assert.Equal(4, Roll.IntInclusive(2, 4, 0.999));
            Assert.Equal(4, Roll.IntInclusive(2, 4, 1.0));
            Assert.Equal(2, Roll.IntInclusive(2, 4, -0.5));
            Assert.Equal(5, Roll.IntInclusive(5, 5, 0.9));
            Assert.Equal(5, Roll.IntInclusive(5, 3, 0.9));
        }

        [Fact]
        public void SeededRandom_IsSplitMix64_SameSeedSameStream()
        {
            // splitmix64 from state 0 starts 0xE220A8397B1DCDAF, 0x6E789E6AA1B965F4, 0x06C45D188009454F.
            var a = new SeededRandom(0);
            Assert.Equal(88, a.Next(100));
            Assert.Equal(43, a.Next(100));
            Assert.Equal(2, a.Next(100));
            Assert.Equal(0.8833108082136426, new SeededRandom(0).NextDouble(), 15);

            // The same seed must repeat the same 20 draws, and the neighbouring seed 12346 must
            // give a different sequence.
            var x = new SeededRandom(12345);
            var y = new SeededRandom(12345);
            var z = new SeededRandom(12346);
            var xs = Enumerable.Range(0, 20).Select(_ => x.Next(1000)).ToArray();
            Assert.Equal(xs, Enumerable.Range(0, 20).Select(_ => y.Next(1000)).ToArray());
            Assert.NotEqual(xs, Enumerable.Range(0, 20).Select(_ => z.Next(1000)).ToArray());
        }

        [Fact]
        public void SeededRandom_StaysInRange_ZeroBoundGivesZero_NegativeThrows()
        {
            // A negative seed is accepted. Over 2000 draws, Next(7) stays in 0..6 and NextDouble
            // in [0, 1).
            var r = new SeededRandom(-7);
            for (int i = 0; i < 2000; i++)
            {
                int n = r.Next(7);
                Assert.InRange(n, 0, 6);
                double d = r.NextDouble();
                Assert.True(d >= 0.0 && d < 1.0);
            }
            // A bound of 0 returns 0 rather than throwing, while a negative bound throws with
            // ParamName "maxExclusive".
            Assert.Equal(0, r.Next(0));
            Assert.Equal("maxExclusive", Assert.Throws<ArgumentOutOfRangeException>(() => r.Next(-1)).ParamName);
        }

        /// <summary>
        /// Collects only public static fields declared exactly as ItemSpec, reading their values
        /// with a null target because the fields are static.
        /// </summary>
        private static List<ItemSpec> DeclaredSpecs()
        {
            return typeof(ItemCatalog).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(ItemSpec))
                .Select(f => (ItemSpec)f.GetValue(null)).ToList();
        }

        [Fact]
        public void Catalog_AllHoldsEveryDeclaredSpecOnce_WithUniqueGpIds()
        {
            var all = ItemCatalog.All;
            var declared = DeclaredSpecs();
            // Equal counts plus every declared spec found in All, together with distinct ids, mean
            // All holds each declared spec exactly once and nothing else.
            Assert.Equal(declared.Count, all.Count);
            Assert.All(declared, s => Assert.Contains(s, all));
            Assert.All(all, s => Assert.NotNull(s));
            Assert.All(all, s => Assert.StartsWith("GP_", s.Id));
            Assert.Equal(all.Count, all.Select(s => s.Id).Distinct().Count());
        }

        [Fact]
        public void Catalog_RecipesAreWellFormed_GpCostLinesNameCatalogSpecs()
        {
            var ids = new HashSet<string>(ItemCatalog.All.Select(s => s.Id));
            foreach (var spec in ItemCatalog.All)
            {
                // Every spec needs station level 1 or more, and a deposit must never have a
                // recipe.
                Assert.True(spec.StationLevel >= 1, spec.Id);
                if (spec.Kind == ItemKind.Deposit)
                {
                    Assert.False(spec.HasRecipe, spec.Id);
                    continue;
                }
                if (!spec.HasRecipe) continue;
                // A recipe needs at least one cost line, each naming a prefab with a positive
                // amount and never the item itself. Prefabs prefixed "GP_" must exist in the
                // catalog; other names are not checked.
                Assert.NotEmpty(spec.Cost);
                foreach (var line in spec.Cost)
                {
                    Assert.False(string.IsNullOrEmpty(line.Prefab), spec.Id);
                    Assert.True(line.Amount > 0, spec.Id + " " + line.Prefab);
                    Assert.NotEqual(spec.Id, line.Prefab);
                    if (line.Prefab.StartsWith("GP_")) Assert.Contains(line.Prefab, ids);
                }
            }
            // Only DeepNorthPack waits for FaderKey, and both cannonballs stack to the shared
            // BallStack size.
            Assert.Equal(ItemCatalog.FaderKey, ItemCatalog.DeepNorthPack.RequiredGlobalKey);
            Assert.All(ItemCatalog.All.Where(s => s != ItemCatalog.DeepNorthPack), s => Assert.Null(s.RequiredGlobalKey));
            Assert.Equal(ItemCatalog.BallStack, ItemCatalog.CannonBall.Stack);
            Assert.Equal(ItemCatalog.BallStack, ItemCatalog.FlametalCannonBall.Stack);
        }

        [Fact]
        public void ItemSpec_LevelNeverBelowOne_EmptyKeyAndEmptyStationMeanNone()
        {
            // Level 0 is raised to 1 and an empty key reads as none. An empty station means no
            // recipe, even though a cost of Wood is given.
            var spec = new ItemSpec("GP_T", "T", "d", ItemKind.Item, "Wood", station: "").AtStationLevel(0).AfterGlobalKey("");
            Assert.Equal(1, spec.StationLevel);
            Assert.Null(spec.RequiredGlobalKey);
            Assert.False(spec.HasRecipe);
        }
    }
}
