/*
 * Extends the partial Brain MonoBehaviour with ranged repositioning, team tactics upkeep, IMGUI
 * drawing, a first-person spectate camera, and stair help for walking fighters. Stare sends a
 * ranged agent that has gone too long without shooting to a nearby navigable spot with line of
 * sight, and Agent fields such as repoUntil and lastNotStare carry that state between calls.
 * Spectate works in three steps: SpecTick smooths an eye position and a look rotation,
 * Camera.onPreCull moves only the main camera there, and onPostRender puts the camera back, while
 * SpecFx switches off motion blur and depth of field. StairsFixed probes the ground ahead on one
 * call in five per agent and pushes the stepping foot, thigh and hip up a detected step, and
 * StairPace adds short halts after a set number of climbed steps. stairDir, stairUntil and spPhase
 * link these stair methods to each other.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Object = UnityEngine.Object;
using Type = System.Type;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Stamps lastShot with Time.time so Stare measures idle time from the latest shot; a
        /// handler not found in m_byData is ignored.
        /// </summary>
        public void NoteShot(DataHandler d) { Agent a; if (d != null && m_byData.TryGetValue(d, out a)) a.lastShot = Time.time; }

        // Стрелок не должен стоять и пялиться: переходит туда, откуда цель видна. Возвращает true, если занят этим.
        bool Stare(Agent a, float now)
        {
            // Agents that are not ranged, or have no target or data, refresh lastNotStare on every
            // call, so the idle timer starts fresh once a target appears.
            if (!a.ranged || a.target == null || a.data == null) { a.lastNotStare = now; return false; }
            // While a reposition is running (repoUntil is set 3 s ahead below), the agent keeps
            // steering to repoGoal. It is released early when it is within 0.8 m flat distance of
            // the goal, or when the target is in range, seen, and the line check passes.
            if (now < a.repoUntil)
            {
                // Если уже на месте и цель видна - отпускаем раньше срока.
                if (Flat(a.pos, a.repoGoal) < 0.8f || (a.data.inRange && a.data.CanSeeTarget && HasLos(a.pos, a.target.pos))) { a.repoUntil = 0f; a.lastNotStare = now; return false; }
                SetNav(a, a.repoGoal, "reposition", 1f);
                a.ignoreInRange = true;
                return true;
            }
            // Beyond 1.05 × attackRange the agent is still closing in, so it does not reposition;
            // with attackRange 20 that limit is 21 m.
            if (Flat(a.pos, a.target.pos) > a.attackRange * 1.05f) { a.lastNotStare = now; return false; }
            Weapon dw = RangedWeapon(a.data);
            // Effective cooldown is internalCooldown divided by attackSpeedM, clamped to 0–6 s.
            // The divisor is floored at 0.1, and a missing ranged weapon gives 1 s. Example:
            // cooldown 2 and speed 0.5 give 4 s.
            float cd = dw != null ? Mathf.Clamp(dw.internalCooldown / Mathf.Max(0.1f, dw.attackSpeedM), 0f, 6f) : 1f;
            // The grace period is 2.5 s plus cd, counted from the later of the last shot and the
            // last non-staring moment; with cd 4 the agent must go 6.5 s without either before it
            // moves.
            if (now - Mathf.Max(a.lastShot, a.lastNotStare) < 2.5f + cd) return false; // стоит и стреляет нормально
            a.repoGoal = FindShotSpot(a);
            // A reposition lasts at most 3 s, and resetting lastNotStare means that after release
            // a full grace period must pass again before the next one.
            a.repoUntil = now + 3f; a.lastNotStare = now;
            a.hasCoverSpot = false; a.wcCooldown = now + 6f; // не уезжать за укрытием сразу
            SetNav(a, a.repoGoal, "reposition", 1f);
            a.ignoreInRange = true;
            return true;
        }
        // Точка для выстрела: есть линия на цель, в пределах дальности; ближние кольца первыми, вплотную к цели - штраф.
        Vector3 FindShotSpot(Agent a)
        {
            // The aim point is 0.5 m above the target, and candidates are tested from 1.3 m above
            // their snapped point, so the linecast runs roughly from a shooter's head to the
            // target's body.
            Vector3 aim = a.target.pos + Vector3.up * 0.5f;
            Vector3 off = a.target.pos - a.pos; off.y = 0f;
            float d0 = off.magnitude;
            Vector3 outward = d0 > 0.01f ? off / d0 : a.fwd;
            // This is the fallback when no candidate qualifies: a snapped point toward the target
            // at half the distance, capped at 5 m, so a target 6 m away gives 3 m. If agent and
            // target nearly coincide, the agent's fwd is used instead.
            Vector3 best = Snap(a.pos + outward * Mathf.Min(5f, d0 * 0.5f));
            float bestScore = float.MaxValue;
            if (m_mask == 0) return best; // без маски слоёв линию не проверить
            // The rings are centred on the agent, not the target, with 12 candidates 30° apart on
            // each ring. The search stops after the first ring that yields any valid spot, so a
            // nearer ring always beats a farther one.
            foreach (float dist in new[] { 2f, 3.5f, 5f, 7f })
            {
                for (int i = 0; i < 12; i++)
                {
                    float ang = i * Mathf.PI * 2f / 12f;
                    Vector3 cand = a.pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * dist;
                    if (Flat(cand, a.target.pos) > a.attackRange * 0.95f) continue; // дотянуться должен
                    Vector3 s = Snap(cand);
                    if (Flat(s, cand) > 1.2f) continue; // мимо навигации
                    if (Physics.Linecast(s + Vector3.up * 1.3f, aim, m_mask)) continue; // за укрытием
                    // Score is the ring radius plus a penalty of 6 for landing under 5 m from the
                    // target. Within one ring only the penalty matters, and ties go to the first
                    // angle. On the 2 m ring, spots 4 m and 8 m from the target score 8 and 2.
                    float score = dist + (Flat(s, a.target.pos) < 5f ? 6f : 0f);
                    if (score < bestScore) { bestScore = score; best = s; }
                }
                if (bestScore < float.MaxValue) break;
            }
            return best;
        }

        private void TacticsUpdate(int t, TeamState tm, TeamState en, float now)
        {
            // With C.Maneuvers.Value off, a running raid is ended and hedgehog is cleared, so
            // neither shows in the status line; otherwise the raid update runs first, then the
            // hedgehog update.
            if (!C.Maneuvers.Value) { if (tm.raid) EndRaid(t, tm, now); tm.hedgehog = false; return; }
            RaidUpdate(t, tm, en, now);
            HedgehogUpdate(t, tm, en, now);
        }

        void DrawBubbles(Camera cam)
        {
            // Real time since startup is not affected by time scale, so bubbles expire and animate
            // even when the game is paused or slowed; b.start and b.until must use this same
            // clock.
            float now = Time.realtimeSinceStartup;
            // The loop runs backwards so RemoveAt does not skip entries. A bubble is dropped once
            // it has expired, its agent is gone, or the agent's seen value differs from m_tick.
            for (int i = m_bubbles.Count - 1; i >= 0; i--)
            {
                Bubble b = m_bubbles[i];
                if (now > b.until || b.agent == null || b.agent.seen != m_tick) { m_bubbles.RemoveAt(i); continue; }
                Vector3 scr = cam.WorldToScreenPoint(b.agent.pos + Vector3.up * 2.1f);
                // Глазами бойца его собственная речь над головой не видна: ставим по центру вверху экрана.
                if (m_specOn && b.agent == m_spec) scr = new Vector3(Screen.width * 0.5f, 110f, 1f);
                // z is depth in front of the camera; bubbles behind it or beyond 120 m are skipped
                // for this frame but kept in the list.
                if (scr.z < 0f || scr.z > 120f) continue;
                GUIContent gc = new GUIContent(b.text);
                Vector2 size = m_bubbleStyle.CalcSize(gc);
                size.x += 8f;
                Color col = b.agent.team == 0 ? new Color(1f, 0.6f, 0.55f) : new Color(0.6f, 0.8f, 1f);
                // hoarse runs from 0 to 1. It is 0 at hp01 ≥ 0.7, 1 at hp01 ≤ 0.05, and 0.5 at
                // hp01 0.375; a downed agent counts as 0.08, about 0.95. It is always 0 when
                // HoarseSpeech is off.
                float hoarse = C.HoarseSpeech.Value ? Mathf.InverseLerp(0.7f, 0.05f, b.agent.downed ? 0.08f : b.agent.hp01) : 0f;
                float age = now - b.start, len = Mathf.Max(0.1f, b.until - b.start);
                // A per-agent phase from the low 8 bits of the hash code keeps the bubbles of
                // different agents from swaying in step.
                float ph = (b.agent.GetHashCode() & 255) * 0.37f;
                // With hoarse 0 every offset is zero and prog stays 1, so a healthy agent's speech
                // is a still, opaque box. A hoarse one sways up to 9 px sideways and drifts upward
                // 22 px per second per unit of hoarse.
                float offx = Mathf.Sin(now * (2.2f + hoarse * 2.5f) + ph) * hoarse * 9f;
                float offy = -age * hoarse * 22f + Mathf.Cos(now * 3.1f + ph) * hoarse * 3f;
                float prog = Mathf.Lerp(1f, 1f - age / len, hoarse);
                // Worked example: with hoarse 1, halfway through its life, prog is 0.5, giving
                // alpha = 0.25 × 0.65 ≈ 0.16.
                float alpha = Mathf.Lerp(1f, 0.25f, hoarse) * Mathf.Clamp01(prog + 0.15f);
                Color fade = Color.Lerp(col, new Color(0.7f, 0.68f, 0.66f), hoarse * 0.6f); fade.a = alpha;
                GUI.color = fade;
                // GUI y grows downward while screen-point y grows upward, hence Screen.height −
                // scr.y; the box is centred horizontally and sits above the point.
                GUI.Box(new Rect(scr.x - size.x * 0.5f + offx, Screen.height - scr.y - size.y + offy, size.x, size.y), gc, m_bubbleStyle);
            }
            // Resets the tint so later IMGUI drawing is not coloured by the last bubble.
            GUI.color = Color.white;
        }

        void DrawTactics()
        {
            if (!C.ShowTeamStatus.Value) return;
            // The status needs ShowTeamStatus on plus at least one of Tactics or Formation.
            if (!C.Tactics.Value && !C.Formation.Value) return;
            float now = Time.time;
            // Lines start 80 px from the top and stack; each one moves y down by its measured
            // wrapped height plus 4 px.
            float y = 80f;
            for (int t = 0; t < 2; t++)
            {
                TeamState tm = m_teams[t];
                if (tm.count == 0) continue;
                string tac;
                switch (tm.tactic)
                {
                    case Tactic.Assault: tac = Loc.T("Штурм"); break;
                    case Tactic.Defend: tac = Loc.T("Оборона"); break;
                    case Tactic.Anvil: tac = Loc.T("Наковальня (щит для стрелков)"); break;
                    default: tac = Loc.T("Наступление строем"); break;
                }
                // Defend and Anvil get an extra suffix whenever tm.Holding(now) is false.
                if ((tm.tactic == Tactic.Defend || tm.tactic == Tactic.Anvil) && !tm.Holding(now)) tac += Loc.T(" → вперёд!");
                string form = Loc.T( t == 0 ? "Красные: " : "Синие: ") + tac + Loc.F("  (сила x{0:0.00})", tm.ratio);
                if (C.Formation.Value)
                {
                    // Appends the phase name, then one part each for maneuver, the Move or Strike
                    // stage of man, raid and hedgehog; the Move and Strike texts depend on pincer.
                    form = form + Loc.T("  | строй: ") + PhaseName(tm.phase) + (tm.maneuver ? Loc.T(" + обход пехотой") : "") +
                        (tm.man == ManPhase.Move ? (tm.pincer ? Loc.T(" + клещи: крылья в обходе") : Loc.T(" + отвлекающий/ударная в обходе")) :
                         tm.man == ManPhase.Strike ? (tm.pincer ? Loc.T(" + КЛЕЩИ СЖИМАЮТСЯ") : Loc.T(" + УДАР С ФЛАНГА")) : "") +
                        (tm.raid ? Loc.T(" + налёт конницы на стрелков") : "") + (tm.hedgehog ? Loc.T(" + КРУГОВАЯ ОБОРОНА") : "");
                }
                if (C.Patrols.Value && m_patrols[t].Count > 0) form += Loc.F("  | большая карта: {0} групп по 2-3", m_patrols[t].Count);
                if (C.Adaptation.Value) form += AdaptLine(t);
                // The style is built once from m_style on first use and reused, so m_style must
                // exist by the first draw.
                if (m_statusStyle == null) m_statusStyle = new GUIStyle(m_style) { alignment = TextAnchor.UpperLeft, fontSize = 14, wordWrap = true };
                // Width is capped at 900 px and leaves a 12 px margin on each side of narrow
                // screens.
                float w = Mathf.Min(900f, Screen.width - 24f);
                float h = m_statusStyle.CalcHeight(new GUIContent(form), w);
                Rect r = new Rect(12f, y, w, h);
                // A drop shadow: the text is drawn 1 px down and right in 80% black, then again in
                // the team colour on top.
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), form, m_statusStyle);
                GUI.color = t == 0 ? new Color(1f, 0.6f, 0.55f) : new Color(0.6f, 0.8f, 1f);
                GUI.Label(r, form, m_statusStyle);
                y += h + 4f;
            }
            GUI.color = Color.white;
        }

        // ---------------- Спектейт: глазами бойца ----------------
        // Главная камера перед отрисовкой переносится в голову бойца (onPreCull) и после неё возвращается на место (onPostRender).
        // Управление бойцом не трогаем: он воюет сам.

        bool SpecAlive(Agent a) { return a != null && a.data != null && !a.data.Dead && a.data.head != null && a.unit != null; }

        void SpecStart()
        {
            if (!Running || m_agents.Count == 0) { MenuMsg(Loc.T("Нет бойцов на поле - начни бой.")); return; }
            Camera view = MainCam.instance != null ? MainCam.instance.m_camera : Camera.main;
            Agent best = null; float sc = float.MaxValue;
            foreach (Agent a in m_agents)
            {
                if (!SpecAlive(a)) continue;
                float s;
                // Heads in front score their squared viewport offset from centre × 100, plus 0.01
                // per metre of depth as a tie-break; a head at (0.6, 0.5, 10) scores 1.1. Heads
                // behind score 1000 plus depth, so they win only if none is in front. Without a
                // camera every score is 0 and the first live agent wins.
                if (view != null) { Vector3 v = view.WorldToViewportPoint(a.data.head.position); s = v.z <= 0f ? 1000f + (-v.z) : new Vector2(v.x - 0.5f, v.y - 0.5f).sqrMagnitude * 100f + v.z * 0.01f; }
                else s = 0f;
                if (s < sc) { sc = s; best = a; }
            }
            if (best == null) { MenuMsg(Loc.T("Нет бойцов на поле - начни бой.")); return; }
            SpecSet(best); m_specOn = true;
            // m_specHooked makes sure the camera callbacks are added only once; SpecStop removes
            // them.
            if (!m_specHooked)
            {
                Camera.onPreCull += SpecPreCull; Camera.onPostRender += SpecPostRender; m_specHooked = true;
            }
            SpecFx(true);
            SetMenu(false);
        }

        void SpecStop()
        {
            // Clears the selection, unhooks the callbacks, puts back a camera that is still moved,
            // and re-enables the effects SpecFx disabled.
            m_specOn = false; m_spec = null;
            if (m_specHooked) { Camera.onPreCull -= SpecPreCull; Camera.onPostRender -= SpecPostRender; m_specHooked = false; }
            SpecRestore(); SpecFx(false);
        }

        void SpecSet(Agent a)
        {
            // m_specDeadSince −1 means the agent is not dead. Eye and rotation are set at once
            // rather than smoothed, so switching fighters does not sweep the camera across the
            // field.
            m_spec = a; m_specDeadSince = -1f;
            m_specEye = SpecEyePos(a);
            m_specRot = Quaternion.LookRotation(SpecLookDir(a, m_specEye), Vector3.up);
        }

        // step: +1 вперёд по списку, -1 назад; следующий живой, иначе конец.
        void SpecCycle(int step)
        {
            if (m_agents.Count == 0) { SpecStop(); return; }
            int start = m_spec != null ? m_agents.IndexOf(m_spec) : -1;
            for (int i = 1; i <= m_agents.Count; ++i)
            {
                // The double modulo keeps k non-negative, because C# % returns a negative result
                // for a negative left side: with start 0, step −1 and 5 agents, i = 1 gives 4.
                // Since i goes up to Count, the current agent is tried last.
                int k = ((start + step * i) % m_agents.Count + m_agents.Count) % m_agents.Count;
                if (SpecAlive(m_agents[k])) { SpecSet(m_agents[k]); return; }
            }
            SpecStop();
        }

        // Глаза бойца: центр коллайдера головы (по его размеру - ближний план), иначе голова, сдвинутая на 15 см от туловища.
        Vector3 SpecEyePos(Agent a)
        {
            Transform h = a.data.head;
            Collider col = h.GetComponent<Collider>();
            if (col != null && col.enabled)
            {
                Bounds bb = col.bounds;
                float r = Mathf.Max(bb.extents.x, Mathf.Max(bb.extents.y, bb.extents.z));
                // The near plane is set just past the head's largest half-extent: an extent of
                // 0.12 gives 0.12 × 1.2 + 0.06 = 0.204, clamped to 0.12–0.8.
                m_specNear = Mathf.Clamp(r * 1.2f + 0.06f, 0.12f, 0.8f);
                return bb.center;
            }
            Vector3 fromTorso = a.data.torso != null ? (h.position - a.data.torso.position).normalized : Vector3.up;
            m_specNear = 0.3f;
            return h.position + fromTorso * 0.15f;
        }

        // Куда смотреть: на главную цель, если она не вплотную и не дальше 150 м, иначе - вперёд по телу.
        Vector3 SpecLookDir(Agent a, Vector3 eye)
        {
            Vector3 dir = a.data.characterForwardObject != null ? a.data.characterForwardObject.forward : a.data.head.forward;
            Rigidbody tgt = a.data.targetMainRig;
            if (tgt != null)
            {
                Vector3 d = tgt.position - eye;
                // 0.25 and 22500 are squared lengths, meaning 0.5 m and 150 m.
                if (d.sqrMagnitude > 0.25f && d.sqrMagnitude < 22500f) dir = d;
            }
            // Falls back to Vector3.forward so LookRotation never gets a zero vector.
            if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
            return dir.normalized;
        }

        void SpecTick()
        {
            if (!m_specOn) return;
            if (!Running) { SpecStop(); return; }
            // When any agent is possessed, spectating stops.
            foreach (Agent a in m_agents) if (a.api != null && a.api.IsPossessed) { SpecStop(); return; }
            if (!SpecAlive(m_spec))
            {
                // After the spectated agent dies, the camera holds its last eye for 1.5 s of
                // unscaled time, then moves on to the next live agent.
                if (m_specDeadSince < 0f) m_specDeadSince = Time.unscaledTime;
                if (Time.unscaledTime - m_specDeadSince > 1.5f) SpecCycle(1);
                return;
            }
            // Smoothing factors of 1 − e^(−k·dt) do not depend on frame rate. At 60 fps that is
            // about 0.34 per frame for position and 0.08 for rotation. Capping dt at 0.1 limits
            // the jump after a hitch.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            m_specEye = Vector3.Lerp(m_specEye, SpecEyePos(m_spec), 1f - Mathf.Exp(-dt * 25f));
            Quaternion target = Quaternion.LookRotation(SpecLookDir(m_spec, m_specEye), Vector3.up);
            m_specRot = Quaternion.Slerp(m_specRot, target, 1f - Mathf.Exp(-dt * 5f));
        }

        void SpecPreCull(Camera c) { SpecApply(c); }
        // Подмена: двигаем только главную игровую камеру, всех прочих не трогаем.
        bool SpecApply(Camera c)
        {
            // During the 1.5 s after death m_specDeadSince is set, so the camera keeps showing the
            // last eye.
            if (!m_specOn || c == null || (!SpecAlive(m_spec) && m_specDeadSince < 0f)) return false;
            Camera view = MainCam.instance != null ? MainCam.instance.m_camera : Camera.main;
            if (c != view) return false;
            // Restoring any earlier move first makes sure the saved pose is the camera's own pose
            // and not the eye.
            if (m_specMoved) SpecRestore();
            m_specCam = c;
            m_specSavedPos = c.transform.position; m_specSavedRot = c.transform.rotation; m_specSavedNear = c.nearClipPlane;
            m_specMoved = true;
            c.transform.SetPositionAndRotation(m_specEye, m_specRot);
            c.nearClipPlane = m_specNear;
            return true;
        }

        // Пост-эффекты (размытие в движении, глубина резкости) гасим на время вида глазами и потом возвращаем.
        void SpecFx(bool off)
        {
            try
            {
                // Re-enabling sets active back to true only on the settings this code switched
                // off, then empties the list.
                if (!off) { foreach (object o in m_specFx) { var f = o.GetType().GetField("active"); if (f != null) f.SetValue(o, true); } m_specFx.Clear(); return; }
                // The post-processing type is found by name through reflection, so nothing happens
                // when that assembly is not loaded.
                var TPV = Type.GetType("UnityEngine.Rendering.PostProcessing.PostProcessVolume, Unity.Postprocessing.Runtime");
                if (TPV == null) return;
                foreach (Object v in Object.FindObjectsOfType(TPV))
                    foreach (string fn in new[] { "sharedProfile", "profile" })
                    {
                        object pf = TPV.GetField(fn) != null ? TPV.GetField(fn).GetValue(v) : null; if (pf == null) continue;
                        var settings = pf.GetType().GetField("settings") != null ? pf.GetType().GetField("settings").GetValue(pf) as System.Collections.IList : null; if (settings == null) continue;
                        foreach (object s in settings)
                        {
                            if (s == null) continue; string tn = s.GetType().Name; if (tn != "MotionBlur" && tn != "DepthOfField") continue;
                            var act = s.GetType().GetField("active"); if (act == null) continue;
                            // Only effects that are active now get disabled and recorded. The
                            // Contains check stops a settings object shared between profile and
                            // sharedProfile, or between volumes, from being recorded twice.
                            if ((bool)act.GetValue(s) && !m_specFx.Contains(s)) { act.SetValue(s, false); m_specFx.Add(s); }
                        }
                    }
            }
            catch (Exception ex) { TacticalPlugin.Log.LogWarning("Spectate: post effects: " + ex.Message); }
        }
        /// <summary>
        /// Only the camera that SpecApply moved is put back.
        /// </summary>
        void SpecPostRender(Camera c) { if (c != null && c == m_specCam) SpecRestore(); }

        void SpecRestore()
        {
            if (!m_specMoved || m_specCam == null) { m_specMoved = false; return; }   // камера уничтожена: возвращать нечего
            m_specCam.transform.SetPositionAndRotation(m_specSavedPos, m_specSavedRot);
            m_specCam.nearClipPlane = m_specSavedNear;
            m_specMoved = false;
        }

        // ---------------- Спектейт: интерфейс ----------------

        string SpecName(Agent a)
        {
            if (a == null) return "";
            string tn = a.team == 0 ? Loc.T("красный") : Loc.T("синий");
            string kind = a.ranged ? Loc.T("стрелок") : (a.isRider ? Loc.T("всадник") : Loc.T("ближник"));
            string dead = SpecAlive(a) ? "" : Loc.T(" (погиб)");
            return tn + " " + kind + ", " + Mathf.RoundToInt(a.cost) + Loc.T(" монет") + dead;
        }

        // Верхняя строка во время вида глазами: один боец, пролистывание, выход.
        void DrawSpectateBar()
        {
            if (!m_specOn) return;
            float w = 520f;
            // The bar is 520 px wide, centred, and 8 px from the top.
            GUILayout.BeginArea(new Rect((Screen.width - w) * 0.5f, 8f, w, 34f), GUI.skin.box);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("◀", GUILayout.Width(36f), GUILayout.Height(26f))) SpecCycle(-1);
            GUILayout.Label(Loc.T("Глазами: ") + SpecName(m_spec), m_style, GUILayout.Height(26f));
            if (GUILayout.Button("▶", GUILayout.Width(36f), GUILayout.Height(26f))) SpecCycle(1);
            if (GUILayout.Button(Loc.T("Выйти"), GUILayout.Width(70f), GUILayout.Height(26f))) SpecStop();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        void DrawSpectateRow()
        {
            GUILayout.Label(Loc.T("Вид глазами бойца"), m_mName);
            GUILayout.BeginHorizontal();
            if (!m_specOn)
            {
                if (GUILayout.Button(new GUIContent(Loc.T("Смотреть глазами бойца"), Loc.T("Камера встаёт в голову бойца, на которого ты сейчас смотришь (ближе всего к центру экрана). Ты им не управляешь: он воюет сам.")), m_mTab, GUILayout.Height(26f))) SpecStart();
            }
            else
            {
                if (GUILayout.Button(new GUIContent("◀ " + Loc.T("Предыдущий"), Loc.T("Смотреть глазами предыдущего бойца.")), m_mTab, GUILayout.Height(26f))) SpecCycle(-1);
                if (GUILayout.Button(new GUIContent(Loc.T("Следующий") + " ▶", Loc.T("Смотреть глазами следующего бойца.")), m_mTab, GUILayout.Height(26f))) SpecCycle(1);
                if (GUILayout.Button(new GUIContent(Loc.T("Выйти из вида"), Loc.T("Вернуть обычную камеру.")), m_mTabOn, GUILayout.Height(26f))) SpecStop();
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(m_specOn ? (Loc.T("Сейчас: ") + SpecName(m_spec)) : Loc.T("Наведи камеру на бойца и нажми. Вверху экрана будут кнопки ◀ ▶ и «Выйти»."), m_mHint);
            GUILayout.Space(6f);
        }

        // ---------------- Подмога бойцам на лестницах ----------------
        // Если впереди ступенька вверх, опорную ногу толкаем на её высоту, бедро и тело чуть подтягиваем вверх и вперёд.
        // На спуске только не даём упасть.
        void StairsFixed()
        {
            // Needs a non-zero m_mask for its raycasts; below, agents are skipped when limp
            // (ragdollControl < 0.3 or muscleControl < 0.2) or when they lack a hip or a
            // movement-direction object.
            if (!C.StairAssist.Value || m_mask == 0) return;
            ++m_stairTick;
            float now = Time.time, strength = C.StairStrength.Value;
            foreach (Agent a in m_agents)
            {
                DataHandler d = a.data;
                if (d == null || d.Dead || a.downed || d.hip == null || d.groundedMovementDirectionObject == null || d.ragdollControl < 0.3f || d.muscleControl < 0.2f) continue;
                if (a.spPhase == 2) { d.cantFallForSeconds = Mathf.Max(d.cantFallForSeconds, 0.4f); continue; } // в паузе - чтобы не упал
                Vector3 vel = d.hip.velocity; vel.y = 0f;
                // Under 0.3 m/s of flat speed (0.09 squared) the agent counts as standing;
                // stairDir is cleared only when StairPace is idle.
                if (vel.sqrMagnitude < 0.09f) { if (a.spPhase == 0) a.stairDir = 0; continue; } // стоит на месте
                Vector3 dir = d.groundedMovementDirectionObject.forward; dir.y = 0f;
                if (dir.sqrMagnitude < 1e-3f) continue;
                dir.Normalize();
                // The probe runs when m_stairTick + a.uf is a multiple of 5, so a given agent
                // probes once every five calls.
                if ((m_stairTick + a.uf) % 5 == 0) StairProbe(a, d.hip.position, dir, now);
                // stairUntil lies 0.4 s past the last positive probe, which carries the assist
                // over the calls between probes.
                if (now > a.stairUntil || a.stairDir == 0) continue; // ступеньки сейчас нет
                d.cantFallForSeconds = Mathf.Max(d.cantFallForSeconds, 0.4f);
                if (a.stairDir < 0 || now < a.stairCd) continue; // спуск или пауза после неудачного толчка
                float push = strength * d.muscleControl;
                if (a.stairFoot != d.isRight) { a.stairFoot = d.isRight; a.stairPush = 0f; }
                Transform footT = d.isRight ? d.footRight : d.footLeft;
                Transform thighT = d.isRight ? d.legRight : d.legLeft;
                Rigidbody foot = footT != null ? footT.GetComponent<Rigidbody>() : null;
                if (foot != null)
                {
                    // Worked example: with a step top of 1.20 and the foot at 1.05, err is 0.27
                    // and ps 0.9, giving an upward acceleration of (35 + 99) × push.
                    float footGoalY = a.stairTop + 0.12f;
                    float err = footGoalY - foot.position.y;   // положительный - нога ниже верха ступени
                    if (err > 0f)
                    {
                        // Stall time builds while the foot rises slower than 0.25 m/s and drains
                        // otherwise; after 0.7 s of stall, pushing stops for 2 s.
                        if (foot.velocity.y < 0.25f) a.stairPush += Time.fixedDeltaTime;
                        else a.stairPush = Mathf.Max(0f, a.stairPush - Time.fixedDeltaTime);
                        if (a.stairPush > 0.7f) { a.stairPush = 0f; a.stairCd = now + 2f; continue; } // нога не поднимается: пауза
                        float ps = Mathf.Clamp01(err / 0.3f);
                        foot.AddForce((Vector3.up * (35f + 110f * ps) + dir * 8f) * push, ForceMode.Acceleration);
                    }
                    else { a.stairPush = 0f; foot.AddForce(dir * 12f * push, ForceMode.Acceleration); } // нога уже выше: только вперёд
                    Rigidbody thigh = thighT != null ? thighT.GetComponent<Rigidbody>() : null;
                    // The thigh is lifted only while the foot is still below the target height.
                    if (thigh != null && err > 0f) thigh.AddForce((Vector3.up * 45f + dir * 6f) * push, ForceMode.Acceleration);
                }
                // Hip lift scales with step height: the factor is clamp01(rise / 0.25 + 0.3), so a
                // 0.1 m rise gives 0.7 and 0.175 m or more gives 1. Descents never reach this
                // line.
                d.hip.AddForce((Vector3.up * 9f + dir * 4f) * push * Mathf.Clamp01(a.stairRise / 0.25f + 0.3f), ForceMode.Acceleration);
            }
        }

        // Неторопливый подъём: после нескольких ступенек подряд - короткая пауза.
        // Враг рядом или недавний урон - идёт без пауз.
        void StairPace(Agent a, float now)
        {
            // Any disabling condition resets spPhase to 0, which ends a running pause at once.
            if (!C.StairPace.Value || !C.StairAssist.Value || a.data == null || a.downed || a.data.hip == null || (a.api != null && a.api.IsPossessed)) { a.spPhase = 0; return; }
            // threat, meaning an enemy within StairPaceEnemyRange or damage in the last 2 s,
            // cancels pausing.
            bool threat = (a.nearestEnemy != null && a.nearestEnemyDist < C.StairPaceEnemyRange.Value) || now - a.nfHurtAt < 2f;
            float hipY = a.data.hip.position.y;
            if (a.spPhase == 2)   // пауза: стоит, пока не выйдет время или не появится угроза
            {
                // During a pause, forceStop and a zero speed are set on every call; StairsFixed
                // keeps the agent from falling in phase 2.
                if (now < a.spUntil && !threat) { a.forceStop = true; a.absSpeed = 0f; return; }
                a.spPhase = 1; a.spStepStart = now; a.spBaseY = hipY; a.spSteps = 0;
                // stairUntil is extended by 0.6 s so the up-step state lasts until the next probe
                // after walking resumes.
                a.stairUntil = Mathf.Max(a.stairUntil, now + 0.6f);
                return;
            }
            // climbing is true only for an up step seen no more than 0.6 s past stairUntil.
            bool climbing = a.stairDir > 0 && now < a.stairUntil + 0.6f;
            bool walk = a.absSpeed != 0f && !a.forceStop && (a.hasNavDest || a.steer);
            if (!climbing || !walk || threat) { a.spPhase = 0; return; }
            // The first call only records a base height; counting steps starts on the next call.
            if (a.spPhase == 0) { a.spPhase = 1; a.spStepStart = now; a.spBaseY = hipY; a.spSteps = 0; return; }
            // Ступенька засчитана, если бедро поднялось на 3/4 её высоты (не меньше 8 см) или прошло 1.2 с.
            float tgt = Mathf.Max(0.08f, a.stairRise * 0.75f);
            // A 0.2 m rise gives a target of 0.15 m, and a 0.05 m rise is floored at 0.08 m.
            if (hipY - a.spBaseY >= tgt || now - a.spStepStart > 1.2f)
            {
                ++a.spSteps; a.spBaseY = hipY; a.spStepStart = now;
                if (a.spSteps >= C.StairStepsPerPause.Value)
                {
                    // The pause is StairPauseMs ±10%: 800 ms gives 0.72–0.88 s.
                    a.spPhase = 2; a.spSteps = 0; a.spUntil = now + C.StairPauseMs.Value / 1000f * UnityEngine.Random.Range(0.9f, 1.1f);
                }
            }
        }

        // Проба перед телом: земля под бедром, затем три точки по ходу через 22 см.
        // Подъём 7-50 см с ровным верхом и свободным воздухом над ним - ступенька вверх, такой же перепад вниз - спуск.
        void StairProbe(Agent a, Vector3 hip, Vector3 dir, float now)
        {
            RaycastHit down;
            // The ground ray starts 0.3 m above the hip and reaches 2.3 m below it; with no ground
            // there is no step.
            if (!Physics.Raycast(hip + Vector3.up * 0.3f, Vector3.down, out down, 2.6f, m_mask)) { a.stairDir = 0; return; }
            // Стена впереди - не ступенька.
            if (IsWallAhead(hip, dir, 0.6f, down.point.y) || IsWallAhead(hip + Vector3.up * 0.5f, dir, 0.8f, down.point.y))
            { a.stairDir = 0; a.stairUntil = 0f; return; }
            int dsign = 0; float rise = 0f, ftop = down.point.y;
            // Samples are 0.22, 0.44 and 0.66 m ahead, each cast down 3.4 m from 1 m above hip
            // height; the first up or down result ends the loop.
            for (int i = 1; i <= 3 && dsign == 0; ++i)
            {
                RaycastHit front;
                if (!Physics.Raycast(hip + dir * (0.22f * i) + Vector3.up * 1.0f, Vector3.down, out front, 3.4f, m_mask)) continue;
                // A normal.y of 0.93 allows a tilt of about 21.6° at most.
                if (front.normal.y < 0.93f) continue; // поверхность неровная - не ступень
                float dh = front.point.y - down.point.y;
                if (dh > 0.07f && dh < 0.5f)
                {
                    // над ступенькой должно быть свободно, и путь к ней на её уровне не перекрыт
                    if (Physics.Raycast(front.point + Vector3.up * 0.05f, Vector3.up, 1.5f, m_mask)) continue;
                    if (Physics.Linecast(new Vector3(hip.x, front.point.y + 0.2f, hip.z), front.point + Vector3.up * 0.2f, m_mask)) continue;
                    rise = dh; ftop = front.point.y; dsign = 1;
                }
                else if (dh < -0.07f && dh > -0.5f) dsign = -1; // спуск
            }
            // A hit stores the direction, the rise (0 on descent), the top (ground height on
            // descent) and a 0.4 s hold; without a hit, stairDir is cleared only after that hold
            // runs out.
            if (dsign != 0) { a.stairDir = dsign; a.stairRise = rise; a.stairTop = ftop; a.stairUntil = now + 0.4f; }
            else if (now > a.stairUntil) a.stairDir = 0;
        }

        // Стена впереди: крутая поверхность, за которой нет верха либо он выше 55 см над землёй.
        bool IsWallAhead(Vector3 from, Vector3 dir, float dist, float groundY)
        {
            RaycastHit wall;
            if (!Physics.Raycast(from, dir, out wall, dist, m_mask)) return false;
            if (wall.normal.y > 0.5f) return false; // пологая поверхность
            RaycastHit top;
            // The top probe starts 12 cm past the hit and 1.2 m up, then reaches down 1.4 m;
            // finding no surface counts as a wall.
            if (!Physics.Raycast(wall.point + dir * 0.12f + Vector3.up * 1.2f, Vector3.down, out top, 1.4f, m_mask)) return true;
            if (top.point.y > wall.point.y + 1f) return true;
            if (top.distance < 0.05f) return true; // луч начался внутри препятствия
            // With the ground at 0, a top at 0.4 m is not a wall, but one at 0.6 m is.
            return top.point.y - groundY > 0.55f;
        }
    }
}
