/*
 * Game tests of the mod's settings. The first checks that every bound entry is written to the
 * config file with its description and value, that reloading an edited file changes which key
 * reloads the musket, and that a tunable set through a lab command shows at once in the rain
 * barrel's hover text. The second rebinds the settings against hand-written old config files,
 * checking that values under older key names carry over and unknown keys are dropped. The third
 * counts the mod's debug lines with the switch on and off. The settings are static, so each test
 * puts back what it changes in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Features.Water.Infrastructure;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>A1 and A2: the plug-in's config file and the debug-log switch.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Each entry must appear as a "## description" line followed by "# Setting type: &lt;type
        /// name&gt;", plus a "Key = value" line carrying its serialized value; the count of 16 pins
        /// how many entries there are, so adding or removing a setting means changing it.
        /// </summary>
        [Fact]
        public void ConfigFile_HoldsEverySettingWithItsText_AndAChangedValueIsWhatTheCodeReadsNext()
        {
            TestGame.Start();
            ConfigFile config = Plugin.Instance.Config;
            // Carriage returns are stripped so the "\n"-joined expectations match whatever line
            // endings the file was written with.
            string text = File.ReadAllText(TestGame.ConfigFile).Replace("\r", "");
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in config)
            {
                Assert.Contains("## " + kv.Value.Description.Description + "\n# Setting type: " + kv.Value.SettingType.Name, text);
                Assert.Contains("\n" + kv.Key.Key + " = " + kv.Value.GetSerializedValue() + "\n", text);
            }
            Assert.Equal(16, config.Count());
            // The gamepad-button setting lists its allowed values joined by ", ", in the order
            // ModSettings.PadButtons holds them.
            Assert.Contains("# Acceptable values: " + string.Join(", ", ModSettings.PadButtons), text);

            // The player edits the file and it is read again: the musket reloads on the new key only.
            Player p = Play.Place(Play.OnGround(-600f, 600f), lookAhead: false);
            ItemDrop.ItemData musket = Play.Give(p, "GP_Musket", equip: true);
            GunPowderedApi.Musket.SetLoaded(musket, 0);
            // Taken before anything is given, so the finally block removes only the Iron
            // Cartridges above the player's own count.
            int cartridges = p.GetInventory().CountItems("Iron Cartridge");
            Play.Give(p, "GP_PaperCartridge", 5);
            GameObject barrel = Play.Spawn("GP_RainBarrel", p.transform.position + new Vector3(3f, 0f, 0f));
            try
            {
                // Only the "Reload Key = R" line is rewritten, to T, and Reload reads the edited
                // file back into the bound entries.
                File.WriteAllText(TestGame.ConfigFile, text.Replace("\nReload Key = R\n", "\nReload Key = T\n"));
                config.Reload();
                // The old key must leave the musket empty; after T, two seconds of game give the
                // reload time to finish, so at least one round is in.
                Play.PressKey(KeyCode.R, after: 0.1f);
                Assert.Equal(0, GunPowderedApi.Musket.GetLoaded(musket));
                Play.PressKey(KeyCode.T, after: 0.1f);
                TestGame.Run(2f);
                Assert.True(GunPowderedApi.Musket.GetLoaded(musket) >= 1);

                // A tunable changed in the game is what the barrel shows next.
                var hover = barrel.GetComponent<RainBarrel>();
                // The barrel starts at 0/200; the lab command answers with the value it set, and
                // the very next hover text shows 300 with no respawn in between.
                Assert.StartsWith("Rain Barrel (0/200)", hover.GetHoverText());
                Assert.Equal("300", TestGame.Lab("GunPowdered.setTunable RainBarrelCapacity 300"));
                Assert.StartsWith("Rain Barrel (0/300)", hover.GetHoverText());
            }
            finally
            {
                ModSettings.MusketReloadKey.Value = KeyCode.R;
                ModSettings.RainBarrelCapacity.Reset();
                ZNetScene.instance.Destroy(barrel);
                Play.TakeBack(p, musket);
                p.GetInventory().RemoveItem("Iron Cartridge", p.GetInventory().CountItems("Iron Cartridge") - cartridges);
            }
            // The entry's Value was set back in code, not in the file, yet the file must read R
            // again, so later tests start from the saved default.
            Assert.Contains("\nReload Key = R\n", File.ReadAllText(TestGame.ConfigFile).Replace("\r", ""));
        }

        /// <summary>
        /// Bind reassigns the public static ConfigEntry fields, so the current entry objects are
        /// saved first and put back in finally; otherwise later tests would read settings bound to
        /// a deleted temp file.
        /// </summary>
        [Fact]
        public void Bind_CarriesOverValuesSavedUnderOldNames_AndDropsKeysTheModNoLongerHas()
        {
            TestGame.Start();
            // Only fields whose type derives from ConfigEntryBase are kept, which are the bound
            // settings.
            FieldInfo[] fields = typeof(ModSettings).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)).ToArray();
            object[] bound = fields.Select(f => f.GetValue(null)).ToArray();
            // A GUID-named temp folder keeps these old files apart from the real config and from
            // other runs.
            string dir = Path.Combine(Path.GetTempPath(), "gp-old-config-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // "Enable mod" and "Enable Cannon" stand under older spellings of "Enable Mod" and
                // "Enable Cannons", and "Gone Setting" matches nothing; EnableMusket, absent here,
                // must still read true.
                ConfigFile old = OldFile(dir, "a.cfg", "Enable mod = false\nEnable Cannon = false\nGone Setting = 3");
                Assert.True(ModSettings.Bind(old));
                Assert.False(ModSettings.EnableMod.Value);
                Assert.False(ModSettings.EnableCannon.Value);
                Assert.True(ModSettings.EnableMusket.Value);
                // The saved file holds the values under the current names only: both the old key
                // and the unknown one are gone.
                string saved = File.ReadAllText(old.ConfigFilePath);
                Assert.Contains("Enable Mod = false", saved);
                Assert.Contains("Enable Cannons = false", saved);
                Assert.DoesNotContain("Enable mod =", saved);
                Assert.DoesNotContain("Gone Setting", saved);

                // The first old name whose value reads as a bool wins; "EnableAll" is the second.
                ModSettings.Bind(OldFile(dir, "b.cfg", "Enable mod = maybe\nEnableAll = false"));
                Assert.False(ModSettings.EnableMod.Value);
                ModSettings.Bind(OldFile(dir, "c.cfg", "EnableAll = true\nEnable Cannon = yes"));
                Assert.True(ModSettings.EnableMod.Value);
                Assert.True(ModSettings.EnableCannon.Value);
            }
            finally
            {
                // Restores the entries bound to the plug-in's own config before the folder holding
                // the temp files is deleted.
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, bound[i]);
                Directory.Delete(dir, true);
            }
            // True again shows the restored fields read the real config, not the last temp file.
            Assert.True(ModSettings.EnableMod.Value);
        }

        /// <summary>
        /// With DebugLog on, both the display-name lookup and the recipe lab command must write
        /// "[Debug:GunPowdered]" lines; with it off, the same actions must write none.
        /// </summary>
        [Fact]
        public void DebugLogSetting_On_RuleLogAndModLogWriteTheirLines_Off_TheyWriteNone()
        {
            TestGame.Start();
            // The prior value is kept so the finally block leaves the switch as it found it.
            bool was = ModSettings.DebugLog.Value;
            try
            {
                ModSettings.DebugLog.Value = true;
                List<string> on = DebugLinesWhile(() =>
                {
                    GunPowderedApi.DisplayName("GP_Musket");
                    TestGame.Lab("GunPowdered.recipeOf GP_Musket");
                    // The half-second run is part of the action, so lines written on later frames
                    // are counted too.
                    TestGame.Run(0.5f);
                });
                Assert.Contains(on, l => l.Contains("Prefabs.DisplayName(prefab=GP_Musket)"));
                Assert.Contains(on, l => l.Contains("ItemListingTestHooks: recipe of GP_Musket = forge level 2"));

                ModSettings.DebugLog.Value = false;
                List<string> off = DebugLinesWhile(() =>
                {
                    GunPowderedApi.DisplayName("GP_Musket");
                    TestGame.Lab("GunPowdered.recipeOf GP_Musket");
                    TestGame.Run(0.5f);
                });
                Assert.Empty(off);
            }
            finally { ModSettings.DebugLog.Value = was; }
        }

        /// <summary>
        /// Notes how long TestGame.Log is, runs the action, then skips that many entries and keeps
        /// only the new lines with the mod's debug prefix.
        /// </summary>
        private static List<string> DebugLinesWhile(System.Action act)
        {
            int from = TestGame.Log.Count;
            act();
            return TestGame.Log.Skip(from).Where(l => l.StartsWith("[Debug:GunPowdered]")).ToList();
        }

        /// <summary>
        /// Writes the given lines under a [General] section and opens the file as a ConfigFile with
        /// no owner plug-in, for Bind to work on.
        /// </summary>
        private static ConfigFile OldFile(string dir, string name, string general)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "[General]\n" + general + "\n");
            return new ConfigFile(path, true, null);
        }
    }
}
