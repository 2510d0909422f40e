/*
 * Shows the held musket's cartridge count in a label beside the crosshair. Refresh takes the local
 * player and builds the label through Make only when a musket is held and the HUD exists. It hides
 * the label while no musket is held or the inventory or menu is open. It rewrites the text only
 * when the loaded count differs from the cached _shown value.
 */
using GunPowdered.Core;
using GunPowdered.Features.Musket.Domain;
using KydlCore.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GunPowdered.Features.Musket.Infrastructure
{
    /// <summary>How many cartridges are left, shown beside the crosshair while a musket is out - the
    /// shooter cannot tell otherwise. The vanilla HoverName is cloned, moved off the item name, and
    /// placed next to the crosshair.</summary>
    internal static class MusketAmmoHud
    {
        private static readonly Vector2 Offset = new Vector2(45, -30);
        private static TMP_Text _text;
        /// <summary>
        /// Starts at int.MinValue so the first count read, such as 0, differs from it and is
        /// written.
        /// </summary>
        private static int _shown = int.MinValue;

        internal static string Current => _text != null && _text.gameObject.activeSelf ? _text.text : "hidden";

        internal static void Refresh(Player local)
        {
            var musket = MusketGun.Held(local);
            // Once the label exists it is kept even with no musket in hand; the show check below
            // hides it instead.
            if (_text == null && (musket == null || !Make()))
            {
                ModLog.Every("MusketAmmoHud.Refresh:29", 2.0, "MusketAmmoHud.Refresh: returns because musket == null || !Make()");
                return;
            }

            var show = musket != null && !InventoryGui.IsVisible() && !Menu.IsVisible();
            if (_text.gameObject.activeSelf != show)
            {
                _text.gameObject.SetActive(show);
            }

            if (!show)
            {
                ModLog.Every("MusketAmmoHud.Refresh:33", 2.0, "MusketAmmoHud.Refresh: returns because !show");
                return;
            }

            var loaded = MusketGun.Loaded(musket);
            // Skips rewriting identical text on every call.
            if (loaded == _shown)
            {
                ModLog.Every("MusketAmmoHud.Refresh:35", 2.0, "MusketAmmoHud.Refresh: returns because loaded == _shown");
                return;
            }

            _text.text = MusketRules.LoadText(loaded);
            _shown = loaded;
            ModLog.Verbose("MusketAmmoHud: " + _text.text);
        }

        private static bool Make()
        {
            var hud = Hud.instance;
            if (hud == null || hud.m_hoverName == null || hud.m_crosshair == null)
            {
                ModLog.Every("MusketAmmoHud.Make:44", 2.0, "MusketAmmoHud.Make: returns false because hud == null || hud.m_hoverName == null || hud.m_crosshair == null");
                return false;
            }

            // Parenting to the crosshair's parent with worldPositionStays false puts the label in
            // the same anchor space as the crosshair.
            var go = Object.Instantiate(hud.m_hoverName.gameObject, hud.m_crosshair.transform.parent, false);
            go.name = "gp_musket_load";
            _text = go.GetComponent<TMP_Text>();
            if (_text == null)
            {
                // _text stays null, so a later Refresh tries again.
                Object.Destroy(go);
                ModLog.Every("MusketAmmoHud.Make:51", 2.0, "MusketAmmoHud.Make: returns false");
                return false;
            }

            var arrow = hud.m_crosshair.rectTransform;
            var at = (RectTransform)go.transform;
            at.anchorMin = arrow.anchorMin;
            at.anchorMax = arrow.anchorMax;
            // A top-left pivot plus Offset places the label's top-left corner 45 units right of
            // and 30 units below the crosshair.
            at.pivot = new Vector2(0, 1);
            at.sizeDelta = new Vector2(160, 40);
            at.anchoredPosition = arrow.anchoredPosition + Offset;
            _text.alignment = TextAlignmentOptions.TopLeft;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            // Resets the cache so a newly made label is filled on the next pass.
            _shown = int.MinValue;
            ModLog.Verbose("MusketAmmoHud: counter made next to the crosshair");
            return true;
        }
    }
}
