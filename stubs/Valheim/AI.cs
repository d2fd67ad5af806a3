// Stand-in for the game's creature AI (BaseAI, MonsterAI): each frame a monster looks for a player it can sense,
// keeps it as its target and runs to it, or idles. Not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly int SightMask = LayerMask.GetMask("terrain", "static_solid", "piece");
    private static readonly List<BaseAI> m_instances = new List<BaseAI>();

    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_viewRange = 30f;
    internal float m_hearRange = 20f;
    internal bool m_huntPlayer;
    internal bool m_sleeping;
    internal bool m_alerted;

    private ZNetView m_nview;
    private protected Character m_character;
    private float m_timeSinceHurt = 9999f;
    private Vector3 m_randomMoveTarget;
    private bool m_haveRandomMoveTarget;

    public static List<BaseAI> BaseAIInstances => m_instances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_character.m_onDamaged += OnDamaged;
    }

    private void OnDestroy() => m_instances.Remove(this);

    private void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        float dt = Time.deltaTime;
        m_timeSinceHurt += dt;
        UpdateAI(dt);
    }

    private protected virtual bool UpdateAI(float dt) => true;

    private void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
    }

    public bool CanSeeTarget(Character target)
    {
        if (target == null) return false;
        Vector3 eye = transform.position + Vector3.up;
        Vector3 to = target.transform.position + Vector3.up - eye;
        float distance = to.magnitude;
        if (distance > m_viewRange) return false;
        return distance < 0.01f || !Physics.Raycast(eye, to, out RaycastHit _, distance, SightMask);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private protected bool CanSenseTarget(Character target, bool passiveAggresive)
    {
        if (target == null) return false;
        return CanSeeTarget(target) || Vector3.Distance(transform.position, target.transform.position) <= m_hearRange;
    }

    public bool HuntPlayer() => m_huntPlayer;
    public bool IsSleeping() => m_sleeping;

    // Walks or runs one frame toward the point. True on arrival, and also when the way on is refused: the creature
    // gives up on that point as the game does when it finds no path.
    private protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(point, transform.position) <= Mathf.Max(dist, 0.1f))
        {
            StopMoving();
            return true;
        }
        float climb = Pathfinding.instance != null ? Pathfinding.instance.ClimbOf(m_pathAgentType) : 0.3f;
        if (!m_character.StepToward(point, dt, run, climb)) return true;
        LookAt(point);
        return false;
    }

    private protected void SetAlerted(bool alert) => m_alerted = alert;

    private protected void LookAt(Vector3 point) => m_character.Face(point - transform.position);

    public void LookTowards(Vector3 dir) => m_character.Face(dir);

    public void StopMoving() => m_character.Stop();

    private protected void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        if (!m_haveRandomMoveTarget || Utils.DistanceXZ(m_randomMoveTarget, point) > distance)
        {
            Vector2 offset = Random.insideUnitCircle * distance;
            m_randomMoveTarget = new Vector3(point.x + offset.x, point.y, point.z + offset.y);
            m_haveRandomMoveTarget = true;
        }
        if (MoveTo(dt, m_randomMoveTarget, 0.5f, run)) m_haveRandomMoveTarget = false;
    }

    // With nothing to do the creature stands where it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private protected void IdleMovement(float dt)
    {
        StopMoving();
    }
}

public class MonsterAI : BaseAI
{
    private const float AttackRange = 1.5f;
    private const float TargetSearchInterval = 1f;
    private const float ForgetTargetSeconds = 30f;

    public float m_fleeIfLowHealth;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeIfNotAlerted;
    public bool m_avoidLand;

    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private Vector3 m_lastKnownTargetPos;
    private bool m_beenAtLastPos;
    private float m_timeSinceSensedTargetCreature;
    private float m_updateTargetTimer;

    public bool IsEventCreature() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private protected override bool UpdateAI(float dt)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = TargetSearchInterval;
            if (m_targetCreature == null)
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead() || !CanSenseTarget(player, false)) continue;
                    m_targetCreature = player;
                    m_timeSinceSensedTargetCreature = 0f;
                    m_lastKnownTargetPos = player.transform.position;
                    SetAlerted(true);
                    break;
                }
            }
        }
        if (m_targetCreature == null)
        {
            IdleMovement(dt);
            return true;
        }

        if (CanSenseTarget(m_targetCreature, false))
        {
            m_timeSinceSensedTargetCreature = 0f;
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_beenAtLastPos = false;
        }
        else
        {
            m_timeSinceSensedTargetCreature += dt;
            if (m_timeSinceSensedTargetCreature > ForgetTargetSeconds)
            {
                m_targetCreature = null;
                IdleMovement(dt);
                return true;
            }
        }
        if (m_beenAtLastPos)
        {
            StopMoving();
            return true;
        }
        bool sensed = m_timeSinceSensedTargetCreature <= 0f;
        if (MoveTo(dt, m_lastKnownTargetPos, AttackRange, true))
        {
            if (!sensed) m_beenAtLastPos = true;
            LookAt(m_targetCreature.transform.position);
        }
        return true;
    }
}
