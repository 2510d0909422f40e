// Replacement of the core library (KydlCore), written from the mod's calls: key hints for a held
// item. Each item's rows form a panel under the game's KeyHints; the panel shows while the local
// player holds that item (checked every frame by the core plug-in). A row shows its key (the
// configured key, else the game button's key, or the gamepad button while a gamepad is in use)
// and its hint.
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace KydlCore.Common
{
    /// <summary>One key-hint row.</summary>
    public class KyKeyHint
    {
        public ConfigEntry<KeyCode> Key { get; set; }
        /// <summary>A game button name such as "Attack".</summary>
        public string Button { get; set; }
        public string Hint { get; set; }
        public string GamepadButton { get; set; }
    }

    public static class KyKeyHints
    {
        private static readonly Dictionary<string, KyKeyHint[]> Rows = new Dictionary<string, KyKeyHint[]>();
        private static readonly Dictionary<string, GameObject> Panels = new Dictionary<string, GameObject>();
        private static bool _gamepad;

        /// <summary>Shows these rows while the item (its prefab name) is held; false for no item or no rows.</summary>
        public static bool Add(string itemToken, KyKeyHint[] hints)
        {
            if (string.IsNullOrEmpty(itemToken) || hints == null || hints.Length == 0) return false;
            var rows = new List<KyKeyHint>();
            foreach (KyKeyHint h in hints) if (h != null) rows.Add(h);
            if (rows.Count == 0) return false;
            Rows[itemToken] = rows.ToArray();
            if (Panels.TryGetValue(itemToken, out GameObject panel) && panel != null) Fill(panel, Rows[itemToken]);
            return true;
        }

        /// <summary>Writes every existing panel's texts again from its rows; returns how many.</summary>
        public static int Redraw()
        {
            int n = 0;
            foreach (var kv in Panels)
                if (kv.Value != null && Rows.TryGetValue(kv.Key, out KyKeyHint[] rows)) { Fill(kv.Value, rows); n++; }
            return n;
        }

        /// <summary>Makes the panels under KeyHints and shows the held item's one.</summary>
        internal static void Update()
        {
            KeyHints hints = KeyHints.instance;
            if (hints == null || Rows.Count == 0) return;
            bool gamepad = ZInput.IsGamepadActive();
            if (gamepad != _gamepad) { _gamepad = gamepad; Redraw(); }
            string held = Held();
            foreach (var kv in Rows)
            {
                if (!Panels.TryGetValue(kv.Key, out GameObject panel) || panel == null || panel.transform.parent != hints.transform)
                {
                    panel = new GameObject("KyKeyHints_" + kv.Key);
                    panel.SetActive(false);
                    panel.transform.SetParent(hints.transform, false);
                    Panels[kv.Key] = panel;
                    Fill(panel, kv.Value);
                }
                bool show = kv.Key == held;
                if (panel.activeSelf != show) panel.SetActive(show);
            }
        }

        private static string Held()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return null;
            ItemDrop.ItemData item = p.GetRightItem() ?? p.GetLeftItem();
            return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        }

        private static void Fill(GameObject panel, KyKeyHint[] rows)
        {
            for (int i = panel.transform.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(panel.transform.GetChild(i).gameObject);
            for (int i = 0; i < rows.Length; i++)
            {
                var row = new GameObject("row" + i);
                row.transform.SetParent(panel.transform, false);
                Text(row, "Key", KeyText(rows[i]));
                Text(row, "Text", rows[i].Hint ?? "");
            }
        }

        private static void Text(GameObject row, string name, string text)
        {
            var go = new GameObject(name);
            go.transform.SetParent(row.transform, false);
            go.AddComponent<TextMeshProUGUI>().text = text;
        }

        private static string KeyText(KyKeyHint h)
        {
            if (_gamepad && !string.IsNullOrEmpty(h.GamepadButton)) return h.GamepadButton;
            if (h.Key != null) return h.Key.Value.ToString();
            if (string.IsNullOrEmpty(h.Button)) return "";
            return Localization.instance != null ? Localization.instance.Localize("$KEY_" + h.Button) : h.Button;
        }
    }
}
