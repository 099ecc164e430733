/*
 * Team-level updates and per-agent decisions share state: RaidUpdate and HedgehogUpdate set flags
 * on a team's TeamState (raid, raidSide, hedgehog, hedgeCenter, hedgeR), and RaidDecide and
 * HedgehogDecide read those flags to steer each member through SetNav or SetSteer. Agents are put
 * into or taken out of group 3 (sqGroup) to mark raiders. Spoken lines go out at once through Say
 * or wait in m_delayed through SayLater until FlushDelayed releases them. The per-tick ledge check
 * (EdgeGuard and its ray probes) may override a heading already chosen. Shooters search for a
 * perch (HighGround), and two hold-fire checks (BadShotMoment, TerrainBlocksShot) time how long a
 * poor or blocked shot has lasted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Pathfinding;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // ── raid on enemy shooters ─────────────────────────────────────────
        // When the enemy leans on ranged men, free cavalry peel off into a
        // raiding group that goes for the shooters until they are gone, the
        // raiders are down, the raid runs too long or the team circles up.
        private void RaidUpdate(int t, TeamState tm, TeamState en, float now)
        {
            // Shooters are counted from the other team's list; 1 - t means teams are indexed 0 and
            // 1.
            int enShooters = 0;
            foreach (Agent g in m_team[1 - t]) if (g.ranged) enShooters++;
            if (tm.raid)
            {
                // A running raid only counts living group-3 members and then returns, so it never
                // restarts itself. It ends when no raiders are left, the enemy has no shooters, 35
                // s have passed, or the team has formed a circle.
                int alive = 0;
                foreach (Agent g in m_team[t]) if (g.sqGroup == 3 && !g.downed) alive++;
                if (alive == 0 || enShooters == 0 || now - tm.raidSince > 35f || tm.hedgehog) EndRaid(t, tm, now);
                return;
            }
            // The 4 s throttle is set before the start conditions are checked, so a failed check
            // also waits 4 s. EndRaid pushes the next attempt 30 s out.
            if (now < tm.nextRaid) return;
            tm.nextRaid = now + 4f;
            // A raid needs at least 3 enemy shooters making up at least 30% of the enemy
            // (rangedShare). It is not started during a Brawl phase or inside a circle.
            if (enShooters < 3 || en.rangedShare < 0.3f || tm.phase == OrgPhase.Brawl || tm.hedgehog) return;
            // Flat distance between the enemy shooters' centre and the own centre must be 15–130
            // m; at 10 m the fight is already close, and at 150 m the target is too far.
            float rng = Flat(en.rangedCenter, tm.center);
            if (rng < 15f || rng > 130f) return;
            // A first pass only counts eligible riders, capped at 8, so nobody is reassigned
            // unless at least 2 can go.
            int free = 0;
            foreach (Agent g in m_team[t])
                if (g.role == Role.Cavalry && g.active && !g.downed && g.sqGroup == 0 && g.pOrder == PlayerOrder.None && g.rescueTarget == null && free < 8) free++;
            if (free < 2) return;
            // enough — peel cavalry off the hold
            free = 0; Agent raider = null;
            // The second pass uses the same filter and the same cap of 8, so it takes the riders
            // the first pass counted. The rider with the highest courage among them becomes the
            // speaker, and on a tie the first one is kept.
            foreach (Agent g in m_team[t])
                if (g.role == Role.Cavalry && g.active && !g.downed && g.sqGroup == 0 && g.pOrder == PlayerOrder.None && g.rescueTarget == null && free < 8)
                {
                    g.sqGroup = 3; free++;
                    if (raider == null || g.courage > raider.courage) raider = g;   // bold one talks
                }
            tm.raid = true; tm.raidSince = now;
            // A random ±1 picks the flank; RaidDecide multiplies the sideways vector by it.
            tm.raidSide = UnityEngine.Random.value < 0.5f ? 1 : -1;
            tm.nextOrder = 0f;
            // If MainLeader(tm) returns null, the boldest raider gives the order instead.
            Order(tm, MainLeader(tm) ?? raider, Pick(s_raidOrder), now);
            // The 1 s delay lets the raider's line follow the order instead of overlapping it.
            if (C.Comms.Value && raider != null) SayLater(raider, Pick(s_raidGo), 1.0f);
        }
        private void EndRaid(int t, TeamState tm, float now)
        {
            // All group-3 agents, downed ones included, go back to group 0. The next raid cannot
            // start for 30 s.
            tm.raid = false;
            tm.nextRaid = now + 30f;
            foreach (Agent g in m_team[t]) if (g.sqGroup == 3) g.sqGroup = 0;
        }
        // Raiders swing round the enemy shooters on the raid's side, then
        // close on the nearest one; within 12m they fight it out.
        private bool RaidDecide(Agent a, TeamState tm, float now)
        {
            // An agent asked to raid after the raid ended is released to group 0 and steered no
            // further here.
            if (!tm.raid) { a.sqGroup = 0; return false; }
            TeamState en = m_teams[1 - a.team];
            // The target is the nearest enemy shooter by flat distance, chosen afresh on every
            // call.
            Agent best = null; float bd = float.MaxValue;
            foreach (Agent e in m_team[1 - a.team])
                if (e.ranged) { float dd = Flat(a.pos, e.pos); if (dd < bd) { bd = dd; best = e; } }
            if (best == null) return false;            // nothing to shoot — fall back
            // Inside 12 m, help, focus and charge timers are set on that shooter. The retarget
            // timer is zeroed only when the current target differs, so the switch happens at once.
            // No nav is set, and the method returns false.
            if (bd < 12f)
            {
                if (a.target != best) a.nextRetarget = 0f;
                a.helpTarget = best; a.helpUntil = now + 3f;
                a.focusTarget = best; a.focusUntil = now + 3f; // stick with it
                a.chargeUntil = now + 2f;
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.15f) { Say(a, Pick(s_raidHit)); a.nextShout = now + 4f; }
                a.mode = "raid!";
                return false;                          // fight it out now
            }
            // don't trade with whoever is already in the squad's face
            if (a.meleeAttackersClose > 0 && a.nearestEnemyDist < 3f) return false;
            // approach from the open: farther from the line, past their flank
            Vector3 fwd = en.rangedCenter - tm.center; fwd.y = 0f;
            // fwd runs from the own centre toward the enemy shooters. If the two centres are
            // within 1 m, tm.front is used instead.
            fwd = fwd.sqrMagnitude > 1f ? fwd.normalized : tm.front;
            // Cross(up, fwd) is horizontal and to the right of fwd, so raidSide 1 flanks right and
            // -1 flanks left.
            Vector3 perp = Vector3.Cross(Vector3.up, fwd);
            // Until the raider is 10 m out to the chosen side of the shooters' centre, it heads
            // for a point 16 m to that side and 4 m back toward its own lines. For example, a
            // raider 3 m out keeps swinging wide, while one 12 m out goes straight for the nearest
            // shooter.
            Vector3 dest = Vector3.Dot(a.pos - en.rangedCenter, perp * tm.raidSide) < 10f
                ? en.rangedCenter + perp * tm.raidSide * 16f - fwd * 4f
                : best.pos;                            // round the flank — go for him
            SetNav(a, Snap(dest), "raid", 1f);
            a.ignoreInRange = true;
            return true;
        }
        // ── all-round defence ──────────────────────────────────────────────
        // Surrounded and losing: the team draws a tight circle around its
        // centre and holds it until the ring of enemies opens again.
        private void HedgehogUpdate(int t, TeamState tm, TeamState en, float now)
        {
            // The circle check runs at most once per second.
            if (now < tm.nextHedgeCheck) return;
            tm.nextHedgeCheck = now + 1f;
            Vector3 c = tm.center;
            // Bearings in degrees (−180..180) are collected for enemies within 35 m flat. Enemies
            // within 0.5 m of the centre are skipped, because their bearing is meaningless.
            m_angles.Clear();
            foreach (Agent e in m_team[1 - t])
            {
                Vector3 d = e.pos - c; d.y = 0f;
                if (d.sqrMagnitude > 35f * 35f || d.sqrMagnitude < 0.25f) continue;
                m_angles.Add(Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg);
            }
            float arc = 0f;
            // With 3 or more bearings, the largest empty gap is found, including the wrap-around
            // gap between the last and the first bearing; the arc is what remains. For bearings
            // −90, 0, 90 the gaps are 180, 90 and 90, giving an arc of 180. For −120, 0, 120 every
            // gap is 120, giving an arc of 240. With fewer than 3 bearings the arc is 0.
            if (m_angles.Count >= 3)
            {
                m_angles.Sort();
                float gap = 360f - (m_angles[m_angles.Count - 1] - m_angles[0]);
                for (int i = 1; i < m_angles.Count; i++) gap = Mathf.Max(gap, m_angles[i] - m_angles[i - 1]);
                arc = 360f - gap;   // degrees of circle with enemies on it
            }
            // Entry needs an arc over 200°, a ratio under 0.85 and at least 4 men. The exit test
            // below uses looser limits (arc 140°, ratio 1.1, 3 men), so the formation does not
            // toggle at a single threshold.
            bool should = arc > 200f && tm.ratio < 0.85f && tm.count >= 4;
            if (!tm.hedgehog && should)
            {
                tm.hedgehog = true; tm.hedgeSince = now;
                tm.hedgeCenter = Snap(c);
                // The radius grows 0.3 m per man from 1.2 m and is clamped to 2.5–7 m: 4 men give
                // 2.4, raised to 2.5; 10 men give 4.2; 20 men give 7.2, cut to 7.
                tm.hedgeR = Mathf.Clamp((1.2f + tm.count * 0.3f), 2.5f, 7f);
                // Any running maneuver is ended before the circle order is given.
                if (tm.man != ManPhase.None) EndManeuver(t, tm, now, 20f);
                tm.nextOrder = 0f;
                Order(tm, MainLeader(tm), Pick(s_hedgeOrder), now);
                // At most two acknowledgements are spoken, each with a 50% chance, never by the
                // main agent or by agents on a Follow order. They are staggered at 0.8 s and 1.4
                // s.
                int talked = 0;
                foreach (Agent a in m_team[t])
                    if (a.pOrder != PlayerOrder.Follow && C.Comms.Value && talked < 2 && a != MainLeader(tm) && UnityEngine.Random.value < 0.5f)
                    { SayLater(a, Pick(s_hedgeAck), 0.8f + talked * 0.6f); talked++; }
            }
            else if (tm.hedgehog)
            {
                // broken (arc closed, ratio recovered): hold a few seconds so
                // it does not flicker every second inside a mixed fight
                if (arc < 140f || tm.ratio > 1.1f || tm.count < 3)
                {
                    // hedgeSince is the start time, so a circle older than 6 s breaks on the first
                    // check that finds the exit conditions. Only a circle formed less than 6 s ago
                    // holds on.
                    if (now - tm.hedgeSince > 6f)
                    {
                        tm.hedgehog = false; tm.nextOrder = 0f;
                        Order(tm, MainLeader(tm), Pick(s_hedgeEnd), now);
                    }
                }
            }
        }
        // Melee stands on the circle at its slot, shooters and support on an
        // inner ring; once in place everyone faces the nearest enemy.
        private bool HedgehogDecide(Agent a, TeamState tm, float now)
        {
            if (a.role == Role.Cavalry) return false;   // chargers just charge
            if (!a.ranged && a.nearestEnemyDist < 3f) return false;
            // Each agent keeps the bearing it already has from the centre, so slots follow where
            // men stand rather than being assigned. An agent within 0.2 m of the centre uses its
            // facing.
            Vector3 dir = a.pos - tm.hedgeCenter; dir.y = 0f;
            if (dir.sqrMagnitude < 0.04f) dir = a.fwd;
            dir.y = 0f; dir.Normalize();
            // Shooters and support take 45% of the radius: with hedgeR 4 they stand 1.8 m out,
            // while melee stands at 4 m.
            float r = (a.ranged || a.role == Role.Support) ? tm.hedgeR * 0.45f : tm.hedgeR;
            Vector3 slot = tm.hedgeCenter + dir * r;
            // Outside 1.2 m of the slot the agent walks there; within it, the agent stops and
            // faces outward.
            if (Flat(a.pos, slot) > 1.2f)
            {
                SetNav(a, Snap(slot), "hedgehog", 1f);
                a.ignoreInRange = !a.ranged;
                return true;
            }
            a.absSpeed = 0f;
            a.mode = "hedgehog";
            // A shooter in range that can see its target is force-stopped and returns here without
            // being steered, so its own aim is left alone.
            if (a.ranged && a.data.inRange && a.data.CanSeeTarget) { a.forceStop = true; return true; }
            // face whoever is nearest
            Vector3 face = a.nearestEnemy != null ? (a.nearestEnemy.pos - a.pos) : dir;
            face.y = 0f;
            SetSteer(a, face.sqrMagnitude > 0.001f ? face.normalized : dir,
                     1f, "hedgehog");
            a.absSpeed = 0f;
            a.ignoreInRange = !a.ranged;
            return true;
        }
        // ── radio chatter ───────────────────────────────────────────────────
        private void SayLater(Agent a, string text, float delay)
        {
            // Lines are dropped when the speaker is null or C.Bubbles.Value is off. The due time
            // is built from Time.time, not from a caller's clock.
            if (a == null || !C.Bubbles.Value) return;
            m_delayed.Add(new Delayed { a = a, text = text, at = Time.time + delay });
        }
        private void FlushDelayed(float now)
        {
            // The list is walked backwards so RemoveAt does not skip entries. Entries not yet due
            // stay in the list. A due entry whose speaker was not seen on this tick is removed
            // without being spoken.
            for (int i = m_delayed.Count - 1; i >= 0; i--)
            {
                Delayed d = m_delayed[i];
                if (now < d.at) continue;
                if (d.a != null && d.a.seen == m_tick) Say(d.a, d.text);
                m_delayed.RemoveAt(i);
            }
        }
        /// <summary>
        /// At most 4 lines are produced per call; n counts lines, not deaths, so two deaths can use
        /// up the budget.
        /// </summary>
        private void ReportDeaths()
        {
            if (!C.Comms.Value || !C.Chatter.Value) return;
            int n = 0;
            foreach (Agent dead in m_deadAgents)
            {
                if (n >= 4) return;
                Agent killer = null, witness = null;
                float bestK = float.MaxValue, bestW = 10f;
                // The killer is the nearest enemy whose target was the dead agent. The witness is
                // the nearest active teammate within 10 m.
                foreach (Agent a in m_agents)
                {
                    float d = Flat(a.pos, dead.pos);
                    if (a.team != dead.team && a.target == dead && d < bestK) { bestK = d; killer = a; }
                    if (a.team == dead.team && a.active && d < bestW) { bestW = d; witness = a; }
                }
                if (killer != null && UnityEngine.Random.value < 0.6f)
                {
                    // left counts the team's listed members plus its downed ones. At 0 a fixed
                    // final line is used, from 1 to 6 a kill line plus the count, and above that a
                    // plain kill line.
                    int left = m_team[dead.team].Count + m_downed.Count(d => d.team == dead.team);
                    string line = left == 0 ? Loc.T("Последний! Чисто!") : left <= 6 ? Pick(s_kill) + Loc.F(" Осталось {0}!", left) : Pick(s_kill);
                    SayLater(killer, line, 0.3f);
                    n++;
                }
                // A witness speaks with a 55% chance, 0.5 s after the killer's line.
                if (witness != null && UnityEngine.Random.value < 0.55f)
                {
                    // the witness's nerve picks the line: sad, panicked,
                    // vengeful or a plain man-down call
                    string line = (C.SadTalk.Value && UnityEngine.Random.value < 0.30f) ? Pick(s_sadWitness)
                             : witness.courage < 0.35f ? Pick(s_panic)
                             : witness.courage > 0.8f ? Pick(s_avenge) : Pick(s_manDown);
                    SayLater(witness, line, 0.8f);
                    n++;
                }
            }
        }
        /// <summary>
        /// When PreBattleTalk handles the moment, nothing else in this method runs.
        /// </summary>
        private void Chatter(float now)
        {
            if (PreBattleTalk(now)) return;       // parade ground: banter, not
            if (!C.Chatter.Value) return;          //   barks
            // ranged in a long reload
            foreach (Agent a in m_agents)
            {
                // A reload bark needs an active shooter with an enemy within 1.3× its attack
                // range, and both of its timers elapsed.
                if (!a.active || !a.ranged || now < a.nextReloadBark || now < a.nextShout) continue;
                if (a.nearestEnemy == null || a.nearestEnemyDist > a.attackRange * 1.3f) continue;
                Weapon w = RangedWeapon(a.data);
                if (w == null) continue;
                // wait is the remaining cooldown divided by attack speed, with speed floored at
                // 0.1. For example, cooldown 3 with counter 0.5 at speed 1 gives 2.5 s, which is
                // long enough to bark. The next reload bark then waits 10–15 s.
                float wait = (w.internalCooldown - w.internalCounter) / Mathf.Max(0.1f, w.attackSpeedM);
                if (wait >= 1.5f) { a.nextReloadBark = now + 10f + UnityEngine.Random.value * 5f; Shout(a, MsgType.Reload, a.nearestEnemy, Pick(s_reload), now); }
            }
            for (int t = 0; t < 2; t++)
            {
                TeamState tm = m_teams[t];
                if (tm.count == 0) continue;
                // contact report
                Agent spotter = null;
                // The spotter is the first active member, in list order, that sees an enemy target
                // within 45 m.
                foreach (Agent a in m_team[t])
                    if (a.active && a.data.CanSeeTarget && a.target != null && a.target.team != t && Flat(a.pos, a.target.pos) < 45f)
                    { spotter = a; break; }
                if (spotter != null)
                {
                    tm.lastSeen = now;
                    // Contact is announced only when it begins. The leader's follow-up order comes
                    // 1 s later, and only if the leader is not the spotter. Contact clears 8 s
                    // after the last sighting.
                    if (!tm.contact)
                    {
                        tm.contact = true;
                        Say(spotter, Pick(s_contact));
                        spotter.nextShout = now + 3f;
                        Agent leader = MainLeader(tm);
                        if (leader != null && leader != spotter) SayLater(leader, Pick(s_contactOrder), 1.0f);
                    }
                }
                else if (tm.contact && now - tm.lastSeen > 8f) tm.contact = false;
                // lines traded while fighting
                if (tm.contact) CombatTalk(t, now);
                // small talk
                if (tm.contact || now < tm.nextChatter) continue;
                // Small talk is skipped while any member has an enemy within 30 m. The timer is
                // not reset then, so the check repeats on the next call.
                float near = float.MaxValue;
                foreach (Agent a in m_team[t]) near = Mathf.Min(near, a.nearestEnemyDist);
                if (near < 30f) continue;          // talk is for quiet ground
                // The timer is reset before the speaker is checked, so an inactive random pick
                // uses up the turn.
                tm.nextChatter = now + UnityEngine.Random.Range(7f, 13f);
                List<Agent> members = m_team[t];
                Agent speaker = members[UnityEngine.Random.Range(0, members.Count)];
                if (!speaker.active) continue;
                // The reply comes from the nearest other active member within 9 m. PickTalk
                // returns a pair: the second line goes to that member 1.3 s later, or is not
                // spoken if nobody is close.
                Agent reply = null; float rd = 9f;
                foreach (Agent a in members)
                    if (a != speaker && a.active) { float d = Flat(a.pos, speaker.pos); if (d < rd) { rd = d; reply = a; } }
                var line = PickTalk(s_smallTalk);
                Say(speaker, line[0]);
                if (reply != null) SayLater(reply, line[1], 1.3f);
            }
        }
        // ── talking under fire ─────────────────────────────────────────────
        // Per team, every few seconds: a fighter near the enemy barks a line,
        // or trades a pair of lines with a squadmate right beside him.
        private void CombatTalk(int t, float now)
        {
            // The team's 4–8 s timer is reset even when nobody ends up speaking.
            if (!C.Chatter.Value || now < m_nextCombatTalk[t]) return;
            m_nextCombatTalk[t] = now + UnityEngine.Random.Range(4f, 8f);
            List<Agent> members = m_team[t];
            if (members.Count == 0) return;
            Agent a = null;
            // Up to 6 random picks, repeats possible, look for an active, standing member with an
            // enemy under 30 m and an elapsed shout timer. If none qualifies, the team stays
            // silent.
            for (int tries = 0; tries < 6 && a == null; tries++)
            {
                Agent c = members[UnityEngine.Random.Range(0, members.Count)];
                if (c.active && !c.downed && now >= c.nextShout && c.nearestEnemyDist < 30f) a = c;
            }
            if (a == null) return;
            // sometimes a back-and-forth with someone right beside them
            if (UnityEngine.Random.value < 0.35f)
            {
                // The partner is the nearest other standing member within 10 m. Both speakers get
                // a 3 s shout cooldown.
                Agent b = members.Where(m => m != a && m.active && !m.downed && Flat(m.pos, a.pos) < 10f).OrderBy(m => Flat(m.pos, a.pos)).FirstOrDefault();
                if (b != null)
                {
                    var line = (C.SadTalk.Value && UnityEngine.Random.value < 0.25f) ? PickTalk(s_sadPairs) : PickTalk(s_combatPairs);
                    Say(a, line[0]);
                    a.nextShout = now + 3f;
                    SayLater(b, line[1], 1.1f);
                    b.nextShout = now + 3f;
                    return;
                }
            }
            // hurt men complain, the rest trash-talk; melee still far off charges
            string s = a.hp01 < 0.5f && UnityEngine.Random.value < 0.40f ? Pick(s_hurtFight) : (a.ranged ? Pick(s_shoot) : Pick(s_fight));
            if (!a.ranged && a.nearestEnemyDist > 6f) s = Pick(s_charge);
            // the lower health and nerve, the likelier a sad line while out
            // of range
            float sad = 0.12f + (1f - a.hp01) * 0.25f + (1f - a.courage) * 0.10f;
            if (C.SadTalk.Value && !a.data.inRange && UnityEngine.Random.value < sad)
                s = Pick(s_sadFight);
            Say(a, s);
            a.nextShout = now + 3f;
        }

        // Barks for tactical decisions: a line when an agent's mode changes.
        private void IntentBarks(float now)
        {
            if (!C.Comms.Value || !C.Chatter.Value) return;
            foreach (Agent a in m_agents)
            {
                // lastMode is updated on every change, even when no line follows, so each change
                // gets exactly one 45% chance. Modes with no entry in s_intent are never voiced.
                if (a.mode == a.lastMode) continue;
                a.lastMode = a.mode;
                if (now < a.nextShout || UnityEngine.Random.value > 0.45f) continue;
                string[] pool;
                if (!s_intent.TryGetValue(a.mode, out pool)) continue;
                Say(a, Pick(pool));
                a.nextShout = now + 5f;
            }
        }
        // ── edge guard: don't steer onto a ledge ───────────────────────────
        // Downward rays ahead of a moving agent: floor dropping more than the
        // configured limit below its own means a ledge.
        private float GroundY(Vector3 p, float up, float down, out bool hit)
        {
            // The ray starts `up` above p and reaches `down` below it. On a miss, the bottom of
            // the ray (p.y - down) is returned with hit false.
            RaycastHit h;
            if (Physics.Raycast(p + Vector3.up * up, Vector3.down, out h, up + down, m_mask)) { hit = true; return h.point.y; }
            hit = false; return p.y - down;
        }
        // how far the floor drops ahead of `a` along dir (99 = nothing there)
        private float DropAhead(Agent a, Vector3 dir, float dist, float myGround)
        {
            // The probe looks from 1.2 m above to 10 m below the point, so 99 means no floor
            // within that depth.
            bool h; float gy = GroundY(a.pos + dir * dist, 1.2f, 10f, out h);
            return h ? myGround - gy : 99f;
        }
        // where nav is willing to take an agent from here: snaps to the mesh,
        // so the snapped point being flush AND on the floor decides it
        private bool NavWalkable(Vector3 p, float myGround)
        {
            // The point is set to the agent's own floor height before snapping. The snapped point
            // must lie within 0.3 m flat of it and must not fall EdgeDrop or more below. Real
            // floor must then lie within 0.5 m of the snapped height.
            if (!NavAvailable) return false;
            p.y = myGround;
            Vector3 n = Snap(p);
            if (Flat(n, p) >= 0.3f || myGround - n.y >= C.EdgeDrop.Value) return false;
            bool h; float gy = GroundY(n, 0.6f, 3f, out h);
            return h && Mathf.Abs(gy - n.y) < 0.5f;
        }
        // True if the floor ahead along `dir` drops past the limit: near
        // probes first, then farther ones out to what speed covers in ~0.6s.
        // `deep` means a hole or a drop well past the limit.
        private bool EdgeAhead(Agent a, Vector3 dir, float myGround, float speed, out bool deep)
        {
            deep = false;
            float lim = C.EdgeDrop.Value;
            // Probe three points across the walking line when close, not one:
            // the footprint is ~0.44m wide and a single dead-centre ray lets a
            // corner run off the edge.
            Vector3 lat = new Vector3(dir.z, 0f, -dir.x) * 0.22f;
            bool dropFound = false;
            // Probes closer than 1.1 m use three rays (centre, left and right at 0.22 m), farther
            // probes use one. Any probe whose drop exceeds the limit sets `dropFound`.
            foreach (float dist in s_edgeNear)
                for (int i = 0; i < (dist < 1.1f ? 3 : 1); i++)
                {
                    Vector3 p = a.pos + dir * dist + (i == 1 ? lat : i == 2 ? -lat : Vector3.zero);
                    bool h; float gy = GroundY(p, 1.2f, 10f, out h);
                    float d = h ? myGround - gy : 99f;
                    // A drop is deep when no floor is found within 10 m, or when it is more than 3
                    // m past the limit.
                    if (d > lim) { dropFound = true; if (!h || d > lim + 3f) deep = true; }
                }
            // A deep drop close by returns at once, without the far probes.
            if (deep) return true;
            // Far probes start at 2.2 m and step 0.6 m out to speed × 0.6, clamped to 2.2–3.4 m.
            // At speed 3 only 2.2 m is probed; at speed 5 (3.0 m) both 2.2 and 2.8 are probed.
            // These far probes need a drop 0.8 m past the limit.
            float far = Mathf.Clamp(speed * 0.6f, 2.2f, 3.4f);   // ~0.6s of travel
            for (float dist = 2.2f; dist <= far + 0.01f; dist += 0.6f)
            {
                bool h; float gy = GroundY(a.pos + dir * dist, 1.2f, 10f, out h);
                float d = h ? myGround - gy : 99f;
                if (d > lim + 0.8f) { dropFound = true; if (!h || d > lim + 3f) deep = true; }
            }
            return dropFound;
        }
        // Live per-agent check, runs every tick: moving agents have their
        // heading probed; a drop ahead means trying detour angles toward the
        // agent's side, else backing off or stopping.
        private void EdgeGuard(Agent a, float now)
        {
            // Player-possessed, downed and stopped agents are skipped, as is everything when the
            // mask is 0.
            if (!C.EdgeGuard.Value || m_mask == 0 || a.data == null || a.downed) return;
            if (a.api != null && a.api.IsPossessed) return;   // hands off a player
            if (a.forceStop || a.absSpeed == 0f) return;      // parked: nothing to steer
            Vector3 dir;
            // The heading is the steer direction, else horizontal velocity over 0.5 m/s while
            // navigating, else the movement-direction object. Otherwise it is raw velocity, but
            // only above 0.35 m/s, since 0.1225 = 0.35².
            if (a.steer) dir = a.steerDir;
            else if (a.hasNavDest)
            {
                Rigidbody r = a.data.mainRig;
                Vector3 v = r != null ? r.velocity : Vector3.zero; v.y = 0f;
                if (v.sqrMagnitude > 0.25f) dir = v;
                else if (a.data.groundedMovementDirectionObject != null) dir = a.data.groundedMovementDirectionObject.forward;
                else return;
            }
            else
            {
                Rigidbody r = a.data.mainRig;
                if (r == null) return;
                Vector3 v = r.velocity;
                if (new Vector2(v.x, v.z).sqrMagnitude < 0.1225f) return;   // nobody is walking
                dir = v;
            }
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) return;
            dir.Normalize();
            bool hit;
            // Own floor is sought from 0.3 m above to 4 m below; an agent with no floor under it
            // is not guarded.
            float myGround = GroundY(a.pos, 0.3f, 4f, out hit);
            if (!hit) return;
            float lim = C.EdgeDrop.Value;
            Rigidbody mr = a.data.mainRig;
            float speed = mr != null ? new Vector2(mr.velocity.x, mr.velocity.z).magnitude : 0f;
            bool edge = EdgeAhead(a, dir, myGround, speed, out bool deep);
            // Nav happily routes along floor edges, and stopping here would
            // just leave the agent wedged at the navmesh border. When the drop
            // is shallow and nav has walkable floor ahead, trust nav.
            if (edge && !deep && a.hasNavDest && NavWalkable(a.pos + dir * 1.2f, myGround)) edge = false;
            if (!edge)
            {
                // With no edge ahead, a detour found within the last 0.8 s keeps steering the
                // agent.
                if (now < a.edgeUntil && a.edgeDir != Vector3.zero) SetSteer(a, a.edgeDir, 1f, "edge");
                return;
            }
            a.edgeStopAt = now;
            // try the detour angles toward the agent's own side; a found
            // detour is kept for a short while
            Vector3 alt = Vector3.zero;
            // Detour angles are tried in s_edgeAngles order, mirrored by the sign of a.side. The
            // first one with no edge ahead and not Blocked within 1.2 m is taken.
            foreach (float ra in s_edgeAngles)
            {
                Vector3 cand = Quaternion.AngleAxis(ra * (a.side > 0 ? 1f : -1f), Vector3.up) * dir;
                if (!EdgeAhead(a, cand, myGround, speed, out _) && !Blocked(a.pos, cand, 1.2f)) { alt = cand; break; }
            }
            if (alt != Vector3.zero)
            {
                a.edgeDir = alt; a.edgeUntil = now + 0.8f;
                SetSteer(a, alt, 1f, "edge");
            }
            else if (DropAhead(a, dir, 0.6f, myGround) > lim || DropAhead(a, dir, 0.35f, myGround) > lim)
            { SetSteer(a, -dir, 1f, "edge-back"); a.absSpeed = 0.5f; a.edgeUntil = 0f; }   // stepped off: back off the way you came
            else { SetSteer(a, dir, 1f, "edge-stop"); a.absSpeed = 0f; a.edgeUntil = 0f; }
            // The nav destination is dropped whenever an edge was found, so nav cannot steer the
            // agent straight back over it.
            a.hasNavDest = false;
            if (C.Comms.Value && C.Chatter.Value && now >= a.nextShout && UnityEngine.Random.value < 0.15f)
            { Say(a, Pick(s_edge)); a.nextShout = now + 6f; }
        }
        // ── high ground ─────────────────────────────────────────────────────
        // Shooters with a target in reach look for a perch on two rings around
        // them (5m and 9m): higher floor the navmesh reaches, in range of the
        // target with a clear line of fire, away from the nearest enemy and
        // back from its own edge. A chosen perch is held for up to 12s while
        // the shot from it stays open.
        private bool HighGround(Agent a, float now)
        {
            // The search needs the HighGround option, a shooter, a collision mask and an enemy
            // target. It gives up the perch when an enemy threatens in melee or comes within 8 m.
            if (!C.HighGround.Value || !a.ranged || m_mask == 0) return false;
            Agent v = a.target;
            if (v == null || v.team == a.team) { a.highUntil = 0f; return false; }
            if (a.meleeThreatClose || a.nearestEnemyDist < 8f) { a.highUntil = 0f; return false; }
            // Already committed: drop the spot if the shot broke, otherwise
            // walk there and face the target.
            if (now < a.highUntil)
            {
                // The perch is dropped if the target moves beyond 1.05× attack range of it, or the
                // line from 1.2 m above the perch to the target is blocked. Within 1 m of the perch,
                // the agent stops and turns toward the target.
                if (Flat(a.highGoal, v.pos) > a.attackRange * 1.05f
                    || !HasLos(a.highGoal + Vector3.up * 1.2f, v.pos)) { a.highUntil = 0f; return false; }
                Vector3 to = a.highGoal - a.pos; to.y = 0f;
                if (to.magnitude > 1f) { SetNav(a, a.highGoal, "high-ground", 0.9f); return true; }
                Vector3 d = v.pos - a.pos; d.y = 0f;
                SetSteer(a, d.sqrMagnitude > 0.001f ? d.normalized : a.fwd, 1f, "high-ground");
                a.absSpeed = 0f;
                return true;
            }
            // The search runs only every 4–6 s, and only for a target within 1.3× attack range.
            if (now < a.nextHighCheck) return false;
            a.nextHighCheck = now + 4f + UnityEngine.Random.value * 2f;
            if (Flat(a.pos, v.pos) > a.attackRange * 1.3f) return false;
            bool hit;
            float myGround = GroundY(a.pos, 0.3f, 4f, out hit);
            if (!hit) return false;
            Vector3 best = Vector3.zero; float bestS = 0f;
            // 24 candidates are checked: 12 directions, 30° apart, on each ring. A candidate must
            // be at least 1.5 m above the agent's floor, 6 m to 0.95× range from the target, and
            // at least 7 m from the nearest enemy. It also needs a clear line from 1.4 m above it
            // to the target, a snap point within 1 m in height and 1.5 m flat, and 1.2 m or more
            // from an edge.
            for (int ring = 0; ring < 2; ring++)
            {
                float rd = ring == 0 ? 5f : 9f;            // near ring first
                for (int k = 0; k < 12; k++)
                {
                    Vector3 dir = Quaternion.AngleAxis(k * 30f, Vector3.up) * Vector3.forward;
                    Vector3 cand;
                    if (!Ground(a.pos + dir * rd, out cand)) continue;
                    float up = cand.y - myGround;
                    if (up < 1.5f) continue;
                    float vd = Flat(cand, v.pos);
                    if (vd > a.attackRange * 0.95f || vd < 6f) continue;
                    if (a.nearestEnemy != null && Flat(cand, a.nearestEnemy.pos) < 7f) continue;  // not a melee magnet
                    if (Physics.Linecast(cand + Vector3.up * 1.4f, v.pos + Vector3.up * 0.5f, m_mask)) continue;
                    Vector3 snapped = Snap(cand);
                    if (Mathf.Abs(snapped.y - cand.y) > 1f || Flat(snapped, cand) > 1.5f) continue;  // not reachable
                    float edge = C.HighPerch.Value ? EdgeDist(snapped) : 3f;
                    if (edge < 1.2f) continue;
                    // For example, a 3 m rise on the 5 m ring with 2 m to the edge scores 4.5 −
                    // 1.5 + 1.0 = 4.0. A 6 m rise on the 9 m ring with the HighPerch option off
                    // (edge 3, capped at 2.7) scores 9 − 2.7 + 1.35 = 7.65. Any candidate that
                    // passes the filters scores above 0.
                    float score = Mathf.Min(up, 6f) * 1.5f                 // height gained
                                  - rd * 0.3f                              // 5m beats 9m
                                  + Mathf.Min(edge, 2.7f) * 0.5f;          // well back from the lip
                    if (score > bestS) { bestS = score; best = snapped; }
                }
            }
            // A zero vector means no candidate passed the filters.
            if (best == Vector3.zero) return false;
            a.highGoal = best;
            a.highUntil = now + 12f;
            if (C.Comms.Value && C.Chatter.Value && now >= a.nextShout && UnityEngine.Random.value < 0.35f)
            { Say(a, Pick(s_high)); a.nextShout = now + 5f; }
            SetNav(a, best, "high-ground", 0.9f);
            return true;
        }
        private bool BadShotMoment(Agent a, float now)
        {
            // Returns true while the shot is judged poor and patience has not run out. Every early
            // exit resets the timer.
            if (!C.Accuracy.Value || a.target == null || a.data == null) { a.badShotSince = -1f; return false; }
            if (a.api != null && a.api.IsPossessed) { a.badShotSince = -1f; return false; }
            bool unsteady = false;
            Agent t = a.target;
            Vector3 toT = t.pos - a.pos;
            float dist = new Vector2(toT.x, toT.z).magnitude;
            Rigidbody rb = a.data.mainRig;
            // An agent that has been out of Standing posture for over 0.8 s counts as settled,
            // which disables the fall, spin and muscle checks.
            bool settling = a.posture != 0 && now - a.postureSince > 0.8f;
            // 1) mid-fall / tumbling / off balance: except once settled on the
            //    ground, where the signals are jitter rather than instability
            if (!settling && rb != null && (Mathf.Abs(rb.velocity.y) > 2.2f || rb.angularVelocity.magnitude > 4f)) unsteady = true;
            if (!settling && a.data.muscleControl < 0.75f) unsteady = true;
            // 2) barrel pointed well off the target, never at point blank
            if (!unsteady)
            {
                RangeWeapon rw = RangedWeapon(a.data) as RangeWeapon;
                Transform muzzle = rw != null && s_shootPos != null ? s_shootPos(rw) : null;
                // The barrel check applies only beyond 2.5 m. It compares the flat muzzle heading
                // with the flat direction to the target and fails beyond 22°.
                if (muzzle != null && dist > 2.5f)
                {
                    Vector3 mf = muzzle.forward; mf.y = 0f;
                    Vector3 td = toT; td.y = 0f;
                    if (mf.sqrMagnitude > 0.001f && Vector3.Angle(mf, td) > 22f) unsteady = true;
                }
            }
            // 3) enemy is mid-air or flying right now, so the shot goes wide
            Rigidbody tr = t.data != null ? t.data.mainRig : null;
            // A target moving vertically faster than 3 m/s, more than 6 m away, spoils the shot.
            if (!unsteady && tr != null && Mathf.Abs(tr.velocity.y) > 3f && dist > 6f) unsteady = true;
            // 4) a squadmate is standing right next to the target
            if (!unsteady && dist > 6f)
            {
                foreach (Agent m in m_team[a.team])
                {
                    if (m == a || m.downed) continue;
                    if (Flat(m.pos, t.pos) < 1.3f) { unsteady = true; break; }
                }
            }
            if (!unsteady) { a.badShotSince = -1f; return false; }
            // badShotSince marks the start of an unbroken poor spell. With ShotPatience 0.5, a
            // spell starting at 10.0 returns true until 10.5 and false after, until a good moment
            // resets it.
            if (a.badShotSince < 0f) a.badShotSince = now;
            // give it one beat to steady, then fire anyway if it drags on
            return now - a.badShotSince < C.ShotPatience.Value;
        }
        // The target is seen, no lob arc works, and geometry blocks both the
        // straight line from the muzzle and the one a little above it: hold
        // fire for up to 3s.
        private bool TerrainBlocksShot(Agent a, float now)
        {
            if (!C.Accuracy.Value || m_mask == 0 || a.target == null) { a.blockedSince = -1f; return false; }
            // A usable lob arc means the shot is not treated as blocked.
            if (GetArc(a).ok) { a.blockedSince = -1f; return false; }
            Vector3 from = MuzzlePos(a);
            // The aim point is the target's main rigidbody, or 0.9 m above its position when no
            // rig is known.
            Vector3 to = a.data != null && a.data.targetMainRig != null ? a.data.targetMainRig.position : a.target.pos + Vector3.up * 0.9f;
            if (!Physics.Linecast(from, to, m_mask) || !Physics.Linecast(from, to + Vector3.up * 0.6f, m_mask))
            { a.blockedSince = -1f; return false; }
            // Fire is held for 3 s from the first blocked call; after that the method returns
            // false while the line stays blocked.
            if (a.blockedSince < 0f) a.blockedSince = now;
            return now - a.blockedSince < 3f;
        }
    }
}
