// Stand-in for the game's Character: health kept in its ZDO, damage lowers it, death at 0; no animation or physics.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 4f;
    public float m_swimSpeed = 2f;
    public EffectList m_deathEffects = new EffectList();
    public Action m_onDeath;
    public int m_level = 1;

    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected BaseAI m_baseAI;
    protected HitData m_lastHit;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_tamed;
    protected bool m_dead;
    protected Ship m_standingOnShip;
    protected bool m_staggering;
    protected bool m_dodgeInvincible;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update() => CustomFixedUpdate(Time.deltaTime);

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        UpdateWalking(fixedDeltaTime);
    }

    protected virtual void UpdateWalking(float dt)
    {
        if (IsDead() || m_moveDir.sqrMagnitude < 1e-6f) return;
        transform.position += m_moveDir * ((m_run ? m_runSpeed : m_walkSpeed) * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_run = run;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        transform.rotation = Quaternion.LookRotation(m_lookDir);
    }

    public Vector3 GetLookDir() => m_lookDir;

    /// <summary>
    /// Unlike the game, where a jump launches the character upward, this only reports whether a
    /// jump is allowed and moves nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual bool Jump(bool force = false) => IsOnGround() && !IsDead();

    public bool IsOnGround() => !IsSwimming();
    /// <summary>
    /// Swimming, being in water and dodging are always false here, whereas the game tracks water
    /// depth and dodge state.
    /// </summary>
    public bool IsSwimming() => false;
    public bool InWater() => false;
    public bool InDodge() => false;
    public bool IsStaggering() => m_staggering;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsDodgeInvincible() => m_dodgeInvincible;
    public Ship GetStandingOnShip() => m_standingOnShip;
    internal void SetStandingOnShip(Ship ship) => m_standingOnShip = ship;
    /// <summary>
    /// The center is fixed one unit above the position, while the game takes it from the
    /// character's collider.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    public virtual bool IsPlayer() => false;
    public virtual bool InAttack() => false;
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public bool IsBoss() => m_boss;

    public bool IsTamed()
    {
        var zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public int GetLevel()
    {
        var zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetInt(ZDOVars.s_level, m_level) : m_level;
    }

    public void SetLevel(int level)
    {
        if (level < 1) level = 1;
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetMaxHealth(GetMaxHealthBase() * level);
        SetHealth(GetMaxHealth());
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMaxHealthBase() => m_health;

    public float GetMaxHealth()
    {
        var zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat(ZDOVars.s_maxHealth, GetMaxHealthBase()) : m_maxHealth > 0f ? m_maxHealth : GetMaxHealthBase();
    }

    private float m_maxHealth, m_localHealth = -1f;

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth()
    {
        var zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null) return zdo.GetFloat(ZDOVars.s_health, GetMaxHealth());
        return m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
    }

    public void SetHealth(float health)
    {
        if (health < 0f) health = 0f;
        m_localHealth = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f && !m_dead) OnDeath();
    }

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    /// <summary>
    /// showText is ignored here; the game shows a floating heal number when it is true.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public virtual bool IsDead() => m_dead;

    public virtual void Damage(HitData hit)
    {
        // The hit handler is called directly on this instance, while the game sends the hit as a
        // network call to the owner.
        if (m_nview == null || m_nview.IsValid()) RPC_Damage(0L, hit);
    }

    protected virtual void RPC_Damage(long sender, HitData hit)
    {
        // Only the owner of a networked character applies a hit to it.
        if (hit == null || IsDead() || IsDodgeInvincible() || m_nview != null && !m_nview.IsOwner()) return;
        m_lastHit = hit;
        // A player's hit is noted in the victim's ZDO: attackers<name> and the count of such players.
        string by = hit.m_attacker.IsNone() ? "" : ZDOMan.instance?.GetZDO(hit.m_attacker)?.GetString(ZDOVars.s_playerName, "") ?? "";
        var victim = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (by != "" && victim != null && !victim.GetBool($"{ZDOVars.s_attackers}{by}"))
        {
            victim.Set($"{ZDOVars.s_attackers}{by}", true);
            victim.Set(ZDOVars.s_attackers, victim.GetInt(ZDOVars.s_attackers) + 1);
        }
        if (m_baseAI != null) m_baseAI.OnDamaged(hit);
        // No resistances, blocking or stagger are applied here, unlike the game; the raw total
        // damage comes straight off the health.
        float damage = hit.GetTotalDamage();
        if (damage > 0f) SetHealth(GetHealth() - damage);
    }

    public HitData GetLastHit() => m_lastHit;

    protected virtual void OnDeath()
    {
        m_dead = true;
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    [MethodImpl(MethodImplOptions.NoInlining)] public virtual float GetRandomSkillFactor(Skills.SkillType skill) => 1f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0) { }

    [MethodImpl(MethodImplOptions.NoInlining)] public virtual string GetHoverText() => GetHoverName();

    public virtual string GetHoverName()
    {
        var zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        string tamedName = zdo != null ? zdo.GetString(ZDOVars.s_tamedName, "") : "";
        return tamedName != "" ? tamedName : m_name;
    }
}
