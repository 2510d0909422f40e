using System;

namespace GunPowdered.Core
{
    /// <summary>The pure rules for a refilling ore deposit: when an emptied deposit is full again,
    /// and whether a full deposit still gives or shows its ore. Days is a fraction of a day;
    /// dayLengthSeconds is one full day-night cycle. RefillAt returns NaN (never refills) when an
    /// input is bad.</summary>
    internal static class DepositRefill
    {
        /// <summary>Days an emptied deposit waits by default.</summary>
        internal const double DefaultDays = 2.0;

        /// <summary>One full day-night cycle, in seconds, by default.</summary>
        internal const double DefaultDayLengthSeconds = 1800.0;

        /// <summary>The moment an emptied deposit is full again: when it emptied plus a fraction
        /// of a day.</summary>
        internal static double RefillAt(double emptiedAt, double days, double dayLengthSeconds)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("DepositRefill.RefillAt(emptiedAt=" + RuleLog.Shown(emptiedAt) + ", days=" + RuleLog.Shown(days) + ", dayLengthSeconds=" + RuleLog.Shown(dayLengthSeconds) + ")");
            }
            // Infinite days or day length are not treated as bad. They give an infinite refill
            // time, so the deposit never fills and SecondsLeft reports infinity. Zero days refills
            // at once.
            bool bad = double.IsNaN(emptiedAt) || double.IsInfinity(emptiedAt)
                || days < 0.0 || double.IsNaN(days)
                || dayLengthSeconds <= 0.0 || double.IsNaN(dayLengthSeconds);
            // Example: emptied at 100, with days 0.5 and an 1800 second day, is full again at
            // 1000.
            double at = bad ? double.NaN : emptiedAt + days * dayLengthSeconds;
            if (RuleLog.Due("DepositRefill.RefillAt:19", 2.0))
            {
                RuleLog.Every("DepositRefill.RefillAt:19", 2.0, string.Format("DepositRefill.RefillAt: returns {0} (line 19)", at));
            }
            return at;
        }

        /// <summary>True when an emptied deposit is full again at this moment.</summary>
        internal static bool IsFull(double emptiedAt, double now, double days, double dayLengthSeconds)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("DepositRefill.IsFull(emptiedAt=" + RuleLog.Shown(emptiedAt) + ", now=" + RuleLog.Shown(now) + ", days=" + RuleLog.Shown(days) + ", dayLengthSeconds=" + RuleLog.Shown(dayLengthSeconds) + ")");
            }
            double at = RefillAt(emptiedAt, days, dayLengthSeconds);
            // A bad refill time or a NaN now always reads as not full.
            bool full = !double.IsNaN(at)
                && !double.IsNaN(now)
                && now >= at;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("DepositRefill.IsFull: returns {0} (line 27)", full));
            }
            return full;
        }

        /// <summary>What a gathering strike drops: the full amount when the deposit is full,
        /// else zero.</summary>
        internal static int Gives(bool full, int amount)
        {
            // A negative or zero amount drops nothing, even from a full deposit.
            if (!full || amount <= 0)
            {
                return 0;
            }
            return amount;
        }

        /// <summary>Whether a full deposit shows its ore model.</summary>
        internal static bool ShowsModel(bool full)
        {
            return full;
        }

        /// <summary>Seconds until an emptied deposit is full again, never below zero; zero when
        /// its time is bad (a deposit that never refills).</summary>
        internal static double SecondsLeft(double emptiedAt, double now, double days, double dayLengthSeconds)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("DepositRefill.SecondsLeft(emptiedAt=" + RuleLog.Shown(emptiedAt) + ", now=" + RuleLog.Shown(now) + ", days=" + RuleLog.Shown(days) + ", dayLengthSeconds=" + RuleLog.Shown(dayLengthSeconds) + ")");
            }
            double at = RefillAt(emptiedAt, days, dayLengthSeconds);
            // Zero does not prove the deposit is full, because bad inputs also give zero; ask
            // IsFull for that.
            double left = double.IsNaN(at) || double.IsNaN(now) ? 0.0 : Math.Max(0.0, at - now);
            if (RuleLog.Due("DepositRefill.SecondsLeft:41", 2.0))
            {
                RuleLog.Every("DepositRefill.SecondsLeft:41", 2.0, string.Format("DepositRefill.SecondsLeft: returns {0} (line 41)", left));
            }
            return left;
        }
    }
}
