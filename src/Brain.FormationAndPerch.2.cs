using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Pathfinding;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>Measures the street across the anchor and centers the layout between its walls.</summary>
        private void MeasureStreet(TeamState tm)
        {
            // Right-hand side of the facing on the ground plane, since Cross(up, forward) gives +x
            // for a +z facing.
            Vector3 right = Vector3.Cross(Vector3.up, tm.facing);
            // The 1.8 m floor keeps bodies apart and keeps the row-width division below away from
            // zero.
            float sp = Mathf.Max(C.FrontSpacing.Value, 1.8f);
            int cap = Mathf.Max(2, C.MaxRowWidth.Value);
            tm.layoutAnchor = tm.anchor;
            // With an empty layer mask the raycasts could never hit, so the street is treated as
            // open: full row width and a nominal 99 m street.
            if (m_mask == 0)
            {
                tm.rowWidth = cap;
                tm.streetWidth = 99f;
                return;
            }
            // Probes reach half the widest allowed row plus 2 m, e.g. cap 6 at 2 m spacing gives
            // 6*2*0.5+2 = 8 m to each side.
            float probe = cap * sp * 0.5f + 2f;
            bool okR = Physics.Raycast(tm.anchor, right, out RaycastHit rh, probe, m_mask);
            bool okL = Physics.Raycast(tm.anchor, -right, out RaycastHit lh, probe, m_mask);
            float dR = okR ? rh.distance : probe;   // open terrain showing too far => dR=dL=probe
            float dL = okL ? lh.distance : probe;
            tm.streetWidth = dR + dL;
            // Leaves 0.8 m of wall clearance, e.g. a 10 m street at 2 m spacing gives floor(9.2/2)
            // = 4 abreast, clamped to 2..cap.
            tm.rowWidth = Mathf.Clamp(Mathf.FloorToInt((tm.streetWidth - 0.8f) / sp), 2, cap);
            // Both walls: layout center halfway between them. One wall: the squad sits one
            // wall-clearance off that wall instead of phasing into it (anchor may be at the back).
            if (okR && okL) tm.layoutAnchor = tm.anchor + right * ((dR - dL) * 0.5f);
            else if (okR && dR < probe * 0.5f) tm.layoutAnchor = tm.anchor - right * (probe * 0.5f - dR);
            else if (okL && dL < probe * 0.5f) tm.layoutAnchor = tm.anchor + right * (probe * 0.5f - dL);
        }

        /// <summary>The agent leading the squad, if any.</summary>
        private static Agent MainLeader(TeamState tm) { return tm.main == null ? null : tm.main.leader; }

        private void StartCharge(int t, TeamState tm, float now)
        {
            SetPhase(tm, OrgPhase.Charge, now, Loc.T("В атаку! Все разом!"));
            foreach (Agent a in m_team[t])
            {
                // Shields included: they are the hammer, not the anvil
                if (a.role != Role.Ranged) a.chargeUntil = now + 5f;
            }
        }
        private void SetPhase(TeamState tm, OrgPhase p, float now, string shout)
        {
            // Re-entering the current phase must not restart phaseSince or repeat the shout.
            if (tm.phase == p) return;
            tm.phase = p;
            tm.phaseSince = now;
            // Leaving a phase drops the state that only that phase uses.
            if (p != OrgPhase.Hold) tm.maneuver = false; // the flank is abandoned
            if (p != OrgPhase.Advance) tm.bounding = false; // bound ends, everyone back in one line
            if (p == OrgPhase.Advance) tm.nextRoute = 0f; // probe afresh, never a stale plan
            Order(tm, MainLeader(tm), shout, now);
        }

        /// <summary>Roles claim formation slots. Only our side's agents, so the two teams
        /// each own an independent line and can meet at a wall while advancing.</summary>
        private void AssignSlots(int t, TeamState tm)
        {
            // Reused member lists avoid allocating on every call, so this method must not run
            // re-entrantly.
            List<Agent> lShield = m_lShield; lShield.Clear();
            List<Agent> lMelee = m_lMelee; lMelee.Clear();
            List<Agent> lRanged = m_lRanged; lRanged.Clear();
            List<Agent> lCav = m_lCav; lCav.Clear();
            List<Agent> lSupport = m_lSupport; lSupport.Clear();
            foreach (Agent a in m_team[t])
            {
                // Squad-group members and order-followers keep their own formation: assigning
                // them a line slot would make them run at the order anchor
                a.hasSlot = false;
                // hasSlot is cleared for everyone first, so inactive or excluded agents never keep
                // a stale slot.
                if (!a.active || a.sqGroup != 0 || a.pOrder != PlayerOrder.None) { continue; }
                if (a.role == Role.Shield) lShield.Add(a);
                else if (a.role == Role.Ranged) lRanged.Add(a);
                else if (a.role == Role.Cavalry) lCav.Add(a);
                else if (a.role == Role.Support) lSupport.Add(a);
                else lMelee.Add(a);
            }

            Vector3 right = Vector3.Cross(Vector3.up, tm.facing);
            Vector3 anchor = tm.layoutAnchor;
            // Sorting by lateral offset makes list order run left to right, so agents take the
            // slots on their own side instead of crossing the line.
            Comparison<Agent> bySide = (x, y) => Vector3.Dot(x.pos - anchor, right).CompareTo(Vector3.Dot(y.pos - anchor, right));
            lShield.Sort(bySide);
            lMelee.Sort(bySide);
            lRanged.Sort(bySide);
            lCav.Sort(bySide);
            lSupport.Sort(bySide);

            // Two fireteams in each rank, split by side: one half and the other half
            SplitFireteams(lShield);
            SplitFireteams(lMelee);
            SplitFireteams(lRanged);
            SplitFireteams(lSupport);

            float spacing = Mathf.Max(C.FrontSpacing.Value, 1.8f);
            float gap = Mathf.Max(C.RowGap.Value, 2.3f);
            int W = Mathf.Max(2, tm.rowWidth);
            // Narrow street (4 or fewer abreast): melee fall in behind the ranged instead of
            // flanking the shield wall on either side
            bool oneFile = W <= 4;
            float depth = 0f, half = 0f;
            if (lShield.Count > 0)
            {
                // PlaceRows returns ranks, so ranks times gap is the depth the shields occupy.
                depth = PlaceRows(lShield, tm, right, 0f, spacing, gap, W, out half) * gap;
                tm.rangedDepth = depth + 0.2f;
                // Cramped streets thin the ranged ranks down to whatever width they need
                // - they are not a solid three-deep wall behind the shields
                float rSpacing = Mathf.Clamp(Mathf.Max(half * 2f, spacing) / Mathf.Max(1, Mathf.Min(lRanged.Count, W)), 1f, spacing * 1.3f);
                // The first ranged rank starts 0.4 gap in front of the shields' depth, tucking
                // into the last shield rank, with ranks 0.8 gap apart.
                depth += PlaceRows(lRanged, tm, right, depth - gap * 0.4f, rSpacing, gap * 0.8f, W, out float hr) * gap * 0.8f;
                if (oneFile)
                {
                    depth += PlaceRows(lMelee, tm, right, depth + 0.4f, spacing, gap, W, out float hm) * gap + 0.4f;
                }
                else
                {
                    int pL = 0, pR = 0;
                    for (int i = 0; i < lMelee.Count; i++)
                    {
                        // Integer halving puts the odd extra man on the right.
                        bool left = i < lMelee.Count / 2;
                        int idx = left ? pL++ : pR++;
                        // Three columns per side start one spacing beyond the shield edge; every
                        // fourth man steps back a rank, e.g. idx 4 sits at half + 2 spacings, one
                        // gap back.
                        float x = (half + spacing * (1 + idx % 3)) * (left ? -1f : 1f);
                        SetSlot(lMelee[i], tm, right, x, -(idx / 3) * gap);
                    }
                    // Widens the reported half-width to cover the three flank columns.
                    half += spacing * 3f;
                }
                half = Mathf.Max(half, hr); // a two-file ranged rank sticks out a bit wider
            }
            else if (lMelee.Count > 0)
            {
                // Melee lead when there are no shields, with 0.6 m of extra room before the
                // ranged.
                depth = PlaceRows(lMelee, tm, right, 0f, spacing, gap, W, out half) * gap + 0.6f;
                tm.rangedDepth = depth;
                depth += PlaceRows(lRanged, tm, right, depth, Mathf.Max(spacing * 1.15f, 2.2f), gap, W, out float hr) * gap;
                half = Mathf.Max(half, hr);
            }
            else
            {
                tm.rangedDepth = 0f;
                depth = PlaceRows(lRanged, tm, right, 0f, Mathf.Max(spacing * 1.3f, 2.2f), gap, W, out half) * gap;
            }
            PlaceRows(lSupport, tm, right, depth + 0.5f, spacing, gap, W, out float hs);
            // Cavalry starts one full gap behind everything placed so far.
            depth += gap;
            for (int i = 0; i < lCav.Count; i++)
            {
                // Narrow street: cavalry files behind the line instead of off it
                if (oneFile) SetSlot(lCav[i], tm, right, (i % 2 - 0.5f) * spacing, -(depth + (i / 2) * 2.5f));
                else
                {
                    bool left = i < lCav.Count / 2;
                    int idx = left ? i : i - lCav.Count / 2;
                    // Past the line's edge with 3 m clearance, riders 2.2 m apart, one gap back.
                    float x = (half + 3f + idx * 2.2f) * (left ? -1f : 1f);
                    SetSlot(lCav[i], tm, right, x, -gap);
                }
            }
            tm.halfWidth = half;
        }

        /// <summary>Lays the list out in ranks at most W wide, starting baseDepth behind
        /// the layout anchor. Returns the rank count.</summary>
        private int PlaceRows(List<Agent> list, TeamState tm, Vector3 right, float baseDepth, float spacing, float gap, int W, out float halfWidth)
        {
            halfWidth = 0f;
            int n = list.Count;
            if (n == 0) return 0;
            if (W <= 2)
            {
                // Alley: one file, each next agent hanging a bit off the previous so the
                // centerline stays open for whatever is chasing
                float lane = Mathf.Clamp(tm.streetWidth * 0.5f - 0.8f, 0.6f, 1.8f);
                for (int i = 0; i < n; i++)
                {
                    int side = i % 2;
                    float x = side == 0 ? -lane : lane;
                    // Second man of each pair sits half a gap behind the first.
                    float z = -(baseDepth + (i / 2) * gap + (side == 1 ? gap * 0.5f : 0f));
                    halfWidth = Mathf.Max(halfWidth, lane);
                    SetSlot(list[i], tm, right, x, z);
                }
                // Depth in gap units, e.g. n=1 gives 1 and n=4 gives 2+1 = 3.
                return (n + 1) / 2 + (n > 1 ? 1 : 0);
            }
            // Fill ranks broadest-first (7 big shields → 4+3, not 4 rows of 2 wide)
            int ranks = (n + W - 1) / W;
            // Evens the ranks, e.g. 9 men at W 4 give 3 ranks of 3, not 4+4+1.
            int per = (n + ranks - 1) / ranks;
            for (int i = 0; i < n; i++)
            {
                int row = i / per, inRow = i % per;
                int rn = Mathf.Min(per, n - row * per);
                // Centers each rank; odd ranks wider than two shift half a spacing so they sit
                // between the men ahead.
                float x = (inRow - (rn - 1) * 0.5f) * spacing + (row % 2 == 1 && rn > 2 ? spacing * 0.5f : 0f);
                halfWidth = Mathf.Max(halfWidth, Mathf.Abs(x));
                SetSlot(list[i], tm, right, x, -(baseDepth + row * gap));
            }
            return ranks;
        }
        private static void SplitFireteams(List<Agent> list)  // the other half of each rank
        {
            int half = (list.Count + 1) / 2;
            for (int i = 0; i < list.Count; i++) list[i].fireteam = i >= half ? 1 : 0;
        }

        private void SetSlot(Agent a, TeamState tm, Vector3 right, float x, float z)
        {
            // Alternate bounding: the bounder's whole fireteam steps away from the
            // standers-by (cavalry keeps the column, the reserve for the breakthrough)
            if (tm.bounding && a.role != Role.Cavalry) z += tm.lineOff[a.fireteam];
            Vector3 s = tm.layoutAnchor + right * x + tm.facing * z;
            // Height halfway between the agent and the anchor, so the overlap test and snap start
            // near the real floor on uneven ground.
            s.y = Mathf.Lerp(a.pos.y, tm.anchor.y, 0.5f);
            // A slot must be somewhere a body fits, not in a wall or a prop:
            // try a few nearby offsets, outward and backward first
            if (m_mask != 0 && Physics.CheckSphere(s, 0.35f, m_mask))
            {
                // Mathf.Sign(0) is 1, so a center slot tries -right first.
                Vector3 sgnR = right * -Mathf.Sign(x);
                Vector3[] tryDirs = new Vector3[] { sgnR, -tm.facing, right, -right, -tm.facing * 2f, sgnR * 2f };
                // The first clear offset 1.2 m out wins; if all six are blocked the slot stays
                // where it was.
                foreach (Vector3 d in tryDirs)
                {
                    Vector3 c = s + d * 1.2f;
                    if (!Physics.CheckSphere(c, 0.35f, m_mask)) { s = c; break; }
                }
            }
            Vector3 pt = Snap(s);
            // Lifted 0.9 m above the snapped navmesh point, the same stand height used for cover
            // spots.
            if (NavAvailable) s = new Vector3(pt.x, pt.y + 0.9f, pt.z);
            a.slot = s;
            a.hasSlot = true;
        }

        /// <summary>True when the agent has an active line/bound order to follow.</summary>
        private bool OrgDecide(Agent a, TeamState tm, float now, float dt)
        {
            // False hands the agent back to the rest of the decision logic.
            if (!a.hasSlot) return false;
            if (tm.phase == OrgPhase.Brawl) return false;
            if (now < a.stuckUntil) { a.mode = "unstuck"; return false; }
            bool charging = tm.phase == OrgPhase.Charge;

            Vector3 spot = a.slot;
            if (a.role != Role.Ranged && a.role != Role.Support)
            {
                if (charging) return false; // Charge = everyone leaves the ranks for the enemy
                // Cavalry past the form-up is let loose on any enemy within 30 m
                if (a.role == Role.Cavalry && tm.phase != OrgPhase.FormUp && a.nearestEnemyDist < 30f) return false;
                // Melee sit out a flanking maneuver at the anchor
                if (a.role == Role.Melee && tm.maneuver) return false;
                // Turning the flank: hold the wheel until the line has swung around to face it
                if (now < a.turnUntil) { a.mode = "turn-flank"; return false; }
                // Released from the slot while an enemy or an ally calling for help is close to it,
                // unless he has strayed past the tether with no enemy at hand
                float engage = a.role == Role.Shield ? C.ShieldEngageRadius.Value : C.MeleeEngageRadius.Value;
                bool hasTarget = a.nearestEnemy != null && Flat(a.nearestEnemy.pos, spot) < engage;
                bool closeHelp = now < a.helpUntil && a.helpTarget != null && Flat(a.helpTarget.pos, spot) < C.Tether.Value;
                bool stuckOut = Flat(a.pos, spot) > C.Tether.Value && a.nearestEnemyDist > 4f;
                // A release lasts 1.5 s past the last trigger, so he does not flicker between slot
                // and fight.
                if ((hasTarget || closeHelp) && !stuckOut) a.releasedUntil = now + 1.5f;
                // Straying past the tether with no enemy within 4 m ends any release at once.
                if (stuckOut) a.releasedUntil = 0f;
                if (now < a.releasedUntil) return false;
            }
            else if (a.role == Role.Ranged)
            {
                if (charging) return false; // ordered into the assault: no backing off
                // A shooter without a melee weapon backs off behind the line when an enemy closes in
                if (a.meleeThreatClose && a.nearestEnemyDist < 3.5f && !HasMelee(a))
                {
                    // Measured from the order anchor, 4 m behind where the ranged ranks start.
                    Vector3 back = tm.anchor - tm.facing * (tm.rangedDepth + 4f) - a.pos;
                    back.y = 0f;
                    // Within 1 m of the fall-back spot he is treated as there and falls through to
                    // normal ranged logic.
                    if (back.sqrMagnitude > 1f)
                    {
                        SetNav(a, Snap(a.pos + back), "fall-back", 1f);
                        a.ignoreInRange = true;
                        return true;
                    }
                }
                bool inR = a.data.CanSeeTarget, inRange = a.data.inRange;
                if (inRange && inR)
                {
                    a.blindTime = 0f;
                    // Fire from where he stands while near the slot; holding allows the most slack
                    float keep = tm.phase == OrgPhase.Hold ? 7f : (tm.pushing ? 2.5f : 4f);
                    if (Flat(a.pos, spot) < keep) { a.mode = "fire"; return true; }
                }
                else if (inRange) a.blindTime += dt;
                else a.blindTime = 0f;
                // In range but blind for over 2 s near the slot: go find an angle
                if (a.blindTime > 2f && Flat(a.pos, spot) < 16f) { a.mode = "seek-angle"; return false; }
                // Counts only as blindness while near the slot.
                if (Flat(a.pos, spot) >= 16f) a.blindTime = 0f; // walked well off: old spot counts for nothing
                // Head for a covered spot near the slot rather than the open slot itself
                spot = RangedSlot(a, tm, now);
            }

            Vector3 dv = spot - a.pos;
            dv.y = 0f;
            float d = dv.magnitude;
            string phase = tm.phase == OrgPhase.Hold ? "hold" : (tm.phase == OrgPhase.FormUp ? "form-up" : "in-line");
            if (tm.bounding && a.role != Role.Cavalry)
                phase = a.fireteam == tm.movingTeam ? "bound" : "overwatch";
            if (a.role == Role.Shield) phase = "shield-" + phase;
            // Within 0.7 m counts as arrived.
            if (d > 0.7f)
            {
                // Slow down over the last 3 m so the line settles into its slots
                float spd = d > 3f ? 1f : Mathf.Clamp(d / 3f, 0.35f, 1f);
                // A short unobstructed line is steered directly; everything else goes through
                // pathfinding. d is above 0.7, so dv/d is safe.
                if (d < 2.5f && (m_mask == 0 || !Physics.Linecast(a.pos, spot, m_mask)))
                {
                    SetSteer(a, SlideDir(a.pos, dv / d), 1f, phase);
                    a.absSpeed = spd;
                }
                else SetNav(a, spot, phase, spd);
                a.ignoreInRange = a.role != Role.Ranged;
                // Progress tracking restarts after a pause in movement; no 0.5 m of progress
                // within 2.5 s marks him stuck for 3 s
                if (now - a.lastMoveTick > 0.6f) { a.lastProgPos = a.pos; a.lastProgTime = now; }
                a.lastMoveTick = now;
                if (Flat(a.pos, a.lastProgPos) > 0.5f) { a.lastProgPos = a.pos; a.lastProgTime = now; }
                else if (now - a.lastProgTime > 2.5f) { a.stuckUntil = now + 3f; a.lastProgTime = now; }
            }
            else
            {
                // Held at the slot: keep the progress stamp fresh and face the target
                a.lastProgPos = a.pos;
                a.lastProgTime = now;
                Vector3 look = a.target != null ? a.target.pos - a.pos : tm.facing;
                look.y = 0f;
                SetSteer(a, look.sqrMagnitude > 0.001f ? look.normalized : tm.facing, 1f, phase);
                a.absSpeed = 0f;
                a.ignoreInRange = a.role != Role.Ranged;
            }
            return true;
        }

        private static bool HasMelee(Agent a)
        {
            WeaponHandler wh = a.data.weaponHandler;
            // No weapon handler counts as no melee weapon, so such a shooter backs off.
            if (wh == null) { return false; }
            return (wh.rightWeapon != null && !wh.rightWeapon.isRange) || (wh.leftWeapon != null && !wh.leftWeapon.isRange);
        }

        /// <summary>A covered spot for a ranged man near his slot: within two rings around it,
        /// the closest spot hidden from the threat that still lets him shoot over, avoiding
        /// spots from which he cannot see the threat at all. Re-rated when the slot moves or
        /// every 1.5 s.</summary>
        private Vector3 RangedSlot(Agent a, TeamState tm, float now)
        {
            if (m_mask == 0) { return a.slot; }
            // The cached spot is reused while the slot has moved less than 1.5 m and the 1.5 s
            // re-rate time is not up.
            if (a.coverSlotValid && Flat(a.coverBase, a.slot) < 1.5f && now < a.nextCoverSlot)
            {
                return a.coverSlot;
            }
            a.nextCoverSlot = now + 1.5f;
            a.coverBase = a.slot;
            TeamState their = m_teams[1 - a.team];
            // Without an enemy within 60 m the threat is the enemy team's center, raised 1 m.
            Vector3 threat = a.nearestEnemy != null && a.nearestEnemyDist < 60f ? a.nearestEnemy.pos : their.center + Vector3.up;
            Vector3 best = a.slot;
            // Scores: the bare slot at ring 0 gets 0 and beats this; a covered firing spot gets
            // -3, -2.28 or -1.56 on rings 0, 1 or 2; an open ring spot (0.72 or 1.44) never
            // replaces the slot, and spots with no line to the threat (+2.5) never win.
            float bestScore = 0.5f; // open ground counts, so he stays put unless something better appears
            for (int ring = 0; ring < 3; ring++)
            {
                // Rings at 0, 1.2 and 2.4 m, 17 probes in all.
                float radius = ring * 1.2f;
                int steps = ring == 0 ? 1 : 8;
                for (int i = 0; i < steps; i++)
                {
                    float ang = i * HearShot * Mathf.Deg2Rad;
                    Vector3 probe = a.slot + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * radius;
                    if (!Ground(probe, out Vector3 g)) { continue; }
                    Vector3 stand = g + Vector3.up * 0.9f, head = g + Vector3.up * 1.5f;
                    // No room for a body there.
                    if (Physics.CheckSphere(stand, 0.3f, m_mask)) { continue; }
                    bool hardCover = Physics.Linecast(threat, stand, m_mask);
                    bool shootable = !Physics.Linecast(head, threat, m_mask);
                    float score = radius * 0.6f;
                    if (hardCover && shootable) { score -= 3f; }       // both off the threat and visible
                    else if (!shootable) { score += 2.5f; }            // hiding and out of sight: useless
                    if (score < bestScore) { bestScore = score; best = stand; }
                }
            }
            a.coverSlot = best;
            a.coverSlotValid = true;
            return best;
        }

        /// <summary>The first slide angle off dir with 1.4 m clear of walls, else dir itself.</summary>
        private Vector3 SlideDir(Vector3 pos, Vector3 dir)
        {
            if (m_mask == 0) return dir;
            // Stops at the first angle with 1.4 m clear.
            foreach (float a in s_slideAngles)
            {
                Vector3 d = Quaternion.AngleAxis(a, Vector3.up) * dir;
                if (!Physics.Raycast(pos, d, 1.4f, m_mask)) return d;
            }
            return dir;
        }
        private static string PhaseName(OrgPhase p)
        {
            switch (p)
            {
                case OrgPhase.FormUp: return Loc.T("построение");
                case OrgPhase.Advance: return Loc.T("наступление строем");
                case OrgPhase.Hold: return Loc.T("огонь с позиции");
                case OrgPhase.Charge: return Loc.T("атака");
                default: return Loc.T("свалка");
            }
        }

        /// <summary>On a raised floor: ground under him and a drop on at least two of eight
        /// bearings. The bearing check is repeated every 2-3 s.</summary>
        private bool OnPlatform(Agent a, float now, out float my)
        {
            my = GroundY(a.pos, 0.3f, 4f, out bool hf);
            if (!hf) return false;
            if (now >= a.platCheck)
            {
                // A random 2-3 s interval spreads the checks of many agents over different frames.
                a.platCheck = now + 2f + UnityEngine.Random.value;
                int drops = 0;
                float edge = C.EdgeDrop.Value;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 d = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                    float y1 = GroundY(a.pos + d * 4f, 1.2f, 12f, out bool h1);
                    float y2 = GroundY(a.pos + d * 8f, 1.2f, 12f, out bool h2);
                    // No ground at all counts as a drop.
                    bool d1 = !h1 || my - y1 > edge, d2 = !h2 || my - y2 > edge;
                    if (d1 || d2) drops++; // a drop 4 m or 8 m out on this bearing
                }
                // Between checks the cached answer is returned, while the floor height is
                // refreshed every call.
                a.onPlat = drops >= 2;
            }
            return a.onPlat;
        }

        /// <summary>How far until the ground falls away (capped at 3 m).</summary>
        private float EdgeDist(Vector3 g)
        {
            float res = 3f, edge = C.EdgeDrop.Value;
            for (int i = 0; i < 8; i++)
            {
                Vector3 d = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                foreach (float t in s_edgeProbe)
                {
                    // Distances at or beyond the closest edge found so far cannot lower the
                    // result.
                    if (t >= res) break; // a tighter bearing already found the edge
                    float y = GroundY(g + d * t, 1.2f, 10f, out bool hg);
                    if (!hg || g.y - y > edge) { res = t; break; }
                }
            }
            return res;
        }

        /// <summary>Another squad-mate already holds (or is heading to) this spot: two men piling
        /// onto the same rooftop patch is worse than one leaving it empty.</summary>
        private bool PerchTaken(Agent a, Vector3 g)
        {
            foreach (Agent o in m_team[a.team])
            {
                if (o == a || o.downed) continue;
                // A claimed perch blocks 2.8 m around its spot; someone without a claim blocks 1.6
                // m where he stands, and only on roughly the same floor.
                if (o.hasPerch && Flat(o.perchSpot, g) < 2.8f) return true;
                if (!o.hasPerch && Flat(o.pos, g) < 1.6f && Mathf.Abs(o.pos.y - g.y) < 2f) return true;
            }
            return false;
        }

        /// <summary>Best-scored spot on the current platform around him: on the same floor,
        /// matching the navmesh, free of squad-mates and clear of the edge.</summary>
        private bool FindPerch(Agent a, float my, Vector3 threat, out Vector3 spot)
        {
            spot = Vector3.zero;
            float best = float.MinValue;
            Vector3 toward = threat - a.pos; toward.y = 0f;
            Vector3 fwd = toward.sqrMagnitude > 0.001f ? toward.normalized : a.fwd;
            foreach (float r in s_perchRings)
            {
                // Radius 0 is a single probe at his feet; other rings get 12 bearings 30 degrees
                // apart, starting toward the threat.
                int steps = r == 0f ? 1 : 12;
                for (int k = 0; k < steps; k++)
                {
                    Vector3 d = Quaternion.AngleAxis(k * 30f, Vector3.up) * fwd;
                    Vector3 p = a.pos + d * r;
                    if (!Ground(p, out Vector3 g)) continue;
                    // Must be on his floor, within 1.2 m of its height.
                    if (Mathf.Abs(g.y - my) > 1.2f) continue;
                    Vector3 s = Snap(g);
                    // The snapped navmesh point must lie within 0.8 m up or down and 1 m across of
                    // the ground hit, otherwise the walkable spot is somewhere else.
                    if (Mathf.Abs(s.y - g.y) > 0.8f) continue;
                    if (Flat(s, g) > 1f) continue;
                    if (PerchTaken(a, s)) continue; // another squad-mate already holds this patch
                    float edge = EdgeDist(s);
                    if (edge < 0.9f) continue; // too close to the ledge to hold without walking off it
                    Vector3 eye = s + Vector3.up * 1.4f, stand = s + Vector3.up * 0.6f;
                    Vector3 toThreat = threat - s; toThreat.y = 0f;
                    Vector3 look = toThreat.sqrMagnitude > 0.001f ? toThreat.normalized : fwd;
                    // Walls within 1.3 m around the spot count as cover
                    int walls = 0;
                    for (int j = 0; j < 8; j++)
                    {
                        Vector3 dj = Quaternion.AngleAxis(j * 45f, Vector3.up) * Vector3.forward;
                        if (Physics.Raycast(stand, dj, 1.3f, m_mask)) walls++;
                    }
                    // Blocked at 0.6 m but clear at 1.4 m, so he can shoot over it.
                    bool parapet = Physics.Raycast(stand, look, 1.6f, m_mask) && !Physics.Raycast(eye, look, 1.6f, m_mask);
                    bool highWall = Physics.Raycast(eye, look, 1.6f, m_mask);
                    // For example edge 2 m, two walls, ring 4 m: 2*1.2 + 1.8 - 0.48 = 3.72.
                    float score = Mathf.Min(edge, 2.7f) * 1.2f + Mathf.Min(walls, 3) * 0.9f - r * 0.12f;
                    if (a.ranged)
                    {
                        if (Physics.Linecast(eye, threat + Vector3.up * 0.8f, m_mask)) score -= 6f; // can't even see him
                        if (parapet) score += 3f;                                                   // low wall toward him, eye clear over it
                        if (a.target != null && Flat(s, a.target.pos) > a.attackRange * 0.95f) score -= 3f; // over the range he was already shooting at
                    }
                    else
                    {
                        if (highWall) score += 1.5f; // cover: can't be shot from the threat
                        else if (parapet) score += 1f;
                    }
                    // Prefer a spot away from his own squadmates already up there
                    foreach (Agent o in m_team[a.team])
                    {
                        if (o != a && !o.downed && Flat(o.pos, s) < 2.5f && Mathf.Abs(o.pos.y - s.y) < 2f) score -= 1f;
                    }
                    if (score > best) { best = score; spot = s; }
                }
            }
            // False only when no candidate passed every filter.
            return best > float.MinValue;
        }
        /// <summary>Ranged men (and holding infantry) on a platform claim a high spot on it and
        /// keep it for 10-16 s. No perch for riders, medics, possessed units, order-followers
        /// or anyone with an enemy close.</summary>
        private bool PerchDecide(Agent a, TeamState tm, float now)
        {
            // Clearing hasPerch too keeps a stale claim from blocking squad-mates' perch searches.
            if (!C.HighPerch.Value || m_mask == 0 || a.isRider || a.isMedic || (a.api != null && a.api.IsPossessed) || a.pOrder != PlayerOrder.None)
            {
                a.hasPerch = false; return false;
            }
            if (a.meleeAttackersClose > 0 || a.nearestEnemyDist < (a.ranged ? 5f : 9f))
            {
                a.hasPerch = false; return false;
            }
            if (!OnPlatform(a, now, out float my)) { a.hasPerch = false; return false; }
            bool held = tm.Holding(now) || (C.Formation.Value && tm.anchorInit && tm.phase == OrgPhase.Hold);
            // Ranged qualify while held, keeping a roof, or within 1.15x attack range of the
            // target; everyone else only while held.
            if (!(a.ranged ? (held || a.roofKeep || (a.target != null && Flat(a.pos, a.target.pos) <= a.attackRange * 1.15f)) : held))
            {
                a.hasPerch = false; return false;
            }
            Vector3 threat = ThreatPoint(a);
            if (a.hasPerch)
            {
                // Re-chosen once the claim runs out, or once he stands on another floor than the spot's
                if (now >= a.perchRecheck || Mathf.Abs(a.perchSpot.y - my) > 1.5f) a.hasPerch = false;
            }
            if (!a.hasPerch)
            {
                // m_perchBudget caps searches across all agents; a failed search still uses it and
                // waits 3 s before retrying.
                if (now < a.perchNext || m_perchBudget <= 0) return false;
                m_perchBudget--;
                a.perchNext = now + 3f;
                if (!FindPerch(a, my, threat, out Vector3 fp)) return false;
                a.perchSpot = fp;
                a.hasPerch = true;
                a.perchSaid = false;
                // A random 10-16 s claim keeps perches from all being re-chosen at once.
                a.perchRecheck = now + UnityEngine.Random.Range(10f, 16f);
                if (C.Comms.Value && now >= a.nextShout && a.alliesNear >= 3 && UnityEngine.Random.value < 0.3f)
                {
                    Say(a, Pick(s_perchCall));
                    a.nextShout = now + 6f;
                }
            }
            if (Flat(a.pos, a.perchSpot) > 0.8f) { GoTo(a, a.perchSpot, "perch-go"); return true; }
            // Arrived: stand still and face the threat
            Vector3 to = threat - a.pos; to.y = 0f;
            // Standing on the perch: forceStop holds him there.
            a.forceStop = true;
            SetSteer(a, to.sqrMagnitude > 0.001f ? to.normalized : a.fwd, 1f, "perch");
            a.absSpeed = 0f;
            if (!a.perchSaid)
            {
                a.perchSaid = true;
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.15f)
                {
                    Say(a, Pick(s_perchAck));
                    a.nextShout = now + 5f;
                }
            }
            return true;
        }

        /// <summary>A shot was logged within hearing distance of him in the last window seconds.</summary>
        private bool HearsShooting(Agent a, float now, float window)
        {
            // Shot log is a ring buffer; until it wraps only the first m_shotN entries are filled.
            int n = Mathf.Min(m_shotN, m_shotAt.Length);
            for (int i = 0; i < n; i++)
                if (now - m_shotAt[i] <= window && Flat(m_shotPos[i], a.pos) < HearShot) return true;
            return false;
        }
        private float IntelAge { get { return C.IntelMemory.Value; } }
        private Sighting Entry(int team, Agent e)
        {
            Dictionary<Agent, Sighting> m = m_intel[team];
            if (!m.TryGetValue(e, out Sighting s)) { s = new Sighting(); m[e] = s; }
            return s;
        }
        private void Spot(Agent by, Agent e, float now)
        {
            Sighting s = Entry(by.team, e);
            Vector3 f = e.fwd;
            // Only the flat facing is stored; a zero result means the facing is unknown.
            f.y = 0f;
            s.pos = e.pos;
            s.look = f;
            s.at = now;
            s.by = by;
        }
        /// <summary>Refreshes each team's intel: targets seen, nearest enemies in line of sight,
        /// and shots heard; stale entries are dropped every 3 s.</summary>
        private void IntelTick(float now)
        {
            // Every soldier's sighting of his current target
            foreach (Agent a in m_agents)
            {
                if (!a.active || a.downed || a.data == null) continue;
                Agent e = a.target;
                if (e != null && e.team != a.team && !e.downed && a.data.CanSeeTarget) Spot(a, e, now);
            }
            // Line of sight to the nearest enemy within 90 m, at most 16 checks per tick,
            // rotating through the agents
            int n = m_agents.Count, budget = 16;
            // At most 16 line-of-sight checks per tick, starting at a rotating index.
            for (int i = 0; i < n && budget > 0; i++)
            {
                Agent a = m_agents[(m_intelRR + i) % n];
                if (!a.active || a.downed || m_mask == 0) continue;
                Agent e = a.nearestEnemy;
                if (e == null || e.downed || a.nearestEnemyDist > 90f) continue;
                budget--;
                if (Physics.Linecast(a.pos + Vector3.up * 1.5f, e.pos + Vector3.up * 1.2f, m_mask)) continue;
                Spot(a, e, now);
            }
            // The start moves by a fixed 16 each tick, however many agents were skipped.
            if (n > 0) m_intelRR = (m_intelRR + 16) % n;
            // Every new projectile is logged once as a shot; the nearest ranged man of its
            // side within 4 m is heard by the other side
            foreach (MoveTransform m in Patches.Projectiles)
            {
                // HashSet.Add is false for projectiles already logged, so each is counted once.
                if (m == null || !m_shotHeard.Add(m)) continue;
                Vector3 p = m.transform.position;
                // Writes wrap around, overwriting the oldest shot.
                m_shotPos[m_shotN % m_shotPos.Length] = p;
                m_shotAt[m_shotN % m_shotAt.Length] = now;
                m_shotN++;
                TeamHolder th = m.GetComponent<TeamHolder>();
                if (th == null) continue;
                int sides = (int)th.team;
                // Only teams 0 and 1 have agent lists.
                if (sides < 0 || sides > 1) continue;
                Agent sh = null;
                float bd = 4f;
                foreach (Agent g in m_team[sides])
                {
                    if (!g.ranged || g.downed) continue;
                    float dd = Flat(g.pos, p);
                    if (dd < bd) { bd = dd; sh = g; }
                }
                if (sh == null) continue; // no shooter of that side near the projectile
                int other = 1 - sides;
                Sighting es = Entry(other, sh);
                es.heardPos = sh.pos;
                es.heardAt = now;
            }
            if (m_shotHeard.Count > 4000) m_shotHeard.Clear();
            if (now >= m_nextIntelClean)
            {
                m_nextIntelClean = now + 3f;
                for (int s = 0; s < 2; s++)
                {
                    // Removal waits until enumeration ends, since changing a Dictionary while
                    // enumerating it throws.
                    m_intelDead.Clear();
                    foreach (KeyValuePair<Agent, Sighting> kv in m_intel[s])
                        // Drop the fallen and anyone neither seen nor heard for 90 s
                        if (kv.Key == null || !kv.Key.active || kv.Key.downed || (now - kv.Value.at > 90f && now - kv.Value.heardAt > 90f)) m_intelDead.Add(kv.Key);
                    foreach (Agent k in m_intelDead) m_intel[s].Remove(k);
                }
            }
        }
        private bool Intel(Agent a, Agent e, float maxAge, out Sighting s)
        {
            s = null;
            if (e == null || e.downed) return false;
            float now = Time.time;
            // Within 6 m an enemy is always known; the result is the shared m_tmpSight, which the
            // next call overwrites, so callers must not keep it.
            if (Flat(e.pos, a.pos) < 6f) { s = m_tmpSight; s.pos = e.pos; s.look = Vector3.zero; s.at = now; s.by = a; return true; }
            Dictionary<Agent, Sighting> m = m_intel[a.team];
            if (!m.TryGetValue(e, out Sighting sig)) return false;
            // Own sighting, or one by a live teammate standing right next to him
            if (now - sig.at <= maxAge && sig.by != null)
            {
                if (sig.by == a) { s = sig; return true; }
                // Shared with Comms on only from a live teammate within 4 m, or 3 m when that
                // teammate has a scoutFor.
                if (C.Comms.Value && sig.by.active && !sig.by.downed && Flat(sig.by.pos, a.pos) < (sig.by.scoutFor != null ? 3f : 4f)) { s = sig; return true; }
            }
            // Gunfire heard within hearing distance
            if (now - sig.heardAt <= maxAge && Flat(sig.heardPos, a.pos) < 45f)
            {
                // Heard gunfire gives a position but no facing, so look stays zero.
                s = m_tmpSight; s.pos = sig.heardPos; s.look = Vector3.zero; s.at = sig.heardAt; s.by = null;
                return true;
            }
            return false;
        }

        /// <summary>Intel no older than 0.7 s that carries the enemy's facing.</summary>
        private bool IntelLive(Agent a, Agent e, out Sighting s)
        {
            if (!Intel(a, e, 0.7f, out s)) return false;
            // A zero look (close-range or heard intel) carries no facing and is rejected.
            if (s.look.sqrMagnitude < 0.001f) { s = null; return false; }
            return true;
        }
    }
}
