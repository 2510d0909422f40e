/*
 * Each Unity Update, once PeerName is set, takes the ZDO of the Player on the same GameObject as
 * the source. It pushes that player's left and right item ids plus the four gp_musket_* values
 * into the ZDO of every other matching player. Both ZDOs are fetched only through a valid
 * ZNetView, and the frame is skipped when the source has none. Diagnostic lines go through RuleLog
 * and ModLog under fixed keys, with 2.0 as the throttle interval.
 */
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

// Copies this player's equipped items and gp_musket_* values onto the ZDO of every
// other player whose name contains PeerName, overwriting what that player had.
internal sealed class MusketZdoSync : MonoBehaviour
{
    internal string PeerName;

    private void Update()
    {
        if (RuleLog.Due("MusketZdoSync.Update", 2.0))
        {
            ModLog.Every("MusketZdoSync.Update", 2.0, "MusketZdoSync.Update: feeds " + (this.PeerName ?? "nobody"));
        }
        if (this.PeerName == null)
        {
            if (RuleLog.Due("MusketZdoSync.Update:off", 2.0))
            {
                ModLog.Every("MusketZdoSync.Update:off", 2.0, "MusketZdoSync.Update: returns because PeerName == null (" + (this.PeerName ?? "null") + ")");
            }
            return;
        }
        Player from = this.GetComponent<Player>();
        ZNetView fromView = from != null ? from.GetComponent<ZNetView>() : null;
        ZDO fromZdo = fromView != null && fromView.IsValid() ? fromView.GetZDO() : null;
        if (fromZdo == null)
        {
            if (RuleLog.Due("MusketZdoSync.Update:nozdo", 2.0))
            {
                ModLog.Every("MusketZdoSync.Update:nozdo", 2.0, "MusketZdoSync.Update: returns because from == null (player " + (from != null ? from.name : "none") + ")");
            }

            return;
        }
        foreach (Player server in Player.GetAllPlayers())
        {
            // The match is case-insensitive and partial, so a PeerName of "bo" selects both "Bob"
            // and "Robo"; the source player is excluded even when its own name matches.
            if (server == null || server == from || server.GetPlayerName().IndexOf(this.PeerName, System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("MusketZdoSync.Update: skips to the next item (continue) because the player is not " + this.PeerName + " (" + (server != null ? server.GetPlayerName() : "null") + ")");
                }

                continue;
            }
            ZNetView serverView = server.GetComponent<ZNetView>();
            ZDO serverZdo = serverView != null && serverView.IsValid() ? serverView.GetZDO() : null;
            if (serverZdo == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("MusketZdoSync.Update: skips to the next item (continue) because to == null (" + server.GetPlayerName() + ")");
                }

                continue;
            }
            // Missing source keys read as 0, 0f or false and are still written, so the target's
            // old value is replaced rather than kept.
            serverZdo.Set(ZDOVars.s_leftItem, fromZdo.GetInt(ZDOVars.s_leftItem, 0));
            serverZdo.Set(ZDOVars.s_rightItem, fromZdo.GetInt(ZDOVars.s_rightItem, 0));
            serverZdo.Set("gp_musket_action", fromZdo.GetInt("gp_musket_action", 0));
            serverZdo.Set("gp_musket_seq", fromZdo.GetInt("gp_musket_seq", 0));
            serverZdo.Set("gp_musket_stroke", fromZdo.GetFloat("gp_musket_stroke", 0f));
            serverZdo.Set("gp_musket_lowered", fromZdo.GetBool("gp_musket_lowered", false));
        }
    }
}
