using System;
using GunPowdered.Core;

namespace GunPowdered.Features.Guano.Domain
{
    /// <summary>The kind of place a guano deposit belongs to.</summary>
    public enum CaveKind { SwampBatArea, Cave }

    /// <summary>
    /// How much Bat Guano one deposit gives: rolled once per deposit, 1-3, like sulfurous mud.
    /// </summary>
    internal static class GuanoDepositRules
    {
        internal const int Min = 1;
        internal const int Max = 3;

        /// <summary>Deterministic given the same <paramref name="next01"/>: one draw per deposit.</summary>
        internal static int GatherablesPerDeposit(CaveKind kind, Func<double> next01)
        {
            if (RuleLog.Due("GuanoDepositRules.GatherablesPerDeposit", 2.0)) RuleLog.Every("GuanoDepositRules.GatherablesPerDeposit", 2.0, "GuanoDepositRules.GatherablesPerDeposit(kind=" + RuleLog.Shown(kind) + ")");
            return Roll.IntInclusive(Min, Max, next01());
        }
    }
}
