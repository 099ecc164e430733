/*
 * Drives per-agent squad movement through close terrain. CqbPost chains several close-quarters
 * behaviours, and each one can take over the agent for the frame by setting forceStop, a steer or
 * a nav goal. These are the ongoing room entry, the rear look, waiting behind a fighting mate,
 * stacking at an opening, entry and slicing. CqbSense must run before CqbStack, CqbStartEntry or
 * CqbSlice, because they read the cqbOpen, cqbExit and cqbDir it stores on the Agent. Crowd,
 * WallFight, WallSlide, GoTowardEnemy and NavProgress use the same Agent fields and the
 * graph-based Reachable and FindDetour helpers to spread out, path around blocking walls and
 * abandon goals that stall. FireName and FlameColor are stand-alone tests on names and particle
 * colours.
 */
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Adjusts the movement an agent already has this frame. Each early return means either
        /// that close-quarters handling does not apply or that a behaviour has claimed the agent.
        /// The order of the checks decides which behaviour wins when several could apply.
        /// </summary>
        private void CqbPost(Agent a, float now)
        {
            if (!C.Cqb.Value || m_mask == 0 || a.data == null || (a.api != null && a.api.IsPossessed))
            {
                return;
            }
            // Any nonzero pOrder drops a half-finished entry and the rear look, so neither resumes
            // after the order ends.
            if (a.pOrder != 0)
            {
                a.cqbPhase = 0;
                a.cqbRearUntil = 0f;
                return;
            }
            // An entry already under way outranks everything below, including the rear hold and
            // crowd waiting.
            if (C.CqbEntry.Value && CqbEntry(a, now))
            {
                return;
            }
            // While the rear hold lasts, the agent stands still facing cqbRearDir. An enemy within
            // 5 units or a close melee attacker cancels the hold, and the agent then falls through
            // to normal handling in the same frame.
            if (C.CqbRear.Value && now < a.cqbRearUntil)
            {
                if (a.nearestEnemyDist < 5f || a.meleeAttackersClose > 0)
                {
                    a.cqbRearUntil = 0f;
                }
                else
                {
                    a.forceStop = true;
                    SetSteer(a, a.cqbRearDir, 1f, "cqb-rear");
                    a.absSpeed = 0f;
                    return;
                }
            }
            // forceStop set earlier in the frame, or a mode that CqbSkipMode accepts, means other
            // logic already owns the movement.
            if (a.forceStop || CqbSkipMode(a.mode))
            {
                return;
            }
            if (C.CqbNoCrowd.Value && CqbNoCrowd(a, now))
            {
                return;
            }
            // An agent in range that has not been told to ignore range is fighting, so no
            // close-quarters logic applies.
            if (!a.ignoreInRange && a.data.inRange)
            {
                return;
            }

            Rigidbody rig = a.data.mainRig;
            Vector3 velocity = rig != null ? rig.velocity : Vector3.zero;
            velocity.y = 0f;

            // The heading comes from the first source available: an active steer with nonzero
            // speed, then real horizontal speed above about 0.89 units per second (squared 0.8),
            // then the direction to the nav destination. An idle agent has nothing to sense along.
            Vector3 heading;
            if (a.steer && a.absSpeed != 0f)
            {
                heading = a.steerDir;
            }
            else if (velocity.sqrMagnitude > 0.8f)
            {
                heading = velocity;
            }
            else if (a.hasNavDest)
            {
                heading = a.navDest - a.pos;
            }
            else
            {
                return;
            }
            heading.y = 0f;
            // Guards Normalize against a near-zero vector, for example when the nav destination
            // equals the agent's position.
            if (heading.sqrMagnitude < 0.001f)
            {
                return;
            }
            heading.Normalize();

            // CqbSense is throttled. cqbTight and cqbOpen can therefore describe the heading from
            // up to about 0.55 s earlier rather than the one computed here.
            CqbSense(a, heading, now);
            if (!a.cqbTight)
            {
                // Clearing the stack timer means a later tight spot starts a fresh 3.5 s stacking
                // window.
                a.cqbStackSince = -1f;
                return;
            }

            // cqbOpen 1 means the space opens on both sides ahead. The threat test looks from the
            // opening point along the sensed direction, out to 35 units.
            if (a.cqbOpen == 1)
            {
                if (CqbThreat(a, a.cqbExit, a.cqbDir, 35f))
                {
                    // When CqbStack holds the agent, it waits. Otherwise entry starts once the
                    // cooldown has passed and the opening is within 3.1 units. CqbEntry is called
                    // at once so that the first move toward the entry goal is issued this frame.
                    if (C.CqbStack.Value && CqbStack(a, now))
                    {
                        return;
                    }
                    if (C.CqbEntry.Value && now >= a.cqbNextEntry && a.cqbOpenDist <= 3.1f)
                    {
                        CqbStartEntry(a, now);
                        CqbEntry(a, now);
                        return;
                    }
                }
                else
                {
                    a.cqbStackSince = -1f;
                }
            }
            else if (a.cqbOpen >= 2 && C.CqbPie.Value)
            {
                // A one-sided opening (2 = left only, 3 = right only) triggers slicing only when
                // an enemy is within 30 units or a threat lies ahead within 40.
                if (a.nearestEnemyDist < 30f || CqbThreat(a, a.pos, a.cqbDir, 40f))
                {
                    CqbSlice(a, now);
                    return;
                }
            }

            // Reached only in a tight spot where no stack, entry or slice took over.
            if (C.CqbRear.Value)
            {
                CqbRearCheck(a, now);
            }
        }

        /// <summary>
        /// Measures the passage width from two side rays 0.4 units above the position. It is tight
        /// when both rays hit within 7 and their sum is at most C.CqbWidth. It then probes forward
        /// at each s_cqbAhead distance for a side gap at least 2.5 units wider than here. Example:
        /// rightDist 1.2 with a probe reading 5 on the right (more than 3.7) marks an opening on
        /// the right, and cqbOpen becomes 3.
        /// </summary>
        private void CqbSense(Agent a, Vector3 dir, float now)
        {
            if (now < a.cqbNext)
            {
                return;
            }
            // The random 0 to 0.15 s added to the 0.4 s interval varies the next sense time from
            // agent to agent.
            a.cqbNext = now + 0.4f + Random.value * 0.15f;
            a.cqbSenseAt = now;
            a.cqbDir = dir;
            // cqbOpen is reset on every sense, so any early return leaves 0 ("no opening") instead
            // of a stale result. cqbExit and the related fields keep their old values.
            a.cqbOpen = 0;

            // Cross(up, dir) yields the horizontal right-hand perpendicular of dir, for example
            // right for forward.
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            Vector3 eye = a.pos + Vector3.up * 0.4f;
            float rightDist = CqbRay(eye, right, 7f);
            float leftDist = CqbRay(eye, -right, 7f);
            a.cqbWidth = rightDist + leftDist;
            a.cqbTight = rightDist < 7f && leftDist < 7f && a.cqbWidth <= C.CqbWidth.Value;
            if (!a.cqbTight)
            {
                return;
            }

            // Distances are tried in list order and the first one with a gap wins.
            foreach (float ahead in s_cqbAhead)
            {
                // A wall ahead within this probe distance plus 0.5 closes the corridor, so the
                // probes stop.
                if (CqbRay(eye, dir, ahead + 0.5f) < ahead + 0.5f)
                {
                    return;
                }
                Vector3 probe = eye + dir * ahead;
                float probeRight = CqbRay(probe, right, 7f);
                float probeLeft = CqbRay(probe, -right, 7f);
                bool openRight = probeRight > rightDist + 2.5f;
                bool openLeft = probeLeft > leftDist + 2.5f;
                if (openRight || openLeft)
                {
                    a.cqbExit = a.pos + dir * ahead;
                    a.cqbExitR = probeRight;
                    a.cqbExitL = probeLeft;
                    a.cqbOpenDist = ahead;
                    // Both sides open gives 1, left only gives 2, right only gives 3.
                    a.cqbOpen = openRight && openLeft ? 1 : openLeft ? 2 : 3;
                    return;
                }
            }
        }

        /// <summary>
        /// Tests whether any non-downed enemy of the other team lies toward dir from a point. Teams
        /// are indexed 0 and 1. The test uses the position Intel reports in its sighting, not the
        /// enemy's true position. An enemy counts if it is within range and either under 1 unit
        /// away or within about 78 degrees of dir (dot above 0.2).
        /// </summary>
        private bool CqbThreat(Agent a, Vector3 from, Vector3 dir, float range)
        {
            foreach (Agent enemy in m_team[1 - a.team])
            {
                Sighting sighting;
                if (enemy.downed || !Intel(a, enemy, 20f, out sighting))
                {
                    continue;
                }
                Vector3 offset = sighting.pos - from;
                offset.y = 0f;
                float dist = offset.magnitude;
                if (dist > range)
                {
                    continue;
                }
                if (dist < 1f || Vector3.Dot(offset / dist, dir) > 0.2f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Holds the agent at an opening while mates are still coming up behind. It returns false,
        /// so the caller may enter, when any of these holds: entry is on cooldown, a mate is
        /// already entering within 5 units of the same opening, a mate is already close within 3.5,
        /// or no mate is behind within 16. After 3.5 s of holding it also returns false.
        /// </summary>
        private bool CqbStack(Agent a, float now)
        {
            if (now < a.cqbNextEntry)
            {
                return false;
            }
            foreach (Agent mate in m_team[a.team])
            {
                if (mate != a && mate.cqbPhase > 0 && Flat(mate.cqbExit, a.cqbExit) < 5f)
                {
                    a.cqbStackSince = -1f;
                    return false;
                }
            }

            int close = 0;
            int behind = 0;
            foreach (Agent mate in m_team[a.team])
            {
                if (mate == a || mate.downed || !mate.active)
                {
                    continue;
                }
                float dist = Flat(mate.pos, a.pos);
                if (dist < 3.5f)
                {
                    close++;
                }
                else if (dist < 16f && Vector3.Dot(mate.pos - a.pos, a.cqbDir) < 0f)
                {
                    behind++;
                }
            }
            if (close > 0 || behind == 0)
            {
                a.cqbStackSince = -1f;
                return false;
            }

            // cqbStackSince of -1 means "not stacking". The first call that holds starts the timer
            // and makes the callout.
            if (a.cqbStackSince < 0f)
            {
                a.cqbStackSince = now;
                CqbSay(a, s_cqbStack, now, 0.7f);
            }
            // After the 3.5 s limit the timer is kept, so later calls keep returning false and
            // entry can begin. Entry start or leaving the tight spot resets the timer.
            if (now - a.cqbStackSince > 3.5f)
            {
                return false;
            }
            a.forceStop = true;
            SetSteer(a, a.cqbDir, 1f, "cqb-stack");
            a.absSpeed = 0f;
            if (a.ranged)
            {
                a.postureForce = 1;
            }
            return true;
        }

        /// <summary>
        /// Chooses the side to enter on and the goal point past the opening. If a mate entered
        /// within 4 units of the same opening in the last 5 s, the agent takes the mate's opposite
        /// side. Otherwise it takes the side with more than 2 units of extra room, and falls back
        /// to a.side. Lateral reach is that side's room minus 1, clamped to 1–3.5. Example:
        /// cqbExitR 6 gives reach 3.5, while 1.5 gives 0.5, which is clamped to 1. The goal is 2
        /// units past the opening plus that offset.
        /// </summary>
        private void CqbStartEntry(Agent a, float now)
        {
            Vector3 right = Vector3.Cross(Vector3.up, a.cqbDir);
            int side = 0;
            foreach (Agent mate in m_team[a.team])
            {
                if (mate != a && now - mate.cqbEntryAt < 5f && Flat(mate.cqbExit, a.cqbExit) < 4f)
                {
                    side = -mate.cqbSide;
                    break;
                }
            }
            // A mate whose cqbSide is 0 also leaves side at 0, so the fallback choice still
            // applies.
            if (side == 0)
            {
                side = Mathf.Abs(a.cqbExitR - a.cqbExitL) > 2f
                    ? (a.cqbExitR > a.cqbExitL ? 1 : -1)
                    : a.side;
            }
            float reach = Mathf.Clamp((side > 0 ? a.cqbExitR : a.cqbExitL) - 1f, 1f, 3.5f);
            a.cqbGoal = Snap(a.cqbExit + a.cqbDir * 2f + right * side * reach);
            a.cqbSide = side;
            a.cqbEntryAt = now;
            a.cqbPhase = 1;
            // Phase 1 has 3.5 s to reach the goal before CqbEntry ends the entry.
            a.cqbUntil = now + 3.5f;
            a.cqbClearSaid = false;
            a.cqbStackSince = -1f;
            if (C.Comms.Value && now >= a.nextShout)
            {
                Say(a, Pick(s_cqbGo) + " " + Pick(side > 0 ? s_cqbRight : s_cqbLeft));
                a.nextShout = now + 4f;
            }
        }

        /// <summary>
        /// The 6 s cooldown set here is read by CqbPost and CqbStack through cqbNextEntry, and it
        /// prevents an immediate re-entry.
        /// </summary>
        private void CqbEndEntry(Agent a, float now)
        {
            a.cqbPhase = 0;
            a.cqbNextEntry = now + 6f;
        }

        /// <summary>
        /// Runs the entry. Phase 1 navigates to cqbGoal with range-ignoring and a short bound rush
        /// that is refreshed each frame, until the agent is within 0.9 units. Phase 2 then stands
        /// for 1.4 s facing a corner. It returns true while it controls the agent, and false once
        /// the entry ends or none is active.
        /// </summary>
        private bool CqbEntry(Agent a, float now)
        {
            if (a.cqbPhase == 0)
            {
                return false;
            }
            // The entry ends when the agent is downed, under melee attack, a melee agent already
            // in range, or past its deadline.
            if (a.downed || a.meleeAttackersClose > 0 || (!a.ranged && a.data.inRange) || now > a.cqbUntil)
            {
                CqbEndEntry(a, now);
                return false;
            }
            if (a.cqbPhase == 1)
            {
                if (Flat(a.pos, a.cqbGoal) > 0.9f)
                {
                    SetNav(a, a.cqbGoal, "cqb-entry", 1.25f);
                    a.ignoreInRange = true;
                    a.boundRush = true;
                    a.boundUntil = now + 0.6f;
                    return true;
                }
                // The phase 2 deadline replaces the remaining phase 1 time.
                a.cqbPhase = 2;
                a.cqbUntil = now + 1.4f;
            }
            // A ranged agent that sees its target in range ends the entry to shoot. It calls
            // contact only if no callout was made yet.
            if (a.ranged && a.data.inRange && a.data.CanSeeTarget)
            {
                if (!a.cqbClearSaid)
                {
                    a.cqbClearSaid = true;
                    CqbSay(a, s_cqbContact, now, 0.8f);
                }
                CqbEndEntry(a, now);
                return false;
            }

            Vector3 right = Vector3.Cross(Vector3.up, a.cqbDir);
            // The facing turns about 35 degrees (atan 0.7) from cqbDir toward the side opposite
            // the one entered. Example: cqbSide +1 looks forward-left.
            Vector3 corner = a.cqbDir - right * a.cqbSide * 0.7f;
            a.forceStop = true;
            SetSteer(a, corner.normalized, 1f, "cqb-corner");
            a.absSpeed = 0f;

            // Makes one callout in the last 0.5 s of phase 2. It reports contact if any live enemy
            // within 18 units is confirmed by IntelLive, and clear otherwise. cqbClearSaid keeps
            // it from repeating.
            if (!a.cqbClearSaid && now > a.cqbUntil - 0.5f)
            {
                a.cqbClearSaid = true;
                bool contact = false;
                foreach (Agent enemy in m_team[1 - a.team])
                {
                    Sighting sighting;
                    if (!enemy.downed && Flat(enemy.pos, a.pos) < 18f && IntelLive(a, enemy, out sighting))
                    {
                        contact = true;
                        break;
                    }
                }
                CqbSay(a, contact ? s_cqbContact : s_cqbClear, now, contact ? 0.9f : 0.6f);
            }
            return true;
        }

        /// <summary>
        /// Does not take over the agent. It bends a plain steer sideways and caps speed at 0.6. For
        /// cqbOpen 2 (opening on the left) sign is +1, so the steer bends to the right, away from
        /// the open side. For cqbOpen 3 it bends to the left.
        /// </summary>
        private void CqbSlice(Agent a, float now)
        {
            Vector3 right = Vector3.Cross(Vector3.up, a.cqbDir);
            float sign = a.cqbOpen == 2 ? 1f : -1f;
            // Only a steer without a nav destination is bent. Nav-driven movement only gets the
            // speed cap.
            if (a.steer && !a.hasNavDest)
            {
                a.steerDir = Flatten(a.steerDir + right * sign * 0.8f, a.steerDir);
            }
            // A negative absSpeed is left as it is, and speedMul is capped instead.
            if (a.absSpeed < 0f)
            {
                a.speedMul = Mathf.Min(a.speedMul, 0.6f);
            }
            else if (a.absSpeed > 0f)
            {
                a.absSpeed = Mathf.Min(a.absSpeed, 0.6f);
            }
            // The mode label is set only when no other mode is set, so existing modes are kept.
            if (a.mode == "")
            {
                a.mode = "cqb-pie";
            }
            if (now >= a.cqbPieNext)
            {
                a.cqbPieNext = now + 12f;
                CqbSay(a, s_cqbPie, now, 0.35f);
            }
        }

        /// <summary>
        /// Makes a melee agent in a narrow passage wait behind a non-ranged mate who is fighting in
        /// the lane ahead. The passage is narrow when it was sensed tight within the last 3 s and
        /// is at most min(3.5, C.CqbWidth) wide. The wait lasts at most 8 s per blocker. If the
        /// awaited mate goes down, the agent charges for 3 s instead.
        /// </summary>
        private bool CqbNoCrowd(Agent a, float now)
        {
            if (a.ranged || a.meleeAttackersClose > 0)
            {
                a.cqbWaitFor = null;
                return false;
            }
            Agent waitingFor = a.cqbWaitFor;
            // Only the previously awaited mate is checked for being downed. This is what turns
            // waiting into a charge.
            if (waitingFor != null && waitingFor.downed)
            {
                a.cqbWaitFor = null;
                a.chargeUntil = now + 3f;
                CqbSay(a, s_cqbSwap, now, 0.8f);
                return false;
            }
            bool narrow = a.cqbTight && now - a.cqbSenseAt < 3f && a.cqbWidth <= Mathf.Min(3.5f, C.CqbWidth.Value);
            if (!narrow || a.data.inRange)
            {
                a.cqbWaitFor = null;
                return false;
            }

            // The lane runs toward the target when there is one, and along the sensed direction
            // otherwise.
            Vector3 dir = a.target != null ? Flatten(a.target.pos - a.pos, a.cqbDir) : a.cqbDir;
            Agent blocker = null;
            foreach (Agent mate in m_team[a.team])
            {
                if (mate == a || mate.downed || mate.ranged)
                {
                    continue;
                }
                Vector3 offset = mate.pos - a.pos;
                offset.y = 0f;
                float along = Vector3.Dot(offset, dir);
                // A blocker must be 0.3 to 3.2 units ahead along the lane.
                if (along < 0.3f || along > 3.2f)
                {
                    continue;
                }
                // Lateral distance is the offset minus its projection on the lane. Example: offset
                // (0.5, 0, 2) with dir (0, 0, 1) gives along 2 and lateral 0.5, so that mate is in
                // the lane.
                if ((offset - dir * along).magnitude > 1.1f)
                {
                    continue;
                }
                if ((mate.data != null && mate.data.inRange) || mate.meleeAttackersClose > 0)
                {
                    blocker = mate;
                    break;
                }
            }
            if (blocker == null)
            {
                a.cqbWaitFor = null;
                return false;
            }
            // A different blocker restarts the 8 s timer and the callout. The same blocker keeps
            // the original start time.
            if (waitingFor != blocker)
            {
                a.cqbWaitFor = blocker;
                a.cqbWaitSince = now;
                CqbSay(a, s_cqbWait, now, 0.35f);
            }
            // Past 8 s the agent stops waiting but cqbWaitFor is kept, so the timer does not
            // restart for the same blocker.
            if (now - a.cqbWaitSince > 8f)
            {
                return false;
            }
            a.forceStop = true;
            SetSteer(a, dir, 1f, "cqb-wait");
            a.absSpeed = 0f;
            return true;
        }

        /// <summary>
        /// Every 7 to 12 s, and only with no enemy within 12 units, turns the last agent of a group
        /// to watch behind. The agent must have at least two mates within 10 units ahead of it and
        /// none beside or behind it. The hold lasts 3 s if CqbThreat finds a threat behind within
        /// 25, and 1.3 s otherwise. CqbPost continues the hold through cqbRearUntil.
        /// </summary>
        private void CqbRearCheck(Agent a, float now)
        {
            if (now < a.cqbRearNext || a.nearestEnemyDist < 12f)
            {
                return;
            }
            // The next check time advances before the group test, so a failed test also waits the
            // full interval.
            a.cqbRearNext = now + Random.Range(7f, 12f);
            int ahead = 0;
            foreach (Agent mate in m_team[a.team])
            {
                if (mate == a || mate.downed || Flat(mate.pos, a.pos) > 10f)
                {
                    continue;
                }
                if (Vector3.Dot(mate.pos - a.pos, a.cqbDir) > 0.5f)
                {
                    ahead++;
                }
                else
                {
                    // A nearby mate who is not ahead means this agent is not at the back, so the
                    // check is skipped.
                    return;
                }
            }
            if (ahead < 2)
            {
                return;
            }
            a.cqbRearDir = -a.cqbDir;
            bool threat = CqbThreat(a, a.pos, a.cqbRearDir, 25f);
            a.cqbRearUntil = now + (threat ? 3f : 1.3f);
            CqbSay(a, threat ? s_cqbRearContact : s_cqbRearClear, now, threat ? 0.9f : 0.4f);
            a.forceStop = true;
            SetSteer(a, a.cqbRearDir, 1f, "cqb-rear");
            a.absSpeed = 0f;
        }

        /// <summary>
        /// Moves an idle agent out of a teammate cluster and spreads shared destinations. Pushes
        /// come only from mates closer than 1.1 units, while shared destinations are noted for
        /// mates within 3. The listed modes and any order, hold or siege leave the agent alone.
        /// </summary>
        private void Crowd(Agent a, float now)
        {
            if (!C.NoCrowding.Value || a.data == null || a.downed || (a.api != null && a.api.IsPossessed))
            {
                return;
            }
            if (!a.ranged && a.data.inRange)
            {
                return;
            }
            if (a.ranged && a.data.inRange && a.data.CanSeeTarget && a.forceStop)
            {
                return;
            }
            if (a.pOrder != 0 || now < a.holdOrderUntil || a.siege != null)
            {
                return;
            }
            string mode = a.mode;
            if (mode == "drag" || mode == "evac" || mode == "revive" || mode == "dodge" || mode == "edge-back"
                || mode == "fire-perch" || mode == "roof-peek" || mode == "window" || mode == "to-window" || mode == "hold-high")
            {
                return;
            }

            Vector3 push = Vector3.zero;
            int crowding = 0;
            bool sharedDest = false;
            List<Agent> mates = m_team[a.team];
            for (int i = 0; i < mates.Count; i++)
            {
                Agent mate = mates[i];
                if (mate == a || mate.downed || mate.data == null || mate.data.Dead)
                {
                    continue;
                }
                Vector3 away = a.pos - mate.pos;
                away.y = 0f;
                float dist = away.magnitude;
                if (dist > 3f)
                {
                    continue;
                }
                if (dist < 1.1f)
                {
                    crowding++;
                    // Each close mate pushes along the line away from it, weighted by 1.1 minus
                    // the distance. Example: a mate 0.5 away adds 0.6. Coincident positions use a
                    // random direction, whose vertical part is zeroed before use.
                    push += (dist > 0.01f ? away / dist : Random.insideUnitSphere) * (1.1f - dist);
                }
                if (a.hasNavDest && mate.hasNavDest && Flat(a.navDest, mate.navDest) < 1.5f)
                {
                    sharedDest = true;
                }
            }

            // When another nearby mate heads within 1.5 units of the same destination and this
            // agent is still more than 2 away, the destination is offset on a ring. The angle is
            // the non-negative instance-ID seed times 137.5 modulo 360, and the radius is 1.3, 1.9
            // or 2.5 by seed % 3. Example: seed 4 gives an angle of 190 and a radius of 1.9.
            if (a.hasNavDest && sharedDest && Flat(a.navDest, a.pos) > 2f)
            {
                int seed = a.unit != null ? a.unit.GetInstanceID() & int.MaxValue : 0;
                float angle = seed * 137.5f % 360f;
                float radius = 1.3f + seed % 3 * 0.6f;
                Vector3 spread = a.navDest + Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward * radius;
                a.navDest = Snap(spread);
            }

            // The agent steps aside when two mates are too close, or one mate whose push is longer
            // than 0.5 (squared 0.25). It does not step aside while it is actually moving faster
            // than 1 unit per second, or when posture is nonzero.
            if (crowding >= 2 || (crowding >= 1 && push.sqrMagnitude > 0.25f))
            {
                Rigidbody rig = a.data.mainRig;
                Vector3 velocity = rig != null ? rig.velocity : Vector3.zero;
                velocity.y = 0f;
                bool moving = (a.hasNavDest || a.steer) && a.absSpeed != 0f;
                if (moving && velocity.sqrMagnitude > 1f)
                {
                    return;
                }
                push.y = 0f;
                if (push.sqrMagnitude < 0.0001f)
                {
                    return;
                }
                if (a.posture != 0)
                {
                    return;
                }
                // The nav destination is dropped so the slow 0.45-speed push steer is what moves
                // the agent.
                a.forceStop = false;
                a.hasNavDest = false;
                SetSteer(a, push, 0.8f, a.mode == "" ? "make-room" : a.mode);
                a.absSpeed = 0.45f;
            }
        }

        /// <summary>
        /// Answers optimistically. It returns true when navigation is unavailable, when either
        /// point has no nearest node, or when the query throws. Otherwise it asks the A*
        /// Pathfinding Project whether a path is possible between the nearest nodes on graph 0.
        /// </summary>
        private bool Reachable(Vector3 from, Vector3 to)
        {
            if (!NavAvailable)
            {
                return true;
            }
            try
            {
                // The nearest-node constraint is built once and cached in m_nn for every later
                // call.
                if (m_nn == null)
                {
                    m_nn = NNConstraint.None;
                    m_nn.graphMask = GraphMask.FromGraphIndex(0);
                }
                GraphNode fromNode = AstarPath.active.GetNearest(from, m_nn).node;
                GraphNode toNode = AstarPath.active.GetNearest(to, m_nn).node;
                if (fromNode == null || toNode == null)
                {
                    return true;
                }
                return PathUtilities.IsPathPossible(fromNode, toNode);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Samples 16 random points 5 to 16 units from the target, at 35 to 180 degrees toward
        /// detourSide from the direction back to the agent. A point is kept only if it has ground,
        /// snaps within 2 units both flat and vertically, is at least 3 from the agent, is
        /// reachable and is not a dead end. The score is +4 for a clear line to the target, minus
        /// 0.08 per unit from the target and 0.03 per unit from the agent, plus a random 0–1.
        /// Example: a clear point 8 from the target and 10 from the agent scores 3.06 plus the
        /// random part.
        /// </summary>
        private bool FindDetour(Agent a, Vector3 target, out Vector3 best)
        {
            best = target;
            Vector3 back = a.pos - target;
            back.y = 0f;
            // When the agent stands on the target, the reversed facing is used as the base
            // direction.
            if (back.sqrMagnitude < 0.25f)
            {
                back = -Flatten(a.fwd, Vector3.forward);
            }
            back.Normalize();
            // detourSide is chosen once and kept. Other methods flip it after a detour fails.
            if (a.detourSide == 0)
            {
                a.detourSide = a.side != 0
                    ? (a.side > 0 ? 1 : -1)
                    : (Random.value < 0.5f ? 1 : -1);
            }

            float bestScore = float.MinValue;
            for (int i = 0; i < 16; i++)
            {
                float angle = a.detourSide * Random.Range(35f, 180f);
                Vector3 candidate = target + Quaternion.AngleAxis(angle, Vector3.up) * back * Random.Range(5f, 16f);
                Vector3 ground;
                if (!Ground(candidate, out ground))
                {
                    continue;
                }
                Vector3 snapped = Snap(ground);
                if (Flat(snapped, ground) > 2f || Mathf.Abs(snapped.y - ground.y) > 2f || Flat(snapped, a.pos) < 3f
                    || !Reachable(a.pos, snapped) || DeadEnd(snapped))
                {
                    continue;
                }
                bool clearLine = m_mask == 0
                    || !Physics.Linecast(snapped + Vector3.up * 1.5f, target + Vector3.up * 0.6f, m_mask);
                float score = (clearLine ? 4f : 0f) - Flat(snapped, target) * 0.08f - Flat(snapped, a.pos) * 0.03f + Random.value;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = snapped;
                }
            }
            // False means no candidate passed, and best is then left equal to target.
            return bestScore > float.MinValue;
        }

        /// <summary>
        /// Allows at most three detours until detourTries is reset, either when the target is seen
        /// or after giving up. Each detour stays valid for 15 s. Clearing npSince makes NavProgress
        /// start tracking the new goal fresh.
        /// </summary>
        private bool StartDetour(Agent a, Vector3 target, float now)
        {
            if (a.detourTries >= 3)
            {
                return false;
            }
            Vector3 detour;
            if (!FindDetour(a, target, out detour))
            {
                return false;
            }
            a.detour = detour;
            a.detourTarget = target;
            a.detourUntil = now + 15f;
            a.detourTries++;
            a.npSince = -1f;
            if (C.Comms.Value && now >= a.nextShout && Random.value < 0.5f)
            {
                Say(a, Pick(s_noWay));
                a.nextShout = now + 5f;
            }
            return true;
        }

        /// <summary>
        /// Pushes toward an enemy position, using detours when the graph says it is unreachable. An
        /// active detour is followed while it serves a goal within 10 units of p. On arrival within
        /// 2.5, the detour ends and detourSide flips if p is still unreachable. After three failed
        /// tries p is marked checked. The direct push is issued even when the target is
        /// unreachable.
        /// </summary>
        private void GoTowardEnemy(Agent a, Vector3 p, float now)
        {
            if (a.data != null && a.data.CanSeeTarget)
            {
                a.detourTries = 0;
            }
            if (now < a.detourUntil && Flat(a.detourTarget, p) < 10f)
            {
                if (Flat(a.pos, a.detour) > 2.5f)
                {
                    SetNav(a, a.detour, "push-around", 1f);
                    return;
                }
                a.detourUntil = 0f;
                if (!Reachable(a.pos, p))
                {
                    a.detourSide = -a.detourSide;
                }
            }
            if (!Reachable(a.pos, p))
            {
                if (StartDetour(a, p, now))
                {
                    SetNav(a, a.detour, "push-around", 1f);
                    return;
                }
                if (a.detourTries >= 3)
                {
                    MarkChecked(a, p, now);
                    a.detourTries = 0;
                    a.closeUntil = 0f;
                }
            }
            SetNav(a, p, "push", 1f);
        }

        /// <summary>
        /// Ranged agents count as blocked only when they cannot see the target and SeesBody also
        /// fails. Melee agents count as blocked by a height gap over 1.8 units or by any hit on
        /// m_mask between the two positions.
        /// </summary>
        private bool WallBetween(Agent a, Agent t)
        {
            if (m_mask == 0)
            {
                return false;
            }
            if (a.ranged)
            {
                return !a.data.CanSeeTarget && !SeesBody(a, t);
            }
            if (Mathf.Abs(t.pos.y - a.pos.y) > 1.8f)
            {
                return true;
            }
            return Physics.Linecast(a.pos, t.pos, m_mask);
        }

        /// <summary>
        /// Paths an in-range agent around a wall that blocks its target. The check runs every 0.4 s
        /// and needs the wall to persist past 0.6 s. The goal is re-chosen at most every 1.5 s.
        /// Melee agents aim straight at a reachable target, while ranged agents always use a
        /// FindDetour point. Any failing precondition clears the blocked state.
        /// </summary>
        private void WallFight(Agent a, float now)
        {
            Agent target = a.target;
            if (!NavAvailable || a.data == null || a.downed || (a.api != null && a.api.IsPossessed)
                || a.pOrder != 0 || !a.data.inRange || a.ignoreInRange || a.forceStop
                || target == null || target.team == a.team || target.downed)
            {
                a.wbBlocked = false;
                a.wbSince = -1f;
                a.wbHasGoal = false;
                return;
            }

            if (now >= a.wbCheckAt)
            {
                a.wbCheckAt = now + 0.4f;
                if (!WallBetween(a, target))
                {
                    a.wbBlocked = false;
                    a.wbSince = -1f;
                    a.wbHasGoal = false;
                }
                else
                {
                    if (a.wbSince < 0f)
                    {
                        a.wbSince = now;
                    }
                    // The 0.6 s counts from the first check that saw the wall. With 0.4 s spacing,
                    // the third consecutive blocked check (0.8 s later) sets wbBlocked.
                    if (!a.wbBlocked && now - a.wbSince > 0.6f)
                    {
                        a.wbBlocked = true;
                        a.wbPathAt = 0f;
                        if (C.Comms.Value && now >= a.nextShout && Random.value < 0.3f)
                        {
                            Say(a, Pick(s_wallAround));
                            a.nextShout = now + 5f;
                        }
                    }
                }
            }
            if (!a.wbBlocked)
            {
                return;
            }

            bool atGoal = a.wbHasGoal && Flat(a.wbGoal, a.pos) < 1.5f;
            // Reaching the goal lets the repath happen up to 1 s early.
            if (now >= a.wbPathAt || (atGoal && now >= a.wbPathAt - 1f))
            {
                a.wbPathAt = now + 1.5f;
                // A new goal is chosen when there is none, when it has been reached, or when the
                // target moved more than 4 units from where the goal was picked.
                if (!a.wbHasGoal || atGoal || Flat(a.wbFor, target.pos) > 4f)
                {
                    Vector3 goal = Snap(target.pos);
                    bool found = !a.ranged && Reachable(a.pos, goal);
                    Vector3 detour;
                    if (!found && FindDetour(a, target.pos, out detour))
                    {
                        goal = detour;
                        found = true;
                    }
                    if (!found)
                    {
                        a.wbBlocked = false;
                        a.wbHasGoal = false;
                        a.wbRoute.Clear();
                        return;
                    }
                    // The flip affects the next FindDetour call, not the goal just found.
                    if (atGoal && a.ranged)
                    {
                        a.detourSide = -a.detourSide;
                    }
                    a.wbGoal = goal;
                    a.wbFor = target.pos;
                    a.wbHasGoal = true;
                }
                else if (!a.ranged && Flat(a.wbGoal, a.wbFor) < 2f)
                {
                    a.wbGoal = Snap(target.pos);
                    a.wbFor = target.pos;
                }

                // Path computations draw on the shared m_wbPathBudget. At zero, nothing is
                // computed and the repath retries in 0.3 s.
                if (m_wbPathBudget > 0)
                {
                    m_wbPathBudget--;
                    if (ComputePath(GroundOf(a.pos), a.wbGoal, a.wbRoute, true))
                    {
                        // Following starts at index 1, because the route begins at the agent's own
                        // ground point.
                        a.wbIdx = 1;
                    }
                    else
                    {
                        a.wbRoute.Clear();
                    }
                }
                else
                {
                    a.wbPathAt = now + 0.3f;
                }
            }

            // forceStop is cleared and range is ignored so the agent keeps walking instead of
            // standing to fight through the wall.
            a.forceStop = false;
            a.ignoreInRange = true;
            Vector3 step;
            if (a.wbRoute.Count >= 2 && FollowRoute(a.wbRoute, ref a.wbIdx, a.pos, out step, 1.2f))
            {
                a.hasNavDest = false;
                SetSteer(a, step, 1f, "around-wall");
                a.absSpeed = 1f;
                return;
            }
            SetNav(a, a.wbGoal, "around-wall", 1f);
        }

        /// <summary>
        /// A hit on either the ray at o or a second ray 0.45 units lower counts as a wall.
        /// </summary>
        private bool WallRay(Vector3 o, Vector3 d, float len)
        {
            return Physics.Raycast(o, d, len, m_mask) || Physics.Raycast(o - Vector3.up * 0.45f, d, len, m_mask);
        }

        /// <summary>
        /// Turns an agent pressed against a wall into a slide along it. The agent must be moving
        /// into a wall within 1.1 units at under 0.7 units per second for 0.4 s. The first free
        /// angle in s_wallSlideAngles fixes the side. The slide lasts up to 6 s, while a wall
        /// remains within 2.5 units ahead. Any exempt mode or idle state resets the slide.
        /// </summary>
        private void WallSlide(Agent a, float now)
        {
            if (m_mask == 0 || a.data == null || a.downed || (a.api != null && a.api.IsPossessed) || a.forceStop || a.absSpeed == 0f)
            {
                a.slSide = 0;
                a.slSince = -1f;
                return;
            }
            // A null mode is treated as empty, both here and for the steer label below.
            string mode = a.mode ?? "";
            if (mode == "dodge" || mode == "unstick" || mode == "pull-out" || mode == "edge-back" || mode == "drag" || mode == "evac" || mode == "make-room")
            {
                a.slSide = 0;
                a.slSince = -1f;
                return;
            }
            if (!a.ignoreInRange && a.data.inRange)
            {
                a.slSide = 0;
                a.slSince = -1f;
                return;
            }

            // The intended direction is a strong steer (weight above 0.5), or the direction to a
            // nav destination more than 1.5 units away.
            Vector3 dir;
            if (a.steer && a.steerWeight > 0.5f)
            {
                dir = a.steerDir;
            }
            else if (a.hasNavDest && Flat(a.navDest, a.pos) > 1.5f)
            {
                dir = a.navDest - a.pos;
            }
            else
            {
                a.slSide = 0;
                a.slSince = -1f;
                return;
            }
            dir.y = 0f;
            // This early return keeps slSide, unlike the other exits.
            if (dir.sqrMagnitude < 0.001f)
            {
                return;
            }
            dir.Normalize();
            Vector3 origin = a.pos;

            if (a.slSide == 0)
            {
                Rigidbody rig = a.data.mainRig;
                Vector3 velocity = rig != null ? rig.velocity : Vector3.zero;
                velocity.y = 0f;
                bool stuckOnWall = WallRay(origin, dir, 1.1f) && velocity.sqrMagnitude < 0.7f * 0.7f;
                if (!stuckOnWall)
                {
                    a.slSince = -1f;
                    return;
                }
                // The first stuck frame only starts the 0.4 s timer.
                if (a.slSince < 0f)
                {
                    a.slSince = now;
                    return;
                }
                if (now - a.slSince < 0.4f)
                {
                    return;
                }

                int side = 0;
                // For each angle both sides are tested, and the first angle with any free side
                // decides. When both are free, detourSide is used, or else a.side, with zero or
                // positive meaning right.
                foreach (float angle in s_wallSlideAngles)
                {
                    bool freeRight = !WallRay(origin, Quaternion.AngleAxis(angle, Vector3.up) * dir, 2f);
                    bool freeLeft = !WallRay(origin, Quaternion.AngleAxis(-angle, Vector3.up) * dir, 2f);
                    if (freeRight && freeLeft)
                    {
                        side = a.detourSide != 0 ? a.detourSide : (a.side >= 0 ? 1 : -1);
                        break;
                    }
                    if (freeRight)
                    {
                        side = 1;
                        break;
                    }
                    if (freeLeft)
                    {
                        side = -1;
                        break;
                    }
                }
                if (side == 0)
                {
                    a.slSince = -1f;
                    return;
                }
                a.slSide = side;
                a.slUntil = now + 6f;
            }

            // The slide ends when its time runs out or nothing blocks within 2.5 units ahead.
            if (now > a.slUntil || !WallRay(origin, dir, 2.5f))
            {
                a.slSide = 0;
                a.slSince = -1f;
                return;
            }

            Vector3 slide = Vector3.zero;
            foreach (float angle in s_wallSlideAngles)
            {
                Vector3 candidate = Quaternion.AngleAxis(angle * a.slSide, Vector3.up) * dir;
                if (!WallRay(origin, candidate, 2f))
                {
                    slide = candidate;
                    break;
                }
            }
            // With no free direction on the current side, the side flips and gets 4 s. Movement is
            // left unchanged this frame.
            if (slide == Vector3.zero)
            {
                a.slSide = -a.slSide;
                a.slUntil = now + 4f;
                return;
            }
            SetSteer(a, slide, 1f, mode == "" ? "along-wall" : mode);
            a.ignoreInRange = true;
            // A negative absSpeed becomes 1 while sliding. Positive speeds are kept.
            if (a.absSpeed < 0f)
            {
                a.absSpeed = 1f;
            }
        }

        /// <summary>
        /// Detects a nav goal that is not getting closer. It tracks the best distance so far and
        /// needs a gain of more than 1 unit to restart the 4 s clock. Example: a best of 20
        /// followed by 19.5 is ignored, while 18.9 becomes the new best. Moving the destination
        /// more than 3 units restarts tracking. A stall counts only while the agent is still 3 or
        /// more units away.
        /// </summary>
        private void NavProgress(Agent a, float now)
        {
            if (!a.hasNavDest || a.absSpeed == 0f || a.forceStop || a.downed || (a.api != null && a.api.IsPossessed))
            {
                a.npSince = -1f;
                return;
            }
            float dist = Flat(a.pos, a.navDest);
            if (a.npSince < 0f || Flat(a.npDest, a.navDest) > 3f)
            {
                a.npDest = a.navDest;
                a.npBest = dist;
                a.npSince = now;
                return;
            }
            if (dist < a.npBest - 1f)
            {
                a.npBest = dist;
                a.npSince = now;
                return;
            }
            if (dist < 3f || now - a.npSince < 4f)
            {
                return;
            }

            a.npSince = -1f;
            string mode = a.mode ?? "";
            // A stalled push retries a detour toward the original goal. push-around flips the side
            // first. When StartDetour fails after three tries, the goal is marked checked and all
            // push timers are cleared.
            if (mode == "push" || mode == "push-around")
            {
                Vector3 goal = mode == "push-around" ? a.detourTarget : a.navDest;
                if (mode == "push-around")
                {
                    a.detourSide = -a.detourSide;
                }
                if (!StartDetour(a, goal, now) && a.detourTries >= 3)
                {
                    MarkChecked(a, goal, now);
                    a.detourTries = 0;
                    a.detourUntil = 0f;
                    a.closeUntil = 0f;
                    a.pushUntil = 0f;
                    a.lastEngaged = now;
                }
            }
            else if (mode.StartsWith("roam"))
            {
                // A stalled roam records the visit time, marks the grid point unreachable and ends
                // the roam leg. It also drops the contact memory if that contact was recent
                // (within HearShot) and within 8 units of the stuck destination.
                a.visited[VisitKey(a.navDest)] = now;
                GridPointUnreachable(a, a.navDest);
                if (now - a.ctAt < HearShot && Flat(a.ctPos, a.navDest) < 8f)
                {
                    a.ctAt = -999f;
                    a.roamContact = 0;
                }
                a.roamUntil = 0f;
                a.cornerState = 0;
            }
        }

        /// <summary>
        /// Returns true when the name contains one of the four words, ignoring case. Null or empty
        /// names return false.
        /// </summary>
        private static bool FireName(string n)
        {
            if (string.IsNullOrEmpty(n))
            {
                return false;
            }
            n = n.ToLowerInvariant();
            return n.Contains("fire") || n.Contains("burn") || n.Contains("flame") || n.Contains("ignite");
        }

        private static bool FlameColor(Color c)
        {
            float hue, saturation, value;
            Color.RGBToHSV(c, out hue, out saturation, out value);
            // Hue 0.025–0.17 is roughly 9 to 61 degrees, from red-orange to yellow. Saturation and
            // brightness floors reject greys and dark tones.
            return hue >= 0.025f && hue <= 0.17f && saturation >= 0.45f && value >= 0.5f;
        }

        /// <summary>
        /// A gradient counts as flame-coloured if any single colour key passes. Alpha keys are
        /// ignored. Gradient and RandomColor both read the single gradient field.
        /// </summary>
        private static bool FlameColor(ParticleSystem.MinMaxGradient g)
        {
            GradientColorKey[] keys;
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return FlameColor(g.color);
                case ParticleSystemGradientMode.TwoColors:
                    return FlameColor(g.colorMin) || FlameColor(g.colorMax);
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    if (g.gradient != null)
                    {
                        keys = g.gradient.colorKeys;
                        for (int i = 0; i < keys.Length; i++)
                        {
                            if (FlameColor(keys[i].color))
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                // Both gradients are checked, and a missing one is skipped.
                case ParticleSystemGradientMode.TwoGradients:
                    if (g.gradientMin != null)
                    {
                        keys = g.gradientMin.colorKeys;
                        for (int i = 0; i < keys.Length; i++)
                        {
                            if (FlameColor(keys[i].color))
                            {
                                return true;
                            }
                        }
                    }
                    if (g.gradientMax != null)
                    {
                        keys = g.gradientMax.colorKeys;
                        for (int i = 0; i < keys.Length; i++)
                        {
                            if (FlameColor(keys[i].color))
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                default:
                    return false;
            }
        }
    }
}
