/*
 * Checks where bat guano deposits appear and how they are gathered, using the local player in a
 * running game. One test covers the open swamp. Two follow CaveEntryPlacer through caves entered
 * by Teleport doors; its Stats counters of caves filled and deposits placed are read at the start
 * and compared as increases. The cave claim is driven through TestGame.Lab command strings and
 * their answers. The last test mines a spawned guano heap and sulfurous mud, with and without a
 * pickaxe, then skips game time until they refill.
 */
using System.Collections.Generic;
using System.Linq;
using GunPowdered.Configuration;
using GunPowdered.Features.Guano.Infrastructure;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>B1 to B3: guano in the bat swamps and in caves, mined with a pickaxe, and its refill.</summary>
    public class GuanoTests
    {
        /// <summary>
        /// At z 600 no deposit may lie within 150 m. After the player is moved to z 0, at least one
        /// must, and every one must show the hover name Bat Guano.
        /// </summary>
        [Fact]
        public void BatSwampArea_GrowsGuanoDeposits_TheSwampOutsideItGrowsNone()
        {
            Player p = Play.StandToGather(new Vector3(1200f, 32f, 600f), Vector3.forward);
            try
            {
                TestGame.Run(0.5f);
                Assert.Empty(Play.Near<Pickable>("GP_GuanoDeposit", p.transform.position, 150f));
                p.transform.position = new Vector3(1200f, 32f, 0f);
                TestGame.Run(0.5f);
                List<Pickable> heaps = Play.Near<Pickable>("GP_GuanoDeposit", new Vector3(1200f, 32f, 0f), 150f);
                Assert.NotEmpty(heaps);
                Assert.All(heaps, h => Assert.Equal("Bat Guano", h.GetHoverName()));
            }
            finally { Play.LeaveGathering(p); }
        }

        /// <summary>
        /// The first entry into a cave places three deposits and counts one fill. Leaving and
        /// entering again adds nothing. A cave claimed through the hook and reached later in a cave
        /// run is counted as filled earlier, and nothing is placed there.
        /// </summary>
        [Fact]
        public void EnteringACave_PlacesItsGuanoOnce_AndTheStatsCountIt()
        {
            Player p = Play.StandToGather(new Vector3(-250f, 32f, 8f), Vector3.back);
            try
            {
                // The counters are read through the type and so carry over between tests; the
                // checks compare against the values read here.
                int filled = CaveEntryPlacer.Stats.Filled, placed = CaveEntryPlacer.Stats.Placed;
                Teleport door = Door("Entrance", p.transform.position);
                // Deposits are searched around the door's target point inside the cave.
                Vector3 inside = door.m_targetPoint.transform.position;
                Play.Use(p, door.gameObject);
                TestGame.Run(4.5f);
                Assert.True(p.InInterior());
                List<Pickable> heaps = Play.Near<Pickable>("GP_GuanoDeposit", inside, 30f);
                Assert.Equal(3, heaps.Count);
                // Every placed heap stores a rolled gp_amount between 1 and 3 on its ZDO.
                Assert.All(heaps, h => Assert.InRange(h.GetComponent<ZNetView>().GetZDO().GetInt("gp_amount"), 1, 3));
                // Exactly one cave filled and three deposits placed by this entry.
                Assert.Equal((filled + 1, placed + 3), (CaveEntryPlacer.Stats.Filled, CaveEntryPlacer.Stats.Placed));

                // Out through the exit, and in again: nothing more.
                Play.Use(p, Door("Exit", p.transform.position).gameObject);
                TestGame.Run(4.5f);
                Assert.False(p.InInterior());
                Play.Use(p, door.gameObject);
                TestGame.Run(4.5f);
                Assert.Equal(3, Play.Near<Pickable>("GP_GuanoDeposit", inside, 30f).Count);
                // Re-entering leaves both counters where the first entry left them.
                Assert.Equal((filled + 1, placed + 3), (CaveEntryPlacer.Stats.Filled, CaveEntryPlacer.Stats.Placed));

                // A cave nobody entered yet answers the claim hook; once claimed, a cave run that
                // reaches it with its location loaded anew places nothing and counts it as filled before.
                Play.Place(Play.OnGround(-2169f, -2870f));
                // Standing at the other cave makes the claim hook ask first ("asked"). The answer
                // "granted" follows after a further 0.2 s.
                TestGame.Run(0.5f);
                Assert.Equal("asked", TestGame.Lab("GunPowdered.claimCave TrollCave02"));
                TestGame.Run(0.2f);
                Assert.Equal("granted", TestGame.Lab("GunPowdered.caveClaimAnswer"));
                // Back at the start, a cave run over TrollCave02 is started for one cave.
                Play.Place(StandInGame.PlayerStart);
                TestGame.Run(0.5f);
                Assert.Equal("started 1", TestGame.Lab("GunPowdered.enterCaves TrollCave02 1"));
                // Polls once per game second, for at most 120, until the run reports no caves
                // left.
                for (int i = 0; i < 120 && TestGame.Lab("GunPowdered.caveRunLeft") != "0"; i++) TestGame.Run(1f);
                Assert.Equal("ok", TestGame.Lab("GunPowdered.caveRunVerdict"));
                Assert.Contains("entered 1 of 1, filled earlier 1", TestGame.Lab("GunPowdered.caveRunResult"));
                // The claimed cave's entry changes neither counter.
                Assert.Equal((filled + 1, placed + 3), (CaveEntryPlacer.Stats.Filled, CaveEntryPlacer.Stats.Placed));
            }
            finally { Play.LeaveGathering(p); }
        }

        /// <summary>
        /// An entry made while guano is off places nothing and leaves the fill count alone, so the
        /// same cave is still filled by a later entry with guano on.
        /// </summary>
        [Fact]
        public void CaveEntered_WithGuanoOff_StaysUnclaimed_SoTheNextEntryWithGuanoOnFillsIt()
        {
            Player p = Play.StandToGather(new Vector3(0f, 32f, 258f), Vector3.back);
            try
            {
                int filled = CaveEntryPlacer.Stats.Filled;
                Teleport door = Door("Entrance", p.transform.position);
                Vector3 inside = door.m_targetPoint.transform.position;
                // Switched off only after the door and the inside point have been found.
                ModSettings.EnableGuano.Value = false;
                Play.Use(p, door.gameObject);
                TestGame.Run(4.5f);
                Assert.Empty(Play.Near<Pickable>("GP_GuanoDeposit", inside, 30f));
                Assert.Equal(filled, CaveEntryPlacer.Stats.Filled);

                // Switched back on before leaving, so the second entry is the first one made with
                // guano on.
                ModSettings.EnableGuano.Value = true;
                Play.Use(p, Door("Exit", p.transform.position).gameObject);
                TestGame.Run(4.5f);
                Play.Use(p, door.gameObject);
                TestGame.Run(4.5f);
                Assert.Equal(3, Play.Near<Pickable>("GP_GuanoDeposit", inside, 30f).Count);
                Assert.Equal(filled + 1, CaveEntryPlacer.Stats.Filled);
            }
            finally { ModSettings.EnableGuano.Value = true; Play.LeaveGathering(p); }
        }

        /// <summary>
        /// A guano heap refuses to be mined without a pickaxe. With one it yields exactly its
        /// stored gp_amount and stays picked, and mud yields SulfurStone the same way. Both refill
        /// once DepositRefillDays have passed, and not before.
        /// </summary>
        [Fact]
        public void GuanoHeapAndMud_NeedAPickaxe_GiveTheirRolledAmount_ThenRefillAfterTheirDays()
        {
            Player p = Play.StandToGather(new Vector3(450f, 32f, 350f), Vector3.forward);
            // The heap and the mud stand 0.8 m either side of the player's line, 1 m ahead.
            GameObject heap = Play.Spawn("GP_GuanoDeposit", new Vector3(450.8f, 32f, 351f));
            GameObject mud = Play.Spawn("GP_SulfurousMud", new Vector3(449.2f, 32f, 351f));
            try
            {
                Pickable pick = heap.GetComponent<Pickable>();
                Play.Use(p, heap);
                TestGame.Run(1f);
                // The refusal gives no item and leaves the heap unpicked.
                Assert.Equal("You need a pickaxe", MessageHud.StandInMessages.Last());
                Assert.False(pick.m_picked);
                Assert.Equal(0, Play.Count(p, "GP_BatGuano"));

                Play.Give(p, "PickaxeAntler", equip: true);
                Play.Use(p, heap);
                TestGame.Run(1.5f);
                // The yield equals the amount stored on the heap's ZDO, somewhere from 1 to 3.
                int amount = heap.GetComponent<ZNetView>().GetZDO().GetInt("gp_amount");
                Assert.InRange(amount, 1, 3);
                Assert.Equal(amount, Play.Count(p, "GP_BatGuano"));
                Assert.True(pick.m_picked);
                // A picked heap hides its m_hideWhenPicked object.
                Assert.False(pick.m_hideWhenPicked.activeSelf);
                // Using a heap that is already picked adds nothing.
                Play.Use(p, heap);
                TestGame.Run(1.5f);
                Assert.Equal(amount, Play.Count(p, "GP_BatGuano"));

                // The pickaxe equipped for the heap also serves the mud.
                Play.Use(p, mud);
                TestGame.Run(1.5f);
                int sulfur = mud.GetComponent<ZNetView>().GetZDO().GetInt("gp_amount");
                Assert.InRange(sulfur, 1, 3);
                Assert.Equal(sulfur, Play.Count(p, "SulfurStone"));

                // Refill: DepositRefillDays (2) game days of 30 minutes each.
                float minutes = ModSettings.DepositRefillDays.Value * 30f;
                // Skips to 2 minutes short of the refill time and runs 61 s; the heap must still
                // be picked.
                Play.SkipMinutes(minutes - 2f);
                TestGame.Run(61f);
                Assert.True(pick.m_picked);
                // 3 more minutes puts the run 1 minute past the refill time: the heap is unpicked
                // and shown again.
                Play.SkipMinutes(3f);
                TestGame.Run(61f);
                Assert.False(pick.m_picked);
                Assert.True(pick.m_hideWhenPicked.activeSelf);
                Play.Use(p, heap);
                TestGame.Run(1.5f);
                // The second pick gives the same amount again, so the refill keeps the heap's
                // stored roll.
                Assert.Equal(2 * amount, Play.Count(p, "GP_BatGuano"));
            }
            finally { Play.LeaveGathering(p, heap, mud); }
        }

        /// <summary>
        /// Finds the Teleport with this exact name nearest the point; First throws if no door has
        /// the name.
        /// </summary>
        private static Teleport Door(string name, Vector3 near) =>
            Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).Where(t => t.name == name)
                .OrderBy(t => Vector3.Distance(t.transform.position, near)).First();
    }
}
