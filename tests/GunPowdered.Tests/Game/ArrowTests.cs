/*
 * Fires one explosive arrow from a bow at a wall with trolls placed near and far. It then fires
 * one into the ground just ahead, beside another troll. Health, inventory counts and ground height
 * show whom each burst hurts. The shooter's bow skill is raised for a steady aim and is put back,
 * with every spawned object, in the finally block.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>H1: an explosive arrow shot from a bow bursts where it hits.</summary>
    public class ArrowTests
    {
        [Fact]
        public void ExplosiveArrowFromABow_BurstsWhereItHits_HurtingWhatIsAround_ButNotTheShooterOrTheGround()
        {
            // The player stands at height 32 facing +z, so the wall, 15 m ahead, and the trolls
            // sit at known offsets.
            Player p = Play.Stand(new Vector3(-500f, 32f, -760f), Vector3.forward);
            Skills.Skill bows = p.GetSkills().GetSkill(Skills.SkillType.Bows);
            float level = bows.m_level;
            Vector3 wallAt = p.transform.position + Vector3.forward * 15f;
            GameObject wall = Play.Spawn("woodwall", wallAt);
            // The troll 1.8 m from the wall must be hurt and the one 5 m away must not. The close
            // troll, 1.6 m aside and 3 m ahead of the shooter, must be untouched by the first
            // shot.
            GameObject beside = Play.Spawn("Troll", wallAt + new Vector3(1.8f, 0f, -1f));
            GameObject away = Play.Spawn("Troll", wallAt + new Vector3(-5f, 0f, -1f));
            GameObject close = Play.Spawn("Troll", p.transform.position + new Vector3(1.6f, 0f, 3f));
            try
            {
                bows.m_level = 100f; // a steady hand: the arrow goes where the camera looks
                Play.Give(p, "Bow", equip: true);
                Play.Give(p, "GP_ExplosiveArrow", 5);
                // Health is read in the order wall, near troll, far troll, player, close troll,
                // which gives the indices used below.
                float[] before = { Play.Health(wall), Play.Health(beside), Play.Health(away), p.GetHealth(), Play.Health(close) };
                Play.Press("Attack");
                TestGame.Run(1f);

                // One of the five arrows is spent.
                Assert.Equal(4, p.GetInventory().CountItems("Explosive Arrow"));
                Assert.True(Play.Health(wall) < before[0]);
                Assert.True(Play.Health(beside) < before[1]);
                Assert.Equal(before[2], Play.Health(away));
                Assert.Equal(before[4], Play.Health(close));
                Assert.Equal(before[3], p.GetHealth());
                // The ground beside the wall still reads 32 to three decimals, so the arrow's
                // burst does not dig.
                Assert.Equal(32f, Play.Ground(wallAt + new Vector3(0.3f, 0f, -0.2f)), 3);
                // Neither a pickable arrow nor its projectile remains after the hit.
                Assert.DoesNotContain(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("GP_ExplosiveArrow"));
                Assert.Null(Play.Nearest<Projectile>("GP_ExplosiveArrow_projectile", wallAt));

                // Shot into the ground some 2 m ahead, the burst hurts the troll by it but spares the shooter.
                p.StandInLook(new Vector3(0f, -1f, 1.2f));
                TestGame.Run(0.7f);
                Play.Press("Attack");
                TestGame.Run(0.5f);
                // The second arrow is spent, leaving three.
                Assert.Equal(3, p.GetInventory().CountItems("Explosive Arrow"));
                // The burst now reaches the troll 3 m ahead, while the player's health stays
                // exactly as before.
                Assert.True(Play.Health(close) < before[4]);
                Assert.Equal(before[3], p.GetHealth());
            }
            finally { bows.m_level = level; Play.Leave(p, "GP_ExplosiveArrow", wall, beside, away, close); }
        }
    }
}
