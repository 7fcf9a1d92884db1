// Stand-in for the networking types (THROWAWAY, the lead deletes this file at merge: wt-net owns ZDO, ZNetView, ZNetScene...).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public static readonly ZDOID None = default(ZDOID);
    public long UserID; public uint ID;
    public bool IsNone() => UserID == 0 && ID == 0;
}

public class ZDO
{
    public ZDOID m_uid;
    public long GetOwner() => 0L;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private T Get<T>(string key, T def) => m_values.TryGetValue(key, out var v) && v is T t ? t : def;
    public void Set(int key, float value) => m_values["f" + key] = value;
    public void Set(int key, int value, bool okForNotOwner = false) => m_values["i" + key] = value;
    public void Set(int key, long value) => m_values["l" + key] = value;
    public void Set(int key, bool value) => m_values["i" + key] = value ? 1 : 0;
    public void Set(int key, string value) => m_values["s" + key] = value;
    public void Set(int key, byte[] value) => m_values["b" + key] = value;
    public void Set(int key, Vector3 value) => m_values["v" + key] = value;
    public void Set(string key, float value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, long value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, string value) => Set(key.GetStableHashCode(), value);
    public float GetFloat(int key, float def = 0f) => Get("f" + key, def);
    public int GetInt(int key, int def = 0) => Get("i" + key, def);
    public long GetLong(int key, long def = 0L) => Get("l" + key, def);
    public bool GetBool(int key, bool def = false) => Get("i" + key, def ? 1 : 0) != 0;
    public string GetString(int key, string def = "") => Get("s" + key, def);
    public byte[] GetByteArray(int key, byte[] def = null) => Get("b" + key, def);
    public float GetFloat(string key, float def = 0f) => GetFloat(key.GetStableHashCode(), def);
    public long GetLong(string key, long def = 0L) => GetLong(key.GetStableHashCode(), def);
    public string GetString(string key, string def = "") => GetString(key.GetStableHashCode(), def);
}

public static class ZDOVars
{
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_beardItem = "beardItem".GetStableHashCode();
    public static readonly int s_chestItem = "chestItem".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_hairColor = "hairColor".GetStableHashCode();
    public static readonly int s_hairItem = "hairItem".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_helmetItem = "helmetItem".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_leftBackItem = "leftBackItem".GetStableHashCode();
    public static readonly int s_leftBackItemQuality = "leftBackItemQuality".GetStableHashCode();
    public static readonly int s_leftBackItemVariant = "leftBackItemVariant".GetStableHashCode();
    public static readonly int s_leftItem = "leftItem".GetStableHashCode();
    public static readonly int s_leftItemVariant = "leftItemVariant".GetStableHashCode();
    public static readonly int s_legItem = "legItem".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_maxHealth = "maxHealth".GetStableHashCode();
    public static readonly int s_modelIndex = "modelIndex".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "pickedTime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_rightBackItem = "rightBackItem".GetStableHashCode();
    public static readonly int s_rightBackItemQuality = "rightBackItemQuality".GetStableHashCode();
    public static readonly int s_rightItem = "rightItem".GetStableHashCode();
    public static readonly int s_skinColor = "skinColor".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_startTime = "startTime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "tamedName".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str) { int h = 5381; foreach (char c in str) h = h * 33 + c; return h; }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    private ZDO m_zdo = new ZDO();
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => true;
    public void ClaimOwnership() { }
    public void Register(string name, Action<long> f) { }
    public void Register<T>(string name, Action<long, T> f) { }
    public void Register<T, U>(string name, Action<long, T, U> f) { }
    public void InvokeRPC(string method, params object[] parameters) { }
    public void InvokeRPC(long targetID, string method, params object[] parameters) { }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
    public GameObject FindInstance(ZDOID id) => null;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time);
}

public class ZPackage
{
    public ZPackage() { }
    public ZPackage(byte[] data) { }
    public byte[] GetArray() => new byte[0];
    public void Write(int v) { } public void Write(long v) { } public void Write(float v) { } public void Write(bool v) { } public void Write(string v) { }
    public int ReadInt() => 0; public long ReadLong() => 0; public float ReadSingle() => 0; public bool ReadBool() => false; public string ReadString() => "";
}

public class ZSyncAnimation : MonoBehaviour { }
