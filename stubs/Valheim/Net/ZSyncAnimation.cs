// Stand-in for the game's synced animator: keeps the values set; nothing is animated here.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetFloat(int hash, float value) => m_values[hash] = value;
    public void SetInt(string name, int value) => m_values[GetHash(name)] = value;
    public void SetTrigger(string name) => m_values[GetHash(name)] = true;
}
