using System.Linq;
using GunPowdered.Configuration;
using GunPowdered.Features.Grenades.Domain;
using GunPowdered.Features.Grenades.Infrastructure;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>F1 to F3: the spiked grenade held, aimed, thrown, its arc preview, its fuse and burst.</summary>
    public class GrenadeTests
    {
        [Fact]
        public void HeldAimedAndReleased_TheGrenadeFliesTheSolvedArcOntoTheSpot_AndOneIsUsed()
        {
            Player p = Field.Stand(new Vector3(-400f, 32f, -700f), Vector3.forward);
            try
            {
                Field.Give(p, "GP_SpikedGrenade", 3, true);
                TestGame.Run(0.2f);
                Vector3 ring = ThrowArcView.LastLanding.Value;
                Vector3 look = p.GetLookDir();
                ZInput.StandInSetButton("Attack", true);
                TestGame.Run(0.2f);
                ZInput.StandInSetLook(new Vector2(10f, 6f)); // mouse right and up: 10 degrees right, 6 x 0.5 m farther
                TestGame.Run(0.3f);
                Assert.Equal(look, p.GetLookDir());
                Assert.Null(Field.Near<Projectile>("GP_SpikedGrenade_projectile", p.transform.position));
                Assert.Equal(3, p.GetInventory().CountItems("Spiked Grenade"));

                ZInput.StandInSetButton("Attack", false);
                Projectile flight = null;
                Vector3 flat = ring - p.transform.position;
                Vector3 spot = p.transform.position + Quaternion.AngleAxis(10f, Vector3.up) * Vector3.forward * (new Vector2(flat.x, flat.z).magnitude + 3f);
                for (int i = 0; i < 5 && flight == null; i++) { StandInLoop.Step(1f / 30f); flight = Field.Near<Projectile>("GP_SpikedGrenade_projectile", p.transform.position); }
                Vector3 from = flight.transform.position;
                LaunchSolution arc = LaunchSolver.Solve(new ArcVector(from.x, from.y, from.z), new ArcVector(spot.x, spot.y, spot.z),
                    ModSettings.GrenadeSpeed.Value, ModSettings.GrenadeGravity.Value, Time.fixedDeltaTime);
                Assert.True(arc.Reachable);
                Assert.Equal(ModSettings.GrenadeSpeed.Value, flight.m_vel.magnitude, 3);
                Assert.True(Vector3.Distance(new Vector3(arc.Direction.X, arc.Direction.Y, arc.Direction.Z), flight.m_vel.normalized) < 1e-3f);
                Assert.Equal(2, p.GetInventory().CountItems("Spiked Grenade"));

                TestGame.Run(2f);
                GrenadeFuse pot = Field.Near<GrenadeFuse>("GP_SpikedGrenade_landed", spot);
                Assert.True(Vector3.Distance(spot, pot.transform.position) < 0.3f, "landed at " + pot.transform.position + ", aimed at " + spot);
            }
            finally { Field.Leave(p, "GP_SpikedGrenade"); }
        }

        [Fact]
        public void RightButtonWhileAiming_CancelsWithNothingThrown_AndWithTheFeatureOffTheGameThrowsAtOnce()
        {
            Player p = Field.Stand(new Vector3(-400f, 32f, -660f), Vector3.forward);
            int mark = TestGame.Log.Count;
            try
            {
                Field.Give(p, "GP_SpikedGrenade", 2, true);
                ZInput.StandInSetButton("Attack", true);
                TestGame.Run(0.2f);
                ZInput.StandInSetButton("Block", true);
                TestGame.Run(0.2f);
                ZInput.StandInSetButton("Block", false);
                TestGame.Run(0.2f);
                Assert.False(GrenadeAim.Aiming);
                ZInput.StandInSetButton("Attack", false);
                TestGame.Run(0.5f);
                Assert.Equal(2, p.GetInventory().CountItems("Spiked Grenade"));
                Assert.Null(Field.Near<Projectile>("GP_SpikedGrenade_projectile", p.transform.position));
                Assert.Null(p.m_currentAttack);
                Assert.Contains(TestGame.Log.Skip(mark), l => l.Contains("GrenadeAim: cancelled with the right button, nothing thrown"));

                // A grenade of the feature that is switched off is thrown as the game throws it: no aim.
                ModSettings.EnableGrenades.Value = false;
                ZInput.StandInSetButton("Attack", true);
                TestGame.Run(0.1f);
                Assert.False(GrenadeAim.Aiming);
                Assert.Equal(1, p.GetInventory().CountItems("Spiked Grenade"));
                TestGame.Run(4.5f); // it lands short (no aim) and bursts
            }
            finally { ModSettings.EnableGrenades.Value = true; Field.Leave(p, "GP_SpikedGrenade"); }
        }

        [Fact]
        public void ArcPreview_ShowsThePathAndTheBlastRingWhileHeld_RedAroundTheThrower_GoneWhenPutAway()
        {
            Player p = Field.Stand(new Vector3(-400f, 32f, -620f), Vector3.forward);
            var view = Object.FindObjectsByType<ThrowArcView>(FindObjectsSortMode.None).Single();
            LineRenderer line = view.transform.Find("GP_ArcLine").GetComponent<LineRenderer>();
            LineRenderer ring = view.transform.Find("GP_ArcRing").GetComponent<LineRenderer>();
            try
            {
                TestGame.Run(0.1f);
                Assert.False(line.enabled || ring.enabled);
                ItemDrop.ItemData grenade = Field.Give(p, "GP_SpikedGrenade", 1, true);
                TestGame.Run(0.1f);
                Vector3 landing = ThrowArcView.LastLanding.Value;
                Assert.True(line.enabled && ring.enabled);
                Assert.True(line.positionCount > 10);
                Assert.True(Vector3.Distance(line.GetPosition(line.positionCount - 1), landing) < 0.01f);
                Assert.True(line.GetPosition(0).y > 33f && landing.z - p.transform.position.z > 5f);
                Assert.Equal(48, ring.positionCount);
                foreach (int i in new[] { 0, 12, 30 })
                {
                    Vector3 r = ring.GetPosition(i) - landing;
                    Assert.Equal(ModSettings.GrenadeRadius.Value, new Vector2(r.x, r.z).magnitude, 3);
                    Assert.Equal(0.08f, r.y, 3);
                }
                Color safe = ring.startColor;

                ZInput.StandInSetButton("Attack", true); // aim, and pull the spot in to the nearest
                TestGame.Run(0.1f);
                ZInput.StandInSetLook(new Vector2(0f, -40f));
                TestGame.Run(0.2f);
                Assert.True(ThrowArcView.LastInBlast);
                Assert.NotEqual(safe, ring.startColor);
                Assert.True(ring.startColor.g < 0.3f);
                ZInput.StandInSetButton("Block", true);
                TestGame.Run(0.1f);
                ZInput.StandInReleaseAll();

                p.UnequipItem(grenade);
                TestGame.Run(0.1f);
                Assert.False(line.enabled || ring.enabled);
                Assert.Null(ThrowArcView.LastLanding);
            }
            finally { Field.Leave(p, "GP_SpikedGrenade"); }
        }

        [Fact]
        public void LandedGrenade_BurnsItsFuse_ThenBurstsHurtingCreaturesPiecesAndRock_AndDigsAHole()
        {
            Player p = Field.Stand(new Vector3(-400f, 32f, -580f), Vector3.forward);
            Vector3 spot = p.transform.position + Vector3.forward * 10f;
            GameObject troll = Field.Spawn("Troll", spot + new Vector3(2f, 0f, 0f));
            GameObject wall = Field.Spawn("woodwall", spot + new Vector3(-2.2f, 0f, 0f));
            GameObject rock = Field.Spawn("rock4_copper", spot + new Vector3(0f, 0f, 2.4f));
            GameObject far = Field.Spawn("Troll", spot + new Vector3(0f, 0f, 8f));
            try
            {
                Field.Give(p, "GP_SpikedGrenade", 1, true);
                TestGame.Run(0.2f);
                Vector3 ring = ThrowArcView.LastLanding.Value;
                ZInput.StandInSetButton("Attack", true);
                TestGame.Run(0.1f);
                ZInput.StandInSetLook(new Vector2(0f, (10f - (ring.z - p.transform.position.z)) / ModSettings.GrenadeAimMetersPerUnit.Value));
                TestGame.Run(0.1f);
                ZInput.StandInSetButton("Attack", false);
                GrenadeFuse pot = null;
                for (int i = 0; i < 90 && pot == null; i++) { StandInLoop.Step(1f / 30f); pot = Field.Near<GrenadeFuse>("GP_SpikedGrenade_landed", spot); }
                Assert.True(Vector3.Distance(spot, pot.transform.position) < 0.3f);
                ZDO zdo = pot.GetComponent<ZNetView>().GetZDO();
                float fuse = zdo.GetFloat(GrenadeFuse.FuseKey, -1f);
                Assert.InRange(fuse, 1f, 3f);
                Assert.True(zdo.GetLong(GrenadeFuse.LitKey, -1L) >= 0L);
                float[] before = { Field.Health(troll), Field.Health(wall), Field.Health(far) };
                TestGame.Run(fuse - 0.4f);
                Assert.True(pot != null);
                Assert.Equal(before, new[] { Field.Health(troll), Field.Health(wall), Field.Health(far) });

                TestGame.Run(0.6f);
                Assert.True(pot == null);
                Assert.True(Field.Health(troll) < before[0]);
                Assert.True(Field.Health(wall) < before[1]);
                Assert.Equal(before[2], Field.Health(far));
                Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(40f - ModSettings.GrenadePickaxe.Value, rock.GetComponent<ZNetView>().GetZDO().GetFloat("Health" + i, 40f)));
                Assert.InRange(Field.Ground(spot), 30f, 31f);
                Assert.Equal(32f, Field.Ground(spot + new Vector3(0f, 0f, -4f)), 2);
            }
            finally { Field.Leave(p, "GP_SpikedGrenade", troll, wall, rock, far); }
        }
    }

    /// <summary>What the weapon tests share: a spot in the world, items, creatures, things to read.</summary>
    internal static class Field
    {
        /// <summary>The local player, alive, empty-handed, at a spot facing a way; creatures do not see it.</summary>
        internal static Player Stand(Vector3 at, Vector3 facing)
        {
            TestGame.Start();
            Player p = Player.m_localPlayer;
            if (p.IsDead()) p.StandInRevive();
            ZInput.StandInReleaseAll();
            p.StandInHover(null);
            p.UnequipAllItems();
            p.SetGhostMode(true);
            p.transform.position = at;
            p.transform.rotation = Quaternion.LookRotation(facing);
            p.StandInLook(facing);
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null) body.linearVelocity = Vector3.zero;
            TestGame.Run(0.6f);
            for (int i = 0; i < 10 && p.m_currentAttack != null; i++) TestGame.Run(0.1f);
            return p;
        }

        /// <summary>Puts things back: buttons, hands, the items given, the things spawned, ghost mode, health.</summary>
        internal static void Leave(Player p, string item, params GameObject[] spawned)
        {
            ZInput.StandInReleaseAll();
            p.StandInHover(null);
            p.UnequipAllItems();
            p.SetGhostMode(false);
            foreach (string prefab in new[] { item, "Torch", "Bow" })
            {
                ItemDrop.ItemData d;
                while ((d = p.GetInventory().GetItem(prefab, -1, true)) != null) p.GetInventory().RemoveItem(d);
            }
            foreach (GameObject go in spawned) if (go != null) ZNetScene.instance.Destroy(go);
            if (p.IsDead()) p.StandInRevive();
            p.SetHealth(p.GetMaxHealth());
        }

        internal static ItemDrop.ItemData Give(Player p, string prefab, int amount, bool equip)
        {
            Assert.True(p.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), amount));
            ItemDrop.ItemData item = p.GetInventory().GetItem(prefab, -1, true);
            if (equip) Assert.True(p.EquipItem(item));
            return item;
        }

        internal static GameObject Spawn(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        /// <summary>The live object of a prefab with this component nearest to a point within 20 m, or null.</summary>
        internal static T Near<T>(string prefab, Vector3 at) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.name.StartsWith(prefab + "(") && Vector3.Distance(c.transform.position, at) < 20f)
                .OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();

        internal static float Health(GameObject go) =>
            go == null ? 0f : go.GetComponent<Character>() is Character c ? c.GetHealth() : go.GetComponent<WearNTear>().GetHealth();

        /// <summary>Takes away the charges lying within 30 m of a point.</summary>
        internal static void RemoveCharges(Vector3 near)
        {
            foreach (var c in Object.FindObjectsByType<GunPowdered.Features.Dynamite.Infrastructure.DynamiteCharge>(FindObjectsSortMode.None))
                if (Vector3.Distance(c.transform.position, near) < 30f) ZNetScene.instance.Destroy(c.gameObject);
        }

        internal static float Ground(Vector3 at) { Heightmap.GetHeight(at, out float h); return h; }

        internal static void Press(string button, float seconds = 0.1f)
        {
            ZInput.StandInSetButton(button, true);
            TestGame.Run(seconds);
            ZInput.StandInSetButton(button, false);
            TestGame.Run(0.05f);
        }
    }
}
