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
            Player p = Field.Stand(new Vector3(-500f, 32f, -760f), Vector3.forward);
            Skills.Skill bows = p.GetSkills().GetSkill(Skills.SkillType.Bows);
            float level = bows.m_level;
            Vector3 wallAt = p.transform.position + Vector3.forward * 15f;
            GameObject wall = Field.Spawn("woodwall", wallAt);
            GameObject beside = Field.Spawn("Troll", wallAt + new Vector3(1.8f, 0f, -1f));
            GameObject away = Field.Spawn("Troll", wallAt + new Vector3(-5f, 0f, -1f));
            GameObject close = Field.Spawn("Troll", p.transform.position + new Vector3(1.6f, 0f, 3f));
            try
            {
                bows.m_level = 100f; // a steady hand: the arrow goes where the camera looks
                Field.Give(p, "Bow", 1, true);
                Field.Give(p, "GP_ExplosiveArrow", 5, false);
                float[] before = { Field.Health(wall), Field.Health(beside), Field.Health(away), p.GetHealth(), Field.Health(close) };
                Field.Press("Attack");
                TestGame.Run(1f);

                Assert.Equal(4, p.GetInventory().CountItems("Explosive Arrow"));
                Assert.True(Field.Health(wall) < before[0]);
                Assert.True(Field.Health(beside) < before[1]);
                Assert.Equal(before[2], Field.Health(away));
                Assert.Equal(before[4], Field.Health(close));
                Assert.Equal(before[3], p.GetHealth());
                Assert.Equal(32f, Field.Ground(wallAt + new Vector3(0.3f, 0f, -0.2f)), 3);
                Assert.DoesNotContain(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("GP_ExplosiveArrow"));
                Assert.Null(Field.Near<Projectile>("GP_ExplosiveArrow_projectile", wallAt));

                // Shot into the ground some 2 m ahead, the burst hurts the troll by it but spares the shooter.
                p.StandInLook(new Vector3(0f, -1f, 1.2f));
                TestGame.Run(0.7f);
                Field.Press("Attack");
                TestGame.Run(0.5f);
                Assert.Equal(3, p.GetInventory().CountItems("Explosive Arrow"));
                Assert.True(Field.Health(close) < before[4]);
                Assert.Equal(before[3], p.GetHealth());
            }
            finally { bows.m_level = level; Field.Leave(p, "GP_ExplosiveArrow", wall, beside, away, close); }
        }
    }
}
