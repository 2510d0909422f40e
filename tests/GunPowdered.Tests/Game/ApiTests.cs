/*
 * Checks, inside one started test game, the answers GunPowderedApi gives a calling mod. It
 * compares the prefab list with the item catalogue and the game's prefab registry, then checks
 * display names, the recipe and yield rules, and the musket helpers on real inventory items. The
 * second test equips a loaded musket and subscribes a throwing listener and a recording listener
 * to ShotFired. It fires twice with attack presses and reads the game log to see each failure
 * reported while the recording listener still runs. Both tests give back their items and unhook
 * their listeners in finally blocks, so later tests start from the same game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GunPowdered.Core;
using GunPowdered.Features.Guano.Domain;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>M: what a calling mod gets from GunPowderedApi in the running game.</summary>
    public class ApiTests
    {
        [Fact]
        public void Api_AnswersFromTheModsCatalogueRulesAndItems()
        {
            TestGame.Start();
            // The list must match the catalogue ids in the same order, since Assert.Equal compares
            // the two sequences element by element.
            Assert.Equal(ItemCatalog.All.Select(s => s.Id), GunPowderedApi.AllPrefabs);
            foreach (string id in GunPowderedApi.AllPrefabs)
                Assert.NotNull(ZNetScene.instance.GetPrefab(id));
            // The musket's name must equal the one on the registered item's shared data, so the
            // API and the game agree.
            Assert.Equal(ObjectDB.instance.GetItemPrefab(GunPowderedApi.Prefabs.Musket).GetComponent<ItemDrop>().m_itemData.m_shared.m_name,
                GunPowderedApi.DisplayName(GunPowderedApi.Prefabs.Musket));
            // A station prefab is named too, while a base-game item and null both give null.
            Assert.Equal("Leaching Station", GunPowderedApi.DisplayName("GP_LeachingVat"));
            Assert.Null(GunPowderedApi.DisplayName("Coal"));
            Assert.Null(GunPowderedApi.DisplayName(null));

            // Saltpeter, coal and sulfur stone count as ingredients, while the finished powder
            // does not.
            Assert.True(GunPowderedApi.IsGunpowderIngredient("GP_Saltpeter") && GunPowderedApi.IsGunpowderIngredient("Coal")
                && GunPowderedApi.IsGunpowderIngredient("SulfurStone"));
            Assert.False(GunPowderedApi.IsGunpowderIngredient("GP_Gunpowder"));
            // Amounts 7, 2 and 2 give 10 powder, while 3, 1 and 0 give none, so a zero amount
            // yields nothing.
            Assert.Equal((10, 0), (GunPowderedApi.GunpowderFrom(7, 2, 2), GunPowderedApi.GunpowderFrom(3, 1, 0)));
            // Inputs 25 and 20 give 10 saltpeter, and 10 and 19 give 5.
            Assert.Equal((10, 5), (GunPowderedApi.SaltpeterFrom(25, 20), GunPowderedApi.SaltpeterFrom(10, 19)));
            // From empty, 60 seconds with the first flag true and the second false collects 5,
            // checked to three decimals.
            Assert.Equal(5f, GunPowderedApi.RainBarrelWater(0f, 60f, true, false), 3);
            // The same minute from 199 stops at 200, so the level is capped. With the second flag
            // true, or the first false, 7 stays 7.
            Assert.Equal((200f, 7f, 7f), (GunPowderedApi.RainBarrelWater(199f, 60f, true, false),
                GunPowderedApi.RainBarrelWater(7f, 60f, true, true), GunPowderedApi.RainBarrelWater(7f, 60f, false, false)));
            // The random source is passed as a function, so the count is fixed: 0.0 in a swamp bat
            // area gives 1 deposit, and 0.999 in a cave gives 3.
            Assert.Equal((1, 3), (GunPowderedApi.GuanoDeposits(CaveKind.SwampBatArea, () => 0.0),
                GunPowderedApi.GuanoDeposits(CaveKind.Cave, () => 0.999)));

            Player p = Player.m_localPlayer;
            // These are real inventory items, because the musket helpers read and write the item's
            // own data.
            ItemDrop.ItemData musket = Play.Give(p, "GP_Musket"), club = Play.Give(p, "Club");
            try
            {
                // Inputs 2 and 10 ask for 3 cartridges, and 0 and 1 ask for 1.
                Assert.Equal(3, GunPowderedApi.Musket.CartridgesToLoad(2, 10));
                Assert.Equal(1, GunPowderedApi.Musket.CartridgesToLoad(0, 1));
                Assert.True(GunPowderedApi.Musket.IsMusket(musket));
                Assert.False(GunPowderedApi.Musket.IsMusket(club) || GunPowderedApi.Musket.IsMusket(null));
                // Anything that is not a musket, null included, answers -1 for both reading and
                // writing the load.
                Assert.Equal((-1, -1, -1), (GunPowderedApi.Musket.GetLoaded(club), GunPowderedApi.Musket.SetLoaded(club, 3),
                    GunPowderedApi.Musket.GetLoaded(null)));
                // Asking for 9 returns 5, so the stored count is capped and the call returns what
                // it set. A request of 2 is kept as it is.
                Assert.Equal(5, GunPowderedApi.Musket.SetLoaded(musket, 9));
                Assert.Equal(2, GunPowderedApi.Musket.SetLoaded(musket, 2));
                Assert.Equal(2, GunPowderedApi.Musket.GetLoaded(musket));

                // HeldBy answers from what is equipped: the club in hand gives null, and the
                // musket gives that very item.
                p.EquipItem(club);
                Assert.Null(GunPowderedApi.Musket.HeldBy(p));
                p.EquipItem(musket);
                Assert.Same(musket, GunPowderedApi.Musket.HeldBy(p));
                // The lab command sets the load on the held musket and reads it back, and the API
                // must then see the same 4.
                Assert.Equal("set 4, read 4", TestGame.Lab("GunPowdered.apiSetLoaded 4"));
                Assert.Equal(4, GunPowderedApi.Musket.GetLoaded(musket));
                Assert.Null(GunPowderedApi.Musket.HeldBy(null));
            }
            finally { Play.TakeBack(p, musket); Play.TakeBack(p, club); }
        }

        [Fact]
        public void ShotFired_IsRaisedForEachShot_AThrowingListenerIsLoggedAndTheOthersStillRun()
        {
            TestGame.Start();
            Player p = Play.Place(Play.OnGround(-600f, 605f), lookAhead: false);
            Vector3 look = p.GetLookDir();
            // Facing straight left makes each shot's direction checkable below, and the old look
            // is restored in finally.
            p.StandInLook(Vector3.left);
            ItemDrop.ItemData musket = Play.Give(p, "GP_Musket");
            p.EquipItem(musket);
            // With two cartridges, each press fires one and the recorded counts go 1 then 0.
            GunPowderedApi.Musket.SetLoaded(musket, 2);
            var shots = new List<GunPowderedApi.MusketShot>();
            var flying = new List<bool>();
            // Subscribed ahead of counts: if its exception stopped the raise, counts would record
            // nothing.
            Action<GunPowderedApi.MusketShot> fails = s => throw new InvalidOperationException("listener fails on purpose");
            // Bullet is noted when the event is raised, so true means the projectile already
            // exists when listeners hear the shot.
            Action<GunPowderedApi.MusketShot> counts = s => { shots.Add(s); flying.Add(s.Bullet != null); };
            GunPowderedApi.Musket.ShotFired += fails;
            GunPowderedApi.Musket.ShotFired += counts;
            // Only log lines written after this point are searched, so warnings from earlier tests
            // are not counted.
            int logFrom = TestGame.Log.Count;
            try
            {
                // Past the musket's shot interval, whatever shot the test before fired last.
                TestGame.Run(1f);
                Play.Press("Attack", after: 0.1f);
                // A further second lets the musket fire again.
                TestGame.Run(1f);
                Play.Press("Attack", after: 0.1f);
                Assert.Equal(new[] { 1, 0 }, shots.Select(s => s.CartridgesLeft));
                Assert.Equal(new[] { true, true }, flying);
                // Each shot names the player and this same item, starts within 3 m of the player
                // and points within 2 degrees of left.
                Assert.All(shots, s => Assert.True(s.Shooter == p && s.Weapon == musket
                    && Vector3.Distance(s.Muzzle, p.transform.position) < 3f && Vector3.Angle(s.Direction, Vector3.left) < 2f));
                Assert.Equal(0, GunPowderedApi.Musket.GetLoaded(musket));
                // There is one warning per shot: two shots give two failures, each logged with the
                // exception's message.
                Assert.Equal(2, TestGame.Log.Skip(logFrom).Count(l => l.StartsWith("[Warning:GunPowdered] GunPowderedApi.Musket.ShotFired: a listener failed")
                    && l.Contains("listener fails on purpose")));

                // A listener taken off hears no more shots.
                GunPowderedApi.Musket.ShotFired -= counts;
                // One more cartridge: the shot still fires and empties the musket, but the count
                // stays at 2 because counts no longer listens.
                GunPowderedApi.Musket.SetLoaded(musket, 1);
                TestGame.Run(1f);
                Play.Press("Attack", after: 0.1f);
                Assert.Equal(0, GunPowderedApi.Musket.GetLoaded(musket));
                Assert.Equal(2, shots.Count);
            }
            finally
            {
                // Both listeners come off even when an assertion failed, so later tests do not
                // inherit them.
                GunPowderedApi.Musket.ShotFired -= fails;
                GunPowderedApi.Musket.ShotFired -= counts;
                // Releases the attack button in case a press was left down.
                ZInput.StandInSetButton("Attack", false);
                p.StandInLook(look);
                Play.TakeBack(p, musket);
            }
        }

    }
}
