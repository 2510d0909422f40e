/*
 * Pins the skill curves to fixed points: Share turns a level into a 0..1 fraction, with 50 giving
 * 0.5, levels past 100 held at 1 and negative or NaN levels giving 0, and each effect runs between
 * its own level-0 and level-100 values.
 */
using GunPowdered.Features.Skilling.Domain;
using Xunit;

namespace GunPowdered.Tests.Rules
{
    public class SkillRulesTests
    {
        [Fact]
        public void Share_LevelOverHundredClamped_NaNIsZero()
        {
            Assert.Equal(0.5f, SkillRules.Share(50f));
            Assert.Equal(1f, SkillRules.Share(150f));
            Assert.Equal(0f, SkillRules.Share(-10f));
            Assert.Equal(0f, SkillRules.Share(float.NaN));
        }

        [Fact]
        public void Effects_RunBetweenTheirOwnEndpoints()
        {
            // Reload runs from 1.8 s at level 0 to 1.2 s at 100, with 50 landing halfway; the
            // trailing 5 is the number of decimal places compared.
            Assert.Equal(1.8f, SkillRules.MusketReloadSeconds(0f), 5);
            Assert.Equal(1.5f, SkillRules.MusketReloadSeconds(50f), 5);
            Assert.Equal(1.2f, SkillRules.MusketReloadSeconds(100f), 5);
            Assert.Equal(5f, SkillRules.DynamiteFuseSeconds(0f), 5);
            Assert.Equal(3f, SkillRules.DynamiteFuseSeconds(100f), 5);
            Assert.Equal(2.5f, SkillRules.GrenadeFuseSeconds(25f), 5);
            Assert.Equal(1f, SkillRules.GrenadeFuseSeconds(200f), 5);
            // Cannon load scales its 4 s base down to 2.5 s at level 100, and 50 gives 3.25, the
            // midpoint.
            Assert.Equal(4f, SkillRules.CannonLoadSeconds(4f, 0f), 5);
            Assert.Equal(3.25f, SkillRules.CannonLoadSeconds(4f, 50f), 5);
            Assert.Equal(2.5f, SkillRules.CannonLoadSeconds(4f, 100f), 5);
            Assert.Equal(1f, SkillRules.CannonBluntFactor(0f), 5);
            Assert.Equal(1.5f, SkillRules.CannonBluntFactor(100f), 5);
        }
    }
}
