/*
 * Runs the mod's in-game self-checks and test lab hooks through TestGame.Lab command strings. The
 * list of checks is found by reflection: the static non-public InGameTests methods named Startup_
 * or World_. Each must write exactly one result line to the log after a recorded log position. The
 * hook test sets up a player with an equipped musket, cartridges and a rain barrel using the Play
 * helpers, then compares each hook's string answer with the game's own state.
 */
using System.Linq;
using System.Reflection;
using GunPowdered.Configuration;
using GunPowdered.Testing;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>O1 and O2: the in-game self-checks and the test lab's hooks.</summary>
    public class LabTests
    {
        [Fact]
        public void Selftest_WritesAPassFailOrSkipLinePerCheck_AllPass_AndTheConfigCheckSkipsWhileTheModIsOff()
        {
            TestGame.Start();
            // The check list comes from the methods themselves, so adding a check raises the
            // expected line count with no change here.
            string[] checks = typeof(InGameTests).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                .Select(m => m.Name).Where(n => n.StartsWith("Startup_") || n.StartsWith("World_")).ToArray();
            // The log position before the run, so only this run's lines are counted.
            int from = TestGame.Log.Count;
            string answer = TestGame.Lab("GunPowdered.selftest");
            string[] lines = TestGame.Log.Skip(from).Where(l => l.Contains("] InGameTest ")).ToArray();
            // Every check writes exactly one line, and that line must say PASS, FAIL or SKIP.
            Assert.Equal(checks.Length, lines.Length);
            foreach (string check in checks)
                Assert.Single(lines, l => l.Contains("InGameTest " + check + ": PASS: ") || l.Contains("InGameTest " + check + ": FAIL: ")
                    || l.Contains("InGameTest " + check + ": SKIP: "));
            // The stand-in bundle ships beside the DLL, so the art checks pass too.
            Assert.Equal("All " + checks.Length + " passed", answer);
            // The grenade check's detail must end by reporting buildings hit.
            Assert.Contains(lines, l => l.Contains("InGameTest World_GrenadeReady: PASS: ") && l.EndsWith(", buildings hit)"));

            try
            {
                // With the mod switched off, the config check must skip with its stated reason.
                ModSettings.EnableMod.Value = false;
                from = TestGame.Log.Count;
                TestGame.Lab("GunPowdered.selftest");
                Assert.Contains(TestGame.Log.Skip(from), l => l.EndsWith("InGameTest Startup_ConfigBound: SKIP: EnableMod is off in the config"));
            }
            finally { ModSettings.EnableMod.Value = true; }
        }

        [Fact]
        public void Lab_WorldHooksAnswerFromTheRunningGame()
        {
            TestGame.Start();
            Vector3 spot = Play.OnGround(-590f, 600f);
            Player p = Play.Place(spot, lookAhead: false);
            ItemDrop.ItemData musket = Play.Give(p, "GP_Musket", equip: true);
            // The inventory count by display name before the cartridges are given.
            int had = p.GetInventory().CountItems("Iron Cartridge");
            Play.Give(p, "GP_PaperCartridge", 3);
            GameObject barrel = Play.Spawn("GP_RainBarrel", spot + new Vector3(2f, 0f, 0f));
            try
            {
                Assert.Equal("GP_Musket", TestGame.Lab("GunPowdered.heldPrefab"));
                // Both counting hooks, looked up by prefab id, must agree with the display-name
                // count plus the three given.
                Assert.Equal((had + 3).ToString(), TestGame.Lab("GunPowdered.invCount GP_PaperCartridge"));
                Assert.Equal((had + 3).ToString(), TestGame.Lab("GunPowdered.countWithInventory GP_PaperCartridge"));
                Assert.Equal("stack 1, weight 4, type " + musket.m_shared.m_itemType, TestGame.Lab("GunPowdered.itemOf GP_Musket"));
                // A piece has no item data, so itemOf answers that it has no item.
                Assert.Equal("no item GP_LeachingVat", TestGame.Lab("GunPowdered.itemOf GP_LeachingVat"));
                Assert.Equal("forge level 2, makes 1, enabled True: Iron x15, Wood x10, Bronze x2", TestGame.Lab("GunPowdered.recipeOf GP_Musket"));
                Assert.Equal("no recipe for GP_Gunpowder", TestGame.Lab("GunPowdered.recipeOf GP_Gunpowder"));
                // Only the end of the answer is checked: the station, enabled state, costs and
                // presence in KY-Items.
                Assert.EndsWith(", station piece_workbench, enabled True: Wood x30, Stone x15, Bronze x6, Resin x2, in KY-Items True",
                    TestGame.Lab("GunPowdered.pieceOf GP_LeachingVat"));
                Assert.Equal("none", TestGame.Lab("GunPowdered.zdoValue GP_RainBarrel gp_lab"));
                // setZdo writes int 7 under gp_lab into the barrel's ZDO. It is read once directly
                // and once through zdoValue.
                Assert.Equal("set", TestGame.Lab("GunPowdered.setZdo GP_RainBarrel gp_lab int 7"));
                Assert.Equal(7, barrel.GetComponent<ZNetView>().GetZDO().GetInt("gp_lab"));
                Assert.Equal("7", TestGame.Lab("GunPowdered.zdoValue GP_RainBarrel gp_lab"));
                // An unknown object name gives an error naming the hook that failed.
                Assert.Equal("no active object named GP_Nowhere for GunPowdered.zdoValue", TestGame.Lab("GunPowdered.zdoValue GP_Nowhere gp_lab"));
            }
            finally
            {
                ZNetScene.instance.Destroy(barrel);
                Play.TakeBack(p, musket);
                // Removes the three cartridges by display name.
                p.GetInventory().RemoveItem("Iron Cartridge", 3);
            }
        }
    }
}
