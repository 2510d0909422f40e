/*
 * Drives the musket feature through simulated player input in a running test game and checks its
 * shots, reloads, pose, off-hand items and HUD. Every test calls Ready to place a freshly equipped
 * player with a chosen load and cartridge stock, then presses keys or buttons, advances game time
 * with TestGame.Run and asserts on the load, the inventory, the ZDO and on-screen messages. Each
 * test ends in a finally block that undoes its global input, GUI and setting changes and calls
 * Reset, because later tests reuse the same local player. Each test also uses its own x
 * coordinate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GunPowdered.Configuration;
using GunPowdered.Features.Musket.Domain;
using GunPowdered.Features.Musket.Infrastructure;
using GunPowdered.Features.Skilling.Domain;
using GunPowdered.Features.Skilling.Infrastructure;
using TMPro;
using UnityEngine;
using Xunit;
using Api = GunPowdered.GunPowderedApi.Musket;

namespace GunPowdered.Tests.Game
{
    /// <summary>K1 to K5: the Iron Musket in the player's hands, through the player's own input.</summary>
    public class MusketTests
    {
        /// <summary>
        /// Exact hint texts; tests compare them with the messages MessageHud.StandInMessages
        /// collected, so any change to the wording breaks them.
        /// </summary>
        private const string Empty = "The Iron Musket is empty: reload it";
        private const string Full = "The Iron Musket is fully loaded";
        /// <summary>
        /// Prefab names that Reset strips from the inventory, so no test inherits another's musket,
        /// cartridges, torch or shield.
        /// </summary>
        private static readonly string[] Ours = { "GP_Musket", "GP_PaperCartridge", "Torch", "ShieldWood" };

        [Fact]
        public void K1_Attack_FiresTheLoadedMusket_ABulletWithItsSpeedSpreadAndDamage_OneCartridge_ShotFired()
        {
            // Three cartridges loaded and none spare, so one shot must leave exactly two.
            Player p = Ready(520f, -520f, 3, 0, out ItemDrop.ItemData musket);
            GameObject troll = Play.Dummy("Troll", p.transform.position + Vector3.forward * 12f);
            Character target = troll.GetComponent<Character>();
            float hp = target.GetHealth();
            GunPowderedApi.MusketShot shot = null;
            Vector3 velocity = Vector3.zero, aim = Vector3.zero;
            HitData.DamageTypes damage = default;
            // Bullet velocity, damage and aim are captured inside the ShotFired callback, at the
            // moment of the shot, before the projectile flies on or is destroyed.
            Action<GunPowderedApi.MusketShot> listener = s =>
            {
                shot = s;
                Projectile flight = s.Bullet.GetComponent<Projectile>();
                velocity = flight.GetVelocity();
                damage = flight.m_damage;
                aim = p.GetAimDir(s.Muzzle);
            };
            Api.ShotFired += listener;
            try
            {
                // Aim at the troll's centre point, so the bullet is fired toward the target 12 m
                // ahead.
                Look(p, target.GetCenterPoint());
                Play.Press("Attack");
                TestGame.Run(0.3f);

                Assert.NotNull(shot);
                Assert.Same(p, shot.Shooter);
                // The shot event's remaining count and the item's stored load must agree: 3 − 1 =
                // 2.
                Assert.Equal((2, 2), (shot.CartridgesLeft, Api.GetLoaded(musket)));
                Assert.Equal(Api.BulletSpeed, velocity.magnitude, 2);
                // The bound is a little over √2 times the configured spread.
                Assert.InRange(Vector3.Angle(velocity, aim), 0f, Api.BulletSpreadDegrees * 1.415f);
                // The bullet carries BulletPierce pierce and 25 fire damage.
                Assert.Equal((Api.BulletPierce, 25f), (damage.m_pierce, damage.m_fire));
                // On impact the health loss must be at least the pierce damage and no more than 20
                // above it.
                Assert.InRange(hp - target.GetHealth(), Api.BulletPierce, Api.BulletPierce + 20f);
                // Six more seconds let more of the damage land: the total loss must now be 10 to
                // 25 above BulletPierce, which still stays within pierce plus the full 25 fire.
                TestGame.Run(6f);
                Assert.InRange(hp - target.GetHealth(), Api.BulletPierce + 10f, Api.BulletPierce + 25f);
                Assert.DoesNotContain(Empty, MessageHud.StandInMessages);
            }
            finally
            {
                // ShotFired is a static event, so the listener must be removed even when an
                // assertion fails.
                Api.ShotFired -= listener;
                ZNetScene.instance.Destroy(troll);
                Reset(p);
            }
        }

        [Fact]
        public void K1_NoShot_WhenEmpty_TooSoonAfterTheLast_OrOnTheSecondaryAttack()
        {
            // Loaded with 0 and no spares, the first Attack must only print the Empty message.
            Player p = Ready(540f, -520f, 0, 0, out ItemDrop.ItemData musket);
            int shots = MusketGun.Shots;
            try
            {
                Play.Press("Attack");
                Assert.Equal(new[] { Empty }, MessageHud.StandInMessages);
                Assert.Equal(shots, MusketGun.Shots);

                // Two presses with no game time between them fire once: the second is refused as
                // too soon. The load goes 2 → 1 and the shot counter rises by one.
                Api.SetLoaded(musket, 2);
                Play.Press("Attack");
                Play.Press("Attack");
                Assert.Equal((shots + 1, 1), (MusketGun.Shots, Api.GetLoaded(musket)));

                // After a second has passed, SecondaryAttack must still neither fire nor start an
                // attack.
                TestGame.Run(1f);
                Play.Press("SecondaryAttack");
                Assert.Equal((shots + 1, 1), (MusketGun.Shots, Api.GetLoaded(musket)));
                Assert.False(p.InAttack());
            }
            finally { Reset(p); }
        }

        [Fact]
        public void K2_ReloadKey_LoadsOneCartridgeFromTheInventoryPerStroke_UntilFull()
        {
            Player p = Ready(560f, -520f, 1, 6, out ItemDrop.ItemData musket);
            // stroke is the per-cartridge reload time for the player's current Muskets skill
            // level. All waits below are multiples of it.
            float stroke = SkillRules.MusketReloadSeconds(GunSkills.Level(p, GunSkills.Muskets));
            float skill = p.GetSkillLevel(GunSkills.Muskets);
            try
            {
                Play.PressKey(KeyCode.R);
                // Halfway through the first stroke nothing has moved yet: the cartridge is taken
                // and loaded only when the stroke finishes.
                TestGame.Run(stroke * 0.5f);
                Assert.Equal((1, 6), (Api.GetLoaded(musket), Cartridges(p)));
                TestGame.Run(stroke * 0.5f + 0.1f);
                Assert.Equal((2, 5), (Api.GetLoaded(musket), Cartridges(p)));
                // One press keeps loading stroke after stroke: 2 → 5 loaded and 5 → 2 spare,
                // stopping at the capacity of 5.
                TestGame.Run(stroke * 4f);
                Assert.Equal((5, 2), (Api.GetLoaded(musket), Cartridges(p)));
                Assert.True(p.GetSkillLevel(GunSkills.Muskets) > skill);

                // Pressing R when full prints Full and takes no cartridge.
                Play.PressKey(KeyCode.R);
                Assert.Equal(Full, MessageHud.StandInMessages.Last());
                Assert.Equal(2, Cartridges(p));
            }
            finally { Reset(p); }
        }

        [Fact]
        public void K2_AfterTheLastShotItReloadsItself_AndThePadButtonReloads_ButNotOnSomethingToUse()
        {
            Player p = Ready(580f, -520f, 1, 1, out ItemDrop.ItemData musket);
            float stroke = SkillRules.MusketReloadSeconds(GunSkills.Level(p, GunSkills.Muskets));
            GameObject door = new GameObject("a door");
            try
            {
                // Firing the last loaded cartridge leaves (0, 1).
                Play.Press("Attack");
                Assert.Equal((0, 1), (Api.GetLoaded(musket), Cartridges(p)));
                // With no key pressed, a reload starts by itself after the shot. One stroke later
                // the single spare is loaded: (1, 0).
                TestGame.Run(0.5f + stroke + 0.2f);
                Assert.Equal((1, 0), (Api.GetLoaded(musket), Cartridges(p)));

                Play.Give(p, "GP_PaperCartridge", 2);
                // While something is hovered, JoyUse must not reload, so the counts stay at (1,
                // 2).
                p.StandInHover(door);
                Play.Press("JoyUse");
                TestGame.Run(stroke + 0.2f);
                Assert.Equal((1, 2), (Api.GetLoaded(musket), Cartridges(p)));

                // With nothing hovered, JoyUse reloads one cartridge: (1, 2) → (2, 1).
                p.StandInHover(null);
                Play.Press("JoyUse");
                TestGame.Run(stroke + 0.2f);
                Assert.Equal((2, 1), (Api.GetLoaded(musket), Cartridges(p)));
            }
            finally
            {
                UnityEngine.Object.Destroy(door);
                Reset(p);
            }
        }

        [Fact]
        public void K2_NoReload_WithoutCartridges_InTheAir_OrWithTheInventoryOpen_AndAShotOrAJumpEndsIt()
        {
            Player p = Ready(600f, -520f, 1, 0, out ItemDrop.ItemData musket);
            float stroke = SkillRules.MusketReloadSeconds(GunSkills.Level(p, GunSkills.Muskets));
            try
            {
                Play.PressKey(KeyCode.R);
                // With no cartridges, R only prints this message.
                Assert.Equal(new[] { "You need Cartridges" }, MessageHud.StandInMessages);

                Play.Give(p, "GP_PaperCartridge", 3);
                // Lifting the player 3 m and running 0.3 s puts them in the air, where R is
                // refused. The next 1.5 s let them land.
                p.transform.position += Vector3.up * 3f;
                TestGame.Run(0.3f);
                Play.PressKey(KeyCode.R);
                Assert.Equal("You cannot reload while jumping", MessageHud.StandInMessages.Last());
                TestGame.Run(1.5f);

                // With the inventory open, R does nothing: after a full stroke the counts are
                // still (1, 3).
                InventoryGui.StandInVisible = true;
                Play.PressKey(KeyCode.R);
                TestGame.Run(stroke + 0.2f);
                InventoryGui.StandInVisible = false;
                Assert.Equal((1, 3), (Api.GetLoaded(musket), Cartridges(p)));

                Play.PressKey(KeyCode.R);
                TestGame.Run(stroke + 0.1f);
                Assert.Equal((2, 2), (Api.GetLoaded(musket), Cartridges(p)));
                // The R press two lines up started a reload that loaded one cartridge. Attack
                // fires, ending that reload, so two more strokes change nothing: (2, 2) → (1, 2).
                Play.Press("Attack");
                TestGame.Run(stroke * 2f);
                Assert.Equal((1, 2), (Api.GetLoaded(musket), Cartridges(p)));

                Play.PressKey(KeyCode.R);
                // A reload started on the ground stops once the player is in the air. Nothing is
                // loaded over two strokes, and the jumping message is shown.
                p.transform.position += Vector3.up * 3f;
                TestGame.Run(stroke * 2f);
                Assert.Equal("You cannot reload while jumping", MessageHud.StandInMessages.Last());
                Assert.Equal((1, 2), (Api.GetLoaded(musket), Cartridges(p)));
            }
            finally
            {
                InventoryGui.StandInVisible = false;
                Reset(p);
            }
        }

        [Fact]
        public void K3_RunningLowersTheMusket_TheAimKeyRaisesIt_TheBodyFacesTheAimWhileRaised_AndTheZdoCarriesThePose()
        {
            Player p = Ready(640f, -520f, 2, 0, out ItemDrop.ItemData musket);
            ZDO zdo = p.GetComponent<ZNetView>().GetZDO();
            try
            {
                // The default true means a missing key fails the check, so the key must exist and
                // hold false: the musket starts raised.
                Assert.False(zdo.GetBool(MusketRig.LoweredKey, true));
                Play.Hold(1f, "Right");
                // While raised, strafing right keeps the body facing the forward aim, with a yaw
                // within ±2° of 0.
                Assert.InRange(Mathf.DeltaAngle(0f, p.transform.eulerAngles.y), -2f, 2f);

                Play.Hold(1f, "Forward", "Run");
                // Running forward lowers the musket and writes the lowered flag to the ZDO.
                Assert.True(zdo.GetBool(MusketRig.LoweredKey, false));
                Play.Press("Attack");
                // A lowered musket does not fire: this message is shown and the load stays at 2.
                Assert.Equal("Raise the Iron Musket first (mouse wheel button)", MessageHud.StandInMessages.Last());
                Assert.Equal(2, Api.GetLoaded(musket));
                // While lowered, the body turns to the movement direction, so holding Right ends
                // at a yaw of 90°.
                Play.Hold(1.5f, "Right");
                Assert.InRange(Mathf.DeltaAngle(90f, p.transform.eulerAngles.y), -2f, 2f);

                // The mouse wheel button raises the musket again. The second of game time that
                // follows comes before the shot is taken.
                Play.PressKey(KeyCode.Mouse2);
                Assert.False(zdo.GetBool(MusketRig.LoweredKey, true));
                TestGame.Run(1f);
                int seq = zdo.GetInt(MusketRig.ActionSeqKey, 0);
                Play.Press("Attack");
                Assert.Equal(1, Api.GetLoaded(musket));
                // A shot raises ActionSeqKey by exactly one and writes Fire to ActionKey in the
                // ZDO.
                Assert.Equal((seq + 1, (int)MusketAction.Fire), (zdo.GetInt(MusketRig.ActionSeqKey, 0), zdo.GetInt(MusketRig.ActionKey, -1)));
                Play.Hold(1f, "Left");
                Assert.InRange(Mathf.DeltaAngle(0f, p.transform.eulerAngles.y), -2f, 2f);
            }
            finally { Reset(p); }
        }

        [Fact]
        public void K4_ATorchOrAShieldGoesBesideTheLoweredMusket_TheShieldBlocks_RaisingPutsItAway_ARaisedMusketGivesWay()
        {
            Player p = Ready(660f, -520f, 2, 0, out ItemDrop.ItemData musket);
            ItemDrop.ItemData torch = Play.Give(p, "Torch"), shield = Play.Give(p, "ShieldWood");
            try
            {
                // With nothing else equipped, the torch sits in the right hand with the left hand
                // empty.
                Assert.True(p.EquipItem(torch));
                Assert.Equal((torch, null), (p.GetRightItem(), p.GetLeftItem()));
                Assert.True(p.EquipItem(musket));
                TestGame.Run(0.5f);

                Play.Hold(1f, "Forward", "Run");
                // Once running has lowered the musket, equipping the torch puts the torch in the
                // right hand and the musket in the left, using the LeftTorch animation state.
                Assert.True(p.EquipItem(torch));
                Assert.Equal((torch, musket), (p.GetRightItem(), p.GetLeftItem()));
                Assert.Equal(ItemDrop.ItemData.AnimationState.LeftTorch, p.m_animationState);

                // Equipping the shield replaces the torch in the right hand and unequips it.
                Assert.True(p.EquipItem(shield));
                Assert.Equal((shield, musket, false), (p.GetRightItem(), p.GetLeftItem(), torch.m_equipped));
                // Holding Block with the shield beside the lowered musket blocks with the shield.
                ZInput.StandInSetButton("Block", true);
                TestGame.Run(0.2f);
                Assert.True(p.IsBlocking());
                Assert.Same(shield, p.GetCurrentBlocker());
                ZInput.StandInSetButton("Block", false);

                // Raising the musket unequips the shield and empties the right hand. The musket
                // itself then becomes the blocker.
                Play.PressKey(KeyCode.Mouse2);
                Assert.Equal((null, musket, false), (p.GetRightItem(), p.GetLeftItem(), shield.m_equipped));
                Assert.Same(musket, p.GetCurrentBlocker());
            }
            finally { Reset(p); }
        }

        [Fact]
        public void K5_TheAmmoCounterShowsTheLoad_AndTheKeyHintsShowTheMusketsKeys()
        {
            Player p = Ready(620f, -520f, 3, 4, out ItemDrop.ItemData musket);
            try
            {
                // The counter is looked up by name under the crosshair's parent. Its text is
                // "loaded/capacity".
                Transform counter = Hud.instance.m_crosshair.transform.parent.Find("gp_musket_load");
                Assert.NotNull(counter);
                Assert.Equal((true, "3/5"), (counter.gameObject.activeSelf, counter.GetComponent<TMP_Text>().text));
                Play.Press("Attack");
                Assert.Equal("2/5", counter.GetComponent<TMP_Text>().text);
                // The counter hides while the inventory is open and reappears once it closes. The
                // 0.1 s runs give the HUD a frame to update.
                InventoryGui.StandInVisible = true;
                TestGame.Run(0.1f);
                Assert.False(counter.gameObject.activeSelf);
                InventoryGui.StandInVisible = false;
                TestGame.Run(0.1f);
                Assert.True(counter.gameObject.activeSelf);

                // Hints come in key-then-text pairs. Items 2 to 5 are the raise and reload rows, 1
                // is the fire text and 7 the block text.
                Assert.Equal(new[] { "Mouse2", "Both hands", "R", "Reload" }, Hints().Skip(2).Take(4).ToArray());
                Assert.Equal(("Fire", "Block"), (Hints()[1], Hints()[7]));
                // With a gamepad, the rows show the pad's button names instead.
                ZInput.StandInGamepad = true;
                TestGame.Run(0.1f);
                Assert.Equal(new[] { "SecondaryAttack", "Both hands", "Use", "Reload" }, Hints().Skip(2).Take(4).ToArray());
                // The reload-pad setting is read straight away: the hint changes without running
                // game time.
                ModSettings.MusketReloadPad.Value = "Run";
                Assert.Equal("Run", Hints()[4]);

                // With the musket unequipped, both the counter and every KyKeyHints_ panel text
                // disappear.
                p.UnequipItem(musket);
                TestGame.Run(0.1f);
                Assert.False(counter.gameObject.activeSelf);
                Assert.Empty(Hints());
            }
            finally
            {
                InventoryGui.StandInVisible = false;
                ZInput.StandInGamepad = false;
                // The setting is static and persists, so it goes back to its default for the tests
                // that follow.
                ModSettings.MusketReloadPad.Value = (string)ModSettings.MusketReloadPad.DefaultValue;
                Reset(p);
            }
        }

        // --- helpers ---------------------------------------------------------------------------

        /// <summary>The player at (x, z) with a musket in hand holding <paramref name="loaded"/>
        /// cartridges and <paramref name="cartridges"/> more in the inventory.</summary>
        private static Player Ready(float x, float z, int loaded, int cartridges, out ItemDrop.ItemData musket)
        {
            // A player who died in an earlier test is revived first, then cleared by Reset before
            // being placed.
            TestGame.Start();
            Player p = Player.m_localPlayer;
            if (p.IsDead()) p.StandInRevive();
            Reset(p);
            // Every test places the player at y = 32 and its own (x, z), facing forward.
            p.transform.position = new Vector3(x, 32f, z);
            p.StandInLook(Vector3.forward);
            musket = Play.Give(p, "GP_Musket");
            if (cartridges > 0) Play.Give(p, "GP_PaperCartridge", cartridges);
            // The load is written onto the item before it is equipped.
            Api.SetLoaded(musket, loaded);
            Assert.True(p.EquipItem(musket));
            // One second lets the equip settle. The message list is then cleared, so assertions
            // see only messages caused by the test.
            TestGame.Run(1f);
            MessageHud.StandInMessages.Clear();
            return p;
        }

        private static void Reset(Player p)
        {
            // Releases every held button and key, clears hover and look, unequips everything and
            // removes the Ours items. A final 0.1 s run lets these changes take effect.
            ZInput.StandInReleaseAll();
            Input.StandInReset();
            p.StandInHover(null);
            p.StandInLook(Vector3.forward);
            p.UnequipAllItems();
            Play.RemoveItems(p, Ours);
            TestGame.Run(0.1f);
        }

        private static int Cartridges(Player p) => Play.Count(p, "GP_PaperCartridge");

        private static void Look(Player p, Vector3 at)
        {
            // Look direction is from the eye point, not the feet, so the aim passes through the
            // target point.
            p.StandInLook((at - p.GetEyePoint()).normalized);
            TestGame.Run(0.1f);
        }

        /// <summary>The texts of the key-hint panel on screen, row by row (key, then hint).</summary>
        private static List<string> Hints() =>
            KeyHints.instance.transform.Cast<Transform>().Where(panel => panel.name.StartsWith("KyKeyHints_"))
                .SelectMany(panel => panel.GetComponentsInChildren<TMP_Text>(false)).Select(t => t.text).ToList();
    }
}
