// Stand-in for the game's Attack, Projectile and Aoe: a weapon's attack settings; projectiles fly without collision (no physics).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackStamina, m_attackEitr, m_attackHealth, m_attackHealthPercentage;
    public float m_attackUseAdrenaline, m_attackAdrenaline;
    public bool m_bowDraw;
    public float m_drawStaminaDrain, m_drawEitrDrain, m_reloadEitrDrain;
    public bool m_requiresReload;
    public bool m_loopingAttack;
    public float m_attackRange = 1.5f;
    public float m_attackDuration = 1f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f, m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f, m_projectileAccuracyMin = 20f;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public float m_launchAngle;
    public bool m_randomVelocity;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private bool m_projectileAttackStarted;
    private int m_projectileBurstsFired;
    private float m_time;
    private bool m_abort;
    private bool m_meleeDone;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_projectileBurstsFired = 0;
        m_projectileAttackStarted = false;
        m_abort = false;
        m_meleeDone = false;
        return character != null;
    }

    public void Update(float dt)
    {
        if (IsDone()) return;
        m_time += dt;
        if (m_attackType != AttackType.Projectile || m_attackProjectile == null)
        {
            if (!m_meleeDone && m_time >= m_attackDuration * 0.5f) { m_meleeDone = true; DoMeleeAttack(); }
            return;
        }
        m_projectileAttackStarted = true;
        if (m_projectileBurstsFired < m_projectileBursts && m_time >= m_projectileBurstsFired * m_burstInterval)
        {
            FireProjectileBurst();
            m_projectileBurstsFired++;
        }
    }

    /// <summary>Hits every enemy in front of the attacker within reach (no colliders: distance and facing only).</summary>
    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            Vector3 to = c.transform.position - t.position;
            if (c == m_character || c.IsDead() || to.magnitude > m_attackRange + 0.5f || Vector3.Dot(to.normalized, t.forward) < 0.3f) continue;
            if (!BaseAI.IsEnemy(m_character, c)) continue;
            var hit = NewHit(to.normalized);
            hit.m_point = c.GetCenterPoint();
            c.Damage(hit);
        }
    }

    private HitData NewHit(Vector3 dir)
    {
        var hit = new HitData { m_damage = m_weapon != null ? m_weapon.GetDamage() : default(DamageTypes), m_dir = dir, m_skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None };
        hit.SetAttacker(m_character);
        return hit;
    }

    private void FireProjectileBurst()
    {
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        var go = Object.Instantiate(m_attackProjectile, spawnPoint, Quaternion.LookRotation(aimDir));
        var hit = NewHit(aimDir);
        go.GetComponent<IProjectile>()?.Setup(m_character, aimDir * m_projectileVel, -1f, hit, m_weapon, null);
    }

    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform t = m_character.transform;
        spawnPoint = t.position + Vector3.up * 1.5f + t.forward * 0.5f;
        aimDir = t.forward;
    }

    public bool IsDone()
    {
        if (m_abort) return true;
        if (m_attackType == AttackType.Projectile && m_attackProjectile != null && !m_loopingAttack)
            return m_projectileBurstsFired >= m_projectileBursts;
        return !m_loopingAttack && m_time >= m_attackDuration;
    }

    public void Abort() => m_abort = true;
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public float m_gravity;
    public float m_drag;
    public float m_ttl = 4f;
    private Vector3 m_vel;
    private Character m_owner;
    private HitData m_originalHitData;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // Only owner, velocity and hit data are kept, while hitNoise, item and ammo are ignored,
        // unlike the game's Projectile, which stores them.
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel -= m_vel * Mathf.Clamp01(m_drag * dt);
        Vector3 from = transform.position;
        transform.position += m_vel * dt;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            // Hits an enemy's body (1 m around its centre) that the stretch flown this frame passes; friends are flown through.
            Vector3 path = transform.position - from, to = c.GetCenterPoint() - from;
            Vector3 nearest = from + path * Mathf.Clamp01(path.sqrMagnitude > 0f ? Vector3.Dot(to, path) / path.sqrMagnitude : 0f);
            if (c == m_owner || c.IsDead() || Vector3.Distance(c.GetCenterPoint(), nearest) > 1f || m_owner != null && !BaseAI.IsEnemy(m_owner, c)) continue;
            if (m_originalHitData != null) { m_originalHitData.m_point = transform.position; c.Damage(m_originalHitData); }
            Destroy(gameObject);
            return;
        }
        m_ttl -= dt;
        if (m_ttl <= 0f) Destroy(gameObject);
    }

    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        var view = collider.GetComponentInParent<ZNetView>();
        return view != null ? view.gameObject : collider.gameObject;
    }
}

public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public DamageTypes m_damage;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    private Character m_owner;

    public void Setup(Character owner) => m_owner = owner;

    [MethodImpl(MethodImplOptions.NoInlining)] public bool ShouldHit(Collider collider)
    {
        GameObject hit = Projectile.FindHitObject(collider);
        if (hit == null) return false;
        var c = hit.GetComponent<Character>();
        if (c == null) return true;
        if (c == m_owner) return m_hitOwner;
        return m_hitFriendly || m_owner == null || BaseAI.IsEnemy(m_owner, c);
    }
}
