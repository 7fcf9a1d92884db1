// Stand-in for the game's HitData and DamageTypes: the damage of one hit, its place, direction and attacker.
using UnityEngine;

public struct DamageTypes
{
    public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

    public float GetTotalDamage()
        => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

    public void Modify(float multiplier)
    {
        m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
        m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
        m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
    }

    public void Add(DamageTypes other, int multiplier = 1)
    {
        m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
        m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
        m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
        m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
    }

    public DamageTypes Clone() => this;
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public HitData Clone() => (HitData)MemberwiseClone();
}
