using GunPowdered.Features.Cannon.Domain;
using Xunit;

namespace GunPowdered.Tests.Rules
{
    public class CannonRulesTests
    {
        [Fact]
        public void LoadStep_FilledBarrelStops_ElseAnimatesOrWaits()
        {
            Assert.Equal(CannonLoadStep.StopFilled, CannonLoadRules.Step(true, 4f, 0f, 10f, 1.5f));
            Assert.Equal(CannonLoadStep.Animate, CannonLoadRules.Step(false, 4f, 3f, 10f, 1.5f));
            // Less than the tail left before the end: wait.
            Assert.Equal(CannonLoadStep.Wait, CannonLoadRules.Step(false, 4f, 3f, 5f, 1.5f));
        }
    }
}
