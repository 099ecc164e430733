/*
 * Chooses and holds each agent's shooting posture (stand 0, kneel 1, prone 2), searches for prone
 * spots behind low cover, pushes agents toward enemies they know of but are not fighting, and
 * produces team voice lines. Posture merges automatic rules, the ordered postureForce (which
 * ProneCoverDecide sets) and a short hold into one wanted value. FellOnBack can veto that value
 * and ban postures for a time. PostureFixed then pushes the hip, torso and head rigidbodies in the
 * physics step while a posture is held. PushDecide feeds IdleWatch, which can start a longer
 * approach. PreBattleTalk, MetaTalk and Radio speak through Say/SayLater, gated by each agent's
 * nextShout, and Radio also hands focus and help targets to teammates.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Strips the "Alpha" prefix from number-row key names, so KeyCode.Alpha3 gives "3". Every
        /// other key name is returned unchanged.
        /// </summary>
        private static string KeyName(KeyCode k)
        {
            string s = k.ToString();
            return s.StartsWith("Alpha") ? s.Substring(5) : s;
        }

        /// <summary>
        /// Turns an object name into a short label: it removes the "(Clone)" suffix Unity adds to
        /// instantiated objects, turns underscores into spaces and cuts the result to 28
        /// characters. For example, "Long_Rifle(Clone)" becomes "Long Rifle".
        /// </summary>
        private static string WeaponName(Holdable h)
        {
            string s = h.name.Replace("(Clone)", "").Replace("_", " ").Trim();
            return s.Length > 28 ? s.Substring(0, 28) : s;
        }

        /// <summary>
        /// Works out the wanted posture from three sources in order: automatic rules, an ordered
        /// posture, then a 1.5 s hold of the current posture. A collapse check can then cancel it.
        /// posture and postureSince are written only when the value changes, and any non-zero
        /// posture freezes movement for this tick.
        /// </summary>
        private void Posture(Agent a, float now)
        {
            int want = 0;
            // The automatic rules need all of these: the option is on, the weapon is ranged, the
            // agent is up and not possessed, the target is in range, the agent is not leaning, the
            // posture ban has expired, and the agent is in none of the listed movement modes.
            bool auto = C.ShootPosture.Value && a.ranged && !a.downed && a.data != null
                        && !(a.api != null && a.api.IsPossessed)
                        && a.data.inRange && !a.leaning && now >= a.postureBanUntil
                        && a.mode != "dodge" && a.mode != "kite" && a.mode != "clear-line" && a.mode != "evac" && a.mode != "drag";
            if (auto && a.data.CanSeeTarget)
            {
                a.lastSaw = now;
            }
            // The 1.2 s grace after last seeing the target keeps the posture through brief losses
            // of sight, instead of standing the agent up at once.
            if (auto && now - a.lastSaw < 1.2f)
            {
                // идёт к точке или рулит - позу не берём
                bool navGo = a.hasNavDest && a.absSpeed != 0f && Flat(a.navDest, a.pos) > 2.5f;
                // несущегося стоя тело не укладываем
                Rigidbody torsoNow = a.data.mainRig;
                // The agent counts as moving if it walks to a destination more than 2.5 m away,
                // steers at near full weight, or is standing with a torso moving faster than 2.5
                // m/s horizontally.
                bool stepping = (navGo || (a.steer && a.absSpeed > 0f && a.steerWeight > 0.9f))
                                || (torsoNow != null && new Vector2(torsoNow.velocity.x, torsoNow.velocity.z).magnitude > 2.5f && a.posture == 0);
                // ближник рядом - встречаем стоя
                Agent near = a.nearestEnemy;
                float nd = a.nearestEnemyDist;
                // A melee enemy within 7 m blocks the automatic posture. Any enemy within 5 m also
                // blocks it, through the nd > 5 check below.
                bool threatDown = near != null && !near.ranged && nd < 7f;
                if (!stepping && !threatDown && nd > 5f)
                {
                    int allow = PostureAllowed(a);
                    if (allow > 0)
                    {
                        if (a.pronePref == 0)
                        {
                            // pronePref is rolled only while it is still 0, to +1 with probability
                            // ProneChance or to -1 otherwise. It is then kept, so each agent has a
                            // fixed preference.
                            a.pronePref = (sbyte)(UnityEngine.Random.value < C.ProneChance.Value ? 1 : -1);
                        }
                        bool adaptLie = C.Adaptation.Value && a.ad.vsFire; // адаптация: против огня ложимся охотнее
                        // Prone needs a weapon that allows it (allow 2), the enemy beyond 16 m,
                        // fewer than two prone failures, and either the preference or the
                        // adaptation flag. Otherwise the agent kneels. Example: allow 2, nd 20,
                        // proneFails 0, pronePref -1, no adaptation gives 1.
                        want = allow >= 2 && nd > 16f && a.proneFails < 2 && (a.pronePref > 0 || adaptLie) ? 2 : 1;
                    }
                }
            }
            // поза по приказу, если ближник не подошёл вплотную
            if (a.postureForce > 0 && C.ShootPosture.Value && !a.downed && a.data != null
                && !(a.api != null && a.api.IsPossessed) && now >= a.postureBanUntil
                && (a.nearestEnemy == null || a.nearestEnemy.ranged || a.nearestEnemyDist >= 6f))
            {
                // An ordered posture overrides the automatic choice. An ordered prone drops to
                // kneeling once proneFails reaches 2. Setting auto lets the hold step below apply
                // to ordered postures as well.
                want = a.postureForce == 2 && a.proneFails >= 2 ? 1 : a.postureForce;
                auto = true;
            }
            // только что сели/легли - держим позу, пока ближник не подошёл
            if (want == 0 && a.posture != 0 && now - a.postureSince < 1.5f && auto
                && (a.nearestEnemy == null || a.nearestEnemy.ranged || a.nearestEnemyDist >= 7f))
            {
                want = a.posture;
            }
            if (want != 0 && FellOnBack(a, now, want))
            {
                if (want == 2)
                {
                    a.proneFails++;
                }
                else
                {
                    a.crouchFails++;
                }
                // The ban is 5 s, or 20 s once crouchFails reaches 2. crouchFails then resets to
                // 0, so the cycle starts again. Example: first kneel collapse gives a 5 s ban, the
                // second a 20 s ban and a reset. Within these methods proneFails is only ever
                // incremented.
                a.postureBanUntil = now + (a.crouchFails >= 2 ? 20f : 5f); // повторный срыв на колене - запрет дольше
                if (a.crouchFails >= 2)
                {
                    a.crouchFails = 0;
                }
                want = 0;
            }
            if (want != a.posture)
            {
                a.posture = want;
                // postureSince marks the start of the hold window, the 0.7 s grace in FellOnBack
                // and the force ramps in PostureFixed, so it must change only when the posture
                // value does.
                a.postureSince = now;
            }
            if (want != 0)
            {
                // сидящий/лежащий не ходит
                a.forceStop = true;
                a.absSpeed = 0f;
            }
        }

        /// <summary>
        /// Reports a collapse by comparing the hip-to-head vector with the aim direction. A
        /// kneeling agent fails on any fall. A prone agent fails only when its head points away
        /// from the aim. Nothing is checked in the first 0.7 s of a posture, while the body is
        /// still settling.
        /// </summary>
        private bool FellOnBack(Agent a, float now, int want)
        {
            if (now - a.postureSince < 0.7f)
            {
                return false;
            }
            // The head Rigidbody is looked up once and cached on the agent. PostureFixed uses the
            // same cache.
            if (a.headRig == null && a.data.head != null)
            {
                a.headRig = a.data.head.GetComponent<Rigidbody>();
            }
            Rigidbody hip = a.data.hip;
            if (a.headRig == null || hip == null)
            {
                return false;
            }
            Vector3 up = a.headRig.position - hip.position;
            float len = up.magnitude;
            // Below 0.1 m the hip and head nearly overlap and the vector gives no usable
            // direction, so no collapse is reported.
            if (len < 0.1f)
            {
                return false;
            }
            // голова почти не выше таза - тело завалилось
            if (!(up.y < 0.45f * len))
            {
                return false;
            }
            if (want == 1)
            {
                return true;                          // на колене любой завал - срыв
            }
            // Worked case: up = (0.3, 0.1, 0) has length about 0.316. The vertical limit 0.45 ×
            // 0.316 ≈ 0.142 is above 0.1, so the body counts as fallen. With aim (-1, 0, 0) the
            // horizontal dot product is -0.3, so a prone agent fails.
            Vector3 aim = AimDir(a);
            return Vector3.Dot(new Vector3(up.x, 0f, up.z), aim) < 0f; // лёжа - срыв, только если головой от цели
        }

        // куда нос: к цели, иначе к угрозе, иначе как есть (детерминно - без Input)
        private Vector3 AimDir(Agent a)
        {
            // The result is always a flat unit vector. It points to the target, else to the
            // nearest enemy, else along fwd. If it is too short it falls back to the flattened
            // fwd, and then to world forward.
            Vector3 d = a.target != null ? a.target.pos - a.pos
                : a.nearestEnemy != null ? a.nearestEnemy.pos - a.pos
                : a.fwd;
            d.y = 0f;
            if (d.sqrMagnitude < 0.001f)
            {
                d = a.fwd; d.y = 0f;
            }
            return d.sqrMagnitude > 0.001f ? d.normalized : Vector3.forward;
        }

        // --- сесть / лечь стрелять ---------------------------------------------------
        // 0 - нельзя, 1 - на колено, 2 - можно и лечь. Кеш по оружию.
        private int PostureAllowed(Agent a)
        {
            // The result is cached per weapon instance in posAllowW/posAllow. It is recomputed
            // only when the weapon changes, so the arc check below is taken once per weapon.
            Weapon w = RangedWeapon(a.data);
            if (w == null)
            {
                return 0;
            }
            if (a.posAllowW == w)
            {
                return a.posAllow;
            }
            // The default is kneel-only (1). This covers weapons that are not a RangeWeapon, and
            // exceptions as well.
            int r = 1;
            try
            {
                RangeWeapon rw = w as RangeWeapon;
                if (rw != null)
                {
                    bool clear = GetArc(a).ok;
                    bool boom = false;
                    // With no spawn accessor or no projectile, the weapon is treated as
                    // non-explosive. GetComponentInChildren(true) also searches inactive children.
                    GameObject proj = s_objToSpawn != null ? s_objToSpawn(rw) : null;
                    if (proj != null)
                    {
                        boom = proj.GetComponentInChildren<Explosion>(true) != null;
                    }
                    Rigidbody wrb = w.GetComponent<Rigidbody>();
                    if (wrb != null && wrb.mass > 30f)
                    {
                        r = 0; // тяжёлое оружие - без поз
                    }
                    else if (!clear && !boom)
                    {
                        // Prone is allowed only when GetArc reports no usable arc and the
                        // projectile carries no Explosion. Arcing or explosive weapons stay at
                        // kneel-only.
                        r = 2;
                    }
                }
            }
            catch
            {
                r = 1;
            }
            a.posAllowW = w;
            a.posAllow = r;
            return r;
        }

        // силы позы в физическом шаге: на колене и лёжа тело тянется к цели
        private void PostureFixed()
        {
            // Runs over all agents in the physics step. Nothing happens when postures are off or
            // PostureStrength is not positive.
            if (!C.ShootPosture.Value)
            {
                return;
            }
            float now = Time.time;
            float ps = C.PostureStrength.Value;
            if (ps <= 0f)
            {
                return;
            }
            foreach (Agent a in m_agents)
            {
                // Skips standing and downed agents, and any agent whose orderTime is more than 0.5
                // s old, so forces act only on agents the decision pass handled recently.
                if (a.posture == 0 || a.downed || a.data == null || now - a.orderTime > 0.5f)
                {
                    continue;
                }
                if (a.torsoRig == null && a.data.torso != null)
                {
                    a.torsoRig = a.data.torso.GetComponent<Rigidbody>();
                }
                if (a.headRig == null && a.data.head != null)
                {
                    a.headRig = a.data.head.GetComponent<Rigidbody>();
                }
                Rigidbody hip = a.data.hip;
                // Forces ramp from 0 to full over 0.5 s after the posture starts. At 0.25 s the
                // ramp is 0.5. ForceMode.Acceleration ignores mass, so every body part gets the
                // same acceleration per unit of force.
                float ramp = Mathf.Clamp01((now - a.postureSince) / 0.5f);
                Vector3 aim = AimDir(a);
                if (a.posture == 1)
                {
                    // НА КОЛЕНЕ: таз вниз, торс и голова к цели
                    if (hip != null)
                    {
                        // Kneeling pulls the hip down and slightly back from the aim, and pulls
                        // the torso and head toward the aim.
                        hip.AddForce((Vector3.down * 14f - aim * 2f) * (ps * ramp), ForceMode.Acceleration);
                    }
                    if (a.torsoRig != null)
                    {
                        a.torsoRig.AddForce((aim * 9f + Vector3.down * 4f) * (ps * ramp), ForceMode.Acceleration);
                    }
                    if (a.headRig != null)
                    {
                        a.headRig.AddForce(aim * (6f * ps * ramp), ForceMode.Acceleration);
                    }
                }
                else
                {
                    // ЛЁЖА: торс и голову к цели и к земле, таз - с задержкой
                    float torsoRamp = Mathf.Clamp01((now - a.postureSince - 0.25f) / 0.5f);
                    if (a.torsoRig != null)
                    {
                        // The prone torso and head are pulled toward the aim and to the ground.
                        // The hip uses torsoRamp, which starts 0.25 s later, so at 0.5 s it is
                        // only 0.5 and the upper body leads the fall.
                        a.torsoRig.AddForce((aim * 28f + Vector3.down * 22f) * (ps * ramp), ForceMode.Acceleration);
                    }
                    if (a.headRig != null)
                    {
                        a.headRig.AddForce((aim * 24f + Vector3.down * 14f) * (ps * ramp), ForceMode.Acceleration);
                    }
                    if (hip != null)
                    {
                        hip.AddForce((Vector3.down * 18f + aim * 4f) * (ps * torsoRamp), ForceMode.Acceleration);
                    }
                    // низко лежащий торс не катается
                    if (a.torsoRig != null && a.torsoRig.position.y - a.pos.y < 0.6f)
                    {
                        Vector3 v = a.torsoRig.velocity;
                        v.y = 0f;
                        a.torsoRig.AddForce(-v * 6f, ForceMode.Acceleration);
                    }
                }
            }
        }

        // радиоперекличка: раз за бой случайный боец до сближения, ближайший сопартиец отвечает
        private void MetaTalk(float now)
        {
            // Fires at most once per planned time. The plan is set by PreBattleTalk when a battle
            // starts and is cleared here once a line is said, or when comms or meta talk are
            // switched off.
            if (!m_metaPlanned || now < m_metaAt)
            {
                return;
            }
            if (!C.Comms.Value || !C.MetaTalk.Value)
            {
                m_metaPlanned = false;
                return;
            }
            Agent lead = null;
            // Makes up to 10 random picks across both teams for an agent that is up, not in range
            // of its target and not possessed. An empty team still uses up a try.
            for (int tries = 0; tries < 10 && lead == null; tries++)
            {
                int t = UnityEngine.Random.Range(0, 2);
                List<Agent> ts = m_team[t];
                if (ts.Count == 0)
                {
                    continue;
                }
                Agent b = ts[UnityEngine.Random.Range(0, ts.Count)];
                if (!b.downed && b.data != null && !b.data.inRange && !(b.api != null && b.api.IsPossessed))
                {
                    lead = b;
                }
            }
            if (lead == null)
            {
                // When no speaker is found, it tries again in 3 s and keeps the plan.
                m_metaAt = now + 3f;
                return;
            }
            m_metaPlanned = false;
            Say(lead, Pick(s_meta));
            lead.nextShout = now + 6f;
            // отвечает ближайший сопарт
            Agent rep = null;
            // The reply comes from the nearest teammate of the speaker within 10 m who is not
            // downed, 2 s later. If there is none, no reply is given.
            float rb = 10f;
            foreach (Agent a2 in m_team[lead.team])
            {
                if (a2 == lead || a2.downed)
                {
                    continue;
                }
                float d = Flat(a2.pos, lead.pos);
                if (d < rb)
                {
                    rb = d;
                    rep = a2;
                }
            }
            if (rep != null)
            {
                SayLater(rep, Pick(s_metaReply), 2f);
                rep.nextShout = now + 5f;
            }
        }

        // в бою - перекличка и выкрики начала боя; вне боя - оклик подмоги и разговоры перед боем
        private bool PreBattleTalk(float now)
        {
            // Returns false during battle and true outside it. m_wasBattle catches the first
            // battle tick, so the battle-start setup runs once per battle.
            if (IsBattle())
            {
                MetaTalk(now);
                if (!m_wasBattle)
                {
                    m_wasBattle = true;
                    m_metaPlanned = C.MetaTalk.Value && UnityEngine.Random.value < C.MetaChance.Value;
                    // The meta line is scheduled at a random time between 8 s and HearShot after
                    // the battle starts, and only with probability MetaChance.
                    m_metaAt = now + UnityEngine.Random.Range(8f, HearShot);
                    if (C.Comms.Value && C.Chatter.Value)
                    {
                        for (int t = 0; t < 2; t++)
                        {
                            List<Agent> ts = m_team[t];
                            // At battle start, team 0 gets up to two shouts and team 1 up to one,
                            // each 0.1–1.3 s later. The speakers are random, so one agent can be
                            // picked twice.
                            for (int n = Mathf.Min(t == 0 ? 2 : 1, ts.Count); n > 0; n--)
                            {
                                Agent s = ts[UnityEngine.Random.Range(0, ts.Count)];
                                SayLater(s, Pick(s_battleStart), 0.1f + UnityEngine.Random.value * 1.2f);
                                s.nextShout = now + 3f;
                            }
                        }
                    }
                }
                return false;
            }
            // Clearing the flag outside battle lets the next battle run the start setup again.
            m_wasBattle = false;
            if (!C.Comms.Value || !C.Chatter.Value || !C.PreBattleTalk.Value)
            {
                return true;
            }
            // оклик подмоги, когда сторона пополнилась
            for (int t2 = 0; t2 < 2; t2++)
            {
                int cn = m_team[t2].Count;
                // A reinforcement line needs the team count to have grown since the last tick and
                // to have been non-zero before, so the first fill stays silent. There is also a 15
                // s cooldown and a 25% roll.
                if (cn > m_preCount[t2] && m_preCount[t2] > 0 && now >= m_nextReinfTalk[t2] && UnityEngine.Random.value < 0.25f)
                {
                    m_nextReinfTalk[t2] = now + 15f;
                    List<Agent> own = m_team[t2];
                    List<Agent> other = m_team[1 - t2];
                    // Gives 1 to 3 lines, because the integer Random.Range excludes its upper
                    // bound. After the first line, each can come from the other team with 40%
                    // odds. spoken skips repeat speakers, so fewer lines may be said.
                    int cnt = UnityEngine.Random.Range(1, 4);
                    HashSet<Agent> spoken = new HashSet<Agent>();
                    for (int r = 0; r < cnt; r++)
                    {
                        bool neutral = other.Count > 0 && r > 0 && UnityEngine.Random.value < 0.4f;
                        List<Agent> pool = neutral ? other : own;
                        Agent b = pool[UnityEngine.Random.Range(0, pool.Count)];
                        if (spoken.Add(b))
                        {
                            SayLater(b, Pick(neutral ? s_enemyReinf : s_reinf), 0.1f + r * 0.9f + UnityEngine.Random.value * 0.4f);
                            b.nextShout = now + 4f;
                        }
                    }
                }
                // The count is stored on every tick for both teams, whether or not a line was
                // said, so growth is measured tick to tick.
                m_preCount[t2] = cn;
            }
            if (now < m_nextPreTalk)
            {
                return true;
            }
            // The next idle-talk slot is pushed 2.5–5 s ahead before any checks, so a speaker
            // still on cooldown just loses this slot.
            m_nextPreTalk = now + UnityEngine.Random.Range(2.5f, 5f);
            // Picks the non-empty team when one is empty, and a random team otherwise.
            int team = m_team[0].Count == 0 ? 1 : m_team[1].Count == 0 ? 0 : UnityEngine.Random.Range(0, 2);
            List<Agent> ts2 = m_team[team];
            if (ts2.Count == 0)
            {
                return true;
            }
            Agent a = ts2[UnityEngine.Random.Range(0, ts2.Count)];
            if (now < a.nextShout)
            {
                return true;
            }
            // собеседник - ближайший сопартиец
            Agent b2 = null;
            // The partner is the nearest teammate within 8 m.
            float bd = 8f;
            foreach (Agent q in ts2)
            {
                if (q == a)
                {
                    continue;
                }
                float d = Flat(q.pos, a.pos);
                if (d < bd)
                {
                    bd = d;
                    b2 = q;
                }
            }
            // With a partner, the odds are 25% for a triple (a, partner, a at 0, 1.4 and 2.9 s),
            // 0.75 × 0.6 = 45% for a pair, and 30% for a solo line.
            if (b2 != null && UnityEngine.Random.value < 0.25f)
            {
                string[] t3 = s_preTriples[UnityEngine.Random.Range(0, s_preTriples.Length)];
                Say(a, t3[0]);
                SayLater(b2, t3[1], 1.4f);
                SayLater(a, t3[2], 2.9f);
                a.nextShout = b2.nextShout = now + 8f;
                // A triple lasts 2.9 s, so the next idle talk is held back at least 4 s.
                m_nextPreTalk = Mathf.Max(m_nextPreTalk, now + 4f);
            }
            else if (b2 != null && UnityEngine.Random.value < 0.6f)
            {
                string[] pp = s_prePairs[UnityEngine.Random.Range(0, s_prePairs.Length)];
                Say(a, pp[0]);
                SayLater(b2, pp[1], 1.4f);
                a.nextShout = b2.nextShout = now + 6f;
            }
            else
            {
                Say(a, Pick(s_preSolo));
                a.nextShout = now + 6f;
            }
            return true;
        }

        // найти и занять лёжку за укрытием в перестрелке; поиск - по общему бюджету на тик
        private bool ProneCoverDecide(Agent a, TeamState tm, float now)
        {
            // Returns true when it takes charge of the agent this tick, by walking it to a prone
            // spot or holding it there. Every early rejection also drops the current spot.
            if (!C.ProneCover.Value || !C.ShootPosture.Value || !a.ranged || m_mask == 0 || !NavAvailable)
            {
                a.hasProneSpot = false;
                return false;
            }
            if (a.api != null && a.api.IsPossessed)
            {
                a.hasProneSpot = false;
                return false; // управляемого игроком не трогаем
            }
            // Blocked by its own cooldown, by the posture ban, or once prone has failed twice.
            if (now < a.proneCd || now < a.postureBanUntil || a.proneFails >= 2)
            {
                a.hasProneSpot = false;
                return false;
            }
            Agent near = a.nearestEnemy;
            bool fm = C.Formation.Value && tm.anchorInit && tm.phase != OrgPhase.Brawl;
            // лёжка - только на средней дистанции, против стрелков и если поза разрешена
            float nd = a.nearestEnemyDist;
            // The enemy must be between 10 m and attackRange × 1.3 + 4; with attackRange 20 that
            // is 10–30 m. It also needs a ranged threat on the agent, or an enemy team with more
            // than 15% ranged members. Formation charges and weapons without a posture are
            // excluded.
            if (near == null || !(nd > 10f) || !(nd < a.attackRange * 1.3f + 4f)
                || near == null || !near.ranged && nd < 10f
                || a.rangedThreat <= 0 && !(m_teams[1 - a.team].rangedShare > 0.15f)
                || (fm && tm.phase == OrgPhase.Charge)
                || PostureAllowed(a) <= 0)
            {
                a.hasProneSpot = false;
                return false;
            }
            Vector3 threat = ThreatPoint(a);
            // Once a second the spot is checked again. It must still pass ProneSpotOk and lie
            // within 10 m of the formation slot or the agent. Otherwise it is dropped and the next
            // search waits 1 s.
            if (a.hasProneSpot && now >= a.proneRecheck)
            {
                a.proneRecheck = now + 1.0f;
                Vector3 ec = fm && a.hasSlot ? a.slot : a.pos;
                if (!ProneSpotOk(a.proneSpot, threat) || Flat(a.proneSpot, ec) > 10f)
                {
                    a.hasProneSpot = false;
                    a.proneNext = now + 1.0f;
                }
            }
            if (!a.hasProneSpot)
            {
                // Each search uses one unit of the shared m_coverBudget. The next search is set
                // 3–4.5 s later whether or not this one succeeds.
                if (now < a.proneNext || m_coverBudget <= 0)
                {
                    return false;
                }
                m_coverBudget--;
                a.proneNext = now + 3.0f + UnityEngine.Random.value * 1.5f;
                Vector3 center = fm && a.hasSlot ? a.slot : a.pos;
                a.hasProneSpot = FindProneSpot(a, threat, center, out a.proneSpot);
                a.proneRecheck = now + 1.0f;
                a.proneBlind = 0f;
                // proneLying true with proneCycleUntil 0 makes the first fast-fire tick flip to
                // kneeling for 3–5 s, so fast weapons start on the knee.
                a.proneLying = true;
                a.proneCycleUntil = 0f;
                if (!a.hasProneSpot)
                {
                    return false;
                }
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.2f)
                {
                    SayLater(a, Pick(s_proneCover), 1.5f);
                    a.nextShout = now + 5f;
                }
            }
            Vector3 dirT = threat - a.pos;
            dirT.y = 0f;
            Vector3 fwd = dirT.sqrMagnitude > 0.001f ? dirT.normalized : a.fwd;
            // Beyond 0.6 m from the spot the agent walks there. Posture is set only once it
            // arrives.
            if (Flat(a.pos, a.proneSpot) > 0.6f)
            {
                GoTo(a, a.proneSpot, "to-prone-cover");
                return true;
            }
            // медленный ствол: готов - с колена, перезаряжается - лёжа; быстрый - чередует лёжа и колено
            Weapon rw = RangedWeapon(a.data);
            // Slow weapons (no weapon, or a cooldown of at least 1.5 s) kneel to fire when ready
            // and lie down while cooling. Fast weapons alternate between lying for 1.5–2.5 s and
            // kneeling for 3–5 s.
            bool slowFire = rw == null || rw.internalCooldown >= 1.5f;
            bool grounded = rw == null || !rw.IsOnCooldown();
            bool kneel;
            if (slowFire)
            {
                kneel = grounded;
            }
            else
            {
                if (now >= a.proneCycleUntil)
                {
                    a.proneLying = !a.proneLying;
                    a.proneCycleUntil = now + (a.proneLying ? UnityEngine.Random.Range(1.5f, 2.5f) : UnityEngine.Random.Range(3f, 5f));
                }
                kneel = !a.proneLying;
            }
            a.forceStop = true;
            a.absSpeed = 0f;
            SetSteer(a, fwd, 1f, kneel ? "fire-from-knee" : "prone-cover");
            a.absSpeed = 0f;
            if (kneel)
            {
                a.postureForce = 1;
                // proneBlind stores the last time the target was seen while kneeling; lying also
                // refreshes it. So only blind kneeling time counts toward the 2.5 s limit that
                // drops the spot with a 5 s cooldown.
                if (a.proneBlind <= 0f || (a.data.inRange && a.data.CanSeeTarget))
                {
                    a.proneBlind = now;
                }
                else if (now - a.proneBlind > 2.5f)
                {
                    // с колена цель не видна 2.5с - лёжку бросаем
                    a.hasProneSpot = false;
                    a.proneCd = now + 5f;
                }
            }
            else
            {
                a.postureForce = 2;
                // ignoreInRange is set while lying, where the posture comes from this order rather
                // than from the in-range check in Posture.
                a.ignoreInRange = true;
                a.proneBlind = now;
            }
            return true;
        }

        // лёжка годна, если к угрозе низкий упор вплотную, а на высоте груди линия к угрозе чистая
        private bool ProneSpotOk(Vector3 g, Vector3 threat)
        {
            // Checks from 0.3 m above the ground. The threat must be at least 6 m away
            // horizontally. A horizontal ray toward it must hit cover within 2.2 m. A line from
            // 1.05 m above the spot to 1 m above the threat must be clear.
            Vector3 eye = g + Vector3.up * 0.3f;
            Vector3 back = threat - eye;
            back.y = 0f;
            float dist = back.magnitude;
            if (dist < 6f)
            {
                return false;
            }
            back /= dist;
            if (!Physics.Raycast(eye, back, 2.2f, m_mask))
            {
                return false;
            }
            if (Physics.Linecast(g + Vector3.up * 1.05f, threat + Vector3.up * 1f, m_mask))
            {
                return false;
            }
            return true;
        }

        // поиск лёжки по кольцам вокруг центра: ближе к бойцу и к центру - лучше
        private bool FindProneSpot(Agent a, Vector3 threat, Vector3 center, out Vector3 spot)
        {
            // When nothing is found, spot stays at the agent's position and the method returns
            // false.
            spot = a.pos;
            float best = float.MaxValue;
            foreach (float ring in s_proneRings)
            {
                // A ring of radius 0 tests only the centre. Other rings test 10 points, and rings
                // wider than 2 m are turned half a step (18°) so their points fall between those
                // of inner rings.
                int steps = ring == 0f ? 1 : 10;
                for (int i = 0; i < steps; i++)
                {
                    float an = (i + (ring > 2f ? 0.5f : 0f)) * Mathf.PI * 2f / steps;
                    Vector3 cand = center + new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an)) * ring;
                    Vector3 g = Snap(cand);
                    // Points that Snap moves more than 1.2 m sideways, or that lie more than 3 m
                    // above or below the agent, are discarded.
                    if (Flat(g, cand) > 1.2f || Mathf.Abs(g.y - a.pos.y) > 3f)
                    {
                        continue;
                    }
                    if (ProneSpotOk(g, threat) && !Claimed(g, a) && !ProneClaimed(g, a))
                    {
                        // The cost is the distance from the agent plus half the distance from the
                        // centre. Example: 4 m from the agent and 3 m from the centre costs 5.5.
                        float cost = Flat(a.pos, g) + Flat(g, center) * 0.5f;
                        if (cost < best)
                        {
                            best = cost;
                            spot = g;
                        }
                    }
                }
                // The search stops after the first ring of radius at least 3 m that yields a spot.
                // Smaller rings always go on to the next ring, so a farther but cheaper point can
                // still win.
                if (best < float.MaxValue && ring >= 3f)
                {
                    break; // ближняя нашлась
                }
            }
            return best < float.MaxValue;
        }

        // занятую сопартийцем лёжку брать нельзя
        private bool ProneClaimed(Vector3 g, Agent self)
        {
            // A point counts as taken when any teammate's current prone spot is within 1.3 m of
            // it.
            foreach (Agent a in m_team[self.team])
            {
                if (a != self && a.hasProneSpot && Flat(a.proneSpot, g) < 1.3f)
                {
                    return true;
                }
            }
            return false;
        }

        // --- натиск ----------------------------------------------------------------
        // враг известен и близко, а контакта нет: выждав, боец сам идёт вперёд
        private bool PushDecide(Agent a, float now)
        {
            // Agents that are down, possessed or have no data get their wait clock reset and any
            // push cancelled.
            if (a.data == null || a.downed || (a.api != null && a.api.IsPossessed))
            {
                a.lastEngaged = now;
                a.pushUntil = 0f;
                return false;
            }
            if (a.lastEngaged < 0f)
            {
                a.lastEngaged = now;
            }
            // «в бою»: стрелок недавно стрелял, ближник бьёт
            bool engaged = a.ranged ? now - a.lastShot < 5f : a.data.inRange;
            Agent eSee = ThreatAgent(a);
            Sighting sightT = null;
            bool perception = eSee != null && Intel(a, eSee, IntelAge, out sightT);
            float dT = perception ? Flat(sightT.pos, a.pos) : float.MaxValue;
            // A hot threat is a known sighting within attackRange + 12 for ranged agents, or 35 m
            // for melee.
            bool hot = perception && dT < (a.ranged ? a.attackRange + 12f : 35f);
            if (engaged || !hot)
            {
                a.lastEngaged = now;
                // Contact during a push cuts its remaining time to at most 3 s.
                if (engaged && now < a.pushUntil && now - a.lastShot < 1f)
                {
                    a.pushUntil = Mathf.Min(a.pushUntil, now + 3f);
                }
                if (!hot)
                {
                    a.pushUntil = 0f; // цели нет - выжидание снимается
                }
            }
            if (now >= a.pushUntil)
            {
                // The wait is 8 + 10 × caution seconds of a hot threat without contact. With
                // caution 0.5 that is 13 s. The push then lasts 8 + 4 × courage seconds and drops
                // siege, cover and corner ambush.
                float hold = 8f + 10f * a.caution;
                if (now - a.lastEngaged < hold)
                {
                    return false;
                }
                a.pushUntil = now + 8f + 4f * a.courage;
                a.lastEngaged = now;
                a.siege = null;
                a.siegeCd = now + 30f;
                a.hasCoverSpot = false;
                if (a.cornerAmbushSince >= 0f)
                {
                    EndCornerAmbush(a);
                }
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.5f)
                {
                    Say(a, Pick(s_pushGo));
                    a.nextShout = now + 5f;
                }
            }
            // IdleWatch runs whenever the agent is pushing or its wait has just ended. Past the
            // perception check, a push is always active.
            IdleWatch(a, eSee, sightT, perception, engaged, now);
            if (!perception)
            {
                return false;
            }
            // сближение: стрелок подходит на дистанцию огня, ближник - вплотную
            if (now < a.closeUntil)
            {
                // During a close approach, a ranged agent stops at max(6, 0.6 × attackRange) with
                // sight, which is 12 m for attackRange 20. A melee agent stops only when in range.
                float closeFire = a.ranged ? Mathf.Max(6f, a.attackRange * 0.6f) : 0f;
                if (a.ranged && dT <= closeFire && a.data.CanSeeTarget)
                {
                    a.closeUntil = 0f;
                    a.mode = "push-fire";
                    return true;
                }
                if (!a.ranged && a.data.inRange)
                {
                    a.closeUntil = 0f;
                    a.mode = "fight";
                    return true;
                }
                SetNav(a, sightT.pos, "push", 1f);
                return true;
            }
            if (a.ranged)
            {
                if (a.data.inRange && a.data.CanSeeTarget)
                {
                    a.mode = "push-fire";
                    return true;
                }
                SetNav(a, sightT.pos, "push", 1f);
                return true;
            }
            if (a.data.inRange)
            {
                a.mode = "fight";
                return true;
            }
            SetNav(a, sightT.pos, "push", 1f);
            return true;
        }

        // ждёт по делу: осада, засада, приказ, наблюдение, помощь раненым, крыша
        private bool WaitsOnPurpose(Agent a, float now)
        {
            // Returning true freezes the idle counter in IdleWatch instead of resetting it.
            if (a.siege != null || a.cornerAmbushSince >= 0f || now < a.holdOrderUntil || a.pOrder != Order.None)
            {
                return true;
            }
            if (a.patrol != null && a.patrol.ambush && !a.patrol.ambushFire)
            {
                return true;
            }
            string m = a.mode;
            return m == "lookout" || m == "to-lookout" || m == "bait-go" || m == "bait-back" || m == "bait-show"
                   || m == "revive" || m == "drag" || m == "evac" || m == "rearguard"
                   || m == "fire-perch" || m == "fire-to-perch" || m == "roof-hold" || m == "roof-fire" || m == "roof-peek" || m == "roof-go";
        }

        // долго видит врага без боя (3 мин) - смелеет и идёт на сближение
        private void IdleWatch(Agent a, Agent e, Sighting s, bool known, bool engaged, float now)
        {
            // The time added per call is capped at 1 s, so a gap between calls counts as at most
            // one second. The first call adds nothing.
            float dtSee = a.idlePrev < 0f ? 0f : Mathf.Min(now - a.idlePrev, 1f);
            a.idlePrev = now;
            if (engaged || !known || WaitsOnPurpose(a, now))
            {
                // в бою - счёт сбрасывается; ждущий по делу - счёт замирает
                if (engaged)
                {
                    a.idleSee = 0f;
                }
                return;
            }
            // The enemy counts as seen through the agent's own line of sight, or through a
            // sighting the agent itself made within the last 2 s.
            bool visible = a.data.CanSeeTarget || (s.by == a && now - s.at < 2f);
            if (!visible)
            {
                return;
            }
            a.idleSee += dtSee;
            if (a.idleSee < 180f)
            {
                return;
            }
            a.idleSee = 0f;
            // After 180 s: courage rises by 0.3 up to 1, and caution falls by 0.3 but is set to at
            // least 0.2 (0.6 becomes 0.3, 0.4 becomes 0.2). A 25 s close approach and push follow.
            a.courage = Mathf.Clamp01(a.courage + 0.3f);
            a.caution = Mathf.Max(0.2f, a.caution - 0.3f);
            a.closeUntil = now + 25f;
            a.pushUntil = now + 25f;
            a.lastEngaged = now;
            a.siegeCd = now + 60f; // через минуту не прячется снова в ту же щель
            a.hasCoverSpot = false;
            if (C.Comms.Value)
            {
                Say(a, Pick(s_idleChange));
                a.nextShout = now + 5f;
            }
        }

        // сброс памяти радио
        private void ResetRadio()
        {
            // Clears both teams' known enemies, flank records and report timers, so reports start
            // over.
            for (int t = 0; t < 2; t++)
            {
                m_known[t].Clear();
                m_flankCalled[t].Clear();
                m_nextSpot[t] = m_nextStatus[t] = m_nextFlank[t] = 0f;
            }
        }

        // --- радио: доклад о противнике, оклик при обходе, доклад о состоянии ---
        private void Radio(float now)
        {
            float hear = C.HearRadius.Value;
            for (int t = 0; t < 2; t++)
            {
                TeamState tm = m_teams[t];
                if (tm.count == 0)
                {
                    continue;
                }
                HashSet<Agent> known = m_known[t];
                // Enemies whose seen stamp is not the current tick leave the known set, so a group
                // that drops from view and comes back gets reported again.
                known.RemoveWhere(e => e == null || e.seen != m_tick); // ушёл из кадра - исчез из памяти
                SpotReport(t, known, hear, now);
                FlankAlarm(t, tm, now);
                StatusCheck(t, tm, now);
            }
        }

        // доклад: первый увидевший новую группу называет число, направление и дальность;
        // стрелки в слышимости, которым цель по дальности, переводят огонь на неё
        private void SpotReport(int t, HashSet<Agent> known, float hear, float now)
        {
            // Makes at most one report per call, with a 2.5 s team cooldown. The speaker is the
            // first ready agent in list order who sees a target the team does not yet know.
            if (now < m_nextSpot[t])
            {
                return;
            }
            foreach (Agent a in m_team[t])
            {
                if (!a.active || now < a.nextShout)
                {
                    continue;
                }
                Agent enemy = a.target;
                if (enemy == null || enemy.team == t || !a.data.CanSeeTarget || known.Contains(enemy))
                {
                    continue;
                }
                // Counts the unknown enemies within 7 m of the target and marks them known. The
                // target itself is counted when it is in the enemy list, because its own distance
                // is zero.
                int pack = 0;
                foreach (Agent e in m_team[1 - t])
                {
                    if (Flat(e.pos, enemy.pos) < 7f && !known.Contains(e))
                    {
                        known.Add(e);
                        pack++;
                    }
                }
                known.Add(enemy);
                if (pack < 1)
                {
                    pack = 1;
                }
                Say(a, Cap(Describe(enemy, pack)) + ", " + Clock(a, enemy.pos) + ", " + Meters(Flat(a.pos, enemy.pos)) + "!");
                a.nextShout = now + 3f;
                m_nextSpot[t] = now + 2.5f;
                int given = 0;
                // Ranged teammates within hearing, not already firing with sight, and within 1.3 ×
                // attackRange of the enemy get it as their focus for 4 s. Their retarget timer is
                // zeroed so they switch at once.
                foreach (Agent m in m_team[t])
                {
                    if (m == a || !m.active || !m.ranged || Flat(m.pos, a.pos) > hear)
                    {
                        continue;
                    }
                    if (m.data.inRange && m.data.CanSeeTarget)
                    {
                        continue;
                    }
                    if (Flat(m.pos, enemy.pos) > m.attackRange * 1.3f)
                    {
                        continue; // слишком далеко от цели - не тянем
                    }
                    m.focusTarget = enemy;
                    m.focusUntil = now + 4f;
                    m.nextRetarget = 0f;
                    if (given++ == 0 && UnityEngine.Random.value < 0.6f) // эстафета команды, не хор
                    {
                        SayLater(m, Pick(s_spotAck), 0.8f);
                    }
                }
                return;
            }
        }

        // оклик при обходе: враг сбоку или в тылу строя - ближний заметивший кричит,
        // до трёх ближних свободных идут на помощь
        private void FlankAlarm(int t, TeamState tm, float now)
        {
            // Makes at most one alarm per call, with a 3 s team cooldown. It uses the anchored
            // facing when the formation anchor is set, and the team front otherwise.
            if (now < m_nextFlank[t])
            {
                return;
            }
            Vector3 front = tm.anchorInit ? tm.facing : tm.front;
            if (front.sqrMagnitude < 0.01f)
            {
                return;
            }
            Dictionary<Agent, float> called = m_flankCalled[t];
            foreach (Agent e in m_team[1 - t])
            {
                if (called.TryGetValue(e, out float until) && now < until)
                {
                    continue; // эта группа уже доложена - не орут каждую секунду
                }
                TeamState et = m_teams[1 - t];
                // скрытно идущий в обход, пока не замечен, тревоги не поднимает
                if (Sneaking(e, et) && et.man == ManPhase.Move && !et.strikeSpotted)
                {
                    continue;
                }
                Vector3 d = e.pos - tm.center;
                d.y = 0f;
                if (d.sqrMagnitude < 1f)
                {
                    continue;
                }
                // rel is the angle around the up axis from the team front to the enemy, measured
                // from the team centre. Within ±75° the enemy is ahead and left to SpotReport.
                float rel = Vector3.SignedAngle(front, d, Vector3.up);
                if (Mathf.Abs(rel) < 75f)
                {
                    continue; // впереди - там обычный доклад
                }
                Agent src = null;
                float best = 18f;
                foreach (Agent a2 in m_team[t])
                {
                    if (!a2.active || now < a2.nextShout)
                    {
                        continue;
                    }
                    float fd = Flat(a2.pos, e.pos);
                    if (fd >= best)
                    {
                        continue;
                    }
                    // кричит тот, кто совсем рядом или смотрит в сторону врага и видит его
                    Vector3 toE = e.pos - a2.pos;
                    toE.y = 0f;
                    // The speaker is the nearest ready teammate within 18 m who is under 6 m away,
                    // or who is facing the enemy and has line of sight. Under 8 m, facing allows a
                    // dot product above -0.2; farther out it must be above 0.3.
                    bool facing = fd < 0.01f || Vector3.Dot(a2.fwd, toE / fd) > (fd < 8f ? -0.2f : 0.3f);
                    if (fd < 6f || (facing && HasLos(a2.pos, e.pos)))
                    {
                        best = fd;
                        src = a2;
                    }
                }
                if (src != null)
                {
                    called[e] = now + 15f;
                    // вся группа вокруг доложенного считается доложенной
                    foreach (Agent ge in m_team[1 - t])
                    {
                        if (Flat(ge.pos, e.pos) < 8f)
                        {
                            called[ge] = now + 15f;
                        }
                    }
                    // Above 130° the alarm reports the rear with the distance. Otherwise the sign
                    // of rel picks the side: rel 100 gives the right flank and rel -100 the left.
                    string msg = Math.Abs(rel) > 130f
                        ? Loc.T("Враг в тылу! ") + Meters(best) + "!"
                        : rel > 0f ? Loc.T("Обходят справа!") : Loc.T("Обходят слева!");
                    Say(src, msg);
                    src.nextShout = now + 3f;
                    m_nextFlank[t] = now + 3f;
                    // на помощь - до трёх ближних
                    int sent = 0;
                    // Up to three active teammates within 14 m get the enemy as a 4 s help target.
                    // Agents fighting a target closer than 6 m are skipped. The first helper
                    // acknowledges only if it is not the speaker.
                    foreach (Agent a2 in m_team[t])
                    {
                        if (sent >= 3 || !a2.active)
                        {
                            continue;
                        }
                        if (Flat(a2.pos, e.pos) > 14f)
                        {
                            continue;
                        }
                        // кто уже бьётся с близкой целью - не отвлекаем
                        if (a2.data.inRange && a2.data.CanSeeTarget && a2.target != null && Flat(a2.target.pos, a2.pos) < 6f)
                        {
                            continue;
                        }
                        a2.helpTarget = e;
                        a2.helpUntil = now + 4f;
                        a2.nextRetarget = 0f;
                        if (sent++ == 0 && src != a2 && UnityEngine.Random.value < 0.5f) // эстафета, не хор
                        {
                            SayLater(a2, Pick(s_flankAck), 0.7f);
                        }
                    }
                    return;
                }
            }
        }
    }
}
