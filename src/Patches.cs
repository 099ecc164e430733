/*
 * Harmony hooks that let the Brain's per-unit orders override what the game's AI already reads.
 * LookPrefix and SpeedPrefix rewrite the direction and speed arguments of UnitAPI calls for units
 * the Brain has an order for, and TargetPostfix queues target component writes. NavPrefix and
 * NavPostfix bracket a navigation request, so ConstructPrefix redirects path ends only inside it.
 * HoldFirePrefix can skip a ranged weapon's method, and the postfixes record seen holdables,
 * projectiles and shots in capped static collections. Every hook leaves the game's behaviour
 * untouched when no running Brain exists.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Landfall.TABS;
using Landfall.TABS.AI;  // UnitAPI lives here
using Landfall.TABS.AI.Components.Tags;
using Unity.Entities;
using UnityEngine;

namespace TacticalSquads
{
    // Harmony prefixes and postfixes on game methods. They copy Brain state
    // onto AI inputs the game already reads.
    internal static class Patches
    {
        /// <summary>
        /// Units in range keep the game's facing unless the order sets ignoreInRange. Blend
        /// example: d = (1,0,0), steerDir = (0,0,1), weight 0.25 gives (0.75,0,0.25), which is
        /// normalized before use.
        /// </summary>
        public static void LookPrefix(UnitAPI __instance, ref Vector3 localDirection)
        {
            Brain b = Brain.Instance;
            if (b == null || !b.Running) return;
            Agent ag;
            if (!b.TryGetOrder(__instance, out ag)) return;
            if (!ag.ignoreInRange && ag.data != null && ag.data.inRange) return; // vanilla holds

            Vector3 d = localDirection;
            d.y = 0f;
            Vector3 forced = d;
            if (ag.steer)
            {
                Vector3 sd = ag.steerDir;
                // With no usable input direction, or a weight of about 1, the steer direction is
                // used outright.
                if (d.sqrMagnitude < 0.0001f || ag.steerWeight >= 0.999f)
                {
                    forced = sd;
                }
                else
                {
                    d.Normalize();
                    forced = d * (1f - ag.steerWeight) + sd * ag.steerWeight;
                    // Opposite directions can cancel out in the blend; the steer direction then
                    // stands.
                    if (forced.sqrMagnitude < 0.0001f) forced = sd;
                }
            }
            // no crowd avoidance while standing still or dodging
            if (ag.absSpeed != 0f && ag.mode != "dodge"
                && TacticalPlugin.C.Avoid.Value && ag.avoid.sqrMagnitude > 0.0025f
                && forced.sqrMagnitude > 0.0001f)
                forced = forced.normalized + ag.avoid * 1.2f;
            forced.y = 0f;
            if (forced.sqrMagnitude > 0.0001f)
            {
                // The argument is written only when steering is on or avoidance changed the
                // vector; otherwise the original direction, height included, is left alone.
                if (ag.steer || forced != d)
                    localDirection = forced.normalized;
            }
        }

        /// <summary>
        /// forceStop wins even in range. A non-negative absSpeed replaces the speed; a negative one
        /// means scaling instead, e.g. 4 with speedMul 0.5 gives 2. A speed of zero or below is
        /// never scaled.
        /// </summary>
        public static void SpeedPrefix(UnitAPI __instance, ref float movementSpeed)
        {
            Brain b = Brain.Instance;
            if (b == null || !b.Running) return;
            Agent ag;
            if (!b.TryGetOrder(__instance, out ag)) return;
            if (ag.forceStop) { movementSpeed = 0f; return; }
            if (!ag.ignoreInRange && ag.data != null && ag.data.inRange) return;
            if (ag.absSpeed >= 0f) movementSpeed = ag.absSpeed;
            else if (movementSpeed > 0f) movementSpeed = movementSpeed * ag.speedMul;
        }


        // For units we own, aims HasTargetTag.Target at our chosen enemy.
        // Validity-checked: if either party is dead / pooled / gone the
        // override is dropped and the vanilla choice stands. Our writes go
        // through the pre-update barrier's EntityCommandBuffer.
        private static bool s_targetErrorLogged;

        /// <summary>
        /// Applies the Brain's unit-to-target map. The writes are queued in a command buffer and
        /// take effect when the barrier plays them back, not inside this call.
        /// </summary>
        public static void TargetPostfix()
        {
            Brain b = Brain.Instance;
            if (b == null || !b.Running || !TacticalPlugin.C.Targeting.Value) return;
            Dictionary<Entity, Entity> map = b.TargetOverrides;
            if (map.Count == 0) return;

            try
            {
                World w = World.Active;
                if (w == null) return;
                EntityManager em = w.GetExistingManager<EntityManager>();
                var barrier = w.GetExistingManager<EzECS.Barriers.PreUpdateBarrier>();
                if (em == null || barrier == null) return;
                EntityCommandBuffer ecb = barrier.CreateCommandBuffer();

                foreach (KeyValuePair<Entity, Entity> kv in map)
                {
                    Entity me = kv.Key;
                    Entity target = kv.Value;
                    if (!Valid(em, me) || !Valid(em, target)) continue;
                    if (!em.HasComponent<HasTargetTag>(me)) continue; // has no gun target slot at all
                    if (!em.HasComponent<IsTarget>(target)) continue;
                    ecb.SetComponent(me, new HasTargetTag { Target = target });
                    // reciprocal link so whatever reads the IsTarget side agrees
                    ecb.SetComponent(target, new IsTarget { Targetee = me });
                }
            }
            catch (System.Exception e)
            {
                // Only the first failure is logged; later ones pass silently.
                if (!s_targetErrorLogged)
                {
                    s_targetErrorLogged = true;
                    TacticalPlugin.Log.LogError("Target override failed: " + e);
                }
            }
        }

        // ---------------------------------------------------------------
        // Navigation: while a nav request runs, a path constructor's
        // destination is replaced by the Brain's substitute for its start.
        public static void NavPrefix() { InNav = true; }
        /// <summary>
        /// InNav is one static flag, so it only tracks a single request at a time.
        /// </summary>
        public static void NavPostfix() { InNav = false; }

        /// <summary>
        /// Outside a navigation request, or without a substitute for this start point, the end is
        /// left unchanged.
        /// </summary>
        public static void ConstructPrefix(Vector3 start, ref Vector3 end)
        {
            if (!InNav) return;
            Brain b = Brain.Instance;
            if (b == null || !b.Running) return;
            Vector3 d;
            if (b.TryNavDest(start, out d)) end = d;
        }
        /// <summary>
        /// True only between NavPrefix and NavPostfix.
        /// </summary>
        internal static bool InNav;

        // ---------------------------------------------------------------
        // A weapon's DataHandler, to ask the Brain whether its unit holds fire.
        private static readonly HarmonyLib.AccessTools.FieldRef<Weapon, DataHandler> s_weaponData =
            HarmonyLib.AccessTools.FieldRefAccess<Weapon, DataHandler>("internalConnectedData");

        // Holdables seen by DroppedPostfix (capped).
        internal static readonly HashSet<Holdable> Dropped = new HashSet<Holdable>();

        // Projectiles seen by ProjectilePostfix (capped).
        internal static readonly HashSet<MoveTransform> Projectiles = new HashSet<MoveTransform>();

        // Recent shots, with the projectile object.
        internal struct ShotEvent
        {
            public MoveTransform mt;
            public Vector3 pos;
            public Vector3 dir;
            /// <summary>
            /// Time.time when the shot was recorded.
            /// </summary>
            public float at;
        }
        internal static readonly List<ShotEvent> Shots = new List<ShotEvent>();

        // Last time each projectile was recorded, so a shot is recorded once.
        private static readonly Dictionary<MoveTransform, float> s_shotSeen =
            new Dictionary<MoveTransform, float>();

        /// <summary>
        /// Returning false skips the weapon's original method, as Harmony prefixes do. If the data
        /// field cannot be read, the weapon fires as usual. NoteShot runs only when firing is
        /// allowed.
        /// </summary>
        public static bool HoldFirePrefix(RangeWeapon __instance)
        {
            Brain b = Brain.Instance;
            if (b == null || !b.Running || __instance == null) return true;
            DataHandler dh;
            try { dh = s_weaponData(__instance); }
            catch { return true; }
            if (b.HoldsFire(dh)) return false;
            b.NoteShot(dh);
            return true;
        }

        public static void DroppedPostfix(Holdable __instance)
        {
            // Capped at 1000; once full, new holdables are ignored, not swapped in.
            if (__instance != null && Dropped.Count < 1000) Dropped.Add(__instance);
        }

        public static void ProjectilePostfix(MoveTransform __instance)
        {
            if (__instance == null) return;
            // Capped at 2000, with the same rule as Dropped.
            if (Projectiles.Count < 2000) Projectiles.Add(__instance);

            // Shot event: position and flight direction of the projectile.
            try
            {
                float now = Time.time;
                // one event per projectile within 0.2 s
                float seen;
                // The same projectile is recorded at most once within 0.2 s; after that it can be
                // recorded again.
                if (s_shotSeen.TryGetValue(__instance, out seen) && now - seen < 0.2f)
                    return;
                // Past 4000 entries the whole memory is cleared, so a recent projectile could be
                // recorded twice.
                if (s_shotSeen.Count > 4000) s_shotSeen.Clear();
                s_shotSeen[__instance] = now;

                // At 512 entries the oldest 256 are dropped, so the list stays between 256 and 512
                // and keeps its time order.
                if (Shots.Count >= 512) Shots.RemoveRange(0, 256);
                Transform t = __instance.transform;
                Vector3 v = __instance.velocity;
                Shots.Add(new ShotEvent
                {
                    mt = __instance,
                    pos = t.position,
                    dir = v.sqrMagnitude > 0.01f ? v.normalized : t.forward,
                    at = now
                });
            }
            catch { }
        }

        // ---------------------------------------------------------------
        private static bool Valid(EntityManager em, Entity e)
        {
            // An entity qualifies only when it is non-null, exists, carries UnitTag, and is
            // neither dead nor pooled.
            return e != Entity.Null && em.Exists(e)
                   && em.HasComponent<Landfall.TABS.AI.Components.Tags.UnitTag>(e)
                   && !em.HasComponent<Landfall.TABS.AI.Components.IsDead>(e)
                   && !em.HasComponent<Landfall.TABS.AI.Components.IsInPool>(e);
        }
    }
}
