/*
 * Hook methods in Harmony's prefix and postfix form that let the Brain override what the game does
 * for its units. Each hook returns early unless Brain.Instance exists and is Running, then asks it
 * for the unit's Agent record or a decision. The direction and speed hooks apply the Agent's
 * steering fields, TargetPostfix writes forced targets into the ECS, the nav hooks redirect path
 * ends, and HoldFirePrefix can cancel a shot. Other hooks record dropped holdables and fired
 * projectiles in capped static sets. NavPrefix and NavPostfix must wrap path computation, because
 * ConstructPrefix acts only while InNav is set.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using EzECS.Barriers;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Unity.Entities;
using UnityEngine;

namespace TacticalSquads
{
    internal static class Patches
    {
        /// <summary>
        /// Compiled accessor for Weapon's non-public internalConnectedData field, so the weapon's
        /// DataHandler can be read without per-call reflection.
        /// </summary>
        static readonly AccessTools.FieldRef<Weapon, DataHandler> s_weaponData = AccessTools.FieldRefAccess<Weapon, DataHandler>("internalConnectedData");

        // Всё, что бросили с рук.
        internal static readonly HashSet<Holdable> Dropped = new HashSet<Holdable>();
        // Все выпущенные пули.
        internal static readonly HashSet<MoveTransform> Projectiles = new HashSet<MoveTransform>();

        /// <summary>
        /// Ensures a target-override failure is logged only once per session, not once every frame.
        /// </summary>
        static bool s_targetErrorLogged;

        // Переводим направление движения в нужную сторону.
        // Применяется только когда у юнита есть приказ.
        public static void LookPrefix(UnitAPI __instance, ref Vector3 localDirection)
        {
            var brain = Brain.Instance;
            if (brain == null || !brain.Running) return;
            Agent a;
            if (!brain.TryGetOrder(__instance, out a)) return;
            // While the game reports the unit in range, its own direction is kept unless the order
            // sets ignoreInRange.
            if (!a.ignoreInRange && a.data != null && a.data.inRange) return;
            Vector3 d = localDirection; d.y = 0f;
            Vector3 blended = d;
            if (a.steer)
            {
                Vector3 sd = a.steerDir;
                // If the game gives almost no direction, or the weight is 0.999 or more, steerDir
                // is used alone. A blend that cancels out to near zero also falls back to
                // steerDir.
                if (d.sqrMagnitude < 1e-4f || a.steerWeight >= 0.999f) blended = sd;
                else { d.Normalize(); blended = d * (1f - a.steerWeight) + sd * a.steerWeight; if (blended.sqrMagnitude < 1e-4f) blended = sd; }
            }
            if (a.absSpeed != 0f && a.mode != "dodge" && TacticalPlugin.C.Avoid.Value
                && a.avoid.sqrMagnitude > 0.0025f && blended.sqrMagnitude > 0.0001f)
                blended = blended.normalized + a.avoid * 1.2f;
            blended.y = 0f;
            if (blended.sqrMagnitude > 1e-4f)
            {
                // The direction is written back only when steering or when the result changed.
                // Otherwise the game's original vector, including its vertical part, stays as it
                // was.
                if (a.steer || blended != d) localDirection = blended.normalized;
            }
        }

        // Приказ задаёт и скорость. absSpeed >= 0 — заменить полностью, иначе скорость умножают на speedMul.
        // movementSpeed <= 0 не трогаем.
        public static void SpeedPrefix(UnitAPI __instance, ref float movementSpeed)
        {
            var brain = Brain.Instance;
            if (brain == null || !brain.Running) return;
            Agent a;
            if (!brain.TryGetOrder(__instance, out a)) return;
            // forceStop is checked before the in-range test, so it stops the unit even in range.
            if (a.forceStop) { movementSpeed = 0f; return; }
            if (a.ignoreInRange == false && a.data != null && a.data.inRange) return;
            if (a.absSpeed >= 0f) { movementSpeed = a.absSpeed; return; }
            // A non-positive speed is left as it is. Example: 4 with speedMul 0.5 becomes 2.
            if (movementSpeed > 0f) movementSpeed = movementSpeed * a.speedMul;
        }

        // EzECS.PreUpdateBarrier: подменить цель.
        public static void TargetPostfix()
        {
            var brain = Brain.Instance;
            if (brain == null || !brain.Running || !TacticalPlugin.C.Targeting.Value) return;
            var overrides = brain.TargetOverrides;
            if (overrides.Count == 0) return;
            try
            {
                World w = World.Active;
                if (w == null) return;
                EntityManager em = w.GetExistingManager<EntityManager>();
                PreUpdateBarrier barrier = w.GetExistingManager<PreUpdateBarrier>();
                if (em == null || barrier == null) return;
                // Changes go through the PreUpdateBarrier command buffer, so they are applied when
                // that barrier plays back, not immediately.
                var cb = barrier.CreateCommandBuffer();
                foreach (var kv in overrides)
                {
                    Entity me = kv.Key, wanted = kv.Value;
                    // A pair is applied only when both entities exist, are units, are neither dead
                    // nor pooled, and already carry the matching target components.
                    if (!Valid(em, me) || !Valid(em, wanted)) continue;
                    if (!em.HasComponent<HasTargetTag>(me) || !em.HasComponent<IsTarget>(wanted)) continue;
                    // Both sides of the link are set, so the attacker's target and the target's
                    // attacker agree.
                    cb.SetComponent(me, new HasTargetTag { Target = wanted });
                    cb.SetComponent(wanted, new IsTarget { Targetee = me });
                }
            }
            catch (System.Exception ex)
            {
                if (!s_targetErrorLogged) { s_targetErrorLogged = true; TacticalPlugin.Log.LogError("Target override failed: " + ex); }
            }
        }

        // Расчёт пути: ставим навигацию на свою точку назначения.

        internal static bool InNav;
        /// <summary>
        /// Marks that a path computation is running. ConstructPrefix uses it to ignore path
        /// construction called from anywhere else.
        /// </summary>
        public static void NavPrefix() { InNav = true; }
        public static void NavPostfix() { InNav = false; }
        public static void ConstructPrefix(Vector3 start, ref Vector3 end)
        {
            if (!InNav) return;   // только сам расчёт пути
            var brain = Brain.Instance;
            if (brain == null || !brain.Running) return;
            Vector3 nav;
            // The end point is replaced only when the Brain gives a destination for this start
            // point. Otherwise the game's own end is kept.
            if (brain.TryNavDest(start, out nav)) end = nav;
        }

        // Приказ не стрелять.
        public static bool HoldFirePrefix(RangeWeapon __instance)
        {
            var brain = Brain.Instance;
            if (brain == null || !brain.Running || __instance == null) return true;
            DataHandler data;
            // If reading the weapon's data fails, the hook returns true and the weapon fires as
            // normal.
            try { data = s_weaponData(__instance); } catch { return true; }
            // Returning false makes Harmony skip the original fire method. NoteShot is called only
            // for shots that are allowed through.
            if (brain.HoldsFire(data)) return false;
            brain.NoteShot(data);
            return true;
        }

        // Holdable.DropHoldable: помнить всё брошенное.
        public static void DroppedPostfix(Holdable __instance)
        {
            // The cast uses UnityEngine.Object's null check, which also rejects destroyed objects.
            // The set stops accepting new items at 1000, and nothing here removes them.
            if ((Object)__instance != null && Dropped.Count < 1000) Dropped.Add(__instance);
        }

        // MoveTransform.OnStart: запомнить, что выпустили.
        public static void ProjectilePostfix(MoveTransform __instance)
        {
            // The set is capped at 2000 in the same way, so projectiles beyond that are not
            // recorded.
            if ((Object)__instance != null && Projectiles.Count < 2000) Projectiles.Add(__instance);
        }

        /// <summary>
        /// An entity counts as valid when it is not Entity.Null, still exists, is tagged as a unit,
        /// and is neither dead nor in the pool.
        /// </summary>
        static bool Valid(EntityManager em, Entity e)
        { return e != Entity.Null && em.Exists(e) && em.HasComponent<UnitTag>(e) && !em.HasComponent<IsDead>(e) && !em.HasComponent<IsInPool>(e); }
    }
}
