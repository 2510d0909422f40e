using GunPowdered.Core;

namespace GunPowdered.Features.MobileCannon.Infrastructure
{
    using GunPowdered.Features.MobileCannon.Domain;
    using KydlCore.Common;
    using UnityEngine;

    /// <summary>
    /// The tow ring on the Mobile Cannon: hovering it shows whether using it hitches a
    /// harnessed Asksvin or unhitches the towed cannon, and using it hands the request to
    /// the cannon's <see cref="MobileCannonTow"/>.
    /// </summary>
    internal sealed class MobileCannonTowRing : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>The cannon's tow half this ring belongs to.</summary>
        internal MobileCannonTow Tow { get; set; }

        /// <summary>What the hover title reads.</summary>
        public string GetHoverName() => "Mobile Cannon tow ring";

        /// <summary>What it reads: whether you are about to hitch the harnessed animal or unhitch the towed cannon.</summary>
        public string GetHoverText() {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("MobileCannonTowRing.GetHoverText()");
            }
            // A missing tow reads as not towed, so the ring offers to hitch. A press still does
            // nothing then, because Interact needs a tow.
            string towed = this.Tow != null && this.Tow.Towed ? "Unhitch from the Asksvin" : "Hitch to a harnessed Asksvin";
            // Localize swaps the $KEY_Use token for the player's bound use key. The action text is
            // added after the token, so the prompt changes with the tow state.
            string value = Localization.instance.Localize("Mobile Cannon tow ring\n[<color=yellow><b>$KEY_Use</b></color>] " + towed);
            if (RuleLog.Due("MobileCannonTowRing.GetHoverText:420", 2.0)) {
                ModLog.Every("MobileCannonTowRing.GetHoverText:420", 2.0, "MobileCannonTowRing.GetHoverText: returns " + value + " (line 420)");
            }
            return value;
        }

        /// <summary>Where the hover text is drawn above the ring.</summary>
        public float GetHoverOffset() => 0f;

        /// <summary>A press (not a hold) hitches or unhitches through the tow.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt) => !hold && this.Tow != null && this.Tow.Use(user as Player);

        /// <summary>No item can be used on the ring.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
