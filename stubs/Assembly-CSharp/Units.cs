// A plain stand-in of the game's units, for building and testing the plug-in: a unit is a root object
// with its data, API, health, holding and weapon handlers, and a simple body (one hip rigidbody with a
// box, the other parts as light rigidbodies whose pushes pass to the hip). Only the members the plug-in
// uses, plus what the simulation needs to run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>The two sides of a battle.</summary>
    public enum Team { Red = 0, Blue = 1 }

    /// <summary>A unit of the battle: the root object of a fighter.</summary>
    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public UnitAPI api;
        public HoldingHandler holdingHandler;
        internal WeaponHandler m_weaponHandler;
        public WeaponHandler WeaponHandler => m_weaponHandler;
        public UnitBlueprint unitBlueprint;

        /// <summary>Distance at which the unit counts as in range of its target.</summary>
        public float m_AttackDistance = 1.5f;
        /// <summary>Distance the unit keeps from its target.</summary>
        public float m_PreferedDistance = 0.8f;
        /// <summary>Radius of the unit's body.</summary>
        public float thickness = 0.3f;
        public float targetingPriorityMultiplier = 1f;
        public bool dead;
        public bool IsInPool { get; internal set; }
        public bool IsRider { get; internal set; }
        internal Team m_team;
        public Team Team => m_team;

        // ---- simulation ----
        /// <summary>Walking speed in m/s at movement speed 1.</summary>
        internal float m_walkSpeed = 3.5f;
        internal bool m_ranged;
        // the current route (from the last path that reached the unit) and its index
        internal readonly List<Vector3> m_route = new List<Vector3>();
        internal int m_routeIndex;
        internal float m_nextPath;
        internal Unity.Entities.Entity m_pathTarget;
        // player input for a possessed unit
        internal Vector3 m_playerMove;
        internal float m_stepTimer;

        /// <summary>Kills the unit (the game's death: data, entity, held weapons).</summary>
        internal void OnDeath()
        {
            if (dead) return;
            dead = true;
            data.Dead = true;
            data.fallTime = float.PositiveInfinity;
            data.muscleControl = 0f;
            data.ragdollControl = 0f;
            var w = Unity.Entities.World.Active;
            var em = w != null ? w.GetExistingManager<Unity.Entities.EntityManager>() : null;
            var goe = GetComponent<Unity.Entities.GameObjectEntity>();
            if (em != null && goe != null && em.Exists(goe.Entity) && !em.HasComponent<Landfall.TABS.AI.Components.IsDead>(goe.Entity))
                em.AddComponentData(goe.Entity, new Landfall.TABS.AI.Components.IsDead());
            if (holdingHandler != null) holdingHandler.LetGoOfAll();
        }

        /// <summary>Each fixed step: the body follows the look direction and speed the API received.</summary>
        void FixedUpdate()
        {
            if (data == null || data.mainRig == null) return;
            float dt = Time.deltaTime;
            data.Body(dt);
            Rigidbody rig = data.mainRig;
            Vector3 v = rig.velocity;
            if (dead || IsInPool)
            {
                // a body on the ground: friction stops it
                Vector3 f = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), Vector3.zero, 6f * dt);
                rig.velocity = new Vector3(f.x, v.y, f.z);
                return;
            }
            Separate(dt);
            Vector3 want = Vector3.zero;
            Vector3 look = api != null ? api.m_lookDirection : Vector3.zero;
            float speed = api != null ? api.m_movementSpeed : 0f;
            if (api != null && api.IsPossessed) { look = m_playerMove; speed = m_playerMove.sqrMagnitude > 0.0001f ? 1f : 0f; }
            look.y = 0f;
            bool standing = data.fallTime <= 0f;
            if (standing && look.sqrMagnitude > 0.0001f)
            {
                want = look.normalized * (Mathf.Max(0f, speed) * m_walkSpeed);
                // the body turns toward the look direction, 360 degrees a second
                Quaternion to = Quaternion.LookRotation(look.normalized, Vector3.up);
                data.m_yaw = Quaternion.RotateTowards(data.m_yaw, to, 360f * dt);
            }
            if (standing)
            {
                // horizontal velocity goes toward the wanted one (10 m/s² of grip)
                Vector3 flat = new Vector3(v.x, 0f, v.z);
                Vector3 nv = Vector3.MoveTowards(flat, want, 10f * dt);
                rig.velocity = new Vector3(nv.x, v.y, nv.z);
                if (want.sqrMagnitude > 0.01f)
                {
                    m_stepTimer += dt;
                    if (m_stepTimer > 0.35f) { m_stepTimer = 0f; data.isRight = !data.isRight; }
                    data.groundedMovementDirectionObject.rotation = Quaternion.LookRotation(want.normalized, Vector3.up);
                }
            }
            else
            {
                // on the ground: a lying body slides on its clothes, a weak friction (2 m/s²) that pushes on it
                // (a crawl, a drag) overcome
                Vector3 flat = new Vector3(v.x, 0f, v.z);
                Vector3 nv = Vector3.MoveTowards(flat, Vector3.zero, 2f * dt);
                rig.velocity = new Vector3(nv.x, v.y, nv.z);
            }
        }

        /// <summary>Living standing units don't stand inside each other: each steps out of the others' bodies.</summary>
        internal static readonly List<Unit> s_live = new List<Unit>();

        void OnEnable() { if (!s_live.Contains(this)) s_live.Add(this); }
        void OnDisable() => s_live.Remove(this);

        void Separate(float dt)
        {
            Vector3 p = data.mainRig.position;
            Vector3 push = Vector3.zero;
            foreach (Unit o in s_live)
            {
                if (o == this || o == null || o.dead || o.data == null || o.data.mainRig == null) continue;
                Vector3 d = p - o.data.mainRig.position; d.y = 0f;
                float min = thickness + o.thickness;
                float m = d.magnitude;
                if (m >= min || Mathf.Abs(p.y - o.data.mainRig.position.y) > 1.5f) continue;
                if (m < 1e-4f) d = new Vector3(GetInstanceID() < o.GetInstanceID() ? 1f : -1f, 0f, 0f); else d /= m;
                push += d * (min - m);
            }
            if (push.sqrMagnitude > 0f) data.mainRig.position = p + push * 0.5f;
        }
    }

    /// <summary>The database entry of a unit kind.</summary>
    public class DatabaseEntity
    {
        public string Name;
    }

    /// <summary>A unit kind: its name, cost and the objects spawned on it.</summary>
    public class UnitBlueprint : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public GameObject[] objectsToSpawnAsChildren = new GameObject[0];
        public int cost = 100;
        public int GetUnitCost(bool includeChildren = true) => cost;
    }
}

namespace Landfall.TABS.AI
{
    /// <summary>The unit's side of the game's AI: what it is told to do, and what it is.</summary>
    public class UnitAPI : MonoBehaviour
    {
        // obstacles that the unit's sight and path checks look for (the map's layer)
        private LayerMask m_raycastMask = 1;
        internal Unit m_unit;
        internal Vector3 m_lookDirection;
        internal float m_movementSpeed;
        internal bool m_possessed;
        internal int m_lookCalls, m_speedCalls;

        public bool IsPossessed => m_possessed;
        public bool IsRemotelyControlled => false;
        public bool Active => m_unit != null && !m_unit.dead && !m_unit.IsInPool && enabled;
        public bool IsRangedUnit => m_unit != null && m_unit.m_ranged;
        /// <summary>The kind of targeting the unit's AI uses (a component of its entity).</summary>
        public Unity.Entities.IComponentData CurrentTargetingType => new Landfall.TABS.AI.Components.Tags.EnemyLeastWeightTargeting();

        /// <summary>The direction the unit faces and walks (world space, flat).</summary>
        public Vector3 LookDirection => m_lookDirection;
        /// <summary>The movement speed (1 = walking speed).</summary>
        public float MovementSpeed => m_movementSpeed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLookDirection(Vector3 localDirection)
        {
            m_lookCalls++;
            m_lookDirection = localDirection;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(float movementSpeed)
        {
            m_speedCalls++;
            m_movementSpeed = movementSpeed;
        }

        /// <summary>Pushes the unit's distances and weapons to the AI after a change.</summary>
        public void UpdateECSValues()
        {
            if (m_unit == null) return;
            WeaponHandler wh = m_unit.WeaponHandler;
            m_unit.m_ranged = wh != null && wh.rightWeapon is RangeWeapon;
        }
    }
}

/// <summary>Everything the game knows about a unit's body, health and fight.</summary>
public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public Rigidbody mainRig;
    public Rigidbody hip;
    public Transform torso;
    public Transform head;
    public Transform rightArm;
    public Transform rightHand;
    public Transform leftHand;
    public Transform legLeft;
    public Transform legRight;
    public Transform footLeft;
    public Transform footRight;
    /// <summary>Faces where the unit faces (flat).</summary>
    public Transform characterForwardObject;
    /// <summary>Faces where the unit walks.</summary>
    public Transform groundedMovementDirectionObject;

    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;

    public float health = 100f;
    public float maxHealth = 100f;
    public bool Dead;

    public DataHandler targetData;
    public Rigidbody targetMainRig;
    public float distanceToTarget = float.PositiveInfinity;
    public bool inRange;
    public bool CanSeeTarget;

    /// <summary>The point under the body on the ground.</summary>
    public Vector3 groundPosition => mainRig != null ? new Vector3(mainRig.position.x, GroundY, mainRig.position.z) : transform.position;
    internal float GroundY;

    /// <summary>1 while the unit holds itself up, falling toward 0 while it lies.</summary>
    public float muscleControl = 1f;
    public float ragdollControl = 1f;
    /// <summary>Seconds the unit stays on the ground.</summary>
    public float fallTime;
    /// <summary>Seconds during which hits don't knock the unit down.</summary>
    public float cantFallForSeconds;
    /// <summary>Which foot steps.</summary>
    public bool isRight;

    internal Quaternion m_yaw = Quaternion.identity;
    internal readonly List<KeyValuePair<Rigidbody, Vector3>> m_parts = new List<KeyValuePair<Rigidbody, Vector3>>();

    /// <summary>
    /// The body each fixed step: pushes on the parts go to the hip, the parts go back to their places,
    /// the hip stands or lies, the control values follow, the timers run down.
    /// </summary>
    internal void Body(float dt)
    {
        if (mainRig == null) return;
        float total = mainRig.mass;
        foreach (var p in m_parts) total += p.Key.mass;
        Vector3 push = Vector3.zero;
        foreach (var p in m_parts)
        {
            Rigidbody r = p.Key;
            if (r == null) continue;
            Vector3 dv = r.velocity;
            push += dv * (r.mass / total);
            // the part moves with the hip; its own velocity only carries the next pushes
            r.velocity = Vector3.zero;
            r.angularVelocity = Vector3.zero;
            r.transform.localPosition = p.Value;
            r.transform.localRotation = Quaternion.identity;
        }
        // standing on the ground, the feet hold against sideways pushes on the body: friction up to its
        // weight and how hard the pushes press it down
        if (!Dead && fallTime <= 0f && mainRig.position.y - GroundY < 1.2f)
            push -= Vector3.ClampMagnitude(new Vector3(push.x, 0f, push.z), Mathf.Max(0f, -push.y) + 9.81f * dt);
        mainRig.velocity += push;
        if (!Dead)
        {
            if (fallTime > 0f) fallTime = Mathf.Max(0f, fallTime - dt);
            if (cantFallForSeconds > 0f) cantFallForSeconds = Mathf.Max(0f, cantFallForSeconds - dt);
        }
        bool lying = Dead || fallTime > 0f;
        float goal = lying ? 0.1f : 1f;
        muscleControl = Dead ? 0f : Mathf.MoveTowards(muscleControl, goal, (lying ? 4f : 1.5f) * dt);
        ragdollControl = Dead ? 0f : Mathf.MoveTowards(ragdollControl, goal, (lying ? 4f : 1.5f) * dt);
        // standing: upright, turned to the yaw; lying: on the back
        mainRig.rotation = lying ? m_yaw * Quaternion.Euler(-90f, 0f, 0f) : m_yaw;
        characterForwardObject.position = mainRig.position;
        characterForwardObject.rotation = m_yaw;
        groundedMovementDirectionObject.position = mainRig.position;
        GroundY = GroundUnder(mainRig.position);
    }

    static float GroundUnder(Vector3 p)
    {
        RaycastHit hit;
        if (Physics.Raycast(p + Vector3.up * 0.1f, Vector3.down, out hit, 50f, 1)) return hit.point.y;
        return 0f;
    }
}

/// <summary>Something that can take damage.</summary>
public abstract class Damagable : MonoBehaviour
{
    public abstract void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default);
}

public enum DamageType { Default = 0, Melee = 1, Projectile = 2, Explosion = 3, Fire = 4 }

/// <summary>A unit's health: damage, knock-downs and death.</summary>
public class HealthHandler : Damagable
{
    internal DataHandler m_data;
    /// <summary>Damage in one hit, as a share of max health, that knocks the unit down.</summary>
    internal float m_knockShare = 0.35f;
    /// <summary>The unit that dealt the killing blow, if any.</summary>
    public Unit killer;

    public override void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default)
    {
        DataHandler d = m_data;
        if (d == null || d.Dead || damage <= 0f) return;
        d.health -= damage;
        if (d.mainRig != null && direction.sqrMagnitude > 0.0001f)
            d.mainRig.AddForce(direction.normalized * Mathf.Min(4f, damage * 0.05f), ForceMode.VelocityChange);
        if (d.health <= 0f) { Die(damager); return; }
        if (d.maxHealth > 0f && damage >= d.maxHealth * m_knockShare && d.cantFallForSeconds <= 0f)
            d.fallTime = Mathf.Max(d.fallTime, 1f);
    }

    public void Die(Unit damager = null)
    {
        DataHandler d = m_data;
        if (d == null || d.Dead) return;
        killer = damager;
        if (d.health > 0f) d.health = 0f;
        if (d.unit != null) d.unit.OnDeath();
        else d.Dead = true;
    }
}

/// <summary>Which side a projectile or object belongs to, and what it was sent at.</summary>
public class TeamHolder : MonoBehaviour
{
    public Team team;
    public Rigidbody target;
    public Unit spawner;
}
