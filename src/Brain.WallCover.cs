/*
 * Drives squad-style behaviour for each agent. A found body makes nearby teammates tense, sets
 * alarm glances and shares the contact. Threats are picked from team intel. A wall-cover routine
 * searches rings for a spot and then holds, reloads, peeks, fires over low walls, lies in ambush
 * at corners or abandons burned spots. Agents can call for covering fire, and shooters who answer
 * stand on overwatch. State is shared through per-agent fields (hasCoverSpot, peeking,
 * cornerAmbushSince, nextShout, overwatchUntil), the team lists m_team and m_intel, the search
 * budget m_coverBudget, and the static s_lastCross, which FindWallCover writes and WallCover reads
 * straight after. WallCover sets leaning and leanDir, and FixedUpdate turns these into physics
 * forces only while orders are fresh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // A body was found: nearby teammates turn tense, look toward where the killer likely
        // stood, and the team learns of the contact.
        private void FoundBody(Agent finder, LostBody lb, float now) {
            Vector3 toBody = lb.pos - finder.pos;
            toBody.y = 0f;
            Vector3 front = m_teams[lb.team].front;
            front.y = 0f;
            // The look direction mixes the finder-to-body direction with 0.7 of the team front.
            // The finder-to-body part is used only when the body is more than 0.5 m away;
            // otherwise the finder's facing is used. Example: body 3 m east and front north gives
            // (1, 0, 0.7).
            Vector3 dir = (toBody.sqrMagnitude > 0.25f ? toBody.normalized : finder.fwd)
                + (front.sqrMagnitude > 0.001f ? front.normalized * 0.7f : Vector3.zero);
            // Falls back to the finder's facing so the normalize below never works on a near-zero
            // vector.
            if (dir.sqrMagnitude < 0.001f) {
                dir = finder.fwd;
            }
            // The guessed spot the killer shot from lies 12 m beyond the body along that blended
            // direction.
            Vector3 lookAt = lb.pos + dir.normalized * 12f;
            if (C.Comms.Value) {
                Say(finder, Pick(s_bodyFound));
                // Pushing nextShout forward keeps this agent silent for 4 s, the same throttle
                // every other shout here respects.
                finder.nextShout = now + 4f;
            }
            // Every agent handled below receives this same id, so all of them learn one shared
            // contact.
            int contactId = m_ctNextId++;
            // m_tenseExtra is a reused list, cleared per call. The finder is always in it; mates
            // within hearing range are added only when C.Comms.Value is set.
            m_tenseExtra.Clear();
            m_tenseExtra.Add(finder);
            if (C.Comms.Value) {
                float hear = C.HearRadius.Value;
                foreach (Agent mate in m_team[lb.team]) {
                    if (!ReferenceEquals(mate, finder) && !mate.downed && Flat(mate.pos, finder.pos) <= hear) {
                        m_tenseExtra.Add(mate);
                    }
                }
            }
            foreach (Agent t in m_tenseExtra) {
                // Possessed agents are skipped entirely: no tension, no alarm glance and no
                // contact learning.
                if (t.api != null && t.api.IsPossessed) {
                    continue;
                }
                // Tension lasts 30 s from the find. While it lasts, TenseMove slows the agent and
                // inserts glances.
                t.tenseUntil = now + 30f;
                // Only agents that are not already seeing a target in range get the alarm glance,
                // which lasts 1.6 to 2.4 s.
                if (!t.data.inRange || !t.data.CanSeeTarget) {
                    t.alarmAt = now;
                    t.alarmStart = now;
                    t.alarmLen = Random.Range(1.6f, 2.4f);
                    // Each agent's look point is shifted by its own offset from the finder, so
                    // lines of sight stay parallel instead of converging. Example: a mate 4 m west
                    // of the finder looks at a point 4 m west of lookAt.
                    t.alarmPos = lookAt + (t.pos - finder.pos);
                }
                if (C.TeamSearch.Value) {
                    // The finder passes 0 as the fourth argument and everyone else passes 1.
                    LearnContact(t, lb.pos, contactId, ReferenceEquals(t, finder) ? 0 : 1, now);
                }
            }
        }
        // Tense agents move slower and stop now and then to glance around.
        private bool TenseMove(Agent a, float now, ref float speed) {
            // Returns true only while the agent is stopped for a glance. Whenever the agent is
            // tense, speed is cut through the ref parameter, even on ticks that return false.
            if (!Tense(a, now)) {
                return false;
            }
            // Example: a speed of 4 becomes 2.6.
            speed = speed * 0.65f;
            // During the glance window the agent stands still and faces tenseLook.
            if (now < a.tenseLookUntil) {
                a.forceStop = true;
                SetSteer(a, a.tenseLook, 1f, "tense-look");
                a.absSpeed = 0f;
                return true;
            }
            // A value of zero or less means no glance is scheduled yet, so the first glance comes
            // 2.5 to 4.5 s after tension starts.
            if (a.tenseLookAt <= 0f) {
                a.tenseLookAt = now + Random.Range(2.5f, 4.5f);
            }
            // When a glance is due, the next one is scheduled 3.5 to 6 s out. The glance lasts 0.7
            // to 1.2 s and turns a random yaw of up to ±120° from the flattened facing. It begins
            // on the next call, because this call still returns false.
            if (now >= a.tenseLookAt) {
                a.tenseLookAt = now + Random.Range(3.5f, 6f);
                a.tenseLookUntil = now + Random.Range(0.7f, 1.2f);
                a.tenseLook = Quaternion.AngleAxis(Random.Range(-120f, 120f), Vector3.up) * Flatten(a.fwd, Vector3.forward);
            }
            return false;
        }
        /// <summary>
        /// Returns the threat's last position from team intel when it is known within IntelAge.
        /// Otherwise it returns a point 20 m ahead along the team front, or along the agent's own
        /// facing if the front is near zero.
        /// </summary>
        private Vector3 ThreatPoint(Agent a) {
            Agent threat = ThreatAgent(a);
            Sighting seen;
            if (threat != null && Intel(a, threat, IntelAge, out seen)) {
                return seen.pos;
            }
            Vector3 front = m_teams[a.team].front;
            front.y = 0f;
            if (front.sqrMagnitude < 0.001f) {
                front = a.fwd;
            }
            return a.pos + front.normalized * 20f;
        }
        // The current target if it's a known shooter, else the nearest known shooter,
        // else the nearest known enemy, else a very close enemy.
        private Agent ThreatAgent(Agent a) {
            float age = IntelAge;
            Sighting seen;
            // The current target is kept first when it is ranged, known, and within 60 m of its
            // last seen position.
            if (a.target != null && a.target.ranged && Intel(a, a.target, age, out seen) && Flat(seen.pos, a.pos) < 60f) {
                return a.target;
            }
            Agent bestRanged = null;
            Agent bestAny = null;
            // These starting values also act as caps: shooters beyond 50 m and any enemy beyond 60
            // m are never chosen from intel.
            float rangedDist = 50f;
            float anyDist = 60f;
            // The intel map gives candidates, but each one is still checked with Intel against the
            // age limit. Downed and inactive enemies are skipped.
            foreach (KeyValuePair<Agent, Sighting> kv in m_intel[a.team]) {
                Agent enemy = kv.Key;
                Sighting known;
                if (enemy != null && !enemy.downed && enemy.active && Intel(a, enemy, age, out known)) {
                    float dist = Flat(known.pos, a.pos);
                    // One pass tracks both the nearest shooter and the nearest enemy of any kind.
                    // A shooter wins even when a melee enemy is closer.
                    if (enemy.ranged && dist < rangedDist) {
                        rangedDist = dist;
                        bestRanged = enemy;
                    }
                    if (dist < anyDist) {
                        anyDist = dist;
                        bestAny = enemy;
                    }
                }
            }
            if (bestRanged != null) {
                return bestRanged;
            }
            if (bestAny != null) {
                return bestAny;
            }
            // Without usable intel, only an enemy within 6 m counts as a threat.
            if (a.nearestEnemy != null && a.nearestEnemyDist < 6f) {
                return a.nearestEnemy;
            }
            return null;
        }
        // Cover behind walls against a shooter: find a spot, wait or reload in it, peek or
        // fire over a low wall, lie in wait at a corner, and move on after too many peeks.
        private bool WallCover(Agent a, TeamState tm, float now) {
            // Returns true when this routine has taken charge of the agent's movement this tick.
            // Each early exit clears hasCoverSpot; because Claimed only counts mates with that
            // flag set, clearing it also frees the spot for teammates.
            if (m_mask == 0 || !NavAvailable || a.nearestEnemy == null) {
                a.hasCoverSpot = false;
                return false;
            }
            // wcCooldown is set whenever a spot is dropped after a failed peek, an expired ambush
            // or a long hold.
            if (now < a.wcCooldown) {
                a.hasCoverSpot = false;
                return false;
            }
            // Formation applies only when C.Formation.Value is set, the anchor is initialised and
            // the phase is not Brawl. A charging formation never takes cover.
            bool formation = C.Formation.Value && tm.anchorInit && tm.phase != OrgPhase.Brawl;
            if (formation && tm.phase == OrgPhase.Charge) {
                a.hasCoverSpot = false;
                return false;
            }
            // A pushing formation narrows the search to 6 m.
            float radius = formation && tm.pushing ? 6f : C.CoverSearchRadiusWall.Value;
            // releasedUntil blocks only melee agents.
            if (now < a.releasedUntil && !a.ranged) {
                a.hasCoverSpot = false;
                return false;
            }
            Agent threat = ThreatAgent(a);
            Sighting threatSeen;
            // With no known threat the distance is float.MaxValue, so a ranged agent then wants
            // cover only while ambushing.
            float threatDist = threat != null && Intel(a, threat, IntelAge, out threatSeen) ? Flat(threatSeen.pos, a.pos) : float.MaxValue;
            // && binds tighter than ||: this is true either during a running corner ambush or
            // under an active hold order.
            bool ambushing = a.cornerAmbushSince >= 0f && now - a.cornerAmbushSince < a.cornerAmbushLen || now < a.holdOrderUntil;
            bool wantCover;
            if (a.ranged) {
                // Ranged example: an attack range of 20 wants cover within 36 m, unless a melee
                // foe is within 5 m. A melee agent hides only from a ranged threat while its
                // nearest enemy is more than 9 m away, and cavalry never hides.
                wantCover = (threatDist < a.attackRange * 1.5f + 6f || ambushing) && !(a.meleeThreatClose && a.nearestEnemyDist < 5f);
            } else {
                wantCover = threat != null && threat.ranged && a.nearestEnemyDist > 9f && a.role != Role.Cavalry;
            }
            // Leaving cover resets the cover state and ends any running ambush.
            if (!wantCover) {
                a.hasCoverSpot = false;
                a.coverState = 0;
                if (a.cornerAmbushSince >= 0f) {
                    EndCornerAmbush(a);
                }
                return false;
            }
            // threatPos is stored on the agent because FindWallCover reads mates' threatPos to
            // judge crossfire.
            Vector3 threatPos = ThreatPoint(a);
            a.threatPos = threatPos;
            a.hasThreatPos = true;
            // Searching around the formation slot keeps cover near the agent's place in line.
            Vector3 center = formation && a.hasSlot ? a.slot : a.pos;
            // Every 0.6 s the held spot is rechecked. It is dropped when a line from the threat to
            // chest height there is no longer blocked, or when it lies more than 14 m from the
            // center. Setting wcNext to 0 then allows an immediate new search.
            if (a.hasCoverSpot && now >= a.wcRecheck) {
                a.wcRecheck = now + 0.6f;
                Vector3 chest = a.coverSpot + Vector3.up * 0.9f;
                if (!Physics.Linecast(threatPos, chest, m_mask) || Flat(a.coverSpot, center) > 14f) {
                    a.hasCoverSpot = false;
                    a.wcNext = 0f;
                }
            }
            // m_coverBudget is a shared counter, and each search spends one unit. The next search
            // is allowed 2 to 3 s later whether this one succeeds or not.
            if (!a.hasCoverSpot && now >= a.wcNext && m_coverBudget > 0) {
                m_coverBudget--;
                a.wcNext = now + 2f + Random.value;
                // The out arguments write straight into the agent's fields. On failure the spot
                // and peek fields hold the agent's own position.
                a.hasCoverSpot = FindWallCover(a, threatPos, center, radius, out a.coverSpot, out a.peekSpot, out a.hasPeek, out a.lowWall, out a.peekSide);
                a.wcRecheck = now + 0.6f;
                // The cover state and peek timers are reset even when the search found nothing.
                a.coverState = 1;
                a.wcSince = now;
                a.peeking = false;
                a.peekWaitSince = -1f;
                // s_lastCross was just set by this agent's search, so it describes the spot chosen
                // here.
                if (a.hasCoverSpot && s_lastCross && C.Comms.Value && now >= a.nextShout && Random.value < 0.35f) {
                    Say(a, Pick(s_cross));
                    a.nextShout = now + 5f;
                }
            }
            if (!a.hasCoverSpot) {
                return false;
            }
            Vector3 toThreat = threatPos - a.pos;
            toThreat.y = 0f;
            Vector3 face = toThreat.sqrMagnitude > 0.001f ? toThreat.normalized : a.fwd;
            if (a.ranged) {
                Weapon weapon = RangedWeapon(a.data);
                // Mid-peek, a shooter still counts as ready if less than 1.2 of internalCooldown
                // remains and the peek began under 3 s ago. It then stays out for the next shot
                // instead of ducking back.
                bool ready = weapon == null || !weapon.IsOnCooldown();
                if (!ready && a.peeking && weapon != null && weapon.internalCooldown < 1.2f && now - a.peekSince < 3f) {
                    ready = true;
                }
                bool atCover = Flat(a.pos, a.coverSpot) < 0.7f;
                // A ready shooter who is suppressed and at the spot stays down unless punishUntil
                // is active. postureForce is 2 behind a low wall and 1 otherwise.
                if (ready && !a.peeking && atCover && Suppressed(a) && now >= a.punishUntil) {
                    a.forceStop = true;
                    SetSteer(a, face, 1f, "in-cover");
                    a.absSpeed = 0f;
                    a.ignoreInRange = true;
                    if (C.ProneCover.Value) {
                        a.postureForce = a.lowWall ? 2 : 1;
                    }
                    if (C.Comms.Value && now >= a.nextShout && Random.value < 0.08f) {
                        Say(a, Pick(s_suppressed));
                        a.nextShout = now + 6f;
                    }
                    return true;
                }
                // Firing needs either a low wall, used from the cover spot itself, or a peek spot
                // beside a full wall.
                if (ready && (a.lowWall || a.hasPeek)) {
                    Vector3 fireSpot = a.lowWall ? a.coverSpot : a.peekSpot;
                    // The off-angle decision is made once per peek, before peeking starts.
                    // peekWaitSince of -1 means waiting has not started.
                    if (C.OffAngles.Value && !a.peeking) {
                        if (a.peekWaitSince < 0f) {
                            a.peekWaitSince = now;
                        }
                        Agent shooter = ThreatAgent(a);
                        bool watched = false;
                        Sighting live = null;
                        // hasLive needs a live sighting, which supplies look and reporter. known
                        // accepts any sighting within IntelAge.
                        bool hasLive = shooter != null && IntelLive(a, shooter, out live);
                        bool known = shooter != null && Intel(a, shooter, IntelAge, out _);
                        // The ambush plan is rerolled only when the cover spot moves more than 0.5
                        // m. The chance is CornerAmbushChance plus (1 - courage) * 0.15, so 0.2
                        // with courage 0.6 gives 0.26. A hold order forces the plan. Its length is
                        // 0.5 to 1.5 times CornerAmbushTime.
                        if (Flat(a.cornerPlanSpot, a.coverSpot) > 0.5f) {
                            a.cornerPlanSpot = a.coverSpot;
                            a.cornerPlan = now < a.holdOrderUntil || Random.value < C.CornerAmbushChance.Value + (1f - a.courage) * 0.15f;
                            a.cornerAmbushLen = C.CornerAmbushTime.Value * Random.Range(0.5f, 1.5f);
                        }
                        // The ambush springs once a target is in range and visible.
                        bool sprung = a.cornerAmbushSince >= 0f && a.data.inRange && a.data.CanSeeTarget;
                        // punishUntil cancels the plan and springs any running ambush.
                        if (now < a.punishUntil) {
                            a.cornerPlan = false;
                            sprung = sprung || a.cornerAmbushSince >= 0f;
                        }
                        // Ambushes happen only at corners, never at low walls. They need either an
                        // unknown threat position or a planned ambush, and the ambush must not
                        // have sprung.
                        if (!a.lowWall && (!known || a.cornerPlan) && !sprung) {
                            if (a.cornerAmbushSince < 0f) {
                                a.cornerAmbushSince = now;
                                // An unplanned ambush rolls its own length; a planned one keeps
                                // the length rolled with the plan.
                                if (!a.cornerPlan) {
                                    a.cornerAmbushLen = C.CornerAmbushTime.Value * Random.Range(0.5f, 1.5f);
                                }
                                if (C.Comms.Value && Random.value < 0.2f && now >= a.nextShout) {
                                    Say(a, Pick(s_cornerAmbush));
                                    a.nextShout = now + 5f;
                                }
                                AmbushPartner(a, now);
                            }
                            // On timeout with the threat still unknown, the spot is dropped and
                            // cover is blocked for 3 s. With a known threat the routine keeps
                            // control this tick and peeks on a later tick.
                            if (now - a.cornerAmbushSince > a.cornerAmbushLen) {
                                EndCornerAmbush(a);
                                if (!known) {
                                    a.hasCoverSpot = false;
                                    a.wcCooldown = now + 3f;
                                    return false;
                                }
                                return true;
                            }
                            // The ambush waits at the fire spot, within 0.45 m.
                            if (Flat(a.pos, fireSpot) > 0.45f) {
                                GoTo(a, fireSpot, "corner-ambush");
                                return true;
                            }
                            a.forceStop = true;
                            SetSteer(a, face, 1f, "corner-ambush");
                            a.absSpeed = 0f;
                            if (C.ProneCover.Value) {
                                a.postureForce = 1;
                            }
                            return true;
                        }
                        if (a.cornerAmbushSince >= 0f) {
                            if (sprung && C.Comms.Value && now >= a.nextShout && Random.value < 0.5f) {
                                Say(a, Pick(s_ambushSprung));
                                a.nextShout = now + 4f;
                            }
                            EndCornerAmbush(a);
                        }
                        // The shooter counts as watching when its last look lies within 25° of the
                        // direction from it to the fire spot. Only corner peeks check this.
                        // Otherwise the sighting's reporter, if it is not this agent, may call out
                        // that the shooter turned away.
                        if (hasLive && !a.lowWall) {
                            Vector3 look = live.look;
                            Vector3 toSpot = fireSpot - live.pos;
                            toSpot.y = 0f;
                            watched = look.sqrMagnitude > 0.001f && toSpot.sqrMagnitude > 0.001f && Vector3.Angle(look, toSpot) < 25f;
                            if (!watched && !ReferenceEquals(live.by, a) && C.Comms.Value && Random.value < 0.25f && now >= live.by.nextShout) {
                                Say(live.by, Pick(s_turnedAway));
                                live.by.nextShout = now + 5f;
                            }
                        }
                        if (now < a.punishUntil) {
                            watched = false;
                        }
                        // While watched, the agent waits at cover for up to peekWaitMax, then
                        // peeks anyway.
                        if (watched && atCover && now - a.peekWaitSince < a.peekWaitMax) {
                            a.forceStop = true;
                            SetSteer(a, face, 1f, "wait-peek");
                            a.absSpeed = 0f;
                            a.ignoreInRange = true;
                            if (C.ProneCover.Value) {
                                a.postureForce = 1;
                            }
                            return true;
                        }
                        // The agent commits to the peek. The count feeds the peek limit, and a new
                        // wait cap of 0.8 to 2.8 s is rolled for next time.
                        a.peeking = true;
                        a.peekCount++;
                        a.peekWaitSince = -1f;
                        a.peekWaitMax = Random.Range(0.8f, 2.8f);
                        // A low peek is chosen 45% of the time, and only if a line from 0.95 m
                        // above the fire spot to the threat at 0.9 m is clear.
                        a.peekLow = C.ProneCover.Value && Random.value < 0.45f
                            && !Physics.Linecast(fireSpot + Vector3.up * 0.95f, threatPos + Vector3.up * 0.9f, m_mask);
                        if (C.Comms.Value && Random.value < 0.15f && now >= a.nextShout) {
                            SayLater(a, Pick(s_offAngle), 0.3f);
                            a.nextShout = now + 5f;
                        }
                    }
                    // peekSince is refreshed every tick while the agent walks to the fire spot, so
                    // the 2 s timeout below counts from arrival.
                    if (Flat(a.pos, fireSpot) > 0.45f) {
                        GoTo(a, fireSpot, a.lowWall ? "to-cover" : "peek");
                        a.peekSince = now;
                        return true;
                    }
                    a.forceStop = true;
                    a.mode = a.lowWall ? "fire-over-wall" : "peek";
                    // Only corner peeks lean: sideways, with a 0.35 bias toward the threat.
                    // FixedUpdate turns this into forces.
                    if (!a.lowWall && a.peekSide.sqrMagnitude > 0.01f) {
                        a.leaning = true;
                        a.leanDir = (a.peekSide + face * 0.35f).normalized;
                    }
                    // Behind a low wall, posture 1 is forced only when a line at 1 m height over
                    // the wall to the threat is clear.
                    if (a.lowWall && C.ProneCover.Value && !Physics.Linecast(a.coverSpot + Vector3.up * 1f, threatPos + Vector3.up * 1f, m_mask)) {
                        a.postureForce = 1;
                    }
                    if (a.peekLow && C.OffAngles.Value) {
                        a.postureForce = 1;
                    }
                    // The agent is turned toward the threat only while it has no visible target in
                    // range; otherwise facing is left to other code.
                    if (!a.data.inRange || !a.data.CanSeeTarget) {
                        SetSteer(a, face, 1f, a.mode);
                        a.absSpeed = 0f;
                    }
                    // After 2 s at the fire spot without a visible target in range, the spot is
                    // dropped with a 3 s cooldown.
                    if (now - a.peekSince > 2f && (!a.data.inRange || !a.data.CanSeeTarget)) {
                        a.hasCoverSpot = false;
                        a.wcCooldown = now + 3f;
                    }
                    return true;
                }
                // Reaching this point ends any peek. peekLimit is 1 to 3 because the integer
                // Random.Range excludes its upper bound. Once the limit is reached, the fire spot
                // is burned for 15 s, which adds 9 to nearby spots' scores in FindWallCover, and a
                // new search is allowed at once.
                if (a.peeking) {
                    a.peeking = false;
                    if (a.peekLimit <= 0) {
                        a.peekLimit = Random.Range(1, 4);
                    }
                    if (C.OffAngles.Value && a.peekCount >= a.peekLimit) {
                        a.burnSpot = a.lowWall ? a.coverSpot : a.peekSpot;
                        a.burnUntil = now + 15f;
                        a.peekCount = 0;
                        a.peekLimit = Random.Range(1, 4);
                        a.hasCoverSpot = false;
                        a.wcNext = now;
                        if (C.Comms.Value && Random.value < 0.3f && now >= a.nextShout) {
                            Say(a, Pick(s_changeAngle));
                            a.nextShout = now + 5f;
                        }
                        return false;
                    }
                }
                if (!atCover) {
                    GoTo(a, a.coverSpot, "to-cover");
                    return true;
                }
                a.forceStop = true;
                // The mode reads reload-cover while the weapon is cooling down.
                SetSteer(a, face, 1f, ready ? "in-cover" : "reload-cover");
                a.absSpeed = 0f;
                a.ignoreInRange = true;
                if (C.ProneCover.Value) {
                    a.postureForce = a.lowWall ? 2 : 1;
                }
                // A ready shooter with no fire option that has held for more than 2 s since the
                // search gives up the spot with a 4 s cooldown.
                if (ready && now - a.wcSince > 2f) {
                    a.hasCoverSpot = false;
                    a.wcCooldown = now + 4f;
                }
                return true;
            }
            // Melee agents only reach the spot and hold it; they go prone only behind low walls.
            if (Flat(a.pos, a.coverSpot) > 0.7f) {
                GoTo(a, a.coverSpot, "to-cover");
                return true;
            }
            a.forceStop = true;
            SetSteer(a, face, 1f, "in-cover");
            a.absSpeed = 0f;
            a.ignoreInRange = true;
            if (C.ProneCover.Value && a.lowWall) {
                a.postureForce = 1;
            }
            return true;
        }
        // Short, clear hops are steered directly; anything else goes through navigation.
        private void GoTo(Agent a, Vector3 p, string mode) {
            // Hops under 2.5 m with a clear line to 0.9 m above the target are steered through
            // SlideDir. Speed is 1 beyond 1.2 m and 0.6 closer in. Longer or blocked moves use
            // navigation. ignoreInRange is set in both cases.
            Vector3 delta = p - a.pos;
            delta.y = 0f;
            float dist = delta.magnitude;
            if (dist < 2.5f && !Physics.Linecast(a.pos, p + Vector3.up * 0.9f, m_mask)) {
                SetSteer(a, SlideDir(a.pos, delta / Mathf.Max(dist, 0.01f)), 1f, mode);
                a.absSpeed = dist > 1.2f ? 1f : 0.6f;
            } else {
                SetNav(a, p, mode, 1f);
            }
            a.ignoreInRange = true;
        }
        // Searches rings around the center for a spot with a wall between it and the threat,
        // scoring distance, range to the threat, peek options, off-angles and crossfire.
        private bool FindWallCover(Agent a, Vector3 threat, Vector3 center, float radius, out Vector3 cover, out Vector3 peek, out bool hasPeek, out bool lowWall, out Vector3 peekSide) {
            // If nothing qualifies, the outputs stay at the agent's own position and the method
            // returns false.
            cover = peek = a.pos;
            hasPeek = false;
            lowWall = false;
            peekSide = Vector3.zero;
            float best = float.MaxValue;
            // s_lastCross is reset per search and set only for the winning spot.
            s_lastCross = false;
            Agent shooter = a.ranged ? ThreatAgent(a) : null;
            // The search stops at the first ring larger than the radius.
            foreach (float ring in s_rings) {
                if (ring > radius) {
                    break;
                }
                // Ring 0 gets one probe, rings under 5 m get 12 and larger rings get 16. Rings
                // over 4 m are rotated half a step. Example: 16 probes at 8 m sit at 11.25°,
                // 33.75° and so on.
                int count = ring == 0f ? 1 : ring < 5f ? 12 : 16;
                for (int i = 0; i < count; i++) {
                    float ang = (i + (ring > 4f ? 0.5f : 0f)) * Mathf.PI * 2f / count;
                    Vector3 probe = center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * ring;
                    Vector3 spot = Snap(probe);
                    // A probe is rejected when snapping moves it more than 1.2 m.
                    if (Flat(spot, probe) > 1.2f) {
                        continue;
                    }
                    Vector3 chest = spot + Vector3.up * 0.9f;
                    Vector3 head = spot + Vector3.up * 1.5f;
                    Vector3 tdir = threat - chest;
                    tdir.y = 0f;
                    float tdist = tdir.magnitude;
                    if (tdist < 3f) {
                        continue;
                    }
                    tdir /= tdist;
                    // A spot needs a wall within 1.8 m toward the threat at chest height and a
                    // blocked line from the threat to the chest. It must also not be within 1.3 m
                    // of a mate's held spot.
                    if (!Physics.Raycast(chest, tdir, 1.8f, m_mask) || !Physics.Linecast(threat, chest, m_mask) || Claimed(spot, a)) {
                        continue;
                    }
                    // A wall is low when a line from head height, 1.5 m, reaches the threat.
                    bool low = !Physics.Linecast(head, threat, m_mask);
                    // Lower scores are better. Example: a spot 5 m from the agent and 2 m from the
                    // center scores 3.6.
                    float score = Flat(a.pos, spot) * 0.6f + Flat(spot, center) * 0.3f;
                    Vector3 peekAt = spot;
                    Vector3 side = Vector3.zero;
                    bool canPeek = false;
                    bool cross = false;
                    if (a.ranged) {
                        // Example: with a range of 20 and the threat 25 m away, the penalty is (25
                        // - 19) * 0.6 = 3.6.
                        if (tdist > a.attackRange * 0.95f) {
                            score += (tdist - a.attackRange * 0.95f) * 0.6f;
                        }
                        // A low wall earns -2.5. A full wall adds 4 with no peek spot, or 0.8 per
                        // metre of sidestep with one.
                        if (low) {
                            score -= 2.5f;
                        } else {
                            canPeek = FindPeek(spot, tdir, threat, out peekAt, out side);
                            if (!canPeek) {
                                score += 4f;
                            } else {
                                score += Flat(peekAt, spot) * 0.8f;
                            }
                        }
                        // The off-angle bonus grows with the angle from the shooter's look to the
                        // fire position, reaching -4 at 180°; 90° gives -2. Spots within 3.5 m of
                        // a burned spot get +9.
                        if (C.OffAngles.Value) {
                            Vector3 firePos = canPeek ? peekAt : spot;
                            Sighting seen;
                            if (shooter != null && Intel(a, shooter, IntelAge, out seen) && seen.look.sqrMagnitude > 0.001f) {
                                Vector3 look = seen.look;
                                Vector3 toFire = firePos - seen.pos;
                                toFire.y = 0f;
                                if (look.sqrMagnitude > 0.001f && toFire.sqrMagnitude > 0.001f) {
                                    score -= Vector3.Angle(look, toFire) / 180f * 4f;
                                }
                            }
                            if (Time.time < a.burnUntil && Flat(firePos, a.burnSpot) < 3.5f) {
                                score += 9f;
                            }
                        }
                        // Only the first qualifying mate is compared, because of the break. A mate
                        // qualifies when it faces a threat within 8 m of this one and stands
                        // within 30 m of the spot. An angle under 25° adds 2; an angle between 50°
                        // and 130° subtracts 3 and marks crossfire.
                        if (C.Crossfire.Value) {
                            Vector3 mine = (canPeek ? peekAt : spot) - threat;
                            mine.y = 0f;
                            foreach (Agent mate in m_team[a.team]) {
                                if (ReferenceEquals(mate, a) || !mate.ranged || mate.downed || !mate.hasCoverSpot || !mate.hasThreatPos
                                    || Flat(mate.threatPos, threat) > 8f || Flat(mate.pos, spot) > 30f) {
                                    continue;
                                }
                                Vector3 theirs = (mate.hasPeek && !mate.lowWall ? mate.peekSpot : mate.coverSpot) - threat;
                                theirs.y = 0f;
                                if (theirs.sqrMagnitude < 0.001f || mine.sqrMagnitude < 0.001f) {
                                    continue;
                                }
                                float angle = Vector3.Angle(theirs, mine);
                                if (angle < 25f) {
                                    score += 2f;
                                } else if (angle > 50f && angle < 130f) {
                                    score -= 3f;
                                    cross = true;
                                }
                                break;
                            }
                        }
                    }
                    // The strict comparison keeps the earliest spot among equal scores.
                    if (score < best) {
                        best = score;
                        cover = spot;
                        peek = peekAt;
                        hasPeek = canPeek;
                        lowWall = a.ranged && low;
                        peekSide = side;
                        s_lastCross = cross;
                    }
                }
                // After each ring the search stops once a score under 3 exists, which favours
                // nearer rings.
                if (best < 3f) {
                    break;
                }
            }
            return best < float.MaxValue;
        }
        /// <summary>
        /// Overload for callers that do not need the side direction.
        /// </summary>
        private bool FindPeek(Vector3 g, Vector3 tdir, Vector3 threat, out Vector3 peek) {
            Vector3 side;
            return FindPeek(g, tdir, threat, out peek, out side);
        }
        // A sidestep from the cover spot that is reachable and has a clear line to the threat.
        private bool FindPeek(Vector3 g, Vector3 tdir, Vector3 threat, out Vector3 peek, out Vector3 side) {
            // right is perpendicular to tdir on the ground. Offsets from s_peekOffs are tried in
            // order, left before right. The first spot that snaps within 0.6 m, has a clear
            // chest-height path from the cover and a clear line from 1.3 m, shifted 0.25 m
            // outward, to the threat at 0.8 m is returned.
            peek = g;
            side = Vector3.zero;
            Vector3 right = Vector3.Cross(Vector3.up, tdir);
            Vector3 target = threat + Vector3.up * 0.8f;
            foreach (float off in s_peekOffs) {
                for (int sign = -1; sign <= 1; sign += 2) {
                    Vector3 probe = g + right * (off * sign);
                    Vector3 spot = Snap(probe);
                    if (Flat(spot, probe) > 0.6f) {
                        continue;
                    }
                    if (!Physics.Linecast(g + Vector3.up * 0.9f, spot + Vector3.up * 0.9f, m_mask)
                        && !Physics.Linecast(spot + Vector3.up * 1.3f + right * (0.25f * sign), target, m_mask)) {
                        peek = spot;
                        side = right * sign;
                        return true;
                    }
                }
            }
            return false;
        }
        private void FixedUpdate() {
            if (!Running) {
                return;
            }
            // Each subsystem runs in its own try block, so an exception in one does not skip the
            // rest.
            try {
                MedicFixed();
            } catch {
            }
            try {
                PlayerDragFixed();
            } catch {
            }
            try {
                WeaponPoseFixed();
            } catch {
            }
            try {
                GripAssistFixed();
            } catch {
            }
            try {
                StairsFixed();
            } catch {
            }
            try {
                RoofLeanFixed();
            } catch {
            }
            try {
                WeaponShiftFixed();
            } catch {
            }
            try {
                WeaponCarryFixed();
            } catch {
            }
            try {
                UnstickFixed();
            } catch {
            }
            try {
                PostureFixed();
            } catch {
            }
            // Lean forces apply only with C.WallCover.Value set and a positive LeanStrength.
            if (!C.WallCover.Value) {
                return;
            }
            float now = Time.time;
            float lean = C.LeanStrength.Value;
            if (lean <= 0f) {
                return;
            }
            foreach (Agent a in m_agents) {
                // leaning is not cleared here. Forces stop once orderTime is more than 0.5 s old.
                if (!a.leaning || now - a.orderTime > 0.5f || a.data == null) {
                    continue;
                }
                // Rigidbodies are fetched once and cached on the agent.
                if (a.torsoRig == null && a.data.torso != null) {
                    a.torsoRig = a.data.torso.GetComponent<Rigidbody>();
                }
                if (a.headRig == null && a.data.head != null) {
                    a.headRig = a.data.head.GetComponent<Rigidbody>();
                }
                // Example: with a lean of 10, the torso gets 10, the head 13 and the hip -3.5.
                // This bends the body sideways rather than sliding it.
                if (a.torsoRig != null) {
                    a.torsoRig.AddForce(a.leanDir * lean, ForceMode.Acceleration);
                }
                if (a.headRig != null) {
                    a.headRig.AddForce(a.leanDir * (lean * 1.3f), ForceMode.Acceleration);
                }
                if (a.data.hip != null) {
                    a.data.hip.AddForce(-a.leanDir * (lean * 0.35f), ForceMode.Acceleration);
                }
            }
        }
        /// <summary>
        /// Only mates holding a spot count, and a spot is claimed within 1.3 m.
        /// </summary>
        private bool Claimed(Vector3 g, Agent self) {
            foreach (Agent mate in m_team[self.team]) {
                if (!ReferenceEquals(mate, self) && mate.hasCoverSpot && Flat(mate.coverSpot, g) < 1.3f) {
                    return true;
                }
            }
            return false;
        }
        // Before breaking into the open under a shooter's eye, ask for covering fire and wait briefly.
        private void CoverMeCheck(Agent a, float now) {
            // Movement start and stop are found by comparing this tick's mode with prevMode, so
            // this must run once per tick after the mode is chosen.
            string mode = a.mode;
            bool moving = mode != null && s_moveModes.Contains(mode);
            bool started = moving && !s_moveModes.Contains(a.prevMode ?? "");
            bool stopped = !moving && a.prevMode != null && s_moveModes.Contains(a.prevMode);
            a.prevMode = mode;
            // Stopping after an acknowledged request releases every mate covering this agent by
            // zeroing overwatchUntil.
            if (stopped && a.coverAcked) {
                a.coverAcked = false;
                if (Random.value < 0.4f) {
                    Say(a, Pick(s_coverDone));
                }
                foreach (Agent mate in m_team[a.team]) {
                    if (ReferenceEquals(mate.overwatchFor, a)) {
                        mate.overwatchUntil = 0f;
                    }
                }
                return;
            }
            // While waiting, prevMode keeps the real moving mode, so later ticks do not count as a
            // fresh start.
            if (moving && now < a.coverWaitUntil && !a.coverAcked) {
                a.absSpeed = 0f;
                a.mode = "wait-cover";
                a.prevMode = mode;
                return;
            }
            // A request is made only when movement starts, at most once every 7 s.
            if (!started || now < a.nextCoverReq || a.downed) {
                return;
            }
            Agent shooter = ExposedTo(a);
            if (shooter == null) {
                return;
            }
            a.nextCoverReq = now + 7f;
            a.coverAcked = false;
            // The agent waits up to 1 s. DeliverCoverMe then either acknowledges or clears this
            // wait.
            a.coverWaitUntil = now + 1f;
            Shout(a, MsgType.CoverMe, shooter, Pick(s_coverMe), now, null, 0, true);
            a.absSpeed = 0f;
            a.mode = "wait-cover";
            a.prevMode = mode;
        }
        /// <summary>
        /// Returns the nearest enemy shooter within 1.15 times its range that has a clear line from
        /// its eyes to 0.3 m above the agent. With m_mask 0, line of sight is assumed. The enemy
        /// team index is 1 - a.team.
        /// </summary>
        private Agent ExposedTo(Agent a) {
            Agent best = null;
            float bestDist = float.MaxValue;
            foreach (Agent e in m_team[1 - a.team]) {
                if (!e.ranged) {
                    continue;
                }
                float dist = Flat(e.pos, a.pos);
                if (dist > e.attackRange * 1.15f || dist >= bestDist) {
                    continue;
                }
                if (m_mask == 0 || !Physics.Linecast(EyePos(e), a.pos + Vector3.up * 0.3f, m_mask)) {
                    bestDist = dist;
                    best = e;
                }
            }
            return best;
        }
        // Up to two ready shooters who heard the call take the exposed teammate's threat.
        private void DeliverCoverMe(Msg m, float now) {
            Agent sender = m.sender;
            Agent threat = m.subject;
            if (sender == null || threat == null) {
                return;
            }
            int covering = 0;
            foreach (Agent mate in m_team[m.team]) {
                if (covering >= 2) {
                    break;
                }
                if (ReferenceEquals(mate, sender) || !mate.active || mate.downed || !mate.ranged) {
                    continue;
                }
                if (mate.mode != null && s_moveModes.Contains(mate.mode)) {
                    continue;
                }
                // Candidates are skipped when moving, rescuing, already on overwatch, out of
                // earshot, or more than 1.1 times their range from the threat. Reloading shooters
                // with more than 1.5 s left are also skipped.
                if (mate.rescueTarget != null || now < mate.overwatchUntil || !Perceives(mate, m, Flat(mate.pos, m.pos)) || Flat(mate.pos, threat.pos) > mate.attackRange * 1.1f) {
                    continue;
                }
                Weapon weapon = RangedWeapon(mate.data);
                if (weapon != null && weapon.IsOnCooldown() && weapon.internalCooldown - weapon.internalCounter > 1.5f) {
                    continue;
                }
                // Example: discipline 0.6, loyalty 0.5 and the same squad give 0.695. Being busy
                // with another visible target subtracts 0.25. The shooter accepts when willing
                // reaches Random.value * 0.8, so 0.8 or more always accepts.
                float willing = 0.45f * mate.discipline + 0.45f * mate.loyalty + (mate.squad == sender.squad ? 0.2f : 0f)
                    - (mate.data.inRange && mate.data.CanSeeTarget && !ReferenceEquals(mate.target, threat) ? 0.25f : 0f);
                if (willing < Random.value * 0.8f) {
                    continue;
                }
                // Overwatch and focus last 4 s, and nextRetarget 0 makes the new focus apply at
                // once.
                mate.overwatchFor = sender;
                mate.overwatchThreat = threat;
                mate.overwatchUntil = now + 4f;
                mate.focusTarget = threat;
                mate.focusUntil = now + 4f;
                mate.nextRetarget = 0f;
                // Only the first responder answers aloud.
                if (covering == 0) {
                    Say(mate, Pick(s_coverYes));
                    mate.nextShout = now + 2.5f;
                }
                covering++;
            }
            if (covering > 0) {
                sender.coverAcked = true;
                return;
            }
            // With no responders the wait is cleared, so the sender moves on next tick.
            sender.coverWaitUntil = 0f;
            if (Random.value < 0.35f) {
                SayLater(sender, Pick(s_coverNone), 0.6f);
            }
        }
        /// <summary>
        /// Returns true while holding overwatch. It ends early when the ward or threat was not seen
        /// this tick, the ward is downed, or a melee foe comes within 4 m.
        /// </summary>
        private bool Overwatch(Agent a, float now) {
            if (now >= a.overwatchUntil) {
                return false;
            }
            Agent ward = a.overwatchFor;
            Agent threat = a.overwatchThreat;
            if (ward == null || ward.seen != m_tick || ward.downed || threat == null || threat.seen != m_tick
                || a.meleeThreatClose && a.nearestEnemyDist < 4f) {
                a.overwatchUntil = 0f;
                return false;
            }
            a.focusTarget = threat;
            a.forceStop = true;
            a.absSpeed = 0f;
            a.mode = "covering";
            // The agent turns toward the threat only when it cannot already see a target in range.
            if (!a.data.inRange || !a.data.CanSeeTarget) {
                Vector3 toThreat = threat.pos - a.pos;
                toThreat.y = 0f;
                if (toThreat.sqrMagnitude > 0.001f) {
                    SetSteer(a, toThreat.normalized, 1f, "covering");
                }
            }
            return true;
        }
        /// <summary>
        /// With the default chance of 1 the roll always passes; otherwise it passes with that
        /// probability. A shout silences the agent for 4 s.
        /// </summary>
        private void CqbSay(Agent a, string[] pool, float now, float chance = 1f) {
            if (!C.Comms.Value || now < a.nextShout || Random.value > chance) {
                return;
            }
            Say(a, Pick(pool));
            a.nextShout = now + 4f;
        }
        /// <summary>
        /// Returns the distance to the first hit on m_mask, or max when nothing is hit.
        /// </summary>
        private float CqbRay(Vector3 o, Vector3 d, float max) {
            RaycastHit hit;
            if (!Physics.Raycast(o, d, out hit, max, m_mask)) {
                return max;
            }
            return hit.distance;
        }
        /// <summary>
        /// True for any mode NoDangerMode accepts and for the listed fight, cover, bait, lookout,
        /// regroup and siege modes.
        /// </summary>
        private static bool CqbSkipMode(string m) {
            return NoDangerMode(m) || m == "fight" || m == "in-cover" || m == "reload-cover" || m == "to-cover"
                || m == "wait-peek" || m == "rearguard" || m == "bait-go" || m == "bait-back" || m == "bait-show"
                || m == "to-lookout" || m == "clear-line" || m == "regroup-hold" || m == "siege" || m == "siege-go";
        }
    }
}
