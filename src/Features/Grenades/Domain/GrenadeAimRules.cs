/*
 * Turns one frame's attack and block button states plus the current phase into an AimStep. The
 * step gives the next phase, whether to intercept the weapon update, whether to fire the attack
 * once, whether to suppress block, and which event to report. Next keeps no state of its own, so
 * the phase moves on only through the Next value a caller passes back in on the following call.
 */
using GunPowdered.Core;

namespace GunPowdered.Features.Grenades.Domain
{
    /// The grenade aim as a state machine of its own: holding attack aims, the
    /// first frame without it throws, and the block cancels with nothing spent.
    /// After a cancel, attack still held does nothing until it is released.
    internal static class GrenadeAimRules
    {
        /// The bare rule, from the two buttons' state and the phase. While aiming,
        /// the block wins over a release, so it cancels.
        internal static AimStep Next(AimPhase phase, bool attackHeld, bool blockPressed)
        {
            if (RuleLog.Due("GrenadeAimRules.Next", 2))
            {
                RuleLog.Every("GrenadeAimRules.Next", 2, "GrenadeAimRules.Next(phase=" + RuleLog.Shown(phase) + ", attackHeld=" + RuleLog.Shown(attackHeld) + ", blockPressed=" + RuleLog.Shown(blockPressed) + ")");
            }
            // Idle and any value outside the enum fall through to default.
            switch (phase)
            {
                case AimPhase.Aiming:
                    // Block is tested before attack, so block with attack still held cancels:
                    // Aiming with both true gives Cancelled, intercept and block suppression on,
                    // no attack, and the Cancelled event.
                    if (blockPressed)
                    {
                        AimStep r0 = new AimStep(AimPhase.Cancelled, true, false, true, AimEvent.Cancelled);
                        if (RuleLog.Due("GrenadeAimRules.Next:21", 2))
                        {
                            RuleLog.Every("GrenadeAimRules.Next:21", 2, $"GrenadeAimRules.Next: returns {r0} because blockPressed (line 21)");
                        }
                        return r0;
                    }
                    // Still holding: stay Aiming, keep intercepting and suppressing block, report
                    // nothing, so Started appears only on the Idle-to-Aiming frame.
                    if (attackHeld)
                    {
                        AimStep r1 = new AimStep(AimPhase.Aiming, true, false, true, AimEvent.None);
                        if (RuleLog.Due("GrenadeAimRules.Next:22", 2))
                        {
                            RuleLog.Every("GrenadeAimRules.Next:22", 2, $"GrenadeAimRules.Next: returns {r1} because attackHeld (line 22)");
                        }
                        return r1;
                    }
                    // The first frame with attack released and no block, and the only branch with
                    // Attack true, so the throw fires once and the phase returns to Idle.
                    AimStep r2 = new AimStep(AimPhase.Idle, true, true, true, AimEvent.Thrown);
                    if (RuleLog.Due("GrenadeAimRules.Next:23", 2))
                    {
                        RuleLog.Every("GrenadeAimRules.Next:23", 2, $"GrenadeAimRules.Next: returns {r2} (line 23)");
                    }
                    return r2;
                // Block is neither read nor suppressed here. While attack stays held, the weapon
                // update is still intercepted. Only a release leads out, to Idle with every flag
                // off.
                case AimPhase.Cancelled:
                    AimStep r3 = attackHeld
                        ? new AimStep(AimPhase.Cancelled, true, false, false, AimEvent.None)
                        : new AimStep(AimPhase.Idle, false, false, false, AimEvent.None);
                    if (RuleLog.Due("GrenadeAimRules.Next:25", 2))
                    {
                        RuleLog.Every("GrenadeAimRules.Next:25", 2, $"GrenadeAimRules.Next: returns {r3} (line 25)");
                    }
                    return r3;
                // From Idle, pressing attack starts aiming and already intercepts that first
                // frame; block alone leaves Idle with every flag off.
                default:
                    AimStep r4 = attackHeld
                        ? new AimStep(AimPhase.Aiming, true, false, true, AimEvent.Started)
                        : new AimStep(AimPhase.Idle, false, false, false, AimEvent.None);
                    if (RuleLog.Due("GrenadeAimRules.Next:27", 2))
                    {
                        RuleLog.Every("GrenadeAimRules.Next:27", 2, $"GrenadeAimRules.Next: returns {r4} (line 27)");
                    }
                    return r4;
            }
        }
    }
}
