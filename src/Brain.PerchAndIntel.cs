/*
 * Runs the per-soldier and per-team battle logic on a partial Brain component: weapon range
 * scaling, high-ground perch choice, the shared enemy-intel cache and squad manoeuvres. IntelTick
 * fills each side's m_intel map from direct sight and from queued shot events. Intel and IntelLive
 * read that map back for one soldier, filtered by age, distance to the reporter and places already
 * checked. StaleIntelCheck marks records a soldier reached and found empty, and shares the result
 * with allies in earshot. PerchDecide uses OnPlatform, FindPerch and EdgeDist to walk a soldier to
 * a flat spot on his current level facing the threat, while ManeuverUpdate moves a team through
 * None, Move and Strike, assigning sqGroup 1 (feint) and 2 (strike).
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Scales a unit's attack and preferred distance, and the maxRange of ranged weapons in
        /// either hand, by 1 + bonus. It works from base values recorded the first time each unit
        /// or weapon is seen, so repeated calls never compound. For example, a bonus of 0.2 on a
        /// base attack distance of 10 gives 12, and a later bonus of 0 restores 10.
        /// </summary>
        private void ApplyRangeBonus(Agent a, float bonus)
        {
            // Skips the work when there is no bonus and none is applied; a zero bonus on a boosted
            // agent still runs so its values return to base.
            if (bonus <= 0f && !a.rangeBoosted) return;
            Unit u = a.unit;
            Vector2 b;
            if (!m_baseUnitRange.TryGetValue(u, out b))
            {
                b = new Vector2(u.m_AttackDistance, u.m_PreferedDistance);
                m_baseUnitRange[u] = b;
            }
            float k = 1f + bonus;
            u.m_AttackDistance = b.x * k;
            u.m_PreferedDistance = b.y * k;
            WeaponHandler wh = a.data.weaponHandler;
            if (wh != null)
            {
                ScaleWeapon(wh.rightWeapon, k);
                ScaleWeapon(wh.leftWeapon, k);
            }
            a.rangeBoosted = bonus > 0f;
            // Both base maps are kept bounded by emptying them once they pass 3000 entries.
            if (m_baseUnitRange.Count > 3000) m_baseUnitRange.Clear();
            if (m_baseWeaponRange.Count > 3000) m_baseWeaponRange.Clear();
        }
        /// <summary>
        /// Only RangeWeapon instances are scaled, and a recorded base range of zero or less is left
        /// untouched.
        /// </summary>
        private void ScaleWeapon(Weapon w, float k)
        {
            if (w == null || !(w is RangeWeapon)) return;
            float b;
            if (!m_baseWeaponRange.TryGetValue(w, out b))
            {
                b = w.maxRange;
                m_baseWeaponRange[w] = b;
            }
            if (b > 0f) w.maxRange = b * k;
        }
        /// <summary>
        /// Decides whether an enemy standing higher can be spotted. Up to 2.5 m above, he always
        /// is; beyond that the chance blends from 1 toward HighSpotChance over the next 5 m and is
        /// multiplied by 0.6 past 15 m. Example: an enemy 5 m higher gives t = 0.5, so with
        /// HighSpotChance 0.2 the chance is 0.6, or 0.36 at 20 m.
        /// </summary>
        private bool SpotsUp(Agent a, Agent e, float dist)
        {
            if (!C.HardToSpotAbove.Value) return true;
            float dh = e.pos.y - a.pos.y;
            if (dh <= 2.5f) return true;
            float ch = Mathf.Lerp(1f, C.HighSpotChance.Value, Mathf.Clamp01((dh - 2.5f) / 5f));
            if (dist > 15f) ch *= 0.6f;
            return UnityEngine.Random.value < ch;
        }
        /// <summary>
        /// Reports whether the agent stands on raised ground. It samples ground 4 m and 8 m out in
        /// eight directions 45° apart. A direction counts as open when either sample lies more than
        /// EdgeDrop lower or finds no ground, which is treated as a 99 m drop. Two or more open
        /// directions mark a platform. The verdict is cached in onPlat and recomputed only every
        /// 2–3 s, while my is refreshed on each call; with no ground under the agent it returns
        /// false.
        /// </summary>
        private bool OnPlatform(Agent a, float now, out float my)
        {
            bool got;
            my = GroundY(a.pos, 0.3f, 4f, out got);
            if (!got) return false;
            if (now >= a.platCheck)
            {
                a.platCheck = now + 2f + UnityEngine.Random.value;
                int open = 0;
                float drop = C.EdgeDrop.Value;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 d = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                    float g1; bool ok1;
                    g1 = GroundY(a.pos + d * 4f, 1.2f, 12f, out ok1);
                    float g2; bool ok2;
                    g2 = GroundY(a.pos + d * 8f, 1.2f, 12f, out ok2);
                    float drop1 = ok1 ? (my - g1) : 99f;
                    float drop2 = ok2 ? (my - g2) : 99f;
                    if (drop1 > drop || drop2 > drop) open++;
                }
                a.onPlat = open >= 2;
            }
            return a.onPlat;
        }
        /// <summary>
        /// Returns the distance from g to the nearest edge, capped at 3. For each of eight
        /// directions it walks the s_edgeProbe distances in order and stops at the first with no
        /// ground or a drop over EdgeDrop. Because res shrinks as edges are found, later directions
        /// only probe nearer than the best so far.
        /// </summary>
        private float EdgeDist(Vector3 g)
        {
            float res = 3f;
            float drop = C.EdgeDrop.Value;
            for (int i = 0; i < 8; i++)
            {
                Vector3 d = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                float[] steps = s_edgeProbe;
                for (int s = 0; s < steps.Length; s++)
                {
                    float dist = steps[s];
                    if (dist >= res) break;
                    float gy; bool got;
                    gy = GroundY(g + d * dist, 1.2f, 10f, out got);
                    if (!got || g.y - gy > drop) { res = dist; break; }
                }
            }
            return res;
        }
        /// <summary>
        /// A spot counts as taken when a standing teammate has a perch within 2.8 m of it, or, with
        /// no perch, stands within 1.6 m flat and 2 m in height of it. Downed allies and the agent
        /// himself are ignored.
        /// </summary>
        private bool PerchTaken(Agent a, Vector3 g)
        {
            List<Agent> lst = m_team[a.team];
            for (int i = 0; i < lst.Count; i++)
            {
                Agent o = lst[i];
                if (o == a || o.downed) continue;
                if (o.hasPerch && Flat(o.perchSpot, g) < 2.8f) return true;
                if (!o.hasPerch && Flat(o.pos, g) < 1.6f && Mathf.Abs(o.pos.y - g.y) < 2f) return true;
            }
            return false;
        }
        // Ищет ровную площадку на той же высоте, удобную именно для этого бойца (стрелку -
        // обзор на угрозу, ближнику - укрытие), не у самого края и обращённую к угрозе.
        private bool FindPerch(Agent a, float my, Vector3 threat, out Vector3 spot)
        {
            spot = Vector3.zero;
            float best = float.MinValue;
            Vector3 fwd0 = threat - a.pos; fwd0.y = 0f;
            // The search rings are turned toward the threat; if the threat is right on top of the
            // agent, his own facing is used instead.
            Vector3 dir = fwd0.sqrMagnitude > 1e-3f ? fwd0.normalized : a.fwd;
            foreach (float r in s_perchRings)
            {
                // A ring of radius 0 is the agent's own spot and is tried once; every other ring
                // gets 12 candidates 30° apart.
                int n = r == 0f ? 1 : 12;
                for (int i = 0; i < n; i++)
                {
                    Vector3 d = Quaternion.AngleAxis(i * 30f, Vector3.up) * dir;
                    Vector3 c = a.pos + d * r;
                    Vector3 gv;
                    if (!Ground(c, out gv)) continue;
                    // Candidates must lie within 1.2 m of the agent's current ground height, so
                    // the perch stays on the same level.
                    if (Mathf.Abs(gv.y - my) > 1.2f) continue;
                    Vector3 pt = Snap(gv);
                    if (Mathf.Abs(pt.y - gv.y) > 0.8f || Flat(pt, gv) > 1f) continue;  // ровная площадка
                    if (PerchTaken(a, pt)) continue;
                    float edge = EdgeDist(pt);
                    if (edge < 0.9f) continue;
                    // highProbe and lowProbe are a high and a low probe point above the spot. parapet
                    // means the low ray toward the threat hits something within 1.6 m but the high ray
                    // does not, like a parapet; behindCover means the high ray is blocked too.
                    Vector3 highProbe = pt + Vector3.up * 1.4f, lowProbe = pt + Vector3.up * 0.6f;
                    Vector3 toT = threat - pt; toT.y = 0f;
                    Vector3 toward = toT.sqrMagnitude > 1e-3f ? toT.normalized : dir;
                    int cover = 0;
                    for (int j = 0; j < 8; j++)
                        if (Physics.Raycast(lowProbe, Quaternion.AngleAxis(j * 45f, Vector3.up) * Vector3.forward, 1.3f, m_mask)) cover++;
                    bool parapet = Physics.Raycast(lowProbe, toward, 1.6f, m_mask) && !Physics.Raycast(highProbe, toward, 1.6f, m_mask);
                    bool behindCover = Physics.Raycast(highProbe, toward, 1.6f, m_mask);
                    // The base score rewards edge distance up to 2.7 m and up to three blocked
                    // directions out of the eight short rays, and slightly prefers nearer rings. A
                    // spot on a 4 m ring with edge 3 (capped to 2.7) and cover 2 scores 3.24 + 1.8
                    // - 0.48 = 4.56.
                    float sc = Mathf.Min(edge, 2.7f) * 1.2f + Mathf.Min(cover, 3) * 0.9f - r * 0.12f;
                    if (a.ranged)
                    {
                        // Ranged soldiers lose 6 if the line to the threat is blocked, gain 3 for
                        // a parapet, and lose 3 if the spot lies beyond 95% of their attack range
                        // from their target.
                        if (Physics.Linecast(highProbe, threat + Vector3.up * 0.8f, m_mask)) sc -= 6f;
                        if (parapet) sc += 3f;
                        if (a.target != null && Flat(pt, a.target.pos) > a.attackRange * 0.95f) sc -= 3f;
                    }
                    else
                    {
                        if (behindCover) sc += 1.5f;
                        else if (parapet) sc += 1f;
                    }
                    // штраф за каждого союзника, стоящего рядом с местом
                    List<Agent> lst = m_team[a.team];
                    for (int k = 0; k < lst.Count; k++)
                    {
                        Agent o = lst[k];
                        if (o == a || o.downed) continue;
                        if (Flat(o.pos, pt) < 2.5f && Mathf.Abs(o.pos.y - pt.y) < 2f) sc -= 1f;
                    }
                    if (sc > best) { best = sc; spot = pt; }
                }
            }
            // This is false only when every candidate was rejected, because any scored spot beats
            // float.MinValue.
            return best > float.MinValue;
        }
        // занять высотку: дойти до площадки и стоять лицом к угрозе;
        // всадники, медики, управляемые игроком и бойцы с приказом игрока высотку не занимают
        private bool PerchDecide(Agent a, TeamState tm, float now)
        {
            // Every early exit clears hasPerch, so a stale spot is not resumed later.
            if (!C.HighPerch.Value || m_mask == 0 || a.isRider || a.isMedic || (a.api != null && a.api.IsPossessed)
                || a.pOrder != PlayerOrder.None)
            { a.hasPerch = false; return false; }
            // Melee attackers close by, or an enemy within 5 m (ranged) or 9 m (melee), cancels
            // the perch.
            if (a.meleeAttackersClose > 0 || a.nearestEnemyDist < (a.ranged ? 5f : 9f))
            { a.hasPerch = false; return false; }
            float my;
            if (!OnPlatform(a, now, out my)) { a.hasPerch = false; return false; }
            bool hold = tm.Holding(now) || (C.Formation.Value && tm.anchorInit && tm.phase == OrgPhase.Hold);
            // Ranged soldiers want a perch while the team holds, while roofKeep is set, or when
            // their target is within 115% of attack range; melee soldiers want one only while
            // holding.
            bool need = a.ranged
                ? hold || a.roofKeep || (a.target != null && Flat(a.pos, a.target.pos) <= a.attackRange * 1.15f)
                : hold;
            if (!need) { a.hasPerch = false; return false; }
            Vector3 th = ThreatPoint(a);
            if (a.hasPerch)
            {
                // A held perch is dropped at its recheck time, or when the agent's level has moved
                // more than 1.5 m from it, which forces a new search.
                if (now >= a.perchRecheck || Mathf.Abs(a.perchSpot.y - my) > 1.5f) a.hasPerch = false;
            }
            if (!a.hasPerch)
            {
                // New searches are rate-limited per agent to one every 3 s and by the shared
                // m_perchBudget, which each search spends even when it finds nothing.
                if (now < a.perchNext || m_perchBudget <= 0) return false;
                m_perchBudget--;
                a.perchNext = now + 3f;
                Vector3 s;
                if (!FindPerch(a, my, th, out s)) return false;
                a.perchSpot = s;
                a.hasPerch = true;
                a.perchSaid = false;
                // A found spot is kept for 10–16 s before it is searched again.
                a.perchRecheck = now + UnityEngine.Random.Range(10f, 16f);
                if (C.Comms.Value && now >= a.nextShout && a.alliesNear >= 3 && UnityEngine.Random.value < 0.3f)
                {
                    Say(a, Pick(s_perchCall));
                    a.nextShout = now + 6f;
                }
            }
            // Until the agent is within 0.8 m flat of the spot he walks there; the method returns
            // true both while walking and while standing.
            if (Flat(a.pos, a.perchSpot) > 0.8f) { GoTo(a, a.perchSpot, "perch-go"); return true; }
            // на месте: лицом к угрозе
            Vector3 toT = th - a.pos; toT.y = 0f;
            // Once in place, forceStop and a zero absSpeed hold position while the steering only
            // turns the agent toward the threat.
            a.forceStop = true;
            SetSteer(a, toT.sqrMagnitude > 1e-3f ? toT.normalized : a.fwd, 1f, "perch");
            a.absSpeed = 0f;
            // perchSaid allows the acknowledgement only one chance per newly chosen spot.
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
        /// <summary>
        /// True if any position in the m_shotPos/m_shotAt ring recorded within the last window
        /// seconds lies within 45 m flat. Before the ring fills, only the first m_shotN entries are
        /// scanned.
        /// </summary>
        private bool HearsShooting(Agent a, float now, float window)
        {
            int n = Mathf.Min(m_shotN, m_shotAt.Length);
            for (int i = 0; i < n; i++)
            {
                if (now - m_shotAt[i] > window) continue;
                if (Flat(m_shotPos[i], a.pos) < HearShot) return true;
            }
            return false;
        }

        /// <summary>
        /// Gives the maximum age of usable intel, in the same seconds as Time.time, read from
        /// config on each access.
        /// </summary>
        private float IntelAge
        {
            get { return C.IntelMemory.Value; }
        }

        /// <summary>
        /// Uses the head transform when there is one, and falls back to 0.7 m above the agent's
        /// position if data or head is missing or the access throws.
        /// </summary>
        private static Vector3 EyePos(Agent a)
        {
            try
            {
                if (a.data != null && a.data.head != null) return a.data.head.position;
            }
            catch { }
            return a.pos + Vector3.up * 0.7f;
        }

        /// <summary>
        /// Checks line of sight from the eye to the enemy's head and, if that is blocked, to his
        /// torso or 0.35 m above his position. With no mask set, everything counts as visible.
        /// </summary>
        private bool SeesBody(Agent a, Agent e)
        {
            if (m_mask == 0) return true;
            Vector3 eye = EyePos(a);
            if (!Physics.Linecast(eye, EyePos(e), m_mask)) return true;
            Vector3 body = e.pos + Vector3.up * 0.35f;
            try
            {
                if (e.data != null && e.data.torso != null) body = e.data.torso.position;
            }
            catch { }
            return !Physics.Linecast(eye, body, m_mask);
        }

        /// <summary>
        /// A spot counts as checked only if a check within 7 m of it was made at or after the time
        /// the intel was recorded, so newer intel about the same place becomes usable again.
        /// </summary>
        private static bool CheckedSpot(Agent a, Vector3 p, float infoAt)
        {
            for (int i = 0; i < a.chkPos.Count; i++)
                if (a.chkAt[i] >= infoAt && Flat(a.chkPos[i], p) < 7f) return true;
            return false;
        }


        // ===================================================================
        //  ОСМОТР проверенных мест.
        // ===================================================================
        private static void MarkChecked(Agent a, Vector3 p, float now)
        {
            // Keeps at most eight checks per agent by dropping the oldest. chkPos and chkAt are
            // parallel lists and must stay the same length.
            if (a.chkPos.Count >= 8) { a.chkPos.RemoveAt(0); a.chkAt.RemoveAt(0); }
            a.chkPos.Add(p); a.chkAt.Add(now);
            // проверили место свежего контакта - контакт сбрасываем
            if (now - a.ctAt < HearShot && Flat(a.ctPos, p) < 10f)
            {
                a.ctAt = -999f; a.roamContact = 0; a.ctRelayAt = 0f;
            }
        }

        // рутина по бойцу, не по команде
        private void StaleIntelCheck(Agent a, float now)
        {
            // Runs at most every 0.3 s per agent, and never for downed or player-possessed
            // soldiers.
            if (now < a.chkNext || a.downed || a.data == null || (a.api != null && a.api.IsPossessed)) return;
            a.chkNext = now + 0.3f;
            List<Agent> ens = m_team[1 - a.team];
            for (int i = 0; i < ens.Count; i++)
            {
                Agent e = ens[i];
                if (e.downed) continue;
                Sighting s;
                if (!Intel(a, e, IntelAge, out s)) continue;
                // A soldier's own sightings younger than 1 s are skipped, so he does not mark a
                // place empty right after seeing the enemy there.
                if (s.by == a && now - s.at < 1f) continue;
                Vector3 p = s.pos;
                // Only intel within 5 m flat and 3 m in height counts as reached. It is declared
                // empty when the enemy is really 6 m or more away and out of sight.
                if (Flat(p, a.pos) > 5f || Mathf.Abs(p.y - a.pos.y) > 3f) continue;
                if (Flat(e.pos, a.pos) < 6f || SeesBody(a, e)) continue;
                MarkChecked(a, p, now);
                if (C.Comms.Value)
                {
                    // With comms on, allies within HearRadius also mark the spot as checked, so
                    // they stop chasing it too.
                    float sr = C.HearRadius.Value;
                    List<Agent> fr = m_team[a.team];
                    for (int j = 0; j < fr.Count; j++)
                    {
                        Agent o = fr[j];
                        if (o != a && !o.downed && Flat(o.pos, a.pos) <= sr)
                            MarkChecked(o, p, now);
                    }
                    if (now >= a.nextShout)
                    {
                        Say(a, Pick(s_spotEmpty));
                        a.nextShout = now + 4f;
                    }
                }
            }
        }

        private const float HighSpotCap = 22.5f;         // дальность, на которой слышны выстрелы сверху

        // запись в общий кеш своей стороны: где видели врага, куда он смотрел, когда и кто видел
        private void Spot(Agent by, Agent e, float now)
        {
            Sighting s = Entry(by.team, e);
            // The facing is flattened; a nonzero look is what IntelLive later uses to tell a
            // sighting apart from a heard shot.
            Vector3 fw = e.fwd; fw.y = 0f;
            s.pos = e.pos; s.look = fw; s.at = now; s.by = by;
            SeenContact(by, e.pos, now);   // увидел сам - отметка контакта
        }

        /// <summary>
        /// Returns the side's record for an enemy, creating an empty one on first use so callers
        /// can fill its fields in place.
        /// </summary>
        private Sighting Entry(int team, Agent e)
        {
            Dictionary<Agent, Sighting> d = m_intel[team];
            Sighting s;
            if (!d.TryGetValue(e, out s)) { s = new Sighting(); d[e] = s; }
            return s;
        }

        private void IntelTick(float now)
        {
            List<Agent> all = m_agents;
            // 1) свои цели: видна ли та, в кого целимся
            for (int i = 0; i < all.Count; i++)
            {
                Agent a = all[i];
                if (!a.active || a.downed || a.data == null) continue;
                Agent t = a.target;
                // Each soldier's own target is reported every tick when the game says he can see
                // it and the ray check agrees.
                if (t != null && t.team != a.team && !t.downed && a.data.CanSeeTarget && SeesBody(a, t))
                    Spot(a, t, now);
            }
            // 2) ближайший враг - по кругу, не больше 16 бойцов за тик
            int n = all.Count;
            {
                // The rotation starts at m_intelRR and checks at most 16 agents within 90 m of
                // their nearest enemy; skipped agents spend no budget. The cursor moves 16 each
                // tick, so with 40 agents it starts at 0, 16, 32 and then 8.
                int budget = 16;
                for (int j = 0; j < n && budget > 0; j++)
                {
                    Agent a = all[(m_intelRR + j) % n];
                    if (!a.active || a.downed || m_mask == 0) continue;
                    Agent e = a.nearestEnemy;
                    if (e == null || e.downed || a.nearestEnemyDist > 90f) continue;
                    budget--;
                    if (SeesBody(a, e) && SpotsUp(a, e, a.nearestEnemyDist)) Spot(a, e, now);
                }
            }
            if (n > 0) m_intelRR = (m_intelRR + 16) % n;
            // 3) НАПРЯЖЁННЫЕ - поверх ротации, до восьми за тик: тот, кто только
            //    что услышал выстрелы, обязан решить сейчас, а не через круг
            {
                int budget = 8;
                for (int j = 0; j < n && budget > 0; j++)
                {
                    Agent a = all[j];
                    if (!Tense(a, now) || !a.active || a.downed || m_mask == 0) continue;
                    Agent e = a.nearestEnemy;
                    if (e == null || e.downed || a.nearestEnemyDist > 90f) continue;
                    budget--;
                    if (SeesBody(a, e) && SpotsUp(a, e, a.nearestEnemyDist)) Spot(a, e, now);
                }
            }
            // 4) выстрелы: место стрелявшего - в кеш противной стороны
            List<Patches.ShotEvent> q = Patches.Shots;
            for (int i = 0; i < q.Count; i++)
            {
                Patches.ShotEvent ev = q[i];
                // Shot events older than 2 s are dropped. The rest go into the fixed-size ring
                // that HearsShooting reads, with m_shotN counting every write.
                if (now - ev.at > 2f) continue;
                Vector3 sp = ev.pos;
                m_shotPos[m_shotN % m_shotPos.Length] = sp;
                m_shotAt[m_shotN % m_shotAt.Length]   = ev.at;
                m_shotN++;
                Agent sh = ShooterAt(ev);
                if (sh != null)
                {
                    // The shooter's position goes into the opposing side's record as heard intel,
                    // kept apart from the seen fields.
                    Sighting s = Entry(1 - sh.team, sh);
                    s.heardPos = sh.pos; s.heardAt = now;
                    HeardContact(sh, now);
                    // Errors from the alarm handling are swallowed, so one bad event does not stop
                    // the loop.
                    try { NoteShotForAlarm(sh, sp, ev.dir, ev.at, now); } catch { }
                }
            }
            // The shared queue is emptied every tick, so each event is handled once.
            q.Clear();
            // 5) редкая чистка дохлых
            if (now >= m_nextIntelClean)
            {
                // Every 3 s it removes entries for missing, inactive or downed enemies, or for
                // those with no sighting and no shot in 90 s. Keys are collected first because a
                // Dictionary cannot change while it is being enumerated.
                m_nextIntelClean = now + 3f;
                for (int t = 0; t < 2; t++)
                {
                    m_intelDead.Clear();
                    foreach (KeyValuePair<Agent, Sighting> kv in m_intel[t])
                    {
                        if (kv.Key == null || !kv.Key.active || kv.Key.downed) m_intelDead.Add(kv.Key);
                        else if (now - kv.Value.at > 90f && now - kv.Value.heardAt > 90f) m_intelDead.Add(kv.Key);
                    }
                    for (int i = 0; i < m_intelDead.Count; i++) m_intel[t].Remove(m_intelDead[i]);
                }
            }
        }

        /// <summary>
        /// Finds usable intel on e for a. Within 6 m it builds an exact record. Otherwise it uses
        /// the side's fresh, unchecked sighting: always the agent's own, and another soldier's only
        /// with comms on and the spotter alive and close. Failing that, it uses a fresh, unchecked
        /// heard shot within earshot. Close and heard results are written into the shared
        /// m_tmpSight, so a later call may overwrite them.
        /// </summary>
        private bool Intel(Agent a, Agent e, float maxAge, out Sighting s)
        {
            s = null;
            if (e == null || e.downed) return false;
            float now = Time.time;
            if (Flat(e.pos, a.pos) < 6f)
            {
                // вплотную: цель на виду по определению - точная нулевая запись, без кеша
                s = m_tmpSight;
                s.pos = e.pos; s.look = Vector3.zero; s.at = now; s.by = a;
                return true;
            }
            Sighting rec;
            if (!m_intel[a.team].TryGetValue(e, out rec)) return false;
            // свежая непроверенная запись: своя берётся всегда, чужая - только если
            // видевший жив и стоит рядом (при включённой связи)
            if (now - rec.at <= maxAge && rec.by != null && !CheckedSpot(a, rec.pos, rec.at))
            {
                if (rec.by == a) { s = rec; return true; }
                // The spotter must stand within 3 m when his scoutFor is set, and within 4 m
                // otherwise.
                if (C.Comms.Value && rec.by.active && !rec.by.downed
                    && Flat(rec.by.pos, a.pos) < (rec.by.scoutFor != null ? 3f : 4f)) { s = rec; return true; }
            }
            // выстрелы сверху (выше 2.5 м) слышно только до 22.5 м
            float heardCap = C.HardToSpotAbove.Value && rec.heardPos.y - a.pos.y > 2.5f
                ? HighSpotCap : HearShot;
            if (now - rec.heardAt <= maxAge && Flat(rec.heardPos, a.pos) < heardCap
                && !CheckedSpot(a, rec.heardPos, rec.heardAt))
            {
                // Heard results carry a zero look and a null by.
                s = m_tmpSight;
                s.pos = rec.heardPos; s.look = Vector3.zero; s.at = rec.heardAt; s.by = null;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Like Intel, but only accepts records up to 0.7 s old that carry a real facing;
        /// close-range and heard results both have a zero look and are rejected.
        /// </summary>
        private bool IntelLive(Agent a, Agent e, out Sighting s)
        {
            if (!Intel(a, e, 0.7f, out s)) return false;
            if (s.look.sqrMagnitude < 0.001f) { s = null; return false; }   // след выстрела - места нет
            return true;
        }

        /// <summary>
        /// Drives a team's manoeuvre. With none running, it checks every 3 s whether to start one
        /// and assigns the groups. In Move it waits for the groups to reach their stages and
        /// decides when to strike. Strike ends after 10 s. Turning manoeuvres off, having fewer
        /// than 3 on the team, or having no enemies ends any manoeuvre that is running.
        /// </summary>
        private void ManeuverUpdate(int t, TeamState tm, TeamState en, float dFront, float now, float dt)
        {
            List<Agent> list = m_team[t];
            if (!C.Maneuvers.Value || tm.count < 3 || en.count == 0)
            {
                if (tm.man != ManPhase.None) EndManeuver(t, tm, now, 5f);
                return;
            }
            // центр и разброс врага - по текущим положениям
            Vector3 ec = Vector3.zero;
            int n = 0;
            // The enemy centre is the mean of all enemy positions, and the spread is the farthest
            // distance from it, clamped to 3–20 m.
            foreach (Agent e in m_team[1 - t]) { ec += e.pos; n++; }
            ec /= Mathf.Max(1, n);
            float sp = 0f;
            foreach (Agent e in m_team[1 - t]) sp = Mathf.Max(sp, Flat(e.pos, ec));
            sp = Mathf.Clamp(sp, 3f, 20f);
            tm.manEnemy = ec; tm.manSpread = sp;

            if (tm.man == ManPhase.None)
            {
                if (now < tm.nextManCheck) return;
                tm.nextManCheck = now + 3f;
                // манёвр затеваем только при наступлении или удержании, не в круговой обороне
                if (tm.phase != OrgPhase.Advance && tm.phase != OrgPhase.Hold) return;
                if (tm.hedgehog) return;
                int alive = tm.count;
                // Starting needs at least 8 on the team, 2 enemies and a ratio of at least 0.8.
                if (alive < 8 || en.count < 2 || tm.ratio < 0.8f) return;
                // фронт не слишком близко и не слишком далеко, а улица достаточно широкая
                if (dFront < 16f || dFront > 90f) return;
                if (tm.streetWidth < 9f) return;

                List<Agent> cand = m_manCand;
                cand.Clear();
                for (int i = 0; i < list.Count; i++)
                {
                    Agent a = list[i];
                    // Candidates are free skirmishers and cavalry that are not medics, not
                    // rescuing anyone, not already grouped and not under a player order.
                    if (!a.active || a.downed || a.isMedic || a.rescueTarget != null) continue;
                    if (a.role != Role.Melee && a.role != Role.Cavalry) continue;
                    if (a.nearestEnemyDist <= 12f) continue;         // уже вперемешку - отвлекать некуда
                    if (a.sqGroup != 0 || a.pOrder != PlayerOrder.None) continue;
                    cand.Add(a);
                }
                if (cand.Count < 5) return;                           // слишком мало кандидатов

                Vector3 fwd = ec - tm.anchor; fwd.y = 0f;
                if (fwd.sqrMagnitude < 1f) return;
                fwd.Normalize();
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                tm.manFront = fwd;

                // сторона отвлечения - к стене, если она только с одной стороны, иначе наугад
                int fs = UnityEngine.Random.value < 0.5f ? 1 : -1;
                if (m_mask != 0)
                {
                    bool wallRight = Physics.Raycast(tm.anchor, right, sp + 10f, m_mask);
                    bool wallLeft = Physics.Raycast(tm.anchor, -right, sp + 10f, m_mask);
                    if (wallRight && !wallLeft) fs = 1; else if (wallLeft && !wallRight) fs = -1;
                }
                tm.feintSide = fs;
                // Candidates are sorted by their offset along right times fs, so the last ones
                // stand farthest toward the feint side and take the feint role.
                cand.Sort((x, y) => (Vector3.Dot(x.pos - tm.anchor, right) * fs)
                                    .CompareTo(Vector3.Dot(y.pos - tm.anchor, right) * fs));
                int m = cand.Count;
                // The feint gets 25% of the candidates, clamped to 2–5, and the strike 45%,
                // clamped to 3–12; the strike is trimmed to leave one candidate out where its
                // minimum of 3 allows. With 8 candidates that gives a feint of 2 and a strike of
                // 4. With 5 it gives 2 and 3, using all five.
                int feint = Mathf.Clamp(Mathf.RoundToInt(m * 0.25f), 2, 5);
                int strike = Mathf.Clamp(Mathf.RoundToInt(m * 0.45f), 3, 12);
                if (feint + strike > m - 1) strike = Mathf.Max(3, (m - 1) - feint);
                if (feint + strike > m) return;   // слишком мелко: отвлекать нечего
                // A pincer is used when the ratio is at least 1.5 and there are 7 or more
                // candidates. It forms two equal wings of 40% each, clamped to 3–10 and halved if
                // they exceed the candidates, so 10 candidates give 4 and 4.
                tm.pincer = tm.ratio >= 1.5f && m >= 7;
                if (tm.pincer)
                {
                    // КЛЕЩИ: две равные группы охватывают врага с обоих флангов
                    feint  = Mathf.Clamp(Mathf.RoundToInt(m * 0.4f), 3, 10);
                    strike = feint;
                    if (feint + strike > m) { feint = m / 2; strike = m - feint; }
                }
                Agent f0 = null, s0 = null;
                for (int i = 0; i < feint; i++)
                {
                    Agent a = cand[m - 1 - i];       // крайние - отвлекающая
                    a.sqGroup = 1;
                    // f0 is the boldest feint member and s0 the most disciplined strike member;
                    // they voice their group's calls.
                    if (f0 == null || a.courage > f0.courage) f0 = a;
                }
                int k = 0;
                // Strike places go to cavalry first, then to any candidates left; k is the strike
                // size actually assigned and is stored as strikeN.
                foreach (Agent a in cand) if (k < strike && a.sqGroup == 0 && a.role == Role.Cavalry) { a.sqGroup = 2; k++; }
                foreach (Agent a in cand) if (k < strike && a.sqGroup == 0) { a.sqGroup = 2; k++; }
                foreach (Agent a in list)
                    if (a.sqGroup == 2 && (s0 == null || a.discipline > s0.discipline)) s0 = a;

                tm.man = ManPhase.Move; tm.manSince = now;
                tm.feintEngagedAt = -1f; tm.strikeSpotted = false; tm.strikeNotice = 0f;
                tm.feintN = feint; tm.strikeN = k;
                tm.nextTaunt = now + 3f;
                tm.maneuver = false;
                string side = fs > 0 ? Loc.T("справа") : Loc.T("слева");
                string enSide = fs > 0 ? Loc.T("слева") : Loc.T("справа");
                tm.nextOrder = 0f;
                if (tm.pincer)
                {
                    // MainLeader(tm) is preferred as the speaker of the order, with f0 as the fallback.
                    Order(tm, MainLeader(tm) ?? f0, Pick(s_pincerOrder), now);
                    if (C.Comms.Value)
                    {
                        // The feint wing is named after fs: the localized "Left" is replaced with
                        // "Right" when fs is positive, and the strike wing gets the opposite side.
                        if (f0 != null) SayLater(f0, Loc.T("Левое крыло - пошли!").Replace(Loc.T("Левое"), fs > 0 ? Loc.T("Правое") : Loc.T("Левое")), 1.2f);
                        if (s0 != null) SayLater(s0, (fs > 0 ? Loc.T("Левое") : Loc.T("Правое")) + Loc.T(" крыло - за мной!"), 2f);
                    }
                }
                else
                {
                    Order(tm, MainLeader(tm) ?? f0, Loc.T("Отвлекающий - ") + side + Loc.T("! Ударная - в обход ") + enSide + Loc.T("! Остальные - в лоб!"), now);
                    if (C.Comms.Value)
                    {
                        if (f0 != null) SayLater(f0, Pick(s_feintGo), 1.2f);
                        if (s0 != null) SayLater(s0, Pick(s_strikeGo), 2f);
                    }
                }
                return;
            }

            // --- учёт живых по группам ---
            int fAlive = 0, sAlive = 0, fGo = 0, sGo = 0;
            Agent fR = null, sR = null;
            for (int i = 0; i < list.Count; i++)
            {
                Agent a = list[i]; if (a.downed) continue;
                if (a.sqGroup == 1) { fAlive++; fR = a;
                    if (tm.pincer)
                    {
                        // клещи: готов, кто дошёл до своей точки или уже в бою
                        if (Flat(a.pos, StageFor(tm, tm.feintSide)) < 5f || a.nearestEnemyDist < 6f) fGo++;
                    }
                    else if (a.nearestEnemyDist < 4f && tm.feintEngagedAt < 0f) tm.feintEngagedAt = now;
                }
                else if (a.sqGroup == 2) { sAlive++; sR = a;
                    // Strike members count as ready within 5 m of StrikeStage or 6 m of an enemy.
                    if (Flat(a.pos, StrikeStage(tm)) < 5f || a.nearestEnemyDist < 6f) sGo++; }
            }

            // --- MOVE ---
            if (tm.man == ManPhase.Move)
            {
                // Move is abandoned when fewer than two strike members remain or the team is in
                // Brawl.
                if (sAlive < 2 || tm.phase == OrgPhase.Brawl) { EndManeuver(t, tm, now, 20f); return; }
                if (C.Comms.Value && !tm.pincer && fR != null && now >= tm.nextTaunt
                    && fR.nearestEnemyDist < 25f)
                { Say(fR, Pick(s_feintTaunt)); tm.nextTaunt = now + 3.5f + UnityEngine.Random.value * 2f; }
                // The strike is ready when 60% of its living members are, rounded up, so 5 alive
                // need 3.
                bool strikeReady = sGo >= Mathf.CeilToInt(sAlive * 0.6f);
                if (!tm.strikeReadySaid && strikeReady)
                { tm.strikeReadySaid = true; if (C.Comms.Value && sR != null) Say(sR, Pick(s_strikeWait)); }
                // engaged needs the feint in contact for more than 2.5 s, charged needs a charge
                // lasting more than 2 s, and detected needs a spotting older than 0.8 s.
                bool engaged = tm.feintEngagedAt >= 0f && now - tm.feintEngagedAt > 2.5f;
                bool charged = tm.phase == OrgPhase.Charge && now - tm.phaseSince > 2f;
                StrikeDetect(t, tm, now, dt);   // заметил ли враг ударную группу
                bool detected = tm.strikeSpotted && now - tm.spottedAt > 0.8f;
                bool go;
                if (tm.pincer)
                {
                    // клещи: обе группы ждут друг друга, страховка по времени дольше
                    bool ready = strikeReady && (fAlive == 0 || fGo >= Mathf.CeilToInt(fAlive * 0.6f));
                    // A pincer fires when spotted, when both wings are ready after 4 s, on a
                    // charge with the strike ready, or after 28 s in any case. A plain feint fires
                    // when spotted, when the strike is ready and the feint is engaged, charging,
                    // wiped out or 18 s in, or after 30 s.
                    go = detected || (ready && now - tm.manSince > 4f) || (charged && strikeReady)
                         || now - tm.manSince > 28f;
                }
                else
                {
                    go = detected || (strikeReady && (engaged || charged || fAlive == 0 || now - tm.manSince > 18f))
                         || now - tm.manSince > 30f;
                }
                if (go)
                {
                    tm.man = ManPhase.Strike; tm.manSince = now;
                    for (int i = 0; i < list.Count; i++)
                        if (Sneaking(list[i], tm))
                            list[i].chargeUntil = now + 6f;   // подкравшиеся - в атаку на 6 с
                    // The strike shout is skipped when the enemy has already spotted the group.
                    if (C.Comms.Value && sR != null && !tm.strikeSpotted)
                    { Say(sR, tm.pincer ? Pick(s_pincerClose) : Pick(s_strikeHit)); sR.nextShout = now + 3f; }
                    tm.nextOrder = 0f;
                    Order(tm, MainLeader(tm), tm.pincer ? Loc.T("Захлопываем! Все разом!")
                                       : Loc.T("Ударная пошла! Все - давим!"), now);
                    // A charge is started only from Advance or Hold.
                    if (tm.phase == OrgPhase.Advance || tm.phase == OrgPhase.Hold) StartCharge(t, tm, now);
                }
                return;
            }

            // --- STRIKE: в бой ---
            if (tm.man == ManPhase.Strike && now - tm.manSince > 10f) EndManeuver(t, tm, now, 25f);
        }
    }
}
