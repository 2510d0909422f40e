/*
 * Pins the shared batch-station arithmetic and the station rules built on it. A BatchStationSpec
 * gives the highest step and three ingredient names. The step, counted from distinct extension
 * kinds, sets the units per batch. From that follow the full batch, the fill per use, what is
 * taken from a player, the units a heap supports, the start check and the brewing time. Placement,
 * gunpowder, mill and leaching rules are checked against the same three-part amounts.
 */
using GunPowdered.Core;
using GunPowdered.Features.Gunpowder.Domain;
using GunPowdered.Features.Saltpeter.Domain;
using Xunit;
using Vat = GunPowdered.Features.Saltpeter.Domain.LeachingVatRules.VatAmounts;

namespace GunPowdered.Tests.Rules
{
    public class StationRulesTests
    {
        /// <summary>
        /// These specs have highest steps of 2 and 5; A, B and C are the names Missing writes into
        /// its messages.
        /// </summary>
        private static readonly BatchStationSpec Two = new BatchStationSpec(2, "A", "B", "C");
        private static readonly BatchStationSpec Five = new BatchStationSpec(5, "A", "B", "C");

        private static BatchAmounts B(int a, int b, int c) => new BatchAmounts(a, b, c);

        /// <summary>
        /// Compares by the Text rendering, so two amounts match when all three parts print alike.
        /// </summary>
        private static void Same(BatchAmounts expected, BatchAmounts actual)
        {
            Assert.Equal(BatchStationRules.Text(expected), BatchStationRules.Text(actual));
        }

        [Fact]
        public void Step_CountsDistinctNonEmptyKindsOrdinally_CappedAtMax()
        {
            Assert.Equal(0, BatchStationRules.Step(Five, null));
            // Duplicates, null and empty entries are dropped, leaving a and b. Case counts, so a
            // and A are two kinds. Four kinds on Two stop at 2, and a negative max gives 0.
            Assert.Equal(2, BatchStationRules.Step(Five, new[] { "a", "a", "b", null, "" }));
            Assert.Equal(3, BatchStationRules.Step(Five, new[] { "a", "A", "b" }));
            Assert.Equal(2, BatchStationRules.Step(Two, new[] { "a", "b", "c", "d" }));
            Assert.Equal(0, BatchStationRules.Step(new BatchStationSpec(-3, "A", "B", "C"), new[] { "a" }));
        }

        [Fact]
        public void UnitsAndFullBatch_StepPlusOne_ClampedStep_NegativeBaseAsZero()
        {
            Assert.Equal(1, BatchStationRules.UnitsPerBatch(Two, 0));
            // Units per batch is the clamped step plus one: 9 on Two clamps to 2, giving 3, and -4
            // clamps to 0, giving 1.
            Assert.Equal(3, BatchStationRules.UnitsPerBatch(Two, 9));
            Assert.Equal(1, BatchStationRules.UnitsPerBatch(Two, -4));
            // Base times units: step 2 on Two gives 3 units, so (2,3,1) becomes (6,9,3); a
            // negative base part becomes 0.
            Same(B(6, 9, 3), BatchStationRules.FullBatch(Two, B(2, 3, 1), 2));
            Same(B(0, 3, 1), BatchStationRules.FullBatch(Two, B(-2, 3, 1), 0));
        }

        [Fact]
        public void FillPerUse_HalfTheFullBatchRoundedUp()
        {
            // The full batch (6,9,3), halved and rounded up, gives (3,5,2); at step 0 the full
            // batch (1,0,3) halves to (1,0,2).
            Same(B(3, 5, 2), BatchStationRules.FillPerUse(Two, B(2, 3, 1), 2));
            Same(B(1, 0, 2), BatchStationRules.FillPerUse(Two, B(1, 0, 3), 0));
        }

        [Fact]
        public void Take_WhatIsLacking_CappedByPerUseAndPlayer_NeverNegative()
        {
            // Lacking 5 of 9 but the player has 3; an empty (negative) slot lacks all 9 and gets one
            // put-in of 5; an over-full slot needs nothing.
            Same(B(3, 5, 0), BatchStationRules.Take(B(4, -1, 12), B(9, 9, 9), B(5, 5, 5), B(3, 10, 10)));
            // A negative player count gives nothing for the first slot, the second lacks 2 of 9
            // and gets 2, and a player holding 0 gives 0.
            Same(B(0, 2, 0), BatchStationRules.Take(B(0, 7, 0), B(9, 9, 9), B(5, 5, 5), B(-2, 10, 0)));
        }

        [Fact]
        public void Units_ScarcestIngredientDecides_CappedByStep_ZeroForBadBaseOrNegativeHeaps()
        {
            // Each heap is divided by its base part: 7/2, 9/3 and 2/1 give 3, 3 and 2, so 2 units.
            // Step 1 caps even 100-high heaps at 2 units, and a zero base part or a negative heap
            // gives 0.
            Assert.Equal(2, BatchStationRules.Units(Five, B(7, 9, 2), B(2, 3, 1), 5));
            Assert.Equal(2, BatchStationRules.Units(Five, B(100, 100, 100), B(2, 3, 1), 1));
            Assert.Equal(0, BatchStationRules.Units(Five, B(100, 100, 100), B(2, 0, 1), 5));
            Assert.Equal(0, BatchStationRules.Units(Five, B(-4, 9, 2), B(2, 3, 1), 5));
            // Used multiplies the base by the unit count; a negative count uses nothing.
            Same(B(4, 6, 2), BatchStationRules.Used(B(2, 3, 1), 2));
            Same(B(0, 0, 0), BatchStationRules.Used(B(2, 3, 1), -1));
        }

        [Fact]
        public void StartsNow_OnlyIdleWithAtLeastOneItem()
        {
            // A batch starts only when the station is idle and the heaps cover at least one unit;
            // 2 of a needed 3 blocks it.
            Assert.True(BatchStationRules.StartsNow(Two, true, B(2, 3, 1), B(2, 3, 1), 0));
            Assert.False(BatchStationRules.StartsNow(Two, false, B(20, 30, 10), B(2, 3, 1), 0));
            Assert.False(BatchStationRules.StartsNow(Two, true, B(2, 2, 1), B(2, 3, 1), 0));
        }

        [Fact]
        public void PileAndOutput_NegativesAddOrMakeNothing()
        {
            // Pile adds two counts with negatives treated as 0; Output is units times yield, and
            // it is 0 when either is 0.
            Assert.Equal(8, BatchStationRules.Pile(3, 5));
            Assert.Equal(5, BatchStationRules.Pile(-2, 5));
            Assert.Equal(3, BatchStationRules.Pile(3, -1));
            Assert.Equal(15, BatchStationRules.Output(3, 5));
            Assert.Equal(0, BatchStationRules.Output(0, 5));
            Assert.Equal(0, BatchStationRules.Output(3, 0));
        }

        [Fact]
        public void Slots_FirstExactPosition_RoomOnlyBelowFull_UnknownSlotUntouched()
        {
            var inputs = new[] { "a", "b", "a" };
            // SlotOf returns the first exact, case-sensitive match, so a gives 0 though it repeats
            // at 2; a missing name, a null name or a null list gives -1.
            Assert.Equal(1, BatchStationRules.SlotOf("b", inputs));
            Assert.Equal(0, BatchStationRules.SlotOf("a", inputs));
            Assert.Equal(-1, BatchStationRules.SlotOf("B", inputs));
            Assert.Equal(-1, BatchStationRules.SlotOf(null, inputs));
            Assert.Equal(-1, BatchStationRules.SlotOf("a", null));

            // There is room only when the chosen slot is below its full amount, and slots outside
            // 0..2 have none.
            Assert.True(BatchStationRules.HasRoom(B(1, 9, 9), B(2, 9, 9), 0));
            Assert.False(BatchStationRules.HasRoom(B(1, 9, 9), B(2, 9, 9), 1));
            Assert.True(BatchStationRules.HasRoom(B(9, 9, 1), B(9, 9, 2), 2));
            Assert.False(BatchStationRules.HasRoom(B(0, 0, 0), B(9, 9, 9), -1));
            Assert.False(BatchStationRules.HasRoom(B(0, 0, 0), B(9, 9, 9), 3));

            Same(B(1, 2, 4), BatchStationRules.AddOne(B(1, 2, 3), 2));
            Same(B(1, 2, 3), BatchStationRules.AddOne(B(1, 2, 3), 5));
        }

        [Fact]
        public void Missing_ListsShortfallsJoinedWithAnd_EmptyWhenNothingLacks()
        {
            // Each shortfall against the base reads as a count followed by "more" and the name, a
            // negative amount counts as 0, and the last item is joined with "and", the others with
            // commas. No shortfall yields an empty string.
            Assert.Equal("Needs 1 more A and 1 more C", BatchStationRules.Missing(Two, B(1, 3, 0), B(2, 3, 1)));
            Assert.Equal("Needs 2 more A, 3 more B and 1 more C", BatchStationRules.Missing(Two, B(0, 0, 0), B(2, 3, 1)));
            Assert.Equal("Needs 2 more A", BatchStationRules.Missing(Two, B(-1, 3, 1), B(2, 3, 1)));
            Assert.Equal(string.Empty, BatchStationRules.Missing(Two, B(2, 3, 1), B(2, 3, 1)));
        }

        [Fact]
        public void Timing_StepShortensDownToOneMinute_DoneAtTheEnd()
        {
            // Minutes fall by the last value per step down to a floor of 1. Five at step 4 gives
            // 10-12, floored to 1, while Two clamps step 4 to 2, giving 4. A negative cut leaves
            // 10.
            Assert.Equal(1.0, BatchStationRules.Minutes(Five, 4, 10, 3));
            Assert.Equal(4.0, BatchStationRules.Minutes(Two, 4, 10, 3));
            Assert.Equal(10.0, BatchStationRules.Minutes(Two, 2, 10, -3));
            // A batch is done once start plus minutes times 60 is reached: 100+120=220 counts and
            // 219.9 does not. At 160, 60 seconds remain, and past the end 0 remain.
            Assert.True(BatchStationRules.IsDone(100, 220, 2));
            Assert.False(BatchStationRules.IsDone(100, 219.9, 2));
            Assert.Equal(60.0, BatchStationRules.SecondsLeft(100, 160, 2));
            Assert.Equal(0.0, BatchStationRules.SecondsLeft(100, 300, 2));
        }

        [Fact]
        public void Placement_InRangeInclusive_OnStationStrictInsideMarginAndHeight()
        {
            // Offsets 3, 4 and 0 have a length of exactly 5, which is in range; 0.1 on the third
            // offset pushes the length past 5.
            Assert.True(StationPlacementRules.InRange(3f, 4f, 0f, 5f));
            Assert.False(StationPlacementRules.InRange(3f, 4f, 0.1f, 5f));

            // On a 0..2 footprint with top 1, points within 0.05 of an edge fail (0.05, 1.95,
            // 1.96). For height, 0.5 and 1.5 pass while 0.1 and 1.51 fail.
            Assert.True(StationPlacementRules.IsOnStation(1f, 0.5f, 1f, 0f, 2f, 0f, 2f, 1f));
            Assert.True(StationPlacementRules.IsOnStation(0.06f, 0.5f, 1f, 0f, 2f, 0f, 2f, 1f));
            Assert.False(StationPlacementRules.IsOnStation(0.05f, 0.5f, 1f, 0f, 2f, 0f, 2f, 1f));
            Assert.False(StationPlacementRules.IsOnStation(1.95f, 0.5f, 1f, 0f, 2f, 0f, 2f, 1f));
            Assert.False(StationPlacementRules.IsOnStation(1f, 0.5f, 1.96f, 0f, 2f, 0f, 2f, 1f));
            Assert.False(StationPlacementRules.IsOnStation(1f, 0.1f, 1f, 0f, 2f, 0f, 2f, 1f));
            Assert.True(StationPlacementRules.IsOnStation(1f, 1.5f, 1f, 0f, 2f, 0f, 2f, 1f));
            Assert.False(StationPlacementRules.IsOnStation(1f, 1.51f, 1f, 0f, 2f, 0f, 2f, 1f));
        }

        [Fact]
        public void Placement_SnapOnlyOwnExtensionsOnStations_NeverOntoExtensions()
        {
            // In every case here snapping holds only when the first two kinds are equal, with both
            // null counting as equal.
            Assert.False(StationPlacementRules.SnapAllowed("vat", null, "vat"));
            Assert.True(StationPlacementRules.SnapAllowed("vat", "vat", null));
            Assert.False(StationPlacementRules.SnapAllowed("mill", "vat", null));
            Assert.False(StationPlacementRules.SnapAllowed(null, "vat", null));
            Assert.True(StationPlacementRules.SnapAllowed(null, null, null));
            Assert.False(StationPlacementRules.SnapAllowed("vat", null, null));
            // Four x,z pairs, one at the middle of each side of the 0..4 by 0..2 footprint.
            Assert.Equal(new float[] { 0, 1, 4, 1, 2, 0, 2, 2 }, StationPlacementRules.SideSnapPoints(0f, 4f, 0f, 2f));
        }

        [Fact]
        public void Gunpowder_BatchesByRarestMaterial_OutputOnlyFromPositiveCounts()
        {
            // Three heaps come before three per-batch needs: 10/3, 4/1 and 2/1 give 3, 4 and 2, so
            // 2 batches. Two batches making 10 means DefaultYield is 5.
            Assert.Equal(2, GunpowderRules.Batches(10, 4, 2, 3, 1, 1));
            Assert.Equal(0, GunpowderRules.Batches(10, 4, 2, 3, 0, 1));
            Assert.Equal(0, GunpowderRules.Batches(-3, 4, 2, 3, 1, 1));
            Assert.Equal(10, GunpowderRules.Output(2, GunpowderRules.DefaultYield));
            Assert.Equal(0, GunpowderRules.Output(0, 5));
            Assert.Equal(0, GunpowderRules.Output(2, 0));
        }

        [Fact]
        public void MillUpgrades_ThreeRungsOfSaltpeterCharcoalSulfur_OneExtensionEach()
        {
            var spec = MillUpgradeRules.Spec;
            Assert.Equal((3, "Saltpeter", "Charcoal", "Sulfur"), (spec.MaxStep, spec.FirstName, spec.SecondName, spec.ThirdName));
            // Each mill step has its own extension item, so the catalog holds exactly MaxStep of
            // them.
            Assert.Equal(spec.MaxStep, ItemCatalog.MillExtensions.Count);
        }

        [Fact]
        public void LeachingUpgrades_FiveRungs_AmountsKeepGuanoWaterWoodOrder()
        {
            var spec = LeachingUpgradeRules.Spec;
            Assert.Equal((5, "Bat Guano", "Water", "Wood"), (spec.MaxStep, spec.FirstName, spec.SecondName, spec.ThirdName));
            Assert.Equal(spec.MaxStep, ItemCatalog.LeachingExtensions.Count);
            // Guano maps to First, water to Second and fuel to Third, and ToVat reverses the
            // mapping.
            BatchAmounts batch = LeachingUpgradeRules.ToBatch(new Vat(10, 7, 4));
            Assert.Equal((10, 7, 4), (batch.First, batch.Second, batch.Third));
            Vat back = LeachingUpgradeRules.ToVat(batch);
            Assert.Equal((10, 7, 4), (back.Guano, back.Water, back.Fuel));
        }

        [Fact]
        public void LeachingVat_BatchesByGuanoAndWater_SaltpeterOnlyFromPositiveCounts()
        {
            // Guano 25 over 10 and water 12 over 10 give 2 and 1, so 1 batch; a zero need or a
            // negative heap gives 0.
            Assert.Equal(1, LeachingVatRules.Batches(25, 12, 10, 10));
            Assert.Equal(0, LeachingVatRules.Batches(25, 12, 0, 10));
            Assert.Equal(0, LeachingVatRules.Batches(-5, 12, 10, 10));
            Assert.Equal(15, LeachingVatRules.Saltpeter(3, 5));
            Assert.Equal(0, LeachingVatRules.Saltpeter(0, 5));
            Assert.Equal(0, LeachingVatRules.Saltpeter(3, 0));
        }
    }
}
