/*
 * Game tests of the two production stations: the leaching vat turns Bat Guano, Water and Wood into
 * Saltpeter, and the powder mill turns Saltpeter, Coal and Sulfur into Gunpowder. Each test stands
 * the player beside a freshly spawned station, feeds it by use or Interact, and reads progress off
 * the hover text, moving game time with Play.SkipMinutes and short TestGame.Run spans that let the
 * station notice. Further tests cover the enable setting, a full pack, extensions that enlarge the
 * batch and shorten it, fires that burn only while their own station runs, and build-ghost
 * snapping. Each test uses its own spot and removes what it made in finally.
 */
using System.Linq;
using GunPowdered.Configuration;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>D1 to D5: the leaching station, the powder mill, their extensions, fires and placement.</summary>
    public class StationTests
    {
        /// <summary>
        /// Reads the station's text through Hoverable, the same text a player sees when looking at
        /// it.
        /// </summary>
        private static string Hover(GameObject station) => station.GetComponent<Hoverable>().GetHoverText();

        /// <summary>
        /// Matches the exact child name with inactive children included, so parts that are switched
        /// off can still be found and checked.
        /// </summary>
        private static GameObject Part(GameObject go, string name) =>
            go.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

        /// <summary>Gives the leaching station's batch (10 Bat Guano, 10 Water, 4 Wood) and puts it in with two uses.</summary>
        private static void FillVat(Player p, GameObject vat)
        {
            Play.Give(p, "GP_BatGuano", 10);
            Play.Give(p, "GP_Water", 10);
            Play.Give(p, "Wood", 4);
            Play.Use(p, vat);
            Play.Use(p, vat);
        }

        /// <summary>Gives the powder mill's batch (3 Saltpeter, 1 Coal, 1 Sulfur) and puts it in with two uses.</summary>
        private static void FillMill(Player p, GameObject mill)
        {
            Play.Give(p, "GP_Saltpeter", 3);
            Play.Give(p, "Coal");
            Play.Give(p, "SulfurStone");
            Play.Use(p, mill);
            Play.Use(p, mill);
        }

        /// <summary>
        /// The empty vat lists every shortfall; with no Wood each use puts in half of the guano and
        /// water (5 of 10), and after two uses the vat waits with its hover naming the 4 Wood still
        /// missing.
        /// </summary>
        [Fact]
        public void LeachingStation_RefusesWhatIsMissing_TakesGuanoWaterAndWood_LeachesItsTime_GivesSaltpeter()
        {
            Player p = Play.StandToGather(new Vector3(450f, 32f, 497.5f), Vector3.forward);
            GameObject vat = Play.Spawn("GP_LeachingVat", new Vector3(450f, 32f, 500f));
            try
            {
                Play.Use(p, vat);
                Assert.Equal("Needs 10 more Bat Guano, 10 more Water and 4 more Wood", MessageHud.StandInMessages.Last());

                Play.Give(p, "GP_BatGuano", 10);
                Play.Give(p, "GP_Water", 10);
                Play.Use(p, vat);
                Assert.Equal("Added 5 Bat Guano, 5 Water and 0 Wood", MessageHud.StandInMessages.Last()); // a use puts in half a batch
                Play.Use(p, vat);
                TestGame.Run(2.5f);
                Assert.Contains("Cannot start yet: Needs 4 more Wood", Hover(vat));

                ItemDrop.ItemData wood = Play.Give(p, "Wood", 4);
                // Using the Wood item, rather than the vat, also feeds the hovered vat; after two
                // uses the player holds none of the three inputs and leaching starts.
                p.UseItem(null, wood, false); // the hotbar's use, on the hovered station
                p.UseItem(null, wood, false);
                TestGame.Run(2.5f);
                Assert.Equal(0, Play.Count(p, "Wood") + Play.Count(p, "GP_BatGuano") + Play.Count(p, "GP_Water"));
                // A base batch leaches 5 Saltpeter in 30 minutes, with cauldron_fire active while
                // it runs.
                Assert.Contains("Leaching 5 Saltpeter (30 min left)", Hover(vat));
                Assert.True(Part(vat, "cauldron_fire").activeSelf);

                // One minute short of VatBaseMinutes leaves "1 min left"; 1.1 more finishes it,
                // the fire goes out, the salt shows and a single use collects all 5.
                Play.SkipMinutes(ModSettings.VatBaseMinutes.Value - 1f);
                TestGame.Run(2.5f);
                Assert.Contains("Leaching 5 Saltpeter (1 min left)", Hover(vat));
                Play.SkipMinutes(1.1f);
                TestGame.Run(2.5f);
                Assert.Contains("Collect 5 Saltpeter", Hover(vat));
                Assert.False(Part(vat, "cauldron_fire").activeSelf);
                Assert.True(Part(vat, "cauldron_salt").activeSelf);
                Play.Use(p, vat);
                Assert.Equal(5, Play.Count(p, "GP_Saltpeter"));
                Assert.Equal("Collected 5 Saltpeter", MessageHud.StandInMessages.Last());
            }
            finally { Play.LeaveGathering(p, vat); }
        }

        /// <summary>
        /// With EnableSaltpeter off, a filled vat stays at "Starting" and keeps its batch; turning
        /// the setting back on starts leaching within a few seconds.
        /// </summary>
        [Fact]
        public void Station_SwitchedOffHoldsItsBatch_OnStartsIt_AFullPackLeavesThePile()
        {
            Player p = Play.StandToGather(new Vector3(550f, 32f, 397.5f), Vector3.forward);
            GameObject vat = Play.Spawn("GP_LeachingVat", new Vector3(550f, 32f, 400f));
            try
            {
                ModSettings.EnableSaltpeter.Value = false;
                FillVat(p, vat);
                TestGame.Run(4.5f);
                Assert.Contains("Starting", Hover(vat));
                ModSettings.EnableSaltpeter.Value = true;
                TestGame.Run(2.5f);
                Assert.Contains("Leaching 5 Saltpeter", Hover(vat));

                Play.SkipMinutes(ModSettings.VatBaseMinutes.Value + 0.1f);
                TestGame.Run(2.5f);
                Play.FullPack(p, true);
                // Cleared so the check below sees only what this use posts.
                MessageHud.StandInMessages.Clear();
                // With the pack full the use fails and the 5 Saltpeter stay in the vat; emptying
                // the pack lets the next use collect them.
                Play.Use(p, vat);
                Assert.Contains("Your inventory is full", MessageHud.StandInMessages);
                Assert.Contains("Collect 5 Saltpeter", Hover(vat));
                Play.FullPack(p, false);
                Play.Use(p, vat);
                Assert.Equal(5, Play.Count(p, "GP_Saltpeter"));
            }
            finally { ModSettings.EnableSaltpeter.Value = true; Play.LeaveGathering(p, vat); }
        }

        [Fact]
        public void PowderMill_TakesSaltpeterCoalAndSulfur_GrindsTurningItsArm_GivesGunpowder()
        {
            Player p = Play.StandToGather(new Vector3(600f, 32f, 497.5f), Vector3.forward);
            GameObject mill = Play.Spawn("GP_PowderMill", new Vector3(600f, 32f, 500f));
            Transform arm = Part(mill, "mill_arm").transform;
            try
            {
                FillMill(p, mill);
                // This is the second use's message: it added 1 Saltpeter and nothing else, so the
                // first use put in 2 Saltpeter, 1 Coal and 1 Sulfur of the 3/1/1 batch.
                Assert.Equal("Added 1 Saltpeter, 0 Charcoal and 0 Sulfur", MessageHud.StandInMessages.Last());
                TestGame.Run(2.5f);
                Assert.Contains("Grinding 5 Gunpowder (10 min left)", Hover(mill));
                // The arm's rotation is sampled half a second apart: it must change while grinding
                // and stay still once the batch is done.
                Quaternion turned = arm.localRotation;
                TestGame.Run(0.5f);
                Assert.NotEqual(turned, arm.localRotation);

                Play.SkipMinutes(ModSettings.MillBaseMinutes.Value + 0.1f);
                TestGame.Run(2.5f);
                Assert.Contains("Collect 5 Gunpowder", Hover(mill));
                turned = arm.localRotation;
                TestGame.Run(0.5f);
                Assert.Equal(turned, arm.localRotation);
                Play.Use(p, mill);
                Assert.Equal(5, Play.Count(p, "GP_Gunpowder"));
                // The whole 3/1/1 input is used up for 5 Gunpowder.
                Assert.Equal(0, Play.Count(p, "GP_Saltpeter") + Play.Count(p, "Coal") + Play.Count(p, "SulfurStone"));
            }
            finally { Play.LeaveGathering(p, mill); }
        }

        /// <summary>
        /// Near extensions of distinct kinds raise the step: the barrel and the settling tank, each
        /// 2.5 m from the vat, count; a second barrel 3 m away, the mill's grindstone and the
        /// boiler 6.5 m off do not.
        /// </summary>
        [Fact]
        public void Extensions_OfDistinctKindsWithinFiveMetres_RaiseTheStep_ABiggerBatchInLessTime()
        {
            Player p = Play.StandToGather(new Vector3(450f, 32f, 597.5f), Vector3.forward);
            GameObject vat = Play.Spawn("GP_LeachingVat", new Vector3(450f, 32f, 600f));
            GameObject[] near =
            {
                Play.Spawn("GP_LeachBarrel", new Vector3(452.5f, 32f, 600f)), Play.Spawn("GP_SettlingTank", new Vector3(447.5f, 32f, 600f)),
            };
            GameObject[] notCounted =
            {
                Play.Spawn("GP_LeachBarrel", new Vector3(450f, 32f, 603f)), Play.Spawn("GP_MillGrindstone", new Vector3(447.5f, 32f, 603f)),
                Play.Spawn("GP_BlackMetalBoiler", new Vector3(456.5f, 32f, 600f)),
            };
            try
            {
                TestGame.Run(0.2f);
                // Each step adds one base batch and takes 5 minutes off: none is 10/10/4 for 5 in
                // 30 min, one step 20/20/8 for 10 in 25 min, two steps 30/30/12 for 15 in 20 min.
                Assert.Contains("Upgrades 2/5: up to 30 Bat Guano + 30 Water + 12 Wood -> 15 Saltpeter, 20 min", Hover(vat));
                Play.Give(p, "GP_BatGuano", 30);
                Play.Give(p, "GP_Water", 30);
                Play.Give(p, "Wood", 12);
                Interactable use = vat.GetComponent<Interactable>();
                // Two Interact calls in the same moment both take effect and together put in the
                // whole enlarged batch.
                Assert.True(use.Interact(p, false, false) && use.Interact(p, false, false)); // two puts in one moment
                TestGame.Run(2.5f);
                Assert.Contains("Leaching 15 Saltpeter (20 min left)", Hover(vat));
                Play.SkipMinutes(20.1f);
                TestGame.Run(2.5f);
                Play.Use(p, vat);
                Assert.Equal(15, Play.Count(p, "GP_Saltpeter"));

                // Once the near barrel and tank are gone, the other barrel 3 m off is counted
                // instead, giving 1/5.
                foreach (GameObject e in near) ZNetScene.instance.Destroy(e);
                TestGame.Run(0.2f);
                Assert.Contains("Upgrades 1/5: up to 20 Bat Guano + 20 Water + 8 Wood -> 10 Saltpeter, 25 min", Hover(vat)); // the second barrel
            }
            finally { Play.LeaveGathering(p, near.Concat(notCounted).Append(vat).ToArray()); }
        }

        /// <summary>
        /// The Flametal heater by the vat and the oven by the mill burn only while their own
        /// station runs; a heater beside the mill stays dark, and all fires and the heater's light
        /// go out once both batches end.
        /// </summary>
        [Fact]
        public void HeaterAndOven_BurnWhileTheirOwnStationRuns_AndGoOutAfter()
        {
            Player p = Play.StandToGather(new Vector3(450f, 32f, 697.5f), Vector3.forward);
            GameObject vat = Play.Spawn("GP_LeachingVat", new Vector3(450f, 32f, 700f));
            GameObject heater = Play.Spawn("GP_FlametalHeater", new Vector3(452.5f, 32f, 700f));
            GameObject mill = Play.Spawn("GP_PowderMill", new Vector3(450f, 32f, 790f));
            GameObject oven = Play.Spawn("GP_MillOven", new Vector3(452.5f, 32f, 790f));
            GameObject strayHeater = Play.Spawn("GP_FlametalHeater", new Vector3(447.5f, 32f, 790f));
            GameObject[] fires = { Part(heater, "fire"), Part(oven, "fire"), Part(strayHeater, "fire") };
            try
            {
                // Before any batch no fire burns.
                TestGame.Run(1.5f);
                Assert.All(fires, f => Assert.False(f.activeSelf));
                FillVat(p, vat);
                FillMill(p, mill);
                TestGame.Run(3.5f);
                Assert.Equal(new[] { true, true, false }, fires.Select(f => f.activeSelf));
                Assert.True(heater.GetComponentInChildren<Light>().enabled);

                // Skipping the vat's time also covers the mill's shorter 10-minute batch, so both
                // stations finish.
                Play.SkipMinutes(ModSettings.VatBaseMinutes.Value + 0.1f);
                TestGame.Run(3.5f);
                Assert.All(fires, f => Assert.False(f.activeSelf));
                Assert.False(heater.GetComponentInChildren<Light>().enabled);
            }
            finally { Play.LeaveGathering(p, vat, heater, mill, oven, strayHeater); }
        }

        /// <summary>
        /// Aimed near the vat's right snap point, a grindstone ghost stays where aimed, while a
        /// leach barrel snaps so its left snap point meets the vat's right one and can be built;
        /// aiming on top of the vat marks the ghost Invalid and placing is refused.
        /// </summary>
        [Fact]
        public void BuildGhost_ExtensionSnapsToItsOwnStation_OthersDoNot_OnTopOfTheStationItIsRefused()
        {
            Player p = Play.StandToGather(new Vector3(700f, 32f, 500f), Vector3.forward);
            GameObject vat = Play.Spawn("GP_LeachingVat", new Vector3(700f, 32f, 503f));
            bool noCost = p.m_noPlacementCost;
            try
            {
                Play.Give(p, "Hammer", equip: true);
                TestGame.Run(0.1f);
                Transform side = vat.GetComponentsInChildren<Transform>(true).First(t => t.name == "gp_snap_right");
                // The aim sits 0.35 m out and 0.1 m forward of the vat's right snap point, near
                // enough for the barrel to snap.
                Vector3 aimed = side.position + new Vector3(0.35f, 0f, 0.1f);

                Assert.Equal("selected GP_MillGrindstone", TestGame.Lab("GunPowdered.buildSelect GP_MillGrindstone"));
                Play.Aim(p, aimed, rounds: 10);
                Assert.True(Vector3.Distance(aimed, p.m_placementGhost.transform.position) < 0.05f, "the mill's grindstone snapped to the vat");

                Assert.Equal("selected GP_LeachBarrel", TestGame.Lab("GunPowdered.buildSelect GP_LeachBarrel"));
                Play.Aim(p, aimed, rounds: 10);
                GameObject ghost = p.m_placementGhost;
                Vector3 ghostSide = ghost.GetComponentsInChildren<Transform>(true).First(t => t.name == "gp_snap_left").position;
                Assert.True(Vector3.Distance(side.position, ghostSide) < 0.01f, "the barrel's side " + ghostSide + " meets the vat's " + side.position);
                Assert.Equal(Player.PlacementStatus.Valid, p.m_placementStatus);
                Vector3 at = ghost.transform.position;
                // Attack builds at the ghost; the built barrel is the piece at that spot that is
                // not the ghost itself.
                Play.Press("Attack", Play.Frame, 0.1f);
                GameObject built = Play.Near<Piece>("GP_LeachBarrel", at, 0.01f).Single(b => b.gameObject != p.m_placementGhost).gameObject;

                // The first enabled collider's bounds give the top centre of the vat to aim at.
                Bounds box = vat.GetComponentsInChildren<Collider>().First(c => c.enabled).bounds;
                Play.Aim(p, new Vector3(box.center.x, box.max.y, box.center.z), rounds: 10);
                Assert.Equal(Player.PlacementStatus.Invalid, p.m_placementStatus);
                Assert.True(p.m_placementGhost.activeSelf && p.m_placementGhost.transform.position.y > 32.5f);
                Play.Press("Attack", Play.Frame, 0.1f);
                Assert.Equal("Invalid placement", MessageHud.StandInMessages.Last());
                // Still only the one built barrel within 5 m, so the refused press built nothing.
                Assert.Single(Play.Near<Piece>("GP_LeachBarrel", vat.transform.position, 5f), b => b.gameObject != p.m_placementGhost);
                // Removed here because LeaveGathering is given only the vat.
                ZNetScene.instance.Destroy(built);
            }
            finally { p.m_noPlacementCost = noCost; Play.LeaveGathering(p, vat); }
        }
    }
}
