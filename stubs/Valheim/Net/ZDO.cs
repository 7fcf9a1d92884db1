// Stand-in for the game's network object: typed values keyed by hashed name.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public ObjectType Type;
    public uint DataRevision { get; private set; }
    public bool Persistent = true;
    public bool Distant;
    internal ZDOMan m_zdoMan;

    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool IsValid() => m_zdoMan != null && m_zdoMan.GetZDO(m_uid) == this;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; Changed(); }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        Vector2s from = ZoneSystem.GetZone(m_position);
        m_position = pos;
        Changed();
        m_zdoMan?.Moved(this, from);
    }
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; Changed(); }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    /// <summary>
    /// Owner changes bump DataRevision here; the game's ZDO tracks them with a separate owner
    /// revision.
    /// </summary>
    public void SetOwner(long uid) { m_owner = uid; Changed(); }

    private void Changed() => DataRevision++;

    /// <summary>
    /// Each write bumps DataRevision even when the stored value is unchanged; the game's ZDO only
    /// raises it when the value differs.
    /// </summary>
    private void Put<T>(int key, T value) { m_values[(typeof(T), key)] = value; Changed(); }
    private T Read<T>(int key, T def) => m_values.TryGetValue((typeof(T), key), out object v) ? (T)v : def;

    public void Set(int key, int value, bool okForNotOwner = false) => Put(key, value);
    public void Set(int key, float value) => Put(key, value);
    public void Set(int key, long value) => Put(key, value);
    public void Set(int key, bool value) => Put(key, value ? 1 : 0);
    public void Set(int key, string value) => Put(key, value);
    public void Set(int key, Vector3 value) => Put(key, value);
    public void Set(int key, Quaternion value) => Put(key, value);
    public void Set(int key, byte[] value) => Put(key, value);
    public void Set(int key, ZDOID value) => Put(key, value);
    public void Set(string key, int value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, float value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, long value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, bool value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, string value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, Vector3 value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, Quaternion value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, byte[] value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, ZDOID value) => Set(key.GetStableHashCode(), value);

    public int GetInt(int key, int def = 0) => Read(key, def);
    public float GetFloat(int key, float def = 0f) => Read(key, def);
    public long GetLong(int key, long def = 0L) => Read(key, def);
    public bool GetBool(int key, bool def = false) => Read(key, def ? 1 : 0) != 0;
    public string GetString(int key, string def = "") => Read(key, def);
    public Vector3 GetVec3(int key, Vector3 def) => Read(key, def);
    public bool GetVec3(int key, out Vector3 value)
    {
        bool found = m_values.TryGetValue((typeof(Vector3), key), out object v);
        value = found ? (Vector3)v : Vector3.zero;
        return found;
    }
    public byte[] GetByteArray(int key, byte[] def = null) => Read(key, def);
    public ZDOID GetZDOID(int key) => Read(key, ZDOID.None);
    public int GetInt(string key, int def = 0) => GetInt(key.GetStableHashCode(), def);
    public float GetFloat(string key, float def = 0f) => GetFloat(key.GetStableHashCode(), def);
    public long GetLong(string key, long def = 0L) => GetLong(key.GetStableHashCode(), def);
    public bool GetBool(string key, bool def = false) => GetBool(key.GetStableHashCode(), def);
    public string GetString(string key, string def = "") => GetString(key.GetStableHashCode(), def);
    public Vector3 GetVec3(string key, Vector3 def) => GetVec3(key.GetStableHashCode(), def);
    public bool GetVec3(string key, out Vector3 value) => GetVec3(key.GetStableHashCode(), out value);
    public byte[] GetByteArray(string key, byte[] def = null) => GetByteArray(key.GetStableHashCode(), def);
}
