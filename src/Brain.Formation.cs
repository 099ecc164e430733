/*
 * Drives each team, once per update, through a formation cycle: form up, advance, hold and fire,
 * charge, or brawl. OrgUpdate reads each team's cohesion, ranged reach and force ratio and picks
 * the phase. It then moves or turns the team's anchor, sizes the front row to the nearby walls and
 * hands every slotted agent a slot. OrgDecide later turns that slot into steering for one agent,
 * and a ranged agent may swap its slot for a covered cell nearby. Team state lives on TeamState,
 * which every method reads and writes. Within a tick the order is phase, then anchor, then street
 * width, then slots.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Pathfinding;
using Unity.Entities;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        void OrgUpdate(float now, float dt)
        {
            // The budget is reset once per tick, before either team runs.
            m_pathBudget = 8;
            bool battle = IsBattle();

            for (int t = 0; t < 2; t++)
            {
                var tm = m_teams[t];
                var en = m_teams[1 - t];

                // Roles are refreshed before anything counts roles or fighters below.
                foreach (var a in m_team[t]) DetectRole(a, now);

                if (!battle)
                {
                    tm.anchorInit = false;
                    SetPhase(tm, OrgPhase.FormUp, now, null);
                    continue;
                }
                // Fewer than three members, or no enemies left, drops the team into Brawl and
                // skips anchoring and slot layout for this tick.
                if (tm.count < 3 || en.count == 0) { SetPhase(tm, OrgPhase.Brawl, now, null); continue; }

                // The anchor is seeded only on the first battle tick after a non-battle tick,
                // because leaving battle clears anchorInit.
                if (!tm.anchorInit)
                {
                    tm.anchorInit = true;
                    tm.facing = tm.front; // «прямо» = измеренный фронт (не авто-развилка)
                    // якорь — у ядра юнитов, если оно составляет большинство, иначе у центра команды
                    tm.anchor = ((tm.main != null) && (tm.main.count * 2 >= tm.count) ? tm.main.center : tm.center) + tm.facing * 1.5f;
                    tm.route.Clear();
                    tm.nextRoute = 0f;
                    // SetPhase ignores a switch to the current phase, so the phase is forced to
                    // Brawl first. That makes the FormUp call below take effect and issue its
                    // order even when the team was already in FormUp.
                    tm.phase = OrgPhase.Brawl; // временно, чтобы переход в построение ниже точно сработал и отдал приказ
                    SetPhase(tm, OrgPhase.FormUp, now, Loc.T("Строимся! Щиты вперёд!"));
                }

                // Finds the enemy nearest the anchor. de stays at float.MaxValue if the enemy list
                // is empty.
                Agent e = null; float de = float.MaxValue;
                foreach (var b in m_team[1 - t]) { float d = Flat(b.pos, tm.anchor); if (d < de) { de = d; e = b; } }

                int total = 0, cohered = 0, fighters = 0; float rangedRangeSum = 0;
                tm.rangedSee = 0;
                foreach (var a in m_team[t])
                {
                    if (a.role == Role.Ranged) { rangedRangeSum += a.attackRange; if (a.data.inRange && a.data.CanSeeTarget) tm.rangedSee++; }
                    else if (a.role != Role.Support) fighters++;
                    // Cohesion counts only agents that hold a slot and are not temporarily
                    // released from it. 0.75 means three in four stand within 3 m of their slot.
                    if (!a.hasSlot || now < a.releasedUntil) continue;
                    total++;
                    if (Flat(a.pos, a.slot) < 3f) cohered++;
                }
                tm.cohesion = total > 0 ? (float)cohered / total : 1f;
                tm.rangedRange = tm.rangedCount > 0 ? rangedRangeSum / tm.rangedCount : 0f;
                // A team counts as backed by ranged only with at least two shooters making up at
                // least a quarter of the team.
                bool rangedBacked = (tm.rangedCount >= 2) && (tm.rangedShare >= 0.25f);
                // Example: 6 shooters need ceil(1.5) = 2 with a clear, in-range view. A lone
                // shooter still needs 1.
                int rangedNeed = Math.Max(1, Mathf.CeilToInt(tm.rangedCount * 0.25f));
                Tactic tactic = C.Tactics.Value ? tm.tactic : Tactic.Advance;
                float nearE = de;
                // Pushing has hysteresis. It starts at a force ratio of 2 and holds until the
                // ratio falls below 1.6, so a ratio near 2 does not flip the state every tick.
                bool pushing_t = (tactic == Tactic.Assault) || (tm.ratio >= (tm.pushing ? 1.6f : 2f));
                tm.pushing = pushing_t;

                // During a charge the anchor follows the mean position of the non-ranged,
                // non-support agents. If there are none, it uses everyone. Facing snaps straight
                // at the enemy instead of turning gradually.
                if (tm.phase == OrgPhase.Charge)
                {
                    // атака: центр = центр пехоты БЕЗ стрелков и поддержки, общее направление — на врага
                    Vector3 ps = Vector3.zero; int pc = 0;
                    foreach (var b in m_team[t])
                        if (b.role != Role.Ranged && b.role != Role.Support) { ps += b.pos; pc++; }
                    if (pc == 0) foreach (var b in m_team[t]) { ps += b.pos; pc++; }
                    if (pc > 0) tm.anchor = ps / pc;
                    var df = (e != null ? e.pos : en.center) - tm.anchor;
                    df.y = 0f;
                    if (df.sqrMagnitude > 1f) tm.facing = df.normalized;
                }
                else if (tm.phase != OrgPhase.Advance)
                {
                    // держим фронт на врага (при наступлении фронт поворачивает маршрут)
                    Vector3 d = (e != null ? e.pos : en.center) - tm.anchor;
                    d.y = 0f;
                    // Outside Charge and Advance, the front turns toward the enemy at no more than
                    // 40 degrees per second. During Advance, MoveAnchor steers the facing instead.
                    if (d.sqrMagnitude > 1f) tm.facing = Vector3.RotateTowards(tm.facing, d.normalized, 40f * Mathf.Deg2Rad * dt, 0f).normalized;
                }

                switch (tm.phase)
                {
                    case OrgPhase.FormUp:
                        // FormUp ends when three quarters of the slotted agents are in place, when
                        // the configured time runs out, or when an enemy comes within charge
                        // distance plus 6 m.
                        if (tm.cohesion >= 0.75f || now - tm.phaseSince > C.FormUpTime.Value || nearE < C.ChargeDistance.Value + 6f)
                            SetPhase(tm, OrgPhase.Advance, now, Loc.T("Вперёд! Держать строй!"));
                        break;

                    case OrgPhase.Advance:
                        // стрелки достают — сначала огонь с позиции, потом подход
                        float holdD = tm.rangedRange * (tm.ratio < 1f ? 0.85f : 0.65f);
                        // Hold range scales with ranged reach. Example: reach 40 m gives 34 m when
                        // outnumbered (ratio below 1) and 26 m otherwise. holdLockUntil and the 3
                        // s of Advance keep the team from bouncing straight back into Hold.
                        if (rangedBacked && !pushing_t && tm.rangedSee >= rangedNeed && now >= tm.holdLockUntil && nearE <= holdD && now - tm.phaseSince > 3f) { tm.noShotTime = 0f; SetPhase(tm, OrgPhase.Hold, now, Loc.T("Стоп! Огонь с позиции!")); break; }
                        // Pushing widens the charge trigger by half. With ranged backing it is at
                        // least 40% of ranged reach, so 40 m reach gives at least 16 m.
                        float cd = C.ChargeDistance.Value * (pushing_t ? 1.5f : 1f);
                        if (pushing_t && rangedBacked) cd = Math.Max(cd, tm.rangedRange * 0.4f);
                        // A team backed by ranged charges only while pushing. Otherwise it keeps
                        // closing until the Hold condition fires.
                        if ((!rangedBacked || pushing_t) && nearE < cd) { StartCharge(t, tm, now); break; }
                        // оборона без приказа наступать — ни переката, ни марша
                        bool holdDefence = tactic == Tactic.Defend && now >= tm.forceAdvanceUntil;
                        // Bounding needs the feature on, an enemy between 4 m and the bound range,
                        // and at least four members. Defend without a forced advance neither
                        // bounds nor marches.
                        if (C.Bounding.Value && e != null && nearE < C.BoundRange.Value && nearE > 4f && tm.count >= 4 && !holdDefence)
                            BoundStep(t, tm, e, now, dt);
                        else
                        {
                            if (tm.bounding) tm.bounding = false; // перекат не нужен
                            if (!holdDefence && nearE > 3f && e != null) MarchAnchor(tm, e, now, dt);
                        }
                        break;

                    case OrgPhase.Hold:
                        if (!rangedBacked) SetPhase(tm, OrgPhase.Advance, now, Loc.T("Стрелков нет! Вперёд!"));
                        else if (pushing_t) SetPhase(tm, OrgPhase.Advance, now, Loc.T("Их мало! Давим!"));
                        else
                        {
                            if (tm.rangedSee > 0) tm.noShotTime = 0f;
                            else tm.noShotTime += dt;
                            // Five seconds without any shooter seeing a target sends the team
                            // forward. holdLockUntil then blocks Hold for 5 s so the advance has
                            // time to find a line of sight.
                            if (tm.noShotTime > C.HoldNoTargetTime.Value) { tm.holdLockUntil = now + 5f; SetPhase(tm, OrgPhase.Advance, now, Loc.T("Не видим их! Вперёд, ищем цель!")); break; }
                            // A flank maneuver is allowed with at least three fighters and no
                            // other maneuver running, when the team outnumbers past the assault
                            // ratio or the enemy is mostly ranged.
                            bool man_ok = (fighters >= 3) && (tm.man == ManPhase.None) && (tm.ratio > C.AssaultRatio.Value || en.rangedShare > 0.55f);
                            // The maneuver flag changes at most once every 10 s, and only
                            // switching it on issues an order.
                            if (man_ok != tm.maneuver && now - tm.maneuverSince > 10f)
                            {
                                tm.maneuverSince = now; tm.maneuver = man_ok;
                                if (man_ok) Order(tm, MainLeader(tm), Loc.T("Стрелки прикрывают! Пехота - в обход!"), now);
                            }
                        }
                        break;

                    case OrgPhase.Charge:
                        // The re-form distance is three times the charge distance. When pushing
                        // with ranged backing it is at least 80% of ranged reach, twice the 40%
                        // used to start the charge.
                        float retreat = Mathf.Max(C.ChargeDistance.Value * 3f, (pushing_t && rangedBacked) ? tm.rangedRange * 0.4f * 2f : 0f);
                        // The 8 s minimum stops a team from re-forming right after a charge
                        // starts.
                        if (nearE > retreat && tm.count >= 4 && now - tm.phaseSince > 8f) SetPhase(tm, OrgPhase.FormUp, now, Loc.T("Перестроиться!"));
                        break;

                    case OrgPhase.Brawl:
                        if (tm.count >= 3) SetPhase(tm, OrgPhase.FormUp, now, Loc.T("Собраться!"));
                        break;
                }

                // AssignSlots reads rowWidth, streetWidth and layoutAnchor, so they are measured
                // first on the anchor moved this tick.
                MeasureStreet(tm);           // ширина проёма — строка щитов под узкий переулок
                ManeuverUpdate(t, tm, en, nearE, now, dt);
                TacticsUpdate(t, tm, en, now); // позиционные приказы — до раздачи слотов
                AssignSlots(t, tm);
            }
        }

        // якорь выдвигается на цель, но не дальше хвоста: если строй отстал — якорь встаёт и ждёт
        void MarchAnchor(TeamState tm, Agent goal, float now, float dt)
        {
            // Step factor by cohesion: 0.3 or less gives 0.35, 0.8 or more gives 1, and 0.55 gives
            // 0.675.
            float step = Mathf.Lerp(0.35f, 1f, Mathf.Clamp01((tm.cohesion - 0.3f) / 0.5f)); // строй рассыпан — идём медленнее
            // средняя глубина юнитов со слотом (без кавалерии) относительно якоря
            float depthSum = 0f; int main_n = 0; int ti = Array.IndexOf(m_teams, tm);
            foreach (var b in m_team[ti])
                if (b.hasSlot && b.role != Role.Cavalry) { depthSum += Vector3.Dot(b.pos - tm.anchor, tm.facing); main_n++; }
            // Depth is the signed distance along the facing, negative behind the anchor. If the
            // average slotted non-cavalry member trails more than rangedDepth + 8 m, the anchor
            // stops and only turns.
            if (main_n > 0 && depthSum / main_n < -(tm.rangedDepth + 8f)) step = 0f;
            MoveAnchor(tm, goal, now, dt, C.AdvanceSpeed.Value * dt * step);
        }

        // перекатами: команда двигается поочерёдно, одна группа идёт, другая прикрывает
        void BoundStep(int t, TeamState tm, Agent goal, float now, float dt)
        {
            // The anchor always jumps by the same gap that is used as the line offset, so each
            // swap keeps the groups one gap apart.
            float gap = C.BoundDistance.Value;
            if (!tm.bounding)
            {
                // Fireteam 0 moves first. Its slots are pushed a full gap ahead through lineOff,
                // which SetSlot adds to depth, while fireteam 1 stays on the anchor line.
                tm.bounding = true; tm.movingTeam = 0;
                tm.lineOff[0] = gap; tm.lineOff[1] = 0f;
                tm.boundSince = now;
                Order(tm, MainLeader(tm), Loc.T("Перекатами! Одни идут - другие прикрывают!"), now);
                BoundBarks(t, tm, now);
            }
            MoveAnchor(tm, goal, now, dt, 0f); // якорь только поворачивается к цели (step=0), не продвигается
            int moving = 0, arrived = 0;
            foreach (var a in m_team[t])
            {
                // Progress is counted only for the moving fireteam's slotted infantry that are
                // neither released nor marked stuck.
                if (!a.hasSlot || a.fireteam != tm.movingTeam || a.role == Role.Cavalry) continue;
                if (now < a.releasedUntil || now < a.stuckUntil) continue;
                moving++;
                if (Flat(a.pos, a.slot) < 2.5f) arrived++;
            }
            // The swap happens when 70% have reached their slots, when nobody in the group can
            // move, or after 7 s so one straggler cannot stall the bound.
            if (moving == 0 || arrived >= 0.7f * moving || now - tm.boundSince > 7f)
            {
                // The anchor advances by the gap and the mover's offset drops to zero, so the
                // arrived group's slots stay put. The other group takes the gap offset, and its
                // slots jump a full gap ahead of the new line.
                MoveAnchor(tm, goal, now, dt, gap);
                tm.lineOff[tm.movingTeam] = 0f;
                tm.movingTeam ^= 1;
                tm.lineOff[tm.movingTeam] = gap;
                tm.boundSince = now;
                BoundBarks(t, tm, now);
            }
        }

        // реплики при перекате: прикрывающие — «Прикрываем!», идущие — «За мной! / Выдвигаемся!»
        void BoundBarks(int t, TeamState tm, float now)
        {
            if (!C.Comms.Value || !C.Chatter.Value) return;
            Agent moveSpeaker = null, coverSpeaker = null;
            foreach (var a in m_team[t])
            {
                if (!a.active || a.role == Role.Cavalry) continue;
                // Each later candidate replaces the current pick with probability 0.3, so the
                // speaker varies among the group rather than always being the first in the list.
                if (a.fireteam == tm.movingTeam) { if (moveSpeaker == null || UnityEngine.Random.value < 0.3f) moveSpeaker = a; }
                else { if (coverSpeaker == null || UnityEngine.Random.value < 0.3f) coverSpeaker = a; }
            }
            if (coverSpeaker != null) Say(coverSpeaker, Pick(s_overwatch));
            // The moving group answers 0.6 s after the covering group speaks.
            if (moveSpeaker != null) SayLater(moveSpeaker, Pick(s_move), 0.6f);
        }

        /// <summary>
        /// Step is a distance in metres along the route. With zero the method only refreshes the
        /// route and turns the facing.
        /// </summary>
        void MoveAnchor(TeamState tm, Agent goal, float now, float dt, float step)
        {
            // маршрут строя к цели — раз в 2с или если маршрута нет
            if (now >= tm.nextRoute || tm.route.Count < 2)
            {
                tm.nextRoute = now + 2f;
                Vector3 goalGround = goal.data != null ? goal.data.groundPosition : GroundOf(goal.pos);
                // Index 1 skips the route's first node, which is the anchor's own ground position.
                // If path finding fails, the old route and index are kept.
                if (ComputePath(GroundOf(tm.anchor), goalGround, tm.route, false))
                    tm.routeIdx = 1;
            }

            // направление = следующий узел маршрута за якорем (строй огибает препятствия а не прётся в них)
            Vector3 v;
            // Without a usable route the heading is the flat direction to the goal, bent around
            // nearby walls. If the goal sits on the anchor, nothing changes.
            if (!FollowRoute(tm.route, ref tm.routeIdx, tm.anchor, out v, 1.5f))
            {
                v = goal.pos - tm.anchor; v.y = 0f;
                if (v.sqrMagnitude < 0.001f) return;
                v = SlideDir(tm.anchor, v.normalized);
            }
            // The facing turns toward the heading at no more than 60 degrees per second.
            tm.facing = Vector3.RotateTowards(tm.facing, v, 60f * Mathf.Deg2Rad * dt, 0f).normalized;
            if (step <= 0f) return;

            // двигаем якорь по ломаной маршрута (не «напрямик» — горы/воду обходим узлами)
            Vector3 pos = tm.anchor;
            float left = step;
            int guard = 0;
            // Each pass either reaches the current route node and spends that distance or moves
            // partway and stops. The 16-pass guard bounds the work when nodes lie very close
            // together.
            while (left > 0.001f && guard++ < 16)
            {
                Vector3 aim;
                if (tm.route.Count >= 2 && tm.routeIdx < tm.route.Count) aim = tm.route[tm.routeIdx] + Vector3.up; // маршрутный узел — напрямик
                else aim = pos + v * left; // нет маршрута — как раньше
                Vector3 to = aim - pos; to.y = 0f;
                float d = to.magnitude;
                // After the last node is reached, leftover distance is dropped instead of
                // overshooting the goal.
                if (d <= left) { pos = new Vector3(aim.x, pos.y, aim.z); left -= d; if (tm.route.Count < 2 || tm.routeIdx >= tm.route.Count - 1) break; tm.routeIdx++; }
                else { pos += (to / d) * left; left = 0f; }
            }
            // The walked position may float or sink along the route, so it is snapped to the
            // ground before being lifted.
            var sp = Snap(pos);
            tm.anchor = new Vector3(sp.x, sp.y + 1f, sp.z);  // якорь держим на метр над землёй
        }

        // меряем ширину проёма: от якоря лучами на стены слева/справа — щиты встают в строку сколько впишется
        // нет стен рядом — полный ряд (MaxRowWidth)
        void MeasureStreet(TeamState tm)
        {
            Vector3 right = Vector3.Cross(Vector3.up, tm.facing);
            // Spacing never drops below 1.8 m, even if the setting is smaller.
            float shieldSp = Mathf.Max(C.FrontSpacing.Value, 1.8f); // щиты сомкнуты
            int maxW = Mathf.Max(2, C.MaxRowWidth.Value);
            // Defaults mean open ground: a full row on the raw anchor. A zero mask skips the
            // probes entirely, and streetWidth of 99 then feeds PlaceRows.
            tm.layoutAnchor = tm.anchor; tm.rowWidth = maxW; tm.streetWidth = 99f;
            if (m_mask == 0) return;
            // Example: 8 shields at 1.8 m spacing probe 9.2 m to each side.
            float reach = maxW * shieldSp * 0.5f + 2f;
            RaycastHit hr, hl;
            bool R = Physics.Raycast(tm.anchor, right, out hr, reach, m_mask);
            bool L = Physics.Raycast(tm.anchor, -right, out hl, reach, m_mask);
            float rr = R ? hr.distance : reach, rl = L ? hl.distance : reach;
            tm.streetWidth = rr + rl;
            // Example: walls 2.5 m right and 3.5 m left give a width of 6 m. floor((6 - 0.8) /
            // 1.8) = 2 shields, and the layout anchor shifts 0.5 m left to the midpoint.
            tm.rowWidth = Mathf.Clamp(Mathf.FloorToInt((tm.streetWidth - 0.8f) / shieldSp), 2, maxW);
            // A wall on only one side shifts the layout only when that wall is closer than half
            // the probe reach. The row then moves away from it until its centre is half a reach
            // from the wall.
            if (R && L) tm.layoutAnchor = tm.anchor + right * ((rr - rl) * 0.5f); // переулок — якорь в середину
            else if (R && rr < reach * 0.5f) tm.layoutAnchor = tm.anchor - right * (reach * 0.5f - rr); // упёрлись справа — строй чуть влево
            else if (L && rl < reach * 0.5f) tm.layoutAnchor = tm.anchor + right * (reach * 0.5f - rl);
        }

        /// <summary>
        /// Returns the leader of the team's main group, or null when there is no main group. Order
        /// receives that agent.
        /// </summary>
        static Agent MainLeader(TeamState tm) { return tm.main != null ? tm.main.leader : null; }

        void StartCharge(int t, TeamState tm, float now)
        {
            SetPhase(tm, OrgPhase.Charge, now, Loc.T("В атаку! Все разом!"));
            // Every non-ranged member gets 5 s of charge time, starting now.
            foreach (var a in m_team[t]) if (a.role != Role.Ranged) a.chargeUntil = now + 5f;
        }

        void SetPhase(TeamState tm, OrgPhase p, float now, string shout)
        {
            // Re-entering the current phase is a no-op: no timer reset and no shout.
            if (tm.phase == p) return;
            tm.phase = p;
            tm.phaseSince = now;
            // Leaving Hold cancels the flank maneuver, and leaving Advance cancels bounding.
            // Entering Advance forces a route rebuild on the next MoveAnchor call.
            if (p != OrgPhase.Hold) tm.maneuver = false;
            if (p != OrgPhase.Advance) tm.bounding = false;
            if (p == OrgPhase.Advance) tm.nextRoute = 0f;
            Order(tm, MainLeader(tm), shout, now);
        }

        // роли → порядок в строю: щиты впереди, стрелки за ними, боевые — третьей линией или крыльями, поддержка — сзади, кавалерия — на флангах
        void AssignSlots(int t, TeamState tm)
        {
            // Role lists are shared buffers reused for both teams. They must be cleared here and
            // are valid only until the next call.
            var sh = m_lShield; var me = m_lMelee; var ra = m_lRanged; var ca = m_lCav; var su = m_lSupport;
            sh.Clear(); me.Clear(); ra.Clear(); ca.Clear(); su.Clear();
            foreach (var a in m_team[t])
            {
                // Everyone loses the slot first, so agents who are inactive, in a squad or under a
                // personal order end the tick without one.
                a.hasSlot = false;
                if (!a.active || a.sqGroup != 0 || a.pOrder != PlayerOrder.None) continue;  // в отряде или с личным приказом — слот не назначаем
                switch (a.role)
                {
                    case Role.Shield: sh.Add(a); break;
                    case Role.Ranged: ra.Add(a); break;
                    case Role.Cavalry: ca.Add(a); break;
                    case Role.Support: su.Add(a); break;
                    default: me.Add(a); break;
                }
            }

            var right = Vector3.Cross(Vector3.up, tm.facing);
            var anc = tm.layoutAnchor; // строй центрован по ширине прохода
            // Sorting by lateral position relative to the layout anchor makes list order match
            // left-to-right columns. It also makes SplitFireteams divide each role into a left and
            // a right half.
            Comparison<Agent> byX = (x, y) => Vector3.Dot(x.pos - anc, right).CompareTo(Vector3.Dot(y.pos - anc, right)); // слева направо
            sh.Sort(byX);
            me.Sort(byX);
            ra.Sort(byX);
            ca.Sort(byX);
            su.Sort(byX);

            // Cavalry is not split here, and BoundStep and SetSlot skip cavalry.
            SplitFireteams(sh);
            SplitFireteams(me);
            SplitFireteams(ra);
            SplitFireteams(su);

            float sp = Mathf.Max(C.FrontSpacing.Value, 1.8f);
            float rowGap = Mathf.Max(C.RowGap.Value, 2.3f);
            int W = Mathf.Max(2, tm.rowWidth); // строка щитов = сколько тел впишется в проём
            // Four or fewer shields per row counts as a narrow passage. Melee then goes behind the
            // shooters, and cavalry trails the formation instead of taking the flanks.
            bool narrow = (W <= 4); // узкий проём — узкий строй

            float off = 0f;       // глубина (вдоль facing) от якоря
            float halfWidth = 0f; // полуширина строя (для кавалерии во флангах)

            // боевой строй: 1) щиты — передняя стенка, 2) стрелки — сразу за щитами, 3) боевые — задние или крыльями
            if (sh.Count > 0)
            {
                // PlaceRows returns a row count, so off becomes the depth of the shield block. The
                // extra 0.2 m in rangedDepth marks where the shooters begin.
                off = PlaceRows(sh, tm, right, 0f, sp, rowGap, W, out halfWidth) * rowGap;
                tm.rangedDepth = off + 0.2f; // хвост строя = щиты
                // Shooter spacing spreads the shooters across the shield front, clamped to between
                // 1 m and 1.3 times the shield spacing. Example: a 10.8 m front, 6 shooters and W
                // 8 give 1.8 m.
                float rsp = Mathf.Clamp(Mathf.Max(halfWidth * 2f, sp) / Mathf.Max(1, Mathf.Min(m_lRanged.Count, W)), 1f, sp * 1.3f);
                // Shooters start 0.4 of a row gap before the shields' back depth and use rows 0.8
                // gaps deep, so they tuck close behind the wall.
                int rangedRows = PlaceRows(m_lRanged, tm, right, off - rowGap * 0.4f, rsp, rowGap * 0.8f, W, out float rwMax);
                off += rangedRows * rowGap * 0.8f;
                if (narrow)
                {
                    // 3) боевые — третьей линией за стрелками
                    int meleeRows = PlaceRows(m_lMelee, tm, right, off + 0.4f, sp, rowGap, W, out float meMax);
                    off += meleeRows * rowGap + 0.4f;
                }
                else
                {
                    // широкий строй: боевые — крылья по краям, стрелки посередине под прикрытием щитов
                    int mlL = 0, mlR = 0;
                    for (int i = 0; i < m_lMelee.Count; i++)
                    {
                        // Integer division puts the smaller half on the left. Example: 7 melee
                        // gives 3 on the left and 4 on the right.
                        bool left = i < m_lMelee.Count / 2; int k = left ? mlL++ : mlR++; // слева — половина, справа — остаток
                        // Each wing is three columns wide, starting one spacing beyond the
                        // centre's edge. Every further three agents form a new wing row one gap
                        // back.
                        float x = (halfWidth + sp * (1 + (k % 3))) * (left ? -1f : 1f); // крыло начинается за краем центра
                        SetSlot(m_lMelee[i], tm, right, x, -(k / 3) * rowGap);
                    }
                    halfWidth += sp * 3f; // крылья расширяют строй
                }
                halfWidth = Mathf.Max(halfWidth, rwMax);
            }
            else if (me.Count > 0) // щитов в строю нет — боевая линия первая, стрелки за ней
            {
                // With no shields, melee forms the front and shooters sit 0.6 m behind the last
                // melee row with slightly wider spacing.
                off = PlaceRows(me, tm, right, 0f, sp, rowGap, W, out halfWidth) * rowGap + 0.6f;
                tm.rangedDepth = off;
                int rangedRows = PlaceRows(m_lRanged, tm, right, off, Mathf.Max(sp * 1.15f, 2.2f), rowGap, W, out float rwMax2);
                off += rangedRows * rowGap;
                halfWidth = Mathf.Max(halfWidth, rwMax2);
            }
            else
            {
                tm.rangedDepth = 0f;
                off = PlaceRows(m_lRanged, tm, right, 0f, Mathf.Max(sp * 1.3f, 2.2f), rowGap, W, out halfWidth) * rowGap;
            }
            // поддержка — строго за строем
            PlaceRows(m_lSupport, tm, right, off + 0.5f, sp, rowGap, W, out float suMax);

            // Cavalry depth is measured one row gap past everything placed so far.
            off += rowGap;
            // кавалерия — на фланг. Тесный проём: позади строя, посменно влево-вправо
            for (int i = 0; i < m_lCav.Count; i++)
            {
                // In a narrow passage, riders alternate half a spacing left and right, with each
                // pair 2.5 m further back.
                if (narrow) SetSlot(m_lCav[i], tm, right, (i % 2 - 0.5f) * sp, -(off + (i / 2) * 2.5f));
                else
                {
                    bool left = i < m_lCav.Count / 2; int k = left ? i : i - m_lCav.Count / 2;
                    // In open ground, riders line up outward from 3 m beyond the widest line at
                    // 2.2 m intervals, one row gap back. The left flank takes count/2 riders.
                    float x = (halfWidth + 3f + k * 2.2f) * (left ? -1f : 1f); // за краем строя
                    SetSlot(m_lCav[i], tm, right, x, -rowGap);
                }
            }
            tm.halfWidth = halfWidth;
        }

        // раскладка по рядам: юниты отсортированы слева направо, ряды по W штук; возвращает число рядов
        int PlaceRows(List<Agent> list, TeamState tm, Vector3 right, float baseDepth, float spacing, float gap, int W, out float halfWidth)
        {
            // Depth is negative z, that is, behind the layout anchor along the facing. halfWidth
            // reports the widest lateral offset placed.
            halfWidth = 0f; int N = list.Count;
            if (N == 0) return 0;
            if (W <= 2)
            {
                // узкий проём: цепь — поочерёдно у левой и правой стороны, со сдвигом на полшага
                float half = Mathf.Clamp(tm.streetWidth * 0.5f - 0.8f, 0.6f, 1.8f); // отступ от стен проёма
                for (int i = 0; i < N; i++)
                {
                    int parity = i % 2;
                    float x = parity == 0 ? -half : half;
                    float z = -(baseDepth + (i / 2) * gap + (parity == 1 ? gap * 0.5f : 0f)); // сдвиг — полшага строки
                    halfWidth = Mathf.Max(halfWidth, half);
                    SetSlot(list[i], tm, right, x, z);
                }
                // Example: 5 agents take pairs of depth 3, plus 1 for the half-step stagger, so 4
                // rows are reported. A single agent reports 1.
                return (N + 1) / 2 + (N > 1 ? 1 : 0); // +1 за сдвиг
            }
            // Rows are ceil(N/W), and the units are then spread evenly across those rows. Example:
            // N 10 and W 8 give 2 rows of 5 instead of 8 and 2.
            int rows = (N + W - 1) / W;
            int effW = (N + rows - 1) / rows; // ширина ряда — по факту юнитов
            for (int i = 0; i < N; i++)
            {
                int row = i / effW, col = i % effW;
                int thisW = Mathf.Min(effW, N - row * effW);
                // Each row is centred, so 5 columns sit at -2 to +2 spacings. Odd rows wider than
                // two shift half a spacing to stagger the gaps.
                float x = (col - (thisW - 1) * 0.5f) * spacing + (row % 2 == 1 && thisW > 2 ? spacing * 0.5f : 0f);
                halfWidth = Mathf.Max(halfWidth, Mathf.Abs(x));
                SetSlot(list[i], tm, right, x, -(baseDepth + row * gap));
            }
            return rows;
        }

        static void SplitFireteams(List<Agent> list)
        {
            // The first half, rounded up, forms fireteam 0. Example: 5 agents split 3 and 2.
            int half = (list.Count + 1) / 2;
            for (int i = 0; i < list.Count; i++) list[i].fireteam = (i < half) ? 0 : 1;
        }

        void SetSlot(Agent a, TeamState tm, Vector3 right, float x, float z)
        {
            // при перекате группа получает своё смещение линии
            if (tm.bounding && a.role != Role.Cavalry) z += tm.lineOff[a.fireteam];
            Vector3 p = tm.layoutAnchor + right * x + tm.facing * z;
            // Height is set halfway between the agent and the anchor so the wall probe below
            // samples near body height on slopes.
            p.y = Mathf.Lerp(a.pos.y, tm.anchor.y, 0.5f);
            if (m_mask != 0 && Physics.CheckSphere(p, 0.35f, m_mask))
            {
                // слот в стене — сдвигаем: сначала к середине, потом назад, потом в стороны
                var offs = new[] { right * (-Mathf.Sign(x)), -tm.facing, right, -right, -tm.facing * 2f, right * (-Mathf.Sign(x) * 2f) };
                foreach (var o in offs) { var q = p + o * 1.2f; if (!Physics.CheckSphere(q, 0.35f, m_mask)) { p = q; break; } }
            }
            var g = Snap(p);
            // With navigation available, the slot is set 0.9 m above the snapped ground. Otherwise
            // it keeps the unsnapped point.
            if (NavAvailable) p = new Vector3(g.x, g.y + 0.9f, g.z);
            a.slot = p;
            a.hasSlot = true;
        }

        /// <summary>
        /// Returns true only when this method has set the agent's steering or navigation this tick.
        /// False leaves the agent unsteered here, whether it has no slot, the team is brawling, or
        /// the agent is stuck, charging or engaged.
        /// </summary>
        bool OrgDecide(Agent a, TeamState tm, float now, float dt)
        {
            if (!a.hasSlot || tm.phase == OrgPhase.Brawl) return false;
            if (now < a.stuckUntil) { a.mode = "unstuck"; return false; }
            bool charge = tm.phase == OrgPhase.Charge;

            // стрелки держат позиции, пехота бросается на того, кто подошёл на радиус охвата
            Vector3 target = a.slot;
            switch (a.role)
            {
                case Role.Ranged:
                    if (charge) return false;
                    // враг с ближним оружием вплотную, а своего нет — отходим за строй
                    if (a.meleeThreatClose && a.nearestEnemyDist < 3.5f && !HasMelee(a)) { var off = tm.anchor - tm.facing * (tm.rangedDepth + 4f) - a.pos; off.y = 0f; if (off.sqrMagnitude > 1f) { SetNav(a, Snap(a.pos + off), "fall-back", 1f); a.ignoreInRange = true; return true; } }
                    bool seen = a.data.CanSeeTarget, inRange = a.data.inRange;
                    // Slack for firing from off the slot: 7 m in Hold, 2.5 m when pushing, 4 m
                    // otherwise.
                    if (inRange && seen) { a.blindTime = 0f; float fireSlack = (tm.phase == OrgPhase.Hold) ? 7f : (tm.pushing ? 2.5f : 4f); if (Flat(a.pos, a.slot) < fireSlack) { a.mode = "fire"; return true; } }
                    else if (inRange) a.blindTime += dt;
                    else a.blindTime = 0f;
                    // After 2 s in range but without sight, and within 16 m of the slot, the
                    // shooter is left to find an angle itself. Straying 16 m or more resets that
                    // timer.
                    if (a.blindTime > 2f && Flat(a.pos, a.slot) < 16f) { a.mode = "seek-angle"; return false; } // цель в досягаемости, но не видна — ищет угол сам
                    if (Flat(a.pos, a.slot) >= 16f) a.blindTime = 0f;
                    // слот предпочитает клетку рядом с укрытием
                    target = RangedSlot(a, tm, now);
                    break;
                case Role.Support:
                    break;
                default:
                    if (charge) return false;
                    // Cavalry acts on its own within 30 m of an enemy in any phase but FormUp.
                    // Melee does the same while a flank maneuver runs.
                    if (a.role == Role.Cavalry && tm.phase != OrgPhase.FormUp && a.nearestEnemyDist < 30f) return false; // кавалерия у врага действует сама
                    if (a.role == Role.Melee && tm.maneuver) return false; // обходка флангом — боевых строй не держит
                    if (now < a.turnUntil) { a.mode = "turn-flank"; return false; }
                    float eng = a.role == Role.Shield ? C.ShieldEngageRadius.Value : C.MeleeEngageRadius.Value;
                    bool contact = a.nearestEnemy != null && Flat(a.nearestEnemy.pos, a.slot) < eng;
                    bool helping = now < a.helpUntil && a.helpTarget != null && Flat(a.helpTarget.pos, a.slot) < C.Tether.Value;
                    bool tooFar = Flat(a.pos, a.slot) > C.Tether.Value && a.nearestEnemyDist > 4f;
                    // Contact or helping releases the agent from its slot for 1.5 s, refreshed
                    // each tick. Being beyond the tether with no enemy within 4 m cancels the
                    // release and pulls the agent back.
                    if ((contact || helping) && !tooFar) a.releasedUntil = now + 1.5f;
                    if (tooFar) a.releasedUntil = 0f;
                    if (now < a.releasedUntil) return false;
                    break;
            }

            Vector3 d = target - a.pos;
            d.y = 0f;
            float dist = d.magnitude;
            // The rule label follows the phase. Bounding overrides it per fireteam, and shields
            // get a prefix.
            string rule = tm.phase == OrgPhase.Hold ? "hold" : tm.phase == OrgPhase.FormUp ? "form-up" : "in-line";
            if (tm.bounding && a.role != Role.Cavalry) rule = a.fireteam == tm.movingTeam ? "bound" : "overwatch";
            if (a.role == Role.Shield) rule = "shield-" + rule;

            if (dist > 0.7f)
            {
                // Full speed beyond 3 m. Closer in, speed scales linearly with distance, down to
                // 0.35 at 1.05 m or less.
                float spd = dist > 3f ? 1f : Mathf.Clamp(dist / 3f, 0.35f, 1f);
                // близко и путь свободен — прямо; иначе — по навигации
                if (dist < 2.5f && (m_mask == 0 || !Physics.Linecast(a.pos, target, m_mask)))
                {
                    SetSteer(a, SlideDir(a.pos, d / dist), 1, rule);
                    a.absSpeed = spd;
                }
                else
                    SetNav(a, target, rule, spd);
                // Only shooters keep reacting to enemies in range while walking to a slot.
                a.ignoreInRange = a.role != Role.Ranged;

                // A gap of more than 0.6 s since the last moving tick resets the progress
                // baseline, so time spent off-slot is not counted as being stuck.
                if (now - a.lastMoveTick > 0.6f) { a.lastProgPos = a.pos; a.lastProgTime = now; } // пауза в тике — не застревание
                a.lastMoveTick = now;
                // Moving less than 0.5 m in 2.5 s marks the agent stuck for 3 s. OrgDecide then
                // returns early in "unstuck" mode.
                if (Flat(a.pos, a.lastProgPos) > 0.5f) { a.lastProgPos = a.pos; a.lastProgTime = now; }
                else if (now - a.lastProgTime > 2.5f) { a.stuckUntil = now + 3f; a.lastProgTime = now; }
            }
            else
            {
                a.lastProgPos = a.pos;
                a.lastProgTime = now;
                // Arrived agents face their target, or the formation front if they have none.
                Vector3 face = a.target != null ? a.target.pos - a.pos : tm.facing;
                face.y = 0f;
                SetSteer(a, face.sqrMagnitude > 0.001f ? face.normalized : tm.facing, 1, rule);
                a.absSpeed = 0f;
                a.ignoreInRange = a.role != Role.Ranged;
            }
            return true;
        }

        static bool HasMelee(Agent a)
        {
            var wh = a.data.weaponHandler;
            if (wh == null) return false;
            // True when either hand holds a non-ranged weapon. No weapon handler counts as
            // unarmed.
            return (wh.rightWeapon != null && !wh.rightWeapon.isRange) || (wh.leftWeapon != null && !wh.leftWeapon.isRange);
        }

        // место стрелка: клетка рядом со слотом, где бедро прикрыто от врага, а голова его видит
        Vector3 RangedSlot(Agent a, TeamState tm, float now)
        {
            if (m_mask == 0) return a.slot;
            // The cached cell is reused for up to 1.5 s, as long as the slot has not moved 1.5 m
            // from where the cell was computed.
            if (a.coverSlotValid && Flat(a.coverBase, a.slot) < 1.5f && now < a.nextCoverSlot) return a.coverSlot; // клетку кэшируем
            a.nextCoverSlot = now + 1.5f;
            a.coverBase = a.slot;
            var en = m_teams[1 - a.team];
            // Cover is judged against the nearest enemy within 60 m, or else against the enemy
            // team's centre raised 1 m.
            var src = (a.nearestEnemy != null && a.nearestEnemyDist < 60f) ? a.nearestEnemy.pos : (en.center + Vector3.up); // враг далеко — от центра вражеской команды
            const int rings = 3;
            const int dirs = 8;
            Vector3 best = a.slot;
            // Starting at 0.5 means a cell wins only with a score below 0.5. Ring 0 scores 0
            // unless unseen, ring 1 starts at 0.72, and ring 2 at 1.44.
            float bestScore = 0.5f;
            for (int r = 0; r < rings; r++)
            {
                float rad = r * 1.2f;
                // Ring 0 probes once at the slot itself, and the outer rings, 1.2 m and 2.4 m out,
                // probe eight directions.
                for (int k = (r == 0) ? 1 : dirs, i = 0; i < k; i++)
                {
                    float ang = i * (360f / dirs) * Mathf.Deg2Rad;
                    Vector3 probe = a.slot + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * rad;
                    if (!Ground(probe, out Vector3 g))
                        continue;
                    Vector3 cand = g + Vector3.up * 0.9f; // бедро
                    Vector3 candHead = g + Vector3.up * 1.5f; // голова
                    if (Physics.CheckSphere(cand, 0.3f, m_mask)) continue;  // в стене
                    bool hipHidden = Physics.Linecast(src, cand, m_mask);    // бедро прикрыто
                    bool visible = !Physics.Linecast(candHead, src, m_mask); // голова видит врага
                    float score = rad * 0.6f;
                    // A cell where the hip is hidden and the head sees the enemy gets -3, so
                    // example scores are -2.28 at 1.2 m and -1.56 at 2.4 m. These beat an exposed
                    // cell at the slot, which scores 0.
                    if (hipHidden && visible) score -= 3f; // укрытие и обзор — лучшая клетка
                    else if (!visible) score += 2.5f; // цели не видно — хуже
                    if (score < bestScore) { bestScore = score; best = cand; }
                }
            }
            // The winner is cached even when no cell beats the start score, so the plain slot is
            // also reused until the cache expires.
            a.coverSlot = best;
            a.coverSlotValid = true;
            return best;
        }

        // упёрлись в стену — пробуем свернуть на 45°, потом на 90°
        Vector3 SlideDir(Vector3 pos, Vector3 dir)
        {
            if (m_mask == 0) return dir;
            // Each angle in s_slideAngles is tried in order. The first rotated direction with no
            // obstacle within 1.4 m is used, and if every one is blocked the original direction is
            // kept.
            foreach (var angle in s_slideAngles)
            {
                var v = Quaternion.AngleAxis(angle, Vector3.up) * dir;
                if (!Physics.Raycast(pos, v, 1.4f, m_mask)) return v;
            }
            return dir;
        }

        /// <summary>
        /// Maps a phase to its localized display label. Brawl and any unlisted value share the last
        /// label.
        /// </summary>
        static string PhaseName(OrgPhase p)
        {
            switch (p)
            {
                case OrgPhase.FormUp: return Loc.T("построение");
                case OrgPhase.Advance: return Loc.T("наступление строем");
                case OrgPhase.Hold: return Loc.T("огонь с позиции");
                case OrgPhase.Charge: return Loc.T("атака");
                default: return Loc.T("свалка");
            }
        }

        void HeightRangeTick()
        {
            foreach (var a in m_agents)
            {
                if (a.unit == null || a.data == null) continue;
                // The bonus is recomputed for every agent each tick. An agent that no longer
                // qualifies gets zero applied, which clears an old bonus.
                float bonus = 0f;
                if (C.HighRange.Value && a.ranged && !a.downed && !a.data.Dead && TeamSmart(a.team))
                    // бонус дальности стрелку за превышение над целью
                    if (a.api == null || !a.api.IsPossessed)
                    if (a.data.mainRig != null && a.data.targetMainRig != null)
                    {
                        // The shooter's height over its target, less 1.5 m. Example: 4.5 m higher
                        // gives 3 m, times the per-metre setting, capped at the maximum. Shooters
                        // below their target get nothing.
                        float dP = a.data.mainRig.position.y - a.data.targetMainRig.position.y - 1.5f;
                        bonus = Mathf.Clamp(dP * C.HighRangePerMeter.Value, 0f, C.HighRangeMax.Value);
                    }
                ApplyRangeBonus(a, bonus);
            }
        }
    }
}
