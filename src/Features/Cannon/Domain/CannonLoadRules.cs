using GunPowdered.Core;

namespace GunPowdered.Features.Cannon.Domain
{
    /// <summary>
    /// The timing of putting a ball in, worked out from the time each tick.
    /// </summary>
    internal static class CannonLoadRules
    {
        /// <summary>What the next tick should do.</summary>
        internal static CannonLoadStep Step(bool filledNow, float now, float nextAnim, float end, float animTail)
        {
            // A filled barrel wins over timing. Animate needs nextAnim reached and more than
            // animTail left before end. For example, now 4, end 5 and tail 1.5 gives Wait.
            CannonLoadStep step = filledNow
                ? CannonLoadStep.StopFilled
                : (now >= nextAnim && end - now > animTail ? CannonLoadStep.Animate : CannonLoadStep.Wait);
            if (RuleLog.Due("CannonLoadRules.Step", 2d))
            {
                RuleLog.Every("CannonLoadRules.Step", 2d, "CannonLoadRules.Step: " + step + " (filled " + filledNow +
                    ", now " + now.ToString("0.00") + ", next anim " + nextAnim.ToString("0.00") +
                    ", end " + end.ToString("0.00") + ", tail " + animTail.ToString("0.00") + " s)");
            }
            return step;
        }

        /// <summary>Whether the cannon should take a ball at all.</summary>
        internal static bool OffersLoad(bool filled, bool fuseBurning, bool loading)
        {
            // A ball is offered only when the barrel is empty, no fuse burns and no load is under
            // way.
            bool offers = !filled && !fuseBurning && !loading;
            if (RuleLog.Due("CannonLoadRules.OffersLoad", 2d))
            {
                RuleLog.Every("CannonLoadRules.OffersLoad", 2d, "CannonLoadRules.OffersLoad: " + offers +
                    " (filled " + filled + ", fuse " + fuseBurning + ", loading " + loading + ")");
            }
            return offers;
        }
    }
}
