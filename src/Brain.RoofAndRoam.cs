/*
 * Runs each agent's tactical choices and reports whether it took charge of that agent's movement
 * this tick. True means steering or a nav goal was set; false lets other logic run. The roof path
 * climbs ranged agents to scored high spots, then holds, peeks, fires or gives up, and hold-high
 * keeps a ranged agent standing still above its target. RoofLean stores a short-lived lean
 * direction that RoofLeanFixed later turns into rigidbody forces, so the lean only shows while
 * RoofLean keeps refreshing it. Roaming picks contact, grid or sampled goals, keeps followers in
 * wedge slots, escapes dead ends and slices corners, sharing cleared corners through each agent's
 * knownCorners list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TacticalSquads
{
    /// <summary>
    /// Tactical brain: roof shooters and high-ground holding, plus the roaming search
    /// with dead-end escape and corner checks while no enemy is known.
    /// </summary>
    internal partial class Brain : MonoBehaviour
    {
        // ======================== vertical play: holding the high ground ========================

        // Roof shooters: ranged agents climb to high spots, then hold, peek and fire from them.
        private bool RoofDecide(Agent a, TeamState tm, float now)
        {
            // Every early return below leaves roofKeep false, so only the perch-holding path
            // further down can keep it set.
            a.roofKeep = false; // set again below while a perch is being held
            // A zero layer mask would make every raycast in the spot search miss. Clearing roofGo
            // here drops any climb that was already under way.
            if (!C.RoofShooters.Value || !a.ranged || a.data == null || m_mask == 0)
            { a.roofGo = false; return false; }
            // possessed, riders, medics, ordered or otherwise busy agents don't climb
            if ((a.api != null && a.api.IsPossessed) || a.isRider || a.isMedic || a.pOrder != PlayerOrder.None || now < a.holdOrderUntil || a.siege != null || a.fireShooter)
            { a.roofGo = false; return false; }
            // Close melee pressure, or any enemy nearer than 7 m, overrides all roof behaviour.
            if (a.meleeAttackersClose > 0 || (a.nearestEnemy != null && a.nearestEnemyDist < 7f))
            { a.roofGo = false; return false; }

            // Runs before a.roofHigh is read below, so that the decision uses this tick's height
            // state.
            UpdateRoofHigh(a, now);
            Agent tg = ThreatAgent(a);
            Sighting visIntel = null;
            // visIntel is only filled when fresh is true. Otherwise enemyDist becomes float.MaxValue,
            // so every range test that needs a known position fails.
            bool fresh = tg != null && Intel(a, tg, IntelAge, out visIntel);
            float enemyDist = fresh ? Flat(visIntel.pos, a.pos) : float.MaxValue;
            // need is at least 8 m. With attackRange 20: the perch is given up beyond 26 m,
            // peeking happens within 22 m, and climbing is refused inside 28 m.
            float need = Mathf.Max(8f, a.attackRange);
            bool heardFire = HearsShooting(a, now, C.RoofHearSeconds.Value);

            if (a.roofHigh)
            {
                // Already up high - stop travelling and decide whether to stay.
                a.roofGo = false;
                // Resetting the idle timer means that after leaving a perch the agent must idle
                // for the full RoofIdleSeconds again before it climbs.
                a.roofIdleSince = -1f;
                // Give up the perch when a known enemy stays out of reach for too long.
                if (heardFire) a.roofWaitSince = -1f;
                else if (fresh && enemyDist > need * 1.3f)
                {
                    // The wait clock starts on the first tick the enemy is beyond 1.3×need.
                    // Hearing gunfire or the enemy coming closer resets it.
                    if (a.roofWaitSince < 0f) a.roofWaitSince = now;
                    // After RoofWaitSeconds the agent gives up: roofNext blocks new climbs for 120
                    // s, and returning false with roofKeep still false hands control to other
                    // logic.
                    if (now - a.roofWaitSince > C.RoofWaitSeconds.Value)
                    { a.roofNext = now + 120f; if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.5f) { Say(a, Pick(s_roofDown)); a.nextShout = now + 5f; } return false; }
                }
                else a.roofWaitSince = -1f;
                // From here on the agent counts as holding its perch.
                a.roofKeep = true;
                // Known enemy below but out of sight: peek over the edge for a few seconds.
                if (fresh && enemyDist <= need * 1.1f && visIntel.pos.y < a.pos.y - 1.5f && !a.data.CanSeeTarget && now >= a.roofPeekBan)
                {
                    // A peek needs an enemy at least 1.5 m lower, within 1.1×need, not currently
                    // seen, and no active peek ban. The shout happens only when a peek starts.
                    if (a.roofPeekSince < 0f)
                    {
                        a.roofPeekSince = now;
                        if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.3f) { Say(a, Pick(s_roofPeek)); a.nextShout = now + 5f; }
                    }
                    // A peek lasts 5 s. After that it is banned for 8 s, and the code falls
                    // through to the fire or hold logic.
                    if (now - a.roofPeekSince > 5f)
                    { a.roofPeekSince = -1f; a.roofPeekBan = now + 8f; }
                    else
                    {
                        // Horizontal unit direction toward the last known enemy position.
                        Vector3 peekDir = visIntel.pos - a.pos; peekDir.y = 0f; peekDir.Normalize();
                        // Only creep forward while there is floor ahead; otherwise stand and face.
                        if (EdgeAlong(a, peekDir) > 1.3f)
                        {
                            // Creeps at 0.4 speed only while more than 1.3 m of floor remains
                            // ahead, so the agent stops before the drop.
                            SetSteer(a, peekDir, 1f, "roof-peek");
                            a.absSpeed = 0.4f;
                            return true;
                        }
                        // Near the edge it stops with no nav goal but keeps facing the enemy.
                        a.forceStop = true; a.hasNavDest = false;
                        SetSteer(a, peekDir, 1f, "roof-peek"); a.absSpeed = 0f;
                        return true;
                    }
                }
                else if (a.data.CanSeeTarget) { a.roofPeekSince = -1f; }
                // In range and seeing (or just shot at) the target: stand still and fire.
                if (a.data.inRange && (a.data.CanSeeTarget || now - a.lastShot < 3f))
                {
                    // Facing uses the live target first, then the last sighting, then the agent's
                    // own forward (a.pos + a.fwd − a.pos gives a.fwd).
                    Vector3 faceDir = (a.target != null ? a.target.pos : fresh ? visIntel.pos : a.pos + a.fwd) - a.pos;
                    faceDir.y = 0f;
                    a.forceStop = true; a.hasNavDest = false;
                    // A near-zero offset would normalize badly, so forward is used instead.
                    SetSteer(a, faceDir.sqrMagnitude > 0.001f ? faceDir.normalized : a.fwd, 1f, "roof-fire");
                    a.absSpeed = 0f;
                    return true;
                }
                // PerchDecide gets a turn before the default stand-and-watch.
                if (PerchDecide(a, tm, now)) return true;
                // Otherwise hold the spot and face the threat.
                Vector3 watch = ThreatPoint(a) - a.pos; watch.y = 0f;
                a.forceStop = true; a.hasNavDest = false;
                SetSteer(a, watch.sqrMagnitude > 0.001f ? watch.normalized : a.fwd, 1f, "roof-hold");
                a.absSpeed = 0f;
                // About a 1% chance per call, limited further by the shout cooldown.
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.01f)
                { Say(a, Pick(s_roofStay)); a.nextShout = now + 10f; }
                return true;
            }
            // Leaving the perch clears the wait and peek clocks, so a later perch starts fresh.
            a.roofWaitSince = -1f;
            a.roofPeekSince = -1f;
            if (!C.RoofClimb.Value) { a.roofGo = false; return false; }

            // Not up high - only climb while out of combat.
            if (heardFire || a.data.inRange || now - a.lastShot < 6f
                || (fresh && enemyDist < need * 1.4f) || (a.nearestEnemy != null && a.nearestEnemyDist < need * 1.4f))
            { a.roofIdleSince = -1f; a.roofGo = false; return false; }

            // Patrolling agents and agents in a corner ambush never start a climb.
            if (a.patrol != null || a.cornerAmbushSince >= 0f)
            { a.roofGo = false; return false; }

            // already committed - keep following the chosen spot for a while before re-deciding
            if (a.roofGo)
            {
                // A climb that overruns its deadline counts as failed. The spot goes into fsBad
                // (at most 6 entries, oldest dropped) so FindRoofSpot skips points within 5 m of
                // it, and retries wait 20 s.
                if (now > a.roofGoUntil)
                { a.roofGo = false; a.roofNext = now + 20f; a.fsBad.Add(a.roofSpot); if (a.fsBad.Count > 6) a.fsBad.RemoveAt(0); return false; }
                SetNav(a, a.roofSpot, "roof-go", 1f); return true;
            }

            // The idle clock starts on the first calm tick.
            if (a.roofIdleSince < 0f) a.roofIdleSince = now;
            // m_roofBudget is shared across agents and caps how many spot searches may run. A
            // search also needs RoofIdleSeconds of calm and an expired roofNext.
            if (now - a.roofIdleSince < C.RoofIdleSeconds.Value || now < a.roofNext || m_roofBudget <= 0) return false;
            // A failed search below still spends the budget and waits 10 s.
            m_roofBudget--; a.roofNext = now + 10f;

            // at most ~60% of living ranged teammates on a roof at once, so the
            // rest keep watch from the floor.
            int rangedMates = 0, upCount = 0;
            // Counts living ranged teammates and those already climbing, up high, or holding an fs
            // spot.
            foreach (Agent x in m_team[a.team]) if (x.ranged && !x.downed && x.data != null && !x.data.Dead)
                { rangedMates++; if (x.roofGo || x.roofHigh || x.fsHas) upCount++; }
            // Example: 5 ranged → ceil(3.0) = 3, so with 3 already up, 3+1 > 3 refuses. A team of
            // 1 or 2 is still allowed 2.
            if (upCount + 1 > Mathf.Max(2, Mathf.CeilToInt(rangedMates * 0.6f))) return false;

            // Spots are scored against ThreatPoint, so line of sight toward the threat matters.
            if (!FindRoofSpot(a, ThreatPoint(a), out Vector3 pt)) return false;
            // Deadline = flat distance / 1.2 + 15 s. A spot 24 m away gives 35 s.
            a.roofGo = true; a.roofSpot = pt; a.roofGoUntil = now + Flat(a.pos, pt) / 1.2f + 15f;
            if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.4f)
            { Say(a, Pick(s_roofUp)); a.nextShout = now + 6f; }
            SetNav(a, pt, "roof-go", 1f); return true;
        }

        // --- patient high-ground firing for ranged attackers above their target ---
        private bool HoldHighDecide(Agent a, float now)
        {
            // Only applies to ranged agents with data.
            if (!C.HoldHighGround.Value || !a.ranged || a.data == null) return false;
            if (a.api != null && a.api.IsPossessed) return false;
            if (a.pOrder != PlayerOrder.None || now < a.holdOrderUntil || a.siege != null || a.isRider) return false;
            if (a.meleeAttackersClose > 0 || (a.nearestEnemy != null && a.nearestEnemyDist < 6f)) return false;
            Agent t = a.target;
            if (t == null || t.team == a.team || t.downed) return false;
            // The shooter must stand at least 1.5 m above its target.
            if (a.pos.y - t.pos.y < 1.5f) return false;
            float need = Mathf.Max(8f, a.attackRange);
            // Example: need 20 → the target must be within 26 m horizontally.
            if (Flat(a.pos, t.pos) > need * 1.3f) return false;

            // hhSaw records the last time the target was actually visible.
            if (a.data.CanSeeTarget) a.hhSaw = now;
            // The agent keeps the stance only if it shot in the last 10 s or saw the target within
            // 1 s, and drops it once 6 s pass without sight.
            bool recent = now - a.lastShot < 10f || now - a.hhSaw < 1f;
            if (!recent || now - a.hhSaw > 6f) return false;

            // wait while a teammate is in the line - but give up after 2 seconds
            if (FriendInLine(a) != null || FriendOnShot(a))
            { if (a.hhBlocked < 0f) a.hhBlocked = now; if (now - a.hhBlocked > 2f) return false; }
            else a.hhBlocked = -1f;

            // Faces the target horizontally while standing still. A friend in the line of fire
            // delays this for at most 2 s.
            Vector3 d = t.pos - a.pos; d.y = 0f;
            a.forceStop = true; a.hasNavDest = false;
            SetSteer(a, d.sqrMagnitude > 0.001f ? d.normalized : a.fwd, 1f, "hold-high");
            a.absSpeed = 0f;
            return true;
        }

        // Distance along dir until the floor ends or drops away (0 when not on ground, 6 at most).
        private float EdgeAlong(Agent a, Vector3 dir)
        {
            // An agent not on ground returns 0, so callers treat it as having no room.
            float baseY = GroundY(a.pos, 0.3f, 4f, out bool onGround);
            if (!onGround) return 0f;
            // Probes every 0.5 m up to 6 m. It returns the first distance where no ground is found
            // or the ground is more than 1.2 m below the start; open floor returns 6.
            for (float d = 0.5f; d <= 6f; d += 0.5f)
            {
                float y = GroundY(a.pos + dir * d, 1.2f, 10f, out bool found);
                if (!found || baseY - y > 1.2f) return d;
            }
            return 6f;
        }

        // Samples random high, flat, walkable spots nearby and scores them by drop-offs,
        // line of sight to the threat, height and distance.
        private bool FindRoofSpot(Agent a, Vector3 threat, out Vector3 best)
        {
            // best stays zero when the method returns false.
            best = Vector3.zero;
            float bestScore = float.MinValue;
            float radius = C.RoofSearchRadius.Value;
            float height = C.RoofHeight.Value;
            for (int n = 0; n < 24; n++)
            {
                // Random bearing, 3 m to RoofSearchRadius away, starting 80 m up so the 160 m
                // downward ray reaches the surface below.
                Vector3 from = a.pos + Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * Vector3.forward * UnityEngine.Random.Range(3f, radius) + Vector3.up * 80f;
                // Needs a layer hit whose normal has y of at least 0.75, i.e. ground tilted no
                // more than about 41°.
                if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 160f, m_mask) || hit.normal.y < 0.75f) continue;
                Vector3 p = hit.point;
                // The spot must be at least 1 m above the agent.
                if (p.y < a.pos.y + 1f) continue;
                Vector3 snapped = Snap(p);
                // The snapped nav point must lie within 1.2 m of the hit both horizontally and
                // vertically, or the roof isn't walkable there.
                if (Flat(snapped, p) > 1.2f || Mathf.Abs(snapped.y - p.y) > 1.2f) continue;
                bool taken = false;
                // Skips points within 5 m of the agent's failed spots, or within 3 m of another
                // teammate's roof or fs target.
                foreach (Vector3 bad in a.fsBad)
                    if (Flat(bad, p) < 5f) { taken = true; break; }
                if (!taken)
                {
                    foreach (Agent o in m_team[a.team])
                    {
                        if (ReferenceEquals(o, a)) continue;
                        if ((o.roofGo && Flat(o.roofSpot, p) < 3f) || (o.fsHas && Flat(o.fsSpot, p) < 3f)) { taken = true; break; }
                    }
                }
                if (taken) continue;
                int drops = DropDirs(p, height);
                // Fewer than 3 DropDirs rejects the point outright.
                if (drops < 3) continue;
                // Clear means nothing on the mask blocks the line from 1.5 m above the spot to 1 m
                // above the threat.
                bool clear = !Physics.Linecast(p + Vector3.up * 1.5f, threat + Vector3.up * 1f, m_mask);
                // Example: 4 drops, clear (+3), 6 m higher (+1.2), 15 m away (−1.5) → 6.7. Height
                // is capped at 10 m, giving at most +2.
                float score = drops + (clear ? 3f : 0f) + Mathf.Min(p.y - a.pos.y, 10f) * 0.2f - Flat(a.pos, p) * 0.1f;
                // Stores the snapped nav point, not the raw hit.
                if (score > bestScore) { bestScore = score; best = snapped; }
            }
            // True only if at least one sample passed every filter.
            return bestScore > float.MinValue;
        }

        // Lean a high shooter toward a target below it so it can aim down over the edge.
        private void RoofLean(Agent a, float now)
        {
            // No lean when the lean strength is zero or less, when roof shooting is off, or for
            // possessed or downed agents.
            if (C.RoofLean.Value <= 0f || !C.RoofShooters.Value || !a.ranged || a.data == null || a.downed || (a.api != null && a.api.IsPossessed)) return;
            UpdateRoofHigh(a, now);
            if (!a.roofHigh) return;
            Agent t = a.target;
            if (t == null || t.team == a.team || t.data == null) return;
            float drop = a.pos.y - t.pos.y;
            if (drop < 1.5f) return;
            Vector3 toTarget = t.pos - a.pos; toTarget.y = 0f;
            float flatDist = toTarget.magnitude;
            if (flatDist < 0.5f || flatDist > a.attackRange * 1.2f) return;
            // Leans only while in range or during a roof peek.
            if (!a.data.inRange && a.mode != "roof-peek") return;
            // Example: 5 m drop over 5 m → 45° → mag 0.9. Angles under 7.5° give mag below 0.15
            // and are skipped.
            float ang = Mathf.Atan2(drop, flatDist) * Mathf.Rad2Deg;
            float mag = Mathf.Clamp01(ang / 50f);
            if (mag < 0.15f) return;
            // Don't lean off a ledge - lean is sticky for 0.4s, easily enough to roll off.
            float room = EdgeAlong(a, toTarget / flatDist);
            // fade is 0 at 0.5 m of floor ahead or less and 1 at 1.5 m or more. At room 1.0 it is
            // 0.5.
            float fade = Mathf.Clamp01((room - 0.5f) / 1f);
            // Skipped only when under 0.5 m of floor remains. Otherwise the lean keeps at least
            // 0.35 of its size.
            if (fade <= 0.05f && room < 0.5f) return;
            // Horizontal lean vector: unit direction × mag × max(0.35, fade).
            a.roofLeanDir = (toTarget / flatDist) * (mag * Mathf.Max(0.35f, fade));
            a.roofLeanUntil = now + 0.4f;
        }

        /// <summary>
        /// Applies every unexpired lean as acceleration forces and skips downed or possessed
        /// agents, using Time.time against roofLeanUntil.
        /// </summary>
        private void RoofLeanFixed()
        {
            float lean = C.RoofLean.Value;
            if (lean <= 0f || !C.RoofShooters.Value) return;
            float time = Time.time;
            foreach (Agent a in m_agents)
            {
                if (time >= a.roofLeanUntil || a.downed || a.data == null) continue;
                if (a.api != null && a.api.IsPossessed) continue;
                // Rigidbodies are looked up once and cached on the agent.
                if (a.torsoRig == null && a.data.torso != null) a.torsoRig = a.data.torso.GetComponent<Rigidbody>();
                if (a.headRig == null && a.data.head != null) a.headRig = a.data.head.GetComponent<Rigidbody>();
                float mag = a.roofLeanDir.magnitude;
                if (mag < 0.01f) continue;
                Vector3 unit = a.roofLeanDir / mag;
                // Tilt the upper body forward and down.
                if (a.torsoRig != null) a.torsoRig.AddForce((unit * 5f + Vector3.down * 5f) * (lean * mag), ForceMode.Acceleration);
                if (a.headRig != null) a.headRig.AddForce((unit * 4f + Vector3.down * 4f) * (lean * mag), ForceMode.Acceleration);
                // Push the hip back the other way so the body doesn't slide toward the edge.
                Rigidbody hip = a.data.hip;
                if (hip != null)
                {
                    // The hip is pushed backward at 9×lean×mag, which is more than the torso's
                    // forward part.
                    Vector3 push = -unit * (9f * lean * mag);
                    hip.AddForce(push, ForceMode.Acceleration);
                    // Brake any hip velocity along the lean direction.
                    float towardSpeed = Vector3.Dot(hip.velocity, unit);
                    // Brakes only when the hip moves toward the lean, in proportion to that speed.
                    if (towardSpeed > 0f) hip.AddForce(-unit * (towardSpeed * 10f), ForceMode.Acceleration);
                }
            }
        }

        // ======================== roaming search ========================

        // 7x7 grid cell key for the visited map.
        private static long VisitKey(Vector3 p)
        {
            // The x cell goes in the high 32 bits. Casting z to uint stops a negative z from
            // sign-extending over them. p=(10,0,−3) → (1<<32) ^ 0xFFFFFFFF.
            return ((long)Mathf.FloorToInt(p.x / 7f) << 32) ^ (uint)Mathf.FloorToInt(p.z / 7f);
        }

        // 1 for unvisited cells, rising back to 1 over 90 seconds after a visit.
        private static float Novelty(Agent a, Vector3 p, float now)
        {
            if (!a.visited.TryGetValue(VisitKey(p), out float at)) return 1f;
            // Example: a cell visited 45 s ago → 0.5. After 90 s it counts as new again.
            return Mathf.Clamp01((now - at) / 90f);
        }

        private bool TeamKnowsEnemy(int team, float now)
        {
            // Known means any non-downed enemy was seen or heard by the team within 20 s. Null
            // keys are skipped.
            foreach (KeyValuePair<Agent, Sighting> kv in m_intel[team])
                if (kv.Key != null && !kv.Key.downed && now - Mathf.Max(kv.Value.at, kv.Value.heardAt) < 20f) return true;
            return false;
        }

        private bool KnowsAnyEnemy(Agent a, float age)
        {
            // Checks only the other team's agents, against this agent's own intel up to the given
            // age.
            foreach (Agent e in m_team[1 - a.team])
                if (!e.downed && Intel(a, e, age, out Sighting seen)) return true;
            return false;
        }

        // Counts blocked directions out of 8 and returns the most open one.
        private int Enclosed(Vector3 p, float len, out Vector3 openDir)
        {
            // Casts 8 rays, 45° apart, from 1 m above p.
            int walls = 0;
            float longest = -1f;
            openDir = Vector3.zero;
            Vector3 eye = p + Vector3.up * 1f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                // A miss counts as len+1, so it always beats a hit when picking the open
                // direction. Ties keep the first ray.
                float dist = Physics.Raycast(eye, dir, out RaycastHit hit, len, m_mask) ? hit.distance : len + 1f;
                if (dist <= len) walls++;
                if (dist > longest) { longest = dist; openDir = dir; }
            }
            return walls;
        }

        private bool DeadEnd(Vector3 p)
        {
            // A dead end has walls within 4.5 m in at least 6 of 8 directions.
            return Enclosed(p, 4.5f, out Vector3 open) >= 6;
        }

        // Direction toward the team's latest sighting, else the team front.
        private Vector3 RoamFront(Agent a)
        {
            Vector3 latest = Vector3.zero;
            // The −999 sentinel means no intel entry exists, so the team front is used.
            float latestAt = -999f;
            foreach (KeyValuePair<Agent, Sighting> kv in m_intel[a.team])
            {
                Sighting s = kv.Value;
                float at = Mathf.Max(s.at, s.heardAt);
                // Takes the newest entry, then whichever of its seen or heard positions is newer.
                if (at > latestAt) { latestAt = at; latest = s.at >= s.heardAt ? s.pos : s.heardPos; }
            }
            Vector3 dir = latestAt > -999f ? latest - a.pos : m_teams[a.team].front;
            dir.y = 0f;
            // A zero direction falls back to the agent's forward.
            return dir.sqrMagnitude > 0.001f ? dir.normalized : a.fwd;
        }

        private void PickRoamGoal(Agent a, float now)
        {
            // a fresh contact report comes first
            if (C.TeamSearch.Value && ContactFresh(a, now) && !SquareTakenByOther(a, a.ctPos))
            {
                // The contact point is snapped. If unreachable, a detour point replaces it when
                // one is found.
                Vector3 cp = Snap(a.ctPos);
                if (!Reachable(a.pos, cp) && FindDetour(a, a.ctPos, out Vector3 detour)) cp = detour;
                // A contact within 6 m isn't used as a goal. Otherwise it holds for 20 s and
                // records the contact id.
                if (Flat(cp, a.pos) > 6f)
                { a.roamGoal = cp; a.hasRoam = true; a.roamUntil = now + 20f; a.roamContact = a.ctId; return; }
            }
            // Zero marks the goal as not belonging to any contact, which RoamDecide relies on.
            a.roamContact = 0;
            // Grid goals are re-picked after 12 s.
            if (C.TeamSearch.Value && GridGoal(a, now, out Vector3 grid))
            { a.roamGoal = grid; a.hasRoam = true; a.roamUntil = now + 12f; return; }

            Vector3 front = RoamFront(a);
            // Without team search the sample cone is ±110° around the front. With it, a group's
            // sector or a 40° half-width around SearchSector.
            float center = 0f, half = 110f;
            if (C.TeamSearch.Value)
            {
                if (a.sg != null) { center = a.sg.sector; half = a.sg.halfWidth; }
                else { center = SearchSector(a); half = 40f; }
            }
            Vector3 best = Vector3.zero;
            float bestScore = float.MinValue;
            for (int i = 0; i < 12; i++)
            {
                // Each sample lands 10–22 m out inside the cone.
                float ang = center + UnityEngine.Random.Range(-half, half);
                Vector3 dir = Quaternion.AngleAxis(ang, Vector3.up) * front;
                if (!Ground(a.pos + dir * UnityEngine.Random.Range(10f, 22f), out Vector3 g)) continue;
                Vector3 p = Snap(g);
                // Rejects points that snap poorly, differ by more than 6 m in height, lie within 5
                // m, are dead ends, are unreachable, or sit in a square taken by another agent.
                if (Flat(p, g) > 2f || Mathf.Abs(p.y - a.pos.y) > 6f || Flat(p, a.pos) < 5f || DeadEnd(p) || !Reachable(a.pos, p) || SquareTakenByOther(a, p)) continue;
                // Example: an unvisited point on the cone centre scores 3 + 1.2 + random(0..1). A
                // point visited just now at 90° off scores only the random part.
                float score = Novelty(a, p, now) * 3f + Mathf.Cos((ang - center) * Mathf.Deg2Rad) * 1.2f + UnityEngine.Random.value;
                if (score > bestScore) { bestScore = score; best = p; }
            }
            // If all 12 samples fail, it heads 12 m along the cone centre without further checks.
            if (bestScore == float.MinValue) best = Snap(a.pos + Quaternion.AngleAxis(center, Vector3.up) * front * 12f);
            a.roamGoal = best;
            a.hasRoam = true;
            a.roamUntil = now + 15f;
        }

        private bool CornerChecked(Agent a, Vector3 p, float now)
        {
            // z.at holds each zone's expiry time. Expired zones are pruned on every call.
            a.knownCorners.RemoveAll(z => now > z.at);
            foreach (DangerZone z in a.knownCorners)
                if (Flat(z.pos, p) < 4f) return true;
            return false;
        }

        private static void RememberCorner(Agent b, Vector3 p, float until, bool heard = false)
        {
            // A corner within 4 m of a stored one only extends its expiry. The heard flag is set
            // but never cleared here.
            foreach (DangerZone z in b.knownCorners)
            {
                if (Flat(z.pos, p) < 4f)
                {
                    z.at = Mathf.Max(z.at, until);
                    if (heard) z.hits = 1;
                    return;
                }
            }
            // At most 40 corners are kept, and the oldest entry is dropped first.
            if (b.knownCorners.Count >= 40) b.knownCorners.RemoveAt(0);
            b.knownCorners.Add(new DangerZone { pos = p, at = until, hits = heard ? 1 : 0 });
        }

        // A teammate called this corner clear and it hasn't expired yet.
        private static bool HeardClear(Agent b, Vector3 p, float now)
        {
            foreach (DangerZone z in b.knownCorners)
                if (z.hits == 1 && now <= z.at && Flat(z.pos, p) < 4f) return true;
            return false;
        }

        private void CornerStart(Agent a, float now)
        {
            // Starting a check marks the corner for 6 s, so it isn't detected again while being
            // held.
            RememberCorner(a, a.cornerPt, now + 6f);
            if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.25f)
            { Say(a, Pick(s_roamCorner)); a.nextShout = now + 5f; }
        }

        // A nearby teammate in sight who already cleared this corner says so.
        private bool CornerWarned(Agent a, Vector3 cp, float now)
        {
            if (!C.Comms.Value) return false;
            foreach (Agent c in m_team[a.team])
            {
                if (ReferenceEquals(c, a) || c.downed || !c.active) continue;
                if (c.api != null && c.api.IsPossessed) continue;
                // The teammate must be within 15 m flat and 4 m in height and hold a heard-clear
                // entry for the corner. The next line also requires line of sight at head height.
                if (Flat(c.pos, a.pos) > 15f || Mathf.Abs(c.pos.y - a.pos.y) > 4f || !HeardClear(c, cp, now)) continue;
                if (Physics.Linecast(c.pos + Vector3.up * 1.5f, a.pos + Vector3.up * 1.2f, m_mask)) continue;
                Say(c, Pick(s_roamSeen));
                c.nextShout = now + 4f;
                // A warned agent skips the corner for 30 s without gaining the heard flag.
                RememberCorner(a, cp, now + 30f);
                return true;
            }
            return false;
        }

        private void CornerClear(Agent a, float now)
        {
            if (!C.Comms.Value)
            {
                // With comms off, the clear stays private for 180 s.
                RememberCorner(a, a.cornerPt, now + 180f);
                return;
            }
            RememberCorner(a, a.cornerPt, now + 180f, true);
            Say(a, Pick(s_roamClear));
            a.nextShout = now + 4f;
            // Teammates within 4 m flat and 3 m height also get the heard-clear entry, so they can
            // warn others through CornerWarned.
            foreach (Agent c in m_team[a.team])
                if (!ReferenceEquals(c, a) && !c.downed && Flat(c.pos, a.pos) <= 4f && Mathf.Abs(c.pos.y - a.pos.y) < 3f)
                    RememberCorner(c, a.cornerPt, now + 180f, true);
        }

        // Dead-end escape and corner detection along the current heading.
        private void RoamSense(Agent a, Vector3 goal, float now)
        {
            // Staying enclosed for more than 1.2 s (checked every 0.5 s) triggers the escape.
            if (Enclosed(a.pos, 4.5f, out Vector3 open) >= 6)
            {
                if (a.deadSince < 0f) a.deadSince = now;
                if (now - a.deadSince > 1.2f)
                {
                    a.deadSince = -1f;
                    // The new goal is 10 m along the most open ray. roamFollow is set too, and
                    // roamFollowAt delays follower slot updates for 4 s.
                    a.roamGoal = a.roamFollow = Snap(a.pos + open * 10f);
                    a.hasRoam = true;
                    a.roamUntil = now + 6f;
                    a.roamFollowAt = now + 4f;
                    // Any corner check is cancelled while escaping.
                    a.cornerState = 0;
                    if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.5f)
                    { Say(a, Pick(s_roamDead)); a.nextShout = now + 5f; }
                }
            }
            else a.deadSince = -1f;
            // No new corner is detected while one is being sliced.
            if (a.cornerState == 1) return;

            Rigidbody rig = a.data.mainRig;
            Vector3 fwd = rig != null ? rig.velocity : Vector3.zero;
            fwd.y = 0f;
            // Heading comes from velocity when speed exceeds about 0.71 m/s (sqrMagnitude 0.5),
            // else from the direction to the goal.
            if (fwd.sqrMagnitude < 0.5f) fwd = goal - a.pos;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f) return;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 eye = a.pos + Vector3.up * 0.5f;
            // A wall within 3.5 m straight ahead means no corner is reported.
            if (CqbRay(eye, fwd, 3.5f) < 3.5f) return;
            // a wall close beside us that opens up a little further ahead is a corner
            float nearRight = CqbRay(eye, right, 3f);
            float nearLeft = CqbRay(eye, -right, 3f);
            Vector3 ahead = eye + fwd * 2.5f;
            float farRight = CqbRay(ahead, right, 8f);
            float farLeft = CqbRay(ahead, -right, 8f);
            // The right side is tested first. Example: near right 1.8 m and far right 7.5 m → side
            // 1.
            int side = nearRight < 2.6f && farRight > 6f ? 1 : nearLeft < 2.6f && farLeft > 6f ? -1 : 0;
            if (side == 0) return;
            Vector3 cp = a.pos + fwd * 2.5f;
            if (CornerChecked(a, cp, now) || CornerWarned(a, cp, now)) return;
            // Proceeds with probability 0.35 + 0.65×caution, from 35% at caution 0 to always at 1.
            // Skipped corners are ignored for 15 s.
            if (UnityEngine.Random.value > 0.35f + a.caution * 0.65f)
            { RememberCorner(a, cp, now + 15f); return; }
            a.cornerState = 1;
            a.cornerPt = cp;
            // The wide point sits 1.4 m away from the walled side. The face direction bends toward
            // the opening.
            a.cornerWide = Snap(cp - right * side * 1.4f);
            a.cornerFace = Flatten(fwd + right * side * 1.2f, fwd);
            // The agent has 4 s to reach the wide point.
            a.cornerUntil = now + 4f;
        }

        private bool RoamDecide(Agent a, TeamState tm, float now)
        {
            // Possessed, ordered, siege or rider agents never roam.
            if (!C.Roam.Value || m_mask == 0 || a.siege != null || a.isRider || (a.api != null && a.api.IsPossessed) || a.pOrder != PlayerOrder.None)
            { a.hasRoam = false; return false; }
            // Patrols stay on their route unless search is on and no enemy is known.
            if (a.patrol != null && C.Patrols.Value && (!SearchOn(a.team) || TeamKnowsEnemy(a.team, now))) return false;
            if (a.patrol != null && C.Patrols.Value && a.patrol.helping != null && now < a.patrol.helpUntil)
            { a.hasRoam = false; return false; }
            // A holding team roams only while searching and unaware of enemies.
            bool holding = tm.Holding(now) || (C.Formation.Value && tm.anchorInit && tm.phase == OrgPhase.Hold);
            if (holding && (!SearchOn(a.team) || TeamKnowsEnemy(a.team, now)))
            { a.hasRoam = false; return false; }
            float calm = C.TeamSearch.Value ? 6f : 14f;
            // Any nearby threat, suppression, a visible in-range target, or enemy intel under 15 s
            // stops roaming and corner checks.
            if (a.nearestEnemyDist < calm || a.meleeAttackersClose > 0 || a.suppression > 0.5f || (a.data.inRange && a.data.CanSeeTarget) || KnowsAnyEnemy(a, 15f))
            { a.hasRoam = false; a.cornerState = 0; return false; }

            a.roamSeenAt = now;
            // The visited map is cleared completely past 1500 cells.
            if (a.visited.Count > 1500) a.visited.Clear();
            long key = VisitKey(a.pos);
            // A cell is re-marked at most every 5 s.
            if (!a.visited.TryGetValue(key, out float seen) || now - seen > 5f) MarkSearched(a, key, now);
            // Reaching within 6 m of the agent's own current contact reports it empty.
            if (C.TeamSearch.Value && a.roamContact > 0 && a.roamContact == a.ctId && ContactFresh(a, now) && Flat(a.pos, a.ctPos) < 6f)
                ContactEmpty(a, now);

            // holding at a corner, looking around it
            if (now < a.cornerHoldUntil)
            {
                a.forceStop = true;
                SetSteer(a, a.cornerFace, 1f, "roam-corner");
                a.absSpeed = 0f;
                // The clear call comes once, in the last 0.3 s of the hold, and only without enemy
                // intel from the last 2 s.
                if (!a.cornerSaid && now > a.cornerHoldUntil - 0.3f)
                {
                    a.cornerSaid = true;
                    if (!KnowsAnyEnemy(a, 2f)) CornerClear(a, now);
                }
                return true;
            }

            Squad sq = m_squads[a.squad];
            Agent lead = a.sg != null ? a.sg.leader : sq.leader;
            // The agent follows its leader only while the leader roams within 25 m.
            Agent follow = lead != null && !ReferenceEquals(lead, a) && lead.hasRoam && Flat(lead.pos, a.pos) < 25f ? lead : null;
            Vector3 goal;
            if (follow != null)
            {
                // followers take a wedge slot around the leader's goal
                Vector3 fwd = Flatten(follow.roamGoal - follow.pos, follow.fwd);
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                // More than 12 m behind, it heads straight for the leader.
                if (Flat(a.pos, follow.pos) > 12f) goal = follow.pos;
                else
                {
                    // The slot is recomputed every 1.5 s, or sooner when the leader's goal has
                    // moved more than 30 m from it.
                    if (now >= a.roamFollowAt || Flat(a.roamFollow, follow.roamGoal) > 30f)
                    {
                        a.roamFollowAt = now + 1.5f;
                        Vector2 slot = WedgeSlot(a);
                        // slot.x offsets to the leader's right and slot.y back along the leader's
                        // heading.
                        a.roamFollow = Snap(follow.roamGoal + right * slot.x - fwd * slot.y);
                    }
                    goal = a.roamFollow;
                }
                a.hasRoam = true;
                a.roamGoal = goal;
                // The short 2 s lease makes a former follower pick its own goal soon after losing
                // the leader.
                a.roamUntil = now + 2f;
            }
            else
            {
                bool started = !a.hasRoam;
                bool newContact = C.TeamSearch.Value && ContactFresh(a, now) && a.roamContact != a.ctId;
                // A new goal is picked when there is none, it expired, it is within 2.5 m, or a
                // new contact arrived.
                if (!a.hasRoam || now > a.roamUntil || Flat(a.pos, a.roamGoal) < 2.5f || newContact)
                {
                    PickRoamGoal(a, now);
                    // Each contact id is announced once, and that announcement replaces the
                    // generic start shout.
                    if (a.roamContact > 0 && a.roamContact != a.roamContactSaid)
                    {
                        a.roamContactSaid = a.roamContact;
                        if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.7f)
                        { Say(a, Pick(s_contactGo)); a.nextShout = now + 5f; started = false; }
                    }
                }
                if (started && sq.count >= 2 && C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.5f)
                { Say(a, Pick(s_roamGo)); a.nextShout = now + 6f; }
                goal = a.roamGoal;
            }

            if (now >= a.roamSense)
            {
                a.roamSense = now + 0.5f;
                RoamSense(a, goal, now);
                // RoamSense may redirect the goal, so it is read again.
                goal = a.roamGoal;
            }

            // Speed runs from 0.65 at caution 1 to 1.0 at caution 0.
            float speed = 0.65f + (1f - a.caution) * 0.35f;
            // slow down when half or more of the group has fallen behind
            if (follow == null && a.sg != null && a.sg.members.Count >= 2)
            {
                int behind = 0;
                foreach (Agent m in a.sg.members) if (!ReferenceEquals(m, a) && Flat(m.pos, a.pos) > 9f) behind++;
                // Example: a group of 5 has 4 others. If 2 are over 9 m away, 2×2 ≥ 4, so speed
                // drops to 0.35.
                if (behind * 2 >= a.sg.members.Count - 1) speed = 0.35f;
            }
            else if (follow == null && a.sg == null && sq.count >= 2)
            {
                int behind = 0;
                foreach (Agent m in m_team[a.team]) if (!ReferenceEquals(m, a) && m.squad == a.squad && Flat(m.pos, a.pos) > 9f) behind++;
                if (behind * 2 >= sq.count - 1) speed = 0.35f;
            }
            // TenseMove can take over movement and adjust speed.
            if (TenseMove(a, now, ref speed)) return true;

            // swing wide around a detected corner, then stop and look
            if (a.cornerState == 1)
            {
                // Corner slicing is abandoned after its 4 s window.
                if (now > a.cornerUntil) a.cornerState = 0;
                else
                {
                    // Arriving within 1.3 m of the wide point or 1.2 m of the corner starts a
                    // 0.8–1.4 s look.
                    if (Flat(a.pos, a.cornerWide) < 1.3f || Flat(a.pos, a.cornerPt) < 1.2f)
                    {
                        a.cornerState = 0;
                        a.cornerHoldUntil = now + UnityEngine.Random.Range(0.8f, 1.4f);
                        a.cornerSaid = false;
                        CornerStart(a, now);
                        a.forceStop = true;
                        SetSteer(a, a.cornerFace, 1f, "roam-corner");
                        a.absSpeed = 0f;
                        return true;
                    }
                    // Moves to the wide point at slice speed 0.55.
                    SetNav(a, a.cornerWide, "roam-slice", 0.55f);
                    return true;
                }
            }
            SetNav(a, goal, "roam", speed);
            return true;
        }
    }
}
