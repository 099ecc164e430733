/*
 * Drives per-tick decisions for AI fighters and runs an in-game settings window. Patrol agents
 * follow their group's state: withdraw, ambush, or one mover while the rest cover. Lone agents
 * pass through states kept in per-agent timers: counterattack, regroup, travel to a scored spot,
 * then periodic re-evaluation that can pull nearby allies into a fallback formation. SpotScore
 * reads the shared s_seenEnemies list and s_outnum flag, so LoneSense must fill both before
 * scoring. SetMenu pauses play, frees the cursor, freezes the camera and disables the game's event
 * system together, and undoes only what it changed; presets reset entries to defaults and then
 * apply their own pairs in one batched save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Returns true when the group's state fully decides this agent's action for the tick. The
        /// checks run in priority order: withdraw, then ambush, then move-and-cover. Returning
        /// false lets the caller's other logic run.
        /// </summary>
        private bool PatrolTacticDecide(Agent a, PatrolGroup g, float now)
        {
            if (g.withdrawTo != null)
            {
                PatrolGroup dst = g.withdrawTo;
                // The flattened offset from the group's own center is clamped to 3 units, so
                // members keep their relative places around the destination center instead of
                // stacking on one point. For example, an agent 8 units east of its center heads to
                // 3 units east of the destination center.
                Vector3 from = a.pos - g.center; from.y = 0f;
                SetNav(a, Snap(dst.center + Vector3.ClampMagnitude(from, 3f)), "patrol-withdraw", 1.1f);
                a.ignoreInRange = true;
                return true;
            }
            if (g.ambush)
            {
                // Faces the group's focus if one is set, otherwise the enemy team's center. A
                // near-zero vector falls back to the current forward direction rather than
                // normalizing zero.
                Vector3 look = (g.focus != null ? g.focus.pos : m_teams[1 - a.team].center) - a.pos; look.y = 0f;
                a.forceStop = true;
                SetSteer(a, look.sqrMagnitude > 0.001f ? look.normalized : a.fwd, 1f, "ambush");
                a.absSpeed = 0f;
                a.ignoreInRange = true;
                // Ranged agents get posture 2 only when PostureAllowed returns at least 2; every
                // other agent gets posture 1.
                a.postureForce = a.ranged && PostureAllowed(a) >= 2 ? 2 : 1;
                return true;
            }
            // While the group is not engaged, only the member at index mover travels and the
            // others hold. The bounds check keeps an out-of-range index from throwing.
            if (g.mover >= 0 && g.mover < g.m.Count && !g.engaged)
            {
                if (g.m[g.mover] == a)
                {
                    SetNav(a, g.moveGoal, "patrol-move", 1.15f);
                    a.ignoreInRange = true;
                }
                else                              // остальные стоят и прикрывают, лицом к врагу
                {
                    Vector3 look = m_teams[1 - a.team].center - a.pos; look.y = 0f;
                    a.forceStop = true;
                    SetSteer(a, look.sqrMagnitude > 0.001f ? look.normalized : a.fwd, 1f, "patrol-cover");
                    a.absSpeed = 0f;
                    a.postureForce = 1;
                }
                return true;
            }
            return false;
        }

        private Vector3 HelpApproach(PatrolGroup g, PatrolGroup target)
        {
            // The team is taken from the first member; an empty group falls back to team 0.
            int team = g.m.Count > 0 ? g.m[0].team : 0;
            Vector3 front = Vector3.zero; int n = 0;
            foreach (Agent e in m_team[1 - team])
            if (e.active && !e.downed && Flat(e.pos, target.center) < 25f) { front += e.pos; n++; }
            // With no such enemies, or with patrol tactics off, the helper goes straight to the
            // target's center.
            if (n == 0 || !C.PatrolTactics.Value) return target.center;
            front /= n;
            Vector3 away = front - target.center; away.y = 0f;
            if (away.sqrMagnitude < 0.001f) return target.center;
            away.Normalize();
            // perp is horizontal and at right angles to the target-to-enemy direction. helpSide is
            // chosen only while it is zero, from the side the helper already stands on, so the
            // helper does not cross the enemy line, and it is kept afterwards.
            Vector3 perp = Vector3.Cross(Vector3.up, away);
            if (g.helpSide == 0)
            {
                g.helpSide = Vector3.Dot(g.center - target.center, perp) >= 0f ? 1 : -1;
                if (C.Comms.Value && g.leader != null && UnityEngine.Random.value < 0.4f)
                { SayLater(g.leader, Pick(s_pFlankHelp), 2.5f); g.leader.nextShout = Time.time + 5f; }  // «зайдём с фланга»
            }
            // Example: target at the origin, enemies due north, helper on the +perp side. The goal
            // is 10 units to that side and 4 units toward the enemy.
            return target.center + perp * (10f * g.helpSide) + away * 4f;
        }

        // Одиночка: контратака, сбор, поиск точки получше, отход при перевесе врага.
        private bool LoneSense(Agent a, Squad sq, float now)
        {
            // Lone logic does not apply to agents in a squad group, with an order, possessed, or
            // on a team in hedgehog mode. Clearing loneUntil stops any travel already in progress.
            if (a.downed || a.data == null || a.sqGroup != 0 || a.pOrder != 0)
            { a.loneUntil = 0f; return false; }
            if (a.api != null && a.api.IsPossessed) { a.loneUntil = 0f; return false; }
            if (m_teams[a.team].hedgehog) { a.loneUntil = 0f; return false; }

            // идёт контратака — держим цель, пока она жива
            if (now < a.counterUntil)
            {
                Agent foe = a.counterTarget;
                // If the target is gone, downed or dead, the counterattack ends and the call falls
                // through to the later states.
                if (foe == null || foe.downed || foe.data == null || foe.data.Dead) { a.counterUntil = 0f; a.counterTarget = null; }
                else
                {
                    a.focusTarget = foe;
                    // Keeps focus on the target for at least one more second without cutting short
                    // a longer focus.
                    a.focusUntil = Mathf.Max(a.focusUntil, now + 1f);
                    // Returning false leaves movement to normal combat, which is enough for
                    // shooters and agents already in range.
                    if (a.ranged || a.data.inRange) return false;   // стрелок или уже в зоне — бьёт сам
                    SetNav(a, foe.pos, "counter-attack", 1f);
                    return true;
                }
            }
            // сбор: стоим лицом к врагу, время от времени пробуем контратаку
            if (now < a.regroupUntil)
            {
                if (now >= a.nextRegroupEval)
                {
                    // The counter check is throttled to every 0.5 s. On success TryCounter has set
                    // counterUntil and cleared regroupUntil, so the recursive call takes the
                    // counterattack branch.
                    a.nextRegroupEval = now + 0.5f;
                    if (C.CounterAttack.Value && TryCounter(a, now)) return LoneSense(a, sq, now);
                }
                if (a.data.inRange) return false;
                // Faces the nearest enemy, or the team's front vector when no enemy is known.
                Vector3 face = a.nearestEnemy != null ? a.nearestEnemy.pos - a.pos : m_teams[a.team].front;
                face.y = 0f;
                SetSteer(a, face.sqrMagnitude > 0.001f ? face.normalized : a.fwd, 1f, "regroup");
                a.absSpeed = 0f;                  // стоять и ждать, лицом к врагу
                return true;
            }
            // сбор кончился — сразу заново оцениваем обстановку
            if (a.regroupUntil > 0f) { a.regroupUntil = 0f; a.nextLoneCheck = now; }

            if (now < a.loneUntil)
            {
                // Within 1.5 flat units counts as arrived. Meeting friends ends only non-fallback
                // travel, so a retreating agent keeps going even when allies are close.
                bool here = Flat(a.pos, a.loneGoal) < 1.5f;
                bool friends = !a.loneOut && a.alliesNear > 0 && NearestFriend(a) < 4f;
                // Reaching a fallback point starts a regroup of 3 to 4.5 s, with the first counter
                // check after 0.8 s. The recursive call then enters the regroup branch
                // immediately.
                if (here && a.loneOut)
                {   // дошли до точки отхода — переходим к сбору
                    a.loneUntil = 0f;
                    a.regroupUntil = now + 3f + UnityEngine.Random.value * 1.5f;
                    a.nextRegroupEval = now + 0.8f;
                    return LoneSense(a, sq, now);
                }
                if (here || friends)              // точка достигнута или рядом свои
                {
                    a.loneUntil = 0f;
                    // A five-second pause before the next search keeps the agent from moving again
                    // right away.
                    a.nextLoneCheck = now + 5f;
                    if (C.Comms.Value && friends && UnityEngine.Random.value < 0.5f && now >= a.nextShout)
                    { Say(a, Pick(s_loneSafe)); a.nextShout = now + 4f; }
                    return false;
                }
                SetNav(a, a.loneGoal, "to-better-spot", 1f);
                a.ignoreInRange = true;
                return true;
            }
            if (now < a.nextLoneCheck) return false;
            // Re-checks every 1 to 1.5 s; the random jitter spreads the checks across agents.
            a.nextLoneCheck = now + 1f + UnityEngine.Random.value * 0.5f;
            // m_mask is the layer mask for every line-of-sight and cover cast; with zero, no spot
            // can be tested.
            if (m_mask == 0) return false;            // без маски LOS нечего выбирать

            // mates counts the agent itself plus standing allies within 12 units. nearest is the
            // distance to the closest standing ally.
            int mates = 1; float nearest = float.MaxValue;
            foreach (Agent o in m_team[a.team])
            { if (o == a || o.downed) continue;
              float d = Flat(a.pos, o.pos); if (d < nearest) nearest = d;
              if (d < 12f) mates++; }
            // Isolated means no ally within 10 units and no squad of more than one.
            bool isolated = nearest >= 10f && (sq == null || sq.count <= 1);
            if (mates >= 6) return false;     // вокруг хватает своих

            s_seenEnemies.Clear();
            Vector3 enemyCtr = Vector3.zero;
            // Collects up to 16 standing enemies that are within 35 units and in sight into the
            // shared list SpotScore reads. enemyCtr becomes their mean position.
            foreach (Agent e in m_team[1 - a.team]) if (!e.downed)
                if (Flat(e.pos, a.pos) <= 35f && HasLos(a.pos, e.pos))
                { s_seenEnemies.Add(e); enemyCtr += e.pos; if (s_seenEnemies.Count >= 16) break; }
            int seenE = s_seenEnemies.Count;
            if (seenE == 0) return false;
            enemyCtr /= seenE;

            // The threshold grows with courage and health. Example: courage 0.5 and hp01 1.0 give
            // a factor of 1.6 + 0.6 + 0.5 = 2.7, so 2 mates need at least 6 seen enemies. At least
            // 3 seen enemies are always required.
            bool outnumbered = C.Fallback.Value && seenE >= 3
                            && seenE  >= mates * (1.6f + a.courage * 1.2f + (a.hp01 - 0.5f));
            if (outnumbered)
            {
                // The cocky roll happens at most every 20 s, so the result holds for that long. A
                // cocky agent ignores being outnumbered.
                if (now >= a.nextCockyRoll)
                {
                    a.cocky = UnityEngine.Random.value < C.Cockiness.Value;
                    a.nextCockyRoll = now + 20f;
                    if (a.cocky && C.Comms.Value && now >= a.nextShout)
                    { Say(a, Pick(s_cocky)); a.nextShout = now + 5f; }
                }
                if (a.cocky) return false;
            }

            if (!isolated && !outnumbered) return false;
            // A healthy agent facing a single enemy stays put unless it is outnumbered.
            if (!outnumbered && seenE == 1 && a.hp01 >= 0.5f) return false;   // один враг, а сам здоров

            // Must be set before any SpotScore call, because it switches the distance weighting.
            s_outnum = outnumbered;
            bool covered;
            float cur = SpotScore(a, a.pos, enemyCtr, out covered);
            // When not outnumbered and the current spot is hidden from the enemy center, the agent
            // stays.
            if (covered && !outnumbered) return false;      // меня не видят — стоим

            Vector3 best = a.pos;
            // A candidate must beat the current spot by 1.5 when outnumbered and by 3 otherwise,
            // so small gains do not cause a move.
            float bestScore = cur + (outnumbered ? 1.5f : 3f);
            foreach (Squad s in m_squads)
            {
                // Candidates are the centers of other friendly squads of two or more within
                // HearShot, then the ring samples below.
                if (s.team != a.team || s.count < 2 || s == sq) continue;
                if (Flat(s.center, a.pos) > HearShot) continue;
                Vector3 c = Snap(s.center);
                float sc = SpotScore(a, c, enemyCtr, out bool cOut);
                if (sc > bestScore) { bestScore = sc; best = c; }
            }

            Vector3 away = a.pos - enemyCtr; away.y = 0f;
            away = away.sqrMagnitude > 0.001f ? away.normalized : -a.fwd;
            // Samples 12 directions 30 degrees apart on each radius in s_loneRings, starting
            // straight away from the enemies. Ground points that snap closer than 60% of the ring
            // radius are skipped.
            foreach (float r in s_loneRings)
            for (int d = 0; d < 12; d++)
            {
                Vector3 dir = Quaternion.AngleAxis(d * 30f, Vector3.up) * away;
                if (!Ground(a.pos + dir * r, out Vector3 gp)) continue;
                Vector3 c = Snap(gp);
                if (Flat(c, a.pos) < r * 0.6f) continue;
                float sc = SpotScore(a, c, enemyCtr, out bool cOut);
                if (sc > bestScore) { bestScore = sc; best = c; }
            }
            // If no candidate beat the margin, best is still the current position and the agent
            // stays.
            if (best == a.pos) return false;

            float path = Flat(best, a.pos);
            a.loneGoal = best;
            a.loneOut = outnumbered;
            // The travel time budget is path/4 + 2, clamped to 3 to 10 s. Example: 20 units gives
            // 7 s; 40 units gives 12, clamped to 10.
            a.loneUntil = now + Mathf.Clamp(path / 4f + 2f, 3f, 10f);
            if (C.Comms.Value && now >= a.nextShout)
            {
                // The help shout names the closest attacker, and only when there are mates around
                // to hear it.
                if (outnumbered && mates > 1 && a.closestAttacker != null)
                    Shout(a, MsgType.Help, a.closestAttacker, Pick(s_outnumbered), now, null, 0, true);   // help — о ком именно
                else
                    Say(a, Pick(outnumbered ? s_outnumbered : s_lone));
                a.nextShout = now + 5f;
            }
            // при перевесе врага отходят и соседи, один остаётся прикрывать
            if (outnumbered && mates > 1 && C.GroupFallback.Value) { PullGroup(a, best, now, a.loneUntil); PickRearguard(a, best, now); }
            SetNav(a, best, "to-better-spot", 1f);
            a.ignoreInRange = true;
            return true;
        }

        // Соседи отходят к той же точке, строем вдоль направления отхода.
        private void PullGroup(Agent a, Vector3 goal, float now, float until)
        {
            // back points from the agent toward the goal, and side is its horizontal
            // perpendicular. Both fall back to the agent's rear when the goal is on top of it.
            Vector3 back = goal - a.pos; back.y = 0f;
            back = back.sqrMagnitude > 0.001f ? back.normalized : -a.fwd;
            Vector3 side = Vector3.Cross(Vector3.up, back);

            int slot = 0;
            bool spoke = false;
            foreach (Agent o in m_team[a.team])
            {
                // Only free allies within 12 units join. Those with a squad group, order, rescue
                // target or possession are skipped, as are those already travelling.
                if (o == a || o.downed || o.data == null || Flat(o.pos, a.pos) > 12f) continue;
                if (o.sqGroup != 0 || o.pOrder != 0 || o.rescueTarget != null) continue;
                if (o.api != null && o.api.IsPossessed) continue;
                if (now < o.loneUntil) continue;   // уже отходит сам

                // Uses the same 20 s cocky roll as LoneSense, through the same per-agent fields.
                if (now >= o.nextCockyRoll) { o.cocky = UnityEngine.Random.value < C.Cockiness.Value; o.nextCockyRoll = now + 20f; }
                if (o.cocky)   // упёртый не отступает
                {
                    if (C.Comms.Value && now >= o.nextShout && UnityEngine.Random.value < 0.5f)
                    { SayLater(o, Pick(s_cocky), 0.6f); o.nextShout = now + 5f; }
                    continue;
                }

                // три полосы: справа, слева и посередине чуть глубже, ряды назад
                slot++;
                // Slots cycle right, left, middle. Slot 1 is band 1 at depth 0, slot 2 is band -1
                // at depth 0, and slot 3 is band 0, pushed 1.6 further along the retreat
                // direction. Slot 4 starts a new row 1.6 deeper.
                int band = slot % 3 == 1 ? 1 : slot % 3 == 2 ? -1 : 0;
                int depth = (slot - 1) / 3;
                Vector3 want = goal + side * (band * 1.8f)
                                    + back * (depth * 1.6f + (band == 0 ? 1.6f : 0f));

                o.loneGoal = Snap(want);
                o.loneOut = true;
                // Neighbours finish 0.5 s after the caller and do not search for their own spot
                // until 3 s after it.
                o.loneUntil = until + 0.5f;       // заканчивают вместе
                o.nextLoneCheck = until + 3f;
                // Only the first eligible neighbour speaks.
                if (!spoke && C.Comms.Value && now >= o.nextShout)
                { SayLater(o, Pick(s_withYou), 0.5f + UnityEngine.Random.value * 0.4f); o.nextShout = now + 4f; spoke = true; }
            }
        }

        // Контратака: группа рядом достаточно цела и сильна против видимых врагов — идёт на ближнего.
        private bool TryCounter(Agent a, float now)
        {
            // группа — сам и свои в радиусе, кроме управляемых игроком
            s_group.Clear(); s_group.Add(a);
            // Sums positions and health over the agent and non-possessed standing allies within 10
            // units. ctr becomes their mean.
            Vector3 ctr = a.pos; float hpSum = a.hp01;
            foreach (Agent o in m_team[a.team])
            {
                if (o == a || o.downed || o.data == null || Flat(o.pos, a.pos) > 10f) continue;
                if (o.api != null && o.api.IsPossessed) continue;
                s_group.Add(o); ctr += o.pos; hpSum += o.hp01;
            }
            int n = s_group.Count;
            if (n < 2) return false;            // в одиночку не контратакуют

            ctr /= n;
            float avgHp = hpSum / n;
            // A group whose average health is below 0.35 does not counterattack.
            if (avgHp < 0.35f) return false;     // слишком избиты

            int seenE = 0, pressing = 0; Agent best = null; float bestD = float.MaxValue;
            foreach (Agent e in m_team[1 - a.team]) if (!e.downed)
            {
                float d = Flat(e.pos, ctr);
                // Counts enemies in sight of the group center within 28 units; those within 14
                // count as pressing. The nearest one becomes the target.
                if (d > 28f || !HasLos(ctr, e.pos)) continue;
                seenE++;
                if (d < 14f) pressing++;
                if (d < bestD) { bestD = d; best = e; }
            }
            if (best == null) return false;
            // pull compares group strength with the seen count: n=3 at full health gives 3 × 1.3 ×
            // 1.2 = 4.68, so up to 4 enemies. press needs few pressing enemies: n=4 with 2
            // pressing gives 3.2 ≤ 4, which passes.
            bool pull  = n * 1.3f * (0.6f + avgHp * 0.6f) >= seenE;
            bool press = pressing >= 1 && pressing * 1.6f <= n;
            if (!pull && !press) return false;

            // отзывается не больше одного
            bool spoke = false;
            foreach (Agent o in s_group)
            {
                // Members with a squad group, order or rescue target stay out of the
                // counterattack.
                if (o.sqGroup != 0 || o.pOrder != 0 || o.rescueTarget != null) continue;
                o.counterTarget = best; o.counterUntil = now + 7f;
                o.focusTarget = best; o.focusUntil = now + 7f; o.nextRetarget = 0f;
                // Cancels regroup and travel so the next LoneSense call goes to the counterattack
                // branch. Blocking lone checks for 8 s outlasts the 7 s counter.
                o.regroupUntil = 0f; o.loneUntil = 0f;              // сбор и отход — отменить
                o.nextLoneCheck = now + 8f;                         // пока не давать убежать опять
                // Max keeps a longer existing charge intact.
                o.chargeUntil = Mathf.Max(o.chargeUntil, now + 4f);
                if (C.Comms.Value && o != a && !spoke && now >= o.nextShout && UnityEngine.Random.value < 0.7f)
                {
                    SayLater(o, Pick(s_counterAck), 0.4f + UnityEngine.Random.value * 0.5f);
                    o.nextShout = now + 4f; spoke = true;
                }
            }
            // The initiator speaks whenever comms are on, regardless of its nextShout.
            if (C.Comms.Value) { Say(a, Pick(s_counter)); a.nextShout = now + 5f; }
            return true;
        }

        private float NearestFriend(Agent a)
        {
            // Returns float.MaxValue when no standing ally exists.
            float best = float.MaxValue;
            foreach (Agent o in m_team[a.team]) { if (o == a || o.downed) continue; float d = Flat(a.pos, o.pos); if (d < best) best = d; }
            return best;
        }

        // Оценка точки: свои рядом, укрытие от угрозы и стены вокруг — за;
        // близкие враги, путь мимо врага и длина пути — против.
        private float SpotScore(Agent a, Vector3 p, Vector3 threat, out bool covered)
        {
            float sc = 0f;
            Vector3 eye = p + Vector3.up * 0.9f;

            int friends = 0;
            foreach (Agent o in m_team[a.team])
                if (o != a && !o.downed && Flat(o.pos, p) < 7f && ++friends >= 4) break;
            sc += friends * 3.5f;

            // A hit on the line from the threat's eye height to the spot's eye height means
            // something on the mask blocks sight, which adds 6.
            covered = Physics.Linecast(threat + Vector3.up * 0.9f, eye, m_mask);
            if (covered) sc += 6f;

            int sideways = 0;
            for (int i = 0; i < 4; i++)
            {
                Vector3 dir = Quaternion.AngleAxis(i * 90f + 45f, Vector3.up) * Vector3.forward;
                // Each of four horizontal 3-unit rays that hits something adds 1, rewarding spots
                // close to walls.
                if (Physics.Raycast(eye, dir, 3f, m_mask)) sideways++;
            }
            sc += sideways * 1f;

            Vector3 move = p - a.pos; move.y = 0f;
            float moveLen = move.magnitude;
            foreach (Agent e in s_seenEnemies)
            {
                float d = Flat(e.pos, p);
                // An enemy within 6 units costs 2 per unit closer: at 2 units, that is -8.
                if (d < 6f) sc -= (6f - d) * 2f;
                if (moveLen > 1f)                   // путь проходит мимо врага
                {
                    Vector3 to = e.pos - a.pos; to.y = 0f;
                    // t projects the enemy onto the travel segment, clamped to [0,1]. If the
                    // closest point is within 4 units of the enemy and not at the very start (t >
                    // 0.05), the spot loses 8 for that enemy.
                    float t = Mathf.Clamp(Vector3.Dot(to, move) / (moveLen * moveLen), 0f, 1f);
                    Vector3 closest = a.pos + move * t; closest.y = e.pos.y;
                    if (Flat(closest, e.pos) < 4f && t > 0.05f) sc -= 8f;
                }
            }

            float seenDist = float.MaxValue;
            foreach (Agent e in s_seenEnemies) seenDist = Mathf.Min(seenDist, Flat(e.pos, p));
            if (seenDist < float.MaxValue)
                sc += s_outnum ? Mathf.Min(seenDist, 40f) * 0.4f : Mathf.Min(seenDist, 25f) * 0.2f;

            // Each unit of travel costs 0.12, so the current position pays nothing.
            sc -= moveLen * 0.12f;
            return sc;
        }

        private void MenuUpdate()
        {
            // The menu key and Esc are ignored while m_waitKey is set.
            if (m_waitKey == null && Input.GetKeyDown(C.MenuKey.Value)) { SetMenu(!m_menuOpen); }
            FirstRunMenu();
            // MenuBlocking stays on after the menu closes until every mouse button is released.
            // During that time PointerOverPostfix keeps reporting the pointer as over the UI.
            if (!m_menuOpen && MenuBlocking && !Input.GetMouseButton(0) && !Input.GetMouseButton(1) && !Input.GetMouseButton(2))
                MenuBlocking = false;    // меню закрыто и кнопки мыши отпущены — снимаем блокировку
            if (m_menuOpen)
            {
                FreeCursor();
                if (Input.GetKeyDown(KeyCode.Escape) && m_waitKey == null) { SetMenu(false); }
            }
        }
        private static void FreeCursor()
        {
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }
        /// <summary>
        /// Freezing disables every enabled camera-look and camera-movement behaviour and records
        /// it, zeroing movement velocity first. Unfreezing re-enables only the recorded ones.
        /// Failures are logged.
        /// </summary>
        private void FreezeCamera(bool freeze)
        {
            try
            {
                if (!freeze)
                {
                    foreach (var b in m_frozenCam) if (b != null) b.enabled = true;
                    m_frozenCam.Clear(); return;
                }
                foreach (var mc in UnityEngine.Object.FindObjectsOfType<Landfall.TABS.MouseLook>())
                    if (mc != null && mc.enabled && !m_frozenCam.Contains(mc)) { mc.enabled = false; m_frozenCam.Add(mc); }
                foreach (var cm in UnityEngine.Object.FindObjectsOfType<CameraMovement>())
                    if (cm != null && cm.enabled && !m_frozenCam.Contains(cm)) { cm.Velocity = Vector3.zero; cm.enabled = false; m_frozenCam.Add(cm); }
            }
            catch (Exception ex) { TacticalPlugin.Log.LogWarning($"Menu: camera freeze failed: {ex.Message}"); }
        }
        // пока меню открыто, держим курсор свободным и видимым
        private void LateUpdate() { if (m_menuOpen) FreeCursor(); }
        private void FirstRunMenu()
        {
            // Runs every update but acts only once: the first time, it clears the flag and turns
            // help on.
            if (!C.FirstRun.Value) return;
            C.FirstRun.Value = false;
            C.ShowHelp.Value = true;
        }
        // Пока меню открыто или мышь над кнопкой справки — указатель считается занятым интерфейсом.
        public static void PointerOverPostfix(ref bool __result)
        {
            // Sets the pointer-over-UI result to true while blocking is on, or while the mouse is
            // over the help button.
            if (MenuBlocking) { __result = true; return; }
            Rect hb = m_helpBtnRect;
            if (hb.width > 0f)
            {
                // Input counts y from the bottom of the screen and GUI rects count from the top,
                // so y is flipped before the test.
                Vector2 p = Input.mousePosition; p.y = Screen.height - p.y;
                if (hb.Contains(p)) __result = true;
            }
        }
        private void SetGameUi(bool enabled)
        {
            try
            {
                // пока меню открыто, EventSystem игры выключен
                if (!enabled)
                {
                    // Finds the current EventSystem by reflection and disables it, keeping that
                    // one instance so re-enabling restores only it. Any exception is swallowed.
                    var es = Type.GetType("UnityEngine.EventSystems.EventSystem, UnityEngine.UI")
                        ?.GetProperty("current")
                        ?.GetValue(null, null) as Behaviour;
                    if (es != null && es.enabled) { es.enabled = false; m_disabledEventSystem = es; }
                }
                else if (m_disabledEventSystem != null) { m_disabledEventSystem.enabled = true; m_disabledEventSystem = null; }
            }
            catch { }
        }
        private void SetMenu(bool open)
        {
            m_menuOpen = open;
            // MenuBlocking is only set here; closing leaves it to MenuUpdate to clear once the
            // mouse buttons are up.
            if (open) MenuBlocking = true;
            SetGameUi(!open);
            m_waitKey = null;
            FreezeCamera(open);
            if (open)
            {
                // The cursor state is saved only once per open, so a repeated open does not
                // overwrite it with the already-freed state.
                if (!m_cursorSaved) { m_cursorSaved = true; m_savedCursorVisible = Cursor.visible; m_savedCursorLock = Cursor.lockState; }
                FreeCursor();
            }
            else if (m_cursorSaved) { m_cursorSaved = false; Cursor.lockState = m_savedCursorLock; Cursor.visible = m_savedCursorVisible; }
            if (open)
            {
                BuildMenuIndex();
                m_paused = false;                       // что именно поставили на паузу — то и снимаем
                // If the game was already paused, m_paused stays false and closing leaves the time
                // scale alone. The saved scale defaults to 1.
                m_savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
                if (Time.timeScale > 0f)
                {
                    Time.timeScale = 0f;                // игра замирает, UI живёт
                    m_paused = true;
                }
            }
            else if (m_paused)
            {
                Time.timeScale = m_savedTimeScale;
                m_paused = false;
            }
        }
        private void BuildMenuIndex()
        {
            m_bySection.Clear();
            // The quick tab always comes first, followed by the config sections. The listed keys
            // never appear in the menu.
            m_sections = new List<string> { QuickTab };
            ConfigFile conf = TacticalPlugin.File; if (conf == null) return;
            foreach (var kv in conf)
            {
                string sec = kv.Key.Section, full = sec + "/" + kv.Key.Key;
                if (full == "10_Wounded/ReviveHealth" || full == "0_General/ToggleKey" || full == "0_General/DebugKey" || full == "5_Comms/BubbleKey" || full == "12_Player/HelpKey") continue;
                List<ConfigEntryBase> group;
                if (!m_bySection.TryGetValue(sec, out group)) { group = new List<ConfigEntryBase>(); m_bySection[sec] = group; }
                group.Add(kv.Value);
            }
            var names = new List<string>(m_bySection.Keys);
            // Sections without a numeric prefix get 999 from SecNum and sort last.
            names.Sort(delegate (string a, string b) { return SecNum(a) - SecNum(b); });   // по номеру раздела: «10_…» после «2_…»
            m_sections.AddRange(names);
            var qk = new List<ConfigEntryBase>();
            foreach (string k in s_quick)
            {
                // s_quick entries have the form Section/Key. An unknown section adds nothing.
                int dot = k.IndexOf('/');
                List<ConfigEntryBase> g;
                if (m_bySection.TryGetValue(k.Substring(0, dot), out g))
                    foreach (var e in g) if (e.Definition.Key == k.Substring(dot + 1)) qk.Add(e);
            }
            m_bySection[QuickTab] = qk;
        }
        /// <summary>
        /// Example: "2_Squads" gives 2 and "Misc" gives 999. "_x" also gives 999, because an
        /// underscore at index 0 fails the i &lt;= 0 test.
        /// </summary>
        private static int SecNum(string s) { int i = s.IndexOf('_'); int n; return i <= 0 || !int.TryParse(s.Substring(0, i), out n) ? 999 : n; }

        private void DrawMenu()
        {
            if (!m_menuOpen) return;
            // Styles are built once, on the first draw, where GUI.skin is available.
            if (m_mTitle == null)
            {
                m_mTitle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
                m_mName = new GUIStyle(GUI.skin.label) { fontSize = 13 };
                m_mHint = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true };
                m_mHint.normal.textColor = new Color(0.75f, 0.75f, 0.75f);
                m_mTab = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft, fontSize = 12 };
                m_mTabOn = new GUIStyle(m_mTab) { fontStyle = FontStyle.Bold };
                m_mTabOn.normal.textColor = new Color(1f, 0.85f, 0.3f);
                m_mNameChanged = new GUIStyle(m_mName) { };
                m_mNameChanged.normal.textColor = new Color(1f, 0.85f, 0.3f);
                m_mChanged = new GUIStyle(GUI.skin.toggle);
                m_mChanged.normal.textColor = m_mChanged.onNormal.textColor = new Color(1f, 0.85f, 0.3f);
            }
            // Centred only once; after that the rect returned by GUI.Window keeps the position the
            // user dragged it to.
            if (!m_menuPlaced)
            {
                m_menuRect.x = (Screen.width - m_menuRect.width) * 0.5f;
                m_menuRect.y = (Screen.height - m_menuRect.height) * 0.5f;
                m_menuPlaced = true;
            }
            Color prev = GUI.color;
            // Dims the whole screen with translucent black behind the window.
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = prev;
            m_menuRect = GUI.Window(31429, m_menuRect, MenuWindow,
                Loc.T("Tactical Squads - настройки (") + C.MenuKey.Value + Loc.T(" / Esc - закрыть)"));
        }

        // Клавиши, строки и служебные флажки пресет не трогает.
        private static bool PresetSkips(ConfigEntryBase e)
        {
            // Key and string entries are always skipped, along with the display and toggle flags
            // listed below.
            if (e is ConfigEntry<KeyCode> || e is ConfigEntry<string>) return true;
            string full = e.Definition.Section + "/" + e.Definition.Key;
            return full == "12_Player/ShowHelp" || full == "0_General/ShowMenuOnStart"
                || full == "0_General/Enabled"
                || full == "0_General/RedSmart" || full == "0_General/BlueSmart"
                || full == "0_General/DebugLabels" || full == "5_Comms/SpeechBubbles"
                || full == "5_Comms/ShowTeamStatus";
        }

        private Dictionary<string, ConfigEntryBase> AllEntries()
        {
            var all = new Dictionary<string, ConfigEntryBase>();
            ConfigFile conf = TacticalPlugin.File;
            // Keys have the form Section/Key, matching preset pairs and s_quick.
            if (conf != null) foreach (var kv in conf) all[kv.Key.Section + "/" + kv.Key.Key] = kv.Value;
            return all;
        }
        private void MenuMsg(string s) { m_menuMsg = s; m_menuMsgUntil = Time.realtimeSinceStartup + 4f; }
        private void Batch(Action act)
        {
            ConfigFile conf = TacticalPlugin.File;
            // Stops a save on every single set. The finally block restores the flag and saves
            // once, even if the action throws; m_edit is cleared only when it does not throw.
            bool saveOnSet = conf.SaveOnConfigSet; conf.SaveOnConfigSet = false;
            try { act(); }
            finally { conf.SaveOnConfigSet = saveOnSet; conf.Save(); }
            m_edit.Clear();
        }
        private void ApplyPreset(Preset p)
        {
            // Resets every non-skipped entry to its default, then applies the preset's
            // Section/Key=value pairs. Unknown keys are ignored, and values that fail to parse are
            // swallowed.
            Dictionary<string, ConfigEntryBase> all = AllEntries();
            Batch(delegate
            {
                foreach (ConfigEntryBase e in all.Values)
                    if (!PresetSkips(e)) e.BoxedValue = e.DefaultValue;
                foreach (string kv in p.kv)
                {
                    int i = kv.IndexOf('=');
                    ConfigEntryBase e;
                    if (all.TryGetValue(kv.Substring(0, i), out e))
                        try { e.SetSerializedValue(kv.Substring(i + 1)); } catch { }
                }
            });
            MenuMsg(Loc.T("Набор «") + Loc.T(p.name) + Loc.T("» применён."));
        }
        private bool PresetActive(Preset p, Dictionary<string, ConfigEntryBase> all)
        {
            Dictionary<string, string> want = new Dictionary<string, string>();
            // Builds the wanted values from the preset's key=value pairs; a later duplicate key
            // overwrites an earlier one.
            foreach (string kv in p.kv) { int i = kv.IndexOf('='); want[kv.Substring(0, i)] = kv.Substring(i + 1); }
            foreach (KeyValuePair<string, ConfigEntryBase> kv in all)
            {
                ConfigEntryBase e = kv.Value;
                if (PresetSkips(e)) continue;
                string wv;
                if (want.TryGetValue(kv.Key, out wv))
                {
                    if (e is ConfigEntry<float>)
                    {
                        float f;
                        // Floats are compared within 0.0001 so that text formatting differences do
                        // not matter. Other types are compared by serialized text, ignoring case.
                        if (float.TryParse(wv, NumberStyles.Float, CultureInfo.InvariantCulture, out f) && Mathf.Abs(((ConfigEntry<float>)e).Value - f) <= 0.0001f) continue;
                        return false;
                    }
                    if (!string.Equals(e.GetSerializedValue(), wv, StringComparison.OrdinalIgnoreCase)) return false;
                }
                else if (IsChanged(e)) return false;
            }
            return true;
        }
    }
}
