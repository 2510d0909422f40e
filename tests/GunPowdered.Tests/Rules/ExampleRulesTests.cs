/*
 * Pins down ExampleRules.Decide: any non-finite input fails with NotANumber, and finite input
 * succeeds after being clamped into an inclusive 0 to 10 range, with the reason saying whether
 * clamping happened.
 */
using GunPowdered.Features.Example.Domain;
using Xunit;

namespace GunPowdered.Tests.Rules
{
    public class ExampleRulesTests
    {
        [Fact]
        public void Decide_RejectsNaNAndInfinity_ClampsOutsideInclusiveBounds()
        {
            // NaN and both infinities all fail with the same reason, so the check covers infinity
            // as well as NaN.
            foreach (float bad in new[] { float.NaN, float.PositiveInfinity, float.NegativeInfinity })
            {
                var r = ExampleRules.Decide(bad);
                Assert.False(r.IsSuccess);
                Assert.Equal(ExampleRules.NotANumber, r.Reason);
            }
            var high = ExampleRules.Decide(12f);
            Assert.Equal((true, 10f, ExampleRules.Clamped), (high.IsSuccess, high.Value, high.Reason));
            var low = ExampleRules.Decide(-3f);
            Assert.Equal((true, 0f, ExampleRules.Clamped), (low.IsSuccess, low.Value, low.Reason));
            // 10 sits exactly on the upper bound, so it counts as InRange and not Clamped, which
            // shows the bound is inclusive.
            var edge = ExampleRules.Decide(10f);
            Assert.Equal((true, 10f, ExampleRules.InRange), (edge.IsSuccess, edge.Value, edge.Reason));
        }
    }
}
