/*
 * Exercises water gathering in the running game: a bucket used by pressing Attack near the shore,
 * and a rain barrel that gathers water in its ZDO while rain falls on it. Results are read through
 * the held weapon's drop prefab name, the inventory count of GP_Water and the last HUD message.
 * Each test restores the player and any changed setting in a finally block.
 */
using System.Linq;
using GunPowdered.Configuration;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>C1 and C2: the bucket at the pond, and the rain barrel.</summary>
    public class WaterTests
    {
        /// <summary>
        /// Gives the drop prefab name of the equipped weapon, or null when nothing is held or it
        /// has no drop prefab. The empty and full bucket are separate prefabs, so this name shows
        /// which state is equipped.
        /// </summary>
        private static string Held(Player p) => p.GetCurrentWeapon()?.m_dropPrefab?.name;

        [Fact]
        public void Bucket_FacingWaterFillsThenPours_AFullOnePoursAtOnce_AwayFromWaterItSaysSo()
        {
            // The player stands 2 units short of the shore line on x and faces +x, toward the
            // water; turning to Vector3.left later faces land.
            Player p = Play.StandToGather(new Vector3(StandInGame.ShoreX - 2f, 32f, 0f), Vector3.right);
            try
            {
                Play.Give(p, "GP_Bucket", equip: true);
                // The first press swaps to the full bucket at once but adds no water yet.
                Play.Press("Attack", Play.Frame, 0.1f);
                Assert.Equal("GP_BucketFull", Held(p));
                Assert.Equal(0, Play.Count(p, "GP_Water"));
                // Only after BucketFillSeconds plus 0.2 s does the bucket pour and return to
                // empty. With WaterPerBucket at 10, that adds 10 GP_Water and the message reads
                // "Took 10 Water".
                TestGame.Run(ModSettings.BucketFillSeconds.Value + 0.2f);
                Assert.Equal("GP_Bucket", Held(p));
                Assert.Equal(ModSettings.WaterPerBucket.Value, Play.Count(p, "GP_Water"));
                Assert.Equal("Took " + ModSettings.WaterPerBucket.Value + " Water", MessageHud.StandInMessages.Last());

                p.UnequipAllItems();
                Play.Give(p, "GP_BucketFull", equip: true);
                // A bucket that is already full pours on the first press without waiting for a
                // fill, doubling the total.
                Play.Press("Attack", Play.Frame, 0.1f);
                Assert.Equal("GP_Bucket", Held(p));
                Assert.Equal(2 * ModSettings.WaterPerBucket.Value, Play.Count(p, "GP_Water"));

                p.transform.rotation = Quaternion.LookRotation(Vector3.left);
                // Facing land with an empty bucket only shows the message; the held item and water
                // count stay unchanged.
                Play.Press("Attack", Play.Frame, 0.1f);
                Assert.Equal("Face open water to fill the bucket", MessageHud.StandInMessages.Last());
                Assert.Equal("GP_Bucket", Held(p));
                Assert.Equal(2 * ModSettings.WaterPerBucket.Value, Play.Count(p, "GP_Water"));
            }
            finally { Play.LeaveGathering(p); }
        }

        [Fact]
        public void Bucket_SecondUseWhileFillingIsSwallowed_FullPackKeepsItFullTillThereIsRoom_OffSaysSo()
        {
            Player p = Play.StandToGather(new Vector3(StandInGame.ShoreX - 2f, 32f, 1f), Vector3.right);
            Inventory inv = p.GetInventory();
            try
            {
                Play.Give(p, "GP_Bucket", equip: true);
                Play.Press("Attack", Play.Frame, 0.1f);
                // A second press during the fill must be ignored: after one fill period the count
                // is one bucket's worth, not two.
                Play.Press("Attack", Play.Frame, 0.1f);
                TestGame.Run(ModSettings.BucketFillSeconds.Value + 0.2f);
                Assert.Equal(ModSettings.WaterPerBucket.Value, Play.Count(p, "GP_Water"));
                // ToList takes a snapshot so items are not removed from the collection being
                // enumerated; clearing the water lets later counts start from zero.
                foreach (ItemDrop.ItemData w in inv.GetAllItems().Where(i => i.m_dropPrefab.name == "GP_Water").ToList()) inv.RemoveItem(w);

                Play.FullPack(p, true);
                Play.Press("Attack", Play.Frame, 0.1f);
                // With a full pack the fill still completes, but the water has nowhere to go, so
                // the bucket stays full and the count stays 0.
                TestGame.Run(ModSettings.BucketFillSeconds.Value + 0.2f);
                Assert.Equal("Your inventory is full", MessageHud.StandInMessages.Last());
                Assert.Equal("GP_BucketFull", Held(p));
                Assert.Equal(0, Play.Count(p, "GP_Water"));
                Play.FullPack(p, false);
                p.transform.rotation = Quaternion.LookRotation(Vector3.left);
                // Once there is room, a press while facing land pours the kept water, so a full
                // bucket pours without open water in front of it.
                Play.Press("Attack", Play.Frame, 0.1f);
                Assert.Equal("GP_Bucket", Held(p));
                Assert.Equal(ModSettings.WaterPerBucket.Value, Play.Count(p, "GP_Water"));

                ModSettings.EnableWater.Value = false;
                p.transform.rotation = Quaternion.LookRotation(Vector3.right);
                // With water switched off the press only reports it and the bucket stays empty;
                // the finally block turns the setting back on.
                Play.Press("Attack", Play.Frame, 0.1f);
                Assert.Equal("Water is switched off", MessageHud.StandInMessages.Last());
                Assert.Equal("GP_Bucket", Held(p));
            }
            finally { ModSettings.EnableWater.Value = true; Play.LeaveGathering(p); }
        }

        [Fact]
        public void RainBarrel_FillsUnderOpenSkyWhileItRains_NotDryNorCovered_TakingPutsItsWaterInThePack()
        {
            Player p = Play.StandToGather(new Vector3(500f, 32f, 650f), Vector3.forward);
            // The barrel sits 2 units ahead of the player, within reach for Play.Use.
            GameObject barrel = Play.Spawn("GP_RainBarrel", new Vector3(500f, 32f, 652f));
            GameObject roof = null;
            Hoverable hover = barrel.GetComponent<Hoverable>();
            float rate = ModSettings.RainBarrelRatePerMinute.Value;
            try
            {
                TestGame.Run(2.5f);
                // Ten dry in-game minutes, bracketed by 2.5 s runs, must leave the barrel empty at
                // 0 of 200.
                Play.SkipMinutes(10f);
                TestGame.Run(2.5f);
                Assert.StartsWith("Rain Barrel (0/200)", hover.GetHoverText());

                EnvMan.StandInSetRain(true);
                // The wall 4 units above the barrel, turned 90° about x, lies flat as a roof, so
                // even with rain the barrel stays at 0.
                roof = Play.Spawn("woodwall", new Vector3(500f, 36f, 652f));
                roof.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                TestGame.Run(2.5f);
                Play.SkipMinutes(10f);
                TestGame.Run(2.5f);
                Assert.StartsWith("Rain Barrel (0/200)", hover.GetHoverText());

                ZNetScene.instance.Destroy(roof);
                TestGame.Run(2.5f);
                Play.SkipMinutes(10f);
                TestGame.Run(2.5f);
                EnvMan.StandInSetRain(false);
                // The amount is read straight from the ZDO float "gp_water" and floored. After 10
                // open-sky minutes it must lie between 10 × rate and 10.2 × rate, the extra
                // allowing for the seconds run around the skip; with a rate of 5 that is 50 to 51.
                int water = Mathf.FloorToInt(barrel.GetComponent<ZNetView>().GetZDO().GetFloat("gp_water"));
                Assert.InRange(water, (int)(10f * rate), (int)(10.2f * rate));
                Assert.StartsWith("Rain Barrel (" + water + "/200)", hover.GetHoverText());

                Play.FullPack(p, true);
                // Using the barrel with a full pack must change nothing: the message says so and
                // the hover text keeps the same amount.
                Play.Use(p, barrel);
                Assert.Equal("Your inventory is full", MessageHud.StandInMessages.Last());
                Assert.StartsWith("Rain Barrel (" + water + "/200)", hover.GetHoverText());
                Play.FullPack(p, false);
                // With room, one use moves the barrel's whole floored amount into the pack and
                // leaves the barrel at 0.
                Play.Use(p, barrel);
                Assert.Equal(water, Play.Count(p, "GP_Water"));
                Assert.Equal("Took " + water + " Water", MessageHud.StandInMessages.Last());
                Assert.StartsWith("Rain Barrel (0/200)", hover.GetHoverText());
            }
            finally { EnvMan.StandInSetRain(false); Play.LeaveGathering(p, barrel, roof); }
        }
    }
}
