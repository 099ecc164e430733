/*
 * Keeps ranged soldiers' weapons pointed usefully and their shots clear of allies, and moves them
 * to firing spots with cover. WeaponPoseCheck watches how far each weapon sits from its wanted
 * pose and starts a timed, staged recovery; WeaponPoseFixed then steers the weapon's rigidbody
 * during the early stages, with m_poseFixing as the shared set of agents being fixed.
 * WeaponShiftTick picks a small muzzle offset when a friend blocks the line to the target, and
 * WeaponShiftFixed pushes weapon and hand toward it while wsUntil lasts. WindowDecide keeps or
 * searches for a firing spot through FindWindowSpot, which scores ring samples with SpotShoots and
 * WindowTaken.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Pathfinding;
using Landfall.TABS;
using Landfall.TABS.AI;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        private float m_specDeadSince = -1f;
        private float m_specNear = 0.30f;
        private readonly List<object> m_specFx = new List<object>();

        private readonly List<float> m_angles = new List<float>();

        private readonly List<Delayed> m_delayed = new List<Delayed>();

        private readonly List<Agent> m_deadAgents = new List<Agent>();

        private readonly float[] m_nextCombatTalk = new float[2];

        private readonly Dictionary<Weapon, float> m_power = new Dictionary<Weapon, float>();

        private readonly Dictionary<Holdable, float> m_holdLen = new Dictionary<Holdable, float>();

        private readonly Dictionary<Weapon, Brain.Arc> m_arcs = new Dictionary<Weapon, Brain.Arc>();

        /// <summary>
        /// Agents with a weapon-pose fix in progress: WeaponPoseCheck adds an agent when it sets
        /// stage 1, and StopPoseFix or WeaponPoseFixed removes it once its stage returns to 0.
        /// </summary>
        private readonly HashSet<Agent> m_poseFixing = new HashSet<Agent>();

        private readonly Dictionary<Holdable, bool> m_rangedHold = new Dictionary<Holdable, bool>();

        private readonly AdaptMemory[] m_adapt = new AdaptMemory[] { new AdaptMemory(), new AdaptMemory() };
        private readonly HashSet<MoveTransform> m_projSeen = new HashSet<MoveTransform>();
        private readonly Dictionary<MoveTransform, bool> m_projBoom = new Dictionary<MoveTransform, bool>();
        private readonly List<RecentShot> m_recentShots = new List<RecentShot>();
        private readonly float[] m_nextAlarmSay = new float[2];
        private readonly bool[] m_enemyShoots = new bool[2];
        private int m_shootsTick = -1;
        private readonly float[] m_nextBoundSay = new float[2];
        public readonly Dictionary<Unity.Entities.Entity, Unity.Entities.Entity> TargetOverrides = new Dictionary<Unity.Entities.Entity, Unity.Entities.Entity>();
        private readonly Dictionary<UnitAPI, Agent> m_byApi = new Dictionary<UnitAPI, Agent>();
        private readonly Dictionary<DataHandler, Agent> m_byData = new Dictionary<DataHandler, Agent>();
        /// <summary>
        /// Every tracked agent; WeaponShiftFixed walks this whole list and acts only on those whose
        /// shift timer is still running.
        /// </summary>
        private readonly List<Agent> m_agents = new List<Agent>();
        /// <summary>
        /// One agent list per team, indexed by Agent.team; WindowTaken scans only the asking
        /// agent's own team.
        /// </summary>
        private readonly List<Agent>[] m_team = new List<Agent>[] { new List<Agent>(), new List<Agent>() };
        private readonly List<Squad> m_squads = new List<Squad>();
        private readonly Dictionary<int, int> m_rootToSquad = new Dictionary<int, int>();
        private readonly List<UnitAPI> m_dead = new List<UnitAPI>();
        private readonly List<LostBody> m_lostBodies = new List<LostBody>();
        private readonly List<Agent> m_tenseExtra = new List<Agent>();
        private readonly Dictionary<Weapon, bool> m_fireWeapon = new Dictionary<Weapon, bool>();
        private readonly List<Agent> m_lShield = new List<Agent>();
        private readonly List<Agent> m_lMelee = new List<Agent>();
        private readonly List<Agent> m_lRanged = new List<Agent>();
        private readonly List<Agent> m_lCav = new List<Agent>();
        private readonly List<Agent> m_lSupport = new List<Agent>();
        private readonly Dictionary<Unit, Vector2> m_baseUnitRange = new Dictionary<Unit, Vector2>();
        private readonly Dictionary<Weapon, float> m_baseWeaponRange = new Dictionary<Weapon, float>();
        private readonly Dictionary<Agent, Sighting>[] m_intel = new Dictionary<Agent, Sighting>[] { new Dictionary<Agent, Sighting>(), new Dictionary<Agent, Sighting>() };
        private readonly List<Agent> m_intelDead = new List<Agent>();
        private readonly Sighting m_tmpSight = new Sighting();
        private readonly Vector3[] m_shotPos = new Vector3[64];
        private readonly float[] m_shotAt = new float[64];
        private readonly List<Agent> m_manCand = new List<Agent>();
        private readonly List<Agent> m_downed = new List<Agent>();
        private readonly Agent[] m_evacBy = new Agent[2];
        private readonly List<Popup> m_popups = new List<Popup>();
        private readonly Dictionary<MoveTransform, TeamHolder> m_projTeam = new Dictionary<MoveTransform, TeamHolder>();
        private readonly List<MoveTransform> m_projDead = new List<MoveTransform>();
        private readonly List<Agent> m_corpses = new List<Agent>();
        private bool m_wasBattle = true;
        private readonly int[] m_preCount = new int[2];
        private readonly float[] m_nextReinfTalk = new float[2];
        private readonly HashSet<Agent>[] m_known = new HashSet<Agent>[] { new HashSet<Agent>(), new HashSet<Agent>() };
        private readonly Dictionary<Agent, float>[] m_flankCalled = new Dictionary<Agent, float>[] { new Dictionary<Agent, float>(), new Dictionary<Agent, float>() };
        private readonly float[] m_nextSpot = new float[2];
        private readonly float[] m_nextStatus = new float[2];
        private readonly float[] m_nextFlank = new float[2];
        private int m_ctNextId = 1;
        private readonly float[] m_nextPassSay = new float[2];
        private readonly bool[] m_fought = new bool[2];
        private readonly List<SearchGroup> m_sgroups = new List<SearchGroup>();
        private readonly List<Agent> m_sgFree = new List<Agent>();
        private readonly List<float> m_sgKey = new List<float>();
        private readonly List<SearchGroup> m_sgSort = new List<SearchGroup>();
        private readonly List<List<SearchGroup>> m_sgPlans = new List<List<SearchGroup>>();
        private readonly List<Agent> m_sgCallers = new List<Agent>();
        private Vector3 m_bMin = new Vector3(float.MaxValue, 0f, float.MaxValue);
        private Vector3 m_bMax = new Vector3(-float.MaxValue, 0f, -float.MaxValue);
        private float m_bTopY = -float.MaxValue;
        private readonly List<Vector2> m_gridTodo = new List<Vector2>();
        private float m_gridBattleAt = -1f;
        private readonly bool[] m_planPending = new bool[2];
        private readonly List<PatrolGroup>[] m_patrols = new List<PatrolGroup>[] { new List<PatrolGroup>(), new List<PatrolGroup>() };
        private readonly bool[] m_patrolTried = new bool[2];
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
        private string[] m_silentKeys = new string[0];
        private string[] m_talkKeys = new string[0];

        // Shots are heard this far (m), fresh contacts and danger zones last this long (s), and
        // the same figure serves as an angle offset and a time bound for planned talk.
        private const float HearShot = 45f;
        private const string Vowels = "аеёиоуыэюяАЕЁИОУЫЭЮЯaeiouAEIOU";
        private const string TeacherName = "UNIT_SECRET_TEACHER";
        private const string QuickTab = "Главное", PresetTab = "Наборы и профили";
        // Read by the static PointerOverPostfix.
        private static bool MenuBlocking;
        private static Rect m_helpBtnRect;
        private static bool s_cineDone, s_editorLooked, s_lastCross, s_outnum, s_teacherLogged;
        private static float s_cineNextTry, s_teacherNextLook;
        private static int s_cineTries;
        private static FieldInfo s_cineUnitField;
        private static PropertyInfo s_editorInst;
        private static GameObject[] s_teacherMoves;
        private GUIStyle m_bigStyle, m_bubbleStyle, m_cmdStyle, m_helpStyle, m_hintStyle, m_popupStyle,
            m_statusStyle, m_style, m_tagStyle;
        private GUIStyle m_mChanged, m_mHint, m_mName, m_mNameChanged, m_mTab, m_mTabOn, m_mTitle;
        private List<SearchBlock> m_blocks;
        private List<string> m_sections;
        private bool m_cmdOk, m_cursorSaved, m_gridAllow10, m_gridAllow30, m_gridReady, m_menuOpen,
            m_menuPlaced, m_metaPlanned, m_pathErrorLogged, m_patrolInBattle, m_paused,
            m_savedCursorVisible, m_seekerSearched, m_snHands, m_snUndead, m_specHooked, m_specMoved,
            m_specOn;
        private Agent m_cmdTarget, m_dragged, m_dragger, m_healTarget, m_nearCorpse, m_nearHurt,
            m_nearSpent, m_nearWounded, m_player, m_spec;
        private float m_cmdTargetUntil, m_cmdUntil, m_curTagDur, m_flashUntil, m_healProgress,
            m_lastSmartTick, m_menuMsgUntil, m_metaAt, m_nextBlockTick, m_nextBodyCheck, m_nextCmd,
            m_nextErrorLog, m_nextHeartbeat, m_nextIntelClean, m_nextPatrolBattleCheck,
            m_nextPreTalk, m_nextSgTick, m_specSavedNear, m_timer, m_woundedDist;
        private int m_coverBudget, m_curTag, m_fireBudget, m_intelRR, m_mask, m_menuTab, m_pathBudget,
            m_perchBudget, m_roofBudget, m_shotN, m_siegeBudget, m_silentVer, m_stairTick, m_tick,
            m_wbPathBudget, m_winBudget;
        private string m_cmdText, m_flash, m_menuMsg, m_snRef, m_tnRef;
        private Behaviour m_disabledEventSystem;
        private Holdable m_nearWeapon;
        private CursorLockMode m_savedCursorLock;
        private Seeker m_seeker;
        private NNConstraint m_nn;
        private Camera m_specCam;
        private Vector3 m_specEye, m_specSavedPos;
        private Quaternion m_specRot, m_specSavedRot;
        private Vector2 m_menuScroll;
        private ConfigEntry<KeyCode> m_waitKey;

        /// <summary>
        /// Runs once per agent per decision tick, either detecting a bad hold or advancing a
        /// running fix; the physical steering lives in WeaponPoseFixed.
        /// </summary>
        private void WeaponPoseCheck(Agent a, float now)
        {
            // Any disabled, downed, dead or unitless agent cancels a running fix here, so
            // m_poseFixing never holds it past this tick.
            if (!C.WeaponReset.Value || a.downed || a.data == null || a.data.Dead || a.unit == null)
            {
                StopPoseFix(a);
                return;
            }
            // Possessed agents get a looser trigger angle below and never shout when a fix
            // succeeds.
            bool possessed = a.api != null && a.api.IsPossessed;
            try
            {
                Holdable w; Quaternion rot; Vector3 pos; float ang;
                // No usable pose, or muscleControl under 0.7, resets the bad-pose timer so
                // detection must start over from scratch.
                if (!WeaponPose(a, out w, out rot, out pos, out ang) || a.data.muscleControl < 0.7f)
                {
                    a.badPoseSince = -1f;
                    StopPoseFix(a);
                    return;
                }

                // Stage machine: 1 is 0.9 s of gentle steering, 2 is 0.9 s of stronger steering,
                // the end of 2 snaps the rig into place, 3 waits 1.2 s with no steering, 4 waits
                // 0.1 s, then the fix stops, about 3.1 s in all.
                if (a.poseStage > 0)
                {
                    // Stages 1 to 3 end early once the weapon is within 35 degrees; stage 4 always
                    // runs out its 0.1 s and reaches the default branch.
                    if (ang < 35f && a.poseStage < 4)
                    {
                        StopPoseFix(a);
                        // A 40% chance of a shout, then at least 3 s before this agent may shout
                        // again.
                        if (!possessed && C.Comms.Value && UnityEngine.Random.value < 0.4f && now >= a.nextShout)
                        {
                            Say(a, Pick(s_fixWeapon));
                            a.nextShout = now + 3f;
                        }
                        return;
                    }
                    if (now < a.poseStageUntil)
                        return;
                    switch (a.poseStage)
                    {
                        case 1:
                            a.poseStage = 2;
                            a.poseStageUntil = now + 0.9f;
                            break;
                        case 2:
                            // Steering alone did not bring the weapon within 35 degrees, so it is
                            // placed at the target pose with all motion zeroed.
                            w.rig.rotation = rot;
                            w.rig.position = pos;
                            w.rig.velocity = Vector3.zero;
                            w.rig.angularVelocity = Vector3.zero;
                            a.poseStage = 3;
                            a.poseStageUntil = now + 1.2f;
                            break;
                        case 3:
                            a.poseStage = 4;
                            a.poseStageUntil = now + 0.1f;
                            break;
                        default:
                            StopPoseFix(a);
                            break;
                    }
                    return;
                }

                // At most one fix every 15 s per agent; this cooldown also blocks detection until
                // it has passed.
                if (now < a.nextWeaponReset)
                    return;
                // The weapon must stay at or beyond 70 degrees off (110 if possessed) for a full
                // second; any good tick clears the timer.
                if (ang < (possessed ? 110f : 70f))
                {
                    a.badPoseSince = -1f;
                    return;
                }
                // Example: bad at t=10.0 stamps the time, t=10.5 still waits, and t=11.0 starts
                // stage 1 until 11.9, with no new fix before 26.0.
                if (a.badPoseSince < 0f)
                {
                    a.badPoseSince = now;
                    return;
                }
                if (now - a.badPoseSince < 1.0f)
                    return;

                a.badPoseSince = -1f;
                a.nextWeaponReset = now + 15f;
                a.poseStage = 1;
                a.poseStageUntil = now + 0.9f;
                m_poseFixing.Add(a);
            }
            catch
            {
                // A failing pose read cancels the fix and waits the full 15 s, so a broken weapon
                // is not retried on every tick.
                StopPoseFix(a);
                a.nextWeaponReset = now + 15f;
            }
        }

        /// <summary>
        /// Safe to call repeatedly; stage 0 means no fix, so nothing is done for an agent that
        /// isn't fixing. badPoseSince is left as it is.
        /// </summary>
        private void StopPoseFix(Agent a)
        {
            if (a.poseStage == 0)
                return;
            a.poseStage = 0;
            m_poseFixing.Remove(a);
        }

        /// <summary>
        /// Applies the continuous steering for stages 1 and 2 to every agent in m_poseFixing.
        /// </summary>
        private void WeaponPoseFixed()
        {
            if (m_poseFixing.Count == 0)
                return;

            // Removals are collected first because m_poseFixing cannot change while the foreach
            // below walks it.
            s_poseDone.Clear();

            foreach (Agent a in m_poseFixing)
            {
                // Agents whose seen stamp differs from m_tick, or that are downed, dead or limp,
                // leave the set.
                if (a.seen != m_tick || a.downed || a.data == null || a.data.Dead || a.data.muscleControl < 0.7f)
                {
                    s_poseDone.Add(a);
                    continue;
                }
                // Stages 3 and 4 stay in the set but get no steering; a stage already reset to 0
                // is dropped.
                if (a.poseStage != 1 && a.poseStage != 2)
                {
                    if (a.poseStage == 0)
                        s_poseDone.Add(a);
                    continue;
                }
                try
                {
                    Holdable w; Quaternion rot; Vector3 pos;
                    if (!WeaponPose(a, out w, out rot, out pos, out _))
                    {
                        s_poseDone.Add(a);
                        continue;
                    }
                    Rigidbody rb = w.rig;
                    // Stage 2 scales the caps and blend factors by 2.2: angular speed is capped at
                    // 30.8 instead of 14 rad/s and blended at 0.77 instead of 0.35.
                    float k = a.poseStage == 1 ? 1f : 2.2f;
                    // Orient to the target, applied every tick.
                    Quaternion dq = rot * Quaternion.Inverse(rb.rotation);
                    dq.ToAngleAxis(out float da, out Vector3 ax);
                    // ToAngleAxis reports 0 to 360 degrees; wrapping above 180 takes the shorter
                    // way round, so 300 becomes -60.
                    if (da > 180f)
                        da -= 360f;
                    // A NaN or near-zero axis comes from an almost exact match, and such a tick is
                    // skipped.
                    if (float.IsNaN(ax.x) || ax.sqrMagnitude < 1e-6f)
                        continue;
                    // The angular speed that would close the error in 0.22 s: a 60 degree error is
                    // 1.047 rad, giving about 4.76 rad/s.
                    Vector3 av = ax.normalized * (da * Mathf.Deg2Rad) / 0.22f;
                    av = Vector3.ClampMagnitude(av, 14f * k);
                    rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, av, 0.35f * k);
                    // Carried along so the wielder's speed and turning don't drag it.
                    Vector3 chase = pos - rb.position;
                    Vector3 wielderVel = a.data.mainRig != null ? a.data.mainRig.velocity : Vector3.zero;
                    // Target velocity is the wielder's plus 8 times the offset, capped at 6k: 0.5
                    // m off in stage 1 gives 4 m/s, blended 25% per step.
                    rb.velocity = Vector3.Lerp(rb.velocity, wielderVel + Vector3.ClampMagnitude(chase * 8f, 6f * k), 0.25f * k);
                }
                catch
                {
                    s_poseDone.Add(a);
                }
            }

            // Clearing the stage here also keeps WeaponPoseCheck from treating these agents as
            // still fixing.
            foreach (Agent a in s_poseDone)
            {
                a.poseStage = 0;
                m_poseFixing.Remove(a);
            }
        }

        /// <summary>
        /// Returns what FriendAlongWho finds between the given point and the target's main rig, or
        /// null when there is no target rig; null means the line is clear.
        /// </summary>
        private Agent FriendOnLineFrom(Agent a, Vector3 from)
        {
            Rigidbody targetRig = a.data.targetMainRig;
            if (targetRig == null)
                return null;
            Vector3 d = targetRig.position - from;
            float flatDist = new Vector2(d.x, d.z).magnitude;
            return FriendAlongWho(a, from, d, d.magnitude, flatDist, true);
        }

        /// <summary>
        /// Decides the muzzle offset each tick; WeaponShiftFixed carries it out only while now is
        /// before wsUntil.
        /// </summary>
        private void WeaponShiftTick(Agent a, float now)
        {
            // Zeroing wsUntil ends any shift at once, because WeaponShiftFixed skips agents whose
            // timer has passed.
            if (!C.WeaponShift.Value || !a.ranged || a.data == null || a.downed)
            {
                a.wsUntil = 0f;
                return;
            }
            if ((a.api != null && a.api.IsPossessed) || !a.data.inRange || a.data.targetMainRig == null)
            {
                a.wsUntil = 0f;
                return;
            }
            Vector3 muz = MuzzlePos(a);
            bool active = now < a.wsUntil;
            // Once the bow holds, it holds - the target crossing over is not reason
            // to snap straight back to where it was.
            Vector3 baseMuzzle = active ? muz - a.wsWorld : muz;
            if (FriendOnLineFrom(a, baseMuzzle) == null)
            {
                // A clear line keeps an active shift no more than 0.4 s longer, and leaves an
                // inactive agent without one.
                a.wsUntil = active ? Mathf.Min(a.wsUntil, now + 0.4f) : 0f;
                return;
            }
            if (active)
            {
                // Still blocked, so the shift is renewed for 0.8 s.
                a.wsUntil = now + 0.8f;
                // A shift that has held a while and still has a friend on the line
                // from the muzzle is let go and banned for a moment.
                if (now - a.wsSince > 1.5f && FriendOnLineFrom(a, muz) != null)
                {
                    a.wsUntil = 0f;
                    a.wsBan = now + 4f;
                }
                return;
            }
            // wsBan holds off a new search: 4 s after a failed shift and 1 s after a search finds
            // nothing.
            if (now < a.wsBan)
                return;

            Vector3 to = a.data.targetMainRig.position - muz;
            to.y = 0f;
            if (to.sqrMagnitude < 0.01f)
                return;
            to.Normalize();
            // Horizontal perpendicular to the aim: aiming along +x gives a side of (0,0,-1), and
            // s_shiftOffs.x scales it.
            Vector3 side = new Vector3(to.z, 0f, -to.x);
            // Offsets are tried in table order and the first that passes wins; its world offset is
            // stored in wsWorld for WeaponShiftFixed.
            for (int i = 0; i < s_shiftOffs.Length; i++)
            {
                Vector3 o = side * s_shiftOffs[i].x + Vector3.up * s_shiftOffs[i].y;
                Vector3 cand = muz + o;
                // A wall between muzzle and candidate rules it out; when m_mask is 0 this check is
                // skipped.
                if (m_mask != 0 && Physics.Linecast(muz, cand, m_mask))
                    continue;
                if (FriendOnLineFrom(a, cand) == null)
                {
                    a.wsWorld = o;
                    a.wsSince = now;
                    a.wsUntil = now + 0.8f;
                    return;
                }
            }
            a.wsBan = now + 1f;
        }

        /// <summary>
        /// Pushes each shifting agent's weapon toward its pose plus wsWorld.
        /// </summary>
        private void WeaponShiftFixed()
        {
            if (!C.WeaponShift.Value)
                return;
            float now = Time.time;
            foreach (Agent a in m_agents)
            {
                if (now >= a.wsUntil || a.downed || a.data == null || a.data.Dead || a.data.mainRig == null)
                    continue;
                try
                {
                    Holdable w; Quaternion rot; Vector3 pos; float ang;
                    if (!WeaponPose(a, out w, out rot, out pos, out ang))
                        continue;
                    Rigidbody rb = w.rig;
                    // Example: 0.3 m of error asks for 3 m/s on top of the wielder's velocity (cap
                    // 5), blended 30% per step.
                    Vector3 err = pos + a.wsWorld - rb.position;
                    Vector3 wielderVel = a.data.mainRig.velocity;
                    rb.velocity = Vector3.Lerp(rb.velocity, wielderVel + Vector3.ClampMagnitude(err * 10f, 5f), 0.3f);
                    // The hand is pushed along with the weapon.
                    var rh = a.data.rightHand != null ? a.data.rightHand.GetComponent<Rigidbody>() : null;
                    if (rh != null)
                        rh.AddForce(Vector3.ClampMagnitude(err * 60f, 40f), ForceMode.Acceleration);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns true when it has set this agent's movement toward or at a window spot, and false
        /// to leave movement to other logic.
        /// </summary>
        private bool WindowDecide(Agent a, float now)
        {
            // Each early exit clears winHas and winSince, so a later try restarts both the delay
            // and the search.
            if (!C.WindowShooting.Value || !a.ranged || a.data == null || m_mask == 0)
            {
                a.winHas = false;
                a.winSince = -1f;
                return false;
            }
            if ((a.api != null && a.api.IsPossessed) || a.pOrder != PlayerOrder.None || now < a.holdOrderUntil
                || a.siege != null || a.isMedic || a.isRider)
            {
                a.winHas = false;
                a.winSince = -1f;
                return false;
            }
            // Being charged means shooting standing then: hiding behind the window
            // steps straight into their face.
            if (a.meleeAttackersClose > 0 || (a.nearestEnemy != null && a.nearestEnemyDist < 5f))
            {
                a.winHas = false;
                a.winSince = -1f;
                return false;
            }

            // The enemy target is preferred, otherwise ThreatAgent; the threat's position is the
            // Intel sighting, not its live position, and an old or missing sighting aborts.
            Agent threat = a.target != null && a.target.team != a.team ? a.target : ThreatAgent(a);
            Sighting th;
            if (threat == null || !Intel(a, threat, IntelAge, out th))
            {
                a.winHas = false;
                a.winSince = -1f;
                return false;
            }
            Vector3 tp = th.pos;
            // Reach is at least 8; a threat past 1.25 times reach ends the window plan, e.g.
            // attackRange 20 gives 25.
            float reach = Mathf.Max(8f, a.attackRange);
            if (Flat(tp, a.pos) > reach * 1.25f)
            {
                a.winHas = false;
                a.winSince = -1f;
                return false;
            }

            // A held spot is rechecked every 2.5 s with SpotShoots; a lost shot drops it with a
            // 0.5 s wait, an expired winUntil with a 1 s wait.
            if (a.winHas)
            {
                float dd = Flat(a.pos, a.winSpot);
                if (now >= a.winCheck)
                {
                    a.winCheck = now + 2.5f;
                    if (!SpotShoots(a, a.winSpot, a.winKneel, tp))
                    {
                        a.winHas = false;
                        a.winNext = now + 0.5f;
                    }
                }
                if (a.winHas && now > a.winUntil)
                {
                    a.winHas = false;
                    a.winNext = now + 1f;
                }
                if (a.winHas)
                {
                    // Further than 0.6 m from the spot means still walking there.
                    if (dd > 0.6f)
                    {
                        SetNav(a, a.winSpot, "to-window", 1f);
                        return true;
                    }
                    // Once there, winUntil is pushed 30 s ahead each tick, so the agent stays
                    // while it can still shoot; it stops, faces the threat and kneels if chosen.
                    a.winUntil = now + 30f;
                    Vector3 wd = tp - a.pos;
                    wd.y = 0f;
                    a.forceStop = true;
                    a.hasNavDest = false;
                    SetSteer(a, wd.sqrMagnitude > 0.001f ? wd.normalized : a.fwd, 1f, "window");
                    a.absSpeed = 0f;
                    if (a.winKneel)
                        a.postureForce = 1;
                    return true;
                }
            }

            // A clear, visible shot that fired within 4 s, or is in range, means the current place
            // works and no search is needed.
            bool ready = a.data.CanSeeTarget && !FriendOnShot(a) && FriendInLine(a) == null;
            if (ready && now - a.lastShot < 4f)
            {
                a.winSince = -1f;
                return false;
            }
            if (ready && a.data.inRange)
            {
                a.winSince = -1f;
                return false;
            }
            // winSince stamps the first tick the agent could not shoot; the search waits
            // WindowDelay seconds from it.
            if (a.winSince < 0f)
                a.winSince = now;
            if (now - a.winSince < C.WindowDelay.Value || now < a.winNext || m_winBudget <= 0)
                return false;
            // Each search spends one unit of m_winBudget and blocks another search by this agent
            // for 3 s, found or not.
            m_winBudget--;
            a.winNext = now + 3f;

            Vector3 best;
            bool kn;
            if (!FindWindowSpot(a, tp, out best, out kn))
                return false;
            a.winHas = true;
            a.winSpot = best;
            a.winKneel = kn;
            a.winCheck = now + 2.5f;
            // Time allowed to arrive is walking at 1.2 m/s plus 6 s: a spot 6 m away gives 11 s.
            a.winUntil = now + Flat(a.pos, best) / 1.2f + 6f;
            // A 30% chance of a shout, with a 6 s cooldown.
            if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.3f)
            {
                Say(a, Pick(s_winGo));
                a.nextShout = now + 6f;
            }
            SetNav(a, best, "to-window", 1f);
            return true;
        }

        /// <summary>
        /// True when neither a wall nor a friend blocks the line from eye height at ground point g
        /// (0.95 m kneeling, 1.45 m standing) to 1 m above the threat.
        /// </summary>
        private bool SpotShoots(Agent a, Vector3 g, bool kneel, Vector3 threat)
        {
            Vector3 eye = g + Vector3.up * (kneel ? 0.95f : 1.45f);
            Vector3 thr = threat + Vector3.up;
            if (Physics.Linecast(eye, thr, m_mask))
                return false;
            Vector3 d = thr - eye;
            return !FriendAlong(a, eye, d, d.magnitude, 0f, false);
        }

        /// <summary>
        /// Searches rings around the agent for the lowest-scoring spot; false when the agent has no
        /// ground under it or no sample passes.
        /// </summary>
        private bool FindWindowSpot(Agent a, Vector3 threat, out Vector3 best, out bool bestKneel)
        {
            best = Vector3.zero;
            bestKneel = false;
            bool onGround;
            float gy = GroundY(a.pos, 0.3f, 3f, out onGround);
            if (!onGround)
                return false;
            // The agent's own eye point is 0.5 m above its ground, used to check that each spot
            // can be reached in a straight line.
            Vector3 eye = new Vector3(a.pos.x, gy + 0.5f, a.pos.z);
            float bestScore = float.MaxValue;
            float reach = Mathf.Max(8f, a.attackRange);
            float maxR = C.WindowSearchRadius.Value;
            Vector3 to = threat - a.pos; to.y = 0f;
            Vector3 fwd = to.sqrMagnitude > 1e-3f ? to.normalized : a.fwd;
            // Rings follow s_winRings order, and the first ring over WindowSearchRadius ends the
            // search, with any later entries ignored.
            for (int r = 0; r < s_winRings.Length; r++)
            {
                float R = s_winRings[r];
                if (R > maxR) break;
                const int seg = 16;
                for (int i = 0; i < seg; i++)
                {
                    // 16 directions 22.5 degrees apart, each ring turned by R*7 degrees so rings
                    // don't line up: R=2 turns by 14 degrees.
                    Vector3 dir = Quaternion.AngleAxis(i * (360f / seg) + R * 7f, Vector3.up) * Vector3.forward;
                    Vector3 at = a.pos + dir * R;
                    RaycastHit gh;
                    // The probe starts 2 m above the agent's ground and reaches 1.5 m below it;
                    // the ground must face up (normal.y at least 0.7) and lie within 0.6 m of the
                    // agent's height.
                    if (!Physics.Raycast(new Vector3(at.x, gy + 2f, at.z), Vector3.down, out gh, 3.5f, m_mask))
                        continue;
                    if (gh.normal.y < 0.7f || Mathf.Abs(gh.point.y - gy) > 0.6f)
                        continue;
                    Vector3 s = gh.point;
                    if (Physics.Linecast(eye, s + Vector3.up * 0.5f, m_mask))
                        continue;                        // can't even stand there
                    // Shoulders and above must be reachable too.
                    if (Physics.Linecast(eye + Vector3.up * 0.8f, s + Vector3.up * 1.3f, m_mask))
                        continue;
                    // Spots past 95% of reach from the threat could not hit it and are skipped.
                    if (Flat(s, threat) > reach * 0.95f)
                        continue;
                    if (EdgeDist(s) < 0.6f)
                        continue;
                    // One spot can hold one person.
                    if (WindowTaken(a, s))
                        continue;

                    bool stand = SpotShoots(a, s, false, threat);
                    if (!stand)
                        continue;
                    bool kneel = false;
                    // Kneel where a low wall covers the legs and the shot still clears.
                    Vector3 tdir = threat - s; tdir.y = 0f; tdir.Normalize();
                    // A hit 0.55 m up, within 1.4 m toward the threat, counts as a low wall in
                    // front.
                    bool lowBlocked = Physics.Raycast(s + Vector3.up * 0.55f, tdir, 1.4f, m_mask);
                    if (lowBlocked && SpotShoots(a, s, true, threat))
                        kneel = true;
                    // Cover is how many of 8 rays at 1.1 m height, 45 degrees apart, hit something
                    // within 1.1 m.
                    int cover = 0;
                    for (int k = 0; k < 8; k++)
                        if (Physics.Raycast(s + Vector3.up * 1.1f, Quaternion.AngleAxis(k * 45f, Vector3.up) * Vector3.forward, 1.1f, m_mask))
                            cover++;
                    // Lower is better: distance costs 0.7 per meter of ring, each covered side up
                    // to 4 subtracts 0.8, a low wall 2, kneeling 1. R=4 with cover 3, low wall and
                    // kneel: 2.8-2.4-2-1 = -2.6.
                    float score = R * 0.7f - Mathf.Min(cover, 4) * 0.8f
                                - (lowBlocked ? 2f : 0f) - (kneel ? 1f : 0f);
                    if (Vector3.Dot(dir, fwd) < -0.3f)
                        score += 2f;                    // behind us: no ground won
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = s;
                        bestKneel = kneel;
                    }
                }
                // A nearer ring that is already good enough ends the search.
                if (bestScore < R * 0.7f - 1.5f)
                    break;
            }
            if (bestScore == float.MaxValue)
                return false;
            // The snapped point is used only when within 0.8 m flat and 0.6 m in height, otherwise
            // the raw ground hit is kept.
            Vector3 snapped = Snap(best);
            if (Flat(snapped, best) < 0.8f && Mathf.Abs(snapped.y - best.y) < 0.6f)
                best = snapped;
            return true;
        }

        // Ours, or another ally's spot or place.
        private bool WindowTaken(Agent a, Vector3 g)
        {
            // Skips the agent itself and downed allies; a spot is taken if another ally's window
            // spot is within 1.1 m flat, or an ally stands within 0.8 m, both within 1.5 m in
            // height.
            List<Agent> ally = m_team[a.team];
            for (int i = 0; i < ally.Count; i++)
            {
                Agent o = ally[i];
                if (o == a || o.downed)
                    continue;
                if (o.winHas && Flat(o.winSpot, g) < 1.1f && Mathf.Abs(o.winSpot.y - g.y) < 1.5f)
                    return true;
                if (Flat(o.pos, g) < 0.8f && Mathf.Abs(o.pos.y - g.y) < 1.5f)
                    return true;
            }
            return false;
        }
    }
}
