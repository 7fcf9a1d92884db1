// Stand-in for the game's EffectList (prefabs spawned for an event) and StatusEffect; no rendering or sound.
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => m_effectPrefabs != null && m_effectPrefabs.Length > 0;

    /// <summary>
    /// Scale, variant and owner are ignored here, whereas the game applies them to the spawned
    /// effects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID ownerID = default(ZDOID))
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs ?? new EffectData[0])
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            var go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class StatusEffect : Object
{
    public string m_name = "";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    protected Character m_character;
    protected float m_time;

    public virtual void Setup(Character character)
    {
        m_character = character;
        TriggerStartEffects();
    }

    public void TriggerStartEffects()
    {
        if (m_character != null) m_startEffects.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}
