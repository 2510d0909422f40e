/*
 * Drives the spiked grenade through the player's own input in a running game, then checks what the
 * world shows afterwards. Each test stands the local player at its own spot and gives grenades
 * with Play.Give. Time advances through TestGame.Run, or through single StandInLoop.Step frames
 * where a moment has to be caught. Results are read from ThrowArcView's static preview fields,
 * from projectiles and GrenadeFuse objects found near a point, and from the inventory count. The
 * aimed throw recomputes the expected launch with LaunchSolver.Solve and compares it to the live
 * projectile. Every finally block hands cleanup to Play.Leave, whether the assertions passed or
 * not.
 */
using System.Linq;
using GunPowdered.Configuration;
using GunPowdered.Features.Grenades.Domain;
using GunPowdered.Features.Grenades.Infrastructure;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>F1 to F3: the spiked grenade held, aimed, thrown, its arc preview, its fuse and burst.</summary>
    public class GrenadeTests
    {
        /// <summary>
        /// Holding Attack only starts the aim. While it is held, look input moves the target spot
        /// instead of the view, and nothing leaves the hand until the button is released.
        /// </summary>
        [Fact]
        public void HeldAimedAndReleased_TheGrenadeFliesTheSolvedArcOntoTheSpot_AndOneIsUsed()
        {
            Player p = Play.Stand(new Vector3(-400f, 32f, -700f), Vector3.forward);
            try
            {
                Play.Give(p, "GP_SpikedGrenade", 3, equip: true);
                TestGame.Run(0.2f);
                // The preview's landing point before aiming is the baseline that the expected
                // aimed spot is derived from.
                Vector3 ring = ThrowArcView.LastLanding.Value;
                Vector3 look = p.GetLookDir();
                ZInput.StandInSetButton("Attack", true);
                TestGame.Run(0.2f);
                ZInput.StandInSetLook(new Vector2(10f, 6f)); // mouse right and up: 10 degrees right, 6 x 0.5 m farther
                TestGame.Run(0.3f);
                // The look direction read before the press is unchanged after the look input, so
                // the input went to the aim and not to the camera.
                Assert.Equal(look, p.GetLookDir());
                Assert.Null(Play.Nearest<Projectile>("GP_SpikedGrenade_projectile", p.transform.position));
                Assert.Equal(3, p.GetInventory().CountItems("Spiked Grenade"));

                ZInput.StandInSetButton("Attack", false);
                Projectile flight = null;
                // Expected spot: take the flat distance from the player to the first landing, add
                // 3 m, and turn that distance 10 degrees right of +z around the vertical. Example:
                // a ring 12 m ahead gives a spot 15 m out at the player's own height, since only x
                // and z enter the distance.
                Vector3 flat = ring - p.transform.position;
                Vector3 spot = p.transform.position + Quaternion.AngleAxis(10f, Vector3.up) * Vector3.forward * (new Vector2(flat.x, flat.z).magnitude + 3f);
                // Steps at most five frames of 1/30 s and stops as soon as the projectile exists,
                // so its position is read from the first frames of flight.
                for (int i = 0; i < 5 && flight == null; i++) { StandInLoop.Step(1f / 30f); flight = Play.Nearest<Projectile>("GP_SpikedGrenade_projectile", p.transform.position); }
                Vector3 from = flight.transform.position;
                // The solver starts from the projectile's position, not the player's, and uses the
                // configured speed and gravity with the fixed step, so its direction can be set
                // against the live velocity.
                LaunchSolution arc = LaunchSolver.Solve(new ArcVector(from.x, from.y, from.z), new ArcVector(spot.x, spot.y, spot.z),
                    ModSettings.GrenadeSpeed.Value, ModSettings.GrenadeGravity.Value, Time.fixedDeltaTime);
                Assert.True(arc.Reachable);
                // Speed must match to three decimals. The direction must match to within 1e-3 as a
                // unit-vector distance.
                Assert.Equal(ModSettings.GrenadeSpeed.Value, flight.m_vel.magnitude, 3);
                Assert.True(Vector3.Distance(new Vector3(arc.Direction.X, arc.Direction.Y, arc.Direction.Z), flight.m_vel.normalized) < 1e-3f);
                // Exactly one grenade is used, and only at release.
                Assert.Equal(2, p.GetInventory().CountItems("Spiked Grenade"));

                TestGame.Run(2f);
                // After 2 s of flight and settling, the landed grenade object must lie within 0.3
                // m of the aimed spot.
                GrenadeFuse pot = Play.Nearest<GrenadeFuse>("GP_SpikedGrenade_landed", spot);
                Assert.True(Vector3.Distance(spot, pot.transform.position) < 0.3f, "landed at " + pot.transform.position + ", aimed at " + spot);
            }
            finally { Play.Leave(p, "GP_SpikedGrenade"); }
        }

        /// <summary>
        /// Block pressed and released while Attack is still held cancels the aim, and the later
        /// release throws nothing. With EnableGrenades off, pressing Attack throws at once without
        /// entering the aim.
        /// </summary>
        [Fact]
        public void RightButtonWhileAiming_CancelsWithNothingThrown_AndWithTheFeatureOffTheGameThrowsAtOnce()
        {
            Player p = Play.Stand(new Vector3(-400f, 32f, -660f), Vector3.forward);
            // The log length is taken before anything happens, so the log assertion searches only
            // the lines written during this test.
            int mark = TestGame.Log.Count;
            try
            {
                Play.Give(p, "GP_SpikedGrenade", 2, equip: true);
                ZInput.StandInSetButton("Attack", true);
                TestGame.Run(0.2f);
                ZInput.StandInSetButton("Block", true);
                TestGame.Run(0.2f);
                ZInput.StandInSetButton("Block", false);
                TestGame.Run(0.2f);
                Assert.False(GrenadeAim.Aiming);
                ZInput.StandInSetButton("Attack", false);
                TestGame.Run(0.5f);
                Assert.Equal(2, p.GetInventory().CountItems("Spiked Grenade"));
                Assert.Null(Play.Nearest<Projectile>("GP_SpikedGrenade_projectile", p.transform.position));
                // No attack may be left running after the cancel.
                Assert.Null(p.m_currentAttack);
                Assert.Contains(TestGame.Log.Skip(mark), l => l.Contains("GrenadeAim: cancelled with the right button, nothing thrown"));

                // A grenade of the feature that is switched off is thrown as the game throws it: no aim.
                ModSettings.EnableGrenades.Value = false;
                ZInput.StandInSetButton("Attack", true);
                TestGame.Run(0.1f);
                Assert.False(GrenadeAim.Aiming);
                // The press alone uses a grenade, 2 down to 1 within 0.1 s, with no release and no
                // aim state.
                Assert.Equal(1, p.GetInventory().CountItems("Spiked Grenade"));
                TestGame.Run(4.5f); // it lands short (no aim) and bursts
            }
            finally { ModSettings.EnableGrenades.Value = true; Play.Leave(p, "GP_SpikedGrenade"); }
        }

        /// <summary>
        /// The preview appears only while a grenade is equipped. It draws a path and a ring of the
        /// blast radius around the landing, recolours the ring when the thrower stands inside the
        /// blast, and clears the landing when the grenade is put away.
        /// </summary>
        [Fact]
        public void ArcPreview_ShowsThePathAndTheBlastRingWhileHeld_RedAroundTheThrower_GoneWhenPutAway()
        {
            Player p = Play.Stand(new Vector3(-400f, 32f, -620f), Vector3.forward);
            // Single fails the test unless exactly one ThrowArcView exists in the scene.
            var view = Object.FindObjectsByType<ThrowArcView>(FindObjectsSortMode.None).Single();
            LineRenderer line = view.transform.Find("GP_ArcLine").GetComponent<LineRenderer>();
            LineRenderer ring = view.transform.Find("GP_ArcRing").GetComponent<LineRenderer>();
            try
            {
                TestGame.Run(0.1f);
                // With nothing equipped, both renderers must be off.
                Assert.False(line.enabled || ring.enabled);
                ItemDrop.ItemData grenade = Play.Give(p, "GP_SpikedGrenade", equip: true);
                TestGame.Run(0.1f);
                Vector3 landing = ThrowArcView.LastLanding.Value;
                Assert.True(line.enabled && ring.enabled);
                Assert.True(line.positionCount > 10);
                // The path must end on the landing point. It must start more than 1 m above the
                // ground at 32 and land over 5 m ahead.
                Assert.True(Vector3.Distance(line.GetPosition(line.positionCount - 1), landing) < 0.01f);
                Assert.True(line.GetPosition(0).y > 33f && landing.z - p.transform.position.z > 5f);
                Assert.Equal(48, ring.positionCount);
                // Three sampled ring points each lie GrenadeRadius from the landing when measured
                // flat, and 0.08 above it.
                foreach (int i in new[] { 0, 12, 30 })
                {
                    Vector3 r = ring.GetPosition(i) - landing;
                    Assert.Equal(ModSettings.GrenadeRadius.Value, new Vector2(r.x, r.z).magnitude, 3);
                    Assert.Equal(0.08f, r.y, 3);
                }
                // The ring colour while the landing is far from the player, kept for comparison.
                Color safe = ring.startColor;

                ZInput.StandInSetButton("Attack", true); // aim, and pull the spot in to the nearest
                TestGame.Run(0.1f);
                // Looking down 40 units pulls the spot onto the thrower, which sets LastInBlast
                // and turns the ring colour to one with green below 0.3.
                ZInput.StandInSetLook(new Vector2(0f, -40f));
                TestGame.Run(0.2f);
                Assert.True(ThrowArcView.LastInBlast);
                Assert.NotEqual(safe, ring.startColor);
                Assert.True(ring.startColor.g < 0.3f);
                // Block cancels the aim before the input is released, so the test ends with
                // nothing thrown.
                ZInput.StandInSetButton("Block", true);
                TestGame.Run(0.1f);
                ZInput.StandInReleaseAll();

                // Unequipping hides both renderers and resets LastLanding to null.
                p.UnequipItem(grenade);
                TestGame.Run(0.1f);
                Assert.False(line.enabled || ring.enabled);
                Assert.Null(ThrowArcView.LastLanding);
            }
            finally { Play.Leave(p, "GP_SpikedGrenade"); }
        }

        /// <summary>
        /// A grenade aimed 10 m out lands and stores its fuse time and lit time on its ZDO. Up to
        /// 0.4 s before the fuse ends nothing is hurt. Just after, it bursts: it damages the nearby
        /// troll, the wall and the rock, leaves the troll 8 m away untouched, and lowers the ground
        /// only under itself.
        /// </summary>
        [Fact]
        public void LandedGrenade_BurnsItsFuse_ThenBurstsHurtingCreaturesPiecesAndRock_AndDigsAHole()
        {
            Player p = Play.Stand(new Vector3(-400f, 32f, -580f), Vector3.forward);
            // Around the spot: a troll 2 m east, a wood wall 2.2 m west, a copper rock 2.4 m
            // north, and a second troll 8 m north.
            Vector3 spot = p.transform.position + Vector3.forward * 10f;
            GameObject troll = Play.Spawn("Troll", spot + new Vector3(2f, 0f, 0f));
            GameObject wall = Play.Spawn("woodwall", spot + new Vector3(-2.2f, 0f, 0f));
            GameObject rock = Play.Spawn("rock4_copper", spot + new Vector3(0f, 0f, 2.4f));
            GameObject far = Play.Spawn("Troll", spot + new Vector3(0f, 0f, 8f));
            try
            {
                Play.Give(p, "GP_SpikedGrenade", equip: true);
                TestGame.Run(0.2f);
                Vector3 ring = ThrowArcView.LastLanding.Value;
                ZInput.StandInSetButton("Attack", true);
                TestGame.Run(0.1f);
                // Look units needed to move the spot from the ring to 10 m: the gap in metres
                // divided by metres per unit. Example: a ring 12 m ahead at 0.5 m per unit gives
                // -4, pulling the spot in by 2 m.
                ZInput.StandInSetLook(new Vector2(0f, (10f - (ring.z - p.transform.position.z)) / ModSettings.GrenadeAimMetersPerUnit.Value));
                TestGame.Run(0.1f);
                ZInput.StandInSetButton("Attack", false);
                GrenadeFuse pot = null;
                // At most 90 frames of 1/30 s, three seconds in all, stopping once the landed
                // grenade exists near the spot.
                for (int i = 0; i < 90 && pot == null; i++) { StandInLoop.Step(1f / 30f); pot = Play.Nearest<GrenadeFuse>("GP_SpikedGrenade_landed", spot); }
                Assert.True(Vector3.Distance(spot, pot.transform.position) < 0.3f);
                ZDO zdo = pot.GetComponent<ZNetView>().GetZDO();
                // -1 is the default for an absent fuse key, and it falls outside the 1 to 3 s
                // range the fuse must lie in.
                float fuse = zdo.GetFloat(GrenadeFuse.FuseKey, -1f);
                Assert.InRange(fuse, 1f, 3f);
                // The lit time must be present: the -1 default would fail the check.
                Assert.True(zdo.GetLong(GrenadeFuse.LitKey, -1L) >= 0L);
                float[] before = { Play.Health(troll), Play.Health(wall), Play.Health(far) };
                // Runs to 0.4 s before the fuse ends. The grenade must still exist and every
                // health value must be unchanged.
                TestGame.Run(fuse - 0.4f);
                Assert.True(pot != null);
                Assert.Equal(before, new[] { Play.Health(troll), Play.Health(wall), Play.Health(far) });

                // 0.6 s more puts the run 0.2 s past the fuse. Comparing with == null relies on
                // Unity reporting destroyed objects as null.
                TestGame.Run(0.6f);
                Assert.True(pot == null);
                Assert.True(Play.Health(troll) < before[0]);
                Assert.True(Play.Health(wall) < before[1]);
                Assert.Equal(before[2], Play.Health(far));
                // Each of the rock's four Health0 to Health3 values, read with 40 as the default,
                // must have dropped by exactly GrenadePickaxe.
                Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(40f - ModSettings.GrenadePickaxe.Value, rock.GetComponent<ZNetView>().GetZDO().GetFloat("Health" + i, 40f)));
                // Ground under the spot sinks from 32 to between 30 and 31, while 4 m toward the
                // player it stays at 32.
                Assert.InRange(Play.Ground(spot), 30f, 31f);
                Assert.Equal(32f, Play.Ground(spot + new Vector3(0f, 0f, -4f)), 2);
            }
            finally { Play.Leave(p, "GP_SpikedGrenade", troll, wall, rock, far); }
        }
    }
}
