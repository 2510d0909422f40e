using GunPowdered.Core;

namespace GunPowdered.Features.MobileCannon.Domain
{
    /// <summary>Rules for using the pull-cart - see <see cref="CartUse"/>.</summary>
    internal static class CartUseRules
    {
        /// <summary>How close to the handle the user has to be to hitch up.</summary>
        internal const float HandleReach = 1.2f;

        /// <summary>Whether the user is close enough to the handle to hitch to it.</summary>
        internal static bool OnHandle(float metresFromHandle) {
            // NaN never reaches the handle. The reach is inclusive, so exactly 1.2 m counts.
            bool value = !float.IsNaN(metresFromHandle) && metresFromHandle <= HandleReach;
            if (RuleLog.Due("CartUseRules.OnHandle", 2.0)) {
                RuleLog.Every("CartUseRules.OnHandle", 2.0, $"CartUseRules.OnHandle(metresFromHandle={RuleLog.Shown(metresFromHandle)}): returns {value} (reach {HandleReach} m)");
            }
            return value;
        }
    }
}
