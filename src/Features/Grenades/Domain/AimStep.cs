using GunPowdered.Core;

namespace GunPowdered.Features.Grenades.Domain
{
    internal enum AimPhase { Idle, Aiming, Cancelled }

    /// What began or ended with the step, reported once so the callers can log it
    /// and decide what to do, the rule itself does neither.
    internal enum AimEvent { None, Started, Thrown, Cancelled }

    /// The outcome of one frame of the grenade aim, pure so it can be tested.
    internal readonly struct AimStep
    {
        /// <summary>
        /// The order of the flags is intercept, attack, then suppressBlock; the rules construct
        /// steps positionally.
        /// </summary>
        internal AimStep(AimPhase next, bool intercept, bool attack, bool suppressBlock, AimEvent happened)
        {
            if (RuleLog.Due("AimStep.AimStep", 2))
            {
                RuleLog.Every("AimStep.AimStep", 2, $"AimStep.AimStep(next={RuleLog.Shown(next)}, intercept={RuleLog.Shown(intercept)}, attack={RuleLog.Shown(attack)}, suppressBlock={RuleLog.Shown(suppressBlock)}, happened={RuleLog.Shown(happened)})");
            }
            Next = next;
            Intercept = intercept;
            Attack = attack;
            SuppressBlock = suppressBlock;
            Happened = happened;
        }

        /// <summary>
        /// The phase to pass to GrenadeAimRules.Next on the following frame.
        /// </summary>
        internal AimPhase Next { get; }

        /// Whether the game's weapon update must not run.
        internal bool Intercept { get; }

        /// To call the game's attack once.
        internal bool Attack { get; }

        /// Whether the game's block is suppressed this frame.
        internal bool SuppressBlock { get; }

        /// <summary>
        /// Not None only on the single frame where the change happens.
        /// </summary>
        internal AimEvent Happened { get; }
    }
}
