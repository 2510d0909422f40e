/*
 * ShotDamage holds a cannon shot's damage, split by kind, together with a tool tier, as an
 * immutable value. Sum joins a weapon's numbers with its ammo's: every damage kind is added, while
 * the tool tier takes the larger of the two rather than adding them. Times scales all the damage
 * kinds by one factor and leaves the tier unchanged. No value is clamped anywhere, so negative or
 * zero inputs pass straight through.
 */
using System;
using GunPowdered.Core;

namespace GunPowdered.Features.Cannon.Domain
{
    /// <summary>The damage a cannon shot does, by kind. Weapon and ammo damage stack.</summary>
    internal readonly struct ShotDamage
    {
        /// <summary>
        /// The values are stored exactly as given, with no bounds or checks.
        /// </summary>
        internal ShotDamage(float pierce, float blunt, float pickaxe, float firePerSecond, int toolTier)
        {
            if (RuleLog.Due("ShotDamage.ShotDamage", 2.0))
            {
                RuleLog.Every("ShotDamage.ShotDamage", 2.0, "ShotDamage.ShotDamage(pierce=" + RuleLog.Shown(pierce) + ", blunt=" + RuleLog.Shown(blunt) + ", pickaxe=" + RuleLog.Shown(pickaxe) + ", firePerSecond=" + RuleLog.Shown(firePerSecond) + ", toolTier=" + RuleLog.Shown(toolTier) + ")");
            }
            Pierce = pierce;
            Blunt = blunt;
            Pickaxe = pickaxe;
            FirePerSecond = firePerSecond;
            ToolTier = toolTier;
        }

        internal float Pierce { get; }
        internal float Blunt { get; }
        internal float Pickaxe { get; }
        internal float FirePerSecond { get; }
        internal int ToolTier { get; }

        /// <summary>
        /// Example: a weapon with pierce 10 and tier 2, plus ammo with pierce 5 and tier 3, gives
        /// pierce 15 and tier 3.
        /// </summary>
        internal static ShotDamage Sum(ShotDamage weapon, ShotDamage ammo)
        {
            if (RuleLog.Due("ShotDamage.Sum", 2.0))
            {
                RuleLog.Every("ShotDamage.Sum", 2.0, "ShotDamage.Sum(weapon=" + RuleLog.Shown(weapon) + ", ammo=" + RuleLog.Shown(ammo) + ")");
            }
            return new ShotDamage(
                weapon.Pierce + ammo.Pierce,
                weapon.Blunt + ammo.Blunt,
                weapon.Pickaxe + ammo.Pickaxe,
                weapon.FirePerSecond + ammo.FirePerSecond,
                Math.Max(weapon.ToolTier, ammo.ToolTier));
        }

        /// <summary>Every kind of damage scaled by <paramref name="factor"/>; the tool tier stays.</summary>
        internal ShotDamage Times(float factor)
        {
            // The factor also scales FirePerSecond. For example, fire of 2 per second times 1.5
            // becomes 3 per second, which BurnRules.Total turns into 15 over its five-second
            // window.
            if (RuleLog.Due("ShotDamage.Times", 2.0))
            {
                RuleLog.Every("ShotDamage.Times", 2.0, "ShotDamage.Times(factor=" + RuleLog.Shown(factor) + ")");
            }
            return new ShotDamage(
                Pierce * factor, Blunt * factor, Pickaxe * factor, FirePerSecond * factor, ToolTier);
        }

        /// <summary>
        /// Lists every field on one line, marking fire as a per-second rate.
        /// </summary>
        public override string ToString()
        {
            return "pierce " + Pierce + ", blunt " + Blunt + ", pickaxe " + Pickaxe + ", fire " + FirePerSecond + "/s, tool tier " + ToolTier;
        }
    }
}
