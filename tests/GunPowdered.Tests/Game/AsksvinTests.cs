/*
 * Plays the Asksvin cannon harness and chest rope in the running game. A spawned Asksvin is tamed
 * and saddled, and the harness is used from the hotbar. Messages, hover texts and nearby drops
 * show the harness going on, being refused, and dropping with the saddle or on death. Two tests
 * drive movement with held buttons and compare the beast's position and heading before and after,
 * once with the player riding and once with him leading by the rope. Saddle, DropsNear and Clear
 * are shared helpers, and Clear undoes inputs, hovering, the beast, drops and leftover items so
 * tests do not see each other's remains.
 */
using System.Linq;
using GunPowdered.Features.MobileCannon.Infrastructure;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>J6 and J8: the cannon harness on an Asksvin, backing it up under a rider, the chest rope.</summary>
    public class AsksvinTests
    {
        [Fact]
        public void Harness_UsedOnATamedSaddledAsksvin_GoesOn_AndDropsWithTheSaddle()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(-200f, 32f, -560f));
            GameObject beast = Play.Spawn("Asksvin", p.transform.position + new Vector3(0f, 0f, 3f));
            try
            {
                // Saddle also tames the beast and hovers it, which the harness needs.
                Saddle(p, beast);
                Play.UseFromHotbar(Play.Give(p, "GP_AsksvinHarness"));
                // Using the harness consumes the item and adds a line to the beast's hover text.
                Assert.Equal("Asksvin wears the cannon harness", Play.LastMessage());
                Assert.Equal(0, p.GetInventory().CountItems("Asksvin Harness"));
                Assert.EndsWith("\nWears a cannon harness", beast.GetComponent<Tameable>().GetHoverText());

                // Shift + E on the beast takes the saddle off; the harness comes off with it.
                ZInput.StandInSetButton("AltPlace", true);
                Play.Press("Use", Play.Frame, Play.Frame);
                // AltPlace is released straight after, so no later Use counts as Shift + E.
                ZInput.StandInSetButton("AltPlace", false);
                Assert.False(beast.GetComponent<Tameable>().HaveSaddle());
                Assert.DoesNotContain("harness", beast.GetComponent<Tameable>().GetHoverText());
                // Exactly one of each lies near the beast: the harness drops alongside the saddle
                // and is neither kept on the beast nor doubled.
                Assert.Equal(1, DropsNear(beast.transform.position, "GP_AsksvinHarness"));
                Assert.Equal(1, DropsNear(beast.transform.position, "SaddleAsksvin"));
            }
            finally
            {
                Clear(p, beast);
            }
        }

        [Fact]
        public void Harness_IsRefusedWithTheRulesReason_AndDropsOnceWhenTheAsksvinDies()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(-150f, 32f, -500f));
            GameObject beast = Play.Spawn("Asksvin", p.transform.position + new Vector3(0f, 0f, 3f));
            GameObject boar = Play.Spawn("Boar", p.transform.position + new Vector3(3f, 0f, 0f));
            ItemDrop.ItemData harness = Play.Give(p, "GP_AsksvinHarness");
            try
            {
                // The boar is hovered first, so the species rule refuses before the saddle rule is
                // reached.
                p.StandInHover(boar);
                Play.UseFromHotbar(harness);
                Assert.Equal("Only an Asksvin can wear the harness", Play.LastMessage());
                // The beast is now tamed but unsaddled, which gives the second refusal, and the
                // harness stays in the inventory.
                beast.GetComponent<Character>().SetTamed(true);
                p.StandInHover(beast);
                Play.UseFromHotbar(harness);
                Assert.Equal("Put a saddle on the Asksvin first", Play.LastMessage());
                Assert.Equal(1, p.GetInventory().CountItems("Asksvin Harness"));
                Assert.DoesNotContain("harness", beast.GetComponent<Tameable>().GetHoverText());

                Saddle(p, beast);
                Play.UseFromHotbar(harness);

                Vector3 at = beast.transform.position;
                // A hit of 5000 blunt kills it outright, and the 0.1 s run lets the death and its
                // drops happen.
                beast.GetComponent<Character>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5000f } });
                TestGame.Run(0.1f);
                Assert.True(beast == null);
                // Exactly one drop, so the death handling does not give the harness twice.
                Assert.Equal(1, DropsNear(at, "GP_AsksvinHarness"));
            }
            finally
            {
                // The boar is destroyed only if it still exists, and Clear handles the beast.
                if (boar != null) ZNetScene.instance.Destroy(boar);
                Clear(p, beast);
            }
        }

        [Fact]
        public void Rider_HoldsBack_TheAsksvinWalksBackwardsFacingForward_AndSteers()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(-100f, 32f, -520f));
            GameObject beast = Play.Spawn("Asksvin", p.transform.position + new Vector3(0f, 0f, 2f));
            try
            {
                Saddle(p, beast);
                // Hovering the saddle child and pressing Use mounts the player.
                p.StandInHover(beast.GetComponentInChildren<Sadle>().gameObject);
                Play.Press("Use", Play.Frame, Play.Frame);
                Assert.True(p.IsRiding());
                Vector3 from = beast.transform.position;
                Play.Hold(2f, "Backward");
                Vector3 moved = beast.transform.position - from;
                // Half its walk speed (1.5 m/s) for two seconds, straight back, still facing ahead, the rider on it.
                Assert.InRange(moved.z, -1.7f, -1.2f);
                // Sideways drift stays under 5 cm and the heading within 1 degree, so it backs
                // without turning. The rider stays within 10 cm of the saddle's attach point.
                Assert.InRange(Mathf.Abs(moved.x), 0f, 0.05f);
                Assert.True(Vector3.Angle(beast.transform.forward, Vector3.forward) < 1f);
                Assert.True(Vector3.Distance(p.transform.position, beast.GetComponentInChildren<Sadle>().m_attachPoint.position) < 0.1f);

                // Back and right: the head swings right while it backs.
                ZInput.StandInSetButton("Right", true);
                Play.Hold(2f, "Backward");
                // SignedAngle about up is positive for a right turn seen from above, so 10 to 60
                // degrees means the head swung right.
                float yaw = Vector3.SignedAngle(Vector3.forward, beast.transform.forward, Vector3.up);
                Assert.InRange(yaw, 10f, 60f);
            }
            finally
            {
                ZInput.StandInSetButton("Right", false);
                // Stops riding control and detaches, so the player is not left mounted for the
                // next test.
                p.StopDoodadControl();
                p.AttachStop();
                Clear(p, beast);
            }
        }

        [Fact]
        public void ChestRope_LeadsTheSaddledAsksvin_BackAndForward_AndIsLetGoFarAway()
        {
            TestGame.Start();
            Player p = Play.Place(new Vector3(-50f, 32f, -520f));
            GameObject beast = Play.Spawn("Asksvin", p.transform.position + new Vector3(0f, 0f, -3f));
            // The rope is a component on a child of the spawned beast.
            AsksvinLeadRope rope = beast.GetComponentInChildren<AsksvinLeadRope>();
            try
            {
                // Without a saddle the rope shows nothing and cannot be taken.
                beast.GetComponent<Character>().SetTamed(true);
                p.StandInHover(rope.gameObject);
                Play.Press("Use", Play.Frame, Play.Frame);
                // Empty hover text and a disabled collider mean the rope can be neither seen nor
                // hovered, so the Use press above did nothing.
                Assert.Equal("", rope.GetHoverText());
                Assert.False(rope.GetComponent<Collider>().enabled);

                // Hover is cleared before and after saddling, so the rope is reached only by
                // aiming.
                p.StandInHover(null);
                Saddle(p, beast);
                p.StandInHover(null);
                // One frame of 1/30 s lets the rope notice the saddle and turn its collider on.
                StandInLoop.Step(1f / 30f);
                Assert.True(rope.GetComponent<Collider>().enabled);
                // Aiming at the rope must make it the hovered object, which needs the collider on.
                Play.Aim(p, rope.transform.position);
                Assert.Same(rope.gameObject, p.GetHoverObject());
                Assert.Equal("Chest rope\n[<color=yellow><b>E</b></color>] Lead (walk back or forward with it)", rope.GetHoverText());
                Play.Press("Use", Play.Frame, Play.Frame);
                // Taking the rope switches its prompt to letting go.
                Assert.EndsWith("] Let go of the chest rope", rope.GetHoverText());

                // The player steps towards it: it backs up by about as much, facing him.
                float z0 = beast.transform.position.z;
                Play.Hold(0.3f, "Forward");
                TestGame.Run(2f);
                float z1 = beast.transform.position.z;
                // It moves 0.6 to 1.3 m along -z, the way the player walked, while still facing
                // +z, toward him.
                Assert.InRange(z1 - z0, -1.3f, -0.6f);
                Assert.True(Vector3.Angle(beast.transform.forward, Vector3.forward) < 1f);

                // He steps back: it walks after him.
                Play.Hold(0.3f, "Backward");
                TestGame.Run(2f);
                // Backing off pulls it 0.4 to 1.3 m along +z after him.
                Assert.InRange(beast.transform.position.z - z1, 0.4f, 1.3f);

                // He walks off: past 6 m the rope is let go and it stays.
                Play.Hold(2f, "Backward");
                // Two seconds of walking back carry the player past 6 m, and the rope's prompt
                // returns to Lead.
                TestGame.Run(0.5f);
                Assert.EndsWith("] Lead (walk back or forward with it)", rope.GetHoverText());
                float z2 = beast.transform.position.z;
                TestGame.Run(1f);
                // Over the next second it moves less than half a metre, so once released it no
                // longer follows.
                Assert.InRange(beast.transform.position.z - z2, -0.5f, 0.5f);
            }
            finally
            {
                Clear(p, beast);
            }
        }

        private static void Clear(Player p, GameObject beast)
        {
            // Held buttons are released first, so nothing pressed in a failed test leaks into the
            // next.
            ZInput.StandInReleaseAll();
            p.StandInHover(null);
            if (beast != null) ZNetScene.instance.Destroy(beast);
            // Removes drops within 20 m, then the harness and saddle items, with 99 as a count
            // larger than any stack handed out.
            Play.ClearDrops(p.transform.position, 20f);
            p.GetInventory().RemoveItem("Asksvin Harness", 99);
            p.GetInventory().RemoveItem("Asksvin saddle", 99);
        }

        private static int DropsNear(Vector3 at, string prefab)
        {
            // The "(" after the prefab name matches a spawned copy's name and keeps a longer
            // prefab name with the same start out of the count. Destroyed drops still in the list
            // compare equal to null and are skipped, and 4 m is the search radius.
            return ItemDrop.s_instances.Count(d => d != null && d.name.StartsWith(prefab + "(") && Vector3.Distance(d.transform.position, at) < 4f);
        }

        private static void Saddle(Player p, GameObject beast)
        {
            // Hover and tame come first, because the saddle used from the hotbar goes on the
            // hovered tamed beast. The asserted message proves it took.
            p.StandInHover(beast);
            beast.GetComponent<Character>().SetTamed(true);
            Play.UseFromHotbar(Play.Give(p, "SaddleAsksvin"));
            Assert.Equal("Asksvin is saddled", Play.LastMessage());
        }
    }
}
