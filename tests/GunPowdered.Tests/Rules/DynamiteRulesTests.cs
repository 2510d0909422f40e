/*
 * Unit tests for the dynamite and crater rules: the short window in which an empty-handed punch is
 * swallowed, how far from a wall a charge is placed, which surfaces accept it, when the fuse timer
 * shows and how its text reads in any culture, creature damage, one fuse clock shared by time-left
 * and blow checks, light refusals, crater depth and the rock-piece buffer limit.
 */
using System.Globalization;
using GunPowdered.Features.Dynamite.Domain;
using Xunit;

namespace GunPowdered.Tests.Rules
{
    public class DynamiteRulesTests
    {
        [Fact]
        public void SwallowsPunch_OnlyEmptyHandsInTheFirstMoment()
        {
            // The window runs from 0 up to NoPunchSeconds, exclusive, and only with empty hands; a
            // negative time is never inside it.
            Assert.True(DynamiteRules.SwallowsPunch(0f, true));
            Assert.True(DynamiteRules.SwallowsPunch(0.3f, true));
            Assert.False(DynamiteRules.SwallowsPunch(DynamiteRules.NoPunchSeconds, true));
            Assert.False(DynamiteRules.SwallowsPunch(-0.1f, true));
            Assert.False(DynamiteRules.SwallowsPunch(0.3f, false));
        }

        [Fact]
        public void ClearDistance_KeepsMarginFromWall_NeverNearerThanNearestPlace()
        {
            // A negative wall distance, as when no wall is found, or a far wall keeps the wanted
            // 1.2. A wall at 1.0 gives 0.75, keeping a 0.25 margin. Nearer walls fall back to
            // NearestPlace, never closer.
            Assert.Equal(1.2f, DynamiteRules.ClearDistance(1.2f, -1f));
            Assert.Equal(1.2f, DynamiteRules.ClearDistance(1.2f, 5f));
            Assert.Equal(0.75f, DynamiteRules.ClearDistance(1.2f, 1.0f));
            Assert.Equal(DynamiteRules.NearestPlace, DynamiteRules.ClearDistance(1.2f, 0.4f));
            Assert.Equal(DynamiteRules.NearestPlace, DynamiteRules.ClearDistance(1.2f, 0f));
        }

        [Fact]
        public void SurfaceOk_FromOneBelowToPointEightAboveTheFeet_Inclusive()
        {
            // With feet at 10 the surface may lie from 9 to 10.8, both ends inclusive.
            Assert.True(DynamiteRules.SurfaceOk(10f, 9f));
            Assert.True(DynamiteRules.SurfaceOk(10f, 10.8f));
            Assert.False(DynamiteRules.SurfaceOk(10f, 8.9f));
            Assert.False(DynamiteRules.SurfaceOk(10f, 10.9f));
        }

        [Fact]
        public void Timer_ShownWithinBlastPlusMargin_TextHasOneDecimalPointInAnyLocale()
        {
            // With a blast radius of 8, a distance of 18 still shows the timer and 18.1 does not,
            // which puts the margin at 10. A negative distance never shows it.
            Assert.True(DynamiteRules.ShowsTimer(18f, 8f));
            Assert.False(DynamiteRules.ShowsTimer(18.1f, 8f));
            Assert.False(DynamiteRules.ShowsTimer(-1f, 8f));

            var before = CultureInfo.CurrentCulture;
            try
            {
                // The German culture writes a comma as the decimal separator, yet the text must
                // show "3.5", so the number is formatted culture-invariantly. 3.46 rounds to one
                // decimal as 3.5, and a negative time shows as 0.0.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("Dynamite: 3.5 s - get away!", DynamiteRules.TimerText("Dynamite", 3.46f));
                Assert.Equal("Dynamite: 0.0 s - get away!", DynamiteRules.TimerText("Dynamite", -2f));
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }
        }

        [Fact]
        public void CreatureDamage_AFifth_NoneForZeroNegativeOrNaN()
        {
            // Creatures take a fifth of the damage, so 50 gives 10; negative or NaN input gives 0.
            Assert.Equal(10f, DynamiteRules.CreatureDamage(50f));
            Assert.Equal(0f, DynamiteRules.CreatureDamage(-5f));
            Assert.Equal(0f, DynamiteRules.CreatureDamage(float.NaN));
        }

        [Fact]
        public void Fuse_LeftAndBlowsAgreeOnOneClock_UnlitNeverBlows()
        {
            // Lit at 100, 1.5 s are left at 102.5, so the default fuse ends at 104. From then on 0
            // is left, and an unlit charge, marked by -1, always shows the full FuseSeconds. A 6 s
            // fuse still has 2 s left at 104.
            Assert.Equal(1.5f, DynamiteRules.FuseLeft(100, 102.5));
            Assert.Equal(0f, DynamiteRules.FuseLeft(100, 104));
            Assert.Equal(0f, DynamiteRules.FuseLeft(100, 110));
            Assert.Equal(DynamiteRules.FuseSeconds, DynamiteRules.FuseLeft(-1, 500));
            Assert.Equal(2f, DynamiteRules.FuseLeft(100, 104, 6f));

            // Blowing matches FuseLeft reaching 0: not at 103.99, yes at exactly 104, not yet with
            // a 6 s fuse, and never when unlit.
            Assert.False(DynamiteRules.Blows(100, 103.99));
            Assert.True(DynamiteRules.Blows(100, 104));
            Assert.False(DynamiteRules.Blows(100, 104, 6f));
            Assert.False(DynamiteRules.Blows(-1, 1000));
        }

        [Fact]
        public void WhyNotLight_BurningFirst_ThenTorch()
        {
            // A burning fuse is reported before a missing torch.
            Assert.Equal(DynamiteRules.Burning, DynamiteRules.WhyNotLight(true, true));
            Assert.Equal(DynamiteRules.NeedTorch, DynamiteRules.WhyNotLight(false, false));
            Assert.Null(DynamiteRules.WhyNotLight(false, true));
        }

        [Fact]
        public void CraterTop_GroundWithinDepth_NeverAboveTheCharge()
        {
            // Ground at 7 lies 3 below the charge at 10, within StickDepth, so the crater top is
            // 7. Ground at 6.5 is too deep and gives NaN. Ground above the charge is capped at the
            // charge height, and NaN ground gives NaN.
            Assert.Equal(7f, CraterRules.Top(10f, 7f, CraterRules.StickDepth));
            Assert.True(float.IsNaN(CraterRules.Top(10f, 6.5f, CraterRules.StickDepth)));
            Assert.Equal(10f, CraterRules.Top(10f, 12f, CraterRules.StickDepth));
            Assert.True(float.IsNaN(CraterRules.Top(10f, float.NaN, CraterRules.PackDepth)));
        }

        [Fact]
        public void BlastRock_AFullGameBufferCountsAsMissed()
        {
            // Pieces count as missed from exactly GameBuffer on; one fewer does not.
            Assert.False(BlastRockRules.GameMissesPieces(BlastRockRules.GameBuffer - 1));
            Assert.True(BlastRockRules.GameMissesPieces(BlastRockRules.GameBuffer));
        }
    }
}
