/*
 * Scores enemies for each agent, runs the per-tick decision chain that hands an agent to one
 * behaviour, and supplies the cover, line-of-sight and steering helpers those behaviours share. It
 * also draws the on-screen labels and hooks a callout method in another loaded assembly.
 * PickTarget writes pickedTarget and keeps each enemy's attackers counter in step with agents'
 * targets. Decide tries behaviours in a fixed priority order and stops at the first that returns
 * true, then falls back to regrouping, formation, flanking and separation steering. Behaviours act
 * through SetSteer and SetNav, which write the agent's steer fields and its mode string.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Pathfinding;
using UnityEngine;
using Action = Landfall.TABS.AI.Actions.Action;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // ---------------- targeting ----------------

        private void PickTarget(Agent a, float now)
        {
            // Candidates come from the other team's list (indices 0 and 1, so 1 - team). With no
            // enemies left, the pick is cleared.
            List<Agent> list = m_team[1 - a.team];
            if (list.Count == 0) { a.pickedTarget = null; return; }
            // Only enemies within a slack beyond the nearest enemy are scored. For example,
            // nearest at 10 with slack 5 gives a 15 cutoff.
            float maxRange = a.nearestEnemyDist + C.TargetSearchSlack.Value;
            float gang = C.GangUpBonus.Value;
            float crowd = C.CrowdPenalty.Value;
            float wounded = C.WoundedBonus.Value;
            float coverBonus = C.CoverBonus.Value;
            float coverR = C.CoverRadius.Value;
            float selfBonus = C.SelfDefenseBonus.Value;
            float isoBonus = C.IsolatedBonus.Value;
            float hyst = C.Hysteresis.Value;
            float help = C.HelpBonus.Value;
            int crowdCap = C.MeleeCrowdCap.Value;

            // Help and focus requests count only while their timers run.
            Agent helpT = now < a.helpUntil ? a.helpTarget : null;
            Agent focus = now < a.focusUntil ? a.focusTarget : null;
            // A requested help target stays reachable by widening the range to just past its
            // distance.
            if (helpT != null) maxRange = Mathf.Max(maxRange, Flat(a.pos, helpT.pos) + 1f);

            TeamState tm = m_teams[a.team];
            // Organization is active (anchor set, phase not Brawl), so the line-holding terms
            // further down apply.
            bool gateSlots = C.Formation.Value && tm.anchorInit && tm.phase != OrgPhase.Brawl;

            Agent best = null;
            // Lower is better, and the loop keeps the minimum score.
            float bestScore = float.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                Agent t = list[i];
                if (!t.hasEntity) continue;
                float d = Flat(a.pos, t.pos);
                if (d > maxRange) continue;

                // Base score is flat distance over priority, so priority 2 at 10 m scores the same
                // as priority 1 at 5 m.
                float s = d / t.priority;
                // This agent's own attack is not counted when t is already its target, so staying
                // on a target does not make it look crowded.
                int att = t.attackers - (t == a.target ? 1 : 0);

                if (!a.ranged)
                {
                    // For melee, one attacker up to cap minus one earns the gang-up bonus, and
                    // each attacker from the cap upward adds the crowd penalty. Thick targets
                    // (over 1.2) allow three more. With a cap of 3 and 4 attackers, the penalty is
                    // 2 × crowd.
                    int cap = crowdCap + (t.thickness > 1.2f ? 3 : 0);
                    if (att >= 1 && att < cap) s -= gang;
                    else if (att >= cap) s += (att - cap + 1) * crowd;
                }
                else
                {
                    s -= Mathf.Min(att, 4) * 0.4f; // spread the fire
                    // Targets beyond attack range cost 0.5 per metre past it, pulling ranged picks
                    // toward what they can already hit.
                    if (d > a.attackRange) s += (d - a.attackRange) * 0.5f;
                }

                // The bonus grows as hp01 falls, and reaches the full wounded bonus at 0.
                s -= (1f - t.hp01) * wounded;

                Agent threat = t.target;
                // The target is engaging a friend within coverR, so attacking it protects that
                // friend.
                if (threat != null && threat.team == a.team && threat != a)
                {
                    float dFriend = Flat(a.pos, threat.pos);
                    if (dFriend < coverR)
                    {
                        // surprise angle: coming up on a friend from behind is worth much more
                        float b = coverBonus * (threat.ranged ? 1.7f : 1f);
                        Vector3 past = t.pos - threat.pos; past.y = 0f;
                        // past points from the friend to the enemy, so a dot below -0.2 with the
                        // friend's facing means the enemy is behind the friend. Example:
                        // coverBonus 2, ranged friend, enemy behind, friend at half coverR: b =
                        // 3.4 + 1.2 = 4.6, scaled by 0.75 to 3.45.
                        if (past.sqrMagnitude > 0.001f && Vector3.Dot(threat.fwd, past.normalized) < -0.2f) b += coverBonus * 0.6f;
                        s -= b * (1f - 0.5f * dFriend / coverR);
                    }
                }
                // Further bonuses apply to a target attacking this agent, an isolated target, a
                // requested help target and the focus target. Focus scales with discipline, so
                // discipline 0.5 gives 2.5.
                if (threat == a) s -= selfBonus;
                if (t.alliesNear == 0) s -= isoBonus;
                if (t == helpT) s -= help;
                if (t == focus) s -= 2.5f * (0.5f + a.discipline); // deliberate focus fire

                // Enemies in squad group 1 of a team in the Move phase without a pincer get a flat
                // 2 off.
                if (t.sqGroup == 1 && m_teams[t.team].man == ManPhase.Move && !m_teams[t.team].pincer) s -= 2f;

                // line holds: ranged pick from the front, other melee stay where the organization put them
                if (gateSlots && a.ranged && Flat(t.pos, tm.anchor) < 7f) s -= 3f;
                // A melee agent with a slot and no release pays 0.8 per metre that the target lies
                // farther from its slot than from itself, so enemies near the assigned slot win.
                if (gateSlots && !a.ranged && a.hasSlot && now >= a.releasedUntil) s += (Flat(t.pos, a.slot) - d) * 0.8f;

                // Hysteresis: another target must beat the current one by hyst to replace it. A
                // melee agent already in range gets 3 more, so it does not abandon a swing.
                if (t == a.target)
                {
                    s -= hyst;
                    if (!a.ranged && a.data.inRange) s -= 3f; // swing recovery
                }

                if (s < bestScore) { bestScore = s; best = t; }
            }

            // Counters change only when the pick changes. The old target is decremented only if it
            // is an enemy, since other modes can set target to a friend.
            if (best != null && best != a.target)
            {
                if (a.target != null && a.target.team != a.team) a.target.attackers--;
                best.attackers++;
            }
            // Only pickedTarget is written here, and a.target is left as it was.
            a.pickedTarget = best;
        }

        // ---------------- decision ----------------

        private void Decide(Agent a, float dt, float now)
        {
            Squad sq = m_squads[a.squad];
            TeamState tm = m_teams[a.team];
            bool inRange = a.data.inRange;

            // Each behaviour returns true when it has taken this agent for the tick, so the order
            // below is the priority order and earlier behaviours pre-empt later ones.
            if (C.Tactics.Value && C.Retreat.Value && Retreat(a, sq, now)) return;

            if (DodgeOrClearLine(a, now)) return;

            if (KiteDecide(a, now)) return;

            if (a.rescueTarget != null && Rescue(a, now, dt)) return;

            // medics tend the wounded before chasing anything
            if (a.isMedic && C.Medic.Value && MedicPatchUp(a, now, dt)) return;

            if (Overwatch(a, now)) return;

            if (PlayerOrderDecide(a, now, dt)) return;

            // Firing and roof actions count as engagement and refresh lastEngaged.
            if (FireDecide(a, now)) { a.lastEngaged = now; return; }
            if (RoofDecide(a, tm, now)) { a.lastEngaged = now; return; }
            if (PushDecide(a, now)) return;
            if (RearguardDecide(a, now)) return;
            if (BaitDecide(a, now)) return;
            if (SiegeDecide(a, now)) return;

            // Patrol tactics are skipped for a possessed agent.
            if (a.patrol != null && C.Patrols.Value && !(a.api != null && a.api.IsPossessed))
            {
                if (PatrolTacticDecide(a, a.patrol, now)) return;
            }

            if (ScoutDecide(a, now)) return;

            if (C.LoneSense.Value && LoneSense(a, sq, now)) return;

            if (SeekWeapon(a, now)) return;

            if (UpgradeWeapon(a, now)) return;

            if (RearGuardDecide(a, now)) return;

            if (Stare(a, now)) return;
            if (SuppressDecide(a, now)) return;

            if (PerchDecide(a, tm, now)) return;

            if (RoamDecide(a, tm, now)) return;

            if (C.WallCover.Value && WallCover(a, tm, now)) return;

            if (ProneCoverDecide(a, tm, now)) return;

            // These behaviours rely on physics casts, so they need a non-zero mask. Otherwise
            // noLos is reset so a stale no-sight timer does not carry over.
            if (a.ranged && C.RangedTactics.Value && m_mask != 0)
            {
                if (RangedHide(a, now)) return;
                if (RangedLos(a, dt, now)) return;
                if (HighGround(a, now)) return;
            }
            else a.noLos = 0f;

            if (PatrolDecide(a, now)) return;

            // Ambient patrol members skip maneuvers, hedgehog and organization lock, and fall
            // through to the generic handling.
            bool ambient = a.patrol != null && C.Patrols.Value;

            if (!ambient)
            {
                // Group 3 raids, other non-zero groups maneuver, and group 0 does neither.
                if (a.sqGroup == 3)
                {
                    if (RaidDecide(a, tm, now)) return;
                }
                else if (a.sqGroup != 0 && ManeuverDecide(a, tm, now)) return;

                if (tm.hedgehog && C.Formation.Value && HedgehogDecide(a, tm, now)) return;
            }

            // Same gate as gateSlots in PickTarget, plus a non-ambient check. While it holds,
            // cohesion, formation and advancing are suppressed below.
            bool orgLock = C.Formation.Value && tm.anchorInit && tm.phase != OrgPhase.Brawl && !ambient;
            if (orgLock && OrgDecide(a, tm, now, dt)) return;
            // An agent left in seek-angle mode keeps it and takes no further steering this tick.
            if (orgLock && a.mode == "seek-angle") return;

            if (inRange && !a.ranged) { a.mode = "fight"; return; }

            bool charging = now < a.chargeUntil;
            // With tactics off, every team behaves as if on Push.
            Tactic tac = C.Tactics.Value ? tm.tactic : Tactic.Push;

            bool advancingNow = sq.advancing && !charging && tac != Tactic.Assault && !orgLock;

            if (C.Cohesion.Value && !orgLock)
            {
                // Regroup can move a straggler to another squad and ends the tick. Formation only
                // adjusts speed and steering, so flanking can still run after it.
                if (Regroup(a, sq, tac)) return;
                if (advancingNow) Formation(a, sq, tm, now);
            }

            if (C.Tactics.Value && C.Cavalry.Value && a.isRider && !a.ranged && tac != Tactic.Defend && Hammer(a)) return;

            if (!advancingNow && !a.ranged && C.Flanking.Value) Flank(a, now, tac);

            // Separation is blended in. An existing steer gets half of it. Otherwise the agent
            // steers toward its target with 0.6 of it at weight 0.35, but only when not already
            // slowed below half speed by waiting or holding.
            if (!a.ranged && a.sep.sqrMagnitude > 0.0001f && !inRange)
            {
                if (a.steer)
                {
                    a.steerDir = Flatten(a.steerDir + a.sep * 0.5f, a.steerDir);
                }
                else if (a.target != null && a.speedMul > 0.5f)
                {
                    Vector3 dirT = a.target.pos - a.pos; dirT.y = 0f;
                    if (dirT.sqrMagnitude > 0.001f)
                        SetSteer(a, dirT.normalized + a.sep * 0.6f, 0.35f, a.mode == "" ? "spread" : a.mode);
                }
            }

            // Charging sets the mode only if no behaviour set one.
            if (charging && a.mode == "") a.mode = "charge!";
        }

        private bool Regroup(Agent a, Squad sq, Tactic tac)
        {
            // Only squads at or below minKeep break up, and they head for a larger friendly squad
            // of at least minHelp. Defend raises both thresholds and the radius 1.5×. Example: on
            // Defend, a squad of 3 looks for one of 6 or more within 1.5 × RegroupDistance.
            int minKeep = tac == Tactic.Defend ? 4 : 2;
            int minHelp = tac == Tactic.Defend ? 6 : 4;
            float radius = C.RegroupDistance.Value * (tac == Tactic.Defend ? 1.5f : 1f);

            // With an enemy within 8 m, or a ranged agent already near its preferred range, the
            // agent stays and fights.
            if (sq.count > minKeep || a.nearestEnemyDist < 8f) return false;
            if (a.ranged && a.data.distanceToTarget <= a.prefRange + 1f) return false;

            Squad best = null;
            float bestD = radius;
            foreach (Squad o in m_squads)
            {
                if (o == sq || o.team != a.team || o.count < minHelp || o.count <= sq.count) continue;
                float d = Flat(a.pos, o.center);
                // The chosen squad must also be closer than the nearest enemy, so the agent does
                // not run through the fight.
                if (d < bestD && d < a.nearestEnemyDist) { bestD = d; best = o; }
            }
            if (best == null) return false;

            Vector3 dir = best.center - a.pos; dir.y = 0f;
            // Within 1 m of the squad centre, the agent counts as arrived.
            if (dir.sqrMagnitude < 1f) return false;

            SetNav(a, best.center, "regroup", 1f);
            return true;
        }

        private void Formation(Agent a, Squad sq, TeamState tm, float now)
        {
            // While the team holds, melee screen the ranged group. Only a melee agent more than
            // 2.5 m ahead of the ranged centre along the front is slowed to 0.06. With no ranged
            // units, front is 99, so every melee agent holds.
            if (C.Tactics.Value && tm.Holding(now) && !a.ranged)
            {
                float front = tm.rangedCount > 0 ? Vector3.Dot(a.pos - tm.rangedCenter, tm.front) : 99f;
                if (front > 2.5f) { a.speedMul = 0.06f; a.mode = "hold"; return; } // must be strongly out of position
                a.mode = "screen";
                return;
            }

            if (sq.count < 2) return;
            Vector3 off = a.pos - sq.center; off.y = 0f;
            float along = Vector3.Dot(off, sq.front);
            // Example: LeashBase 3, 9 members, discipline 0.5 gives a leash of 3 + 1.5 + 0.75 =
            // 5.25.
            float leash = C.LeashBase.Value + Mathf.Sqrt(sq.count) * 0.5f + (1f - a.discipline) * 1.5f;

            if (a.ranged)
            {
                // shoot from behind the line
                if (sq.melee > 0)
                {
                    // Unless the agent is at least 0.5 m behind the melee centre along the front,
                    // it slows to 0.45 so the line moves past it.
                    if (Vector3.Dot(a.pos - sq.meleeCenter, sq.front) > -0.5f) { a.speedMul = 0.45f; a.mode = "behind-line"; return; }
                }
                else if (along > leash)
                {
                    // Speed falls linearly from 1 to MinWaitSpeed over the 3 m past the leash.
                    // Being 1.5 m past gives the midpoint.
                    a.speedMul = Mathf.Lerp(1f, C.MinWaitSpeed.Value, Mathf.Clamp01((along - leash) / 3f));
                    a.mode = "wait";
                }
                return;
            }

            if (along > leash)
            {
                a.speedMul = Mathf.Lerp(1f, C.MinWaitSpeed.Value, Mathf.Clamp01((along - leash) / 3f));
                a.mode = "wait";
            }

            // across is the sideways part of the offset. With 4 members, wideLimit is 4.9.
            Vector3 across = off - sq.front * along;
            float wideLimit = 2.5f + Mathf.Sqrt(sq.count) * 1.2f;
            if (along < -leash || across.magnitude > wideLimit)
            {
                // Stragglers behind or too wide steer toward a point 1.5 m ahead of the squad
                // centre, unless a wall within 1.5 m blocks that way.
                Vector3 slot = sq.center + sq.front * 1.5f - a.pos; slot.y = 0f;
                if (slot.sqrMagnitude > 0.25f && !Blocked(a.pos, slot.normalized, 1.5f))
                    SetSteer(a, slot.normalized, 0.45f, "close-up");
            }
        }

        private void Flank(Agent a, float now, Tactic tac)
        {
            Agent t = a.target;
            // Flanking applies only to an enemy that others are already engaging.
            if (t == null || t.team == a.team || t.engageCount == 0) return;

            Vector3 aw = a.pos - t.pos; aw.y = 0f;
            float dist = aw.magnitude;
            float engageR = a.attackRange + t.thickness + 0.4f;
            // The agent skips flanking if it is already within striking reach, beyond FlankRange,
            // or on top of the target.
            if (dist < engageR + 0.3f || dist > C.FlankRange.Value || dist < 0.01f) return;

            // Within 3.5 m, one engager is taken to be this agent, so it does not flank a target
            // that only it is fighting.
            if (t.engageCount - (dist < 3.5f ? 1 : 0) <= 0) return;
            Vector3 rallyDir = t.engageSum / t.engageCount;
            // engageSum averages the engagers' directions. A short mean means they surround the
            // target, so there is no open side to take.
            if (rallyDir.magnitude < 0.25f) return;
            rallyDir.y = 0f; rallyDir.Normalize();

            Vector3 awUnit = aw / dist;
            // The sign of the cross product's y tells which side of the rally line the agent is
            // on. Near zero, the agent's stored side is used.
            float sign = Vector3.Cross(rallyDir, awUnit).y;
            int side;
            if (Mathf.Abs(sign) > 0.15f) side = sign > 0f ? 1 : -1;
            else side = a.side;

            // stickiness: commit to the first choice for a while, else balance the sides
            if (now < a.flankPreferUntil && a.flankPrefer != 0) side = a.flankPrefer;
            else if (t.flankR - t.flankL >= 2) side = -1;
            else if (t.flankL - t.flankR >= 2) side = 1;

            float angle = C.FlankAngle.Value + (tac == Tactic.Assault ? 25f : 0f);
            Vector3 flankDir = Quaternion.AngleAxis(side * angle, Vector3.up) * rallyDir; // rallyDir is unit
            if (Vector3.Angle(awUnit, flankDir) < 25f) return; // already covering that side

            // Turning at most 60° per call makes the path arc around the target instead of cutting
            // through it.
            Vector3 to = Vector3.RotateTowards(awUnit, flankDir, Mathf.Deg2Rad * 60f, 0f);
            // Reach lies between engageR and engageR + 1.5 and stays at least 0.5 m inside the
            // current distance. Example: engageR 2, dist 5 gives 3.5.
            float reach = Mathf.Max(engageR, Mathf.Min(dist - 0.5f, engageR + 1.5f));
            Vector3 want = t.pos + to * reach - a.pos; want.y = 0f;
            if (want.sqrMagnitude < 0.2f) return;

            SetSteer(a, want.normalized, C.FlankWeight.Value, side > 0 ? "flank-R" : "flank-L");
            a.flankTarget = t;
            a.flankSide = side;
            if (C.Comms.Value) MaybeCallFlank(a, t, side, now);
        }

        private bool RangedHide(Agent a, float now)
        {
            // Hiding applies only under ranged fire with no melee close, and clearing hasCover
            // forces a fresh search later.
            if (a.rangedThreat == 0 || a.meleeThreatClose) { a.hasCover = false; return false; }

            Weapon gun = RangedWeapon(a.data);
            if (gun == null) return false;
            // Remaining cooldown divided by the attack speed multiplier (floored at 0.1) gives the
            // seconds until the next shot.
            float reload = (gun.internalCooldown - gun.internalCounter) / Mathf.Max(0.1f, gun.attackSpeedM);
            if (reload < C.HideMinReload.Value) { a.hasCover = false; return false; } // short reload: stay and shoot

            // threatSum over rangedThreat gives the mean threat position, which FindCover treats
            // as the shooter's location.
            Vector3 threat = a.threatSum / a.rangedThreat;
            // Cover is searched at most once a second, and a found point is kept for 3 s.
            if (!a.hasCover || now >= a.coverUntil)
            {
                if (now >= a.nextCoverSearch)
                {
                    a.nextCoverSearch = now + 1f;
                    a.hasCover = FindCover(a.pos, threat, out a.coverPoint);
                    a.coverUntil = now + 3f;
                }
            }
            if (!a.hasCover) return false;

            a.ignoreInRange = true; // otherwise they plant in RangedAttack and never back off
            Vector3 d = a.coverPoint - a.pos; d.y = 0f;
            // Beyond 0.7 m the agent paths to cover. Once there it faces the threat and stops.
            if (d.magnitude > 0.7f) SetNav(a, a.coverPoint, "to-cover", 1f);
            else
            {
                Vector3 away = threat - a.pos; away.y = 0f;
                SetSteer(a, away.sqrMagnitude > 0.001f ? away.normalized : a.fwd, 1f, "hide");
                a.absSpeed = 0f;
            }
            return true;
        }

        private bool RangedLos(Agent a, float dt, float now)
        {
            Agent t = a.target;
            if (t == null || t.team == a.team) { a.noLos = 0f; return false; }

            // Seeking a corner applies only when the target is within 1.15 × attack range yet not
            // visible. Otherwise both timers reset.
            if (a.data.distanceToTarget > a.attackRange * 1.15f || a.data.CanSeeTarget) { a.noLos = 0f; a.losUntil = 0f; return false; }

            a.noLos += dt;
            if (a.noLos < C.LosSeekDelay.Value) return false;

            if (now >= a.losUntil)
            {
                // On failure noLos becomes -1, so the next try waits LosSeekDelay + 1 s.
                if (!FindLosPoint(a, t, out a.losPoint)) { a.noLos = -1f; return false; }
                a.losUntil = now + 2f;
            }

            Vector3 d = a.losPoint - a.pos; d.y = 0f;
            // On arrival losUntil is cleared, so the next blocked view triggers a new search.
            if (d.magnitude < 0.5f) { a.losUntil = 0f; return false; }

            SetNav(a, a.losPoint, "check-corner", 1f);
            a.ignoreInRange = true;
            return true;
        }

        private bool FindCover(Vector3 pos, Vector3 threat, out Vector3 best)
        {
            best = pos;
            float bestScore = float.MaxValue;
            Vector3 awayDir = threat - pos; awayDir.y = 0f;
            awayDir = awayDir.sqrMagnitude > 0.001f ? awayDir.normalized : Vector3.forward;
            float r = C.CoverSearchRadius.Value;
            // There are three rings of 12 points each, 30° apart. The first ring with any valid
            // point returns, so nearer rings always win.
            float[] radii = { 1.5f, r * 0.55f, r };

            foreach (float rad in radii)
            {
                for (int i = 0; i < 12; i++)
                {
                    float ang = i * 30f * Mathf.Deg2Rad;
                    Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    if (!Ground(pos + dir * rad, out Vector3 g)) continue;

                    Vector3 eye = g + Vector3.up * 0.9f;
                    // A point must be reachable in a straight line, and the lines from the threat
                    // to 0.9 m and 1.4 m above its ground must both be blocked.
                    if (Physics.Linecast(pos, eye, m_mask)) continue;                  // can't even get there
                    if (!Physics.Linecast(threat, eye, m_mask)) continue;              // doesn't hide us
                    if (!Physics.Linecast(threat, eye + Vector3.up * 0.5f, m_mask)) continue;

                    // awayDir actually points toward the threat, so points within about 66° of it
                    // cost 2 more. Inside a ring, this makes the threat-side points lose.
                    float score = rad + (Vector3.Dot(dir, awayDir) > 0.4f ? 2f : 0f); // nearest, preferring away-side
                    // The ground point is lifted back to the agent's own height.
                    if (score < bestScore) { bestScore = score; best = g + Vector3.up * (pos.y - g.y); }
                }
                if (bestScore < float.MaxValue) return true;
            }
            return false;
        }

        private bool FindLosPoint(Agent a, Agent t, out Vector3 point)
        {
            point = a.pos;
            Vector3 toward = t.pos - a.pos; toward.y = 0f;
            if (toward.sqrMagnitude < 0.001f) return false;
            toward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, toward);

            // own-side first
            foreach (float side in new[] { 1.5f, 3f, 4.5f })
            {
                for (int s = 0; s < 2; s++)
                {
                    int sign = s == 0 ? a.side : -a.side;
                    Vector3 p = a.pos + right * (side * sign) + toward * 0.5f;
                    if (!Ground(p, out Vector3 g)) continue;

                    Vector3 eye = g + Vector3.up * 1f;
                    if (Physics.Linecast(a.pos, eye, m_mask)) continue;
                    // Sight is checked from 1.3 m above ground to the target's position.
                    if (Physics.Linecast(eye + Vector3.up * 0.3f, t.pos, m_mask)) continue;

                    point = eye;
                    a.side = sign;
                    return true;
                }
            }
            return false;
        }

        private bool Ground(Vector3 p, out Vector3 g)
        {
            // The ray starts 3 m above p and reaches 8 m, so it finds ground up to 5 m below p.
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit h, 8f, m_mask)) { g = h.point; return true; }
            g = p; return false;
        }

        private bool Blocked(Vector3 from, Vector3 dir, float dist)
        {
            // With an empty mask, nothing counts as blocked.
            return m_mask != 0 && Physics.Raycast(from, dir, dist, m_mask);
        }

        private bool HasLos(Vector3 from, Vector3 to)
        {
            // Both ends are raised 0.4 m. With an empty mask, sight is assumed.
            return m_mask == 0 || !Physics.Linecast(from + Vector3.up * 0.4f, to + Vector3.up * 0.4f, m_mask);
        }

        private static Weapon RangedWeapon(DataHandler d)
        {
            WeaponHandler wh = d.weaponHandler;
            if (wh == null) return null;
            // The right hand is checked first.
            if (wh.rightWeapon != null && wh.rightWeapon.isRange) return wh.rightWeapon;
            if (wh.leftWeapon != null && wh.leftWeapon.isRange) return wh.leftWeapon;
            return null;
        }

        private static void SetSteer(Agent a, Vector3 dir, float weight, string mode)
        {
            dir.y = 0f;
            // A near-zero direction leaves every steer field and the mode unchanged.
            if (dir.sqrMagnitude < 0.0001f) return;
            a.steer = true;
            a.steerDir = dir.normalized;
            a.steerWeight = Mathf.Clamp01(weight);
            a.mode = mode;
        }

        private static Vector3 Flatten(Vector3 v, Vector3 fallback)
        {
            v.y = 0f;
            // A near-vertical or zero vector returns the fallback instead of normalizing.
            return v.sqrMagnitude > 0.0001f ? v.normalized : fallback;
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            // Distance in the horizontal plane only, ignoring height.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private void Flash(string msg)
        {
            m_flash = msg;
            // Real time is used, so the banner's duration ignores the game's time scale.
            m_flashUntil = Time.realtimeSinceStartup + 2.5f;
            TacticalPlugin.Log.LogInfo(msg);
        }

        // ---------------- gui ----------------

        private void OnGUI()
        {
            // Styles are built lazily because GUI.skin is only usable inside OnGUI.
            if (m_style == null)
            {
                m_style = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                m_bigStyle = new GUIStyle(m_style) { fontSize = 22 };
                m_bubbleStyle = new GUIStyle(GUI.skin.box) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
                m_bubbleStyle.normal.textColor = Color.white;
            }

            if (m_flash != null && Time.realtimeSinceStartup < m_flashUntil)
            {
                GUI.Label(new Rect(0f, 40f, Screen.width, 40f), m_flash, m_bigStyle);
            }

            // An open menu frees the cursor and replaces all world drawing. Draw errors are logged
            // instead of breaking the GUI pass.
            if (m_menuOpen)
            {
                FreeCursor();
                try { DrawMenu(); } catch (Exception e) { TacticalPlugin.Log.LogWarning("Menu draw failed: " + e.Message); }
                return;
            }

            if (!Running) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            DrawSpectateBar();

            // The spectate camera swap is undone in finally, even if world drawing throws.
            bool specCam = SpecApply(cam);
            try { OnGuiWorld(cam); }
            finally { if (specCam) SpecRestore(); }
        }

        private void OnGuiWorld(Camera cam)
        {
            DrawPlayerHints();
            DrawPopups(cam);
            DrawCommandFeedback(cam);

            if (C.Bubbles.Value)
            {
                DrawTactics();
                DrawBubbles(cam);
            }

            if (!C.DebugLabels.Value) return;
            foreach (Agent a in m_agents)
            {
                if (a.hasSlot && C.Formation.Value)
                {
                    // Screen y is flipped because GUI rectangles start top-left while screen
                    // points start bottom-left. A negative z means the point is behind the camera.
                    Vector3 ps = cam.WorldToScreenPoint(a.slot);
                    if (ps.z > 0f)
                    {
                        GUI.color = a.team == 0 ? new Color(1f, 0.4f, 0.3f, 0.8f) : new Color(0.4f, 0.6f, 1f, 0.8f);
                        GUI.Label(new Rect(ps.x - 10f, Screen.height - ps.y - 10f, 20f, 20f),
                            a.role == Role.Shield ? "#" : a.role == Role.Ranged ? "o" : "+", m_style);
                    }
                }

                if (a.mode == "" || a.unit == null) continue;
                Vector3 p = cam.WorldToScreenPoint(a.pos + Vector3.up * 1f);
                if (p.z < 0f) continue;
                GUI.color = a.team == 0 ? new Color(1f, 0.55f, 0.5f) : new Color(0.55f, 0.75f, 1f);
                GUI.Label(new Rect(p.x - 60f, Screen.height - p.y - 10f, 120f, 20f), a.isMedic ? "+" + a.mode + Loc.T(" [медик]") : a.mode, m_style);
            }
            // GUI.color is global, so it is reset for later GUI code.
            GUI.color = Color.white;
        }

        private bool Buddy(Agent r, Agent w)
        {
            // Buddy aid applies only between members of the same patrol, with both options on.
            return r != null && w != null && r.patrol != null && r.patrol == w.patrol && C.Patrols.Value && C.BuddyAid.Value;
        }

        private void BuddySeek(Agent w, float now)
        {
            PatrolGroup g = w.patrol;
            if (g == null || !C.Patrols.Value || !C.BuddyAid.Value || !C.Medic.Value) return;
            // Distance is measured to the downed unit's main rigidbody when it has one.
            Vector3 wpos = w.data.mainRig != null ? w.data.mainRig.position : w.pos;

            Agent best = null;
            // The search radius is RescueRadius but never under 40.
            float bestD = Mathf.Max(C.RescueRadius.Value, 40f);
            foreach (Agent m in g.m)
            {
                // Members that are inactive, downed, already rescuing, on cooldown, possessed or
                // near enemies are skipped.
                if (m == w || !m.active || m.downed || m.rescueTarget != null || now < m.rescueCooldown) continue;
                if (m.api != null && m.api.IsPossessed) continue;
                if (m.meleeAttackersClose > 0 && m.nearestEnemyDist < 3f) continue;
                if (m.nearestEnemyDist < 4f) continue; // not sent into a brawl in progress
                float d = Flat(m.pos, wpos);
                if (d < bestD) { bestD = d; best = m; }
            }
            if (best == null) return;

            // The rescuer's revive progress and drag state restart, and the downed unit is linked
            // back to it.
            best.rescueTarget = w;
            best.reviveProgress = 0f;
            best.dragging = false;
            w.rescuer = best;
            // Shouts are limited to one per 3 s per rescuer.
            if (C.Comms.Value && now >= best.nextShout)
            {
                Say(best, Pick(s_buddyGo));
                best.nextShout = now + 3f;
            }
        }

        private void CineBridgeTick()
        {
            // The search retries every 5 s and gives up after 24 attempts, about two minutes.
            if (s_cineDone || Time.realtimeSinceStartup < s_cineNextTry) return;
            s_cineNextTry = Time.realtimeSinceStartup + 5f;
            if (++s_cineTries > 24) { s_cineDone = true; return; }

            Type sq = null;
            foreach (Assembly aasm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (aasm.GetName().Name != "TABSCinematicOverhaul") continue;
                sq = aasm.GetType("CinematicOverhaul.SquadCommander");
                if (sq == null) break;

                foreach (Type ct in aasm.GetTypes())
                {
                    foreach (FieldInfo f in ct.GetFields(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public))
                    {
                        // Each string in a static string[] field named Say… is mapped to that
                        // field's name. The first field wins for duplicate lines, and unreadable
                        // fields are ignored.
                        if (f.FieldType != typeof(string[]) || !f.Name.StartsWith("Say")) continue;
                        try
                        {
                            string[] arr = f.GetValue(null) as string[];
                            if (arr != null) foreach (string s in arr) if (s != null && !s_cineKind.ContainsKey(s)) s_cineKind[s] = f.Name;
                        }
                        catch { }
                    }
                }
                break;
            }
            if (sq == null) return;
            // Done is set before patching, so a failed patch is not retried.
            s_cineDone = true;

            try
            {
                MethodInfo say = AccessTools.Method(sq, "Say", new[] { AccessTools.TypeByName("CinematicOverhaul.OverhaulUnit"), typeof(int), typeof(string) });
                s_cineUnitField = AccessTools.Field(AccessTools.TypeByName("CinematicOverhaul.OverhaulUnit"), "unit");
                if (say == null) { TacticalPlugin.Log.LogWarning("Cinematic Overhaul found, but its Say() was not: callouts not intercepted."); return; }

                // CineSayPrefix becomes a Harmony prefix on the matching Say method.
                new Harmony("tabs.tactical.squads.cine").Patch(say, prefix: new HarmonyMethod(typeof(Brain), nameof(CineSayPrefix)));
                TacticalPlugin.Log.LogInfo(string.Format("Cinematic Overhaul callouts intercepted ({0} lines known).", s_cineKind.Count));
            }
            catch (Exception e) { TacticalPlugin.Log.LogWarning("Cinematic Overhaul patch failed: " + e.Message); }
        }

        private static bool CineSayPrefix(object who, int team, string text)
        {
            // Returning true lets the original Say run. Every other path returns false, which
            // suppresses it.
            if (!TacticalPlugin.C.CineBlock.Value) return true;
            try
            {
                Brain b = Instance;
                if (!TacticalPlugin.C.CineReplace.Value || b == null || who == null || s_cineUnitField == null || text == null) return false;
                string kind; string[] lines;
                // A line replaces the original only when its field kind has replacement lines and
                // its unit maps to a tracked agent.
                if (!s_cineKind.TryGetValue(text, out kind) || !s_cineMap.TryGetValue(kind, out lines)) return false;
                var u = s_cineUnitField.GetValue(who) as Landfall.TABS.Unit;
                Agent a;
                if (u == null || u.data == null || !b.m_byData.TryGetValue(u.data, out a)) return false;
                // The agent's own shout timer gets a 4 s allowance before the line is dropped.
                if (Time.time < a.nextShout - 4f) return false;

                b.Say(a, lines[UnityEngine.Random.Range(0, lines.Length)]);
            }
            catch { }
            return false;
        }

        private void AmbushPartner(Agent a, float now)
        {
            // A living, active partner is kept.
            if (a.ambushPartner != null && a.ambushPartner.active && !a.ambushPartner.downed) return;
            a.ambushPartner = null;
            Agent best = null;
            float bestD = 10f;
            foreach (Agent v in m_team[a.team])
            {
                if (v == a || !v.active || v.downed || v.isMedic) continue;
                if (v.api != null && v.api.IsPossessed) continue;
                // Candidates must be free of every other assignment: auto orders, no rescue, evac,
                // scouting, partner or corner ambush.
                if (v.pOrder != Order.Auto || v.rescueTarget != null || v.evac || v.scoutFor != null || v.ambushPartner != null || v.cornerAmbushSince >= 0f) continue;
                float d = Flat(v.pos, a.pos);
                if (d < bestD) { bestD = d; best = v; }
            }
            if (best == null) return;

            a.ambushPartner = best;
            // A ranged partner holds with 50% chance; every other partner scouts for this agent.
            bool wantsHold = best.ranged && UnityEngine.Random.value < 0.5f;
            if (wantsHold)
            {
                best.holdOrderUntil = now + a.cornerAmbushLen;
                best.holdBy = a;
                best.cornerPlanSpot = new Vector3(9999f, 0f, 9999f);
            }
            else
            {
                best.scoutFor = a;
                best.hasScoutSpot = false;
                best.nextScoutReport = now + 4f;
            }
            // The request and a delayed acknowledgement 1.6 s later both set a 4 s shout cooldown.
            if (C.Comms.Value)
            {
                Say(a, Pick(wantsHold ? s_askHold : s_askScout));
                a.nextShout = now + 4f;
                SayLater(best, Pick(wantsHold ? s_ackHold : s_ackScout), 1.6f);
                best.nextShout = now + 4f;
            }
        }
    }
}
