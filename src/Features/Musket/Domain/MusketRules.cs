using System;
using System.Globalization;
using GunPowdered.Core;

namespace GunPowdered.Features.Musket.Domain
{
    // The musket's small decisions, kept apart from Unity so they can be checked without
    // spawning anything.
    internal static class MusketRules
    {
        // Number of cartridges the musket holds.
        internal const int Capacity = 5;

        // right hover texts
        internal const string HintFire = "Fire";
        internal const string HintReload = "Reload";
        internal const string HintBlock = "Block";
        internal const string Full = "The Iron Musket is fully loaded";
        internal const string NoCartridges = "You need Cartridges";

        internal const string Empty = "The Iron Musket is empty: reload it";
        internal const string HintAim = "Both hands";
        /// <summary>
        /// AimFirst spells this text out again with the key appended, so the two wordings have to
        /// be kept in step.
        /// </summary>
        internal const string NotAimed = "Raise the Iron Musket first";

        internal const string ReloadSwimming = "You cannot reload while swimming";
        /// <summary>
        /// WhyNotReloadMoving checks swimming first, so this text only appears when not swimming.
        /// </summary>
        internal const string ReloadInAir = "You cannot reload while jumping";

        // Blocking values.
        internal const float BlockPower = 10f;
        internal const float BlockPowerPerLevel = 0f;
        internal const float ParryBonus = 1.5f;
        internal const float ParryAdrenaline = 10f;
        internal const float BlockAdrenaline = 2f;
        internal const float MovementModifier = 0f;   // movement modifier = 0

        // The padReload value that turns the controller shortcut off.
        internal const string NoPadButton = "None";

        internal const float AutoReloadDelay = 0.5f;

        // 0.8s between shots.
        internal const float ShotIntervalSeconds = 0.8f;

        /// <summary>
        /// A full reload from empty takes 5 × 1.2 = 6 seconds.
        /// </summary>
        internal const float ReloadSecondsPerCartridge = 1.2f;

        // The round the musket fires.
        internal const float BulletFirePerSecond = 5f;
        internal const float MusketPierce = 20f;
        internal const float IronCartridgePierce = 30f;
        internal const float BulletPierce = 50f;
        internal const float BulletSpeed = 110f;
        internal const float BulletSpreadDegrees = 0.6f;
        internal const float BulletGravity = 4f;
        internal const float BulletSeconds = 3f;

        // The push a musket shot gives the shooter, in metres.
        internal const float RecoilShoveMetres = 0.25f;

        // The controller shortcut as a gamepad binding: "None" or blank switches off,
        // a name already starting with "Joy" passes through, anything else gets "Joy" in front.
        internal static string PadBinding(string button)
        {
            // Null becomes empty and whitespace is trimmed, so a blank or whitespace-only setting
            // switches the shortcut off.
            string trimmed = (button ?? "").Trim();
            // The "None" test ignores case but the "Joy" test does not: "none" switches off, while
            // "joyButton0" becomes "JoyjoyButton0".
            string bound =
                trimmed.Length == 0 || string.Equals(trimmed, NoPadButton, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : (trimmed.StartsWith("Joy", StringComparison.Ordinal) ? trimmed : "Joy" + trimmed);
            if (RuleLog.Due("MusketRules.PadBinding", 2.0))
            {
                RuleLog.Every("MusketRules.PadBinding", 2.0,
                    "MusketRules.PadBinding(button=" + RuleLog.Shown(button) + "): returns " + RuleLog.Shown(bound));
            }
            return bound;
        }

        // The Use button stays free for using while hovering something.
        internal static bool PadReloadAllowed(string button, bool hovering)
        {
            // Reload is refused only when hovering and the button is "Use" (trimmed, any case); a
            // null button is always allowed.
            bool allowed = !hovering || !string.Equals((button ?? "").Trim(), "Use", StringComparison.OrdinalIgnoreCase);
            RuleLog.Verbose($"MusketRules.PadReloadAllowed(button={RuleLog.Shown(button)}, hovering={hovering}): returns {allowed}");
            return allowed;
        }

        // Reloading needs both feet planted: not while swimming or in the air.
        internal static string WhyNotReloadMoving(bool onGround, bool swimming)
        {
            // Swimming takes precedence, so a swimmer who is also off the ground gets the swimming
            // reason.
            string why = swimming ? ReloadSwimming : (!onGround ? ReloadInAir : null);
            if (RuleLog.Due("MusketRules.WhyNotReloadMoving", 2.0))
            {
                RuleLog.Every("MusketRules.WhyNotReloadMoving", 2.0, $"MusketRules.WhyNotReloadMoving(onGround={onGround}, swimming={swimming}): returns {RuleLog.Shown(why)}");
            }
            return why;
        }

        // Only a torch or a shield rides beside the lowered musket.
        internal static bool FitsBesideLoweredMusket(string itemType)
        {
            // Exact, case-sensitive match; null or "torch" gives false.
            bool fits = itemType == "Torch" || itemType == "Shield";
            if (RuleLog.Due("MusketRules.FitsBesideLoweredMusket", 2.0))
            {
                RuleLog.Every("MusketRules.FitsBesideLoweredMusket", 2.0, $"MusketRules.FitsBesideLoweredMusket({itemType}): returns {fits}");
            }
            return fits;
        }

        // The reason names the shortcut when one is bound; with no key to press
        // the reason says to raise it.
        internal static string AimFirst(string key)
        {
            // With no key the plain NotAimed text is used; with key "R" the result is "Raise the
            // Iron Musket first (R)".
            string why = string.IsNullOrEmpty(key) ? NotAimed : "Raise the Iron Musket first (" + key + ")";
            if (RuleLog.Due("MusketRules.AimFirst", 2.0))
            {
                RuleLog.Every("MusketRules.AimFirst", 2.0, $"MusketRules.AimFirst(key={key}): returns {why}");
            }
            return why;
        }

        // How many cartridges a reload added: the free chambers, capped by what the
        // player carries, and nothing at all when the musket was already full.
        internal static int CartridgesToLoad(int loaded, int carried)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"MusketRules.CartridgesToLoad(loaded={RuleLog.Shown(loaded)}, carried={RuleLog.Shown(carried)})");
            }
            // Clamping first keeps out-of-range counts sane: loaded -3 leaves 5 free, and loaded 9
            // leaves 0.
            int free = Capacity - ClampLoaded(loaded);
            if (free <= 0 || carried <= 0)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("MusketRules.CartridgesToLoad: returns 0 because free <= 0 || carried <= 0 (line 65)");
                }
                return 0;
            }
            // loaded 3 with 10 carried adds 2; with 1 carried it adds 1.
            int added = carried < free ? carried : free;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"MusketRules.CartridgesToLoad: returns {added} (line 66)");
            }
            return added;
        }

        // After the last loaded shot, reloading starts on its own when a cartridge is
        // still carried.
        internal static bool AutoReloads(int leftAfterShot, int carried)
        {
            // Any count at or below zero counts as emptied, so a negative leftover also triggers
            // it.
            bool auto = leftAfterShot <= 0 && carried >= 1;
            if (RuleLog.Due("MusketRules.AutoReloads", 2.0))
            {
                RuleLog.Every("MusketRules.AutoReloads", 2.0, $"MusketRules.AutoReloads(leftAfterShot={leftAfterShot}, carried={carried}): returns {auto}");
            }
            return auto;
        }

        // Why a reload cannot start: the hint says whether the musket is full or there is
        // nothing to load it with; null when loading can begin.
        internal static string WhyNotReload(int loaded, int carried)
        {
            if (RuleLog.Due("MusketRules.WhyNotReload", 2.0))
            {
                RuleLog.Every("MusketRules.WhyNotReload", 2.0, $"MusketRules.WhyNotReload(loaded={RuleLog.Shown(loaded)}, carried={RuleLog.Shown(carried)})");
            }
            // Full wins over NoCartridges: a full musket with nothing carried reports Full.
            if (ClampLoaded(loaded) >= Capacity)
            {
                return Full;
            }
            string why = carried >= 1 ? null : NoCartridges;
            if (RuleLog.Due("MusketRules.WhyNotReload:74", 2.0))
            {
                RuleLog.Every("MusketRules.WhyNotReload:74", 2.0, $"MusketRules.WhyNotReload: returns {why} (line 74)");
            }
            return why;
        }

        // Why the musket cannot fire: nothing loaded yet.
        internal static string WhyNotFire(int loaded)
        {
            if (RuleLog.Due("MusketRules.WhyNotFire", 2.0))
            {
                RuleLog.Every("MusketRules.WhyNotFire", 2.0, $"MusketRules.WhyNotFire(loaded={RuleLog.Shown(loaded)})");
            }
            // A negative count clamps to 0 and reports Empty.
            return ClampLoaded(loaded) < 1 ? Empty : null;
        }

        // The magazine after one shot.
        internal static int AfterShot(int loaded)
        {
            if (RuleLog.Due("MusketRules.AfterShot", 2.0))
            {
                RuleLog.Every("MusketRules.AfterShot", 2.0, $"MusketRules.AfterShot(loaded={RuleLog.Shown(loaded)})");
            }
            int v = ClampLoaded(loaded);
            // Never goes below zero: firing at 0 leaves 0.
            int result = v > 0 ? v - 1 : 0;
            if (RuleLog.Due("MusketRules.AfterShot:89", 2.0))
            {
                RuleLog.Every("MusketRules.AfterShot:89", 2.0, $"MusketRules.AfterShot: returns {result} (line 89)");
            }
            return result;
        }

        // The magazine after a reload: the cartridges it still held plus what was
        // carried. Reloading an already full musket changes nothing.
        internal static int AfterReload(int loaded, int carried)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"MusketRules.AfterReload(loaded={RuleLog.Shown(loaded)}, carried={RuleLog.Shown(carried)})");
            }
            // The result never exceeds Capacity: loaded 3 with 1 carried gives 4, and with 9
            // carried gives 5.
            return ClampLoaded(loaded) + CartridgesToLoad(loaded, carried);
        }

        // The shove one shot gives back to the shooter, from the distance, the
        // character's mass and the equipment modifier.
        internal static float RecoilPushForce(float metres, float mass, float equipmentModifier)
        {
            if (RuleLog.Due("MusketRules.RecoilPushForce", 2.0))
            {
                RuleLog.Every("MusketRules.RecoilPushForce", 2.0, $"MusketRules.RecoilPushForce(metres={RuleLog.Shown(metres)}, mass={RuleLog.Shown(mass)}, equipmentModifier={RuleLog.Shown(equipmentModifier)})");
            }
            // The factor is 1 + modifier, capped at 1; no push when it is not positive.
            float factor = 1f + equipmentModifier;
            // A positive modifier gives no reduction, and a negative one raises the push: modifier
            // -0.5 makes the factor 0.5 and doubles the force; -1 or lower gives no push.
            if (factor > 1f)
            {
                factor = 1f;
            }
            if (metres <= 0f || mass <= 0f || factor <= 0f)
            {
                if (RuleLog.Due("MusketRules.RecoilPushForce:124", 2.0))
                {
                    RuleLog.Every("MusketRules.RecoilPushForce:124", 2.0, "MusketRules.RecoilPushForce: returns 0f because metres <= 0f || mass <= 0f || factor <= 0f (line 124)");
                }
                return 0f;
            }
            // The 2.5s cancel, leaving 2 × metres × mass / factor; 0.25 m, mass 50 and factor 1
            // give 25.
            float result = 2f * 2.5f * metres * mass / (2.5f * factor);
            if (RuleLog.Due("MusketRules.RecoilPushForce:125", 2.0))
            {
                RuleLog.Every("MusketRules.RecoilPushForce:125", 2.0, $"MusketRules.RecoilPushForce: returns {result} (line 125)");
            }
            return result;
        }

        // One shot per interval, anchored where the last one fired.
        internal static bool ShotIntervalOver(float now, float lastShot)
        {
            if (RuleLog.Due("MusketRules.ShotIntervalOver", 2.0))
            {
                RuleLog.Every("MusketRules.ShotIntervalOver", 2.0, $"MusketRules.ShotIntervalOver(now={RuleLog.Shown(now)}, lastShot={RuleLog.Shown(lastShot)})");
            }
            // Exactly 0.8 seconds passes; a lastShot later than now never passes.
            return now - lastShot >= ShotIntervalSeconds;
        }

        // How many cartridges a reload has finished by this moment: the floor of the
        // elapsed time over the stroke length.
        internal static int CartridgesDue(float started, float now, float strokeSeconds = ReloadSecondsPerCartridge)
        {
            if (RuleLog.Due("MusketRules.CartridgesDue", 2.0))
            {
                RuleLog.Every("MusketRules.CartridgesDue", 2.0, $"MusketRules.CartridgesDue(started={RuleLog.Shown(started)}, now={RuleLog.Shown(now)})");
            }
            // Equal times, or a clock that reads earlier than the start, count no cartridges.
            if (now <= started)
            {
                return 0;
            }
            // A stroke at or below 0.05 falls back to 1.2. The 0.0001 keeps exact multiples like
            // 2.4 / 1.2 from flooring one short through float error. The count is not capped at
            // Capacity: 10 seconds at 1.2 gives 8.
            int result = (int)Math.Floor((now - started) / (strokeSeconds > 0.05f ? strokeSeconds : ReloadSecondsPerCartridge) + 0.0001);
            if (RuleLog.Due("MusketRules.CartridgesDue:140", 2.0))
            {
                RuleLog.Every("MusketRules.CartridgesDue:140", 2.0, $"MusketRules.CartridgesDue: returns {result} (line 140)");
            }
            return result;
        }

        // The stored magazine count; ParseLoaded never goes above capacity or below
        // zero, whatever the stored text holds.
        internal static int ParseLoaded(string stored)
        {
            if (RuleLog.Due("MusketRules.ParseLoaded", 2.0))
            {
                RuleLog.Every("MusketRules.ParseLoaded", 2.0, $"MusketRules.ParseLoaded(stored={RuleLog.Shown(stored)})");
            }
            int parsed;
            // Unparsable text (null, empty, "abc" or out of int range) gives 0; the invariant
            // culture reads the same on every locale. "-2" gives 0 and "12" gives 5.
            int result = int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? ClampLoaded(parsed) : 0;
            if (RuleLog.Due("MusketRules.ParseLoaded:148", 2.0))
            {
                RuleLog.Every("MusketRules.ParseLoaded:148", 2.0, $"MusketRules.ParseLoaded: returns {result} (line 148)");
            }
            return result;
        }

        /// <summary>
        /// Shows the clamped count over capacity: 3 shows "3/5" and 7 shows "5/5".
        /// </summary>
        internal static string LoadText(int loaded)
        {
            if (RuleLog.Due("MusketRules.LoadText", 2.0))
            {
                RuleLog.Every("MusketRules.LoadText", 2.0, $"MusketRules.LoadText(loaded={RuleLog.Shown(loaded)})");
            }
            return ClampLoaded(loaded).ToString(CultureInfo.InvariantCulture) + "/" + Capacity.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps a count within 0 to Capacity; every count-taking rule here passes its input
        /// through this first.
        /// </summary>
        internal static int ClampLoaded(int loaded)
        {
            if (RuleLog.Due("MusketRules.ClampLoaded", 2.0))
            {
                RuleLog.Every("MusketRules.ClampLoaded", 2.0, $"MusketRules.ClampLoaded(loaded={RuleLog.Shown(loaded)})");
            }
            if (loaded < 0)
            {
                return 0;
            }
            int result = loaded > Capacity ? Capacity : loaded;
            if (RuleLog.Due("MusketRules.ClampLoaded:163", 2.0))
            {
                RuleLog.Every("MusketRules.ClampLoaded:163", 2.0, $"MusketRules.ClampLoaded: returns {result} (line 163)");
            }
            return result;
        }
    }
}
