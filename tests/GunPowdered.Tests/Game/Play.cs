using System.Collections.Generic;
using System.Linq;
using GunPowdered.Features.Dynamite.Infrastructure;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>
    /// What the game tests share: the local player set at a spot and put back afterwards, items given,
    /// counted and taken back, buttons and keys pressed, things spawned, found and measured in the world.
    /// </summary>
    internal static class Play
    {
        /// <summary>One frame of the loop (TestGame.Run steps 30 frames a second).</summary>
        internal const float Frame = 1f / 30f;

        /// <summary>What the gathering tests hand out: taken from the pack before and after each of them.</summary>
        private static readonly string[] Gathered =
        {
            "PickaxeAntler", "GP_BatGuano", "SulfurStone", "GP_Bucket", "GP_BucketFull", "GP_Water", "Wood", "GP_Saltpeter",
            "Coal", "GP_Gunpowder", "Hammer", "Stone",
        };

        // --- the player at a spot ----------------------------------------------------------------

        /// <summary>The local player moved to a spot, at rest, looking ahead (+z) unless
        /// <paramref name="lookAhead"/> is false.</summary>
        internal static Player Place(Vector3 at, bool lookAhead = true)
        {
            Player p = Player.m_localPlayer;
            p.transform.position = at;
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null) { body.position = at; body.linearVelocity = Vector3.zero; }
            if (lookAhead) p.StandInLook(Vector3.forward);
            return p;
        }

        /// <summary>The spot on the ground at x, z, as the zone system measures it.</summary>
        internal static Vector3 OnGround(float x, float z) => new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);

        /// <summary>For the weapon tests: the local player, alive, empty-handed, at a spot facing a way;
        /// creatures do not see it. Runs until an attack still going has ended.</summary>
        internal static Player Stand(Vector3 at, Vector3 facing)
        {
            TestGame.Start();
            Player p = StandAt(at, facing);
            TestGame.Run(0.6f);
            for (int i = 0; i < 10 && p.m_currentAttack != null; i++) TestGame.Run(0.1f);
            return p;
        }

        /// <summary>For the gathering tests: the local player, alive, empty-handed, without the gathered
        /// items, on the ground at a spot facing a way, with no message on screen.</summary>
        internal static Player StandToGather(Vector3 at, Vector3 facing)
        {
            TestGame.Start();
            at.y = Ground(at);
            Player p = StandAt(at, facing);
            RemoveItems(p, Gathered);
            TestGame.Run(0.5f);
            MessageHud.StandInMessages.Clear();
            return p;
        }

        private static Player StandAt(Vector3 at, Vector3 facing)
        {
            Player p = Player.m_localPlayer;
            if (p.IsDead()) p.StandInRevive();
            ZInput.StandInReleaseAll();
            p.StandInHover(null);
            p.UnequipAllItems();
            p.SetGhostMode(true);
            Place(at, lookAhead: false);
            p.transform.rotation = Quaternion.LookRotation(facing);
            p.StandInLook(facing);
            return p;
        }

        /// <summary>After a weapon test: buttons, hands, the item given (and torches and bows), the things
        /// spawned, ghost mode, health.</summary>
        internal static void Leave(Player p, string item, params GameObject[] spawned)
        {
            PutBack(p, new[] { item, "Torch", "Bow" }, spawned);
            if (p.IsDead()) p.StandInRevive();
            p.SetHealth(p.GetMaxHealth());
        }

        /// <summary>After a gathering test: buttons, hands, the gathered items, the things spawned, ghost
        /// mode; out of a cave.</summary>
        internal static void LeaveGathering(Player p, params GameObject[] spawned)
        {
            PutBack(p, Gathered, spawned);
            if (p.InInterior()) p.transform.position = StandInGame.PlayerStart;
            TestGame.Run(0.1f);
        }

        private static void PutBack(Player p, IEnumerable<string> items, GameObject[] spawned)
        {
            ZInput.StandInReleaseAll();
            p.StandInHover(null);
            p.UnequipAllItems();
            p.SetGhostMode(false);
            RemoveItems(p, items);
            foreach (GameObject go in spawned) if (go != null) ZNetScene.instance.Destroy(go);
        }

        // --- items -------------------------------------------------------------------------------

        /// <summary>Puts an amount of a prefab's item into the pack and gives back its last stack, equipped if asked.</summary>
        internal static ItemDrop.ItemData Give(Player p, string prefab, int amount = 1, bool equip = false)
        {
            Assert.True(p.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), amount));
            ItemDrop.ItemData item = p.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            if (equip) Assert.True(p.EquipItem(item));
            return item;
        }

        /// <summary>Takes an item out of the hands and the pack.</summary>
        internal static void TakeBack(Player p, ItemDrop.ItemData item)
        {
            p.UnequipItem(item);
            p.GetInventory().RemoveItem(item);
        }

        /// <summary>Takes every stack of these prefabs out of the pack.</summary>
        internal static void RemoveItems(Player p, IEnumerable<string> prefabs)
        {
            Inventory inv = p.GetInventory();
            foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(i => i.m_dropPrefab != null && prefabs.Contains(i.m_dropPrefab.name)).ToList())
                inv.RemoveItem(item);
        }

        /// <summary>How many of a prefab's item the pack holds.</summary>
        internal static int Count(Player p, string prefab) =>
            p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>Fills every free slot of the pack with stone (none while full is false).</summary>
        internal static void FullPack(Player p, bool full)
        {
            Inventory inv = p.GetInventory();
            GameObject stone = ZNetScene.instance.GetPrefab("Stone");
            if (full) while (inv.CanAddItem(stone, 50)) inv.AddItem(stone, 50);
            else foreach (ItemDrop.ItemData d in inv.GetAllItems().Where(i => i.m_dropPrefab == stone).ToList()) inv.RemoveItem(d);
        }

        // --- input -------------------------------------------------------------------------------

        /// <summary>Holds buttons down together for a while, then lets go of them.</summary>
        internal static void Hold(float seconds, params string[] buttons)
        {
            foreach (string b in buttons) ZInput.StandInSetButton(b, true);
            TestGame.Run(seconds);
            foreach (string b in buttons) ZInput.StandInSetButton(b, false);
        }

        /// <summary>Presses a button for <paramref name="held"/> seconds, lets go and runs <paramref name="after"/> seconds more.</summary>
        internal static void Press(string button, float held = 0.1f, float after = 0.05f)
        {
            Hold(held, button);
            TestGame.Run(after);
        }

        /// <summary>Presses a key for <paramref name="held"/> seconds, lets go and runs <paramref name="after"/> seconds more.</summary>
        internal static void PressKey(KeyCode key, float held = 0.1f, float after = 0.05f)
        {
            Input.StandInSetKey(key, true);
            TestGame.Run(held);
            Input.StandInSetKey(key, false);
            TestGame.Run(after);
        }

        /// <summary>Points at a thing and presses the use key for a frame.</summary>
        internal static void Use(Player p, GameObject go)
        {
            p.StandInHover(go);
            Press("Use", Frame, 0.1f);
        }

        /// <summary>Uses an item of the hotbar's first row with its number key.</summary>
        internal static void UseFromHotbar(ItemDrop.ItemData item)
        {
            Assert.Equal(0, item.m_gridPos.y);
            Press("Hotbar" + (item.m_gridPos.x + 1), Frame, Frame);
        }

        /// <summary>Points the camera's ray at target (the game camera sits behind the player's eye) and lets the hover follow.</summary>
        internal static void Aim(Player p, Vector3 target, int rounds = 8)
        {
            GameCamera cam = GameCamera.instance;
            Vector3 dir = (target - p.GetEyePoint()).normalized;
            for (int i = 0; i < rounds; i++)
            {
                Vector3 from = p.GetEyePoint() + Vector3.up * cam.m_height - dir * cam.m_distance + Quaternion.LookRotation(dir) * cam.m_offset;
                dir = (target - from).normalized;
            }
            p.StandInLook(dir);
            TestGame.Run(0.1f);
        }

        /// <summary>The last message on screen, or null.</summary>
        internal static string LastMessage() => MessageHud.StandInMessages.LastOrDefault();

        // --- dynamite ----------------------------------------------------------------------------

        /// <summary>Sets a charge down ahead with the attack button (its item given into the hand) and gives
        /// back the charge lying nearest a point.</summary>
        internal static DynamiteCharge SetDown(Player p, Vector3 near, string item = "GP_Dynamite", string charge = "GP_DynamiteStick")
        {
            Give(p, item, equip: true);
            Press("Attack");
            return Nearest<DynamiteCharge>(charge, near);
        }

        /// <summary>Lights a charge's fuse: a torch into the hand, pointing at the charge, the use key.</summary>
        internal static void Light(Player p, DynamiteCharge charge)
        {
            Give(p, "Torch", equip: true);
            p.StandInHover(charge.gameObject);
            Press("Use");
            p.StandInHover(null);
        }

        // --- the world ---------------------------------------------------------------------------

        internal static GameObject Spawn(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        /// <summary>A creature standing still, facing -z, where the shots go.</summary>
        internal static GameObject Dummy(string prefab, Vector3 at)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.Euler(0f, 180f, 0f));
            go.GetComponent<MonsterAI>().enabled = false;
            return go;
        }

        /// <summary>The live object of a prefab with this component nearest to a point within 20 m, or null.</summary>
        internal static T Nearest<T>(string prefab, Vector3 at) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.name.StartsWith(prefab + "(") && Vector3.Distance(c.transform.position, at) < 20f)
                .OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();

        /// <summary>The objects of a prefab (or the prefab's own object) with this component within a radius.</summary>
        internal static List<T> Near<T>(string prefab, Vector3 centre, float radius) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Where(c => (c.name == prefab || c.name.StartsWith(prefab + "(")) && Vector3.Distance(c.transform.position, centre) <= radius).ToList();

        /// <summary>Destroys the items lying within reach of a spot.</summary>
        internal static void ClearDrops(Vector3 at, float reach)
        {
            foreach (ItemDrop d in ItemDrop.s_instances.ToArray())
                if (d != null && Vector3.Distance(d.transform.position, at) < reach) ZNetScene.instance.Destroy(d.gameObject);
        }

        internal static float Health(GameObject go) =>
            go == null ? 0f : go.GetComponent<Character>() is Character c ? c.GetHealth() : go.GetComponent<WearNTear>().GetHealth();

        internal static float Ground(Vector3 at) { Heightmap.GetHeight(at, out float h); return h; }

        /// <summary>Moves the game's clock on (as sleeping does).</summary>
        internal static void SkipMinutes(float minutes) => ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + minutes * 60.0);
    }
}
