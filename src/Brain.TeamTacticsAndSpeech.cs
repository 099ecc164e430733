/*
 * Drives the squad-level tactics and speech of computer-controlled fighters. EvaluateTeams
 * rebuilds each side's strength, centre and front on every pass, and picks a tactic with
 * hysteresis. Per-agent deciders (BaitDecide, RearguardDecide, Retreat, Hammer) return true when
 * they have taken over the agent's movement for this tick. Signals raised by Shout wait in
 * m_pending and reach Deliver only on a later Communicate call, after the swap with m_delivering.
 * Say keeps a bounded list of bubbles, one per agent. Before adding a line it passes the text
 * through Hoarse, and it drops agents that Silent flags from the configured name lists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // === Заманивание вглубь ===
        // Один из своих становится приманкой: идёт к врагу, не стреляя,
        // красуется перед ним и отходит назад к своим, где может ждать засада.
        // Фазы: выход к точке → покрасоваться → назад.
        private bool BaitDecide(Agent a, float now)
        {
            // The bait state is shared through a.baitOf. Only the agent recorded as bz.bait may
            // run it, so a stale or foreign reference is cleared and the agent goes back to normal
            // decisions.
            BaitState bz = a.baitOf;
            if (bz == null || !ReferenceEquals(bz.bait, a)) { a.baitOf = null; return false; }
            if (a.api != null && a.api.IsPossessed) { EndBait(bz, now); return false; }  // игрок перехватил — забота его
            // на него напали в упор — не рисковаем, отходим как все
            if (a.meleeAttackersClose > 0 && a.nearestEnemyDist < 2.5f) { EndBait(bz, now); return false; }

            if (bz.phase == 1) // идёт к точке приманки
            {
                // Phase 1 ends as soon as any standing enemy targets the bait or is within 22 flat
                // of it. It also ends when the bait gets within 2 of the lure point. Until then
                // the bait keeps walking with fire held.
                bool closeEnough = false;
                foreach (Agent e in m_team[1 - a.team])
                    if (!e.downed && (ReferenceEquals(e.target, a) || Flat(e.pos, a.pos) < 22f))
                    { closeEnough = true; break; }
                if (closeEnough || Flat(a.pos, bz.lure) < 2f)
                {
                    // There is no return after switching, so control falls into the phase 2 block
                    // in this same call, and showing off starts this tick with phaseAt = now.
                    bz.phase = 2; bz.phaseAt = now;
                    if (C.Comms.Value) { Say(a, Pick(s_baitTaunt)); a.nextShout = now + 3f; }
                }
                else { SetNav(a, bz.lure, "bait-go", 1.0f); a.ignoreInRange = true; a.holdFire = true; return true; }
            }
            if (bz.phase == 2) // красуется перед врагом
            {
                // For 1.2 seconds after phaseAt the bait faces the enemy, or the lure point when
                // bz.enemy is null, and stands still.
                if (now - bz.phaseAt < 1.2f)
                {
                    Vector3 flat = (bz.enemy != null ? bz.enemy.pos : bz.lure) - a.pos; flat.y = 0f;
                    // When the flat direction is almost zero, the current forward vector is used
                    // instead, so a zero vector is never normalised.
                    SetSteer(a, flat.sqrMagnitude > 1e-3f ? flat.normalized : a.fwd, 1f, "bait-show");
                    a.absSpeed = 0f; a.ignoreInRange = true;
                    return true;
                }
                // Phase 3 starts here and falls straight into the return leg below. The ambusher
                // bz.amb, if any, answers 1.5 seconds after the bait's call.
                bz.phase = 3; bz.phaseAt = now;
                if (C.Comms.Value)
                { Say(a, Pick(s_baitBack)); a.nextShout = now + 4f;
                  if (bz.amb != null) SayLater(bz.amb, Pick(s_baitAmb), 1.5f); }
            }
            // The bait ends within 1.8 of home. The return trip passes 1.15 to SetNav, against 1.0
            // on the way out.
            if (Flat(a.pos, bz.home) < 1.8f) { EndBait(bz, now); return false; }
            SetNav(a, bz.home, "bait-back", 1.15f);
            a.ignoreInRange = true;
            return true;
        }

        // === Заслон ===
        // Когда группа уходит к цели, один из уходящих (лучше стрелок,
        // смелый и здоровый) остаётся на несколько секунд и держит врага.
        private void PickRearguard(Agent initiator, Vector3 goal, float now)
        {
            if (!C.RearGuard.Value) return;
            // pick stays null unless some candidate passes every filter, and then the method
            // returns without doing anything.
            Agent pick = null; float pickScore = float.MinValue;
            int cnt = 0;
            foreach (Agent m in m_team[initiator.team])
            {
                if (m.downed || !m.active || (m.api != null && m.api.IsPossessed)) continue;
                // Candidates are the initiator plus teammates who are still lone-out toward a goal
                // within 8 of this one.
                if (!ReferenceEquals(m, initiator) && !(m.loneOut && now < m.loneUntil && Flat(m.loneGoal, goal) < 8f)) continue;
                // cnt counts every candidate before the health and melee filters. So wounded or
                // engaged members still count toward the group size, but they cannot be picked.
                cnt++;
                if (m.hp01 < 0.4f || m.meleeAttackersClose > 0) continue;
                // Example: a ranged member with courage 0.6 and hp01 0.9 scores 2 + 0.9 + 0.9 =
                // 3.8. A melee member with courage 1 and full health scores 0 + 1.5 + 1 = 2.5. So
                // shooters usually win.
                float sc = (m.ranged ? 2f : 0f) + m.courage * 1.5f + m.hp01;
                if (sc > pickScore) { pickScore = sc; pick = m; }
            }
            // At least three departing members are needed, so a pair never leaves anyone behind.
            if (pick == null || cnt < 3) return;
            float stay = UnityEngine.Random.Range(4f, 7f);
            // loneUntil is extended by the same stay, so the rearguard's separation does not run
            // out while it holds.
            pick.rearUntil = now + stay; pick.loneUntil += stay;  // продлеваем отрыв на время заслона
            pick.rearActive = true;
            // заслон объявляет себя; инициатор может ответить
            if (C.Comms.Value)
            {
                Say(pick, Pick(s_rearStart)); pick.nextShout = now + 5f;
                // If the initiator picked itself, nobody acknowledges. Otherwise the initiator
                // answers 1.2 seconds later with a 60% chance.
                Agent ack = !ReferenceEquals(initiator, pick) ? initiator : null;
                if (ack != null && UnityEngine.Random.value < 0.6f) SayLater(ack, Pick(s_rearAck), 1.2f);
            }
        }
        private bool RearguardDecide(Agent a, float now)
        {
            if (!a.rearActive) return false;
            // The hold ends when its time is up, when an enemy closes within 7, or when the agent
            // is downed or possessed. In each case the flag is cleared and the agent returns to
            // normal decisions.
            if (now >= a.rearUntil || a.nearestEnemyDist < 7f || a.downed
                || (a.api != null && a.api.IsPossessed))
            {
                a.rearActive = false; a.rearUntil = 0f;
                // A downed agent ends the hold silently.
                if (C.Comms.Value && !a.downed) { Say(a, Pick(s_rearDone)); a.nextShout = now + 4f; }
                return false;
            }
            // The agent faces the nearest enemy. With none known, it faces along the team front
            // computed in EvaluateTeams.
            Vector3 face = (a.nearestEnemy != null ? a.nearestEnemy.pos : a.pos + m_teams[a.team].front) - a.pos;
            face.y = 0f;
            a.forceStop = true;
            SetSteer(a, face.sqrMagnitude > 1e-3f ? face.normalized : a.fwd, 1f, "rearguard");
            a.absSpeed = 0f;
            if (a.ranged && C.ProneCover.Value) a.postureForce = 1;
            return true;
        }

        // === Общение: сведение + пузыри ===
        // Сигналы копятся в m_pending, а доставляются на следующем проходе,
        // чтобы призыв и ответ не рождались в одном кадре.
        private void ResetSocial()
        {
            // Every queue, bubble, delayed line and both team states are cleared, so no pending
            // signal or speech survives the reset.
            m_pending.Clear();
            m_delivering.Clear();
            m_bubbles.Clear();
            m_delayed.Clear();
            m_teams[0].Reset();
            m_teams[1].Reset();
            ResetRadio();
            // What the armies learned about each other belongs to this battle only.
            m_adapt[0].Reset(); m_adapt[1].Reset();
        }

        private void EvaluateTeams(float now)
        {
            for (int side = 0; side < 2; side++)
            {
                TeamState me = m_teams[side];
                // The totals are rebuilt from scratch on each call. The divisions below run only
                // when a count is above zero, so an empty side keeps a zero centre.
                me.count = 0; me.rangedCount = 0; me.strength = 0f;
                me.center = Vector3.zero; me.rangedCenter = Vector3.zero;
                float rangedStrength = 0f;
                foreach (Agent a in m_team[side])
                {
                    // Strength weights cost by health but keeps 30% even near death. Example: cost
                    // 100 at hp01 0.5 gives 100 × 0.65 = 65.
                    float s = a.cost * (0.3f + 0.7f * a.hp01);
                    me.strength += s; me.count++; me.center += a.pos;
                    if (a.ranged)
                    {
                        me.rangedCount++; me.rangedCenter += a.pos; rangedStrength += s;
                    }
                }
                if (me.count > 0) me.center /= me.count;
                if (me.rangedCount > 0) me.rangedCenter /= me.rangedCount;
                // rangedShare is ranged strength over total strength. For example, 65 out of 200
                // gives 0.325.
                me.rangedShare = me.strength > 0f ? rangedStrength / me.strength : 0f;

                // Главный отряд — тот, что побольше.
                me.main = null;
                // The main squad is the one with the largest count. On a tie, the first one listed
                // keeps the role.
                foreach (Squad sq in m_squads)
                    if (sq.team == side && (me.main == null || sq.count > me.main.count)) me.main = sq;

            }

            // Тактика выбирается для каждой команды отдельно.
            for (int side = 0; side < 2; side++)
            {
                TeamState me = m_teams[side];
                TeamState them = m_teams[1 - side];
                Vector3 toEnemy = them.center - me.center; toEnemy.y = 0f;
                // front keeps its previous value when the two centres coincide.
                me.front = toEnemy.sqrMagnitude > 1e-3f ? toEnemy.normalized : me.front;
                if (me.count == 0 || them.count == 0) continue;
                // The enemy strength is clamped to at least 1, so a side with zero strength never
                // causes a division by zero.
                me.ratio = me.strength / Mathf.Max(1f, them.strength);

                // Пересчёт — не чаще раза в секунду.
                if (now < me.nextEval) continue;
                // dt is the time since the last evaluation. It is 0 on the first evaluation, so
                // holdTime does not jump.
                float dt = me.lastEval > 0f ? now - me.lastEval : 0f;
                me.lastEval = now; me.nextEval = now + 1f;

                // Hysteresis: the threshold of the current tactic is loosened. Example: with
                // DefendRatio 0.7, a defending team stays in Defend until its ratio reaches 0.8.
                // With AssaultRatio 1.5, an assaulting team keeps attacking down to 1.4.
                float defendRatio = C.DefendRatio.Value + (me.tactic == Tactic.Defend ? 0.10f : 0f);
                float assaultRatio = C.AssaultRatio.Value - (me.tactic == Tactic.Assault ? 0.10f : 0f);
                float anvilShare = C.AnvilRangedShare.Value - (me.tactic == Tactic.Anvil ? 0.05f : 0f);
                Tactic want;
                // Defend is checked before Assault. Anvil also needs at least two ranged units.
                // Advance is the fallback.
                if (me.ratio < defendRatio) want = Tactic.Defend;
                else if (me.ratio > assaultRatio) want = Tactic.Assault;
                else if (me.rangedShare > anvilShare && me.rangedCount >= 2) want = Tactic.Anvil;
                else want = Tactic.Advance;
                // Не дёргаем: тактику меняем не чаще раза в 8 секунд.
                if (me.announced && want != me.tactic && now - me.tacticSince < 8f) want = me.tactic;
                // Until announced is set, the chosen tactic is applied and announced even when it
                // has not changed.
                if (want != me.tactic || !me.announced)
                {
                    me.tacticSince = now; me.tactic = want; me.announced = true;
                    me.holdTime = 0f;
                    AnnounceTactic(side, me, now);
                }

                // Хватит торчать: команда долго стоит, а враг далеко —
                // приказ наступать.
                if (me.Holding(now))
                {
                    // near is the closest enemy distance over the whole team. holdTime grows only
                    // while near stays beyond 1.2 × EngageDistance, and any approach resets it to
                    // zero.
                    float near = float.MaxValue;
                    foreach (Agent a in m_team[side]) if (a.nearestEnemyDist < near) near = a.nearestEnemyDist;
                    if (near > C.EngageDistance.Value * 1.2f) me.holdTime += dt; else me.holdTime = 0f;
                    if (me.holdTime > C.HoldMaxTime.Value)
                    {
                        me.holdTime = 0f;
                        // forceAdvanceUntil is set 25 seconds ahead, and holdTime starts over.
                        me.forceAdvanceUntil = now + 25f;
                        // Говорит только вожак главного отряда.
                        Agent spk = me.main != null ? me.main.leader : null;
                        // Order returns at once when spk is null, so a team whose main squad has
                        // no leader gets no spoken order.
                        Order(me, spk, Loc.T("Хватит ждать! Вперёд!"), now);
                    }
                }
            }
        }

        private void AnnounceTactic(int t, TeamState tm, float now)
        {
            Agent speaker = tm.main != null ? tm.main.leader : null;
            // A spoken line needs the main squad's leader as speaker and C.Tactics.Value on.
            if (speaker == null || !C.Tactics.Value) return;
            string line;
            switch (tm.tactic)
            {
                case Tactic.Assault: line = Loc.T("Их меньше! Штурм!"); break;
                case Tactic.Defend: line = Loc.T("Держать строй! Пусть идут к нам!"); break;
                case Tactic.Anvil: line = Loc.T("Стрелки за нами! Держим линию!"); break;
                default: line = Loc.T("Вперёд, строем!"); break;
            }
            Order(tm, speaker, line, now);
        }

        // Приказ командира голосом — с антиспамом: между приказами пауза,
        // а тот же приказ не повторяется раньше чем через 12 секунд.
        private void Order(TeamState tm, Agent l, string text, float now)
        {
            // Orders are gated per team. Any order blocks the next one for 3.5 seconds. The same
            // text is also held back for 12 seconds after its last use. lastOrder changes only
            // when a line is actually spoken.
            if (l == null || text == null || !C.Comms.Value) return;
            if (now < tm.nextOrder) return;
            if (text == tm.lastOrder && now - tm.lastOrderTime < 12f) return;
            tm.nextOrder = now + 3.5f; tm.lastOrder = text; tm.lastOrderTime = now;
            Say(l, text); l.nextShout = now + 3f;
        }

        // === Адаптация к тактике врага ===
        // Каждая армия копит наблюдения за тем, что враг делает в этом бою, и,
        // набрав их, отвечает: против обстрела ложится и бежит перебежками,
        // против взрывов расходится, стрелки пятятся от набегов, задние смотрят в тыл.
        private void AdaptTick(float now)
        {
            // Learning is per battle: outside one (placement) both memories start over.
            if (!IsBattle()) { m_adapt[0].Reset(); m_adapt[1].Reset(); return; }
            if (!C.Adaptation.Value) return;
            // One tick is ThinkInterval seconds of watching, so charge and flank count
            // enemy-seconds; AdaptSpeed scales every observation, near misses included.
            float k = C.ThinkInterval.Value * C.AdaptSpeed.Value;
            for (int t = 0; t < 2; t++)
            {
                AdaptMemory m = m_adapt[t];
                TeamState tm = m_teams[t];
                foreach (Agent e in m_team[1 - t])
                {
                    Agent v = e.target;
                    if (v == null || v.team != t) continue;
                    float d = Flat(e.pos, v.pos);
                    // A melee man within 8 m of the shooter he is after is a run at our shooters.
                    if (!e.ranged && v.ranged && d < 8f) m.charge += k;
                    // An enemy more than 3 m behind our centre, on the near side of his victim,
                    // came round behind us.
                    if (d < 15f && Vector3.Dot(e.pos - tm.center, tm.front) < -3f && Vector3.Dot(e.pos - v.pos, tm.front) < 0f) m.flank += k;
                }
                // A new adaptation at most every 6 s, so each one is called out on its own.
                // Example: at AdaptSpeed 2 the army needs 6 long-range near misses instead of 12.
                string[] line = null;
                if (now >= m.nextSay)
                {
                    if (!m.vsFire && m.fire >= 12f) { m.vsFire = true; line = s_adFire; }
                    else if (!m.vsBlast && m.blast >= 6f) { m.vsBlast = true; line = s_adBlast; }
                    else if (!m.vsCharge && m.charge >= 12f) { m.vsCharge = true; line = s_adCharge; }
                    else if (!m.vsFlank && m.flank >= 12f) { m.vsFlank = true; line = s_adFlank; }
                }
                foreach (Agent a in m_team[t])
                {
                    // Every soldier carries his army's answers; the deciders read them from a.ad.
                    a.ad.vsFire = m.vsFire; a.ad.vsBlast = m.vsBlast; a.ad.vsCharge = m.vsCharge; a.ad.vsFlank = m.vsFlank;
                    // Against flankers the men at the back glance behind about once every 8 s,
                    // through the alarm turn, unless they are fighting.
                    if (m.vsFlank && a.active && !a.data.inRange && now - a.alarmStart > 8f
                        && Vector3.Dot(a.pos - tm.center, tm.front) < -3f && UnityEngine.Random.value < C.ThinkInterval.Value / 8f)
                    {
                        a.alarmStart = now; a.alarmLen = 1.5f; a.alarmPos = a.pos - tm.front * 10f;
                        if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.2f) { Say(a, Pick(s_rearGuard)); a.nextShout = now + 6f; }
                    }
                }
                if (line == null) continue;
                m.nextSay = now + 6f;
                if (!C.Comms.Value) continue;
                // The main squad's leader calls it out, else any free man; the nearest one in
                // earshot answers.
                Agent spk = tm.main != null && tm.main.leader != null && tm.main.leader.seen == m_tick && tm.main.leader.active ? tm.main.leader : null;
                if (spk == null) foreach (Agent a in m_team[t]) if (a.active) { spk = a; break; }
                if (spk == null) continue;
                Agent ack = null; float ackDist = C.HearRadius.Value;
                foreach (Agent a in m_team[t])
                    if (a != spk && a.active && Flat(a.pos, spk.pos) < ackDist) { ackDist = Flat(a.pos, spk.pos); ack = a; }
                Say(spk, Pick(line)); spk.nextShout = now + 4f;
                if (ack != null) SayLater(ack, Pick(s_adAck), 1.3f);
            }
        }

        // Что армия уже учла - хвост строки статуса команды.
        private string AdaptLine(int t)
        {
            AdaptMemory m = m_adapt[t];
            if (!m.Any) return "";
            string s = (m.vsFire ? ", " + Loc.T("обстрел издалека") : "") + (m.vsBlast ? ", " + Loc.T("взрывчатка") : "")
                + (m.vsCharge ? ", " + Loc.T("набеги на стрелков") : "") + (m.vsFlank ? ", " + Loc.T("обходы с тыла") : "");
            return Loc.T("  | учли: ") + s.Substring(2);
        }

        /// <summary>
        /// A round that passed close to one of ours is evidence of how the enemy shoots. An
        /// explosive one counts once for every man it came near, a plain one counts once, and only
        /// when fired from 15 m or more.
        /// </summary>
        private void AdaptNearMiss(Agent a, MoveTransform proj)
        {
            if (!C.Adaptation.Value) return;
            // The Explosion lookup runs once per projectile.
            if (!m_projBoom.TryGetValue(proj, out bool boom))
                m_projBoom[proj] = boom = proj.GetComponentInChildren<Explosion>(true) != null;
            AdaptMemory m = m_adapt[a.team];
            if (boom) m.blast += C.AdaptSpeed.Value;
            else if (m_projSeen.Add(proj))
            {
                // Measured from the shooter the round names: the first-seen spot can lie far down range.
                TeamHolder th = proj.GetComponent<TeamHolder>();
                Rigidbody by = th != null && th.spawner != null && th.spawner.data != null ? th.spawner.data.mainRig : null;
                Vector3 from = by != null ? by.position : m_shotOrigin.TryGetValue(proj, out Vector3 o) ? o : a.pos + Vector3.forward * 15f;
                if (Flat(from, a.pos) >= 15f) m.fire += C.AdaptSpeed.Value;
            }
            // Both caches are cleared together past 3000 entries, like the shot caches.
            if (m_projBoom.Count > 3000) { m_projBoom.Clear(); m_projSeen.Clear(); }
        }

        // === Доставка сигналов и отсылок ===
        private void Communicate(float now)
        {
            // Delayed lines, chatter and radio run before the queue swap.
            FlushDelayed(now);

            Chatter(now);

            if (C.Radio.Value) Radio(now);

            (m_pending, m_delivering) = (m_delivering, m_pending);
            m_pending.Clear();
            // Сообщения от выбывших отправителей или о выбывших целях не доставляем.
            foreach (Msg m in m_delivering)
                if (m.sender != null && m.sender.seen == m_tick && (m.subject == null || m.subject.seen == m_tick))
                    Deliver(m, now);
            m_delivering.Clear();

            // Зов о помощи: зажат в ближнем бою, тяжело ранен или стрелка прижали.
            float hearRadius = C.HearRadius.Value;
            foreach (Agent a in m_agents)
            {
                if (!a.active || now < a.nextShout) continue;
                if (a.closestAttacker == null) continue;
                // Example: two melee attackers and two allies near gives 2 < 3, so the agent is
                // wedged. With three allies near it is not.
                bool wedged = a.meleeAttackersClose >= 2 && a.alliesNear < a.meleeAttackersClose + 1;
                bool broken = a.hp01 < 0.45f && a.closestAttackerDist < 4f;
                bool harried = a.ranged && a.meleeThreatClose; // стрелка прижали в ближнем бою
                if (!(wedged || broken || harried)) continue;
                Shout(a, MsgType.Help, a.closestAttacker, Pick(s_help), now);
            }

            // Отряд остановил марш — вожак зовёт в атаку. Иначе вожак выбирает
            // цель для общего удара: ближнюю, раненую, стрелка или дорогую.
            foreach (Squad sq in m_squads)
            {
                Agent l = sq.leader;
                if (l is null) continue;
                // wasAdvancing is updated before the size check, so the flag stays current even
                // for squads too small to act.
                bool was = l.wasAdvancing; l.wasAdvancing = sq.advancing;
                if (sq.count < 3) continue;
                // A squad that just stopped marching gets a forced Charge that ignores the
                // cooldown, and it skips picking a focus target on this pass.
                if (was && !sq.advancing)
                { Shout(l, MsgType.Charge, null, Pick(s_charge), now, force: true); continue; }
                // A focus target is picked only by a stopped squad with an enemy within 20 and a
                // leader who is free to shout.
                if (sq.advancing || sq.nearestEnemyDist > 20f || now < l.nextShout) continue;
                Agent pick = null; float bestScore = float.MaxValue;
                foreach (Agent e in m_team[1 - sq.team])
                {
                    float d = Flat(e.pos, sq.center);
                    if (d > 18f) continue;
                    // The lowest score wins. Example: a ranged enemy 10 away at hp01 0.5 with cost
                    // 800 scores 10 − 3 − 4 − 2 = 1. A full-health melee enemy at 5 with cost 200
                    // scores 4.5. So the farther, wounded shooter is chosen. Capping cost at 2000
                    // limits that bonus to 5.
                    float sc = d - (1f - e.hp01) * 6f - (e.ranged ? 4f : 0f)
                               - Mathf.Min(e.cost, 2000f) / 400f;
                    if (sc < bestScore) { bestScore = sc; pick = e; }
                }
                // Re-picking the current leaderFocus is skipped, so the same call is not repeated.
                if (pick == null || ReferenceEquals(pick, l.leaderFocus)) continue;
                l.leaderFocus = pick; l.focusTarget = pick; l.focusUntil = now + 6f;
                Shout(l, MsgType.Focus, pick, Pick(s_focus), now);
            }

            // Союзник, видящий врага за спиной товарища, предупреждает его.
            foreach (Agent a in m_agents)
            {
                Agent att = a.closestAttacker;
                // Warnings are given only about melee attackers within 4.5 that the agent is not
                // already targeting.
                if (!a.active || att is null || att.ranged) continue;
                if (ReferenceEquals(a.target, att) || now < a.warnedUntil) continue;
                if (a.closestAttackerDist > 4.5f) continue;
                Vector3 dirA = att.pos - a.pos; dirA.y = 0f;
                // A dot product below −0.3 means the attacker is roughly behind. Directly behind
                // gives −1.
                if (dirA.sqrMagnitude < 1e-3f
                    || Vector3.Dot(a.fwd, dirA.normalized) > -0.3f) continue; // атаку видит — не сигналит
                foreach (Agent b in m_team[a.team])
                {
                    // A warner must be free to shout and within 0.75 × HearRadius of the
                    // threatened agent. It must also have the attacker within SightRadius, roughly
                    // in front (dot ≥ −0.1) and in line of sight.
                    if (ReferenceEquals(b, a) || !b.active || now < b.nextShout
                        || Flat(b.pos, a.pos) > hearRadius * 0.75f) continue;
                    Vector3 d = att.pos - b.pos; d.y = 0f;
                    float len = d.magnitude;
                    if (len > C.SightRadius.Value || len < 0.01f
                        || Vector3.Dot(b.fwd, d / len) < -0.1f || !HasLos(b.pos, att.pos)) continue;
                    Shout(b, MsgType.Warn, att, Pick(s_warn), now, recipient: a);
                    // Only the first suitable warner speaks. The threatened agent then cannot be
                    // warned again for 4 seconds.
                    a.warnedUntil = now + 4f;
                    break;
                }
            }
        }

        private void Deliver(Msg m, float now)
        {
            float hearRadius = C.HearRadius.Value;
            switch (m.type)
            {
                case MsgType.Help:
                    // helpers counts accepted helpers up to MaxHelpers. busySaid lets at most one busy
                    // agent answer that it cannot come.
                    int helpers = 0; int cap = C.MaxHelpers.Value; bool busySaid = false;
                    foreach (Agent a in m_team[m.team])
                    {
                        if (ReferenceEquals(a, m.sender) || !a.active || !a.enemyTargeting || now < a.retreatUntil) continue;
                        // An agent already helping against a different subject keeps that job
                        // until helpUntil runs out.
                        if (now < a.helpUntil && a.helpTarget != null && !ReferenceEquals(a.helpTarget, m.subject)) continue;
                        float dist = Flat(a.pos, m.pos);
                        if (!Perceives(a, m, dist)) continue;
                        bool busy = a.data.inRange && a.target != null && !ReferenceEquals(a.target, m.subject);
                        // Example: loyalty 0.8, courage 0.5, same squad, melee helper and sender,
                        // at half of SightRadius, not busy, full health: 0.48 + 0.2 + 0.15 − 0.175
                        // = 0.655. The threshold is 0.1 + 0.9 × random, so the helper accepts
                        // about 62% of the time.
                        float score = a.loyalty * 0.6f + a.courage * 0.4f
                                      + (m.sender.ranged ? 0.15f : 0f)
                                      + (a.squad == m.sender.squad ? 0.15f : 0f)
                                      + (a.ranged ? 0.10f : 0f)
                                      - dist / Mathf.Max(1f, C.SightRadius.Value) * 0.35f
                                      - (busy ? 0.6f : 0f)
                                      - (1f - a.hp01) * 0.4f;
                        if (helpers < cap && score > UnityEngine.Random.value * 0.9f + 0.1f)
                        {
                            a.helpTarget = m.subject; a.helpUntil = now + 5f; a.nextRetarget = 0f;
                            helpers++;
                            // The first helper always answers aloud. Later helpers answer with a
                            // 35% chance.
                            if (helpers == 1 || UnityEngine.Random.value < 0.35f) Say(a, Pick(s_coming));
                        }
                        else if (!busySaid && busy && dist < 8f && UnityEngine.Random.value < 0.35f)
                        {
                            busySaid = true; SayLater(a, Pick(s_busy), 0.4f);
                        }
                    }
                    // никто не откликнулся — жалуется
                    if (helpers == 0 && C.Chatter.Value && UnityEngine.Random.value < 0.5f) SayLater(m.sender, Pick(s_noHelp), 1.5f);
                    break;

                case MsgType.Reload:
                    int covers = 0;
                    foreach (Agent a in m_team[m.team])
                    {
                        // Up to two ranged teammates cover a reload call. Because covers is checked
                        // at the top of the loop, the rest are skipped once two have answered.
                        if (covers >= 2 || ReferenceEquals(a, m.sender) || !a.active || !a.ranged) continue;
                        if (!Perceives(a, m, Flat(a.pos, m.pos))) continue;
                        Weapon w = RangedWeapon(a.data);
                        // An agent whose own ranged weapon still has more than 1 left of
                        // internalCooldown − internalCounter does not cover.
                        if (w != null && w.IsOnCooldown() && w.internalCooldown - w.internalCounter > 1f) continue;
                        a.focusTarget = m.subject; a.focusUntil = now + 4f; a.nextRetarget = 0f;
                        if (covers == 0) SayLater(a, Pick(s_cover), 0.5f);
                        covers++;
                    }
                    break;

                case MsgType.Focus:
                    bool said = false;
                    foreach (Agent a in m_team[m.team])
                    {
                        if (ReferenceEquals(a, m.sender) || !a.active || a.squad != m.sender.squad) continue;
                        // Each squad mate takes the focus with chance 0.4 + 0.6 × discipline. For
                        // example, discipline 0.5 gives 70%.
                        if (!Perceives(a, m, Flat(a.pos, m.pos)) || UnityEngine.Random.value >= 0.4f + 0.6f * a.discipline) continue;
                        a.focusTarget = m.subject; a.focusUntil = now + 6f; a.nextRetarget = 0f;
                        if (!said && UnityEngine.Random.value < 0.3f) { said = true; Say(a, Pick(s_ack)); }
                    }
                    break;

                case MsgType.Charge:
                    int cheers = 0;
                    foreach (Agent a in m_team[m.team])
                    {
                        if (ReferenceEquals(a, m.sender) || !a.active || a.squad != m.sender.squad) continue;
                        if (!Perceives(a, m, Flat(a.pos, m.pos))) continue;
                        a.chargeUntil = now + 4f;
                        // At most two squad mates cheer, each with a 20% roll. All who perceive
                        // the call get chargeUntil set.
                        if (cheers < 2 && UnityEngine.Random.value < 0.2f) { cheers++; Say(a, Pick(s_cheer)); }
                    }
                    break;

                case MsgType.Warn:
                    Agent r = m.recipient;
                    // A warning reaches only its recipient, who must still be seen this tick and
                    // within HearRadius of where the warner stood. The recipient must also pass a
                    // roll of 50% to 100%, depending on discipline.
                    if (r != null && r.seen == m_tick && r.active && Flat(r.pos, m.pos) <= hearRadius
                        && UnityEngine.Random.value < 0.5f + 0.5f * r.discipline)
                    {
                        r.helpTarget = m.subject; r.helpUntil = now + 3f; r.nextRetarget = 0f;
                        if (UnityEngine.Random.value < 0.4f) Say(r, Pick(s_warnAck));
                    }
                    break;

                case MsgType.CoverMe:
                    DeliverCoverMe(m, now);
                    break;

                case MsgType.Medic:
                    DeliverMedic(m, now);
                    break;

                case MsgType.Flank:
                    foreach (Agent a in m_team[m.team])
                    {
                        if (ReferenceEquals(a, m.sender) || !a.active || !ReferenceEquals(a.target, m.subject)) continue;
                        if (!Perceives(a, m, Flat(a.pos, m.pos))) continue;
                        // Allies on the same target take the opposite side for 4 seconds, so a
                        // second flanker comes in from the other side.
                        a.flankPrefer = -m.side; a.flankPreferUntil = now + 4f;
                    }
                    break;
            }
        }

        private bool Perceives(Agent l, Msg m, float d)
        {
            // Anything within HearRadius is heard whatever the facing. Beyond that, up to
            // SightRadius, the listener needs the sender's position in its front half and a clear
            // line of sight. The d < 0.01 guard keeps dir / d finite.
            if (d <= C.HearRadius.Value) return true;
            if (d > C.SightRadius.Value || d < 0.01f) return false;
            Vector3 dir = m.pos - l.pos; dir.y = 0f;
            return Vector3.Dot(l.fwd, dir / d) >= 0f && HasLos(l.pos, m.pos);
        }

        // Заходя с фланга, боец называет сторону, чтобы союзники на той же
        // цели заходили с другой.
        private void MaybeCallFlank(Agent a, Agent t, int side, float now)
        {
            // A flank call is made with a 20% chance, and only while the agent is free to shout.
            // side is passed on as the message side, and receivers negate it.
            if (now < a.nextShout || UnityEngine.Random.value > 0.2f) return;
            Shout(a, MsgType.Flank, t, side > 0 ? Loc.T("Захожу справа!") : Loc.T("Захожу слева!"), now, null, side);
        }

        // Что звучит в ответ — решает Deliver.
        private void Shout(Agent a, MsgType type, Agent subject, string text, float now,
            Agent recipient = null, int side = 0, bool force = false)
        {
            // force skips the cooldown check but still resets it. The new cooldown is
            // ShoutCooldown scaled by a random factor between 0.8 and 1.4.
            if (!force && now < a.nextShout) return;
            a.nextShout = now + C.ShoutCooldown.Value * UnityEngine.Random.Range(0.8f, 1.4f);
            // The message stores team and position at the moment of shouting. Deliver and
            // Perceives measure distances from there, not from where the sender is later.
            m_pending.Add(new Msg { type = type, sender = a, subject = subject,
                                    recipient = recipient, side = side,
                                    team = a.team, pos = a.pos });
            Say(a, text);
        }

        // === Отход к своим ===
        // Раненый и робкий боец, зажатый без поддержки, бежит к ближайшему
        // крупному отряду своей команды и зовёт на помощь. Бежать некуда — прощается.
        private bool Retreat(Agent a, Squad sq, float now)
        {
            // A retreat already under way continues toward retreatDir until retreatUntil, without
            // checking the conditions again.
            if (now < a.retreatUntil)
            {
                SetNav(a, a.retreatDir, "retreat", 1f);
                a.ignoreInRange = true;
                return true;
            }
            if (now < a.nextRetreatAllowed) return false;
            // Retreat starts only when hp01 ≤ 0.3, courage ≤ 0.55, at least one melee attacker is
            // close, and allies near are fewer than attackers + 1.
            if (a.hp01 > 0.3f || a.courage > 0.55f || a.meleeAttackersClose == 0) return false;
            if (a.alliesNear >= a.meleeAttackersClose + 1) return false;

            // The refuge is the nearest own squad of three or more whose centre is between 4 and
            // 30 away. The lower bound excludes a squad centred right on the agent.
            Squad refuge = null; float refugeDist = 30f;
            foreach (Squad s in m_squads)
            {
                if (s.team != a.team || s.count < 3) continue;
                float d = Flat(a.pos, s.center);
                if (d > 4f && d < refugeDist) { refugeDist = d; refuge = s; }
            }
            // The 8-second cooldown is set whether or not a refuge was found. So a cornered agent
            // does not repeat its farewell every tick.
            a.nextRetreatAllowed = now + 8f;
            if (refuge == null)
            {
                if (C.Comms.Value && now >= a.nextShout) { Say(a, Pick(s_doomed)); a.nextShout = now + 6f; }
                return false;
            }
            a.retreatDir = Snap(refuge.center);
            a.retreatUntil = now + 2.5f;
            if (C.Comms.Value && a.closestAttacker != null)
                Shout(a, MsgType.Help, a.closestAttacker, Pick(s_retreat), now, force: true);
            SetNav(a, a.retreatDir, "retreat", 1f);
            a.ignoreInRange = true;
            return true;
        }

        // === Отход с огнём ===
        // Стрелок, к которому бежит враг с ближним оружием, не ждёт его: шаг-другой
        // назад - и снова стреляет. Если армия учла набеги (vsCharge) - раньше и дальше.
        private bool KiteDecide(Agent a, float now)
        {
            Agent e = a.nearestEnemy;
            if (now >= a.kiteUntil)
            {
                if (!C.RangedTactics.Value || !a.ranged || now < a.nextKite || a.pOrder != PlayerOrder.None) return false;
                // Only a melee enemy coming for this shooter (or already within 3 m) counts; two
                // or more on him are Retreat's business.
                if (e == null || e.ranged || (e.target != a && a.nearestEnemyDist > 3f) || a.meleeAttackersClose > 1) return false;
                bool eager = C.Adaptation.Value && a.ad.vsCharge;
                // Steps back from 5 m, or 9 m once the army has learned; under 1.2 m it is too late.
                if (a.nearestEnemyDist > (eager ? 9f : 5f) || a.nearestEnemyDist < 1.2f) return false;
                a.kiteGoal = Snap(a.pos + SlideDir(a.pos, Flatten(a.pos - e.pos, -a.fwd)) * (eager ? 4f : 2.5f));
                a.kiteUntil = now + (eager ? 1f : 0.7f);
                // Between steps he stands and shoots for 1-1.6 s, a fifth less when eager.
                a.nextKite = a.kiteUntil + UnityEngine.Random.Range(1f, 1.6f) * (eager ? 0.8f : 1f);
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.3f)
                { Say(a, Pick(s_kite)); a.nextShout = now + 5f; }
            }
            // The step ends early once the runner is gone or the spot is reached.
            else if (e == null || Flat(a.pos, a.kiteGoal) < 0.6f) { a.kiteUntil = 0f; return false; }
            SetNav(a, a.kiteGoal, "kite", 1f);
            a.ignoreInRange = true;
            return true;
        }

        // === Обход ===
        // Боец, стоящий перед главным отрядом врага, обходит его дугой
        // и заходит с фланга.
        private bool Hammer(Agent a)
        {
            // Flanking needs no enemy within 5 and an enemy main squad of at least four. The agent
            // must be 9 to 70 from that squad's centre and within 75° of its front.
            if (a.nearestEnemyDist < 5f) return false;
            TeamState enemy = m_teams[1 - a.team];
            Squad main = enemy.main;
            if (main == null || main.count < 4) return false;
            Vector3 off = a.pos - main.center; off.y = 0f;
            float dist = off.magnitude;
            if (dist < 9f || dist > 70f) return false;
            Vector3 dir = off / dist;
            Vector3 front = enemy.front;
            if (Vector3.Angle(front, dir) >= 75f) return false;
            float cross = Vector3.Cross(front, dir).y;
            // The sign of the cross product picks the side to circle toward. When the agent is
            // almost straight ahead (|cross| ≤ 0.1), a.side is used.
            int turn = Mathf.Abs(cross) > 0.1f ? (cross > 0f ? 1 : -1) : a.side;
            // The flank direction is the enemy front turned 110° toward that side.
            Vector3 flank = Quaternion.AngleAxis(turn * 110f, Vector3.up) * front;
            // Example: a main squad of 16 gives a radius of 10 + 4 × 1.5 = 16.
            float radius = 10f + Mathf.Sqrt(main.count) * 1.5f;
            // step turns dir toward flank by at most 0.87266463 radians. Because the goal is
            // recomputed from the new position each tick, the path bends round the squad.
            Vector3 step = Vector3.RotateTowards(dir, flank, 0.87266463f, 0f);
            // Example: at distance 30, the goal sits 24 from the centre, so each step also closes
            // in. The radius keeps it from getting nearer than that.
            Vector3 goal = Snap(main.center + step * Mathf.Max(radius, dist * 0.8f));
            if (Flat(goal, a.pos) < 1.5f) return false;
            SetNav(a, goal, "hammer", 1f);
            if (C.Comms.Value && Time.time >= a.nextShout && UnityEngine.Random.value < 0.1f)
            {
                Say(a, Pick(s_hammer));
                a.nextShout = Time.time + 8f;
            }
            return true;
        }

        // === Пузыри над головами ===
        private void Say(Agent a, string text)
        {
            if (!C.Bubbles.Value || a is null) return;
            // Below 1, TalkAmount is the share of lines kept. For example, 0.6 keeps about 60%.
            if (C.TalkAmount.Value < 0.999f && UnityEngine.Random.value > C.TalkAmount.Value) return;
            if (!TeamSmart(a.team)) return;
            // Team 0 is gated by C.RedTalk.Value and every other team by C.BlueTalk.Value.
            if (!(a.team == 0 ? C.RedTalk.Value : C.BlueTalk.Value)) return;
            if (Silent(a)) return; // молчаливым существам реплик не даём
            // у бойца один пузырь: новая реплика заменяет старую
            for (int i = m_bubbles.Count - 1; i >= 0; i--) if (ReferenceEquals(m_bubbles[i].agent, a)) m_bubbles.RemoveAt(i);
            // The list is capped at 60, and the oldest bubble is dropped first.
            if (m_bubbles.Count >= 60) m_bubbles.RemoveAt(0);
            // Real time is used, so bubbles expire on schedule even when the game's time scale
            // changes.
            float now = Time.realtimeSinceStartup;
            text = Hoarse(a, text);
            // A bubble lasts 2 seconds, or 2.8 seconds when hp01 is below 0.45.
            m_bubbles.Add(new Bubble { agent = a, text = text,
                                       start = now, until = now + 2.0f + (a.hp01 < 0.45f ? 0.8f : 0f) });
        }

        // --- Молчаливые существа: списки имён из настроек ---
        private static string NormName(string s)
        {
            // Only letters and digits are kept, in lower case. For example, "Big Wolf-2" becomes
            // "bigwolf2".
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }

        private static string[] ParseNames(string list)
        {
            var keys = new List<string>();
            if (!string.IsNullOrEmpty(list))
                foreach (string part in list.Split(',', ';', '\n'))
                {
                    string key = NormName(part);
                    if (key.Length > 0) keys.Add(key);
                }
            return keys.ToArray();
        }

        private void SilentSync()
        {
            // The setting strings are compared by reference. Parsing happens again only when a
            // setting value or flag changes, and then m_silentVer is bumped so every agent's
            // cached flag is recomputed.
            if (ReferenceEquals(m_snRef, C.SilentNames.Value) && ReferenceEquals(m_tnRef, C.TalkNames.Value)
                && m_snHands == C.SilentNoHands.Value && m_snUndead == C.SilentUndead.Value) return;
            m_snRef = C.SilentNames.Value;
            m_tnRef = C.TalkNames.Value;
            m_snHands = C.SilentNoHands.Value;
            m_snUndead = C.SilentUndead.Value;
            m_silentKeys = ParseNames(m_snRef);
            m_talkKeys = ParseNames(m_tnRef);
            m_silentVer++;
        }

        internal bool Silent(Agent a)
        {
            if (a == null || !C.SilentCreatures.Value) return false;
            SilentSync();
            // Each agent caches its result per version, so names are matched once per settings
            // change.
            if (a.silentVer == m_silentVer) return a.silent;
            a.silentVer = m_silentVer;
            a.silent = false;
            try
            {
                string bpName = null;
                if (a.unit != null && a.unit.unitBlueprint != null && a.unit.unitBlueprint.Entity != null)
                    bpName = a.unit.unitBlueprint.Entity.Name;
                // The key joins the normalised blueprint name and unit name. Matching uses
                // substrings, so the list entry "wolf" matches "bigwolf2".
                string key = NormName(bpName) + "|" + NormName(a.unit != null ? a.unit.name : null);
                // TalkNames win over everything: a match keeps the agent talking even if the
                // silent list or undead keys also match.
                foreach (string k in m_talkKeys) if (key.Contains(k)) return false;
                foreach (string k in m_silentKeys) if (key.Contains(k)) return a.silent = true;
                if (m_snUndead)
                    foreach (string k in s_undeadKeys) if (key.Contains(k)) return a.silent = true;
                // An agent with neither hand set is silent when SilentNoHands is on.
                if (m_snHands && a.data != null && a.data.leftHand == null && a.data.rightHand == null)
                    return a.silent = true;
            }
            catch
            {
            }
            // This point is reached when nothing matched or an exception was caught. In both cases
            // the agent stays talking, and that result is cached for this version.
            return false;
        }

        // --- Хриплая речь раненых ---
        private static string Stretch(string w)
        {
            // The first character found in Vowels is followed by two lower-case copies of itself,
            // so it appears three times in a row. A word with no such character is returned
            // unchanged.
            for (int i = 0; i < w.Length; i++)
                if (Vowels.IndexOf(w[i]) >= 0)
                    return w.Substring(0, i + 1) + new string(char.ToLower(w[i]), 2) + w.Substring(i + 1);
            return w;
        }

        private static string Hoarse(Agent a, string text)
        {
            if (!C.HoarseSpeech.Value || a == null || string.IsNullOrEmpty(text)) return text;
            // A downed agent is treated as having at most 0.2 health, whatever hp01 says.
            float hp = a.downed ? Mathf.Min(a.hp01, 0.2f) : a.hp01;
            if (hp >= 0.7f) return text;
            // Light wounds (0.45 ≤ hp < 0.7): 35% of lines get a cough prefix. Otherwise, 40% swap
            // trailing exclamation marks for "...".
            if (hp >= 0.45f)
            {
                if (UnityEngine.Random.value < 0.35f) return Pick(s_cough) + " " + text;
                if (UnityEngine.Random.value < 0.4f) return text.TrimEnd('!') + "...";
                return text;
            }
            // pain is 0 at hp 0.45 and rises to 1 at hp 0.05. For example, hp 0.25 gives 0.5.
            float pain = Mathf.InverseLerp(0.45f, 0.05f, hp);
            string[] words = text.Split(' ');
            int keep = words.Length;
            if (words.Length > 1 && pain > 0.15f)
                keep = Mathf.Max(1, Mathf.CeilToInt(words.Length * Mathf.Lerp(0.9f, 0.35f, pain)));
            // A line is cut when words were dropped. Above pain 0.5, it is also cut with
            // probability equal to pain.
            bool cut = keep < words.Length || (pain > 0.5f && UnityEngine.Random.value < pain);
            if (cut)
            {
                string last = words[keep - 1].TrimEnd('!', '?', '.', ',');
                if (last.Length > 3)
                    words[keep - 1] = last.Substring(0, Mathf.Max(2, Mathf.CeilToInt(last.Length * Mathf.Lerp(0.8f, 0.45f, pain))));
            }
            var sb = new StringBuilder();
            for (int i = 0; i < keep; i++)
            {
                string w = words[i];
                if (i == 0 && w.Length > 2 && char.IsLetter(w[0]) && UnityEngine.Random.value < 0.3f + pain * 0.5f)
                {
                    string first = w.Substring(0, 1);
                    // The first letter stutters, so "Hold" becomes "H-hold". Above pain 0.6 it
                    // becomes "H-h-hold".
                    w = first + "-" + (pain > 0.6f ? first.ToLower() + "-" : "") + char.ToLower(w[0]) + w.Substring(1);
                }
                if (UnityEngine.Random.value < 0.2f + pain * 0.3f) w = Stretch(w);
                sb.Append(w);
                if (i < keep - 1)
                {
                    sb.Append(UnityEngine.Random.value < 0.3f + pain * 0.45f ? "... " : " ");
                    if (UnityEngine.Random.value < pain * 0.35f) sb.Append(Pick(s_cough)).Append(' ');
                }
            }
            string result = sb.ToString().TrimEnd();
            // A cut line ends with a dash. Any other line ends with an ellipsis.
            if (cut) result = result.TrimEnd('.', '!', '?', ',', ' ') + "-";
            else if (!result.EndsWith("...")) result = result.TrimEnd('!', '.') + "...";
            return result;
        }

        // --- Выбор реплики: свои строки плюс добавленные переводом ---
        private static string Pick(string[] arr)
        {
            // Extra lines from Loc are appended to the base pool, so every entry is equally
            // likely. With 4 base and 2 extra lines, each has a 1/6 chance, since the upper bound
            // of the integer Random.Range is exclusive.
            string[] extra = Loc.ExtraFor(arr);
            if (extra == null) return arr[UnityEngine.Random.Range(0, arr.Length)];
            int i = UnityEngine.Random.Range(0, arr.Length + extra.Length);
            return i >= arr.Length ? extra[i - arr.Length] : arr[i];
        }

        private static string[] PickTalk(string[][] arr)
        {
            // Whole multi-line talk sets are drawn the same way, with each base or extra set
            // equally likely.
            string[][] extra = Loc.ExtraTalkFor(arr);
            if (extra == null) return arr[UnityEngine.Random.Range(0, arr.Length)];
            int i = UnityEngine.Random.Range(0, arr.Length + extra.Length);
            return i >= arr.Length ? extra[i - arr.Length] : arr[i];
        }
    }
}
