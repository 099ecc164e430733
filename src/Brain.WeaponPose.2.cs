/*
 * Finds a better dropped weapon for a soldier, reads and caches a ranged weapon's projectile
 * ballistics to estimate how high its shot arcs, and works out where a held weapon should point
 * and how far off it is. That pose feeds two corrections. GripAssistFixed nudges any badly turned
 * weapon with a soft torque. WeaponPoseCheck watches for a weapon that stays far off and then
 * starts a timed four-stage fix. WeaponPoseFixed applies the physical pull only in stages 1 and 2.
 * The two sides share each agent's poseStage, poseStageUntil and badPoseSince fields and the
 * m_poseFixing set, and GripAssistFixed stays out of stages 1 and 2 so the two torques never act
 * on one weapon together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Pathfinding;
using UnityEngine;

namespace TacticalSquads
{
    // =======================================================================
    // Squad AI driver. This part: picking up better weapons, the ballistic
    // arc of a soldier's gun, and putting a twisted weapon back into a
    // usable hold.
    // =======================================================================
    internal partial class Brain : MonoBehaviour
    {
        // ---------------------------------------------------------- perception
        private readonly AdaptMemory[] m_adapt = new AdaptMemory[] { new AdaptMemory(), new AdaptMemory() };

        private readonly HashSet<MoveTransform> m_projSeen = new HashSet<MoveTransform>();
        private readonly Dictionary<MoveTransform, bool> m_projBoom = new Dictionary<MoveTransform, bool>();
        private readonly bool[] m_enemyShoots = new bool[2];
        private int m_shootsTick = -1;
        private readonly float[] m_nextBoundSay = new float[2];

        // ------------------------------------------------------------ session state
        public readonly Dictionary<Unity.Entities.Entity, Unity.Entities.Entity> TargetOverrides = new Dictionary<Unity.Entities.Entity, Unity.Entities.Entity>();
        private readonly Dictionary<UnitAPI, Agent> m_byApi = new Dictionary<UnitAPI, Agent>();
        private readonly Dictionary<DataHandler, Agent> m_byData = new Dictionary<DataHandler, Agent>();
        private readonly List<Agent> m_agents = new List<Agent>();
        /// <summary>
        /// One agent list per team, indexed by Agent.team (0 or 1); FindUpgrade scans its own
        /// team's list to keep two soldiers from claiming the same drop.
        /// </summary>
        private readonly List<Agent>[] m_team = new List<Agent>[] { new List<Agent>(), new List<Agent>() };
        private readonly List<Squad> m_squads = new List<Squad>();
        private readonly Dictionary<int, int> m_rootToSquad = new Dictionary<int, int>();
        private readonly List<UnitAPI> m_dead = new List<UnitAPI>();
        private readonly Dictionary<Weapon, bool> m_fireWeapon = new Dictionary<Weapon, bool>();
        private readonly List<Agent> m_lShield = new List<Agent>();
        private readonly List<Agent> m_lMelee = new List<Agent>();
        private readonly List<Agent> m_lRanged = new List<Agent>();
        private readonly List<Agent> m_lCav = new List<Agent>();
        private readonly List<Agent> m_lSupport = new List<Agent>();

        // per-team intel: what each side knows about every enemy it has seen
        private readonly Dictionary<Agent, Sighting>[] m_intel = new Dictionary<Agent, Sighting>[] { new Dictionary<Agent, Sighting>(), new Dictionary<Agent, Sighting>() };
        private readonly List<Agent> m_intelDead = new List<Agent>();
        private readonly HashSet<MoveTransform> m_shotHeard = new HashSet<MoveTransform>();
        private readonly Sighting m_tmpSight = new Sighting();
        private readonly Vector3[] m_shotPos = new Vector3[64];
        private readonly float[] m_shotAt = new float[64];
        private readonly List<Agent> m_manCand = new List<Agent>();
        private readonly List<Agent> m_downed = new List<Agent>();
        private readonly Agent[] m_evacBy = new Agent[2];
        private readonly List<Popup> m_popups = new List<Popup>();
        private readonly Dictionary<MoveTransform, TeamHolder> m_projTeam = new Dictionary<MoveTransform, TeamHolder>();
        private readonly List<MoveTransform> m_projDead = new List<MoveTransform>();
        private readonly List<PatrolGroup>[] m_patrols = new List<PatrolGroup>[] { new List<PatrolGroup>(), new List<PatrolGroup>() };
        private readonly bool[] m_patrolTried = new bool[2];
        private readonly List<Agent> m_corpses = new List<Agent>();
        private bool m_wasBattle = true;
        private readonly int[] m_preCount = new int[2];
        private readonly float[] m_nextReinfTalk = new float[2];
        private readonly HashSet<Agent>[] m_known = new HashSet<Agent>[] { new HashSet<Agent>(), new HashSet<Agent>() };
        private readonly Dictionary<Agent, float>[] m_flankCalled = new Dictionary<Agent, float>[] { new Dictionary<Agent, float>(), new Dictionary<Agent, float>() };
        private readonly float[] m_nextSpot = new float[2];
        private readonly float[] m_nextStatus = new float[2];
        private readonly float[] m_nextFlank = new float[2];
        private Rect m_menuRect = new Rect(0f, 0f, 780f, 640f);
        private float m_savedTimeScale = 1f;
        private readonly Dictionary<string, List<ConfigEntryBase>> m_bySection = new Dictionary<string, List<ConfigEntryBase>>();
        private readonly List<Behaviour> m_frozenCam = new List<Behaviour>();
        private string m_search = "";
        private readonly Dictionary<ConfigEntryBase, string> m_edit = new Dictionary<ConfigEntryBase, string>();
        private readonly List<SiegeState>[] m_sieges = new List<SiegeState>[] { new List<SiegeState>(), new List<SiegeState>() };
        private readonly float[] m_nextSiegeCheck = new float[2];
        private readonly Dictionary<MoveTransform, int> m_shotTeam = new Dictionary<MoveTransform, int>();
        private readonly Dictionary<MoveTransform, Vector3> m_shotOrigin = new Dictionary<MoveTransform, Vector3>();
        private readonly BaitState[] m_bait = new BaitState[] { new BaitState(), new BaitState() };
        private readonly TeamState[] m_teams = new TeamState[] { new TeamState(), new TeamState() };
        private List<Msg> m_pending = new List<Msg>();
        private List<Msg> m_delivering = new List<Msg>();
        private readonly List<Bubble> m_bubbles = new List<Bubble>();
        private float m_specDeadSince = -1f;
        private float m_specNear = 0.3f;
        private readonly List<object> m_specFx = new List<object>();
        private readonly List<float> m_angles = new List<float>();
        private readonly List<Delayed> m_delayed = new List<Delayed>();
        private readonly List<Agent> m_deadAgents = new List<Agent>();
        private readonly float[] m_nextCombatTalk = new float[2];
        private readonly Dictionary<Weapon, float> m_power = new Dictionary<Weapon, float>();
        /// <summary>
        /// Agents currently enrolled in a staged pose fix; WeaponPoseCheck adds them, StopPoseFix
        /// and WeaponPoseFixed take them out.
        /// </summary>
        private readonly HashSet<Agent> m_poseFixing = new HashSet<Agent>();
        /// <summary>
        /// Cache of whether a holdable carries a RangeWeapon anywhere below it; wiped whole once it
        /// passes 1000 entries.
        /// </summary>
        private readonly Dictionary<Holdable, bool> m_rangedHold = new Dictionary<Holdable, bool>();

        /// <summary>
        /// Returns the best dropped weapon worth walking to, or null when none qualifies or the
        /// soldier's main-hand weapon can't be read. Only a ranged drop can replace a ranged gun
        /// and only a non-ranged drop can replace a non-ranged one.
        /// </summary>
        private Holdable FindUpgrade(Agent a)
        {
            var hh = a.unit.holdingHandler;
            if (hh == null || hh.rightObject == null) return null; // empty-handed soldiers are weaponless, not upgradeable
            // a drop goes to the main hand only: a man holding a different
            // weapon in his off hand fights with two weapons and is left alone
            if (hh.leftObject != null && hh.leftObject != hh.rightObject) return null;
            // Prefers the unit's own WeaponHandler and falls back to the one on the data handler.
            var wh = a.unit.WeaponHandler != null ? a.unit.WeaponHandler : a.data.weaponHandler;
            var cur = wh != null ? wh.rightWeapon : null;
            if (cur == null) return null;
            float curP = WeaponPower(cur);
            bool curIsRange = cur is RangeWeapon;
            Holdable best = null;
            float bestScore = 0f;
            const float R = 12f; // drops matter near where the soldier is standing, not across the map
            // The configured pickup radius can only shrink the search, never widen it past 12.
            float range = Mathf.Min(C.PickupRadius.Value, R);
            foreach (var d in Patches.Dropped)
            {
                // Drops someone is already holding are skipped, and so is the weapon this soldier
                // has in hand.
                if (d == null || d.held || d == hh.rightObject) continue;

                var w = d.GetComponent<Weapon>();
                if (w == null || (w is RangeWeapon) != curIsRange) continue;

                Vector3 dPos = d.rig != null ? d.rig.position : d.transform.position;
                float distOwner = Flat(a.pos, dPos);
                if (distOwner > range) continue;
                // Drops within 6 flat units of the nearest enemy are ignored even when they are in
                // range.
                if (a.nearestEnemy != null && Flat(dPos, a.nearestEnemy.pos) < 6f) continue;

                // one man only: never the same drop as another soldier of
                // mine, and not one his own wish is headed for either
                bool taken = false;
                foreach (var o in m_team[a.team])
                    if (o != a && (o.wantWeapon == d || o.wantUpgrade == d)) { taken = true; break; }
                if (taken) continue;
                // a drop lying away from the walkable ground is out of reach
                if (Flat(Snap(dPos), dPos) > 1.5f) continue;

                float p = WeaponPower(w);
                // A drop must beat the current weapon clearly. With curP = 10 the candidate needs
                // at least 14; with curP = 0 it needs at least 1.
                if (p < curP * 1.3f + 1f) continue;

                // distance costs only a little: a clearly better gun is worth the walk
                float score = (p / Mathf.Max(1f, curP)) - distOwner * 0.05f;
                // The comparison is strict, so on equal scores the drop met first in
                // Patches.Dropped is kept.
                if (score > bestScore) { bestScore = score; best = d; }
            }
            return best;
        }

        // ---------------------------------------------------------- weapon arc
        /// <summary>
        /// Range weapon ballistics: the gravity the projectile falls at, its launch
        /// speed and the forward compensation settings. Read off the projectile the
        /// gun spawns and cached per weapon.
        /// </summary>
        private readonly Dictionary<Weapon, Arc> m_arcs = new Dictionary<Weapon, Arc>();

        /// <summary>
        /// Returns the cached arc for the soldier's range weapon, reading it on first request. A
        /// soldier with no RangeWeapon gets default(Arc), whose ok flag is false, and nothing is
        /// cached for him.
        /// </summary>
        private Arc GetArc(Agent a)
        {
            var rw = RangedWeapon(a.data) as RangeWeapon;
            if (rw == null) return default(Arc);
            Arc arc;
            if (m_arcs.TryGetValue(rw, out arc)) return arc;
            arc = default(Arc);
            try
            {
                GameObject shot = s_objToSpawn != null ? s_objToSpawn(rw) : null;
                var mt = shot != null ? shot.GetComponentInChildren<MoveTransform>(true) : null;
                // A projectile falling at gravity 0.01 or less is treated as a straight shot, so
                // the arc stays not-ok.
                if (mt != null && mt.gravity > 0.01f)
                {
                    arc.g = mt.gravity;
                    // Launch speed is the larger of the two impulse magnitudes, not their sum.
                    arc.v0 = Mathf.Max(mt.selfImpulse.magnitude, mt.worldImpulse.magnitude);
                    var comp = shot.GetComponentInChildren<Compensation>(true);
                    if (comp != null)
                    {
                        arc.fc = comp.forwardCompensation;
                        // When the accessors are unavailable, the defaults are a clamp of 50 and
                        // an exponent of 1.
                        arc.clamp = s_compClamp != null ? s_compClamp(comp) : 50f;
                        arc.pow = s_compPow != null ? s_compPow(comp) : 1f;
                    }
                    // A launch speed of 0.5 or less marks the arc unusable, even with gravity
                    // present.
                    arc.ok = arc.v0 > 0.5f;
                }
            }
            catch
            {
                // A failure while reading is cached as a not-ok arc, so the same weapon is not
                // probed again.
                arc.ok = false;
            }
            // Past 500 cached weapons the whole cache is dropped, not trimmed.
            if (m_arcs.Count > 500) m_arcs.Clear();
            m_arcs[rw] = arc;
            return arc;
        }

        /// <summary>
        /// How far the shot's arc rises above the straight line at distance x
        /// along a shot of length d. 0 when the gun has no usable drop.
        /// </summary>
        private float ArcClearance(Agent a, float x, float d)
        {
            var arc = GetArc(a);
            if (!arc.ok) return 0f;
            // The effective speed adds forward compensation that grows with shot length, clamped
            // and raised to the configured power. Example: v0 = 40, fc = 0.2, clamp 50, pow 1, d =
            // 30 gives v = 40 + 6 = 46.
            float v = arc.v0 + (arc.fc > 0f
                ? Mathf.Pow(Mathf.Clamp(d, 0f, arc.clamp > 0f ? arc.clamp : 50f), arc.pow > 0f ? arc.pow : 1f) * arc.fc
                : 0f);
            if (v < 0.5f) return 0f;
            // Parabolic rise above the chord: zero at both ends and highest at mid-shot.
            // Continuing the example with g = 20 and x = 15: 15·15·20 / (2·46²) ≈ 1.06.
            return x * (d - x) * arc.g / (2f * v * v);
        }

        // ---------------------------------------------------------- weapon pose
        /// <summary>
        /// Where the held weapon should point and sit: the target rotation, the
        /// hold point on the torso and how far off the weapon currently is (degrees).
        /// A ranged weapon keeps its pitch within limits around the target.
        /// </summary>
        private bool WeaponPose(Agent a, out Holdable h, out Quaternion target, out Vector3 holdPos, out float angle)
        {
            h = null;
            target = Quaternion.identity;
            holdPos = Vector3.zero;
            angle = 0f;
            if (a.unit == null || a.data == null) return false;
            var hh = a.unit.holdingHandler;
            h = hh != null ? hh.rightObject : null;
            if (h == null || !h.held || h.rig == null || h.holdableData == null) return false;
            var facing = a.data.characterForwardObject;
            if (facing == null || a.data.torso == null) return false;

            // Desired forward and up come from the holdable's data, expressed in the soldier's
            // facing frame.
            Vector3 wantFwd = facing.TransformDirection(h.holdableData.forwardRotation);
            Vector3 wantUp = facing.TransformDirection(h.holdableData.upRotation);
            if (wantFwd.sqrMagnitude < 0.0001f) return false;
            // A missing up direction falls back to world up; a missing forward direction aborts
            // instead.
            if (wantUp.sqrMagnitude < 0.0001f) wantUp = Vector3.up;
            holdPos = a.data.torso.TransformPoint(h.holdableData.relativePosition);
            // The current heading is read from the PID rig when one exists, otherwise from the
            // weapon's own rig.
            Vector3 curFwd = (h.pidData != null && h.pidData.rig != null ? h.pidData.rig.transform : h.rig.transform).forward;

            Vector3 flat = wantFwd;
            flat.y = 0f;
            // Ranged path: only the heading is enforced. The gun keeps its own pitch, and only
            // that pitch is clamped, so aiming up and down is not fought.
            if (IsRangedHoldable(h) && flat.sqrMagnitude > 0.001f)
            {
                flat.Normalize();
                Vector3 curFlat = curFwd;
                curFlat.y = 0f;
                float horiz = curFlat.magnitude;
                // pointing almost straight up or down counts as far off
                angle = horiz < 0.42f ? 90f + (1f - horiz) * 90f : Vector3.Angle(curFlat, flat);
                // Current pitch in degrees, taken from the vertical component of the unit forward
                // vector.
                float pitch = Mathf.Asin(Mathf.Clamp(curFwd.y, -1f, 1f)) * Mathf.Rad2Deg;
                bool aiming = a.data.inRange && a.data.targetMainRig != null;
                float maxUp = 15f;
                float maxDown = 20f;
                if (aiming)
                {
                    Vector3 toTarget = a.data.targetMainRig.position - holdPos;
                    float elev = Mathf.Atan2(toTarget.y, new Vector2(toTarget.x, toTarget.z).magnitude) * Mathf.Rad2Deg;
                    // Example: a target 10° above the hold point allows up to 45° up for a gun
                    // with a usable arc, 22° without one, and 10° down (clamped from 2°).
                    maxUp = Mathf.Clamp(elev + (GetArc(a).ok ? 35f : 12f), 10f, 60f);
                    maxDown = Mathf.Clamp(-elev + 12f, 10f, 60f);
                }
                pitch = Mathf.Clamp(pitch, -maxDown, maxUp);
                // Cross(up, flat) is the sideways axis; turning flat about it by −pitch tilts it
                // up for a positive pitch.
                Vector3 side = Vector3.Cross(Vector3.up, flat);
                target = Quaternion.LookRotation(Quaternion.AngleAxis(-pitch, side) * flat, wantUp);
                return true;
            }
            // Non-ranged path: the full rotation is enforced and the angle is the whole 3D
            // deviation.
            target = Quaternion.LookRotation(wantFwd, wantUp);
            angle = Vector3.Angle(curFwd, wantFwd);
            return true;
        }

        /// <summary>
        /// Cached test for a RangeWeapon on the holdable or any child, inactive ones included.
        /// </summary>
        private bool IsRangedHoldable(Holdable h)
        {
            bool ranged;
            if (m_rangedHold.TryGetValue(h, out ranged)) return ranged;
            ranged = h.GetComponentInChildren<RangeWeapon>(true) != null;
            if (m_rangedHold.Count > 1000) m_rangedHold.Clear();
            m_rangedHold[h] = ranged;
            return ranged;
        }

        // ---------------------------------------------------------- weapon assist
        // A gentle torque back toward the proper hold for weapons that drifted
        // off. Melee weapons are left alone for a moment after a swing.
        private void GripAssistFixed()
        {
            // Applies to every enrolled agent, but only to possessed soldiers or to teams that
            // pass TeamSmart, and only while muscleControl is at least 0.7.
            if (!C.WeaponReset.Value) return;
            float now = Time.time;
            foreach (var a in m_agents)
            {
                // Stages 1 and 2 belong to WeaponPoseFixed; stages 3 and 4 still receive this
                // softer assist.
                if (a.downed || a.data == null || a.data.Dead || a.unit == null || a.poseStage == 1 || a.poseStage == 2) continue;
                bool possessed = a.api != null && a.api.IsPossessed;
                if (!possessed && !TeamSmart(a.team)) continue;
                if (a.data.muscleControl < 0.7f) continue;
                try
                {
                    Holdable h;
                    Quaternion target;
                    Vector3 holdPos;
                    float angle;
                    if (!WeaponPose(a, out h, out target, out holdPos, out angle)) continue;
                    // A player-controlled soldier gets more slack (60°) than an AI one (40°)
                    // before the assist engages.
                    if (angle < (possessed ? 60f : 40f)) continue;

                    var w = h.GetComponent<Weapon>();
                    if (w != null && !(w is RangeWeapon))
                    {
                        bool cooling = w.IsOnCooldown();
                        // Stamps the moment a melee cooldown begins; the weapon is then left free
                        // for its first 0.8 s so the swing is not damped.
                        if (cooling && !a.gripCd) a.gripCdAt = now;
                        a.gripCd = cooling;
                        if (cooling && now - a.gripCdAt < 0.8f) continue;
                    }

                    var rig = h.rig;
                    Quaternion delta = target * Quaternion.Inverse(rig.rotation);
                    float deg;
                    Vector3 axis;
                    delta.ToAngleAxis(out deg, out axis);
                    // ToAngleAxis reports 0–360, so this turns it into the shorter signed
                    // rotation.
                    if (deg > 180f) deg -= 360f;
                    // A near-identity delta gives a degenerate axis and is skipped.
                    if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-06f) continue;
                    // The weight runs from 0 at 30° to 1 at 120°, so the blend factor lies between
                    // about 0.076 and 0.2. At 75° it is 0.5, giving a blend of 0.13.
                    float weight = Mathf.InverseLerp(30f, 120f, angle);
                    // Aims to close the gap in roughly 0.35 s, capped at 9 rad/s. A 90° gap asks
                    // for 1.571 / 0.35 ≈ 4.5 rad/s.
                    Vector3 spin = Vector3.ClampMagnitude(axis.normalized * (deg * Mathf.Deg2Rad) / 0.35f, 9f);
                    rig.angularVelocity = Vector3.Lerp(rig.angularVelocity, spin, 0.06f + 0.14f * weight);
                }
                catch
                {
                }
            }
        }

        // ---------------------------------------------------------- weapon reset
        /// <summary>
        /// Watches for a weapon that stays badly out of pose for a second and then
        /// runs a staged fix: 1 loosen, 2 pull hard and snap into place, 3 hold,
        /// 4 settle. At most once every 15 seconds per soldier.
        /// </summary>
        private void WeaponPoseCheck(Agent a, float now)
        {
            // Whenever the feature is off or the soldier can't act, any running fix is cancelled.
            if (!C.WeaponReset.Value || a.downed || a.data == null || a.data.Dead || a.unit == null)
            {
                StopPoseFix(a);
                return;
            }
            bool possessed = a.api != null && a.api.IsPossessed;
            try
            {
                Holdable h;
                Quaternion target;
                Vector3 holdPos;
                float angle;
                if (!WeaponPose(a, out h, out target, out holdPos, out angle) || a.data.muscleControl < 0.7f)
                {
                    a.badPoseSince = -1f;
                    StopPoseFix(a);
                    return;
                }

                if (a.poseStage > 0)
                {
                    // In stages 1–3, a weapon that comes back within 35° ends the fix early; stage
                    // 4 always runs out its time.
                    if (angle < 35f && a.poseStage < 4)
                    {
                        StopPoseFix(a);
                        if (!possessed && C.Comms.Value && UnityEngine.Random.value < 0.4f && now >= a.nextShout)
                        {
                            Say(a, Pick(s_fixWeapon));
                            a.nextShout = now + 3f;
                        }
                        return;
                    }
                    // Stages advance on timers: stage 1 lasts 0.9 s, stage 2 lasts 0.9 s, stage 3
                    // lasts 1.2 s and stage 4 lasts 0.1 s, about 3.1 s in all.
                    if (now < a.poseStageUntil) return;
                    switch (a.poseStage)
                    {
                        case 1:
                            a.poseStage = 2;
                            a.poseStageUntil = now + 0.9f;
                            return;
                        case 2:
                            // Stage 2 ends by placing the weapon exactly on the target rotation
                            // and hold point with all motion zeroed.
                            h.rig.rotation = target;
                            h.rig.position = holdPos;
                            h.rig.velocity = Vector3.zero;
                            h.rig.angularVelocity = Vector3.zero;
                            a.poseStage = 3;
                            a.poseStageUntil = now + 1.2f;
                            return;
                        case 3:
                            a.poseStage = 4;
                            a.poseStageUntil = now + 0.1f;
                            return;
                        default:
                            StopPoseFix(a);
                            return;
                    }
                }

                // A new fix can start only 15 s after the previous one started.
                if (now < a.nextWeaponReset) return;
                // Thresholds are 110° for possessed soldiers and 70° for AI ones. A ranged barrel
                // pointing near vertical scores at least about 142° in WeaponPose, so it qualifies
                // for both.
                if (angle < (possessed ? 110f : 70f))
                {
                    a.badPoseSince = -1f;
                    return;
                }
                // The first bad reading only starts the clock. Any good reading in between resets
                // it, so the weapon must still be bad at a check at least 1 s later.
                if (a.badPoseSince < 0f)
                {
                    a.badPoseSince = now;
                    return;
                }
                if (now - a.badPoseSince < 1f) return;

                a.badPoseSince = -1f;
                // The 15 s cooldown is counted from the start of the fix, not from its end.
                a.nextWeaponReset = now + 15f;
                a.poseStage = 1;
                a.poseStageUntil = now + 0.9f;
                m_poseFixing.Add(a);
            }
            catch
            {
                // A failure also imposes the cooldown, so a soldier whose pose throws is not
                // retried every check.
                StopPoseFix(a);
                a.nextWeaponReset = now + 15f;
            }
        }

        /// <summary>
        /// Resets the stage and leaves the set. An agent already at stage 0 is left as is;
        /// WeaponPoseFixed removes such leftovers.
        /// </summary>
        private void StopPoseFix(Agent a)
        {
            if (a.poseStage == 0) return;
            a.poseStage = 0;
            m_poseFixing.Remove(a);
        }

        /// <summary>
        /// Physics step of the staged fix: torque turning the weapon onto its
        /// target rotation and velocity pulling the grip back onto the hold point,
        /// softer while loosening (stage 1), harder while pulling (stage 2).
        /// </summary>
        private void WeaponPoseFixed()
        {
            if (m_poseFixing.Count == 0) return;
            // Removals are gathered in the shared s_poseDone list first, because m_poseFixing
            // can't be changed while it is being enumerated.
            s_poseDone.Clear();
            foreach (var a in m_poseFixing)
            {
                // Agents whose seen mark differs from m_tick, and those no longer able to act, are
                // dropped from the fix.
                if (a.seen != m_tick || a.downed || a.data == null || a.data.Dead || a.data.muscleControl < 0.7f)
                {
                    s_poseDone.Add(a);
                    continue;
                }
                if (a.poseStage != 1 && a.poseStage != 2)
                {
                    // Stages 3 and 4 stay enrolled but get no force here; stage 0 means the fix
                    // already ended.
                    if (a.poseStage == 0) s_poseDone.Add(a);
                    continue;
                }
                try
                {
                    Holdable h;
                    Quaternion target;
                    Vector3 holdPos;
                    float angle;
                    if (!WeaponPose(a, out h, out target, out holdPos, out angle))
                    {
                        s_poseDone.Add(a);
                        continue;
                    }
                    var rig = h.rig;
                    // The gain of 2.2 in stage 2 raises every cap and blend. The spin cap goes
                    // from 14 to 30.8 rad/s, the rotation blend from 0.35 to 0.77, the velocity
                    // cap from 6 to 13.2 and the velocity blend from 0.25 to 0.55.
                    float gain = a.poseStage == 1 ? 1f : 2.2f;
                    Quaternion delta = target * Quaternion.Inverse(rig.rotation);
                    float deg;
                    Vector3 axis;
                    delta.ToAngleAxis(out deg, out axis);
                    if (deg > 180f) deg -= 360f;
                    if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-06f) continue;
                    // Aims to close the rotation gap in about 0.22 s, faster than the grip assist.
                    Vector3 spin = axis.normalized * (deg * Mathf.Deg2Rad) / 0.22f;
                    spin = Vector3.ClampMagnitude(spin, 14f * gain);
                    rig.angularVelocity = Vector3.Lerp(rig.angularVelocity, spin, 0.35f * gain);
                    Vector3 offset = holdPos - rig.position;
                    Vector3 bodyVel = a.data.mainRig != null ? a.data.mainRig.velocity : Vector3.zero;
                    // Moves the weapon along with the body plus a pull toward the hold point. An
                    // offset of 0.5 gives 4 units/s, under both caps.
                    rig.velocity = Vector3.Lerp(rig.velocity, bodyVel + Vector3.ClampMagnitude(offset * 8f, 6f * gain), 0.25f * gain);
                }
                catch
                {
                    s_poseDone.Add(a);
                }
            }
            // Finished agents are reset to stage 0 here as well as removed.
            foreach (var a in s_poseDone)
            {
                a.poseStage = 0;
                m_poseFixing.Remove(a);
            }
        }

        public Brain()
        {
        }

    }
}
