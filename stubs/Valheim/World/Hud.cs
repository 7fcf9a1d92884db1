// Stand-in for the game's screen and chat types (MessageHud, Chat, Localization, menus, the map's pins, input); no client UI: menus are never open.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    protected virtual void Awake() => instance = this;

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, object icon = null, bool showIcon = false, bool bypassQueue = false)
        => m_messages.Add(text);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public readonly Dictionary<GameObject, string> m_npcTexts = new Dictionary<GameObject, string>();

    protected virtual void Awake() => instance = this;

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Always false here; in the game it tells whether the chat input field has focus.
    /// </summary>
    public bool HasFocus() => false;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
        => m_npcTexts[talker] = text;
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        foreach (var kv in m_translations) text = text.Replace("$" + kv.Key, kv.Value);
        return text;
    }
}

public class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;
    private void Update() { }
}

public class InventoryGui : MonoBehaviour { public static bool IsVisible() => false; }

public class StoreGui : MonoBehaviour { public static bool IsVisible() => false; }

/// <summary>The player's map: its pins are plain state (nothing is drawn).</summary>
public class Minimap : MonoBehaviour
{
    public enum PinType { Ping }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;
    public static bool IsOpen() => false;

    /// <summary>
    /// save, isChecked and ownerID are ignored in this stub; the game keeps them on the pin.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class Console : MonoBehaviour { public static bool IsVisible() => false; }

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key) => false;
    public static bool GetButtonDown(string name) => false;
}
