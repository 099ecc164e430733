/*
 * Runs one decision tick for every unit the mod controls. Think collects live units, leaves early
 * when none or only editor mannequins remain, then rebuilds the agent snapshot in Refresh.
 * Relations resets and fills the per-agent threat, ally and enemy tallies, and its unions are what
 * BuildSquads turns into squads. Team-level passes and target picking follow, and after them a
 * fixed per-agent chain with Decide at its centre. Agents persist across ticks in m_byApi, and an
 * agent reference counts as live only while its seen equals the current m_tick.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tasks;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Called each tick with the frame delta. The order of the passes below matters, because
        /// later passes read fields that earlier ones write.
        /// </summary>
        void Think(float dt)
        {
            World world = World.Active;
            // A missing world, team system or unit list all lead to the same early exit below.
            TeamSystem teams = world == null ? null : world.GetExistingManager<TeamSystem>();
            List<Unit> units = teams == null ? null : teams.GetAllUnits();
            // Editor mannequins don't count.
            if (units == null || units.Count == 0) { if (Running) Shutdown(); return; }
            // With an editor handler present, the tick goes on only if at least one unit is not a
            // mannequin. Shutdown runs only while Running is set, so repeated empty ticks call it
            // once.
            Component eh = EditorHandler();
            if (eh != null)
            {
                bool any = false;
                for (int i = 0; i < units.Count && !any; i++)
                    if (units[i] != null && !IsEditorMannequin(units[i], eh)) any = true;
                if (!any) { if (Running) Shutdown(); return; }
            }

            // Running is set on the first tick that has real units.
            if (!Running)
            {
                Running = true;
                TacticalPlugin.Log.LogInfo($"[Tactical] engaged, {units.Count} units");
            }
            // m_tick is the stamp Refresh writes into each agent's seen. Passes compare the two to
            // drop references to agents that vanished.
            m_tick++;
            float now = Time.time;

            Refresh(units);
            // Refresh can filter out every unit (dead, pooled, no API, team outside 0..1). The
            // rest of the tick is then skipped, but Running stays set.
            if (m_agents.Count == 0) return;

            // Must run before BuildSquads: it resets each agent's uf to its own index and performs
            // the unions that BuildSquads reads.
            Relations();
            BuildSquads();
            AdaptTick(now);
            ScanProjectiles(now);
            // The cover budget is refilled every tick, so cover searches are capped per tick
            // across all agents, not per agent.
            m_coverBudget = 8;
            if (C.Medic.Value) MedicTick(now);
            if (C.Tactics.Value || C.Formation.Value) EvaluateTeams(now);
            if (C.Formation.Value) OrgUpdate(now, dt);
            PatrolUpdate(now);
            if (C.Comms.Value) Communicate(now);
            // Overrides are rebuilt from scratch each tick. An agent that fails the checks below
            // has no entry and falls back to the game's own targeting.
            TargetOverrides.Clear();
            if (C.Targeting.Value)
                foreach (Agent a in m_agents)
                {
                    // Only agents using enemy least-weight targeting, holding an entity, active
                    // and on a smart team get a picked target.
                    if (!a.enemyTargeting || !a.hasEntity || !a.active || !TeamSmart(a.team)) { a.pickedTarget = null; continue; }
                    // A pick whose seen is not this tick belongs to a unit that is gone, which
                    // forces an immediate re-pick.
                    if (a.pickedTarget != null && a.pickedTarget.seen != m_tick) a.pickedTarget = null;
                    if (now >= a.nextRetarget || a.pickedTarget == null)
                    {
                        PickTarget(a, now);
                        // The interval is jittered by 0.8 to 1.25. With an interval of 2 s, the
                        // next re-pick lands 1.6 to 2.5 s later, so agents don't all re-score on
                        // the same tick.
                        a.nextRetarget = now + C.RetargetInterval.Value * UnityEngine.Random.Range(0.8f, 1.25f);
                    }
                    if (a.pickedTarget != null && a.pickedTarget.hasEntity)
                    {
                        TargetOverrides[a.entity] = a.pickedTarget.entity;
                        // Copying the pick into a.target lets the passes later this tick act on
                        // it, rather than on the target Refresh read from the game.
                        a.target = a.pickedTarget;
                    }
                }
            IntelTick(now);
            // Each of these passes is wrapped so an exception in one is swallowed and does not end
            // the tick.
            try { AlarmTick(now); } catch { }
            try { CorpseTick(now); } catch { }
            try { ContactRelayTick(now); } catch { }
            try { SearchGroupTick(now); } catch { }
            try { SearchGridTick(now); } catch { }
            SmartTick(now);
            SiegeTick(now);
            // These budgets are refilled just before the per-agent loop that spends them.
            m_perchBudget = 3; m_fireBudget = 2; m_roofBudget = 2; m_winBudget = 3;
            m_wbPathBudget = 6;
            try { BurnTick(Time.time); } catch { }
            try { HeightRangeTick(); } catch { }
            foreach (Agent a in m_agents)
            {
                // Orders are cleared for every agent, even skipped ones, so an inactive or downed
                // agent keeps no stale order.
                a.ClearOrders();
                a.orderTime = now;
                if (!a.active || a.downed || !TeamSmart(a.team)) continue;
                // Weapon decision first — it moves the mask, and every pass
                // after that reads the blob.
                WeaponShiftTick(a, now);
                try { StaleIntelCheck(a, now); } catch { }
                Decide(a, dt, now);
                FixWallStare(a, now);
                // While a push or close-in commitment is running, bounding, CQB posting and danger
                // crossing are skipped so they don't pull the unit off its commitment.
                bool committed = now < a.pushUntil || now < a.closeUntil;
                if (!committed) Bounding(a, now);
                if (!committed) CqbPost(a, now);
                if (!committed) DangerCrossing(a, now);
                try { WallFight(a, now); } catch { }
                WeaponPoseCheck(a, now);
                if (C.Comms.Value && C.Radio.Value) CoverMeCheck(a, now);
                // Only ranged agents have holdFire recomputed; melee agents keep whatever value
                // they had.
                if (a.ranged) a.holdFire = ShouldHoldFire(a);
                Posture(a, now);
                RoofLean(a, now);
                BashCheck(a, now);
                StairPace(a, now);
                NoFreeze(a, now);
                Crowd(a, now);
                Unstick(a, now);      // before WallSlide: wedge evidence is about the raw drive
                try { WallSlide(a, now); } catch { }
                EdgeGuard(a, now);
                try { NavProgress(a, now); } catch { }
                WeaponCarry(a, now);
            }
            // Possessed units are inactive and so skipped by the loop above; this pass still gives
            // them the weapon pose check.
            foreach (Agent a in m_agents)
                if (a.api != null && a.api.IsPossessed && !a.downed)
                    WeaponPoseCheck(a, now);
            IntentBarks(now);

            // Heartbeat is logged at most every 5 s. Team 0 is reported as red and team 1 as blue.
            if (C.DebugLabels.Value && now > m_nextHeartbeat)
            {
                m_nextHeartbeat = now + 5f;
                TacticalPlugin.Log.LogInfo($"[Tactical] units={m_agents.Count} squads={m_squads.Count} overrides={TargetOverrides.Count} " +
                    $"mask={m_mask} red={m_teams[0].tactic} blue={m_teams[1].tactic}");
            }
        }

        /// <summary>
        /// Rebuilds this tick's lists from the unit list while reusing one Agent per UnitAPI.
        /// Agents whose API was not seen this tick are removed afterwards.
        /// </summary>
        void Refresh(List<Unit> units)
        {
            m_agents.Clear();
            m_team[0].Clear(); m_team[1].Clear();
            m_byData.Clear(); m_downed.Clear();
            Component eh = EditorHandler();
            for (int i = 0; i < units.Count; i++)
            {
                Unit u = units[i];
                // Skips null units, mannequins, missing data, dead or pooled units, units without
                // an API, and any team other than 0 or 1.
                if (u == null || IsEditorMannequin(u, eh)) continue;
                DataHandler d = u.data;
                if (d == null || u.dead || d.Dead || u.IsInPool) continue;
                UnitAPI api = u.api != null ? u.api : u.GetComponent<UnitAPI>();
                if (api == null) continue;
                int team = (int)u.Team; if (team < 0 || team > 1) continue;

                Agent a;
                if (!m_byApi.TryGetValue(api, out a))
                {
                    int id = u.GetInstanceID();
                    // The seed comes from the instance ID, so a given unit object always gets the
                    // same traits. Each trait lies in 0.2 to 1.0, so a draw of 0.5 gives 0.6. Even
                    // IDs get side 1 and odd IDs get side -1.
                    var r = new System.Random(id * 7919 + 17);
                    a = new Agent
                    {
                        unit = u, api = api, data = d,
                        side = (id & 1) == 0 ? 1 : -1,
                        courage = 0.2f + 0.8f * (float)r.NextDouble(),
                        loyalty = 0.2f + 0.8f * (float)r.NextDouble(),
                        discipline = 0.2f + 0.8f * (float)r.NextDouble(),
                        caution = 0.2f + 0.8f * (float)r.NextDouble(),
                        smarts = 0.2f + 0.8f * (float)r.NextDouble(),
                    };
                    // Cost falls back to 100 when there is no blueprint or the lookup throws. A
                    // non-positive cost becomes 50.
                    try { a.cost = u.unitBlueprint != null ? (float)u.unitBlueprint.GetUnitCost(true) : 100f; } catch { a.cost = 100f; }
                    if (a.cost <= 0f) a.cost = 50f;
                    m_byApi[api] = a;
                    InitWeapon(a);
                    a.lastShot = a.lastNotStare = Time.time;
                    // The layer mask is OR-ed in from each newly created agent's API by
                    // reflection. Bits are only ever added here, never cleared.
                    if (s_maskField != null)
                    {
                        try { m_mask |= ((LayerMask)s_maskField.GetValue(api)).value; }
                        catch { }
                    }
                }
                // The data handler is re-read every tick instead of being kept from creation.
                a.seen = m_tick;
                a.data = d;
                // The entity is looked up until one is found, then never checked again.
                if (!a.hasEntity)
                {
                    GameObjectEntity goe = u.GetComponent<GameObjectEntity>();
                    if (goe != null && goe.Entity != Entity.Null) { a.entity = goe.Entity; a.hasEntity = true; }
                }
                a.team = team;
                a.pos = d.mainRig != null ? d.mainRig.position : u.transform.position;
                Transform fwd = d.characterForwardObject != null ? d.characterForwardObject : u.transform;
                // Forward is flattened to the ground plane. If the flattened length is under 0.01,
                // world forward is used instead.
                Vector3 f = fwd.forward; f.y = 0f;
                a.fwd = f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
                // With zero max health the agent counts as full health (1).
                a.hp01 = d.maxHealth > 0f ? Mathf.Clamp01(d.health / d.maxHealth) : 1f;
                // A unit counts as ranged if its API says so, or if its attack distance is at
                // least 6 and it holds a ranged weapon.
                a.ranged = api.IsRangedUnit || (u.m_AttackDistance >= 6f && RangedWeapon(d) != null);
                a.isRider = u.IsRider;
                // mentorDone is set before the call, so a GiveMentor that throws is logged once
                // and not retried each tick.
                if (!a.mentorDone) { a.mentorDone = true; try { GiveMentor(a, u); } catch (Exception e) { TacticalPlugin.Log.LogWarning("[Tactical] mentor: " + e.Message); } }
                a.enemyTargeting = api.CurrentTargetingType is Landfall.TABS.AI.Components.Tags.EnemyLeastWeightTargeting;
                // Don't fight the game or the player for unit control:
                //  - possessed: the player is driving
                //  - remotely controlled: someone else is driving
                a.active = api.Active && !api.IsPossessed && !api.IsRemotelyControlled;
                a.attackRange = u.m_AttackDistance;
                a.prefRange = u.m_PreferedDistance;
                a.thickness = u.thickness;
                // Floored at 0.05 because PickTarget divides distance by it. At the floor, a foe
                // 10 m away scores 200.
                a.priority = Mathf.Max(0.05f, u.targetingPriorityMultiplier);
                m_byData[d] = a;
                // Downed agents stay findable through m_byData but are kept out of m_agents and
                // the team lists.
                if (a.downed) m_downed.Add(a);
                else { m_agents.Add(a); m_team[team].Add(a); m_byData[d] = a; }
            }

            m_dead.Clear();
            m_deadAgents.Clear();
            // Stale APIs are collected first and removed afterwards, because the dictionary can't
            // be changed while it is being enumerated.
            foreach (var kv in m_byApi)
                if (kv.Value.seen != m_tick) { m_dead.Add(kv.Key); m_deadAgents.Add(kv.Value); }
            foreach (var k in m_dead) m_byApi.Remove(k);
            if (m_deadAgents.Count > 0) ReportDeaths();
            NoteCorpses();
            foreach (Agent a in m_agents)
            {
                DataHandler t = a.data.targetData;
                // The game's current target is mapped back to an agent through m_byData, which
                // also covers downed agents. A target outside that map becomes null.
                a.target = t != null && m_byData.TryGetValue(t, out Agent at) ? at : null;
                // Standing instructions reference agents that may be gone,
                // so drop them.
                if (a.helpTarget != null && a.helpTarget.seen != m_tick) a.helpTarget = null;
                if (a.focusTarget != null && a.focusTarget.seen != m_tick) a.focusTarget = null;
                if (a.leaderFocus != null && a.leaderFocus.seen != m_tick) a.leaderFocus = null;
            }
        }

        /// <summary>
        /// Three passes run in order: reset the per-tick tallies, count who targets whom, then
        /// compare every pair for allies, separation and nearest enemy.
        /// </summary>
        void Relations()
        {
            float squadRad = C.SquadRadius.Value, sep = C.SeparationRadius.Value;
            // Squad linking chains. If A is within SquadRadius of B and B is within it of C, all
            // three join one squad even when A and C are far apart.
            float squadRad2 = squadRad * squadRad, sep2 = sep * sep;
            for (int i = 0; i < m_agents.Count; i++)
            {
                Agent a = m_agents[i];
                a.attackers = 0; a.rangedThreat = 0; a.threatSum = Vector3.zero;
                a.meleeThreatClose = false; a.meleeAttackersClose = 0;
                a.closestAttacker = null; a.closestAttackerDist = float.MaxValue;
                a.engageSum = Vector3.zero; a.engageCount = 0;
                a.flankL = 0; a.flankR = 0;
                a.nearestEnemy = null; a.nearestEnemyDist = float.MaxValue;
                a.alliesNear = 0;
                a.sep = Vector3.zero;
                a.avoid = Vector3.zero;
                // uf indexes into m_agents, so the union-find is only valid for this tick's list
                // order.
                a.uf = i;
            }
            foreach (Agent a in m_agents)
            {
                if (a.flankTarget != null && a.flankTarget.seen == m_tick)
                {
                    // A positive flankSide counts on the target's right and a negative one on its
                    // left; zero counts nowhere.
                    if (a.flankSide > 0) a.flankTarget.flankR++;
                    else if (a.flankSide < 0) a.flankTarget.flankL++;
                }
                Agent tgt = a.target;
                // Only cross-team targets add to attackers and closest-attacker data.
                if (tgt != null && tgt.team != a.team)
                {
                    tgt.attackers++;
                    Vector3 to = a.pos - tgt.pos; to.y = 0f;
                    float d = to.magnitude;
                    if (d < tgt.closestAttackerDist) { tgt.closestAttackerDist = d; tgt.closestAttacker = a; }
                    // threatSum is a sum of ranged attacker positions; dividing by rangedThreat
                    // gives their centroid.
                    if (a.ranged) { tgt.rangedThreat++; tgt.threatSum += a.pos; }
                    else
                    {
                        if (d < 4f) { tgt.meleeThreatClose = true; tgt.meleeAttackersClose++; }
                        // engageSum adds the unit direction from the target to each melee attacker
                        // within 3.5 m. Dividing by engageCount gives the mean direction they come
                        // from.
                        if (d < 3.5f && d > 0.01f) { tgt.engageSum += to / d; tgt.engageCount++; }
                    }
                }
            }
            int n = m_agents.Count;
            // Each pair is visited once, using squared horizontal distance only, so height is
            // ignored.
            for (int i = 0; i < n; i++)
            {
                Agent A = m_agents[i];
                for (int j = i + 1; j < n; j++)
                {
                    Agent B = m_agents[j];
                    float dx = B.pos.x - A.pos.x, dz = B.pos.z - A.pos.z;
                    float d2 = dx * dx + dz * dz;
                    if (A.team == B.team)
                    {
                        // Allies within 5 m (25 squared) count toward alliesNear.
                        if (d2 < 25f) { A.alliesNear++; B.alliesNear++; }
                        if (d2 < squadRad2) Union(i, j);
                        // Mates close enough to be blast-hurt push each other away.
                        // Only at very close range — at normal squad spacing this
                        // races against attack motion and stalls the whole body.
                        // AoE weapons want a wider berth.
                        float r = C.Adaptation.Value && ((A.ad.vsBlast || B.ad.vsBlast) && (!A.data || !A.data.inRange || A.ranged)) ? 3.5f : 2f;
                        if (d2 < r * r && d2 > 1e-4f)
                        {
                            float d = Mathf.Sqrt(d2);
                            float w = (r - d) / r;
                            // Quadratic falloff: with r = 2 and d = 1, w = 0.5² = 0.25, reaching
                            // zero at r. Each unit gets its push only if it faces toward or across
                            // the other (dot above -0.2).
                            w *= w;
                            Vector3 away = new Vector3(dx / d, 0f, dz / d) * w;
                            if (Vector3.Dot(A.fwd, away) > -0.2f) A.avoid -= away;
                            if (Vector3.Dot(B.fwd, -away) > -0.2f) B.avoid += away;
                        }
                        if (d2 < sep2 && d2 > 1e-4f)
                        {
                            float d = Mathf.Sqrt(d2);
                            // Linear falloff applied to both units equally. With sep = 3 and d =
                            // 1.5, each gets a push of 0.5.
                            float w = (sep - d) / sep;
                            Vector3 push = new Vector3(dx / d, 0f, dz / d) * w;
                            A.sep -= push; B.sep += push;
                        }
                    }
                    else
                    {
                        // For enemies only the nearest is tracked, and it is updated for both
                        // sides of the pair.
                        float d = Mathf.Sqrt(d2);
                        if (d < A.nearestEnemyDist) { A.nearestEnemyDist = d; A.nearestEnemy = B; }
                        if (d < B.nearestEnemyDist) { B.nearestEnemyDist = d; B.nearestEnemy = A; }
                    }
                }
            }
        }

        /// <summary>
        /// Find uses path halving, pointing each visited node at its grandparent.
        /// </summary>
        int Find(int i) { while (m_agents[i].uf != i) { m_agents[i].uf = m_agents[m_agents[i].uf].uf; i = m_agents[i].uf; } return i; }
        /// <summary>
        /// Union hangs a's root under b's root; there is no rank, so tree depth depends on call
        /// order.
        /// </summary>
        void Union(int i, int j) { int a = Find(i), b = Find(j); if (a != b) m_agents[a].uf = b; }

        /// <summary>
        /// Squads are numbered in the order their first member appears in m_agents. Sums are built
        /// first and averaged in the second loop.
        /// </summary>
        void BuildSquads()
        {
            m_squads.Clear();
            m_rootToSquad.Clear();
            for (int i = 0; i < m_agents.Count; i++)
            {
                int r = Find(i);
                if (!m_rootToSquad.TryGetValue(r, out int sid))
                {
                    sid = m_squads.Count;
                    m_rootToSquad[r] = sid;
                    m_squads.Add(new Squad { team = m_agents[i].team, nearestEnemyDist = float.MaxValue });
                }
                Agent a = m_agents[i];
                Squad sq = m_squads[sid];
                a.squad = sid;
                sq.count++;
                sq.center += a.pos;
                sq.rangedThreat += a.rangedThreat;
                if (a.ranged) sq.ranged++; else { sq.melee++; sq.meleeCenter += a.pos; }
                if (a.nearestEnemyDist < sq.nearestEnemyDist) { sq.nearestEnemyDist = a.nearestEnemyDist; sq.closestMember = a; }
                // The leader is the active member with the highest cost × (0.5 + hp01). Cost 100
                // at full health scores 150 and beats cost 200 at 0.1 health, which scores 120. A
                // squad with no active member has no leader.
                if (a.active && (sq.leader == null || a.cost * (0.5f + a.hp01) > sq.leader.cost * (0.5f + sq.leader.hp01)))
                    sq.leader = a;
            }
            foreach (Squad sq in m_squads)
            {
                // count is at least 1, because a squad is only created for a member.
                sq.center /= sq.count;
                if (sq.melee > 0) sq.meleeCenter /= sq.melee;
                Vector3 toFoe = Vector3.forward;
                if (sq.closestMember != null && sq.closestMember.nearestEnemy != null)
                {
                    toFoe = sq.closestMember.nearestEnemy.pos - sq.center;
                    toFoe.y = 0f;
                }
                // Front points from the centre to the nearest enemy of the squad's closest member,
                // or falls back to world forward.
                sq.front = toFoe.sqrMagnitude > 1e-3f ? toFoe.normalized : Vector3.forward;
                // A squad is advancing while its nearest enemy is beyond EngageDistance and its
                // ranged threat is below RushThreat.
                sq.advancing = sq.nearestEnemyDist > C.EngageDistance.Value && sq.rangedThreat < C.RushThreat.Value;
            }
        }

        /// <summary>
        /// Scores every reachable foe and keeps the lowest. The base score is distance divided by
        /// the foe's priority, and each bonus lowers it.
        /// </summary>
        void PickTarget(Agent a, float now)
        {
            List<Agent> foes = m_team[1 - a.team];
            if (foes.Count == 0) { a.pickedTarget = null; return; }

            // Foes beyond the nearest enemy plus slack are skipped. If both this unit and the foe
            // are blasters, a foe within 1.1 × attack range is considered anyway.
            float slack = a.nearestEnemyDist + C.TargetSearchSlack.Value;
            float bBonus = C.BlasterDuelBonus.Value;
            bool grudge = bBonus > 0f && Blaster(a);
            float gangBonus = C.GangUpBonus.Value;
            float crowdPen = C.CrowdPenalty.Value;
            float woundBonus = C.WoundedBonus.Value;
            float coverBonus = C.CoverBonus.Value;
            float coverRad = C.CoverRadius.Value;
            float selfBonus = C.SelfDefenseBonus.Value;
            float isolBonus = C.IsolatedBonus.Value;
            float hyst = C.Hysteresis.Value;
            float helpBonus = C.HelpBonus.Value;
            int meleeCap = C.MeleeCrowdCap.Value;

            Agent help = now < a.helpUntil ? a.helpTarget : null;
            Agent focus = now < a.focusUntil ? a.focusTarget : null;
            // A help target widens the slack so it stays reachable.
            if (help != null) slack = Mathf.Max(slack, Flat(a.pos, help.pos) + 1f);

            TeamState tm = m_teams[a.team];
            bool holdLine = C.Formation.Value && tm.anchorInit && tm.phase != OrgPhase.Brawl;
            bool unitHasSlot = a.hasSlot && now >= a.releasedUntil;
            Agent best = null; float bestScore = float.MaxValue;
            foreach (Agent f in foes)
            {
                if (!f.hasEntity) continue;
                float d = Flat(a.pos, f.pos);
                bool fBlast = grudge && Blaster(f);
                if (d > slack && !(fBlast && d <= a.attackRange * 1.1f)) continue;
                float score = d / f.priority;
                if (fBlast) score -= bBonus;

                if (C.HardToSpotAbove.Value)
                {
                    float up = f.pos.y - a.pos.y;
                    // A foe more than 2.5 m above, which is not the current target and has no
                    // intel on it, gets +60.
                    if (up > 2.5f && f != a.target
                        && !Intel(a, f, IntelAge, out _))
                        score += 60f;
                }

                // This agent's own share is removed from the count when it already targets this
                // foe.
                int att = f.attackers - (a.target == f ? 1 : 0);
                if (!a.ranged)
                {
                    // For melee the cap rises by 3 against thick foes. With a cap of 3, one or two
                    // attackers give the gang bonus, three add one crowd penalty, and five add
                    // three.
                    int cap = meleeCap + (f.thickness > 1.2f ? 3 : 0);
                    if (att >= 1 && att < cap) score -= gangBonus;
                    else if (att >= cap) score += (att - cap + 1) * crowdPen;
                }
                else
                {
                    // For ranged, each attacker up to 4 takes off 0.4, and every metre beyond
                    // attack range adds 0.5.
                    score -= Mathf.Min(att, 4) * 0.4f;
                    if (d > a.attackRange) score += (d - a.attackRange) * 0.5f;
                }
                // The wound bonus applies in full at zero health and not at all at full health.
                score -= (1f - f.hp01) * woundBonus;

                // Prefer enemies that aren't well protected. Allies supporting
                // this target sit between us and it — that's what made bodyguards
                // and ranged support losing targets unattractive.
                Agent buddy = f.target;
                // When the foe is attacking one of our allies within coverRad, the foe gains a
                // bonus. The bonus is ×1.7 for a ranged ally, grows further when that ally faces
                // away from the foe, and shrinks to half at coverRad.
                if (buddy != null && buddy.team == a.team && buddy != a)
                {
                    float db = Flat(a.pos, buddy.pos);
                    if (db < coverRad)
                    {
                        float c = coverBonus * (buddy.ranged ? 1.7f : 1f);
                        Vector3 toFoe = f.pos - buddy.pos;
                        toFoe.y = 0f;
                        if (toFoe.sqrMagnitude > 1e-3f && Vector3.Dot(buddy.fwd, toFoe.normalized) < -0.2f) c += coverBonus * 0.6f;
                        score -= c * (1f - 0.5f * db / coverRad);
                    }
                }
                if (buddy == a) score -= selfBonus;
                if (f.alliesNear == 0) score -= isolBonus;
                if (f == help) score -= helpBonus;
                // The focus bonus scales with discipline: 1.75 at 0.2 and 3.75 at 1.0.
                if (f == focus) score -= 2.5f * (0.5f + a.discipline);
                if (f.sqGroup == 1 && m_teams[f.team].man == ManPhase.Move && !m_teams[f.team].pincer) score -= 2f;
                if (holdLine && a.ranged && Flat(f.pos, tm.anchor) < 7f) score -= 3f;
                // A melee unit holding a slot is pulled toward foes nearer its slot: 0.8 ×
                // (foe-to-slot distance − foe-to-self distance).
                if (holdLine && !a.ranged && unitHasSlot)
                    score += (Flat(f.pos, a.slot) - d) * 0.8f;

                if (f == a.target) score -= hyst;

                // Hysteresis keeps the current target. A melee unit already in range gets a
                // further 3 off it.
                if (!a.ranged && a.data.inRange && f == a.target) score -= 3f;

                if (score < bestScore) { bestScore = score; best = f; }
            }

            // Attacker counts are adjusted right away so agents picking later this tick see the
            // new crowding. The old target is decremented only if it was an enemy.
            if (best != null && best != a.target)
            {
                if (a.target != null && a.target.team != a.team) a.target.attackers--;
                best.attackers++;
            }
            a.pickedTarget = best;
        }

        // --- decisions ------------------------------------------------------

        /// <summary>Does this unit carry an explosive weapon? Cached per weapon.</summary>
        bool Blaster(Agent a)
        {
            // The result is cached against the weapon reference and recomputed only when the
            // ranged weapon changes. A failed lookup caches false.
            if (a.data == null) return false;
            Weapon w = RangedWeapon(a.data);
            if (w == null) { a.blastW = null; a.blaster = false; return false; }
            if (ReferenceEquals(a.blastW, w)) return a.blaster;
            bool blast = false;
            // A launcher's own projectile is the rocket, and the rocket
            // carries the Explosion — so check what the weapon spawns.
            try
            {
                // With no spawn accessor, or a weapon that isn't a RangeWeapon, the unit counts as
                // no blaster.
                GameObject spawn = w is RangeWeapon rw && s_objToSpawn != null
                    ? s_objToSpawn(rw) : null;
                if (spawn != null)
                    blast = spawn.GetComponentInChildren<Explosion>(true) != null;
            }
            catch { blast = false; }
            a.blastW = w; a.blaster = blast;
            return blast;
        }

        /// <summary>
        /// Works down a fixed priority list. The first handler that returns true owns the unit this
        /// tick, so moving a line changes which behaviour wins.
        /// </summary>
        void Decide(Agent a, float dt, float now)
        {
            Squad sq = m_squads[a.squad];
            TeamState tm = m_teams[a.team];
            // This local means the game reports the unit in range of its target, not that it
            // carries a ranged weapon.
            bool inRange = a.data.inRange;

            if (C.Tactics.Value && C.Retreat.Value && Retreat(a, sq, now)) return;
            if (DodgeOrClearLine(a, now)) return;
            if (KiteDecide(a, now)) return;
            if (a.rescueTarget != null && Rescue(a, now, dt)) return;
            if (a.isMedic && C.Medic.Value && MedicPatchUp(a, now, dt)) return;
            if (Overwatch(a, now)) return;
            if (PlayerOrderDecide(a, now, dt)) return;
            if (AlarmDecide(a, now)) return;
            // Only the fire, roof, high-ground and window handlers stamp lastEngaged.
            if (FireDecide(a, now)) { a.lastEngaged = now; return; }
            if (RoofDecide(a, tm, now)) { a.lastEngaged = now; return; }
            if (HoldHighDecide(a, now)) { a.lastEngaged = now; return; }
            if (WindowDecide(a, now)) { a.lastEngaged = now; return; }
            if (PushDecide(a, now)) return;
            if (RearguardDecide(a, now)) return;
            if (BaitDecide(a, now)) return;
            if (SiegeDecide(a, now)) return;
            if (a.patrol != null && C.Patrols.Value)
            {
                // players drive their own squads — don't wrest them back
                bool ai = a.api == null || !a.api.IsPossessed;
                if (ai && PatrolTacticDecide(a, a.patrol, now)) return;
            }
            if (ScoutDecide(a, now)) return;
            if (C.LoneSense.Value && LoneSense(a, sq, now)) return;
            if (SeekWeapon(a, now)) return;     // unarmed: find and pick up a gun first
            if (UpgradeWeapon(a, now)) return;  // armed: is there something better nearby?
            if (TeamSearchDecide(a, tm, now)) return;
            if (RearguardDecide(a, now)) return;
            if (Stare(a, now)) return;
            if (SuppressDecide(a, now)) return;
            if (PerchDecide(a, tm, now)) return;
            if (!C.TeamSearch.Value && RoamDecide(a, tm, now)) return; // legacy per-unit sweep
            if (C.WallCover.Value && WallCover(a, tm, now)) return;
            if (ProneCoverDecide(a, tm, now)) return;
            // Ranged tactics need a non-zero mask; otherwise noLos is reset.
            if (a.ranged && C.RangedTactics.Value && m_mask != 0)
            {
                // under fire and doing nothing: break line of sight, don't
                // advance on the thing that just shot at us
                if (RangedHide(a, now)) return;
                // the enemy has LoF to a third unit and we don't: go find the
                // gap in their cover
                if (RangedLos(a, dt, now)) return;
                if (HighGround(a, now)) return;
            }
            else a.noLos = 0f;
            if (PatrolDecide(a, now)) return;   // no target: TABS would march at them
            // Patrol members skip squad maneuvers, the hedgehog and formation management.
            bool skipSquad = a.patrol != null && C.Patrols.Value;
            if (!skipSquad)
            {
                if (a.sqGroup == 3)
                {
                    if (RaidDecide(a, tm, now)) return;
                }
                else if (a.sqGroup != 0 && ManeuverDecide(a, tm, now)) return;
                if (tm.hedgehog && C.Formation.Value && HedgehogDecide(a, tm, now)) return;
            }

            // Formation management owns the unit when formation is on, the anchor is set, the team
            // isn't in Brawl, and the unit isn't on patrol.
            bool orderManaged = C.Formation.Value && tm.anchorInit && tm.phase != OrgPhase.Brawl && !skipSquad;
            if (orderManaged && OrgDecide(a, tm, now, dt)) return;
            if (orderManaged && a.mode == "seek-angle") return;

            // A melee unit already in range gets mode "fight" and no steering.
            if (inRange && !a.ranged) { a.mode = "fight"; return; }

            bool charging = now < a.chargeUntil;
            // With tactics disabled every team behaves as Advance.
            Tactic tac = C.Tactics.Value ? tm.tactic : Tactic.Advance;

            // Formation keeping applies only while the squad is advancing and the unit is not
            // charging, not under Assault and not order-managed.
            bool advance = sq.advancing && !charging && tac != Tactic.Assault && !orderManaged;
            if (C.Cohesion.Value && !orderManaged)
            {
                if (Regroup(a, sq, tac)) return;
                if (advance) Formation(a, sq, tm, now);
            }

            if (C.Tactics.Value && C.Cavalry.Value && a.isRider && !a.ranged && tac != Tactic.Defend)
                if (Hammer(a)) return;

            // Melee units approach on a flank.
            if (!advance && !a.ranged && C.Flanking.Value)
                Flank(a, now, tac);

            // keep the blob
            if (!a.ranged && a.sep.sqrMagnitude > 1e-4f && !inRange)
            {
                if (a.steer)
                    a.steerDir = Flatten(a.steerDir + a.sep * 0.5f, a.steerDir);
                else if (a.target != null && a.speedMul > 0.5f)
                {
                    Vector3 to = a.target.pos - a.pos; to.y = 0f;
                    if (to.sqrMagnitude > 1e-3f)
                        SetSteer(a, to.normalized + a.sep * 0.6f, 0.35f, a.mode == "" ? "spread" : a.mode);
                }
            }

            if (charging && a.mode == "") a.mode = "charge!";
        }

        bool Regroup(Agent a, Squad sq, Tactic tac)
        {
            // Defend raises the small-squad threshold from 2 to 4, the joinable size from 4 to 6,
            // and the reach by 1.5×.
            int lo = tac == Tactic.Defend ? 4 : 2;
            int hi = tac == Tactic.Defend ? 6 : 4;
            float dist = C.RegroupDistance.Value * (tac == Tactic.Defend ? 1.5f : 1f);
            // Only small squads with no enemy within 8 m regroup.
            if (sq.count > lo || a.nearestEnemyDist < 8f) return false;
            // re-engage beats regroup
            if (a.ranged && a.data.distanceToTarget <= a.prefRange + 1f) return false;

            Squad bigger = null; float bestD = dist;
            foreach (Squad o in m_squads)
            {
                // Example under Mixed: a squad of 2 with RegroupDistance 20 joins a squad of 5
                // whose centre is 12 m away if the nearest enemy is farther than 12 m.
                if (o == sq || o.team != a.team || o.count < hi || o.count <= sq.count) continue;
                float d = Flat(a.pos, o.center);
                if (d < bestD && d < a.nearestEnemyDist) { bestD = d; bigger = o; }
            }
            if (bigger == null) return false;
            Vector3 to = bigger.center - a.pos; to.y = 0f;
            // Within 1 m of the bigger centre there is nothing to do.
            if (to.sqrMagnitude < 1f) return false;
            SetNav(a, bigger.center, "regroup", 1f);
            return true;
        }

        void Formation(Agent a, Squad sq, TeamState tm, float now)
        {
            // While the team holds, melee units more than 2.5 m ahead of the ranged centre along
            // the team front nearly stop. With no ranged units the offset is 99, so every melee
            // unit holds.
            if (C.Tactics.Value && tm.Holding(now) && !a.ranged)
            {
                float ahead = tm.rangedCount > 0 ? Vector3.Dot(a.pos - tm.rangedCenter, tm.front) : 99f;
                if (ahead > 2.5f) { a.speedMul = 0.06f; a.mode = "hold"; return; }
                a.mode = "screen";
                return;
            }

            if (sq.count < 2) return;
            Vector3 off = a.pos - sq.center; off.y = 0f;
            float fwd = Vector3.Dot(off, sq.front);
            // Example: base 3, 9 members and discipline 0.6 give 3 + 1.5 + 0.6 = 5.1 m.
            float leash = C.LeashBase.Value + Mathf.Sqrt(sq.count) * 0.5f + (1f - a.discipline) * 1.5f;

            if (a.ranged)
            {
                if (sq.melee > 0)
                {
                    // With melee in the squad, a ranged unit not at least 0.5 m behind the melee
                    // centre slows to 0.45.
                    float behind = Vector3.Dot(a.pos - sq.meleeCenter, sq.front);
                    if (behind > -0.5f) { a.speedMul = 0.45f; a.mode = "behind-line"; return; }
                }
                else if (fwd > leash)
                {
                    // Speed falls linearly from 1 at the leash to MinWaitSpeed 3 m past it.
                    a.speedMul = Mathf.Lerp(1f, C.MinWaitSpeed.Value, Mathf.Clamp01((fwd - leash) / 3f));
                    a.mode = "wait";
                    return;
                }
                return;
            }
            else if (fwd > leash)
            {
                a.speedMul = Mathf.Lerp(1f, C.MinWaitSpeed.Value, Mathf.Clamp01((fwd - leash) / 3f));
                a.mode = "wait";
            }

            Vector3 side = off - sq.front * fwd;
            // With 9 members the allowed side offset is 2.5 + 3.6 = 6.1 m.
            float maxSide = 2.5f + Mathf.Sqrt(sq.count) * 1.2f;
            if (fwd < -leash || side.magnitude > maxSide)
            {
                Vector3 to = sq.center + sq.front * 1.5f - a.pos; to.y = 0f;
                // Steers toward a point 1.5 m ahead of the centre, but only if the first 1.5 m of
                // that path is not blocked.
                if (to.sqrMagnitude > 0.25f && !Blocked(a.pos, to.normalized, 1.5f))
                    SetSteer(a, to.normalized, 0.45f, "close-up");
            }
        }
    }
}
