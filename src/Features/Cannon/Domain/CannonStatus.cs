using GunPowdered.Core;

namespace GunPowdered.Features.Cannon.Domain
{
    /// <summary>
    /// The cannon's state as seen by those near it: mounted, loaded and lit.
    /// </summary>
    internal readonly struct CannonStatus
    {
        /// <summary>
        /// A readonly struct: the three flags are set only here and cannot change afterwards, so a
        /// copy always matches the state it was made from.
        /// </summary>
        internal CannonStatus(bool mounted, bool loaded, bool lit)
        {
            if (RuleLog.Due("CannonStatus.CannonStatus", 2d))
            {
                RuleLog.Every("CannonStatus.CannonStatus", 2d, "CannonStatus.CannonStatus(mounted=" + RuleLog.Shown(mounted) + ", loaded=" + RuleLog.Shown(loaded) + ", lit=" + RuleLog.Shown(lit) + ")");
            }
            Mounted = mounted;
            Loaded = loaded;
            Lit = lit;
        }

        internal bool Mounted { get; }
        internal bool Loaded { get; }
        internal bool Lit { get; }
    }
}
