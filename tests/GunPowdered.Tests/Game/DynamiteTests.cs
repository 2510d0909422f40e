/*
 * Drives dynamite sticks and the Deep North pack in the running game: placing them with the attack
 * button, lighting them with a torch in hand, and letting the fuse burn while the player stands
 * clear. The checks read charges found in the scene, inventory counts, on-screen messages and
 * hover text, and the shared DynamiteCharge.Blasts counter. They also compare creature and piece
 * health and ground height before and after. Blast tests step the loop frame by frame until the
 * counter moves, so no check rests on the exact fuse length. Outcrop builds a 216-piece mine rock,
 * RemoveCharges and Play.Leave clear up, and Seconds reads a countdown number out of a text.
 */
using System.Linq;
using GunPowdered.Configuration;
using GunPowdered.Features.Dynamite.Infrastructure;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>G1 to G4: dynamite and the Deep North pack set down, lit, blown; the blast on a big outcrop.</summary>
    public class DynamiteTests
    {
        [Fact]
        public void Attack_SetsTheStickDownAhead_TheRightButtonDoesNothing_AndOffAnEdgeItIsRefused()
        {
            // The player stands at height 32 facing +z, so a stick set down lands 1.2 m ahead at z
            // -758.8.
            Player p = Play.Stand(new Vector3(-350f, 32f, -760f), Vector3.forward);
            GameObject forge = Play.Spawn("blackforge", new Vector3(-340f, 32f, -760f));
            try
            {
                Play.Give(p, "GP_Dynamite", 2, equip: true);
                // The secondary button neither sets a charge down nor starts an attack.
                Play.Press("SecondaryAttack");
                Assert.Null(Play.Nearest<DynamiteCharge>("GP_DynamiteStick", p.transform.position));
                Assert.Null(p.m_currentAttack);

                Play.Press("Attack");
                DynamiteCharge stick = Play.Nearest<DynamiteCharge>("GP_DynamiteStick", p.transform.position);
                Assert.True(Vector3.Distance(new Vector3(-350f, 32f, -758.8f), stick.transform.position) < 0.01f);
                // Two sticks were given and one is set down.
                Assert.Equal(1, p.GetInventory().CountItems("Dynamite"));
                // Setting a stick down plays an emote that ends within 1.2 s.
                Assert.True(p.InEmote());
                TestGame.Run(1.2f);
                Assert.False(p.InEmote());

                // On the black forge's roof, facing off its edge: no ground within reach ahead.
                int told = MessageHud.StandInMessages.Count;
                // The player is put on the forge roof at height 34. The short run lets him settle,
                // and the height check proves he stayed on top.
                p.transform.position = new Vector3(-340f, 34f, -759.2f);
                TestGame.Run(0.3f);
                Assert.Equal(34f, p.transform.position.y, 1);
                Play.Press("Attack");
                Assert.Equal("No place for the dynamite here", MessageHud.StandInMessages.Skip(told).Single());
                Assert.Equal(1, p.GetInventory().CountItems("Dynamite"));
                // Only the first stick lies in this stretch of x, so the refused press placed
                // nothing.
                Assert.Equal(new[] { stick }, Object.FindObjectsByType<DynamiteCharge>(FindObjectsSortMode.None).Where(c => c.transform.position.x > -360f && c.transform.position.x < -330f));
            }
            finally { Play.Leave(p, "GP_Dynamite", forge); RemoveCharges(p.transform.position); }
        }

        [Fact]
        public void SettingTheLastStickDown_ThePunchOfTheSameClickIsSwallowed_ALaterOneLands()
        {
            Player p = Play.Stand(new Vector3(-350f, 32f, -720f), Vector3.forward);
            try
            {
                Play.Give(p, "GP_Dynamite", equip: true);
                // The last stick goes down and the hand is left empty.
                Play.Press("Attack");
                Assert.Equal(0, p.GetInventory().CountItems("Dynamite"));
                Assert.Null(p.GetRightItem());
                // A further press straight after starts no attack, so the click that set the stick
                // is not turned into a punch.
                Play.Press("Attack", 0.05f);
                Assert.Null(p.m_currentAttack);
                // After 0.6 s, an unarmed press starts an attack again.
                TestGame.Run(0.6f);
                Play.Press("Attack", 0.05f);
                Assert.NotNull(p.m_currentAttack);
            }
            finally { Play.Leave(p, "GP_Dynamite"); RemoveCharges(p.transform.position); }
        }

        [Fact]
        public void Use_LightsTheFuseOnlyWithATorchInHand_ThenItCountsDownAndBlows()
        {
            Player p = Play.Stand(new Vector3(-350f, 32f, -680f), Vector3.forward);
            try
            {
                DynamiteCharge stick = Play.SetDown(p, p.transform.position);
                p.StandInHover(stick.gameObject);
                int told = MessageHud.StandInMessages.Count;
                Play.Press("Use");
                // Without a torch, Use only tells the player and leaves the fuse unlit, and the
                // hover text says what is needed.
                Assert.Equal("Hold a Torch to light the fuse", MessageHud.StandInMessages.Last());
                Assert.False(stick.IsLit);
                Assert.Contains("Light the fuse (hold a Torch)", Hud.StandInHoverText);

                Play.Give(p, "Torch", equip: true);
                Play.Press("Use");
                Assert.Equal("The fuse is burning - get away!", MessageHud.StandInMessages.Last());
                Assert.True(stick.IsLit);
                // Seconds reads the countdown from the hover text, and it must lie between 2.5 and
                // 5.
                float left = Seconds(Hud.StandInHoverText);
                Assert.InRange(left, 2.5f, 5f);
                TestGame.Run(1f);
                // One second later it reads about a second less, within 0.1 s either way.
                Assert.InRange(Seconds(Hud.StandInHoverText), left - 1.1f, left - 0.9f);
                Play.Press("Use"); // a second light changes nothing
                // The message shows again, two in all, but the timing below shows the fuse was not
                // restarted. At 1 s plus left - 1.3 s, which is left - 0.3 s after the first
                // light, the stick is still there, and 0.5 s more takes it past left.
                Assert.Equal(2, MessageHud.StandInMessages.Skip(told).Count(m => m == "The fuse is burning - get away!"));
                // The lighter's player ID is kept on the charge's network data under LighterKey.
                Assert.Equal(p.GetPlayerID(), stick.GetComponent<ZNetView>().GetZDO().GetLong(DynamiteCharge.LighterKey, 0L));

                p.StandInHover(null);
                p.transform.position += Vector3.back * 10f; // and get away
                TestGame.Run(left - 1.3f);
                Assert.True(stick != null);
                TestGame.Run(0.5f);
                Assert.True(stick == null);
                // Where the stick lay, the ground is now more than 2 m below the starting 32.
                Assert.True(Play.Ground(new Vector3(-350f, 32f, -678.8f)) < 30f);
                // The player, 10 m back, survives the blast.
                Assert.False(p.IsDead());
            }
            finally { Play.Leave(p, "GP_Dynamite"); }
        }

        [Fact]
        public void ThePack_CountsDownOnScreenWithinReach_ThenBlowsAWideDeepHole()
        {
            Player p = Play.Stand(new Vector3(-700f, 32f, -350f), Vector3.forward);
            Vector3 at = p.transform.position + Vector3.forward * 1.2f;
            // The troll stands 17 m to the side and must be hurt below, so the pack reaches wide.
            GameObject troll = Play.Spawn("Troll", at + new Vector3(17f, 0f, 0f));
            try
            {
                DynamiteCharge pack = Play.SetDown(p, at, "GP_DeepNorthPack", "GP_DeepNorthPackCharge");
                Play.Light(p, pack);
                // At 25 m back the player is still within reach of the on-screen countdown.
                p.transform.position = at + new Vector3(0f, 0f, -25f);
                int told = MessageHud.StandInMessages.Count;
                TestGame.Run(1f);
                string[] timer = MessageHud.StandInMessages.Skip(told).Where(m => m.StartsWith("Deep North Dynamite Pack: ")).ToArray();
                // In one second, 5 to 11 countdown lines arrive, falling by more than 0.7 s from
                // first to last.
                Assert.InRange(timer.Length, 5, 11);
                Assert.True(Seconds(timer.First()) - Seconds(timer.Last()) > 0.7f);
                Assert.EndsWith(" s - get away!", timer.Last());

                // At 35 m no countdown lines appear.
                p.transform.position = at + new Vector3(0f, 0f, -35f);
                told = MessageHud.StandInMessages.Count;
                TestGame.Run(0.5f);
                Assert.DoesNotContain(MessageHud.StandInMessages.Skip(told), m => m.StartsWith("Deep North Dynamite Pack"));

                float health = Play.Health(troll);
                int blasts = DynamiteCharge.Blasts;
                // Steps up to 180 frames of 1/30 s, which is 6 s, until the blast counter moves,
                // then allows 0.3 s for the effects.
                for (int i = 0; i < 180 && DynamiteCharge.Blasts == blasts; i++) StandInLoop.Step(1f / 30f);
                TestGame.Run(0.3f);
                Assert.True(pack == null);
                Assert.True(Play.Health(troll) < health);
                // The hole is more than 4 m deep at the spot and more than 1 m deep 4 m to the
                // side.
                Assert.True(Play.Ground(at) < 32f - 4f);
                Assert.True(Play.Ground(at + new Vector3(4f, 0f, 0f)) < 31f);
            }
            finally { Play.Leave(p, "GP_DeepNorthPack", troll); }
        }

        [Fact]
        public void Blast_HurtsCreaturesAFifthOfWhatPiecesTake_BreaksRock_AndLowersTheGround()
        {
            Player p = Play.Stand(new Vector3(-650f, 32f, -350f), Vector3.forward);
            Vector3 at = p.transform.position + Vector3.forward * 1.2f;
            // The wall stands 2.5 m to the side and 1 m ahead, and the copper rock 2.6 m ahead of
            // the stick.
            GameObject wall = Play.Spawn("woodwall", at + new Vector3(-2.5f, 0f, 1f));
            GameObject rock = Play.Spawn("rock4_copper", at + new Vector3(0f, 0f, 2.6f));
            GameObject troll = null, far = null;
            try
            {
                DynamiteCharge stick = Play.SetDown(p, at);
                Play.Light(p, stick);
                // A setting changed while the fuse burns is what the blast uses.
                ModSettings.DynamiteDamage.Value = 120f;
                p.transform.position = at + new Vector3(0f, 0f, -25f);
                // Runs until a second before the fuse ends, so the trolls spawned now are present
                // for the blast.
                TestGame.Run(stick.Fuse - 1f);
                // Two trolls come by, one beside the stick, one out of its reach. (The blast's noise wakes them
                // before it hits, so they take no sneak-attack bonus.)
                troll = Play.Spawn("Troll", at + new Vector3(2.5f, 0f, 0f));
                far = Play.Spawn("Troll", at + new Vector3(6f, 0f, 0f));
                float[] before = { Play.Health(troll), Play.Health(wall), Play.Health(far) };
                int blasts = DynamiteCharge.Blasts;
                // Steps up to 60 frames, which is 2 s, until the blast counter changes.
                for (int i = 0; i < 60 && DynamiteCharge.Blasts == blasts; i++) StandInLoop.Step(1f / 30f);
                TestGame.Run(0.3f);

                // This is still the 120 set during the fuse, and the setting is reset in finally.
                float damage = ModSettings.DynamiteDamage.Value;
                // Creatures take exactly a fifth: with 120, the near troll loses 24 health,
                // checked to three decimals.
                Assert.Equal(damage / 5f, before[0] - Play.Health(troll), 3);
                // The wall takes at least the full 120.
                Assert.True(before[1] - Play.Health(wall) >= damage);
                // The troll 6 m away loses nothing.
                Assert.Equal(before[2], Play.Health(far));
                Assert.True(rock == null);
                // The rock is gone and copper ore lies within 4 m.
                Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("CopperOre") && Vector3.Distance(d.transform.position, at) < 4f);
                // The ground at the stick sits the crater-depth setting below 32, compared to zero
                // decimals, while 4 m back it is untouched.
                Assert.Equal(32f - ModSettings.DynamiteCraterDepth.Value, Play.Ground(at), 0);
                Assert.Equal(32f, Play.Ground(at + new Vector3(0f, 0f, -4f)), 2);
                p.transform.position = at + new Vector3(0f, 0f, -80f); // out of the trolls' sight, which they now hunt
                TestGame.Run(5f); // then it burns
                // Later, health has fallen by more than the blast's fifth.
                Assert.True(Play.Health(troll) < before[0] - damage / 5f);
            }
            finally { ModSettings.DynamiteDamage.Reset(); Play.Leave(p, "GP_Dynamite", wall, rock, troll, far); }
        }

        [Fact]
        public void Blast_ReachesEveryPieceOfAnOutcropTooBigForTheGamesOwnSearch()
        {
            Player p = Play.Stand(new Vector3(-600f, 32f, -350f), Vector3.forward);
            Vector3 at = p.transform.position + Vector3.forward * 1.2f;
            GameObject rock = null;
            try
            {
                DynamiteCharge stick = Play.SetDown(p, at);
                // The rock is built after the stick is down and before it is lit: 6 pieces per
                // side, 0.3 m apart, starting 1.5 m ahead of the stick and 0.2 m up.
                rock = Outcrop(at + new Vector3(0f, 0.2f, 1.5f), 6, 0.3f);
                Play.Light(p, stick);
                p.transform.position = at + new Vector3(0f, 0f, -25f);
                // Half a second past the fuse, the whole rock object must be gone.
                TestGame.Run(stick.Fuse + 0.5f);
                Assert.True(rock == null);
            }
            finally { Play.Leave(p, "GP_Dynamite", rock); }
        }

        /// <summary>A mine rock of side^3 pieces (the game searches only 128 colliders).</summary>
        private static GameObject Outcrop(Vector3 corner, int side, float gap)
        {
            int layer = LayerMask.NameToLayer("static_solid");
            var rock = new GameObject("BigOutcrop") { layer = layer };
            // The root stays inactive until every piece is added, so its components' Awake runs
            // only once the full hierarchy exists.
            rock.SetActive(false);
            rock.transform.position = corner;
            rock.AddComponent<ZNetView>();
            MineRock5 mine = rock.AddComponent<MineRock5>();
            mine.m_name = "Big outcrop";
            mine.m_health = 40f;
            var areas = new GameObject("areas") { layer = layer };
            areas.transform.SetParent(rock.transform, false);
            for (int x = 0; x < side; x++)
                for (int y = 0; y < side; y++)
                    for (int z = 0; z < side; z++)
                    {
                        var piece = new GameObject("piece") { layer = layer };
                        piece.transform.SetParent(areas.transform, false);
                        // Pieces are centred on x: with side 6, x runs -3 to 2, so pieces sit from
                        // -0.9 to 0.6 m, while y and z run from 0 to 1.5 m.
                        piece.transform.localPosition = new Vector3((x - side / 2) * gap, y * gap, z * gap);
                        // Each box is 0.8 of the gap, 0.24 m, which leaves space between
                        // neighbours.
                        piece.AddComponent<BoxCollider>().size = Vector3.one * gap * 0.8f;
                    }
            rock.SetActive(true);
            // Returns the root so the test can check that it is destroyed and clear it up.
            return rock;
        }

        /// <summary>Takes away the charges lying within 30 m of a point.</summary>
        private static void RemoveCharges(Vector3 near)
        {
            foreach (DynamiteCharge c in Object.FindObjectsByType<DynamiteCharge>(FindObjectsSortMode.None))
                if (Vector3.Distance(c.transform.position, near) < 30f) ZNetScene.instance.Destroy(c.gameObject);
        }

        private static float Seconds(string text)
        {
            // Takes the text before the last " s", then the number after the last space or '(':
            // "...: 4.2 s - get away!" gives 4.2, and "(3.5 s)" gives 3.5.
            string s = text.Substring(0, text.LastIndexOf(" s"));
            s = s.Substring(s.LastIndexOfAny(new[] { ' ', '(' }) + 1);
            // The invariant culture makes the decimal point parse the same under any system
            // locale.
            return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
