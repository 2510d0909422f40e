/*
 * Exercises the Hand Cannon mounted on a Cannon Stock through pressed buttons, held keys and
 * camera aim in a running game. Each test begins with Ready, which builds a stock in front of the
 * player, hovers it and clears messages. Each ends with Reset in its finally block, which releases
 * input and aim and removes the stock, the test items and nearby drops. The main checks are
 * MessageHud messages and the stock's ZDO flags and values for mounted, loaded, ball, yaw, pitch
 * and fuse. Load time and blunt damage come from SkillRules at the player's current Cannons level,
 * so expected values follow the skill. MountAndLoad, Light and LookAt are shared steps that later
 * tests chain together.
 */
using System.Linq;
using GunPowdered.Configuration;
using GunPowdered.Features.Cannon.Infrastructure;
using GunPowdered.Features.Skilling.Domain;
using GunPowdered.Features.Skilling.Infrastructure;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>I1 to I4: the Hand Cannon on its stock, through the player's own input.</summary>
    public class HandCannonTests
    {
        /// <summary>
        /// Prefabs Reset removes from the inventory, so items given in one test are not there in
        /// the next.
        /// </summary>
        private static readonly string[] Ours = { "GP_Cannon", "GP_Gunpowder", "GP_CannonBall", "GP_FlametalCannonBall", "Torch", "Hammer" };

        /// <summary>
        /// Using the cannon item on the hovered stock mounts it. Holding AltPlace with Use takes it
        /// off again. Dismantling a stock that is mounted and loaded drops the cannon, the
        /// gunpowder and the ball, and the cannon can be picked up.
        /// </summary>
        [Fact]
        public void I1_UsingAHandCannonOnTheStockMountsIt_TakingItOffOrDismantlingTheStockGivesItBack()
        {
            Player p = Ready(400f, -400f, out CannonMount mount, ("GP_Cannon", 1), ("Hammer", 1), ("GP_Gunpowder", 1), ("GP_CannonBall", 1));
            GameObject stock = mount.gameObject;
            ZDO zdo = stock.GetComponent<ZNetView>().GetZDO();
            // The barrel child stays inactive until a cannon is mounted.
            Transform barrel = stock.transform.Find("gp_pivot/gp_barrel");
            try
            {
                Assert.False(barrel.gameObject.activeSelf);
                p.UseItem(null, Item(p, "GP_Cannon"), false);
                TestGame.Run(0.1f);
                // One tuple checks the message, the cannon count and the ZDO mounted flag
                // together.
                Assert.Equal(("Hand Cannon mounted", 0, true), (MessageHud.StandInMessages.Last(), Play.Count(p, "GP_Cannon"), zdo.GetBool(CannonMount.KeyMounted)));
                Assert.True(barrel.gameObject.activeSelf);
                Assert.StartsWith("Hand Cannon (empty)", mount.GetHoverText());

                Play.Hold(0.1f, "AltPlace", "Use");
                TestGame.Run(0.05f);
                TestGame.Run(0.1f);
                Assert.Equal(("Hand Cannon taken off", 1, false), (MessageHud.StandInMessages.Last(), Play.Count(p, "GP_Cannon"), zdo.GetBool(CannonMount.KeyMounted)));
                Assert.False(barrel.gameObject.activeSelf);

                // Mounts and loads again, so the dismantle has a cannon, gunpowder and a ball to
                // give back.
                MountAndLoad(p);
                Assert.Equal((0, true), (Play.Count(p, "GP_Cannon"), zdo.GetBool(CannonMount.KeyMounted)));
                // Hover is cleared before the hammer is equipped, so SecondaryAttack dismantles
                // what the camera looks at, 0.5 m above the stock's base.
                p.StandInHover(null);
                Assert.True(p.EquipItem(Item(p, "Hammer")));
                LookAt(p, stock.transform.position + Vector3.up * 0.5f);
                Play.Press("SecondaryAttack");
                // Unity's bool conversion reports the destroyed stock as false.
                Assert.False(stock);
                // Drops are searched within 3 m, measured flat, of the stock's spot.
                ItemDrop[] drops = Drops(new Vector3(400f, 32f, -400f));
                Assert.Equal(1, drops.Count(d => d.name.StartsWith("GP_CannonBall(")));
                Assert.Equal(1, drops.Count(d => d.name.StartsWith("GP_Gunpowder(")));
                ItemDrop dropped = drops.Single(d => d.name.StartsWith("GP_Cannon("));
                p.StandInHover(dropped.gameObject);
                Play.Press("Use");
                Assert.Equal(1, Play.Count(p, "GP_Cannon"));
            }
            finally { Reset(p, stock); }
        }

        /// <summary>
        /// Loading refuses with a message naming what is missing. It takes the configured load
        /// time, stops when the player steps away, and uses gunpowder and a ball only when it
        /// completes. Taking the cannon off returns the load, and a load finished by someone else
        /// meanwhile stops this one with nothing taken.
        /// </summary>
        [Fact]
        public void I2_GunpowderAndABallGoInAtTheMuzzleOverTheLoadTime_ElseTheRefusalSaysWhy()
        {
            Player p = Ready(420f, -400f, out CannonMount mount, ("GP_Cannon", 1));
            ZDO zdo = mount.GetComponent<ZNetView>().GetZDO();
            // Load seconds at the player's current Cannons level, computed once before the test
            // starts.
            float load = SkillRules.CannonLoadSeconds(ModSettings.CannonLoadSeconds.Value, GunSkills.Level(p, GunSkills.Cannons));
            try
            {
                // The first press mounts the cannon; the second tries to load with no gunpowder.
                Play.Press("Use");
                Play.Press("Use");
                Assert.Equal("You need 1 Gunpowder", MessageHud.StandInMessages.Last());
                Play.Give(p, "GP_Gunpowder", 2);
                Play.Press("Use");
                Assert.Equal("You need an Iron Cannon Ball or a better one", MessageHud.StandInMessages.Last());

                // With both balls held, the later counts show that the iron ball is loaded and the
                // flametal ball kept.
                Play.Give(p, "GP_FlametalCannonBall");
                Play.Give(p, "GP_CannonBall");
                Play.Press("Use");
                Assert.Equal("Hand Cannon (loading ...)", mount.GetHoverText());
                TestGame.Run(load * 0.5f);
                // Stepping 3 m back halfway through stops the load. Back in place, a full load
                // time passes with nothing used and the stock not loaded.
                p.transform.position += Vector3.back * 3f;
                TestGame.Run(0.1f);
                Assert.Equal("Loading stopped", MessageHud.StandInMessages.Last());
                p.transform.position += Vector3.forward * 3f;
                TestGame.Run(load);
                Assert.Equal((2, 1, 1, false), (Play.Count(p, "GP_Gunpowder"), Play.Count(p, "GP_CannonBall"), Play.Count(p, "GP_FlametalCannonBall"), zdo.GetBool(CannonMount.KeyLoaded)));

                // Halfway through a fresh load nothing has been taken yet.
                Play.Press("Use");
                TestGame.Run(load * 0.5f);
                Assert.Equal((2, 1), (Play.Count(p, "GP_Gunpowder"), Play.Count(p, "GP_CannonBall")));
                // The extra 0.1 s takes the run just past the load time.
                TestGame.Run(load * 0.5f + 0.1f);
                Assert.Equal("Hand Cannon loaded", MessageHud.StandInMessages.Last());
                Assert.Equal((1, 0, 1), (Play.Count(p, "GP_Gunpowder"), Play.Count(p, "GP_CannonBall"), Play.Count(p, "GP_FlametalCannonBall")));
                Assert.Equal((true, "GP_CannonBall"), (zdo.GetBool(CannonMount.KeyLoaded), zdo.GetString(CannonMount.KeyBall)));
                Assert.StartsWith("Hand Cannon (loaded)", mount.GetHoverText());

                // Taking the cannon off gives the load back; someone else filling it meanwhile stops a load.
                Play.Hold(0.1f, "AltPlace", "Use");
                TestGame.Run(0.05f);
                // Taking the cannon off puts the cannon, one gunpowder and the ball back in the
                // inventory.
                Assert.Equal((1, 2, 1), (Play.Count(p, "GP_Cannon"), Play.Count(p, "GP_Gunpowder"), Play.Count(p, "GP_CannonBall")));
                // The presses mount the cannon again and start a new load. Halfway through,
                // KeyLoaded is set on the ZDO directly, which stops the load with its message, and
                // a full load time later nothing has been used.
                Play.Press("Use");
                Play.Press("Use");
                TestGame.Run(load * 0.5f);
                zdo.Set(CannonMount.KeyLoaded, true);
                TestGame.Run(0.1f);
                Assert.Equal("The Hand Cannon is already loaded", MessageHud.StandInMessages.Last());
                TestGame.Run(load);
                Assert.Equal((2, 1), (Play.Count(p, "GP_Gunpowder"), Play.Count(p, "GP_CannonBall")));
            }
            finally { Reset(p, mount.gameObject); }
        }

        /// <summary>
        /// Aiming copies the camera's heading to the stock's yaw and turns the pivot and barrel to
        /// it. The target distance is kept between CannonMinRange and CannonRange, and pitch grows
        /// with distance. Use toggles the aim, and stepping away ends it without emptying the
        /// cannon.
        /// </summary>
        [Fact]
        public void I3_AimingTurnsTheBarrelToWhereTheCameraLooks_WithinTheCannonsRange()
        {
            Player p = Ready(440f, -400f, out CannonMount mount, ("GP_Cannon", 1), ("GP_Gunpowder", 1), ("GP_CannonBall", 1));
            ZDO zdo = mount.GetComponent<ZNetView>().GetZDO();
            Vector3 at = mount.transform.position;
            Transform pivot = mount.transform.Find("gp_pivot");
            try
            {
                MountAndLoad(p);
                Play.Press("Use");
                Assert.Same(mount, CannonAim.Current);
                Assert.Equal("Aim with the camera - attack with a torch in hand lights the fuse", MessageHud.StandInMessages.Last());

                // A point 20 m out at 30 degrees: yaw and pivot both read 30, and the barrel's
                // local x is the negated pitch. DeltaAngle turns an Euler value such as 350 into
                // -10 for the comparison.
                LookAt(p, at + Quaternion.Euler(0f, 30f, 0f) * Vector3.forward * 20f);
                TestGame.Run(0.2f);
                float pitch20 = zdo.GetFloat(CannonMount.KeyPitch);
                Assert.Equal(30f, zdo.GetFloat(CannonMount.KeyYaw), 0);
                Assert.Equal(30f, pivot.localEulerAngles.y, 0);
                Assert.Equal(-pitch20, Mathf.DeltaAngle(0f, mount.Barrel.localEulerAngles.x), 1);
                Assert.Equal(20f, CannonAim.TargetDistance, 0);

                // 60 m straight ahead reads back as exactly CannonRange, with a pitch above the
                // one at 20 m.
                LookAt(p, at + Vector3.forward * 60f);
                TestGame.Run(0.2f);
                Assert.Equal((ModSettings.CannonRange.Value, 0f), (CannonAim.TargetDistance, Mathf.Round(zdo.GetFloat(CannonMount.KeyYaw))));
                Assert.True(zdo.GetFloat(CannonMount.KeyPitch) > pitch20);
                // 0.8 m ahead reads back as CannonMinRange, with a pitch below the one at 20 m.
                LookAt(p, at + Vector3.forward * 0.8f);
                TestGame.Run(0.2f);
                Assert.Equal(ModSettings.CannonMinRange.Value, CannonAim.TargetDistance, 3);
                Assert.True(zdo.GetFloat(CannonMount.KeyPitch) < pitch20);

                Play.Press("Use");
                Assert.Null(CannonAim.Current);
                Play.Press("Use");
                Assert.Same(mount, CannonAim.Current);
                // Stepping 3 m back ends the aim, and the cannon keeps its load.
                p.transform.position += Vector3.back * 3f;
                TestGame.Run(0.1f);
                Assert.Null(CannonAim.Current);
                Assert.True(zdo.GetBool(CannonMount.KeyLoaded));
            }
            finally { Reset(p, mount.gameObject); }
        }

        /// <summary>
        /// Attack without a torch refuses and leaves the fuse at 0. With a torch it lights the
        /// fuse, and taking the cannon off is refused while the fuse burns. The ball passes through
        /// a troll, dealing pierce plus blunt damage, and lands beyond it as a drop that can be
        /// picked up.
        /// </summary>
        [Fact]
        public void I4_ATorchLightsTheFuse_TheBallFliesThroughACreatureItHurts_LandsBeyond_AndCanBePickedUp()
        {
            Player p = Ready(460f, -400f, out CannonMount mount, ("GP_Cannon", 1), ("GP_Gunpowder", 1), ("GP_CannonBall", 1), ("Torch", 1));
            ZDO zdo = mount.GetComponent<ZNetView>().GetZDO();
            Vector3 at = mount.transform.position;
            GameObject troll = null;
            try
            {
                MountAndLoad(p);
                Play.Press("Use");
                LookAt(p, at + Vector3.forward * 25f);
                Play.Press("Attack");
                Assert.Equal("Hold a torch to light the fuse", MessageHud.StandInMessages.Last());
                Assert.Equal(0L, zdo.GetLong(CannonMount.KeyFuse));

                Assert.True(p.EquipItem(Item(p, "Torch")));
                // Expected blunt damage: the configured value times the skill factor at the
                // current level.
                float blunt = ModSettings.CannonBlunt.Value * SkillRules.CannonBluntFactor(GunSkills.Level(p, GunSkills.Cannons));
                Play.Press("Attack");
                Assert.Equal("Hand Cannon (the fuse burns!)", mount.GetHoverText());
                // A troll steps into the line of fire while the fuse burns.
                troll = Play.Dummy("Troll", at + Vector3.forward * 15f);
                // The troll stands 15 m along the 25 m aim line.
                Character target = troll.GetComponent<Character>();
                float hp = target.GetHealth();
                Play.Hold(0.05f, "AltPlace", "Use");
                TestGame.Run(0.05f);
                Assert.Equal("The fuse is already burning", MessageHud.StandInMessages.Last());
                Assert.True(zdo.GetBool(CannonMount.KeyLoaded));

                // Once the fuse has burnt, the stock is no longer loaded and the aim has ended.
                TestGame.Run(ModSettings.CannonFuseSeconds.Value + 0.1f);
                Assert.False(zdo.GetBool(CannonMount.KeyLoaded));
                Assert.Null(CannonAim.Current);
                TestGame.Run(0.4f);
                // Damage must equal iron pierce plus blunt, give or take 0.01.
                Assert.InRange(hp - target.GetHealth(), ModSettings.IronBallPierce.Value + blunt - 0.01f, ModSettings.IronBallPierce.Value + blunt + 0.01f);
                TestGame.Run(3f);
                // The ball drop is looked for within 1 m of where the flight stopped. It must lie
                // 16 to 24 m from the stock, past the troll, and rest between 32 and 32.3 in
                // height.
                ItemDrop ball = Drops(CannonBallFlight.LastStop.Value, 1f).Single(d => d.name.StartsWith("GP_CannonBall("));
                float landed = Vector3.Distance(at, ball.transform.position);
                Assert.InRange(landed, 16f, 24f);
                Assert.InRange(ball.transform.position.y, 32f, 32.3f);

                p.StandInHover(ball.gameObject);
                Play.Press("Use");
                Assert.Equal(1, Play.Count(p, "GP_CannonBall"));
            }
            finally
            {
                if (troll) ZNetScene.instance.Destroy(troll);
                Reset(p, mount.gameObject);
            }
        }

        /// <summary>
        /// A tamed troll 8 m out is not hit. A wood wall at 14 m stops the ball and loses health.
        /// With only a flametal ball left, the next shot loads it, hurts by flametal pierce plus
        /// blunt, and drops a flametal ball.
        /// </summary>
        [Fact]
        public void I4_TheBallFliesPastATamedBeast_StopsAtABuildingItBreaks_AndTheLoadedFlametalBallHitsHarder()
        {
            Player p = Ready(480f, -400f, out CannonMount mount, ("GP_Cannon", 1), ("GP_Gunpowder", 2), ("GP_CannonBall", 1), ("GP_FlametalCannonBall", 1), ("Torch", 1));
            Vector3 at = mount.transform.position;
            GameObject beast = null, wall = null;
            try
            {
                // The torch is equipped first because Light presses Attack and expects the fuse to
                // light.
                Assert.True(p.EquipItem(Item(p, "Torch")));
                MountAndLoad(p);
                Light(p, at + Vector3.forward * 25f);
                beast = Play.Dummy("Troll", at + Vector3.forward * 8f);
                beast.GetComponent<Character>().SetTamed(true);
                wall = Play.Spawn("woodwall", at + Vector3.forward * 14f);
                WearNTear wear = wall.GetComponent<WearNTear>();
                // OnPlaced is called on the wall, as Ready does for the stock.
                wear.OnPlaced();
                TestGame.Run(ModSettings.CannonFuseSeconds.Value + 3f);
                Character character = beast.GetComponent<Character>();
                // The tamed troll keeps full health.
                Assert.Equal(character.GetMaxHealth(), character.GetHealth());
                ItemDrop ball = Drops(CannonBallFlight.LastStop.Value, 1f).Single(d => d.name.StartsWith("GP_CannonBall("));
                // The ball rests 13 to 14 m from the stock, short of the wall at 14 m.
                Assert.InRange(Vector3.Distance(at, ball.transform.position), 13f, 14f);
                Assert.True(wear.GetHealth() < 400f);
                // The first ball and the wall are removed, so the next drop search can only find
                // the second ball.
                ZNetScene.instance.Destroy(ball.gameObject);
                ZNetScene.instance.Destroy(wall);

                // The Flametal ball is what is left to load: it is what flies, hits harder and comes back.
                ZNetScene.instance.Destroy(beast);
                // Already mounted, so only the load press is made; the flametal ball is the only
                // ball left to load.
                MountAndLoad(p, mounted: true);
                float blunt = ModSettings.CannonBlunt.Value * SkillRules.CannonBluntFactor(GunSkills.Level(p, GunSkills.Cannons));
                Light(p, at + Vector3.forward * 25f);
                beast = Play.Dummy("Troll", at + Vector3.forward * 8f);
                character = beast.GetComponent<Character>();
                TestGame.Run(ModSettings.CannonFuseSeconds.Value + 0.4f);
                Assert.InRange(character.GetMaxHealth() - character.GetHealth(), ModSettings.FlametalBallPierce.Value + blunt - 0.01f, ModSettings.FlametalBallPierce.Value + blunt + 0.01f);
                TestGame.Run(3f);
                Assert.Single(Drops(CannonBallFlight.LastStop.Value, 1f), d => d.name.StartsWith("GP_FlametalCannonBall("));
            }
            finally
            {
                if (beast) ZNetScene.instance.Destroy(beast);
                if (wall) ZNetScene.instance.Destroy(wall);
                Reset(p, mount.gameObject);
            }
        }

        // --- helpers ---------------------------------------------------------------------------

        private static void MountAndLoad(Player p, bool mounted = false)
        {
            // The first press mounts the cannon unless it is already mounted. The second starts
            // the load, which is run for its skill-based time plus 0.2 s, and the loaded message
            // must follow.
            if (!mounted) Play.Press("Use");
            Play.Press("Use");
            TestGame.Run(SkillRules.CannonLoadSeconds(ModSettings.CannonLoadSeconds.Value, GunSkills.Level(p, GunSkills.Cannons)) + 0.2f);
            Assert.Equal("Hand Cannon loaded", MessageHud.StandInMessages.Last());
        }

        /// <summary>Takes the aim, looks at the spot and lights the fuse (a torch in hand).</summary>
        private static void Light(Player p, Vector3 spot)
        {
            // The first press takes the aim, so the cannon must already be mounted and loaded.
            Play.Press("Use");
            LookAt(p, spot);
            Play.Press("Attack");
            Assert.Equal("lit", CannonAim.LastLight);
        }

        /// <summary>A Cannon Stock built at (x, z) facing +z, the player 2 m behind it looking at it
        /// with the given items.</summary>
        private static Player Ready(float x, float z, out CannonMount mount, params (string prefab, int amount)[] items)
        {
            // Starts the game and revives the local player if an earlier test left it dead. Reset
            // with no stock then clears the player before the new stock is built.
            TestGame.Start();
            Player p = Player.m_localPlayer;
            if (p.IsDead()) p.StandInRevive();
            Reset(p, null);
            // The player stands 2 m behind the stock on the ground level of 32 used throughout
            // these tests.
            p.transform.position = new Vector3(x, 32f, z - 2f);
            p.StandInLook(Vector3.forward);
            GameObject stock = Play.Spawn("GP_CannonStock", new Vector3(x, 32f, z));
            // The stock is recorded as built by this player.
            stock.GetComponent<Piece>().SetCreator(p.GetPlayerID());
            stock.GetComponent<WearNTear>().OnPlaced();
            foreach (var (prefab, amount) in items) Play.Give(p, prefab, amount);
            TestGame.Run(0.3f);
            p.StandInHover(stock);
            // Clearing messages means Last() only ever reads messages from this test.
            MessageHud.StandInMessages.Clear();
            mount = stock.GetComponent<CannonMount>();
            return p;
        }

        /// <summary>
        /// Order matters: input is released and the aim ended first, then hover, look, equipment
        /// and the listed items are cleared. The stock is destroyed if one exists, since Ready
        /// passes null. Every drop within 40 m of the player is removed, then 0.1 s is run.
        /// </summary>
        private static void Reset(Player p, GameObject stock)
        {
            ZInput.StandInReleaseAll();
            CannonAim.End("the test ended");
            p.StandInHover(null);
            p.StandInLook(Vector3.forward);
            p.UnequipAllItems();
            Play.RemoveItems(p, Ours);
            if (stock) ZNetScene.instance.Destroy(stock);
            foreach (ItemDrop d in Drops(p.transform.position, 40f)) ZNetScene.instance.Destroy(d.gameObject);
            TestGame.Run(0.1f);
        }

        /// <summary>
        /// The first inventory item whose drop prefab has this name; First throws if the player
        /// holds none.
        /// </summary>
        private static ItemDrop.ItemData Item(Player p, string prefab) =>
            p.GetInventory().GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        /// <summary>The items lying in the world within reach of a spot (measured flat).</summary>
        private static ItemDrop[] Drops(Vector3 at, float reach = 3f) =>
            Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => new Vector2(d.transform.position.x - at.x, d.transform.position.z - at.z).magnitude < reach).ToArray();

        /// <summary>Turns the player so that the camera's ray goes through the point.</summary>
        private static void LookAt(Player p, Vector3 at)
        {
            // Four passes of 0.05 s each. Every pass recomputes the direction from where the
            // camera is now, so the ray comes closer to the point as the camera settles after each
            // turn.
            for (int i = 0; i < 4; i++)
            {
                p.StandInLook((at - GameCamera.instance.transform.position).normalized);
                TestGame.Run(0.05f);
            }
        }
    }
}
