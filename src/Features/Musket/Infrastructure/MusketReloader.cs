using System.Collections;
using GunPowdered.Bootstrap;
using GunPowdered.Core;
using GunPowdered.Features.Musket.Domain;
using GunPowdered.Features.Skilling.Domain;
using GunPowdered.Features.Skilling.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Musket.Infrastructure
{
    /// <summary>
    /// Reloads the held musket one cartridge per reload stroke: every due cartridge is taken out of
    /// the player's backpack and pressed into the barrel. The loop ends when the musket left the
    /// hand, the reload was stopped, the player started moving or swimming, or the barrel is full or
    /// the cartridges are gone. An ended reload puts the musket back into the hold pose.
    /// </summary>
    internal sealed class MusketReloader : MonoBehaviour
    {
        /// <summary>
        /// Set on each successful start. Update reads it only while _active is true.
        /// </summary>
        private Player _player;
        /// <summary>
        /// Seconds per cartridge. Every start replaces it with the skill-based value from
        /// SkillRules.
        /// </summary>
        private float _stroke = MusketRules.ReloadSecondsPerCartridge;
        /// <summary>
        /// Time.time at the start. CartridgesDue counts strokes from this point.
        /// </summary>
        private float _started;
        /// <summary>
        /// Cartridges pressed in during this cycle. It is reset to 0 on each start.
        /// </summary>
        private int _done;
        private bool _active;

        /// <summary>How the last reload press was handled.</summary>
        internal static string LastBegin { get; private set; } = "not pressed yet";

        /// <summary>How the last automatic reload start was handled.</summary>
        internal static string LastAuto { get; private set; } = "no automatic reload yet";

        /// <summary>How the last cycle ended.</summary>
        internal static string LastEnd { get; private set; } = "no reload yet";

        /// <summary>Whether a reload is running for the player.</summary>
        internal static bool IsReloading(Player player)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"MusketReloader.IsReloading(player={RuleLog.Shown(player)})");
            }
            MusketReloader reloader = player != null ? player.GetComponent<MusketReloader>() : null;
            // The component stays on the player after a reload ends. Being present does not mean
            // reloading; only _active does.
            bool reloading = reloader != null && reloader._active;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"MusketReloader.IsReloading: returns {reloading} (line 31)");
            }
            return reloading;
        }

        /// <summary>
        /// Entry from the key polling: start a reload for the player (the result string logs the
        /// outcome).
        /// </summary>
        internal static string Begin(Player player)
        {
            if (RuleLog.Due("MusketReloader.Begin", 2d))
            {
                ModLog.Every("MusketReloader.Begin", 2d, $"MusketReloader.Begin(player={RuleLog.Shown(player)})");
            }
            LastBegin = BeginCore(player);
            string result = LastBegin;
            if (RuleLog.Due("MusketReloader.Begin:39", 2d))
            {
                ModLog.Every("MusketReloader.Begin:39", 2d, $"MusketReloader.Begin: returns {result} (line 39)");
            }
            return result;
        }

        /// <summary>
        /// Called right after a shot: with the barrel now empty and cartridges left in the player's
        /// backpack, the reload starts on its own after half a second instead of waiting for the key,
        /// stopping under Begin's and the cycle's own gates. Returns what happened for the shot line.
        /// </summary>
        internal static string AfterShot(Player player, int left)
        {
            // With no player, carried is 0 and the check below refuses before anything is counted.
            int carried = player != null ? Carried(player) : 0;
            if (player == null || !MusketRules.AutoReloads(left, carried))
            {
                // Any refusal while the barrel is empty is reported as "no cartridges".
                LastAuto = player == null ? "no player" : left > 0 ? $"{left} still loaded" : "no cartridges";
                ModLog.Decision("musket auto reload", "no", $"{left} left, carries {carried} cartridge(s) - {LastAuto}");
                return LastAuto;
            }
            // The coroutine runs on the plugin, not the player, so the player can be destroyed
            // during the wait.
            Plugin.Instance.StartCoroutine(AutoReload(player));
            // This text has to match the delay in AutoReload.
            LastAuto = $"starts in {0.5f.ToString("0.00")} s";
            ModLog.Decision("musket auto reload", "yes", $"empty after the shot, carries {carried} cartridge(s) - {LastAuto}");
            return LastAuto;
        }

        private static IEnumerator AutoReload(Player player)
        {
            yield return new WaitForSeconds(0.5f);
            // Unity's overloaded == makes a destroyed player compare equal to null here.
            if (player == null || player.IsDead())
            {
                ModLog.Verbose("MusketReloader.AutoReload: the player is gone or dead - stops (yield break)");
                yield break;
            }
            // The automatic start goes through Begin. The musket, movement, already-reloading and
            // barrel/cartridge gates all run again after the delay.
            LastAuto = $"began: {Begin(player)}";
            ModLog.Info($"MusketReloader: automatic reload after the last shot - {LastAuto}");
        }

        private static string BeginCore(Player player)
        {
            ItemDrop.ItemData weapon = MusketGun.Held(player);
            if (weapon == null)
            {
                ModLog.Verbose($"MusketReloader: Begin refused - no musket in hand ({(player != null ? player.GetPlayerName() : "no player")})");
                return "no musket in hand";
            }
            // Each player has one reloader component, reused for every reload. It is added only on
            // the first start that passes all gates.
            MusketReloader reloader = player.GetComponent<MusketReloader>();
            if (reloader != null && reloader._active)
            {
                ModLog.Verbose($"MusketReloader: Begin ignored - already reloading, {reloader._done} cartridge(s) in so far");
                return "already reloading";
            }
            int loaded = MusketGun.Loaded(weapon);
            int carried = Carried(player);
            // Standing still before the strokes start.
            string why = MusketRules.WhyNotReloadMoving(player.IsOnGround(), player.IsSwimming()) ?? MusketRules.WhyNotReload(loaded, carried);
            ModLog.Decision("musket reload", why == null ? "start" : "refused", $"loaded {loaded}/5, carries {carried} cartridge(s)" + (why != null ? $" - {why}" : ""));
            if (why != null)
            {
                // Every refusal is also shown in the center of the screen.
                player.Message(MessageHud.MessageType.Center, why);
                if (RuleLog.Due("MusketReloader.BeginCore:66", 2d))
                {
                    ModLog.Every("MusketReloader.BeginCore:66", 2d, $"MusketReloader.BeginCore: returns {why} (line 66)");
                }
                return why;
            }
            if (reloader == null)
            {
                reloader = player.gameObject.AddComponent<MusketReloader>();
            }
            reloader._player = player;
            // Resetting _started and _done together means cartridges from an earlier cycle never
            // count toward this one.
            reloader._started = Time.time;
            reloader._done = 0;
            reloader._active = true;
            // The stroke time is fixed for the whole cycle. Skill gained during the cycle only
            // affects the next reload.
            reloader._stroke = SkillRules.MusketReloadSeconds(GunSkills.Level(player, GunSkills.Muskets));
            MusketRig rig = player.GetComponent<MusketRig>();
            if (rig != null)
            {
                rig.Play(MusketAction.Reload, reloader._stroke);
            }
            ModLog.Verbose($"MusketReloader: {player.GetPlayerName()} reloads from {MusketGun.Loaded(weapon)}, carries {Carried(player)}, {reloader._stroke.ToString("0.00")} s per cartridge (Muskets skill)");
            return "reloading";
        }

        /// <summary>
        /// Stop the cycle early (stance change, manual action). Normal endings come from the
        /// barrel-full / cartridges-gone checks in Update.
        /// </summary>
        internal static bool Stop(Player player, string why)
        {
            MusketReloader reloader = player != null ? player.GetComponent<MusketReloader>() : null;
            if (reloader == null || !reloader._active)
            {
                ModLog.Verbose($"MusketReloader: Stop ({why}) - no reload running");
                return false;
            }
            // End clears _active, so from the next frame Update returns at once.
            reloader.End("stopped by " + why);
            if (RuleLog.Due("MusketReloader.Stop:91", 2d))
            {
                ModLog.Every("MusketReloader.Stop:91", 2d, "MusketReloader.Stop: returns true (line 91)");
            }
            return true;
        }

        private void Update()
        {
            // The component keeps running Update after a reload ends, but does nothing until the
            // next start.
            if (!_active)
            {
                if (RuleLog.Due("MusketReloader.Update:96", 2d))
                {
                    ModLog.Every("MusketReloader.Update:96", 2d, $"MusketReloader.Update: returns because !_active (line 96)");
                }
                return;
            }
            ItemDrop.ItemData weapon = MusketGun.Held(_player);
            if (weapon == null)
            {
                End("the musket was put away");
                if (RuleLog.Due("MusketReloader.Update:101", 2d))
                {
                    ModLog.Every("MusketReloader.Update:101", 2d, $"MusketReloader.Update: returns (line 101)");
                }
                return;
            }
            // Movement is checked every frame. Starting to move or swim ends the cycle before any
            // due cartridge goes in.
            string movingWhy = MusketRules.WhyNotReloadMoving(_player.IsOnGround(), _player.IsSwimming());
            if (movingWhy != null)
            {
                _player.Message(MessageHud.MessageType.Center, movingWhy);
                End(movingWhy);
                if (RuleLog.Due("MusketReloader.Update:moving", 2d))
                {
                    ModLog.Every("MusketReloader.Update:moving", 2d, $"MusketReloader.Update: stopped - {movingWhy}");
                }
                return;
            }
            int due = MusketRules.CartridgesDue(_started, Time.time, _stroke);
            ModLog.Every("musket-reload", 1d, $"MusketReloader: {(Time.time - _started).ToString("0.0")} s in, {_done} of {due} due cartridge(s) in, loaded {MusketGun.Loaded(weapon)}");
            // Every cartridge due this frame goes in, so a long frame catches up in one pass.
            while (_done < due)
            {
                int loaded = MusketGun.Loaded(weapon);
                int carried = Carried(_player);
                if (MusketRules.WhyNotReload(loaded, carried) != null)
                {
                    if (RuleLog.Due("MusketReloader.Update:116", 2d))
                    {
                        ModLog.Every("MusketReloader.Update:116", 2d, $"MusketReloader.Update: leaves the loop / case (break) because MusketRules.WhyNotReload(loaded, carried) != null (line 116)");
                    }
                    break;
                }
                // The cartridge is removed before the barrel count goes up. loaded was read before
                // the removal, so loaded + 1 is the new count.
                _player.GetInventory().RemoveItem(CartridgeName(), 1);
                MusketGun.SetLoaded(weapon, loaded + 1);
                ++_done;
                // 20% of a level per cartridge pressed in.
                GunSkills.Raise(_player, GunSkills.Muskets, 0.2f);
                ModLog.Verbose($"MusketReloader: cartridge {_done} in, loaded {loaded + 1}, {carried - 1} left in the backpack");
            }
            // Checked again with fresh counts after the loop. The cycle ends as soon as the barrel
            // is full or cartridges run out, not one stroke later.
            string why = MusketRules.WhyNotReload(MusketGun.Loaded(weapon), Carried(_player));
            if (why != null)
            {
                End(why);
            }
        }

        private void End(string why)
        {
            _active = false;
            LastEnd = $"{why} after {_done} cartridge(s), loaded {MusketGun.Loaded(MusketGun.Held(_player))}";
            // Hands back to the hold pose while the reload stroke is still playing.
            MusketRig rig = _player != null ? _player.GetComponent<MusketRig>() : null;
            // The hold pose is set only if the reload action is still playing, so an action
            // started during the reload, such as aiming, is not replaced.
            if (rig != null && rig.CurrentAction == MusketAction.Reload)
            {
                rig.Play(MusketAction.Hold, MusketPoseRules.ReloadSecondsPerCartridge);
            }
            ModLog.Verbose($"MusketReloader: {LastEnd}");
        }

        /// <summary>
        /// How many cartridges the player carries, counted by the cartridge's item name.
        /// </summary>
        internal static int Carried(Player player)
        {
            if (RuleLog.Due("MusketReloader.Carried", 2d))
            {
                ModLog.Every("MusketReloader.Carried", 2d, $"MusketReloader.Carried(player={RuleLog.Shown(player)})");
            }
            string cartridge = CartridgeName();
            // If the cartridge name is unknown, the count is 0, the same as carrying none.
            int carried = player != null && cartridge != null ? player.GetInventory().CountItems(cartridge) : 0;
            if (RuleLog.Due("MusketReloader.Carried:141", 2d))
            {
                ModLog.Every("MusketReloader.Carried:141", 2d, $"MusketReloader.Carried: returns {carried} (line 141)");
            }
            return carried;
        }

        /// <summary>
        /// The item name of the cartridge, from its prefab in ObjectDB (m_itemData.m_shared.m_name),
        /// or null when the prefab is not there.
        /// </summary>
        private static string CartridgeName()
        {
            if (RuleLog.Due("MusketReloader.CartridgeName", 2d))
            {
                ModLog.Every("MusketReloader.CartridgeName", 2d, "MusketReloader.CartridgeName()");
            }
            // The prefab is found by its prefab name, but the inventory counts and removes items
            // by the shared item name read below.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("GP_PaperCartridge") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string name = drop != null ? drop.m_itemData.m_shared.m_name : null;
            if (RuleLog.Due("MusketReloader.CartridgeName:149", 2d))
            {
                ModLog.Every("MusketReloader.CartridgeName:149", 2d, $"MusketReloader.CartridgeName: returns {name} (line 149)");
            }
            return name;
        }
    }
}
