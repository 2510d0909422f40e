using System.Linq;
using GunPowdered.Configuration;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>D1 to D5: the leaching station, the powder mill, their extensions, fires and placement.</summary>
    public class StationTests
    {
        private static string Hover(GameObject station) => station.GetComponent<Hoverable>().GetHoverText();

        private static GameObject Part(GameObject go, string name) =>
            go.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

        [Fact]
        public void LeachingStation_RefusesWhatIsMissing_TakesGuanoWaterAndWood_LeachesItsTime_GivesSaltpeter()
        {
            Player p = Gather.Stand(new Vector3(450f, 32f, 497.5f), Vector3.forward);
            GameObject vat = Gather.Spawn("GP_LeachingVat", new Vector3(450f, 32f, 500f));
            try
            {
                Gather.Use(p, vat);
                Assert.Equal("Needs 10 more Bat Guano, 10 more Water and 4 more Wood", MessageHud.StandInMessages.Last());

                Gather.Give(p, "GP_BatGuano", 10);
                Gather.Give(p, "GP_Water", 10);
                Gather.Use(p, vat);
                Assert.Equal("Added 5 Bat Guano, 5 Water and 0 Wood", MessageHud.StandInMessages.Last()); // a use puts in half a batch
                Gather.Use(p, vat);
                TestGame.Run(2.5f);
                Assert.Contains("Cannot start yet: Needs 4 more Wood", Hover(vat));

                ItemDrop.ItemData wood = Gather.Give(p, "Wood", 4);
                p.UseItem(null, wood, false); // the hotbar's use, on the hovered station
                p.UseItem(null, wood, false);
                TestGame.Run(2.5f);
                Assert.Equal(0, Gather.Count(p, "Wood") + Gather.Count(p, "GP_BatGuano") + Gather.Count(p, "GP_Water"));
                Assert.Contains("Leaching 5 Saltpeter (30 min left)", Hover(vat));
                Assert.True(Part(vat, "cauldron_fire").activeSelf);

                Gather.Skip(ModSettings.VatBaseMinutes.Value - 1f);
                TestGame.Run(2.5f);
                Assert.Contains("Leaching 5 Saltpeter (1 min left)", Hover(vat));
                Gather.Skip(1.1f);
                TestGame.Run(2.5f);
                Assert.Contains("Collect 5 Saltpeter", Hover(vat));
                Assert.False(Part(vat, "cauldron_fire").activeSelf);
                Assert.True(Part(vat, "cauldron_salt").activeSelf);
                Gather.Use(p, vat);
                Assert.Equal(5, Gather.Count(p, "GP_Saltpeter"));
                Assert.Equal("Collected 5 Saltpeter", MessageHud.StandInMessages.Last());
            }
            finally { Gather.Leave(p, vat); }
        }

        [Fact]
        public void Station_SwitchedOffHoldsItsBatch_OnStartsIt_AFullPackLeavesThePile()
        {
            Player p = Gather.Stand(new Vector3(550f, 32f, 397.5f), Vector3.forward);
            GameObject vat = Gather.Spawn("GP_LeachingVat", new Vector3(550f, 32f, 400f));
            try
            {
                ModSettings.EnableSaltpeter.Value = false;
                Gather.Give(p, "GP_BatGuano", 10);
                Gather.Give(p, "GP_Water", 10);
                Gather.Give(p, "Wood", 4);
                Gather.Use(p, vat);
                Gather.Use(p, vat);
                TestGame.Run(4.5f);
                Assert.Contains("Starting", Hover(vat));
                ModSettings.EnableSaltpeter.Value = true;
                TestGame.Run(2.5f);
                Assert.Contains("Leaching 5 Saltpeter", Hover(vat));

                Gather.Skip(ModSettings.VatBaseMinutes.Value + 0.1f);
                TestGame.Run(2.5f);
                Gather.FullPack(p, true);
                MessageHud.StandInMessages.Clear();
                Gather.Use(p, vat);
                Assert.Contains("Your inventory is full", MessageHud.StandInMessages);
                Assert.Contains("Collect 5 Saltpeter", Hover(vat));
                Gather.FullPack(p, false);
                Gather.Use(p, vat);
                Assert.Equal(5, Gather.Count(p, "GP_Saltpeter"));
            }
            finally { ModSettings.EnableSaltpeter.Value = true; Gather.Leave(p, vat); }
        }

        [Fact]
        public void PowderMill_TakesSaltpeterCoalAndSulfur_GrindsTurningItsArm_GivesGunpowder()
        {
            Player p = Gather.Stand(new Vector3(600f, 32f, 497.5f), Vector3.forward);
            GameObject mill = Gather.Spawn("GP_PowderMill", new Vector3(600f, 32f, 500f));
            Transform arm = Part(mill, "mill_arm").transform;
            try
            {
                Gather.Give(p, "GP_Saltpeter", 3);
                Gather.Give(p, "Coal", 1);
                Gather.Give(p, "SulfurStone", 1);
                Gather.Use(p, mill);
                Gather.Use(p, mill);
                Assert.Equal("Added 1 Saltpeter, 0 Charcoal and 0 Sulfur", MessageHud.StandInMessages.Last());
                TestGame.Run(2.5f);
                Assert.Contains("Grinding 5 Gunpowder (10 min left)", Hover(mill));
                Quaternion turned = arm.localRotation;
                TestGame.Run(0.5f);
                Assert.NotEqual(turned, arm.localRotation);

                Gather.Skip(ModSettings.MillBaseMinutes.Value + 0.1f);
                TestGame.Run(2.5f);
                Assert.Contains("Collect 5 Gunpowder", Hover(mill));
                turned = arm.localRotation;
                TestGame.Run(0.5f);
                Assert.Equal(turned, arm.localRotation);
                Gather.Use(p, mill);
                Assert.Equal(5, Gather.Count(p, "GP_Gunpowder"));
                Assert.Equal(0, Gather.Count(p, "GP_Saltpeter") + Gather.Count(p, "Coal") + Gather.Count(p, "SulfurStone"));
            }
            finally { Gather.Leave(p, mill); }
        }

        [Fact]
        public void Extensions_OfDistinctKindsWithinFiveMetres_RaiseTheStep_ABiggerBatchInLessTime()
        {
            Player p = Gather.Stand(new Vector3(450f, 32f, 597.5f), Vector3.forward);
            GameObject vat = Gather.Spawn("GP_LeachingVat", new Vector3(450f, 32f, 600f));
            GameObject[] near =
            {
                Gather.Spawn("GP_LeachBarrel", new Vector3(452.5f, 32f, 600f)), Gather.Spawn("GP_SettlingTank", new Vector3(447.5f, 32f, 600f)),
            };
            GameObject[] notCounted =
            {
                Gather.Spawn("GP_LeachBarrel", new Vector3(450f, 32f, 603f)), Gather.Spawn("GP_MillGrindstone", new Vector3(447.5f, 32f, 603f)),
                Gather.Spawn("GP_BlackMetalBoiler", new Vector3(456.5f, 32f, 600f)),
            };
            try
            {
                TestGame.Run(0.2f);
                Assert.Contains("Upgrades 2/5: up to 30 Bat Guano + 30 Water + 12 Wood -> 15 Saltpeter, 20 min", Hover(vat));
                Gather.Give(p, "GP_BatGuano", 30);
                Gather.Give(p, "GP_Water", 30);
                Gather.Give(p, "Wood", 12);
                Interactable use = vat.GetComponent<Interactable>();
                Assert.True(use.Interact(p, false, false) && use.Interact(p, false, false)); // two puts in one moment
                TestGame.Run(2.5f);
                Assert.Contains("Leaching 15 Saltpeter (20 min left)", Hover(vat));
                Gather.Skip(20.1f);
                TestGame.Run(2.5f);
                Gather.Use(p, vat);
                Assert.Equal(15, Gather.Count(p, "GP_Saltpeter"));

                foreach (GameObject e in near) ZNetScene.instance.Destroy(e);
                TestGame.Run(0.2f);
                Assert.Contains("Upgrades 1/5: up to 20 Bat Guano + 20 Water + 8 Wood -> 10 Saltpeter, 25 min", Hover(vat)); // the second barrel
            }
            finally { Gather.Leave(p, near.Concat(notCounted).Append(vat).ToArray()); }
        }

        [Fact]
        public void HeaterAndOven_BurnWhileTheirOwnStationRuns_AndGoOutAfter()
        {
            Player p = Gather.Stand(new Vector3(450f, 32f, 697.5f), Vector3.forward);
            GameObject vat = Gather.Spawn("GP_LeachingVat", new Vector3(450f, 32f, 700f));
            GameObject heater = Gather.Spawn("GP_FlametalHeater", new Vector3(452.5f, 32f, 700f));
            GameObject mill = Gather.Spawn("GP_PowderMill", new Vector3(450f, 32f, 790f));
            GameObject oven = Gather.Spawn("GP_MillOven", new Vector3(452.5f, 32f, 790f));
            GameObject strayHeater = Gather.Spawn("GP_FlametalHeater", new Vector3(447.5f, 32f, 790f));
            GameObject[] fires = { Part(heater, "fire"), Part(oven, "fire"), Part(strayHeater, "fire") };
            try
            {
                TestGame.Run(1.5f);
                Assert.All(fires, f => Assert.False(f.activeSelf));
                Gather.Give(p, "GP_BatGuano", 10);
                Gather.Give(p, "GP_Water", 10);
                Gather.Give(p, "Wood", 4);
                Gather.Use(p, vat);
                Gather.Use(p, vat);
                Gather.Give(p, "GP_Saltpeter", 3);
                Gather.Give(p, "Coal", 1);
                Gather.Give(p, "SulfurStone", 1);
                Gather.Use(p, mill);
                Gather.Use(p, mill);
                TestGame.Run(3.5f);
                Assert.Equal(new[] { true, true, false }, fires.Select(f => f.activeSelf));
                Assert.True(heater.GetComponentInChildren<Light>().enabled);

                Gather.Skip(ModSettings.VatBaseMinutes.Value + 0.1f);
                TestGame.Run(3.5f);
                Assert.All(fires, f => Assert.False(f.activeSelf));
                Assert.False(heater.GetComponentInChildren<Light>().enabled);
            }
            finally { Gather.Leave(p, vat, heater, mill, oven, strayHeater); }
        }

        /// <summary>Turns the player so that the camera's ray (which the build ghost follows) meets a point.</summary>
        private static void Aim(Player p, Vector3 target)
        {
            GameCamera cam = GameCamera.instance;
            Vector3 dir = (target - p.GetEyePoint()).normalized;
            for (int i = 0; i < 10; i++)
                dir = (target - (p.GetEyePoint() + Vector3.up * cam.m_height - dir * cam.m_distance + Quaternion.LookRotation(dir) * cam.m_offset)).normalized;
            p.StandInLook(dir);
            TestGame.Run(0.1f);
        }

        [Fact]
        public void BuildGhost_ExtensionSnapsToItsOwnStation_OthersDoNot_OnTopOfTheStationItIsRefused()
        {
            Player p = Gather.Stand(new Vector3(700f, 32f, 500f), Vector3.forward);
            GameObject vat = Gather.Spawn("GP_LeachingVat", new Vector3(700f, 32f, 503f));
            bool noCost = p.m_noPlacementCost;
            try
            {
                Gather.Give(p, "Hammer", 1, true);
                TestGame.Run(0.1f);
                Transform side = vat.GetComponentsInChildren<Transform>(true).First(t => t.name == "gp_snap_right");
                Vector3 aimed = side.position + new Vector3(0.35f, 0f, 0.1f);

                Assert.Equal("selected GP_MillGrindstone", TestGame.Lab("GunPowdered.buildSelect GP_MillGrindstone"));
                Aim(p, aimed);
                Assert.True(Vector3.Distance(aimed, p.m_placementGhost.transform.position) < 0.05f, "the mill's grindstone snapped to the vat");

                Assert.Equal("selected GP_LeachBarrel", TestGame.Lab("GunPowdered.buildSelect GP_LeachBarrel"));
                Aim(p, aimed);
                GameObject ghost = p.m_placementGhost;
                Vector3 ghostSide = ghost.GetComponentsInChildren<Transform>(true).First(t => t.name == "gp_snap_left").position;
                Assert.True(Vector3.Distance(side.position, ghostSide) < 0.01f, "the barrel's side " + ghostSide + " meets the vat's " + side.position);
                Assert.Equal(Player.PlacementStatus.Valid, p.m_placementStatus);
                Vector3 at = ghost.transform.position;
                Gather.Press("Attack");
                GameObject built = Gather.Near<Piece>("GP_LeachBarrel", at, 0.01f).Single(b => b.gameObject != p.m_placementGhost).gameObject;

                Bounds box = vat.GetComponentsInChildren<Collider>().First(c => c.enabled).bounds;
                Aim(p, new Vector3(box.center.x, box.max.y, box.center.z));
                Assert.Equal(Player.PlacementStatus.Invalid, p.m_placementStatus);
                Assert.True(p.m_placementGhost.activeSelf && p.m_placementGhost.transform.position.y > 32.5f);
                Gather.Press("Attack");
                Assert.Equal("Invalid placement", MessageHud.StandInMessages.Last());
                Assert.Single(Gather.Near<Piece>("GP_LeachBarrel", vat.transform.position, 5f), b => b.gameObject != p.m_placementGhost);
                ZNetScene.instance.Destroy(built);
            }
            finally { p.m_noPlacementCost = noCost; Gather.Leave(p, vat); }
        }
    }
}
