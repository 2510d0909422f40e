// Replacement of the core library (KydlCore), written from the mod's calls: the settings hub. Each
// mod registers its title and tabs; a tab's content is built by its builder each time the hub is
// opened. ConfigEntries builds a settings page from a BepInEx config file.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Features.Hub.Contracts
{
    /// <summary>A registered tab.</summary>
    public sealed class KyHubTab
    {
        internal KyHubTab(string modGuid, string id, string title, Func<VisualElement> build, int order)
        {
            ModGuid = modGuid;
            Id = id;
            Title = title;
            Build = build;
            Order = order;
        }

        public string ModGuid { get; }
        public string Id { get; }
        public string Title { get; }
        public int Order { get; }
        public Func<VisualElement> Build { get; }
    }

    public static class KyHub
    {
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>();
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        private static readonly List<KyHubTab> Tabs = new List<KyHubTab>();

        public static bool SetModTitle(string modGuid, string title, Sprite icon)
        {
            if (string.IsNullOrEmpty(modGuid)) return false;
            Titles[modGuid] = string.IsNullOrEmpty(title) ? modGuid : title;
            Icons[modGuid] = icon;
            return true;
        }

        /// <summary>Adds (or replaces) a mod's tab; null when modGuid, tabId or build is missing.</summary>
        public static KyHubTab AddTab(string modGuid, string tabId, string title, Func<VisualElement> build, int order)
        {
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(tabId) || build == null)
            {
                ModLog.Warn("KyHub: tab '" + tabId + "' of " + modGuid + " not added - mod id, tab id and builder are needed");
                return null;
            }
            RemoveTab(modGuid, tabId);
            var tab = new KyHubTab(modGuid, tabId, string.IsNullOrEmpty(title) ? tabId : title, build, order);
            Tabs.Add(tab);
            return tab;
        }

        public static bool RemoveTab(string modGuid, string tabId) =>
            Tabs.RemoveAll(t => t.ModGuid == modGuid && t.Id == tabId) > 0;

        public static bool HasTab(string modGuid, string tabId) =>
            Tabs.Any(t => t.ModGuid == modGuid && t.Id == tabId);

        /// <summary>
        /// Opens the hub: for each mod with tabs, its title and then each tab (by order) with its
        /// title and the content its builder makes now. A failing builder gives a line saying so.
        /// </summary>
        public static VisualElement Open()
        {
            var root = new VisualElement { name = "KyHub" };
            foreach (var mod in Tabs.GroupBy(t => t.ModGuid).OrderBy(g => TitleOf(g.Key), StringComparer.OrdinalIgnoreCase))
            {
                var section = new VisualElement { name = mod.Key };
                section.Add(UiKit.TextLabel(TitleOf(mod.Key), TextRole.Title));
                foreach (KyHubTab tab in mod.OrderBy(t => t.Order).ThenBy(t => t.Id, StringComparer.Ordinal))
                {
                    var box = new VisualElement { name = mod.Key + "/" + tab.Id };
                    box.Add(UiKit.TextLabel(tab.Title, TextRole.Value));
                    try { box.Add(tab.Build() ?? new Label("(empty)")); }
                    catch (Exception e)
                    {
                        ModLog.Warn("KyHub: tab " + tab.Id + " of " + mod.Key + " failed to build: " + e);
                        box.Add(new Label("This tab failed to build: " + e.Message));
                    }
                    section.Add(box);
                }
                root.Add(section);
            }
            return root;
        }

        /// <summary>
        /// A settings page for a config file: per section a heading, per setting a row with a
        /// toggle (bool) or a text field (any other type, read back in the file's text form);
        /// changing one sets the setting (which saves the file).
        /// </summary>
        public static VisualElement ConfigEntries(ConfigFile config)
        {
            var root = new VisualElement { name = "ConfigEntries" };
            if (config == null) { root.Add(UiControls.Note("No settings.")); return root; }
            foreach (var section in config.OrderBy(kv => kv.Key.Section, StringComparer.Ordinal).GroupBy(kv => kv.Key.Section))
            {
                root.Add(UiControls.Heading(section.Key));
                foreach (var kv in section.OrderBy(kv => kv.Key.Key, StringComparer.Ordinal))
                {
                    ConfigEntryBase entry = kv.Value;
                    VisualElement control;
                    if (entry.SettingType == typeof(bool))
                    {
                        var toggle = new Toggle { value = (bool)entry.BoxedValue };
                        toggle.RegisterValueChangedCallback(evt => entry.BoxedValue = evt.newValue);
                        control = toggle;
                    }
                    else
                    {
                        var field = new TextField { value = entry.GetSerializedValue() };
                        field.RegisterValueChangedCallback(evt => entry.SetSerializedValue(evt.newValue));
                        control = field;
                    }
                    control.name = section.Key + "." + kv.Key.Key;
                    root.Add(UiControls.Row(kv.Key.Key, control));
                    if (!string.IsNullOrEmpty(entry.Description.Description)) root.Add(UiControls.Note(entry.Description.Description));
                }
            }
            return root;
        }

        private static string TitleOf(string modGuid) => Titles.TryGetValue(modGuid, out string t) ? t : modGuid;
    }
}
