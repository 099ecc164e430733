/*
 * Spreads enemy contacts through a team and splits the search for them among small groups. Agents
 * get contacts by sight (SeenContact), by hearing shots (HeardContact) or by voice (ShoutContact,
 * LearnContact, ContactRelayTick). Each contact carries an id, position, time and hop count, and
 * relaying stops after hop 4. Once a second SearchGroupTick rebuilds the search groups, spreads
 * them along the team's front in sectors, gives each member a wedge slot and, with the grid option
 * on, passes each batch of new groups to MakeSearchPlan. The grid is built in steps:
 * TrackBattleArea grows the bounds, StartSearchGrid queues 50 m squares from the middle outward,
 * and GridBuildStep turns them into SearchBlocks; plans asked for before m_gridReady wait in
 * m_planPending for PendingPlans.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain
    {
        /// <summary>
        /// A contact counts as fresh while less than HearShot seconds have passed since ctAt; the
        /// same constant serves elsewhere as a distance. Setting ctAt to -999 (ContactEmpty,
        /// ContactDown) makes a contact stale at once.
        /// </summary>
        private static bool ContactFresh(Agent a, float now) => now - a.ctAt < HearShot;

        // an agent learns of a contact: the same contact is taken over only through a shorter relay chain;
        // a different one is ignored while his own is fresh, more than 15 m away and under 10 s old.
        // A relay of his own is scheduled while the chain is short
        private void LearnContact(Agent b, Vector3 pos, int id, int hops, float now)
        {
            // Downed agents and agents without data never take a contact, so a relay chain breaks
            // at them.
            if (b.downed || b.data == null) return;
            // For the same id only a shorter chain is taken: holding hops 2, a report at hops 2 or
            // 3 is ignored and one at hops 1 replaces it. An echo always comes back with more
            // hops, so a shout can't bounce between two agents forever.
            if (b.ctId == id) { if (hops >= b.ctHops) return; }
            else if (ContactFresh(b, now) && Flat(b.ctPos, pos) > 15f && now - b.ctAt < 10f) return;
            // All four fields are overwritten together, so a shorter chain also replaces a
            // position heard earlier.
            b.ctPos = pos; b.ctAt = now; b.ctId = id; b.ctHops = hops;
            // Hops 0-3 get a relay time 0.8-1.8 s ahead, random so nearby agents don't all relay
            // in the same tick; hop 4 and up get 0, which ContactRelayTick reads as nothing
            // pending, so a contact travels at most five hops from its source.
            b.ctRelayAt = hops < 4 ? now + UnityEngine.Random.Range(0.8f, 1.8f) : 0f;
        }

        // the agent sees an enemy himself: he refreshes his contact or starts a new one, and shouts it
        private void SeenContact(Agent by, Vector3 pos, float now)
        {
            if (!C.TeamSearch.Value) return;
            // A sighting within 15 m of a still-fresh contact is the same enemy: id and hop count
            // stay, only position and time move.
            if (ContactFresh(by, now) && Flat(by.ctPos, pos) < 15f)
            {
                by.ctPos = pos; by.ctAt = now;                      // the same contact, refreshed
                // The early return leaves ctShoutAt and ctRelayAt as they were, so a tracked enemy
                // is shouted at most once per 6 s.
                if (now - by.ctShoutAt < 6f) return;                // shouted recently -> no new shout
            }
            else { by.ctId = m_ctNextId++; by.ctPos = pos; by.ctAt = now; by.ctHops = 0; }  // a brand new hop-0 contact
            by.ctShoutAt = now;
            by.ctRelayAt = 0f;
            // ctShoutAt and ctRelayAt are set before the Comms check, so with Comms off the agent
            // keeps the contact to himself and any scheduled relay is cancelled.
            if (!C.Comms.Value) return;
            // Teammates learn it at hop count ctHops + 1, which is 1 for a brand-new contact.
            ShoutContact(by, now);
        }

        // enemies within HearShot meters of a shooter hear the shot and take its source as a contact
        private void HeardContact(Agent shooter, float now)
        {
            if (!C.TeamSearch.Value) return;
            // Only the shooter's opponents listen; the index 1 - team takes the shooter's team to
            // be 0 or 1.
            foreach (Agent b in m_team[1 - shooter.team])
            {
                if (b.downed) continue;
                // Shots carry HearShot meters, independently of HearRadius, which governs voices.
                if (Flat(b.pos, shooter.pos) >= HearShot) continue;
                // A shooter within 15 m of a fresh contact only moves and refreshes it: no new id
                // and no relay is scheduled.
                if (ContactFresh(b, now) && Flat(b.ctPos, shooter.pos) < 15f)
                { b.ctPos = shooter.pos; b.ctAt = now; }               // shooter holds roughly still
                else LearnContact(b, shooter.pos, m_ctNextId++, 0, now); // a new contact
            }
        }

        // the agent yells about his contact: every teammate within the hearing radius learns it, one hop further
        private void ShoutContact(Agent a, float now)
        {
            // Voice range is read once per shout from the config.
            float hear = C.HearRadius.Value;
            foreach (Agent b in m_team[a.team])
            {
                if (b == a || b.downed) continue;
                if (Flat(b.pos, a.pos) > hear) continue;
                // Each listener decides in LearnContact whether to take it, so those holding the
                // same id at fewer or equal hops keep theirs.
                LearnContact(b, a.ctPos, a.ctId, a.ctHops + 1, now);
            }
        }

        // a contact spreads on its own: when his relay time comes, an agent passes a fresh contact on to
        // teammates in earshot who don't have it yet, and now and then says so
        private void ContactRelayTick(float now)
        {
            // With either switch off, pending ctRelayAt values are left untouched rather than
            // cleared.
            if (!C.TeamSearch.Value || !C.Comms.Value) return;
            foreach (Agent a in m_agents)
            {
                // A ctRelayAt of 0 means no relay is pending.
                if (a.ctRelayAt <= 0f || now < a.ctRelayAt) continue;
                // Cleared before the checks below, so each scheduled relay is tried once; an agent
                // who is downed or whose contact went stale by then just loses it.
                a.ctRelayAt = 0f;
                if (a.downed || !ContactFresh(a, now)) continue;
                // Possessed agents never relay on their own.
                if (a.api != null && a.api.IsPossessed) continue;
                bool needs = false;
                float near = C.HearRadius.Value;
                // Looks for at least one teammate in earshot who holds another id; if everyone
                // nearby already has this contact, the shout is skipped.
                foreach (Agent b in m_team[a.team])
                {
                    if (b == a || b.downed) continue;
                    if (b.ctId == a.ctId) continue;
                    if (Flat(b.pos, a.pos) > near) continue;
                    needs = true; break;
                }
                if (!needs) continue;
                ShoutContact(a, now);
                // The spoken line is throttled per agent (4 s), per team (2 s) and by a 60%
                // chance, so a relay cascade doesn't become a chorus; the shout itself above
                // happens regardless.
                if (now >= a.nextShout && now >= m_nextPassSay[a.team] && UnityEngine.Random.value < 0.6f)
                {
                    Say(a, Pick(s_contactPass));
                    a.nextShout = now + 4f;
                    m_nextPassSay[a.team] = now + 2f;
                }
            }
        }

        // the contact turned out empty: the agent drops it, says so and clears it for teammates in earshot
        // who chase the same contact
        private void ContactEmpty(Agent a, float now)
        {
            // The id is kept before the loop compares teammates against it; ctId itself is not
            // reset.
            int id = a.ctId;
            // Only the time is invalidated, which is enough for ContactFresh to fail.
            a.ctAt = -999f;
            a.roamContact = 0; a.roamUntil = 0f;
            // With Comms off the teammates are not told and keep chasing the same spot.
            if (!C.Comms.Value) return;
            if (now >= a.nextShout)
            {
                Say(a, Pick(s_contactEmpty));
                a.nextShout = now + 5f;
            }
            // otherwise the rest would keep running to the same empty spot
            float near = C.HearRadius.Value;
            foreach (Agent b in m_team[a.team])
            {
                // Only teammates holding this exact id are cleared, downed ones included; their
                // pending relays are later dropped by ContactRelayTick because the contact is
                // stale.
                if (b == a || b.ctId != id) continue;
                if (Flat(b.pos, a.pos) > near) continue;
                b.ctAt = -999f; b.roamContact = 0;
            }
        }

        // marks a spot as searched for the agent and, by voice, for teammates in earshot
        private void MarkSearched(Agent a, long key, float now)
        {
            // visited maps a spot key to the time it was searched.
            a.visited[key] = now;
            if (!C.TeamSearch.Value || !C.Comms.Value) return;
            float near = C.HearRadius.Value;
            foreach (Agent b in m_team[a.team])
            {
                if (b == a || b.downed) continue;
                if (Flat(b.pos, a.pos) > near) continue;   // out of earshot
                // A teammate's map is wiped once it passes 1500 entries so it can't grow without
                // bound; the agent's own map isn't capped here.
                if (b.visited.Count > 1500) b.visited.Clear();
                b.visited[key] = now;
            }
        }

        /// <summary>
        /// Gives the agent's squad a lateral offset: the team's live, led squads are sorted left to
        /// right by the lateral coordinate of their centres, and rank r of n gets -span/2 +
        /// span*r/(n-1). With n = 3 and span capped at 150 the offsets are -75, 0 and 75.
        /// </summary>
        private float SearchSector(Agent a)
        {
            // Falls back to the agent's own facing when the team front is near zero.
            Vector3 fwd = m_teams[a.team].front; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f) fwd = a.fwd;
            // lat = up x front is horizontal and perpendicular to the front, pointing right;
            // dotting a position with it gives a left-to-right coordinate.
            Vector3 lat = Vector3.Cross(Vector3.up, fwd.normalized);
            // s_sqIdx and s_sqKey are static scratch lists reused by every call.
            s_sqIdx.Clear(); s_sqKey.Clear();
            for (int i = 0; i < m_squads.Count; i++)
            {
                var s = m_squads[i];
                if (s.team != a.team || s.count == 0 || s.leader == null) continue;
                float p = Vector3.Dot(s.center, lat);
                // Insertion sort: the scan stops at the first key not below p, so the lists stay
                // ascending and an equal key goes before earlier ones.
                int ins = 0;
                while (ins < s_sqKey.Count && s_sqKey[ins] < p) ins++;
                s_sqKey.Insert(ins, p); s_sqIdx.Insert(ins, i);
            }
            int n = s_sqIdx.Count;
            // a.squad is an index into m_squads; IndexOf gives -1 when his squad was skipped
            // (other team, empty, leaderless), and then the offset is 0.
            int me = s_sqIdx.IndexOf(a.squad);
            if (n <= 1 || me < 0) return 0f;
            float span = Mathf.Min(150f, HearShot * (n - 1));
            return -span * 0.5f + span * me / (n - 1);
        }

        /// <summary>
        /// Roaming is only decided while the team's search is switched on.
        /// </summary>
        private bool TeamSearchDecide(Agent a, TeamState tm, float now) => SearchOn(a.team) && RoamDecide(a, tm, now);

        // a team searches for contacts only once a fight has taken place
        private bool SearchOn(int team) => C.TeamSearch.Value && team >= 0 && team <= 1 && m_fought[team];

        // a fight happened: from then on both teams search
        private void NoteSkirmish(int team)
        {
            // Teams outside 0..1 are ignored.
            if (team < 0 || team > 1) return;
            // One fight switches searching on for both sides.
            m_fought[team] = true; m_fought[1 - team] = true;
        }

        private void ResetSkirmish()
        {
            // Called when no battle is running, so a new fight must set the flags again through
            // NoteSkirmish.
            m_fought[0] = false; m_fought[1] = false;
        }

        private void ClearSearchGroups()
        {
            // Agents' references are cleared first so none points at a group no longer in
            // m_sgroups.
            foreach (var a in m_agents) a.sg = null;
            m_sgroups.Clear();
        }

        // search groups: once a second the searching agents are put into small groups, each with its own
        // leader. A patrol searches as one group; the other free agents are split per squad, left to right.
        // Each team's groups get sectors spread along the front, and the members get wedge slots around
        // their leader. With the search grid on, the new groups also get their squares (MakeSearchPlan)
        private void SearchGroupTick(float now)
        {
            // search or roaming switched off: the groups are disbanded
            if (!C.TeamSearch.Value || !C.Roam.Value) { if (m_sgroups.Count > 0) ClearSearchGroups(); return; }
            // Runs at most once a second; the return leaves everything as last built.
            if (now < m_nextSgTick) return;     // groups are re-formed once a second, that's enough
            m_nextSgTick = now + 1f;
            // Outside battle the groups go and the fight flags are reset, so the next battle
            // starts with search off.
            if (!IsBattle()) { if (m_sgroups.Count > 0) ClearSearchGroups(); ResetSkirmish(); return; }

            // Groups have at least 2 members whatever the config says.
            int gSize = Mathf.Max(2, C.SearchGroupSize.Value);
            // Member lists are emptied and refilled from each agent's sg, so the agent's reference
            // is the authoritative link.
            foreach (var g in m_sgroups) g.members.Clear();
            // rebuild the member lists; downed, inactive, possessed and riding agents leave their group
            foreach (var a in m_agents)
            {
                if (a.sg == null) continue;
                if (a.downed || !a.active || a.data == null || (a.api != null && a.api.IsPossessed) || a.isRider)
                    a.sg = null;
                else if (C.Patrols.Value && a.sg.patrol != a.patrol) a.sg = null;  // members don't move between patrols
                else a.sg.members.Add(a);
            }
            // Iterated backwards so RemoveAt keeps the indices still to visit valid.
            for (int gi = m_sgroups.Count - 1; gi >= 0; gi--)
            {
                var g = m_sgroups[gi];
                // A patrol's own leader always wins when present; otherwise an existing leader is
                // kept while still a member, so leadership doesn't flicker each second.
                if (g.patrol != null && g.patrol.leader != null && g.members.Contains(g.patrol.leader))
                    g.leader = g.patrol.leader;             // the patrol has a real commander -- he leads the group
                else if (g.leader == null || !g.members.Contains(g.leader))
                    g.leader = BestLeader(g.members);
                // stragglers split off -- will be reassigned below as free
                if (g.leader != null)
                    for (int i = g.members.Count - 1; i >= 0; i--)
                        if (Flat(g.members[i].pos, g.leader.pos) > 35f) { g.members[i].sg = null; g.members.RemoveAt(i); }
                // A group with no members left is dropped from m_sgroups.
                if (g.members.Count == 0) m_sgroups.RemoveAt(gi);
            }
            // free agents: patrol members join their patrol's group; the rest are split into new groups
            // per squad, ordered left to right
            m_sgFree.Clear();
            // Free agents: no group, roamSeenAt less than 2 s old, not downed, active and not
            // possessed.
            foreach (var a in m_agents)
                if (a.sg == null && now - a.roamSeenAt < 2f && !a.downed && a.active &&
                    !(a.api != null && a.api.IsPossessed)) m_sgFree.Add(a);
            bool any = false;
            // m_sgPlans and m_sgCallers are parallel lists: plan k is announced by caller k.
            m_sgPlans.Clear(); m_sgCallers.Clear();
            for (int team = 0; team < 2; team++)
            {
                // The same left-to-right axis as in SearchSector, but falling back to world
                // forward.
                Vector3 front = m_teams[team].front; front.y = 0f;
                if (front.sqrMagnitude < 0.001f) front = Vector3.forward;
                Vector3 lat = Vector3.Cross(Vector3.up, front.normalized);
                int free = 0;
                foreach (var a in m_sgFree) if (a.team == team) free++;
                if (free == 0) continue;
                if (C.Patrols.Value)
                {
                    // a free patrol member -> his patrol's own group
                    var pg = new List<SearchGroup>();
                    // Each patrol gets exactly one group, found in m_sgroups or created; only
                    // newly created groups go into pg, so an existing patrol group that gains
                    // members keeps its squares.
                    foreach (var a in m_sgFree)
                    {
                        if (a.team != team || a.sg != null || a.patrol == null) continue;
                        SearchGroup g = null;
                        foreach (var e in m_sgroups) if (e.patrol == a.patrol) { g = e; break; }
                        if (g == null) { g = new SearchGroup { team = team, patrol = a.patrol }; m_sgroups.Add(g); pg.Add(g); }
                        // free counts down so the code below knows whether non-patrol agents
                        // remain.
                        a.sg = g; g.members.Add(a); a.roamUntil = 0f; free--;
                    }
                    // a patrol group is led by the patrol's commander (BestLeader only if he isn't in it)
                    foreach (var g in m_sgroups)
                        if (g.patrol != null && (g.leader == null || !g.members.Contains(g.leader)))
                            g.leader = (g.patrol.leader != null && g.members.Contains(g.patrol.leader))
                                ? g.patrol.leader : BestLeader(g.members);
                    // All new patrol groups of this team form one plan, announced by the best of
                    // their members.
                    if (pg.Count > 0)
                    {
                        var pgAll = new List<Agent>();
                        foreach (var g in pg) pgAll.AddRange(g.members);
                        m_sgPlans.Add(pg); m_sgCallers.Add(BestLeader(pgAll)); any = true;
                    }
                    // No free non-patrol agents left: move on to the next team.
                    if (free <= 0) continue;
                }
                // ≤2 stragglers -> top up a nearby (within 15 m) small group of their team
                if (free <= 2) foreach (var a in m_sgFree)
                {
                    // With at most two free agents, each joins the nearest non-patrol group of his
                    // team whose leader is within 15 m and which has at most gSize members; those
                    // not placed fall through to new groups below.
                    if (a.team != team || a.sg != null) continue;
                    SearchGroup best = null; float bd = 15f;
                    foreach (var g in m_sgroups) if (g.team == team && g.patrol == null && g.leader != null && g.members.Count < gSize + 1)
                    { float d = Flat(g.leader.pos, a.pos); if (d < bd) { bd = d; best = g; } }
                    if (best != null) { a.sg = best; best.members.Add(a); }
                }
                // the rest -> new groups within each squad, split left to right
                foreach (var sq in m_squads)
                {
                    // Each squad's still-free agents are collected sorted by lateral position;
                    // agents whose squad index is out of range are never grouped here.
                    if (sq.team != team) continue;
                    m_sgKey.Clear();
                    var lst = new List<Agent>();
                    foreach (var a in m_sgFree)
                    {
                        if (a.team != team || a.sg != null || a.squad < 0 || a.squad >= m_squads.Count ||
                            m_squads[a.squad] != sq) continue;
                        float p = Vector3.Dot(a.pos, lat);
                        int ins = 0;
                        while (ins < m_sgKey.Count && m_sgKey[ins] < p) ins++;
                        m_sgKey.Insert(ins, p); lst.Insert(ins, a);
                    }
                    if (lst.Count == 0) continue;
                    // nG = round(count / gSize), at least 1. With gSize 3: 7 agents give 2 groups,
                    // 8 give 3, 1 gives 1. Mathf.RoundToInt rounds a half to even, so 10 agents at
                    // gSize 4 give 2.
                    int nG = Mathf.Max(1, Mathf.RoundToInt((float)lst.Count / gSize));
                    var plan = new List<SearchGroup>();
                    m_sgPlans.Add(plan);
                    for (int k = 0; k < nG; k++)
                    {
                        var g = new SearchGroup { team = team };
                        plan.Add(g);
                        // Contiguous left-to-right runs: 7 agents in 2 groups give [0,3) and
                        // [3,7), so 3 and 4 members.
                        int a0 = lst.Count * k / nG, a1 = lst.Count * (k + 1) / nG;
                        for (int i = a0; i < a1; i++) { lst[i].sg = g; g.members.Add(lst[i]); lst[i].roamUntil = 0f; }
                        g.leader = BestLeader(g.members);
                        m_sgroups.Add(g);
                    }
                    // The caller is the best of the whole squad list, whichever group he ended up
                    // in.
                    Agent caller = BestLeader(lst);
                    m_sgCallers.Add(caller);
                    // The split-up line is spoken only without the grid, since MakeSearchPlan
                    // makes its own announcement.
                    if (nG >= 2 && C.Comms.Value && !C.SearchGrid.Value && caller != null && now >= caller.nextShout)
                    {
                        Say(caller, Pick(s_splitUp));
                        caller.nextShout = now + 5f;
                    }
                    // Any new group makes every sector below be reassigned.
                    any = true;
                }
            }
            // sector of the search for everyone: the groups of a team are spread evenly along the front,
            // ordered by where their leaders stand (left to right)
            for (int team = 0; team < 2; team++)
            {
                // Same axis construction again, for ordering the groups by their leaders'
                // positions.
                Vector3 front = m_teams[team].front; front.y = 0f;
                if (front.sqrMagnitude < 0.001f) front = Vector3.forward;
                Vector3 lat = Vector3.Cross(Vector3.up, front.normalized);
                m_sgSort.Clear(); m_sgKey.Clear();
                foreach (var g in m_sgroups)
                {
                    if (g.team != team || g.leader == null) continue;
                    float p = Vector3.Dot(g.leader.pos, lat);
                    int ins = 0;
                    while (ins < m_sgKey.Count && m_sgKey[ins] < p) ins++;
                    m_sgKey.Insert(ins, p); m_sgSort.Insert(ins, g);
                }
                int n = m_sgSort.Count;
                // span = min(160, 40*(n-1)): 3 groups get span 80 and sectors -40, 0, 40; 6 groups
                // get span 160 (200 capped) with 32 m spacing.
                float span = Mathf.Min(160f, 40f * (n - 1));
                for (int i = 0; i < n; i++)
                {
                    var g = m_sgSort[i];
                    // A single group is centred on the front.
                    float want = n <= 1 ? 0f : -span * 0.5f + span * i / (n - 1);
                    // sectors are reassigned only when groups were formed or a group is far off its share,
                    // so the groups keep their ground
                    if (any || Mathf.Abs(g.sector - want) > 25f) g.sector = want;
                    // For 3 groups this gives max(15, 80/2*0.5+8) = 28, for 6 groups 24; a lone
                    // group gets 40.
                    g.halfWidth = n <= 1 ? 40f : Mathf.Max(15f, span / (n - 1) * 0.5f + 8f);
                    // wedge slots inside the group (the leader keeps slot 0)
                    int q = 1;
                    foreach (var a in g.members)
                    {
                        // Slots follow member list order, which is rebuilt every second, so a
                        // member's slot number can change between ticks.
                        a.sgSlot = a == g.leader ? 0 : q++;
                    }
                }
            }
            // Each plan is a batch of groups formed together this tick and is split as one.
            if (C.SearchGrid.Value)
                for (int pi = 0; pi < m_sgPlans.Count; pi++)
                {
                    var groups = m_sgPlans[pi];
                    // Leaderless groups are removed from the plan list only; they stay in
                    // m_sgroups.
                    groups.RemoveAll(g => g.leader == null);   // groups without a leader get no squares
                    if (groups.Count == 0) continue;
                    // All groups in a plan share a team, so the first one's team is used; any
                    // exception is swallowed so the remaining plans are still made.
                    try { MakeSearchPlan(groups[0].team, groups, pi < m_sgCallers.Count ? m_sgCallers[pi] : null, now); }
                    catch { }
                }
        }

        // the best fighter among the live ones (cost x hp) -- the one to lead / bark orders
        private static Agent BestLeader(List<Agent> list)
        {
            // Scores cost x (0.5 + hp01): cost 100 at hp01 0.2 scores 70, cost 60 at hp01 1 scores
            // 90, so the healthier one wins. Ties keep the earlier agent; an empty or all-downed
            // or inactive list gives null.
            Agent best = null;
            foreach (var a in list)
            {
                if (!a.active || a.downed) continue;
                if (best == null || a.cost * (0.5f + a.hp01) > best.cost * (0.5f + best.hp01)) best = a;
            }
            return best;
        }

        // slot of the agent in his search group's wedge: ±2.6/±5.2/±7.8 m (a leader -- at the centre),
        // front/back by the agent's discipline. Without a group (in a squad battle) -- the old scatter.
        private static Vector2 WedgeSlot(Agent a)
        {
            // Without a group: side * 2.2 across and 1.5 + 3 x discipline in depth.
            if (a.sg == null)
                return new Vector2(a.side * 2.2f, 1.5f + a.discipline * 3f);
            // Slot 0 is treated as slot 1. Slots 1 and 2 are row 1 at +2.6 and -2.6 m, depth 3.3 +
            // discipline; slots 3 and 4 are row 2 at +-5.2 m, depth 5.1 + discipline; slots 5 and
            // 6 are at +-7.8 m, depth 6.9 + discipline.
            int j = Mathf.Max(1, a.sgSlot);
            int row = (j + 1) / 2;                                  // 1,1,2,2,3,3... (side is part of the slot)
            return new Vector2((j % 2 == 1 ? 1f : -1f) * 2.6f * row, 1.5f + 1.8f * row + a.discipline);
        }

        // an agent went down: enemies chasing a contact at his spot drop it, unless they still have intel
        // on another agent of his team near that contact
        private void ContactDown(Agent e, float now)
        {
            // Only teams 0 and 1 are handled.
            if (!C.TeamSearch.Value || e.team < 0 || e.team > 1) return;
            Vector3 spot = e.pos;
            foreach (var o in m_team[1 - e.team])       // the enemy
            {
                // Only enemies whose fresh contact lies within 15 m of the fallen agent, and who
                // are within 30 m of him, are affected.
                if (!ContactFresh(o, now) || Flat(o.ctPos, spot) > 15f || Flat(o.pos, spot) > 30f) continue;
                bool known = false;
                foreach (var b in m_team[e.team])
                {
                    if (b == e || b.downed || Flat(b.pos, o.ctPos) >= 15f) continue;
                    // A teammate of the fallen agent standing within 15 m of the contact who
                    // passes Intel(o, b, 3f) keeps the contact alive.
                    if (!Intel(o, b, 3f, out _)) continue;
                    known = true; break;
                }
                // Dropping the contact also cancels any pending relay of it.
                if (!known) { o.ctAt = -999f; o.roamContact = 0; o.ctRelayAt = 0f; }
            }
        }

        // we reset for a new battle (the battle area is gone, m_blocks == null for the new grid)
        private void ResetSearchGrid()
        {
            // Setting m_blocks to null lets TrackBattleArea grow the bounds again.
            m_blocks = null; m_gridTodo.Clear(); m_gridReady = false; m_gridBattleAt = -1f;
            m_planPending[0] = m_planPending[1] = false;
            // Bounds start inverted so the first sample sets them; StartSearchGrid treats
            // still-inverted bounds as no battle area.
            m_bMin = new Vector3(float.MaxValue, 0f, float.MaxValue);
            m_bMax = new Vector3(float.MinValue, 0f, float.MinValue);
            m_bTopY = float.MinValue;
        }

        // grows the battle area bounds and its highest point from all agent positions, until the grid is built
        private void TrackBattleArea()
        {
            // The bounds freeze once StartSearchGrid has allocated m_blocks.
            if (m_blocks != null) return;       // the grid has already been built
            foreach (var b in m_agents)
            {
                if (b.pos.x < m_bMin.x) m_bMin.x = b.pos.x;
                if (b.pos.z < m_bMin.z) m_bMin.z = b.pos.z;
                if (b.pos.x > m_bMax.x) m_bMax.x = b.pos.x;
                if (b.pos.z > m_bMax.z) m_bMax.z = b.pos.z;
                // The highest agent sets the start height of the ground rays.
                if (b.pos.y > m_bTopY) m_bTopY = b.pos.y;
            }
        }

        // the ground straight down from above the highest point of the battle area
        private bool GroundFromAbove(float x, float z, out Vector3 g)
        {
            // The ray starts 40 m above the highest agent and is 120 m long, so it finds ground
            // down to about 80 m below that point, on the m_mask layers; on a miss the point gets
            // y = 0 and false.
            if (Physics.Raycast(new Vector3(x, m_bTopY + 40f, z), Vector3.down, out var h, 120f, m_mask))
            { g = h.point; return true; }
            g = new Vector3(x, 0f, z);
            return false;
        }

        // how open the place is: the mean length of eight free rays out of chest height (capped by 24 m)
        private float Openness(Vector3 p)
        {
            // Rays start 1 m above the ground point.
            Vector3 o = p + Vector3.up;
            float sum = 0f;
            for (int k = 0; k < 8; k++)
            {
                Vector3 d = Quaternion.AngleAxis(k * 45f, Vector3.up) * Vector3.forward;
                // A miss counts as 24, so open ground scores 24 and a spot boxed in closely on all
                // sides scores near 0.
                sum += Physics.Raycast(o, d, out var h, 24f, m_mask) ? h.distance : 24f;
            }
            return sum / 8f;
        }

        // we start building the grid: the bounding box of the battle area, its 50 m squares and the order
        // in which to examine them
        private void StartSearchGrid()
        {
            m_blocks = new List<SearchBlock>();
            m_gridTodo.Clear();
            m_gridReady = false;
            // An empty grid is marked ready, so MakeSearchPlan returns early on it instead of
            // waiting.
            if (m_mask == 0 || m_bMin.x > m_bMax.x) { m_gridReady = true; return; }  // no battle area -- nothing to split
            // Example: m_bMin.x = 123 gives floor(83/50) = 1, so gx0 = 50; with m_bMax.x = 260,
            // gx1 = 300 and nx = ceil(250/50) = 5.
            float gx0 = Mathf.Floor((m_bMin.x - 40f) / 50f) * 50f;       // a 50x50 net from 40 m past the battle area
            float gz0 = Mathf.Floor((m_bMin.z - 40f) / 50f) * 50f;
            float gx1 = m_bMax.x + 40f, gz1 = m_bMax.z + 40f;
            int nx = Mathf.CeilToInt((gx1 - gx0) / 50f), nz = Mathf.CeilToInt((gz1 - gz0) / 50f);
            int nAll = nx * nz;
            // Area sizes are counted in 50 m squares: up to 80 squares may use 10 m blocks, up to
            // 400 the 30/20 split, larger areas only 50 m blocks.
            m_gridAllow10 = nAll <= 80;     // only a small area gets the 10 m mesh
            m_gridAllow30 = nAll <= 400;    // and only a mid-sized one the 30/20 m split
            Vector2 mid = new Vector2((m_bMin.x + m_bMax.x) * 0.5f, (m_bMin.z + m_bMax.z) * 0.5f);
            // At most 40 x 40 squares are queued, counted from the low-x, low-z corner; the queue
            // is then sorted by distance to the middle of the battle area.
            for (int i = 0; i < nx && i < 40; i++)
                for (int j = 0; j < nz && j < 40; j++)
                    m_gridTodo.Add(new Vector2(gx0 + i * 50f, gz0 + j * 50f));
            // squares nearest to the middle of the battle area are examined first
            m_gridTodo.Sort((p, q) => (p - mid).sqrMagnitude.CompareTo((q - mid).sqrMagnitude));
        }

        // examines a few squares per call: a closed square stays one 50 m block, a partly open one is split
        // into 30/20 m blocks, an open one into 10 m blocks
        private void GridBuildStep(int cells)
        {
            // cells limits how many squares one call examines.
            while (cells-- > 0 && m_gridTodo.Count > 0)
            {
                // Squares are taken from the front of the sorted queue, nearest the middle first.
                float x0 = m_gridTodo[0].x, z0 = m_gridTodo[0].y;
                m_gridTodo.RemoveAt(0);
                float openness = 0f; int n = 0;                // openness by four points inside
                for (int i = 0; i < 4; i++)
                {
                    // The four samples sit at the quarter points, 12.5 and 37.5 m into the square
                    // on each axis; bit 0 of i picks x, bit 1 picks z.
                    if (GroundFromAbove(x0 + 50f * (0.25f + 0.5f * (i & 1)), z0 + 50f * (0.25f + 0.5f * (i >> 1)), out var g))
                    { openness += Openness(g); n++; }
                }
                // A square with no ground under any of its samples gets no block at all.
                if (n == 0) continue;               // no ground under the square -- we skip it
                openness /= n;
                // A mean openness of 18 gives one 50 m block, 9 gives the 30/20 split and 4 gives
                // twenty-five 10 m blocks; size limits on the grid override the finer splits.
                if (openness >= 14f || !m_gridAllow30)     // closed (or the net is too big): 50 m
                    AddBlock(x0, z0, 50f, 50f);
                else if (openness >= 6f || !m_gridAllow10)  // partially open: 30 m + the rest to the right and forward
                {
                    // 30 + 20 on each axis covers the 50 m square exactly.
                    AddBlock(x0, z0, 30f, 30f);
                    AddBlock(x0 + 30f, z0, 20f, 30f);
                    AddBlock(x0, z0 + 30f, 30f, 20f);
                    AddBlock(x0 + 30f, z0 + 30f, 20f, 20f);
                }
                else                                 // open: 10 m blocks
                    for (float x = x0; x < x0 + 50f - 0.1f; x += 10f)
                        for (float z = z0; z < z0 + 50f - 0.1f; z += 10f)
                            AddBlock(x, z, 10f, 10f);
            }
            // Ready only once the queue is empty; until then plan requests wait as pending.
            if (m_gridTodo.Count == 0) m_gridReady = true;
        }

        // sample points of the block on a step grid, snapped to the navmesh; a point whose snap lands
        // more than 2 m off is dropped, and a block without points is not added at all
        private void AddBlock(float x, float z, float sizeX, float sizeZ)
        {
            float size = Mathf.Max(sizeX, sizeZ);           // block size
            // A 50 m block gets step 12.5 and 16 samples; a 30x30 one step 7.5 and 16; a 20x30 one
            // 3 x 4 = 12; a 10 m block step 5 and 4 samples.
            float step = Mathf.Max(5f, size / 4f);          // sample step: a quarter of the size, at least 5 m
            var pts = new List<Vector3>();
            for (float px = x + Mathf.Min(step, sizeX) * 0.5f; px < x + sizeX; px += step)
                for (float pz = z + Mathf.Min(step, sizeZ) * 0.5f; pz < z + sizeZ; pz += step)
                {
                    if (!GroundFromAbove(px, pz, out var g)) continue;
                    var s = Snap(g);
                    // The snapped point is rejected when it moves more than 2 m across or 2 m in
                    // height from the ground hit.
                    if (Flat(s, g) > 2f || Mathf.Abs(s.y - g.y) > 2f)   // snapped too far away -> not walkable here
                        continue;
                    pts.Add(s);
                }
            if (pts.Count == 0) return;                     // no point on the navmesh -- the block is left out
            // id equals the block's index in m_blocks, which m_blocks[g.cur] and
            // m_blocks[g.plan[0]] rely on.
            var b = new SearchBlock
            {
                id = m_blocks.Count,
                center = new Vector3(x + sizeX * 0.5f, pts[0].y, z + sizeZ * 0.5f),  // at the height of the first point
                size = size, pts = pts.ToArray(), x0 = x, z0 = z, x1 = x + sizeX, z1 = z + sizeZ,
            };
            // One seen flag per sample point for each of the two teams.
            b.seen[0] = new bool[b.pts.Length]; b.seen[1] = new bool[b.pts.Length];
            m_blocks.Add(b);
        }

        // this square is already being examined by ANOTHER group of the team (with a leader) --
        // no two groups on one square; the group that took it earlier keeps it, the other takes another
        private bool BlockTakenByOther(int team, int id, SearchGroup me)
        {
            foreach (var o in m_sgroups)
            {
                // Only led groups of the same team that currently sit on this square count.
                if (o == me || o.team != team || o.cur != id || o.leader == null) continue;
                // Only a strictly earlier curSince keeps the square; otherwise the other group's
                // claim wins.
                if (me != null && me.cur == id && me.curSince < o.curSince) continue;  // we were there first -- we keep it
                return true;   // someone else is there -> we look for another square
            }
            return false;
        }

        // the point lies in the current square of ANOTHER group of the team -- so nobody wanders into
        // someone else's square on his own
        private bool SquareTakenByOther(Agent a, Vector3 p)
        {
            // Without a built grid no square is exclusive.
            if (!C.SearchGrid.Value || !C.TeamSearch.Value || m_blocks == null) return false;  // no grid -- no exclusivity
            foreach (var g in m_sgroups)
            {
                if (g == a.sg || g.team != a.team || g.cur < 0 || g.cur >= m_blocks.Count || g.leader == null) continue;
                var b = m_blocks[g.cur];
                // Half-open bounds make a point on a shared edge belong to one block only.
                if (p.x >= b.x0 && p.x < b.x1 && p.z >= b.z0 && p.z < b.z1) return true;   // it's on THEIR square
            }
            return false;
        }

        // the split of the search area: the free reachable squares are ordered by their bearing from the
        // groups' middle (relative to the team's front), cut into equal runs for the groups ordered by
        // sector, and each group visits its run nearest first. The caller announces the plan, then each
        // group leader in turn names his first square
        private void MakeSearchPlan(int team, List<SearchGroup> groups, Agent caller, float now)
        {
            // Only a flag is stored, not the groups; PendingPlans later gathers the team's groups
            // that still have no squares.
            if (m_blocks == null || !m_gridReady) { m_planPending[team] = true; return; }
            if (m_blocks.Count == 0 || groups.Count == 0) return;
            Vector3 front = m_teams[team].front; front.y = 0f;
            if (front.sqrMagnitude < 0.001f) front = Vector3.forward;
            front.Normalize();
            Vector3 lat = Vector3.Cross(Vector3.up, front);
            // The origin is the mean of the leaders' positions, so every group here needs a
            // leader; SearchGroupTick and PendingPlans pass only led groups.
            Vector3 org = Vector3.zero;
            foreach (var g in groups) org += g.leader.pos;
            org /= groups.Count;
            var list = new List<SearchBlock>();                       // by the bearing from the origin (right = +)
            var key = new List<float>();
            foreach (var b in m_blocks)
            {
                // Blocks in the caller's blkDone are not handed out again.
                if (caller != null && caller.blkDone.Contains(b.id)) continue;   // already checked
                bool other = false;     // another group of the team is on it or has it in its plan -> skip it
                foreach (var g in m_sgroups)
                    if (g.team == team && !groups.Contains(g) && (g.cur == b.id || g.plan.Contains(b.id))) { other = true; break; }
                if (other) continue;
                // Reachability is tested from the origin to the block's first sample point.
                if (!Reachable(org, b.pts[0])) continue;
                Vector3 d = b.center - org; d.y = 0f;
                // Bearing relative to the front, positive to the right: a block 30 m ahead and 30
                // m right gives pi/4. Blocks straight behind land near -pi and +pi, at opposite
                // ends of the list.
                float ang = Mathf.Atan2(Vector3.Dot(d, lat), Vector3.Dot(d, front) + 0.001f);
                int ins = 0;
                while (ins < key.Count && key[ins] < ang) ins++;
                key.Insert(ins, ang); list.Insert(ins, b);
            }
            // Groups sorted by sector left to right match the left-to-right bearing runs.
            groups.Sort((p, q) => p.sector.CompareTo(q.sector));
            int n = groups.Count;
            for (int i = 0; i < n; i++)
            {
                var g = groups[i];
                g.plan.Clear(); g.cur = -1;
                // Equal runs: 10 blocks for 3 groups give [0,3), [3,6), [6,10), so 3, 3 and 4
                // squares.
                int a0 = list.Count * i / n, a1 = list.Count * (i + 1) / n;
                var mine = list.GetRange(a0, a1 - a0);
                Vector3 from = g.leader.pos;
                // Greedy nearest-neighbour tour starting from the leader, each step from the last
                // chosen centre.
                while (mine.Count > 0)                                // nearest-neighbour order by the squares
                {
                    int best = 0; float bd = float.MaxValue;
                    for (int k = 0; k < mine.Count; k++) { float d1 = Flat(mine[k].center, from); if (d1 < bd) { bd = d1; best = k; } }
                    g.plan.Add(mine[best].id);
                    from = mine[best].center;
                    mine.RemoveAt(best);
                }
            }
            // Plans are kept even with Comms off; only the voice lines are skipped.
            if (!C.Comms.Value) return;
            if (caller != null) { Say(caller, Pick(s_planStart)); caller.nextShout = now + 4f; }
            // Leaders speak 1.2 s after the caller and then every 1.1 s, and nextShout keeps each
            // quiet until 3 s past his line.
            float delay = 1.2f;                                       // the group leaders speak one after another
            foreach (var g in groups)
            {
                if (g.plan.Count == 0 || g.leader == null) continue;
                var b = m_blocks[g.plan[0]];
                // Distance is rounded to tens with at least 10: 47 m gives 50, 3 m gives 10; the
                // direction word comes from DirWord relative to the team's front.
                SayLater(g.leader, Loc.F("Наш квадрат - {0}, метров {1}!", Loc.T(DirWord(front, g.leader.pos, b.center)),
                    Mathf.Max(10, Mathf.RoundToInt(Flat(b.center, g.leader.pos) / 10f) * 10)), delay);
                g.leader.nextShout = now + delay + 3f;
                delay += 1.1f;
            }
        }

        // plans asked for before the grid was ready are made now for the team's groups that have
        // no squares yet
        private void PendingPlans(float now)
        {
            for (int t = 0; t < 2; t++)
            {
                // The flag is cleared first; if the grid still isn't ready, MakeSearchPlan sets it
                // again, so the request waits until the grid is built.
                if (!m_planPending[t]) continue;
                m_planPending[t] = false;
                var gs = new List<SearchGroup>(); var cs = new List<Agent>();
                foreach (var g in m_sgroups)
                    if (g.team == t && g.leader != null && g.plan.Count == 0 && g.cur < 0) { gs.Add(g); cs.Add(g.leader); }
                if (gs.Count > 0) MakeSearchPlan(t, gs, BestLeader(cs), now);
            }
        }

        // where "there" is, with respect to our team's front (a coarse direction for the voice message)
        private static string DirWord(Vector3 front, Vector3 from, Vector3 to)
        {
            Vector3 d = to - from; d.y = 0f;
            // Targets within 2 m (squared length under 4) get their own word.
            if (d.sqrMagnitude < 4f) return "прямо тут";
            // Sectors: under 25 degrees either side counts as ahead, then 25-65, 65-115 and
            // 115-155 on each side, and beyond 155 as behind; 90 degrees, for instance, gives the
            // word for the right.
            float ang = Vector3.SignedAngle(front, d, Vector3.up);      // + -- to the right
            if (ang > -25f && ang < 25f) return "впереди";
            if (ang >= 25f && ang < 65f) return "впереди справа";
            if (ang <= -25f && ang > -65f) return "впереди слева";
            if (ang >= 65f && ang < 115f) return "справа";
            if (ang <= -65f && ang > -115f) return "слева";
            if (ang >= 115f && ang < 155f) return "сзади справа";
            if (ang <= -115f && ang > -155f) return "сзади слева";
            return "сзади";
        }
    }
}
