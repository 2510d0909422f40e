/*
 * Checks the guano, sulfur and rain barrel gathering rules as plain functions. Guano spots are
 * grouped into floors by height and then visited in an interleaved, shuffled order. Sulfur sources
 * get a kill chance and a yield. A rain barrel is filled and emptied through OperationResponse
 * results. Randomness comes in as a Func<double>, so each test fixes the roll and can count how
 * many rolls a rule draws. Response checks every result, comparing the value only on success.
 */
using System;
using System.Linq;
using GunPowdered.Features.Guano.Domain;
using GunPowdered.Features.Sulfur.Domain;
using GunPowdered.Features.Water.Domain;
using KydlCore.Core;
using Xunit;

namespace GunPowdered.Tests.Rules
{
    public class GatheringRulesTests
    {
        /// <summary>
        /// Fake roll source that always returns one value; onCall lets a test count draws, to show
        /// whether a rule rolls at all and how often.
        /// </summary>
        private static Func<double> Rolls(double value, Action onCall = null)
        {
            return () => { onCall?.Invoke(); return value; };
        }

        [Fact]
        public void GuanoFloors_GapFromPreviousSpotOverFive_LowestFirst_TiesKeepInputOrder()
        {
            // Sorted heights 0, 4, 8, 20: the steps 4 and 4 are at most five, so spots 0, 1 and 2
            // share a floor, while 20 - 8 = 12 opens a new floor holding spot 3. Floors hold input
            // indices, not heights.
            var floors = GuanoSpreadRules.Floors(new double[] { 0, 4, 8, 20 });
            Assert.Equal(new[] { new[] { 0, 1, 2 }, new[] { 3 } }, floors.Select(f => f.ToArray()).ToArray());
            // A gap of exactly 5 stays on one floor and 5.01 splits, so a new floor needs a gap
            // strictly greater than five.
            Assert.Single(GuanoSpreadRules.Floors(new double[] { 0, 5 }));
            Assert.Equal(2, GuanoSpreadRules.Floors(new double[] { 0, 5.01 }).Count);
            // Input 20, 0, 4, 4 sorts to indices 1, 2, 3 and then 0; the two equal 4s keep their
            // input order, 2 before 3.
            var unsorted = GuanoSpreadRules.Floors(new double[] { 20, 0, 4, 4 });
            Assert.Equal(new[] { new[] { 1, 2, 3 }, new[] { 0 } }, unsorted.Select(f => f.ToArray()).ToArray());
            // Null heights give no floors instead of throwing.
            Assert.Empty(GuanoSpreadRules.Floors(null));
            // List.Sort is unstable past 16 items: equal heights must still keep their input order.
            Assert.Equal(Enumerable.Range(0, 40), GuanoSpreadRules.Floors(new double[40]).Single());
        }

        [Fact]
        public void GuanoFloorOrder_OneSpotPerFloorInTurn_ShuffledWithinFloors()
        {
            int calls = 0;
            // Empty and null heights both return an empty order without drawing any roll.
            Assert.Empty(GuanoSpreadRules.FloorOrder(new double[0], Rolls(0.5, () => calls++)));
            Assert.Empty(GuanoSpreadRules.FloorOrder(null, Rolls(0.5, () => calls++)));
            Assert.Equal(0, calls);

            var heights = new double[] { 0, 1, 2, 20 };
            // A roll near 1 keeps every spot in place: floors {0,1,2} and {3} interleave as a0, b0, a1, a2.
            Assert.Equal(new[] { 0, 3, 1, 2 }, GuanoSpreadRules.FloorOrder(heights, Rolls(0.999, () => calls++)));
            // Exactly two rolls are drawn for these four spots.
            Assert.Equal(2, calls);
            // A roll of 0 swaps each spot with the first: {0,1,2} becomes {1,2,0}.
            Assert.Equal(new[] { 1, 3, 2, 0 }, GuanoSpreadRules.FloorOrder(heights, Rolls(0.0)));
        }

        [Fact]
        public void SulfurChance_WrithanOwn_MudAlways_OthersBlobOozer_Clamped()
        {
            // Writhan uses its own chance (the third argument, 0.2) instead of the shared one;
            // sulfurous mud always kills, even with both chances at 0; other sources such as Blob
            // use the second argument.
            Assert.Equal(0.2, SulfurRules.KillChance(SulfurSource.Writhan, 0.5, 0.2));
            Assert.Equal(1.0, SulfurRules.KillChance(SulfurSource.SulfurousMud, 0.0, 0.0));
            Assert.Equal(0.5, SulfurRules.KillChance(SulfurSource.Blob, 0.5, 0.2));
            // Chances are clamped into 0..1: 1.3 becomes 1 and -0.2 becomes 0.
            Assert.Equal(1.0, SulfurRules.KillChance(SulfurSource.Writhan, 0.5, 1.3));
            Assert.Equal(0.0, SulfurRules.KillChance(SulfurSource.Blob, -0.2, 0.2));
        }

        [Fact]
        public void SulfurAmount_OneRollWithinEachSourcesRange()
        {
            int calls = 0;
            // A roll of 0 gives the low end and 0.999 the high end of each source's inclusive
            // range: Writhan 3 to 5, sulfurous mud 1 to 3, Oozer from 1, Blob up to 2.
            Assert.Equal(3, SulfurRules.Amount(SulfurSource.Writhan, Rolls(0.0, () => calls++)));
            Assert.Equal(5, SulfurRules.Amount(SulfurSource.Writhan, Rolls(0.999, () => calls++)));
            Assert.Equal(1, SulfurRules.Amount(SulfurSource.SulfurousMud, Rolls(0.0)));
            Assert.Equal(3, SulfurRules.Amount(SulfurSource.SulfurousMud, Rolls(0.999)));
            Assert.Equal(1, SulfurRules.Amount(SulfurSource.Oozer, Rolls(0.0)));
            Assert.Equal(2, SulfurRules.Amount(SulfurSource.Blob, Rolls(0.999)));
            // Each Amount call draws exactly one roll.
            Assert.Equal(2, calls);
        }

        /// <summary>
        /// Always compares the success flag and the reason, but compares the value only on success,
        /// so a failing call may pass any placeholder value.
        /// </summary>
        private static void Response<T>(OperationResponse<T> r, bool ok, T value, string reason)
        {
            Assert.Equal((ok, reason), (r.IsSuccess, r.Reason));
            if (ok) Assert.Equal(value, r.Value);
        }

        [Fact]
        public void RainFill_BadInputRejected_OverCapacityCutEvenUnderRoof()
        {
            // NaN or infinite amounts, a negative third argument and a NaN fourth argument each
            // fail with BadInput, whatever the rain and roof flags are.
            Response(RainBarrelRules.Fill(float.NaN, 200f, 5f, 2f, true, false), false, 0f, RainBarrelRules.BadInput);
            Response(RainBarrelRules.Fill(10f, 200f, -5f, 2f, true, false), false, 0f, RainBarrelRules.BadInput);
            Response(RainBarrelRules.Fill(10f, float.PositiveInfinity, 5f, 2f, true, false), false, 0f, RainBarrelRules.BadInput);
            Response(RainBarrelRules.Fill(10f, 200f, 5f, float.NaN, true, false), false, 0f, RainBarrelRules.BadInput);
            // A level above capacity is cut down with Full before the roof is checked, so 150 in a
            // 100 barrel becomes 100 even under cover.
            Response(RainBarrelRules.Fill(150f, 100f, 5f, 2f, false, true), true, 100f, RainBarrelRules.Full);
        }

        [Fact]
        public void RainFill_RoofThenDryKeepWater_RainAddsPerMinuteUpToCapacity()
        {
            // Under a roof the level is unchanged with Covered; with no roof but no rain it is
            // unchanged with NotRaining.
            Response(RainBarrelRules.Fill(10f, 200f, 5f, 2f, false, true), true, 10f, RainBarrelRules.Covered);
            Response(RainBarrelRules.Fill(10f, 200f, 5f, 2f, false, false), true, 10f, RainBarrelRules.NotRaining);
            var rained = RainBarrelRules.Fill(10f, 200f, 5f, 2f, true, false);
            Assert.Equal(RainBarrelRules.Filled, rained.Reason);
            // Rain adds 5 × 2 / 60 = 1/6, so 10 becomes about 10.1667.
            Assert.Equal(10f + 1f / 6f, rained.Value, 4);
            // 199.9 plus 1/6 would overshoot, so the level stops at the 200 capacity and still
            // reports Filled.
            Response(RainBarrelRules.Fill(199.9f, 200f, 5f, 2f, true, false), true, 200f, RainBarrelRules.Filled);
        }

        [Fact]
        public void RainTake_WholeUnitsOnly_LesserOfAskedAndThere()
        {
            // A NaN level or a request for zero units fails with BadInput.
            Response(RainBarrelRules.Take(float.NaN, 1), false, 0, RainBarrelRules.BadInput);
            Response(RainBarrelRules.Take(5f, 0), false, 0, RainBarrelRules.BadInput);
            // Less than one whole unit counts as Empty, since only whole units can be taken.
            Response(RainBarrelRules.Take(0.9f, 1), false, 0, RainBarrelRules.Empty);
            // 7.8 gives 7 whole units, and the lesser of that and the request is taken: asking 10
            // gives 7, asking 3 gives 3.
            Response(RainBarrelRules.Take(7.8f, 10), true, 7, RainBarrelRules.Taken);
            Response(RainBarrelRules.Take(7.8f, 3), true, 3, RainBarrelRules.Taken);
        }
    }
}
