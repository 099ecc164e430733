/*
 * Runs two squad behaviours during a battle: a search grid that sends each search group's leader
 * through the unseen points of one map block at a time, and a patrol phase that splits a team into
 * 2 to 4 man groups when the two team centers start far apart. SearchGridTick and PatrolUpdate are
 * the per-tick drivers, while GridGoal and PatrolDecide are queried per agent and return true only
 * when they have chosen movement. The search state lives in m_blocks, m_sgroups and each agent's
 * blkDone set. Patrol state lives in m_patrols per team, with every member's patrol field pointing
 * back at its group, and PatrolReset clears both sides of that link together.
 */
using BepInEx.Configuration;
using Pathfinding;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // =====================================================================
        // Area search grid: cut the contested part of the map into blocks and
        // assign one block per search group.
        // =====================================================================

        void SearchGridTick(float now)
        {
            // Anything built earlier is kept while SearchGrid or TeamSearch is off, so turning
            // them back on mid battle resumes from the same blocks.
            if (!C.SearchGrid.Value || !C.TeamSearch.Value) return;
            bool battle = IsBattle();
            if (!battle)
            {
                // Outside a battle the grid is reset only when something exists to reset: blocks
                // were built or a battle start time is still recorded.
                if (!(m_blocks == null && m_gridBattleAt < 0f)) ResetSearchGrid();
                return;
            }
            if (m_gridBattleAt < 0f) m_gridBattleAt = now;
            TrackBattleArea();

            if (m_blocks == null)
            {
                // The grid is built only once the battle has lasted more than 2 s. Before that,
                // the tick just records the start time and tracks the battle area.
                if (now - m_gridBattleAt > 2f) StartSearchGrid();
                return;
            }
            if (!m_gridReady)
            {
                // The grid is built a few steps per tick rather than all at once. PendingPlans
                // runs once, on the tick the build completes, and the tick then returns, so block
                // scanning starts on the next call.
                GridBuildStep(3);
                if (m_gridReady) PendingPlans(now);
                return;
            }
            if (now < m_nextBlockTick) return;
            // Block progress is checked at most every 0.5 s. Each check walks all groups, every
            // unseen point of the group's block and every member.
            m_nextBlockTick = now + 0.5f;

            foreach (SearchGroup g in m_sgroups)
            {
                if (g.leader == null || g.cur < 0 || g.cur >= m_blocks.Count) continue;
                SearchBlock b = m_blocks[g.cur];

                // seen points
                bool[] seen = b.seen[g.team];
                // A point counts as seen when any standing member is within 9 m of it on the
                // ground plane and 4 m in height, and has line of sight from EyePos to 1 m above
                // the point. When m_mask is 0 the line-of-sight test is skipped. seen is kept per
                // team, so the other team's progress on the same block is separate.
                int remain = 0;
                for (int k = 0; k < b.pts.Length; k++)
                {
                    if (seen[k]) continue;
                    foreach (Agent a in g.members)
                        if (!a.downed && Flat(a.pos, b.pts[k]) <= 9f && Mathf.Abs(a.pos.y - b.pts[k].y) <= 4f)
                        {
                            if (m_mask == 0 || !Physics.Linecast(EyePos(a), b.pts[k] + Vector3.up, m_mask))
                            {
                                seen[k] = true;
                                // When the point just seen is the leader's roamGoal, roamUntil is
                                // zeroed, the same as at block completion below, so the leader is
                                // not held on a point that is already covered.
                                if (Flat(g.leader.roamGoal, b.pts[k]) < 0.5f) g.leader.roamUntil = 0f;
                                break;
                            }
                        }
                    if (!seen[k]) remain++;
                }
                // The time budget grows with the block's point count but never drops below 40 s.
                // For example, 3 points gives max(40, 24) = 40 s and 8 points gives 64 s.
                bool timeout = now - g.curSince > Mathf.Max(40f, b.pts.Length * 8f);
                if (remain <= 0 || timeout)
                {
                    // block handled — mark it done for everyone within earshot of the
                    // leader on radio-comm teams, for the group's members otherwise
                    g.leader.blkDone.Add(b.id);
                    // With Comms on, the block is also marked done for every standing teammate
                    // within HearRadius of the leader, so other groups nearby skip it. Without
                    // Comms, only this group's members learn it.
                    if (C.Comms.Value)
                    {
                        float r = C.HearRadius.Value;
                        foreach (Agent a in m_team[g.team])
                            if (!a.downed && Flat(a.pos, g.leader.pos) <= r) a.blkDone.Add(b.id);
                        if (now >= g.leader.nextShout) { Say(g.leader, Pick(s_blockClear)); g.leader.nextShout = now + 4f; }
                    }
                    else foreach (Agent a in g.members) a.blkDone.Add(b.id);
                    // A cur of -1 makes the leader's next GridGoal call choose a new block.
                    g.cur = -1;
                    g.leader.roamUntil = 0f;
                }
            }
        }

        /// <summary>
        /// Points the leader cannot reach would never be seen and would hold the block until its
        /// timeout. Marking every point within 0.5 m of p as seen for the team lets the block
        /// finish early instead.
        /// </summary>
        void GridPointUnreachable(Agent a, Vector3 p)
        {
            SearchGroup g = a.sg;
            if (g == null || m_blocks == null || g.cur < 0 || g.cur >= m_blocks.Count) return;
            SearchBlock b = m_blocks[g.cur];
            for (int k = 0; k < b.pts.Length; k++)
                if (Flat(b.pts[k], p) < 0.5f) b.seen[g.team][k] = true;
        }

        /// <summary>
        /// Only the search group's leader gets a grid goal; other members return false. A new block
        /// is chosen when cur is unset, already done for this leader or held by another group. The
        /// group's plan queue is tried first, then the nearest block by center. The goal is then
        /// the nearest unseen point of that block.
        /// </summary>
        bool GridGoal(Agent a, float now, out Vector3 goal)
        {
            goal = a.pos;
            SearchGroup g = a.sg;
            if (!C.SearchGrid.Value || g == null || g.leader != a || m_blocks == null || m_blocks.Count == 0) return false;

            // g.cur holds a block id but is used as an index into m_blocks here and below, so ids
            // must match list positions.
            if (g.cur < 0 || g.cur >= m_blocks.Count || a.blkDone.Contains(g.cur) || BlockTakenByOther(g.team, g.cur, g))
            {
                g.cur = -1;
                bool waiting = false;
                // tries is limited to the queue's starting length, so blocks held by other groups,
                // which are moved to the back, are each looked at once per pass instead of cycling
                // forever.
                int tries = g.plan.Count;
                while (g.plan.Count > 0 && tries-- > 0)
                {
                    int id = g.plan[0];
                    g.plan.RemoveAt(0);
                    if (a.blkDone.Contains(id)) continue;
                    if (BlockTakenByOther(g.team, id, g)) { g.plan.Add(id); waiting = true; continue; }
                    g.cur = id;
                    break;
                }
                if (g.cur < 0)
                {
                    float best = float.MaxValue;
                    foreach (SearchBlock b in m_blocks)
                    {
                        if (a.blkDone.Contains(b.id)) continue;
                        if (BlockTakenByOther(g.team, b.id, g)) { waiting = true; continue; }
                        float d = Flat(b.center, a.pos);
                        if (d < best && Reachable(a.pos, b.pts[0])) { best = d; g.cur = b.id; }
                    }
                    if (g.cur < 0)
                    {
                        // When no block is left and none is only held by another group, the
                        // leader's done set is cleared so the whole map is swept again. If a block
                        // is merely held by another group, the set is kept and the call returns
                        // false until that block frees up.
                        if (!waiting) a.blkDone.Clear();
                        return false;
                    }
                }
                // curSince restarts for every newly chosen block, which starts that block's
                // timeout in SearchGridTick.
                g.curSince = now;
            }
            SearchBlock c = m_blocks[g.cur];
            bool[] seen = c.seen[g.team];
            float bd = float.MaxValue;
            int bi = -1;
            for (int k = 0; k < c.pts.Length; k++)
            {
                if (seen[k]) continue;
                float d = Flat(c.pts[k], a.pos);
                // Points within 2 m of the leader are skipped as goals; the 9 m seen sweep picks
                // them up anyway. When every remaining point is that close or unreachable, false
                // is returned and the block waits for its timeout or GridPointUnreachable.
                if (d < bd && d > 2f && Reachable(a.pos, c.pts[k])) { bd = d; bi = k; }
            }
            if (bi < 0) return false;
            goal = c.pts[bi];
            return true;
        }


        // =====================================================================
        // Patrol phase: when the two teams start far apart, split each into
        // small 2-3 man patrols. They cover the map and fight independently;
        // nearby free patrols come to help when one is outnumbered.
        // =====================================================================

        void PatrolUpdate(float now)
        {
            // The battle state is re-checked once a second. It is also re-checked when now has
            // fallen more than 5 s below the scheduled time, so a clock that moves backwards
            // cannot stall the check.
            if (now >= m_nextPatrolBattleCheck || now < m_nextPatrolBattleCheck - 5f)
            {
                m_nextPatrolBattleCheck = now + 1f;
                bool b = IsBattle();
                // Patrols are reset on every check outside a battle and on the first check of a
                // new battle. A battle therefore always starts with no groups and m_patrolTried
                // cleared.
                if (!b || !m_patrolInBattle) PatrolReset();
                m_patrolInBattle = b;
            }
            if (!C.Patrols.Value || !m_patrolInBattle)
            {
                if (m_patrols[0].Count + m_patrols[1].Count > 0) PatrolReset();
                return;
            }
            for (int t = 0; t < 2; t++)
            {
                TeamState me = m_teams[t], en = m_teams[1 - t];
                if (!m_patrolTried[t])
                {
                    if (me.count == 0 || en.count == 0) continue;
                    m_patrolTried[t] = true;
                    // The split is tried once per team per battle, and only when both teams have
                    // agents. It needs at least 4 agents and team centers at least PatrolMapDist
                    // apart. If the teams start closer, the team simply never gets patrols.
                    if (me.count >= 4 && Flat(me.center, en.center) >= C.PatrolMapDist.Value) PatrolSplit(t, now);
                }
                List<PatrolGroup> groups = m_patrols[t];
                if (groups.Count == 0) continue;
                for (int gi = groups.Count - 1; gi >= 0; gi--)
                {
                    PatrolGroup g = groups[gi];
                    // Members that left, went inactive or were moved to another group by a merge
                    // are dropped here. Groups with no one left are removed while iterating
                    // backwards so indices stay valid.
                    g.m.RemoveAll(x => x == null || !x.active || x.patrol != g);
                    if (g.m.Count == 0) { groups.RemoveAt(gi); continue; }
                    Vector3 sum = Vector3.zero;
                    int alive = 0;
                    bool contact = false;
                    foreach (Agent a in g.m)
                        if (!a.downed)
                        {
                            sum += a.pos; alive++;
                            // The group counts as in contact when any standing member has an enemy
                            // within 25 m or reports inRange.
                            if (a.nearestEnemyDist < 25f || (a.data != null && a.data.inRange)) contact = true;
                        }
                    // With everyone down, the center follows the first member's body and tactics
                    // are skipped this tick.
                    if (alive == 0) { g.center = g.m[0].pos; continue; }
                    g.center = sum / alive;
                    if (g.leader == null || g.leader.downed || !g.leader.active || g.leader.patrol != g)
                        g.leader = g.m.Find(x => !x.downed);
                    if (contact && !g.engaged) { g.engaged = true; g.helping = null; }

                    int near = 0;
                    foreach (Agent e in m_team[1 - t])
                        if (e.active && !e.downed && Flat(e.pos, g.center) < 22f) near++;
                    g.enemiesNear = near;
                    // needSince marks when an engaged group first had at least as many enemies
                    // within 22 m as standing members. It goes back to -1 as soon as that stops,
                    // so the withdraw check in PatrolGroupTactics measures an unbroken stretch.
                    if (g.engaged && near >= alive && near > 0) { if (g.needSince < 0f) g.needSince = now; }
                    else g.needSince = -1f;
                    if (g.engaged && near == 0 && !contact) g.engaged = false;
                    {
                        PatrolGroupTactics(t, g, now, alive);
                    }
                }
                groups.RemoveAll(x => x.m.Count == 0);

                // Help requests: if a group is overwhelmed, nearby free patrols converge.
                foreach (PatrolGroup g in groups)
                {
                    if (!g.Needs || now < g.nextCall) continue;
                    g.nextCall = now + 8f;
                    // Each overwhelmed group asks for one more helper than its enemy surplus,
                    // capped to 1–3. For example, 5 enemies against 2 members gives 5 - 2 + 1 = 4,
                    // clamped to 3. Helpers already assigned and still in time count toward that,
                    // and calls repeat at most every 8 s.
                    int wanted = Mathf.Clamp(g.enemiesNear - g.m.Count + 1, 1, 3);
                    int already = 0;
                    foreach (PatrolGroup h in groups)
                        if (h.helping == g && now < h.helpUntil) already++;
                    if (already >= wanted) continue;
                    if (C.Comms.Value && g.leader != null && now >= g.leader.nextShout)
                    {
                        Say(g.leader, Pick(s_patrolCall));
                        g.leader.nextShout = now + 4f;
                    }
                    var cands = new List<PatrolGroup>();
                    // Candidates are groups within PatrolHelpRadius that are not engaged and not
                    // on an active help task. Sorted nearest first, they are taken until the count
                    // reaches wanted.
                    foreach (PatrolGroup h in groups)
                        if (h != g && !h.engaged && (h.helping == null || now > h.helpUntil)
                            && Flat(h.center, g.center) < C.PatrolHelpRadius.Value) cands.Add(h);
                    cands.Sort((x, y) => Flat(x.center, g.center).CompareTo(Flat(y.center, g.center)));
                    for (int i = 0; i < cands.Count && already < wanted; i++, already++)
                    {
                        PatrolGroup h = cands[i];
                        h.helping = g;
                        h.helpSide = 0;
                        h.ambush = false;
                        h.mover = -1;
                        // Help lasts longer for distant helpers: distance / 4 + 8 s, clamped to
                        // 12–40 s. A group 60 m away gets 23 s, and one 200 m away is capped at 40
                        // s. Assigning help also cancels that group's ambush and bounding.
                        h.helpUntil = now + Mathf.Clamp(Flat(h.center, g.center) / 4f + 8f, 12f, 40f);
                        if (C.TeamSearch.Value)              // tell the relief where the battle is
                        {
                            // With TeamSearch on, every helper member learns the same new contact
                            // id at the calling group's center, so the relief has a shared place
                            // to head for.
                            int ctid = m_ctNextId++;
                            foreach (Agent a in h.m) LearnContact(a, g.center, ctid, 1, now);
                        }
                        if (C.Comms.Value && h.leader != null)
                        {
                            SayLater(h.leader, Pick(s_patrolAnswer), 0.8f + UnityEngine.Random.value);
                            h.leader.nextShout = now + 4f;
                        }
                    }
                }
            }
        }

        bool LastKnownEnemy(int team, float now, out Vector3 pos)
        {
            pos = Vector3.zero;
            // Starting best at now - 60 means sightings or sounds older than 60 s are never
            // chosen. Among the rest, the newest seen or heard position of any enemy that is not
            // downed wins.
            float best = now - 60f;
            bool found = false;
            foreach (KeyValuePair<Agent, Sighting> kv in m_intel[team])
            {
                if (kv.Key == null || kv.Key.downed) continue;
                Sighting s = kv.Value;
                if (s.at > best) { best = s.at; pos = s.pos; found = true; }
                if (s.heardAt > best) { best = s.heardAt; pos = s.heardPos; found = true; }
            }
            return found;
        }

        void PatrolReset()
        {
            for (int t = 0; t < 2; t++)
            {
                // An agent's patrol link is cleared only if it still points at this group, so an
                // agent already moved to another group is not unlinked by mistake.
                foreach (PatrolGroup g in m_patrols[t])
                    foreach (Agent a in g.m)
                        if (a != null && a.patrol == g) a.patrol = null;
                m_patrols[t].Clear();
                m_patrolTried[t] = false;
            }
        }

        void PatrolSplit(int t, float now)
        {
            TeamState me = m_teams[t], en = m_teams[1 - t];
            var pool = new List<Agent>();
            foreach (Agent a in m_team[t])
                if (a.active && !a.downed && (a.api == null || !a.api.IsPossessed) && a.pOrder == PlayerOrder.None) pool.Add(a);
            if (pool.Count < 4) return;
            List<PatrolGroup> groups = m_patrols[t];
            while (pool.Count > 0)
            {
                PatrolGroup pg = new PatrolGroup();
                Agent seed = pool[0];
                pool.RemoveAt(0);
                pg.m.Add(seed);
                seed.patrol = pg;
                int want = UnityEngine.Random.value < 0.5f ? 2 : 3;
                // Groups are grown greedily: the first pooled agent seeds a group of 2 or 3
                // (chosen at random) and pulls in the agents nearest to itself. The leader is the
                // first member without ranged, or the first member if all are ranged.
                while (pg.m.Count < want && pool.Count > 0)
                {
                    int bi = 0;
                    float bd = float.MaxValue;
                    for (int k = 0; k < pool.Count; k++)
                    {
                        float d = Flat(pool[k].pos, seed.pos);
                        if (d < bd) { bd = d; bi = k; }
                    }
                    Agent a = pool[bi];
                    pool.RemoveAt(bi);
                    pg.m.Add(a);
                    a.patrol = pg;
                }
                pg.leader = pg.m.Find(x => !x.ranged) ?? pg.m[0];
                groups.Add(pg);
            }
            // A single agent left over at the end is folded into the previous group, so a group
            // can have 4 members but never 1 when there are two or more groups.
            if (groups.Count >= 2 && groups[groups.Count - 1].m.Count == 1)
            {
                PatrolGroup last = groups[groups.Count - 1];
                groups.RemoveAt(groups.Count - 1);
                Agent a = last.m[0];
                groups[groups.Count - 1].m.Add(a);
                a.patrol = groups[groups.Count - 1];
            }
            // Lateral axis: spread the little groups side by side, across the line toward the enemy.
            Vector3 toward = en.center - me.center;
            toward.y = 0f;
            toward.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, toward);
            foreach (PatrolGroup g in groups)
            {
                Vector3 s = Vector3.zero;
                foreach (Agent a in g.m) s += a.pos;
                g.center = s / g.m.Count;
            }
            // Groups are ordered by their current offset along the axis perpendicular to the enemy
            // direction. Slots are then handed out symmetrically, so groups keep their
            // left-to-right order. For example, 4 groups with spacing 40 get lat -60, -20, 20 and
            // 60.
            groups.Sort((x, y) => Vector3.Dot(x.center - me.center, side).CompareTo(Vector3.Dot(y.center - me.center, side)));
            // The spacing shrinks with more groups so the whole line stays within 160 m of width.
            // For example, 8 groups allow at most 20 m each.
            float spacing = Mathf.Min(C.PatrolSpacing.Value, 160f / Mathf.Max(1, groups.Count));
            for (int k = 0; k < groups.Count; k++) groups[k].lat = ((float)k - (groups.Count - 1) * 0.5f) * spacing;
            if (C.Comms.Value)
            {
                // The start call comes from the leader of the middle group. Then up to two groups
                // with a second member may add a delayed reply from that member, at 30% each.
                Agent mid = groups[groups.Count / 2].leader;
                if (mid != null) { SayLater(mid, Pick(s_patrolStart), 0.5f); mid.nextShout = now + 5f; }
                int n = 0;
                foreach (PatrolGroup g in groups)
                    if (n < 2 && g.m.Count >= 2 && UnityEngine.Random.value <= 0.3f)
                    {
                        SayLater(g.m[1], Pick(s_patrolGo), 2.5f + UnityEngine.Random.value * 2f);
                        n++;
                    }
            }
            if (C.DebugLabels.Value) TacticalPlugin.Log.LogInfo(string.Format("[Tactical] team {0}: big map, split into {1} small groups", t, groups.Count));
        }

        /// <summary>
        /// Returns true only when this method set the agent's movement. False leaves the agent to
        /// the other behaviour logic. Group tactics such as an ambush come first. Engaged groups
        /// and agents in contact (inRange or an enemy within 25 m) are then released to fight.
        /// </summary>
        bool PatrolDecide(Agent a, float now)
        {
            PatrolGroup g = a.patrol;
            if (g == null || !C.Patrols.Value) return false;
            if (a.api != null && a.api.IsPossessed) return false;
            if (PatrolTacticDecide(a, g, now)) return true;
            if (g.engaged) return false;
            if (a.data != null && a.data.inRange) return false;
            if (a.nearestEnemyDist < 25f) return false;

            TeamState me = m_teams[a.team];
            TeamState en = m_teams[1 - a.team];
            Agent lead = g.leader ?? a;

            Vector3 goal;
            string tag;
            if (g.helping != null && now < g.helpUntil && g.helping.m.Count > 0)
            {
                goal = HelpApproach(g, g.helping);
                tag = "patrol-help";
                // Within 18 m of the approach point the help task ends. The group becomes engaged
                // and returns false so its members fight normally.
                if (Flat(g.center, goal) < 18f)                    // close enough: join the fight
                {
                    if (C.Comms.Value && a == lead && now >= a.nextShout && UnityEngine.Random.value < 0.5f)
                    {
                        Say(a, Pick(s_patrolArrive));
                        a.nextShout = now + 5f;
                    }
                    g.helping = null;
                    g.engaged = true;
                    return false;
                }
            }
            else
            {
                g.helping = null;
                Vector3 dest = en.center;
                Vector3 lk;
                // With search on for the team, the patrol heads for the freshest last known enemy
                // position instead of the enemy team's center.
                if (SearchOn(a.team) && LastKnownEnemy(a.team, now, out lk)) dest = lk;
                Vector3 dir = dest - g.center;
                dir.y = 0f;
                float dist = dir.magnitude;
                if (dist < 1f) return false;
                dir /= dist;
                Vector3 perp = Vector3.Cross(Vector3.up, dir);
                // The lateral spread grows with distance to the target: nothing within 30 m, full
                // width at 150 m. Each step moves sideways by the gap between the scaled slot and
                // the current sideways offset from the team center, clamped to ±25 m. For example,
                // lat 40 at 90 m gives stretch 0.5 and slot 20. With a current offset of 5, that
                // is a 15 m side step, added to at most 35 m forward.
                float stretch = Mathf.Clamp01((dist - 30f) / 120f);
                float cross = Vector3.Dot(g.center - me.center, perp);
                float lat = Mathf.Clamp(g.lat * stretch - cross, -25f, 25f);
                goal = g.center + dir * Mathf.Min(35f, dist) + perp * lat;
                tag = "patrol";
            }

            if (a == lead)
            {
                float farmate = 0f;
                foreach (Agent m in g.m) if (m != a && !m.downed) farmate = Mathf.Max(farmate, Flat(m.pos, a.pos));
                // The leader passes a smaller last argument to SetNav when a mate has fallen more
                // than 9 m behind (0.45 instead of 1). On help runs the values are 0.8 past 14 m
                // and 1.1 otherwise.
                float tol = farmate > 9f ? 0.45f : 1f;
                if (tag == "patrol-help") tol = farmate > 14f ? 0.8f : 1.1f;
                SetNav(a, Snap(goal), tag, tol);
            }
            else
            {
                Vector3 travel = goal - lead.pos;
                travel.y = 0f;
                travel = travel.sqrMagnitude > 0.001f ? travel.normalized : lead.fwd;
                Vector3 perp2 = Vector3.Cross(Vector3.up, travel);
                int idx = g.m.IndexOf(a);
                // Followers take a slot 2.5 m behind the leader along the travel direction, to the
                // right for even indices and to the left for odd ones. Each follows the leader's
                // position, not the goal.
                Vector3 slot = lead.pos - travel * 2.5f + perp2 * (idx % 2 == 0 ? 2.2f : -2.2f);
                float d2 = Flat(a.pos, slot);
                // A follower already within 1 m of its slot steers along the travel direction
                // instead of re-pathing, as long as the leader is still more than 3 m from the
                // goal.
                if (d2 < 1f && Flat(lead.pos, goal) > 3f)
                {
                    SetSteer(a, travel, 0.7f, tag);
                    a.absSpeed = 1f;
                }
                else SetNav(a, Snap(slot), tag, d2 > 8f ? 1.2f : 1f);
            }
            a.ignoreInRange = false;
            return true;
        }

        /// <summary>
        /// Runs once per group per PatrolUpdate tick, after the group's center, leader, engaged
        /// flag and enemy count are refreshed. The sections run in order, and a merge returns early
        /// because the group has just lost its last standing member. alive is the count of standing
        /// members.
        /// </summary>
        void PatrolGroupTactics(int t, PatrolGroup g, float now, int alive)
        {
            List<PatrolGroup> groups = m_patrols[t];
            bool talk = C.Comms.Value;

            // --- Lost a buddy: call it out ---
            int dn = 0;
            foreach (Agent a in g.m) if (a.downed) dn++;
            // downSeen remembers the downed count from the last tick, so the callout fires only
            // when the count rises, not every tick while someone stays down.
            if (dn > g.downSeen && alive > 0 && talk)
            {
                Agent b = g.m.Find(x => !x.downed);
                if (b != null && now >= b.nextShout) { Say(b, Pick(s_pBuddyDown)); b.nextShout = now + 3f; }
            }
            g.downSeen = dn;

            // --- Merge leftovers: a lone survivor joins the nearest group ---
            if (alive == 1 && !g.ambush && groups.Count > 1)
            {
                Agent last = g.m.Find(x => !x.downed);
                PatrolGroup target = null;
                // A lone survivor joins the nearest group within 70 m that is not withdrawing and
                // has someone standing. It stays put when it is in range with an enemy within 6 m.
                // The emptied group is removed on the next update.
                float bd = 70f;
                foreach (PatrolGroup o in groups)
                {
                    if (o == g || o.withdrawTo != null) continue;
                    int standing = 0;
                    foreach (Agent a in o.m) if (!a.downed) standing++;
                    if (standing == 0) continue;
                    float d = Flat(o.center, g.center);
                    if (d < bd) { bd = d; target = o; }
                }
                if (last != null && target != null && !(last.data != null && last.data.inRange && last.nearestEnemyDist < 6f))
                {
                    g.m.Remove(last);
                    target.m.Add(last);
                    last.patrol = target;
                    if (talk)
                    {
                        SayLater(last, Pick(s_pMerge), 0.2f);
                        last.nextShout = now + 4f;
                        if (target.leader != null) SayLater(target.leader, Pick(s_pMergeAck), 2f);
                    }
                    return;
                }
            }
            if (alive == 0) return;

            // --- Focus fire on one contact when engaged ---
            if (g.engaged && g.withdrawTo == null)
            {
                // The focus is the leader's current enemy target if it is standing. Otherwise it
                // is the enemy nearest the group center within 30 m.
                Agent focus = g.leader != null && g.leader.target != null && g.leader.target.team != t && !g.leader.target.downed
                    ? g.leader.target : null;
                if (focus == null)
                {
                    float bd = 30f;
                    foreach (Agent e in m_team[1 - t])
                        if (e.active && !e.downed)
                        {
                            float d = Flat(e.pos, g.center);
                            if (d < bd) { bd = d; focus = e; }
                        }
                }
                g.focus = focus;
                if (focus != null)
                {
                    int n = 0;
                    // Members close enough to the focus get it for 1.5 s: ranged members within
                    // 1.3 times their attackRange, melee members within 15 m. Melee members also
                    // get it as helpTarget. Since this repeats every tick, the focus lapses about
                    // 1.5 s after the group stops assigning it.
                    foreach (Agent m in g.m)
                        if (!m.downed && (m.api == null || !m.api.IsPossessed)
                            && Flat(m.pos, focus.pos) < (m.ranged ? m.attackRange * 1.3f : 15f))
                        {
                            m.focusTarget = focus;
                            m.focusUntil = now + 1.5f;
                            n++;
                            if (!m.ranged) { m.helpTarget = focus; m.helpUntil = now + 1.5f; }
                        }
                    if (n >= 2 && talk && now >= g.nextFocusSay && g.leader != null && now >= g.leader.nextShout && UnityEngine.Random.value < 0.3f)
                    {
                        Say(g.leader, Pick(s_grpFocus));
                        g.leader.nextShout = now + 4f;
                        g.nextFocusSay = now + 15f;
                    }
                }
            }

            // --- Withdraw to the partner group under fire ---
            if (g.withdrawTo != null)
            {
                PatrolGroup partner = g.withdrawTo;
                // A withdrawal ends on timeout, when the partner group is empty, or once the two
                // centers are within 12 m.
                if (now > g.withdrawUntil || partner.m.Count == 0 || Flat(g.center, partner.center) < 12f)
                    g.withdrawTo = null;
            }
            else if (C.PatrolTactics.Value && g.engaged && g.enemiesNear >= 2 * alive
                && g.needSince >= 0f && now - g.needSince > 2.5f)
            {
                bool helped = false;
                foreach (PatrolGroup h in groups)
                    if (h.helping == g && now < h.helpUntil) { helped = true; break; }
                if (!helped)
                {
                    PatrolGroup buddy = null;
                    float bd = 120f;
                    foreach (PatrolGroup o in groups)
                    {
                        if (o == g || o.withdrawTo != null || o.m.Count == 0) continue;
                        float d = Flat(o.center, g.center);
                        // The partner is the nearest group between 15 m and 120 m away. Closer
                        // groups are skipped because they are already in the same fight.
                        if (d <= 15f || d >= bd) continue;
                        bd = d;
                        buddy = o;
                    }
                    if (buddy != null)
                    {
                        g.withdrawTo = buddy;
                        // The time allowed scales with distance: bd / 4 + 4 s, clamped to 8–25 s.
                        // For example, a partner 60 m away gives 19 s.
                        g.withdrawUntil = now + Mathf.Clamp(bd / 4f + 4f, 8f, 25f);
                        g.mover = -1;
                        g.ambush = false;
                        if (talk && g.leader != null) { Say(g.leader, Pick(s_pWithdraw)); g.leader.nextShout = now + 4f; }
                        if (C.RearGuard.Value)               // one unit holds the line as cover
                        {
                            Agent rg = null;
                            float bs = float.MinValue;
                            int racnt = 0;
                            foreach (Agent a in g.m)
                            {
                                if (a.downed || !a.active || (a.api != null && a.api.IsPossessed)) continue;
                                racnt++;
                                if (a.hp01 < 0.4f || a.meleeAttackersClose > 0) continue;
                                // The rear guard is scored as 2 for ranged, plus 1.5 times
                                // courage, plus health fraction. Members under 40% health or with
                                // melee attackers close are skipped. racnt counts every eligible
                                // member before that filter, so a rear guard is posted only when
                                // at least two could act. It holds for 4–7 s.
                                float rs = (a.ranged ? 2f : 0f) + a.courage * 1.5f + a.hp01;
                                if (rs > bs) { bs = rs; rg = a; }
                            }
                            if (rg != null && racnt >= 2)
                            {
                                rg.rearUntil = now + UnityEngine.Random.Range(4f, 7f);
                                rg.rearActive = true;
                                if (talk) SayLater(rg, Pick(s_rearStart), 1.4f);
                            }
                        }
                    }
                }
            }
            if (!C.PatrolTactics.Value)
            {
                g.ambush = false;
                g.mover = -1;
            }
            else
            {
                // --- Ambush: lie in wait in cover while the enemy walks towards us,
                // then hit them together. ---
                if (g.ambush)
                {
                    bool brk = now > g.ambushUntil;
                    // The trigger radius is 18 m, or 0.6 times a ranged member's attackRange
                    // clamped to 12–30 m, whichever is larger. For example, a 40 m range gives 24
                    // m.
                    float triggerDist = 18f;
                    foreach (Agent a in g.m)
                        if (!a.downed && a.ranged) triggerDist = Mathf.Max(triggerDist, Mathf.Clamp(a.attackRange * 0.6f, 12f, 30f));
                    bool near = false;
                    foreach (Agent e in m_team[1 - t])
                        if (e.active && !e.downed)
                        {
                            float d = Flat(e.pos, g.center);
                            if (d < 85f) near = true;
                            if (d < triggerDist) brk = true;
                        }
                    foreach (Agent m in g.m)
                        if (m.attackers > 0 || (m.downed && dn > 0)) brk = true;
                    // With no enemy within 85 m the ambush is dropped and setup waits 10 s. When
                    // any breaking condition holds, the group opens fire, melee members charge for
                    // 6 s, and ambushUntil 30 s ahead blocks a new setup for that long.
                    if (!near) { g.ambush = false; g.ambushUntil = now + 10f; }
                    else if (brk)
                    {
                        g.ambush = false;
                        g.ambushFire = true;
                        g.engaged = true;
                        g.ambushUntil = now + 30f;
                        foreach (Agent a in g.m)
                            if (!a.downed && !a.ranged)
                                a.chargeUntil = now + 6f;       // assault together
                        if (talk && g.leader != null)
                        {
                            Say(g.leader, Pick(s_pAmbushFire));
                            g.leader.nextShout = now + 3f;
                        }
                    }
                }
                else if (!g.engaged && g.helping == null && g.withdrawTo == null && now >= g.ambushUntil)
                {
                    foreach (Agent e in m_team[1 - t])
                    {
                        // Only an enemy 30–70 m away that has no foe of its own within 18 m
                        // qualifies, so a target already in a fight is never ambushed.
                        if (!e.active || e.downed || e.data == null || e.nearestEnemyDist < 18f) continue;
                        float d = Flat(e.pos, g.center);
                        if (d < 30f || d > 70f) continue;
                        Rigidbody rgb = e.data.mainRig;
                        if (rgb == null) continue;
                        Vector3 v = rgb.velocity;
                        v.y = 0f;
                        Vector3 toUs = g.center - e.pos;
                        toUs.y = 0f;
                        toUs.Normalize();
                        // v is not normalized, so the test combines speed and heading. For
                        // example, 1 m/s straight at the group passes, and so does 2 m/s at 60
                        // degrees (2 × 0.5 = 1). Standing still never passes.
                        if (Vector3.Dot(v, toUs) < 0.8f) continue;          // only a walk towards us
                        if (C.TeamSearch.Value)
                        {
                            bool ok = false;
                            foreach (Agent a in g.m)
                            {
                                Sighting s;
                                if (!a.downed && Intel(a, e, 3f, out s)) { ok = true; break; }
                            }
                            // With TeamSearch on, some standing member must also get a successful
                            // Intel result on that enemy, so the group never sets up on an enemy
                            // it knows nothing about.
                            if (!ok) continue;
                        }
                        bool busy = false;
                        foreach (Agent m in g.m)
                            if (m.attackers > 0) busy = true;
                        // If any member is already under attack, no ambush is set this tick and
                        // the remaining enemies are not checked.
                        if (busy) break;
                        g.ambush = true;
                        g.ambushFire = false;
                        g.ambushUntil = now + 12f;
                        g.mover = -1;
                        g.focus = e;
                        if (talk && g.leader != null) { Say(g.leader, Pick(s_pAmbushSet)); g.leader.nextShout = now + 4f; }
                        break;
                    }
                }

                // --- Bounding overwatch: one covers, the other advances to the next spot ---
                bool rangedHere = false;
                foreach (Agent a in g.m) if (!a.downed && a.rangedThreat > 0) { rangedHere = true; break; }
                // Bounding runs only while a standing member has rangedThreat, at least two
                // members stand, and the group is not busy with a fight, ambush, withdrawal or
                // help run. Otherwise mover is cleared.
                if (!rangedHere || alive < 2 || g.engaged || g.ambush || g.withdrawTo != null || g.helping != null) g.mover = -1;
                else
                {
                    Agent prev = g.mover >= 0 && g.mover < g.m.Count ? g.m[g.mover] : null;
                    // A new mover is picked when the previous one is missing or down, its 3 s are
                    // up, or it got within 1.2 m of its spot.
                    if (prev == null || prev.downed || now > g.moveUntil || Flat(prev.pos, g.moveGoal) < 1.2f)
                    {
                        int start = g.mover;
                        for (int k = 1; k <= g.m.Count; k++)
                        {
                            // The next standing member after the previous mover is taken in
                            // round-robin order. For example, with 3 members and mover 1, indices
                            // 2, 0 and 1 are tried. With no previous mover, index 0 is tried
                            // first. alive >= 2 guarantees a standing member is found.
                            int j = ((start < 0 ? -1 : start) + k) % g.m.Count;
                            if (j < 0) j += g.m.Count;
                            if (g.m[j].downed) continue;
                            g.mover = j;
                            break;
                        }
                        Agent mv = g.m[g.mover];
                        Vector3 toward = m_teams[1 - t].center - mv.pos;
                        toward.y = 0f;
                        toward = toward.sqrMagnitude > 0.001f ? toward.normalized : mv.fwd;
                        // The spot is 7 m along SlideDir from the mover toward the enemy team's
                        // center, passed through Snap.
                        g.moveGoal = Snap(mv.pos + SlideDir(mv.pos, toward) * 7f);
                        g.moveUntil = now + 3f;
                        if (talk && UnityEngine.Random.value < 0.25f && now >= mv.nextShout)
                        {
                            Say(mv, Pick(s_pBoundGo));
                            mv.nextShout = now + 4f;
                            Agent cover = g.m.Find(x => x != mv && !x.downed);
                            if (cover != null && UnityEngine.Random.value < 0.6f)
                            {
                                SayLater(cover, Pick(s_pBoundCover), 1f);
                                cover.nextShout = now + 4f;
                            }
                        }
                    }
                }
            }

            // --- Idle patrol chatter (quiet sectors only) ---
            if (talk && C.Chatter.Value && !g.engaged && !g.ambush && g.withdrawTo == null && alive >= 2 && now >= g.nextTalk)
            {
                // A nextTalk of 0 means chatter was never scheduled. The first pass only sets the
                // timer to 25–50 s ahead, so no group chats right at the start.
                bool first = g.nextTalk == 0f;
                g.nextTalk = now + UnityEngine.Random.Range(25f, 50f);
                if (!first && UnityEngine.Random.value < 0.35f)
                {
                    Agent a = g.m.Find(x => !x.downed);
                    Agent b = g.m.Find(x => !x.downed && x != a);
                    if (a != null && b != null && now >= a.nextShout && now >= b.nextShout)
                    {
                        // A chat is a two-line exchange between the first two standing members.
                        // The second line comes 2.2 s later, and both speakers are then held quiet
                        // for 5 s.
                        string[] line = PickTalk(s_pChat);
                        Say(a, line[0]);
                        a.nextShout = now + 5f;
                        SayLater(b, line[1], 2.2f);
                        b.nextShout = now + 5f;
                    }
                }
            }
        }
    }
}
