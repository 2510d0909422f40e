using BepInEx.Configuration;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Musket.Domain;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Musket.Infrastructure
{
    /// <summary>
    /// The musket's two mod keys and their key hints: a key-hint row for each that lists the key and
    /// its gamepad button, and a polled raw Unity key alongside the game's ZInput one.
    /// <para>
    /// The two keys (settings "Aim Key" and "Reload Key" in [Musket]) and their gamepad buttons
    /// ("Aim Pad Button" and "Reload Pad Button"). Aim asks the player's MusketRig to aim; reload
    /// starts the MusketReloader, which tops the barrel up from the backpack.
    /// </para>
    /// </summary>
    internal static class MusketInput
    {
        /// <summary>The button names of the two mod keys.</summary>
        internal const string ReloadButtonName = "GunPowdered_MusketReload";
        internal const string AimButtonName = "GunPowdered_MusketAim";
        private static KyKeyHint _reload;
        private static KyKeyHint _aim;
        private static bool _registered;

        /// <summary>
        /// The aim key's hint row, built from the [Musket] Aim Key setting the same way the reload's
        /// is: its own key hint with the hint "Both hands" and its GamepadButton set from the [Musket]
        /// Aim Pad Button setting (blank when that is no usable button).
        /// </summary>
        internal static KyKeyHint AimHint
        {
            get
            {
                // Built on the first read after the setting exists. While the setting is missing
                // this stays null, and every read tries again.
                if (_aim == null && ModSettings.MusketAimKey != null)
                {
                    // The gamepad label is copied as text here. PadSettingChanged rewrites it when
                    // the pad setting changes.
                    _aim = new KyKeyHint { Key = ModSettings.MusketAimKey, Hint = "Both hands", GamepadButton = PadHintButton(ModSettings.MusketAimPad) };
                }
                return _aim;
            }
        }

        /// <summary>The configured aim key as text, e.g. mouse wheel button or F. Empty when the key is unbound.</summary>
        internal static string AimKeyText
        {
            get
            {
                // An unbound or missing setting becomes KeyCode.None, which shows as empty text.
                KeyCode key = ModSettings.MusketAimKey != null ? ModSettings.MusketAimKey.Value : KeyCode.None;
                // The middle mouse button is shown as "mouse wheel button".
                string text = key == KeyCode.Mouse2 ? "mouse wheel button" : key == KeyCode.None ? "" : key.ToString();
                if (RuleLog.Due("MusketInput.AimKeyText", 2d))
                {
                    ModLog.Every("MusketInput.AimKeyText", 2d, $"MusketInput.AimKeyText: returns {text}");
                }
                return text;
            }
        }

        /// <summary>
        /// The aim key's press handling, called from Poll every frame: the game's ZInput key and the
        /// raw Unity key are both checked, either one counts. The blocker check keeps the key out of
        /// the way of chat, the console and the inventory screen.
        /// </summary>
        private static string PollAim(Player local)
        {
            KeyCode key = ModSettings.MusketAimKey != null ? ModSettings.MusketAimKey.Value : KeyCode.None;
            // For aim, a press seen by either ZInput or raw Unity input is enough. Reload in Poll
            // is stricter and needs the ZInput press.
            bool pressed = key != KeyCode.None && (ZInput.GetKeyDown(key, true) || Input.GetKeyDown(key));
            if (!pressed)
            {
                if (RuleLog.Due("MusketInput.PollAim:none", 2d))
                {
                    ModLog.Every("MusketInput.PollAim:none", 2d, "MusketInput.PollAim: returns null (no press)");
                }
                return null;
            }
            // The blocker is read before the musket check so the log line can report both reasons
            // together.
            string blocker = Blocker();
            if (MusketGun.Held(local) == null || blocker != null)
            {
                ModLog.Verbose($"MusketInput: aim key {key} down - no musket in hand or blocked by {blocker ?? "nothing"}");
                return null;
            }
            string result = AimPressed(local);
            ModLog.Info($"MusketInput: aim key {key} down -> {result}");
            return result;
        }

        /// <summary>
        /// Find the rig on the local player and ask it to aim. The rig's own result passes through
        /// unchanged; a missing player or rig gives "no musket rig".
        /// </summary>
        internal static string AimPressed(Player local)
        {
            // Unity's null test on the component also covers a rig that was destroyed.
            MusketRig rig = local != null ? local.GetComponent<MusketRig>() : null;
            string result = rig != null ? rig.Aim() : "no musket rig";
            ModLog.Verbose($"MusketInput: AimPressed for {(local != null ? local.GetPlayerName() : "nobody")} -> {result}");
            return result;
        }

        /// <summary>
        /// The reload key's hint row, built from the [Musket] Reload Key setting: its own key hint with
        /// the hint "Reload" and its GamepadButton set from the [Musket] Reload Pad Button setting
        /// (blank when that is no usable button).
        /// </summary>
        internal static KyKeyHint ReloadHint
        {
            get
            {
                if (_reload == null && ModSettings.MusketReloadKey != null)
                {
                    _reload = new KyKeyHint { Key = ModSettings.MusketReloadKey, Hint = "Reload", GamepadButton = PadHintButton(ModSettings.MusketReloadPad) };
                }
                return _reload;
            }
        }

        /// <summary>
        /// A pad button config entry's current value, trimmed, when it names a usable game button,
        /// or empty when the entry is missing or the value is no button.
        /// </summary>
        private static string PadHintButton(ConfigEntry<string> setting)
        {
            // PadBinding only checks that the value is usable. The label keeps the setting's own
            // trimmed text, not PadBinding's result.
            string button = setting != null && MusketRules.PadBinding(setting.Value) != null ? setting.Value.Trim() : "";
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"MusketInput.PadHintButton({(setting != null ? setting.Definition.Key : "<no setting>")}): returns '{button}'");
            }
            return button;
        }

        /// <summary>
        /// A gamepad button setting changed at run time: the matching key-hint row's gamepad label
        /// updates and the key-hint panels are redrawn.
        /// </summary>
        private static void PadSettingChanged()
        {
            // Only hint rows that already exist are updated. A row built later reads the current
            // pad setting when it is created.
            if (_aim != null)
            {
                _aim.GamepadButton = PadHintButton(ModSettings.MusketAimPad);
            }
            if (_reload != null)
            {
                _reload.GamepadButton = PadHintButton(ModSettings.MusketReloadPad);
            }
            // Redraw's count is used only for the log line.
            int panels = KyKeyHints.Redraw();
            ModLog.Info($"MusketInput: gamepad buttons - aim '{ModSettings.MusketAimPad?.Value}', reload '{ModSettings.MusketReloadPad?.Value}' ({panels} key-hint panel(s) redrawn)");
        }

        /// <summary>
        /// One pad button entry's press this frame: true only with a real game button bound (so an
        /// unbound entry never reaches ZInput.GetButtonDown at all) and the game's own press
        /// detection reporting it down.
        /// </summary>
        private static bool PadDown(ConfigEntry<string> setting)
        {
            // A null PadBinding means unbound or unusable. In that case ZInput.GetButtonDown is
            // never called.
            string button = setting != null ? MusketRules.PadBinding(setting.Value) : null;
            bool down = button != null && ZInput.GetButtonDown(button);
            if (down)
            {
                // When down is true, setting cannot be null, because a null setting gives a null
                // button.
                ModLog.Verbose($"MusketInput.PadDown: {(setting != null ? setting.Definition.Key : "<no setting>")} '{setting.Value}' ({button}) pressed");
            }
            if (RuleLog.Due("MusketInput.PadDown", 2d))
            {
                ModLog.Every("MusketInput.PadDown", 2d, $"MusketInput.PadDown: {(setting != null ? setting.Definition.Key : "<no setting>")} ({button ?? "no gamepad button"}) -> {down}");
            }
            return down;
        }

        /// <summary>
        /// A gamepad button press's handling, the key's twin for the two pad entries Poll scans each
        /// frame: AimPressed for the aim entry, the reload gate for the reload entry. Returns the same
        /// result strings the key path does, null when there is nothing to report (no musket in hand,
        /// blocked by a UI, or the game uses the button on a hovered object).
        /// </summary>
        internal static string PadPressed(Player local, bool reload)
        {
            // The gates run in order: musket in hand, then UI blocker, then the aim or reload
            // path. Aim never checks hover.
            if (local == null || MusketGun.Held(local) == null)
            {
                ModLog.Verbose($"MusketInput.PadPressed(reload={reload}): no musket in hand - nothing");
                return null;
            }
            string blocker = Blocker();
            if (blocker != null)
            {
                ModLog.Verbose($"MusketInput.PadPressed(reload={reload}): blocked by {blocker}");
                return null;
            }
            if (!reload)
            {
                string aim = AimPressed(local);
                ModLog.Info($"MusketInput: aim gamepad button -> {aim}");
                return aim;
            }
            // Reload on the pad also checks for a hovered object. PadReloadAllowed decides from
            // the bound button whether the game's hover interaction takes the press instead, so
            // one press does not do both.
            bool hoverAware = ((Humanoid)local).GetHoverObject() != null;
            if (!MusketRules.PadReloadAllowed(ModSettings.MusketReloadPad?.Value, hoverAware))
            {
                ModLog.Verbose($"MusketInput: reload gamepad button '{ModSettings.MusketReloadPad?.Value}' pressed while hovering '{((Humanoid)local).GetHoverObject()?.name}' - the game uses it, no reload");
                return null;
            }
            string result = ReloadPressed(local);
            ModLog.Info($"MusketInput: reload gamepad button -> {result}");
            return result;
        }

        /// <summary>
        /// One-time key setup: the reload key is the only required setting (without it the musket has
        /// no reload key at all). Returns false when it is missing.
        /// </summary>
        internal static bool Register()
        {
            // Repeat calls stop here. Without this guard, each call would add another pair of
            // SettingChanged handlers.
            if (_registered)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("MusketInput.Register: returns true because _registered (line 84)");
                }
                return true;
            }
            ModLog.Verbose($"MusketInput: Register - key setting {(ModSettings.MusketReloadKey != null ? ModSettings.MusketReloadKey.Value.ToString() : "missing")}");
            // Reading ReloadHint builds it. It is null only when the Reload Key setting is
            // missing. That return leaves _registered false, so a later call tries again.
            if (ReloadHint == null)
            {
                ModLog.Warn("MusketInput: no [Musket] Reload Key setting - the musket has no reload key");
                return false;
            }
            // The aim key's hint is built alongside the reload one's.
            _ = AimHint;
            // The two gamepad button entries wire their change handler here, once, so a changed bind
            // updates the key hint rows.
            if (ModSettings.MusketAimPad != null)
            {
                // The lambdas are added once, guarded by _registered. A pad bind changed in the
                // config then updates the hint rows.
                ModSettings.MusketAimPad.SettingChanged += (s, e) => PadSettingChanged();
            }
            if (ModSettings.MusketReloadPad != null)
            {
                ModSettings.MusketReloadPad.SettingChanged += (s, e) => PadSettingChanged();
            }
            _registered = true;
            ModLog.Verbose($"MusketInput: reload key {ModSettings.MusketReloadKey.Value} ready");

            return true;
        }

        /// <summary>
        /// Called once per frame: polls the aim key, then the two gamepad button entries, then the
        /// reload key (the raw Unity key and the game's ZInput one are polled separately, only the
        /// game's one starts a reload). The blocker check keeps the key out of the way of chat, the
        /// console and the inventory screen.
        /// </summary>
        internal static string Poll(Player local)
        {
            // The aim result is only logged. Poll returns only reload outcomes.
            PollAim(local);
            // The gamepad button entries poll alongside the keys: the handler reports a result only
            // on a press frame and only with a musket in hand outside a menu (PadPressed's gates).
            if (PadDown(ModSettings.MusketAimPad))
            {
                // The aim pad result is likewise only logged.
                PadPressed(local, reload: false);
            }
            if (PadDown(ModSettings.MusketReloadPad))
            {
                // Poll returns here even when the pad press was refused (null). So the reload key
                // is not checked in the same frame, and one frame starts at most one reload
                // attempt.
                string fromGamepad = PadPressed(local, reload: true);
                ModLog.Verbose($"MusketInput.Poll: returns the reload gamepad button's result '{fromGamepad ?? "nothing"}'");
                return fromGamepad;
            }
            KeyCode key = ModSettings.MusketReloadKey != null ? ModSettings.MusketReloadKey.Value : KeyCode.None;
            // Both sources are read so the log can show which one saw the press. Only gameKey can
            // start a reload.
            bool gameKey = key != KeyCode.None && ZInput.GetKeyDown(key, true);
            bool raw = key != KeyCode.None && Input.GetKeyDown(key);
            if (!gameKey && !raw)
            {
                if (RuleLog.Due("MusketInput.Poll:108", 2d))
                {
                    ModLog.Every("MusketInput.Poll:108", 2d, "MusketInput.Poll: returns null because !gameKey && !raw (line 108)");
                }
                return null;
            }
            bool held = MusketGun.Held(local) != null;
            string blocker = Blocker();
            ModLog.Verbose($"MusketInput: reload key {key} down - game key {gameKey}, raw key {raw}, musket in hand {held}, blocked by {blocker ?? "nothing"}");
            // The musket and blocker gates apply whichever source saw the press.
            if (!held || blocker != null)
            {
                if (RuleLog.Due("MusketInput.Poll:113", 2d))
                {
                    ModLog.Every("MusketInput.Poll:113", 2d, $"MusketInput.Poll: returns null because !held || blocked != null (line 113)");
                }
                return null;
            }
            // A press seen only by raw Unity input is logged but starts nothing.
            if (!gameKey)
            {
                ModLog.Verbose("MusketInput: only the raw key saw the press, the game's input did not - no reload");
                return null;
            }
            string result = ReloadPressed(local);
            ModLog.Verbose($"MusketInput: reload key -> {result}");
            return result;
        }

        /// <summary>
        /// The reload press's behaviour, called when a key or pad press lands with a musket in hand
        /// outside chat / console / inventory: start the reload and pass its result through.
        /// </summary>
        internal static string ReloadPressed(Player local)
        {
            // Begin records the result in LastBegin, including refusals.
            string result = MusketReloader.Begin(local);
            ModLog.Verbose($"MusketInput: ReloadPressed for {(local != null ? local.GetPlayerName() : "nobody")} -> {result}");
            return result;
        }

        /// <summary>
        /// The UI state that should swallow the mod keys this frame, or null when input is the
        /// player's. Chat first, then the console, the game menu, the inventory screen, the
        /// text-input boxes, and the map.
        /// </summary>
        private static string Blocker()
        {
            if (RuleLog.Due("MusketInput.Blocker", 2d))
            {
                ModLog.Every("MusketInput.Blocker", 2d, "MusketInput.Blocker()");
            }
            // The first matching UI wins and gives the reason. Chat.instance is null until chat
            // exists, hence the null check.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return "chat";
            }
            if (Console.IsVisible())
            {
                if (RuleLog.Due("MusketInput.Blocker:137", 2d))
                {
                    ModLog.Every("MusketInput.Blocker:137", 2d, $"MusketInput.Blocker: returns \"console\" because Console.IsVisible() (line 137)");
                }
                return "console";
            }
            if (Menu.IsVisible())
            {
                if (RuleLog.Due("MusketInput.Blocker:138", 2d))
                {
                    ModLog.Every("MusketInput.Blocker:138", 2d, $"MusketInput.Blocker: returns \"menu\" because Menu.IsVisible() (line 138)");
                }
                return "menu";
            }
            if (InventoryGui.IsVisible())
            {
                if (RuleLog.Due("MusketInput.Blocker:139", 2d))
                {
                    ModLog.Every("MusketInput.Blocker:139", 2d, $"MusketInput.Blocker: returns \"inventory\" because InventoryGui.IsVisible() (line 139)");
                }
                return "inventory";
            }
            if (TextInput.IsVisible())
            {
                if (RuleLog.Due("MusketInput.Blocker:140", 2d))
                {
                    ModLog.Every("MusketInput.Blocker:140", 2d, $"MusketInput.Blocker: returns \"text input\" because TextInput.IsVisible() (line 140)");
                }
                return "text input";
            }
            if (Minimap.IsOpen())
            {
                if (RuleLog.Due("MusketInput.Blocker:141", 2d))
                {
                    ModLog.Every("MusketInput.Blocker:141", 2d, $"MusketInput.Blocker: returns \"map\" because Minimap.IsOpen() (line 141)");
                }
                return "map";
            }
            if (RuleLog.Due("MusketInput.Blocker:142", 2d))
            {
                ModLog.Every("MusketInput.Blocker:142", 2d, $"MusketInput.Blocker: returns null (line 142)");
            }
            return null;
        }
    }
}
