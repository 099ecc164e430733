/*
 * Drives two cover behaviours for squad agents. A ranged agent picks a spot behind a wall relative
 * to the nearest known threat, then alternates between hiding, waiting and stepping out to a side
 * peek point, or holds a corner ambush while a teammate watches from a nearby lookout and calls
 * out enemies. WallCover handles one agent per call: it uses ThreatAgent and ThreatPoint to fix
 * the danger direction, FindWallCover and FindPeek to score points, and GoTo to move. Agents share
 * state through Agent fields such as coverSpot, ambushPartner and scoutFor, and through the static
 * s_lastCross flag, which FindWallCover sets and WallCover reads straight after. FixedUpdate runs
 * the physics-step helpers and pushes leaning agents sideways; CoverMeCheck and ExposedTo make a
 * runner wait briefly for covering fire.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TacticalSquads
{
    partial class Brain : MonoBehaviour
    {
        // ───────────────── Отмена угловой засады ────────────────────────
        //
        // Засадник отпускает напарника: снимает с него разведку
        // и приказ держать позицию.

        void EndCornerAmbush(Agent a)
        {
            // Clearing cornerPlan keeps WallCover from restarting a planned ambush at the same
            // spot, because the plan is only re-rolled when the cover spot moves more than 0.5 m.
            a.cornerAmbushSince = -1f;
            a.cornerPlan = false;
            Agent partner = a.ambushPartner;
            if (partner != null)
            {
                // The partner's scout and hold orders are cleared only if they still point at this
                // agent, so a partner already given orders by someone else keeps them.
                if (partner.scoutFor == a) { partner.scoutFor = null; partner.hasScoutSpot = false; }
                if (partner.holdBy == a) { partner.holdOrderUntil = 0f; partner.holdBy = null; }
            }
            a.ambushPartner = null;
        }

        // ───────────────── Угловая засада: напарник-разведчик ─────────────

        // Разведчик-напарник: сам не стреляет, даже если видит цель.
        bool ScoutDecide(Agent a, float now)
        {
            // Returns true while it steers the scout this tick and false to let other logic
            // decide. The scout link is dropped when off-angle tactics are off or the ambusher is
            // inactive, downed, no longer ambushing or paired with someone else.
            Agent amb = a.scoutFor;
            if (amb == null) return false;
            if (!C.OffAngles.Value || !amb.active || amb.downed || amb.cornerAmbushSince < 0f || amb.ambushPartner != a)
            { a.scoutFor = null; a.hasScoutSpot = false; return false; }
            // Possession, an enemy within 12 m or a close melee attacker make the scout yield for
            // this tick without losing its assignment, so it resumes once the condition clears.
            if (a.api != null && a.api.IsPossessed) return false;
            if (a.nearestEnemyDist < 12f || a.meleeAttackersClose > 0) return false;

            Vector3 threat = ThreatPoint(amb);
            // Front is the flat direction from the ambusher to its threat point, falling back to
            // the ambusher's facing when the threat sits on top of it.
            Vector3 front = (threat - amb.pos); front.y = 0f;
            front = front.sqrMagnitude > 0.001f ? front.normalized : amb.fwd;

            // A lookout more than 3.5 m from where the ambusher now stands is discarded and
            // searched again, so the scout follows an ambusher that has shifted.
            if (a.hasScoutSpot && Flat(a.scoutSpot, amb.pos) > 3.5f) a.hasScoutSpot = false;
            if (!a.hasScoutSpot) { a.scoutSpot = FindLookout(a, amb, front); a.hasScoutSpot = true; }

            // Within 0.8 m counts as arrived; farther away the scout only walks.
            if (Flat(a.pos, a.scoutSpot) > 0.8f) { GoTo(a, a.scoutSpot, "to-lookout"); return true; }

            a.forceStop = true;
            SetSteer(a, front, 1f, "lookout");
            a.absSpeed = 0f;
            a.ignoreInRange = true;
            // holdFire and ignoreInRange keep the scout from shooting even with a target in view,
            // so it does not give away the ambush.
            a.holdFire = true;
            a.postureForce = 1;

            if (now >= a.nextScoutReport)
            {
                // Reports repeat every 6 to 10 s at random. The first one comes as soon as
                // nextScoutReport has passed.
                a.nextScoutReport = now + UnityEngine.Random.Range(6f, 10f);
                ScoutReport(a, amb, front, now);
            }
            return true;
        }

        /// <summary>
        /// Samples nine directions around front, from -160° to +160° in 40° steps, at each scout
        /// ring radius. It keeps snapped points within 0.6 m of the wanted spot, within 2 m height
        /// of the ambusher, 1 to 3 m from it on the flat and not taken by a teammate's cover. If
        /// none qualifies, it returns the snapped point 1.5 m behind the ambusher.
        /// </summary>
        Vector3 FindLookout(Agent a, Agent amb, Vector3 front)
        {
            Vector3 best = Snap(amb.pos - front * 1.5f);
            float bestScore = float.MinValue;
            for (int k = -4; k <= 4; k++)
            {
                Vector3 dir = Quaternion.AngleAxis(k * 40f, Vector3.up) * front;
                foreach (float r in s_scoutRings)
                {
                    Vector3 want = amb.pos + dir * r;
                    Vector3 c = Snap(want);
                    if (Flat(c, want) > 0.6f) continue;
                    if (Mathf.Abs(c.y - amb.pos.y) > 2f) continue;
                    float dFamb = Flat(c, amb.pos);
                    if (dFamb < 1f || dFamb > 3f) continue;
                    if (Claimed(c, a)) continue;
                    Vector3 eye = c + Vector3.up * 1.4f;
                    int open = 0;
                    for (int j = -2; j <= 2; j++)
                    {
                        Vector3 rd = Quaternion.AngleAxis(j * 15f, Vector3.up) * front;
                        // Five rays from 1.4 m eye height, spread -30° to +30° around front, test
                        // 30 m of view. With an empty mask, every ray counts as open.
                        if (m_mask == 0 || !Physics.Raycast(eye, rd, 30f, m_mask)) open++;
                    }
                    // Open rays weigh most, then height above the ambusher, and walking distance
                    // costs a little. For example, 4 open rays, 0.5 m higher and 6 m away give 8 +
                    // 0.3 - 0.6 = 7.7.
                    float score = open * 2f + (c.y - amb.pos.y) * 0.6f - Flat(a.pos, c) * 0.1f;
                    if (score > bestScore) { bestScore = score; best = c; }
                }
            }
            return best;
        }

        void ScoutReport(Agent a, Agent amb, Vector3 front, float now)
        {
            // Counts other-team enemies within 70 m that the scout can see, from 1.4 m to 1.2 m
            // height. It also sums their positions and counts the ranged ones and those moving
            // toward the ambusher.
            int n = 0, gunners = 0, incoming = 0;
            Vector3 sum = Vector3.zero;
            foreach (Agent e in m_team[1 - a.team])
            {
                if (!e.active || e.downed) continue;
                if (Flat(e.pos, a.pos) > 70f) continue;
                if (m_mask != 0 && Physics.Linecast(a.pos + Vector3.up * 1.4f, e.pos + Vector3.up * 1.2f, m_mask)) continue;
                // Spotting happens before the Comms check, so the scout feeds intel even when
                // voice messages are off.
                Spot(a, e, now);
                n++;
                sum += e.pos;
                if (e.ranged) gunners++;
                Rigidbody rig = e.data != null ? e.data.mainRig : null;
                if (rig != null)
                {
                    Vector3 v = rig.velocity; v.y = 0f;
                    Vector3 to = amb.pos - e.pos; to.y = 0f;
                    // The velocity is not normalised, so an enemy counts as incoming when its flat
                    // speed component toward the ambusher exceeds 0.8 per second.
                    if (to.sqrMagnitude > 0.001f && Vector3.Dot(v, to.normalized) > 0.8f) incoming++;
                }
            }
            if (!C.Comms.Value) return;

            string msg;
            if (n == 0)
            {
                msg = Pick(s_scoutClear);
            }
            else
            {
                Vector3 center = sum / n;
                Vector3 d = center - amb.pos; d.y = 0f;
                // right is the ambusher's right relative to front. An offset counts as straight
                // ahead when its sideways part is under half its forward part: lat 3 and fwd 10
                // gives straight ahead, while lat -8 and fwd 10 gives left.
                Vector3 right = Vector3.Cross(Vector3.up, front);
                float lat = Vector3.Dot(d, right), fwd = Vector3.Dot(d, front);
                string side = Mathf.Abs(lat) < Mathf.Abs(fwd) * 0.5f
                    ? Loc.T("прямо перед тобой") : (lat < 0f ? Loc.T("слева") : Loc.T("справа"));
                // Distance is rounded to the nearest 5: 23 m becomes 4.6, which rounds to 5 and is
                // reported as 25.
                int meters = Mathf.RoundToInt(d.magnitude / 5f) * 5;
                string intro = string.Format(Pick(n == 1 ? s_scoutSpot1 : s_scoutSpotN), side, meters, n);
                // Upper-casing the first character requires the chosen phrase to be non-empty.
                string s = char.ToUpper(intro[0]) + intro.Substring(1);
                // Appends whether all, some or none of the seen enemies are coming, then one
                // gunner or a counted number of gunners when any are present.
                msg = s + (incoming > 0 ? (incoming == n ? Pick(s_scoutAllComing) : Pick(s_scoutSomeComing)) : Pick(s_scoutStill))
                        + (gunners > 0 ? (gunners == 1 ? Pick(s_scoutOneGun) : string.Format(Pick(s_scoutGuns), gunners)) : "");
            }
            Say(a, msg);
            a.nextShout = now + 4f;

            // In 40% of reports the ambusher acknowledges 2.2 s later, and its own shouts are held
            // off for 4 s.
            if (UnityEngine.Random.value < 0.4f)
            {
                SayLater(amb, Pick(s_scoutAck), 2.2f);
                amb.nextShout = now + 4f;
            }
        }

        /// <summary>
        /// Uses the sighting of the chosen threat agent when one is recent enough. Without one, it
        /// aims 20 m along the team front, or along the agent's facing when that front is zero:
        /// from the origin with front (0,0,2), the point is (0,0,20).
        /// </summary>
        Vector3 ThreatPoint(Agent a)
        {
            Agent t = ThreatAgent(a);
            if (t != null && Intel(a, t, IntelAge, out Sighting si)) return si.pos;
            Vector3 f = m_teams[a.team].front; f.y = 0f;
            if (f.sqrMagnitude < 0.001f) f = a.fwd;
            return a.pos + f.normalized * 20f;
        }

        Agent ThreatAgent(Agent a)
        {
            // Priority runs: the current target if ranged and sighted within 60 m; else the
            // nearest sighted ranged enemy under 50 m; else the nearest sighted enemy under 60 m;
            // else the nearest enemy only if it is closer than 6 m; otherwise null.
            float age = IntelAge;
            if (a.target != null && a.target.ranged && Intel(a, a.target, age, out Sighting sTgt)
                && Flat(sTgt.pos, a.pos) < 60f) return a.target;
            Agent bestRanged = null, bestAny = null;
            // dR and dA start at the cutoffs, so each serves both as a limit and as a running
            // minimum.
            float dR = 50f, dA = 60f;
            foreach (KeyValuePair<Agent, Sighting> kv in m_intel[a.team])
            {
                Agent e = kv.Key;
                if (e == null || e.downed || !e.active) continue;
                if (!Intel(a, e, age, out Sighting s)) continue;
                float d = Flat(s.pos, a.pos);
                if (e.ranged && d < dR) { dR = d; bestRanged = e; }
                if (d < dA) { dA = d; bestAny = e; }
            }
            if (bestRanged != null) return bestRanged;
            if (bestAny != null) return bestAny;
            Agent near = a.nearestEnemy;
            return near != null && a.nearestEnemyDist < 6f ? near : null;
        }

        // ───────────────── Поиск укрытия за стенкой ──────────────────
        bool WallCover(Agent a, TeamState tm, float now)
        {
            // Returns true when it drives the agent this tick; false leaves the agent to other
            // behaviours. Early exits clear hasCoverSpot, and wcCooldown blocks the whole
            // behaviour until it expires.
            if (m_mask == 0 || !NavAvailable || a.nearestEnemy == null)
            { a.hasCoverSpot = false; return false; }
            if (now < a.wcCooldown) { a.hasCoverSpot = false; return false; }
            // Formation counts only when enabled, anchored and not in a brawl. During a charge no
            // cover is taken, and while pushing the search radius shrinks to 6 m.
            bool formOn = C.Formation.Value && tm.anchorInit && tm.phase != OrgPhase.Brawl;
            if (formOn && tm.phase == OrgPhase.Charge) { a.hasCoverSpot = false; return false; }
            float maxR = formOn && tm.pushing ? 6f : C.CoverSearchRadiusWall.Value;
            // A melee agent skips cover until its releasedUntil time has passed.
            if (now < a.releasedUntil && !a.ranged) { a.hasCoverSpot = false; return false; }

            Agent t = ThreatAgent(a);
            float threatDist = (t != null && Intel(a, t, IntelAge, out Sighting sIn))
                ? Flat(sIn.pos, a.pos) : float.MaxValue;
            bool inRange;
            // inAmbush holds during a running corner ambush or an active hold order, and keeps a
            // ranged agent in cover even when the threat is out of reach.
            bool inAmbush = (a.cornerAmbushSince >= 0f && now - a.cornerAmbushSince < a.cornerAmbushLen) || now < a.holdOrderUntil;
            // A ranged agent counts as in range within 1.5 times its attack range plus 6 m (range
            // 20 gives 36 m), unless a melee threat is close and the nearest enemy is under 5 m. A
            // melee agent uses cover only against a ranged threat, with no enemy within 9 m, and
            // only if it is not cavalry.
            if (a.ranged)
                inRange = (threatDist < a.attackRange * 1.5f + 6f || inAmbush) && !(a.meleeThreatClose && a.nearestEnemyDist < 5f);
            else
                inRange = t != null && t.ranged && a.nearestEnemyDist > 9f && a.role != Role.Cavalry;
            // Leaving range ends any running corner ambush, so the partner is freed.
            if (!inRange) { a.hasCoverSpot = false; a.coverState = 0; if (a.cornerAmbushSince >= 0f) EndCornerAmbush(a); return false; }

            Vector3 threat = ThreatPoint(a);
            // threatPos is stored for the crossfire scoring that teammates run in FindWallCover.
            a.threatPos = threat; a.hasThreatPos = true;
            // With formation active, the search centres on the agent's slot rather than its
            // position.
            Vector3 center = formOn && a.hasSlot ? a.slot : a.pos;

            // Кэш держим, пока линия от угрозы перекрыта и точка недалеко.
            if (a.hasCoverSpot && now >= a.wcRecheck)
            {
                // A cached spot is rechecked every 0.6 s. It is dropped when the line from the
                // threat to its 0.9 m eye point is clear or it lies more than 14 m from the
                // centre, and wcNext 0 then allows an immediate new search.
                a.wcRecheck = now + 0.6f;
                Vector3 eyeCheck = a.coverSpot + Vector3.up * 0.9f;
                if (!Physics.Linecast(threat, eyeCheck, m_mask) || Flat(a.coverSpot, center) > 14f)
                { a.hasCoverSpot = false; a.wcNext = 0f; }
            }
            if (!a.hasCoverSpot && now >= a.wcNext && m_coverBudget > 0)
            {
                // m_coverBudget is a single counter for all agents; each search spends one, and
                // none runs at zero. The same agent searches again no sooner than 2 to 3 s later.
                m_coverBudget--;
                a.wcNext = now + 2f + UnityEngine.Random.value;
                a.hasCoverSpot = FindWallCover(a, threat, center, maxR,
                    out a.coverSpot, out a.peekSpot, out a.hasPeek, out a.lowWall, out a.peekSide);
                a.wcRecheck = now + 0.6f;
                // Each search resets the peek cycle, whether or not it found a spot.
                a.coverState = 1;
                a.wcSince = now;
                a.peeking = false;
                a.peekWaitSince = -1f;
                // s_lastCross was just set by this FindWallCover call, so the crossfire shout
                // refers to the spot chosen now.
                if (a.hasCoverSpot && s_lastCross && C.Comms.Value && now >= a.nextShout
                    && UnityEngine.Random.value < 0.35f)
                { Say(a, Pick(s_cross)); a.nextShout = now + 5f; }
            }
            if (!a.hasCoverSpot) return false;

            Vector3 tvec = threat - a.pos; tvec.y = 0f;
            Vector3 tdir = tvec.sqrMagnitude > 0.001f ? tvec.normalized : a.fwd;
            bool reload;
            if (a.ranged)
            {
                Weapon rw = RangedWeapon(a.data);
                // reload is true when the weapon is not cooling down or no ranged weapon is found;
                // from here on it means ready to fire.
                reload = rw == null || !rw.IsOnCooldown();
                // A peek that began under 3 s ago continues through a cooldown shorter than 1.2 s,
                // so the agent does not duck back between quick shots.
                if (!reload && a.peeking && rw != null && rw.internalCooldown < 1.2f && now - a.peekSince < 3f) reload = true;
                bool atSpot = Flat(a.pos, a.coverSpot) < 0.7f;

                // Плотный обстрел: у укрытия не высовываемся, прижимаемся к земле.
                if (reload && !a.peeking && atSpot && Suppressed(a) && now >= a.punishUntil)
                {
                    a.forceStop = true;
                    SetSteer(a, tdir, 1f, "in-cover");
                    a.absSpeed = 0f;
                    a.ignoreInRange = true;
                    if (C.ProneCover.Value) a.postureForce = a.lowWall ? 2 : 1;
                    if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.08f)
                    { Say(a, Pick(s_suppressed)); a.nextShout = now + 6f; }
                    return true;
                }

                if (reload)
                {
                    if (a.lowWall || a.hasPeek)
                    {
                        // Over a low wall the agent fires from the cover spot itself; a high wall
                        // needs the side peek spot.
                        Vector3 spot = a.lowWall ? a.coverSpot : a.peekSpot;
                        // This decision block runs only before a new peek; once peeking, the agent
                        // goes straight to the spot.
                        if (C.OffAngles.Value && !a.peeking)
                        {
                            if (a.peekWaitSince < 0f) a.peekWaitSince = now;
                            Agent tg = ThreatAgent(a);
                            bool canSee = false;
                            Sighting si = null;
                            // prevHit needs a live sighting, whose look direction is used below,
                            // while w only asks whether the threat is known within IntelAge.
                            bool prevHit = tg != null && IntelLive(a, tg, out si);
                            bool w = tg != null && Intel(a, tg, IntelAge, out Sighting sTg);

                            // The ambush decision is rolled once per cover spot and redone only
                            // when the spot moves more than 0.5 m. An active hold order forces it;
                            // otherwise low courage raises the chance: chance 0.2 and courage 0.6
                            // give 0.2 + 0.4 × 0.15 = 0.26.
                            if (Flat(a.cornerPlanSpot, a.coverSpot) > 0.5f)
                            {
                                a.cornerPlanSpot = a.coverSpot;
                                a.cornerPlan = now < a.holdOrderUntil
                                    || UnityEngine.Random.value < C.CornerAmbushChance.Value + (1f - a.courage) * 0.15f;
                                a.cornerAmbushLen = C.CornerAmbushTime.Value * UnityEngine.Random.Range(0.5f, 1.5f);
                            }
                            // armed means the ambush is running and the agent reports the target
                            // in range and visible, so the ambush has something to shoot.
                            bool armed = a.cornerAmbushSince >= 0f
                                && a.data.inRange && a.data.CanSeeTarget;
                            // In a punish window the plan is cancelled and a running ambush counts
                            // as armed, so it ends below.
                            if (now < a.punishUntil) { a.cornerPlan = false; armed = armed || a.cornerAmbushSince >= 0f; }

                            // An ambush is held only behind high walls, while the threat is
                            // unknown or an ambush was planned, and only until it is armed.
                            if (!a.lowWall && (!w || a.cornerPlan) && !armed)
                            {
                                if (a.cornerAmbushSince < 0f)
                                {
                                    a.cornerAmbushSince = now;
                                    // A length is rolled here only for unplanned ambushes; planned
                                    // ones keep the length rolled with the plan.
                                    if (!a.cornerPlan) a.cornerAmbushLen = C.CornerAmbushTime.Value * UnityEngine.Random.Range(0.5f, 1.5f);
                                    if (C.Comms.Value && UnityEngine.Random.value < 0.2f && now >= a.nextShout)
                                    { Say(a, Pick(s_cornerAmbush)); a.nextShout = now + 5f; }
                                    AmbushPartner(a, now);
                                }
                                if (now - a.cornerAmbushSince > a.cornerAmbushLen)
                                {
                                    EndCornerAmbush(a);
                                    // When time runs out with no known threat, the spot is dropped
                                    // and cover is blocked for 3 s. With a known threat the spot
                                    // is kept, and a later tick moves on to peeking.
                                    if (!w) { a.hasCoverSpot = false; a.wcCooldown = now + 3f; return false; }
                                    return true;
                                }
                                if (Flat(a.pos, spot) > 0.45f)
                                {
                                    GoTo(a, spot, "corner-ambush");
                                    return true;
                                }
                                a.forceStop = true;
                                SetSteer(a, tdir, 1f, "corner-ambush");
                                a.absSpeed = 0f;
                                if (C.ProneCover.Value) a.postureForce = 1;
                                return true;
                            }

                            // Getting here with an ambush still running means it was sprung or its
                            // conditions lapsed, so it ends and the partner is released.
                            if (a.cornerAmbushSince >= 0f)
                            {
                                if (armed && C.Comms.Value && now >= a.nextShout
                                    && UnityEngine.Random.value < 0.5f)
                                { Say(a, Pick(s_ambushSprung)); a.nextShout = now + 4f; }
                                EndCornerAmbush(a);
                            }

                            if (prevHit && !a.lowWall)
                            {
                                Vector3 look = si.look;
                                Vector3 toSpot = spot - si.pos; toSpot.y = 0f;
                                // canSee is true when the sighting's look direction is within 25°
                                // of the direction from the threat to the spot, meaning the target
                                // faces where the agent would appear.
                                canSee = look.sqrMagnitude > 0.001f && toSpot.sqrMagnitude > 0.001f
                                    && Vector3.Angle(look, toSpot) < 25f;
                                // When the target looks away, the teammate who sighted it may call
                                // that out, with a 25% chance.
                                if (!canSee && si.by != a && C.Comms.Value
                                    && UnityEngine.Random.value < 0.25f && now >= si.by.nextShout)
                                { Say(si.by, Pick(s_turnedAway)); si.by.nextShout = now + 5f; }
                            }
                            if (now < a.punishUntil) canSee = false;

                            // The agent waits at the spot while it is watched, but no longer than
                            // peekWaitMax (0.8 to 2.8 s) counted from peekWaitSince.
                            if (canSee && atSpot && (now - a.peekWaitSince) < a.peekWaitMax)
                            {
                                // Цель смотрит на точку — ждём, но не дольше потолка.
                                a.forceStop = true;
                                SetSteer(a, tdir, 1f, "wait-peek");
                                a.absSpeed = 0f;
                                a.ignoreInRange = true;
                                if (C.ProneCover.Value) a.postureForce = 1;
                                return true;
                            }
                            // Committing to a peek counts toward peekLimit, clears the wait and
                            // rolls the next wait cap.
                            a.peeking = true;
                            a.peekCount++;
                            a.peekWaitSince = -1f;
                            a.peekWaitMax = UnityEngine.Random.Range(0.8f, 2.8f);
                            // A low peek is chosen 45% of the time with prone cover on, and only
                            // if the line from 0.95 m at the spot to the threat is clear.
                            a.peekLow = C.ProneCover.Value
                                && UnityEngine.Random.value < 0.45f
                                && !Physics.Linecast(spot + Vector3.up * 0.95f, threat + Vector3.up * 0.9f, m_mask);
                            if (C.Comms.Value && UnityEngine.Random.value < 0.15f && now >= a.nextShout)
                            { SayLater(a, Pick(s_offAngle), 0.3f); a.nextShout = now + 5f; }
                        }
                        if (Flat(a.pos, spot) > 0.45f)
                        {
                            GoTo(a, spot, a.lowWall ? "to-cover" : "peek");
                            // peekSince is reset on every tick spent moving, so the 2 s check
                            // below counts from arrival.
                            a.peekSince = now;
                            return true;
                        }
                        a.forceStop = true;
                        a.mode = a.lowWall ? "fire-over-wall" : "peek";
                        if (!a.lowWall && a.peekSide.sqrMagnitude > 0.01f)
                        { a.leaning = true; a.leanDir = (a.peekSide + tdir * 0.35f).normalized; }
                        // Behind a low wall, posture 1 is forced only if the line from 1 m to the
                        // threat is clear.
                        if (a.lowWall && C.ProneCover.Value
                            && !Physics.Linecast(a.coverSpot + Vector3.up * 1f, threat + Vector3.up * 1f, m_mask))
                            a.postureForce = 1;
                        if (a.peekLow
                            && C.OffAngles.Value)
                            a.postureForce = 1;
                        // Steering toward the threat is set only when the target is not both in
                        // range and visible.
                        if (!a.data.inRange || !a.data.CanSeeTarget)
                        {
                            SetSteer(a, tdir, 1f, a.mode);
                            a.absSpeed = 0f;
                        }
                        // After 2 s at the peek point without range and sight, the spot is dropped
                        // and cover is blocked for 3 s.
                        if (now - a.peekSince > 2f)
                        {
                            bool ready = a.data.inRange && a.data.CanSeeTarget;
                            if (!ready) { a.hasCoverSpot = false; a.wcCooldown = now + 3f; }
                        }
                        return true;
                    }
                }

                if (a.peeking)
                {
                    a.peeking = false;
                    // peekLimit is 1 to 3, since integer Range excludes its upper bound.
                    if (a.peekLimit <= 0) a.peekLimit = UnityEngine.Random.Range(1, 4);
                    // After that many peeks the spot is burned for 15 s, which adds 9 to any
                    // candidate within 3.5 m in FindWallCover, and a new search may run at once.
                    if (C.OffAngles.Value && a.peekCount >= a.peekLimit)
                    {
                        a.burnSpot = a.lowWall ? a.coverSpot : a.peekSpot;
                        a.burnUntil = now + 15f;
                        a.peekCount = 0;
                        a.peekLimit = UnityEngine.Random.Range(1, 4);
                        a.hasCoverSpot = false;
                        a.wcNext = now;
                        if (C.Comms.Value && UnityEngine.Random.value < 0.3f && now >= a.nextShout)
                        { Say(a, Pick(s_changeAngle)); a.nextShout = now + 5f; }
                        return false;
                    }
                }
                if (!atSpot) { GoTo(a, a.coverSpot, "to-cover"); return true; }

                a.forceStop = true;
                // The mode shows whether the weapon is ready or cooling down.
                SetSteer(a, tdir, 1f, reload ? "in-cover" : "reload-cover");
                a.absSpeed = 0f;
                a.ignoreInRange = true;
                if (C.ProneCover.Value) a.postureForce = a.lowWall ? 2 : 1;
                // Reaching here ready to fire means the spot has neither a peek point nor a low
                // wall. So 2 s after it was found, the spot is dropped and cover is blocked for 4
                // s.
                if (reload && now - a.wcSince > 2f)
                { a.hasCoverSpot = false; a.wcCooldown = now + 4f; }
                return true;
            }
            // Melee agents only move to the spot and wait there facing the threat.
            if (Flat(a.pos, a.coverSpot) > 0.7f) { GoTo(a, a.coverSpot, "to-cover"); return true; }
            a.forceStop = true;
            SetSteer(a, tdir, 1f, "in-cover");
            a.absSpeed = 0f;
            a.ignoreInRange = true;
            if (C.ProneCover.Value && a.lowWall) a.postureForce = 1; // за бруствером
            return true;
        }

        // Короткий переход к точке — прямым рулением,
        // дальше через навмеш.
        void GoTo(Agent a, Vector3 p, string mode)
        {
            // A target under 2.5 m away on the flat, with a clear line to 0.9 m above it, is
            // steered to directly through SlideDir: full speed beyond 1.2 m, 0.6 closer. Anything
            // else goes through navigation. Max(dist, 0.01) keeps the division finite at zero
            // distance.
            Vector3 d = p - a.pos; d.y = 0f;
            float dist = d.magnitude;
            if (dist < 2.5f && !Physics.Linecast(a.pos, p + Vector3.up * 0.9f, m_mask))
            {
                SetSteer(a, SlideDir(a.pos, d / Mathf.Max(dist, 0.01f)), 1f, mode);
                a.absSpeed = dist > 1.2f ? 1f : 0.6f;
            }
            else SetNav(a, p, mode, 1f);
            a.ignoreInRange = true;
        }

        // Кандидат-укрытие плюс, если есть, точка, откуда можно высунуться
        // так, чтобы цель оказалась на линии огня. Считается только для
        // стрелков.
        bool FindWallCover(Agent a, Vector3 threat, Vector3 center, float radius,
            out Vector3 cover, out Vector3 peek, out bool hasPeek, out bool lowWall, out Vector3 peekSide)
        {
            // Walks rings around centre out to radius, sampling 1, 12 or 16 angles per ring (rings
            // beyond 4 m are offset by half a step). Lower scores are better. The search stops
            // after any ring whose best score is under 3, and returns false only when no candidate
            // passed the tests.
            cover = peek = a.pos;
            hasPeek = false;
            lowWall = false;
            peekSide = Vector3.zero;
            float best = float.MaxValue;
            // s_lastCross ends up true only if the chosen candidate earned the crossfire bonus.
            s_lastCross = false;
            Agent tgt = a.ranged ? ThreatAgent(a) : null;
            foreach (float r in s_rings)
            {
                // The ring loop stops at the first ring larger than radius.
                if (r > radius) break;
                int n = r == 0f ? 1 : (r < 5f ? 12 : 16);
                for (int k = 0; k < n; k++)
                {
                    float ang = (k + (r > 4f ? 0.5f : 0f)) * Mathf.PI * 2f / n;
                    Vector3 want = center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                    Vector3 g = Snap(want);
                    if (Flat(g, want) > 1.2f) continue;
                    Vector3 eye = g + Vector3.up * 0.9f;
                    Vector3 pos = g + Vector3.up * 1.5f;
                    Vector3 toT = threat - eye; toT.y = 0f;
                    float dist = toT.magnitude;
                    // Points within 3 m of the threat are skipped. Otherwise a wall must lie
                    // within 1.8 m toward the threat from 0.9 m eye height, and the threat's line
                    // to that eye must be blocked.
                    if (dist < 3f) continue;
                    toT /= dist;
                    if (!Physics.Raycast(eye, toT, 1.8f, m_mask)) continue;
                    if (!Physics.Linecast(threat, eye, m_mask)) continue;
                    if (Claimed(g, a)) continue;

                    // Низкая стенка: поверх неё линия до угрозы открыта.
                    bool pen = !Physics.Linecast(pos, threat, m_mask);
                    // pen means the line from 1.5 m over the wall is open; only ranged agents
                    // treat that as a low wall.
                    bool low = a.ranged && pen;

                    // Base cost is 0.6 per metre from the agent plus 0.3 per metre from the
                    // centre: 4 m and 2 m give 2.4 + 0.6 = 3.0.
                    float score = Flat(a.pos, g) * 0.6f + Flat(g, center) * 0.3f;
                    Vector3 sc = g;
                    Vector3 sd = Vector3.zero;
                    bool visible = false, cross = false;
                    if (a.ranged)
                    {
                        // Range beyond 95% of attack range costs 0.6 per metre, and a low wall
                        // earns 2.5. A high wall without a peek point costs 4; with one, it costs
                        // 0.8 per metre to the peek point.
                        if (dist > a.attackRange * 0.95f) score += (dist - a.attackRange * 0.95f) * 0.6f;
                        if (pen) score -= 2.5f;
                        else
                        {
                            visible = FindPeek(g, toT, threat, out sc, out sd);
                            if (!visible) score += 4f;
                            else score += Flat(sc, g) * 0.8f;
                        }

                        // Точки вне взгляда цели лучше.
                        if (C.OffAngles.Value)
                        {
                            // The off-angle bonus grows with the angle between the target's look
                            // and the direction to the point, up to 4: 90° earns 2.
                            Vector3 cpos = visible ? sc : g;
                            if (tgt != null && Intel(a, tgt, IntelAge, out Sighting sg) && sg.look.sqrMagnitude > 0.001f)
                            {
                                Vector3 lk = sg.look;
                                Vector3 to = cpos - sg.pos; to.y = 0f;
                                if (lk.sqrMagnitude > 0.001f && to.sqrMagnitude > 0.001f)
                                    score -= Vector3.Angle(lk, to) / 180f * 4f;
                            }
                            // Недавно засвеченную точку избегаем.
                            if (Time.time < a.burnUntil && Flat(cpos, a.burnSpot) < 3.5f)
                                score += 9f;
                        }

                        // Перекрёстный огонь: угол к угрозе относительно соседа-стрелка.
                        if (C.Crossfire.Value)
                        {
                            // Only the first teammate passing the filters is compared, since every
                            // branch breaks. Within 25° of its bearing from the threat costs 2;
                            // between 50° and 130° earns 3 and marks the point as crossfire.
                            Vector3 pp = (visible ? sc : g) - threat; pp.y = 0f;
                            foreach (Agent o in m_team[a.team])
                            {
                                if (o == a || !o.ranged || o.downed || !o.hasCoverSpot || !o.hasThreatPos) continue;
                                if (Flat(o.threatPos, threat) > 8f || Flat(o.pos, g) > 30f) continue;
                                Vector3 oe = o.hasPeek && !o.lowWall ? o.peekSpot : o.coverSpot;
                                Vector3 mine = oe - threat; mine.y = 0f;
                                if (mine.sqrMagnitude < 0.001f || pp.sqrMagnitude < 0.001f) continue;
                                float oa = Vector3.Angle(mine, pp);
                                if (oa < 25f) { score += 2f; break; }
                                if (oa > 50f && oa < 130f) { score -= 3f; cross = true; break; }
                                break;
                            }
                        }
                    }
                    // The strict comparison keeps the earlier candidate on ties.
                    if (score < best) { best = score; cover = g; peek = sc; hasPeek = visible; lowWall = low; peekSide = sd; s_lastCross = cross; }
                }
                if (best < 3f) break;
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Same search as below, with the lean side discarded.
        /// </summary>
        bool FindPeek(Vector3 g, Vector3 tdir, Vector3 threat, out Vector3 peek)
        {
            Vector3 side;
            return FindPeek(g, tdir, threat, out peek, out side);
        }

        // Точка сбоку от укрытия, откуда открыта линия до цели;
        // side — направление наклона.
        bool FindPeek(Vector3 g, Vector3 tdir, Vector3 threat, out Vector3 peek, out Vector3 side)
        {
            // Tries each offset in s_peekOffs, right before left of the threat direction, and
            // takes the first snapped point within 0.6 m of the wanted spot. That point must be
            // reachable in a clear line at 0.9 m from the cover and see a point 0.8 m above the
            // threat from 1.3 m up, shifted 0.25 m further out.
            peek = g;
            side = Vector3.zero;
            Vector3 right = Vector3.Cross(Vector3.up, tdir);
            Vector3 target = threat + Vector3.up * 0.8f;
            foreach (float off in s_peekOffs)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 want = g + right * (off * s);
                    Vector3 c = Snap(want);
                    if (Flat(c, want) > 0.6f) continue;
                    if (Physics.Linecast(g + Vector3.up * 0.9f, c + Vector3.up * 0.9f, m_mask)) continue;
                    if (Physics.Linecast(c + Vector3.up * 1.3f + right * (0.25f * s), target, m_mask)) continue;
                    peek = c;
                    side = right * s;
                    return true;
                }
            }
            return false;
        }

        void FixedUpdate()
        {
            // Each physics helper runs in its own try, so an exception in one is discarded and the
            // rest still run.
            if (!Running) return;
            try { MedicFixed(); } catch { }
            try { PlayerDragFixed(); } catch { }
            try { WeaponPoseFixed(); } catch { }
            try { GripAssistFixed(); } catch { }
            try { StairsFixed(); } catch { }
            try { RoofLeanFixed(); } catch { }
            try { UnstickFixed(); } catch { }
            try { PostureFixed(); } catch { }
            // Leaning is applied only with wall cover on and a positive lean strength.
            if (!C.WallCover.Value) return;
            float now = Time.time;
            float str = C.LeanStrength.Value;
            if (str <= 0f) return;
            foreach (Agent a in m_agents)
            {
                // Force goes only to agents whose order is at most 0.5 s old; leaning itself is
                // not cleared here.
                if (!a.leaning || now - a.orderTime > 0.5f) continue;
                if (a.data == null) continue;
                // Torso and head rigidbodies are looked up once and then cached on the agent.
                if (a.torsoRig == null && a.data.torso != null) a.torsoRig = a.data.torso.GetComponent<Rigidbody>();
                if (a.headRig == null && a.data.head != null) a.headRig = a.data.head.GetComponent<Rigidbody>();
                // Torso acceleration is str, the head gets 1.3 times that, and the hip is pushed
                // the opposite way at 0.35 times, tilting the upper body toward leanDir.
                if (a.torsoRig != null) a.torsoRig.AddForce(a.leanDir * str, ForceMode.Acceleration);
                if (a.headRig != null) a.headRig.AddForce(a.leanDir * (str * 1.3f), ForceMode.Acceleration);
                if (a.data.hip != null) a.data.hip.AddForce(-a.leanDir * (str * 0.35f), ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// A point is claimed within 1.3 m on the flat of any other teammate's current cover spot;
        /// the agent's own spot never blocks it.
        /// </summary>
        bool Claimed(Vector3 g, Agent self)
        {
            foreach (Agent o in m_team[self.team])
            {
                if (o == self || !o.hasCoverSpot) continue;
                if (Flat(o.coverSpot, g) < 1.3f) return true;
            }
            return false;
        }

        // Переход в бег под огнём стрелка — просим прикрытия и коротко ждём.
        // По прибытии снимаем прикрытие с соратников.
        void CoverMeCheck(Agent a, float now)
        {
            // Finds transitions by checking the current mode and prevMode against s_moveModes.
            // Starting to move may trigger a request; arriving after an acknowledged request
            // releases the overwatchers.
            string m = a.mode;
            bool inMend = m != null && s_moveModes.Contains(m);
            bool nowMove = inMend && !s_moveModes.Contains(a.prevMode ?? "");
            bool nowArrived = !inMend && a.prevMode != null && s_moveModes.Contains(a.prevMode);
            a.prevMode = m;

            if (nowArrived && a.coverAcked)
            {
                a.coverAcked = false;
                if (UnityEngine.Random.value < 0.4f) Say(a, Pick(s_coverDone));
                // Only teammates watching this agent have their overwatch ended.
                foreach (Agent o in m_team[a.team])
                    if (o.overwatchFor == a) o.overwatchUntil = 0f;
                return;
            }
            // Waits up to 1 s unless acknowledged. prevMode keeps the movement mode rather than
            // "wait-cover", so the next tick does not see a fresh start of movement.
            if (inMend && now < a.coverWaitUntil && !a.coverAcked)
            { a.absSpeed = 0f; a.mode = "wait-cover"; a.prevMode = m; return; }
            // Requests go out at most every 7 s, only as movement starts, and never from a downed
            // agent.
            if (!nowMove || now < a.nextCoverReq || a.downed) return;

            Agent threat = ExposedTo(a);
            if (threat == null) return;

            a.nextCoverReq = now + 7f;
            a.coverAcked = false;
            a.coverWaitUntil = now + 1f;
            Shout(a, MsgType.CoverMe, threat, Pick(s_coverMe), now, null, 0, true);
            a.absSpeed = 0f;
            a.mode = "wait-cover";
            a.prevMode = m;
        }

        // Ближайший вражеский стрелок, в досягаемости которого бегущий
        // стоит на открытой линии.
        Agent ExposedTo(Agent a)
        {
            // Returns the nearest enemy shooter within 1.15 times its attack range that has a
            // clear line from 1.2 m at itself to 0.6 m at the runner. The d >= bd test skips
            // farther shooters before any ray is cast, and with an empty mask any shooter in reach
            // counts.
            Agent best = null;
            float bd = float.MaxValue;
            foreach (Agent e in m_team[1 - a.team])
            {
                if (!e.ranged) continue;
                float d = Flat(e.pos, a.pos);
                if (d > e.attackRange * 1.15f || d >= bd) continue;
                if (m_mask != 0 && Physics.Linecast(e.pos + Vector3.up * 1.2f, a.pos + Vector3.up * 0.6f, m_mask)) continue;
                bd = d;
                best = e;
            }
            return best;
        }
    }
}
