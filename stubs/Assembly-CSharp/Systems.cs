// A plain stand-in of the game's AI systems and services, for building and testing the plug-in: the
// entity components of units, the team registry, target finding (nearest living enemy), path requests
// to the target, movement orders through the unit API, and attacks in range after the weapon's cooldown.
// The world runs its systems in this order each frame: PreUpdateBarrier (plays back command buffers made
// since its last update), TeamSystem, FindEnemyTargetSystem, CalculateNavPathSystem, UnitMovementSystem,
// UnitAttackSystem. Only the members the plug-in uses, plus what the simulation needs to run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Pathfinding;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS.AI.Components
{
    /// <summary>On the entity of a dead unit.</summary>
    public struct IsDead : IComponentData { }
    /// <summary>On the entity of a unit kept in the pool (not in the battle).</summary>
    public struct IsInPool : IComponentData { }
}

namespace Landfall.TABS.AI.Components.Tags
{
    /// <summary>Marks a unit's entity.</summary>
    public struct UnitTag : IComponentData { }
    /// <summary>The entity this unit fights.</summary>
    public struct HasTargetTag : IComponentData { public Entity Target; }
    /// <summary>The last entity that took this unit as its target.</summary>
    public struct IsTarget : IComponentData { public Entity Targetee; }
    /// <summary>The targeting kind that picks the nearest enemy.</summary>
    public struct EnemyLeastWeightTargeting : IComponentData { }
}

namespace Landfall.TABS.AI.Components.Tasks
{
    /// <summary>The unit's current task: what the movement system made of its target and path.</summary>
    public struct MoveTask : IComponentData
    {
        public Vector3 Destination;
        public bool Moving;
    }
}

namespace EzECS.Barriers
{
    /// <summary>Plays back, at the start of each world update, the command buffers made since the last one.</summary>
    public class PreUpdateBarrier : BarrierSystem { }
}

namespace Landfall.TABS.AI.Systems
{
    /// <summary>The units of the battle and their entities.</summary>
    public class TeamSystem : ComponentSystem
    {
        internal readonly List<Unit> m_units = new List<Unit>();
        internal readonly Dictionary<Entity, Unit> m_byEntity = new Dictionary<Entity, Unit>();

        /// <summary>Every unit in the battle, living and dead (a new list each call).</summary>
        public List<Unit> GetAllUnits()
        {
            m_units.RemoveAll(u => u == null);
            return new List<Unit>(m_units);
        }

        public List<Unit> GetTeamUnits(Team team)
        {
            var l = new List<Unit>();
            foreach (Unit u in m_units) if (u != null && u.Team == team) l.Add(u);
            return l;
        }

        internal void Register(Unit u, Entity e)
        {
            m_units.Add(u);
            m_byEntity[e] = u;
        }

        internal Unit UnitOf(Entity e) => m_byEntity.TryGetValue(e, out Unit u) && u != null ? u : null;

        protected override void OnUpdate() => m_units.RemoveAll(u => u == null);
    }

    /// <summary>Units with a live entity that the AI drives this frame.</summary>
    internal static class Live
    {
        internal static bool Fighting(EntityManager em, Unit u, Entity e) =>
            u != null && !u.dead && !u.IsInPool && u.data != null && !u.data.Dead && em.Exists(e)
            && em.HasComponent<UnitTag>(e) && !em.HasComponent<IsDead>(e) && !em.HasComponent<IsInPool>(e);
    }

    /// <summary>
    /// Gives each fighting unit with enemy targeting a target: the nearest living enemy in its scene, picked when it
    /// has no living target and again every two seconds. Writes HasTargetTag on the unit and IsTarget on the enemy.
    /// </summary>
    public class FindEnemyTargetSystem : ComponentSystem
    {
        internal const float RetargetInterval = 2f;
        readonly Dictionary<Entity, float> m_next = new Dictionary<Entity, float>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            EntityManager em = EntityManager;
            TeamSystem teams = World.GetExistingManager<TeamSystem>();
            if (em == null || teams == null) return;
            float now = Time.time;
            foreach (var kv in teams.m_byEntity)
            {
                Entity me = kv.Key; Unit u = kv.Value;
                if (!Live.Fighting(em, u, me) || !em.HasComponent<HasTargetTag>(me) || !em.HasComponent<EnemyLeastWeightTargeting>(me)) continue;
                Entity cur = em.GetComponentData<HasTargetTag>(me).Target;
                bool valid = cur != Entity.Null && Live.Fighting(em, teams.UnitOf(cur), cur) && teams.UnitOf(cur).Team != u.Team;
                m_next.TryGetValue(me, out float next);
                if (valid && now < next) continue;
                m_next[me] = now + RetargetInterval;
                Entity best = Entity.Null; float bd = float.MaxValue;
                Vector3 p = u.data.mainRig.position;
                foreach (var o in teams.m_byEntity)
                {
                    Unit e = o.Value;
                    if (e == null || e.Team == u.Team || !Live.Fighting(em, e, o.Key)) continue;
                    if (e.gameObject.scene != u.gameObject.scene) continue;   // the unit editor's mannequins stay out of the battle
                    float d = (e.data.mainRig.position - p).sqrMagnitude;
                    if (d < bd) { bd = d; best = o.Key; }
                }
                em.SetComponentData(me, new HasTargetTag { Target = best });
                if (best != Entity.Null && em.HasComponent<IsTarget>(best))
                    em.SetComponentData(best, new IsTarget { Targetee = me });
            }
        }
    }

    /// <summary>
    /// Asks the pathfinder for a way from each fighting unit to its target (twice a second, and when the
    /// target changes); the unit then walks the path it gets, to the path's end.
    /// </summary>
    public class CalculateNavPathSystem : ComponentSystem
    {
        internal const float Interval = 0.5f;
        /// <summary>Requests made (for the host).</summary>
        internal int m_requests;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            EntityManager em = EntityManager;
            TeamSystem teams = World.GetExistingManager<TeamSystem>();
            if (em == null || teams == null) return;
            float now = Time.time;
            foreach (var kv in teams.m_byEntity)
            {
                Entity me = kv.Key; Unit u = kv.Value;
                if (!Live.Fighting(em, u, me) || u.api == null || u.api.IsPossessed || !em.HasComponent<HasTargetTag>(me)) continue;
                Entity t = em.GetComponentData<HasTargetTag>(me).Target;
                Unit tu = teams.UnitOf(t);
                if (tu == null || tu.data == null || tu.data.mainRig == null) { u.m_route.Clear(); continue; }
                if (now < u.m_nextPath && t == u.m_pathTarget) continue;
                u.m_nextPath = now + Interval;
                u.m_pathTarget = t;
                m_requests++;
                Unit walker = u;
                ABPath path = ABPath.Construct(u.data.groundPosition, tu.data.groundPosition, p => OnPath(walker, p));
                if (AstarPath.active != null)
                {
                    AstarPath.StartPath(path);
                    path.BlockUntilCalculated();
                }
                else
                {
                    // no graph: the straight way to the requested end
                    path.vectorPath = new List<Vector3> { path.startPoint, path.endPoint };
                    path.Complete();
                }
            }
        }

        static void OnPath(Unit u, Path p)
        {
            if (u == null) return;
            u.m_route.Clear();
            if (p.error || p.vectorPath == null || p.vectorPath.Count == 0) return;
            u.m_route.AddRange(p.vectorPath);
            u.m_routeIndex = u.m_route.Count > 1 ? 1 : 0;
        }
    }

    /// <summary>
    /// Writes each unit's target into its data (target, distance, in range, line of sight) and tells its API
    /// where to look and how fast to go: along its path, or at the target when in range or at the path's end.
    /// </summary>
    public class UnitMovementSystem : ComponentSystem
    {
        protected override void OnUpdate()
        {
            EntityManager em = EntityManager;
            TeamSystem teams = World.GetExistingManager<TeamSystem>();
            if (em == null || teams == null) return;
            foreach (var kv in teams.m_byEntity)
            {
                Entity me = kv.Key; Unit u = kv.Value;
                if (u == null || u.data == null) continue;
                DataHandler d = u.data;
                Unit tu = null;
                if (Live.Fighting(em, u, me) && em.HasComponent<HasTargetTag>(me))
                {
                    Entity t = em.GetComponentData<HasTargetTag>(me).Target;
                    tu = teams.UnitOf(t);
                    if (tu != null && (tu.dead || tu.data == null || tu.data.Dead)) tu = null;
                }
                if (tu == null || d.mainRig == null)
                {
                    d.targetData = null; d.targetMainRig = null;
                    d.distanceToTarget = float.PositiveInfinity; d.inRange = false; d.CanSeeTarget = false;
                    if (Live.Fighting(em, u, me) && u.api != null && !u.api.IsPossessed) u.api.SetMovementSpeed(0f);
                    continue;
                }
                d.targetData = tu.data;
                d.targetMainRig = tu.data.mainRig;
                Vector3 to = tu.data.mainRig.position - d.mainRig.position;
                Vector3 flat = new Vector3(to.x, 0f, to.z);
                d.distanceToTarget = to.magnitude;   // in space: an enemy out of reach overhead or below is out of range
                d.inRange = d.distanceToTarget <= u.m_AttackDistance;
                d.CanSeeTarget = Sight(u, d, tu.data);
                if (u.api == null || u.api.IsPossessed) continue;

                Vector3 look; float speed;
                // in range, near enough and in sight: stand and face the target
                bool hold = d.inRange && d.distanceToTarget <= Mathf.Max(u.m_PreferedDistance, 0.5f) && d.CanSeeTarget;
                if (hold)
                {
                    look = flat; speed = 0f;
                }
                else
                {
                    look = flat; speed = 1f;
                    List<Vector3> r = u.m_route;
                    if (r.Count > 0)
                    {
                        Vector3 pos = d.groundPosition;
                        while (u.m_routeIndex < r.Count - 1 && Flat(r[u.m_routeIndex] - pos) < 0.6f) u.m_routeIndex++;
                        Vector3 wp = r[Mathf.Clamp(u.m_routeIndex, 0, r.Count - 1)];
                        Vector3 w = wp - pos; w.y = 0f;
                        if (u.m_routeIndex >= r.Count - 1 && w.magnitude < 0.4f)
                        {
                            // at the path's end: face the target and stand
                            look = flat; speed = 0f;
                        }
                        else look = w;
                    }
                }
                if (look.sqrMagnitude > 1e-6f) u.api.SetLookDirection(look.normalized);
                u.api.SetMovementSpeed(speed);
            }
        }

        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>Line of sight from the head to the target's torso, through the map's layers only.</summary>
        internal static bool Sight(Unit u, DataHandler d, DataHandler t)
        {
            Vector3 a = d.head != null ? d.head.position : d.mainRig.position + Vector3.up * 0.7f;
            Vector3 b = t.torso != null ? t.torso.position : t.mainRig.position;
            return !Physics.Linecast(a, b, GameHost.MapMask, QueryTriggerInteraction.Ignore);
        }
    }

    /// <summary>Units in range that see their target attack when their weapon's cooldown is over.</summary>
    public class UnitAttackSystem : ComponentSystem
    {
        protected override void OnUpdate()
        {
            EntityManager em = EntityManager;
            TeamSystem teams = World.GetExistingManager<TeamSystem>();
            if (em == null || teams == null) return;
            foreach (var kv in teams.m_byEntity)
            {
                Entity me = kv.Key; Unit u = kv.Value;
                if (!Live.Fighting(em, u, me) || u.api == null || u.api.IsPossessed) continue;
                DataHandler d = u.data;
                if (d.targetData == null || !d.inRange || d.fallTime > 0f) continue;
                WeaponHandler wh = u.WeaponHandler;
                Weapon w = wh != null ? wh.rightWeapon : null;
                if (w == null || w.IsOnCooldown()) continue;
                if (!d.CanSeeTarget) continue;
                // faces the target within 40 degrees
                Vector3 to = d.targetMainRig.position - d.mainRig.position; to.y = 0f;
                if (to.sqrMagnitude > 0.01f && Vector3.Angle(d.characterForwardObject.forward, to) > 40f) continue;
                w.Attack(d.targetMainRig.position, d.targetMainRig, d.targetData);
            }
        }
    }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { MainMenuState = 0, PlacementState = 1, BattleState = 2 }

    /// <summary>Which state the game is in.</summary>
    public class GameStateManager
    {
        public GameState GameState { get; internal set; } = GameState.PlacementState;
    }
}

namespace Landfall.TABS
{
    /// <summary>The game's services, by type.</summary>
    public static class ServiceLocator
    {
        static readonly Dictionary<Type, object> s_services = new Dictionary<Type, object>();

        public static T GetService<T>() where T : class => s_services.TryGetValue(typeof(T), out object o) ? (T)o : null;
        public static void AddService<T>(T service) where T : class => s_services[typeof(T)] = service;
        internal static void Clear() => s_services.Clear();
    }
}

namespace DM
{
    /// <summary>The game's content: the unit kinds.</summary>
    public class ContentDatabase
    {
        static ContentDatabase s_instance;
        internal readonly List<UnitBlueprint> m_blueprints = new List<UnitBlueprint>();

        public static ContentDatabase Instance() => s_instance ?? (s_instance = new ContentDatabase());
        public IEnumerable<UnitBlueprint> GetAllUnitBlueprints() => m_blueprints;
        internal static void Clear() => s_instance = null;
    }
}
