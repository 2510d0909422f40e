using System.IO;
using System.Linq;
using GunPowdered.Bootstrap;
using GunPowdered.Core;
using HarmonyLib;
using Xunit;

namespace GunPowdered.Tests.Game
{
    public class StartTests
    {
        [Fact]
        public void TheGameStartsWithTheMod_SettingsFeaturesItemsPatchesAndSelfChecks()
        {
            TestGame.Start();

            string cfg = File.ReadAllText(TestGame.ConfigFile);
            foreach (string key in new[] { "Enable Mod", "Enable Guano", "Enable Water", "Enable Saltpeter", "Enable Sulfur",
                "Enable Gunpowder", "Enable Grenades", "Enable Cannons", "Enable Musket", "Enable Explosive Arrows",
                "Enable Dynamite", "Reload Key", "Aim Key", "Aim Gamepad Button", "Reload Gamepad Button" })
                Assert.Contains("\n" + key + " = ", cfg);
            Assert.Contains("[DebugLog]", cfg);

            Assert.Equal(13, ModInstaller.Current.Features.Count);
            Assert.All(ModInstaller.Current.Features.All, f => Assert.True(ModInstaller.Current.Features.IsRunning(f.Id), f.Id));

            foreach (ItemSpec s in ItemCatalog.All)
            {
                Assert.NotNull(ZNetScene.instance.GetPrefab(s.Id));
                if (s.Kind != ItemKind.Piece && s.Kind != ItemKind.Deposit)
                    Assert.NotNull(ObjectDB.instance.GetItemPrefab(s.Id));
            }

            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

            string selftest = TestGame.Lab("GunPowdered.selftest");
            string[] failed = selftest.Split("; ").Where(p => p.Contains("FAIL")).ToArray();
            Assert.Contains(failed, f => f.Contains("Plugin.Bundle is null"));
            // Only the checks that need the missing art fail.
            Assert.All(failed, f => Assert.True(f.Contains("Bundle") || f.Contains("gp_model") || f.Contains("hand model"), f));
        }
    }
}
