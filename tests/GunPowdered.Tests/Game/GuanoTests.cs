using System.Collections.Generic;
using System.Linq;
using GunPowdered.Configuration;
using GunPowdered.Features.Guano.Infrastructure;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>B1 to B3: guano in the bat swamps and in caves, mined with a pickaxe, and its refill.</summary>
    public class GuanoTests
    {
        [Fact]
        public void BatSwampArea_GrowsGuanoDeposits_TheSwampOutsideItGrowsNone()
        {
            Player p = Gather.Stand(new Vector3(1200f, 32f, 600f), Vector3.forward);
            try
            {
                TestGame.Run(0.5f);
                Assert.Empty(Gather.Near<Pickable>("GP_GuanoDeposit", p.transform.position, 150f));
                p.transform.position = new Vector3(1200f, 32f, 0f);
                TestGame.Run(0.5f);
                List<Pickable> heaps = Gather.Near<Pickable>("GP_GuanoDeposit", new Vector3(1200f, 32f, 0f), 150f);
                Assert.NotEmpty(heaps);
                Assert.All(heaps, h => Assert.Equal("Bat Guano", h.GetHoverName()));
            }
            finally { Gather.Leave(p); }
        }

        [Fact]
        public void EnteringACave_PlacesItsGuanoOnce_AndTheStatsCountIt()
        {
            Player p = Gather.Stand(new Vector3(-250f, 32f, 8f), Vector3.back);
            try
            {
                int filled = CaveEntryPlacer.Stats.Filled, placed = CaveEntryPlacer.Stats.Placed;
                Teleport door = Gather.Door("Entrance", p.transform.position);
                Vector3 inside = door.m_targetPoint.transform.position;
                Gather.Use(p, door.gameObject);
                TestGame.Run(4.5f);
                Assert.True(p.InInterior());
                List<Pickable> heaps = Gather.Near<Pickable>("GP_GuanoDeposit", inside, 30f);
                Assert.Equal(3, heaps.Count);
                Assert.All(heaps, h => Assert.InRange(h.GetComponent<ZNetView>().GetZDO().GetInt("gp_amount"), 1, 3));
                Assert.Equal((filled + 1, placed + 3), (CaveEntryPlacer.Stats.Filled, CaveEntryPlacer.Stats.Placed));

                // Out through the exit, and in again: nothing more.
                Gather.Use(p, Gather.Door("Exit", p.transform.position).gameObject);
                TestGame.Run(4.5f);
                Assert.False(p.InInterior());
                Gather.Use(p, door.gameObject);
                TestGame.Run(4.5f);
                Assert.Equal(3, Gather.Near<Pickable>("GP_GuanoDeposit", inside, 30f).Count);
                Assert.Equal((filled + 1, placed + 3), (CaveEntryPlacer.Stats.Filled, CaveEntryPlacer.Stats.Placed));
            }
            finally { Gather.Leave(p); }
        }

        [Fact]
        public void CaveEntered_WithGuanoOff_StaysUnclaimed_SoTheNextEntryWithGuanoOnFillsIt()
        {
            Player p = Gather.Stand(new Vector3(0f, 32f, 258f), Vector3.back);
            try
            {
                int filled = CaveEntryPlacer.Stats.Filled;
                Teleport door = Gather.Door("Entrance", p.transform.position);
                Vector3 inside = door.m_targetPoint.transform.position;
                ModSettings.EnableGuano.Value = false;
                Gather.Use(p, door.gameObject);
                TestGame.Run(4.5f);
                Assert.Empty(Gather.Near<Pickable>("GP_GuanoDeposit", inside, 30f));
                Assert.Equal(filled, CaveEntryPlacer.Stats.Filled);

                ModSettings.EnableGuano.Value = true;
                Gather.Use(p, Gather.Door("Exit", p.transform.position).gameObject);
                TestGame.Run(4.5f);
                Gather.Use(p, door.gameObject);
                TestGame.Run(4.5f);
                Assert.Equal(3, Gather.Near<Pickable>("GP_GuanoDeposit", inside, 30f).Count);
                Assert.Equal(filled + 1, CaveEntryPlacer.Stats.Filled);
            }
            finally { ModSettings.EnableGuano.Value = true; Gather.Leave(p); }
        }

        [Fact]
        public void GuanoHeapAndMud_NeedAPickaxe_GiveTheirRolledAmount_ThenRefillAfterTheirDays()
        {
            Player p = Gather.Stand(new Vector3(450f, 32f, 350f), Vector3.forward);
            GameObject heap = Gather.Spawn("GP_GuanoDeposit", new Vector3(450.8f, 32f, 351f));
            GameObject mud = Gather.Spawn("GP_SulfurousMud", new Vector3(449.2f, 32f, 351f));
            try
            {
                Pickable pick = heap.GetComponent<Pickable>();
                Gather.Use(p, heap);
                TestGame.Run(1f);
                Assert.Equal("You need a pickaxe", MessageHud.StandInMessages.Last());
                Assert.False(pick.m_picked);
                Assert.Equal(0, Gather.Count(p, "GP_BatGuano"));

                Gather.Give(p, "PickaxeAntler", 1, true);
                Gather.Use(p, heap);
                TestGame.Run(1.5f);
                int amount = heap.GetComponent<ZNetView>().GetZDO().GetInt("gp_amount");
                Assert.InRange(amount, 1, 3);
                Assert.Equal(amount, Gather.Count(p, "GP_BatGuano"));
                Assert.True(pick.m_picked);
                Assert.False(pick.m_hideWhenPicked.activeSelf);
                Gather.Use(p, heap);
                TestGame.Run(1.5f);
                Assert.Equal(amount, Gather.Count(p, "GP_BatGuano"));

                Gather.Use(p, mud);
                TestGame.Run(1.5f);
                int sulfur = mud.GetComponent<ZNetView>().GetZDO().GetInt("gp_amount");
                Assert.InRange(sulfur, 1, 3);
                Assert.Equal(sulfur, Gather.Count(p, "SulfurStone"));

                // Refill: DepositRefillDays (2) game days of 30 minutes each.
                float minutes = ModSettings.DepositRefillDays.Value * 30f;
                Gather.Skip(minutes - 2f);
                TestGame.Run(61f);
                Assert.True(pick.m_picked);
                Gather.Skip(3f);
                TestGame.Run(61f);
                Assert.False(pick.m_picked);
                Assert.True(pick.m_hideWhenPicked.activeSelf);
                Gather.Use(p, heap);
                TestGame.Run(1.5f);
                Assert.Equal(2 * amount, Gather.Count(p, "GP_BatGuano"));
            }
            finally { Gather.Leave(p, heap, mud); }
        }
    }

    /// <summary>What the gathering tests share: a spot, the player's hands and pack, things in the world.</summary>
    internal static class Gather
    {
        private static readonly string[] Given =
        {
            "PickaxeAntler", "GP_BatGuano", "SulfurStone", "GP_Bucket", "GP_BucketFull", "GP_Water", "Wood", "GP_Saltpeter",
            "Coal", "GP_Gunpowder", "Hammer", "Stone",
        };

        /// <summary>The local player, alive, empty-handed, on the ground at a spot, looking a way.</summary>
        internal static Player Stand(Vector3 at, Vector3 facing)
        {
            TestGame.Start();
            Player p = Player.m_localPlayer;
            if (p.IsDead()) p.StandInRevive();
            ZInput.StandInReleaseAll();
            p.StandInHover(null);
            p.UnequipAllItems();
            p.SetGhostMode(true);
            Clear(p);
            at.y = Ground(at);
            p.transform.position = at;
            p.transform.rotation = Quaternion.LookRotation(facing);
            p.StandInLook(facing);
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null) body.linearVelocity = Vector3.zero;
            TestGame.Run(0.5f);
            MessageHud.StandInMessages.Clear();
            return p;
        }

        internal static void Leave(Player p, params GameObject[] spawned)
        {
            ZInput.StandInReleaseAll();
            p.StandInHover(null);
            p.UnequipAllItems();
            p.SetGhostMode(false);
            Clear(p);
            foreach (GameObject go in spawned) if (go != null) ZNetScene.instance.Destroy(go);
            if (p.InInterior()) p.transform.position = StandInGame.PlayerStart;
            TestGame.Run(0.1f);
        }

        private static void Clear(Player p)
        {
            foreach (ItemDrop.ItemData d in p.GetInventory().GetAllItems().ToList())
                if (d.m_dropPrefab != null && Given.Contains(d.m_dropPrefab.name)) p.GetInventory().RemoveItem(d);
        }

        internal static ItemDrop.ItemData Give(Player p, string prefab, int amount, bool equip = false)
        {
            Assert.True(p.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), amount));
            ItemDrop.ItemData item = p.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            if (equip) Assert.True(p.EquipItem(item));
            return item;
        }

        /// <summary>Fills every free slot of the pack with stone (none while full is false).</summary>
        internal static void FullPack(Player p, bool full)
        {
            Inventory inv = p.GetInventory();
            GameObject stone = ZNetScene.instance.GetPrefab("Stone");
            if (full) while (inv.CanAddItem(stone, 50)) inv.AddItem(stone, 50);
            else foreach (ItemDrop.ItemData d in inv.GetAllItems().Where(i => i.m_dropPrefab == stone).ToList()) inv.RemoveItem(d);
        }

        internal static int Count(Player p, string prefab) =>
            p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>Points at a thing and presses the use key for a frame.</summary>
        internal static void Use(Player p, GameObject go)
        {
            p.StandInHover(go);
            ZInput.StandInSetButton("Use", true);
            StandInLoop.Step(1f / 30f);
            ZInput.StandInSetButton("Use", false);
            TestGame.Run(0.1f);
        }

        internal static void Press(string button)
        {
            ZInput.StandInSetButton(button, true);
            StandInLoop.Step(1f / 30f);
            ZInput.StandInSetButton(button, false);
            TestGame.Run(0.1f);
        }

        internal static GameObject Spawn(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        /// <summary>Moves the game's clock on (as sleeping does).</summary>
        internal static void Skip(float minutes) => ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + minutes * 60.0);

        internal static float Ground(Vector3 at) { Heightmap.GetHeight(at, out float h); return h; }

        internal static List<T> Near<T>(string prefab, Vector3 centre, float radius) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Where(c => (c.name == prefab || c.name.StartsWith(prefab + "(")) && Vector3.Distance(c.transform.position, centre) <= radius).ToList();

        internal static Teleport Door(string name, Vector3 near) =>
            Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).Where(t => t.name == name)
                .OrderBy(t => Vector3.Distance(t.transform.position, near)).First();
    }
}
