/*
 * Runs two parts of the per-team agent brain over the shared rosters m_team and m_teams, with
 * m_tick as the stamp that shows an agent was updated this tick. The flank part steers units in
 * groups 1 and 2 to staging points beside the enemy. A notice meter rises until the other team
 * spots them. The nearest enemy melee units then go to investigate and archers in range focus on
 * the flankers, while EndManeuver resets the state. The wound part runs from MedicTick:
 * CheckWounds knocks units down and AssignMedics tops up medics, then each downed unit bleeds out,
 * crawls, calls, bandages itself or gets a volunteer. That volunteer's Rescue step approaches,
 * drags, evacuates or revives it, with rescuer and patient linked both ways (rescueTarget and
 * rescuer) and each link re-checked every tick.
 */
using System;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS;
using TABSCommands.CommandSystems;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // --- Strike / ambush (extra group sneaks around) ---

        /// <summary>The enemy notices the sneaking group by sight or by proximity; once it is
        /// noticed, the spotter calls it out and the nearest units turn to meet the flankers.</summary>
        void StrikeDetect(int t, TeamState tm, float now, float dt)
        {
            // Runs only while the group is moving and not yet spotted; once spotted, nothing is
            // checked again until EndManeuver clears the flag.
            if (tm.man != ManPhase.Move || tm.strikeSpotted) return;
            // Teams are indexed 0 and 1, so the opposing team is always 1 - t.
            int e = 1 - t;
            Agent seen = null, seenUnit = null;
            bool bySight = false;
            foreach (Agent s in m_team[t])
            {
                if (!Sneaking(s, tm) || s.downed) continue;
                bool waiting = s.mode == "strike-wait";
                // Noticing radius is 18 for cavalry and 9 otherwise, cut to 45% while the unit
                // holds at its staging point; a waiting infantry unit is noticed by sound only
                // within 9 × 0.45 = 4.05.
                float notice = (s.role == Role.Cavalry ? 18f : 9f) * (waiting ? 0.45f : 1f);
                foreach (Agent r in m_team[e])
                {
                    if (!r.active || r.downed) continue;
                    float d = Flat(r.pos, s.pos);
                    if (d > C.SightRadius.Value) continue;
                    Vector3 to = s.pos - r.pos; to.y = 0f;
                    // View-cone test from the dot of the watcher's forward with the direction to
                    // the sneaker: past 10 it needs dot > 0.35 (about ±70°), inside 10 nearly
                    // all-round (dot > -0.1), and at a distance near zero it always counts.
                    bool inView = (d > 0.01f ? Vector3.Dot(r.fwd, to / d) : 1f) > (d < 10f ? -0.1f : 0.35f);
                    bool prox = d < notice;
                    if (!inView && !prox) continue;
                    bool los = HasLos(r.pos, s.pos);
                    // A sighting with line of sight ends both loops at once, while a proximity hit
                    // is only remembered so a later pair can still upgrade it to a sighting.
                    if (inView && los) { seen = r; seenUnit = s; bySight = true; break; }
                    // Proximity needs line of sight unless the sneaker is inside 60% of the
                    // noticing radius, so footsteps are heard through cover only at short range.
                    if (prox && (los || d < notice * 0.6f)) { seen = r; seenUnit = s; }
                }
                if (bySight) break;
            }
            // With nothing noticed this tick the meter decays at 0.5 per second and never goes
            // below zero.
            if (seen == null) { tm.strikeNotice = Mathf.Max(0f, tm.strikeNotice - dt * 0.5f); return; }
            // Sustained contact fills the meter to 1 in about 0.63 s by sight (rate 1.6) or about
            // 1.1 s by sound (rate 0.9).
            tm.strikeNotice += dt * (bySight ? 1.6f : 0.9f);
            if (tm.strikeNotice < 1f) return;

            tm.strikeSpotted = true;
            tm.spottedAt = now;

            TeamState et = m_teams[e];
            // Every sneaking unit is recorded in the spotting team's m_flankCalled entry with an
            // expiry 15 s ahead.
            foreach (Agent s in m_team[t])
                if (Sneaking(s, tm)) m_flankCalled[e][s] = now + 15f;

            if (C.Comms.Value)
            {
                // Left and right are judged against the enemy's facing once its anchor is
                // initialised, otherwise against its front.
                Vector3 sideVec = et.anchorInit ? et.facing : et.front;
                Vector3 to = seenUnit.pos - et.center; to.y = 0f;
                // A positive signed angle about up is to the right, and beyond 130° either way the
                // message reports the rear instead of a side.
                float ang = Vector3.SignedAngle(sideVec, to, Vector3.up);
                string side = ang > 0f ? Loc.T("справа") : Loc.T("слева");
                string msg = Mathf.Abs(ang) > 130f
                    ? Loc.T("Заходят в тыл! ") + Meters(Flat(seen.pos, seenUnit.pos)) + "!"
                    : bySight ? Loc.T("Обходят ") + side + Loc.T("! Группа, ") + Meters(Flat(seen.pos, seenUnit.pos)) + "!"
                    : Loc.T("Слышу шаги ") + side + Loc.T("! Нас обходят!");
                Say(seen, msg);
                // Pushes back this agent's next shout so the callout isn't immediately talked
                // over.
                seen.nextShout = now + 3f;
            }

            // sequential response: the closest few units investigate, the rest hold
            int cap = Mathf.Max(2, tm.strikeN + (tm.pincer ? tm.feintN : 0));
            // cap is strikeN plus feintN in a pincer, never below 2; strikeN 3 with a pincer and
            // feintN 2 lets five melee units respond.
            int done = 0;
            // s_tmpAgents is a shared scratch list, so it is cleared before the candidates within
            // 35 of the seen sneaker are gathered.
            s_tmpAgents.Clear();
            foreach (Agent a in m_team[e])
                if (a.active && !a.downed && a.rescueTarget == null && Flat(a.pos, seenUnit.pos) < 35f)
                    s_tmpAgents.Add(a);
            // Sorted nearest first, so the cap always takes the closest melee units.
            s_tmpAgents.Sort((x, y) => Flat(x.pos, seenUnit.pos).CompareTo(Flat(y.pos, seenUnit.pos)));
            foreach (Agent a in s_tmpAgents)
            {
                // Ranged units never count against the cap and never walk off; they only retarget,
                // and only when within 1.2 × their attack range.
                if (a.ranged)
                {
                    // archers can shoot at the flankers — but only if they're within range right now
                    if (Flat(a.pos, seenUnit.pos) < a.attackRange * 1.2f)
                    {
                        a.focusTarget = seenUnit;
                        a.focusUntil = now + 5f;
                        a.nextRetarget = 0f;
                    }
                    continue;
                }
                if (done >= cap) continue;
                // A unit in range of a target less than 4 away keeps its fight and doesn't use up
                // a slot.
                if (a.data.inRange && a.target != null && Flat(a.target.pos, a.pos) < 4f) continue; // finishing something
                // investigate the attacker closest to THIS unit
                Agent best = seenUnit;
                // Each responder goes for the sneaker nearest to itself, starting from the one
                // that was seen.
                float bestD = Flat(a.pos, seenUnit.pos);
                foreach (Agent z in m_team[t])
                {
                    if (!Sneaking(z, tm) || z.downed) continue;
                    float d = Flat(a.pos, z.pos);
                    if (d < bestD) { bestD = d; best = z; }
                }
                a.helpTarget = best;
                a.helpUntil = now + 8f;
                a.nextRetarget = 0f;
                a.turnUntil = now + 6f; // re-face the squad once the help phase ends
                done++;
                // Only the second responder may acknowledge, with a 60% chance, so one reply is
                // heard instead of a chorus.
                if (done == 2 && C.Comms.Value && UnityEngine.Random.value < 0.6f)
                    SayLater(a, Pick(s_turnAck), 0.7f);
            }

            // Exactly one living sneaker announces that the group has been seen, then the loop
            // stops.
            if (C.Comms.Value)
                foreach (Agent s in m_team[t])
                    if (Sneaking(s, tm) && !s.downed) { SayLater(s, Pick(s_spottedUs), 0.9f); break; }
        }

        /// <summary>
        /// Clears the whole maneuver state, returns groups 1 and 2 to group 0 and blocks a new
        /// maneuver until now + cooldown.
        /// </summary>
        void EndManeuver(int t, TeamState tm, float now, float cooldown)
        {
            tm.man = ManPhase.None;
            tm.strikeSpotted = false;
            tm.strikeNotice = 0f;
            tm.strikeReadySaid = false;
            tm.nextManCheck = now + cooldown;
            foreach (Agent a in m_team[t])
                if (a.sqGroup == 1 || a.sqGroup == 2) a.sqGroup = 0;
        }

        static Vector3 StrikeStage(TeamState tm)
        {
            return StageFor(tm, -tm.feintSide); // the reserve flanks the side opposite the feint
        }

        static Vector3 StageFor(TeamState tm, int side)
        {
            // Cross(up, front) gives the ground-plane vector pointing to the right of manFront.
            Vector3 right = Vector3.Cross(Vector3.up, tm.manFront);
            // Staging point lies sideways from the enemy at spread + 9 and 3 back along front;
            // with spread 10 and side +1 it is 19 to the right and 3 back.
            return tm.manEnemy + right * side * (tm.manSpread + 9f) - tm.manFront * 3f;
        }

        /// <summary>
        /// Group 2 always counts as sneaking, but group 1 counts only in a pincer, since otherwise
        /// it is the visible feint.
        /// </summary>
        static bool Sneaking(Agent s, TeamState tm)
        {
            return s.sqGroup == 2 || (tm.pincer && s.sqGroup == 1);
        }

        /// <summary>
        /// Returns true when it has set the unit's movement for this tick, and false to hand the
        /// unit back to normal behaviour.
        /// </summary>
        bool ManeuverDecide(Agent a, TeamState tm, float now)
        {
            if (a.sqGroup == 0) return false;
            // A unit still tagged with a group after the maneuver ended is cleared here.
            if (tm.man == ManPhase.None) { a.sqGroup = 0; return false; }
            // In the strike phase, in a brawl or with maneuvers switched off, the unit keeps its
            // group but is not steered.
            if (tm.man == ManPhase.Strike || tm.phase == OrgPhase.Brawl || !C.Maneuvers.Value) return false;
            // Units in melee, or with an enemy closer than 7 (group 1) or 5 (group 2), drop out of
            // maneuvering for this tick.
            if (a.meleeAttackersClose > 0 || a.nearestEnemyDist < (a.sqGroup == 1 ? 7f : 5f)) return false;

            Vector3 front = tm.manFront;
            Vector3 right = Vector3.Cross(Vector3.up, front);

            // bluff: one unit marches off toward the enemy flank — bait and cover
            if (a.sqGroup == 1 && !tm.pincer)
            {
                // Feint target sits to the feint side of the enemy at 0.7 × spread + 2, and
                // ignoreInRange keeps the unit walking past targets.
                Vector3 f = tm.manEnemy + right * tm.feintSide * (tm.manSpread * 0.7f + 2f);
                SetNav(a, Snap(f), "feint", 1f);
                a.ignoreInRange = true;
                return true;
            }

            // pincer / assault force: reserve (or pincer half) stages outside the far flank
            int side = a.sqGroup == 1 ? tm.feintSide : -tm.feintSide;
            // In a pincer group 1 stages on the feint side and group 2 on the opposite side, while
            // without a pincer only group 2 gets here.
            Vector3 wp = StageFor(tm, side);
            // beyond measures how far the unit already lies past the enemy centre toward its
            // assigned side.
            float beyond = Vector3.Dot(a.pos - tm.manEnemy, right * side);
            Vector3 dest = wp;
            // A unit not yet past the flank detours through a wider point, spread + 14 sideways
            // and spread + 10 back, so it swings around instead of cutting across the enemy line.
            if (beyond < tm.manSpread + 5f) // still on his side of the enemy — go around first
                dest = tm.manEnemy + right * side * (tm.manSpread + 14f) - front * (tm.manSpread + 10f);

            // Within 3.5 of the staging point counts as arrived; the "strike-wait" mode set here
            // is what shrinks the noticing radius in StrikeDetect.
            if (Flat(a.pos, wp) < 3.5f)
            {
                // arrived — hold facing the enemy, wait for the assault
                Vector3 toEnemy = tm.manEnemy - a.pos; toEnemy.y = 0f;
                SetSteer(a, toEnemy.sqrMagnitude > 0.01f ? toEnemy.normalized : front, 1f, "strike-wait");
                a.absSpeed = 0f;
                a.ignoreInRange = true;
                return true;
            }
            SetNav(a, Snap(dest), "strike-move", 1f);
            a.ignoreInRange = true;
            return true;
        }

        /// <summary>
        /// Returns null instead of throwing when the field can't be resolved, so every caller must
        /// check for null.
        /// </summary>
        static AccessTools.FieldRef<T, F> SafeRef<T, F>(string name) where T : class
        {
            try { return AccessTools.FieldRefAccess<T, F>(name); } catch { return null; }
        }

        /// <summary>Catches a unit crossing the wound threshold and puts it down on the ground,
        /// where it waits to be helped, helps itself or bleeds out.</summary>
        void CheckWounds(float now)
        {
            foreach (Agent a in m_agents)
            {
                if (a.downed || !a.active) continue;
                // downedOnce clears only once health climbs 0.05 above the threshold, so health
                // hovering at the threshold can't re-roll each tick.
                if (a.downedOnce && a.hp01 > C.WoundThreshold.Value + 0.05f) a.downedOnce = false;
                // Units already dead (hp01 <= 0) or above the wound threshold are skipped.
                if (a.downedOnce || a.hp01 <= 0f || a.hp01 > C.WoundThreshold.Value) continue;
                // Set before every later check, so a wound that fails any check or the dice roll
                // won't be tried again until health recovers.
                a.downedOnce = true; // one round trip per wound
                // A unit that has used up its heals is never put down again.
                if (a.healCount >= C.MaxHeals.Value) continue;
                if (a.unit == null || a.unit.holdingHandler == null || a.isRider || a.data.maxHealth > 2500f)
                    continue; // riders and beasts make no sense on the ground
                // A badly hurt unit with no comrade within rescue range doesn't go down.
                bool comradeNear = false;
                foreach (Agent o in m_team[a.team])
                    if (o != a && o.active && !o.downed && Flat(o.pos, a.pos) < C.RescueRadius.Value)
                    { comradeNear = true; break; }
                // A serious wound (below HelpThreshold) goes down only with a living comrade
                // within RescueRadius, and a light wound may go down regardless.
                if (a.hp01 < C.HelpThreshold.Value && !comradeNear) continue;
                // Chance to go down instead of dying on his feet (dice once per wound)
                if (UnityEngine.Random.value > C.DownChance.Value) continue;
                // Reached only when a random roll is at or under DownChance.
                a.downed = true;
                a.downedAt = now;
                a.safeSince = now;
                a.nextMoan = now + 4f;
                a.rescuer = null;
                a.dragBy = null;
                // Sets fallTime so the unit starts out as already on the ground.
                a.data.fallTime = 2f; // visual: he's already hit the ground
                if (C.Comms.Value)
                {
                    Say(a, Pick(s_downed));
                    // Spotter is the nearest comrade within 20, more than 2 away and with line of
                    // sight to the downed unit.
                    Agent spotter = null; float bd = 20f;
                    foreach (Agent o in m_team[a.team])
                    {
                        if (o == a || !o.active || o.downed) continue;
                        float d = Flat(o.pos, a.pos);
                        if (d < bd && d > 2f && HasLos(o.pos, a.pos)) { bd = d; spotter = o; }
                    }
                    if (spotter != null && now >= spotter.nextShout)
                    { SayLater(spotter, Loc.T("Раненый, ") + Clock(spotter, a.pos) + "!", 0.9f); spotter.nextShout = now + 2.5f; }
                }
            }
        }

        /// <summary>
        /// Wound detection and medic designation run first, so a unit downed this tick is handled
        /// in the same pass; m_downed may still hold units no longer downed, and these are skipped.
        /// </summary>
        void MedicTick(float now)
        {
            CheckWounds(now);
            AssignMedics();
            if (m_downed.Count == 0) return;
            foreach (Agent w in m_downed)
            {
                if (!w.downed) continue;
                // Only serious wounds bleed out, after BleedOutTime, while light wounds end in
                // self-aid instead.
                bool serious = w.hp01 < C.HelpThreshold.Value;
                // Bleed out if nobody gets there in time
                if (serious && now - w.downedAt > C.BleedOutTime.Value) { BleedOut(w); continue; }

                // validate current rescuer
                Agent r = w.rescuer;
                // A rescuer not updated this tick, downed himself or now on another patient loses
                // the job, though only the patient's side of the link is cleared here.
                if (r != null && (r.seen != m_tick || r.downed || r.rescueTarget != w)) { r = null; w.rescuer = null; }
                // a rescuer who is neither medic nor buddy is released when the wound isn't serious
                if (!serious && r != null && !r.isMedic && !Buddy(r, w))
                { r.rescueTarget = null; r.dragging = false; r = null; w.rescuer = null; }

                // Uses the ragdoll's main rig position when there is one, since the body can lie
                // away from pos.
                Vector3 body = w.data.mainRig != null ? w.data.mainRig.position : w.pos;
                bool exposed = false;
                Agent shooter = null;
                foreach (Agent e in m_team[1 - w.team])
                {
                    if (!e.ranged || Flat(e.pos, body) > e.attackRange * 1.2f) continue;
                    // Exposed when an enemy archer within 1.2 × its range has a clear line from
                    // chest height to the body; with a zero mask every archer in range counts.
                    if (m_mask == 0 || !Physics.Linecast(e.pos + Vector3.up * 1.2f, body + Vector3.up * 0.4f, m_mask))
                    { exposed = true; shooter = e; break; }
                }
                PlanCrawl(w, body, exposed, shooter, now);

                // While the player drags this unit, calls, rescuer searches, self-aid and
                // volunteer picking are all skipped.
                if (w.dragBy != null && w.dragBy.playerDrag == w) continue; // dragged by the player

                // Calls start 0.8 s after going down and repeat every 4.5–6.5 s without a rescuer,
                // or guide a rescuer still more than 6 away.
                if (C.Comms.Value && now >= w.nextMedicCall && now - w.downedAt > 0.8f)
                {
                    if (w.rescuer == null)
                    {
                        Shout(w, MsgType.Medic, null, Pick(s_medicCall), now);
                        w.nextMedicCall = now + 4.5f + UnityEngine.Random.value * 2f;
                        w.nextMoan = Mathf.Max(w.nextMoan, now + 2.5f); // let the call land first
                    }
                    else if (Flat(w.rescuer.pos, body) > 6f)
                    {
                        Say(w, Pick(s_guideMedic)); // keep guiding the medic in
                        w.nextMedicCall = now + 5f + UnityEngine.Random.value * 2f;
                        w.nextMoan = Mathf.Max(w.nextMoan, now + 2.5f);
                    }
                }
                // a buddy nearby comes back to help
                if (w.rescuer == null && now - w.downedAt > 0.4f) BuddySeek(w, now);
                // still nobody? nearest free medic within a wider radius comes
                if (w.rescuer == null && now - w.downedAt > 0.6f) MedicSeek(w, body, now);

                // Buddies are sought after 0.4 s and medics after 0.6 s. A medic or buddy on the
                // job ends this patient's tick, but for a light wound only for the first 40 s,
                // after which self-aid can still run.
                if (w.rescuer != null && (w.rescuer.isMedic || Buddy(w.rescuer, w)) && (serious || now - w.downedAt < 40f)) continue;

                if (!serious)
                {
                    // SELF-AID: bandage himself once he has been safe long enough
                    bool nearEnemy = false;
                    foreach (Agent e in m_team[1 - w.team]) if (Flat(e.pos, body) < 8f) { nearEnemy = true; break; }
                    // Exposure, an enemy within 8 or crawling restarts the safe timer.
                    if (exposed || nearEnemy || w.crawling) w.safeSince = now;
                    // Self-aid comes after SelfAidTime of safety, or in any case 30 s after going
                    // down.
                    bool selfAided = now - w.safeSince > C.SelfAidTime.Value || now - w.downedAt > 30f;
                    if (selfAided)
                    {
                        Revive(w, true);
                        if (C.Comms.Value) Say(w, Pick(s_selfAid));
                        continue;
                    }
                    if (C.Comms.Value && now >= w.nextMoan)
                    {
                        Say(w, w.crawling ? Pick(s_crawlSelf) : Pick(s_bandage));
                        w.nextMoan = now + 5f + UnityEngine.Random.value * 3f;
                    }
                    continue;
                }
                if (r == null && C.Comms.Value && now >= w.nextMoan)
                { Say(w, C.SadTalk.Value && UnityEngine.Random.value < 0.35f ? Pick(s_sadDowned) : w.crawling ? Pick(s_crawl) : Pick(s_downed)); w.nextMoan = now + 5f + UnityEngine.Random.value * 3f; }
                // A volunteer is looked for only when no rescuer is attached and 1.5 s have
                // passed.
                if (r != null || now - w.downedAt < 1.5f) continue;

                int busy = 0;
                foreach (Agent t in m_team[w.team]) if (t.rescueTarget != null) busy++;
                // Team-wide limit on rescues at once: 2 while in contact, else 3, counting every
                // unit that holds a rescue target.
                if (busy >= (m_teams[w.team].contact ? 2 : 3)) continue;

                Agent best = null;
                float bs = float.MaxValue;
                foreach (Agent c in m_team[w.team])
                {
                    if (!c.active || c.downed || c.rescueTarget != null || now < c.rescueCooldown) continue;
                    if (c.meleeAttackersClose > 0 || c.nearestEnemyDist < 8f || c.hp01 < 0.35f) continue;
                    if (c.role == Role.Cavalry || c.isRider) continue;
                    float combat = 0f;
                    if (c.data.inRange && c.data.CanSeeTarget) combat += 6f;
                    if (c.rangedThreat > 0) combat += 4f;
                    float d = Flat(c.pos, w.pos);
                    if (d > C.RescueRadius.Value) continue;
                    // beyond arm's reach a volunteer must see the patient
                    Vector3 patientAt = w.data.mainRig != null ? w.data.mainRig.position : w.pos;
                    if (d > 5f && !HasLos(c.pos, patientAt)) continue;
                    // units sheltering behind cover don't volunteer to expose themselves
                    if (exposed && c.courage < 0.55f) continue;
                    // Lowest score wins: distance minus 6 × loyalty and 3 × courage, plus 6 when
                    // fighting a visible target and 4 under ranged threat; a medic 10 away with
                    // loyalty and courage 0.5 and no combat scores 10 - 3 - 1.5 - 10 = -4.5.
                    float score = d - c.loyalty * 6f - c.courage * 3f + combat;
                    if (c.role == Role.Support) score -= 5f; // support units are the help crew
                    if (c.isMedic) score -= 10f;
                    if (score < bs) { bs = score; best = c; }
                }
                if (best != null)
                {
                    best.rescueTarget = w;
                    best.reviveProgress = 0f;
                    best.dragging = false;
                    w.rescuer = best;
                    if (C.Comms.Value && now >= best.nextShout)
                    {
                        Say(best, Pick(s_goRescue));
                        best.nextShout = now + 3f;
                    }
                }
            }
        }

        /// <summary>
        /// A medic is free only when active, standing, idle, off cooldown, not ordered to heal the
        /// player and with the nearest enemy more than 4 away.
        /// </summary>
        static bool MedicFree(Agent medic, float now)
        {
            return medic.isMedic && medic.active && !medic.downed && medic.rescueTarget == null && now >= medic.rescueCooldown
                && medic.pOrder != PlayerOrder.HealPlayer
                && !(medic.meleeAttackersClose > 0 && medic.nearestEnemyDist < 3f) && medic.nearestEnemyDist > 4f;
        }

        /// <summary>Nobody nearby took the job — send the closest free medic
        /// within a wider radius.</summary>
        void MedicSeek(Agent w, Vector3 body, float now)
        {
            // Search radius is 2.2 × RescueRadius, and bestD shrinks to each better distance so the
            // closest free medic wins.
            Agent nearest = null; float bestD = C.RescueRadius.Value * 2.2f;
            foreach (Agent f in m_team[w.team])
            {
                if (!MedicFree(f, now)) continue;
                float d = Flat(f.pos, body);
                if (d >= bestD) continue;
                bestD = d; nearest = f;
            }
            if (nearest == null) return;
            nearest.rescueTarget = w; nearest.reviveProgress = 0f; nearest.dragging = false;
            w.rescuer = nearest;
            if (C.Comms.Value && now >= nearest.nextShout)
            { Say(nearest, Pick(s_medicComing)); nearest.nextShout = now + 3f; }
        }

        /// <summary>Medic occupation: while safe, top up badly hurt allies with a bandage.</summary>
        bool MedicPatchUp(Agent a, float now, float dt)
        {
            // Only an idle medic with no player order patches up; any other state drops the
            // current ally.
            if (!a.isMedic || a.rescueTarget != null || a.pOrder != PlayerOrder.None) { a.healAlly = null; return false; }
            Agent al = a.healAlly;
            // The ally is dropped when not updated this tick, downed, inactive, healed past 0.85,
            // out of heals, with an enemy within 4 of the medic, or after the 15 s window; the
            // next scan waits 2 s.
            if (al != null && (al.seen != m_tick || al.downed || !al.active || al.hp01 > 0.85f
                || al.healCount >= C.MaxHeals.Value || a.nearestEnemyDist < 4f || now > a.healAllyUntil))
            { al = null; a.healAlly = null; a.nextAllyScan = now + 2f; }
            if (al == null)
            {
                if (now < a.nextAllyScan || a.nearestEnemyDist < 6f) return false;
                a.nextAllyScan = now + 1.5f;
                Agent best = null; float bd = 28f;
                foreach (Agent o in m_team[a.team])
                {
                    if (o == a || !o.active || o.downed || o.hp01 >= 0.55f
                        || o.healCount >= C.MaxHeals.Value || now < o.healedUntil) continue;
                    if (o.api != null && o.api.IsPossessed) continue;
                    // Nearer and sicker allies win at 8 per missing health fraction: one 8 away at
                    // 0.1 scores 0.8 and beats one 5 away at 0.5 scoring 1, and only scores under
                    // 28 qualify.
                    float d = Flat(a.pos, o.pos) - (1f - o.hp01) * 8f;
                    if (d < bd) { bd = d; best = o; }
                }
                if (best == null) return false;
                al = best;
                a.healAlly = best;
                a.healAllyUntil = now + 15f;
                a.reviveProgress = 0f;
                if (C.Comms.Value && now >= a.nextShout)
                { Say(a, Pick(s_patchGo)); a.nextShout = now + 3f; }
            }
            if (Flat(a.pos, al.pos) > 1.8f)
            {
                SetNav(a, Snap(al.pos), "to-patch", 1f);
                a.ignoreInRange = true;
                a.reviveProgress = 0f;
                return true;
            }
            Vector3 dir = al.pos - a.pos; dir.y = 0f;
            SetSteer(a, dir.sqrMagnitude > 0.001f ? dir.normalized : a.fwd, 1f, "patching");
            a.forceStop = true;
            a.absSpeed = 0f;
            a.ignoreInRange = true;
            // Progress grows 1.25 per second up to 1.8, so a patch takes 1.44 s of standing beside
            // the ally.
            a.reviveProgress += dt * 1.25f;
            if (a.reviveProgress >= 1.8f)
            {
                al.healCount++;
                // A patch heals 70% of HealAmount, uses one of the ally's heals and keeps it off
                // the scan list for 20 s.
                Heal(al, C.HealAmount.Value * 0.7f);
                al.healedUntil = now + 20f;
                a.healAlly = null;
                a.reviveProgress = 0f;
                a.nextAllyScan = now + 3f;
                if (C.Comms.Value)
                {
                    Say(a, Pick(s_patchDone));
                    SayLater(al, Pick(s_patchThanks), 0.9f);
                }
            }
            return true;
        }

        /// <summary>The squad's medics are designated from the roster and
        /// refilled from the living crew when there are too few.</summary>
        void AssignMedics()
        {
            if (!C.Medics.Value) return;
            for (int t = 0; t < 2; t++)
            {
                int have = 0, living = 0;
                foreach (Agent a in m_team[t]) { living++; if (a.isMedic) have++; }
                // No medics under 3 roster entries, else round(n / 5) with at least one: 12 gives
                // 2, 13 gives 3; every entry in the roster counts, active or not.
                int want = living < 3 ? 0 : Mathf.Max(1, Mathf.RoundToInt(living / 5f)); // ~1 per 5
                // Existing medics are never demoted, and the loop stops when no candidate is left.
                while (have < want)
                {
                    Agent best = null; float bs = float.MinValue;
                    foreach (Agent a in m_team[t])
                    {
                        if (a.isMedic || !a.active || a.downed || a.isRider || a.role == Role.Cavalry) continue;
                        // Candidate score is loyalty + half courage, with +3 for support units and
                        // -0.5 for shields; the highest score becomes medic.
                        float s = a.loyalty + a.courage * 0.5f + (a.role == Role.Support ? 3f : 0f) - (a.role == Role.Shield ? 0.5f : 0f);
                        if (s > bs) { bs = s; best = a; }
                    }
                    if (best == null) break;
                    best.isMedic = true;
                    have++;
                    if (C.Comms.Value && UnityEngine.Random.value < 0.6f)
                        SayLater(best, Pick(s_iAmMedic), 1f + UnityEngine.Random.value * 2f);
                }
            }
        }

        /// <summary>
        /// A medic call is ignored when its sender is no longer downed or already has a rescuer.
        /// </summary>
        void DeliverMedic(Msg m, float now)
        {
            Agent w = m.sender;
            if (w == null || !w.downed || w.rescuer != null) return;
            float reach = Mathf.Max(C.HearRadius.Value * 1.8f, 30f);
            Agent best = null;
            float bd = float.MaxValue;
            foreach (Agent medic in m_team[m.team])
            {
                if (!medic.isMedic || medic.active == false || medic.downed) continue;
                if (medic.rescueTarget != null || now < medic.rescueCooldown) continue;
                if (medic.meleeAttackersClose > 0 || medic.nearestEnemyDist < 5f) continue;
                float d = Flat(medic.pos, m.pos);
                // A medic must be within both max(1.8 × HearRadius, 30) and 1.6 × RescueRadius of
                // where the call was made, and the nearest such medic answers.
                if (d > reach || d > C.RescueRadius.Value * 1.6f) continue;
                if (d < bd) { bd = d; best = medic; }
            }
            if (best != null)
            {
                best.rescueTarget = w;
                best.reviveProgress = 0f;
                best.dragging = false;
                w.rescuer = best;
                SayLater(best, Pick(s_medicComing), 0.6f);
                best.nextShout = now + 3f;
                return;
            }
            // No medic close by — a comrade within earshot answers.
            if (UnityEngine.Random.value > 0.5f) return;
            foreach (Agent o in m_team[m.team])
            {
                if (o == w || !o.active || o.downed) continue;
                if (now < o.nextShout) continue;
                if (Flat(o.pos, m.pos) > C.HearRadius.Value) continue;
                SayLater(o, Pick(s_noMedic), 0.8f); o.nextShout = now + 3f; break;
            }
        }

        // --- Self-preservation: downed units crawl away ---

        /// <summary>A downed unit crawls behind cover when a shooter can see it, otherwise
        /// toward its rescuer or the nearest comrade.</summary>
        void PlanCrawl(Agent w, Vector3 body, bool exposed, Agent shooter, float now)
        {
            // Cleared every tick and set again only when a crawl goal is found.
            w.crawling = false;
            // No crawling during the first second after going down.
            if (!C.Crawl.Value || now - w.downedAt < 1f) return;
            Agent rs = w.rescuer;
            // A rescuer who is dragging, or is within 4 of the body, takes over the movement.
            if (rs != null && (rs.dragging || Flat(rs.pos, body) < 4f)) return; // rescuer is handling it
            if (w.dragBy != null && w.dragBy.playerDrag == w) return;
            // Exposed to a shooter, the goal is a cover spot away from that shooter; otherwise the
            // goal is the rescuer or, failing that, the nearest living comrade.
            Vector3 goal;
            if (exposed && shooter != null)
                goal = SafeSpot(body, shooter.pos, w.team, false); // get behind cover
            else
            {
                Agent to = rs;
                float td = rs != null ? Flat(rs.pos, body) : float.MaxValue;
                if (to == null)
                    foreach (Agent a in m_team[w.team])
                    {
                        if (!a.active || a.downed) continue;
                        float d = Flat(a.pos, body);
                        if (d < td) { td = d; to = a; }
                    }
                if (to == null) return;
                goal = to.pos; // move out toward the squad
            }
            Vector3 off = goal - body; off.y = 0f;
            float dist = off.magnitude;
            // Within 2.2 of the goal the unit stays put.
            if (dist < 2.2f) return;
            // crawlDir holds the direction to the goal as returned by SlideDir.
            w.crawlDir = SlideDir(body, off / dist);
            w.crawling = true;
        }

        /// <summary>Untreated for long enough: the wound takes over.</summary>
        void BleedOut(Agent w)
        {
            // The unit leaves the downed state and is flagged to allow death before Die is called;
            // a rescuer link is cut only if it still points at this patient.
            w.downed = false;
            w.allowDeath = true;
            if (w.rescuer != null && w.rescuer.rescueTarget == w) w.rescuer.rescueTarget = null;
            w.rescuer = null;
            if (C.Comms.Value && UnityEngine.Random.value < 0.5f)
            {
                Agent o = null; float bd = 15f;
                foreach (Agent q in m_team[w.team])
                {
                    float d = Flat(q.pos, w.pos);
                    if (q.active && d < bd) { bd = d; o = q; }
                }
                if (o != null) Say(o, Pick(s_bleedOut));
            }
            // A failing kill is logged as a warning instead of thrown, so the rest of the tick
            // still runs.
            try { w.data.healthHandler.Die(null); }
            catch (System.Exception e) { TacticalPlugin.Log.LogWarning("Bleed-out kill failed: " + e.Message); }
        }

        /// <summary>
        /// Returns true when it has driven the rescuer this tick. It drops the job and any
        /// evacuation when the patient is gone, no longer downed or not updated this tick.
        /// </summary>
        bool Rescue(Agent r, float now, float dt)
        {
            Agent w = r.rescueTarget;
            if (w == null || !w.downed || w.seen != m_tick)
            { r.rescueTarget = null; r.dragging = false; StopEvac(r); return false; }
            bool buddy = Buddy(r, w);
            // Enemy pressure aborts the rescue and releases the patient; medics and buddies
            // tolerate nearer enemies (3.5 vs 5) and wait 2 s instead of 5 before helping again.
            if (r.meleeAttackersClose > 0 && r.nearestEnemyDist < 3f
                || r.nearestEnemyDist < (r.isMedic || buddy ? 3.5f : 5f))
            {
                r.rescueTarget = null;
                r.dragging = false;
                w.rescuer = null;
                r.rescueCooldown = now + (r.isMedic || buddy ? 2f : 5f);
                StopEvac(r);
                return false; // too dangerous right now; go back to routing
            }
            Vector3 body = w.data.mainRig != null ? w.data.mainRig.position : w.pos;
            float dToBody = Flat(r.pos, body);

            if (r.dragging)
            {
                bool arrived = Flat(r.pos, r.dragGoal) < 1.2f;
                // Drag time limit is the evacuation window for an evac, otherwise 14 s for a
                // buddy, 12 for a medic and 8 for others.
                float limit = r.evac ? r.evacUntil - r.dragSince
                    : buddy ? 14f : r.isMedic ? 12f : 8f;
                // Dragging ends on arrival within 1.2, on timeout, or when the body falls more
                // than 4.5 behind (medic, evac, buddy) or 3.5 behind (others).
                if (arrived || now - r.dragSince > limit
                    || dToBody > ((r.isMedic || r.evac) || buddy ? 4.5f : 3.5f))
                {
                    // stop dragging (arrived / lost them / timed out) and carry on with the patient
                    r.dragging = false;
                    if (r.evac)
                    {
                        // Marked evacuated even on timeout, which blocks a second evacuation and
                        // disables the danger check for this patient.
                        w.evacuated = true;
                        if (C.Comms.Value && arrived) { Say(r, Pick(s_evacDone)); r.nextShout = now + 3f; }
                        StopEvac(r);
                    }
                }
                else
                {
                    if (r.evac && C.Comms.Value && now >= r.nextCoverReq && r.nearestEnemy != null
                        && r.nearestEnemyDist < HearShot)
                    {
                        r.nextCoverReq = now + 6f;
                        Shout(r, MsgType.CoverMe, r.nearestEnemy, Pick(s_evacCover), now);
                    }
                    if (!r.evac && C.Comms.Value && now >= r.nextShout && UnityEngine.Random.value < 0.5f)
                    {
                        Say(r, buddy ? Pick(s_buddyDrag) : Pick(s_drag));
                        r.nextShout = now + 4.5f;
                        // The wounded reciprocate — gratitude dialogue, sometimes.
                        if (UnityEngine.Random.value < 0.45f && now >= w.nextMoan)
                        { SayLater(w, Pick(s_beingDragged), 1.3f); w.nextMoan = now + 5f; }
                    }
                    // Drag speed factor: buddy 0.95, medic 0.8, evac 0.65, others 0.45, and the
                    // rescuer keeps pushing toward the goal through melee.
                    SetNav(r, r.dragGoal, r.evac ? "evac" : "drag", buddy ? 0.95f : r.isMedic ? 0.8f : r.evac ? 0.65f : 0.45f);
                    r.ignoreInRange = true; // keep pressing toward the goal through the melee
                    w.dragBy = r;          // he's carried — no moaning, no crawling
                    return true;
                }
            }

            // approaching + reviving
            if (dToBody > 1.6f)
            {
                // Beyond 1.6 from the body the rescuer walks in, and revive progress restarts.
                GoTo(r, Snap(body), "to-wounded");
                r.reviveProgress = 0f;
                return true;
            }
            // next to the patient: drag him to safety when enemies are close, otherwise revive
            Vector3 threat = r.nearestEnemy != null ? r.nearestEnemy.pos : body + r.fwd * 30f;
            // Contact means the nearest enemy is within 22 with a clear line to the body; with a
            // zero mask it is never true.
            bool contactEnemy = r.nearestEnemy != null && r.nearestEnemyDist < 22f
                && m_mask != 0 && !Physics.Linecast(threat + Vector3.up * 1.2f, body + Vector3.up * 0.4f, m_mask);
            // Danger means any nearest enemy within 50 for medics and buddies or 30 for others,
            // unless the patient was already evacuated.
            bool dangerNearPatient = !w.evacuated && r.nearestEnemy != null
                && r.nearestEnemyDist < ((r.isMedic || buddy) ? 50f : 30f);

            // Evacuation is tried before a short drag, and both wait for time since the last drag
            // start.
            if (TryStartEvac(r, w, body, threat, now)) return true;

            // A new short drag starts only 4 s (medic, buddy) or 6 s (others) after the previous
            // one started, so the rescuer can't restart every tick.
            if ((contactEnemy || dangerNearPatient)
                && now - r.dragSince > ((r.isMedic || buddy) ? 4f : 6f))
            {
                r.dragging = true;
                r.dragSince = now;
                r.dragGoal = SafeSpot(body, threat, w.team, r.isMedic || buddy);
                if (C.Comms.Value)
                {
                    if (r.nearestEnemy != null)
                        Shout(r, MsgType.Reload, r.nearestEnemy, buddy ? Pick(s_buddyDrag) : Loc.T("Прикройте! Тащу раненого!"), now);
                    else if (now >= r.nextShout)
                    { Say(r, buddy ? Pick(s_buddyDrag) : Pick(s_drag)); r.nextShout = now + 3f; }
                }
                SetNav(r, r.dragGoal, "drag", buddy ? 0.95f : r.isMedic ? 0.8f : 0.45f);
                r.ignoreInRange = true;
                w.dragBy = r;
                return true;
            }
            Vector3 toBody = body - r.pos;
            toBody.y = 0f;
            SetSteer(r, toBody.sqrMagnitude > 0.001f ? toBody.normalized : r.fwd, 1f, "revive");
            r.forceStop = true;
            r.absSpeed = 0f;
            r.ignoreInRange = true;
            // Medics and buddies revive at 1.25 per second versus 1; with a ReviveTime of 5 that
            // is 4 s instead of 5.
            r.reviveProgress += dt * ((r.isMedic || buddy) ? 1.25f : 1f);
            if (r.reviveProgress >= C.ReviveTime.Value)
            {
                Revive(w, false);
                r.rescueTarget = null;
                r.reviveProgress = 0f;
                if (C.Comms.Value)
                { Say(r, buddy ? Pick(s_buddyRevived) : Pick(s_revived)); SayLater(w, buddy ? Pick(s_buddyThanks) : Pick(s_thanks), 1f); r.nextShout = now + 3f; }
            }
            return true;
        }

        /// <summary>
        /// Clears the rescuer from both teams' evacuation slots, not just his own.
        /// </summary>
        void StopEvac(Agent r)
        {
            if (!r.evac) return;
            r.evac = false;
            for (int t = 0; t < 2; t++) if (m_evacBy[t] == r) m_evacBy[t] = null;
        }

        /// <summary>Under enemy pressure, carry the patient back to an evacuation point:
        /// one evacuation per team at a time, time-limited by the distance to cover.</summary>
        bool TryStartEvac(Agent r, Agent w, Vector3 body, Vector3 threat, float now)
        {
            if (!C.Evacuation.Value || w.evacuated || r.dragging) return false;
            if (m_teams[w.team].count < C.EvacMinTeam.Value) return false;
            // Evacuation happens only under pressure, with an enemy known and within 70.
            if (r.nearestEnemy == null || r.nearestEnemyDist > 70f) return false; // evac = under pressure
            Agent busy = m_evacBy[w.team];
            // Another rescuer's evacuation blocks this one unless it is stale, downed or has
            // ended.
            if (busy != null && busy != r && busy.evac && busy.seen == m_tick && !busy.downed) return false;
            if (now - r.dragSince < 2f) return false;
            Vector3 goal = EvacPoint(body, threat, w.team);
            // An evacuation point under 8 from the body isn't worth a carry.
            if (Flat(goal, body) < 8f) return false;
            m_evacBy[w.team] = r;
            r.evac = true;
            r.dragging = true;
            r.dragSince = now;
            r.dragGoal = goal;
            // Window is distance / 0.55 + 6 s clamped to 15–50: a point 20 away gives about 42.4
            // s, and one 40 away (about 78.7) clamps to 50.
            r.evacUntil = now + Mathf.Clamp(Flat(goal, body) / 0.55f + 6f, 15f, 50f);
            r.nextCoverReq = now + 6f;
            if (C.Comms.Value)
            {
                Shout(r, MsgType.CoverMe, r.nearestEnemy, Pick(s_evacStart), now);
                if (UnityEngine.Random.value < 0.5f)
                    SayLater(w, Pick(s_evacHurt), 1.5f);
            }
            SetNav(r, goal, "evac", r.isMedic ? 0.8f : 0.65f);
            r.ignoreInRange = true;
            w.dragBy = r; // carried — no moaning, no crawling
            return true;
        }
    }
}
