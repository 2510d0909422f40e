using System;
using GunPowdered.Core;
using KydlCore.Core;

namespace GunPowdered.Features.Example.Domain
{
    // The worked example of rules that vanilla leaves to the inspector: the
    // range bounds live HERE, not on any inspector, so a setting can never
    // ship with values outside what the domain accepts.
    internal static class ExampleRules
    {
        internal const float Min = 0f;
        internal const float Max = 10f;
        internal const float Default = 5f;

        internal const string NotANumber = "not a number";
        internal const string Clamped = "clamped into range";
        internal const string InRange = "in range";

        internal static OperationResponse<float> Decide(float requested)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("ExampleRules.Decide(requested=" + RuleLog.Shown(requested) + ")");
            // NaN fails every comparison, so without this check it would pass as "in range".
            if (float.IsNaN(requested) || float.IsInfinity(requested))
            {
                return OperationResponse<float>.Rejected(NotANumber);
            }
            // The bounds are inclusive. For example, 12 becomes 10 (Clamped), -3 becomes 0
            // (Clamped), and 10 stays 10 (InRange).
            bool outside = requested < Min || requested > Max;
            OperationResponse<float> response = OperationResponse<float>.Success(
                Math.Max(Min, Math.Min(Max, requested)),
                outside ? Clamped : InRange);
            if (RuleLog.IsOn()) RuleLog.Verbose(string.Format("ExampleRules.Decide: returns {0} (line 22)", response));
return response;
        }
    }
}
