/*
 * Checks in the running game that sulfurous mud pickables appear around a geyser and two draugr
 * piles as their areas spawn, that reloading an area restores its mud without adding more, and
 * that slain creatures drop sulfur stones by the kill-chance settings. Each test places a player
 * with Play.StandToGather and lets time pass with TestGame.Run. Any ModSettings value a test
 * changes is saved first and set back in a finally block, where the player is also released.
 */
using System.Collections.Generic;
using System.Linq;
using GunPowdered.Configuration;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>E1 and E2: sulfurous mud by geysers and draugr piles, and sulfur from slain creatures.</summary>
    public class SulfurTests
    {
        /// <summary>
        /// Fixed world spots the tests expect to hold a geyser and a ruin with two draugr piles; a
        /// player standing 35 units off either one loads the area around it.
        /// </summary>
        private static readonly Vector3 Geyser = new Vector3(0f, 32f, -250f), Ruin = new Vector3(250f, 32f, 0f);

        [Fact]
        public void GeyserAndDraugrPiles_GetSulfurousMudAsTheySpawn_OnceForAllLoads()
        {
            // The player stands 35 units along +z from the geyser and faces -z, straight back
            // toward it.
            Player p = Play.StandToGather(Geyser + new Vector3(0f, 0f, 35f), Vector3.back);
            try
            {
                TestGame.Run(2.5f);
                List<Pickable> mud = Play.Near<Pickable>("GP_SulfurousMud", Geyser, 8.5f);
                Assert.Equal(ModSettings.MudPerGeyser.Value, mud.Count);
                // Every patch must sit in a ring 2.9 to 8.1 units from the geyser, so the 8.5
                // search radius catches all of them with margin to spare.
                Assert.All(mud, m => Assert.InRange(Vector3.Distance(m.transform.position, Geyser), 2.9f, 8.1f));

                p.transform.position = Ruin + new Vector3(0f, 0f, 35f);
                TestGame.Run(2.5f);
                List<Transform> piles = Play.Near<Transform>("Spawner_DraugrPile", Ruin, 20f);
                Assert.Equal(2, piles.Count);
                mud = Play.Near<Pickable>("GP_SulfurousMud", Ruin, 40f);
                Assert.Equal(2 * ModSettings.MudPerDraugrPile.Value, mud.Count);
                // Every patch near the ruin must lie more than 0.1 below the water level.
                Assert.All(mud, m => Assert.True(m.transform.position.y < StandInGame.WaterLevel - 0.1f, "mud in the water"));
                // Each pile needs at least one patch within 15.5 units, so the total cannot come
                // from a single pile.
                Assert.All(piles, pile => Assert.Contains(mud, m => Vector3.Distance(m.transform.position, pile.position) <= 15.5f));

                // Away, so the ruin unloads, and back: its mud loads again, and no more is added.
                p.transform.position = Ruin + new Vector3(0f, 0f, 600f);
                TestGame.Run(1f);
                Assert.Empty(Play.Near<Pickable>("GP_SulfurousMud", Ruin, 40f));
                p.transform.position = Ruin + new Vector3(0f, 0f, 35f);
                TestGame.Run(3f);
                // The count matches the first visit's, so mud spawned a second time would show as
                // 4 × MudPerDraugrPile.
                Assert.Equal(2 * ModSettings.MudPerDraugrPile.Value, Play.Near<Pickable>("GP_SulfurousMud", Ruin, 40f).Count);
            }
            finally { Play.LeaveGathering(p); }
        }

        /// <summary>Slays a creature where it stands and counts the Sulfur that falls from it.</summary>
        private static int SulfurFrom(string creature, Vector3 at)
        {
            // The 0.1 s run lets the creature settle. The single 100000 blunt hit must kill it,
            // which the go == null check after 1.5 s confirms, since a destroyed Unity object
            // compares equal to null.
            GameObject go = Play.Spawn(creature, at);
            TestGame.Run(0.1f);
            var hit = new HitData { m_point = go.transform.position };
            hit.m_damage.m_blunt = 100000f;
            // The position is read again after settling, so the 4-unit loot search centres on
            // where the creature died rather than where it was spawned.
            at = go.transform.position;
            go.GetComponent<Character>().Damage(hit);
            TestGame.Run(1.5f);
            Assert.True(go == null, creature + " died");
            List<ItemDrop> loot = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => Vector3.Distance(d.transform.position, at) < 4f).ToList();
            // Only drops whose name starts with "SulfurStone(" count, which matches instantiated
            // copies, and their stack sizes are summed, so one drop of 2 counts as 2.
            int sulfur = loot.Where(d => d.name.StartsWith("SulfurStone(")).Sum(d => d.m_itemData.m_stack);
            // All nearby loot is destroyed so a later call at the same spot counts only its own
            // creature's drops.
            foreach (ItemDrop d in loot) ZNetScene.instance.Destroy(d.gameObject);
            return sulfur;
        }

        [Fact]
        public void SlainBlob_DropsSulfurBesidesItsOwnLoot()
        {
            Player p = Play.StandToGather(new Vector3(600f, 32f, 690f), Vector3.forward);
            float chance = ModSettings.KillSulfurChance.Value;
            try
            {
                // A chance of 1 makes the drop certain, so the only thing left to check is the 1
                // to 2 stone amount.
                ModSettings.KillSulfurChance.Value = 1f;
                Assert.InRange(SulfurFrom("Blob", new Vector3(600f, 32f, 702f)), 1, 2);
            }
            finally { ModSettings.KillSulfurChance.Value = chance; Play.LeaveGathering(p); }
        }

        [Fact]
        public void SlainOozerAndWrithan_DropByTheirOwnChances_OthersAndSulfurOffDropNone()
        {
            Player p = Play.StandToGather(new Vector3(650f, 32f, 690f), Vector3.forward);
            float chance = ModSettings.KillSulfurChance.Value, writhan = ModSettings.WrithanSulfurChance.Value;
            Vector3 at = new Vector3(650f, 32f, 702f);
            try
            {
                ModSettings.KillSulfurChance.Value = 0f;
                ModSettings.WrithanSulfurChance.Value = 1f;
                // With the general kill chance at 0, Writhan still drops 3 to 5 while BlobElite
                // drops none, so Writhan follows its own setting.
                Assert.InRange(SulfurFrom("Writhan", at), 3, 5);
                Assert.Equal(0, SulfurFrom("BlobElite", at));

                ModSettings.KillSulfurChance.Value = 1f;
                Assert.InRange(SulfurFrom("BlobElite", at), 1, 2);
                // With the kill chance at 1, BlobElite drops 1 to 2 but Troll still drops none, so
                // the chance applies to some creatures and not to all.
                Assert.Equal(0, SulfurFrom("Troll", at));
                // Switching sulfur off overrides a certain chance: Blob then drops nothing.
                ModSettings.EnableSulfur.Value = false;
                Assert.Equal(0, SulfurFrom("Blob", at));
            }
            finally
            {
                ModSettings.EnableSulfur.Value = true;
                ModSettings.KillSulfurChance.Value = chance;
                ModSettings.WrithanSulfurChance.Value = writhan;
                Play.LeaveGathering(p);
            }
        }
    }
}
