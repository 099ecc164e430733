/*
 * Runs several per-agent behaviours for a squad AI. It equips weapons agents pick up. It gives
 * eligible melee agents copies of a teacher unit's move objects, scaled by the agent's cost. It
 * predicts incoming projectiles so agents can sidestep. It steers ranged agents out of a friend's
 * line of fire and turns stopped agents away from walls. It releases agents frozen near a threat,
 * and it turns player key presses into squad orders with on-screen feedback. ScanProjectiles fills
 * dodgeDir/dodgeUntil, which DodgeOrClearLine later consumes. In each command, BeginCmd must run
 * before Answer stamps tags, and CmdResult sets the banner that DrawCommandFeedback shows.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Fills the right hand with h. If the hand is already occupied, the call does nothing
        /// unless swap is true and h is a different object, in which case everything held is
        /// released first. The unit's WeaponHandler is used, falling back to data.weaponHandler.
        /// </summary>
        private void Equip(Agent a, Holdable h, bool swap = false)
        {
            try
            {
                var hold = a.unit.holdingHandler;
                var weaponH = a.unit.WeaponHandler != null ? a.unit.WeaponHandler : a.data.weaponHandler;
                var weap = h.GetComponent<Weapon>();
                if (hold == null || weaponH == null || weap == null) return;
                if (hold.rightObject != null)
                {
                    if (!swap || hold.rightObject == h) return;
                    hold.LetGoOfAll();
                }
                // The true argument keeps the world pose while the holdable moves under the unit's
                // root.
                h.transform.SetParent(a.unit.transform.root, true);
                if (a.hasOrigWeapon) FixLayers(h.transform, a.origLayer);
                // Every Weapon in the holdable, inactive children included, is tied to this
                // agent's data.
                foreach (var w in h.GetComponentsInChildren<Weapon>(true)) w.connectedData = a.data;
                // s_cwData and s_holdHandler are optional ref accessors; each assignment is
                // skipped when its accessor is null.
                if (s_cwData != null)
                    foreach (var cw in h.GetComponentsInChildren<CollisionWeapon>(true)) s_cwData(cw) = a.data;
                if (s_holdHandler != null) s_holdHandler(h) = hold;
                // The weapon is grabbed two-handed only when it has a HandLeft child and the left
                // hand is empty.
                bool twoHanded = h.GetComponentInChildren<HandLeft>(true) != null && hold.leftObject == null;
                hold.GrabObject(h, twoHanded, true, null);
                weaponH.SetWeapon(weap, HoldingHandler.HandType.right_hand);
                // A left-weapon entry carrying HandLeft is cleared, so the handler keeps only the
                // right-hand weapon registered.
                if (weaponH.leftWeapon != null && weaponH.leftWeapon.GetComponent<HandLeft>() != null)
                    weaponH.leftWeapon = null;
                bool isRanged = weap is RangeWeapon;
                // If the new weapon is of the same ranged/melee kind as the recorded one and a
                // positive original attack distance exists, the original distances come back.
                // Otherwise they are derived from maxRange: 20 gives 20 and 19.7, while 0.6 gives
                // 0.6 and max(0.5, 0.3) = 0.5.
                if (isRanged == a.origIsRanged && a.origAttack > 0f)
                {
                    a.unit.m_AttackDistance = a.origAttack;
                    a.unit.m_PreferedDistance = a.origPref;
                }
                else
                {
                    a.unit.m_AttackDistance = weap.maxRange;
                    a.unit.m_PreferedDistance = Mathf.Max(0.5f, weap.maxRange - 0.3f);
                }
                // Pushes the changed distances into the unit's ECS values.
                a.api.UpdateECSValues();
                // The holdable leaves Patches.Dropped and wantWeapon is cleared on both success
                // and failure, so a failed pickup does not leave the agent waiting on it.
                Patches.Dropped.Remove(h);
                a.origHoldable = h;
                a.origIsRanged = isRanged;
                a.wantWeapon = null;
                if (C.Comms.Value)
                    Say(a, isRanged ? Loc.T("Ствол есть!")
                                    : Loc.T("Подобрал оружие!"));
            }
            catch (Exception ex)
            {
                Patches.Dropped.Remove(h);
                a.wantWeapon = null;
                TacticalPlugin.Log.LogWarning("Weapon pickup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Recursively walks the whole hierarchy depth-first. Only objects on exactly layer 9 are
        /// moved to the given layer; every other layer stays as it is.
        /// </summary>
        private static void FixLayers(Transform t, int layer)
        {
            if (t.gameObject.layer == 9) t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) FixLayers(t.GetChild(i), layer);
        }

        /// <summary>
        /// Returns the teacher blueprint's child-spawn objects. Once found, they are cached for
        /// good. Until then, a real lookup runs at most once every 30 seconds of unscaled time, and
        /// calls in between return null. The content database is searched first, then every loaded
        /// UnitBlueprint. The first blueprint whose entity name equals TeacherName and whose spawn
        /// array is non-empty wins.
        /// </summary>
        private static GameObject[] TeacherMoves()
        {
            if (s_teacherMoves != null) return s_teacherMoves;
            // Unscaled time keeps the retry interval independent of pause or slow motion.
            if (Time.unscaledTime < s_teacherNextLook) return null;
            s_teacherNextLook = Time.unscaledTime + 30f;
            try
            {
                DM.ContentDatabase db = DM.ContentDatabase.Instance();
                IEnumerable<UnitBlueprint> blueprints = db != null ? db.GetAllUnitBlueprints() : null;
                if (blueprints != null)
                    foreach (UnitBlueprint bp in blueprints)
                    {
                        if (bp == null) continue;
                        if (bp.Entity == null || bp.Entity.Name != TeacherName) continue;
                        if (bp.objectsToSpawnAsChildren == null || bp.objectsToSpawnAsChildren.Length == 0) continue;
                        s_teacherMoves = bp.objectsToSpawnAsChildren;
                        break;
                    }
            }
            catch (Exception ex) { TacticalPlugin.Log.LogWarning("[Tactical] Teacher database lookup failed: " + ex.Message); }
            // The resource search runs only when the database gave nothing or threw.
            if (s_teacherMoves == null)
            {
                try
                {
                    var all = Resources.FindObjectsOfTypeAll<UnitBlueprint>();
                    foreach (var bp in all)
                    {
                        if (bp == null) continue;
                        if (bp.Entity == null || bp.Entity.Name != TeacherName) continue;
                        if (bp.objectsToSpawnAsChildren == null || bp.objectsToSpawnAsChildren.Length == 0) continue;
                        s_teacherMoves = bp.objectsToSpawnAsChildren;
                        break;
                    }
                }
                catch (Exception ex) { TacticalPlugin.Log.LogWarning("[Tactical] Teacher lookup failed: " + ex.Message); }
            }
            // The flag is set after the first lookup attempt whatever its result. So either the
            // not-found warning or the move list is logged once, and a later success is not
            // logged.
            if (!s_teacherLogged)
            {
                s_teacherLogged = true;
                if (s_teacherMoves == null) TacticalPlugin.Log.LogWarning("[Tactical] Teacher (" + TeacherName + ") not found yet - mentor skills wait");
                else
                {
                    // Lists each move's name with its component type names, Transforms excluded.
                    var sb = new System.Text.StringBuilder("[Tactical] Teacher moves:");
                    foreach (GameObject g in s_teacherMoves) if (g != null)
                    {
                        sb.Append(' ').Append(g.name).Append('(');
                        var comps = g.GetComponentsInChildren<Component>(true);
                        if (comps != null)
                            foreach (Component co in comps) if (co != null && !(co is Transform)) sb.Append(co.GetType().Name).Append(',');
                        sb.Append(')');
                    }
                    TacticalPlugin.Log.LogInfo(sb.ToString());
                }
            }
            return s_teacherMoves;
        }

        /// <summary>
        /// Costs below MentorNoneBelow give 0. Otherwise 0.5·cost/max(1, MidCost) is clamped to
        /// [Min, max(Min, Max)] and multiplied by Power. With MidCost 100, a cost of 100 gives 0.5
        /// before clamping, and 300 gives 1.5. The max(1, …) guards against dividing by zero or
        /// tiny values.
        /// </summary>
        private static float MentorLevel(float cost)
        {
            if (cost < C.MentorNoneBelow.Value) return 0f;
            return Mathf.Clamp(0.5f * cost / Mathf.Max(1f, C.MentorMidCost.Value), C.MentorMin.Value,
                               Mathf.Max(C.MentorMin.Value, C.MentorMax.Value)) * C.MentorPower.Value;
        }

        /// <summary>
        /// Only non-ranged, non-rider agents qualify, and only smart teams when MentorOnlySmart is
        /// set. The teacher itself and units that already have a Parry or DodgeMove are skipped. A
        /// level of 0.01 or less, or no teacher moves yet, returns before a.mentor is touched. Each
        /// move is instantiated under the unit and tuned. a.mentor is set even if every
        /// instantiation failed.
        /// </summary>
        private void GiveMentor(Agent a, Unit u)
        {
            if (!C.Mentor.Value || a.ranged || u == null || u.IsRider) return;
            if (C.MentorOnlySmart.Value && !TeamSmart(a.team)) return;
            string nm = null;
            try { nm = (u.unitBlueprint != null && u.unitBlueprint.Entity != null) ? u.unitBlueprint.Entity.Name : null; } catch { }
            if (nm == TeacherName) return;
            // && binds tighter than ?:, so the test is (name not null and starts with "UNIT_").
            // Those units need MentorVanilla; null or other names need MentorModded.
            if (nm != null && nm.StartsWith("UNIT_") ? !C.MentorVanilla.Value : !C.MentorModded.Value) return;
            if (u.GetComponentInChildren<Parry>(true) != null || u.GetComponentInChildren<DodgeMove>(true) != null) return;
            float lvl = MentorLevel(a.cost);
            if (lvl <= 0.01f) return;
            GameObject[] moves = TeacherMoves();
            if (moves == null) return;
            foreach (GameObject src in moves)
            {
                if (src == null) continue;
                GameObject g;
                try { g = UnityEngine.Object.Instantiate(src, u.transform.position, u.transform.rotation, u.transform); }
                catch (Exception ex) { TacticalPlugin.Log.LogWarning("[Tactical] mentor move failed: " + ex.Message); continue; }
                g.name = src.name + "_TS";
                TuneMentor(g, lvl);
            }
            a.mentor = lvl;
        }

        /// <summary>
        /// Scales a spawned move by level L, floored at 0.05 so the division stays finite.
        /// MaxDistanceFromOwnUnit is divided by L, so at L = 0.5 a value of 5 becomes 10. The
        /// health threshold is multiplied and clamped to 0..1. StateIsActive values are multiplied.
        /// All other condition types are left alone.
        /// </summary>
        private static void TuneMentor(GameObject g, float lvl)
        {
            float L = Mathf.Max(0.05f, lvl);
            foreach (ConditionalEvent ce in g.GetComponentsInChildren<ConditionalEvent>(true))
            {
                if (ce.events == null) continue;
                foreach (ConditionalEventInstance inst in ce.events)
                {
                    if (inst == null || inst.conditions == null) continue;
                    foreach (EventCondition c in inst.conditions)
                    {
                        if (c == null) continue;
                        switch (c.conditionType)
                        {
                            case EventCondition.ConditionType.MaxDistanceFromOwnUnit:
                                c.value = c.value / L;
                                break;
                            case EventCondition.ConditionType.UnitHealthLesserThan:
                                c.value = Mathf.Clamp01(c.value * L);
                                break;
                            case EventCondition.ConditionType.StateIsActive:
                                c.value = c.value * L;
                                break;
                        }
                    }
                }
            }
            // pm runs 0.4..1 over L 0..1 and is multiplied by √L above 1: L = 0.5 gives 0.7, and L
            // = 4 gives 1·2 = 2. Dodge force uses pm, while parry and block power use L. The block
            // angle uses pm clamped to 0.4..1.3, so L = 4 widens it only 1.3 times.
            float pm = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(L)) * (L > 1f ? Mathf.Sqrt(L) : 1f);
            foreach (DodgeMove dm in g.GetComponentsInChildren<DodgeMove>(true)) dm.forceMultiplier *= pm;
            foreach (Parry pa in g.GetComponentsInChildren<Parry>(true)) pa.parryPower *= L;
            foreach (BlockMove bl in g.GetComponentsInChildren<BlockMove>(true))
            {
                bl.blockPower = bl.blockPower * L;
                bl.blockAngle = bl.blockAngle * Mathf.Clamp(pm, 0.4f, 1.3f);
            }
        }

        /// <summary>
        /// Dead (null or inactive) projectiles are collected into m_projDead and removed after the
        /// loop, because the set cannot change while it is iterated. This cleanup runs even when
        /// dodging is off. The shooter's foes are taken as m_team[1 - shooter], which assumes team
        /// indices 0 and 1.
        /// </summary>
        private void ScanProjectiles(float now)
        {
            m_projDead.Clear();
            var projs = Patches.Projectiles;
            if (projs.Count == 0) return;
            bool on = C.Dodge.Value;
            float chance = C.DodgeChance.Value;
            foreach (MoveTransform mt in projs)
            {
                if (mt == null || !mt.isActiveAndEnabled) { m_projDead.Add(mt); continue; }
                if (!on) continue;
                Vector3 v = mt.velocity; float spd = v.magnitude;
                if (spd < 3f) continue;
                TeamHolder holder;
                // A TeamHolder lookup is cached per projectile, including a null result, so
                // GetComponent runs once per projectile.
                if (!m_projTeam.TryGetValue(mt, out holder))
                {
                    holder = mt.GetComponent<TeamHolder>();
                    m_projTeam[mt] = holder;
                }
                if (holder == null) continue;
                int shooter = (int)holder.team;
                Vector3 p0 = mt.transform.position;
                float invS2 = 1f / (spd * spd);
                var foes = m_team[1 - shooter];
                foreach (Agent a in foes)
                {
                    if (!a.active) continue;
                    if (now < a.nextDodge) continue;
                    if (now < a.dodgeUntil) continue;
                    Vector3 w = a.pos - p0;
                    if (w.sqrMagnitude > 30f * 30f) continue;
                    // tCpa is the time in seconds until the projectile's closest approach. At a
                    // speed of 20 along x with the agent 10 ahead, it is 200/400 = 0.5 s, inside
                    // the 0.04–0.9 window. Closer or already-passed shots are ignored.
                    float tCpa = Vector3.Dot(w, v) * invS2;
                    if (tCpa < 0.04f || tCpa > 0.9f) continue;
                    Vector3 closest = p0 + v * tCpa;
                    Vector3 miss = a.pos - closest; miss.y = 0f;
                    bool aimedAtMe = holder.target != null && a.data.mainRig == holder.target;
                    // Only the horizontal miss distance counts. The tolerance widens from 0.9 to
                    // 1.4 when the projectile's target is this agent's main rig.
                    if (miss.magnitude > (aimedAtMe ? 1.4f : 0.9f)) continue;
                    if (!a.ranged && a.data.inRange) continue;
                    if (a.mode == "hide") continue;
                    // The 1-second cooldown is set before the chance roll, so a failed roll also
                    // blocks another attempt for that second.
                    a.nextDodge = now + 1f;
                    // With discipline 0, success takes 70% of DodgeChance; with discipline 1, the
                    // full value.
                    if (Random.value > chance * (0.7f + 0.3f * a.discipline)) continue;
                    // side is horizontal and perpendicular to the flight path. The agent steps
                    // toward the side it already lies on, or the opposite way if a wall is within
                    // 1.5.
                    Vector3 side = Vector3.Cross(Vector3.up, new Vector3(v.x, 0f, v.z)).normalized;
                    Vector3 dir = Vector3.Dot(miss, side) >= 0f ? side : -side;
                    if (m_mask != 0 && Physics.Raycast(a.pos, dir, 1.5f, m_mask)) dir = -dir;
                    a.dodgeDir = dir;
                    a.dodgeUntil = now + 0.45f;
                    if (C.Comms.Value && C.Chatter.Value && Random.value < 0.12f && now >= a.nextShout)
                    {
                        SayLater(a, Pick(s_dodge), 0.5f);
                        a.nextShout = now + 4f;
                    }
                }
            }
            for (int i = 0; i < m_projDead.Count; i++)
            {
                MoveTransform mt = m_projDead[i];
                projs.Remove(mt);
                if (mt != null) m_projTeam.Remove(mt);
            }
            // Above 3000 entries the whole cache is dropped; entries are simply fetched again on
            // next use.
            if (m_projTeam.Count > 3000) m_projTeam.Clear();
        }

        /// <summary>
        /// Returns true when it took over steering this tick. An active dodge comes first. Then,
        /// for ranged agents with Avoid enabled, an unexpired clear-line move continues. Finally, a
        /// new 0.6-second sidestep starts when an enemy target is in range and a teammate blocks
        /// the line.
        /// </summary>
        private bool DodgeOrClearLine(Agent a, float now)
        {
            if (now < a.dodgeUntil)
            {
                SetSteer(a, a.dodgeDir, 1f, "dodge");
                a.absSpeed = 1f; a.ignoreInRange = true;
                return true;
            }
            if (!C.Avoid.Value || !a.ranged) return false;
            if (now < a.clearUntil)
            {
                SetSteer(a, a.clearDir, 1f, "clear-line");
                a.absSpeed = 0.8f; a.ignoreInRange = true;
                return true;
            }
            Agent tgt = a.target;
            if (tgt == null || tgt.team == a.team || !a.data.inRange) return false;
            Agent f = FriendInLine(a);
            if (f == null) return false;
            Vector3 aim = tgt.pos - a.pos; aim.y = 0f; aim.Normalize();
            Vector3 to = f.pos - a.pos; to.y = 0f;
            Vector3 perp = Vector3.Cross(Vector3.up, aim);
            // Cross(up, aim) points to one side of the aim line. If the friend is on that side,
            // the agent moves the other way, flipping again when a wall is within 1.2.
            Vector3 dir = Vector3.Dot(perp, to) > 0f ? -perp : perp;
            if (m_mask != 0 && Physics.Raycast(a.pos, dir, 1.2f, m_mask)) dir = -dir;
            a.clearDir = dir; a.clearUntil = now + 0.6f;
            SetSteer(a, dir, 1f, "clear-line");
            a.absSpeed = 0.8f; a.ignoreInRange = true;
            return true;
        }

        /// <summary>
        /// When a stopped agent has faced a wall within 1.6 for at least 0.8 s, it picks a look
        /// direction and holds it for 2.5 s. wallSince = -1 means no timing is running. The nearest
        /// foe within HearShot that is in line of sight is preferred.
        /// </summary>
        private void FixWallStare(Agent a, float now)
        {
            if (m_mask == 0 || a.data == null || a.downed) return;
            if (a.data.inRange && a.data.CanSeeTarget) { a.wallSince = -1f; return; }
            if (a.mode != null && s_faceWallOk.Contains(a.mode)) { a.wallSince = -1f; return; }
            Rigidbody rb = a.data.mainRig;
            if (rb == null) return;
            Vector3 flatVel = rb.velocity; flatVel.y = 0f;
            // Stopped means a forced stop, zero speed, or no nav target, no steering and
            // horizontal speed under 0.6 (0.36 = 0.6²).
            bool stopped = a.forceStop || a.absSpeed == 0f || (!a.hasNavDest && !a.steer && flatVel.sqrMagnitude < 0.36f);
            // An earlier look direction keeps steering while its window lasts and the agent is
            // still stopped.
            if (now < a.wallLookUntil && stopped)
            {
                SetSteer(a, a.wallLook, 1f, string.IsNullOrEmpty(a.mode) ? "look-around" : a.mode);
                a.absSpeed = 0f; a.ignoreInRange = true;
                return;
            }
            Vector3 fwd = a.fwd; fwd.y = 0f;
            if (!stopped || fwd.sqrMagnitude < 0.001f) { a.wallSince = -1f; return; }
            fwd.Normalize();
            Vector3 o = a.pos + Vector3.up * 0.3f;
            if (!Physics.Raycast(o, fwd, 1.6f, m_mask)) { a.wallSince = -1f; return; }
            if (a.wallSince < 0f) { a.wallSince = now; return; }
            if (now - a.wallSince < 0.8f) return;
            Vector3 best = Vector3.zero;
            float bd = float.MaxValue;
            var foes = m_team[1 - a.team];
            foreach (Agent f in foes)
            {
                float fd = Flat(f.pos, a.pos);
                if (fd > HearShot || fd >= bd) continue;
                if (!HasLos(a.pos, f.pos)) continue;
                bd = fd; best = f.pos - a.pos;
            }
            // Without a visible foe, 12 directions 30° apart around the nearest enemy or the team
            // front are scored as far·0.5 + alignment·4, skipping anything blocked within 2.5. An
            // open 8 m straight ahead scores 8, at 90° it scores 4, and behind it scores 0. If
            // nothing passes, the agent turns around.
            if (best == Vector3.zero)
            {
                Vector3 baseDir = a.nearestEnemy != null
                    ? (a.nearestEnemy.pos - a.pos) : m_teams[a.team].front;
                baseDir.y = 0f;
                baseDir = baseDir.sqrMagnitude > 0.001f ? baseDir.normalized : -fwd;
                float best2 = float.MinValue;
                for (int i = 0; i < 12; i++)
                {
                    Vector3 d = Quaternion.AngleAxis(i * 30f, Vector3.up) * baseDir;
                    float far;
                    RaycastHit h;
                    far = Physics.Raycast(o, d, out h, 8f, m_mask) ? h.distance : 8f;
                    if (far < 2.5f) continue;
                    float s = far * 0.5f + Vector3.Dot(d, baseDir) * 4f;
                    if (s > best2) { best2 = s; best = d; }
                }
                if (best == Vector3.zero) best = -fwd;
            }
            best.y = 0f;
            a.wallLook = best.normalized;
            a.wallLookUntil = now + 2.5f;
            a.wallSince = -1f;
            SetSteer(a, a.wallLook, 1f, "look-around");
            a.absSpeed = 0f; a.ignoreInRange = true;
        }

        /// <summary>
        /// Finds a teammate between agent a and its enemy target. Living teammates are checked
        /// first, then m_downed. A friend counts when it lies 0.3..dist-0.6 along the line and
        /// within 0.85 + 0.05·along sideways (1.35 at 10 m). Targets nearer than 1 m give null.
        /// </summary>
        private Agent FriendInLine(Agent a)
        {
            Agent tgt = a.target;
            if (tgt == null || tgt.team == a.team) return null;
            Vector3 d = tgt.pos - a.pos; d.y = 0f;
            float dist = d.magnitude;
            if (dist < 1f) return null;
            Vector3 fwd = d / dist;
            float check = dist - 0.6f;
            Agent Check(List<Agent> list)
            {
                foreach (Agent f in list)
                {
                    if (f == a || f.team != a.team) continue;
                    // Downed friends are measured at their main rigidbody position when one
                    // exists.
                    Vector3 fp = (f.downed && f.data != null && f.data.mainRig != null)
                        ? f.data.mainRig.position : f.pos;
                    Vector3 t = fp - a.pos; t.y = 0f;
                    float along = Vector3.Dot(t, fwd);
                    if (along < 0.3f || along > check) continue;
                    if ((t - fwd * along).magnitude > 0.85f + along * 0.05f) continue;
                    // For ranged agents, a friend is ignored when the shot's arc clears it by more
                    // than 0.9 (downed) or 1.9 (standing).
                    if (a.ranged && ArcClearance(a, along, dist) > (f.downed ? 0.9f : 1.9f)) continue;
                    return f;
                }
                return null;
            }
            Agent hit = Check(m_team[a.team]);
            if (hit != null) return hit;
            return Check(m_downed);
        }

        /// <summary>
        /// Detects recent damage as an hp drop of more than 0.02 since the last call. This check
        /// runs before any early exit, so tracking continues even when the feature is off. A
        /// stopped, unpossessed agent without a player order or hold window, and not in
        /// drag/evac/revive/dodge mode, is released by clearing every movement override.
        /// </summary>
        private void NoFreeze(Agent a, float now)
        {
            if (a.hp01 < a.nfHp - 0.02f) a.nfHurtAt = now;
            a.nfHp = a.hp01;
            if (!C.NoFreeze.Value || a.data == null || a.downed) return;
            if (a.api != null && a.api.IsPossessed) return;
            if (!a.forceStop && a.absSpeed != 0f) return;
            if (a.pOrder != PlayerOrder.None || now < a.holdOrderUntil) return;
            string m = a.mode;
            if (m == "drag" || m == "evac" || m == "revive" || m == "dodge") return;
            bool aiming = a.ranged && a.data.inRange && a.data.CanSeeTarget;
            Agent en = a.nearestEnemy;
            float ed = a.nearestEnemyDist;
            // The melee threat radius is 4.5 for ranged agents and 7 for melee ones. Any enemy
            // under 3 counts as close, and damage in the last 2 s counts as hurt.
            bool melee = en != null && !en.ranged && ed < (a.ranged ? 4.5f : 7f);
            bool close = en != null && ed < 3f;
            bool hurt = now - a.nfHurtAt < 2f;
            bool release = !a.ranged && a.data.inRange;
            if (!(melee || close || release || hurt)) return;
            // A ranged agent aiming at a visible target keeps standing unless a melee or close
            // threat exists.
            if (aiming && !melee && !close) return;
            a.forceStop = false;
            a.absSpeed = -1f; a.speedMul = 1f;
            a.hasNavDest = false;
            a.steer = false; a.steerWeight = 0f;
            a.ignoreInRange = false;
            a.holdFire = false;
            a.postureForce = 0;
            if (a.posture != 0) { a.posture = 0; a.postureSince = now; }
            // Max keeps any longer posture ban that already exists.
            a.postureBanUntil = Mathf.Max(a.postureBanUntil, now + 2f);
            a.mode = "no-freeze";
        }

        /// <summary>
        /// Handles at most one command key per call, in the listed priority. The 0.6-second
        /// cooldown starts only when a command actually fired.
        /// </summary>
        private void PlayerCommands(Agent p, float now)
        {
            if (now < m_nextCmd) return;
            if (UnityEngine.Input.GetKeyDown(C.CmdCoverKey.Value)) CmdCover(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdFollowKey.Value)) CmdFollow(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdFocusKey.Value)) CmdFocus(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdHoldKey.Value)) CmdHold(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdMedicKey.Value)) CmdMedic(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdChargeKey.Value)) CmdCharge(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdEaseKey.Value)) CmdEase(p, now);
            else return;
            m_nextCmd = now + 0.6f;
        }

        private void PSay(Agent p, string[] lines, float now)
        {
            Say(p, Pick(lines));
            p.nextShout = now + 1f;
        }

        /// <summary>
        /// Returns a shared static list that the next call overwrites. It holds active, standing
        /// teammates within the radius, sorted nearest first. Command handlers use the index in
        /// this order as the responder's rank.
        /// </summary>
        private List<Agent> Listeners(Agent p, float radius)
        {
            s_tmpAgents.Clear();
            foreach (Agent f in m_team[p.team])
                if (f != p && f.active && !f.downed && Flat(f.pos, p.pos) < radius) s_tmpAgents.Add(f);
            s_tmpAgents.Sort((x, y) => Flat(x.pos, p.pos).CompareTo(Flat(y.pos, p.pos)));
            return s_tmpAgents;
        }

        private static bool Busy(Agent a)
        {
            return a.rescueTarget != null || (a.meleeAttackersClose > 0 && a.nearestEnemyDist < 3f);
        }

        /// <summary>
        /// Stores the tag and duration that Answer stamps onto each responder. Each command sets it
        /// before calling Answer.
        /// </summary>
        private void BeginCmd(int tag, float dur)
        {
            m_curTag = tag;
            m_curTagDur = dur;
        }

        /// <summary>
        /// The banner shows for 3.5 s of real time. Its colour depends on whether anyone responded.
        /// </summary>
        private void CmdResult(string order, int n, string what)
        {
            m_cmdOk = n > 0;
            m_cmdText = n > 0
                ? Loc.F("ПРИКАЗ «{0}» - {1}: {2} {3}", order, what, n, Plural(n, "боец", "бойца", "бойцов"))
                : Loc.F("ПРИКАЗ «{0}» - никто не выполняет (рядом никого / все заняты)", order);
            m_cmdUntil = Time.realtimeSinceStartup + 3.5f;
        }

        /// <summary>
        /// A tag shows only while its timer runs, the agent is standing, and the matching order
        /// still points at the current player. Tag 4 also accepts a live overwatch, mirroring
        /// CmdCover's two branches. Unlisted tags are always active.
        /// </summary>
        private bool TagActive(Agent a, float now)
        {
            if (a.pTag == 0 || now >= a.pTagUntil || a.downed || m_player == null) return false;
            switch (a.pTag)
            {
                case 1: return a.pOrder == PlayerOrder.Follow && a.pLeader == m_player;
                case 2: return a.pOrder == PlayerOrder.Hold && a.pLeader == m_player;
                case 3: return a.pOrder == PlayerOrder.HealPlayer && a.pLeader == m_player;
                case 4: return (a.overwatchFor == m_player && now < a.overwatchUntil)
                               || (a.pOrder == PlayerOrder.Follow && a.pLeader == m_player);
                default: return true;
            }
        }

        /// <summary>
        /// The GUI styles are created on the first draw. Screen y is flipped because
        /// WorldToScreenPoint measures from the bottom while GUI rects measure from the top, and
        /// points behind the camera (z &lt; 0) are skipped. Tags use game time, while the banner
        /// uses real time.
        /// </summary>
        private void DrawCommandFeedback(Camera cam)
        {
            if (m_cmdStyle == null)
            {
                m_cmdStyle = new GUIStyle(GUI.skin.box) { fontSize = 17, fontStyle = FontStyle.Bold,
                                                          alignment = TextAnchor.MiddleCenter, wordWrap = false };
                m_tagStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold,
                                                            alignment = TextAnchor.MiddleCenter };
            }
            if (m_cmdText != null && Time.realtimeSinceStartup < m_cmdUntil)
            {
                var gc = new GUIContent(m_cmdText);
                Vector2 sz = m_cmdStyle.CalcSize(gc);
                sz.x += 30f; sz.y += 12f;
                m_cmdStyle.normal.textColor = m_cmdOk ? new Color(0.55f, 1f, 0.45f) : new Color(1f, 0.5f, 0.4f);
                GUI.Box(new Rect((Screen.width - sz.x) * 0.5f, Screen.height * 0.6f, sz.x, sz.y), gc, m_cmdStyle);
            }
            if (m_player == null) return;
            float now = Time.time;
            int nMove = 0, nHold = 0, nOther = 0;
            m_tagStyle.normal.textColor = new Color(1f, 0.9f, 0.3f);
            var mine = m_team[m_player.team];
            foreach (Agent a in mine)
            {
                if (!TagActive(a, now)) continue;
                if (a.pTag == 1) nMove++; else if (a.pTag == 2) nHold++; else nOther++;
                Vector3 sp = cam.WorldToScreenPoint(a.pos + Vector3.up * 2f);
                if (sp.z < 0f) continue;
                GUI.Label(new Rect(sp.x - 70f, Screen.height - sp.y - 10f, 140f, 20f), s_tagText[a.pTag], m_tagStyle);
            }
            // The target marker shows only if the target was seen on the current tick.
            if (m_cmdTarget != null && now < m_cmdTargetUntil && m_cmdTarget.seen == m_tick)
            {
                Vector3 sp = cam.WorldToScreenPoint(m_cmdTarget.pos + Vector3.up * 2.3f);
                if (sp.z > 0f)
                {
                    m_tagStyle.normal.textColor = new Color(1f, 0.3f, 0.25f);
                    GUI.Label(new Rect(sp.x - 70f, Screen.height - sp.y - 10f, 140f, 20f), Loc.T("◎ ЦЕЛЬ ◎"), m_tagStyle);
                }
            }
            if (nMove + nHold + nOther > 0)
            {
                var gc = new GUIContent(Loc.F("Под твоей командой: {0}", nMove + nHold + nOther)
                    + (nMove > 0 ? Loc.F("  · за тобой {0}", nMove) : "")
                    + (nHold > 0 ? Loc.F("  · держат {0}", nHold) : "")
                    + (nOther > 0 ? Loc.F("  · другое {0}", nOther) : ""));
                Vector2 sz = m_helpStyle != null ? m_helpStyle.CalcSize(gc) : new Vector2(300f, 24f);
                GUI.Box(new Rect(Screen.width - sz.x - 16f, 12f, sz.x + 4f, sz.y), gc, m_helpStyle ?? GUI.skin.box);
            }
        }

        /// <summary>
        /// The first responder always answers after 0.5 s, the second answers half the time after
        /// 1.1 s, and later ones stay silent.
        /// </summary>
        private void Answer(Agent a, string[] yes, int idx)
        {
            if (m_curTag > 0) { a.pTag = m_curTag; a.pTagUntil = Time.time + m_curTagDur; }
            if (idx == 0) SayLater(a, Pick(yes), 0.5f);
            else if (idx == 1 && Random.value < 0.5f) SayLater(a, Pick(yes), 1.1f);
        }

        private void Nobody(Agent p)
        {
            if (Random.value < 0.5f) SayLater(p, Pick(s_pNobody), 0.8f);
        }

        /// <summary>
        /// The threat is ExposedTo(p), or else the nearest enemy within 60 flat. Up to three
        /// non-busy listeners within 30 respond. Ranged ones overwatch and focus the threat for 6
        /// s, with nextRetarget zeroed so retargeting is not delayed. The rest follow p for 10 s in
        /// slot n.
        /// </summary>
        private void CmdCover(Agent p, float now)
        {
            BeginCmd(4, 10f);
            PSay(p, s_pCover, now);
            Agent threat = ExposedTo(p);
            if (threat == null)
            {
                float bd = 60f;
                foreach (Agent f in m_team[1 - p.team])
                {
                    float d = Flat(f.pos, p.pos);
                    if (d < bd) { bd = d; threat = f; }
                }
            }
            int n = 0;
            foreach (Agent a in Listeners(p, 30f))
            {
                if (n >= 3) break;
                if (Busy(a))
                {
                    // Busy listeners do not count toward the three. Only before anyone has
                    // accepted can one of them voice a refusal, 40% of the time.
                    if (n == 0 && Random.value < 0.4f) SayLater(a, Pick(s_pRefuse), 0.6f);
                    continue;
                }
                if (a.ranged && threat != null)
                {
                    a.overwatchFor = p;
                    a.overwatchThreat = threat;
                    a.overwatchUntil = now + 6f;
                    a.focusTarget = threat;
                    a.focusUntil = now + 6f;
                    a.nextRetarget = 0f;
                }
                else
                {
                    a.pOrder = PlayerOrder.Follow;
                    a.pLeader = p;
                    a.pOrderUntil = now + 10f;
                    a.pSlot = n;
                }
                Answer(a, s_pCoverYes, n);
                n++;
            }
            if (n == 0) Nobody(p);
            CmdResult(Loc.T("Прикройте меня!"), n, Loc.T("прикрывают"));
        }

        /// <summary>
        /// Up to eight non-busy listeners within 25 follow p for 25 s, matching the tag duration.
        /// Agents with loyalty + discipline below 0.5 silently ignore the order half the time.
        /// </summary>
        private void CmdFollow(Agent p, float now)
        {
            BeginCmd(1, 25f);
            PSay(p, s_pFollow, now);
            int n = 0;
            foreach (Agent a in Listeners(p, 25f))
            {
                if (n >= 8) break;
                if (Busy(a)) continue;
                if (a.loyalty + a.discipline < 0.5f && Random.value < 0.5f) continue;
                a.pOrder = PlayerOrder.Follow;
                a.pLeader = p;
                a.pOrderUntil = now + 25f;
                a.pSlot = n;

                a.sqGroup = 0;
                Answer(a, s_pFollowYes, n);
                n++;
            }
            if (n == 0) Nobody(p);
            CmdResult(Loc.T("За мной!"), n, Loc.T("идут за тобой"));
        }
    }
}
