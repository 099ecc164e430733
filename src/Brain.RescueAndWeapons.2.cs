/*
 * Rescue, evacuation, crawling and weapon pickup for the squad AI. A downed man's message reaches
 * DeliverMedic, which links the nearest free medic to him through rescueTarget and rescuer. Rescue
 * then runs for that rescuer on each call: it walks to the body, revives in place, or starts a
 * drag toward a SafeSpot or an EvacPoint chosen through TryStartEvac. Rescue and PlanCrawl only
 * set flags, goals, crawlDir and dragBy; MedicFixed reads these and applies the ragdoll forces,
 * using DragForces and HandTo for drags. Revive and Heal restore health and queue popups, which
 * DrawPopups draws and expires. Disarmed, SeekWeapon and FindWeapon send a unit that has lost its
 * recorded weapon to a dropped one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Assigns at most one medic to the downed sender of m. Repeated calls for a man who
        /// already has a rescuer do nothing, so an existing claim is never replaced. A candidate
        /// must be an active, non-downed medic with no target, past his rescueCooldown, with no
        /// melee attacker close and no enemy within 5 units. Among candidates the flat-nearest to
        /// m.pos wins.
        /// </summary>
        private void DeliverMedic(Msg m, float now)
        {
            Agent w = m.sender;
            if (w == null || !w.downed || w.rescuer != null)
            {
                return;
            }
            // The hearing range has a floor of 30. For example, HearRadius 10 gives max(18, 30) =
            // 30, while HearRadius 20 gives 36.
            float ear = Mathf.Max(C.HearRadius.Value * 1.8f, 30f);
            Agent best = null;
            float bd = float.MaxValue;
            foreach (Agent a in m_team[m.team])
            {
                if (!a.isMedic || !a.active || a.downed || a.rescueTarget != null
                    // still on cooldown after giving up on someone
                    || now < a.rescueCooldown
                    || a.meleeAttackersClose > 0 || a.nearestEnemyDist < 5f)
                {
                    continue;
                }
                float d = Flat(a.pos, m.pos);
                // A candidate must be inside both the hearing range and 1.6 × RescueRadius.
                // Because the test is d >= bd, the first medic found keeps a tie.
                if (d > ear || d > C.RescueRadius.Value * 1.6f || d >= bd)
                {
                    continue;
                }
                best = a;
                bd = d;
            }
            if (best != null)
            {
                // The link is set on both sides. Rescue and BleedOut clear w.rescuer when the
                // rescue ends, which lets DeliverMedic assign someone else.
                best.rescueTarget = w;
                best.reviveProgress = 0f;
                best.dragging = false;
                w.rescuer = best;       // claim, so two medics don't both go to the same man
                SayLater(best, Pick(s_medicComing), 0.6f);
                // The 3-second nextShout window also stops the same agent from being picked as the
                // no-medic speaker below.
                best.nextShout = now + 3f;
                return;
            }
            // No medic around - sometimes another soldier cries out instead.
            if (UnityEngine.Random.value > 0.5f)
            {
                return;
            }
            // Only the first teammate in list order who is in hearing range and off shout cooldown
            // speaks, and the loop returns after him.
            foreach (Agent a in m_team[m.team])
            {
                if (a != w && a.active && !a.downed && now >= a.nextShout && Flat(a.pos, m.pos) <= C.HearRadius.Value)
                {
                    SayLater(a, Pick(s_noMedic), 0.8f);
                    a.nextShout = now + 3f;
                    return;
                }
            }
        }
        /// <summary>
        /// Decides whether downed man w crawls and in which direction. It writes crawlDir and
        /// crawling, which MedicFixed turns into forces. Crawling is cleared first, so every early
        /// return leaves him lying still. He does not crawl when the option is off, in his first
        /// second down, while his rescuer is dragging him or is within 4 units, or while the player
        /// holds him.
        /// </summary>
        private void PlanCrawl(Agent w, Vector3 body, bool exposed, Agent shooter, float now)
        {
            w.crawling = false;
            if (!C.Crawl.Value || now - w.downedAt < 1f)
            {
                return;
            }
            if (w.rescuer != null && (w.rescuer.dragging || Flat(w.rescuer.pos, body) < 4f))
            {
                return;
            }
            // The player grabbed this man and walks with him.
            if (w.dragBy != null && w.dragBy.playerDrag == w)
            {
                return;
            }
            Vector3 aim;
            // When exposed to a known shooter he heads away from that shooter. Otherwise he heads
            // toward his rescuer, or, if he has none, toward the nearest active, non-downed
            // teammate.
            if (exposed && shooter != null)
            {
                aim = SafeSpot(body, shooter.pos, w.team);          // slide back to cover
            }
            else
            {
                Agent g = w.rescuer;                            // belly-up towards the rescue point
                // dg starts at the rescuer's distance, or at MaxValue when there is none. The scan
                // below runs only when there is no rescuer.
                float dg = w.rescuer != null ? Flat(w.rescuer.pos, body) : float.MaxValue;
                if (g == null)
                {
                    foreach (Agent a in m_team[w.team])         // nobody coming
                    {
                        if (!a.active || a.downed)
                        {
                            continue;
                        }
                        float d = Flat(a.pos, body);
                        if (d < dg)
                        {
                            dg = d;
                            g = a;
                        }
                    }
                }
                // With no rescuer and no standing teammate there is nothing to crawl toward, so he
                // stays put.
                if (g == null)
                {
                    return;
                }
                aim = g.pos;
            }
            Vector3 to = aim - body; to.y = 0f;
            float m = to.magnitude;
            // He does not crawl once he is within 2.2 units of the aim. For example, a rescuer 2
            // units away leaves m = 2, so he stays still.
            if (m < 2.2f)
            {
                return;
            }
            // SlideDir receives the unit direction to/m.
            w.crawlDir = SlideDir(body, to / m);            // turn clear of any obstacle underfoot
            w.crawling = true;
        }
        /// <summary>
        /// Ends the downed state for good and then kills the unit. The rescuer's rescueTarget is
        /// cleared only if it still points at w, so a rescuer who has already moved on keeps his
        /// new target.
        /// </summary>
        private void BleedOut(Agent w)
        {
            w.downed = false;
            w.allowDeath = true;
            if (w.rescuer != null && w.rescuer.rescueTarget == w)
            {
                w.rescuer.rescueTarget = null;
            }
            w.rescuer = null;
            // With comms on, half the time the nearest active team member within 15 flat units
            // announces the death.
            if (C.Comms.Value && UnityEngine.Random.value < 0.5f)
            {
                Agent say = null;
                float bd = 15f;
                foreach (Agent a in m_team[w.team])
                {
                    float d = Flat(a.pos, w.pos);
                    if (a.active && d < bd)
                    {
                        bd = d;
                        say = a;
                    }
                }
                if (say != null)
                {
                    Say(say, Pick(s_bleedOut));
                }
            }
            // If Die throws, the exception is logged as a warning rather than rethrown. The flags
            // above stay cleared either way.
            try
            {
                w.data.healthHandler.Die(null);
            }
            catch (Exception e)
            {
                TacticalPlugin.Log.LogWarning("Bleed-out kill failed: " + e.Message);
            }
        }
        /// <summary>
        /// Runs one rescue step for agent r. It returns true when it has set r's movement for this
        /// call. It returns false when the rescue is over and other behaviour should run. The steps
        /// go in this order: check the target, give up under threat, continue an active drag, walk
        /// to the body, try an evacuation, start a short drag to cover, and otherwise revive in
        /// place.
        /// </summary>
        private bool Rescue(Agent r, float now, float dt)
        {
            Agent w = r.rescueTarget;
            // A target whose seen value is not the current m_tick is treated as gone, the same as
            // one who is no longer downed.
            if (w == null || !w.downed || w.seen != m_tick)
            {
                r.rescueTarget = null;
                r.dragging = false;
                StopEvac(r);
                return false;
            }
            bool buddy = Buddy(r, w);
            // Too pressed to help right now, but only for this long.
            float freePeril = r.isMedic || buddy ? 3.5f : 5f;
            // By operator precedence this reads (melee close and enemy under 3) or (enemy under
            // freePeril). For example, with the nearest enemy at 4 units, a plain soldier gives up
            // (4 < 5) but a medic stays (4 ≥ 3.5).
            if (r.meleeAttackersClose > 0 && r.nearestEnemyDist < 3f || r.nearestEnemyDist < freePeril)
            {
                r.rescueTarget = null;
                r.dragging = false;
                // Clearing w.rescuer lets DeliverMedic assign another medic. The rescueCooldown
                // keeps this agent out of DeliverMedic for 2 or 5 seconds.
                w.rescuer = null;
                r.rescueCooldown = now + (r.isMedic || buddy ? 2f : 5f);
                StopEvac(r);
                return false;
            }
            // The main rig's position is used when it exists, because the ragdoll is what the drag
            // forces move.
            Vector3 wpos = w.data.mainRig != null ? w.data.mainRig.position : w.pos;
            float dd = Flat(r.pos, wpos);
            if (r.dragging)
            {
                // Stop as soon as he's at the goal; the timeouts only cap the drag.
                bool arrived = Flat(r.pos, r.dragGoal) < 1.2f;
                // An evac drag may last as long as the window set in TryStartEvac (evacUntil −
                // dragSince). Other drags are capped at 14 seconds for a buddy, 12 for a medic and
                // 8 for anyone else.
                float maxDrag = r.evac ? r.evacUntil - r.dragSince : buddy ? 14f : r.isMedic ? 12f : 8f;
                bool quit = arrived || now - r.dragSince > maxDrag ||
                            dd > (r.isMedic || r.evac || buddy ? 4.5f : 3.5f);
                // When quitting, the code falls through to the walk, evac, drag and revive steps
                // below in the same call.
                if (quit)
                {
                    r.dragging = false;
                    // A finished evacuation marks the man evacuated even after a timeout. That
                    // blocks a second evacuation and the pressed drag trigger below. The done line
                    // is spoken only on actual arrival.
                    if (r.evac)
                    {
                        w.evacuated = true;
                        if (C.Comms.Value && arrived)
                        {
                            Say(r, Pick(s_evacDone));
                            r.nextShout = now + 3f;
                        }
                        StopEvac(r);
                    }
                }
                else
                {
                    // While under fire during an evacuation, a cover request goes out at most
                    // every 6 seconds.
                    if (r.evac && C.Comms.Value && now >= r.nextCoverReq
                        && r.nearestEnemy != null && r.nearestEnemyDist < HearShot)
                    {
                        r.nextCoverReq = now + 6f;
                        Shout(r, MsgType.CoverMe, r.nearestEnemy, Pick(s_evacCover), now, null);
                    }
                    if (!r.evac && C.Comms.Value && now >= r.nextShout && UnityEngine.Random.value < .5f)
                    {
                        Say(r, buddy ? Pick(s_buddyDrag) : Pick(s_drag));
                        r.nextShout = now + 4.5f;
                        // A man being dragged does talk a little. Doesn't happen every time.
                        if (UnityEngine.Random.value < .45f && now >= w.nextMoan)
                        {
                            SayLater(w, Pick(s_beingDragged), 1.3f);
                            w.nextMoan = now + 5f;
                        }
                    }
                    // Speed factor order: a buddy gets .95 even during an evac, then a medic .8,
                    // then evac .65, then .45.
                    SetNav(r, r.dragGoal, r.evac ? "evac" : "drag", buddy ? .95f
                           : r.isMedic ? .8f : r.evac ? .65f : .45f);
                    r.ignoreInRange = true;
                    // dragBy is refreshed on every call. MedicFixed applies the drag forces only
                    // while this link and the rescuer's dragging flag hold.
                    w.dragBy = r;
                    return true;
                }
            }
            // Beyond 1.6 units he walks to the body. reviveProgress resets, so each new approach
            // restarts the revive from zero.
            if (dd > 1.6f)
            {
                GoTo(r, Snap(wpos), "to-wounded");
                r.reviveProgress = 0f;
                return true;
            }
            // With no known enemy, the threat is taken as a point 30 units along r's facing from
            // the body.
            Vector3 threat = r.nearestEnemy != null ? r.nearestEnemy.pos : wpos + r.fwd * 30f;
            // hole means an enemy within 22 units has a clear line from chest height to the body
            // near the ground. An m_mask of 0 disables this test.
            bool hole = r.nearestEnemy != null && r.nearestEnemyDist < 22f && m_mask != 0 &&
                    !Physics.Linecast(threat + Vector3.up * 1.2f, wpos + Vector3.up * 0.4f, m_mask);
            bool pressed = !w.evacuated && r.nearestEnemy != null &&
                    r.nearestEnemyDist < (r.isMedic || buddy ? 50f : 30f);
            // An evacuation is tried before a short drag and, when it starts, replaces it.
            if (TryStartEvac(r, w, wpos, threat, now))
            {
                return true;
            }
            // Don't restart a drag that has only just ended.
            if ((hole || pressed) && now - r.dragSince > (r.isMedic || buddy ? 4f : 6f))
            {
                r.dragging = true;
                r.dragSince = now;
                // Medics and buddies get the far option of SafeSpot, which searches a longer
                // radius set and defaults to 10 units instead of 6.
                r.dragGoal = SafeSpot(wpos, threat, w.team, r.isMedic || buddy);
                if (C.Comms.Value)
                {
                    // With a known enemy the line goes out through Shout. Otherwise it is a plain
                    // Say line, gated by nextShout.
                    if (r.nearestEnemy != null)
                    {
                        Shout(r, MsgType.Reload, r.nearestEnemy, buddy ? Pick(s_buddyDrag) : Loc.T("Прикройте! Тащу раненого!"), now, null);
                    }
                    else if (now >= r.nextShout)
                    {
                        Say(r, buddy ? Pick(s_buddyDrag) : Pick(s_drag));
                        r.nextShout = now + 3f;
                    }
                }
                SetNav(r, r.dragGoal, "drag", buddy ? .95f : r.isMedic ? .8f : .45f);
                r.ignoreInRange = true;
                w.dragBy = r;
                return true;
            }
            // Reviving in place: he faces the body, is held still, and ignores targets in range.
            Vector3 aim = wpos - r.pos; aim.y = 0f;
            SetSteer(r, aim.sqrMagnitude > .001f ? aim.normalized : r.fwd, 1f, "revive");
            r.forceStop = true;
            r.absSpeed = 0f;
            r.ignoreInRange = true;
            // Medics and buddies build progress 1.25 times faster. For example, ReviveTime 5 takes
            // them 4 seconds and others 5 seconds.
            r.reviveProgress += dt * (r.isMedic || buddy ? 1.25f : 1f);
            if (r.reviveProgress >= C.ReviveTime.Value)
            {
                // Revive clears w.rescuer and dragBy. Only rescueTarget and progress need clearing
                // here.
                Revive(w);
                r.rescueTarget = null;
                r.reviveProgress = 0f;
                if (C.Comms.Value)
                {
                    Say(r, buddy ? Pick(s_buddyRevived) : Pick(s_revived));
                    SayLater(w, buddy ? Pick(s_buddyThanks) : Pick(s_thanks), 1f);
                    r.nextShout = now + 3f;
                }
            }
            return true;
        }
        /// <summary>
        /// Clears r's evac flag and releases any team evac slot he holds. It does nothing if he was
        /// not evacuating, so every abort path can call it. Both slots are checked because r's team
        /// is not looked up.
        /// </summary>
        private void StopEvac(Agent r)
        {
            if (!r.evac)
            {
                return;
            }
            r.evac = false;
            for (int t = 0; t < 2; t++)
            {
                if (m_evacBy[t] == r)
                {
                    m_evacBy[t] = null;
                }
            }
        }
        /// <summary>
        /// Starts a long evacuation drag only when all of these hold: the feature is on, the man is
        /// not yet evacuated, r is not already dragging, the team count is at least EvacMinTeam, an
        /// enemy is within 70 units, the team slot is free, at least 2 seconds have passed since
        /// r's last drag start, and the evac point is at least 8 units off. m_evacBy allows one
        /// evacuator per team.
        /// </summary>
        private bool TryStartEvac(Agent r, Agent w, Vector3 body, Vector3 threat, float now)
        {
            if (!C.Evacuation.Value || w.evacuated || r.dragging)
            {
                return false;
            }
            if (m_teams[w.team].count < C.EvacMinTeam.Value)
            {
                return false;
            }
            // No-one is actually in the man's face - it's a routine drag, not a run under fire.
            if (r.nearestEnemy == null || r.nearestEnemyDist > 70f)
            {
                return false;
            }
            Agent busy = m_evacBy[w.team];
            // A slot holder who was not seen this tick, is downed or is no longer evacuating
            // counts as stale, and his slot is taken over.
            if (busy != null && busy != r && busy.evac && busy.seen == m_tick && !busy.downed)
            {
                return false;                                   // someone else is already evacuating
            }
            if (now - r.dragSince < 2f)
            {
                return false;                                   // just gave up recently
            }
            Vector3 goal = EvacPoint(body, threat, w.team);
            if (Flat(goal, body) < 8f)
            {
                // EvacPoint returns the body itself when no candidate qualifies. This distance
                // check rejects that case.
                return false;
            }
            m_evacBy[w.team] = r;
            r.evac = true;
            r.dragging = true;
            r.dragSince = now;
            r.dragGoal = goal;
            // The time window is the distance / 0.55 + 6, clamped to 15..50 seconds. For example,
            // 20 units gives 42.4 s, 8 units gives 20.5 s, and 30 units gives 60.5 s, capped to
            // 50.
            r.evacUntil = now + Mathf.Clamp(Flat(goal, body) / 0.55f + 6f, 15f, 50f);
            // This delays the first in-drag cover request in Rescue by 6 seconds.
            r.nextCoverReq = now + 6f;
            if (C.Comms.Value)
            {
                Shout(r, MsgType.CoverMe, r.nearestEnemy, Pick(s_evacStart), now, null);
                if (UnityEngine.Random.value < .5f)
                {
                    SayLater(w, Pick(s_evacHurt), 1.5f);
                }
            }
            SetNav(r, goal, "evac", r.isMedic ? .8f : .65f);
            r.ignoreInRange = true;
            w.dragBy = r;
            return true;
        }
        /// <summary>
        /// Picks a far fallback point away from the threat. Five headings, from −60° to +60° in 30°
        /// steps around the away direction, are tried at each distance in s_evacR. A candidate must
        /// snap within 2 units and be at least 15 units from every enemy. The highest score wins.
        /// </summary>
        private Vector3 EvacPoint(Vector3 body, Vector3 threat, int team)
        {
            Vector3 away = body - threat;
            away.y = 0f;
            // If the body sits on the threat, the direction is the reverse of the team front. If
            // that is also degenerate, it is world forward.
            if (away.sqrMagnitude < 1e-3f)
            {
                away = -m_teams[team].front;
            }
            away.y = 0f;
            away = away.sqrMagnitude > 1e-3f ? away.normalized : Vector3.forward;
            Vector3 best = body;
            float bestScore = float.MinValue;
            foreach (float dist in s_evacR)
            {
                for (int side = -2; side <= 2; side++)
                {
                    Vector3 dir = Quaternion.AngleAxis(side * 30f, Vector3.up) * away;
                    Vector3 targ = body + dir * dist;
                    Vector3 snap = Snap(targ);
                    if (Flat(snap, targ) > 2f)
                    {
                        continue;
                    }
                    // If the enemy team is empty, eb stays at MaxValue and passes the check. The
                    // score caps it at 50.
                    float eb = float.MaxValue;
                    foreach (Agent e in m_team[1 - team])
                    {
                        eb = Mathf.Min(eb, Flat(e.pos, snap));
                    }
                    if (eb < 15f)
                    {
                        continue;                               // straight into their face - no good
                    }
                    bool covered = m_mask != 0 && Physics.Linecast(threat + Vector3.up * 1.2f, snap + Vector3.up * .6f, m_mask);
                    // Score = 0.3 × min(enemy distance, 50), plus 6 if the threat's line is
                    // blocked, minus 1.5 per heading step, minus 0.2 per unit away from 20. For
                    // example, straight away at 20 units, enemy 40 units off, covered: 12 + 6 =
                    // 18.
                    float sc = Mathf.Min(eb, 50f) * .3f + (covered ? 6f : 0f)
                             - Mathf.Abs(side) * 1.5f - Mathf.Abs(dist - 20f) * .2f;
                    if (sc <= bestScore)
                    {
                        continue;
                    }
                    bestScore = sc;
                    best = snap;
                }
            }
            return best;
        }
        /// <summary>
        /// Clears every downed-state flag and link and counts the heal. Then it resets fallTime and
        /// heals by SelfAidAmount or HealAmount. Without data, only the flags change.
        /// </summary>
        private void Revive(Agent w, bool selfAid = false)
        {
            w.healCount++;
            w.downed = false;
            w.evacuated = false;
            w.crawling = false;
            w.rescuer = null;
            w.dragBy = null;
            if (w.data == null)
            {
                return;
            }
            w.data.fallTime = 0f;
            Heal(w, selfAid ? C.SelfAidAmount.Value : C.HealAmount.Value);
        }
        /// <summary>
        /// share is a fraction of maxHealth. Negative health counts as 0 before the share is added,
        /// and the result is capped at max. For example, max 100, health −10 and share 0.3 give 30
        /// health, gained 40, and the popup "+40 HP (30%)".
        /// </summary>
        private void Heal(Agent w, float share)
        {
            if (w.data == null || share <= 0f)
            {
                return;
            }
            float before = w.data.health;
            w.data.health = Mathf.Min(w.data.maxHealth, Mathf.Max(0f, w.data.health) + w.data.maxHealth * share);
            float gained = w.data.health - before;
            // A maxHealth of 0 yields hp01 = 1 rather than a division by zero.
            w.hp01 = w.data.maxHealth > 0f ? Mathf.Clamp01(w.data.health / w.data.maxHealth) : 1f;
            // Gains of 0.5 or less make no popup. A popup lasts 2.5 seconds of real time.
            if (gained > .5f)
            {
                m_popups.Add(new Popup
                {
                    agent = w,
                    text = string.Format("+{0} HP ({1}%)", Mathf.RoundToInt(gained), Mathf.RoundToInt(w.hp01 * 100f)),
                    until = Time.realtimeSinceStartup + 2.5f
                });
            }
        }
        /// <summary>
        /// Draws and expires heal popups with IMGUI. The style is built once, on first use, from
        /// the current GUI skin.
        /// </summary>
        private void DrawPopups(Camera cam)
        {
            if (m_popups.Count == 0)
            {
                return;
            }
            if (m_popupStyle == null)
            {
                m_popupStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                m_popupStyle.normal.textColor = new Color(.35f, 1f, .35f);
            }
            float now = Time.realtimeSinceStartup;
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = m_popups.Count - 1; i >= 0; i--)
            {
                Popup p = m_popups[i];
                if (now > p.until || p.agent == null || p.agent.data == null)
                {
                    m_popups.RemoveAt(i);
                    continue;
                }
                // Elapsed time × 0.6 raises the label up to 1.5 units over its 2.5-second life.
                float rise = (2.5f - (p.until - now)) * .6f;
                Vector3 sp = cam.WorldToScreenPoint(p.agent.pos + Vector3.up * (2.4f + rise));
                // A negative z means the point is behind the camera.
                if (sp.z < 0f)
                {
                    continue;
                }
                // Screen y is flipped because screen points start bottom-left and GUI rects start
                // top-left. The 180×28 box is centred on the point.
                GUI.Label(new Rect(sp.x - 90f, Screen.height - sp.y - 14f, 180f, 28f), p.text, m_popupStyle);
            }
        }
        /// <summary>
        /// Finds a nearby spot out of the threat's line. It starts from the snapped point 6 (or 10)
        /// units straight away. It then tries 12 headings, 30° apart, skipping those that point
        /// back toward the threat (dot &lt; −0.2). Each heading is tested at each radius in
        /// s_safeNear or s_safeFar. The lowest score wins.
        /// </summary>
        private Vector3 SafeSpot(Vector3 body, Vector3 threat, int team, bool far = false)
        {
            Vector3 away = body - threat;
            away.y = 0f;
            away = away.sqrMagnitude > 1e-3f ? away.normalized : Vector3.forward;
            Vector3 best = Snap(body + away * (far ? 10f : 6f));
            float bestScore = float.MaxValue;
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2f / 12f;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                if (Vector3.Dot(dir, away) < -.2f)
                {
                    continue;
                }
                foreach (float r in far ? s_safeFar : s_safeNear)
                {
                    Vector3 cand = body + dir * r;
                    Vector3 snap = Snap(cand);
                    if (Flat(snap, cand) > 1.5f)
                    {
                        continue;
                    }
                    bool covered = m_mask != 0 && Physics.Linecast(threat + Vector3.up * 1.2f, snap + Vector3.up * .6f, m_mask);
                    // Score = radius − 3 × alignment + 12 when exposed, so cover is worth 12 units
                    // of distance. For example, exposed straight away at radius 5 scores 14, and
                    // covered sideways at radius 10 scores 10 and wins.
                    float sc = r - Vector3.Dot(dir, away) * 3f + (covered ? 0f : 12f);
                    if (sc < bestScore)
                    {
                        bestScore = sc;
                        best = snap;
                    }
                }
            }
            return best;
        }
        /// <summary>
        /// Applies per-frame body forces to each downed agent with data: head gasps, the crawl
        /// push, hand waving and drag towing. Rigidbodies are looked up once and cached on the
        /// agent.
        /// </summary>
        void MedicFixed()
        {
            if (m_downed.Count == 0)
            {
                return;
            }
            float now = Time.time;
            foreach (Agent w in m_downed)
            {
                if (!w.downed || w.data == null)
                {
                    continue;
                }
                // fallTime is held at least at .3 while down. Revive sets it back to 0.
                if (w.data.fallTime < .3f)
                {
                    w.data.fallTime = .3f;
                }
                // The phase comes from the low 8 bits of the instance ID × 0.1 (range 0–25.5), so
                // downed bodies do not move in step.
                float ph = (w.data.GetInstanceID() & 255) * .1f;
                float gasp = Mathf.Max(0f, Mathf.Sin(now * 2.2f + ph));    // mostly down, sometimes rises
                if (w.headRig == null && w.data.head != null)
                {
                    w.headRig = w.data.head.GetComponent<Rigidbody>();
                }
                if (w.headRig != null)
                {
                    w.headRig.AddForce(Vector3.up * (14f * gasp), ForceMode.Acceleration);
                }
                if (w.handRig == null && w.data.rightHand != null)
                {
                    w.handRig = w.data.rightHand.GetComponent<Rigidbody>();
                }
                bool dragged = w.dragBy != null && (w.dragBy.dragging || w.dragBy.playerDrag == w);
                if (w.crawling && w.data.mainRig != null && !dragged)
                {
                    float spd = C.CrawlSpeed.Value;                         // scrabbling on the ground
                    Vector3 rv = w.data.mainRig.velocity; rv.y = 0f;
                    // Velocity matching: the push is (target velocity − horizontal velocity) × 4,
                    // capped at 14. For example, CrawlSpeed 1 from rest gives 4 along crawlDir.
                    Vector3 push = Vector3.ClampMagnitude((w.crawlDir * spd - rv) * 4f, 14f);
                    w.data.mainRig.AddForce(push, ForceMode.Acceleration);
                    if (w.torsoRig == null && w.data.torso != null)
                    {
                        w.torsoRig = w.data.torso.GetComponent<Rigidbody>();
                    }
                    if (w.torsoRig != null)
                    {
                        w.torsoRig.AddForce(push, ForceMode.Acceleration);
                    }
                    if (w.leftHandRig == null && w.data.leftHand != null)
                    {
                        w.leftHandRig = w.data.leftHand.GetComponent<Rigidbody>();
                    }
                    // The sign of the sine picks the hand: the right hand reaches when it is
                    // positive, the left when it is negative.
                    float cyc = Mathf.Sin(now * 4f + ph);                   // alternating paws reaching forward
                    Vector3 reach = w.crawlDir * 30f + Vector3.down * 6f;
                    if (w.handRig != null && cyc > 0f)
                    {
                        w.handRig.AddForce(reach * cyc, ForceMode.Acceleration);
                    }
                    if (w.leftHandRig != null && cyc < 0f)
                    {
                        w.leftHandRig.AddForce(reach * -cyc, ForceMode.Acceleration);
                    }
                }
                else if (w.handRig != null)
                {
                    float waving = Mathf.Max(0f, Mathf.Sin(now * 1.3f + ph * 2f));
                    w.handRig.AddForce(Vector3.up * (22f * waving), ForceMode.Acceleration);
                }
                Agent rscH = w.dragBy;
                if (rscH != null && rscH.data != null && rscH.data.mainRig != null)
                {
                    if (rscH.playerDrag == w)
                    {
                        // The player-drag link breaks on both sides once m_dragged is no longer
                        // this man.
                        if (m_dragged != w)
                        {
                            rscH.playerDrag = null;
                            w.dragBy = null;
                        }
                    }
                    else if (rscH.dragging && rscH.rescueTarget == w && now - rscH.orderTime <= .5f)
                    {
                        // Power is 1.6 for a buddy, 1.3 for a medic or evacuator, and 1 otherwise.
                        DragForces(w, rscH, Buddy(rscH, w) ? 1.6f : rscH.isMedic || rscH.evac ? 1.3f : 1f);
                    }
                }
            }
        }
        /// <summary>
        /// Tows w's ragdoll behind rescuer r. A spring-damper pulls the torso (or main rig) to a
        /// seat point 0.7 units behind r's main rig on the body's side and 0.1 below it. The other
        /// rigidbodies are matched to r's velocity and pulled along. Then r's hands are pulled to
        /// the torso and his torso is leaned away.
        /// </summary>
        private void DragForces(Agent w, Agent r, float power)
        {
            if (w.data == null || r.data == null || r.data.mainRig == null)
            {
                return;
            }
            if (w.torsoRig == null && w.data.torso != null)
            {
                w.torsoRig = w.data.torso.GetComponent<Rigidbody>();
            }
            Rigidbody body = w.torsoRig != null ? w.torsoRig : w.data.mainRig;
            if (body == null)
            {
                return;
            }
            // The child rigidbodies are collected once. If the lookup fails, the cache holds just
            // the main body, which the loop below skips.
            if (w.bodyRigs == null)
            {
                try { w.bodyRigs = w.unit != null ? w.unit.GetComponentsInChildren<Rigidbody>() : null; }
                catch { }
                if (w.bodyRigs == null)
                {
                    w.bodyRigs = new[] { body };
                }
            }
            Rigidbody rr = r.data.mainRig;
            Vector3 g = rr.position;
            Vector3 rv = rr.velocity; rv.y = 0f;
            Vector3 away = body.position - g; away.y = 0f;
            away = away.sqrMagnitude > 1e-3f ? away.normalized : -r.fwd;
            Vector3 sit = g + away * .7f; sit.y = g.y - .1f;
            Vector3 toSit = sit - body.position;
            // Gain is 90 × power on position and 10 × power on velocity relative to the rescuer,
            // with the total capped at 220 × power.
            Vector3 push = toSit * (90f * power) + (rv - body.velocity) * (10f * power);
            push = Vector3.ClampMagnitude(push, 220f * power);
            body.AddForce(push, ForceMode.Acceleration);
            Vector3 lift = -Physics.gravity * .35f;                     // most of his weight comes off the floor
            Vector3 flat = toSit; flat.y = 0f;
            float stride = flat.magnitude;
            // Limbs are pulled only beyond 0.6 units from the seat, growing for up to 2 further
            // units. For example, at 1.6 units with power 1 the pull is 25.
            Vector3 pull =
                stride > .6f ? flat / stride * Mathf.Min(stride - .6f, 2f) * (25f * power) : Vector3.zero;
            foreach (Rigidbody br in w.bodyRigs)                          // everything else gets dragged along
            {
                if (br == null || br == body)
                {
                    continue;
                }
                Vector3 d = rv - br.velocity; d.y = 0f;
                // lift is added after the 80 × power clamp, so it is never reduced by it.
                br.AddForce(Vector3.ClampMagnitude(d * (6f * power) + pull, 80f * power) + lift, ForceMode.Acceleration);
            }
            if (w.headRig == null && w.data.head != null)
            {
                w.headRig = w.data.head.GetComponent<Rigidbody>();
            }
            if (w.headRig != null)
            {
                // The head is pulled slightly above and toward the rescuer from the seat point.
                Vector3 hd = sit + Vector3.up * .15f - away * .1f - w.headRig.position;
                w.headRig.AddForce(Vector3.ClampMagnitude(hd * (40f * power), 90f * power), ForceMode.Acceleration);
            }
            if (r.handRig == null && r.data.rightHand != null)
            {
                r.handRig = r.data.rightHand.GetComponent<Rigidbody>();
            }
            if (r.leftHandRig == null && r.data.leftHand != null)
            {
                r.leftHandRig = r.data.leftHand.GetComponent<Rigidbody>();
            }
            Vector3 side = Vector3.Cross(Vector3.up, away) * .18f;     // one hand per side of his torso
            HandTo(r.handRig, body.position + side + Vector3.up * .1f, body, power);
            HandTo(r.leftHandRig, body.position - side + Vector3.up * .1f, body, power);
            if (r.torsoRig == null && r.data.torso != null)
            {
                r.torsoRig = r.data.torso.GetComponent<Rigidbody>();
            }
            if (r.torsoRig != null)
            {
                r.torsoRig.AddForce((away * 14f + Vector3.down * 8f) * Mathf.Min(power, 1.3f), ForceMode.Acceleration);
            }
        }
        /// <summary>
        /// Accelerates the hand toward the target at min(dist × 140, 90), which is full strength
        /// beyond about 0.64 units. Within 0.35 units, the relative velocity is damped on the hand
        /// and passed to the body at 1.5 × power, so hand motion tows the torso.
        /// </summary>
        private static void HandTo(Rigidbody hand, Vector3 target, Rigidbody body, float power)
        {
            if (hand == null)
            {
                return;
            }
            Vector3 d = target - hand.position;
            float dist = d.magnitude;
            if (dist < 1e-3f)
            {
                return;
            }
            hand.AddForce(d / dist * Mathf.Min(dist * 140f, 90f), ForceMode.Acceleration);
            if (dist < .35f && body != null)                          // caught - towing follows the hand
            {
                Vector3 c = hand.velocity - body.velocity;
                hand.AddForce(-c * 4f, ForceMode.Acceleration);
                body.AddForce(c * (1.5f * power), ForceMode.Acceleration);
            }
        }
        /// <summary>
        /// Records the unit's starting weapon: its Holdable, whether it is ranged, the attack and
        /// preferred distances, and its layer. It uses the unit's WeaponHandler, falling back to
        /// the data's handler. Any exception is swallowed.
        /// </summary>
        private void InitWeapon(Agent a)
        {
            try
            {
                WeaponHandler h = a.unit.WeaponHandler != null ? a.unit.WeaponHandler : a.data.weaponHandler;
                if (h == null || h.rightWeapon == null)
                {
                    return;
                }
                Holdable hd = h.rightWeapon.GetComponent<Holdable>();
                if (hd == null)
                {
                    return;
                }
                a.origHoldable = hd;
                a.hasOrigWeapon = true;
                a.origIsRanged = h.rightWeapon is RangeWeapon;
                a.origAttack = a.unit.m_AttackDistance;
                a.origPref = a.unit.m_PreferedDistance;
                a.origLayer = hd.gameObject.layer;
            }
            catch
            {
            }
        }
        /// <summary>
        /// True only when a weapon was recorded, the holding handler exists with an empty right
        /// hand, and the original item is gone, not held, or held by someone else.
        /// </summary>
        private bool Disarmed(Agent a)
        {
            if (!a.hasOrigWeapon || a.unit == null)
            {
                return false;
            }
            HoldingHandler hh = a.unit.holdingHandler;                  // null while the weapon is dropped
            if (hh == null || hh.rightObject != null)
            {
                return false;
            }
            Holdable o = a.origHoldable;
            return o == null || !o.held || o.holderData != a.data;
        }
        /// <summary>
        /// Returns true when it has set the agent's movement, either walking to a weapon or
        /// equipping it. Turning the feature off or being armed clears wantWeapon. An enemy within
        /// 2.5 units pauses the search but keeps the chosen weapon.
        /// </summary>
        private bool SeekWeapon(Agent a, float now)
        {
            // Disarmed units go for a dropped weapon, but not with an enemy right on top of them.
            if (!C.PickupWeapons.Value || !Disarmed(a))
            {
                a.wantWeapon = null;
                return false;
            }
            if (a.nearestEnemyDist < 2.5f)
            {
                return false;
            }
            Holdable pick = a.wantWeapon;
            // A chosen weapon that has been picked up or left the dropped set is dropped from the
            // plan. A new search runs at most once per second.
            if (pick == null || pick.held || !Patches.Dropped.Contains(pick))
            {
                a.wantWeapon = null;
                if (now < a.nextWeaponSearch)
                {
                    return false;
                }
                a.nextWeaponSearch = now + 1f;
                pick = FindWeapon(a);
                if (pick == null)
                {
                    return false;
                }
                a.wantWeapon = pick;
            }
            Vector3 gun = pick.rig != null ? pick.rig.position : pick.transform.position;
            // He walks until he is within 1.3 flat and 2.2 vertical units, then equips.
            if (Flat(a.pos, gun) > 1.3f || Mathf.Abs(a.pos.y - gun.y) > 2.2f)
            {
                GoTo(a, Snap(gun), "get-weapon");
                return true;
            }
            Equip(a, pick);
            return true;
        }
        /// <summary>
        /// Chooses a dropped weapon within PickupRadius that no teammate has claimed and that snaps
        /// within 1.5 units. The score is the distance, minus 4 for the same ranged or melee kind
        /// and minus 6 for his own original item. For example, his original item of the same kind
        /// at 8 units scores −2 and beats another kind at 1 unit.
        /// </summary>
        private Holdable FindWeapon(Agent a)
        {
            Holdable best = null;
            float bestScore = float.MaxValue;
            float r = C.PickupRadius.Value;
            // s_dropTmp is shared scratch space. Null or held entries are collected here and
            // removed after the loop, because the set cannot be changed while it is being
            // enumerated.
            s_dropTmp.Clear();
            foreach (Holdable h in Patches.Dropped)
            {
                if (h == null || h.held)
                {
                    s_dropTmp.Add(h);
                    continue;
                }
                Weapon wp = h.GetComponent<Weapon>();
                if (wp == null)
                {
                    continue;
                }
                Vector3 p = h.rig != null ? h.rig.position : h.transform.position;
                float d = Flat(a.pos, p);
                if (d > r)
                {
                    continue;
                }
                bool taken = false;
                foreach (Agent b in m_team[a.team])
                {
                    if (b != a && b.wantWeapon == h)
                    {
                        taken = true;
                        break;
                    }
                }
                if (taken || Flat(Snap(p), p) > 1.5f)           // off the side of a cliff - not reachable
                {
                    continue;
                }
                float sc = d;
                if (wp is RangeWeapon == a.origIsRanged)        // prefer their old kind
                {
                    sc -= 4f;
                }
                if (h == a.origHoldable)
                {
                    sc -= 6f;
                }
                if (sc < bestScore)
                {
                    bestScore = sc;
                    best = h;
                }
            }
            foreach (Holdable h in s_dropTmp)
            {
                Patches.Dropped.Remove(h);
            }
            return best;
        }
    }
}
