/*
 * Game tests of the Explosives skill and of noise. The first throws grenades and lights dynamite,
 * checking that each use trains Explosives and that the grenade fuse stored in its ZDO, and the
 * dynamite's Fuse, get shorter as the level rises. The second lights a stick, lets it blow and
 * fires a musket, checking which hostile, untamed creatures at which distances become alerted and
 * hunt the player. The skill level and accumulator are set directly and restored in finally, and
 * everything placed is cleared with Play.Leave.
 */
using System.Linq;
using GunPowdered.Features.Dynamite.Infrastructure;
using GunPowdered.Features.Grenades.Infrastructure;
using GunPowdered.Features.Skilling.Infrastructure;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>L1 the gun skills (the Explosives skill here; the musket's and the cannons' tests train
    /// theirs), L2 the noise of fuses, blasts and shots.</summary>
    public class SkillNoiseTests
    {
        /// <summary>
        /// Grenade fuses run from 3 s at level 0 to 1 s at 100; dynamite runs from 5 s to 3 s, so
        /// level 50 is expected to give the halfway value of 4 s.
        /// </summary>
        [Fact]
        public void ThrowingAndLighting_TrainExplosives_AndItsLevelShortensTheFuses()
        {
            Player p = Play.Stand(new Vector3(-750f, 32f, -500f), Vector3.forward);
            Skills.Skill explosives = p.GetSkills().GetSkill(GunSkills.Explosives);
            float level = explosives.m_level, gained = explosives.m_accumulator;
            try
            {
                // Muskets and Cannons must be registered skills even though this test trains only
                // Explosives.
                Assert.NotNull(p.GetSkills().GetSkillDef(GunSkills.Muskets));
                Assert.NotNull(p.GetSkills().GetSkillDef(GunSkills.Cannons));
                // Zeroing both makes the first throw a known case: it must carry a 3 s fuse and
                // lift the level from 0 to exactly 1.
                explosives.m_level = 0f;
                explosives.m_accumulator = 0f;
                // Only messages posted after this count are searched, so older ones cannot pass
                // the check.
                int told = MessageHud.StandInMessages.Count;
                Assert.Equal(3f, Throw(p).GetComponent<ZNetView>().GetZDO().GetFloat(GrenadeFuse.FuseKey, -1f), 3);
                Assert.Equal(1f, explosives.m_level);
                Assert.Contains(MessageHud.StandInMessages.Skip(told), m => m.StartsWith("Skill improved"));

                explosives.m_level = 100f; // a master's grenade bursts a second after it lands
                GrenadeFuse pot = Throw(p);
                Assert.Equal(1f, pot.GetComponent<ZNetView>().GetZDO().GetFloat(GrenadeFuse.FuseKey, -1f), 3);
                // With the 1 s fuse the pot still exists at 0.8 s and is gone by 1.2 s; a
                // destroyed Unity object compares equal to null, which these checks rely on.
                TestGame.Run(0.8f);
                Assert.True(pot != null);
                TestGame.Run(0.4f);
                Assert.True(pot == null);

                explosives.m_level = 50f; // dynamite: 5 s at level 0, 3 s at 100
                p.transform.position += Vector3.right * 20f;
                DynamiteCharge stick = Play.SetDown(p, p.transform.position);
                Play.Light(p, stick);
                Assert.Equal(4f, stick.Fuse, 3);
                // Lighting also trains the skill: either the level rose past 50 or progress built
                // up in the accumulator.
                Assert.True(explosives.m_level > 50f || explosives.m_accumulator > 0f);
                p.transform.position += Vector3.back * 20f;
                // 3.7 s leaves the 4 s fuse burning; 0.4 s more passes it.
                TestGame.Run(3.7f);
                Assert.True(stick != null);
                TestGame.Run(0.4f);
                Assert.True(stick == null);
            }
            finally { explosives.m_level = level; explosives.m_accumulator = gained; Play.Leave(p, "GP_SpikedGrenade"); Play.Leave(p, "GP_Dynamite"); }
        }

        /// <summary>
        /// Greydwarfs stand 10, 40 and 70 m ahead of the stick, a deer 8 m to its side and a tamed
        /// greydwarf 50 m off; lighting alerts only the nearest, the blast reaches 40 m but not 70,
        /// and the deer and the tamed one are never alerted.
        /// </summary>
        [Fact]
        public void FuseBlastAndShot_AlertTheHostileUntamedCreaturesWithinTheirReach_WhichHuntTheCulprit()
        {
            Player p = Play.Stand(new Vector3(-550f, 32f, -560f), Vector3.forward);
            Vector3 at = p.transform.position + Vector3.forward * 1.2f;
            GameObject near = Play.Spawn("Greydwarf", at + new Vector3(0f, 0f, 10f));
            GameObject mid = Play.Spawn("Greydwarf", at + new Vector3(0f, 0f, 40f));
            GameObject far = Play.Spawn("Greydwarf", at + new Vector3(0f, 0f, 70f));
            GameObject deer = Play.Spawn("Deer", at + new Vector3(8f, 0f, 0f));
            GameObject tamed = Play.Spawn("Greydwarf", at + new Vector3(-50f, 0f, 0f)), shotNear = null, shotFar = null;
            try
            {
                tamed.GetComponent<Character>().SetTamed(true);
                // The short run lets the creatures settle, so none starts out alerted before the
                // noise.
                TestGame.Run(0.6f);
                Assert.DoesNotContain(new[] { near, mid, far, deer, tamed }, Alerted);

                DynamiteCharge stick = Play.SetDown(p, at);
                Play.Give(p, "Torch", equip: true);
                // With a torch equipped and the stick hovered, holding Use for two 1/30 s steps
                // lights it.
                p.StandInHover(stick.gameObject);
                ZInput.StandInSetButton("Use", true);
                StandInLoop.Step(1f / 30f);
                StandInLoop.Step(1f / 30f);
                Assert.True(stick.IsLit);
                Assert.True(Alerted(near));
                Assert.Same(p, near.GetComponent<MonsterAI>().GetTargetCreature());
                Assert.DoesNotContain(new[] { mid, far, deer, tamed }, Alerted);

                // Input is released and the hover cleared so Use does not repeat; the player then
                // waits 45 m behind the stick for the fuse plus 0.2 s.
                ZInput.StandInReleaseAll();
                p.StandInHover(null);
                p.transform.position = at + Vector3.back * 45f;
                TestGame.Run(stick.Fuse + 0.2f);
                Assert.True(stick == null);
                Assert.True(Alerted(mid));
                Assert.DoesNotContain(new[] { far, deer, tamed }, Alerted);

                // A musket shot is heard 40 m round. (The two that hunt the player are sent away first.)
                ZNetScene.instance.Destroy(near);
                ZNetScene.instance.Destroy(mid);
                // These stand about 35 m and sqrt(45² + 10²) ≈ 46.1 m from the player, either side
                // of the 40 m shot reach.
                shotNear = Play.Spawn("Greydwarf", p.transform.position + new Vector3(-35f, 0f, 0f));
                shotFar = Play.Spawn("Greydwarf", p.transform.position + new Vector3(-45f, 0f, -10f));
                ItemDrop.ItemData musket = Play.Give(p, "GP_Musket");
                GunPowderedApi.Musket.SetLoaded(musket, 1);
                Assert.True(p.EquipItem(musket));
                // A second after equipping, nothing is alerted, so equipping alone makes no noise.
                TestGame.Run(1f);
                Assert.False(Alerted(shotNear));
                Play.Press("Attack");
                // The shot spends the one loaded round and alerts only the creature inside 40 m.
                Assert.Equal(0, GunPowderedApi.Musket.GetLoaded(musket));
                Assert.True(Alerted(shotNear));
                Assert.False(Alerted(shotFar));
            }
            finally { Play.Leave(p, "GP_Dynamite", near, mid, far, deer, tamed, shotNear, shotFar); Play.Leave(p, "GP_Musket"); }
        }

        private static bool Alerted(GameObject creature) => creature.GetComponent<BaseAI>().IsAlerted();

        /// <summary>Throws a grenade where the arc points and gives back the pot once it lies there.</summary>
        private static GrenadeFuse Throw(Player p)
        {
            Play.Give(p, "GP_SpikedGrenade", equip: true);
            TestGame.Run(0.1f);
            // The landing point the aim arc shows is recorded before the throw, to compare with
            // where the pot comes to rest.
            Vector3 spot = ThrowArcView.LastLanding.Value;
            // Pots already in the scene are listed so the search below finds only the new one.
            var old = Object.FindObjectsByType<GrenadeFuse>(FindObjectsSortMode.None).ToList();
            ZInput.StandInSetButton("Attack", true);
            TestGame.Run(0.1f);
            ZInput.StandInSetButton("Attack", false);
            GrenadeFuse pot = null;
            // Steps up to 90 frames of 1/30 s, three seconds of game, until a new pot appears; if
            // none does, pot stays null and the distance check fails the test.
            for (int i = 0; i < 90 && pot == null; i++)
            {
                StandInLoop.Step(1f / 30f);
                pot = Object.FindObjectsByType<GrenadeFuse>(FindObjectsSortMode.None).FirstOrDefault(g => !old.Contains(g));
            }
            // The pot must lie within 0.5 m of the predicted landing; the message shows both
            // points when it does not.
            Assert.True(Vector3.Distance(spot, pot.transform.position) < 0.5f, pot.transform.position + " vs " + spot);
            return pot;
        }
    }
}
