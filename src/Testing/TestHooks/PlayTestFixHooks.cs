using KydlCore.Common;
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// Hooks the play test needs that are about how the thing looks or is used, not about any of the rules it checks:
    /// the flametal materials a prefab wears, and starting the player's own attack. Kept apart from the rule hooks so a
    /// test that checks the rules does not lean on these.
    /// </summary>
    internal static class PlayTestFixHooks
    {
        /// <summary>The game's flametal material names.</summary>
        private static readonly string[] OwnFlametal = new[] { "flametal_mat", "ext_flametal_mat", "flametal_glow_mat", "flametal_wheel_mat" };

        /// <summary>
        /// Starts the local player's attack with whatever is in hand, and says whether it started.
        /// </summary>
        [TestHook("GunPowdered.pressAttack")]
        private static string PressAttack()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                ModLog.Verbose("PlayTestFixHooks.PressAttack: returns \"no player\" because p == null (line 18)");
                return "no player";
            }
            // Called with a null target and the primary attack. The report shows both whether the
            // attack started and whether the player is now in it.
            bool started = player.StartAttack(null, false);
            string result = "attack started " + started + ", in attack " + player.InAttack();
            ModLog.Info("PlayTestFixHooks: " + result);
            return result;
        }

        /// <summary>
        /// How many of a prefab's material slots on switched-on renderers wear the game's flametal materials, and the
        /// materials every one of those renderers has.
        /// </summary>
        [TestHook("GunPowdered.flametalLook")]
        private static string FlametalLook(string prefab)
        {
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pf == null)
            {
                ModLog.Verbose("PlayTestFixHooks.FlametalLook: returns \"no prefab\" because " + prefab + " is not registered (line 34)");
                return "no prefab";
            }
            int slots = 0, ownFlametal = 0;
            StringBuilder made = new StringBuilder();
            // Inactive children are included. Only renderers switched off on their own component
            // are skipped, not renderers under inactive objects.
            foreach (Renderer r in pf.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled)
                {
                    if (GunPowdered.Core.RuleLog.Due("PlayTestFixHooks.FlametalLook:39", 2.0)) ModLog.Every("PlayTestFixHooks.FlametalLook:39", 2.0, "PlayTestFixHooks.FlametalLook: skips to the next item (continue) because " + (r).name + " is switched off (line 39)");
                    continue;
                }
                // The shared materials are read, so looking at the prefab does not make
                // per-renderer material copies.
                foreach (Material m in r.sharedMaterials)
                {
                    string nm = m != null ? (m).name.Replace(" (Instance)", "") : "<none>";
                    slots++;
                    if (Array.IndexOf(OwnFlametal, nm) >= 0) ownFlametal++;
                    made.Append((r).name).Append('=').Append(nm).Append("; ");
                }
            }
            string result = "flametal slots " + ownFlametal + " of " + slots + ": " + made;
            ModLog.Info("PlayTestFixHooks: " + prefab + " " + result);
            return result;
        }
    }
}
