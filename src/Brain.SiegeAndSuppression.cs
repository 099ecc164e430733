/*
 * Drives the squad tactics tick for both teams: cover sieges that spring on close enemies,
 * near-miss scanning that feeds suppression and danger zones, suppressing fire, rushes on
 * suppressed or reloading enemies, bounded crossings and bait runs. TryStartSiege builds a
 * SiegeState and links members through ag.siege. SiegeUpdate then prunes members, tests the
 * trigger and either calls SiegeFire or ends the siege. Meanwhile SiegeDecide moves each linked
 * agent to a spot chosen by FindSiegeSpot, with searches limited by the shared m_siegeBudget.
 * SmartTick decays suppression, runs SmartScan and then the per-team reload, exploit and bait
 * watchers, which all share per-agent timers such as nextShout, chargeUntil and focusUntil.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // Cover Hunkering.
        private void TryStartSiege(int t, float now)
        {
            TeamState own = m_teams[t];
            // Starts at most one siege per call: the first squad that passes every test registers
            // its siege and the method returns.
            for (int si = 0; si < m_squads.Count; si++)
            {
                Squad sq = m_squads[si];
                if (sq.team != t || sq.count < 2 || sq.leader == null) continue;
                // Squads whose nearest enemy is closer than 25 or beyond 90 are skipped; each
                // candidate enemy is checked against the same 25 to 90 band further down.
                if (sq.nearestEnemyDist < 25f || sq.nearestEnemyDist > 90f) continue;
                if (sq.rangedThreat > 0) continue;

                bool already = false;
                // Only one siege per area: any existing siege of this team whose center lies
                // within 25 of this squad's center blocks a new one.
                foreach (SiegeState other in m_sieges[t])
                    if (Flat(other.center, sq.center) < 25f) { already = true; break; }
                if (already) continue;

                Agent leader = sq.leader;
                if (!SiegeFree(leader, now) || leader.suppression > 0.5f) continue;

                // When the team is holding, any sighted enemy in the band qualifies; otherwise the
                // enemy must also be moving toward the squad.
                bool holding = own.Holding(now);
                Agent hostile = null; Vector3 threat = Vector3.zero;
                foreach (Agent en in m_team[1 - t])
                {
                    if (en.downed) continue;
                    // The enemy must be known to the leader through Intel, and info.pos is the
                    // sighted position, which can differ from en.pos.
                    if (!Intel(leader, en, 12f, out Sighting info)) continue;
                    float D = Flat(info.pos, sq.center);
                    if (D < 25f || D > 90f) continue;
                    Rigidbody rb = en.data && en.data.mainRig ? en.data.mainRig : null;
                    Vector3 vel = rb ? rb.velocity : Vector3.zero;
                    vel.y = 0f;
                    Vector3 toSq = sq.center - en.pos;
                    toSq.y = 0f;
                    // vel is not normalized, so this compares speed along the line to the squad
                    // against 0.6. An enemy moving at 2 straight at the squad passes; a sideways
                    // drift of 0.5 does not.
                    bool approach = toSq.sqrMagnitude > 0.001f && Vector3.Dot(vel, toSq.normalized) > 0.6f;
                    if (approach || holding) { hostile = en; threat = info.pos; break; }
                }
                if (hostile == null) continue;

                // Holding scales the chance by 1.6. A SiegeChance of 0.5 becomes 0.8, and any
                // value of 0.625 or more can never fail, because 0.625 × 1.6 = 1.
                if (Random.value > C.SiegeChance.Value * (holding ? 1.6f : 1f)) continue;

                // Phase 1 means members are moving to their spots, phase 2 means they are waiting,
                // and phase 0 means the siege has ended. until is the timeout that SiegeUpdate
                // checks.
                SiegeState st = new SiegeState
                {
                    team = t,
                    phase = 1,
                    leader = leader,
                    since = now,
                    until = now + C.SiegeTime.Value,
                    threat = threat
                };
                // Members must belong to this squad index, be free for a siege, be lightly
                // suppressed, have no melee attackers close and stand within 18 of the squad
                // center.
                foreach (Agent ag in m_team[t])
                {
                    if (ag.squad != si) continue;
                    if (!SiegeFree(ag, now) || ag.suppression > 0.5f || ag.meleeAttackersClose > 0) continue;
                    if (Flat(ag.pos, sq.center) > 18f) continue;
                    st.m.Add(ag);
                }
                // Fewer than two eligible members drops only this squad, and the loop moves on to
                // the next one.
                if (st.m.Count < 2) continue;
                // Caps the siege at the ten members nearest the squad center.
                if (st.m.Count > 10)
                {
                    Vector3 c0 = sq.center;
                    st.m.Sort((x, y) => Flat(x.pos, c0).CompareTo(Flat(y.pos, c0)));
                    st.m.RemoveRange(10, st.m.Count - 10);
                }
                // m[0] is the nearest member only when the list was trimmed; otherwise it is the
                // first eligible agent in team order.
                if (!st.m.Contains(leader)) st.leader = st.m[0];

                int ranged = 0;
                float minR = 99f;
                foreach (Agent ag in st.m)
                {
                    // siegeHp stores current health so SiegeUpdate can spot damage taken.
                    // siegeSearchAt of 0 lets the first spot search run at once, subject to the
                    // budget.
                    ag.siege = st;
                    ag.hasSiegeSpot = false;
                    ag.siegeHp = ag.hp01;
                    ag.siegeSearchAt = 0f;
                    if (ag.ranged) { ranged++; minR = Mathf.Min(minR, ag.attackRange); }
                }
                // With ranged members, the trigger radius is 70% of the shortest attack range,
                // clamped to 12–28: a minR of 30 gives 21 and a minR of 10 gives 7, which rises to
                // 12. A melee-only siege uses 9.
                st.trigR = ranged > 0 ? Mathf.Clamp(minR * 0.7f, 12f, 28f) : 9f;
                // Replaces the squad center with the mean of the chosen members, which later
                // distance tests use.
                SiegeCenter(st);

                if (C.Comms.Value)
                {
                    Say(st.leader, Pick(s_siegeSet));
                    st.leader.nextShout = now + 5f;
                    // The acknowledgement comes from the first member who is not the leader, 1.5 s
                    // later and with a 60% chance.
                    Agent ack = st.m.Find(x => x != st.leader);
                    if (ack != null && Random.value < 0.6f)
                    {
                        SayLater(ack, Pick(s_siegeAck), 1.5f);
                        ack.nextShout = now + 5f;
                    }
                }
                // Once registered, this siege blocks later sieges within 25 through the overlap
                // test above.
                m_sieges[t].Add(st);
                return;
            }
        }

        private void SiegeCenter(SiegeState st)
        {
            Vector3 c = Vector3.zero;
            foreach (Agent x in st.m) c += x.pos;
            // Max(1, …) avoids dividing by zero; an empty member list leaves the center at the
            // origin.
            st.center = c / Mathf.Max(1, st.m.Count);
        }

        private void EndSiege(SiegeState st, float now, float cd)
        {
            foreach (Agent x in st.m)
            {
                // Clears only links that still point at this state, so an agent already linked
                // elsewhere keeps that link. Every member still gets the cooldown: 30 after a
                // timeout and 40 after firing.
                if (x.siege == st) x.siege = null;
                x.hasSiegeSpot = false;
                x.siegeCd = now + cd;
            }
            // Phase 0 also makes SiegeDecide drop any link that survived.
            st.phase = 0;
        }

        // Membership maintenance, state timers, and the reactive-trigger test.
        private void SiegeUpdate(SiegeState st, float now)
        {
            bool blown = false;

            // Runs backwards so that RemoveAt does not skip the next member.
            for (int k = st.m.Count - 1; k >= 0; k--)
            {
                Agent a = st.m[k];

                // Downed hard-drop, before any early return so no bogus witness or retreat.
                if (a.downed) { blown = true; a.siege = null; st.m.RemoveAt(k); continue; }

                // Drops members not seen this tick, members relinked to another siege, members
                // with a player order and possessed members; none of these counts as blowing the
                // ambush.
                if (a.seen != m_tick || a.siege != st || a.pOrder != PlayerOrder.None
                    || (a.api && a.api.IsPossessed))
                { if (a.siege == st) a.siege = null; st.m.RemoveAt(k); continue; }

                // Blown when a member has lost more than 0.04 of its health fraction since joining
                // (0.80 falling below 0.76), is suppressed above 0.5, or has melee attackers
                // close. A downed member also blows it.
                if (a.hp01 < a.siegeHp - 0.04f || a.suppression > 0.5f || a.meleeAttackersClose > 0)
                    blown = true;
            }

            // An empty siege goes straight to phase 0 without EndSiege; every removed member was
            // already unlinked in the loop.
            if (st.m.Count == 0) { st.phase = 0; return; }
            if (st.leader == null || !st.m.Contains(st.leader)) st.leader = st.m[0];
            SiegeCenter(st);

            // Squad awareness: witness timer and nearest known threat.
            bool nearAny = false;
            // sprung starts as blown, so a blown siege fires at once even when no enemy is
            // inside the trigger radius.
            bool awareInside = false, sprung = blown;
            Agent trig = null;
            float trigD = float.MaxValue;

            foreach (Agent en in m_team[1 - st.team])
            {
                if (en.downed) continue;
                float sd = Flat(en.pos, st.center);
                if (sd < 90f) nearAny = true;

                // Updates the threat point to any sighting within 90 that lies closer to the
                // center than the current one.
                if (sd < 90f && Intel(st.leader, en, 3f, out Sighting si)
                    && Flat(si.pos, st.center) < Flat(st.threat, st.center))
                    st.threat = si.pos;

                // Only enemies inside the trigger radius can spring the siege or start the witness
                // timer.
                if (sd > st.trigR) continue;

                // shotRecent is true when the enemy holds an Intel sighting of any member whose
                // look vector is non-zero.
                bool shotRecent = false;
                foreach (Agent x in st.m)
                    if (Intel(en, x, 2f, out Sighting s) && s.look.sqrMagnitude > 0.001f)
                    { shotRecent = true; break; }

                Vector3 toSq = st.center - en.pos;
                toSq.y = 0f;
                bool advancing = toSq.sqrMagnitude > 0.001f && Vector3.Dot(en.fwd, toSq.normalized) > 0.6f;
                // && binds tighter than ||, so committed means "in range and targeting someone
                // outside this siege" or "still reloading".
                bool committed = en.data && en.data.inRange && en.target != null
                    && en.target.siege != st || now < en.reloadUntil;

                // An enemy springs the siege if it is within 8, committed, or neither aware nor
                // advancing, and the nearest such enemy becomes trig. Any other enemy in the
                // radius only counts toward the witness timer.
                if (sd < 8f || committed || (!shotRecent && !advancing))
                { sprung = true; if (sd < trigD) { trigD = sd; trig = en; } }
                else awareInside = true;
            }

            // When only aware or advancing enemies are inside, the siege fires after 1 + 3 ×
            // discipline seconds; a discipline of 0.5 waits 2.5 s. The timer resets once none
            // remain.
            if (!sprung && awareInside)
            {
                if (st.seenSince < 0f) st.seenSince = now;
                if (now - st.seenSince > 1f + 3f * st.leader.discipline) sprung = true;
            }
            else if (!awareInside) st.seenSince = -1f;

            if (sprung && st.phase >= 1) { SiegeFire(st, trig, blown, now); return; }

            // The siege ends with a 30 s member cooldown when no enemy is within 90 or SiegeTime
            // has run out.
            if (!nearAny || now > st.until)
            {
                if (C.Comms.Value && now >= st.leader.nextShout)
                {
                    Say(st.leader, Pick(s_siegeOff));
                    st.leader.nextShout = now + 5f;
                }
                EndSiege(st, now, 30f);
                return;
            }

            // Moves to phase 2 once every member has a spot and stands within 1.1 of it, or after
            // 7 s regardless.
            if (st.phase == 1)
            {
                bool arrived = true;
                foreach (Agent a in st.m)
                    if (!a.hasSiegeSpot || Flat(a.pos, a.siegeSpot) > 1.1f) { arrived = false; break; }
                if (arrived || now - st.since > 7f) st.phase = 2;
            }
            else if (C.Comms.Value && C.Chatter.Value && Random.value < 0.02f && now >= st.leader.nextShout)
            {
                Say(st.leader, Pick(s_siegeWait));
                st.leader.nextShout = now + 10f;
            }
        }

        private void SiegeFire(SiegeState st, Agent trig, bool blown, float now)
        {
            if (C.Comms.Value)
            {
                Say(st.leader, Pick(blown ? s_siegeBlown : s_siegeFire));
                st.leader.nextShout = now + 3f;
            }
            List<Agent> en = m_team[1 - st.team];
            foreach (Agent a in st.m)
            {
                // The search limit is attackRange for ranged members and 25 for melee. When trig
                // is out of reach, the nearest living enemy within the limit is chosen, and lim
                // shrinks as closer ones are found.
                Agent tgt = null;
                float lim = a.ranged ? a.attackRange : 25f;
                if (trig != null && Flat(trig.pos, a.pos) < lim) tgt = trig;
                else foreach (Agent e in en)
                    {
                        if (e.downed) continue;
                        float d = Flat(e.pos, a.pos);
                        if (d >= lim) continue;
                        lim = d;
                        tgt = e;
                    }
                if (tgt != null)
                {
                    // nextRetarget of 0 lets the new focus take effect on the next targeting pass,
                    // and the focus lasts 4 s.
                    a.focusTarget = tgt;
                    a.focusUntil = now + 4f;
                    a.nextRetarget = 0f;
                }
                // Melee members charge for 6 s even when no target was found.
                if (!a.ranged)
                {
                    a.chargeUntil = now + 6f;
                    if (tgt != null) { a.helpTarget = tgt; a.helpUntil = now + 6f; }
                }
            }

            // Only a sprung siege, not a blown one, adds 2.5 suppression (capped at 10) to enemies
            // within trigR + 8. The first such enemy whose team passes TeamSmart calls out 0.7 s
            // later.
            if (!blown)
            {
                Agent caller = null;
                foreach (Agent e in en)
                {
                    if (e.downed || Flat(e.pos, st.center) > st.trigR + 8f) continue;
                    if (C.Suppression.Value) e.suppression = Mathf.Min(e.suppression + 2.5f, 10f);
                    if (caller == null && TeamSmart(e.team)) caller = e;
                }
                if (caller != null && C.Comms.Value) SayLater(caller, Pick(s_siegeShock), 0.7f);
            }
            // Firing sets a 40 s cooldown on every member, longer than the 30 s after a timeout.
            EndSiege(st, now, 40f);
        }

        /// <summary>
        /// Returns true while the siege controls this agent for the tick. Phase 0 unlinks the agent
        /// here, which is the cleanup for ended sieges.
        /// </summary>
        private bool SiegeDecide(Agent a, float now)
        {
            SiegeState st = a.siege;
            if (st == null) return false;
            if (st.phase == 0) { a.siege = null; return false; }

            Vector3 toThreat = st.threat - a.pos;
            toThreat.y = 0f;
            // Faces the threat, or the agent's own heading when it stands on the threat point.
            toThreat = toThreat.sqrMagnitude > 0.001f ? toThreat.normalized : a.fwd;

            if (!a.hasSiegeSpot)
            {
                // Staggered search, no spike: later joiners retry next tick.
                if (m_siegeBudget <= 0 || now < a.siegeSearchAt)
                {
                    a.forceStop = true;
                    SetSteer(a, toThreat, 1f, "siege");
                    a.absSpeed = 0f;
                    a.ignoreInRange = true;
                    a.postureForce = 1;
                    return true;
                }
                m_siegeBudget--;
                // A spot is found once per join. siegeSearchAt blocks a new search for 2 s only if
                // hasSiegeSpot gets cleared again.
                a.siegeSearchAt = now + 2f;
                a.siegeSpot = FindSiegeSpot(a, st);
                a.hasSiegeSpot = true;
            }

            // The agent walks until it is within 0.9 of its spot, tighter than the 1.1 that
            // SiegeUpdate accepts as arrived. Once there, ranged members take posture 2 when
            // allowed and everyone else takes 1.
            if (Flat(a.pos, a.siegeSpot) > 0.9f) GoTo(a, a.siegeSpot, "siege-go");
            else
            {
                a.forceStop = true;
                SetSteer(a, toThreat, 1f, "siege");
                a.absSpeed = 0f;
                a.ignoreInRange = true;
                a.postureForce = a.ranged && PostureAllowed(a) >= 2 ? 2 : 1;
            }
            return true;
        }

        private Vector3 FindSiegeSpot(Agent a, SiegeState st)
        {
            // Falls back to the agent's current position when no candidate survives the filters.
            Vector3 best = a.pos;
            float bestS = float.MinValue;
            Vector3 eye = st.threat + Vector3.up * 1.2f;
            Vector3 outDir = st.threat - st.center;
            outDir.y = 0f;
            Vector3 fwd = outDir.sqrMagnitude > 0.001f ? outDir.normalized : a.fwd;

            foreach (float R in s_siegeRings)
            {
                // A zero-radius ring gives one point at the center; other rings give 12 points 30°
                // apart, starting toward the threat.
                int n = R == 0f ? 1 : 12;
                for (int i = 0; i < n; i++)
                {
                    Vector3 dir = Quaternion.AngleAxis(i * 30f, Vector3.up) * fwd;
                    if (!Ground(st.center + dir * R, out Vector3 raw)) continue;
                    Vector3 spot = Snap(raw);
                    // Rejects a point when Snap moves it more than 1 from the ground hit or it
                    // lies more than 3 above or below the siege center, and keeps it 2 away from
                    // other members' spots.
                    if (Flat(spot, raw) > 1f) continue;
                    if (Mathf.Abs(spot.y - st.center.y) > 3f) continue;

                    bool dup = false;
                    foreach (Agent o in st.m)
                        if (o != a && o.hasSiegeSpot && Flat(o.siegeSpot, spot) < 2f) { dup = true; break; }
                    if (dup) continue;

                    // Linecast returns true when blocked. The lines run from 0.5 and 1.5 above the
                    // point to 1.2 above the threat.
                    bool lowBlocked = Physics.Linecast(spot + Vector3.up * 0.5f, eye, m_mask);
                    bool highBlocked = Physics.Linecast(spot + Vector3.up * 1.5f, eye, m_mask);

                    float s;
                    if (a.ranged)
                    {
                        // Ranged: low blocked with high clear (firing over cover) scores 6, high
                        // blocked scores 3, fully open scores −5, and a point beyond attack range
                        // from the threat loses another 2.
                        s = (lowBlocked && !highBlocked) ? 6f : highBlocked ? 3f : -5f;
                        if (Flat(spot, st.threat) > a.attackRange) s -= 2f;
                    }
                    else
                    {
                        // Melee: fully hidden scores 5, low-only cover scores 2, open scores −4,
                        // plus a bonus for points ahead toward the threat. At R 9 straight ahead
                        // the bonus is +1.5; straight behind it is −1.5.
                        s = highBlocked ? 5f : lowBlocked ? 2f : -4f;
                        s += Vector3.Dot(dir, fwd) * (R / 9f) * 1.5f;
                    }
                    Vector3 rayFrom = spot + Vector3.up * 0.6f;
                    // j steps 0, 2, 4, 6, giving four rays at 90° spacing; any hit within 1.2 adds
                    // 0.5 once.
                    for (int j = 0; j < 8; j += 2)
                    {
                        if (Physics.Raycast(rayFrom, Quaternion.AngleAxis(j * 45f, Vector3.up) * Vector3.forward, 1.2f, m_mask))
                        { s += 0.5f; break; }
                    }
                    // Costs 0.15 per unit of travel. A ranged point with ideal cover, a wall and 4
                    // units away scores 6 + 0.5 − 0.6 = 5.9.
                    s -= Flat(a.pos, spot) * 0.15f;
                    if (s > bestS) { bestS = s; best = spot; }
                }
            }
            return best;
        }

        private void SmartTick(float now)
        {
            // dt is capped at 0.5 so a long gap between ticks cannot wipe suppression at once.
            // Decay is 0.7 per second, so 3 takes about 4.3 s to clear.
            float dt = Mathf.Clamp(now - m_lastSmartTick, 0f, 0.5f);
            m_lastSmartTick = now;
            foreach (Agent a in m_agents)
                if (a.suppression > 0f) a.suppression = Mathf.Max(0f, a.suppression - dt * 0.7f);

            if (C.Suppression.Value || C.DangerZones.Value || C.Adaptation.Value) SmartScan(now);

            for (int t = 0; t < 2; t++)
            {
                if (C.PunishReload.Value) ReloadWatch(t, now);
                if (C.Suppression.Value) ExploitSuppressed(t, now);
                if (C.Bait.Value) BaitUpdate(t, now);
            }
        }

        private void SmartScan(float now)
        {
            // The closest-approach test looks ahead lookAhead seconds; a ThinkInterval of 0.1 gives 0.2
            // s.
            float lookAhead = C.ThinkInterval.Value * 1.5f + 0.05f;
            foreach (MoveTransform proj in Patches.Projectiles)
            {
                if (proj == null || !proj.isActiveAndEnabled) continue;
                // The first time a projectile is seen, its team is cached and its current position
                // is recorded as the shot origin used for danger zones.
                if (!m_shotTeam.TryGetValue(proj, out int team))
                {
                    TeamHolder holder = proj.GetComponent<TeamHolder>();
                    team = holder ? (int)holder.team : -1;
                    m_shotTeam[proj] = team;
                    m_shotOrigin[proj] = proj.transform.position;
                }
                if (team < 0 || team > 1) continue;

                Vector3 v = proj.velocity;
                float v2 = v.sqrMagnitude;
                // Ignores projectiles slower than 3 (9 squared).
                if (v2 < 9f) continue;

                Vector3 p1 = proj.transform.position;
                List<Agent> en = m_team[1 - team];
                for (int i = 0; i < en.Count; i++)
                {
                    Agent a = en[i];
                    // lastNearMiss stops one projectile from counting twice against the same
                    // agent.
                    if (!a.active || a.downed || a.lastNearMiss == proj) continue;
                    Vector3 chest = a.pos + Vector3.up;
                    Vector3 toChest = chest - p1;
                    // Skips agents more than 30 from the projectile (900 squared).
                    if (toChest.sqrMagnitude > 900f) continue;
                    // tc is the time of closest approach, clamped to 0..lookAhead. A shot at the origin
                    // moving 50 along x against a chest at (10, 0, 2) gives tc = 0.2 and a miss
                    // distance of 2, which counts because it is within 3.
                    float tc = Mathf.Clamp(Vector3.Dot(toChest, v) / v2, 0f, lookAhead);
                    if ((toChest - v * tc).sqrMagnitude > 9f) continue;
                    a.lastNearMiss = proj;
                    if (C.Suppression.Value) a.suppression = Mathf.Min(a.suppression + 1f, 10f);
                    if (C.DangerZones.Value) AddZone(a, m_shotOrigin[proj], now);
                    AdaptNearMiss(a, proj);
                }
            }

            // Both caches are cleared together once they pass 3000 entries, and teams are then
            // resolved again.
            if (m_shotTeam.Count > 3000) { m_shotTeam.Clear(); m_shotOrigin.Clear(); }
        }

        // Share a zone sighting with nearby teammates when messages are on.
        private void AddZone(Agent a, Vector3 from, float now)
        {
            AddZoneTo(a, from, now);
            if (!C.Comms.Value) return;
            // Shares the zone with every living teammate within 4 across the whole team list, not
            // only the squad.
            List<Agent> mates = m_team[a.team];
            for (int i = 0; i < mates.Count; i++)
            {
                Agent o = mates[i];
                if (o == a || o.downed) continue;
                if (Flat(o.pos, a.pos) > 4f) continue;
                AddZoneTo(o, from, now);
            }
        }

        private static void AddZoneTo(Agent a, Vector3 from, float now)
        {
            List<DangerZone> l = a.zones;
            for (int i = 0; i < l.Count; i++)
            {
                DangerZone z = l[i];
                // The first zone within 6 of the new origin takes the hit: it is pulled 30% toward
                // the origin, its time is refreshed and its hit count grows, and no new entry is
                // added.
                if (Flat(z.pos, from) >= 6f) continue;
                z.pos = Vector3.Lerp(z.pos, from, 0.3f);
                z.at = now;
                z.hits++;
                return;
            }
            // Beyond 20 zones the oldest entry at index 0 is dropped.
            if (l.Count >= 20) l.RemoveAt(0);
            l.Add(new DangerZone { pos = from, at = now, hits = 1 });
        }

        // ---- Suppress --------------------------------------------------------
        private bool Suppressed(Agent a) => C.Suppression.Value && a.suppression >= 3f;

        /// <summary>
        /// Returns true while the agent is in a suppressing burst, standing still and facing its
        /// target. Dropping out early clears suppressUntil so no burst lingers.
        /// </summary>
        private bool SuppressDecide(Agent a, float now)
        {
            if (!C.Suppression.Value || !a.ranged || !a.data || (a.api && a.api.IsPossessed))
            {
                a.suppressUntil = 0f;
                return false;
            }

            Agent tgt = a.target;
            if (tgt == null || tgt.downed || tgt.team == a.team)
            {
                a.suppressUntil = 0f;
                return false;
            }

            if (now >= a.suppressUntil)
            {
                // After a failed start check, the agent retries only after 1.5 s.
                if (now < a.nextSuppress) return false;
                a.nextSuppress = now + 1.5f;

                Weapon w = RangedWeapon(a.data);
                // A start needs a weapon not in a long cooldown (internalCooldown below 1.5), no
                // available arc shot (GetArc), and no direct sight of the target.
                if (w == null || w.internalCooldown >= 1.5f || (GetArc(a).ok))
                    return false;
                if (a.data.CanSeeTarget) return false;
                // The Intel sighting must be at least 0.7 s old, measured with Time.time. The
                // target must lie within 1.1 × attackRange, and no enemy may be within 8.
                if (!Intel(a, tgt, 10f, out Sighting info) || Time.time - info.at < 0.7f) return false;
                if (Flat(info.pos, a.pos) > a.attackRange * 1.1f || a.nearestEnemyDist < 8f) return false;

                int dup = 0;
                List<Agent> mates = m_team[a.team];
                for (int i = 0; i < mates.Count; i++)
                    if (mates[i] != a && mates[i].target == tgt && now < mates[i].suppressUntil) dup++;
                // At most two other teammates may already be suppressing the same target.
                if (dup >= 2) return false;

                a.suppressUntil = now + Random.Range(3f, 5f);
                // The burst lasts 3–5 s, and the next one can start only 2–4 s after it ends. An
                // active burst is not rechecked against the start conditions.
                a.nextSuppress = a.suppressUntil + Random.Range(2f, 4f);

                if (C.Comms.Value && now >= a.nextShout && Random.value < 0.4f)
                {
                    Say(a, Pick(s_suppress));
                    a.nextShout = now + 5f;
                }
            }

            Vector3 dir = tgt.pos - a.pos;
            dir.y = 0f;
            a.forceStop = true;
            SetSteer(a, dir.sqrMagnitude > 0.001f ? dir.normalized : a.fwd, 1f, "suppress");
            a.absSpeed = 0f;
            if (C.ProneCover.Value) a.postureForce = 1;
            return true;
        }

        // Suppressed enemy as the focus target; channelled charge only, no Posture override.
        private void ExploitSuppressed(int t, float now)
        {
            List<Agent> ours = m_team[t];
            List<Agent> theirs = m_team[1 - t];
            for (int ti = 0; ti < theirs.Count; ti++)
            {
                Agent e = theirs[ti];
                // Targets enemies with suppression of 4 or more that are not on exploit cooldown.
                if (!e.active || e.downed || e.suppression < 4f || now < e.exploitUntil) continue;
                int n = 0;
                // Sends at most two melee teammates within 30 that are free: no player order, no
                // rescue and not already in range. Each also needs an Intel sighting of the enemy.
                for (int k = 0; k < ours.Count && n < 2; k++)
                {
                    Agent a = ours[k];
                    if (a.ranged || a.downed || !a.active || (a.api && a.api.IsPossessed)
                        || a.pOrder != PlayerOrder.None || a.rescueTarget != null
                        || (a.data && a.data.inRange)) continue;
                    if (Flat(a.pos, e.pos) > 30f) continue;
                    if (!Intel(a, e, 15f, out _)) continue;
                    a.helpTarget = e;
                    a.helpUntil = now + 5f;
                    a.focusTarget = e;
                    a.focusUntil = now + 5f;
                    a.chargeUntil = now + 5f;
                    a.nextRetarget = 0f;
                    n++;
                }
                if (n == 0) continue;
                // After a rush is sent, the same enemy cannot be exploited again for 8 s.
                e.exploitUntil = now + 8f;
                Agent caller = null;
                // The callout comes from a teammate whose active burst targets this enemy, so it
                // only happens when a suppressor is present.
                for (int k = 0; k < ours.Count; k++)
                    if (now < ours[k].suppressUntil && ours[k].target == e) { caller = ours[k]; break; }
                if (caller != null && C.Comms.Value && now >= caller.nextShout)
                {
                    Say(caller, Pick(s_exploit));
                    caller.nextShout = now + 5f;
                }
            }
        }

        // ---- Reload punish ---------------------------------------------------
        private void ReloadWatch(int t, float now)
        {
            List<Agent> ours = m_team[t];
            List<Agent> theirs = m_team[1 - t];
            for (int ei = 0; ei < theirs.Count; ei++)
            {
                Agent e = theirs[ei];
                if (!e.active || e.downed || !e.ranged || !e.data) continue;
                Weapon w = RangedWeapon(e.data);
                if (w == null) continue;

                bool onCd = w.IsOnCooldown();
                // Only the rising edge of a cooldown of 1.5 or more starts a reload window, so
                // short firing cooldowns are ignored.
                if (onCd && !e.wasOnCd && w.internalCooldown >= 1.5f)
                {
                    e.reloadUntil = now + w.internalCooldown;
                    e.reloadCalled = false;
                }
                e.wasOnCd = onCd;
                if (now > e.reloadUntil - 0.4f) continue; // No reload to punish.

                Agent puncher = null;
                for (int k = 0; k < ours.Count; k++)
                {
                    Agent a = ours[k];
                    if (!a.active || a.downed || now < a.nextPunish || (a.api && a.api.IsPossessed)) continue;
                    if (!IntelLive(a, e, out Sighting s)) continue;
                    float d = Flat(a.pos, e.pos);

                    // Melee teammates within 18 that are free charge for min(3, remaining + 1)
                    // seconds. With 1 s of reload left that gives 2; with 2.5 s left it is capped
                    // at 3.
                    if (!a.ranged && d < 18f && a.pOrder == PlayerOrder.None && a.rescueTarget == null
                        && (!a.data || !a.data.inRange))
                    {
                        a.chargeUntil = now + Mathf.Min(3f, e.reloadUntil - now + 1f);
                        a.helpTarget = e;
                        a.helpUntil = a.chargeUntil;
                        a.focusTarget = e;
                        a.focusUntil = a.chargeUntil;
                        a.nextRetarget = 0f;
                        a.nextPunish = now + 2f;
                        if (puncher == null) puncher = a;
                    }
                    else if (a.ranged && a.hasCoverSpot)
                    {
                        a.punishUntil = e.reloadUntil;
                        a.nextPunish = now + 1f;
                        if (puncher == null) puncher = a;
                    }
                }

                // reloadCalled limits the callout to one per reload window.
                if (puncher != null && !e.reloadCalled && C.Comms.Value && now >= puncher.nextShout)
                {
                    e.reloadCalled = true;
                    Say(puncher, Pick(s_reloadCall));
                    puncher.nextShout = now + 4f;
                }
            }
        }

        // ---- Danger zones + bounding crossings -------------------------------

        // Modes a danger zone must not divert.
        private static bool NoDangerMode(string m) =>
            m == "dodge" || m == "evac" || m == "drag" || m == "revive" || m == "lookout"
            || m == "ambush" || m == "corner-ambush" || m == "suppress" || m == "kite"
            || m == "window" || m == "to-window";

        private void DangerCrossing(Agent a, float now)
        {
            // An empty collision mask disables the feature, since the exposure tests below rely on
            // linecasts.
            if (!C.DangerZones.Value || m_mask == 0) return;
            // Zones older than HearShot are pruned, so sharing and merging hits in AddZoneTo keep
            // zones alive.
            if (a.zones.Count > 0) a.zones.RemoveAll(z => now - z.at > HearShot);
            if (a.zones.Count == 0) { a.dangerState = 0; return; }
            if (a.downed || !a.data || (a.api && a.api.IsPossessed)) return;
            if (a.forceStop || NoDangerMode(a.mode)) { a.dangerState = 0; return; }
            if (!a.ignoreInRange && a.data.inRange) { a.dangerState = 0; return; }

            Vector3 dir;
            // The travel direction comes first from active steering, then from the nav
            // destination, then from actual velocity. Velocity counts only when its squared
            // horizontal speed reaches 0.8.
            if (a.steer && a.absSpeed != 0f) dir = a.steerDir;
            else if (a.hasNavDest) dir = a.navDest - a.pos;
            else
            {
                Rigidbody rb = a.data.mainRig;
                if (!rb) return;
                dir = rb.velocity;
                if (new Vector2(dir.x, dir.z).sqrMagnitude < 0.8f) { a.dangerState = 0; return; }
            }
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) { a.dangerState = 0; return; }
            dir.Normalize();

            // Exposure is recomputed every 0.4 s, and dangerState carries over between checks.
            if (now >= a.nextDangerCheck)
            {
                a.nextDangerCheck = now + 0.4f;
                bool exposed = false, ahead = false;
                Vector3 body = a.pos + Vector3.up;
                Vector3 next = a.pos + dir * 4f + Vector3.up;
                foreach (DangerZone z in a.zones)
                {
                    if (Flat(z.pos, a.pos) > 70f) continue;
                    Vector3 from = z.pos + Vector3.up * 0.3f;
                    // Clear sight from a zone to the body means exposed (state 2). Clear sight
                    // only to a point 4 ahead means danger ahead (state 1).
                    if (!Physics.Linecast(from, body, m_mask)) { exposed = true; break; }
                    if (!Physics.Linecast(from, next, m_mask)) ahead = true;
                }
                a.dangerState = exposed ? 2 : ahead ? 1 : 0;
            }
            if (a.dangerState == 0) { a.crossWaitSince = -1f; return; }

            // In state 1 the agent waits while a teammate within 8 is mid-crossing, for at most 1
            // + 3 × caution seconds; a caution of 0.5 gives 2.5 s. It then crosses for 2.2 s.
            if (a.dangerState == 1 && now >= a.crossingUntil)
            {
                bool busy = false;
                foreach (Agent o in m_team[a.team])
                    if (o != a && now < o.crossingUntil && Flat(o.pos, a.pos) < 8f) { busy = true; break; }
                if (busy)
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
                if (C.Comms.Value && now >= a.nextShout && Random.value < 0.2f)
                {
                    Say(a, Pick(s_danger));
                    a.nextShout = now + 6f;
                }
            }
            // An exposed agent keeps crossingUntil at least 0.5 s ahead, so nearby teammates keep
            // waiting while it runs.
            if (a.dangerState == 2) a.crossingUntil = Mathf.Max(a.crossingUntil, now + 0.5f);

            // A negative absSpeed raises speedMul to at least 1.25; otherwise absSpeed is raised
            // to at least 1.2.
            if (a.absSpeed < 0f) a.speedMul = Mathf.Max(a.speedMul, 1.25f);
            else a.absSpeed = Mathf.Max(a.absSpeed, 1.2f);
            a.boundRush = true;
            a.boundUntil = now + 0.6f;
        }

        // ---- Ambush setup ----------------------------------------------------
        // A teammate goes out as bait to draw an enemy onto a waiting corner ambush.
        private void BaitUpdate(int t, float now)
        {
            BaitState s = m_bait[t];
            // Each team runs one bait at a time. It ends when the bait is downed or inactive,
            // after 30 s, or when the ambusher leaves its corner ambush during phase 1.
            if (s.bait != null)
            {
                if (s.bait.downed || !s.bait.active || now > s.until
                    || (s.amb != null && s.amb.cornerAmbushSince < 0f && s.phase == 1))
                    EndBait(s, now);
                return;
            }
            if (now < s.nextAllowed) return;
            // New bait runs are tried at most every 3 s.
            s.nextAllowed = now + 3f;

            List<Agent> ours = m_team[t];
            for (int oi = 0; oi < ours.Count; oi++)
            {
                Agent amb = ours[oi];
                // Only an ambusher that has held its corner ambush for at least 12 s can request
                // bait.
                if (amb.cornerAmbushSince < 0f || now - amb.cornerAmbushSince < 12f || amb.downed) continue;
                Agent tgt = null;
                float bestD = 80f;
                foreach (KeyValuePair<Agent, Sighting> kv in m_intel[t])
                {
                    Agent e = kv.Key;
                    // The enemy must not be engaged itself (nearest enemy at least 20 away) and
                    // must be sighted by the ambusher more than 25 and less than 80 away; the
                    // nearest such enemy is picked.
                    if (e == null || e.downed || !e.active || e.nearestEnemyDist < 20f
                        || !Intel(amb, e, 30f, out Sighting info)) continue;
                    float d = Flat(info.pos, amb.pos);
                    if (d > 25f && d < bestD) { bestD = d; tgt = e; }
                }
                if (tgt == null) continue;

                Agent bait = null;
                float bestS = float.MinValue;
                for (int bi = 0; bi < ours.Count; bi++)
                {
                    Agent a = ours[bi];
                    if (a == amb || a.downed || !a.active
                        || (a.api && a.api.IsPossessed) || a.scoutFor != null || a.ambushPartner != null
                        || a.cornerAmbushSince >= 0f || a.isMedic || a.pOrder != PlayerOrder.None
                        || a.rescueTarget != null || a.hp01 < 0.6f || a.courage < 0.45f) continue;
                    float d = Flat(a.pos, amb.pos);
                    if (d > 25f) continue;
                    // A bait candidate must be within 25 of the ambusher, free, healthy and brave.
                    // Score example: courage 0.8, health 1, distance 10 and melee gives 1.6 + 1 −
                    // 0.5 + 0.5 = 2.6.
                    float sc = a.courage * 2f + a.hp01 - d * 0.05f + (a.ranged ? 0f : 0.5f);
                    if (sc > bestS) { bestS = sc; bait = a; }
                }
                if (bait == null) continue;

                // Uses the team's intel entry for the enemy, which can differ from the ambusher's
                // own sighting used above.
                Vector3 toE = m_intel[t][tgt].pos - amb.pos;
                toE.y = 0f;
                float tmag = toE.magnitude;
                toE /= Mathf.Max(tmag, 0.01f);
                s.bait = bait;
                s.amb = amb;
                s.enemy = tgt;
                s.phase = 1;
                s.phaseAt = now;
                s.until = now + 30f;
                // The lure point lies toward the enemy at max(8, distance − 22) from the ambusher:
                // an enemy 50 away gives 28, and one 28 away gives 8. Home lies 7 behind the
                // ambusher.
                s.lure = Snap(amb.pos + toE * Mathf.Max(8f, tmag - 22f));
                s.home = Snap(amb.pos - toE * 7f);
                bait.baitOf = s;
                if (C.Comms.Value)
                {
                    Say(bait, Pick(s_baitGo));
                    bait.nextShout = now + 5f;
                }
                return;
            }
        }

        private void EndBait(BaitState s, float now)
        {
            // Clears the bait's backlink only if it still points at this state.
            if (s.bait != null && s.bait.baitOf == s) s.bait.baitOf = null;
            s.bait = null;
            s.amb = null;
            s.enemy = null;
            s.phase = 0;
            // The next bait needs HearShot seconds and then the 3 s check in BaitUpdate.
            s.nextAllowed = now + HearShot;
        }
    }
}
