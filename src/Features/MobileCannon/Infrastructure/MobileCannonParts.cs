/*
 * Gives the cannon's muzzle and touch hole their hover text and use handling. Interact on the
 * shared base turns away held presses, users who are not a Player and parts with no gun, then
 * passes the player to the subclass's Use, which calls the gun. Hover text reads the gun's state
 * and falls back to a fixed text, or "?", when no gun is set.
 */
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.MobileCannon.Infrastructure;

/// <summary>
/// A part of the Mobile Cannon the player can hover and use; using it goes to the gun it belongs to.
/// </summary>
internal abstract class MobileCannonPart : MonoBehaviour, Hoverable, Interactable
{
    internal MobileCannonGun Gun { get; set; }

    public abstract string GetHoverName();
    public abstract string GetHoverText();

    public float GetHoverOffset() { return 0f; }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (RuleLog.Due("MobileCannonPart.Interact", 2.0)) ModLog.Every("MobileCannonPart.Interact", 2.0, $"MobileCannonPart.Interact(user={RuleLog.Shown(user)}, hold={RuleLog.Shown(hold)}, alt={RuleLog.Shown(alt)})");
        Player p = user as Player;
        // Held presses are refused, so a use fires once per press. Use is reached only when Gun is
        // non-null, which lets the subclasses call it without checking.
        if (hold || p == null || Gun == null)
        {
            if (RuleLog.Due("MobileCannonPart.Interact:22", 2.0)) ModLog.Every("MobileCannonPart.Interact:22", 2.0, "MobileCannonPart.Interact: returns false because hold || p == null || Gun == null (line 22)");
            return false;
        }
        bool result = Use(p);
        if (RuleLog.Due("MobileCannonPart.Interact:23", 2.0)) ModLog.Every("MobileCannonPart.Interact:23", 2.0, $"MobileCannonPart.Interact: returns {result} (line 23)");
        return result;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    protected abstract bool Use(Player p);
    /// <summary>
    /// Gives "?" instead of failing when no gun is set, because hover text is still built in that
    /// case.
    /// </summary>
    protected string LoadState() { return Gun == null ? "?" : Gun.StateText; }
}

/// <summary>The muzzle: loading the cannon goes through here.</summary>
internal sealed class MobileCannonMuzzle : MobileCannonPart
{
    public override string GetHoverName() { return "Mobile Cannon muzzle"; }
    public override string GetHoverText()
    {
        return Gun != null
            ? Gun.LoadHoverText()
            : "Mobile Cannon muzzle";
    }
    protected override bool Use(Player p) { return Gun.Load(p); }
}

/// <summary>The touch hole: lights the fuse.</summary>
internal sealed class MobileCannonTouchHole : MobileCannonPart
{
    public override string GetHoverName() { return "Mobile Cannon touch hole"; }
    public override string GetHoverText()
    {
        return Localization.instance.Localize(
            "Mobile Cannon (" + LoadState() + ")\n" +
            "[<color=yellow><b>$KEY_Use</b></color>] Light the fuse (torch in hand)");
    }
    /// <summary>
    /// The use counts as a success only when Light returns null; any other result makes Interact
    /// return false.
    /// </summary>
    protected override bool Use(Player p) { return Gun.Light(p) == null; }
}
