using GunPowdered.Core;

namespace GunPowdered.Features.MobileCannon.Domain
{
    using System;

    /// <summary>
    /// Rules for towing the Mobile Cannon with an Asksvin - see <see cref="MobileCannonTow"/>.
    /// Pure decisions and formulas, no Unity around them, so the edge cases can be checked
    /// without a running game.
    /// </summary>
    public static class AsksvinTowRules
    {
        /// <summary>Why there is no harness option: the animal is not tame.</summary>
        public const string NotTamed = "Tame the Asksvin first";

        /// <summary>Why there is no harness option: the animal is tame but has no saddle.</summary>
        public const string NoSaddle = "Put a saddle on the Asksvin first";

        /// <summary>Why there is no harness option: the animal already wears a harness.</summary>
        public const string HasHarness = "This Asksvin already wears a harness";

        /// <summary>Why there is no hitch option: you are holding the cannon, and a thing cannot have hands on it and be towed at the same time.</summary>
        public const string HeldByPlayer = "Let go of the cannon first";

        /// <summary>Why there is no hitch option: the cannon is already on the end of a rope, so hitching again would stack two joints on it.</summary>
        public const string AlreadyTowed = "The cannon is already hitched";

        /// <summary>
        /// How far the towed cannon may roll relative to the animal before it is righted,
        /// in degrees. See <see cref="AsksvinUpright"/>.
        /// </summary>
        public const float MaxRoll = 25f;

        /// <summary>How far the towed cannon may pitch relative to the animal before it is righted, in degrees - see <see cref="MaxRoll"/>.</summary>
        public const float MaxPitch = 40f;

        /// <summary>How far the cannon may roll away from the world's vertical before it is righted, in degrees.</summary>
        public const float MaxWorldRoll = 30f;

        /// <summary>How far the cannon may pitch away from the world's vertical before it is righted, in degrees.</summary>
        public const float MaxWorldPitch = 45f;

        /// <summary>The fastest the towed cannon may spin about its vertical axis, in radians a second.</summary>
        public const float MaxTowSpin = 3.5f;

        /// <summary>How fast the cannon may move relative to the animal before the tow is scaled back, in metres a second - see <see cref="SlipScale"/>.</summary>
        public const float MaxTowSlip = 10f;

        /// <summary>How far to the side of the animal an obstacle may be and still push it aside, in metres.</summary>
        public const float DodgeClearance = 1.6f;

        /// <summary>How far ahead of the animal the dodge reaches, in metres.</summary>
        public const float DodgeAhead = 4.5f;

        /// <summary>How far behind the animal the dodge reaches, in metres.</summary>
        public const float DodgeBehind = 1.5f;

        /// <summary>The strongest sideways push the dodge gives.</summary>
        public const float DodgeStrength = 30f;

        /// <summary>How far the hook may be dropped or raised to follow the ground, in metres.</summary>
        public const float MaxHookDrop = 3f;

        /// <summary>How fast the hook may move to follow the ground, in metres a second.</summary>
        public const float HookDropSpeed = 4f;

        /// <summary>Why the animal cannot be harnessed, or null when it can.</summary>
        public static string WhyNotHarness(bool tamed, bool saddled, bool harnessed) {
            if (RuleLog.Due("AsksvinTowRules.WhyNotHarness", 2.0)) {
                RuleLog.Every("AsksvinTowRules.WhyNotHarness", 2.0, $"AsksvinTowRules.WhyNotHarness(tamed={RuleLog.Shown(tamed)}, saddled={RuleLog.Shown(saddled)}, harnessed={RuleLog.Shown(harnessed)})");
            }
            // The first failing check wins, in the order tame, saddle, harness. An untamed animal
            // with no saddle therefore reports NotTamed.
            if (!tamed) {
                return NotTamed;
            }
            if (!saddled) {
                if (RuleLog.Due("AsksvinTowRules.WhyNotHarness:21", 2.0)) {
                    RuleLog.Every("AsksvinTowRules.WhyNotHarness:21", 2.0, "AsksvinTowRules.WhyNotHarness: returns " + NoSaddle + " because !saddled (line 21)");
                }
                return NoSaddle;
            }
            // Null is the only "yes". A harnessed animal that is also tame and saddled gets
            // HasHarness.
            string value = harnessed ? HasHarness : null;
            if (RuleLog.Due("AsksvinTowRules.WhyNotHarness:22", 2.0)) {
                RuleLog.Every("AsksvinTowRules.WhyNotHarness:22", 2.0, "AsksvinTowRules.WhyNotHarness: returns " + value + " (line 22)");
            }
            return value;
        }

        /// <summary>Why the cannon cannot be hitched, or null when it can.</summary>
        public static string WhyNotHitch(bool towed, bool heldByPlayer, bool animalNear, float range) {
            if (RuleLog.Due("AsksvinTowRules.WhyNotHitch", 2.0)) {
                RuleLog.Every("AsksvinTowRules.WhyNotHitch", 2.0, $"AsksvinTowRules.WhyNotHitch(towed={RuleLog.Shown(towed)}, heldByPlayer={RuleLog.Shown(heldByPlayer)}, animalNear={RuleLog.Shown(animalNear)}, range={RuleLog.Shown(range)})");
            }
            // Towed is checked before held, so when both are true the answer is AlreadyTowed.
            if (towed) {
                return AlreadyTowed;
            }
            if (heldByPlayer) {
                if (RuleLog.Due("AsksvinTowRules.WhyNotHitch:30", 2.0)) {
                    RuleLog.Every("AsksvinTowRules.WhyNotHitch:30", 2.0, "AsksvinTowRules.WhyNotHitch: returns " + HeldByPlayer + " because heldByPlayer (line 30)");
                }
                return HeldByPlayer;
            }
            // The range only goes into the message. Whether the animal is near is decided by the
            // caller.
            string value = animalNear ? null : NoAnimal(range);
            if (RuleLog.Due("AsksvinTowRules.WhyNotHitch:31", 2.0)) {
                RuleLog.Every("AsksvinTowRules.WhyNotHitch:31", 2.0, "AsksvinTowRules.WhyNotHitch: returns " + value + " (line 31)");
            }
            return value;
        }

        /// <summary>Why there is no hitch option: no harnessed animal within range of the ring.</summary>
        public static string NoAnimal(float range) => "No harnessed Asksvin within " + range.ToString("0") + " m of the tow ring";

        /// <summary>Whether the tow holds: the animal is there, alive and still harnessed.</summary>
        public static bool KeepsTowing(bool animalExists, bool animalDead, bool harnessed) => animalExists && !animalDead && harnessed;

        /// <summary>Whether a candidate distance is in range and nearer than the best so far (a negative best means none yet).</summary>
        public static bool Nearer(float candidate, float best, float range) => candidate <= range && (best < 0f || candidate < best);

        /// <summary>
        /// How much of the weight is on the front at <paramref name="z"/>: 0 at the rear,
        /// 1 at the front, linear between them.
        /// </summary>
        public static float SaddleWeight(float z, float front, float rear) {
            if (RuleLog.Due("AsksvinTowRules.SaddleWeight", 2.0)) {
                RuleLog.Every("AsksvinTowRules.SaddleWeight", 2.0, $"AsksvinTowRules.SaddleWeight(z={RuleLog.Shown(z)}, front={RuleLog.Shown(front)}, rear={RuleLog.Shown(rear)})");
            }
            // A band with front at or behind rear becomes a step at front. This also keeps the
            // division below from dividing by zero or a negative span.
            if (front <= rear) {
                return z >= front ? 1f : 0f;
            }
            // Worked number: rear -1, front 1, z 0 gives t = 1 / 2 = 0.5, so half the weight is on
            // the front.
            float t = (z - rear) / (front - rear);
            // Points past either end read 0 or 1, never outside.
            float value = t <= 0f ? 0f : (t >= 1f ? 1f : t);
            if (RuleLog.Due("AsksvinTowRules.SaddleWeight:52", 2.0)) {
                RuleLog.Every("AsksvinTowRules.SaddleWeight:52", 2.0, $"AsksvinTowRules.SaddleWeight: returns {value} (line 52)");
            }
            return value;
        }

        /// <summary>The angular acceleration that rights a tilt: a spring on the angle and a damper on its rate.</summary>
        public static float UprightAccel(float angleDeg, float rateRad) => (-angleDeg * 0.0174533f * 60f) - (rateRad * 14f);

        /// <summary>How much to scale the tow back so the relative speed stays within <paramref name="limit"/>.</summary>
        public static float SlipScale(float relativeSpeed, float limit) {
            if (RuleLog.Due("AsksvinTowRules.SlipScale", 2.0)) {
                RuleLog.Every("AsksvinTowRules.SlipScale", 2.0, $"AsksvinTowRules.SlipScale(relativeSpeed={RuleLog.Shown(relativeSpeed)}, limit={RuleLog.Shown(limit)})");
            }
            // The second test guards the division when the limit is negative. With a limit of zero
            // or more, the first test already covers it.
            if (relativeSpeed <= limit || relativeSpeed <= 0f) {
                if (RuleLog.Due("AsksvinTowRules.SlipScale:within", 2.0)) {
                    RuleLog.Every("AsksvinTowRules.SlipScale:within", 2.0, "AsksvinTowRules.SlipScale: returns 1f because relativeSpeed <= limit || relativeSpeed <= 0f");
                }
                return 1f;
            }
            // Worked number: 15 m/s against a 10 m/s limit gives 10 / 15, about 0.667. Scaling the
            // speed by this brings it back to the limit.
            float value = limit / relativeSpeed;
            if (RuleLog.Due("AsksvinTowRules.SlipScale:over", 2.0)) {
                RuleLog.Every("AsksvinTowRules.SlipScale:over", 2.0, $"AsksvinTowRules.SlipScale: returns {value} (over the limit)");
            }
            return value;
        }

        /// <summary>
        /// The sideways push away from an obstacle at <paramref name="side"/> across and
        /// <paramref name="ahead"/> along the animal's path: strongest close by, nothing
        /// outside the dodge field.
        /// </summary>
        public static float SidePush(float side, float ahead) {
            if (RuleLog.Due("AsksvinTowRules.SidePush", 2.0)) {
                RuleLog.Every("AsksvinTowRules.SidePush", 2.0, $"AsksvinTowRules.SidePush(side={RuleLog.Shown(side)}, ahead={RuleLog.Shown(ahead)})");
            }
            float across = Math.Abs(side);
            // The field is strictly within 1.6 m to each side and from 1.5 m behind to 4.5 m
            // ahead, both ends inclusive.
            if (across >= DodgeClearance || ahead > DodgeAhead || ahead < -DodgeBehind) {
                if (RuleLog.Due("AsksvinTowRules.SidePush:outside", 2.0)) {
                    RuleLog.Every("AsksvinTowRules.SidePush:outside", 2.0, "AsksvinTowRules.SidePush: returns 0f because the obstacle is outside the field (across >= DodgeClearance || ahead > DodgeAhead || ahead < -DodgeBehind)");
                }
                return 0f;
            }
            // Falls from 1 on the animal's centre line to 0 at the clearance edge.
            float near = 1f - (across / DodgeClearance);
            // Behind the animal the push keeps full strength along its length. Ahead it tapers to
            // 0 at DodgeAhead.
            float front = ahead <= 0f ? 1f : 1f - (ahead / DodgeAhead);
            // Pushes towards the far side from the obstacle. An obstacle dead ahead (side 0) is
            // pushed one way, +. Worked number: side 0.8, ahead 2.25 gives 30 x 0.5 x 0.5 = 7.5,
            // as -7.5.
            float value = (side > 0f ? -1f : 1f) * DodgeStrength * near * front;
            if (RuleLog.Due("AsksvinTowRules.SidePush:inside", 2.0)) {
                RuleLog.Every("AsksvinTowRules.SidePush:inside", 2.0, $"AsksvinTowRules.SidePush: returns {value} (inside the field)");
            }
            return value;
        }

        /// <summary>Whichever of the two has the larger size.</summary>
        public static float Tighter(float a, float b) => Math.Abs(a) >= Math.Abs(b) ? a : b;

        /// <summary>How far an angle goes past ±<paramref name="limit"/>, signed, or 0 within it.</summary>
        public static float Excess(float angleDeg, float limit) {
            if (RuleLog.Due("AsksvinTowRules.Excess", 2.0)) {
                RuleLog.Every("AsksvinTowRules.Excess", 2.0, $"AsksvinTowRules.Excess(angleDeg={RuleLog.Shown(angleDeg)}, limit={RuleLog.Shown(limit)})");
            }
            // Worked number: 50 degrees against a limit of 40 gives 10, and -50 gives -10. The
            // result is how far to right, with the sign kept.
            if (angleDeg > limit) {
                return angleDeg - limit;
            }
            if (angleDeg < -limit) {
                float value = angleDeg + limit;
                if (RuleLog.Due("AsksvinTowRules.Excess:81", 2.0)) {
                    RuleLog.Every("AsksvinTowRules.Excess:81", 2.0, $"AsksvinTowRules.Excess: returns {value} because angleDeg < -limit (line 81)");
                }
                return value;
            }
            if (RuleLog.Due("AsksvinTowRules.Excess:82", 2.0)) {
                RuleLog.Every("AsksvinTowRules.Excess:82", 2.0, "AsksvinTowRules.Excess: returns 0f (line 82)");
            }
            return 0f;
        }

        /// <summary>
        /// How far to drop the hook: the ground's fall from the animal to the hook,
        /// clamped to <see cref="MaxHookDrop"/>, moved from <paramref name="current"/> by
        /// at most <paramref name="maxStep"/>.
        /// </summary>
        public static float HookDrop(float groundUnderAnimal, float groundUnderHook, float current, float maxStep) {
            if (RuleLog.Due("AsksvinTowRules.HookDrop", 2.0)) {
                RuleLog.Every("AsksvinTowRules.HookDrop", 2.0, $"AsksvinTowRules.HookDrop(groundUnderAnimal={RuleLog.Shown(groundUnderAnimal)}, groundUnderHook={RuleLog.Shown(groundUnderHook)}, current={RuleLog.Shown(current)}, maxStep={RuleLog.Shown(maxStep)})");
            }
            // A positive value means the ground under the hook is lower than under the animal, so
            // the hook drops. The difference is held to plus or minus 3 m, so a cliff cannot pull
            // the anchor far off.
            float wanted = Math.Max(-MaxHookDrop, Math.Min(MaxHookDrop, groundUnderAnimal - groundUnderHook));
            // Taking the size of the step keeps a negative maxStep from reversing the limit.
            float step = Math.Abs(maxStep);
            // The new value moves from current by at most the step. Worked number: current 0,
            // wanted 1.0, step 0.08 gives 0.08.
            float value = wanted > current + step ? current + step : (wanted < current - step ? current - step : wanted);
            if (RuleLog.Due("AsksvinTowRules.HookDrop:end", 2.0)) {
                RuleLog.Every("AsksvinTowRules.HookDrop:end", 2.0, $"AsksvinTowRules.HookDrop: returns {RuleLog.Shown(value)}");
            }
            return value;
        }

        /// <summary>
        /// Which way ownership has to move so one peer owns both: "push" when this peer
        /// owns only the cannon, "pull" when it owns only the animal, null otherwise.
        /// </summary>
        public static string OwnerMove(long me, long cannonOwner, long animalOwner) {
            if (RuleLog.Due("AsksvinTowRules.OwnerMove", 2.0)) {
                RuleLog.Every("AsksvinTowRules.OwnerMove", 2.0, $"AsksvinTowRules.OwnerMove(me={RuleLog.Shown(me)}, cannonOwner={RuleLog.Shown(cannonOwner)}, animalOwner={RuleLog.Shown(animalOwner)})");
            }
            // An animal owner of 0 always gives null, whatever the cannon's owner is.
            if (animalOwner == 0L) {
                return null;
            }
            // Push hands the cannon to the animal's owner, and pull takes the animal. Either way
            // one peer ends up running both ends of the joint.
            if (cannonOwner == me && animalOwner != me) {
                if (RuleLog.Due("AsksvinTowRules.OwnerMove:116", 2.0)) {
                    RuleLog.Every("AsksvinTowRules.OwnerMove:116", 2.0, "AsksvinTowRules.OwnerMove: returns \"push\" because cannonOwner == me && animalOwner != me (line 116)");
                }
                return "push";
            }
            if (cannonOwner != me && animalOwner == me) {
                if (RuleLog.Due("AsksvinTowRules.OwnerMove:117", 2.0)) {
                    RuleLog.Every("AsksvinTowRules.OwnerMove:117", 2.0, "AsksvinTowRules.OwnerMove: returns \"pull\" because cannonOwner != me && animalOwner == me (line 117)");
                }
                return "pull";
            }
            // When this peer owns both or neither, it has nothing to move.
            if (RuleLog.Due("AsksvinTowRules.OwnerMove:118", 2.0)) {
                RuleLog.Every("AsksvinTowRules.OwnerMove:118", 2.0, "AsksvinTowRules.OwnerMove: returns null (line 118)");
            }
            return null;
        }
    }
}
