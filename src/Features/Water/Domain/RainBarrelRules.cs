/*
 * Holds pure rules for a rain barrel's water, with no game state. Fill computes the new level from
 * elapsed rain time, and Take turns a stored fractional level into a whole-unit amount to hand
 * out. Both reject NaN, infinite or negative numbers with the BadInput reason. Each result carries
 * one of the reason strings below, so callers can tell why the level did or did not change.
 */
using GunPowdered.Core;
using KydlCore.Core;

namespace GunPowdered.Features.Water.Domain
{
    internal static class RainBarrelRules
    {
        /// <summary>
        /// Capacity is in water units and the rate is in units per minute of rain; Fill divides the
        /// rate by 60 to apply it per second.
        /// </summary>
        internal const float DefaultCapacity = 200f;
        internal const float DefaultRatePerMinute = 5f;

        /// <summary>
        /// Full, Covered and NotRaining come with a Success status, not a rejection, so a caller
        /// must compare values to see whether anything changed.
        /// </summary>
        internal const string Filled = "filled";
        internal const string Full = "already full";
        internal const string NotRaining = "not raining";
        internal const string Covered = "covered by a roof";
        internal const string BadInput = "invalid input";
        internal const string Empty = "barrel is empty";
        internal const string Taken = "taken";

        /// <summary>Water after elapsedSeconds of rain, capped at capacity. Under a roof, or dry, nothing is added; a barrel already at capacity is "full".</summary>
        internal static OperationResponse<float> Fill(float current, float capacity, float ratePerMinute,
            float elapsedSeconds, bool isRaining, bool isCovered)
        {
            if (RuleLog.Due("RainBarrelRules.Fill", 2d)) RuleLog.Every("RainBarrelRules.Fill", 2d, "RainBarrelRules.Fill(current=" + RuleLog.Shown(current) + ", capacity=" + RuleLog.Shown(capacity) + ", ratePerMinute=" + RuleLog.Shown(ratePerMinute) + ", elapsedSeconds=" + RuleLog.Shown(elapsedSeconds) + ", isRaining=" + RuleLog.Shown(isRaining) + ", isCovered=" + RuleLog.Shown(isCovered) + ")");
            // Zero passes the check, so a zero rate or zero elapsed time yields Filled with no
            // change.
            if (!IsUsable(current) || !IsUsable(capacity) || !IsUsable(ratePerMinute) || !IsUsable(elapsedSeconds))
            {
                OperationResponse<float> _r0_9 = OperationResponse<float>.Rejected(BadInput);
                if (RuleLog.Due("RainBarrelRules.Fill:24", 2d)) RuleLog.Every("RainBarrelRules.Fill:24", 2d, $"RainBarrelRules.Fill: returns {_r0_9} (line 24)");
                return _r0_9;
            }
            // This is checked before the roof and rain checks, so a full barrel reports Full even
            // when covered. It returns capacity rather than current, so a barrel above capacity
            // (250 of 200) comes back as 200.
            if (current >= capacity)
            {
                OperationResponse<float> _r0_10 = OperationResponse<float>.Success(capacity, Full);
                if (RuleLog.Due("RainBarrelRules.Fill:26", 2d)) RuleLog.Every("RainBarrelRules.Fill:26", 2d, $"RainBarrelRules.Fill: returns {_r0_10} because current >= capacity (line 26)");
                return _r0_10;
            }
            if (isCovered)
            {
                OperationResponse<float> _r0_11 = OperationResponse<float>.Success(current, Covered);
                if (RuleLog.Due("RainBarrelRules.Fill:27", 2d)) RuleLog.Every("RainBarrelRules.Fill:27", 2d, $"RainBarrelRules.Fill: returns {_r0_11} because isCovered (line 27)");
                return _r0_11;
            }
            if (!isRaining)
            {
                OperationResponse<float> _r0_12 = OperationResponse<float>.Success(current, NotRaining);
                if (RuleLog.Due("RainBarrelRules.Fill:28", 2d)) RuleLog.Every("RainBarrelRules.Fill:28", 2d, $"RainBarrelRules.Fill: returns {_r0_12} because !isRaining (line 28)");
                return _r0_12;
            }
            // The rate is per minute and elapsed time is in seconds. With current 10, rate 5 and
            // 120 s, the result is 10 + 5*120/60 = 20. Starting from 198 under the same rain, the
            // level would reach 208 and is capped at 200.
            OperationResponse<float> _r0_13 = OperationResponse<float>.Success(System.Math.Min(current + ratePerMinute * elapsedSeconds / 60f, capacity), Filled);
            if (RuleLog.Due("RainBarrelRules.Fill:30", 2d)) RuleLog.Every("RainBarrelRules.Fill:30", 2d, $"RainBarrelRules.Fill: returns {_r0_13} (line 30)");
            return _r0_13;
        }

        /// <summary>How much the player can fetch: what was asked for or what is there, whichever is less. Whole units only - the inventory stacks are.</summary>
        internal static OperationResponse<int> Take(float current, int requested)
        {
            if (RuleLog.Due("RainBarrelRules.Take", 2d)) RuleLog.Every("RainBarrelRules.Take", 2d, "RainBarrelRules.Take(current=" + RuleLog.Shown(current) + ", requested=" + RuleLog.Shown(requested) + ")");
            // Requests below 1 are rejected, so a caller passing 0 gets nothing.
            if (!IsUsable(current) || requested < 1) return OperationResponse<int>.Rejected(BadInput);
            // The cast truncates toward zero: 7.9 units gives 7, while 0.6 gives 0 and therefore
            // the Empty rejection.
            int available = (int)current;
            if (available < 1)
            {
                OperationResponse<int> _r0_2 = OperationResponse<int>.Rejected(Empty);
                if (RuleLog.Due("RainBarrelRules.Take:42", 2d)) RuleLog.Every("RainBarrelRules.Take:42", 2d, $"RainBarrelRules.Take: returns {_r0_2} because available < 1 (line 42)");
                return _r0_2;
            }
            // Asking for 10 with 7 available gives 7. The caller subtracts this from the stored
            // level, so the fraction (0.9) stays in the barrel.
            OperationResponse<int> _r0_3 = OperationResponse<int>.Success(System.Math.Min(requested, available), Taken);
            if (RuleLog.Due("RainBarrelRules.Take:43", 2d)) RuleLog.Every("RainBarrelRules.Take:43", 2d, $"RainBarrelRules.Take: returns {_r0_3} (line 43)");
            return _r0_3;
        }

        private static bool IsUsable(float value)
        {
            if (RuleLog.Due("RainBarrelRules.IsUsable", 2d)) RuleLog.Every("RainBarrelRules.IsUsable", 2d, "RainBarrelRules.IsUsable(value=" + RuleLog.Shown(value) + ")");
            // Accepts zero and any finite positive value.
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
        }
    }
}
