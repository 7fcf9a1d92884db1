// Stand-in for the game's BaseAI and MonsterAI: target, alert and straight-line movement each frame; no navmesh or senses beyond distance.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public float m_alertRange = 9999f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    /// <summary>
    /// None of the avoid and flee flags is read in this stub, while the game's BaseAI steers by
    /// them around fire, water and lava.
    /// </summary>
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_avoidLava = true;
    public bool m_fleeInLava = true;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public string m_alertedMessage = "";

    protected ZNetView m_nview;
    protected Character m_character;
    protected bool m_alerted;
    protected Vector3 m_spawnPoint;
    protected Vector3 m_randomMoveTarget;
    protected float m_randomMoveUpdateTimer;
    protected Vector3 m_moveDir;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
    }

    protected virtual void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        UpdateAI(Time.deltaTime);
    }

    public virtual void UpdateAI(float dt) => IdleMovement(dt);

    /// <summary>Walks to a random point near the spawn point now and then.</summary>
    protected void IdleMovement(float dt)
    {
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            Vector2 r = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(r.x, 0f, r.y);
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }

    /// <summary>Heads straight for the point; true once within dist of it.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= Mathf.Max(dist, 0.1f))
        {
            StopMoving();
            return true;
        }
        MoveTowards(d.normalized, run);
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        m_moveDir = dir;
        if (m_character == null) return;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
        if (dir.sqrMagnitude > 1e-6f) m_character.SetLookDir(dir);
    }

    public void StopMoving()
    {
        m_moveDir = Vector3.zero;
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    public void LookTowards(Vector3 dir)
    {
        if (m_character != null) m_character.SetLookDir(dir);
    }

    protected bool HavePath(Vector3 target)
        => Pathfinding.instance == null || Pathfinding.instance.HavePath(transform.position, target, m_pathAgentType);

    public bool IsAlerted() => m_alerted;
    public void Alert() => SetAlerted(true);
    /// <summary>
    /// Alerting only sets the flag here, while the game's BaseAI also plays the alerted effects.
    /// </summary>
    protected virtual void SetAlerted(bool alert) => m_alerted = alert;

    public virtual Character GetTargetCreature() => null;
    public virtual StaticTarget GetStaticTarget() => null;
    public bool HaveTarget() => GetTargetCreature() != null || GetStaticTarget() != null;
    public virtual void OnDamaged(HitData hit) { }

    public Character HaveHurtFriendInRange(List<Character> characters, float range)
    {
        foreach (Character c in characters)
            if (c != null && c != m_character && !c.IsDead() && !IsEnemy(m_character, c) && c.GetHealth() < c.GetMaxHealth()
                && Vector3.Distance(c.transform.position, transform.position) <= range)
                return c;
        return null;
    }

    /// <summary>Players and their tamed creatures stand on one side; the monster factions leave each other alone.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.m_group != "" && a.m_group == b.m_group) return false;
        bool aPlayers = a.IsPlayer() || a.IsTamed() || a.GetFaction() == Character.Faction.Players;
        bool bPlayers = b.IsPlayer() || b.IsTamed() || b.GetFaction() == Character.Faction.Players;
        if (aPlayers && bPlayers) return false;
        if (a.GetFaction() == Character.Faction.TrainingDummy || b.GetFaction() == Character.Faction.TrainingDummy) return true;
        return aPlayers || bPlayers;
    }
}

public class MonsterAI : BaseAI
{
    /// <summary>
    /// Of these settings, only m_maxChaseDistance and m_sleeping are read here, so fleeing,
    /// circling, intercepting, hunting, consuming items and static targets, which the game's
    /// MonsterAI acts on, never happen in this stub.
    /// </summary>
    public float m_maxChaseDistance;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;
    public bool m_circulateWhileCharging;
    public bool m_circulateWhileChargingFlying;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetDistance = 10f;
    public float m_interceptTimeMax;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public bool m_canBeAlerted = true;
    public bool m_sleeping;
    public EffectList m_wakeupEffects = new EffectList();
    public EffectList m_sleepEffects = new EffectList();
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private GameObject m_follow;

    public override Character GetTargetCreature() => m_targetCreature;
    public override StaticTarget GetStaticTarget() => m_targetStatic;

    public void SetTarget(Character attacker)
    {
        m_targetCreature = attacker;
        if (attacker != null) SetAlerted(true);
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;

    public override void OnDamaged(HitData hit)
    {
        Character attacker = hit.GetAttacker();
        if (attacker != null && m_targetCreature == null && IsEnemy(m_character, attacker)) SetTarget(attacker);
    }

    /// <summary>Picks the nearest enemy in view, chases it and attacks in weapon range; follows or idles otherwise.</summary>
    public override void UpdateAI(float dt)
    {
        // No code here clears m_sleeping, so a sleeping monster stays idle for good, while the
        // game's MonsterAI wakes it when it notices an enemy.
        if (m_sleeping) return;
        if (m_targetCreature != null && (m_targetCreature.IsDead()
            || (m_maxChaseDistance > 0f && Vector3.Distance(m_targetCreature.transform.position, m_spawnPoint) > m_maxChaseDistance)))
            m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        if (m_targetCreature != null)
        {
            var humanoid = m_character as Humanoid;
            if (humanoid != null && humanoid.GetCurrentWeapon() == null) humanoid.EquipBestWeapon(m_targetCreature, null, null, null);
            var weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            if (MoveTo(dt, m_targetCreature.transform.position, range, true))
            {
                LookTowards(m_targetCreature.transform.position - transform.position);
                if (humanoid != null && !humanoid.InAttack()) humanoid.StartAttack(m_targetCreature, false);
            }
            return;
        }
        if (m_follow != null)
        {
            MoveTo(dt, m_follow.transform.position, 3f, false);
            return;
        }
        IdleMovement(dt);
    }

    /// <summary>
    /// The nearest living enemy within m_viewRange wins, whatever the angle or cover, so
    /// m_viewAngle and line of sight, which the game checks, play no part.
    /// </summary>
    private Character FindEnemy()
    {
        Character best = null;
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= bestDist) { best = c; bestDist = d; }
        }
        return best;
    }
}
