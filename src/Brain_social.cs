/*
 * Runs the social layer of the squad AI. Per-agent routines for baiting, rearguard, retreat and
 * the flanking arc return true when they have taken over the agent's movement this tick.
 * EvaluateTeams sums each team's strength and picks a tactic. Shout queues a Msg in m_pending, and
 * Communicate swaps the lists so Deliver handles it on the next call, but only if its sender and
 * subject were still seen. Say adds speech bubbles, roughened by Hoarse as health falls;
 * DrawBubbles draws and expires them, and DrawTactics prints one status line per team.
 */
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Runs a three-phase lure kept in the BaitState linked by a.baitOf. In phase 1 the bait
        /// walks to the lure point with fire held. In phase 2 it stands facing the enemy for 1.2 s.
        /// In phase 3 it heads home at speed factor 1.15. Returns true while it controls the agent
        /// and false once the bait ends or is cancelled.
        /// </summary>
        bool BaitDecide(Agent a, float now)
        {
            BaitState b = a.baitOf;
            // The link is cleared when the state is gone or belongs to another bait, so later
            // ticks skip this routine.
            if (b == null || b.bait != a) { a.baitOf = null; return false; }
            if (a.api != null && a.api.IsPossessed) { EndBait(b, now); return false; }
            // Cancels when a melee attacker is close and the nearest enemy is under 2.5 units
            // away.
            if (a.meleeAttackersClose > 0 && a.nearestEnemyDist < 2.5f) { EndBait(b, now); return false; }   // тебя окружают -- бегом домой
            if (b.phase == 1)
            {
                bool reached = false;
                // Phase 1 ends early once any non-downed enemy targets the bait or comes within 22
                // units of it.
                foreach (Agent e in m_team[1 - a.team])
                {
                    if (e.downed) continue;
                    if (e.target == a || Flat(e.pos, a.pos) < 22f) { reached = true; break; }
                }
                // Otherwise it ends at the lure point (under 2 units); until then the else branch
                // keeps walking with holdFire and ignoreInRange set.
                if (reached || Flat(a.pos, b.lure) < 2f)
                {
                    // phaseAt stamps the start of phase 2, so on this same call the timer check
                    // below reads 0 and the showing starts at once.
                    b.phase = 2; b.phaseAt = now;
                    if (C.Comms.Value) { Say(a, Pick(s_baitTaunt)); a.nextShout = now + 3f; }
                }
                else { SetNav(a, b.lure, "bait-go", 1f); a.ignoreInRange = true; a.holdFire = true; return true; }
            }
            if (b.phase == 2)
            {
                if (now - b.phaseAt < 1.2f)
                {
                    // Faces the recorded enemy, or the lure point if there is none; y is zeroed
                    // and a near-zero vector falls back to a.fwd.
                    Vector3 look = (b.enemy != null ? b.enemy.pos : b.lure) - a.pos; look.y = 0f;
                    SetSteer(a, look.sqrMagnitude > 0.001f ? look.normalized : a.fwd, 1f, "bait-show");
                    // absSpeed 0 keeps it standing while it turns to show itself.
                    a.absSpeed = 0f; a.ignoreInRange = true;
                    return true;                                    // стоит, показывается
                }
                // After 1.2 s the code falls through to the homeward step in the same call, so no
                // tick is lost.
                b.phase = 3; b.phaseAt = now;
                if (C.Comms.Value)
                {
                    Say(a, Pick(s_baitBack));
                    a.nextShout = now + 4f;
                    if (b.amb != null) SayLater(b.amb, Pick(s_baitAmb), 1.5f);   // «тащи его сюда!»
                }
            }
            // отступает к своим (в засаду)
            if (Flat(a.pos, b.home) < 1.8f) { EndBait(b, now); return false; }
            // Phase 3 stays set, so every later tick comes straight here until the agent is within
            // 1.8 units of home.
            SetNav(a, b.home, "bait-back", 1.15f);
            a.ignoreInRange = true;
            return true;
        }

        /// <summary>
        /// Picks one agent to hold the rear while a group heads to goal. Candidates are the
        /// initiator plus teammates on a lone errand that is still running and aims within 8 units
        /// of goal. Score = 2 if ranged, + courage × 1.5, + hp01. A ranged agent with courage 0.5
        /// and full health scores 3.75, which beats a melee agent with courage 1 and full health at
        /// 2.5.
        /// </summary>
        void PickRearguard(Agent initiator, Vector3 goal, float now)
        {
            if (!C.RearGuard.Value) return;
            Agent best = null; float bestS = float.MinValue; int cnt = 0;
            foreach (Agent a in m_team[initiator.team])
            {
                if (a.downed || !a.active) continue;
                if (a.api != null && a.api.IsPossessed) continue;
                // Skips anyone other than the initiator unless their loneOut window is open and
                // their loneGoal lies near the same goal.
                if (a != initiator && !(a.loneOut && now < a.loneUntil && Flat(a.loneGoal, goal) < 8f)) continue;
                // Counting happens before the health filter, so hurt or engaged agents still make
                // up the group size.
                cnt++;
                if (a.hp01 < 0.4f || a.meleeAttackersClose > 0) continue;           // у самого горит
                float s = (a.ranged ? 2f : 0f) + a.courage * 1.5f + a.hp01;
                if (s > bestS) { bestS = s; best = a; }
            }
            // Needs at least three candidates; a pair never leaves a rearguard.
            if (best == null || cnt < 3) return;
            // Lasts a random 4–7 s, e.g. 5.5 s puts rearUntil at now + 5.5.
            float dur = Random.Range(4f, 7f);
            best.rearUntil = now + dur;
            // loneUntil is pushed back by the same span, so the lone window does not lapse while
            // the agent holds the rear.
            best.loneUntil += dur;                    // пока держит заднюю, с остальными не портится
            best.rearActive = true;
            if (C.Comms.Value)
            {
                Say(best, Pick(s_rearStart)); best.nextShout = now + 5f;
                // The acknowledgement comes only from the initiator, and only when someone else
                // took the rear.
                Agent pair = (initiator != best) ? initiator : null;
                if (pair != null && Random.value < 0.6f) SayLater(pair, Pick(s_rearAck), 1.2f);
            }
        }

        /// <summary>
        /// Holds a rearguard agent still, facing its nearest enemy. It ends on timeout, when an
        /// enemy is within 7 units, or when the agent is downed or possessed, clearing both flags;
        /// a downed agent says nothing as it ends.
        /// </summary>
        bool RearguardDecide(Agent a, float now)
        {
            if (!a.rearActive) return false;
            if (now >= a.rearUntil || a.nearestEnemyDist < 7f || a.downed || (a.api != null && a.api.IsPossessed))
            {
                a.rearActive = false; a.rearUntil = 0f;
                if (C.Comms.Value && !a.downed) { Say(a, Pick(s_rearDone)); a.nextShout = now + 4f; }
                return false;
            }
            Agent an = a.nearestEnemy;
            // With no nearest enemy the agent faces along its team's front, the direction
            // EvaluateTeams computes toward the enemy centre.
            Vector3 to = (an != null ? an.pos : a.pos + m_teams[a.team].front) - a.pos; to.y = 0f;
            a.forceStop = true;
            SetSteer(a, to.sqrMagnitude > 0.001f ? to.normalized : a.fwd, 1f, "rearguard");
            a.absSpeed = 0f;
            // Only ranged agents go prone, and only when ProneCover is enabled.
            if (a.ranged && C.ProneCover.Value) a.postureForce = 1;   // лежит, прикрывает
            return true;
        }

        // ================================================================== коммуникация

        void ResetSocial()
        {
            // Clears all four message and bubble lists, both team states and the radio, so nothing
            // from a previous match reaches the next one.
            m_pending.Clear(); m_delivering.Clear(); m_bubbles.Clear(); m_delayed.Clear();
            m_teams[0].Reset(); m_teams[1].Reset(); ResetRadio();
        }

        /// <summary>
        /// Runs in two passes over teams 0 and 1. The first pass builds a per-team summary every
        /// call. The second pass sets each front and ratio, and at most once per second per team
        /// chooses a tactic, announces changes, and nudges a team that has held too long without
        /// contact.
        /// </summary>
        void EvaluateTeams(float now)
        {
            // 1) сводка
            for (int t = 0; t < 2; t++)
            {
                // Every summary field is zeroed first, because the loop below only adds to them.
                TeamState tm = m_teams[t]; tm.count = 0; tm.rangedCount = 0; tm.strength = 0f; tm.center = Vector3.zero; tm.rangedCenter = Vector3.zero;
                float rw = 0f;
                foreach (Agent a in m_team[t])
                {
                    // Health scales an agent's cost by 0.3–1.0; cost 100 at hp01 0.5 gives 100 ×
                    // 0.65 = 65.
                    float w = a.cost * (0.3f + 0.7f * a.hp01);
                    tm.strength += w; tm.count++; tm.center += a.pos;
                    if (a.ranged) { tm.rangedCount++; tm.rangedCenter += a.pos; rw += w; }
                }
                if (tm.count > 0) tm.center /= tm.count;
                if (tm.rangedCount > 0) tm.rangedCenter /= tm.rangedCount;
                // rangedShare is the part of the team's weighted strength held by ranged agents.
                tm.rangedShare = tm.strength > 0f ? rw / tm.strength : 0f;
                tm.main = null;
                // The main squad is this team's largest by count; on a tie the first found is
                // kept.
                foreach (Squad sq in m_squads) if (sq.team == t && (tm.main == null || sq.count > tm.main.count)) tm.main = sq;
            }
            // 2) направления "вперёд"
            for (int t = 0; t < 2; t++)
            {
                TeamState mine = m_teams[t], opp = m_teams[1 - t];
                Vector3 fv = opp.center - mine.center; fv.y = 0f;
                // If both centres coincide the previous front is kept, not a zero vector.
                mine.front = fv.sqrMagnitude > 0.001f ? fv.normalized : mine.front;
                if (mine.count == 0 || opp.count == 0) continue;
                // The divisor is at least 1, so a near-empty enemy cannot make the ratio huge;
                // e.g. 600 vs 400 gives 1.5.
                mine.ratio = mine.strength / Mathf.Max(1f, opp.strength);
                if (now < mine.nextEval) continue;
                // dt is 0 on the first evaluation, because lastEval starts at 0.
                float dt = mine.lastEval > 0f ? now - mine.lastEval : 0f; mine.lastEval = now; mine.nextEval = now + 1f;
                // Each threshold leans toward the current tactic. With DefendRatio 0.7, a
                // defending team stays defending until its ratio reaches 0.8.
                float rDef = C.DefendRatio.Value + (mine.tactic == Tactic.Defend ? 0.1f : 0f);
                float rAsst = C.AssaultRatio.Value - (mine.tactic == Tactic.Assault ? 0.1f : 0f);
                float rAnv = C.AnvilRangedShare.Value - (mine.tactic == Tactic.Anvil ? 0.05f : 0f);
                Tactic want;
                // Checks run in priority order: Defend, Assault, then Anvil, which also needs a
                // high ranged share and at least two ranged agents; Advance is the fallback.
                if (mine.ratio < rDef) want = Tactic.Defend;
                else if (mine.ratio > rAsst) want = Tactic.Assault;
                else if (mine.rangedShare > rAnv && mine.rangedCount >= 2) want = Tactic.Anvil;
                else want = Tactic.Advance;
                // Once a tactic is announced, it is locked for 8 s from tacticSince, so swings in
                // the ratio cannot flip orders every second.
                if (mine.announced && want != mine.tactic && now - mine.tacticSince < 8f) want = mine.tactic;   // гистерезис
                // The first evaluation always announces, even when the wanted tactic equals the
                // default.
                if (want != mine.tactic || !mine.announced)
                {
                    mine.tacticSince = now; mine.tactic = want; mine.announced = true; mine.holdTime = 0f;
                    AnnounceTactic(t, mine, now);
                }
                // слишком долго стоят без врага -- пинок (не вне расчёта)
                if (mine.Holding(now))
                {
                    float near = float.MaxValue;
                    // Takes the smallest nearest-enemy distance over the whole team.
                    foreach (Agent a in m_team[t]) if (a.nearestEnemyDist < near) near = a.nearestEnemyDist;
                    // holdTime grows only while even the closest agent is beyond 1.2 ×
                    // EngageDistance; any contact resets it.
                    if (near > C.EngageDistance.Value * 1.2f) mine.holdTime += dt; else mine.holdTime = 0f;
                    if (mine.holdTime > C.HoldMaxTime.Value)
                    {
                        // Forces an advance for 25 s and resets the counter, so the order repeats
                        // only after another full HoldMaxTime.
                        mine.holdTime = 0f; mine.forceAdvanceUntil = now + 25f;
                        Agent l = mine.main != null ? mine.main.leader : null;
                        Order(mine, l, Loc.T("Хватит ждать! Вперёд!"), now);
                    }
                }
            }
        }

        void AnnounceTactic(int t, TeamState tm, float now)
        {
            // Only the leader of the team's main squad speaks the tactic, and nothing is said
            // without a leader or with Tactics off.
            Agent l = tm.main != null ? tm.main.leader : null;
            if (l == null || !C.Tactics.Value) return;
            string txt;
            switch (tm.tactic)
            {
                case Tactic.Assault: txt = Loc.T("Их меньше! Штурм!"); break;
                case Tactic.Defend: txt = Loc.T("Держать строй! Пусть идут к нам!"); break;
                case Tactic.Anvil: txt = Loc.T("Стрелки за нами! Держим линию!"); break;
                default: txt = Loc.T("Вперёд, строем!"); break;
            }
            Order(tm, l, txt, now);
        }

        // приказ командира: по кулдауну и дедуп (чтобы рация не спамила одно и то же)
        void Order(TeamState tm, Agent l, string text, float now)
        {
            // Besides Comms, two gates apply. A 3.5 s cooldown covers any order, and the same text
            // is suppressed for 12 s. A repeat at 10 s is dropped; a repeat at 13 s goes through.
            if (l == null || text == null || !C.Comms.Value) return;
            if (now < tm.nextOrder) return;
            if (text == tm.lastOrder && now - tm.lastOrderTime < 12f) return;
            tm.nextOrder = now + 3.5f; tm.lastOrder = text; tm.lastOrderTime = now;
            Say(l, text); l.nextShout = now + 3f;
        }

        /// <summary>
        /// Runs one step of communication. Delayed lines are flushed, chatter and radio run, and
        /// last call's messages are delivered. New help, charge, focus and warning shouts are then
        /// queued in m_pending for the next call.
        /// </summary>
        void Communicate(float now)
        {
            FlushDelayed(now);
            Chatter(now);
            if (C.Radio.Value) Radio(now);
            // поменять местами: сообщения, отправленные на этом кадре, будут доставлены на следующем
            System.Collections.Generic.List<Msg> tmp = m_delivering;
            // After the swap, m_delivering holds what was queued since the last call, and
            // m_pending is empty for new shouts made during delivery and below.
            m_delivering = m_pending; m_pending = tmp; m_pending.Clear();
            foreach (Msg m in m_delivering)
            {
                // An agent whose seen stamp is not the current m_tick was not updated this tick,
                // so messages from or about it are dropped.
                if (m.sender == null || m.sender.seen != m_tick) continue;     // отправитель умер
                if (m.subject != null && m.subject.seen != m_tick) continue;
                Deliver(m, now);
            }
            m_delivering.Clear();

            // зовут на помощь
            float hear = C.HearRadius.Value;
            foreach (Agent l in m_agents)
            {
                if (!l.active || now < l.nextShout || l.closestAttacker == null) continue;
                // Counts as ganged with two or more close melee attackers and fewer allies than
                // attackers + 1; 3 attackers against 3 allies qualifies.
                bool ganged = l.meleeAttackersClose >= 2 && l.alliesNear < l.meleeAttackersClose + 1;
                bool hurt = l.hp01 < 0.45f && l.closestAttackerDist < 4f;
                // A ranged agent is also hurt or ganged if any melee threat is close.
                bool stickProblem = l.ranged && l.meleeThreatClose;         // стрелка схлестнули
                if (ganged || hurt || stickProblem)
                    Shout(l, MsgType.Help, l.closestAttacker, Pick(s_help), now);
            }

            foreach (Squad sq in m_squads)
            {
                Agent l = sq.leader; if (l == null) continue;
                // wasAdvancing keeps the previous tick's flag, so the transition below fires once
                // per change.
                bool wasAdv = l.wasAdvancing; l.wasAdvancing = sq.advancing;
                if (sq.count < 3) continue;
                // When a squad of three or more stops advancing, the leader shouts Charge with
                // force set, ignoring its cooldown.
                if (wasAdv && !sq.advancing) Shout(l, MsgType.Charge, null, Pick(s_charge), now, null, 0, true);   // атака!
                else if (!sq.advancing && sq.nearestEnemyDist <= 20f && now >= l.nextShout)      // «все целятся в одного»
                {
                    Agent best = null; float bestW = float.MaxValue;
                    foreach (Agent e in m_team[1 - sq.team])
                    {
                        float d = Flat(e.pos, sq.center); if (d > 18f) continue;
                        // The lowest weight wins: distance minus bonuses for damage, ranged and
                        // cost (capped at 2000). An enemy 12 units away at hp 0.5, ranged, cost
                        // 800 scores 12 − 3 − 4 − 2 = 3.
                        float w = d - (1f - e.hp01) * 6f - (e.ranged ? 4f : 0f) - Mathf.Min(e.cost, 2000f) / 400f;
                        if (w < bestW) { bestW = w; best = e; }
                    }
                    // Only a new focus target is shouted; the same pick on later ticks stays
                    // silent.
                    if (best != null && best != l.leaderFocus)
                    {
                        l.leaderFocus = best; l.focusTarget = best; l.focusUntil = now + 6f;
                        Shout(l, MsgType.Focus, best, Pick(s_focus), now);
                    }
                }
            }

            // предупреждения о заходе со спины (приватные)
            foreach (Agent me in m_agents)
            {
                Agent att = me.closestAttacker;
                // Only melee attackers are reported, and only when the agent is not already
                // fighting that attacker.
                if (!me.active || att == null || att.ranged) continue;
                if (me.target == att) continue;
                if (now < me.warnedUntil || me.closestAttackerDist > 4.5f) continue;
                Vector3 to = att.pos - me.pos; to.y = 0f; if (to.sqrMagnitude < 0.001f) continue;
                // A dot of −0.3 or more means the attacker is within about 107° of the agent's
                // facing, so the agent can see it.
                if (Vector3.Dot(me.fwd, to.normalized) > -0.3f) continue;            // уже перед тобой -- сам видит
                foreach (Agent an in m_team[me.team])
                {
                    // The warner must be a teammate within 0.75 × HearRadius of the victim and off
                    // shout cooldown.
                    if (an == me || !an.active || now < an.nextShout || Flat(an.pos, me.pos) > hear * 0.75f) continue;
                    Vector3 d = att.pos - an.pos; d.y = 0f; float dist = d.magnitude;
                    // The warner must itself see the attacker: within SightRadius, not facing away
                    // (dot ≥ −0.1), and with line of sight.
                    if (dist > C.SightRadius.Value || dist < 0.01f || Vector3.Dot(an.fwd, d / dist) < -0.1f) continue;
                    if (!HasLos(an.pos, att.pos)) continue;
                    // The victim is passed as recipient, so only it reacts. The first qualifying
                    // teammate warns, and the victim is not warned again for 4 s.
                    Shout(an, MsgType.Warn, att, Pick(s_warn), now, me);
                    me.warnedUntil = now + 4f;
                    break;
                }
            }
        }

        /// <summary>
        /// Applies a delivered message to the sender's team by type. Most types filter listeners
        /// through Perceives at their distance from m.pos, the sender's position when it shouted.
        /// </summary>
        void Deliver(Msg m, float now)
        {
            float hear = C.HearRadius.Value;
            switch (m.type)
            {
                case MsgType.Help:
                    int given = 0; int maxH = C.MaxHelpers.Value; bool chipped = false;
                    foreach (Agent a in m_team[m.team])
                    {
                        // Skips agents without an enemy target and agents still retreating.
                        if (a == m.sender || !a.active || !a.enemyTargeting || now < a.retreatUntil) continue;
                        // An agent already helping someone else keeps that commitment until
                        // helpUntil passes.
                        if (now < a.helpUntil && a.helpTarget != null && a.helpTarget != m.subject) continue;
                        float d = Flat(a.pos, m.pos);
                        if (!Perceives(a, m, d)) { continue; }
                        bool busy = a.data.inRange && a.target != null && a.target != m.subject;
                        // A helper with loyalty 0.8, courage 0.5, same squad, 10 units away with
                        // SightRadius 40, and full health scores 0.48 + 0.2 + 0.15 − 0.0875 ≈
                        // 0.74. That beats the random threshold of 0.1–1.0 about 71% of the time.
                        float score = a.loyalty * 0.6f + a.courage * 0.4f + (m.sender.ranged ? 0.15f : 0f)
                                    + (a.squad == m.sender.squad ? 0.15f : 0f) + (a.ranged ? 0.1f : 0f)
                                    - d / Mathf.Max(1f, C.SightRadius.Value) * 0.35f - (busy ? 0.6f : 0f)
                                    - (1f - a.hp01) * 0.4f;
                        // At most MaxHelpers agents are assigned per call for help. Setting
                        // nextRetarget to 0 makes them pick a new target at once.
                        if (given < maxH && score > Random.value * 0.9f + 0.1f)
                        {
                            a.helpTarget = m.subject; a.helpUntil = now + 5f; a.nextRetarget = 0f; given++;
                            if (given == 1 || Random.value < 0.35f) Say(a, Pick(s_coming));
                        }
                        else if (!chipped && busy && d < 8f && Random.value < 0.35f)
                        {
                            // At most one busy nearby fighter per message replies that it cannot
                            // come.
                            chipped = true; SayLater(a, Pick(s_busy), 0.4f);
                        }
                    }
                    // When nobody answered, the caller may complain after 1.5 s.
                    if (given == 0 && C.Chatter.Value && Random.value < 0.5f) SayLater(m.sender, Pick(s_noHelp), 1.5f);
                    break;

                case MsgType.Reload:
                    int cov = 0;
                    foreach (Agent a in m_team[m.team])
                    {
                        // Up to two ranged teammates who perceive the call give covering fire.
                        if (cov >= 2 || a == m.sender || !a.active || !a.ranged || !Perceives(a, m, Flat(a.pos, m.pos))) continue;
                        Weapon w = RangedWeapon(a.data);
                        // A teammate is skipped if its own ranged weapon has more than 1 unit of
                        // cooldown left.
                        if (w != null && w.IsOnCooldown() && w.internalCooldown - w.internalCounter > 1f) continue;   // свой тоже занят
                        a.focusTarget = m.subject; a.focusUntil = now + 4f; a.nextRetarget = 0f;
                        if (cov == 0) SayLater(a, Pick(s_cover), 0.5f);
                        cov++;
                    }
                    break;

                case MsgType.Focus:
                    bool resp = false;
                    foreach (Agent a in m_team[m.team])
                    {
                        if (a == m.sender || !a.active || a.squad != m.sender.squad || !Perceives(a, m, Flat(a.pos, m.pos))) continue;
                        // Obeys with chance 0.4 + 0.6 × discipline; discipline 0.5 gives 70%.
                        if (Random.value > 0.4f + 0.6f * a.discipline) continue;
                        a.focusTarget = m.subject; a.focusUntil = now + 6f; a.nextRetarget = 0f;
                        if (!resp && Random.value < 0.3f) { resp = true; Say(a, Pick(s_ack)); }
                    }
                    break;

                case MsgType.Charge:
                    int res = 0;
                    foreach (Agent a in m_team[m.team])
                    {
                        if (a == m.sender || !a.active || a.squad != m.sender.squad || !Perceives(a, m, Flat(a.pos, m.pos))) continue;
                        // Every perceiving squadmate gets 4 s of charge; at most two cheer.
                        a.chargeUntil = now + 4f;
                        if (res < 2 && Random.value < 0.2f) { res++; Say(a, Pick(s_cheer)); }
                    }
                    break;

                case MsgType.Warn:
                    Agent wt = m.recipient;
                    // A warning reaches only its recipient. The recipient must be seen this tick,
                    // active and within HearRadius of the warner, and obeys with chance 0.5 + 0.5
                    // × discipline.
                    if (wt != null && wt.seen == m_tick && wt.active && Flat(wt.pos, m.pos) <= hear && Random.value < 0.5f + 0.5f * wt.discipline)
                    {
                        wt.helpTarget = m.subject; wt.helpUntil = now + 3f; wt.nextRetarget = 0f;
                        if (Random.value < 0.4f) Say(wt, Pick(s_warnAck));
                    }
                    break;
                case MsgType.CoverMe: DeliverCoverMe(m, now); break;
                case MsgType.Medic: DeliverMedic(m, now); break;
                case MsgType.Flank:
                    foreach (Agent a in m_team[m.team])
                    {
                        if (a == m.sender || !a.active || a.target != m.subject || !Perceives(a, m, Flat(a.pos, m.pos))) continue;
                        // Teammates on the same target prefer the side opposite the caller's for 4
                        // s.
                        a.flankPrefer = -m.side; a.flankPreferUntil = now + 4f;     // зайдём с другой стороны
                    }
                    break;
            }
        }

        /// <summary>
        /// A listener hears anything within HearRadius. Beyond that, it must be within SightRadius,
        /// facing the speaker's side (positive dot), and have line of sight. The d &lt; 0.01 check
        /// keeps the division by d below from blowing up.
        /// </summary>
        bool Perceives(Agent l, Msg m, float d)
        {
            if (d <= C.HearRadius.Value) return true;
            if (d > C.SightRadius.Value || d < 0.01f) return false;
            Vector3 to = m.pos - l.pos; to.y = 0f;
            if (Vector3.Dot(l.fwd, to / d) < 0f) return false;
            return HasLos(l.pos, m.pos);
        }

        void MaybeCallFlank(Agent a, Agent t, int side, float now)
        {
            // A flank call is made 20% of the time, and only when the agent is off shout cooldown.
            if (now < a.nextShout || Random.value > 0.2f) return;
            // приватно: услышит только тот, кому предназначено
            Shout(a, MsgType.Flank, t, side > 0 ? Loc.T("Захожу справа!") : Loc.T("Захожу слева!"), now, null, side);
        }

        /// <summary>
        /// Queues a message for the next Communicate call and shows the line at once. force skips
        /// the cooldown check, but the cooldown is still reset.
        /// </summary>
        void Shout(Agent a, MsgType type, Agent subject, string text, float now, Agent recipient = null, int side = 0, bool force = false)
        {
            if (!force && now < a.nextShout) return;
            // The new cooldown is 0.8–1.4 × ShoutCooldown, which keeps shouts from lining up.
            a.nextShout = now + C.ShoutCooldown.Value * Random.Range(0.8f, 1.4f);
            // The message stores the sender's team and position now, so Deliver measures distances
            // from where the shout was made.
            m_pending.Add(new Msg { type = type, sender = a, subject = subject, recipient = recipient, side = side, team = a.team, pos = a.pos });
            Say(a, text);
        }

        /// <summary>
        /// Makes a badly hurt agent fall back to a friendly squad. A retreat already running
        /// continues for its 2.5 s. A new one needs hp01 ≤ 0.3, courage ≤ 0.55, a close melee
        /// attacker, and fewer allies near than attackers + 1.
        /// </summary>
        bool Retreat(Agent a, Squad sq, float now)
        {
            if (now < a.retreatUntil)
            {
                SetNav(a, a.retreatDir, "retreat", 1f);
                a.ignoreInRange = true;
                return true;
            }
            if (now < a.nextRetreatAllowed) return false;
            if (a.hp01 > 0.3f || a.courage > 0.55f || a.meleeAttackersClose == 0) return false;
            if (a.alliesNear >= a.meleeAttackersClose + 1) return false;      // прикроют сами
            // Searches friendly squads of three or more whose centre is between 4 and 30 units
            // away and keeps the nearest; the lower bound skips a squad the agent is already
            // standing in.
            Squad bestSq = null; float bestD = 30f;
            foreach (Squad o in m_squads)
            {
                if (o.team != a.team || o.count < 3) continue;
                float d = Flat(a.pos, o.center);
                if (d > 4f && d < bestD) { bestD = d; bestSq = o; }
            }
            // The 8 s lockout is set whether or not a squad was found, so a doomed agent does not
            // search every tick.
            a.nextRetreatAllowed = now + 8f;
            if (bestSq == null)
            {
                if (C.Comms.Value && now >= a.nextShout) { Say(a, Pick(s_doomed)); a.nextShout = now + 6f; }
                return false;
            }
            a.retreatDir = Snap(bestSq.center);
            a.retreatUntil = now + 2.5f;
            // The Help shout is forced past the cooldown and names the closest attacker, so
            // helpers fight that attacker.
            if (C.Comms.Value && a.closestAttacker != null) Shout(a, MsgType.Help, a.closestAttacker, Pick(s_retreat), now, null, 0, true);
            SetNav(a, a.retreatDir, "retreat", 1f);
            a.ignoreInRange = true;
            return true;
        }

        // обход: зайти главному отряду врага во фланг по дуге
        bool Hammer(Agent a)
        {
            // Agents with an enemy within 5 units never start this arc.
            if (a.nearestEnemyDist < 5f) return false;           // уже в бою -- ему не до обхода
            // This reads the opposing team's state: its main squad and its front direction.
            TeamState me = m_teams[1 - a.team];
            Squad enemyMain = me.main;
            if (enemyMain == null || enemyMain.count < 4) return false;
            Vector3 rel = a.pos - enemyMain.center; rel.y = 0f;
            float dist = rel.magnitude;
            // Works only between 9 and 70 units from the enemy main squad's centre.
            if (dist < 9f || dist > 70f) return false;
            Vector3 relDir = rel / dist;
            Vector3 ft = me.front;
            // Only agents within 75° of the enemy's front direction take part, i.e. those on the
            // side the enemy faces.
            if (Vector3.Angle(ft, relDir) >= 75f) return false;
            float cross = Vector3.Cross(ft, relDir).y;
            // The cross product's y sign tells which side of the enemy front the agent is on; when
            // nearly zero, a.side decides.
            int curSign = Mathf.Abs(cross) > 0.1f ? (cross > 0f ? 1 : -1) : a.side;

            // The radius grows with squad size; 16 agents give 10 + 4 × 1.5 = 16.
            float r = 10f + Mathf.Sqrt(enemyMain.count) * 1.5f;

            // повернуть на 110° от фронта врага в ту сторону, где мы уже стоим, и встать на дуге
            Vector3 arcOppDir = Quaternion.AngleAxis(curSign * 110f, Vector3.up) * ft;
            // Turns the agent's bearing up to 50° toward the side direction. The goal sits at the
            // larger of r and 0.8 × dist, e.g. 24 units when dist is 30 and r is 16.
            Vector3 goal = Snap(enemyMain.center + Vector3.RotateTowards(relDir, arcOppDir, 50f * Mathf.Deg2Rad, 0f) * Mathf.Max(r, dist * 0.8f));
            // Returns false when the goal is within 1.5 units, so an agent already in place stops
            // claiming this behaviour.
            if (Flat(goal, a.pos) < 1.5f) return false;

            SetNav(a, goal, "hammer", 1f);
            if (C.Comms.Value && Time.time >= a.nextShout && Random.value < 0.1f)
            {
                Say(a, Pick(s_hammer)); a.nextShout = Time.time + 8f;
            }
            return true;
        }

        // ------------------------------------------------------------------ реплики

        void Say(Agent a, string text)
        {
            // Bubbles need Bubbles on, a non-null agent, TalkAmount allowing it, TeamSmart true
            // for the team, and that team's talk toggle on.
            if (!C.Bubbles.Value || a == null) return;
            // Below 1, TalkAmount is the share of lines kept; at 0.6 about 40% are silently
            // dropped.
            if (C.TalkAmount.Value < 0.999f && Random.value > C.TalkAmount.Value) return;
            if (!TeamSmart(a.team)) return;
            if (!(a.team == 0 ? C.RedTalk.Value : C.BlueTalk.Value)) return;
            // An agent's older line is removed first, so each agent has at most one bubble.
            for (int i = m_bubbles.Count - 1; i >= 0; i--) if (m_bubbles[i].agent == a) m_bubbles.RemoveAt(i);   // одну реплику -- одна строка
            // The list is capped at 60 by dropping the oldest entry.
            if (m_bubbles.Count >= 60) m_bubbles.RemoveAt(0);
            text = Hoarse(a, text);
            float now = Time.realtimeSinceStartup;
            // Times use real time, so bubbles keep their 2 s life (2.8 s below hp01 0.45) whatever
            // the time scale.
            m_bubbles.Add(new Bubble { agent = a, text = text, start = now, until = now + 2f + (a.hp01 < 0.45f ? 0.8f : 0f) });
        }

        // чем ниже hp, тем более разбитым звучит реплика: сначала пара вздохов,
        // потом обрывки, "-", далее слова удлиняются, съедается согласная, вставляется кашель
        static string Stretch(string w)
        {
            // Inserts two lowercase copies right after the first character found in Vowels. If
            // Vowels holds 'o', "Hold" becomes "Hoooold"; with no match the word comes back
            // unchanged.
            for (int i = 0; i < w.Length; i++)
                if (Vowels.IndexOf(w[i]) >= 0) return w.Substring(0, i + 1) + new string(char.ToLower(w[i]), 2) + w.Substring(i + 1);
            return w;
        }
        static string Hoarse(Agent a, string text)
        {
            // Hoarse speech changes nothing when off, for a null agent, or for empty text.
            if (!C.HoarseSpeech.Value || a == null || string.IsNullOrEmpty(text)) return text;
            // A downed agent is treated as having at most 0.2 health, so its lines are always
            // broken.
            float hp = a.downed ? Mathf.Min(a.hp01, 0.2f) : a.hp01;
            // At 0.7 health and above the line is unchanged; from 0.45 to 0.7 it may get a cough
            // prefix (35%) or trail off with "..." (40% of the rest).
            if (hp >= 0.7f) return text;
            if (hp >= 0.45f)                                     // выдыхается: до половины реплик -- пара вздохов
            {
                if (Random.value < 0.35f) return Pick(s_cough) + " " + text;
                if (Random.value < 0.4f) return text.TrimEnd('!') + "...";
                return text;
            }
            // h is 0 at hp 0.45 and rises to 1 at hp 0.05; InverseLerp clamps it to 0–1.
            float h = Mathf.InverseLerp(0.45f, 0.05f, hp);
            var words = text.Split(new[] { ' ' });
            int keep = words.Length;
            // Keeps a share of words shrinking from 90% to 35% as h rises. Five words at h 0.5
            // keep ceil(5 × 0.625) = 4.
            if (words.Length > 1 && h > 0.15f) keep = Mathf.Max(1, Mathf.CeilToInt(words.Length * Mathf.Lerp(0.9f, 0.35f, h)));
            // A line counts as clipped when words were dropped, or at random when h is above 0.5.
            bool clipped = keep < words.Length || (h > 0.5f && Random.value < h);
            if (clipped)                                         // последнее слово выдавлено, а не договорено
            {
                string lw = words[keep - 1].TrimEnd('!', '?', '.', ',');
                // A last word longer than 3 letters is cut to 45–80% of its length, but never
                // below 2 letters.
                if (lw.Length > 3) words[keep - 1] = lw.Substring(0, Mathf.Max(2, Mathf.CeilToInt(lw.Length * Mathf.Lerp(0.8f, 0.45f, h))));
            }
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < keep; i++)
            {
                string w = words[i];
                if (i == 0 && w.Length > 2 && char.IsLetter(w[0]) && Random.value < 0.3f + h * 0.5f)     // срыв первой буквы: р-р-рота
                    w = w.Substring(0, 1) + "-" + (h > 0.6f ? w.Substring(0, 1).ToLower() + "-" : "") + char.ToLower(w[0]) + w.Substring(1);
                if (Random.value < 0.2f + h * 0.3f) w = Stretch(w);
                sb.Append(w);
                if (i < keep - 1)
                {
                    // Gaps between words may become "... " and may get a cough inserted, both more
                    // likely as h rises.
                    sb.Append(Random.value < 0.3f + h * 0.45f ? "... " : " ");
                    if (Random.value < h * 0.35f) sb.Append(Pick(s_cough)).Append(' ');
                }
            }
            string outp = sb.ToString().TrimEnd();
            // A clipped line ends in "-"; any other line ends in "...".
            if (clipped) outp = outp.TrimEnd('.', '!', '?', ',', ' ') + "-";     // недоговорил фразу
            else if (!outp.EndsWith("...")) outp = outp.TrimEnd('!', '.') + "...";
            return outp;
        }

        /// <summary>
        /// Random.Range with int bounds excludes the upper bound, so every index is valid; the
        /// array must not be empty.
        /// </summary>
        static string Pick(string[] arr) { return arr[Random.Range(0, arr.Length)]; }

        void DrawBubbles(Camera cam)
        {
            float now = Time.realtimeSinceStartup;
            // The list is walked backwards so RemoveAt does not skip entries.
            for (int i = m_bubbles.Count - 1; i >= 0; i--)
            {
                Bubble u = m_bubbles[i];
                // A bubble is removed once expired or when its agent was not seen this tick.
                if (now > u.until || u.agent == null || u.agent.seen != m_tick) { m_bubbles.RemoveAt(i); continue; }
                Vector3 sp = cam.WorldToScreenPoint(u.agent.pos + Vector3.up * 2.1f);
                // The spectated agent's line is pinned at screen centre, 110 pixels up.
                if (m_specOn && u.agent == m_spec) sp = new Vector3(Screen.width * 0.5f, 110f, 1);   // чтобы выше полоски
                // Skips bubbles behind the camera or more than 120 units away.
                if (sp.z < 0f || sp.z > 120f) continue;
                var content = new GUIContent(u.text);
                Vector2 sz = m_bubbleStyle.CalcSize(content); sz.x += 8f;
                Color tint = u.agent.team == 0 ? new Color(1f, 0.6f, 0.55f) : new Color(0.6f, 0.8f, 1f);
                // hoarse goes from 0 at hp 0.7 to 1 at hp 0.05, and is fixed near the top for
                // downed agents.
                float hoarse = C.HoarseSpeech.Value ? Mathf.InverseLerp(0.7f, 0.05f, u.agent.downed ? 0.08f : u.agent.hp01) : 0f;
                float age = now - u.start, life = Mathf.Max(0.1f, u.until - u.start);
                // A per-agent phase from the hash code keeps hurt agents' bubbles from swaying in
                // step.
                float ph = (u.agent.GetHashCode() & 255) * 0.37f;
                // Sideways sway grows in size and speed with hoarse; healthy agents get none.
                float ox = Mathf.Sin(now * (2.2f + hoarse * 2.5f) + ph) * hoarse * 9f;          // пошатывает
                float oy = -age * hoarse * 22f + Mathf.Cos(now * 3.1f + ph) * hoarse * 3f;      // всплывает и исчезает
                // With hoarse at 0 the bubble stays fully opaque; as it rises, the bubble fades
                // over its life and starts dimmer.
                float fade = Mathf.Lerp(1f, 1f - age / life, hoarse);
                float alpha = Mathf.Lerp(1f, 0.25f, hoarse) * Mathf.Clamp01(fade + 0.15f);      // тусклее и "стёртая"
                Color bg = Color.Lerp(tint, new Color(0.7f, 0.68f, 0.66f), hoarse * 0.6f);
                bg.a = alpha;
                GUI.color = bg;
                GUI.Box(new Rect(sp.x - sz.x * 0.5f + ox, Screen.height - sp.y - sz.y + oy, sz.x, sz.y), content, m_bubbleStyle);
            }
            // GUI.color is reset so later GUI calls are not tinted.
            GUI.color = Color.white;
        }

        void DrawTactics()
        {
            // Draws nothing unless the status display and either Tactics or Formation are enabled.
            if (!C.ShowTeamStatus.Value) return;
            if (!C.Tactics.Value && !C.Formation.Value) return;
            float now = Time.time;
            float y = 80f;
            for (int t = 0; t < 2; t++)
            {
                TeamState tm = m_teams[t];
                // Empty teams are skipped, and the next line moves up in their place.
                if (tm.count == 0) continue;
                string tn;
                switch (tm.tactic) { case Tactic.Assault: tn = Loc.T("Штурм"); break; case Tactic.Defend: tn = Loc.T("Оборона"); break; case Tactic.Anvil: tn = Loc.T("Наковальня (щит для стрелков)"); break; default: tn = Loc.T("Наступление строем"); break; }
                // Defend or Anvil teams no longer holding get a "forward" suffix added to the
                // tactic name.
                if ((tm.tactic == Tactic.Defend || tm.tactic == Tactic.Anvil) && !tm.Holding(now)) tn += Loc.T(" → вперёд!");
                string head = Loc.T(t == 0 ? "Красные: " : "Синие: ") + tn + Loc.F("  (сила x{0:0.00})", tm.ratio);
                if (C.Formation.Value)
                    head += Loc.T("  | строй: ") + PhaseName(tm.phase) + (tm.maneuver ? Loc.T(" + обход пехотой") : "")
                            + (tm.man == ManPhase.Move ? (tm.pincer ? Loc.T(" + клещи: крылья в обходе") : Loc.T(" + отвлекающий/ударная в обходе")) : tm.man == ManPhase.Strike ? (tm.pincer ? Loc.T(" + КЛЕЩИ СЖИМАЮТСЯ") : Loc.T(" + УДАР С ФЛАНГА")) : "")
                            + (tm.raid ? Loc.T(" + налёт конницы на стрелков") : "")
                            + (tm.hedgehog ? Loc.T(" + КРУГОВАЯ ОБОРОНА") : "");
                if (C.Patrols.Value && m_patrols[t].Count > 0) head += Loc.F("  | большая карта: {0} групп по 2-3", m_patrols[t].Count);
                if (C.Adaptation.Value) head += AdaptLine(t);
                // The status style is created once, on first draw, from m_style.
                if (m_statusStyle == null) m_statusStyle = new GUIStyle(m_style) { alignment = TextAnchor.UpperLeft, fontSize = 14, wordWrap = true };
                float w = Mathf.Min(900f, Screen.width - 24f);
                float h = m_statusStyle.CalcHeight(new GUIContent(head), w);
                var r = new Rect(12f, y, w, h);
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                // A dark copy offset by one pixel is drawn first as a shadow behind the tinted
                // text.
                GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), head, m_statusStyle);
                GUI.color = t == 0 ? new Color(1f, 0.6f, 0.55f) : new Color(0.6f, 0.8f, 1f);
                GUI.Label(r, head, m_statusStyle);
                // The next team's line starts 4 pixels below this one, whose height depends on how
                // its text wraps.
                y += h + 4f;
            }
            GUI.color = Color.white;
        }
    }
}
