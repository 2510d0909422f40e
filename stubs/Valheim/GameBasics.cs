// Stand-in for the game's assembly (assembly_valheim, Valheim): small helpers and the UI parts the
// mod reads - StringExtensionMethods, Utils, Localization, ZInput, MessageHud, Hud, KeyHints,
// GameCamera, Game, World and the focus flags of Chat/Console/Menu/InventoryGui/Minimap/TextInput.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>The game's fixed string hash (same on every run and machine).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    /// <summary>As the game: the name up to its first "(" or space.</summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut < 0 ? name : name.Substring(0, cut);
    }

    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x, z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }
}

/// <summary>Texts come back as written, each "$token" without its "$"; "$KEY_Use" is the key "E".</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public static readonly Dictionary<string, string> StandInKeys = new Dictionary<string, string>
    {
        { "Use", "E" }, { "Attack", "Mouse 1" }, { "SecondaryAttack", "Mouse 3" }, { "Block", "Mouse 2" },
        { "Jump", "Space" }, { "Crouch", "Left Ctrl" }, { "Run", "Left Shift" }, { "Hide", "R" },
        { "AltPlace", "Left Shift" }, { "JoyUse", "A" }, { "JoyDPadUp", "D-Pad Up" }, { "JoyDPadDown", "D-Pad Down" },
    };

    /// <summary>The game's words for the tokens of the vanilla items that carry one ($item_wood).</summary>
    public static readonly Dictionary<string, string> StandInWords = new Dictionary<string, string> { { "item_wood", "Wood" } };

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { sb.Append(text[i++]); continue; }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            string token = text.Substring(i + 1, j - i - 1);
            sb.Append(token.StartsWith("KEY_", StringComparison.Ordinal) ? GetBoundKeyString(token.Substring(4))
                : StandInWords.TryGetValue(token, out string word) ? word : token);
            i = j;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads a fixed table, not the player's key bindings as the game does; a binding not in the
    /// table gives its own name back, or empty text when emptyStringOnMissing is set.
    /// </summary>
    public string GetBoundKeyString(string bindingName, bool emptyStringOnMissing = false)
    {
        if (StandInKeys.TryGetValue(bindingName, out string key)) return key;
        return emptyStringOnMissing ? "" : bindingName;
    }
}

/// <summary>The game's input: buttons by name, set by the host or a test.</summary>
public class ZInput
{
    public static ZInput instance = new ZInput();
    private static readonly Dictionary<string, bool> s_buttons = new Dictionary<string, bool>();
    private static readonly Dictionary<string, int> s_changedFrame = new Dictionary<string, int>();
    private static float s_scroll;
    public static bool StandInGamepad;

    /// <summary>Presses (down = true) or releases a named button ("Attack", "Use", "Jump", ...).</summary>
    public static void StandInSetButton(string name, bool down)
    {
        s_buttons.TryGetValue(name, out bool was);
        if (was == down) return;
        s_buttons[name] = down;
        s_changedFrame[name] = Time.frameCount + 1;
    }

    /// <summary>The mouse wheel's value until set again.</summary>
    public static void StandInSetScroll(float value) => s_scroll = value;

    private static Vector2 s_look;

    /// <summary>Mouse movement (degrees: x turns right, y looks up) that the player takes in its next frame.</summary>
    public static void StandInSetLook(Vector2 delta) => s_look += delta;

    public static Vector2 StandInTakeLook()
    {
        Vector2 look = s_look;
        s_look = Vector2.zero;
        return look;
    }

    public static void StandInReleaseAll()
    {
        foreach (string name in new List<string>(s_buttons.Keys)) StandInSetButton(name, false);
        s_scroll = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out bool down) && down;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) =>
        GetButton(name) && s_changedFrame.TryGetValue(name, out int f) && f == Time.frameCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) =>
        !GetButton(name) && s_changedFrame.TryGetValue(name, out int f) && f == Time.frameCount;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => s_scroll;

    public static bool IsGamepadActive() => StandInGamepad;

    /// <summary>
    /// Always 0 in this stub, unlike the game, which reads the gamepad's left stick;
    /// GetJoyLeftStickY below does the same.
    /// </summary>
    public static float GetJoyLeftStickX() => 0f;
    public static float GetJoyLeftStickY() => 0f;
}

public class Terminal : MonoBehaviour
{
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public class Chat : Terminal
{
    public static Chat m_instance;
    public static Chat instance => m_instance;
    public void Awake() { m_instance = this; }
}

public class Console : Terminal
{
    public static bool StandInVisible;
    /// <summary>
    /// Gives a flag set by the host or a test, not whether the console is open as in the game;
    /// Menu, InventoryGui, Minimap and TextInput below work the same way.
    /// </summary>
    public static bool IsVisible() => StandInVisible;
}

public class Menu : MonoBehaviour
{
    public static bool StandInVisible;
    public static bool IsVisible() => StandInVisible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool StandInVisible;
    public static bool IsVisible() => StandInVisible;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public static bool StandInOpen;
    public static bool IsOpen() => StandInOpen;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public static bool StandInVisible;
    public static bool IsVisible() => StandInVisible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>Every message shown to the player, oldest first.</summary>
    public static readonly List<string> StandInMessages = new List<string>();

    public static MessageHud m_instance;
    public static MessageHud instance => m_instance;

    public void Awake() { m_instance = this; }

    /// <summary>
    /// Only adds the localized text (with " x" and the amount when it is above 1) to
    /// StandInMessages, while the game shows the message on screen; the icon and the two bool
    /// arguments are ignored here.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool a = false, bool b = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        string shown = Localization.instance.Localize(text);
        if (amount > 1) shown += " x" + amount;
        StandInMessages.Add(shown);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public Image m_crosshair;
    public TMP_Text m_hoverName;
    /// <summary>The hover text shown this frame (what the hovered object's GetHoverText said).</summary>
    public static string StandInHoverText = "";
    public void Awake() { instance = this; }

    /// <summary>Shows what the local player looks at: the hovered object's hover text, each frame.</summary>
    public void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        GameObject hover = p != null ? p.GetHoverObject() : null;
        Hoverable h = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        StandInHoverText = h != null ? h.GetHoverText() ?? "" : "";
        if (m_hoverName != null) m_hoverName.text = StandInHoverText;
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public void Awake() { instance = this; }
}

/// <summary>The camera: follows the local player from behind at m_distance, looking where the player looks.</summary>
public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;
    public static GameCamera instance => m_instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;
    public float m_height = 0.2f;
    public Vector3 m_offset = new Vector3(0.3f, 0f, 0f);

    public void Awake() { m_instance = this; }
    public void OnDestroy() { if (m_instance == this) m_instance = null; }

    public void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel != 0f && !p.InPlaceMode())
            m_distance = Mathf.Clamp(m_distance - wheel / 120f * m_zoomSens * 0.1f, m_minDistance, m_maxDistance);
        Vector3 dir = p.GetLookDir();
        Vector3 eye = p.GetEyePoint() + Vector3.up * m_height;
        Quaternion look = Quaternion.LookRotation(dir);
        transform.position = eye - dir * m_distance + look * m_offset;
        transform.rotation = look;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public float m_ashDamage = 5f;
    public void Awake() { instance = this; }
}

public class World
{
    public string m_name = "StandInWorld";
    public string m_seedName = "StandInSeed";
}
