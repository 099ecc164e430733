/*
 * Handles orders the possessed player gives to nearby teammates, and splits each team into small
 * patrol groups that advance in lanes and call one another for help. The command methods work the
 * same way: they pick listeners, stamp order fields and timers on each agent (pOrder, pLeader,
 * focus or help targets, pOrderUntil), have the agents answer, and report the result through
 * m_cmdOk, m_cmdText and m_cmdUntil. PlayerOrderDecide and PatrolDecide later read those fields
 * for each agent and return true only when they have set its movement, so other logic runs on
 * false. PatrolUpdate keeps group state current and must run before PatrolDecide reads it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // =====================================================
        // Player orders
        // =====================================================
        private void CmdFocus(Agent p, float now)
        {
            // The target is whatever AimedEnemy picks along the camera's line of sight, not the
            // enemy nearest the player.
            Agent e = AimedEnemy(p);
            if (e == null)
            {
                Say(p, Loc.T("Где цель?!")); p.nextShout = now + 1f;
                // The message deadline uses realtimeSinceStartup while order timers use now, so
                // the banner's lifetime is measured in real time rather than by the now argument.
                m_cmdOk = false; m_cmdText = Loc.T("Нет цели: наведи камеру на врага (центр экрана) и нажми снова");
                m_cmdUntil = Time.realtimeSinceStartup + 3f;
                return;
            }
            m_cmdTarget = e; m_cmdTargetUntil = now + 8f;
            // The order stays live for 8 s, so m_cmdTargetUntil and each member's focusUntil and
            // helpUntil below all expire together.
            BeginCmd(5, 8f);
            PSay(p, s_pFocus, now);
            int n = 0;
            foreach (Agent mm in Listeners(p, 40f))
            {
                // At most 10 listeners take the order; any agent for which Busy returns true is
                // skipped without using up one of those places.
                if (n >= 10) break;
                if (Busy(mm)) continue;
                if (mm.ranged)
                {
                    // Ranged members only join if the target is within 1.4 times their attack
                    // range: with a range of 30 that means 42 m or closer on the flat.
                    if (Flat(mm.pos, e.pos) > mm.attackRange * 1.4f) continue;
                    mm.focusTarget = e; mm.focusUntil = now + 8f;
                }
                else
                {
                    // Melee members get both a help target and a focus target, so they close in as
                    // well as pick the enemy.
                    mm.helpTarget = e; mm.helpUntil = now + 8f;
                    mm.focusTarget = e; mm.focusUntil = now + 8f;
                }
                mm.nextRetarget = 0f;
                Answer(mm, s_pFocusYes, n++);
            }
            // The empty case still falls through to CmdResult, which gets n = 0.
            if (n == 0) Nobody(p);
            CmdResult(Loc.T("Огонь по моей цели!"), n, Loc.T("атакуют цель"));
        }
        private Agent AimedEnemy(Agent p)
        {
            Camera cam = Camera.main;
            Vector3 o = cam != null ? cam.transform.position : p.pos + Vector3.up;
            Vector3 dir = cam != null ? cam.transform.forward : p.fwd;
            // Lower scores win; the search starts at float.MaxValue, so the first enemy that
            // passes the filters is taken.
            Agent best = null; float score = float.MaxValue;
            List<Agent> es = m_team[1 - p.team];
            for (int i = 0; i < es.Count; i++)
            {
                Agent e = es[i];
                Vector3 t = e.pos - o;
                float d = t.magnitude;
                // Enemies closer than 0.5 m are skipped, which also keeps the division by d on the
                // next step away from zero.
                if (d > 90f || d < 0.5f) continue;
                float ang = Vector3.Angle(dir, t / d);
                if (ang > 18f) continue;
                // The angle weighs far more than distance: an enemy at 10° and 40 m scores 22, one
                // at 5° and 80 m scores 14, so the second is chosen.
                float sc = ang * 2f + d * 0.05f;
                if (sc < score) { score = sc; best = e; }
            }
            return best;
        }
        private void CmdHold(Agent p, float now)
        {
            BeginCmd(2, 25f);
            PSay(p, s_pHold, now);
            int n = 0;
            foreach (Agent g in Listeners(p, 22f))
            {
                if (n >= 10) break;
                if (Busy(g)) continue;
                // Each listener holds the spot it stands on at the moment of the order, not the
                // player's position, for 25 s.
                g.pOrder = PlayerOrder.Hold; g.pHold = g.pos; g.pOrderUntil = now + 25f; g.pLeader = p;
                // Setting sqGroup to 0 is done alongside the hold order for every listener that
                // takes it.
                g.sqGroup = 0;
                Answer(g, s_pHoldYes, n++);
            }
            if (n == 0) Nobody(p);
            CmdResult(Loc.T("Держать позицию!"), n, Loc.T("держат позицию"));
        }
        // =====================================================
        // Player call-for-help orders
        // =====================================================
        private void CmdMedic(Agent p, float now)
        {
            PSay(p, s_pMedic, now); m_cmdUntil = Time.realtimeSinceStartup + 3.5f;
            // A near-full-health soldier has nothing to bandage - refuse the order outright.
            if (p.hp01 > 0.92f)
            {
                // s_tmpAgents[0] is read only after Listeners returned a non-empty result;
                // otherwise the player voices the line.
                SayLater(Listeners(p, 30f).Count > 0 ? s_tmpAgents[0] : p, Loc.T("Да ты цел!"), 0.8f);
                m_cmdOk = false; m_cmdText = Loc.T("ПРИКАЗ «Медик!» - ты почти здоров, лечить нечего");
                return;
            }
            // healCount counts heals performed
            if (p.healCount >= C.MaxHeals.Value)
            {
                // Only speak up when someone is actually there to hear
                if (Listeners(p, 30f).Count > 0)
                    SayLater(s_tmpAgents[0], Loc.T("Больше нечем лечить, бинты кончились!"), 0.8f);
                // This limit check uses the same counter that the heal step in PlayerOrderDecide
                // raises, so a player at the limit is refused here before anyone is sent.
                m_cmdOk = false; m_cmdText = Loc.F("ПРИКАЗ «Медик!» - лимит лечений исчерпан ({0}/{0})", C.MaxHeals.Value);
                return;
            }
            // A medic counts up to 85 m away, since its score is distance minus 25 and must stay
            // below 60.
            Agent m = null; float score = 60f;       // medics get a 25 m head start
            List<Agent> team = m_team[p.team];
            for (int i = 0; i < team.Count; i++)
            {
                Agent a = team[i];
                // Agents already answering another HealPlayer order are excluded, so two medic
                // calls do not pull the same agent.
                if (a == p || !a.active || a.downed || Busy(a) || a.pOrder == PlayerOrder.HealPlayer) continue;
                float sc = Flat(a.pos, p.pos) - (a.isMedic ? 25f : 0f);
                // Non-medics are only considered within 20 m; with a medic at 40 m (score 15) and
                // a soldier at 10 m (score 10), the soldier is sent.
                if (!a.isMedic && Flat(a.pos, p.pos) > 20f) continue;
                if (sc < score) { score = sc; m = a; }
            }
            if (m == null)
            {
                if (Listeners(p, 30f).Count > 0) SayLater(s_tmpAgents[0], Pick(s_noMedic), 0.8f);
                else Nobody(p);
                m_cmdOk = false; m_cmdText = Loc.T("ПРИКАЗ «Медик!» - свободного медика рядом нет");
                return;
            }
            m.pOrder = PlayerOrder.HealPlayer; m.pLeader = p; m.pOrderUntil = now + 20f;
            // reviveProgress starts from zero so the heal timer in PlayerOrderDecide counts from
            // this order.
            m.reviveProgress = 0f; m.pTag = 3; m.pTagUntil = now + 20f;
            SayLater(m, Pick(s_pMedicYes), 0.5f);
            m_cmdOk = true;
            m_cmdText = Loc.F("ПРИКАЗ «Медик!» - {0} бежит к тебе ({1} м)", Loc.T(m.isMedic ? "медик" : "боец"), Mathf.RoundToInt(Flat(m.pos, p.pos)));
        }
        private void CmdCharge(Agent p, float now)
        {
            BeginCmd(6, 7f);
            PSay(p, s_pCharge, now);
            // Only an enemy within 50 m of the player becomes the charge target; if there is none,
            // tp stays null and melee members get no help target.
            Agent tp = null; float tb = 50f;
            List<Agent> es = m_team[1 - p.team];
            for (int i = 0; i < es.Count; i++)
            {
                float d = Flat(es[i].pos, p.pos);
                if (d < tb) { tb = d; tp = es[i]; }
            }
            int n = 0;
            foreach (Agent mm in Listeners(p, 28f))
            {
                if (n >= 12) break;
                // Unlike Focus and Hold, Busy is not checked here; only agents with a rescueTarget
                // are left out, and up to 12 answer.
                if (mm.rescueTarget != null) continue;
                // Clearing pOrder releases the member from any follow, hold or heal order, so
                // PlayerOrderDecide stops steering it.
                mm.pOrder = PlayerOrder.None;
                mm.chargeUntil = now + 7f;
                // Only melee members are sent at the nearest enemy; ranged members just get the
                // charge and release timers.
                if (tp != null && !mm.ranged) { mm.helpTarget = tp; mm.helpUntil = now + 6f; mm.nextRetarget = 0f; }
                mm.releasedUntil = now + 6f;
                Answer(mm, s_pChargeYes, n++);
            }
            if (n == 0) Nobody(p);
            CmdResult(Loc.T("В атаку!"), n, Loc.T("идут в атаку"));
        }
        private void CmdEase(Agent p, float now)
        {
            // BeginCmd gets zero values here, and the focus target is cleared, so a standing focus
            // order ends with this command.
            BeginCmd(0, 0f);
            PSay(p, s_pEase, now);
            int n = 0;
            m_cmdTarget = null;
            List<Agent> team = m_team[p.team];
            for (int i = 0; i < team.Count; i++)
            {
                Agent a = team[i];
                // An agent counts as under the player if it follows him, covers him, or still has
                // a live pTag timer.
                bool mine = a.pLeader == p || a.overwatchFor == p || a.pTagUntil > now;
                if (!mine) continue;
                a.pOrder = PlayerOrder.None; a.pLeader = null;
                a.pTag = 0; a.pTagUntil = 0f;
                // Overwatch is ended only for agents covering this player, by setting its deadline
                // to zero.
                if (a.overwatchFor == p) a.overwatchUntil = 0f;
                Answer(a, s_pEaseYes, n++);
            }
            // Success depends only on whether anyone was released, so with nobody under command
            // the result is reported as a refusal.
            m_cmdOk = n > 0;
            m_cmdText = n > 0 ? Loc.F("ПРИКАЗ «Вольно!» - {0} {1} снова действуют сами", n, Plural(n, "боец", "бойца", "бойцов")) : Loc.T("ПРИКАЗ «Вольно!» - под твоей командой никого не было");
            m_cmdUntil = Time.realtimeSinceStartup + 3.5f;
        }

        // =====================================================
        // Player stance order: "Follow me" / "Hold position"
        // =====================================================
        private bool PlayerOrderDecide(Agent a, float now, float dt)
        {
            if (a.pOrder == PlayerOrder.None) return false;
            Agent leader = a.pLeader;
            // The order ends when its time runs out, when the leader was not seen this tick, has
            // no data, is dead, or is no longer possessed.
            if (now >= a.pOrderUntil || leader == null || leader.seen != m_tick || leader.data == null || leader.data.Dead ||
                leader.api == null || !leader.api.IsPossessed)
            {
                // The apology is only spoken for a heal order that ran out of time while the
                // leader was still present, not when the leader died or was released.
                if (a.pOrder == PlayerOrder.HealPlayer && leader != null && leader.seen == m_tick && now >= a.pOrderUntil)
                    SayLater(a, Loc.T("Не добрался, прости!"), 0.3f);
                a.pOrder = PlayerOrder.None; a.pLeader = null;
                return false;
            }
            // aware stays false unless the agent both has a target in range and can see it.
            bool aware = a.data.inRange && a.data.CanSeeTarget;      // something worth shooting at
            switch (a.pOrder)
            {
                case PlayerOrder.Follow:
                {
                    // Melee wingmen still peel off to fight someone right at their elbow
                    if (!a.ranged && a.nearestEnemyDist < 3.5f) return false;
                    // Only the leader's flat heading is used; a near-vertical facing falls back to
                    // world forward.
                    Vector3 df = leader.fwd; df.y = 0f; df = df.sqrMagnitude > 1e-3f ? df.normalized : Vector3.forward;
                    Vector3 rt = Vector3.Cross(Vector3.up, df);
                    int k = a.pSlot;
                    // Slots fill rows of three behind the leader: slot 0 sits 2.2 m back and 1.9 m
                    // left, slot 4 sits 4.0 m straight back, slot 5 sits 4.0 m back and 1.9 m
                    // right.
                    Vector3 dest = leader.pos - df * (2.2f + (k / 3) * 1.8f) + rt * (((k % 3) - 1) * 1.9f);
                    float d = Flat(a.pos, dest);
                    if (d > 1.6f)
                    {
                        // A ranged follower less than 5 m from its slot stops to fire at a visible
                        // target instead of walking on.
                        if (a.ranged && aware && d < 5f) { a.mode = "fire"; return true; }
                        SetNav(a, Snap(dest), "follow-me", d > 6f ? 1.0f : 0.85f);
                        // Range checks are ignored only while the follower is more than 5 m out,
                        // so it does not stop to fight while catching up.
                        a.ignoreInRange = d > 5f;
                        return true;
                    }
                    // In position: ranged ones fire when they see a target, the rest face the leader's way
                    if (a.ranged && aware) { a.mode = "fire"; return true; }
                    SetSteer(a, df, 1f, "follow-me");
                    // absSpeed is set to zero right after the steer so the follower turns with the
                    // leader in its slot instead of moving.
                    a.absSpeed = 0f;
                    return true;
                }
                case PlayerOrder.Hold:
                {
                    if (!a.ranged && a.nearestEnemyDist < 3.5f) return false;
                    // Drifting more than 1.5 m from the held point sends the agent back there
                    // while ignoring targets in range.
                    if (Flat(a.pos, a.pHold) > 1.5f) { SetNav(a, Snap(a.pHold), "hold-pos", 1f); a.ignoreInRange = true; return true; }
                    a.forceStop = true; a.absSpeed = 0f; a.mode = "hold-pos";
                    // With nothing visible to shoot, the agent at least turns toward its current
                    // target.
                    if (!aware && a.target != null) { Vector3 m = a.target.pos - a.pos; m.y = 0f; if (m.sqrMagnitude > 1e-3f) SetSteer(a, m.normalized, 1f, "hold-pos"); }
                    return true;
                }
                case PlayerOrder.HealPlayer:
                {
                    // an enemy this close comes first
                    if (a.nearestEnemyDist < 3f) return false;
                    // The position of the leader's mainRig is preferred as the heal spot when it
                    // exists.
                    Vector3 dest = leader.data.mainRig != null ? leader.data.mainRig.position : leader.pos;
                    float d = Flat(a.pos, dest);
                    // Any move more than 1.8 m away resets reviveProgress, so the heal has to be
                    // done standing still beside the player.
                    if (d > 1.8f) { SetNav(a, Snap(dest), "to-player", 1f); a.ignoreInRange = true; a.reviveProgress = 0f; return true; }
                    Vector3 f = dest - a.pos; f.y = 0f;
                    SetSteer(a, f.sqrMagnitude > 1e-3f ? f.normalized : a.fwd, 1f, "heal-player");
                    a.forceStop = true; a.absSpeed = 0f; a.ignoreInRange = true;
                    // Reaching 2 takes 2 s for a soldier and 1.6 s for a medic, assuming dt is in
                    // seconds.
                    a.reviveProgress += dt * (a.isMedic ? 1.25f : 1f);
                    if (a.reviveProgress >= 2f)
                    {
                        // The order ends once the timer is full even if the heal limit has been
                        // reached meanwhile; in that case nothing is healed.
                        a.reviveProgress = 0f; a.pOrder = PlayerOrder.None; a.pLeader = null;
                        if (leader.healCount < C.MaxHeals.Value)
                        {
                            leader.healCount++;
                            // Medics restore HealAmount and other soldiers PlayerHealAmount.
                            Heal(leader, a.isMedic ? C.HealAmount.Value : C.PlayerHealAmount.Value);
                            Say(a, Pick(s_pMedicDone));
                            m_cmdOk = true; m_cmdUntil = Time.realtimeSinceStartup + 3f;
                            m_cmdText = Loc.F("Тебя подлатали: {0}% HP  (лечений: {1}/{2})", Mathf.RoundToInt(leader.hp01 * 100f), leader.healCount, C.MaxHeals.Value);
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        // =====================================================
        // Patrol groups
        // =====================================================
        private void PatrolUpdate(float now)
        {
            // The battle check runs once per second; the second condition forces a check if now
            // has jumped more than 5 s back from the schedule.
            if (now >= m_nextPatrolBattleCheck || now < m_nextPatrolBattleCheck - 5f)
            {
                m_nextPatrolBattleCheck = now + 1f;
                bool b = IsBattle();
                // Groups are dropped when there is no battle and also on the first check after a
                // battle begins, so each battle starts with a fresh split.
                if (!b || !m_patrolInBattle) PatrolReset();
                m_patrolInBattle = b;
            }
            if (!C.Patrols.Value || !m_patrolInBattle)
            {
                // Turning patrols off, or leaving battle, dissolves existing groups on the next
                // update.
                if (m_patrols[0].Count + m_patrols[1].Count > 0) PatrolReset();
                return;
            }
            for (int t = 0; t < 2; t++)
            {
                TeamState me = m_teams[t], en = m_teams[1 - t];
                if (!m_patrolTried[t])
                {
                    // A team is only tried once per battle, and not until both sides have someone;
                    // a team with fewer than 4 agents or an enemy closer than PatrolMapDist is
                    // marked tried without splitting.
                    if (me.count == 0 || en.count == 0) continue;
                    m_patrolTried[t] = true;
                    if (me.count >= 4 && Flat(me.center, en.center) >= C.PatrolMapDist.Value) PatrolSplit(t, now);
                }
                List<PatrolGroup> gs = m_patrols[t];
                if (gs.Count == 0) continue;
                // Groups are walked back to front so RemoveAt does not skip the next entry.
                for (int gi = gs.Count - 1; gi >= 0; gi--)
                {
                    PatrolGroup g = gs[gi];
                    // Members that are gone, inactive, or now point at another group are dropped
                    // from g.m here.
                    g.m.RemoveAll(x => x == null || !x.active || x.patrol != g);
                    if (g.m.Count == 0) { gs.RemoveAt(gi); continue; }
                    Vector3 sum = Vector3.zero; int alive = 0; bool seen = false;
                    for (int i = 0; i < g.m.Count; i++)
                    {
                        Agent a = g.m[i];
                        if (a.downed) continue;
                        sum += a.pos; alive++;
                        if (a.nearestEnemyDist < 25f || (a.data != null && a.data.inRange)) seen = true;
                    }
                    // A group whose members are all downed keeps its first member's position as
                    // center and skips tactics this update.
                    if (alive == 0) { g.center = g.m[0].pos; continue; }
                    g.center = sum / alive;
                    if (g.leader == null || g.leader.downed || !g.leader.active || g.leader.patrol != g)
                        g.leader = g.m.Find(x => !x.downed);
                    if (seen && !g.engaged) { g.engaged = true; g.helping = null; }
                    int ens = 0;
                    foreach (Agent e in m_team[1 - t]) if (e.active && !e.downed && Flat(e.pos, g.center) < 22f) ens++;
                    g.enemiesNear = ens;
                    // needSince records when an engaged group first became matched or outnumbered
                    // within 22 m, and is reset to -1 as soon as it is not.
                    if (g.engaged && ens >= alive && ens > 0) { if (g.needSince < 0f) g.needSince = now; }
                    else g.needSince = -1f;
                    // Engagement ends only when no enemy is within 22 m and no member has an enemy
                    // within 25 m or in range.
                    if (g.engaged && ens == 0 && !seen) g.engaged = false;
                    PatrolGroupTactics(t, g, now, alive);
                }
                gs.RemoveAll(x => x.m.Count == 0);
                foreach (PatrolGroup g in gs)
                {
                    // Each group in need calls at most once every 8 s.
                    if (!g.Needs || now < g.nextCall) continue;
                    g.nextCall = now + 8f;
                    // The number of helpers wanted is clamped to 1..3: 5 enemies near a group of 2
                    // gives 4, which becomes 3.
                    int want = Mathf.Clamp(g.enemiesNear - g.m.Count + 1, 1, 3);
                    int have = 0;
                    foreach (PatrolGroup h in gs) if (h.helping == g && now < h.helpUntil) have++;
                    // Helpers already sent and still within their help time count toward that
                    // number, so repeat calls do not pile on more groups.
                    if (have >= want) continue;
                    if (C.Comms.Value && g.leader != null && now >= g.leader.nextShout) { Say(g.leader, Pick(s_patrolCall)); g.leader.nextShout = now + 4f; }
                    List<PatrolGroup> cand = new List<PatrolGroup>();
                    foreach (PatrolGroup h in gs)
                    {
                        if (h == g || h.engaged) continue;
                        // A group whose help time has run out is free again even though its
                        // helping field may still be set.
                        if (h.helping != null && now <= h.helpUntil) continue;
                        if (Flat(h.center, g.center) >= C.PatrolHelpRadius.Value) continue;
                        cand.Add(h);
                    }
                    // Candidates are sorted nearest first, so the closest free groups answer.
                    cand.Sort((x, y) => Flat(x.center, g.center).CompareTo(Flat(y.center, g.center)));
                    for (int i = 0; i < cand.Count && have < want; i++, have++)
                    {
                        PatrolGroup h = cand[i];
                        // Taking the job resets the helper's side, ambush and mover fields.
                        h.helping = g; h.helpSide = 0; h.ambush = false; h.mover = -1;
                        // Help time grows with distance and is clamped to 12..40 s: a group 100 m
                        // away gets 33 s, one 200 m away gets 40 s.
                        h.helpUntil = now + Mathf.Clamp(Flat(h.center, g.center) / 4f + 8f, 12f, 40f);
                        if (C.Comms.Value && h.leader != null) { SayLater(h.leader, Pick(s_patrolAnswer), 0.8f + UnityEngine.Random.value); h.leader.nextShout = now + 4f; }
                    }
                }
            }
        }
        private void PatrolReset()
        {
            for (int t = 0; t < 2; t++)
            {
                foreach (PatrolGroup g in m_patrols[t])
                    foreach (Agent a in g.m) if (a != null && a.patrol == g) a.patrol = null;
                m_patrols[t].Clear();
                // Clearing m_patrolTried lets the next battle split the team again.
                m_patrolTried[t] = false;
            }
        }
        private void PatrolSplit(int t, float now)
        {
            TeamState tm = m_teams[t], en = m_teams[1 - t];
            List<Agent> free = new List<Agent>();
            foreach (Agent a in m_team[t])
                if (a.active && !a.downed && !(a.api != null && a.api.IsPossessed) && a.pOrder == PlayerOrder.None) free.Add(a);
            if (free.Count < 4) return;
            List<PatrolGroup> gs = m_patrols[t];
            // ---- groups of 2-3: a seed soldier plus his nearest free mates ----
            while (free.Count > 0)
            {
                PatrolGroup g = new PatrolGroup();
                // Seeds are taken in team list order, not at random; only the group size of 2 or 3
                // is random.
                Agent seed = free[0];
                free.RemoveAt(0);
                g.m.Add(seed); seed.patrol = g;
                int size = UnityEngine.Random.value < 0.5f ? 2 : 3;
                while (g.m.Count < size && free.Count > 0)
                {
                    int bi = 0; float bd = float.MaxValue;
                    for (int i = 0; i < free.Count; i++)
                    {
                        float d = Flat(free[i].pos, seed.pos);
                        if (d < bd) { bd = d; bi = i; }
                    }
                    Agent n = free[bi];
                    free.RemoveAt(bi);
                    g.m.Add(n); n.patrol = g;
                }
                // The first melee member leads; an all-ranged group is led by its seed.
                g.leader = g.m.Find(x => !x.ranged) ?? g.m[0];
                gs.Add(g);
            }
            // a lone leftover joins the previous group
            if (gs.Count >= 2 && gs[gs.Count - 1].m.Count == 1)
            {
                PatrolGroup last = gs[gs.Count - 1];
                gs.RemoveAt(gs.Count - 1);
                Agent r = last.m[0];
                gs[gs.Count - 1].m.Add(r);
                r.patrol = gs[gs.Count - 1];
            }
            // ---- lanes: order the groups left to right across the line to the enemy ----
            Vector3 fwd = en.center - tm.center; fwd.y = 0f;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            foreach (PatrolGroup g in gs)
            {
                Vector3 sum = Vector3.zero;
                foreach (Agent a in g.m) sum += a.pos;
                g.center = sum / g.m.Count;
            }
            // Groups are sorted by their offset along the side axis, so their order across the
            // line to the enemy matches their lane order.
            gs.Sort((x, y) => Vector3.Dot(x.center - tm.center, side).CompareTo(Vector3.Dot(y.center - tm.center, side)));
            // Total lane width is capped near 160 m: with 4 groups spacing is at most 40, giving
            // lanes at -60, -20, 20 and 60 m.
            float spacing = Mathf.Min(C.PatrolSpacing.Value, 160f / Mathf.Max(1, gs.Count));
            for (int i = 0; i < gs.Count; i++)
                gs[i].lat = (i - (gs.Count - 1) * 0.5f) * spacing;
            if (C.Comms.Value)
            {
                // The middle group's leader announces the split, and at most two other second
                // members may add a line, each with a 30% chance.
                Agent lead = gs[gs.Count / 2].leader;
                if (lead != null) { SayLater(lead, Pick(s_patrolStart), 0.5f); lead.nextShout = now + 5f; }
                int said = 0;
                foreach (PatrolGroup g in gs)
                {
                    if (said < 2 && g.m.Count >= 2 && UnityEngine.Random.value <= 0.3f)
                    {
                        SayLater(g.m[1], Pick(s_patrolGo), 2.5f + UnityEngine.Random.value * 2f);
                        said++;
                    }
                }
            }
            if (C.DebugLabels.Value)
                TacticalPlugin.Log.LogInfo(string.Format("[Tactical] team {0}: big map, split into {1} small groups", t, gs.Count));
        }
        private bool PatrolDecide(Agent a, float now)
        {
            PatrolGroup g = a.patrol;
            if (g == null || !C.Patrols.Value) return false;
            if (a.api != null && a.api.IsPossessed) return false;
            // Group tactics are asked first; only when they pass does the routine below steer the
            // agent.
            if (PatrolTacticDecide(a, g, now)) return true;
            if (g.engaged) return false;
            if (a.data != null && a.data.inRange) return false;
            // An engaged group, a target in range, or an enemy within 25 m hands the agent back to
            // the combat logic.
            if (a.nearestEnemyDist < 25f) return false;
            TeamState me = m_teams[a.team], en = m_teams[1 - a.team];
            Agent lead = g.leader ?? a;
            Vector3 dest;
            string mode;
            if (g.helping != null && now < g.helpUntil && g.helping.m.Count > 0)
            {
                dest = HelpApproach(g, g.helping); mode = "patrol-help";
                // Arriving within 18 m of the approach point ends the help trip and marks the
                // group engaged, so combat logic takes over.
                if (Flat(g.center, dest) < 18f)
                {
                    if (C.Comms.Value && a == lead && now >= a.nextShout && UnityEngine.Random.value < 0.5f) { Say(a, Pick(s_patrolArrive)); a.nextShout = now + 5f; }
                    g.helping = null; g.engaged = true;
                    return false;
                }
            }
            else
            {
                // the route: head for the enemy while keeping this group's lane
                // (the lane offset fades out close in)
                g.helping = null;
                Vector3 to = en.center - g.center; to.y = 0f;
                float dist = to.magnitude;
                if (dist < 1f) return false;
                to /= dist;
                Vector3 rt = Vector3.Cross(Vector3.up, to);
                // The lane offset fades between 30 m and 150 m from the enemy center: at 90 m only
                // half the lane is kept.
                float fade = Mathf.Clamp01((dist - 30f) / 120f);
                float lat = Vector3.Dot(g.center - me.center, rt);
                // pull moves the group from its current side offset toward its lane, at most 25 m
                // per step.
                float pull = Mathf.Clamp(g.lat * fade - lat, -25f, 25f);
                // Each destination lies at most 35 m ahead, so the route is recomputed as the
                // group advances.
                dest = g.center + to * Mathf.Min(35f, dist) + rt * pull;
                mode = "patrol";
            }
            // the leader sets the pace, the others trail him on either side
            if (a == lead)
            {
                float maxd = 0f;
                foreach (Agent m in g.m) if (m != a && !m.downed) maxd = Mathf.Max(maxd, Flat(m.pos, a.pos));
                // The leader slows to 0.45 pace while any member is more than 9 m behind; on a
                // help trip the pace is 0.8 or 1.1.
                float pc = maxd > 9f ? 0.45f : 1f;
                if (mode == "patrol-help") pc = maxd > 14f ? 0.8f : 1.1f;
                SetNav(a, Snap(dest), mode, pc);
            }
            else
            {
                Vector3 dir = dest - lead.pos; dir.y = 0f;
                dir = dir.sqrMagnitude > 1e-3f ? dir.normalized : lead.fwd;
                Vector3 rt = Vector3.Cross(Vector3.up, dir);
                int idx = g.m.IndexOf(a);
                // Followers alternate sides by their index in g.m, 2.5 m behind the leader and 2.2
                // m to the side.
                Vector3 want = lead.pos - dir * 2.5f + rt * (idx % 2 == 0 ? 2.2f : -2.2f);
                float d = Flat(a.pos, want);
                // A follower already in place just walks in step with the leader, unless the
                // leader is within 3 m of its destination, in which case it is sent back to its
                // slot.
                if (d < 1f && Flat(lead.pos, dest) > 3f) { SetSteer(a, dir, 0.7f, mode); a.absSpeed = 1f; }
                else SetNav(a, Snap(want), mode, d > 8f ? 1.2f : 1.0f);
            }
            a.ignoreInRange = false;
            return true;
        }
    }
}
