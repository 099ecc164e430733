using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // ---- cover ----
        private void DeliverCoverMe(Msg m, float now)
        {
            var who = m.sender; var subject = m.subject;
            if (who == null || subject == null) return;
            int taken = 0;
            foreach (var r in m_team[m.team])
            {
                // At most two teammates answer one call.
                if (taken >= 2) break;
                if (r == who || !r.active || r.downed || r.ranged == false) continue;
                if (r.mode != null && s_moveModes.Contains(r.mode)) continue;   // dashing somewhere specific — don't break stride
                if (r.rescueTarget != null) continue;                            // don't abandon a teammate mid-rescue
                if (now < r.overwatchUntil) continue;                            // already covering someone
                if (!Perceives(r, m, Flat(r.pos, m.pos))) continue;              // they can't actually hear the call
                if (Flat(r.pos, subject.pos) > r.attackRange * 1.1f) continue;   // can't even reach the lane
                var w = RangedWeapon(r.data);
                // Skip if more than 1.5 s of weapon cooldown remains.
                if (w != null && w.IsOnCooldown() && (w.internalCooldown - w.internalCounter) > 1.5f) continue;
                // Discipline and loyalty decide whether they take the call; the same squad helps,
                // and already shooting at someone else costs extra.
                float w2 = 0.45f * r.discipline + 0.45f * r.loyalty
                         + (r.squad == who.squad ? 0.2f : 0f);
                if (r.data.inRange && r.data.CanSeeTarget && r.target != subject)
                    w2 -= 0.25f;
                // The call is taken when w2 ≥ random × 0.8, so the chance is about w2 / 0.8: 0.65
                // is taken about 81% of the time, and 0.8 or more is always taken.
                if (w2 < UnityEngine.Random.value * 0.8f) continue;
                r.overwatchFor = who; r.overwatchThreat = subject; r.overwatchUntil = now + 4f;
                r.focusTarget = subject; r.focusUntil = now + 4f; r.nextRetarget = 0f;
                // Only the first taker answers aloud.
                if (taken == 0) { Say(r, Pick(s_coverYes)); r.nextShout = now + 2.5f; }
                taken++;
            }
            if (taken > 0) who.coverAcked = true;
            else
            {
                // Nobody came, so clearing the wait lets the caller act on their own.
                who.coverWaitUntil = 0f;
                if (UnityEngine.Random.value < 0.35f) SayLater(who, Pick(s_coverNone), 0.6f);
            }
        }

        // The overwatch itself: stand and focus the threat. Broken off when the covered mate or
        // the threat is gone or down, or a melee threat gets close.
        private bool Overwatch(Agent a, float now)
        {
            if (now >= a.overwatchUntil) return false;
            var who = a.overwatchFor; var thr = a.overwatchThreat;
            // A mate or threat not refreshed on this tick is treated as gone.
            if (who == null || who.seen != m_tick || who.downed || thr == null || thr.seen != m_tick
                || (a.meleeThreatClose && a.nearestEnemyDist < 4f))             // fighting for their own life now
            { a.overwatchUntil = 0f; return false; }
            a.focusTarget = thr;
            a.forceStop = true; a.absSpeed = 0f;
            a.mode = "covering";
            if (!a.data.inRange || !a.data.CanSeeTarget)                         // no shot yet: face the threat
            {
                Vector3 d = thr.pos - a.pos; d.y = 0f;
                if (d.sqrMagnitude > 0.001f) SetSteer(a, d.normalized, 1f, "covering");
            }
            return true;
        }

        // ---- close-quarters breach ----
        private void CqbSay(Agent a, string[] pool, float now, float chance = 1f)
        {
            // With chance 1 the roll always passes. Each line blocks that agent's shouts for 4 s.
            if (!C.Comms.Value || now < a.nextShout || UnityEngine.Random.value > chance) return;
            Say(a, Pick(pool));
            a.nextShout = now + 4f;
        }

        // Distance to the nearest wall along a direction, or max.
        private float CqbRay(Vector3 o, Vector3 d, float max)
        {
            RaycastHit h;
            return Physics.Raycast(o, d, out h, max, m_mask) ? h.distance : max;
        }

        private static bool CqbSkipMode(string m)
        {
            return NoDangerMode(m)
                || m == "fight" || m == "in-cover" || m == "reload-cover" || m == "to-cover"
                || m == "wait-peek" || m == "rearguard" || m == "bait-go" || m == "bait-back" || m == "bait-show"
                || m == "to-lookout" || m == "clear-line" || m == "regroup-hold"
                || m == "siege" || m == "siege-go";
        }

        private void CqbPost(Agent a, float now)
        {
            if (!C.Cqb.Value || m_mask == 0 || a.data == null) return;
            if (a.api != null && a.api.IsPossessed) return;                       // player drives, bots only call it
            // Clearing the phase cancels any entry in progress.
            if (a.pOrder != Order.None) { a.cqbPhase = 0; a.cqbRearUntil = 0f; return; }   // following an order: no breaching
            // This runs before the mode and fight-stop checks, so an entry overrides them.
            if (C.CqbEntry.Value && CqbEntry(a, now)) return;                     // an entry in progress owns this frame
            if (C.CqbRear.Value && now < a.cqbRearUntil)                          // holding our line facing back
            {
                if (a.nearestEnemyDist < 5f || a.meleeAttackersClose > 0) a.cqbRearUntil = 0f;
                else { a.forceStop = true; SetSteer(a, a.cqbRearDir, 1f, "cqb-rear"); a.absSpeed = 0f; return; }
            }
            // forceStop set earlier this frame means another behaviour already owns the agent.
            if (a.forceStop || CqbSkipMode(a.mode)) return;                       // fight-stop and the other modes own this frame
            if (C.CqbNoCrowd.Value && CqbNoCrowd(a, now)) return;                 // someone ahead is busy: fall in behind
            if (!a.ignoreInRange && a.data.inRange) return;

            // Heading: the steer if one is used, else the velocity, else the nav destination.
            Rigidbody rg = a.data.mainRig;
            Vector3 vel = rg != null ? rg.velocity : Vector3.zero; vel.y = 0f;
            Vector3 dir;
            // The steer is preferred, then real motion (faster than about 0.9 m/s), then the nav
            // goal.
            if (a.steer && a.absSpeed != 0f) dir = a.steerDir;
            else if (vel.sqrMagnitude > 0.8f) dir = vel;
            else if (a.hasNavDest) dir = a.navDest - a.pos;
            else return;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) return;
            dir.Normalize();

            CqbSense(a, dir, now);

            if (!a.cqbTight) { a.cqbStackSince = -1f; return; }                   // roomy: no door business, no rear watch, no peel

            if (a.cqbOpen == 1)                                                   // doorway: stack, pick who's through, go
            {
                bool threat = CqbThreat(a, a.cqbExit, a.cqbDir, 35f);
                if (threat)
                {
                    if (C.CqbStack.Value && CqbStack(a, now)) return;
                    // Entry starts only within 3.1 m of the opening and never during the 6 s
                    // cooldown after the last one.
                    if (C.CqbEntry.Value && now >= a.cqbNextEntry && a.cqbOpenDist <= 3.1f)
                    { CqbStartEntry(a, now); CqbEntry(a, now); return; }
                }
                else a.cqbStackSince = -1f;                                       // not yet: keep moving, just watch behind
            }
            else if (a.cqbOpen >= 2 && C.CqbPie.Value)                            // cut a corner: never stand in the middle of it
            {
                if (a.nearestEnemyDist < 30f || CqbThreat(a, a.pos, a.cqbDir, 40f))
                { CqbSlice(a, now); return; }
            }
            if (C.CqbRear.Value) CqbRearCheck(a, now);
        }

        // Every 0.4s: a cheap look at the space around him. He is in a tight space when both walls are
        // close; he is at an opening when a side opens up wide a few metres ahead.
        private void CqbSense(Agent a, Vector3 dir, float now)
        {
            if (now < a.cqbNext) return;
            // The random jitter of up to 0.15 s spreads agents' raycasts over frames.
            a.cqbNext = now + 0.4f + UnityEngine.Random.value * 0.15f;
            a.cqbSenseAt = now;
            a.cqbDir = dir;
            a.cqbOpen = 0;
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            Vector3 o = a.pos + Vector3.up * 0.4f;
            // fwd is the distance to the right wall and bwd to the left one. A miss returns the 7
            // m cap, so a reading of 7 means no wall. For example, 1.2 + 1.3 gives a width of 2.5.
            float fwd = CqbRay(o, right, 7f), bwd = CqbRay(o, -right, 7f);
            a.cqbWidth = fwd + bwd;
            a.cqbTight = (fwd < 7f) && (bwd < 7f) && a.cqbWidth <= C.CqbWidth.Value;
            if (!a.cqbTight) return;

            foreach (float f in s_cqbAhead)
            {
                // A wall straight ahead ends the whole scan, so farther probes are never tried and
                // cqbOpen stays 0.
                if (CqbRay(o, dir, f + 0.5f) < f + 0.5f) return;      // wall straight ahead: the room is going round a corner
                Vector3 at = o + dir * f;
                float r = CqbRay(at, right, 7f), l = CqbRay(at, -right, 7f);
                // The side has to open more than 2.5 m past the local wall. With fwd 1.2, r must
                // exceed 3.7.
                bool R = r > fwd + 2.5f, L = l > bwd + 2.5f;           // our side is wide open, not just a bit longer
                if (R || L)
                {
                    a.cqbExit = a.pos + dir * f;      // where the opening is, not the doorstep
                    a.cqbExitR = r; a.cqbExitL = l; a.cqbOpenDist = f;
                    // The opening is coded 1 when both sides open, 2 when only the left (-right)
                    // side opens, and 3 when only the right side opens.
                    a.cqbOpen = (R && L) ? 1 : L ? 2 : 3;
                    return;
                }
            }
        }

        // Is a known enemy within range of `from`, roughly along `dir` (or right on top of it)?
        private bool CqbThreat(Agent a, Vector3 from, Vector3 dir, float range)
        {
            foreach (var r in m_team[1 - a.team])
            {
                Sighting sg;
                if (r.downed || !Intel(a, r, 20f, out sg)) continue;
                Vector3 to = sg.pos - from; to.y = 0f;
                float d = to.magnitude;
                if (d > range) continue;
                // A dot product above 0.2 means within about 78° of dir. Anything closer than 1 m
                // counts from any direction, which also avoids dividing by a near-zero distance.
                if (d < 1f || Vector3.Dot(to / d, dir) > 0.2f) return true;
            }
            return false;
        }

        // Stack at a doorway while mates behind us catch up. Nobody stacks where a mate is
        // already entering, or when someone is already right beside us; after 3.5s we go anyway.
        private bool CqbStack(Agent a, float now)
        {
            if (now < a.cqbNextEntry) return false;
            foreach (var r in m_team[a.team])
                if (r != a && r.cqbPhase > 0 && Flat(r.cqbExit, a.cqbExit) < 5f) { a.cqbStackSince = -1f; return false; }

            int dirs = 0, total = 0;
            foreach (var r in m_team[a.team])
            {
                if (r == a || r.downed || !r.active) continue;
                float d = Flat(r.pos, a.pos);
                if (d < 3.5f) { dirs++; continue; }                  // already in the doorway with us
                if (d >= 16f || Vector3.Dot(r.pos - a.pos, a.cqbDir) >= 0f) continue;   // not someone waiting behind us
                total++;
            }
            // Stack only when nobody stands beside us and at least one mate is behind within 16 m.
            if (dirs > 0 || total == 0) { a.cqbStackSince = -1f; return false; }

            if (a.cqbStackSince < 0f) { a.cqbStackSince = now; CqbSay(a, s_cqbStack, now, 0.7f); }
            // After 3.5 s this returns false, so CqbPost falls through to the entry check. The
            // timer is only reset by another entry or a reset path.
            if (now - a.cqbStackSince > 3.5f) return false;          // they aren't coming: go

            a.forceStop = true; SetSteer(a, a.cqbDir, 1f, "cqb-stack"); a.absSpeed = 0f;
            if (a.ranged) a.postureForce = 1;
            return true;
        }

        // Pick the lane for this entry and commit to it: the opposite of a mate who just entered
        // the same opening, else the wider side, else our own side.
        private void CqbStartEntry(Agent a, float now)
        {
            Vector3 right = Vector3.Cross(Vector3.up, a.cqbDir);
            int side = 0;
            foreach (var r in m_team[a.team])
            {
                // A mate who entered within 4 m of our opening in the last 5 s decides our side:
                // we take theirs reversed.
                if (r == a || now - r.cqbEntryAt >= 5f || Flat(r.cqbExit, a.cqbExit) >= 4f) continue;
                side = -r.cqbSide; break;
            }
            // The wider side wins only when it is more than 2 m wider. For example, R 5 against L
            // 2.5 gives the right side.
            if (side == 0) side = Mathf.Abs(a.cqbExitR - a.cqbExitL) > 2f ? (a.cqbExitR > a.cqbExitL ? 1 : -1) : a.side;

            // The lateral offset is the side width less 1 m, clamped to 1–3.5. R = 5 gives 3.5, R
            // = 1.5 gives 1.
            float far = Mathf.Clamp((side > 0 ? a.cqbExitR : a.cqbExitL) - 1f, 1f, 3.5f);
            a.cqbGoal = Snap(a.cqbExit + a.cqbDir * 2f + right * side * far);
            a.cqbSide = side; a.cqbEntryAt = now;
            // There are 3.5 s to reach the goal. If that runs out, the entry ends and the 6 s
            // cooldown starts.
            a.cqbPhase = 1; a.cqbUntil = now + 3.5f; a.cqbClearSaid = false; a.cqbStackSince = -1f;
            if (C.Comms.Value && now >= a.nextShout)
            { Say(a, Pick(s_cqbGo) + " " + Pick(side > 0 ? s_cqbRight : s_cqbLeft)); a.nextShout = now + 4f; }
        }
        private void CqbEndEntry(Agent a, float now) { a.cqbPhase = 0; a.cqbNextEntry = now + 6f; }

        private bool CqbEntry(Agent a, float now)
        {
            if (a.cqbPhase == 0) return false;
            if (a.downed || a.meleeAttackersClose > 0 || (!a.ranged && a.data.inRange) || now > a.cqbUntil)
                { CqbEndEntry(a, now); return false; }

            if (a.cqbPhase == 1)
            {
                if (Flat(a.pos, a.cqbGoal) > 0.9f)
                {
                    SetNav(a, a.cqbGoal, "cqb-entry", 1.25f);
                    // ignoreInRange keeps the in-range return in CqbPost from stopping the rush.
                    // The rush is renewed each frame.
                    a.ignoreInRange = true; a.boundRush = true; a.boundUntil = now + 0.6f;
                    return true;
                }
                a.cqbPhase = 2; a.cqbUntil = now + 1.4f;
            }

            if (a.ranged && a.data.inRange && a.data.CanSeeTarget) { if (!a.cqbClearSaid) { a.cqbClearSaid = true; CqbSay(a, s_cqbContact, now, 0.8f); } CqbEndEntry(a, now); return false; }   // has a shot: the fight takes over
            Vector3 right = Vector3.Cross(Vector3.up, a.cqbDir);
            // A lane on the right faces forward-left and a lane on the left faces forward-right.
            Vector3 peek = a.cqbDir - right * a.cqbSide * 0.7f;                   // face into the room, across from his lane
            a.forceStop = true; SetSteer(a, peek.normalized, 1f, "cqb-corner"); a.absSpeed = 0f;
            // The clear-or-contact call comes once, in the last 0.5 s of the 1.4 s hold.
            if (!a.cqbClearSaid && now > a.cqbUntil - 0.5f)
            {
                a.cqbClearSaid = true;
                bool live = false;
                foreach (var r in m_team[1 - a.team])
                {
                    Sighting sg;
                    if (!r.downed && Flat(r.pos, a.pos) < 18f && IntelLive(a, r, out sg)) { live = true; break; }
                }
                CqbSay(a, live ? s_cqbContact : s_cqbClear, now, live ? 0.9f : 0.6f);
            }
            return true;
        }

        // Slice the pie: bend the steer toward the open side and slow down.
        private void CqbSlice(Agent a, float now)
        {
            Vector3 right = Vector3.Cross(Vector3.up, a.cqbDir);
            // Code 2 (left opening) bends toward +right and code 3 bends toward -right.
            float side = a.cqbOpen == 2 ? 1f : -1f;                              // cut toward the open side
            if (a.steer && !a.hasNavDest) a.steerDir = Flatten(a.steerDir + right * side * 0.8f, a.steerDir);
            if (a.absSpeed < 0f) a.speedMul = Mathf.Min(a.speedMul, 0.6f);
            else if (a.absSpeed > 0f) a.absSpeed = Mathf.Min(a.absSpeed, 0.6f);
            if (a.mode == "") a.mode = "cqb-pie";
            if (now >= a.cqbPieNext) { a.cqbPieNext = now + 12f; CqbSay(a, s_cqbPie, now, 0.35f); }
        }

        // No crowding: a melee fighter in a narrow space waits behind a busy melee mate on his
        // line instead of pushing past, for up to 8 seconds.
        private bool CqbNoCrowd(Agent a, float now)
        {
            if (a.ranged || a.meleeAttackersClose > 0) { a.cqbWaitFor = null; return false; }
            var prev = a.cqbWaitFor;
            if (prev != null && prev.downed)                                     // the one ahead went down: charge in
            { a.cqbWaitFor = null; a.chargeUntil = now + 3f; CqbSay(a, s_cqbSwap, now, 0.8f); return false; }
            // Sense data older than 3 s is treated as stale. Waiting needs a width of no more than
            // 3.5 m and no more than the configured width.
            if (!a.cqbTight || now - a.cqbSenseAt >= 3f || a.cqbWidth > Mathf.Min(3.5f, C.CqbWidth.Value) || a.data.inRange)
            { a.cqbWaitFor = null; return false; }

            Vector3 fwd = a.target != null ? Flatten(a.target.pos - a.pos, a.cqbDir) : a.cqbDir;
            Agent it = null;
            foreach (var r in m_team[a.team])
            {
                if (r == a || r.downed || r.ranged) continue;                    // a gunman is support, not a jam
                Vector3 dv = r.pos - a.pos; dv.y = 0f;
                float along = Vector3.Dot(dv, fwd);
                if (along < 0.3f || along > 3.2f) continue;                      // just ahead of us
                if ((dv - fwd * along).magnitude > 1.1f) continue;               // sitting on our line, not in a second one
                // Only a busy melee mate blocks us, and the first one found wins.
                if ((r.data != null && r.data.inRange) || r.meleeAttackersClose > 0) { it = r; break; }
            }
            if (it == null) { a.cqbWaitFor = null; return false; }               // nobody in the way: go
            // The wait timer restarts only when the blocker changes.
            if (prev != it) { a.cqbWaitFor = it; a.cqbWaitSince = now; CqbSay(a, s_cqbWait, now, 0.35f); }
            // After 8 s the same blocker is ignored. cqbWaitFor stays set, so the timer does not
            // restart.
            if (now - a.cqbWaitSince > 8f) return false;                         // gave up waiting

            a.forceStop = true; SetSteer(a, fwd, 1f, "cqb-wait"); a.absSpeed = 0f;   // facing their way
            return true;
        }

        // Rear check: when we lead a line of at least two mates behind us, turn to watch the rear
        // for a moment, longer if a threat is known back there.
        private void CqbRearCheck(Agent a, float now)
        {
            if (now < a.cqbRearNext || a.nearestEnemyDist < 12f) return;
            // The next check is scheduled even when this one finds no line.
            a.cqbRearNext = now + UnityEngine.Random.Range(7f, 12f);
            int n = 0;
            foreach (var r in m_team[a.team])
            {
                if (r == a || r.downed || Flat(r.pos, a.pos) > 10f) continue;
                // Every mate within 10 m must be more than 0.5 m ahead along cqbDir. A single one
                // level with us or behind cancels the check, so it only runs when this agent is at
                // the back of the line.
                if (Vector3.Dot(r.pos - a.pos, a.cqbDir) <= 0.5f) return;       // wide formation, not a line
                n++;
            }
            if (n < 2) return;

            a.cqbRearDir = -a.cqbDir;
            bool hot = CqbThreat(a, a.pos, a.cqbRearDir, 25f);
            // The rear watch lasts 3 s when an enemy is known within 25 m behind, otherwise 1.3 s.
            a.cqbRearUntil = now + (hot ? 3f : 1.3f);
            CqbSay(a, hot ? s_cqbRearContact : s_cqbRearClear, now, hot ? 0.9f : 0.4f);
            a.forceStop = true; SetSteer(a, a.cqbRearDir, 1f, "cqb-rear"); a.absSpeed = 0f;
        }

        // ---- crowd ----
        private void Crowd(Agent a, float now)
        {
            if (!C.NoCrowding.Value || a.data == null || a.downed || (a.api != null && a.api.IsPossessed)) return;
            if (!a.ranged && a.data.inRange) return;                                              // fighting already
            if (a.ranged && a.data.inRange && a.data.CanSeeTarget && a.forceStop)
                return;                                                                            // already in fight-stop
            if (a.pOrder != Order.None || now < a.holdOrderUntil || a.siege != null) return;       // obeying orders — space is theirs to keep
            string m0 = a.mode;
            if (m0 == "drag" || m0 == "evac" || m0 == "revive" || m0 == "dodge"
                || m0 == "edge-back" || m0 == "fire-perch" || m0 == "roof-peek")
                return;                                                                            // their own stride owns this frame

            Vector3 repel = Vector3.zero;
            int crowders = 0;
            bool sameDest = false;
            var mates = m_team[a.team];
            for (int i = 0; i < mates.Count; i++)
            {
                var r = mates[i];
                if (r == a || r.downed || r.data == null || r.data.Dead) continue;
                Vector3 dv = a.pos - r.pos; dv.y = 0f;
                float d = dv.magnitude;
                // Mates beyond 3 m are ignored, for the shared-destination test too.
                if (d > 3f) continue;
                bool close = d < 1.1f;
                if (close)
                {
                    crowders++;
                    // Push strength grows as the gap shrinks, so d = 0.5 pushes 0.6. Units
                    // standing on the same spot get a random direction, whose height is dropped
                    // later.
                    repel += (d > 0.01f ? dv / d : UnityEngine.Random.insideUnitSphere) * (1.1f - d);
                }
                if (a.hasNavDest && r.hasNavDest && Flat(a.navDest, r.navDest) < 1.5f) sameDest = true;
            }
            if (a.hasNavDest && sameDest && Flat(a.navDest, a.pos) > 2f)
            {
                // Masking keeps h non-negative, so the angle and ring index are non-negative too.
                int h = a.unit != null ? a.unit.GetInstanceID() & 0x7fffffff : 0;
                float ang = (h * 137.5f) % 360f;
                // Each unit gets its own slot around the shared goal. For h = 5: angle 687.5 % 360
                // = 327.5°, radius 1.3 + 2 * 0.6 = 2.5 m. The radius is always 1.3, 1.9 or 2.5.
                float rad = 1.3f + (h % 3) * 0.6f;
                Vector3 t = a.navDest + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * rad;
                a.navDest = Snap(t);
            }
            // The agent only moves when at least two mates are inside 1.1 m or the push is longer
            // than 0.5.
            if (crowders < 2 && repel.sqrMagnitude <= 0.25f) return;
            Rigidbody rb = a.data.mainRig;
            Vector3 vel = rb != null ? rb.velocity : Vector3.zero; vel.y = 0f;
            // An agent already moving faster than 1 m/s is left alone.
            if ((a.hasNavDest || a.steer) && a.absSpeed != 0f && vel.sqrMagnitude > 1f) return;
            repel.y = 0f;
            if (repel.sqrMagnitude < 0.0001f) return;
            if (a.posture != 0) return;
            a.forceStop = false;
            a.hasNavDest = false;
            SetSteer(a, repel, 0.8f, a.mode == "" ? "make-room" : a.mode);
            a.absSpeed = 0.45f;
        }

        // ---- burning ----

        // A name that says fire.
        private static bool FireName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            n = n.ToLowerInvariant();                 // names arrive in whatever case
            return n.Contains("fire") || n.Contains("burn") || n.Contains("flame") || n.Contains("ignite");
        }

        // Fire by its colours: orange-yellow, saturated and bright.
        private static bool FlameColor(Color c)
        { float h, s, v; Color.RGBToHSV(c, out h, out s, out v); return h >= 0.025f && h <= 0.17f && s >= 0.45f && v >= 0.5f; }

        private static bool FlameColor(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return FlameColor(g.color);
                case ParticleSystemGradientMode.TwoColors: return FlameColor(g.colorMin) || FlameColor(g.colorMax);
                case ParticleSystemGradientMode.Gradient: case ParticleSystemGradientMode.RandomColor:
                    // A missing gradient ends the loop with no match.
                    for (int i = 0; g.gradient != null && i < g.gradient.colorKeys.Length; i++) if (FlameColor(g.gradient.colorKeys[i].color)) return true;
                    return false;
                case ParticleSystemGradientMode.TwoGradients:
                    if (g.gradientMin != null) for (int i = 0; i < g.gradientMin.colorKeys.Length; i++) if (FlameColor(g.gradientMin.colorKeys[i].color)) return true;
                    if (g.gradientMax != null) for (int i = 0; i < g.gradientMax.colorKeys.Length; i++) if (FlameColor(g.gradientMax.colorKeys[i].color)) return true;
                    return false;
                default: return false;
            }
        }

        private static bool IsFireEffect(UnitEffectBase fx)
        {
            if (fx == null) return false;
            int key = fx.GetInstanceID();
            bool cached;
            // Negative results are cached as well. An effect whose check threw is remembered as
            // not fire.
            if (s_fireFx.TryGetValue(key, out cached)) return cached;
            bool fire = false;
            try
            {
                var dot = fx as DamageOverTimeEffect;
                if (FireName(fx.gameObject.name) || (dot != null && dot.color != null && FireName(dot.color.colorName))) fire = true;
                else if (dot != null)
                {
                    // Inactive children are included, since the effect is often a prefab.
                    s_ps.Clear(); fx.GetComponentsInChildren(true, s_ps);
                    for (int i = 0; i < s_ps.Count; i++)
                    {
                        var ps = s_ps[i]; if (ps == null) continue;
                        if (FlameColor(ps.main.startColor)) { fire = true; break; }
                        var col = ps.colorOverLifetime;
                        if (col.enabled && FlameColor(col.color)) { fire = true; break; }
                    }
                    if (!fire)
                    {
                        s_lights.Clear(); fx.GetComponentsInChildren(true, s_lights);
                        for (int i = 0; i < s_lights.Count; i++) { var l = s_lights[i]; if (l != null && FlameColor(l.color)) { fire = true; break; } }
                    }
                    // last resort: a very dark damage colour on an effect that has particles
                    if (!fire && dot.color != null && s_ps.Count > 0)
                    { float ch, cs, cv; Color.RGBToHSV(dot.color.color, out ch, out cs, out cv); if (cv < 0.2f) fire = true; }
                }
            }
            catch { }
            // Past 2000 entries the whole cache is dropped, not trimmed.
            if (s_fireFx.Count > 2000) s_fireFx.Clear();
            s_fireFx[key] = fire;
            return fire;
        }

        // Does this object (or what it spawns, a few levels deep) put a fire effect on its target?
        // selfFx decides whether effects mounted on the object itself count.
        private static bool CarriesFire(GameObject go, int depth, HashSet<GameObject> seen, bool selfFx = true)
        {
            // seen is shared across every call of one search, so each object is scanned once and
            // cycles end. A depth above 3 stops the descent.
            if (go == null || depth > 3 || !seen.Add(go)) return false;
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                var fx = c as UnitEffectBase;
                // Effect components are never tested as hit or spawn components. Recursive calls
                // use the default selfFx, so effects mounted on spawned objects always count.
                if (fx != null) { if (selfFx && IsFireEffect(fx)) return true; continue; }
                {
                    var h = c as ProjectileHitAddEffect;
                    if (h != null && h.EffectPrefab != null && IsFireEffect(h.EffectPrefab)) return true;
                    var h2 = c as ProjectileHitAddEffectWithSize;
                    if (h2 != null && h2.EffectPrefab != null && IsFireEffect(h2.EffectPrefab)) return true;
                    var h3 = c as AddObjectEffect;
                    if (h3 != null && h3.EffectPrefab != null && IsFireEffect(h3.EffectPrefab)) return true;
                    var h4 = c as ExplosionAddEffect;
                    if (h4 != null && h4.EffectPrefab != null && IsFireEffect(h4.EffectPrefab)) return true;
                    var s = c as ProjectileHitSpawn;
                    if (s != null && s.objectToSpawn != null && CarriesFire(s.objectToSpawn.objectToSpawn, depth + 1, seen)) return true;
                    var s2 = c as ExplosionSpawnObject;
                    if (s2 != null && CarriesFire(s2.objectToSpawnAsChild, depth + 1, seen)) return true;
                    var s3 = c as SpawnObject;
                    if (s3 != null && CarriesFire(s3.objectToSpawn, depth + 1, seen)) return true;
                }
            }
            return false;
        }


        // Only an active fire damage-over-time effect that isn't done yet counts.
        private static bool OnFire(Agent a)
        {
            if (a.unit == null) return false;
            s_fx.Clear();
            // Only active components are searched here.
            a.unit.GetComponentsInChildren(false, s_fx);
            for (int i = 0; i < s_fx.Count; i++)
            {
                var fx = s_fx[i];
                if (fx == null || !(fx is DamageOverTimeEffect) || !IsFireEffect(fx)) continue;
                var d = fx as DamageOverTimeEffect;
                // A finished effect is skipped. If reading the flag throws, the effect still
                // counts as burning.
                if (d != null) { try { if (s_dotDone != null && (bool)s_dotDone.GetValue(d)) continue; } catch {} }
                return true;
            }
            return false;
        }

        // Burning callouts: the burning man shouts when it starts, keeps shouting now and then,
        // and says when it's out; the first eligible mate nearby may call it too.
        // Each agent is checked every third tick, staggered.
        private void BurnTick(float now)
        {
            if (!C.BurnTalk.Value || !C.Comms.Value) return;
            foreach (var a in m_agents)
            {
                // Each agent is checked on the ticks where tick plus its offset is divisible by 3.
                if (a.data == null || a.data.Dead || (m_tick + a.uf) % 3 != 0) continue;
                bool fire = OnFire(a);
                if (fire && !a.burnOn)
                {
                    a.burnOn = true; a.burnSince = now; a.burnNext = now + 2.5f;
                    // The start shout may come up to 2 s before the normal shout cooldown ends.
                    if (now >= a.nextShout - 2f) { Say(a, Pick(s_burnStart)); a.nextShout = now + 2.5f; }
                    foreach (var r in m_team[a.team])
                    {
                        if (r == a || r.downed || r.data == null || r.data.Dead || Flat(r.pos, a.pos) > 10f) continue;
                        if (now < r.nextShout) continue;
                        // Only the first eligible mate rolls. A failed 50% roll ends the search.
                        if (UnityEngine.Random.value >= 0.5f) break;
                        Say(r, Pick(s_burnSeen)); r.nextShout = now + 4f; break;
                    }
                }
                else if (fire && now >= a.burnNext)
                {
                    a.burnNext = now + UnityEngine.Random.Range(2.5f, 4f);
                    if (UnityEngine.Random.value < 0.6f) Say(a, Pick(s_burning));
                }
                else if (!fire && a.burnOn)
                {
                    a.burnOn = false;
                    // There is no "out" call if the agent is downed or burned for 1 s or less.
                    if (!a.downed && now - a.burnSince > 1f && UnityEngine.Random.value < 0.7f) Say(a, Pick(s_burnOut));
                }
            }
        }

        // Does this agent's ranged weapon set people on fire - through its projectile, through
        // what the weapon object spawns, or through what the unit spawns. Cached per weapon.
        private bool IsFireShooter(Agent a)
        {
            if (!a.ranged || a.data == null) return false;
            var weapon = RangedWeapon(a.data);
            if (weapon == null) return false;
            bool cached;
            // Results are cached per weapon object, negatives and failed checks included.
            if (m_fireWeapon.TryGetValue(weapon, out cached)) return cached;
            bool fire = false;
            try
            {
                var seen = new HashSet<GameObject>();
                var rw = weapon as RangeWeapon;
                if (rw != null)
                {
                    GameObject projectile = s_objToSpawn != null ? s_objToSpawn(rw) : null;
                    if (projectile != null && CarriesFire(projectile, 0, seen)) fire = true; // a projectile with a burn effect
                }
                if (!fire && CarriesFire(weapon.gameObject, 0, seen, selfFx: false)) fire = true;  // effects on the weapon itself don't count
                // The unit starts at depth 1, so only two spawn levels below it are followed,
                // against three below the weapon.
                if (!fire && a.unit != null && CarriesFire(a.unit.gameObject, 1, seen, selfFx: false)) fire = true;
            }
            catch { }
            // Each weapon is logged once per cache lifetime, and only when it sets targets alight.
            if (fire) TacticalPlugin.Log.LogInfo("[Tactical] fire shooter: " + (a.unit != null ? a.unit.name : null) + " / " + weapon.name);
            // Past 500 weapons the whole cache is dropped.
            if (m_fireWeapon.Count > 500) m_fireWeapon.Clear();
            m_fireWeapon[weapon] = fire;
            return fire;
        }
    }
}
