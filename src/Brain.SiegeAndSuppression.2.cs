/*
 * Runs the team's set-piece tactics: siege ambushes, near-miss suppression and danger zones, blind
 * suppressive fire, punishing reloads and suppressed enemies, guarded danger crossings and bait
 * runs. A siege starts in TryStartSiege and is shared by its members through Agent.siege. Each
 * update SiegeUpdate prunes and rechecks it and ends it either by firing (SiegeFire) or by
 * standing down (EndSiege). Meanwhile SiegeDecide steers each member to a spot chosen by
 * FindSiegeSpot. SmartTick decays suppression and drives the per-team watchers, and SmartScan
 * turns projectile passes into suppression, danger zones and adaptation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Starts at most one new siege for team t per call, returning as soon as one is
        /// registered. A squad qualifies only if it is not under ranged threat, its nearest enemy
        /// is 25–90 away, and no siege of the team is already centred within 25 of it.
        /// </summary>
        private void TryStartSiege(int t, float now)
        {
            TeamState ts = m_teams[t];
            for (int i = 0; i < m_squads.Count; i++)
            {
                Squad sq = m_squads[i];
                if (sq.team != t || sq.count < 2 || sq.leader == null || sq.nearestEnemyDist < 25f ||
                    sq.nearestEnemyDist > 90f || sq.rangedThreat > 0) continue;
                bool dup = false;
                foreach (SiegeState o in m_sieges[t])
                    if (Flat(o.center, sq.center) < 25f) { dup = true; break; }
                if (dup) continue;
                Agent lead = sq.leader;
                if (!SiegeFree(lead, now) || lead.suppression > 0.5f) continue;
                bool rushed = ts.Holding(now);
                Agent trig = null;
                Vector3 threat = Vector3.zero;
                // Looks for an enemy whose last sighting is 25–90 from the squad and whose
                // horizontal velocity points at the squad. pv is not normalized, so the 0.6 test
                // means a speed component toward the centre above 0.6, not an angle. When the team
                // is holding, any qualifying enemy triggers.
                foreach (Agent r in m_team[1 - t])
                {
                    if (r.downed || !Intel(lead, r, 12f, out Sighting s)) continue;
                    float d = Flat(s.pos, sq.center);
                    if (d < 25f || d > 90f) continue;
                    Rigidbody erig = r.data != null ? r.data.mainRig : null;
                    Vector3 pv = erig != null ? erig.velocity : Vector3.zero;
                    pv.y = 0f;
                    Vector3 toc = sq.center - r.pos;
                    toc.y = 0f;
                    if ((toc.sqrMagnitude > 0.001f && Vector3.Dot(pv, toc.normalized) > 0.6f) || rushed)
                    { trig = r; threat = s.pos; break; }
                }
                if (trig == null) continue;
                // Holding raises the start chance by 1.6×, so a SiegeChance of 0.5 becomes 0.8.
                if (UnityEngine.Random.value > C.SiegeChance.Value * (rushed ? 1.6f : 1f)) continue;
                SiegeState st = new SiegeState
                {
                    team = t, phase = SiegePhase.Setting, leader = lead, since = now,
                    until = now + C.SiegeTime.Value, threat = threat
                };
                // Members are squad mates that are free, calm, not in melee and within 18 of the
                // squad centre; fewer than two abandons this squad.
                foreach (Agent m in m_team[t])
                    if (m.squad == i && SiegeFree(m, now) && m.suppression <= 0.5f &&
                        m.meleeAttackersClose <= 0 && Flat(m.pos, sq.center) <= 18f) st.m.Add(m);
                if (st.m.Count < 2) continue;
                // Keeps the ten members closest to the centre. This is also the only case where
                // st.m[0] is guaranteed to be the closest member.
                if (st.m.Count > 10)
                {
                    Vector3 c0 = sq.center;
                    st.m.Sort((x, y) => Flat(x.pos, c0).CompareTo(Flat(y.pos, c0)));
                    st.m.RemoveRange(10, st.m.Count - 10);
                }
                // When the squad leader was filtered out, the first listed member leads; without
                // the cap above that is simply the first in team order.
                if (!st.m.Contains(lead)) st.leader = st.m[0];
                int ranged = 0;
                float minR = 99f;
                foreach (Agent m in st.m)
                {
                    m.siege = st;
                    m.hasSiegeSpot = false;
                    // hp01 is snapshotted so SiegeUpdate can break the siege once a member loses
                    // more than 0.04 of it.
                    m.siegeHp = m.hp01;
                    // A zero search time lets SiegeDecide look for a spot on the member's first
                    // think.
                    m.siegeSearchAt = 0f;
                    if (m.ranged)
                    {
                        ranged++;
                        minR = Mathf.Min(minR, m.attackRange);
                    }
                }
                // The trigger radius follows the shortest ranged reach. A minimum range of 30
                // gives 21, and a minimum of 10 gives 7, which is clamped up to 12. An all-melee
                // siege uses 9.
                st.trigR = ranged > 0 ? Mathf.Clamp(minR * 0.7f, 12f, 28f) : 9f;
                SiegeCenter(st);
                if (C.Comms.Value)
                {
                    Say(st.leader, Pick(s_siegeSet));
                    st.leader.nextShout = now + 5f;
                    Agent second = st.m.Find(x => x != st.leader);
                    if (second != null && UnityEngine.Random.value < 0.6f)
                    {
                        SayLater(second, Pick(s_siegeAck), 1.5f);
                        second.nextShout = now + 5f;
                    }
                }
                m_sieges[t].Add(st);
                return;
            }
        }

        /// <summary>
        /// Sets the centre to the mean member position. The Max guard avoids dividing by zero, so
        /// an empty list yields the origin.
        /// </summary>
        private void SiegeCenter(SiegeState st)
        {
            Vector3 c = Vector3.zero;
            foreach (Agent m in st.m) c += m.pos;
            st.center = c / Mathf.Max(1, st.m.Count);
        }

        /// <summary>
        /// Only clears Agent.siege when it still points at this siege, so a member already moved to
        /// another siege keeps that link. Every listed member still gets the cooldown, and the list
        /// itself is left intact.
        /// </summary>
        private void EndSiege(SiegeState st, float now, float cd)
        {
            foreach (Agent m in st.m)
            {
                if (m.siege == st) m.siege = null;
                m.hasSiegeSpot = false;
                m.siegeCd = now + cd;
            }
            st.phase = SiegePhase.None;
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip entries. Downed members force an immediate
        /// break. Members that were not seen this tick, switched siege, got a player order or are
        /// possessed are dropped quietly.
        /// </summary>
        private void SiegeUpdate(SiegeState st, float now)
        {
            bool breakQuick = false;
            for (int i = st.m.Count - 1; i >= 0; i--)
            {
                Agent m = st.m[i];
                if (m.downed) { breakQuick = true; m.siege = null; st.m.RemoveAt(i); continue; }
                if (m.seen != m_tick || m.siege != st || m.pOrder != JobClient.Order.None ||
                    (m.api != null && m.api.IsPossessed)) { if (m.siege == st) m.siege = null; st.m.RemoveAt(i); continue; }
                // A member that was hurt, suppressed or engaged in melee blows the ambush early.
                if (m.hp01 < m.siegeHp - 0.04f || m.suppression > 0.5f || m.meleeAttackersClose > 0) breakQuick = true;
            }
            if (st.m.Count == 0) { st.phase = SiegePhase.None; return; }
            if (st.leader == null || !st.m.Contains(st.leader)) st.leader = st.m[0];
            SiegeCenter(st);
            bool present = false;
            bool trouble = breakQuick;
            Agent lookAt = null;
            float lookDist = float.MaxValue;
            bool anyHide = false;
            // Any live enemy within 90 keeps the siege alive. A fresher sighting closer to the
            // centre than the stored threat replaces it, so the threat point only moves inward.
            foreach (Agent e in m_team[1 - st.team])
            {
                if (e.downed) continue;
                float d = Flat(e.pos, st.center);
                if (d < 90f) present = true;
                if (d < 90f && Intel(st.leader, e, 3f, out Sighting fresh) &&
                    Flat(fresh.pos, st.center) < Flat(st.threat, st.center)) st.threat = fresh.pos;
                // Only enemies inside the trigger radius can spring the trap.
                if (d > st.trigR) continue;
                bool seesUs = false;
                foreach (Agent m in st.m)
                    if (Intel(e, m, 2f, out Sighting s) && s.look.sqrMagnitude > 0.001f) { seesUs = true; break; }
                Vector3 toc = st.center - e.pos;
                toc.y = 0f;
                // pointed means the enemy faces the centre within about 53 degrees (dot above
                // 0.6).
                bool pointed = toc.sqrMagnitude > 0.001f && Vector3.Dot(e.fwd, toc.normalized) > 0.6f;
                // && binds tighter than ||, so an enemy counts as exposed either when it is
                // engaging someone outside this siege or when it is reloading.
                bool exposed = e.data != null && e.data.inRange && e.target != null && e.target.siege != st ||
                               now < e.reloadUntil;
                // The trap is sprung by an enemy that is closer than 8, exposed, or unaware
                // (neither seeing a member nor facing the centre). The nearest such enemy becomes
                // the shared target. An enemy that is alert and watching counts as hiding instead.
                if (d < 8f || exposed || (!seesUs && !pointed))
                {
                    trouble = true;
                    if (d < lookDist) { lookDist = d; lookAt = e; }
                }
                else anyHide = true;
            }
            // Alert enemies are tolerated for 1 + 3×discipline seconds before the siege fires
            // anyway; discipline 0.5 waits 2.5 s. The timer resets only once no alert enemy
            // remains.
            if (!trouble && anyHide)
            {
                if (st.seenSince < 0f) st.seenSince = now;
                if (now - st.seenSince > 1f + 3f * st.leader.discipline) trouble = true;
            }
            else if (!anyHide) st.seenSince = -1f;
            // Firing takes priority over standing down, so a siege can still fire in the same
            // update in which it would otherwise time out.
            if (trouble && st.phase >= SiegePhase.Setting) { SiegeFire(st, lookAt, breakQuick, now); return; }
            if (!present || now > st.until)
            {
                if (C.Comms.Value && now >= st.leader.nextShout)
                { Say(st.leader, Pick(s_siegeOff)); st.leader.nextShout = now + 5f; }
                EndSiege(st, now, 30f);
                return;
            }
            // The siege moves to Holding once every member stands within 1.1 of its spot or 7 s
            // have passed. The 1.1 threshold is looser than SiegeDecide's 0.9 arrival distance, so
            // arrived members count.
            if (st.phase == SiegePhase.Setting)
            {
                bool set = true;
                foreach (Agent m in st.m)
                    if (!m.hasSiegeSpot || Flat(m.pos, m.siegeSpot) > 1.1f) { set = false; break; }
                if (set || now - st.since > 7f) st.phase = SiegePhase.Holding;
            }
            else if (C.Comms.Value && C.Chatter.Value && UnityEngine.Random.value < 0.02f && now >= st.leader.nextShout)
            {
                Say(st.leader, Pick(s_siegeWait));
                st.leader.nextShout = now + 10f;
            }
        }

        /// <summary>
        /// blown marks a break caused by damage, downing or melee rather than a deliberate trigger.
        /// The deliberate case alone adds the suppression shock and the enemy reaction line. Ending
        /// here sets a 40 s cooldown, versus 30 s for standing down.
        /// </summary>
        private void SiegeFire(SiegeState st, Agent trig, bool blown, float now)
        {
            if (C.Comms.Value)
            {
                Say(st.leader, Pick(blown ? s_siegeBlown : s_siegeFire));
                st.leader.nextShout = now + 3f;
            }
            List<Agent> en = m_team[1 - st.team];
            foreach (Agent m in st.m)
            {
                Agent best = null;
                // The search limit is the attack range for ranged members and 25 for melee. The
                // shared target wins when it is inside that limit; otherwise the nearest live
                // enemy inside it is chosen, with bd shrinking as closer ones are found.
                float bd = m.ranged ? m.attackRange : 25f;
                if (trig != null && Flat(trig.pos, m.pos) < bd) best = trig;
                else foreach (Agent e in en)
                {
                    if (e.downed) continue;
                    float d = Flat(e.pos, m.pos);
                    if (d < bd) { bd = d; best = e; }
                }
                if (best != null)
                {
                    m.focusTarget = best;
                    m.focusUntil = now + 4f;
                    // Zeroing nextRetarget makes the new focus take effect on the next think.
                    m.nextRetarget = 0f;
                }
                if (!m.ranged)
                {
                    m.chargeUntil = now + 6f;
                    if (best != null) { m.helpTarget = best; m.helpUntil = now + 6f; }
                }
            }
            if (!blown)
            {
                Agent shocker = null;
                // Enemies within trigR + 8 of the centre get 2.5 suppression, capped at 10. The
                // first of them whose team passes TeamSmart voices the surprise 0.7 s later.
                foreach (Agent e in en)
                {
                    if (e.downed || Flat(e.pos, st.center) > st.trigR + 8f) continue;
                    if (C.Suppression.Value) e.suppression = Mathf.Min(e.suppression + 2.5f, 10f);
                    if (shocker == null && TeamSmart(e.team)) shocker = e;
                }
                if (shocker != null && C.Comms.Value) SayLater(shocker, Pick(s_siegeShock), 0.7f);
            }
            EndSiege(st, now, 40f);
        }

        /// <summary>
        /// Returns true whenever the agent's movement is owned by a live siege. A siege that has
        /// ended clears the agent's link and hands control back.
        /// </summary>
        private bool SiegeDecide(Agent a, float now)
        {
            SiegeState st = a.siege;
            if (st == null) return false;
            if (st.phase == SiegePhase.None) { a.siege = null; return false; }
            Vector3 toT = st.threat - a.pos;
            toT.y = 0f;
            // Falls back to the agent's facing when the threat is on top of it, so normalizing
            // never divides by a near-zero length.
            toT = toT.sqrMagnitude > 0.001f ? toT.normalized : a.fwd;
            if (!a.hasSiegeSpot)
            {
                // Spot searches are rationed by the shared m_siegeBudget and by a 2 s per-agent
                // retry. An agent that gets no search this think holds still facing the threat.
                if (m_siegeBudget > 0 && now >= a.siegeSearchAt)
                {
                    m_siegeBudget--;
                    a.siegeSearchAt = now + 2f;
                    a.siegeSpot = FindSiegeSpot(a, st);
                    // The spot counts as found even when FindSiegeSpot returns the agent's own
                    // position because no candidate scored.
                    a.hasSiegeSpot = true;
                }
                else { a.forceStop = true; SetSteer(a, toT, 1f, "siege"); a.absSpeed = 0f; a.ignoreInRange = true; a.postureForce = 1; return true; }
            }
            if (Flat(a.pos, a.siegeSpot) > 0.9f)
            {
                GoTo(a, a.siegeSpot, "siege-go");
                return true;
            }
            a.forceStop = true;
            SetSteer(a, toT, 1f, "siege");
            a.absSpeed = 0f;
            a.ignoreInRange = true;
            // At the spot, a ranged member takes posture 2 when PostureAllowed permits it; melee
            // members and other cases use posture 1.
            a.postureForce = a.ranged && PostureAllowed(a) >= 2 ? 2 : 1;
            return true;
        }

        /// <summary>
        /// Scores candidate points on each ring around the siege centre and returns the best one,
        /// or the agent's current position if every candidate is rejected. A ring of 0 yields one
        /// point. Other rings yield 12 points at 30-degree steps starting from the direction toward
        /// the threat.
        /// </summary>
        private Vector3 FindSiegeSpot(Agent a, SiegeState st)
        {
            Vector3 best = a.pos;
            float bs = float.MinValue;
            Vector3 eye = st.threat + Vector3.up * 1.2f;
            Vector3 awayE = st.threat - st.center;
            awayE.y = 0f;
            Vector3 base0 = awayE.sqrMagnitude > 0.001f ? awayE.normalized : a.fwd;
            foreach (float ring in s_siegeRings)
            {
                int n = ring == 0f ? 1 : 12;
                for (int k = 0; k < n; k++)
                {
                    Vector3 dir = Quaternion.AngleAxis(k * 30f, Vector3.up) * base0;
                    if (!Ground(st.center + dir * ring, out Vector3 raw)) continue;
                    // Rejects points the snap moved more than 1 sideways or that sit over 3 above
                    // or below the centre. It also rejects points within 2 of a spot another
                    // member already holds.
                    Vector3 pos = Snap(raw);
                    if (Flat(pos, raw) > 1f) continue;
                    if (Mathf.Abs(pos.y - st.center.y) > 3f) continue;
                    bool taken = false;
                    foreach (Agent o in st.m)
                        if (o != a && o.hasSiegeSpot && Flat(o.siegeSpot, pos) < 2f) { taken = true; break; }
                    if (taken) continue;
                    // Linecast returns true when blocked. The test sights from knee height (0.5)
                    // and head height (1.5) to a point 1.2 above the threat.
                    bool low = Physics.Linecast(pos + Vector3.up * 0.5f, eye, m_mask);
                    bool high = Physics.Linecast(pos + Vector3.up * 1.5f, eye, m_mask);
                    float s;
                    if (a.ranged)
                    {
                        // Ranged members prefer cover at knee height with a clear line at head
                        // height (6). A blocked head-height line gives 3, and open ground gives
                        // −5. Points beyond attack range of the threat lose 2.
                        s = low && !high ? 6f : high ? 3f : -5f;
                        if (Flat(pos, st.threat) > a.attackRange) s -= 2f;
                    }
                    else
                    {
                        // Melee members prefer full concealment (5), then partial (2), and avoid
                        // open ground (−4). Points on the threat side get a bonus; a ring of 9
                        // straight toward the threat adds 1.5, and the far side subtracts 1.5.
                        s = high ? 5f : low ? 2f : -4f;
                        s += Vector3.Dot(dir, base0) * (ring / 9f) * 1.5f;
                    }
                    // Probes four directions (q·45 for q = 0, 2, 4, 6 gives 0, 90, 180, 270
                    // degrees) for a wall within 1.2. A single hit adds 0.5.
                    for (int q = 0; q < 8; q += 2)
                        if (Physics.Raycast(pos + Vector3.up * 0.6f, Quaternion.AngleAxis(q * 45f, Vector3.up) * Vector3.forward, 1.2f, m_mask))
                        { s += 0.5f; break; }
                    // Travel costs 0.15 per unit. For example, a ranged spot with knee cover, in
                    // range, against a wall and 10 away scores 6 + 0.5 − 1.5 = 5.
                    s -= Flat(a.pos, pos) * 0.15f;
                    if (s > bs) { bs = s; best = pos; }
                }
            }
            return best;
        }

        private void SmartTick(float now)
        {
            // Clamping dt to 0.5 stops a long gap from draining all suppression at once. At 0.7
            // per second, a full 10 takes about 14 s to reach 0.
            float dt = Mathf.Clamp(now - m_lastSmartTick, 0f, 0.5f);
            m_lastSmartTick = now;
            foreach (Agent m in m_agents)
                if (m.suppression > 0f) m.suppression = Mathf.Max(0f, m.suppression - dt * 0.7f);
            if (C.Suppression.Value || C.DangerZones.Value || C.Adaptation.Value) SmartScan(now);
            for (int t = 0; t < 2; t++)
            {
                if (C.PunishReload.Value) ReloadWatch(t, now);
                if (C.Suppression.Value) ExploitSuppressed(t, now);
                if (C.Bait.Value) BaitUpdate(t, now);
            }
        }

        /// <summary>
        /// The look-ahead window is 1.5 think intervals plus 0.05, so a projectile counts if it
        /// will pass close before the next few thinks.
        /// </summary>
        private void SmartScan(float now)
        {
            float tInt = C.ThinkInterval.Value * 1.5f + 0.05f;
            foreach (MoveTransform s in Patches.Projectiles)
            {
                if (s == null || !s.isActiveAndEnabled) continue;
                // A projectile's team and first-seen position are cached on first sight. That
                // position is used later as the shot origin for danger zones.
                if (!m_shotTeam.TryGetValue(s, out int shotTeam))
                {
                    TeamHolder th = s.GetComponent<TeamHolder>();
                    shotTeam = th != null ? (int)th.team : -1;
                    m_shotTeam[s] = shotTeam;
                    m_shotOrigin[s] = s.transform.position;
                }
                if (shotTeam < 0 || shotTeam > 1) continue;
                Vector3 sv = s.velocity;
                float spd2 = sv.sqrMagnitude;
                // Ignores projectiles slower than 3 units per second (9 squared).
                if (spd2 < 9f) continue;
                Vector3 c = s.transform.position;
                foreach (Agent m in m_team[1 - shotTeam])
                {
                    if (!m.active || m.downed || m.lastNearMiss == s) continue;
                    // Measures from a point 1 above the agent's position. Beyond 30 (900 squared)
                    // the projectile is ignored; otherwise t is the clamped time of closest
                    // approach.
                    Vector3 rel = m.pos + Vector3.up - c;
                    if (rel.sqrMagnitude > 900f) continue;
                    float t = Mathf.Clamp(Vector3.Dot(rel, sv) / spd2, 0f, tInt);
                    // Only a predicted pass within 3 counts. lastNearMiss stops the same
                    // projectile from counting again on later scans.
                    if ((rel - sv * t).sqrMagnitude > 9f) continue;
                    m.lastNearMiss = s;
                    if (C.Suppression.Value) m.suppression = Mathf.Min(m.suppression + 1f, 10f);
                    if (C.DangerZones.Value) AddZone(m, m_shotOrigin[s], now);
                    AdaptNearMiss(m, s);
                }
            }
            // Both caches are dropped together past 3000 entries. Projectiles still in flight then
            // record their current position as their origin.
            if (m_shotTeam.Count > 3000) { m_shotTeam.Clear(); m_shotOrigin.Clear(); }
        }

        /// <summary>
        /// With comms on, teammates within 4 also learn the zone.
        /// </summary>
        private void AddZone(Agent a, Vector3 from, float now)
        {
            AddZoneTo(a, from, now);
            if (!C.Comms.Value) return;
            foreach (Agent o in m_team[a.team])
                if (o != a && !o.downed && Flat(o.pos, a.pos) <= 4f) AddZoneTo(o, from, now);
        }

        /// <summary>
        /// A shot within 6 of a known zone merges into it. The zone moves 30% toward the new
        /// origin, so a zone at x = 0 hit from x = 5 moves to x = 1.5, and it also refreshes its
        /// time and counts the hit. Past 20 zones the oldest-added one is evicted.
        /// </summary>
        private static void AddZoneTo(Agent a, Vector3 from, float now)
        {
            for (int i = 0; i < a.zones.Count; i++)
                if (Flat(a.zones[i].pos, from) < 6f)
                { a.zones[i].pos = Vector3.Lerp(a.zones[i].pos, from, 0.3f); a.zones[i].at = now; a.zones[i].hits++; return; }
            if (a.zones.Count >= 20) a.zones.RemoveAt(0);
            a.zones.Add(new DangerZone { pos = from, at = now, hits = 1 });
        }

        private bool Suppressed(Agent a)
        {
            return C.Suppression.Value && a.suppression >= 3f;
        }

        /// <summary>
        /// Returns true while the agent is laying blind fire on its target's position. Outside a
        /// window, a new one starts only after the 1.5 s throttle and only when every gate below
        /// passes.
        /// </summary>
        private bool SuppressDecide(Agent a, float now)
        {
            if (!C.Suppression.Value || !a.ranged || a.data == null || (a.api != null && a.api.IsPossessed))
            { a.suppressUntil = 0f; return false; }
            Agent e = a.target;
            if (e == null || e.downed || e.team == a.team)
            { a.suppressUntil = 0f; return false; }
            if (now >= a.suppressUntil)
            {
                if (now < a.nextSuppress) return false;
                a.nextSuppress = now + 1.5f;
                Weapon w = RangedWeapon(a.data);
                // Requires a quick-cycling ranged weapon (cooldown under 1.5) and no usable arc or
                // direct view. In practice the fire goes where the target was last known.
                if (w == null || w.internalCooldown >= 1.5f || GetArc(a).ok || a.data.CanSeeTarget) return false;
                // The sighting must be at least 0.7 s old, so fresh contact is left to normal
                // engagement.
                if (!Intel(a, e, 10f, out Sighting ls) || UnityEngine.Time.time - ls.at < 0.7f) return false;
                if (Flat(ls.pos, a.pos) > a.attackRange * 1.1f || a.nearestEnemyDist < 8f) return false;
                int sup = 0;
                // At most two other teammates may already be suppressing the same target.
                foreach (Agent o in m_team[a.team])
                    if (o != a && o.target == e && now < o.suppressUntil) sup++;
                if (sup >= 2) return false;
                // The window lasts 3–5 s, and the next one cannot start until 2–4 s after it ends.
                a.suppressUntil = now + UnityEngine.Random.Range(3f, 5f);
                a.nextSuppress = a.suppressUntil + UnityEngine.Random.Range(2f, 4f);
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.4f)
                { Say(a, Pick(s_suppress)); a.nextShout = now + 5f; }
            }
            Vector3 fromT = e.pos - a.pos;
            fromT.y = 0f;
            a.forceStop = true;
            SetSteer(a, fromT.sqrMagnitude > 0.001f ? fromT.normalized : a.fwd, 1f, "suppress");
            a.absSpeed = 0f;
            if (C.ProneCover.Value) a.postureForce = 1;
            return true;
        }

        /// <summary>
        /// A calm window for the enemy is enforced by exploitUntil. Enemies at suppression 4 or
        /// more draw up to two idle melee teammates within 30 that have intel on them, and they
        /// rush for 5 s.
        /// </summary>
        private void ExploitSuppressed(int t, float now)
        {
            foreach (Agent e in m_team[1 - t])
            {
                if (!e.active || e.downed || e.suppression < 4f || now < e.exploitUntil) continue;
                int sent = 0;
                Agent caller = null;
                foreach (Agent o in m_team[t])
                {
                    if (sent >= 2 || o.ranged || o.downed || !o.active) continue;
                    if (o.api != null && o.api.IsPossessed) continue;
                    if (o.pOrder != JobClient.Order.None || o.rescueTarget != null) continue;
                    if (o.data != null && o.data.inRange) continue;
                    if (Flat(o.pos, e.pos) > 30f || !Intel(o, e, 15f, out _)) continue;
                    o.helpTarget = e; o.helpUntil = now + 5f;
                    o.focusTarget = e; o.focusUntil = now + 5f;
                    o.chargeUntil = now + 5f; o.nextRetarget = 0f;
                    sent++;
                }
                if (sent == 0) continue;
                // The 8 s cooldown is set only when someone was sent. The line is voiced by
                // whichever teammate is currently suppressing that enemy.
                e.exploitUntil = now + 8f;
                foreach (Agent o in m_team[t])
                    if (now < o.suppressUntil && o.target == e) { caller = o; break; }
                if (caller != null && C.Comms.Value && now >= caller.nextShout)
                { Say(caller, Pick(s_exploit)); caller.nextShout = now + 5f; }
            }
        }

        /// <summary>
        /// Detects the moment an enemy's ranged weapon goes on a cooldown of 1.5 s or more, and
        /// treats that as a reload lasting that long. Punishment stops 0.4 s before the reload
        /// ends.
        /// </summary>
        private void ReloadWatch(int t, float now)
        {
            foreach (Agent e in m_team[1 - t])
            {
                if (!e.active || e.downed || !e.ranged || e.data == null) continue;
                Weapon w = RangedWeapon(e.data);
                if (w == null) continue;
                bool cd = w.IsOnCooldown();
                if (cd && !e.wasOnCd && w.internalCooldown >= 1.5f)
                { e.reloadUntil = now + w.internalCooldown; e.reloadCalled = false; }
                e.wasOnCd = cd;
                if (now > e.reloadUntil - 0.4f) continue;
                Agent boundWith = null;
                foreach (Agent m in m_team[t])
                {
                    if (!m.active || m.downed) continue;
                    if (m.api != null && m.api.IsPossessed) continue;
                    if (now < m.nextPunish) continue;
                    if (!IntelLive(m, e, out _)) continue;
                    float d = Flat(m.pos, e.pos);
                    // Free melee teammates within 18 charge for min(3, remaining + 1) seconds.
                    // With 2 s of reload left that is 3 s; with 0.5 s left it is 1.5 s.
                    if (!m.ranged && d < 18f)
                    {
                        if (m.data != null && m.data.inRange) continue;
                        if (m.pOrder != JobClient.Order.None || m.rescueTarget != null) continue;
                        m.chargeUntil = now + Mathf.Min(3f, e.reloadUntil - now + 1f);
                        m.helpTarget = e;
                        m.helpUntil = m.chargeUntil;
                        m.focusTarget = e;
                        m.focusUntil = m.chargeUntil;
                        m.nextRetarget = 0f;
                        m.nextPunish = now + 2f;
                        if (boundWith != null) continue;
                        boundWith = m;
                        continue;
                    }
                    // Ranged teammates holding a cover spot get a punish window matching the
                    // reload. The first agent bound in this pass, melee or ranged, makes the one
                    // call per reload.
                    if (!m.ranged || !m.hasCoverSpot) continue;
                    m.punishUntil = e.reloadUntil;
                    m.nextPunish = now + 1f;
                    if (boundWith == null) boundWith = m;
                }
                if (boundWith != null && !e.reloadCalled && C.Comms.Value && now >= boundWith.nextShout)
                {
                    e.reloadCalled = true;
                    Say(boundWith, Pick(s_reloadCall));
                    boundWith.nextShout = now + 4f;
                }
            }
        }

        /// <summary>
        /// Modes in which danger-zone crossing logic must not override movement.
        /// </summary>
        private static bool NoDangerMode(string m)
        {
            return m == "dodge" || m == "evac" || m == "drag" || m == "revive" || m == "lookout" ||
                   m == "ambush" || m == "corner-ambush" || m == "suppress" || m == "kite";
        }

        /// <summary>
        /// Expires zones older than HearShot, then decides whether the agent is about to cross an
        /// exposed line. Agents that are stopped, in an exempt mode or engaging without
        /// ignoreInRange are left alone.
        /// </summary>
        private void DangerCrossing(Agent a, float now)
        {
            if (!C.DangerZones.Value || m_mask == 0) return;
            if (a.zones.Count > 0)
                a.zones.RemoveAll(z => now - z.at > HearShot);
            if (a.zones.Count == 0) { a.dangerState = 0; return; }
            if (a.downed || a.data == null || (a.api != null && a.api.IsPossessed)) return;
            if (a.forceStop || NoDangerMode(a.mode)) { a.dangerState = 0; return; }
            if (!a.ignoreInRange && a.data.inRange) { a.dangerState = 0; return; }
            Vector3 dir;
            // Heading comes from active steering, then the nav destination, then the body
            // velocity. A velocity with horizontal speed squared under 0.8 counts as standing
            // still.
            if (a.steer && a.absSpeed != 0f) dir = a.steerDir;
            else if (a.hasNavDest) dir = a.navDest - a.pos;
            else
            {
                Rigidbody rig = a.data.mainRig;
                if (rig == null) return;
                dir = rig.velocity;
                if (new Vector2(dir.x, dir.z).sqrMagnitude < 0.8f) { a.dangerState = 0; return; }
            }
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) { a.dangerState = 0; return; }
            dir.Normalize();
            // Rechecked every 0.4 s. The state is hard when any zone within 70 has a clear line to
            // the agent's body, and soft when the only clear line is to a point 4 ahead.
            if (now >= a.nextDangerCheck)
            {
                a.nextDangerCheck = now + 0.4f;
                bool hard = false, soft = false;
                Vector3 feetR = a.pos + Vector3.up;
                Vector3 aheadR = a.pos + dir * 4f + Vector3.up;
                foreach (DangerZone z in a.zones)
                {
                    if (Flat(z.pos, a.pos) > 70f) continue;
                    Vector3 near = z.pos + Vector3.up * 0.3f;
                    if (!Physics.Linecast(near, feetR, m_mask)) { hard = true; break; }
                    if (!Physics.Linecast(near, aheadR, m_mask)) soft = true;
                }
                a.dangerState = hard ? 2 : soft ? 1 : 0;
            }
            if (a.dangerState == 0) { a.crossWaitSince = -1f; return; }
            // For a soft crossing, the agent waits while a teammate within 8 is mid-crossing. The
            // wait lasts up to 1 + 3×caution seconds, so caution 0.5 waits 2.5 s. After that it
            // takes its own 2.2 s crossing window.
            if (a.dangerState == 1 && now >= a.crossingUntil)
            {
                bool someone = false;
                foreach (Agent o in m_team[a.team])
                    if (o != a && now < o.crossingUntil && Flat(o.pos, a.pos) < 8f) { someone = true; break; }
                if (someone)
                {
                    if (a.crossWaitSince < 0f) a.crossWaitSince = now;
                    if (now - a.crossWaitSince < 1f + 3f * a.caution)
                    {
                        a.absSpeed = 0f;
                        if (a.ranged) a.postureForce = 1;
                        return;
                    }
                }
                a.crossWaitSince = -1f;
                a.crossingUntil = now + 2.2f;
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.2f)
                { Say(a, Pick(s_danger)); a.nextShout = now + 6f; }
            }
            // A hard crossing keeps the window open at least 0.5 s ahead on every call.
            if (a.dangerState == 2)
                a.crossingUntil = Mathf.Max(a.crossingUntil, now + 0.5f);
            // When absSpeed is negative, the multiplier is raised to at least 1.25 instead;
            // otherwise absSpeed is raised to at least 1.2.
            if (a.absSpeed < 0f) a.speedMul = Mathf.Max(a.speedMul, 1.25f);
            else a.absSpeed = Mathf.Max(a.absSpeed, 1.2f);
            a.boundRush = true;
            a.boundUntil = now + 0.6f;
        }

        /// <summary>
        /// Each team runs at most one bait at a time. An active bait ends when the runner is lost,
        /// after 30 s, or when the ambusher leaves its corner during phase 1. New attempts are
        /// tried at most every 3 s.
        /// </summary>
        private void BaitUpdate(int t, float now)
        {
            BaitState bs = m_bait[t];
            if (bs.bait != null)
            {
                if (bs.bait.downed || !bs.bait.active || now > bs.until ||
                    (bs.amb != null && bs.amb.cornerAmbushSince < 0f && bs.phase == 1))
                    EndBait(bs, now);
                return;
            }
            if (now < bs.nextAllowed) return;
            bs.nextAllowed = now + 3f;
            foreach (Agent amb in m_team[t])
            {
                // The ambusher must have held its corner for at least 12 s.
                if (amb.cornerAmbushSince < 0f || now - amb.cornerAmbushSince < 12f || amb.downed) continue;
                Agent bait = null;
                float bd = 80f;
                foreach (KeyValuePair<Agent, Sighting> kv in m_intel[t])
                {
                    Agent r = kv.Key;
                    // The bait target is the nearest team-known enemy 25–80 from the ambusher
                    // whose own nearest enemy is at least 20 away.
                    if (r != null && !r.downed && r.active && r.nearestEnemyDist >= 20f && Intel(amb, r, 30f, out Sighting s))
                    {
                        float d = Flat(s.pos, amb.pos);
                        if (d > 25f && d < bd) { bd = d; bait = r; }
                    }
                }
                if (bait == null) continue;
                Agent runner = null;
                float rs = float.MinValue;
                foreach (Agent o in m_team[t])
                {
                    if (o == amb || o.downed || !o.active) continue;
                    if (o.api != null && o.api.IsPossessed) continue;
                    if (o.scoutFor != null || o.ambushPartner != null || o.cornerAmbushSince >= 0f || o.isMedic) continue;
                    if (o.pOrder != JobClient.Order.None || o.rescueTarget != null || o.hp01 < 0.6f || o.courage < 0.45f) continue;
                    float d = Flat(o.pos, amb.pos);
                    if (d > 25f) continue;
                    // Runners are scored as courage×2 + hp − 0.05 per unit of distance, plus 0.5
                    // for melee. Courage 0.8, full hp, 10 away and melee scores 2.6.
                    float s = o.courage * 2f + o.hp01 - d * 0.05f + (o.ranged ? 0f : 0.5f);
                    if (s > rs) { rs = s; runner = o; }
                }
                if (runner == null) continue;
                Vector3 toE = m_intel[t][bait].pos - amb.pos;
                toE.y = 0f;
                float eDist = toE.magnitude;
                toE /= Mathf.Max(eDist, 0.01f);
                bs.bait = runner; bs.amb = amb; bs.enemy = bait;
                bs.phase = 1; bs.phaseAt = now; bs.until = now + 30f;
                // The lure point lies toward the enemy at max(8, distance − 22) from the ambusher,
                // so an enemy 40 away gives 18. The home point is 7 behind the ambusher.
                bs.lure = Snap(amb.pos + toE * Mathf.Max(8f, eDist - 22f));
                bs.home = Snap(amb.pos - toE * 7f);
                runner.baitOf = bs;
                if (C.Comms.Value) { Say(runner, Pick(s_baitGo)); runner.nextShout = now + 5f; }
                return;
            }
        }

        /// <summary>
        /// Clears the runner's link only when it still points here, then blocks a new bait for
        /// HearShot seconds.
        /// </summary>
        private void EndBait(BaitState s, float now)
        {
            if (s.bait != null && s.bait.baitOf == s) s.bait.baitOf = null;
            s.bait = null; s.amb = null; s.enemy = null;
            s.phase = 0;
            s.nextAllowed = now + HearShot;
        }
    }
}
