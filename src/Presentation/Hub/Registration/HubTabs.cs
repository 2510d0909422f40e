/*
 * Adds and removes the mod's hub pages through KyHub, all under one mod id. RegisterModPage sets
 * the title and a settings tab built from the config entries. AddExampleTab adds a tab whose page
 * comes from the supplied factory when the tab's content is built. The remove methods report
 * whether the tab is absent afterwards, and each method logs its outcome verbosely.
 */
using System;
using BepInEx.Configuration;
using GunPowdered.Core;
using GunPowdered.Ui;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine.UIElements;

namespace GunPowdered.Presentation.Hub.Registration
{
    /// <summary>The mod's section in KydlHub: its title, settings tab and
    ///          example tab.</summary>
    internal static class HubTabs
    {
        internal const string ExampleId  = "example";
        internal const string SettingsId = "settings";
        private const int ExampleOrder  = 0;
        private const int SettingsOrder = 100;

        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle("com.velvemex.GunPowdered", "GunPowdered", null);
            var tab = KyHub.AddTab("com.velvemex.GunPowdered", SettingsId,
                Loc.T("gunpowdered_tab_settings"),
                () => KyHub.ConfigEntries(config), SettingsOrder);
            ModLog.Verbose("HubTabs: title + settings tab " + (tab != null ? "registered" : "FAILED"));
            // Success means AddTab returned a tab; a null return is logged as FAILED and reported
            // as false.
            return tab != null;
        }

        internal static bool AddExampleTab(Func<ExamplePage> page)
        {
            var tab = KyHub.AddTab("com.velvemex.GunPowdered", ExampleId, Loc.T("gunpowdered_tab_example"),
                () => ExampleTabView.Build(k => Loc.T(k), page()), ExampleOrder);
            ModLog.Verbose("HubTabs: example tab " + (tab != null ? "registered" : "FAILED"));
            return tab != null;
        }

        internal static bool RemoveExampleTab() => RemoveTab(ExampleId);

        internal static bool UnregisterModPage() => RemoveTab(SettingsId);

        /// <summary>Returns whether the tab is gone afterwards - true when it was
        ///          removed or was never there, which is what the caller wants
        ///          either way.</summary>
        private static bool RemoveTab(string id)
        {
            var removed = KyHub.RemoveTab("com.velvemex.GunPowdered", id);
            // HasTab is checked after removing so the result reflects the hub's actual state; a
            // removal that leaves the tab in place is logged as STILL THERE and returns false.
            var gone    = !KyHub.HasTab("com.velvemex.GunPowdered", id);
            ModLog.Verbose("HubTabs: tab '" + id + "' " + (removed ? "removed" : "was not registered") + (gone ? "" : " - STILL THERE"));
            return gone;
        }
    }
}
