using System.Linq;
using GunPowdered.Configuration;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>C1 and C2: the bucket at the pond, and the rain barrel.</summary>
    public class WaterTests
    {
        private static string Held(Player p) => p.GetCurrentWeapon()?.m_dropPrefab?.name;

        [Fact]
        public void Bucket_FacingWaterFillsThenPours_AFullOnePoursAtOnce_AwayFromWaterItSaysSo()
        {
            Player p = Gather.Stand(new Vector3(StandInGame.ShoreX - 2f, 32f, 0f), Vector3.right);
            try
            {
                Gather.Give(p, "GP_Bucket", 1, true);
                Gather.Press("Attack");
                Assert.Equal("GP_BucketFull", Held(p));
                Assert.Equal(0, Gather.Count(p, "GP_Water"));
                TestGame.Run(ModSettings.BucketFillSeconds.Value + 0.2f);
                Assert.Equal("GP_Bucket", Held(p));
                Assert.Equal(ModSettings.WaterPerBucket.Value, Gather.Count(p, "GP_Water"));
                Assert.Equal("Took " + ModSettings.WaterPerBucket.Value + " Water", MessageHud.StandInMessages.Last());

                p.UnequipAllItems();
                Gather.Give(p, "GP_BucketFull", 1, true);
                Gather.Press("Attack");
                Assert.Equal("GP_Bucket", Held(p));
                Assert.Equal(2 * ModSettings.WaterPerBucket.Value, Gather.Count(p, "GP_Water"));

                p.transform.rotation = Quaternion.LookRotation(Vector3.left);
                Gather.Press("Attack");
                Assert.Equal("Face open water to fill the bucket", MessageHud.StandInMessages.Last());
                Assert.Equal("GP_Bucket", Held(p));
                Assert.Equal(2 * ModSettings.WaterPerBucket.Value, Gather.Count(p, "GP_Water"));
            }
            finally { Gather.Leave(p); }
        }

        [Fact]
        public void Bucket_SecondUseWhileFillingIsSwallowed_FullPackKeepsItFullTillThereIsRoom_OffSaysSo()
        {
            Player p = Gather.Stand(new Vector3(StandInGame.ShoreX - 2f, 32f, 1f), Vector3.right);
            Inventory inv = p.GetInventory();
            try
            {
                Gather.Give(p, "GP_Bucket", 1, true);
                Gather.Press("Attack");
                Gather.Press("Attack");
                TestGame.Run(ModSettings.BucketFillSeconds.Value + 0.2f);
                Assert.Equal(ModSettings.WaterPerBucket.Value, Gather.Count(p, "GP_Water"));
                foreach (ItemDrop.ItemData w in inv.GetAllItems().Where(i => i.m_dropPrefab.name == "GP_Water").ToList()) inv.RemoveItem(w);

                Gather.FullPack(p, true);
                Gather.Press("Attack");
                TestGame.Run(ModSettings.BucketFillSeconds.Value + 0.2f);
                Assert.Equal("Your inventory is full", MessageHud.StandInMessages.Last());
                Assert.Equal("GP_BucketFull", Held(p));
                Assert.Equal(0, Gather.Count(p, "GP_Water"));
                Gather.FullPack(p, false);
                p.transform.rotation = Quaternion.LookRotation(Vector3.left);
                Gather.Press("Attack");
                Assert.Equal("GP_Bucket", Held(p));
                Assert.Equal(ModSettings.WaterPerBucket.Value, Gather.Count(p, "GP_Water"));

                ModSettings.EnableWater.Value = false;
                p.transform.rotation = Quaternion.LookRotation(Vector3.right);
                Gather.Press("Attack");
                Assert.Equal("Water is switched off", MessageHud.StandInMessages.Last());
                Assert.Equal("GP_Bucket", Held(p));
            }
            finally { ModSettings.EnableWater.Value = true; Gather.Leave(p); }
        }

        [Fact]
        public void RainBarrel_FillsUnderOpenSkyWhileItRains_NotDryNorCovered_TakingPutsItsWaterInThePack()
        {
            Player p = Gather.Stand(new Vector3(500f, 32f, 650f), Vector3.forward);
            GameObject barrel = Gather.Spawn("GP_RainBarrel", new Vector3(500f, 32f, 652f));
            GameObject roof = null;
            Hoverable hover = barrel.GetComponent<Hoverable>();
            float rate = ModSettings.RainBarrelRatePerMinute.Value;
            try
            {
                TestGame.Run(2.5f);
                Gather.Skip(10f);
                TestGame.Run(2.5f);
                Assert.StartsWith("Rain Barrel (0/200)", hover.GetHoverText());

                EnvMan.StandInSetRain(true);
                roof = Gather.Spawn("woodwall", new Vector3(500f, 36f, 652f));
                roof.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                TestGame.Run(2.5f);
                Gather.Skip(10f);
                TestGame.Run(2.5f);
                Assert.StartsWith("Rain Barrel (0/200)", hover.GetHoverText());

                ZNetScene.instance.Destroy(roof);
                TestGame.Run(2.5f);
                Gather.Skip(10f);
                TestGame.Run(2.5f);
                EnvMan.StandInSetRain(false);
                int water = Mathf.FloorToInt(barrel.GetComponent<ZNetView>().GetZDO().GetFloat("gp_water"));
                Assert.InRange(water, (int)(10f * rate), (int)(10.2f * rate));
                Assert.StartsWith("Rain Barrel (" + water + "/200)", hover.GetHoverText());

                Gather.FullPack(p, true);
                Gather.Use(p, barrel);
                Assert.Equal("Your inventory is full", MessageHud.StandInMessages.Last());
                Assert.StartsWith("Rain Barrel (" + water + "/200)", hover.GetHoverText());
                Gather.FullPack(p, false);
                Gather.Use(p, barrel);
                Assert.Equal(water, Gather.Count(p, "GP_Water"));
                Assert.Equal("Took " + water + " Water", MessageHud.StandInMessages.Last());
                Assert.StartsWith("Rain Barrel (0/200)", hover.GetHoverText());
            }
            finally { EnvMan.StandInSetRain(false); Gather.Leave(p, barrel, roof); }
        }
    }
}
