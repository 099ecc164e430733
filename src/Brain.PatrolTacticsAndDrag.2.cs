/*
 * Runs squad-level tactics for patrol groups and the player's hands-on actions. PatrolGroupTactics
 * updates shared group state once per pass: casualty shouts, merging a lone survivor into another
 * group, the focus target, withdrawal with an optional rear guard, ambushes, bounding under fire,
 * and idle chatter. PatrolTacticDecide reads that state (withdrawTo, ambush, mover, moveGoal) and
 * overrides one agent's movement, returning true when it has done so. PlayerUpdate finds the
 * possessed agent, scans for nearby wounded, hurt allies, weapons and corpses, and handles the
 * drag and hold-to-heal keys. StartDrag, StopDrag and PlayerDragFixed share m_dragger and
 * m_dragged. DrawPlayerHints renders prompts from the fields PlayerUpdate fills.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // Group tactics: the squad acts as one. They shout when a buddy drops, move in bounds
        // under ranged fire (one man moves while the others cover), fire on a shared target
        // instead of everyone shooting at the nearest body, and a thinned group falls back onto
        // the nearest intact one.
        private void PatrolGroupTactics(int t, PatrolGroup g, float now, int alive)
        {
            // This team's patrol groups. They are used both to find a group to merge into and to
            // check whether a helper group is already on its way.
            List<PatrolGroup> list = m_patrols[t];
            bool talk = C.Comms.Value;
            // Counts downed members. Comparing this with downSeen, the count from the previous
            // pass, makes the buddy-down shout fire once per new casualty rather than every pass.
            // For example, with downSeen 1 and down 2 the shout fires, and downSeen then becomes
            // 2.
            int down = 0;
            foreach (Agent x in g.m)
            {
                if (!x.downed) { continue; }
                down++;
            }
            if (down > g.downSeen && alive > 0 && talk)
            {
                // The first standing member speaks. The shout is skipped, not deferred, if that
                // member's nextShout cooldown has not yet passed.
                Agent sayer = g.m.Find(x => !x.downed);
                if (sayer != null && now >= sayer.nextShout)
                {
                    Say(sayer, Pick(s_pBuddyDown));
                    sayer.nextShout = now + 3f;
                }
            }
            // This is stored even when no shout happened. Casualties taken while comms are off are
            // therefore never announced later.
            g.downSeen = down;
            // Reinforcements: a group down to one man, not locked in close combat, walks to the
            // nearest intact group and fights alongside them.
            if (alive == 1 && !g.ambush && list.Count > 1)
            {
                Agent lone = g.m.Find(x => !x.downed);
                PatrolGroup to = null;
                // 70 is the search cap: groups whose centers are farther away are never merge
                // targets.
                float bestD = 70f;
                foreach (PatrolGroup o in list)
                {
                    // Groups that are withdrawing themselves are skipped, as are groups with no
                    // standing members.
                    if (o == g || o.withdrawTo != null) { continue; }
                    int a = 0;
                    foreach (Agent x in o.m)
                    {
                        if (x.downed) { continue; }
                        a++;
                    }
                    if (a == 0) { continue; }
                    float d = Flat(o.center, g.center);
                    if (d < bestD) { bestD = d; to = o; }
                }
                if (lone != null && to != null && !(lone.data != null && lone.data.inRange && lone.nearestEnemyDist < 6f))
                {
                    // Membership moves from g to the chosen group, and the agent's patrol
                    // back-reference is updated so both sides agree.
                    g.m.Remove(lone);
                    to.m.Add(lone);
                    lone.patrol = to;
                    if (talk)
                    {
                        SayLater(lone, Pick(s_pMerge), 0.2f);
                        lone.nextShout = now + 4f;
                        if (to.leader != null) { SayLater(to.leader, Pick(s_pMergeAck), 2f); }
                    }
                    // Returns because g now has no standing member, so nothing below applies to it
                    // this pass.
                    return;
                }
            }
            // A group with no standing members gets no tactics, but it still reaches the casualty
            // bookkeeping above.
            if (alive == 0) { return; }
            if (g.engaged && g.withdrawTo == null)
            {
                // Prefers the leader's current target if it is an enemy and still standing.
                // Otherwise it takes the nearest active, standing enemy within 30 units of the
                // group center, or null.
                Agent f = g.leader != null && g.leader.target != null && g.leader.target.team != t && !g.leader.target.downed
                    ? g.leader.target : null;
                if (f == null)
                {
                    float best = 30f;
                    foreach (Agent e in m_team[1 - t])
                    {
                        if (!e.active || e.downed) { continue; }
                        float d = Flat(e.pos, g.center);
                        if (d < best) { best = d; f = e; }
                    }
                }
                // Stored even when null, so an old focus is cleared once nothing qualifies.
                g.focus = f;
                if (f != null)
                {
                    int assisting = 0;                   // близкие бойцы, которым дали цель (для реплики)
                    foreach (Agent fb in g.m)
                    {
                        if (fb.downed) { continue; }
                        // Possessed, player-controlled members are never given focus or help
                        // orders.
                        if (fb.api != null && fb.api.IsPossessed) { continue; }
                        float fd = Flat(fb.pos, f.pos);
                        // Ranged members join when within 1.3 times their attackRange of the
                        // target; for example, attackRange 20 allows up to 26. Melee members join
                        // only within 15 units.
                        if (fb.ranged ? fd < fb.attackRange * 1.3f : fd < 15f)
                        {
                            // everyone shoots at the agreed target
                            fb.focusTarget = f;
                            // Orders expire 1.5 s later, so they lapse unless a later pass
                            // reissues them.
                            fb.focusUntil = now + 1.5f;
                            assisting++;
                            // melee too: a squad-mate a step from the same foe closes in alongside the
                            // leader and opens a second front instead of trailing it one-by-one
                            if (!fb.ranged)
                            {
                                fb.helpTarget = f;
                                fb.helpUntil = now + 1.5f;
                            }
                        }
                    }
                    // тактическая реплика на общую цель - когда бой разгорелся и к нему есть повод
                    if (assisting >= 2 && talk && now >= g.nextFocusSay && g.leader != null && now >= g.leader.nextShout && Random.value < 0.3f)
                    {
                        // This callout needs at least two assisting members, the leader off
                        // cooldown, the 15 s group cooldown elapsed, and a 30% roll.
                        Say(g.leader, Pick(s_grpFocus));
                        g.leader.nextShout = now + 4f;
                        g.nextFocusSay = now + 15f;
                    }
                }
            }
            if (g.withdrawTo != null)
            {
                PatrolGroup back = g.withdrawTo;
                // Withdrawal ends on timeout, when the destination group is empty, or once the two
                // centers are within 12 units.
                if (now > g.withdrawUntil || back.m.Count == 0 || Flat(g.center, back.center) < 12f)
                {
                    g.withdrawTo = null;
                }
            }
            else if (C.PatrolTactics.Value && g.engaged && g.enemiesNear >= 2 * alive && g.needSince >= 0f && now - g.needSince > 2.5f)
            {
                // pull back only when nobody else is already coming: skip if a group is
                // inbound to this one (helping target)
                bool helpIncoming = false;
                // Reached only when this group faces at least two nearby enemies per standing
                // member, for example 6 for 3 standing, and has had its need flagged for over 2.5
                // s.
                foreach (PatrolGroup o in list)
                {
                    if (o.helping == g && now < o.helpUntil) { helpIncoming = true; break; }
                }
                if (!helpIncoming)
                {
                    PatrolGroup to = null;
                    // Picks the nearest group between 15 and 120 units away that is not
                    // withdrawing and has members. Anything closer than 15 is not treated as a
                    // place to fall back to.
                    float bestD = 120f;
                    foreach (PatrolGroup o in list)
                    {
                        if (o == g || o.withdrawTo != null || o.m.Count == 0) { continue; }
                        float d = Flat(o.center, g.center);
                        if (d > 15f && d < bestD) { bestD = d; to = o; }
                    }
                    if (to != null)
                    {
                        g.withdrawTo = to;
                        // Withdraw time scales with distance as bestD/4 + 4 seconds, clamped to
                        // 8–25. For example, 60 units gives 19 s, 16 units gives 8 s, and 110
                        // units is capped at 25 s.
                        g.withdrawUntil = now + Mathf.Clamp(bestD / 4f + 4f, 8f, 25f);
                        // Clears bounding and ambush state so neither resumes when the withdrawal
                        // ends.
                        g.mover = -1;
                        g.ambush = false;
                        if (talk && g.leader != null) { Say(g.leader, Pick(s_pWithdraw)); g.leader.nextShout = now + 4f; }
                        // Кто-то один идёт не в бегство, а наоборот - в атаку: задержать преследователей,
                        // пока группа исчезает из боевого контакта.
                        if (C.RearGuard.Value)
                        {
                            Agent donor = null;
                            float best = float.MinValue;
                            // able counts every standing, non-possessed member. A donor must also
                            // have at least 40% health and no melee attackers close by.
                            int able = 0;
                            foreach (Agent x in g.m)
                            {
                                if (x.downed || !x.active) { continue; }
                                if (x.api != null && x.api.IsPossessed) { continue; }
                                able++;
                                if (x.hp01 < 0.4f || x.meleeAttackersClose > 0) { continue; }
                                // Favors ranged members (+2), then courage weighted 1.5, then
                                // health. For example, a ranged member with courage 0.5 and hp01
                                // 0.8 scores 3.55.
                                float score = (x.ranged ? 2f : 0f) + x.courage * 1.5f + x.hp01;
                                if (score > best) { best = score; donor = x; }
                            }
                            // No rear guard is assigned unless at least two members are able, so a
                            // single survivor is never detached.
                            if (donor != null && able >= 2)
                            {
                                // The rear-guard duty lasts a random 4 to 7 seconds from now.
                                donor.rearUntil = now + Random.Range(4f, 7f);
                                donor.rearActive = true;
                                if (C.Comms.Value) { SayLater(donor, Pick(s_rearStart), 1.4f); }
                            }
                        }
                    }
                }
            }
            // With tactics off, ambush and bounding state are cleared every pass, so
            // PatrolTacticDecide's ambush and bounding branches cannot trigger.
            if (!C.PatrolTactics.Value)
            {
                g.ambush = false;
                g.mover = -1;
            }
            else
            {
                if (g.ambush)
                {
                    // hold fire until the enemy is inside our weapon range, then open up
                    bool visible = false;
                    // inRange starts true once ambushUntil has passed, which caps an ambush at the
                    // 12 s set when it was laid.
                    bool inRange = now > g.ambushUntil;
                    // Trigger distance is at least 18. Each standing ranged member can raise it to
                    // 0.6 times its attackRange, clamped to 12–30; for example, attackRange 40
                    // gives 24.
                    float sneakRange = 18f;
                    foreach (Agent x in g.m)
                    {
                        if (!x.downed && x.ranged)
                            sneakRange = Mathf.Max(sneakRange, Mathf.Clamp(x.attackRange * 0.6f, 12f, 30f));
                    }
                    foreach (Agent e in m_team[1 - t])
                    {
                        if (!e.active || e.downed) { continue; }
                        float d = Flat(e.pos, g.center);
                        // If no enemy is within 85 units, the ambush is dropped and re-arming is
                        // blocked for 10 s.
                        if (d < 85f) { visible = true; }
                        if (d < sneakRange) { inRange = true; }
                    }
                    foreach (Agent fa in g.m)
                    {
                        // Any member being attacked, or any member downed, also springs the
                        // ambush.
                        if (fa.attackers > 0 || (fa.downed && down > 0)) { inRange = true; }
                    }
                    if (!visible)
                    {
                        g.ambush = false;
                        g.ambushUntil = now + 10f;
                    }
                    else if (inRange)
                    {
                        // Springing marks the group engaged and sends melee members on a 6 s
                        // charge. Setting ambushUntil 30 s ahead keeps a new ambush from being
                        // laid soon after.
                        g.ambush = false;
                        g.ambushFire = true;            // откройте огонь - отдельная реплика
                        g.engaged = true;
                        g.ambushUntil = now + 30f;
                        foreach (Agent x in g.m)
                        {
                            if (!x.downed && !x.ranged) { x.chargeUntil = now + 6f; }
                        }
                        if (talk && g.leader != null) { Say(g.leader, Pick(s_pAmbushFire)); g.leader.nextShout = now + 3f; }
                    }
                }
                else if (!g.engaged && g.helping == null && g.withdrawTo == null && now >= g.ambushUntil)
                {
                    // Засада: если неприятель идёт прямо к группе, а она об этом ещё не узнала - залечь.
                    foreach (Agent fa in m_team[1 - t])
                    {
                        // Candidates are active enemies whose own nearest foe is at least 18 units
                        // away, positioned 30 to 70 units from the group center.
                        if (!fa.active || fa.downed || fa.data == null) { continue; }
                        if (fa.nearestEnemyDist < 18f) { continue; }
                        float d = Flat(fa.pos, g.center);
                        if (d < 30f || d > 70f) { continue; }
                        Rigidbody ar = fa.data.mainRig;
                        if (ar == null) { continue; }
                        Vector3 mv = ar.velocity; mv.y = 0f;
                        Vector3 toG = g.center - fa.pos; toG.y = 0f;
                        toG.Normalize();
                        // The enemy's horizontal velocity along the unit direction to the group
                        // must be at least 0.8 units per second. This filters out slow, sideways
                        // or retreating movers.
                        if (Vector3.Dot(mv, toG) < 0.8f) { continue; }
                        bool underFire = false;
                        foreach (Agent fb in g.m)
                        {
                            if (fb.attackers > 0) { underFire = true; break; }
                        }
                        // If any member is already under attack, the whole search stops and no
                        // ambush is laid this pass.
                        if (underFire) { break; }
                        g.ambush = true;
                        g.ambushFire = false;
                        g.ambushUntil = now + 12f;
                        g.mover = -1;
                        // The approaching enemy becomes the group focus, which the ambush branch
                        // of PatrolTacticDecide faces.
                        g.focus = fa;
                        if (talk && g.leader != null) { Say(g.leader, Pick(s_pAmbushSet)); g.leader.nextShout = now + 4f; }
                        break;
                    }
                }
                // Bounding needs a standing member with rangedThreat, at least two standing, and
                // the group not engaged, ambushing, withdrawing or helping. Otherwise mover is
                // reset to -1.
                bool underRangedFire = false;
                foreach (Agent x in g.m)
                {
                    if (!x.downed && x.rangedThreat > 0) { underRangedFire = true; break; }
                }
                if (!(underRangedFire && alive >= 2 && !g.engaged && !g.ambush && g.withdrawTo == null && g.helping == null))
                {
                    g.mover = -1;
                }
                else
                {
                    // one man bounds forward at a time while the others cover
                    Agent mv2 = g.mover >= 0 && g.mover < g.m.Count ? g.m[g.mover] : null;
                    // A new mover is picked if the index is invalid, the mover is down, his 3 s is
                    // up, or he is within 1.2 units of moveGoal.
                    if (mv2 == null || mv2.downed || now > g.moveUntil || Flat(mv2.pos, g.moveGoal) < 1.2f)
                    {
                        int mi = g.mover;
                        for (int k = 1; k <= g.m.Count; k++)
                        {
                            // Round-robin search starting after the current mover, wrapping around
                            // the list; mover -1 starts at index 0. For example, with Count 4 and
                            // mover 2 it tries 3, 0, 1, 2. The double modulo keeps the index
                            // non-negative.
                            int idx = (((mi < 0 ? -1 : mi) + k) % g.m.Count + g.m.Count) % g.m.Count;
                            if (!g.m[idx].downed) { g.mover = idx; break; }
                        }
                        mv2 = g.m[g.mover];
                        // He bounds toward the enemy team center, flattened, falling back to his
                        // facing when that center is on top of him. The goal is 7 units along
                        // SlideDir, snapped.
                        Vector3 dir = m_teams[1 - t].center - mv2.pos;
                        dir.y = 0f;
                        dir = dir.sqrMagnitude > 0.001f ? dir.normalized : mv2.fwd;
                        g.moveGoal = Snap(mv2.pos + SlideDir(mv2.pos, dir) * 7f);
                        g.moveUntil = now + 3f;
                        // A 25% roll for the bound callout. After it, the first other standing
                        // member has a 60% chance to answer a second later.
                        if (talk && Random.value < 0.25f && now >= mv2.nextShout)
                        {
                            Say(mv2, Pick(s_pBoundGo));
                            mv2.nextShout = now + 4f;
                            Agent cover = g.m.Find(x => x != mv2 && !x.downed);
                            if (cover != null && Random.value < 0.6f)
                            {
                                SayLater(cover, Pick(s_pBoundCover), 1f);
                                cover.nextShout = now + 4f;
                            }
                        }
                    }
                }
            }
            // idle chatter between two squad-mates while nothing is happening
            if (talk && C.Chatter.Value && !g.engaged && !g.ambush && g.withdrawTo == null && alive >= 2 && now >= g.nextTalk)
            {
                // nextTalk of 0 means chatter was never scheduled, so the first due pass only
                // schedules and stays silent.
                bool first = g.nextTalk == 0f;
                // The next check is 25 to 50 s later, and only 35% of due checks actually produce
                // talk.
                g.nextTalk = now + Random.Range(25f, 50f);
                if (!first && Random.value < 0.35f)
                {
                    Agent opener = g.m.Find(x => !x.downed);
                    // Opener and reply are the first two standing members. Each s_pChat entry is a
                    // pair: index 0 for the opener, and index 1 for the reply 2.2 s later.
                    Agent reply = g.m.Find(x => !x.downed && x != opener);
                    if (opener != null && reply != null && now >= opener.nextShout && now >= reply.nextShout)
                    {
                        string[] lines = s_pChat[Random.Range(0, s_pChat.Length)];
                        Say(opener, lines[0]);
                        opener.nextShout = now + 5f;
                        SayLater(reply, lines[1], 2.2f);
                        reply.nextShout = now + 5f;
                    }
                }
            }
        }

        /// <summary>
        /// Priority is withdraw, then ambush, then bounding. Returns true when one of these has set
        /// the agent's movement this tick, and false to leave the agent to other logic.
        /// </summary>
        private bool PatrolTacticDecide(Agent a, PatrolGroup g, float now)
        {
            if (g.withdrawTo != null)
            {
                PatrolGroup to = g.withdrawTo;
                Vector3 off = a.pos - g.center; off.y = 0f;
                // Each withdrawer keeps its offset from its own group center, capped at 3 units.
                // The group therefore arrives spread around the destination center instead of
                // piling onto one point.
                SetNav(a, Snap(to.center + Vector3.ClampMagnitude(off, 3f)), "patrol-withdraw", 1.1f);
                a.ignoreInRange = true;
                return true;
            }
            if (g.ambush)
            {
                // Ambushers stand still and face the group focus, or the enemy team center if
                // there is no focus.
                Vector3 dir = (g.focus != null ? g.focus.pos : m_teams[1 - a.team].center) - a.pos;
                dir.y = 0f;
                a.forceStop = true;
                SetSteer(a, dir.sqrMagnitude > 0.001f ? dir.normalized : a.fwd, 1f, "ambush");
                a.absSpeed = 0f;
                a.ignoreInRange = true;
                // Ranged agents get posture 2 when PostureAllowed permits at least 2; everyone
                // else gets 1.
                a.postureForce = a.ranged && PostureAllowed(a) >= 2 ? 2 : 1;
                return true;
            }
            // Bounding applies only while not engaged. The chosen mover navigates to moveGoal, and
            // every other member stops and faces the enemy center to cover him.
            if (g.mover >= 0 && g.mover < g.m.Count && !g.engaged)
            {
                if (g.m[g.mover] == a)
                {
                    SetNav(a, g.moveGoal, "patrol-move", 1.15f);
                    a.ignoreInRange = true;
                }
                else
                {
                    Vector3 aim = m_teams[1 - a.team].center - a.pos;
                    aim.y = 0f;
                    a.forceStop = true;
                    SetSteer(a, aim.sqrMagnitude > 0.001f ? aim.normalized : a.fwd, 1f, "patrol-cover");
                    a.absSpeed = 0f;
                    a.postureForce = 1;
                }
                return true;
            }
            return false;
        }

        // Marching to help: turn toward the nearest enemy but keep a lateral offset from the
        // position being reinforced, and close up if they're already there.
        private Vector3 HelpApproach(PatrolGroup g, PatrolGroup target)
        {
            // The team index comes from the first member; an empty group defaults to team 0.
            int ti = g.m.Count > 0 ? g.m[0].team : 0;
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Agent e in m_team[1 - ti])
            {
                if (!e.active || e.downed) { continue; }
                // Only enemies within 25 units of the target's center count. With none, or with
                // tactics off, helpers head straight to that center.
                if (Flat(e.pos, target.center) >= 25f) { continue; }
                sum += e.pos;
                n++;
            }
            if (n == 0 || !C.PatrolTactics.Value) { return target.center; }
            sum /= n;
            Vector3 toEnemy = sum - target.center; toEnemy.y = 0f;
            if (toEnemy.sqrMagnitude < 0.001f) { return target.center; }
            toEnemy.Normalize();
            // side is the horizontal perpendicular to the target-to-enemy axis.
            Vector3 side = Vector3.Cross(Vector3.up, toEnemy);
            if (g.helpSide == 0)
            {
                // approach from the side nearest our own group so the two flank one way
                g.helpSide = Vector3.Dot(g.center - target.center, side) >= 0f ? 1 : -1;
                if (C.Comms.Value && g.leader != null && Random.value < 0.4f)
                {
                    SayLater(g.leader, Pick(s_pFlankHelp), 2.5f);
                    g.leader.nextShout = Time.time + 5f;
                }
            }
            // For example, with enemies due +z of the target, side is +x; helpSide 1 gives target
            // center plus (10, 0, 4).
            return target.center + side * (10f * g.helpSide) + toEnemy * 4f;
        }

        private void PlayerUpdate()
        {
            // Cleared on every call, so m_player only ever holds this update's possessed, living
            // agent.
            m_player = null;
            // Turning player actions off or stopping the run also ends any drag in progress.
            if (!Running || !C.PlayerActions.Value) { if (m_dragged != null) { StopDrag(null); } return; }
            foreach (Agent x in m_agents)
            {
                if (x.api != null && x.api.IsPossessed && x.data != null && !x.data.Dead)
                {
                    m_player = x; break;
                }
            }
            if (m_player == null)
            {
                // With nobody possessed, the drag is ended, passing the last agent found with
                // playerDrag set, or null. Heal progress is also reset.
                if (m_dragged != null) { Agent ld = null; foreach (Agent x in m_agents) { if (x.playerDrag != null) ld = x; } StopDrag(ld); }
                m_healProgress = 0f; m_healTarget = null;
                return;
            }
            Agent p = m_player;
            // Player position comes from the main rigidbody when present, else from pos.
            Vector3 pp = p.data.mainRig != null ? p.data.mainRig.position : p.pos;
            float now = Time.time;
            PlayerCommands(p, now);
            PlayerBash(p, now);

            m_nearWounded = null;
            // Each scan below keeps the nearest candidate inside its radius: 2.4 for wounded and
            // for hurt allies, 2.2 for weapons measured in full 3D, and 2.6 for corpses.
            float wd = 2.4f;
            foreach (Agent a in m_downed)
            {
                if (a.team != p.team || !a.downed || a.data == null) { continue; }
                Vector3 ap = a.data.mainRig != null ? a.data.mainRig.position : a.pos;
                float d = Flat(pp, ap);
                if (d < wd) { wd = d; m_nearWounded = a; }
            }
            // Лечение одного бойца ограничено числом MaxHeals; исчерпавшего лимит запоминаем отдельно.
            m_nearHurt = null;
            m_nearSpent = null;
            float hd = 2.4f;
            float sd = 2.4f;
            foreach (Agent a in m_team[p.team])
            {
                // Hurt means a standing teammate below 60% health and not on heal cooldown. Those
                // who have reached MaxHeals go to m_nearSpent so the hint can explain why.
                if (a == p || a.downed || a.hp01 >= 0.6f || now < a.healedUntil || a.data == null) { continue; }
                float d = Flat(pp, a.pos);
                if (a.healCount >= C.MaxHeals.Value)
                {
                    if (d < sd) { sd = d; m_nearSpent = a; }
                }
                else if (d < hd) { hd = d; m_nearHurt = a; }
            }
            m_nearWeapon = null;
            float wpd = 2.2f;
            foreach (Holdable hd2 in Patches.Dropped)
            {
                if (hd2 == null || hd2.held || hd2.GetComponent<Weapon>() == null) { continue; }
                Vector3 hp = hd2.rig != null ? hd2.rig.position : hd2.transform.position;
                float d = Vector3.Distance(pp, hp);
                if (d < wpd) { wpd = d; m_nearWeapon = hd2; }
            }
            // ближайшее тело: убитые бойцы и павшие (мёртвые) NPC
            m_nearCorpse = null;
            float cpd = 2.6f;
            foreach (Agent a in m_corpses)
            {
                if (a.data == null || a.data.mainRig == null) { continue; }
                float d = Flat(pp, a.data.mainRig.position);
                if (d < cpd) { cpd = d; m_nearCorpse = a; }
            }
            // Distance to the nearest downed teammate at any range. It feeds the nothing-to-drag
            // message (under 60) and the distance hint (under 25).
            m_woundedDist = float.MaxValue;
            foreach (Agent a in m_downed)
            {
                if (a.team != p.team || !a.downed || a.data == null || a.data.mainRig == null) { continue; }
                m_woundedDist = Mathf.Min(m_woundedDist, Flat(pp, a.data.mainRig.position));
            }

            // An invalid drag is dropped before the key is read, so the same press can start a new
            // drag.
            if (m_dragged != null && !DragStillValid(p, pp)) { StopDrag(p); }

            // The drag key releases a current drag. Otherwise it grabs a wounded teammate before a
            // corpse, or flashes a message if neither is near.
            if (Input.GetKeyDown(C.DragKey.Value))
            {
                if (m_dragged != null) { StopDrag(p); }
                else if (m_nearWounded != null) { StartDrag(p, m_nearWounded); }
                else if (m_nearCorpse != null) { StartDrag(p, m_nearCorpse); }
                else Flash(m_woundedDist < 60f
                    ? Loc.F("Некого тащить рядом. Ближайший раненый: {0} м", Mathf.RoundToInt(m_woundedDist))
                    : Loc.T("Некого тащить: рядом нет раненых и тел"));
            }
            // Лечение одной кнопкой: удерживаешь рядом с раненым - поднимаешь его,
            // рядом с союзником - подлечиваешь.
            Agent healT = m_nearWounded != null ? m_nearWounded : m_nearHurt;
            // A downed teammate takes priority over a hurt ally.
            if (Input.GetKey(C.InteractKey.Value) && healT != null)
            {
                // Switching targets restarts progress, which accumulates frame time only while the
                // key is held.
                if (healT != m_healTarget) { m_healTarget = healT; m_healProgress = 0f; }
                m_healProgress += Time.deltaTime;
                // Reviving takes ReviveTime and healing takes 2 s, both via HealTime.
                if (m_healProgress >= HealTime(healT))
                {
                    if (healT.downed)
                    {
                        // The wounded man is released from the player's drag before being revived.
                        if (m_dragged == healT) { StopDrag(p); }
                        Revive(healT, false);
                    }
                    else if (healT.data != null)
                    {
                        // Only heals of standing allies count toward MaxHeals, but both heals and
                        // revives set the 20 s cooldown.
                        healT.healCount++;
                        Heal(healT, C.PlayerHealAmount.Value);
                    }
                    healT.healedUntil = now + 20f;
                    if (C.Comms.Value)
                    {
                        Say(p, Pick(s_playerHeal));
                        SayLater(healT, Pick(s_healed), 0.9f);
                    }
                    m_healProgress = 0f; m_healTarget = null;
                }
            }
            else
            {
                m_healProgress = 0f; m_healTarget = null;
                // Weapon pickup happens on a key press only when nobody is in reach to heal, so
                // holding the key near a patient never grabs a weapon.
                if (Input.GetKeyDown(C.InteractKey.Value) && healT == null && m_nearWeapon != null)
                {
                    Equip(p, m_nearWeapon, true);
                }
            }
        }

        private float HealTime(Agent t)
        {
            // 2 s for a standing ally; downed teammates use the configured revive time.
            if (!t.downed) { return 2f; }
            return C.ReviveTime.Value;
        }

        private void NoteCorpses()
        {
            float now = Time.time;
            // Each dead agent gets its death time recorded once, when first added.
            foreach (Agent a in m_deadAgents)
            {
                if (a.data != null && a.data.Dead && !m_corpses.Contains(a))
                {
                    a.diedAt = now;
                    m_corpses.Add(a);
                }
            }
            // Corpses are dropped once their rigidbody is gone or they have been dead over 240 s.
            // The list is then capped at 80 by removing from the front, where the earliest
            // additions sit.
            m_corpses.RemoveAll(c => c.data == null || c.data.mainRig == null || now - c.diedAt > 240f);
            while (m_corpses.Count > 80) { m_corpses.RemoveAt(0); }
        }

        private void StartDrag(Agent p, Agent body)
        {
            if (p.data == null || p.data.mainRig == null || body.data == null) { return; }
            // The torso rigidbody is looked up once and cached on the agent. The main rig is the
            // fallback if the torso rig is still missing.
            if (body.torsoRig == null && body.data.torso != null) { body.torsoRig = body.data.torso.GetComponent<Rigidbody>(); }
            Rigidbody rig = body.torsoRig != null ? body.torsoRig : body.data.mainRig;
            if (rig == null) { return; }
            // For a downed body, any AI rescuer is released and the player-drag links are set both
            // ways. A corpse only sets m_dragger and m_dragged.
            if (body.downed)
            {
                if (body.rescuer != null) { body.rescuer.rescueTarget = null; body.rescuer.dragging = false; body.rescuer = null; }
                p.playerDrag = body;
                body.dragBy = p;
            }
            m_dragger = p;
            m_dragged = body;
            if (C.Comms.Value)
            {
                Say(p, body.downed ? Pick(s_playerDrag) : Loc.T("Забираю тело!"));
            }
        }

        private bool DragStillValid(Agent p, Vector3 pp)
        {
            if (m_dragged == null || m_dragged.data == null || m_dragged.data.mainRig == null) { return false; }
            // The body must still be downed or dead and within 4 flat units of the player,
            // measured at the torso when available.
            if (!m_dragged.downed && !m_dragged.data.Dead) { return false; }
            Vector3 bp = m_dragged.torsoRig != null ? m_dragged.torsoRig.position : m_dragged.data.mainRig.position;
            return Flat(pp, bp) < 4f;
        }

        private void StopDrag(Agent p)
        {
            m_dragger = null;
            // The body's dragBy link is cleared unless it belongs to a different agent who is
            // still dragging.
            if (m_dragged != null) { Agent o = m_dragged.dragBy; if (o != null && o.playerDrag == m_dragged) { o.playerDrag = null; } if (o == null || o == p || !o.dragging) { m_dragged.dragBy = null; } }
            if (p != null) { p.playerDrag = null; }
            // Sweeps every agent so no playerDrag link survives, clearing each dragged body's
            // back-link as well.
            foreach (Agent a in m_agents)
            {
                if (a.playerDrag != null) { if (a.playerDrag.dragBy == a) { a.playerDrag.dragBy = null; } a.playerDrag = null; }
            }
            m_dragged = null;
        }

        private void ReleaseDrag(Agent p)
        {
            StopDrag(p);
        }

        private void PlayerDragFixed()
        {
            if (m_dragged == null) { return; }
            Agent p = m_dragger;
            // The drag ends if the dragger has died, lost his rig or is no longer possessed, or if
            // the body has lost its rig.
            if (p == null || p.data == null || p.data.mainRig == null || p.data.Dead || p.api == null || !p.api.IsPossessed ||
                m_dragged.data == null || m_dragged.data.mainRig == null)
            {
                StopDrag(p); return;
            }
            DragForces(m_dragged, p, 1.25f);
        }

        private void DrawPlayerHints()
        {
            // Both styles are built on the first draw and reused afterwards.
            if (m_hintStyle == null)
            {
                m_hintStyle = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 16,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false
                };
                m_hintStyle.normal.textColor = Color.white;
                m_helpStyle = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 13,
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = false,
                    richText = true
                };
                m_helpStyle.normal.textColor = Color.white;
                m_helpStyle.padding = new RectOffset(10, 10, 8, 8);
            }
            string ik = KeyName(C.InteractKey.Value);
            string dk = KeyName(C.DragKey.Value);

            if (m_player != null && C.PlayerActions.Value)
            {
                System.Text.StringBuilder hint = new System.Text.StringBuilder();
                Agent healing = m_nearWounded != null ? m_nearWounded : m_nearHurt;
                if (healing != null)
                {
                    string who = healing.downed ? Loc.T("раненого") : Loc.T("союзника");
                    string heals = Loc.F("(лечений: {0}/{1})", healing.healCount, C.MaxHeals.Value);
                    // Percent shown is progress over HealTime; for example, 1 s into a 2 s heal
                    // shows 50%.
                    if (m_healTarget == healing && m_healProgress > 0f)
                        hint.AppendLine(Loc.F("Лечу {0}... {1}%  {2}", who, Mathf.RoundToInt(100f * m_healProgress / HealTime(healing)), heals));
                    else
                        hint.AppendLine(Loc.F("[{0}] удерживать - лечить {1} {2}", ik, who, heals));
                }
                else if (m_nearSpent != null)
                {
                    hint.AppendLine(Loc.F("Этого бойца больше нельзя лечить ({0}/{0})", C.MaxHeals.Value));
                }
                else if (m_nearWeapon != null)
                {
                    hint.AppendLine(Loc.F("[{0}] подобрать: {1}", ik, WeaponName(m_nearWeapon)));
                }
                if (m_dragged != null)
                    hint.AppendLine(m_dragged.downed
                        ? Loc.F("[{0}] отпустить раненого", dk)
                        : Loc.F("[{0}] отпустить тело", dk));
                else if (m_nearWounded != null)
                    hint.AppendLine(Loc.F("[{0}] тащить раненого", dk));
                else if (m_nearCorpse != null)
                    hint.AppendLine(Loc.F("[{0}] тащить тело", dk));
                else if (m_woundedDist < 25f)
                    hint.AppendLine(Loc.F("Раненый в {0} м", Mathf.RoundToInt(m_woundedDist)));
                // The bash hint appears only when a target is within BashRange plus 0.4 along the
                // flattened camera forward. With the reload-only option, it also needs no ranged
                // weapon or an active reload.
                if (C.PlayerBash.Value && m_player.data != null && m_player.data.mainRig != null &&
                    (!C.PlayerBashOnlyReload.Value || RangedWeapon(m_player.data) == null || Reloading(m_player, 0f)))
                {
                    Vector3 bf = Camera.main != null ? Camera.main.transform.forward : m_player.fwd;
                    bf.y = 0f;
                    if (BashTarget(m_player, C.BashRange.Value + 0.4f, bf) != null)
                        hint.AppendLine(Loc.F("[{0}] ударить", KeyName(C.PlayerBashKey.Value)));
                }
                if (hint.Length > 0)
                {
                    string hintText = hint.ToString().TrimEnd();
                    GUIContent gc = new GUIContent(hintText);
                    // The box is sized to the text plus padding, centered horizontally at 68% of
                    // screen height.
                    Vector2 hs = m_hintStyle.CalcSize(gc);
                    hs.x += 24f;
                    hs.y += 10f;
                    GUI.color = new Color(1f, 1f, 1f, 0.95f);
                    GUI.Box(new Rect((Screen.width - hs.x) * 0.5f, Screen.height * 0.68f, hs.x, hs.y), gc, m_hintStyle);
                    GUI.color = Color.white;
                }
            }

            if (!C.ShowHelp.Value) { return; }

            string mk = KeyName(C.MenuKey.Value);
            string help;
            if (m_player != null)
            {
                help = Loc.T("<b>Ручное управление</b>\n") +
                       Loc.T("F - войти в юнита / выйти\n") +
                       Loc.T("WASD - ходьба,  мышь - обзор\n") +
                       Loc.T("ЛКМ - атака,  ПКМ - вторая атака\n") +
                       Loc.T("Пробел - третья атака (если есть у юнита)\n") +
                       Loc.T("E - особое действие юнита\n") +
                       Loc.T("C - сменить камеру\n") +
                       Loc.T("<b>Мод</b>\n") +
                       Loc.F("{0} - подобрать оружие\n", ik) +
                       Loc.F("{0} (удерживать) - лечить раненого/союзника\n", ik) +
                       Loc.F("{0} - тащить / отпустить раненого или тело\n", dk) +
                       Loc.T("<b>Команды бойцам</b>\n") +
                       Loc.F("{0} - «Прикройте меня!»   {1} - «За мной!»\n", KeyName(C.CmdCoverKey.Value), KeyName(C.CmdFollowKey.Value)) +
                       Loc.F("{0} - «Огонь по моей цели!» (куда смотришь)\n", KeyName(C.CmdFocusKey.Value)) +
                       Loc.F("{0} - «Держать позицию!»   {1} - «Медик!»\n", KeyName(C.CmdHoldKey.Value), KeyName(C.CmdMedicKey.Value)) +
                       Loc.F("{0} - «В атаку, за мной!»   {1} - «Вольно» (отмена)\n", KeyName(C.CmdChargeKey.Value), KeyName(C.CmdEaseKey.Value)) +
                       Loc.F("{0} - настройки мода (выйди из юнита)", mk);
            }
            else
            {
                help = "<b>Tactical Squads</b>\n" +
                       Loc.T("F - взять юнита под управление\n") +
                       Loc.F("{0} - настройки мода\n", mk) +
                       Loc.T("ИИ, реплики, метки и эта подсказка - вкл/выкл в настройках");
            }
            GUIContent hc = new GUIContent(help);
            Vector2 size = m_helpStyle.CalcSize(hc);
            GUI.color = new Color(1f, 1f, 1f, 0.9f);
            float helpY = Screen.height - size.y - 60f - 30f;   // плашку - выше полоски ввода сообщений
            GUI.Box(new Rect(12f, helpY, size.x + 4f, size.y), hc, m_helpStyle);
            GUI.color = Color.white;
            // Кнопка настроек - только когда игрок не управляет юнитом и меню ещё не открыто.
            if (m_player == null && !m_menuOpen)
            {
                // The button sits just under the help box and is at least 150 wide; its rect is
                // kept in m_helpBtnRect and set to zero whenever it is hidden. Returning after
                // SetMenu skips the remaining GUI.color reset.
                if (GUI.Button(m_helpBtnRect = new Rect(12f, helpY + size.y + 4f, Mathf.Max(150f, size.x + 4f), 26f),
                    Loc.T("⚙ Настройки мода (") + KeyName(C.MenuKey.Value) + ")"))
                {
                    SetMenu(true);
                    return;
                }
            }
            else { m_helpBtnRect = Rect.zero; }
        }
    }
}
