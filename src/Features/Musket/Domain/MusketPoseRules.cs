using System;

namespace GunPowdered.Features.Musket.Domain
{
    /// <summary>
    /// Pure pose math for the musket hand animation - no Unity types, no
    /// patching. Poses are 58 floats in the order of <c>MusketPoses</c>.
    /// </summary>
    internal static class MusketPoseRules
    {
        // === Timing constants.

        /// <summary>One fired shot, trigger to the recoil settling.</summary>
        internal const float FireSeconds = 0.35f;

        /// <summary>Nothing performed yet: the shared counters start here.</summary>
        internal const int NoActionYet = -1;

        /// <summary>The default length of one reload stroke.</summary>
        internal const float ReloadSecondsPerCartridge = 1.2f;

        /// <summary>The blend into a mode's own pose, and the lowering time.</summary>
        internal const float BlendSeconds = 0.25f;

        /// <summary>The carry's top pace, amplitude per second.</summary>
        internal const float CarrySpeed = 5f;

        /// <summary>How long an action runs before the musket lowers.</summary>
        internal const float LowerAfterSeconds = 0.2f;

        /// <summary>The time a full raise takes.</summary>
        internal const float RaiseSeconds = 0.4f;

        /// <summary>
        /// How near the carry must be to raised (0) for the musket to fire
        /// (<see cref="MusketPoseRules.ReadyToFire"/>).
        /// </summary>
        internal const float ReadyCarry = 0.02f;

        /// <summary>
        /// A new action was performed.
        /// </summary>
        /// <param name="seq">The shared performed-action counter.</param>
        /// <param name="seen">The last counter this side acted on.</param>
        /// <param name="newSeen">The next <paramref name="seen"/> value.</param>
        /// <returns>True if an action was performed that this side has
        /// not yet acted on.</returns>
        internal static bool IsNewAction(int seq, int seen, out int newSeen)
        {
            // A negative counter means nothing has been performed. Example: seen -1, seq -1 gives
            // newSeen 0 and false.
            if (seq < 0)
            {
                newSeen = seen < 0 ? 0 : seen;
                return false;
            }

            // The first sight of a real counter only syncs without acting. Example: seen -1, seq 3
            // gives newSeen 3 and false; then seq 4 gives true.
            newSeen = seq;
            return seen >= 0 && seq != seen;
        }

        /// <summary>
        /// Writes the pose for an action at a time into <paramref name="into"/>
        /// (58 floats): the carry blend between the hold and side poses, then
        /// the fire recoil or the reload stroke on top of it.
        /// </summary>
        /// <returns>False if <paramref name="into"/> is missing or too short.</returns>
        internal static bool Evaluate(MusketAction action, float seconds, float carry,
                                      float[] into, float strokeSeconds = ReloadSecondsPerCartridge)
        {
            if (into == null || into.Length < MusketPoses.Count)
            {
                return false;
            }

            // A negative time counts as 0.
            var t = seconds > 0f ? seconds : 0f;
            // Carry 0 gives the Hold pose and carry 1 gives the Side pose. Actions other than Fire
            // and Reload stop here.
            Blend(MusketPoses.Hold, MusketPoses.Side, Clamp01(carry), into);
            switch (action)
            {
                case MusketAction.Fire:
                    // Quadratic fade: at t=0 the weight is 1, at t=0.175 it is 0.25, and from
                    // t=0.35 on it is 0.
                    var recoil = 1f - Clamp01(t / FireSeconds);
                    BlendOnto(MusketPoses.Recoil, recoil * recoil, into);
                    break;
                case MusketAction.Reload:
                    // Blends in over BlendSeconds while the stroke already
                    // runs between the low and high reload poses.
                    var a = Clamp01(t / BlendSeconds);
                    var m = Stroke(t, strokeSeconds);
                    for (var i = 0; i < MusketPoses.Count; i++)
                    {
                        var target = MusketPoses.ReloadLow[i]
                                   + (MusketPoses.ReloadHigh[i] - MusketPoses.ReloadLow[i]) * m;
                        // At a=1 the pose sits exactly on the stroke target. Before that it eases
                        // from the carry pose.
                        into[i] += (target - into[i]) * a;
                    }
                    break;
            }

            return into.Length >= MusketPoses.Count;
        }

        /// <summary>
        /// The stroke between <c>ReloadLow</c> and <c>ReloadHigh</c>:
        /// <c>sin(pi*x)</c> over a stroke's own phase - 0 at its start and
        /// end, 1 mid-stroke.
        /// </summary>
        internal static float Stroke(float seconds, float strokeSeconds = ReloadSecondsPerCartridge)
        {
            if (seconds <= 0f)
            {
                return 0f;
            }
            // A stroke of 0.05 s or less falls back to the default length.
            var cycle = strokeSeconds > 0.05f ? strokeSeconds : ReloadSecondsPerCartridge;
            // Phase repeats every cycle. Example with 1.2 s: t=0.6 gives 1, t=1.5 gives
            // sin(pi*0.25), about 0.707.
            var phase = seconds % cycle / cycle;
            return (float)Math.Sin(Math.PI * phase);
        }

        /// <summary>
        /// The action has run at least <see cref="LowerAfterSeconds"/>.
        /// </summary>
        internal static bool RunsLongEnough(float runningSeconds)
        {
            return runningSeconds >= LowerAfterSeconds;
        }

        /// <summary>
        /// The raised state for the next step: a running action lowers the
        /// musket; otherwise an aim click raises it and it stays raised.
        /// </summary>
        /// <returns>The next raised state.</returns>
        internal static bool NextRaised(bool raised, bool running, bool aimClicked)
        {
            // A running action always lowers. Otherwise a click raises, and a raised musket stays
            // raised.
            var next = !running && (aimClicked || raised);
            if (next != raised)
            {
                // Logs only on a change of state.
                GunPowdered.Core.RuleLog.Verbose("MusketPoseRules.NextRaised: " + (next ? "raised" : "lowered") +
                               " (running " + running + ", aim click " +
                               aimClicked + ")");
            }

            return next;
        }

        /// <summary>
        /// The game owns the pose: the player is waking up, in a cutscene or
        /// dodging.
        /// </summary>
        internal static bool GameOwnsPose(bool wakingUp, bool inCutscene,
                                          bool dodging = false)
        {
            return wakingUp || inCutscene || dodging;
        }

        /// <summary>
        /// The aim applies: a musket in hand and raised.
        /// </summary>
        internal static bool FacesAim(bool musketInHand, bool raised)
        {
            return musketInHand && raised;
        }

        /// <summary>
        /// The fire can go off: raised, and the carry settled within
        /// <see cref="ReadyCarry"/> of raised's 0.
        /// </summary>
        internal static bool ReadyToFire(bool raised, float carry)
        {
            // A negative carry counts as 0 and passes.
            return raised && Clamp01(carry) <= ReadyCarry;
        }

        // === Carry into the strike pose.

        /// <summary>
        /// Whether a pose channel belongs to the left arm: channels 0-8 and
        /// 18-37.
        /// </summary>
        internal static bool IsLeftArm(int index)
        {
            // && binds tighter than ||. Channels 9-17, 38-57 and negative indexes are not left
            // arm.
            return index >= 0 && index <= 8 || index >= 18 && index <= 37;
        }

        /// <summary>
        /// The left arm's blend weight: full while raised, the reload weight
        /// when carried at the side.
        /// </summary>
        internal static float LeftArmWeight(float carry, float reloadWeight)
        {
            // Carry 0 gives 1. Carry 1 with reloadWeight 0.4 gives 0.4. Carry 0.5 with
            // reloadWeight 0 gives 0.5.
            return 1f - Clamp01(carry) * (1f - Clamp01(reloadWeight));
        }

        /// <summary>
        /// Moves the carry one frame toward its target (0 raised, 1 lowered):
        /// a raise over <see cref="RaiseSeconds"/>, a lower over
        /// <see cref="BlendSeconds"/>; lands exactly on the target and holds
        /// there.
        /// </summary>
        internal static float NextCarry(float carry, bool raised,
                                        float deltaSeconds)
        {
            var target = raised ? 0f : 1f;
            // At 0.02 s per frame a raise steps 0.05 (20 frames) and a lower steps 0.08.
            var step = deltaSeconds > 0f
                ? deltaSeconds / (raised ? RaiseSeconds : BlendSeconds)
                : 0f;
            var c = Clamp01(carry);
            // Min and Max stop at the target, so the carry never overshoots. A non-positive delta
            // leaves the clamped carry as it is.
            return c < target ? Math.Min(target, c + step)
                              : Math.Max(target, c - step);
        }

        /// <summary>
        /// The reload pose's weight: blends in over <see cref="BlendSeconds"/>
        /// during a reload, 0 otherwise.
        /// </summary>
        internal static float ReloadWeight(MusketAction action, float seconds)
        {
            if (action != MusketAction.Reload)
            {
                return 0f;
            }

            // At 0.125 s the weight is 0.5.
            return Clamp01(seconds / BlendSeconds);
        }

        /// <summary>
        /// How far the rod stands above the muzzle during a reload stroke.
        /// </summary>
        internal static float RodAboveMuzzle(float seconds, float strokeSeconds = ReloadSecondsPerCartridge)
        {
            // 0.05 at each stroke end, 0.4 mid-stroke.
            return 0.05f + 0.35f * Stroke(seconds, strokeSeconds);
        }

        /// <summary>
        /// How steady the spine is held: 0 during a reload, otherwise the
        /// more raised the steadier.
        /// </summary>
        internal static float SpineSteadiness(MusketAction action, float carry)
        {
            if (action == MusketAction.Reload)
            {
                return 0f;
            }

            return 1f - Clamp01(carry);
        }

        /// <summary>
        /// How far the live hand follows a value in one frame of
        /// <paramref name="dt"/>, with <paramref name="seconds"/> as the time
        /// constant.
        /// </summary>
        internal static float FollowFactor(float dt, float seconds)
        {
            if (dt <= 0f)
            {
                return 0f;
            }

            if (seconds <= 0f)
            {
                return 1f;
            }

            // Frame-rate independent: dt equal to the time constant gives about 0.632. Two frames
            // of dt give the same as one frame of 2*dt.
            return Clamp01(1f - (float)Math.Exp(-dt / seconds));
        }

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        internal static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        /// <summary>
        /// w 0 gives a and w 1 gives b. Evaluate checks only into's length, while all three arrays
        /// need 58 entries.
        /// </summary>
        private static void Blend(float[] a, float[] b, float w, float[] into)
        {
            for (var i = 0; i < MusketPoses.Count; i++)
            {
                into[i] = a[i] + (b[i] - a[i]) * w;
            }
        }

        /// <summary>Blend toward a full pose (target weight).</summary>
        private static void BlendOnto(float[] target, float w, float[] into)
        {
            for (var i = 0; i < MusketPoses.Count; i++)
            {
                into[i] += (target[i] - into[i]) * w;
            }
        }
    }
}
