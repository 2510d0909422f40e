/*
 * Drives the mobile cannon as a player would. Build places it with the hammer using the lab's
 * buildSelect and buildDone hooks, and each test then acts through the Play helpers (Place, Aim,
 * Press, Hold, Give) and advances game time with TestGame.Run. State is read from the cannon's own
 * components: MobileCannonGun, MobileCannonAim, the crank, touch hole and tow ring,
 * MobileCannonTow and the Vagon cart. Each test builds at its own map position. Remove in each
 * finally block releases held input, clears the hover, destroys the object and sweeps item drops
 * within 15 m.
 */
using System.Linq;
using GunPowdered.Configuration;
using GunPowdered.Features.MobileCannon.Infrastructure;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>J1 to J5, J7 and J9: the mobile cannon built with the hammer, pulled by hand, loaded at the
    /// muzzle, aimed with the crank, fired from the touch hole, towed by a harnessed Asksvin; its wheels.</summary>
    public class MobileCannonTests
    {
        /// <summary>
        /// The hover text of an empty cannon, shown both at the muzzle and on the carriage body.
        /// </summary>
        private const string Load = "Mobile Cannon (empty)\n[<color=yellow><b>E</b></color>] Load gunpowder and a Flametal Cannon Ball";

        [Fact]
        public void BuiltWithTheHammer_IsAFireproofCart_WithBarrelWheelsCrankMuzzleTouchHoleAndTowRing()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(0f, 32f, -604f));
            // Built 4 m ahead of the player.
            GameObject cannon = Build(p, new Vector3(0f, 32f, -600f));
            try
            {
                Assert.Equal("Mobile Cannon", cannon.GetComponent<Vagon>().GetHoverName());
                // Although it is a Vagon cart, it must have no storage container.
                Assert.Null(cannon.GetComponentInChildren<Container>());
                Transform model = cannon.transform.Find("gp_model");
                // The muzzle, touch hole, crank and tow ring are child objects, each with its own
                // prompt.
                Assert.Equal(Load, cannon.GetComponentInChildren<MobileCannonMuzzle>().GetHoverText());
                Assert.Equal("Mobile Cannon (empty)\n[<color=yellow><b>E</b></color>] Light the fuse (torch in hand)",
                    cannon.GetComponentInChildren<MobileCannonTouchHole>().GetHoverText());
                Assert.Equal("Elevation crank: 0 deg\n[<color=yellow><b>Mouse wheel</b></color>] Raise / lower the barrel",
                    cannon.GetComponentInChildren<MobileCannonCrank>().GetHoverText());
                Assert.Equal("Mobile Cannon tow ring\n[<color=yellow><b>E</b></color>] Hitch to a harnessed Asksvin",
                    cannon.GetComponentInChildren<MobileCannonTowRing>().GetHoverText());
                // The pull handle sits where the player takes the trail.
                Assert.True(Vector3.Distance(cannon.GetComponent<Vagon>().m_attachPoint.position, model.Find("PushPoint").position) < 0.01f);

                // Fire does it no harm.
                WearNTear wear = cannon.GetComponent<WearNTear>();
                // 500 fire damage must leave the health at 2500, so fire takes nothing from it.
                wear.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = 500f } });
                Assert.Equal(2500f, wear.GetHealth());
            }
            finally
            {
                Remove(cannon);
            }
        }

        [Fact]
        public void PulledByHand_AtTheHandle_FollowsAtThePullSpeed_FacingTheCannon_UntilTooTired()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(50f, 32f, -604f));
            GameObject cannon = Build(p, new Vector3(50f, 32f, -600f));
            Vagon cart = cannon.GetComponent<Vagon>();
            try
            {
                // Full stamina, so the run below is limited by the pull speed rather than by
                // tiredness.
                p.AddStamina(999f);
                Grab(p, cannon);
                Assert.True(cart.IsAttached(p));
                // While attached, the cart's prompt offers only to detach.
                Assert.Equal("[<color=yellow><b>E</b></color>] Detach", cart.GetHoverText());

                // Running away with it: no faster than the pull speed, the body turned to the cannon.
                p.StandInLook(Vector3.forward);
                Vector3 from = cannon.transform.position;
                float stamina = p.GetStamina();
                // Run stays held for both Hold calls until Remove releases all input.
                ZInput.StandInSetButton("Run", true);
                Play.Hold(2f, "Forward");
                Vector3 v = p.GetVelocity(); v.y = 0f;
                Vector3 toCart = cannon.transform.position - p.transform.position; toCart.y = 0f;
                // Horizontal speed must lie between 3 and the pull speed, with 0.01 of slack.
                Assert.InRange(v.magnitude, 3f, ModSettings.MobileCannonPullSpeed.Value + 0.01f);
                Assert.True(Vector3.Angle(p.transform.forward, toCart) < 5f);
                Assert.True(cannon.transform.position.z - from.z > 5f);
                // Stamina must fall by more than two seconds' worth of pull stamina, less 1. For a
                // setting of 5 that is a drop of over 9.
                Assert.True(p.GetStamina() < stamina - 2f * ModSettings.MobileCannonPullStamina.Value + 1f);

                // Out of stamina, the player lets go.
                Play.Hold(4f, "Forward");
                Assert.False(cart.IsAttached(p));
                Assert.Contains("Too tired to move the cannon", MessageHud.StandInMessages);
            }
            finally
            {
                // Stamina is refilled so later tests start rested.
                p.AddStamina(999f);
                Remove(cannon);
            }
        }

        [Fact]
        public void LoadedAtTheMuzzle_TakesThePowderAndABall_AfterTheLoadTime()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(100f, 32f, -604f));
            GameObject cannon = Build(p, new Vector3(100f, 32f, -600f));
            MobileCannonGun gun = cannon.GetComponent<MobileCannonGun>();
            Inventory inv = p.GetInventory();
            try
            {
                // Four powder against the three the load takes, so one is left to show the exact
                // amount consumed.
                Play.Give(p, "GP_Gunpowder", 4);
                Play.Give(p, "GP_FlametalCannonBall");
                // Stands below and behind the muzzle, within reach, then looks straight at it.
                Play.Place(gun.MuzzlePoint.position + new Vector3(0.8f, -0.9f, -1.9f));
                Play.Aim(p, gun.MuzzlePoint.position);
                Assert.Equal(Load, HoverText(p));
                // Use is pressed and released on the current frame.
                Play.Press("Use", Play.Frame, Play.Frame);
                Assert.Equal("Mobile Cannon (loading...)", HoverText(p));
                // Waits the configured load time plus 0.2 s of margin.
                TestGame.Run(ModSettings.MobileCannonLoadSeconds.Value + 0.2f);
                Assert.True(gun.Loaded);
                Assert.Equal("Mobile Cannon loaded", Play.LastMessage());
                Assert.Equal("Mobile Cannon (loaded)", HoverText(p));
                // One powder left out of four and no ball, so a load took 3 powder and the ball.
                Assert.Equal((1, 0), (inv.CountItems("Gunpowder"), inv.CountItems("Flametal Cannon Ball")));
            }
            finally
            {
                Remove(cannon);
                // 99 removes whatever powder is left.
                inv.RemoveItem("Gunpowder", 99);
            }
        }

        [Fact]
        public void Crank_MouseWheelAndDPad_RaiseAndLowerTheBarrel_WithinItsLimits_AndTheCameraStays()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(150f, 32f, -604f));
            GameObject cannon = Build(p, new Vector3(150f, 32f, -600f));
            MobileCannonAim aim = cannon.GetComponent<MobileCannonAim>();
            MobileCannonCrank crank = cannon.GetComponentInChildren<MobileCannonCrank>();
            // The camera distance, which must stay put while the wheel turns the crank.
            float zoom = GameCamera.instance.m_distance;
            try
            {
                Play.Place(crank.transform.position + new Vector3(-1.5f, -0.9f, 0f));
                Play.Aim(p, crank.GetComponent<Collider>().bounds.center);
                // The player must be hovering the crank itself, because that is what routes the
                // wheel to the barrel.
                Assert.Same(crank.gameObject, p.GetHoverObject());
                // Five frames of wheel up raise the barrel to 5 degrees, one degree per frame.
                Scroll(1f, 5);
                Assert.Equal(5f, aim.Pitch);
                // The barrel's forward vector rises by sin 5°, so the model turns with Pitch.
                Assert.Equal(Mathf.Sin(5f * Mathf.Deg2Rad), aim.BarrelPart.forward.y, 3);
                Assert.StartsWith("Elevation crank: 5 deg", crank.GetHoverText());
                Assert.Equal(zoom, GameCamera.instance.m_distance);

                // 40 more frames would reach 45 degrees and stop at the maximum; 60 frames down
                // stop at the minimum.
                Scroll(1f, 40);
                Assert.Equal(ModSettings.MobileCannonMaxPitch.Value, aim.Pitch);
                Scroll(-1f, 60);
                Assert.Equal(ModSettings.MobileCannonMinPitch.Value, aim.Pitch);

                // The gamepad's D-pad up, one notch a press.
                Play.Press("JoyDPadUp", Play.Frame, Play.Frame);
                Play.Press("JoyDPadUp", Play.Frame, Play.Frame);
                // Two D-pad presses add one degree each.
                Assert.Equal(ModSettings.MobileCannonMinPitch.Value + 2f, aim.Pitch);

                // Not looking at the crank, the wheel zooms the camera and the barrel stays.
                p.StandInLook(Vector3.left);
                // A short run lets the hover move off the crank after the look change.
                TestGame.Run(0.1f);
                Scroll(1f, 3);
                Assert.Equal(ModSettings.MobileCannonMinPitch.Value + 2f, aim.Pitch);
                Assert.NotEqual(zoom, GameCamera.instance.m_distance);
            }
            finally
            {
                // The zoom caused by the wheel is undone.
                GameCamera.instance.m_distance = zoom;
                Remove(cannon);
            }
        }

        [Fact]
        public void TouchHoleLitWithATorch_FiresAfterTheFuse_TheBallBreaksAWallAndLiesThere_TheCannonRecoils()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(200f, 32f, -604f));
            GameObject cannon = Build(p, new Vector3(200f, 32f, -600f));
            MobileCannonGun gun = cannon.GetComponent<MobileCannonGun>();
            // A wooden wall 10 m in front of the cannon, in the line of fire.
            GameObject wall = Play.Spawn("woodwall", new Vector3(200f, 32f, -610f));
            ItemDrop.ItemData torch = null;
            try
            {
                LoadAtMuzzle(p, gun);
                // A torch is added and equipped, because the touch hole lights only with a torch
                // in hand.
                torch = p.GetInventory().AddItem("Torch", 1, 1, 0, 0L, "");
                p.EquipItem(torch);
                Play.Aim(p, gun.TouchHolePoint.position);
                Assert.StartsWith("Mobile Cannon (loaded)\n", HoverText(p));
                Vector3 at = cannon.transform.position;
                Play.Press("Use", Play.Frame, Play.Frame);
                Assert.Equal("Mobile Cannon (fuse burning!)", gun.LoadHoverText());
                // 0.3 s before the fuse ends, the shot has not gone off: the wall stands and the
                // cannon is still loaded.
                TestGame.Run(ModSettings.MobileCannonFuseSeconds.Value - 0.3f);
                Assert.True(wall != null && gun.Loaded);

                TestGame.Run(1.5f);
                Assert.False(gun.Loaded);
                // Unity reports a destroyed object as equal to null, so this shows the wall was
                // broken.
                Assert.True(wall == null);
                // The ball lies within 1 m of the wall's spot at x 200, z -610.
                Assert.Contains(ItemDrop.s_instances, d => d != null && d.name.StartsWith("GP_FlametalCannonBall(")
                    && Mathf.Abs(d.transform.position.x - 200f) < 1f && Mathf.Abs(d.transform.position.z + 610f) < 1f);
                // Recoil pushes the cannon back toward +z, away from the wall, by more than 0.05
                // m.
                Assert.True(cannon.transform.position.z - at.z > 0.05f);
            }
            finally
            {
                // The torch is taken back only if it was added before a failure.
                if (torch != null) Play.TakeBack(p, torch);
                if (wall != null) ZNetScene.instance.Destroy(wall);
                Remove(cannon);
            }
        }

        [Fact]
        public void TowRing_HitchesAHarnessedAsksvin_TheCannonFollowsIt_AndIsUnhitched()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(250f, 32f, -604f));
            GameObject cannon = Build(p, new Vector3(250f, 32f, -600f));
            MobileCannonTowRing ring = cannon.GetComponentInChildren<MobileCannonTowRing>();
            // The Asksvin stands 6 m ahead of the cannon; other is created later and may stay
            // null.
            GameObject beast = Harnessed(p, new Vector3(250f, 32f, -594f)), other = null;
            try
            {
                // Stands beside and below the ring, then aims at it.
                Play.Place(ring.transform.position + new Vector3(1.5f, -0.4f, 0f));
                Play.Aim(p, ring.transform.position);
                Play.Press("Use", Play.Frame, Play.Frame);
                Assert.Equal("Hitched the Mobile Cannon to Asksvin", Play.LastMessage());
                Assert.EndsWith("Unhitch from the Asksvin", ring.GetHoverText());
                TestGame.Run(0.2f);
                // After 0.2 s the harness model is shown on the hitched animal.
                Assert.True(beast.GetComponent<AsksvinHarness>().ModelShown);

                // The rider walks it on; the cannon follows, trail first, its ring at the harness hook.
                Ride(p, beast, Vector3.forward);
                Play.Hold(3f, "Forward");
                // The harness hook is HookLocal taken into the animal's space. The ring must stay
                // within 0.5 m of it, and the cannon must face within 10 degrees of the animal.
                Vector3 hook = beast.transform.TransformPoint(AsksvinHarness.HookLocal);
                Assert.True(beast.transform.position.z > -590f);
                Assert.True(Vector3.Distance(ring.transform.position, hook) < 0.5f);
                Assert.True(Vector3.Angle(cannon.transform.forward, beast.transform.forward) < 10f);
                // Dismounts before walking to the ring again.
                p.StopDoodadControl();
                p.AttachStop();

                Play.Place(ring.transform.position + new Vector3(1.5f, -0.4f, 0f));
                Play.Aim(p, ring.transform.position);
                Play.Press("Use", Play.Frame, Play.Frame);
                Assert.Equal("Unhitched the Mobile Cannon", Play.LastMessage());
                Assert.EndsWith("Hitch to a harnessed Asksvin", ring.GetHoverText());
                // Once unhitched, riding on for 1 s must leave the cannon within 0.2 m of where it
                // was.
                Vector3 left = cannon.transform.position;
                Ride(p, beast, Vector3.forward);
                Play.Hold(1f, "Forward");
                Assert.True(Vector3.Distance(left, cannon.transform.position) < 0.2f);
                p.StopDoodadControl();
                p.AttachStop();

                // Hitched anew to another Asksvin while the first lives: backing it keeps the cannon straight behind it.
                other = Harnessed(p, ring.transform.position + cannon.transform.forward * 3f);
                Play.Place(ring.transform.position + new Vector3(1.5f, -0.4f, 0f));
                Play.Aim(p, ring.transform.position);
                Play.Press("Use", Play.Frame, Play.Frame);
                Assert.Equal("Hitched the Mobile Cannon to Asksvin", Play.LastMessage());
                Ride(p, other, other.transform.forward);
                // Right is held while backing for 3 s, and the cannon must still end within 15
                // degrees of the animal's facing.
                ZInput.StandInSetButton("Right", true);
                Play.Hold(3f, "Backward");
                Assert.True(Vector3.Angle(cannon.transform.forward, other.transform.forward) < 15f);
            }
            finally
            {
                p.StopDoodadControl();
                p.AttachStop();
                // Remove accepts null, so other is cleaned up whether or not it was spawned.
                Remove(other);
                Remove(beast);
                Remove(cannon);
            }
        }

        [Fact]
        public void Wheels_TurnByTheDistanceRolled()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(0f, 32f, -654f));
            GameObject cannon = Build(p, new Vector3(0f, 32f, -650f));
            Transform wheel = cannon.transform.Find("gp_model/wheel_L");
            try
            {
                Grab(p, cannon);
                Quaternion before = Quaternion.Inverse(cannon.transform.rotation) * wheel.rotation;
                Vector3 from = cannon.transform.position;
                Play.Hold(0.1f, "Backward");
                TestGame.Run(0.5f);
                float rolled = Vector3.Distance(from, cannon.transform.position);
                Quaternion after = Quaternion.Inverse(cannon.transform.rotation) * wheel.rotation;
                // It rolled, no farther than the 3.5 m/s pull speed allows in 0.6 s.
                Assert.InRange(rolled, 0.4f, 2.1f);
                Assert.InRange(Quaternion.Angle(before, after) - rolled / cannon.GetComponent<Vagon>().m_wheelRadius * Mathf.Rad2Deg, -3f, 3f);
            }
            finally
            {
                Remove(cannon);
            }
        }

        [Fact]
        public void LoadAndLight_AreRefusedWithTheirReasons_AndTakeNothing()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(50f, 32f, -654f));
            GameObject cannon = Build(p, new Vector3(50f, 32f, -650f));
            MobileCannonGun gun = cannon.GetComponent<MobileCannonGun>();
            Inventory inv = p.GetInventory();
            Vector3 at = cannon.transform.position;
            try
            {
                // E on the carriage away from the handle loads too; short of powder it is refused.
                Play.Give(p, "GP_Gunpowder", 2);
                Play.Give(p, "GP_FlametalCannonBall");
                Play.Place(cannon.transform.position + new Vector3(1.8f, 0f, -0.5f));
                Play.Aim(p, cannon.transform.TransformPoint(new Vector3(0.5f, 0.7f, -0.5f)));
                Assert.Same(cannon, p.GetHoverObject());
                Assert.Equal(Load, cannon.GetComponent<Vagon>().GetHoverText());
                Play.Press("Use", Play.Frame, Play.Frame);
                Assert.Equal("You need 3 Gunpowder", Play.LastMessage());
                Play.Aim(p, gun.TouchHolePoint.position);
                Play.Press("Use", Play.Frame, Play.Frame);
                Assert.Equal("Load the Mobile Cannon first (gunpowder and a Flametal Cannon Ball at the muzzle)", Play.LastMessage());

                // Walking away from the muzzle stops the loading; nothing is taken.
                Play.Give(p, "GP_Gunpowder");
                Play.Aim(p, cannon.transform.TransformPoint(new Vector3(0.5f, 0.7f, -0.5f)));
                Play.Press("Use", Play.Frame, Play.Frame);
                Assert.True(gun.Loading);
                Play.Hold(1.5f, "Backward");
                Assert.Equal("Loading stopped", Play.LastMessage());
                Assert.False(gun.Loaded || gun.Loading);
                Assert.Equal((3, 1), (inv.CountItems("Gunpowder"), inv.CountItems("Flametal Cannon Ball")));

                // Loaded, but no torch in hand.
                LoadAtMuzzle(p, gun);
                Play.Aim(p, gun.TouchHolePoint.position);
                Play.Press("Use", Play.Frame, Play.Frame);
                Assert.Equal("Hold a torch to light the fuse", Play.LastMessage());
                Assert.False(gun.Lit);

                // Broken while loaded, it drops its load.
                at = cannon.transform.position;
                cannon.GetComponent<WearNTear>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5000f } });
                TestGame.Run(0.1f);
                Assert.True(cannon == null);
                Assert.Contains(ItemDrop.s_instances, d => d != null && d.name.StartsWith("GP_FlametalCannonBall(") && Vector3.Distance(d.transform.position, at) < 3f);
                Assert.Contains(ItemDrop.s_instances, d => d != null && d.name.StartsWith("GP_Gunpowder(") && Vector3.Distance(d.transform.position, at) < 3f);
            }
            finally
            {
                Remove(cannon);
                Play.ClearDrops(at, 15f);
                inv.RemoveItem("Gunpowder", 99);
                inv.RemoveItem("Flametal Cannon Ball", 99);
            }
        }

        [Fact]
        public void Hitch_IsRefusedWithoutAnAsksvinOrWhileHeld_GrabIsRefusedWhileTowed_ASaddleDroppedUnhitches()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(100f, 32f, -654f));
            GameObject cannon = Build(p, new Vector3(100f, 32f, -650f));
            MobileCannonTowRing ring = cannon.GetComponentInChildren<MobileCannonTowRing>();
            MobileCannonTow tow = cannon.GetComponent<MobileCannonTow>();
            GameObject beast = null;
            try
            {
                Play.Place(ring.transform.position + new Vector3(1.5f, -0.4f, 0f));
                Play.Aim(p, ring.transform.position);
                Play.Press("Use", Play.Frame, Play.Frame);
                // The ring searches for a harnessed Asksvin within 6 m, and none has been spawned
                // yet.
                Assert.Equal("No harnessed Asksvin within 6 m of the tow ring", Play.LastMessage());

                // This one stands 6 m from the cannon's root.
                beast = Harnessed(p, cannon.transform.position + new Vector3(0f, 0f, 6f));
                Grab(p, cannon);
                // The player is holding the trail at the handle, so the ring is set as the hover
                // target directly rather than by aiming.
                p.StandInHover(ring.gameObject);
                Play.Press("Use", Play.Frame, Play.Frame);
                p.StandInHover(null);
                Assert.Equal("Let go of the cannon first", Play.LastMessage());
                // Lets go of the cart so the hitch can go ahead.
                cannon.GetComponent<Vagon>().Detach();

                p.StandInHover(ring.gameObject);
                Play.Press("Use", Play.Frame, Play.Frame);
                p.StandInHover(null);
                Assert.True(tow.Towed);
                Grab(p, cannon);
                // A towed cannon refuses to be grabbed, and the cart stays unattached.
                Assert.Equal("The cannon is hitched to an Asksvin: unhitch it at the tow ring", Play.LastMessage());
                Assert.False(cannon.GetComponent<Vagon>().IsAttached());

                // The saddle comes off: the harness with it, and the cannon is let go.
                p.StandInHover(beast);
                // AltPlace held with Use on the animal takes off its saddle, and the harness comes
                // off with it.
                ZInput.StandInSetButton("AltPlace", true);
                Play.Press("Use", Play.Frame, Play.Frame);
                ZInput.StandInSetButton("AltPlace", false);
                p.StandInHover(null);
                // The tow ends at once, and the joint is gone after 0.2 s.
                Assert.False(tow.Towed);
                TestGame.Run(0.2f);
                Assert.False(tow.Jointed);
            }
            finally
            {
                // Releases the AltPlace button and all other input even if a step above failed.
                ZInput.StandInReleaseAll();
                Remove(beast);
                Remove(cannon);
            }
        }

        // --- the player's part ----------------------------------------------------------------------

        /// <summary>Builds the cannon with the hammer where the camera points (free placement, as the lab's build hook gives).</summary>
        private static GameObject Build(Player p, Vector3 at)
        {
            // Puts a hammer in the inventory only when there is none, then equips it.
            Inventory inv = p.GetInventory();
            if (inv.GetItem("Hammer", -1, true) == null) inv.AddItem(ZNetScene.instance.GetPrefab("Hammer"), 1);
            ItemDrop.ItemData hammer = inv.GetItem("Hammer", -1, true);
            p.EquipItem(hammer);
            try
            {
                // The lab hook selects the cannon as the hammer's current piece, and its answer
                // must start with "selected".
                Assert.StartsWith("selected", TestGame.Lab("GunPowdered.buildSelect GP_MobileCannon"));
                Play.Aim(p, at);
                Play.Press("Attack", Play.Frame, Play.Frame);
                // The built cart is found by its clone name within 0.5 m of the aim point.
                GameObject built = Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None)
                    .Where(v => v.name == "GP_MobileCannon(Clone)" && Vector3.Distance(v.transform.position, at) < 0.5f)
                    .Select(v => v.gameObject).FirstOrDefault();
                Assert.NotNull(built);
                return built;
            }
            finally
            {
                // The lab's build session is closed and the hammer unequipped even if placement
                // failed, so the next test starts empty-handed.
                TestGame.Lab("GunPowdered.buildDone");
                p.UnequipItem(hammer);
            }
        }

        /// <summary>Takes the trail: stands at the handle, looks at the carriage's front and presses E.</summary>
        private static void Grab(Player p, GameObject cannon)
        {
            // Stands 3 m ahead of the cannon in its own space, at the handle, and aims at the
            // front of the carriage at local (0, 0.6, 1.1).
            Play.Place(cannon.transform.TransformPoint(new Vector3(0f, 0f, 3f)));
            Play.Aim(p, cannon.transform.TransformPoint(new Vector3(0f, 0.6f, 1.1f)));
            Play.Press("Use", Play.Frame, Play.Frame);
        }

        /// <summary>
        /// Gives exactly the powder one shot takes plus a ball, loads from the same spot as the
        /// load test, and waits until the cannon is loaded.
        /// </summary>
        private static void LoadAtMuzzle(Player p, MobileCannonGun gun)
        {
            Play.Give(p, "GP_Gunpowder", ModSettings.MobileCannonPowderPerShot.Value);
            Play.Give(p, "GP_FlametalCannonBall");
            Play.Place(gun.MuzzlePoint.position + new Vector3(0.8f, -0.9f, -1.9f));
            Play.Aim(p, gun.MuzzlePoint.position);
            Play.Press("Use", Play.Frame, Play.Frame);
            TestGame.Run(ModSettings.MobileCannonLoadSeconds.Value + 0.2f);
            Assert.True(gun.Loaded);
        }

        /// <summary>A tamed Asksvin facing +z, saddled and harnessed by the player from the hotbar.</summary>
        private static GameObject Harnessed(Player p, Vector3 at)
        {
            // Spawns the animal and tames it so it can be saddled.
            GameObject beast = Play.Spawn("Asksvin", at);
            beast.GetComponent<Character>().SetTamed(true);
            p.StandInHover(beast);
            // The saddle goes on first, then the harness, each used from the hotbar while hovering
            // the animal.
            Play.UseFromHotbar(Play.Give(p, "SaddleAsksvin"));
            Play.UseFromHotbar(Play.Give(p, "GP_AsksvinHarness"));
            p.StandInHover(null);
            Assert.Equal("Asksvin wears the cannon harness", Play.LastMessage());
            return beast;
        }

        private static void Ride(Player p, GameObject beast, Vector3 look)
        {
            // Hovers the Sadle child and presses Use to mount, then sets the look direction that
            // steers the animal.
            p.StandInHover(beast.GetComponentInChildren<Sadle>().gameObject);
            Play.Press("Use", Play.Frame, Play.Frame);
            p.StandInHover(null);
            p.StandInLook(look);
            Assert.True(p.IsRiding());
        }

        private static void Scroll(float wheel, int frames)
        {
            // Holds the wheel value for the given number of 1/30 s frames, then sets it back to 0
            // so later frames do not keep scrolling.
            ZInput.StandInSetScroll(wheel);
            for (int i = 0; i < frames; i++) StandInLoop.Step(1f / 30f);
            ZInput.StandInSetScroll(0f);
        }

        private static string HoverText(Player p)
        {
            GameObject go = p.GetHoverObject();
            // Looks in the parents too, so a hovered child collider gives its owner's text;
            // nothing hovered gives null.
            Hoverable h = go != null ? go.GetComponentInParent<Hoverable>() : null;
            return h != null ? h.GetHoverText() : null;
        }

        private static void Remove(GameObject go)
        {
            // Input and hover are cleared before the null check, so this also happens when the
            // object is already gone.
            ZInput.StandInReleaseAll();
            Player.m_localPlayer.StandInHover(null);
            if (go == null) return;
            Vector3 at = go.transform.position;
            ZNetScene.instance.Destroy(go);
            // Sweeps loose drops within 15 m of where the object stood.
            Play.ClearDrops(at, 15f);
        }
    }
}
