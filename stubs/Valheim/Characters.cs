// Stand-in for the game's characters (Character, Humanoid, Player, HitData): health, damage and death, walking along
// the solid height, leaps under gravity. Not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    internal float m_damage;
    internal Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public bool m_flying;
    public float m_runSpeed = 7f;
    internal float m_speed = 4f;
    internal float m_walkSpeed = 1.6f;
    internal float m_health = 100f;
    internal bool m_tamed;
    internal int m_level = 1;
    public Action<float, Character> m_onDamaged;

    private HitData m_lastHit;
    private bool m_dead;
    private bool m_walk;
    private bool m_airborne;
    private Vector3 m_velocity;
    private Vector3 m_moveDir;

    internal static readonly List<Character> s_characters = new List<Character>();

    private protected virtual void Awake() => s_characters.Add(this);

    private protected virtual void OnDestroy() => s_characters.Remove(this);

    // A leap flies under gravity until the body comes down on something solid.
    private void Update()
    {
        if (!m_airborne) return;
        float dt = Time.deltaTime;
        m_velocity = m_velocity + Physics.gravity * dt;
        Vector3 next = transform.position + m_velocity * dt;
        if (m_velocity.y <= 0f && ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(next, out float ground) && next.y <= ground)
        {
            next.y = ground;
            m_airborne = false;
            m_velocity = Vector3.zero;
        }
        transform.position = next;
    }

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public bool IsFlying() => m_flying;
    public bool IsOnGround() => !m_airborne;
    public bool IsSwimming() => false;
    public bool InAttack() => false;
    public Vector3 GetVelocity() => m_velocity;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetWalk(bool walk) => m_walk = walk;

    public void ForceJump(Vector3 velocity, bool resetFall = true)
    {
        m_airborne = true;
        m_velocity = velocity;
    }

    public void SetLevel(int level)
    {
        m_health = m_health / m_level * level;
        m_level = level;
    }

    internal void Damage(HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit;
        m_health -= hit.m_damage;
        m_onDamaged?.Invoke(hit.m_damage, hit.GetAttacker());
        if (m_health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        m_dead = true;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else DestroyImmediate(gameObject);
    }

    // One step toward a point at run, walk or normal speed, along the solid height. A rise higher than the climb is
    // refused: the body stays and false comes back. In the air the leap decides where it goes.
    internal bool StepToward(Vector3 point, float dt, bool run, float climb)
    {
        if (m_airborne) return true;
        Vector3 pos = transform.position;
        Vector3 flat = point - pos;
        flat.y = 0f;
        float distance = flat.magnitude;
        if (distance < 1e-4f)
        {
            Stop();
            return true;
        }
        m_moveDir = flat / distance;
        float speed = run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        float length = Mathf.Min(speed * dt, distance);
        Vector3 next = pos;
        // Felt out in short pieces, so a thin wall is not stepped over.
        for (float done = 0f; done < length;)
        {
            done = Mathf.Min(length, done + 0.1f);
            Vector3 at = pos + m_moveDir * done;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float height))
            {
                if (height - next.y > climb) break;
                at.y = height;
            }
            next = at;
        }
        if (next == pos)
        {
            m_velocity = Vector3.zero;
            return false;
        }
        m_velocity = (next - pos) / dt;
        transform.position = next;
        return true;
    }

    internal void Stop()
    {
        if (m_airborne) return;
        m_velocity = Vector3.zero;
        m_moveDir = Vector3.zero;
    }

    internal void Face(Vector3 direction)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(direction);
    }
}

public class Humanoid : Character
{
    private Inventory m_inventory;
    internal ItemDrop.ItemData m_currentWeapon;

    private protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_currentWeapon;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    internal string m_name = "Player";
    internal bool m_ghostMode;
    internal bool m_debugFly;

    private protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_name;
    public bool InGhostMode() => m_ghostMode;
    public bool InDebugFlyMode() => m_debugFly;
    public override bool IsPlayer() => true;
}
