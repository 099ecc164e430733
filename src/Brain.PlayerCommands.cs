/*
 * Steers the player's squadmates each tick and turns the player's key presses into orders for
 * them. Per-agent timer fields (dodgeUntil, clearUntil, wallLookUntil, holdOrderUntil) hold a
 * chosen manoeuvre over several ticks. While a window is open, the steering methods re-apply the
 * stored direction instead of choosing a new one. ScanProjectiles only writes dodgeDir and
 * dodgeUntil, and DodgeOrClearLine later turns them into movement. In the order handlers, BeginCmd
 * must run before Answer, because Answer copies m_curTag and m_curTagDur onto each responder.
 * Listeners returns the shared s_tmpAgents list, so its contents change on every call.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using Pathfinding;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Checks every tracked projectile against the agents of the opposing team and starts a
        /// short sidestep for those about to be hit. It also removes projectiles that are gone from
        /// the tracked set.
        /// </summary>
        private void ScanProjectiles(float now)
        {
            // Dead projectiles are collected here and removed only after the loop, because hs is
            // being enumerated and cannot change mid-loop.
            m_projDead.Clear();
            var hs = Patches.Projectiles;
            if (hs.Count == 0) return;
            // Dead projectiles are still pruned when dodging is switched off, because the null
            // check comes before the `on` check.
            bool on = C.Dodge.Value;
            float chance = C.DodgeChance.Value;
            foreach (var t in hs)
            {
                if (t == null || !t.isActiveAndEnabled) { m_projDead.Add(t); continue; }
                if (!on) continue;
                Vector3 v = t.velocity;
                float sp = v.magnitude;
                // Projectiles slower than 3 units per second are treated as harmless.
                if (sp < 3f) continue;
                TeamHolder h;
                // The TeamHolder lookup is cached per projectile, including a null result, so
                // GetComponent runs once per projectile rather than every tick.
                if (!m_projTeam.TryGetValue(t, out h))
                {
                    h = t.GetComponent<TeamHolder>();
                    m_projTeam[t] = h;
                }
                if (h == null) continue;
                // Teams are indexed 0 and 1, so the opposing team is always 1 minus the shooter's
                // team.
                int enemy = 1 - (int)h.team;
                Vector3 o = t.transform.position;
                // Dividing Dot(to, v) by speed squared gives the time in seconds until the
                // projectile is closest to the agent. For example, at 50 m/s with an agent 20 m
                // ahead, along = 1000 / 2500 = 0.4 s, which is inside the 0.04–0.9 s window.
                float invSp2 = 1f / (sp * sp);
                var list = m_team[enemy];
                for (int i = 0; i < list.Count; i++)
                {
                    var a = list[i];
                    // Agents already dodging or still on their one-second dodge cooldown are
                    // skipped.
                    if (!a.active || now < a.nextDodge || now < a.dodgeUntil) continue;
                    Vector3 to = a.pos - o;
                    // Agents farther than 30 m from the projectile are skipped; the limit is
                    // compared squared to avoid a square root.
                    if (to.sqrMagnitude > 30f * 30f) continue;
                    float along = Vector3.Dot(to, v) * invSp2; // проекция позиции на луч полёта
                    if (along < 0.04f || along > 0.9f) continue; // снаряд не долетел/уже мимо
                    Vector3 closest = o + v * along;
                    Vector3 off = a.pos - closest;
                    // Only the horizontal miss distance counts, so a shot passing above or below
                    // still triggers a dodge.
                    off.y = 0f;
                    bool atTarget = h.target != null && a.data.mainRig == h.target;
                    // A projectile aimed at this agent gets a wider trigger radius, 1.4 instead of
                    // 0.9.
                    if (off.magnitude > (atTarget ? 1.4f : 0.9f)) continue;
                    if (!a.ranged && a.data.inRange) continue; // вблизи уклонение ломало драку
                    if (a.mode == "hide") continue; // прячется в укрытии - уклонение вытаскивало на линию огня
                    // The cooldown is set before the random roll, so a failed roll also blocks
                    // another attempt for one second.
                    a.nextDodge = now + 1.0f;
                    // Discipline scales the chance: with chance 0.6, discipline 0 gives 0.42 and
                    // discipline 1 gives the full 0.6.
                    if (Random.value > chance * (0.7f + 0.3f * a.discipline)) continue;
                    Vector3 flat = new Vector3(v.x, 0f, v.z);
                    // This is the horizontal perpendicular to the flight direction.
                    Vector3 right = Vector3.Cross(Vector3.up, flat).normalized;
                    Vector3 d = Vector3.Dot(off, right) >= 0f ? right : -right; // в ту сторону, куда снаряд промажет
                    // If a wall lies within 1.5 m on the chosen side, the agent sidesteps the
                    // other way instead.
                    if (m_mask != 0 && Physics.Raycast(a.pos, d, 1.5f, m_mask)) d = -d;
                    a.dodgeDir = d;
                    // The dodge lasts 0.45 s; DodgeOrClearLine applies dodgeDir until this time.
                    a.dodgeUntil = now + 0.45f;
                    // Колдаун 4с - без него боец болтал об уклонении от каждой пули
                    if (C.Comms.Value && C.Chatter.Value && Random.value < 0.12f && now >= a.nextShout)
                    {
                        SayLater(a, Pick(s_dodge), 0.5f);
                        a.nextShout = now + 4f;
                    }
                }
            }
            for (int d = 0; d < m_projDead.Count; d++)
            {
                var t = m_projDead[d];
                hs.Remove(t);
                // Under Unity, destroyed objects compare equal to null, so their cache entries
                // stay here until the size cap below clears the cache in bulk.
                if (t != null) m_projTeam.Remove(t);
            }
            // Clearing the whole cache costs only fresh GetComponent lookups on the next ticks.
            if (m_projTeam.Count > 3000) m_projTeam.Clear();
        }

        // --- Стрелок не стоит на линии: если союзник между ним и целью, стрелок смещается вбок ---

        private bool DodgeOrClearLine(Agent a, float now)
        {
            // A running dodge takes priority over everything else, even when line clearing is
            // disabled.
            if (now < a.dodgeUntil)
            {
                SetSteer(a, a.dodgeDir, 1f, "dodge");
                a.absSpeed = 1f;
                a.ignoreInRange = true;
                return true;
            }
            // Returning false means this method did not claim the agent's steering for this tick.
            if (!C.Avoid.Value || !a.ranged) return false;
            // Пока идёт шаг в сторону, новый обход не запускается.
            if (now < a.clearUntil)
            {
                SetSteer(a, a.clearDir, 1f, "clear-line");
                a.absSpeed = 0.8f;
                a.ignoreInRange = true;
                return true;
            }
            Agent t = a.target;
            // A sidestep is considered only for an in-range shooter whose target is on the other
            // team.
            if (t == null || t.team == a.team || !a.data.inRange) return false;
            // While now < a.wsUntil, no new sidestep is started.
            if (now < a.wsUntil) return false;
            // The ground-level check runs first; the muzzle-origin check below runs only when it
            // finds no one and the target has a main rig.
            Agent f = FriendInLine(a);
            if (f == null && a.data.targetMainRig != null)
                f = FriendOnLineFrom(a, MuzzlePos(a)); // проверка линии от ствола
            if (f == null) return false;
            Vector3 to = t.pos - a.pos;
            to.y = 0f;
            // A target standing almost on the shooter gives no usable direction.
            if (to.sqrMagnitude < 0.0001f) return false;
            to.Normalize();
            Vector3 toFriend = f.pos - a.pos;
            toFriend.y = 0f;
            // perp = Cross(up, to). With the target due north (to = 0,0,1), perp points east
            // (1,0,0).
            Vector3 perp = Vector3.Cross(Vector3.up, to);
            // The shooter steps to the side opposite the friend: a friend east of the line sends
            // the shooter west.
            Vector3 d = Vector3.Dot(perp, toFriend) > 0f ? -perp : perp;
            // A wall within 1.2 m on that side flips the step.
            if (m_mask != 0 && Physics.Raycast(a.pos, d, 1.2f, m_mask)) d = -d;
            a.clearDir = d;
            // The sidestep is held for 0.6 s; the clearUntil branch above keeps applying clearDir
            // until then.
            a.clearUntil = now + 0.6f;
            SetSteer(a, d, 1f, "clear-line");
            a.absSpeed = 0.8f;
            a.ignoreInRange = true;
            return true;
        }

        // --- Боец стоит у стены и смотрит в неё ---

        private void FixWallStare(Agent a, float now)
        {
            // Makes a stopped, idle agent that has stood facing a nearby wall turn toward enemies
            // or open space.
            if (m_mask == 0 || a.data == null || a.downed) return;
            bool aiming = a.data.inRange && a.data.CanSeeTarget;
            bool cover = a.mode != null && s_faceWallOk.Contains(a.mode);
            // Aiming agents and agents in modes listed in s_faceWallOk may face walls, so the
            // stare timer is reset for them.
            if (aiming || cover) { a.wallSince = -1f; return; }
            Rigidbody rig = a.data.mainRig;
            if (rig == null) return;
            Vector3 vel = rig.velocity;
            vel.y = 0f;
            // An agent counts as stopped when movement is forced off, when speed is zero, or when
            // it has no goal and its horizontal speed is under 0.6 m/s (0.36 is that value
            // squared).
            bool stopped = a.forceStop || a.absSpeed == 0f || (!a.hasNavDest && !a.steer && vel.sqrMagnitude < 0.36f);
            // While a look-around window is open and the agent is still stopped, the stored look
            // direction is kept. The current mode label is preserved when there is one.
            if (now < a.wallLookUntil && stopped)
            {
                SetSteer(a, a.wallLook, 1f, string.IsNullOrEmpty(a.mode) ? "look-around" : a.mode);
                a.absSpeed = 0f;
                a.ignoreInRange = true;
                return;
            }
            Vector3 fwd = a.fwd;
            fwd.y = 0f;
            if (!stopped || fwd.sqrMagnitude < 0.001f) { a.wallSince = -1f; return; }
            fwd.Normalize();
            Vector3 eye = a.pos + Vector3.up * 0.3f;
            // The wall probe starts 0.3 m above the agent's position and reaches 1.6 m forward.
            if (!Physics.Raycast(eye, fwd, 1.6f, m_mask)) { a.wallSince = -1f; return; }
            // The first tick facing a wall only starts the timer.
            if (a.wallSince < 0f) { a.wallSince = now; return; }
            if (now - a.wallSince < 0.8f) return; // короткие паузы между отрезками естественны
            // Куда смотреть: на ближайшего видимого врага; иначе - в сторону врага или фронта,
            // выбирая направление с открытым пространством.
            Vector3 dir = Vector3.zero;
            float best = float.MaxValue;
            var en = m_team[1 - a.team];
            for (int i = 0; i < en.Count; i++)
            {
                var o = en[i];
                float d = Flat(o.pos, a.pos);
                // Enemies beyond HearShot or without line of sight are skipped; of the rest, the
                // nearest one sets the look direction.
                if (d > HearShot || d >= best || !HasLos(a.pos, o.pos)) continue;
                best = d;
                dir = o.pos - a.pos;
            }
            if (dir == Vector3.zero)
            {
                // With no visible enemy, the reference direction is the nearest enemy, or else the
                // team's front. A zero vector falls back to turning around.
                Vector3 toward = a.nearestEnemy != null ? a.nearestEnemy.pos - a.pos : m_teams[a.team].front;
                toward.y = 0f;
                toward = toward.sqrMagnitude > 0.001f ? toward.normalized : -fwd;
                float bestScore = float.MinValue;
                // Twelve rays, 30° apart, cover the full circle around the reference direction.
                for (int i = 0; i < 12; i++) // шаг 30°
                {
                    Vector3 dd = Quaternion.AngleAxis(i * 30f, Vector3.up) * toward;
                    // Each ray probes up to 8 m; a ray that hits nothing counts as fully open at
                    // 8.
                    float d = Physics.Raycast(eye, dd, out var rh, 8f, m_mask) ? rh.distance : 8f;
                    // Directions blocked within 2.5 m are discarded.
                    if (d < 2.5f) continue;
                    // Score = openness/2 + 4 × alignment. Open 8 m toward the reference scores 8,
                    // open 8 m sideways scores 4, and 3 m toward the reference scores 5.5.
                    // Alignment therefore usually wins unless the space is short.
                    float s = d * 0.5f + Vector3.Dot(dd, toward) * 4f;
                    if (s > bestScore) { bestScore = s; dir = dd; }
                }
                // If every direction is blocked, the agent simply turns around.
                if (dir == Vector3.zero) dir = -fwd;
            }
            dir.y = 0f;
            a.wallLook = dir.normalized;
            // The new look direction is held for 2.5 s.
            a.wallLookUntil = now + 2.5f;
            a.wallSince = -1f;
            SetSteer(a, a.wallLook, 1f, "look-around");
            a.absSpeed = 0f;
            a.ignoreInRange = true;
        }

        // Союзник, стоящий на линии «стрелок - цель».
        private Agent FriendInLine(Agent a)
        {
            // Returns the first teammate standing on the horizontal line from the shooter to its
            // target, or null.
            Agent t = a.target;
            if (t == null || t.team == a.team) return null;
            Vector3 to = t.pos - a.pos;
            to.y = 0f;
            float dist = to.magnitude;
            // Targets closer than 1 m are ignored.
            if (dist < 1f) return null;
            Vector3 lineDir = to / dist;
            // The check stops 0.6 m short of the target, so a friend right at the target does not
            // count as blocking.
            float check = dist - 0.6f;
            Agent Scan(List<Agent> list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    Agent f = list[i];
                    if (f == a || f.team != a.team) continue;
                    // For a downed friend the main rigidbody position is used, because that is
                    // where the body lies.
                    Vector3 fp = (f.downed && f.data != null && f.data.mainRig != null ? f.data.mainRig.position : f.pos) - a.pos;
                    fp.y = 0f;
                    float along = Vector3.Dot(fp, lineDir);
                    // Friends less than 0.3 m ahead or past the check distance are ignored.
                    if (along < 0.3f || along > check) continue;
                    // The lateral tolerance widens with distance: 0.85 m at the shooter and 1.35 m
                    // at 10 m.
                    if ((fp - lineDir * along).magnitude > 0.85f + along * 0.05f) continue; // полшага в сторону - и уже не на линии
                    // For ranged shooters, friends are skipped when ArcClearance exceeds 0.9
                    // (downed friend) or 1.9 (standing friend).
                    if (a.ranged && ArcClearance(a, along, dist) > (f.downed ? 0.9f : 1.9f))
                        continue;
                    return f;
                }
                return null;
            }
            // лежащий союзник тоже перекрывает огонь
            Agent fr = Scan(m_team[a.team]);
            // Standing teammates are checked first, then the downed list.
            return fr != null ? fr : Scan(m_downed);
        }

        // --- Никакого бездействия при угрозе ---

        private void NoFreeze(Agent a, float now)
        {
            // A health drop of more than 0.02 since the last tick records the hurt time. This runs
            // before the early returns, so tracking continues even when the feature is off or the
            // agent is possessed.
            if (a.hp01 < a.nfHp - 0.02f) a.nfHurtAt = now;
            a.nfHp = a.hp01;
            if (!C.NoFreeze.Value || a.data == null || a.downed || (a.api != null && a.api.IsPossessed)) return;
            // Only agents held still, either by forceStop or by zero absolute speed, are
            // candidates.
            if (!a.forceStop && a.absSpeed != 0f) return;             // двигается - это не застой
            // Player orders and hold windows are respected, so no forced action is taken.
            if (a.pOrder != PlayerOrder.None || now < a.holdOrderUntil) return;
            string m = a.mode;
            if (m == "drag" || m == "evac" || m == "revive" || m == "dodge") return;
            bool shooting = a.ranged && a.data.inRange && a.data.CanSeeTarget;
            Agent near = a.nearestEnemy;
            float nd = a.nearestEnemyDist;
            // A melee enemy counts as a threat within 4.5 m of a ranged agent and within 7 m of a
            // melee agent. For example, a melee foe at 5 m threatens a melee agent but not a
            // ranged one.
            bool threat = near != null && near.ranged == false && nd < (a.ranged ? 4.5f : 7f);
            // Any enemy within 3 m, ranged or not, counts as a clinch.
            bool clinch = near != null && nd < 3f;
            // Being hurt within the last 2 s counts as cornered.
            bool cornered = now - a.nfHurtAt < 2f;
            // A melee agent already in range is also pushed to act.
            bool holdGate = !a.ranged && a.data.inRange;
            if (!threat && !clinch && !holdGate && !cornered) return;
            if (shooting && !threat && !clinch) return; // стреляет без существенной угрозы
            // All movement overrides are cleared so that the normal AI moves the agent again.
            a.forceStop = false;
            a.absSpeed = -1f; // < 0 - «как обычно»
            a.speedMul = 1f;
            a.hasNavDest = false;
            a.steer = false;
            a.steerWeight = 0f;
            a.ignoreInRange = false;
            a.holdFire = false;
            a.postureForce = 0;
            if (a.posture != 0) { a.posture = 0; a.postureSince = now; }
            // Posture changes are blocked for at least 2 more seconds; an existing longer ban is
            // kept.
            a.postureBanUntil = Mathf.Max(a.postureBanUntil, now + 2f);
            a.mode = "no-freeze";
        }


        // =================================================================
        //  КОМАНДЫ ИГРОКА: нажатия клавиш cmd* на игроке
        // =================================================================

        private void PlayerCommands(Agent p, float now)
        {
            // This gate is only raised below, when a key actually matched.
            if (now < m_nextCmd) return; // не чаще одной команды в 0.6 с
            // Only one command runs per call; the else-if chain fixes the priority when several
            // keys are pressed on the same frame.
            if (UnityEngine.Input.GetKeyDown(C.CmdCoverKey.Value)) CmdCover(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdFollowKey.Value)) CmdFollow(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdFocusKey.Value)) CmdFocus(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdHoldKey.Value)) CmdHold(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdMedicKey.Value)) CmdMedic(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdChargeKey.Value)) CmdCharge(p, now);
            else if (UnityEngine.Input.GetKeyDown(C.CmdEaseKey.Value)) CmdEase(p, now);
            else return;
            m_nextCmd = now + 0.6f;
        }

        // Команда сказана - один голос, без эха в толпу
        private void PSay(Agent p, string[] lines, float now)
        {
            // Setting nextShout keeps the player's own voice from repeating for one second.
            Say(p, Pick(lines));
            p.nextShout = now + 1f;
        }

        /// <summary>
        /// Fills the shared s_tmpAgents list with active, standing teammates within radius, nearest
        /// first. Callers read s_tmpAgents[0] right after this, relying on that shared list.
        /// </summary>
        private List<Agent> Listeners(Agent p, float radius)
        {
            s_tmpAgents.Clear();
            var mates = m_team[p.team];
            for (int i = 0; i < mates.Count; i++)
            {
                var a = mates[i];
                if (a == p || !a.active || a.downed) continue;
                if (Flat(a.pos, p.pos) < radius) s_tmpAgents.Add(a);
            }
            s_tmpAgents.Sort((x, y) => Flat(x.pos, p.pos).CompareTo(Flat(y.pos, p.pos)));
            return s_tmpAgents;
        }

        /// <summary>
        /// An agent is busy while rescuing someone or while melee attackers are close and an enemy
        /// is within 3 m.
        /// </summary>
        private static bool Busy(Agent a)
        {
            return a.rescueTarget != null
                || (a.meleeAttackersClose > 0 && a.nearestEnemyDist < 3f);
        }

        // Метка подтверждения над головой исполнителей: тип и длительность
        private void BeginCmd(int tag, float dur)
        {
            // m_curTag is the tag that Answer stamps on responders; tag 0 stamps nothing.
            m_curTag = tag;
            m_curTagDur = dur;
        }

        /// <summary>
        /// n = 0 produces the red "nobody" message; any positive n produces the green count line.
        /// </summary>
        private void CmdResult(string order, int n, string what)
        {
            m_cmdOk = n > 0;
            m_cmdText = n > 0
                ? Loc.F("ПРИКАЗ «{0}» - {1}: {2} {3}", order, what, n, Plural(n, "боец", "бойца", "бойцов"))
                : Loc.F("ПРИКАЗ «{0}» - никто не выполняет (рядом никого / все заняты)", order);
            // Real time is used, so the message stays on screen for 3.5 s regardless of time
            // scale.
            m_cmdUntil = Time.realtimeSinceStartup + 3.5f;
        }

        private bool TagActive(Agent a, float now)
        {
            // A tag is shown only while its timer runs and the order behind it still points at the
            // player.
            if (a.pTag == 0 || now >= a.pTagUntil || a.downed || m_player == null) return false;
            switch (a.pTag)
            {
                case 1: return a.pOrder == PlayerOrder.Follow && a.pLeader == m_player;
                case 2: return a.pOrder == PlayerOrder.Hold && a.pLeader == m_player;
                case 3: return a.pOrder == PlayerOrder.HealPlayer && a.pLeader == m_player;
                // Tag 4 (cover) stays valid while the agent is on overwatch for the player, or
                // follows the player as a melee escort.
                case 4: return (a.overwatchFor == m_player && now < a.overwatchUntil) ||
                               (a.pOrder == PlayerOrder.Follow && a.pLeader == m_player);
                // Other tags, such as 5 for focus and 6 for charge, depend only on the timer.
                default: return true;
            }
        }

        private void DrawCommandFeedback(Camera cam)
        {
            // The styles are built once, on the first draw, from the current GUI skin.
            if (m_cmdStyle == null)
            {
                m_cmdStyle = new GUIStyle(GUI.skin.box) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
                m_tagStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            }
            // результат приказа
            if (m_cmdText != null && Time.realtimeSinceStartup < m_cmdUntil)
            {
                GUIContent gc = new GUIContent(m_cmdText);
                Vector2 sz = m_cmdStyle.CalcSize(gc);
                // Padding is added around the measured text.
                sz.x += 30f; sz.y += 12f;
                m_cmdStyle.normal.textColor = m_cmdOk ? new Color(0.55f, 1f, 0.45f) : new Color(1f, 0.5f, 0.4f);
                // The box is centred horizontally at 60% of the screen height.
                GUI.Box(new Rect((Screen.width - sz.x) * 0.5f, Screen.height * 0.6f, sz.x, sz.y), gc, m_cmdStyle);
            }
            if (m_player == null) return;
            // Tag timers use game time, unlike the message timer above.
            float now = Time.time;
            int n1 = 0, n2 = 0, n3 = 0;
            m_tagStyle.normal.textColor = new Color(1f, 0.9f, 0.3f);
            var mates = m_team[m_player.team];
            for (int i = 0; i < mates.Count; i++)
            {
                var a = mates[i];
                if (!TagActive(a, now)) continue;
                // Tag 1 counts as following and tag 2 as holding; every other tag goes under
                // "other".
                if (a.pTag == 1) n1++; else if (a.pTag == 2) n2++; else n3++;
                Vector3 p = cam.WorldToScreenPoint(a.pos + Vector3.up * 2.0f);
                // Agents behind the camera are still counted but not labelled.
                if (p.z < 0f) continue;
                // GUI y runs downward, so the screen y coordinate is flipped.
                GUI.Label(new Rect(p.x - 70f, Screen.height - p.y - 10f, 140f, 20f), s_tagText[a.pTag], m_tagStyle);
            }
            // «огонь по цели»: пометка ложится на саму цель
            if (m_cmdTarget != null && now < m_cmdTargetUntil && m_cmdTarget.seen == m_tick)
            {
                // The focus marker is drawn only while the target was seen this tick and its timer
                // runs.
                Vector3 p = cam.WorldToScreenPoint(m_cmdTarget.pos + Vector3.up * 2.3f);
                if (p.z > 0f)
                {
                    m_tagStyle.normal.textColor = new Color(1f, 0.3f, 0.25f);
                    GUI.Label(new Rect(p.x - 70f, Screen.height - p.y - 10f, 140f, 20f), Loc.T("◎ ЦЕЛЬ ◎"), m_tagStyle);
                }
            }
            if (n1 + n2 + n3 > 0)
            {
                GUIContent gc = new GUIContent(Loc.F("Под твоей командой: {0}", n1 + n2 + n3) +
                    (n1 > 0 ? Loc.F("  · за тобой {0}", n1) : "") + (n2 > 0 ? Loc.F("  · держат {0}", n2) : "") +
                    (n3 > 0 ? Loc.F("  · другое {0}", n3) : ""));
                // Without m_helpStyle, a fixed 300×24 box is used.
                Vector2 sz = m_helpStyle != null ? m_helpStyle.CalcSize(gc) : new Vector2(300f, 24f);
                GUI.Box(new Rect(Screen.width - sz.x - 16f, 12f, sz.x + 4f, sz.y), gc, m_helpStyle ?? GUI.skin.box);
            }
        }

        private void Answer(Agent a, string[] yes, int idx)
        {
            // Tag 0 stamps nothing, so the "at ease" responses never add tags.
            if (m_curTag > 0)
            {
                a.pTag = m_curTag;
                a.pTagUntil = Time.time + m_curTagDur;
            }
            // Only the first two responders speak: the first always, the second half the time.
            // This keeps a crowd from answering at once.
            if (idx == 0) SayLater(a, Pick(yes), 0.5f);                      // первый - всегда
            else if (idx == 1 && Random.value < 0.5f) SayLater(a, Pick(yes), 1.1f); // второй - c полушансом
        }

        private void Nobody(Agent p)
        {
            // When nobody responds, the player voices it half the time.
            if (Random.value < 0.5f) SayLater(p, Pick(s_pNobody), 0.8f);
        }

        // --------------------------- «Прикройте меня!» ---------------------------

        private void CmdCover(Agent p, float now)
        {
            // Cover tags last 10 s.
            BeginCmd(4, 10f);
            PSay(p, s_pCover, now);
            // When ExposedTo finds nothing, the threat falls back to the nearest enemy within 60
            // m.
            Agent threat = ExposedTo(p);
            if (threat == null) // иначе - ближайший враг
            {
                float best = 60f;
                var en = m_team[1 - p.team];
                for (int i = 0; i < en.Count; i++)
                {
                    float d = Flat(en[i].pos, p.pos);
                    if (d < best) { best = d; threat = en[i]; }
                }
            }
            int group = 0;
            var near = Listeners(p, 30f);
            // At most three free responders within 30 m are taken, nearest first.
            for (int i = 0; i < near.Count && group < 3; i++)
            {
                var a = near[i];
                if (Busy(a))
                {
                    // Only while no one has accepted yet, a busy agent may refuse aloud, with a
                    // 40% chance.
                    if (group == 0 && Random.value < 0.4f) SayLater(a, Pick(s_pRefuse), 0.6f);
                    continue;
                }
                // Дальнобойный боец прикрывает огнём по угрозе
                if (a.ranged && threat != null)
                {
                    a.overwatchFor = p;
                    a.overwatchThreat = threat;
                    a.overwatchUntil = now + 6f;
                    a.focusTarget = threat;
                    a.focusUntil = now + 6f;
                    // Ranged responders cover the player by focusing the threat for 6 s.
                    // nextRetarget is reset to 0.
                    a.nextRetarget = 0f;
                }
                else
                {
                    a.pOrder = PlayerOrder.Follow;
                    a.pLeader = p;
                    a.pOrderUntil = now + 10f;
                    // The slot equals the order of acceptance, so escorts get distinct positions.
                    a.pSlot = group;
                }
                Answer(a, s_pCoverYes, group++);
            }
            if (group == 0) Nobody(p);
            CmdResult(Loc.T("Прикройте меня!"), group, Loc.T("прикрывают"));
        }

        // ------------------------------ «За мной!» ------------------------------

        private void CmdFollow(Agent p, float now)
        {
            // Up to eight free responders within 25 m follow the player for 25 s.
            BeginCmd(1, 25f);
            PSay(p, s_pFollow, now);
            int group = 0;
            var near = Listeners(p, 25f);
            for (int i = 0; i < near.Count && group < 8; i++)
            {
                var a = near[i];
                if (Busy(a)) continue;
                // Отчаянный или надломленный может отказаться (редко)
                if (a.loyalty + a.discipline < 0.5f && Random.value < 0.5f) continue;
                a.pOrder = PlayerOrder.Follow;
                a.pLeader = p;
                a.pOrderUntil = now + 25f;
                a.pSlot = group;
                a.sqGroup = 0; // приказ важнее тактического слота
                Answer(a, s_pFollowYes, group++);
            }
            if (group == 0) Nobody(p);
            CmdResult(Loc.T("За мной!"), group, Loc.T("идут за тобой"));
        }

        // Враг, на которого наведена камера игрока (конус от взгляда)
        private Agent AimedEnemy(Agent p)
        {
            // Without a main camera, the player's eye height and facing are used.
            Camera cam = Camera.main;
            Vector3 eye = cam != null ? cam.transform.position : p.pos + Vector3.up;
            Vector3 fwd = cam != null ? cam.transform.forward : p.fwd;
            Agent best = null;
            float bestScore = float.MaxValue;
            var en = m_team[1 - p.team];
            for (int i = 0; i < en.Count; i++)
            {
                var o = en[i];
                Vector3 to = o.pos - eye;
                float d = to.magnitude;
                // Only enemies between 0.5 m and 90 m away are considered.
                if (d > 90f || d < 0.5f) continue;
                float ang = Vector3.Angle(fwd, to / d);
                // Only enemies within an 18° cone of the view direction are considered.
                if (ang > 18f) continue;
                // The angle dominates the score: 5° at 40 m scores 12 and 2° at 80 m scores 8, so
                // the closer-to-centre enemy wins.
                float score = ang * 2f + d * 0.05f;
                if (score < bestScore) { bestScore = score; best = o; }
            }
            return best;
        }

        // ------------------------- «Огонь по цели!» -------------------------

        private void CmdFocus(Agent p, float now)
        {
            // With no aimed enemy the command exits before BeginCmd, so existing tags and the
            // marker stay unchanged.
            Agent t = AimedEnemy(p);
            if (t == null)
            {
                Say(p, Loc.T("Где цель?!"));
                p.nextShout = now + 1f;
                m_cmdOk = false;
                m_cmdText = Loc.T("Нет цели: наведи камеру на врага (центр экрана) и нажми снова");
                m_cmdUntil = Time.realtimeSinceStartup + 3f;
                return;
            }
            // The target marker stays on screen for 8 s.
            m_cmdTarget = t;
            m_cmdTargetUntil = now + 8f;
            BeginCmd(5, 8f);
            PSay(p, s_pFocus, now);
            int group = 0;
            var near = Listeners(p, 40f);
            for (int i = 0; i < near.Count && group < 10; i++)
            {
                var a = near[i];
                if (Busy(a)) continue;
                // стрелок, до которого цели слишком далеко, не участвует
                if (a.ranged && Flat(a.pos, t.pos) > a.attackRange * 1.4f) continue;
                // Melee responders also get helpTarget for 8 s.
                if (a.ranged)
                {
                    a.focusTarget = t;
                    a.focusUntil = now + 8f;
                }
                else
                {
                    a.helpTarget = t;
                    a.helpUntil = now + 8f;
                    a.focusTarget = t;
                    a.focusUntil = now + 8f;
                }
                a.nextRetarget = 0f;
                Answer(a, s_pFocusYes, group++);
            }
            if (group == 0) Nobody(p);
            CmdResult(Loc.T("Огонь по моей цели!"), group, Loc.T("атакуют цель"));
        }

        // ---------------------- «Держать позицию!» ----------------------

        private void CmdHold(Agent p, float now)
        {
            BeginCmd(2, 25f);
            PSay(p, s_pHold, now);
            int group = 0;
            var near = Listeners(p, 22f);
            for (int i = 0; i < near.Count && group < 10; i++)
            {
                var a = near[i];
                if (Busy(a)) continue;
                a.pOrder = PlayerOrder.Hold;
                // Each responder holds its own current position, not the player's.
                a.pHold = a.pos;
                a.pOrderUntil = now + 25f;
                a.pLeader = p;
                a.sqGroup = 0;
                Answer(a, s_pHoldYes, group++);
            }
            if (group == 0) Nobody(p);
            CmdResult(Loc.T("Держать позицию!"), group, Loc.T("держат позицию"));
        }

        // -------------------------- «Медик!» --------------------------

        private void CmdMedic(Agent p, float now)
        {
            // Medic calls skip BeginCmd and tag the chosen medic directly.
            PSay(p, s_pMedic, now);
            m_cmdUntil = Time.realtimeSinceStartup + 3.5f;
            // Players above 0.92 health are refused. The nearest mate within 30 m answers, or the
            // player if no mate is there.
            if (p.hp01 > 0.92f)
            {
                SayLater(Listeners(p, 30f).Count > 0 ? s_tmpAgents[0] : p, Loc.T("Да ты цел!"), 0.8f);
                m_cmdOk = false;
                m_cmdText = Loc.T("ПРИКАЗ «Медик!» - ты почти здоров, лечить нечего");
                return;
            }
            // Once the player's heal count reaches the configured limit, the request is refused.
            if (p.healCount >= C.MaxHeals.Value)
            {
                if (Listeners(p, 30f).Count > 0) SayLater(s_tmpAgents[0], Loc.T("Больше нечем лечить, бинты кончились!"), 0.8f);
                m_cmdOk = false;
                m_cmdText = Loc.F("ПРИКАЗ «Медик!» - лимит лечений исчерпан ({0}/{0})", C.MaxHeals.Value);
                return;
            }
            // Ближайший свободный медик (или боец поблизости)
            Agent medic = null;
            // Medics get a 25 m head start, and non-medics must be within 20 m. A medic at 40 m
            // scores 15 and loses to a soldier at 12 m; a medic at 30 m scores 5 and wins. With
            // the starting best of 60, medics up to 85 m away qualify.
            float best = 60f;
            var team = m_team[p.team];
            for (int i = 0; i < team.Count; i++)
            {
                var a = team[i];
                // Agents already healing the player are skipped.
                if (a == p || !a.active || a.downed || Busy(a) || a.pOrder == PlayerOrder.HealPlayer) continue;
                float d = Flat(a.pos, p.pos) - (a.isMedic ? 25f : 0f); // медику - фора
                if (!a.isMedic && Flat(a.pos, p.pos) > 20f) continue;
                if (d < best) { best = d; medic = a; }
            }
            if (medic == null)
            {
                if (Listeners(p, 30f).Count > 0) SayLater(s_tmpAgents[0], Pick(s_noMedic), 0.8f);
                else Nobody(p);
                m_cmdOk = false;
                m_cmdText = Loc.T("ПРИКАЗ «Медик!» - свободного медика рядом нет");
                return;
            }
            medic.pOrder = PlayerOrder.HealPlayer;
            medic.pLeader = p;
            medic.pOrderUntil = now + 20f;
            // Any earlier revive progress is reset, so healing starts from zero.
            medic.reviveProgress = 0f;
            medic.pTag = 3; // метка «лечит тебя» - этому конкретному медику
            medic.pTagUntil = now + 20f;
            SayLater(medic, Pick(s_pMedicYes), 0.5f);
            m_cmdOk = true;
            m_cmdText = Loc.F("ПРИКАЗ «Медик!» - {0} бежит к тебе ({1} м)", Loc.T(medic.isMedic ? "медик" : "боец"), Mathf.RoundToInt(Flat(medic.pos, p.pos)));
        }

        // ------------------------- «В атаку!» -------------------------

        private void CmdCharge(Agent p, float now)
        {
            BeginCmd(6, 7f);
            PSay(p, s_pCharge, now);
            Agent threat = null;
            // The charge target is the nearest enemy within 50 m.
            float best = 50f;
            var en = m_team[1 - p.team];
            for (int i = 0; i < en.Count; i++)
            {
                float d = Flat(en[i].pos, p.pos);
                if (d < best) { best = d; threat = en[i]; }
            }
            int group = 0;
            var near = Listeners(p, 28f);
            for (int i = 0; i < near.Count && group < 12; i++)
            {
                var a = near[i];
                // Unlike the other orders, charge skips only rescuers, so busy fighters are also
                // swept along.
                if (a.rescueTarget != null) continue; // выносит раненого - не отвлекать
                // Any standing player order is dropped so that the charge can take over.
                a.pOrder = PlayerOrder.None;
                a.chargeUntil = now + 7f;
                // Melee responders are pointed at the nearest enemy for 6 s.
                if (threat != null && !a.ranged)
                {
                    a.helpTarget = threat;
                    a.helpUntil = now + 6f;
                    a.nextRetarget = 0f;
                }
                a.releasedUntil = now + 6f;
                Answer(a, s_pChargeYes, group++);
            }
            if (group == 0) Nobody(p);
            CmdResult(Loc.T("В атаку!"), group, Loc.T("идут в атаку"));
        }

        // ------------------------- «Вольно!» -------------------------

        private void CmdEase(Agent p, float now)
        {
            // Tag 0 makes Answer stamp nothing while the loop below clears existing tags.
            BeginCmd(0, 0f); // снимает метки
            PSay(p, s_pEase, now);
            int group = 0;
            m_cmdTarget = null; // снимает и «огонь по цели»
            var team = m_team[p.team];
            for (int i = 0; i < team.Count; i++)
            {
                var a = team[i];
                // Everyone led by or covering the player is released, as is anyone whose tag timer
                // is still running.
                if (a.pLeader != p && a.overwatchFor != p && a.pTagUntil <= now) continue;
                a.pOrder = PlayerOrder.None;
                a.pLeader = null;
                a.pTag = 0;
                a.pTagUntil = 0f;
                // Overwatch for the player is ended at once.
                if (a.overwatchFor == p) a.overwatchUntil = 0f;
                Answer(a, s_pEaseYes, group++);
            }
            m_cmdOk = group > 0;
            m_cmdText = group > 0
                ? Loc.F("ПРИКАЗ «Вольно!» - {0} {1} снова действуют сами", group, Plural(group, "боец", "бойца", "бойцов"))
                : Loc.T("ПРИКАЗ «Вольно!» - под твоей командой никого не было");
            m_cmdUntil = Time.realtimeSinceStartup + 3.5f;
        }
    }
}
