namespace GunPowdered.Core
{
    /// <summary>
    /// Fire burns over a fixed window of five seconds. Kept static and engine free so it is
    /// testable and deterministic.
    /// </summary>
    public static class BurnRules
    {
        /// <summary>How long a shot burns for, in seconds.</summary>
        public const float Seconds = 5f;

        /// <summary>How much burn a shot deals over its whole window: its per-second burn over it.
        /// Zero when there is no positive burn at all.</summary>
        public static float Total(float perSecond)
        {
            // NaN and negative rates give zero. Example: 4 per second over the 5 second window
            // totals 20.
            return perSecond > 0f ? perSecond * Seconds : 0f;
        }
    }
}
