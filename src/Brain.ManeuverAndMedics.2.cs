/*
 * Runs two squad behaviours for a two-team battle, where the enemy team is always index 1 - t: a
 * coordinated flanking maneuver and the handling of wounded fighters and medics. ManeuverUpdate
 * picks feint (sqGroup 1) and strike (sqGroup 2) members and stores the attack axis, enemy
 * centroid and spread on TeamState; ManeuverDecide then steers each member toward spots from
 * StageFor, and StrikeDetect can let the enemy notice the flankers and trigger the strike early.
 * TeamState.man moves from None to Move to Strike, and EndManeuver returns it to None, releases
 * the groups and sets a cooldown. MedicTick first runs CheckWounds and AssignMedics, then decides
 * for each downed fighter whether he bleeds out, calls for help, bandages himself or gets a
 * rescuer; MedicSeek and MedicPatchUp send medics to downed or hurt allies.
 */
using HarmonyLib;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // ----- coordinated maneuver (feint + strike) -----

        private void ManeuverUpdate(int t, TeamState tm, TeamState en, float dFront, float now, float dt)
        {
            var my = m_team[t];
            // With maneuvers switched off, fewer than 3 men, or no enemies left, a running
            // maneuver is dropped with only a 5s cooldown.
            if (!C.Maneuvers.Value || tm.count < 3 || en.count == 0)
            {
                if (tm.man != ManPhase.None) EndManeuver(t, tm, now, 5f);
                return;
            }
            // enemy centroid / spread (cached for fresh stage spots between decision ticks)
            Vector3 ec = Vector3.zero;
            int ecount = 0;
            // The centroid includes every enemy agent in the list, active or not; the Mathf.Max
            // below keeps an empty list from dividing by zero.
            foreach (var e in m_team[1 - t]) { ec += e.pos; ecount++; }
            ec /= Mathf.Max(1, ecount);
            float es = 0f;
            // Spread is the farthest flat distance from the centroid, clamped to 3..20m, so
            // StageFor's sideways offset of spread + 9 always falls between 12 and 29m.
            foreach (var e in m_team[1 - t]) es = Mathf.Max(es, Flat(e.pos, ec));
            es = Mathf.Clamp(es, 3f, 20f);
            // Written on every call, even during Move, so StageFor and ManeuverDecide follow an
            // enemy that is moving.
            tm.manEnemy = ec;
            tm.manSpread = es;

            if (tm.man == ManPhase.None)
            {
                // Planning is tried at most once every 3s; EndManeuver pushes nextManCheck further
                // ahead to act as a cooldown.
                if (now < tm.nextManCheck) return;
                tm.nextManCheck = now + 3f;
                if (tm.phase != OrgPhase.Advance && tm.phase != OrgPhase.Hold) return;
                if (tm.hedgehog) return;
                // A new maneuver needs at least 8 men, at least 2 enemies, and a strength ratio of
                // at least 0.8.
                if (tm.count < 8 || en.count < 2 || tm.ratio < 0.8f) return;
                // only at a middle distance and in a wide enough street
                if (dFront < 16f || dFront > 90f || tm.streetWidth < 9f) return;

                m_manCand.Clear();
                foreach (var s in my)
                {
                    // Candidates must be free: not medics, not rescuing, not already in a group,
                    // not under a player order, and more than 12m from the nearest enemy.
                    if (!s.active || s.downed || s.isMedic || s.rescueTarget != null) continue;
                    if (s.role != Role.Rifle && s.role != Role.Cavalry) continue;
                    if (s.nearestEnemyDist <= 12f || s.sqGroup != 0 || s.pOrder != PlayerOrder.None) continue;
                    m_manCand.Add(s);
                }
                // Fewer than 5 free riflemen or cavalry leaves too few to split into two groups.
                if (m_manCand.Count < 5) return;
                // axis from our anchor toward the enemy centroid
                Vector3 axis = ec - tm.anchor;
                axis.y = 0f;
                // If the anchor sits almost on the enemy centroid the axis has no direction, so no
                // maneuver is planned.
                if (axis.sqrMagnitude < 1f) return;
                axis.Normalize();
                // Cross(up, axis) is the horizontal perpendicular to the right of the axis, so
                // side +1 means right of the line toward the enemy.
                Vector3 lat = Vector3.Cross(Vector3.up, axis);
                tm.manFront = axis;
                // feint side: the side with a wall next to the anchor; coin flip when neither
                // or both sides are walled
                int side = Random.value < 0.5f ? 1 : -1;
                if (m_mask != 0)
                {
                    // Both rays reach es + 10m. The side is forced only when exactly one of them
                    // hits something; otherwise the coin flip above stands.
                    bool pl = Physics.Raycast(tm.anchor, lat, es + 10f, m_mask);
                    bool mr = Physics.Raycast(tm.anchor, -lat, es + 10f, m_mask);
                    if (pl && !mr) side = 1;
                    else if (mr && !pl) side = -1;
                }
                tm.feintSide = side;
                // Sorting by lateral offset times side puts the men farthest toward the feint side
                // at the end of the list. Feints are taken from the end and strikers from the
                // start, so the strikers are the men already on the opposite side.
                m_manCand.Sort((x, y) => (Vector3.Dot(x.pos - tm.anchor, lat) * side).CompareTo(Vector3.Dot(y.pos - tm.anchor, lat) * side));
                int n = m_manCand.Count;
                // Example with n = 10: nF = RoundToInt(2.5) = 2 (Unity rounds halves to even) and
                // nS = RoundToInt(4.5) = 4, giving 6 <= 9. With n = 5 the Max(3, ...) below keeps
                // nS at 3, so all five candidates are used.
                int nF = Mathf.Clamp(Mathf.RoundToInt(n * 0.25f), 2, 5);
                int nS = Mathf.Clamp(Mathf.RoundToInt(n * 0.45f), 3, 12);
                if (nF + nS > n - 1) nS = Mathf.Max(3, n - 1 - nF); // keep at least one candidate out of both groups
                if (nF + nS > n) return;
                // pincer when ahead by 50%+: symmetric halves instead of a long thin feint line
                tm.pincer = tm.ratio >= 1.5f && n >= 7;
                if (tm.pincer)
                {
                    nF = Mathf.Clamp(Mathf.RoundToInt(n * 0.4f), 3, 10);
                    nS = nF;
                    if (nF + nS > n) { nF = n / 2; nS = n - nF; }
                }
                var leader = m_manCand[n - 1]; // courage-ranked: the bravest feint leads
                for (int i = 0; i < nF; i++)
                {
                    var s = m_manCand[n - 1 - i];
                    s.sqGroup = 1;
                    // The loop scans every feint member, so the leader ends up as the one with the
                    // highest courage.
                    if (leader == null || s.courage > leader.courage) leader = s;
                }
                int assigned = 0;
                foreach (var s in m_manCand) // cavalry first, then anyone left
                    if (assigned < nS && s.sqGroup == 0 && s.role == Role.Cavalry) { s.sqGroup = 2; assigned++; }
                // The second pass fills the remaining strike slots from the start of the sorted
                // list, the men farthest from the feint side.
                foreach (var s in m_manCand)
                    if (assigned < nS && s.sqGroup == 0) { s.sqGroup = 2; assigned++; }
                Agent boss = null; // the most disciplined striker leads the sneak
                // Boss is chosen across the whole team among sqGroup 2 members, so it is always
                // one of the strikers just assigned.
                foreach (var s in my) if (s.sqGroup == 2 && (boss == null || s.discipline > boss.discipline)) boss = s;
                tm.man = ManPhase.Move;
                tm.manSince = now;
                tm.feintEngagedAt = -1f;
                tm.strikeSpotted = false;
                tm.strikeNotice = 0f;
                tm.feintN = nF;
                // strikeN stores how many were actually assigned, which can be below nS when the
                // candidates run out; StrikeDetect uses it to size the enemy response.
                tm.strikeN = assigned;
                tm.nextTaunt = now + 3f;
                tm.maneuver = false;
                string sideName = side > 0 ? Loc.T("справа") : Loc.T("слева");
                string otherSide = side > 0 ? Loc.T("слева") : Loc.T("справа");
                tm.nextOrder = 0f;
                if (tm.pincer) // symmetric encirclement instead of "feint up front, strike from behind"
                {
                    Order(tm, MainLeader(tm) ?? leader, Pick(s_pincerOrder), now);
                    if (C.Comms.Value)
                    {
                        // In pincer mode the feint leader's line swaps its wing word to match the
                        // feint side, and the boss names the opposite wing.
                        if (leader != null) SayLater(leader, Loc.T("Левое крыло - пошли!").Replace(Loc.T("Левое"), side > 0 ? Loc.T("Правое") : Loc.T("Левое")), 1.2f);
                        if (boss != null) SayLater(boss, (side > 0 ? Loc.T("Левое") : Loc.T("Правое")) + Loc.T(" крыло - за мной!"), 2f);
                    }
                    return;
                }
                // The classic order names the feint side and sends the strike group around the
                // other side.
                Order(tm, MainLeader(tm) ?? leader, Loc.T("Отвлекающий - ") + sideName + Loc.T("! Ударная - в обход ") + otherSide + Loc.T("! Остальные - в лоб!"), now);
                if (C.Comms.Value)
                {
                    if (leader != null) SayLater(leader, Pick(s_feintGo), 1.2f);
                    if (boss != null) SayLater(boss, Pick(s_strikeGo), 2f);
                }
                return;
            }

            // count who has reached their stage spot (strike stage = opposite the feint)
            int nFeint = 0, nStrike = 0, atF = 0, atS = 0;
            // featInt and striker end up as the last standing member of each group in team order;
            // they are only used as speakers.
            Agent featInt = null, striker = null;
            foreach (var s in my)
            {
                if (s.downed) continue;
                if (s.sqGroup == 1)
                {
                    nFeint++; featInt = s;
                    // In a pincer the feint is also a sneaking wing and counts arrivals at its own
                    // stage spot. Otherwise the feint only records the first moment any member
                    // gets within 4m of an enemy.
                    if (tm.pincer)
                    {
                        if (Flat(s.pos, StageFor(tm, tm.feintSide)) < 5f || s.nearestEnemyDist < 6f) atF++;
                    }
                    else if (s.nearestEnemyDist < 4f && tm.feintEngagedAt < 0f) tm.feintEngagedAt = now;
                }
                else if (s.sqGroup == 2)
                {
                    nStrike++; striker = s;
                    // A striker counts as arrived within 5m of the strike stage, or once he is
                    // already within 6m of an enemy.
                    if (Flat(s.pos, StrikeStage(tm)) < 5f || s.nearestEnemyDist < 6f) atS++;
                }
            }
            if (tm.man == ManPhase.Move)
            {
                // The maneuver is aborted if fewer than 2 strikers are still standing or the fight
                // has already turned into a brawl.
                if (nStrike < 2 || tm.phase == OrgPhase.Brawl)
                {
                    EndManeuver(t, tm, now, 20f);
                    return;
                }
                if (C.Comms.Value && !tm.pincer && featInt != null && now >= tm.nextTaunt && featInt.nearestEnemyDist < 25f)
                {
                    Say(featInt, Pick(s_feintTaunt));
                    tm.nextTaunt = now + 3.5f + Random.value * 2f;
                }
                // Example: with 4 strikers, CeilToInt(2.4) = 3 must have arrived. strikeReadySaid
                // makes the waiting line play once per maneuver until EndManeuver clears it.
                if (!tm.strikeReadySaid && atS >= Mathf.CeilToInt(nStrike * 0.6f))
                {
                    tm.strikeReadySaid = true;
                    if (C.Comms.Value && striker != null) Say(striker, Pick(s_strikeWait));
                }
                bool ready = atS >= Mathf.CeilToInt(nStrike * 0.6f);
                // The feint counts as engaged only after contact has lasted 2.5s; fight requires
                // the team to have been in Charge for over 2s.
                bool feintEngaged = tm.feintEngagedAt >= 0f && now - tm.feintEngagedAt > 2.5f;
                bool fight = tm.phase == OrgPhase.Charge && now - tm.phaseSince > 2f;
                // the enemy may notice the sneaking group; once spotted there's no point waiting
                StrikeDetect(t, tm, now, dt);
                // A detection has to be 0.8s old before it sets off the strike.
                bool spotted = tm.strikeSpotted && now - tm.spottedAt > 0.8f;
                bool go;
                if (tm.pincer)
                {
                    // close the ring once both wings are in place, on contact, or on timeout
                    bool feintIn = ready && (nFeint == 0 || atF >= Mathf.CeilToInt(nFeint * 0.6f));
                    // The pincer closes when spotted, when both wings are in place and at least 4s
                    // have passed, when a charge meets ready strikers, or after 28s. With no feint
                    // members left the feint wing counts as in place.
                    go = spotted || (feintIn && now - tm.manSince > 4f) || (fight && ready) || now - tm.manSince > 28f;
                }
                else
                {
                    // The classic strike needs ready strikers plus an engaged feint, a charge, no
                    // feint left, or 18s elapsed. Being spotted or a 30s limit fires it
                    // regardless.
                    go = spotted || (ready && (feintEngaged || fight || nFeint == 0 || now - tm.manSince > 18f)) || now - tm.manSince > 30f;
                }
                if (go)
                {
                    tm.man = ManPhase.Strike;
                    tm.manSince = now;
                    // Every sneaking member gets a 6s charge window when the strike starts.
                    foreach (var s in my) if (Sneaking(s, tm)) s.chargeUntil = now + 6f;
                    // The strike shout is skipped when the group was spotted, since StrikeDetect
                    // has already had both sides shout.
                    if (C.Comms.Value && striker != null && !tm.strikeSpotted) { Say(striker, tm.pincer ? Pick(s_pincerClose) : Pick(s_strikeHit)); striker.nextShout = now + 3f; }
                    tm.nextOrder = 0f;
                    Order(tm, MainLeader(tm), tm.pincer ? Loc.T("Захлопываем! Все разом!") : Loc.T("Ударная пошла! Все - давим!"), now);
                    // A charge is started only from Advance or Hold, so an ongoing charge or brawl
                    // is not restarted.
                    if (tm.phase == OrgPhase.Advance || tm.phase == OrgPhase.Hold) StartCharge(t, tm, now);
                }
            }
            else if (tm.man == ManPhase.Strike && now - tm.manSince > 10f)
            {
                // The Strike phase lasts 10s and then ends with a 25s cooldown before the next
                // plan.
                EndManeuver(t, tm, now, 25f);
            }
        }

        /// <summary>
        /// Lets the enemy notice the sneaking group, by sight or by ear. Once noticed, the
        /// watcher calls it out, enemy shooters focus the spotted man and a few fighters turn
        /// to meet the flankers.
        /// </summary>
        private void StrikeDetect(int t, TeamState tm, float now, float dt)
        {
            // Detection runs only during Move, and it latches: once strikeSpotted is set it stays
            // set until EndManeuver.
            if (tm.man != ManPhase.Move || tm.strikeSpotted) return;
            int et = 1 - t;
            Agent watcher = null;
            Agent seenUnit = null;
            bool saw = false;
            foreach (var s in m_team[t])
            {
                if (!Sneaking(s, tm) || s.downed) continue;
                bool waiting = s.mode == "strike-wait";
                // Hearing radius is 18m for cavalry and 9m for others, scaled by 0.45 while
                // waiting at the stage. A waiting rifleman, for example, is heard only within
                // 4.05m.
                float hear = (s.role == Role.Cavalry ? 18f : 9f) * (waiting ? 0.45f : 1f);
                foreach (var e in m_team[et])
                {
                    if (!e.active || e.downed) continue;
                    float d = Flat(e.pos, s.pos);
                    if (d > C.SightRadius.Value) continue;
                    Vector3 to = s.pos - e.pos;
                    to.y = 0f;
                    // Beyond 10m the sneaker must be within about 69.5 degrees of the enemy's
                    // facing (dot > 0.35); inside 10m within about 95.7 degrees (dot > -0.1). A
                    // zero distance counts as in view.
                    bool inView = (d > 0.01f ? Vector3.Dot(e.fwd, to / d) : 1f) > (d < 10f ? -0.1f : 0.35f);
                    bool inEar = d < hear;
                    if (!inView && !inEar) continue;
                    // A sighting needs view plus line of sight and ends the search at once. A
                    // hearing needs line of sight or being inside 60% of the hearing radius; it is
                    // recorded, but the search continues for a sighting.
                    bool los = HasLos(e.pos, s.pos);
                    if (inView && los)
                    {
                        watcher = e;
                        seenUnit = s;
                        saw = true;
                        break;
                    }
                    if (inEar && (los || d < hear * 0.6f))
                    {
                        watcher = e;
                        seenUnit = s;
                    }
                }
                if (saw) break;
            }
            if (watcher == null)
            {
                // With nobody noticed this tick, the notice meter drains at 0.5 per second down to
                // zero.
                tm.strikeNotice = Mathf.Max(0f, tm.strikeNotice - dt * 0.5f);
                return;
            }
            // The meter fills at 1.6/s when seen and 0.9/s when heard. From zero, a sneaker is
            // spotted after about 0.63s in sight or about 1.1s of being heard.
            tm.strikeNotice += dt * (saw ? 1.6f : 0.9f);
            if (tm.strikeNotice < 1f) return;
            tm.strikeSpotted = true;
            tm.spottedAt = now;
            TeamState enemy = m_teams[et];
            foreach (var s in m_team[t])
                if (Sneaking(s, tm)) m_flankCalled[et][s] = now + 15f;
            if (C.Comms.Value)
            {
                // The bearing is measured against the enemy's facing when their anchor is
                // initialised, and against their front otherwise.
                Vector3 facing = enemy.anchorInit ? enemy.facing : enemy.front;
                Vector3 rel = seenUnit.pos - enemy.center;
                rel.y = 0f;
                // A positive signed angle about up lies to the right of the facing; more than 130
                // degrees either way is reported as an attack from behind.
                float ang = Vector3.SignedAngle(facing, rel, Vector3.up);
                string sideName = ang > 0f ? Loc.T("справа") : Loc.T("слева");
                string line = Mathf.Abs(ang) > 130f
                    ? Loc.T("Заходят в тыл! ") + Meters(Flat(watcher.pos, seenUnit.pos)) + "!"
                    : saw
                        ? Loc.T("Обходят ") + sideName + Loc.T("! Группа, ") + Meters(Flat(watcher.pos, seenUnit.pos)) + "!"
                        : Loc.T("Слышу шаги ") + sideName + Loc.T("! Нас обходят!");
                Say(watcher, line);
                watcher.nextShout = now + 3f;
            }
            // Responders are sized from the recorded group counts, not from survivors, with a
            // minimum of 2.
            int want = Mathf.Max(2, tm.strikeN + (tm.pincer ? tm.feintN : 0));
            int sent = 0;
            s_tmpAgents.Clear();
            foreach (var e in m_team[et])
                if (e.active && !e.downed && e.rescueTarget == null && Flat(e.pos, seenUnit.pos) < 35f) s_tmpAgents.Add(e);
            // Enemies within 35m are handled nearest first. Ranged ones inside 1.2x their attack
            // range focus the spotted man for 5s and do not count toward want.
            s_tmpAgents.Sort((x, y) => Flat(x.pos, seenUnit.pos).CompareTo(Flat(y.pos, seenUnit.pos)));
            foreach (var e in s_tmpAgents)
            {
                if (e.ranged)
                {
                    if (Flat(e.pos, seenUnit.pos) < e.attackRange * 1.2f)
                    {
                        e.focusTarget = seenUnit;
                        e.focusUntil = now + 5f;
                        e.nextRetarget = 0f;
                    }
                    continue;
                }
                if (sent >= want) continue;
                if (e.data.inRange && e.target != null && Flat(e.target.pos, e.pos) < 4f) continue; // busy in melee
                // Each melee responder turns toward whichever sneaker is nearest to him, starting
                // from the spotted one.
                Agent nearest = seenUnit;
                float best = Flat(e.pos, seenUnit.pos);
                foreach (var s in m_team[t])
                {
                    if (!Sneaking(s, tm) || s.downed) continue;
                    float d = Flat(e.pos, s.pos);
                    if (d < best)
                    {
                        best = d;
                        nearest = s;
                    }
                }
                e.helpTarget = nearest;
                e.helpUntil = now + 8f;
                e.nextRetarget = 0f;
                e.turnUntil = now + 6f;
                // sent++ == 1 holds only for the second melee fighter sent, so at most one
                // acknowledgement is spoken, with a 60% chance.
                if (sent++ == 1 && C.Comms.Value && Random.value < 0.6f) SayLater(e, Pick(s_turnAck), 0.7f);
            }
            if (C.Comms.Value)
            {
                // The first standing sneaker in team order reacts to being spotted, delayed after
                // the enemy's shout.
                foreach (var s in m_team[t])
                {
                    if (Sneaking(s, tm) && !s.downed)
                    {
                        SayLater(s, Pick(s_spottedUs), 0.9f);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the phase and the detection state, sets the cooldown, and releases both groups.
        /// pincer and the stored geometry are left as they are because the next plan overwrites
        /// them.
        /// </summary>
        private void EndManeuver(int t, TeamState tm, float now, float cooldown)
        {
            tm.man = ManPhase.None;
            tm.strikeSpotted = false;
            tm.strikeNotice = 0f;
            tm.strikeReadySaid = false;
            tm.nextManCheck = now + cooldown;
            foreach (var s in m_team[t])
                if (s.sqGroup == 1 || s.sqGroup == 2) s.sqGroup = 0;
        }

        /// <summary>
        /// The strike stage mirrors the feint side, so strikers stage on the opposite side of the
        /// enemy.
        /// </summary>
        private static Vector3 StrikeStage(TeamState tm)
        {
            return StageFor(tm, -tm.feintSide);
        }

        // spot beside the enemy on the given side, slightly past their front line
        private static Vector3 StageFor(TeamState tm, int side)
        {
            Vector3 lat = Vector3.Cross(Vector3.up, tm.manFront);
            // Example: spread 10 gives a spot 19m sideways from the enemy centroid and 3m back
            // along the axis toward our anchor.
            return tm.manEnemy + lat * side * (tm.manSpread + 9f) - tm.manFront * 3f;
        }

        private static bool Sneaking(Agent s, TeamState tm)
        {
            // Strikers always sneak; feint members sneak only in a pincer, where they act as the
            // second wing.
            return s.sqGroup == 2 || (tm.pincer && s.sqGroup == 1);
        }

        /// <summary>
        /// Movement for a member of a maneuver group: the feint walks up to the enemy's side,
        /// the sneaking groups swing wide around and wait at their stage spot.
        /// </summary>
        private bool ManeuverDecide(Agent a, TeamState tm, float now)
        {
            // Returns true when it has set this agent's movement for the tick, and false to leave
            // the agent to the normal AI.
            if (a.sqGroup == 0) return false;
            if (tm.man == ManPhase.None)
            {
                // A member still grouped after the maneuver ended is released here.
                a.sqGroup = 0;
                return false;
            }
            if (tm.man == ManPhase.Strike || tm.phase == OrgPhase.Brawl || !C.Maneuvers.Value) return false;
            // Close threats take precedence over the maneuver: melee attackers, or an enemy within
            // 7m for feints and 5m for sneakers.
            if (a.meleeAttackersClose > 0 || a.nearestEnemyDist < (a.sqGroup == 1 ? 7f : 5f)) return false;
            Vector3 front = tm.manFront;
            Vector3 lat = Vector3.Cross(Vector3.up, front);
            if (a.sqGroup == 1 && !tm.pincer)
            {
                // The classic feint heads to a spot 0.7 * spread + 2 sideways of the centroid, 9m
                // for spread 10. That is much closer than the stage, so it draws attention.
                Vector3 spot = tm.manEnemy + lat * tm.feintSide * (tm.manSpread * 0.7f + 2f);
                SetNav(a, Snap(spot), "feint", 1f);
                a.ignoreInRange = true;
                return true;
            }
            int side = a.sqGroup == 1 ? tm.feintSide : -tm.feintSide;
            Vector3 stage = StageFor(tm, side);
            // Offset is how far the agent already is to its own side. Below spread + 5 (15m for
            // spread 10) it first goes to a detour point spread + 14 out and spread + 10 back (24m
            // and 20m), so it swings around rather than cutting across.
            float offset = Vector3.Dot(a.pos - tm.manEnemy, lat * side);
            Vector3 goal = stage;
            if (offset < tm.manSpread + 5f) // not wide enough yet: swing out and back first
                goal = tm.manEnemy + lat * side * (tm.manSpread + 14f) - front * (tm.manSpread + 10f);
            // Within 3.5m of the stage the agent stops and faces the centroid. The "strike-wait"
            // mode is what StrikeDetect reads to shrink the hearing radius.
            if (Flat(a.pos, stage) < 3.5f)
            {
                Vector3 face = tm.manEnemy - a.pos;
                face.y = 0f;
                SetSteer(a, face.sqrMagnitude > 0.01f ? face.normalized : front, 1f, "strike-wait");
                a.absSpeed = 0f;
                a.ignoreInRange = true;
                return true;
            }
            SetNav(a, Snap(goal), "strike-move", 1f);
            a.ignoreInRange = true;
            return true;
        }

        /// <summary>
        /// Returns a Harmony field accessor, or null if the lookup throws for any reason, so
        /// callers must check for null.
        /// </summary>
        private static AccessTools.FieldRef<T, F> SafeRef<T, F>(string name) where T : class
        {
            try
            {
                return AccessTools.FieldRefAccess<T, F>(name);
            }
            catch
            {
                return null;
            }
        }

        // ----- wounds & combat medics -----

        /// <summary>
        /// Sends a fighter down once per wound when his health drops under the wound threshold.
        /// A badly hurt fighter only goes down with an ally nearby; riders and very tough units
        /// never go down. A nearby ally with sight of him calls it out.
        /// </summary>
        private void CheckWounds(float now)
        {
            foreach (var w in m_agents)
            {
                if (w.downed || !w.active) continue;
                // Hysteresis: a fighter who was already down becomes eligible again only after
                // healing above the threshold plus 0.05. With a threshold of 0.3 that means above
                // 0.35.
                if (w.downedOnce && w.hp01 > C.WoundThreshold.Value + 0.05f) w.downedOnce = false; // healed: rearm
                // Fighters at zero health are skipped, as are those above the threshold or whose
                // latch is still set.
                if (w.downedOnce || w.hp01 <= 0f || w.hp01 > C.WoundThreshold.Value) continue;
                // The latch is set before the exclusions and the chance roll, so a fighter who
                // stays up is not rolled again for this wound.
                w.downedOnce = true;
                if (w.healCount >= C.MaxHeals.Value || w.unit == null || w.unit.holdingHandler == null || w.isRider || w.data.maxHealth > 2500f) continue; // riders and very tough units don't go down
                bool allyNear = false;
                foreach (var a in m_team[w.team])
                    if (a != w && a.active && !a.downed && Flat(a.pos, w.pos) < C.RescueRadius.Value) { allyNear = true; break; }
                // A critically hurt fighter goes down only if an ally is inside the rescue radius;
                // alone, he stays on his feet.
                if (w.hp01 < C.HelpThreshold.Value && !allyNear) continue;
                if (Random.value > C.DownChance.Value) continue;
                w.downed = true;
                w.downedAt = now;
                w.safeSince = now;
                w.nextMoan = now + 4f;
                w.rescuer = null;
                w.dragBy = null;
                w.data.fallTime = 2f; // puts the unit into its fallen pose
                if (C.Comms.Value)
                {
                    Say(w, Pick(s_downed));
                    Agent spotter = null; // one nearby ally calls it out
                    float best = 20f;
                    foreach (var a in m_team[w.team])
                    {
                        if (a == w || !a.active || a.downed) continue;
                        float d = Flat(a.pos, w.pos);
                        // The spotter is the nearest ally between 2 and 20m away who has line of
                        // sight to the wounded man.
                        if (d < best && d > 2f && HasLos(a.pos, w.pos)) { best = d; spotter = a; }
                    }
                    if (spotter != null && now >= spotter.nextShout) { SayLater(spotter, Loc.T("Раненый, ") + Clock(spotter, w.pos) + "!", 0.9f); spotter.nextShout = now + 2.5f; }
                }
            }
        }

        /// <summary>
        /// Wound + medic pass. A badly hurt downed man bleeds out unless a medic or a comrade
        /// reaches him; a lightly hurt one bandages himself once he has been out of danger
        /// long enough. Downed men call for a medic, and a rescuer is picked by distance,
        /// loyalty and courage.
        /// </summary>
        private void MedicTick(float now)
        {
            // Wounds and medic drafting run first, so fighters who fall this tick and newly
            // drafted medics take part in the pass below.
            CheckWounds(now);
            AssignMedics();
            if (m_downed.Count == 0) return;
            foreach (var w in m_downed)
            {
                if (!w.downed) continue;
                bool critical = w.hp01 < C.HelpThreshold.Value;
                // Only critical wounds bleed out, once BleedOutTime has passed since going down.
                if (critical && now - w.downedAt > C.BleedOutTime.Value)
                {
                    BleedOut(w);
                    continue;
                }
                Agent r = w.rescuer;
                // A rescuer is dropped if he was not seen this tick, is down himself, or now has a
                // different rescue target.
                if (r != null && (r.seen != m_tick || r.downed || r.rescueTarget != w))
                {
                    r = null;
                    w.rescuer = null;
                }
                if (!critical && r != null && !r.isMedic && !Buddy(r, w)) // light wound: only medics and buddies come
                {
                    r.rescueTarget = null;
                    r.dragging = false;
                    r = null;
                    w.rescuer = null;
                }
                // The body position follows the ragdoll rig when there is one, because a fallen
                // body can lie away from the agent's position.
                Vector3 body = w.data.mainRig != null ? w.data.mainRig.position : w.pos;
                bool underFire = false;
                Agent shooter = null;
                foreach (var e in m_team[1 - w.team])
                {
                    if (!e.ranged || Flat(e.pos, body) > e.attackRange * 1.2f) continue;
                    // The line runs from shooter chest height (1.2m) to body height (0.4m); if it
                    // is blocked, that shooter is ignored. With no mask, any ranged enemy in range
                    // counts.
                    if (m_mask != 0 && Physics.Linecast(e.pos + Vector3.up * 1.2f, body + Vector3.up * 0.4f, m_mask)) continue;
                    underFire = true;
                    shooter = e;
                    break;
                }
                PlanCrawl(w, body, underFire, shooter, now);
                if (w.dragBy != null && w.dragBy.playerDrag == w) continue; // the player carries him
                // Calls start 0.8s after going down: a medic call when nobody is coming, or
                // guidance when the rescuer is more than 6m away.
                if (C.Comms.Value && now >= w.nextMedicCall && now - w.downedAt > 0.8f)
                {
                    if (w.rescuer == null)
                    {
                        Shout(w, MsgType.Medic, null, Pick(s_medicCall), now, null, 0, true);
                        w.nextMedicCall = now + 4.5f + Random.value * 2f;
                        w.nextMoan = Mathf.Max(w.nextMoan, now + 2.5f);
                    }
                    else if (Flat(w.rescuer.pos, body) > 6f)
                    {
                        Say(w, Pick(s_guideMedic));
                        w.nextMedicCall = now + 5f + Random.value * 2f;
                        w.nextMoan = Mathf.Max(w.nextMoan, now + 2.5f);
                    }
                }
                // A buddy is sought from 0.4s and a medic from 0.6s, each only while there is
                // still no rescuer.
                if (w.rescuer == null && now - w.downedAt > 0.4f) BuddySeek(w, now);
                if (w.rescuer == null && now - w.downedAt > 0.6f) MedicSeek(w, body, now);
                // A medic or buddy on the way always covers a critical wound; a light wound waits
                // for him only during its first 40s.
                bool helped = w.rescuer != null && (w.rescuer.isMedic || Buddy(w.rescuer, w)) && (critical || now - w.downedAt < 40f);
                if (helped) continue;
                if (!critical)
                {
                    bool enemyClose = false;
                    foreach (var e in m_team[1 - w.team])
                        if (Flat(e.pos, body) < 8f) { enemyClose = true; break; }
                    // safeSince is pushed forward whenever there is danger or the man is crawling.
                    // Self-aid needs SelfAidTime of calm, or happens anyway once 30s have passed.
                    if (underFire || enemyClose || w.crawling) w.safeSince = now;
                    if (now - w.safeSince > C.SelfAidTime.Value || now - w.downedAt > 30f)
                    {
                        Revive(w, true);
                        if (C.Comms.Value) Say(w, Pick(s_selfAid));
                    }
                    else if (C.Comms.Value && now >= w.nextMoan)
                    {
                        Say(w, w.crawling ? Pick(s_crawlSelf) : Pick(s_bandage));
                        w.nextMoan = now + 5f + Random.value * 3f;
                    }
                    continue;
                }
                if (r == null && C.Comms.Value && now >= w.nextMoan)
                {
                    Say(w, C.SadTalk.Value && Random.value < 0.35f ? Pick(s_sadDowned) : w.crawling ? Pick(s_crawl) : Pick(s_downed));
                    w.nextMoan = now + 5f + Random.value * 3f;
                }
                // Ordinary comrades are sent only to critical cases that have been down at least
                // 1.5s and have no rescuer.
                if (r != null || now - w.downedAt < 1.5f) continue;
                int busy = 0;
                foreach (var a in m_team[w.team])
                    if (a.rescueTarget != null) busy++;
                // Active rescues across the team are capped at 2 while the team is in contact and
                // 3 otherwise.
                if (busy >= (m_teams[w.team].contact ? 2 : 3)) continue;
                Agent pick = null;
                float bestScore = float.MaxValue;
                foreach (var a in m_team[w.team])
                {
                    if (!a.active || a.downed || a.rescueTarget != null || now < a.rescueCooldown || a.meleeAttackersClose > 0 ||
                        a.nearestEnemyDist < 8f || a.hp01 < 0.35f || a.role == Role.Cavalry || a.isRider) continue;
                    float busyPenalty = 0f;
                    if (a.data.inRange && a.data.CanSeeTarget) busyPenalty += 6f;
                    if (a.rangedThreat > 0) busyPenalty += 4f;
                    float d = Flat(a.pos, w.pos);
                    if (d > C.RescueRadius.Value) continue;
                    // Beyond 5m a rescuer must have line of sight to the body; under fire he also
                    // needs a courage of at least 0.55.
                    if (d > 5f && !HasLos(a.pos, body)) continue;
                    if (underFire && a.courage < 0.55f) continue;
                    // Lowest score wins. Example: d = 12, loyalty 0.5, courage 0.6 gives 12 - 3 -
                    // 1.8 = 7.2; the same man as a medic scores -2.8. Support gets -5, and busy
                    // shooters get +6 or +4.
                    float score = d - a.loyalty * 6f - a.courage * 3f + busyPenalty;
                    if (a.role == Role.Support) score -= 5f;
                    if (a.isMedic) score -= 10f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        pick = a;
                    }
                }
                if (pick == null) continue;
                pick.rescueTarget = w;
                pick.reviveProgress = 0f;
                pick.dragging = false;
                w.rescuer = pick;
                if (C.Comms.Value && now >= pick.nextShout) { Say(pick, Pick(s_goRescue)); pick.nextShout = now + 3f; }
            }
        }

        // a medic that's free: no rescue, not healing the player, not in close fighting
        private static bool MedicFree(Agent l, float now)
        {
            // Requires the nearest enemy to be more than 4m away, which also settles the melee
            // clause whenever it applies.
            return l.isMedic && l.active && !l.downed && l.rescueTarget == null && now >= l.rescueCooldown && l.pOrder != PlayerOrder.HealPlayer &&
                (l.meleeAttackersClose <= 0 || l.nearestEnemyDist >= 3f) && l.nearestEnemyDist > 4f;
        }

        /// <summary>
        /// Sends the nearest free medic within reach to the downed fighter.
        /// </summary>
        private void MedicSeek(Agent w, Vector3 body, float now)
        {
            Agent best = null;
            // The search reaches 2.2x the rescue radius. The strictly nearest free medic wins,
            // with no line-of-sight check and no cap on concurrent rescues.
            float dist = C.RescueRadius.Value * 2.2f;
            foreach (var l in m_team[w.team])
            {
                if (!MedicFree(l, now)) continue;
                float d = Flat(l.pos, body);
                if (d >= dist) continue;
                dist = d;
                best = l;
            }
            if (best == null) return;
            best.rescueTarget = w;
            best.reviveProgress = 0f;
            best.dragging = false;
            w.rescuer = best;
            if (C.Comms.Value && now >= best.nextShout) { Say(best, Pick(s_medicComing)); best.nextShout = now + 3f; }
        }

        // battle-lull field dressing: a hurt standing ally inside 28m gets patched in place
        private bool MedicPatchUp(Agent l, float now, float dt)
        {
            // A medic who is rescuing, under a player order, or not a medic drops any patch
            // target.
            if (!l.isMedic || l.rescueTarget != null || l.pOrder != PlayerOrder.None) { l.healAlly = null; return false; }
            Agent p = l.healAlly;
            // The patch is abandoned if the ally is stale, down, above 85% health or at the heal
            // cap, if an enemy comes within 4m, or after 15s; a new scan waits 2s.
            if (p != null && (p.seen != m_tick || p.downed || !p.active || p.hp01 > 0.85f || p.healCount >= C.MaxHeals.Value || l.nearestEnemyDist < 4f || now > l.healAllyUntil))
            { p = null; l.healAlly = null; l.nextAllyScan = now + 2f; }
            if (p == null)
            {
                // Scans run every 1.5s and only when no enemy is within 6m.
                if (now < l.nextAllyScan || l.nearestEnemyDist < 6f) return false;
                l.nextAllyScan = now + 1.5f;
                float best = 28f;
                foreach (var a in m_team[l.team])
                {
                    if (a == l || !a.active || a.downed || a.hp01 >= 0.55f || a.healCount >= C.MaxHeals.Value || now < a.healedUntil) continue;
                    if (a.api != null && a.api.IsPossessed) continue;
                    // Example: an ally 18m away at 0.1 health scores 10.8 and is chosen over one
                    // 15m away at 0.5 health, which scores 11. Only scores under 28 qualify.
                    float d = Flat(l.pos, a.pos) - (1f - a.hp01) * 8f; // pull the worst-hurt first
                    if (d >= best) continue;
                    best = d;
                    p = a;
                }
                if (p == null) return false;
                l.healAlly = p;
                l.healAllyUntil = now + 15f;
                l.reviveProgress = 0f;
                if (C.Comms.Value && now >= l.nextShout) { Say(l, Pick(s_patchGo)); l.nextShout = now + 3f; }
            }
            if (Flat(l.pos, p.pos) > 1.8f)
            {
                SetNav(l, Snap(p.pos), "to-patch", 1f); // walk to the ally
                l.ignoreInRange = true;
                // Progress resets while walking, so the dressing has to be done in one
                // uninterrupted stop.
                l.reviveProgress = 0f;
                return true; // handled: don't stack movement layers this tick
            }
            Vector3 face = p.pos - l.pos;
            face.y = 0f;
            SetSteer(l, face.sqrMagnitude > 0.001f ? face.normalized : l.fwd, 1f, "patching");
            l.forceStop = true;
            l.absSpeed = 0f;
            l.ignoreInRange = true;
            l.reviveProgress += dt * 1.25f; // ~1.5s to dress
            if (l.reviveProgress >= 1.8f)
            {
                // The patch heals 70% of the normal heal amount and counts toward MaxHeals. The
                // ally is then excluded from scans for 20s, and the medic waits 3s before scanning
                // again.
                p.healCount++;
                Heal(p, C.HealAmount.Value * 0.7f);
                p.healedUntil = now + 20f;
                l.healAlly = null;
                l.reviveProgress = 0f;
                l.nextAllyScan = now + 3f;
                if (C.Comms.Value) { Say(l, Pick(s_patchDone)); SayLater(p, Pick(s_patchThanks), 0.9f); }
            }
            return true;
        }

        /// <summary>
        /// Reconciles each team's medic count with its size: loyal, brave soldiers are drafted
        /// as medics until the team has enough. Ratio: a medic per five men, floor 1; teams under
        /// three men get none. Riders and cavalry are never drafted.
        /// </summary>
        private void AssignMedics()
        {
            if (!C.Medics.Value) return;
            for (int t = 0; t < 2; t++)
            {
                int medics = 0, count = 0;
                foreach (var a in m_team[t]) { count++; if (a.isMedic) medics++; }
                // Example: 12 agents give RoundToInt(2.4) = 2 medics, 3 agents give 1 (floor of
                // 1), and 2 give none. The count includes downed and inactive agents. This pass
                // only adds medics.
                int want = count < 3 ? 0 : Mathf.Max(1, Mathf.RoundToInt(count / 5f));
                while (medics < want)
                {
                    Agent pick = null;
                    float bestScore = float.MinValue;
                    foreach (var a in m_team[t])
                    {
                        if (a.isMedic || !a.active || a.downed || a.isRider || a.role == Role.Cavalry) continue;
                        // Score: loyalty plus half of courage, +3 for Support and -0.5 for Shield;
                        // the highest score is drafted.
                        float s = a.loyalty + a.courage * 0.5f + (a.role == Role.Support ? 3f : 0f) - (a.role == Role.Shield ? 0.5f : 0f);
                        if (s > bestScore) { bestScore = s; pick = a; }
                    }
                    // With no eligible soldier left the loop stops, even if the team is still
                    // below the wanted number.
                    if (pick == null) break;
                    pick.isMedic = true;
                    medics++;
                    if (C.Comms.Value && Random.value < 0.6f) SayLater(pick, Pick(s_iAmMedic), 1f + Random.value * 2f);
                }
            }
        }
    }
}
