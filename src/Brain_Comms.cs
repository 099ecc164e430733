/*
 * Runs the per-tick behaviour of squad agents beyond basic targeting: a hedgehog ring formation,
 * spoken barks, caution at ledges, raised firing spots for shooters, checks that hold fire, an
 * escalating unstick routine and weapon upgrades. Most methods read and write fields on the shared
 * Agent and TeamState objects, move agents through SetNav, SetSteer and GoTo, and return true when
 * they have claimed the agent for the tick. Speech goes through Say at once, or through SayLater,
 * which queues entries that FlushDelayed releases when they fall due; most barks share the
 * per-agent nextShout cooldown. Unstick advances usStage on the normal tick, while UnstickFixed
 * reads that stage along with usDir and usHelper to apply forces at the fixed step, so the later
 * stages push only when both run.
 */
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain
    {
        /// <summary>
        /// Returns true when it has taken over the agent's movement for the tick. Cavalry never
        /// joins the formation, and melee agents with an enemy within 3 units are left to fight.
        /// Ranged and Support agents take an inner ring at 45% of hedgeR and everyone else takes
        /// the full radius, along the agent's own bearing from the centre. For example, with hedgeR
        /// 10 a shooter's spot is 4.5 units out and a melee agent's is 10.
        /// </summary>
        private bool HedgehogDecide(Agent a, TeamState tm, float now)
        {
            if (a.role == Role.Cavalry)
                return false;
            if (!a.ranged && a.nearestEnemyDist < 3f)
                return false;
            Vector3 v = a.pos - tm.hedgeCenter; v.y = 0f;
            // 0.04 is 0.2 squared: within 0.2 units of the centre the offset is too short to give
            // a bearing, so the agent's facing is used instead.
            if (v.sqrMagnitude < 0.04f) v = a.fwd;
            v.y = 0f; v.Normalize();
            float r = (a.ranged || a.role == Role.Support) ? tm.hedgeR * 0.45f : tm.hedgeR;
            Vector3 spot = tm.hedgeCenter + v * r;
            // Agents more than 1.2 units from their spot walk to the navmesh-snapped spot; nearer
            // than that they hold.
            if (Flat(a.pos, spot) > 1.2f)
            {
                SetNav(a, Snap(spot), "hedgehog");
                a.ignoreInRange = !a.ranged; // melee keeps marching onto the spot, ranged holds where they are
                return true;
            }
            a.absSpeed = 0f;
            a.mode = "hedgehog";
            // A shooter that is in range and can see its target is stopped here, before the facing
            // steer below, so nothing turns it off its aim.
            if (a.ranged && a.data.inRange && a.data.CanSeeTarget) { a.forceStop = true; return true; }
            // Holders face the nearest enemy, or outward along their ring bearing when no enemy is
            // known or the enemy sits on top of them.
            Vector3 face = a.nearestEnemy != null ? a.nearestEnemy.pos - a.pos : v;
            face.y = 0f;
            SetSteer(a, face.sqrMagnitude > 0.001f ? face.normalized : v, 1f, "hedgehog");
            a.absSpeed = 0f;
            a.ignoreInRange = !a.ranged;
            return true;
        }

        /// <summary>
        /// Queues a line to be spoken after delay seconds of Time.time. Nothing is queued for a
        /// null agent or when C.Bubbles.Value is false.
        /// </summary>
        private void SayLater(Agent a, string text, float delay)
        {
            if (a == null || !C.Bubbles.Value)
                return;
            m_delayed.Add(new Delayed { a = a, text = text, at = Time.time + delay });
        }

        private void FlushDelayed(float now)
        {
            // Walks backwards so RemoveAt(i) does not shift entries that have not been visited
            // yet.
            for (int i = m_delayed.Count - 1; i >= 0; i--)
            {
                var d = m_delayed[i];
                if (now < d.at)
                    continue;
                // A due entry is removed whether or not it is spoken; it is spoken only if its
                // agent was seen on the current m_tick, so lines for agents no longer tracked are
                // dropped.
                if (d.a != null && d.a.seen == m_tick)
                    Say(d.a, d.text);
                m_delayed.RemoveAt(i);
            }
        }

        /// <summary>
        /// For each newly dead agent, may queue one line from the enemy that was targeting it and
        /// one from a nearby teammate. The cap of four is checked only before each dead agent, and
        /// one agent can add two lines, so the count can end at five.
        /// </summary>
        private void ReportDeaths()
        {
            if (!C.Comms.Value || !C.Chatter.Value)
                return;
            int spoken = 0;
            foreach (Agent d in m_deadAgents)
            {
                if (spoken >= 4)
                    break;
                // Find the nearest enemy that targeted d and the nearest active member of d's team.
                Agent killer = null, witness = null;
                // The killer may be at any distance but must belong to another team and have d as
                // its target; the witness must be an active teammate closer than 10 units.
                float bestK = float.MaxValue, bestW = 10f;
                foreach (Agent a in m_agents)
                {
                    float dist = Flat(a.pos, d.pos);
                    if (a.team != d.team && a.target == d && dist < bestK) { bestK = dist; killer = a; }
                    if (a.team == d.team && a.active && dist < bestW) { bestW = dist; witness = a; }
                }
                if (killer != null && Random.value < 0.6f)
                {
                    // The headcount is the team list plus that team's downed agents. For example,
                    // 3 listed and 1 downed gives 4, so the kill line gets the remaining count
                    // appended; 0 gives the last-man line; above 6 gives a plain kill line.
                    int alive = m_team[d.team].Count;
                    foreach (Agent x in m_downed) if (x.team == d.team) alive++;
                    string line = alive == 0 ? Loc.T("Последний! Чисто!")
                        : alive <= 6 ? Pick(s_kill) + Loc.F(" Осталось {0}!", alive) : Pick(s_kill);
                    SayLater(killer, line, 0.3f);
                    spoken++;
                }
                if (witness != null && Random.value < 0.55f)
                {
                    // With C.SadTalk.Value on, 30% of witness lines are sad ones. Otherwise
                    // courage picks the line: below 0.35 panic, above 0.8 vengeance, anything
                    // between a plain man-down call. The 0.8 s delay lets the killer's 0.3 s line
                    // come first.
                    string line = C.SadTalk.Value && Random.value < 0.3f ? Pick(s_sadWitness)
                        : witness.courage < 0.35f ? Pick(s_panic)
                        : witness.courage > 0.8f ? Pick(s_avenge) : Pick(s_manDown);
                    SayLater(witness, line, 0.8f);
                    spoken++;
                }
            }
        }

        // ----------------------------------------------------------- small talk and combat talk

        private void Chatter(float now)
        {
            // When PreBattleTalk handles the tick, every other chatter is skipped.
            if (PreBattleTalk(now))
                return;
            if (!C.Chatter.Value)
                return;
            // Reload barks ("loading!") for ranged troops that have not shouted recently.
            foreach (Agent a in m_agents)
            {
                // A reload bark needs an active ranged agent past both its own reload-bark timer
                // and the shared shout cooldown.
                if (!a.active || !a.ranged || now < a.nextReloadBark || now < a.nextShout)
                    continue;
                // The nearest enemy must lie within 1.3 times the attack range.
                if (a.nearestEnemy == null || a.nearestEnemyDist > a.attackRange * 1.3f)
                    continue;
                Weapon w = RangedWeapon(a.data);
                if (w == null) continue;
                // Estimates the seconds left on the reload as the remaining cooldown divided by
                // attackSpeedM, with the divisor floored at 0.1. For example, cooldown 3, counter
                // 0.5 and speed 1 leave 2.5 s, so the agent barks; with counter 2, 1 s is left and
                // it stays quiet.
                float left = w.internalCooldown - w.internalCounter;
                if (left / Mathf.Max(0.1f, w.attackSpeedM) < 1.5f) continue; // nearly reloaded already
                // Reload barks from one agent come 10 to 15 seconds apart.
                a.nextReloadBark = now + 10f + Random.value * 5f;
                Shout(a, MsgType.Reload, a.nearestEnemy, Pick(s_reload), now, null);
            }
            // Only teams 0 and 1 are handled.
            for (int t = 0; t < 2; t++)
            {
                TeamState tm = m_teams[t];
                if (tm.count == 0)
                    continue;
                // Contact report and combat talk.
                Agent seeing = null;
                // The first active agent that sees a target from another team within HearShot
                // counts as the team's spotter.
                foreach (Agent a in m_team[t])
                    if (a.active && a.data.CanSeeTarget && a.target != null
                        && a.target.team != t && Flat(a.pos, a.target.pos) < HearShot)
                    { seeing = a; break; }
                // A sighting refreshes lastSeen. The contact flag turns on once per engagement and
                // turns off after 8 seconds with no sighting.
                if (seeing != null)
                {
                    tm.lastSeen = now;
                    if (!tm.contact)
                    {
                        tm.contact = true;
                        Say(seeing, Pick(s_contact));
                        seeing.nextShout = now + 3f;
                        // The team's main agent answers the contact report.
                        Agent up = MainLeader(tm);
                        if (up != null && up != seeing)
                            SayLater(up, Pick(s_contactOrder), 1f);
                    }
                }
                else if (tm.contact && now - tm.lastSeen > 8f)
                    tm.contact = false;
                // Combat talk runs only while the team is in contact; small talk below needs the
                // opposite.
                if (tm.contact)
                    CombatTalk(t, now);

                // Small talk when nothing much is happening.
                if (tm.contact || now < tm.nextChatter)
                    continue;
                // Small talk needs every listed agent, including inactive ones, to be at least 30
                // units from its nearest enemy.
                float nearest = float.MaxValue;
                foreach (Agent a in m_team[t])
                    nearest = Mathf.Min(nearest, a.nearestEnemyDist);
                if (nearest < 30f)
                    continue;
                // The timer resets before the speaker is checked, so picking an inactive agent
                // uses up this 7 to 13 second slot.
                tm.nextChatter = now + Random.Range(7f, 13f);
                var list = m_team[t];
                Agent speaker = list[Random.Range(0, list.Count)];
                if (!speaker.active)
                    continue;
                Agent replier = null;
                // The reply goes to the nearest other active teammate within 9 units. The opener
                // is spoken at once and the answer 1.3 s later; with no one near, the opener
                // stands alone.
                float best = 9f;
                foreach (Agent a in list)
                {
                    if (a == speaker || !a.active)
                        continue;
                    float d2 = Flat(a.pos, speaker.pos);
                    if (d2 < best) { best = d2; replier = a; }
                }
                string[] pair = s_smallTalk[Random.Range(0, s_smallTalk.Length)];
                Say(speaker, pair[0]);
                if (replier != null) SayLater(replier, pair[1], 1.3f);
            }
        }

        // Two nearby teammates trade barks about the fight while in contact.
        private void CombatTalk(int t, float now)
        {
            // Each team has its own timer of 4 to 8 seconds. It is set before the speaker search,
            // so a failed search still waits out the interval.
            if (!C.Chatter.Value || now < m_nextCombatTalk[t])
                return;
            m_nextCombatTalk[t] = now + Random.Range(4f, 8f);
            var list = m_team[t];
            if (list.Count == 0) return;
            Agent speaker = null;
            // Up to six random draws look for an active, standing agent that is off its shout
            // cooldown and has an enemy within 30 units.
            for (int tries = 0; tries < 6 && speaker == null; tries++)
            {
                Agent a = list[Random.Range(0, list.Count)];
                if (!a.active || a.downed || now < a.nextShout)
                    continue;
                if (a.nearestEnemyDist < 30f)
                    speaker = a;
            }
            if (speaker == null) return;

            // Sometimes a proper back-and-forth; otherwise a solo bark.
            if (Random.value < 0.35f)
            {
                // In 35% of cases the nearest active teammate within 10 units answers. With no
                // such teammate, the code falls through to a solo bark.
                Agent replier = null;
                float best = 10f;
                foreach (Agent a in list)
                {
                    if (a == speaker || !a.active || a.downed)
                        continue;
                    float d = Flat(a.pos, speaker.pos);
                    if (d < best) { best = d; replier = a; }
                }
                if (replier != null)
                {
                    // With C.SadTalk.Value on, a quarter of exchanges use the sad pairs.
                    string[] pair = C.SadTalk.Value && Random.value < 0.25f
                        ? s_sadPairs[Random.Range(0, s_sadPairs.Length)]
                        : s_combatPairs[Random.Range(0, s_combatPairs.Length)];
                    // Both parties get a 3 s shout cooldown so the exchange is not broken up at
                    // once by other barks.
                    Say(speaker, pair[0]); speaker.nextShout = now + 3f;
                    SayLater(replier, pair[1], 1.1f); replier.nextShout = now + 3f;
                    return;
                }
            }

            // Below half health, 40% of barks are hurt lines; otherwise ranged agents get shooting
            // lines and melee agents fight lines. A melee agent more than 6 units from the enemy
            // then switches to a charge line.
            string line = speaker.hp01 < 0.5f && Random.value < 0.4f ? Pick(s_hurtFight)
                : speaker.ranged ? Pick(s_shoot) : Pick(s_fight);
            // A melee guy still closing gap says so instead of a ranged bark.
            if (!speaker.ranged && speaker.nearestEnemyDist > 6f) line = Pick(s_charge);
            // Low morale bark, rarer when healthy and brave, never while in range.
            float pSad = 0.12f + (1f - speaker.hp01) * 0.25f + (1f - speaker.courage) * 0.1f;
            // Example of pSad: hp01 0.4 and courage 0.5 give 0.12 + 0.15 + 0.05 = 0.32, while full
            // health and courage 1 give 0.12. The sad line is never chosen while data.inRange is
            // set.
            if (C.SadTalk.Value && !speaker.data.inRange && Random.value < pSad)
                line = Pick(s_sadFight);
            Say(speaker, line);
            speaker.nextShout = now + 3f;
        }

        /// <summary>
        /// Barks once, with 45% chance, when an agent's mode changes. lastMode is updated before
        /// the cooldown and chance checks, so a skipped change gets no later retry, and modes
        /// missing from s_intent say nothing.
        /// </summary>
        private void IntentBarks(float now)
        {
            if (!C.Comms.Value || !C.Chatter.Value)
                return;
            foreach (Agent a in m_agents)
            {
                if (a.mode == a.lastMode)
                    continue;
                a.lastMode = a.mode;
                if (now < a.nextShout || Random.value > 0.45f)
                    continue;
                if (s_intent.TryGetValue(a.mode, out var phrases))
                {
                    Say(a, Pick(phrases));
                    a.nextShout = now + 5f;
                }
            }
        }

        // ----------------------------------------------------------- terrain awareness

        // Height of the ground under a point.  Hit tells whether the ray found it.
        private float GroundY(Vector3 p, float up, float down, out bool hit)
        {
            // The ray starts up units above p and spans up + down, so it finds ground from that
            // height down to down units below p; on a miss the lowest point checked is returned
            // with hit false.
            if (Physics.Raycast(p + Vector3.up * up, Vector3.down, out RaycastHit h, up + down, m_mask))
            {
                hit = true;
                return h.point.y;
            }
            hit = false;
            return p.y - down;
        }

        // How far the floor drops just ahead along dir.  99 when there is no floor right there.
        private float DropAhead(Agent a, Vector3 dir, float dist, float myGround)
        {
            // The probe is taken dist units along dir from a.pos. For example, standing ground 5
            // and ground ahead 3 give a drop of 2. A miss returns 99, which the callers compare
            // against the drop cap.
            float groundY = GroundY(a.pos + dir * dist, 1.2f, 10f, out bool hit);
            return hit ? myGround - groundY : 99f;
        }

        // Is there navmesh floor at this point, close to our own height?
        private bool NavWalkable(Vector3 p, float myGround)
        {
            // Without a navmesh this always reports false, so EdgeGuard then goes by the rays
            // alone.
            if (!NavAvailable) return false;
            p.y = myGround; // measure the footing distance at our own height
            Vector3 onNav = Snap(p);
            // The snapped point must lie within 0.5 units horizontally and no more than
            // EdgeDrop.Value below our ground to count as footing.
            return Flat(onNav, p) < 0.5f && myGround - onNav.y < C.EdgeDrop.Value;
        }

        // Do not drive off ledges: steer back onto the mesh or stop.
        private void EdgeGuard(Agent a, float now)
        {
            // Skipped for downed agents, agents without data or m_mask, and agents already stopped
            // or given zero speed, since none of them are travelling.
            if (!C.EdgeGuard.Value || m_mask == 0 || a.data == null || a.downed)
                return;
            if (a.api != null && a.api.IsPossessed)
                return; // the player drives; their call
            if (a.forceStop || a.absSpeed == 0f)
                return;

            // The travel direction comes first from an active steer, then, on a path, from rig
            // velocity above 0.5 (0.25 squared) or else the grounded movement object's forward,
            // and otherwise from rig velocity above 0.8 horizontally (0.64 squared).
            Vector3 dir;
            if (a.steer)
                dir = a.steerDir;
            else if (a.hasNavDest)
            {
                var rg = a.data.mainRig;
                Vector3 v = rg != null ? rg.velocity : Vector3.zero;
                v.y = 0f;
                if (v.sqrMagnitude > 0.25f)
                    dir = v;
                else if (a.data.groundedMovementDirectionObject != null)
                    dir = a.data.groundedMovementDirectionObject.forward;
                else
                    return;
            }
            else
            {
                var rg = a.data.mainRig;
                if (rg == null) return;
                Vector3 run = rg.velocity;
                if (new Vector2(run.x, run.z).sqrMagnitude < 0.64f) return;
                dir = run;
            }
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) return;
            dir.Normalize();

            // Without ground under the agent there is no reference height, so the guard does
            // nothing.
            float myGround = GroundY(a.pos, 0.3f, 4f, out bool hit);
            if (!hit) return;
            float cap = C.EdgeDrop.Value;
            // Along our travel, low-steepness drops can still be real falls.
            bool drop = DropAhead(a, dir, 1.2f, myGround) > cap
                     || DropAhead(a, dir, 2.2f, myGround) > cap + 0.8f;
            // On a nav path, navmesh footing 1.2 units ahead overrides the rays.
            if (drop && a.hasNavDest && NavWalkable(a.pos + dir * 1.2f, myGround))
                drop = false; // the mesh endorses the ground, the rays misjudge
            // With no drop ahead, a recent edge turn is kept until edgeUntil so the agent does not
            // swing straight back toward the rim.
            if (!drop)
            {
                if (now < a.edgeUntil && a.edgeDir != Vector3.zero)
                    SetSteer(a, a.edgeDir, 1f, "edge");
                return;
            }

            // Head for the first angle that keeps the ground, for 0.8 seconds.
            Vector3 pick = Vector3.zero;
            // Candidate turns come from s_edgeAngles, mirrored by a.side, so agents with opposite
            // side signs turn opposite ways. Each turn must pass both drop probes and be unblocked
            // for 1.2 units.
            foreach (float off in s_edgeAngles)
            {
                Vector3 d = Quaternion.AngleAxis(off * (a.side > 0 ? 1f : -1f), Vector3.up) * dir;
                if (DropAhead(a, d, 1.2f, myGround) > cap) continue;
                if (DropAhead(a, d, 2.2f, myGround) > cap + 0.8f) continue;
                if (Blocked(a.pos, d, 1.2f)) continue;
                pick = d;
                break;
            }
            if (pick != Vector3.zero)
            {
                a.edgeDir = pick;
                a.edgeUntil = now + 0.8f;
                SetSteer(a, pick, 1f, "edge");
            }
            else
            {
                // Boxed in all round: back away from a drop right ahead, otherwise stop.
                if (C.HighPerch.Value && DropAhead(a, dir, 0.6f, myGround) > cap)
                { SetSteer(a, -dir, 1f, "edge-back"); a.absSpeed = 0.5f; }
                else
                { SetSteer(a, dir, 1f, "edge-stop"); a.absSpeed = 0f; }
                a.edgeUntil = 0f;
            }
            // Any detected drop clears the nav destination, whether the agent turned, backed off
            // or stopped.
            a.hasNavDest = false;
            if (C.Comms.Value && C.Chatter.Value && now >= a.nextShout && Random.value < 0.15f)
            {
                Say(a, Pick(s_edge));
                a.nextShout = now + 6f;
            }
        }

        // Shooters take a raised spot with a clear line to the target and hold there.
        private bool HighGround(Agent a, float now)
        {
            // Returns true while it is moving the shooter to a raised spot or holding it there.
            // Any missing, friendly or close threat cancels the current perch.
            if (!C.HighGround.Value || !a.ranged || m_mask == 0)
                return false;
            Agent tgt = a.target;
            if (tgt == null || tgt.team == a.team)
            { a.highUntil = 0f; return false; }
            // Not when a melee threat is close.
            if (a.meleeThreatClose || a.nearestEnemyDist < 8f)
            { a.highUntil = 0f; return false; }
            // While committed, the perch is checked again each tick: the target must stay within
            // 1.05 times the attack range of the perch and be visible from 1.2 units above it.
            if (now < a.highUntil)
            {
                // Revalidate: the target may have moved out of range or out of sight of the perch.
                if (Flat(a.highGoal, tgt.pos) > a.attackRange * 1.05f
                    || !HasLos(a.highGoal + Vector3.up * 1.2f, tgt.pos))
                { a.highUntil = 0f; return false; }
                Vector3 d = a.highGoal - a.pos; d.y = 0f;
                // The shooter walks until within 1 unit of the perch, then faces the target and
                // stands.
                if (d.magnitude > 1f) { SetNav(a, a.highGoal, "high-ground", 0.9f); return true; }
                // Up on the perch: look over and hold.
                Vector3 face = tgt.pos - a.pos; face.y = 0f;
                SetSteer(a, face.sqrMagnitude > 0.001f ? face.normalized : a.fwd, 1f, "high-ground");
                a.absSpeed = 0f;
                return true;
            }
            if (now < a.nextHighCheck)
                return false;
            // A new search runs every 4 to 6 seconds, and only when the target is within 1.3 times
            // the attack range.
            a.nextHighCheck = now + 4f + Random.value * 2f;
            if (Flat(a.pos, tgt.pos) > a.attackRange * 1.3f)
                return false; // not worth the run

            float myGround = GroundY(a.pos, 0.3f, 4f, out bool hit);
            if (!hit) return false;

            Vector3 best = Vector3.zero;
            float bestScore = 0f;
            // Samples 24 points: 12 bearings at 30° steps on rings of 5 and 9 units.
            for (int ring = 0; ring < 2; ring++)
            {
                float radius = ring == 0 ? 5f : 9f;
                for (int i = 0; i < 12; i++)
                {
                    Vector3 ofs = Quaternion.AngleAxis(i * 30f, Vector3.up) * Vector3.forward;
                    Vector3 cand = a.pos + ofs * radius;
                    if (!Ground(cand, out Vector3 g))
                        continue;
                    // Only ground at least 1.5 units above our own counts as raised.
                    float rise = g.y - myGround;
                    if (rise < 1.5f)
                        continue;
                    float dTgt = Flat(g, tgt.pos);
                    // The target must be at least 6 units from the spot and within 95% of the
                    // attack range.
                    if (dTgt > a.attackRange * 0.95f || dTgt < 6f)
                        continue;
                    if (a.nearestEnemy != null && Flat(g, a.nearestEnemy.pos) < 7f)
                        continue; // do not climb to an invitation
                    // The line is tested from 1.4 units above the spot to 0.5 units above the
                    // target; a hit means the obstacle still blocks.
                    if (Physics.Linecast(g + Vector3.up * 1.4f, tgt.pos + Vector3.up * 0.5f, m_mask))
                        continue; // still behind the obstacle at that height
                    Vector3 onMesh = Snap(g);
                    // A snap that moves the point more than 1 unit vertically or 1.5 horizontally
                    // marks the spot as off the navmesh.
                    if (Mathf.Abs(onMesh.y - g.y) > 1f || Flat(onMesh, g) > 1.5f)
                        continue; // unreachable off the navmesh
                    // Keep away from the rim when perch checks are on.
                    float edgeD = C.HighPerch.Value ? EdgeDist(onMesh) : 3f;
                    if (edgeD < 1.2f) continue;
                    // Rise counts most, capped at 6; distance costs; rim clearance helps up to
                    // 2.7. For example, rise 3, radius 5 and edge 3 give 4.5 - 1.5 + 1.35 = 4.35,
                    // while the same spot on the 9 ring gives 3.15. Only a positive score can win.
                    float score = Mathf.Min(rise, 6f) * 1.5f - radius * 0.3f + Mathf.Min(edgeD, 2.7f) * 0.5f;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = onMesh;
                    }
                }
            }
            if (best == Vector3.zero)
                return false;
            a.highGoal = best;
            // A chosen perch is held for 12 seconds unless the checks above drop it earlier.
            a.highUntil = now + 12f;
            if (C.Comms.Value && C.Chatter.Value && now >= a.nextShout && Random.value < 0.35f)
            {
                Say(a, Pick(s_high));
                a.nextShout = now + 5f;
            }
            SetNav(a, best, "high-ground", 0.9f);
            return true;
        }

        // Holds fire while the shot would be poor, for at most the configured patience.
        private bool BadShotMoment(Agent a, float now)
        {
            // Returns true while fire should be held. badShotSince marks when the current run of
            // poor moments began, and -1 means no run is open.
            if (!C.Accuracy.Value || a.target == null || a.data == null)
            { a.badShotSince = -1f; return false; }
            // A possessed unit is the player's to fire.
            if (a.api != null && a.api.IsPossessed)
            { a.badShotSince = -1f; return false; }
            bool blur = false;
            Agent tgt = a.target;
            Vector3 toT = tgt.pos - a.pos;
            float d = new Vector2(toT.x, toT.z).magnitude;
            Rigidbody hip = a.data.mainRig;
            // Past a short grace in a special posture, body motion does not count.
            bool granted = a.posture != PostureKind.Normal && now - a.postureSince > 0.8f;
            if (!granted && hip != null)
            {
                // A hip moving faster than 2.2 vertically or spinning faster than 4 marks the shot
                // as poor.
                if (Mathf.Abs(hip.velocity.y) > 2.2f || hip.angularVelocity.magnitude > 4f)
                    blur = true;
            }
            // Weak muscle control: no aiming.
            if (!granted && a.data.muscleControl < 0.75f)
                blur = true;
            if (!blur)
                {
                RangeWeapon rw = RangedWeapon(a.data) as RangeWeapon;
                // The muzzle transform comes from s_shootPos; with no weapon or delegate, the
                // aim-angle test is skipped.
                var mz = rw != null && s_shootPos != null ? s_shootPos(rw) : null;
                if (mz != null && d > 2.5f)
                {
                    Vector3 look = mz.forward; look.y = 0f;
                    Vector3 to = toT; to.y = 0f;
                    // At more than 2.5 units, a horizontal muzzle direction more than 22° off the
                    // target line counts as off target.
                    if (look.sqrMagnitude > 0.001f && Vector3.Angle(look, to) > 22f)
                        blur = true; // muzzle tracking is off
                }
            }
            // Target moving fast vertically.
            var th = tgt.data != null ? tgt.data.mainRig : null;
            // Past 6 units, a target moving vertically faster than 3, or any non-downed teammate
            // within 1.3 units of it, also counts as poor.
            if (!blur && th != null && Mathf.Abs(th.velocity.y) > 3f && d > 6f)
                blur = true;
            // Friendlies too close to the target.
            if (!blur && d > 6f)
                foreach (Agent b in m_team[a.team])
                    if (b != a && !b.downed && Flat(b.pos, tgt.pos) < 1.3f)
                    { blur = true; break; }
            if (!blur)
            { a.badShotSince = -1.0f; return false; }
            if (a.badShotSince < 0f)
                a.badShotSince = now;
            // The hold lasts ShotPatience seconds from the first poor moment and then lapses even
            // if conditions stay poor. For example, with patience 2 and a run starting at 10 s,
            // fire is held until 12 s, then taken until a good moment resets the run.
            return now - a.badShotSince < C.ShotPatience.Value;
        }

        // Holds fire for up to 3 s while terrain blocks the line to the target.
        private bool TerrainBlocksShot(Agent a, float now)
        {
            // Returns true while holding fire for terrain, and resets the timer whenever the shot
            // is judged open.
            if (!C.Accuracy.Value || m_mask == 0 || a.target == null)
            { a.blockedSince = -1f; return false; }
            // A clear precomputed arc means the shot can be taken.
            if (GetArc(a).ok)
            { a.blockedSince = -1f; return false; }
            Vector3 eye = a.pos + Vector3.up * 1.2f;
            Vector3 aimP = a.target.pos + Vector3.up * 0.5f;
            // Checks sight from 1.2 units above the shooter to 0.5 units above the target against
            // m_mask.
            if (!Physics.Linecast(eye, aimP, m_mask))
            { a.blockedSince = -1f; return false; }
            if (a.blockedSince < 0f) a.blockedSince = now;
            // After 3 seconds of blocked line the hold lapses and the shot is taken anyway.
            return now - a.blockedSince < 3f;
        }

        // ------------------------ unstick ladder

        private void Unstick(Agent a, float now)
        {
            // An escalating routine for agents that try to move but stay put. After 2.5 s it
            // steers an escape; after 4.5 s it steers a new one and adds a lift; after 6 s it
            // calls a teammate to pull; at 12 s it starts over. The time counts from usSince at
            // the anchor usPos.
            if (!C.Unstick.Value || a.data == null || a.downed || a.data.Dead
                || (a.api != null && a.api.IsPossessed))
            { a.usStage = 0; return; }
            // A stuck teammate asked us to pull them out: go to them and stand beside
            // them; the fixed-step push does the real pulling.
            if (a.usPull != null)
            {
                Agent b = a.usPull;
                // A pull ends on timeout, when the stuck agent is invalid or downed, or when its
                // stage drops below 3, which happens once it frees itself.
                if (now > a.usPullUntil || b.data == null || b.downed || b.data.Dead || b.usStage < 3)
                    a.usPull = null;
                else
                {
                    float d = Flat(a.pos, b.pos);
                    a.forceStop = false; a.steer = false;
                    a.ignoreInRange = true; // melee must still close in to touch
                    // Hold fire and cancel postures while pulling.
                    a.holdFire = true; a.postureForce = PostureKind.Normal;
                    // The helper paths to the stuck agent until within 1.6 units, then stops
                    // facing it so UnstickFixed can apply the pull.
                    if (d > 1.6f) { SetNav(a, b.pos, "pull-out"); return; }
                    a.hasNavDest = false;
                    SetSteer(a, b.pos - a.pos, 1f, "pull-out");
                    a.absSpeed = 0f; a.forceStop = true; // arrived: stop beside them
                    return;
                }
            }
            // "Moving" means we are trying to go somewhere: a path not yet reached,
            // or a strong steer.
            bool moving = a.absSpeed != 0f && !a.forceStop
                          && ((a.hasNavDest && Flat(a.navDest, a.pos) > 1.5f)
                              || (a.steer && a.steerWeight > 0.5f));
            // An escape in progress counts as movement.
            if (a.usStage >= 1 && now < a.usSteerUntil) moving = true;
            if (!a.ranged && a.data.inRange)
                moving = false; // melee at melee range: not really stuck
            // Idling or moving more than 0.6 units from the anchor resets the ladder and anchor.
            // usGood records the last spot reached while actually moving, which EscapeDir falls
            // back on.
            if (!moving || Flat(a.pos, a.usPos) > 0.6f)
            {
                if (a.usStage >= 3 && Flat(a.pos, a.usPos) > 0.6f
                    && a.usHelper != null && C.Comms.Value && Random.value < 0.6f)
                    Say(a, Pick(s_pullDone));
                // The helper is released only if it is still pulling this agent.
                if (a.usHelper != null && a.usHelper.usPull == a) a.usHelper.usPull = null;
                a.usHelper = null;
                a.usPos = a.pos; a.usSince = now; a.usStage = 0;
                if (moving)
                    a.usGood = a.pos;
                return;
            }
            float dt = now - a.usSince;
            if (a.usStage == 0 && dt > 2.5f)
            {
                a.usStage = 1;
                a.usDir = EscapeDir(a);
                a.usSteerUntil = now + 1.5f;
                if (C.Comms.Value && now >= a.nextShout && Random.value < 0.35f)
                { Say(a, Pick(s_stuck)); a.nextShout = now + 6f; }
            }
            if (a.usStage == 1 && dt > 4.5f)
            {
                a.usStage = 2;
                a.usDir = EscapeDir(a);
                a.usSteerUntil = now + 1.5f;
                // The lift itself is applied by UnstickFixed while usLiftUntil lasts.
                a.usLiftUntil = now + 0.7f; // the vertical kick goes in FixedUpdate
            }
            if (a.usStage == 2 && dt > 6f)
            {
                a.usStage = 3;
                // With no helper found, stage 3 still steers along the last usDir for up to 6
                // seconds.
                a.usHelper = FindPuller(a);
                if (a.usHelper != null)
                {
                    a.usHelper.usPull = a;
                    a.usHelper.usPullUntil = now + 7f;
                    if (C.Comms.Value)
                    {
                        Say(a.usHelper, Pick(s_pullGo));
                        a.usHelper.nextShout = now + 5f;
                    }
                }
                a.usSteerUntil = now + 6f; // fallback: head for the pull partner
            }
            // After 12 seconds at stage 3, the anchor is reset and the ladder starts again from
            // stage 0.
            if (a.usStage == 3 && dt > 12f)
            {
                if (a.usHelper != null && a.usHelper.usPull == a) a.usHelper.usPull = null;
                a.usHelper = null;
                a.usPos = a.pos; a.usSince = now; a.usStage = 0;
            }
            // The escape steer overrides stops and paths at full speed; at stage 3 with a helper
            // it aims at the helper's current position instead of usDir.
            if (now < a.usSteerUntil && a.usDir != Vector3.zero)
            {
                a.forceStop = false; a.hasNavDest = false;
                Vector3 dir = a.usDir;
                if (a.usStage == 3 && a.usHelper != null)
                    dir = a.usHelper.pos - a.pos;
                SetSteer(a, dir, 1f, "unstick");
                a.absSpeed = 1f;
            }
        }

        /// <summary>
        /// Tries the angles in s_unstickAngles around the path direction, or the facing, mirrored
        /// by a.side. It rejects any direction blocked within 1.5 units at 0.3 or 0.9 units of
        /// height, and any with a drop beyond EdgeDrop when ground was found.
        /// </summary>
        private Vector3 EscapeDir(Agent a)
        {
            Vector3 fwd = a.hasNavDest ? a.navDest - a.pos : a.fwd;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 org = a.pos + Vector3.up * 0.3f;
            float ground = GroundY(a.pos, 0.3f, 4f, out bool hit);
            int bias = a.side > 0 ? 1 : -1;
            foreach (float off in s_unstickAngles)
            {
                Vector3 d = Quaternion.AngleAxis(off * bias, Vector3.up) * fwd;
                if (Blocked(org, d, 1.5f) || Blocked(org + Vector3.up * 0.6f, d, 1.5f)) continue;
                if (hit && DropAhead(a, d, 1.2f, ground) > C.EdgeDrop.Value) continue;
                return d;
            }
            // When every angle fails, it heads back toward usGood through Flatten, or straight
            // back along -fwd when usGood is zero.
            return a.usGood != Vector3.zero ? Flatten(a.usGood - a.pos, -fwd).normalized : -fwd;
        }

        /// <summary>
        /// Picks the nearest eligible teammate within 14 units. It skips anyone already pulling,
        /// stuck at stage 2 or above, possessed, fighting in melee range, firing with a target
        /// within 25 units, or busy in drag, evac or revive mode.
        /// </summary>
        private Agent FindPuller(Agent a)
        {
            Agent best = null;
            float bestD = 14f;
            foreach (Agent b in m_team[a.team])
            {
                if (b == a || b.downed || b.data == null || b.data.Dead || b.usPull != null || b.usStage >= 2)
                    continue;
                if (b.api != null && b.api.IsPossessed)
                    continue;
                if (!b.ranged && b.data.inRange)
                    continue; // fighting at melee range
                if (b.ranged && b.data.inRange && b.data.CanSeeTarget && b.nearestEnemyDist < 25f)
                    continue; // standing fire with a target, not loitering
                // Busy with a casualty.
                if (b.mode == "drag" || b.mode == "evac" || b.mode == "revive")
                    continue;
                float d = Flat(b.pos, a.pos);
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        // Fixed-step push for stuck agents: a lift along the escape direction, or a
        // pull toward the helper once they stand close.
        private void UnstickFixed()
        {
            // Applies forces to agents at stage 2 or above, reading what Unstick set on the normal
            // tick.
            if (!C.Unstick.Value)
                return;
            float now = Time.time;
            foreach (Agent a in m_agents)
            {
                if (a.usStage < 2 || a.data == null || a.downed || a.data.Dead || a.data.hip == null)
                    continue;
                Rigidbody hip = a.data.hip;
                Vector3 pull = Vector3.zero;
                float up = 0f;
                // During the 0.7 s lift window, the push goes along usDir with an upward 22.
                if (now < a.usLiftUntil)
                { pull = a.usDir; up = 22f; }
                Agent h = a.usHelper;
                // Once the helper stands within 2.2 units and is still assigned, the push turns
                // toward the helper with at least 14 upward. The helper gets 6 along the direction
                // from the stuck agent to itself.
                if (a.usStage == 3 && h != null && h.usPull == a && h.data != null
                    && !h.data.Dead && Flat(h.pos, a.pos) < 2.2f)
                {
                    pull = h.pos - a.pos;
                    up = Mathf.Max(up, 14f);
                    if (h.data.hip != null)
                        h.data.hip.AddForce(Flatten(h.pos - a.pos, Vector3.zero).normalized * 6f, ForceMode.Acceleration);
                }
                if (pull == Vector3.zero)
                    continue;
                pull.y = 0f;
                float mag = pull.magnitude;
                if (mag < 0.05f) continue;
                pull /= mag;
                // The fall timer is kept at no less than 0.5 s while the push runs.
                a.data.cantFallForSeconds = Mathf.Max(a.data.cantFallForSeconds, 0.5f);
                // The push is scaled by muscle control, floored at 0.3. For example, muscle
                // control 0.5 during the lift gives 9 horizontal and 11 upward.
                hip.AddForce((pull * 18f + Vector3.up * up) * Mathf.Max(0.3f, a.data.muscleControl), ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Rates a weapon as damage per second of cooldown, with the cooldown floored at 0.15, and
        /// caches the result per weapon.
        /// </summary>
        private float WeaponPower(Weapon w)
        {
            if (w == null) return 0f;
            if (m_power.TryGetValue(w, out float p)) return p;
            p = 0f;
            try
            {
                float cd = Mathf.Max(0.15f, w.internalCooldown);
                if (w is RangeWeapon rw)
                {
                    // For ranged weapons, the best ProjectileHit damage plus all Explosion damage
                    // is multiplied by numberOfObjects (at least 1). For example, 40 + 20 with 3
                    // objects and a 1.5 cooldown gives 120.
                    GameObject proj = s_objToSpawn != null ? s_objToSpawn(rw) : null;
                    float dmg = 0f;
                    if (proj != null)
                    {
                        foreach (ProjectileHit h in proj.GetComponentsInChildren<ProjectileHit>(true))
                            dmg = Mathf.Max(dmg, h.damage);
                        foreach (Explosion ex in proj.GetComponentsInChildren<Explosion>(true))
                            dmg += ex.damage;
                    }
                    p = dmg * Mathf.Max(1, rw.numberOfObjects) / cd;
                }
                else
                {
                    float dmg = 0f;
                    foreach (CollisionWeapon cw in w.GetComponentsInChildren<CollisionWeapon>(true))
                        dmg = Mathf.Max(dmg, cw.damage);
                    p = dmg / cd; // melee: best hit damage per second
                }
            }
            catch { p = 0f; }
            // The cache is emptied once it passes 1000 entries, before the new value is stored.
            if (m_power.Count > 1000) m_power.Clear();
            m_power[w] = p;
            return p;
        }

        // Walk to a dropped weapon that beats the one carried and swap.
        private bool UpgradeWeapon(Agent a, float now)
        {
            // Returns true while walking to or picking up a better dropped weapon. Each gate that
            // fails clears the pending choice.
            if (!C.PickupWeapons.Value || !C.WeaponUpgrade.Value)
            { a.wantUpgrade = null; return false; }
            if (!a.hasOrigWeapon || a.unit == null || Disarmed(a))
            { a.wantUpgrade = null; return false; }
            // Not while the player controls the unit.
            if (a.api != null && a.api.IsPossessed)
            { a.wantUpgrade = null; return false; }
            // Only when there is slack: no orders, no group, no rescue, nobody near.
            if (a.pOrder != PlayerOrder.None || a.sqGroup != 0 || a.rescueTarget != null
                || a.data.inRange || a.nearestEnemyDist < 7f)
            { a.wantUpgrade = null; return false; }
            Holdable hold = a.wantUpgrade;
            // The chosen weapon is dropped once it is held again or leaves Patches.Dropped.
            if (hold == null || hold.held || !Patches.Dropped.Contains(hold))
            {
                a.wantUpgrade = null;
                // nextUpgradeCheck at zero or below means no check has been scheduled, so the
                // first call only sets a delay of 60 to 360 seconds.
                if (a.nextUpgradeCheck <= 0f) { a.nextUpgradeCheck = now + Random.Range(60f, 360f); return false; } // first check is spread out
                if (now < a.nextUpgradeCheck) return false;              // checks are minutes apart
                a.nextUpgradeCheck = now + Random.Range(60f, 360f);
                hold = FindUpgrade(a);
                if (hold == null) return false;
                a.wantUpgrade = hold;
                // The agent commits for 8 seconds to reach the weapon before giving up.
                a.upgradeUntil = now + 8f;
                if (C.Comms.Value && now >= a.nextShout)
                { Say(a, Pick(s_upgrade)); a.nextShout = now + 4f; }
            }
            if (now > a.upgradeUntil) { a.wantUpgrade = null; return false; }
            Vector3 at = hold.rig != null ? hold.rig.position : hold.transform.position;
            // The agent walks until within 1.3 units horizontally and 2.2 vertically, then equips
            // the weapon.
            if (Flat(a.pos, at) > 1.3f || Mathf.Abs(a.pos.y - at.y) > 2.2f)
            { GoTo(a, Snap(at), "get-better-weapon"); return true; }
            a.wantUpgrade = null;
            Equip(a, hold, true);
            return true;
        }
    }
}
