/*
 * Runs the squad AI's fire support, targeting, aim correction, role tagging, routing and per-team
 * formation logic. FireDecide moves a ranged shooter to a high perch chosen by FindFireSpot and
 * scored by SpotView, holds it, and drops it after repeated poor views. FireCrowdTarget and
 * FireWorthShot steer and gate shots toward dense enemy groups. OrgUpdate runs each team through
 * FormUp, Advance, Hold, Charge and Brawl, moving a shared anchor through MarchAnchor, BoundStep
 * and MoveAnchor. Per-agent fs* fields, the m_fireBudget and m_pathBudget counters and the
 * per-team TeamState carry state between ticks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Entities;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Pathfinding;

namespace TacticalSquads {

    // =========================== Brain =========================================
    internal partial class Brain : MonoBehaviour {

        // --- fire support ---
        private bool FireDecide(Agent a, float now) {
            // Returning false hands the agent back to its normal orders: the feature is off, the
            // agent is not ranged, it has no data, or it is possessed.
            if (!C.FireShooters.Value || !a.ranged || a.data == null ||
                (a.api != null && a.api.IsPossessed)) return false;
            // IsFireShooter is cached on the agent and re-evaluated at most every 10 s, and always
            // while fireChecked is still false.
            if (!a.fireChecked || now >= a.fireRecheck) {
                a.fireChecked = true;
                a.fireRecheck = now + 10f;
                a.fireShooter = IsFireShooter(a); }
            if (!a.fireShooter) return false;
            // crowd-only mode: retarget onto the densest visible enemy group
            if (C.FireCrowdOnly.Value && now >= a.fsNextTarget) {
                // Crowd retargeting runs at most every 1.5 s and comes before the close-enemy
                // check, so it still runs when an enemy is within 10 m.
                a.fsNextTarget = now + 1.5f;
                FireCrowdTarget(a);
            }
            // enemy close -> normal orders win
            if (a.nearestEnemy != null && a.nearestEnemyDist < 10f) return false;
            // no fresh intel on the threat: only a shooter that already holds a spot goes on
            Agent threat = ThreatAgent(a);
            // Intel sets intel only when a fresh sighting exists. Without one, a shooter that
            // already holds a spot carries on with the last threat position stored in fsThreat.
            Sighting intel = null;
            if (threat == null || !Intel(a, threat, IntelAge, out intel)) {
                if (!a.fsHas) return false;
            }
            Vector3 threatPos = intel != null ? intel.pos : a.fsThreat;
            if (intel != null) a.fsThreat = intel.pos;
            // The spot's deadline has passed, so it is dropped and a new search waits 2 s.
            if (a.fsHas && now > a.fsUntil) { a.fsHas = false; a.fsNextSearch = now + 2f; }
            if (!a.fsHas) {
                // A new search needs the cooldown to be over, a unit of the shared m_fireBudget,
                // and fresh intel, because candidates are aimed at the live sighting rather than a
                // remembered one.
                if (now < a.fsNextSearch || m_fireBudget <= 0 || intel == null) return false;
                m_fireBudget--;
                // The cooldown is set before searching, so a failed search also waits 8 s.
                a.fsNextSearch = now + 8f;
                Vector3 best;
                if (!FindFireSpot(a, threatPos, out best)) return false;
                a.fsHas = true; a.fsSpot = best; a.fsArrived = false; a.fsBadViews = 0;
                // While walking to the perch the deadline is 20 s of travel allowance plus a
                // random camp time. Mathf.Max stops an inverted config from giving Range a
                // reversed interval: min 10 and max 5 gives Range(10, 10), so 10.
                a.fsUntil = now + 20f + UnityEngine.Random.Range(C.FireCampMin.Value,
                    Mathf.Max(C.FireCampMin.Value, C.FireCampMax.Value)); }
            float d = Flat(a.pos, a.fsSpot);
            // Not yet arrived and more than 1.5 m away: keep navigating and use up this tick.
            if (d > 1.5f && !a.fsArrived) { SetNav(a, a.fsSpot, "fire-to-perch", 1f);
                if (now - a.fsUntil > 0f) a.fsHas = false; return true; }
            if (!a.fsArrived) {
                // On the first tick within 1.5 m the arrival time is recorded, the first view
                // check is set for 6 s later, and the deadline is reset to camp time alone,
                // without the travel allowance.
                a.fsArrived = true; a.fsArrivedAt = now; a.fsNextView = now + 6f;
                a.fsUntil = now + UnityEngine.Random.Range(C.FireCampMin.Value,
                    Mathf.Max(C.FireCampMin.Value, C.FireCampMax.Value));
                // The shout needs comms enabled, the per-agent shout cooldown to be over, and a
                // 50% roll.
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.5f) {
                    Say(a, Pick(s_firePerch)); a.nextShout = now + 6f; } }
            // pushed off the perch: walk back to it
            if (d > 3f) { a.fsArrived = false; return true; }
            if (now >= a.fsNextView) {
                a.fsNextView = now + 8f;
                // The view is rechecked every 8 s. A score below 5 counts as bad, and any good
                // check resets the count. With a clear line to the threat (+4), one open direction
                // is enough; without it, five of twelve are needed.
                if (SpotView(a.fsSpot, threatPos) < 5) a.fsBadViews++; else a.fsBadViews = 0;
                if (a.fsBadViews >= 2) {
                    // fsBad keeps the six most recent bad spots, dropping the oldest first.
                    // FindFireSpot rejects any candidate within 5 of them.
                    a.fsBad.Add(a.fsSpot);
                    if (a.fsBad.Count > 6) a.fsBad.RemoveAt(0);
                    a.fsHas = false; a.fsNextSearch = now + 1f;
                    if (C.Comms.Value && now >= a.nextShout) {
                        Say(a, Pick(s_fireBadView)); a.nextShout = now + 5f; }
                    return false; } }
            // Holding the perch: navigation is cleared and the agent faces the threat with zero
            // speed.
            a.forceStop = true; a.hasNavDest = false;
            SetSteer(a, threatPos - a.pos, 1f, "fire-perch"); a.absSpeed = 0f;
            return true;
        }

        private static Vector3[] MakeViewDirs() {
            // Twelve directions 30 degrees apart around the vertical, each tilted about 7 degrees
            // below horizontal by the -0.12 y before normalising.
            Vector3[] v = new Vector3[12];
            for (int i = 0; i < 12; i++)
                v[i] = Quaternion.AngleAxis(i * 30f, Vector3.up) * new Vector3(0f, -0.12f, 1f).normalized;
            return v;
        }
        private int SpotView(Vector3 spot, Vector3 threat) {
            // The eye sits 1.6 above the spot. Each unobstructed 25 m probe adds 1 and a clear
            // line to 1 m above the threat adds 4, so the score runs from 0 to 16. For example, 3
            // open directions plus a clear threat line gives 7.
            Vector3 eye = spot + Vector3.up * 1.6f; int clear = 0;
            foreach (Vector3 d in s_viewDirs)
                if (!Physics.Raycast(eye, d, 25f, m_mask)) clear++;
            if (!Physics.Linecast(eye, threat + Vector3.up, m_mask)) clear += 4;
            return clear; }
        // samples 26 ground points and keeps the highest one with the clearest view
        private bool FindFireSpot(Agent a, Vector3 threat, out Vector3 best) {
            best = Vector3.zero;
            // A zero mask selects no layers, so none of the ground or view raycasts could hit
            // anything; the search is refused.
            if (m_mask == 0) return false;
            // The vector points from the shooter toward the threat. Below 1 m of separation there
            // is no usable direction.
            Vector3 away = threat - a.pos; away.y = 0f;
            float dist = away.magnitude; if (dist < 1f) return false;
            away /= dist;
            // maxD is at least 15. With attackRange 30, cone probes fall 15 to 28.5 m from the
            // threat.
            float maxD = Mathf.Max(15f, a.attackRange); float bestScore = float.MinValue;
            for (int i = 0; i < 26; i++) {
                // most candidates lie in a cone on our side of the threat, the rest
                // around the shooter
                Vector3 probe;
                if (i < 16) {
                    float ang = UnityEngine.Random.Range(-75f, 75f); float r = UnityEngine.Random.Range(maxD * 0.5f, maxD * 0.95f);
                    // Subtracting the rotated shooter-to-threat direction places the probe on the
                    // shooter's side of the threat, within 75 degrees either way of the line back
                    // to the shooter.
                    probe = threat - Quaternion.AngleAxis(ang, Vector3.up) * away * r;
                } else {
                    // The last 10 probes go in any direction, 4 to 25 m from the shooter.
                    probe = a.pos + Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * Vector3.forward * UnityEngine.Random.Range(4f, 25f); }
                RaycastHit rh;
                // The ray starts 80 above the probe and is 160 long, so it finds ground up to 80
                // below the probe; a miss drops the candidate.
                if (!Physics.Raycast(probe + Vector3.up * 80f, Vector3.down, out rh, 160f, m_mask)) continue;
                // A normal y below 0.75 rejects ground steeper than about 41 degrees.
                if (rh.normal.y < 0.75f) continue;
                Vector3 gp = rh.point; Vector3 snapped = Snap(gp);
                // the snapped point must stay close to the ground hit
                if (Flat(snapped, gp) > 1.2f || Mathf.Abs(snapped.y - gp.y) > 1.2f) continue;
                bool blocked = false;
                // Blacklisted perches exclude a 5 m radius, and teammates' current spots exclude 4
                // m, so shooters spread out.
                foreach (Vector3 bd in a.fsBad) if (Flat(bd, gp) < 5f) { blocked = true; break; }
                if (blocked) continue;
                foreach (Agent b in m_team[a.team])
                    if (b != a && b.fsHas && Flat(b.fsSpot, gp) < 4f) { blocked = true; break; }
                if (blocked) continue;
                float margin = 0f; int mc = 0;
                // Six ground samples are taken 8 m away at 60 degree steps, each from 40 above.
                // Height is the spot's y minus their average: spot y 12 and average 9 gives 3.
                // With no sample hits, height is 0.
                for (int k = 0; k < 6; k++) {
                    RaycastHit mh;
                    if (Physics.Raycast(gp + Quaternion.AngleAxis(k * 60f, Vector3.up) * Vector3.forward * 8f + Vector3.up * 40f, Vector3.down, out mh, 100f, m_mask)) { margin += mh.point.y; mc++; } }
                float height = mc > 0 ? gp.y - margin / mc : 0f;
                // Candidates lower than FireHeight above their surroundings are rejected.
                if (height < C.FireHeight.Value) continue;
                int view = SpotView(gp, threat);
                // A view of at least 6 needs the clear threat line plus two open directions, or
                // six open directions without it.
                if (view < 6) continue;
                // Height and view outweigh travel. Height 3, view 10 and 20 m away scores 3.6 + 15
                // - 1 = 17.6.
                float score = height * 1.2f + view * 1.5f - Flat(a.pos, gp) * 0.05f;
                // Scoring uses the ground hit, but the snapped point is what gets returned.
                if (score > bestScore) { bestScore = score; best = snapped; } }
            // True only if at least one candidate passed every filter.
            return bestScore > float.MinValue; }

        // Points the shooter at the enemy in range with the most enemies around it
        // and a clear line of sight, if that crowd is big enough.
        private void FireCrowdTarget(Agent a) {
            // The override map is keyed by entity, so an agent without one cannot be retargeted.
            if (!a.hasEntity) return;
            Agent pick = null; int pickN = 0;
            Vector3 eye = a.pos + Vector3.up * 1.5f;
            float maxR = Mathf.Max(10f, a.attackRange);
            foreach (Agent e in m_team[1 - a.team]) {
                if (e.downed || e.data == null || e.data.Dead || !e.hasEntity) continue;
                if (Flat(e.pos, a.pos) > maxR) continue;
                // The count includes the candidate itself when it is within the radius of its own
                // position, so n is at least 1 here.
                int n = CrowdAround(e.pos, 1 - a.team);
                // Ties keep the earlier enemy, and the linecast is only paid for candidates that
                // would improve the pick.
                if (n <= pickN) continue;
                // skip enemies hidden behind cover
                if (m_mask != 0 && Physics.Linecast(eye, e.pos + Vector3.up, m_mask)) continue;
                pickN = n; pick = e; }
            // If the best visible crowd is below FireCrowdMin, targeting is left unchanged.
            if (pick != null && pickN >= C.FireCrowdMin.Value) {
                TargetOverrides[a.entity] = pick.entity;
                a.target = pick; a.pickedTarget = pick; }
        }

        // alive members of a team within the crowd radius of a point
        private int CrowdAround(Vector3 p, int team) {
            // Counts members that are neither downed nor dead. The radius test is inclusive, so an
            // agent exactly r away counts.
            int n = 0; float r = C.FireCrowdRadius.Value;
            foreach (Agent e in m_team[team])
                if (!e.downed && e.data != null && !e.data.Dead
                        && Flat(e.pos, p) <= r) n++;
            return n; }
        private bool FireWorthShot(Agent a) {
            // FireWorthShot returns false only to hold fire. Non-shooters, crowd-only mode off,
            // missing data and a missing target rig all allow the shot.
            if (!a.fireShooter || !C.FireCrowdOnly.Value || a.data == null) return true;
            Rigidbody rb = a.data.targetMainRig;
            if (rb == null) return true;
            float now = Time.time;
            // The crowd is measured around the current target's rig position, not around the
            // shooter.
            if (CrowdAround(rb.position, 1 - a.team) >= C.FireCrowdMin.Value) {
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.05f) {
                    Say(a, Pick(s_fireCrowd)); a.nextShout = now + 8f; }
                return true; }
            // enemy within 12 m or recently hurt: shoot back
            if (a.nearestEnemy != null && a.nearestEnemyDist < 12f) return true;
            if (now - a.nfHurtAt < 3f) return true;
            // too few enemies left for a crowd, or waited too long since arriving / last shot
            int enemiesLeft = 0;
            foreach (Agent e in m_team[1 - a.team])
                if (!e.downed && e.data != null && !e.data.Dead) enemiesLeft++;
            // With fewer enemies alive than FireCrowdMin, a qualifying crowd can never form, so
            // waiting is pointless.
            if (enemiesLeft < C.FireCrowdMin.Value) return true;
            // The wait counts from the later of the last shot and the arrival. With FireMaxWait
            // 15, arrival at 100 and no shot since, firing resumes after 115.
            if (now - Mathf.Max(a.lastShot, a.fsArrivedAt) > C.FireMaxWait.Value) return true;
            return false; }   // hold fire

        // Postfix on Compensation.Aim: for squad archers, replaces the vanilla upward
        // compensation by the ballistic elevation for the projectile's speed and
        // gravity, limited to +-30 degrees.
        public static void AimPostfix(Compensation __instance, Vector3 targetRigPosition, ref Vector3 __result) {
            // Any exception is swallowed, leaving __result as the game computed it.
            try {
                Brain b = Instance;
                if (b == null || !b.Running || !C.BetterArcAim.Value || __instance == null) return;
                Vector3 from = __instance.transform.position;
                float flatD = new Vector2(targetRigPosition.x - from.x, targetRigPosition.z - from.z).magnitude;
                float dY = targetRigPosition.y - from.y;
                // Targets less than 1 in height difference or closer than 3 horizontally keep the
                // game's aim.
                if (Mathf.Abs(dY) < 1f || flatD < 3f) return;
                // the nearest squad archer within 3 m is the shooter
                Agent shooter = null; float best = 3f;
                foreach (Agent a in b.m_agents) {
                    if (!a.ranged || a.data == null) continue;
                    float d2 = (a.pos - from).sqrMagnitude;
                    if (d2 < best * best) { best = Mathf.Sqrt(d2); shooter = a; }
                }
                // Only shooters on teams for which TeamSmart holds get the ballistic aim.
                if (shooter == null || !TeamSmart(shooter.team)) return;
                MoveTransform mt = __instance.GetComponentInParent<MoveTransform>();
                if (mt == null) mt = __instance.transform.root.GetComponentInChildren<MoveTransform>();
                // The projectile's MoveTransform comes from a parent, or failing that from
                // anywhere under the root. Near-zero gravity means no arc to correct.
                if (mt == null || mt.gravity < 0.01f) return;
                // Speed is the larger impulse magnitude, plus the forward-compensation term when
                // it is positive: clamped distance raised to rangePow, times forwardCompensation.
                float vel = Mathf.Max(mt.selfImpulse.magnitude, mt.worldImpulse.magnitude);
                if (__instance.forwardCompensation > 0f)
                    vel += Mathf.Pow(Mathf.Clamp(Mathf.Sqrt(flatD * flatD + dY * dY), 0f, __instance.clampDistance), __instance.rangePow) * __instance.forwardCompensation;
                if (vel < 1f) return;
                float g = mt.gravity;
                // pitch reaches the real height difference; pitch0 is the angle for the same
                // distance on level ground.
                float pitch = LaunchAngle(flatD, dY, vel, g);
                float pitch0 = LaunchAngle(flatD, 0f, vel, g);      // level ground
                if (float.IsNaN(pitch) || float.IsNaN(pitch0)) return;
                // vanilla elevation step
                float vanElev = Mathf.Pow(Mathf.Min(Vector3.Distance(from, targetRigPosition), __instance.clampDistance), __instance.rangePow) * __instance.upwardsRangeCompensation * 0.001f;
                float vanAngle = Mathf.Atan2(dY, flatD);
                float vanPitch = Mathf.Atan2(Mathf.Sin(vanAngle) + vanElev, Mathf.Cos(vanAngle));
                float vanPitch0 = Mathf.Atan(vanElev);
                // replace the system's arc (vanPitch - vanPitch0) by the ballistic
                // elevation relative to level ground (pitch - pitch0)
                float delta = (pitch - pitch0) - (vanPitch - vanPitch0);
                delta = Mathf.Clamp(delta, -30f * Mathf.Deg2Rad, 30f * Mathf.Deg2Rad);
                Vector3 dir = __result.normalized;
                Vector3 horiz = new Vector3(dir.x, 0f, dir.z);
                // A nearly vertical aim has no heading to rebuild around, so it is left alone.
                if (horiz.sqrMagnitude < 1E-4f) return;
                horiz.Normalize();
                // The result's current pitch is shifted by delta and clamped to 80 degrees, then
                // the vector is rebuilt with its original heading and length.
                float p = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) + delta;
                p = Mathf.Clamp(p, -80f * Mathf.Deg2Rad, 80f * Mathf.Deg2Rad);
                __result = (horiz * Mathf.Cos(p) + Vector3.up * Mathf.Sin(p)) * __result.magnitude;
            } catch { }
        }

        // Lower launch angle that reaches horizontal distance R and height h at
        // speed v under gravity g; NaN when the target is out of reach.
        private static float LaunchAngle(float R, float h, float v, float g) {
            float v2 = v * v;
            // Discriminant of tan(theta) = (v^2 - sqrt(v^4 - g(gR^2 + 2hv^2))) / (gR). For R 20, h
            // 0, v 20 and g 9.81 it is about 121506, giving atan(51.42 / 196.2), about 14.7
            // degrees. R below 0.01 is rejected to avoid dividing by zero.
            float disc = v2 * v2 - g * (g * R * R + 2f * h * v2);
            if (disc < 0f || R < 0.01f) return float.NaN;                       // unreachable: aim untouched
            return Mathf.Atan((v2 - Mathf.Sqrt(disc)) / (g * R));               // lower (direct) branch
        }

        private static bool IsBattle() {
            try {
                GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
                // A missing manager or any exception counts as battle, so formation logic runs by
                // default.
                return gsm == null || gsm.GameState == GameState.BattleState;
            } catch { return true; }
        }

        // =====================================================================
        // Role detection: non-combatants -> Support, then Ranged, Cavalry,
        // Armored or Line; checked at most twice, 3 s apart.
        // =====================================================================
        private void DetectRole(Agent a, float now) {
            // Roles are evaluated at most twice, the second time at least 3 s after the first, so
            // unit data that appears late can still change the role.
            if (a.roleChecks >= 2 || now < a.nextRoleCheck) return;
            a.roleChecks++;
            a.nextRoleCheck = now + 3f;
            // The first match wins: a ranged rider becomes Ranged, and any unit without enemy
            // targeting becomes Support whatever its weapons.
            if (!a.enemyTargeting) { a.role = Role.Support; return; }
            if (a.ranged) { a.role = Role.Ranged; return; }
            if (a.isRider) { a.role = Role.Cavalry; return; }
            a.role = LooksShielded(a.unit) ? Role.Armored : Role.Line;
        }
        // Shield heuristic: high max health, a ShieldWobble component, or any
        // child object whose name contains "shield".
        private static bool LooksShielded(Unit u) {
            try {
                // An exception during the checks falls through to false.
                if (u.data != null && u.data.maxHealth >= C.ShieldHealth.Value) return true;
                if (u.GetComponentInChildren<ShieldWobble>(true) != null) return true;
                // Inactive children are searched too, and the name match ignores case.
                foreach (Transform tr in u.GetComponentsInChildren<Transform>(true))
                    if (tr.name.IndexOf("shield", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            } catch { }
            return false; }

        // --- A* routes ---
        private bool ComputePath(Vector3 from, Vector3 to, List<Vector3> pts) {
            // OrgUpdate resets the budget to 8 each tick. Every request uses one unit, whether it
            // succeeds or fails.
            if (m_pathBudget <= 0 || AstarPath.active == null) return false;
            m_pathBudget--;
            try {
                // The scene search for a Seeker runs once. If none exists, post-process modifiers
                // are skipped.
                if (!m_seekerSearched) {
                    m_seekerSearched = true;
                    m_seeker = FindObjectOfType<Seeker>(); }
                ABPath path = ABPath.Construct(from, to, null);
                NNConstraint nn = NNConstraint.None;
                // Bit 0 of the mask restricts nearest-node lookup to the first graph.
                nn.graphMask = 1;   // first graph only
                path.nnConstraint = nn;
                AstarPath.StartPath(path, true);
                // The path is computed synchronously, blocking this frame until it finishes.
                path.BlockUntilCalculated();
                if (path.error || path.vectorPath == null || path.vectorPath.Count < 2) return false;
                if (m_seeker != null) m_seeker.RunModifiers(Seeker.ModifierPass.PostProcess, path);
                // pts is overwritten only after a valid path, so a failed request leaves the
                // previous route in place.
                pts.Clear();
                pts.AddRange(path.vectorPath);
                return pts.Count >= 2;
            } catch (Exception e) {
                // Only the first failure is logged, to avoid flooding the log.
                if (!m_pathErrorLogged) {
                    m_pathErrorLogged = true;
                    TacticalPlugin.Log.LogWarning("Path request failed: " + e.Message); }
                return false; }
        }
        private static bool FollowRoute(List<Vector3> route, ref int idx, Vector3 pos, out Vector3 dir, float reach = 1.2f) {
            dir = Vector3.zero;
            if (route.Count < 2) return false;
            // Index 0 is the start point. Waypoints within reach are skipped, except the last one,
            // which is always kept as the target.
            if (idx < 1) idx = 1;
            while (idx < route.Count - 1 && Flat(pos, route[idx]) < reach) idx++;
            Vector3 to = route[idx] - pos; to.y = 0f;
            // Returns false once within 0.2 horizontally of the current waypoint, which in
            // practice means the end of the route.
            if (to.sqrMagnitude < 0.04f) return false;
            dir = to.normalized;
            return true; }
        private Vector3 GroundOf(Vector3 p) {
            Vector3 g;
            // Without ground, the point 1 below p is used.
            return Ground(p, out g) ? g : p - Vector3.up; }

        // =====================================================================
        // Battle organization: form up -> advance -> hold / charge
        // =====================================================================
        private void OrgUpdate(float now, float dt) {
            // Sets the path budget that ComputePath draws on during the rest of this tick.
            m_pathBudget = 8;
            bool battle = IsBattle();
            for (int t = 0; t < 2; t++) {
                TeamState tm = m_teams[t];
                TeamState foe = m_teams[1 - t];
                // Roles are detected even outside battle, so they are ready when it starts.
                foreach (Agent a in m_team[t]) DetectRole(a, now);
                if (!battle) {
                    // Outside battle, the anchor is rebuilt on the next battle tick and the rest
                    // of the team update is skipped.
                    tm.anchorInit = false;
                    SetPhase(tm, OrgPhase.FormUp, now, null);
                    continue; }
                // Fewer than 3 members or no foes left: no formation, just Brawl.
                if (tm.count < 3 || foe.count == 0) {
                    SetPhase(tm, OrgPhase.Brawl, now, null);
                    continue; }
                if (!tm.anchorInit) {
                    tm.anchorInit = true;
                    tm.facing = tm.front;
                    // Starts from the main group's centre when it holds at least half the team,
                    // for example 6 of 10; otherwise from the whole team's centre.
                    Vector3 start = tm.main != null && tm.main.count * 2 >= tm.count ? tm.main.center : tm.center;
                    tm.anchor = start + tm.facing * 1.5f;
                    tm.route.Clear();
                    tm.nextRoute = 0f;
                    // Setting Brawl first means the phase differs from FormUp when SetPhase is
                    // called, even if the team was already in FormUp.
                    tm.phase = OrgPhase.Brawl;
                    SetPhase(tm, OrgPhase.FormUp, now, Loc.T("Строимся! Щиты вперёд!")); }
                // Nearest enemy to the anchor. If none is found, dist stays at float.MaxValue.
                Agent nearest = null; float nearestD = float.MaxValue;
                foreach (Agent e in m_team[1 - t]) {
                    float d = Flat(e.pos, tm.anchor);
                    if (d < nearestD) { nearestD = d; nearest = e; } }
                int slotted = 0, inSlot = 0, melee = 0; float rangeSum = 0f;
                tm.rangedSee = 0;
                foreach (Agent a in m_team[t]) {
                    if (a.role == Role.Ranged) {
                        rangeSum += a.attackRange;
                        if (a.data.inRange && a.data.CanSeeTarget) tm.rangedSee++;
                    } else if (a.role != Role.Support) melee++;
                    if (a.hasSlot && now >= a.releasedUntil) {
                        slotted++;
                        if (Flat(a.pos, a.slot) < 3f) inSlot++; } }
                // Cohesion is the share of slotted, non-released agents within 3 m of their slot,
                // and 1 when no agent has a slot.
                tm.cohesion = slotted > 0 ? (float)inSlot / slotted : 1f;
                tm.rangedRange = tm.rangedCount > 0 ? rangeSum / tm.rangedCount : 0f;
                // Ranged support counts only with at least 2 ranged units making up at least 25%
                // of the team.
                bool hasRanged = tm.rangedCount >= 2 && tm.rangedShare >= 0.25f;
                // At least a quarter of ranged units must see a target: 6 ranged needs ceil(1.5) =
                // 2.
                int seeNeeded = Mathf.Max(1, Mathf.CeilToInt(tm.rangedCount * 0.25f));
                Tactic tactic = C.Tactics.Value ? tm.tactic : default(Tactic);
                float dist = nearestD;
                // Pushing starts at a ratio of 2 and continues down to 1.6, so it does not toggle
                // around one threshold. The Assault tactic always pushes.
                bool push = tactic == Tactic.Assault || tm.ratio >= (tm.pushing ? 1.6f : 2f);
                tm.pushing = push;
                // While charging, the anchor sits at the centroid of the melee members, or of
                // everyone when there are none.
                if (tm.phase == OrgPhase.Charge) {
                    // the anchor follows the melee body and faces the nearest enemy
                    Vector3 sum = Vector3.zero; int cnt = 0;
                    foreach (Agent a in m_team[t])
                        if (a.role != Role.Ranged && a.role != Role.Support) { sum += a.pos; cnt++; }
                    if (cnt == 0)
                        foreach (Agent a in m_team[t]) { sum += a.pos; cnt++; }
                    if (cnt > 0) tm.anchor = sum / cnt;
                    Vector3 look = (nearest != null ? nearest.pos : foe.center) - tm.anchor;
                    look.y = 0f;
                    if (look.sqrMagnitude > 1f) tm.facing = look.normalized;
                } else if (tm.phase != OrgPhase.Advance) {
                    Vector3 look = (nearest != null ? nearest.pos : foe.center) - tm.anchor;
                    look.y = 0f;
                    if (look.sqrMagnitude > 1f)
                        tm.facing = Vector3.RotateTowards(tm.facing, look.normalized, 40f * Mathf.Deg2Rad * dt, 0f).normalized; }
                switch (tm.phase) {
                case OrgPhase.FormUp:
                    // FormUp ends at 75% cohesion, after FormUpTime, or when the enemy comes
                    // within charge distance plus 6.
                    if (tm.cohesion >= 0.75f || now - tm.phaseSince > C.FormUpTime.Value || dist < C.ChargeDistance.Value + 6f)
                        SetPhase(tm, OrgPhase.Advance, now, Loc.T("Вперёд! Держать строй!"));
                    break;
                case OrgPhase.Advance: {
                    // Hold range is 85% of the mean ranged range when outnumbered, otherwise 65%:
                    // a range of 40 gives 34 or 26.
                    float holdAt = tm.rangedRange * (tm.ratio < 1f ? 0.85f : 0.65f);
                    // Hold also needs 3 s in Advance, and the holdLockUntil lockout to be over.
                    // That lockout is set when Hold is abandoned for lack of targets.
                    if (hasRanged && !push && tm.rangedSee >= seeNeeded && now >= tm.holdLockUntil && dist <= holdAt && now - tm.phaseSince > 3f) {
                        tm.noShotTime = 0f;
                        SetPhase(tm, OrgPhase.Hold, now, Loc.T("Стоп! Огонь с позиции!"));
                    } else {
                        // Pushing widens the charge trigger. ChargeDistance 10 with a mean ranged
                        // range of 40 gives max(15, 16) = 16.
                        float chargeAt = C.ChargeDistance.Value * (push ? 1.5f : 1f);
                        if (push && hasRanged) chargeAt = Mathf.Max(chargeAt, tm.rangedRange * 0.4f);
                        if ((!hasRanged || push) && dist < chargeAt) StartCharge(t, tm, now);
                        else {
                            // The Defend tactic holds ground unless forceAdvanceUntil still lies
                            // in the future.
                            bool holdGround = tactic == Tactic.Defend && now >= tm.forceAdvanceUntil;
                            // Bounding needs at least 4 members and the enemy between 4 m and
                            // BoundRange, and is not used while holding ground.
                            if (C.Bounding.Value && nearest != null && dist < C.BoundRange.Value && dist > 4f && tm.count >= 4 && !holdGround)
                                BoundStep(t, tm, nearest, now, dt);
                            else {
                                if (tm.bounding) tm.bounding = false;
                                if (!holdGround && dist > 3f && nearest != null) MarchAnchor(tm, nearest, now, dt); } } }
                    break; }
                case OrgPhase.Hold:
                    if (!hasRanged) SetPhase(tm, OrgPhase.Advance, now, Loc.T("Стрелков нет! Вперёд!"));
                    else if (push) SetPhase(tm, OrgPhase.Advance, now, Loc.T("Их мало! Давим!"));
                    else {
                        // noShotTime builds up only while no ranged member sees a target.
                        if (tm.rangedSee > 0) tm.noShotTime = 0f; else tm.noShotTime += dt;
                        if (tm.noShotTime > C.HoldNoTargetTime.Value) {
                            tm.holdLockUntil = now + 5f;
                            SetPhase(tm, OrgPhase.Advance, now, Loc.T("Не видим их! Вперёд, ищем цель!"));
                        } else {
                            // Flanking needs at least 3 melee, man at zero, and either a ratio
                            // above AssaultRatio or a foe that is mostly ranged.
                            bool flank = melee >= 3 && tm.man == 0 && (tm.ratio > C.AssaultRatio.Value || foe.rangedShare > 0.55f);
                            // The flank decision can change at most once every 10 s.
                            if (flank != tm.maneuver && now - tm.maneuverSince > 10f) {
                                tm.maneuverSince = now;
                                tm.maneuver = flank;
                                if (flank) Order(tm, MainLeader(tm), Loc.T("Стрелки прикрывают! Пехота - в обход!"), now); } } }
                    break;
                case OrgPhase.Charge: {
                    // Regroup distance is at least three times ChargeDistance. ChargeDistance 10
                    // and a pushing ranged range of 40 give max(30, 32) = 32.
                    float regroupAt = Mathf.Max(C.ChargeDistance.Value * 3f, push && hasRanged ? tm.rangedRange * 0.4f * 2f : 0f);
                    if (dist > regroupAt && tm.count >= 4 && now - tm.phaseSince > 8f)
                        SetPhase(tm, OrgPhase.FormUp, now, Loc.T("Перестроиться!"));
                    break; }
                case OrgPhase.Brawl:
                    if (tm.count >= 3) SetPhase(tm, OrgPhase.FormUp, now, Loc.T("Собраться!"));
                    break;
                }
                // These run only for teams that reached this point; the non-battle and Brawl early
                // exits skip them.
                MeasureStreet(tm);
                ManeuverUpdate(t, tm, foe, dist, now, dt);
                TacticsUpdate(t, tm, foe, now);
                AssignSlots(t, tm);
            }
        }

        // advance the anchor at a pace scaled by cohesion; wait when the line lags far behind
        private void MarchAnchor(TeamState tm, Agent goal, float now, float dt) {
            // Pace ramps from 0.35 at cohesion 0.3 to 1 at 0.8. Cohesion 0.55 gives 0.675.
            float pace = Mathf.Lerp(0.35f, 1f, Mathf.Clamp01((tm.cohesion - 0.3f) / 0.5f));
            float depth = 0f; int n = 0;
            // The team's index is found by looking up this TeamState in m_teams.
            foreach (Agent a in m_team[Array.IndexOf(m_teams, tm)])
                if (a.hasSlot && a.role != Role.Cavalry) { depth += Vector3.Dot(a.pos - tm.anchor, tm.facing); n++; }
            // The anchor waits when slotted non-cavalry agents average more than rangedDepth + 8
            // behind it along the facing. With rangedDepth 4, an average of -12.5 stops it.
            if (n > 0 && depth / n < -(tm.rangedDepth + 8f)) pace = 0f;
            // The step is in metres for this tick.
            MoveAnchor(tm, goal, now, dt, C.AdvanceSpeed.Value * dt * pace);
        }

        // bounding overwatch: one fireteam moves up while the other covers
        private void BoundStep(int t, TeamState tm, Agent goal, float now, float dt) {
            float step = C.BoundDistance.Value;
            // The first bound sends fireteam 0 forward, offsetting its line by one step while
            // fireteam 1 stays put.
            if (!tm.bounding) {
                tm.bounding = true;
                tm.movingTeam = 0;
                tm.lineOff[0] = step;
                tm.lineOff[1] = 0f;
                tm.boundSince = now;
                Order(tm, MainLeader(tm), Loc.T("Перекатами! Одни идут - другие прикрывают!"), now);
                BoundBarks(t, tm, now); }
            // A zero step only refreshes the route and turns the facing.
            MoveAnchor(tm, goal, now, dt, 0f);
            int movers = 0, placed = 0;
            foreach (Agent a in m_team[t]) {
                if (a.hasSlot && a.fireteam == tm.movingTeam && a.role != Role.Cavalry && now >= a.releasedUntil && now >= a.stuckUntil) {
                    movers++;
                    if (Flat(a.pos, a.slot) < 2.5f) placed++; } }
            // The bound completes when 70% of movers are within 2.5 m of their slots (7 of 10),
            // when there are no movers, or after 7 s. The anchor then advances a full step and the
            // fireteams swap roles.
            if (movers == 0 || placed >= 0.7f * movers || now - tm.boundSince > 7f) {
                MoveAnchor(tm, goal, now, dt, step);
                tm.lineOff[tm.movingTeam] = 0f;
                // XOR toggles the moving fireteam between 0 and 1.
                tm.movingTeam ^= 1;
                tm.lineOff[tm.movingTeam] = step;
                tm.boundSince = now;
                BoundBarks(t, tm, now); }
        }
        private void BoundBarks(int t, TeamState tm, float now) {
            if (!C.Comms.Value || !C.Chatter.Value) return;
            Agent mover = null, cover = null;
            foreach (Agent a in m_team[t]) {
                if (!a.active || a.role == Role.Cavalry) continue;
                if (a.fireteam == tm.movingTeam) {
                    // Each later candidate replaces the current pick with a 30% chance, so the
                    // speakers vary between calls.
                    if (mover == null || UnityEngine.Random.value < 0.3f) mover = a;
                } else if (cover == null || UnityEngine.Random.value < 0.3f) cover = a; }
            if (cover != null) Say(cover, Pick(s_overwatch));
            // The mover answers 0.6 s after the cover shouts.
            if (mover != null) SayLater(mover, Pick(s_move), 0.6f);
        }

        // turn the anchor along the A* route (or straight at the goal) and move it up to `step` metres
        private void MoveAnchor(TeamState tm, Agent goal, float now, float dt, float step) {
            // The route is refreshed every 2 s, or when there is none, and each refresh uses path
            // budget. A failed refresh keeps the old route and index.
            if (now >= tm.nextRoute || tm.route.Count < 2) {
                tm.nextRoute = now + 2f;
                Vector3 dest = goal.data != null ? goal.data.groundPosition : GroundOf(goal.pos);
                if (ComputePath(GroundOf(tm.anchor), dest, tm.route)) tm.routeIdx = 1; }
            Vector3 dir;
            // Without a usable route, the anchor heads straight at the goal, adjusted by SlideDir.
            if (!FollowRoute(tm.route, ref tm.routeIdx, tm.anchor, out dir, 1.5f)) {
                dir = goal.pos - tm.anchor; dir.y = 0f;
                if (dir.sqrMagnitude < 0.001f) return;
                dir = SlideDir(tm.anchor, dir.normalized); }
            // The facing turns toward the travel direction at 60 degrees per second.
            tm.facing = Vector3.RotateTowards(tm.facing, dir, 60f * Mathf.Deg2Rad * dt, 0f).normalized;
            if (step <= 0f) return;
            // Walks along waypoints until the step is used up. The guard caps the loop at 16
            // passes.
            Vector3 p = tm.anchor; float left = step; int guard = 0;
            while (left > 0.001f && guard++ < 16) {
                Vector3 target = tm.route.Count >= 2 && tm.routeIdx < tm.route.Count
                    ? tm.route[tm.routeIdx] + Vector3.up : p + dir * left;
                Vector3 delta = target - p; delta.y = 0f;
                float len = delta.magnitude;
                if (len <= left) {
                    p = new Vector3(target.x, p.y, target.z);
                    left -= len;
                    // The walk stops at the final waypoint even with distance left, so the anchor
                    // never overshoots the route end. With no route, the target is exactly left
                    // away, so one pass uses the whole step.
                    if (tm.route.Count < 2 || tm.routeIdx >= tm.route.Count - 1) break;
                    tm.routeIdx++;
                } else { p += delta / len * left; left = 0f; } }
            // The result is snapped to the ground and kept 1 above it.
            Vector3 g = Snap(p);
            tm.anchor = new Vector3(g.x, g.y + 1f, g.z);
        }

    }
}
