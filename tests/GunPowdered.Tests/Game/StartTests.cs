/*
 * Checks that the started test game carries the whole mod: the config file holds every main
 * setting key and a [DebugLog] section, all 13 features are registered and running, every
 * catalogued item is a scene prefab and, unless it is a piece or a deposit, an ObjectDB item too,
 * and Harmony lists at least one method patched under the plug-in's Guid.
 */
using System.IO;
using GunPowdered.Bootstrap;
using GunPowdered.Core;
using HarmonyLib;
using Xunit;

namespace GunPowdered.Tests.Game
{
    public class StartTests
    {
        [Fact]
        public void TheGameStartsWithTheMod_SettingsFeaturesItemsAndPatches()
        {
            TestGame.Start();

            string cfg = File.ReadAllText(TestGame.ConfigFile);
            foreach (string key in new[] { "Enable Mod", "Enable Guano", "Enable Water", "Enable Saltpeter", "Enable Sulfur",
                "Enable Gunpowder", "Enable Grenades", "Enable Cannons", "Enable Musket", "Enable Explosive Arrows",
                "Enable Dynamite", "Reload Key", "Aim Key", "Aim Gamepad Button", "Reload Gamepad Button" })
                Assert.Contains("\n" + key + " = ", cfg);
            Assert.Contains("[DebugLog]", cfg);

            Assert.Equal(13, ModInstaller.Current.Features.Count);
            // Each feature's Id is the failure message, so a failure names the feature that is not
            // running.
            Assert.All(ModInstaller.Current.Features.All, f => Assert.True(ModInstaller.Current.Features.IsRunning(f.Id), f.Id));

            foreach (ItemSpec s in ItemCatalog.All)
            {
                Assert.NotNull(ZNetScene.instance.GetPrefab(s.Id));
                if (s.Kind != ItemKind.Piece && s.Kind != ItemKind.Deposit)
                    Assert.NotNull(ObjectDB.instance.GetItemPrefab(s.Id));
            }

            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        }
    }
}
