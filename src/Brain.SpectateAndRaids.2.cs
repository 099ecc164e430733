using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Entities;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// The last-frame grace in SpecTick and SpecApply relies on this returning false as soon as
        /// the head or unit is gone, not only on death.
        /// </summary>
        private bool SpecAlive(Agent a)
        {
            return a != null && a.data != null && !a.data.Dead && a.data.head != null && a.unit != null;
        }

        // take the NPC's eyes
        private void SpecStart()
        {
            // A cheap early out before any projection work; the same message is shown again below
            // when every fighter turns out to be dead.
            if (!Running || m_agents.Count == 0) { MenuMsg(Loc.T("Нет бойцов на поле - начни бой.")); return; }
            var cam = MainCam.instance != null ? MainCam.instance.m_camera : Camera.main;
            Agent best = null;
            float bestScore = float.MaxValue;
            foreach (var a in m_agents)
            {
                if (!SpecAlive(a)) continue;
                float score;
                if (cam != null)
                {
                    // Lower scores win. An on-screen fighter scores at most 50 (0.5 squared offset
                    // times 100) plus a hundredth of its depth. A fighter behind the camera scores
                    // at least 1000, so any visible fighter beats it. Example: viewport (0.6, 0.5,
                    // 20) gives 0.01*100 + 0.2 = 1.2.
                    Vector3 vp = cam.WorldToViewportPoint(a.data.head.position);
                    score = vp.z <= 0f ? 1000f + vp.z * -1f
                        : new Vector2(vp.x - 0.5f, vp.y - 0.5f).sqrMagnitude * 100f + vp.z * 0.01f;
                }
                else score = 0f;
                // Strict less-than keeps the first one found on a tie. Without a camera every
                // score is 0, so the first living fighter is taken.
                if (score < bestScore) { bestScore = score; best = a; }
            }
            if (best == null) { MenuMsg(Loc.T("Нет бойцов на поле - начни бой.")); return; }
            SpecSet(best);
            m_specOn = true;
            // The flag keeps repeated starts from subscribing the handlers twice, which would move
            // the camera twice per render.
            if (!m_specHooked)
            {
                Camera.onPreCull += SpecPreCull;
                Camera.onPostRender += SpecPostRender;
                m_specHooked = true;
            }
            SpecFx(true);
            SetMenu(false);
        }

        private void SpecStop()
        {
            m_specOn = false;
            m_spec = null;
            if (m_specHooked)
            {
                Camera.onPreCull -= SpecPreCull;
                Camera.onPostRender -= SpecPostRender;
                m_specHooked = false;
            }
            SpecRestore();
            SpecFx(false);
        }

        /// <summary>
        /// Snaps eye and rotation at once so the smoothing in SpecTick starts from the new fighter,
        /// not from the last one.
        /// </summary>
        private void SpecSet(Agent a)
        {
            m_spec = a;
            m_specDeadSince = -1f;
            m_specEye = SpecEyePos(a);
            m_specRot = Quaternion.LookRotation(SpecLookDir(a, m_specEye), Vector3.up);
        }

        // step = ±1 around the fighter list, from the one being watched
        private void SpecCycle(int step)
        {
            if (m_agents.Count == 0) { SpecStop(); return; }
            // IndexOf gives -1 when the watched fighter has left the list, so stepping starts from
            // either end of the list.
            int start = m_spec != null ? m_agents.IndexOf(m_spec) : -1;
            for (int k = 1; k <= m_agents.Count; k++)
            {
                // The double modulo keeps negative steps in range. Example: Count 5, start 0, step
                // -1 gives (-1 % 5 + 5) % 5 = 4. k runs up to Count, so the current fighter is
                // reached last, and only when no other is alive.
                int i = ((start + step * k) % m_agents.Count + m_agents.Count) % m_agents.Count;
                if (SpecAlive(m_agents[i])) { SpecSet(m_agents[i]); return; }
            }
            SpecStop();
        }

        private Vector3 SpecEyePos(Agent a)
        {
            Transform head = a.data.head;
            Collider hc = head.GetComponent<Collider>();
            if (hc != null && hc.enabled)
            {
                Bounds b = hc.bounds;
                float big = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z));
                // The near plane must clear the fighter's own head mesh. Example: a largest extent
                // of 0.15 gives 0.15*1.2 + 0.06 = 0.24. The clamp keeps it between 0.12 and 0.8.
                // This also sets m_specNear as a side effect.
                m_specNear = Mathf.Clamp(big * 1.2f + 0.06f, 0.12f, 0.8f);
                return b.center;   // head center is inside it
            }
            // With no usable collider, the eye sits 0.15 m past the head along the torso-to-head
            // line.
            Vector3 outward = a.data.torso != null ? (head.position - a.data.torso.position).normalized : Vector3.up;
            m_specNear = 0.3f;
            return head.position + outward * 0.15f;
        }

        // where the NPC can see right now, not where it will be
        private Vector3 SpecLookDir(Agent a, Vector3 eye)
        {
            Vector3 forward = a.data.characterForwardObject != null ? a.data.characterForwardObject.forward : a.data.head.forward;
            Rigidbody t = a.data.targetMainRig;
            if (t != null)
            {
                Vector3 to = t.position - eye;
                // Only targets between 0.5 m and 150 m are used (0.25 and 22500 are those
                // distances squared). Anything closer gives an unstable direction.
                if (to.sqrMagnitude > 0.25f && to.sqrMagnitude < 22500f) forward = to;
            }
            // LookRotation cannot take a zero vector.
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            return forward.normalized;
        }

        private void SpecTick()
        {
            if (!m_specOn) return;
            if (!Running) { SpecStop(); return; }
            foreach (var a in m_agents)
                if (a.api != null && a.api.IsPossessed) { SpecStop(); return; }   // somebody took the camera away from us
            if (!SpecAlive(m_spec))
            {
                // give the view a moment on the fallen one, then move on
                if (m_specDeadSince < 0f) m_specDeadSince = Time.unscaledTime;
                // Unscaled time, so a paused or slowed game does not stretch the 1.5 s spent on
                // the fallen fighter.
                if (Time.unscaledTime - m_specDeadSince > 1.5f) SpecCycle(1);
                return;
            }
            // A long frame is capped at 0.1 s so a hitch does not snap the view. 1 - exp(-dt*k)
            // keeps the smoothing the same at any frame rate. At 60 fps the eye covers about 34%
            // of the gap per frame and the rotation about 8%.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            m_specEye = Vector3.Lerp(m_specEye, SpecEyePos(m_spec), 1f - Mathf.Exp(-dt * 25f));
            Quaternion want = Quaternion.LookRotation(SpecLookDir(m_spec, m_specEye), Vector3.up);
            m_specRot = Quaternion.Slerp(m_specRot, want, 1f - Mathf.Exp(-dt * 5f));
        }

        private void SpecPreCull(Camera c) { SpecApply(c); }

        // only the main camera - never split screen's second one
        private bool SpecApply(Camera c)
        {
            if (!m_specOn || c == null) return false;
            // While the grace period runs, the dead fighter's view is still drawn.
            if (!SpecAlive(m_spec) && m_specDeadSince < 0f) return false;
            var main = MainCam.instance != null ? MainCam.instance.m_camera : Camera.main;
            if (c != main) return false;
            // If the last move was not undone, restore it first so the saved pose is the real
            // camera and not the fighter's eye.
            if (m_specMoved) SpecRestore();
            m_specCam = c;
            m_specSavedPos = c.transform.position;
            m_specSavedRot = c.transform.rotation;
            m_specSavedNear = c.nearClipPlane;
            m_specMoved = true;
            // The camera is moved only between pre-cull and post-render. SpecPostRender puts it
            // back, so the game's own camera logic never sees the moved pose.
            c.transform.SetPositionAndRotation(m_specEye, m_specRot);
            c.nearClipPlane = m_specNear;
            return true;
        }

        /// <summary>
        /// off=true turns effects off and records them; off=false turns back on only the recorded
        /// ones. Reflection avoids a build-time dependency on the post-processing package.
        /// </summary>
        private void SpecFx(bool off)
        {
            try
            {
                if (!off)
                {
                    foreach (var e in m_specFx)
                    { var f = e.GetType().GetField("active"); if (f != null) f.SetValue(e, true); }
                    m_specFx.Clear();
                    return;
                }
                Type tVol = Type.GetType("UnityEngine.Rendering.PostProcessing.PostProcessVolume, Unity.Postprocessing.Runtime");
                if (tVol == null) return;   // no PP in this build
                foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(tVol))
                {
                    // Both profile fields are scanned. When they share a profile, Contains stops a
                    // setting from being recorded twice.
                    foreach (var fname in new[] { "sharedProfile", "profile" })
                    {
                        object prof = tVol.GetField(fname)?.GetValue(obj);
                        if (prof == null) continue;
                        var set = prof.GetType().GetField("settings")?.GetValue(prof) as System.Collections.IList;
                        if (set == null) continue;
                        foreach (object s in set)
                        {
                            if (s == null) continue;
                            string tn = s.GetType().Name;
                            if (tn != "MotionBlur" && tn != "DepthOfField") continue;
                            var f = s.GetType().GetField("active");
                            // Settings that were already inactive are not recorded, so restoring
                            // never turns on an effect the scene had off.
                            if (f == null || !(bool)f.GetValue(s) || m_specFx.Contains(s)) continue;
                            f.SetValue(s, false);
                            m_specFx.Add(s);
                        }
                    }
                }
            }
            catch (Exception e) { TacticalPlugin.Log.LogWarning("Spectate: post effects: " + e.Message); }
        }

        private void SpecPostRender(Camera c)
        {
            if (c != null && c == m_specCam) SpecRestore();
        }

        private void SpecRestore()
        {
            // The flag is cleared even without a camera, so the next SpecApply does not try to
            // restore a pose that was never saved.
            if (!m_specMoved || m_specCam == null) { m_specMoved = false; return; }
            m_specCam.transform.SetPositionAndRotation(m_specSavedPos, m_specSavedRot);
            m_specCam.nearClipPlane = m_specSavedNear;
            m_specMoved = false;
        }

        private string SpecName(Agent a)
        {
            if (a == null) return "";
            // Team 0 is red; any other team shows as blue.
            string side = a.team == 0 ? Loc.T("красный") : Loc.T("синий");
            string kind = a.ranged ? Loc.T("стрелок") : (a.isRider ? Loc.T("всадник") : Loc.T("ближник"));
            string dead = SpecAlive(a) ? "" : Loc.T(" (погиб)");
            return side + " " + kind + ", " + Mathf.RoundToInt(a.cost) + Loc.T(" монет") + dead;
        }

        private void DrawSpectateBar()
        {
            if (!m_specOn) return;
            float w = 520, h = 34, x = (Screen.width - w) * 0.5f, y = 8;
            GUILayout.BeginArea(new Rect(x, y, w, h), GUI.skin.box);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("◀", GUILayout.Width(36), GUILayout.Height(26))) SpecCycle(-1);
            GUILayout.Label(Loc.T("Глазами: ") + SpecName(m_spec), m_style, GUILayout.Height(26));
            if (GUILayout.Button("▶", GUILayout.Width(36), GUILayout.Height(26))) SpecCycle(1);
            if (GUILayout.Button(Loc.T("Выйти"), GUILayout.Width(70), GUILayout.Height(26))) SpecStop();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        // command pad section: spectate
        private void DrawSpectateRow()
        {
            GUILayout.Label(Loc.T("Вид глазами бойца"), m_mName);
            GUILayout.BeginHorizontal();
            if (!m_specOn)
            {
                if (GUILayout.Button(new GUIContent(Loc.T("Смотреть глазами бойца"),
                        Loc.T("Камера встаёт в голову бойца, на которого ты сейчас смотришь (ближе всего к центру экрана). Ты им не управляешь: он воюет сам.")), m_mTab,
                        GUILayout.Height(26)))
                    SpecStart();
            }
            else
            {
                if (GUILayout.Button(new GUIContent("◀ " + Loc.T("Предыдущий"), Loc.T("Смотреть глазами предыдущего бойца.")), m_mTab, GUILayout.Height(26))) SpecCycle(-1);
                if (GUILayout.Button(new GUIContent(Loc.T("Следующий") + " ▶", Loc.T("Смотреть глазами следующего бойца.")), m_mTab, GUILayout.Height(26))) SpecCycle(1);
                if (GUILayout.Button(new GUIContent(Loc.T("Выйти из вида"), Loc.T("Вернуть обычную камеру.")), m_mTabOn, GUILayout.Height(26))) SpecStop();
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(m_specOn ? Loc.T("Сейчас: ") + SpecName(m_spec)
                                     : Loc.T("Наведи камеру на бойца и нажми. Вверху экрана будут кнопки ◀ ▶ и «Выйти»."), m_mHint);
            GUILayout.Space(6);
        }

        // ---- stairs ----

        // lift the stepping foot onto a step the ragdoll would otherwise stub its toe on
        private void StairsFixed()
        {
            // m_mask 0 would make every probe miss.
            if (!C.StairAssist.Value || m_mask == 0) return;   // follow the main toggle
            m_stairTick++;
            float now = Time.time;
            float gain = C.StairStrength.Value;   // read once per tick
            foreach (var a in m_agents)
            {
                DataHandler d = a.data;
                if (d == null || d.Dead || a.downed || d.hip == null) continue;
                if (d.groundedMovementDirectionObject == null) continue;   // what she walks along
                if (d.ragdollControl < 0.3f || d.muscleControl < 0.2f) continue;
                // Phase 2 is the pause set by StairPace. Fall protection is kept, but no forces
                // are applied while she stands.
                if (a.spPhase == 2) { d.cantFallForSeconds = Mathf.Max(d.cantFallForSeconds, 0.4f); continue; }   // pausing on the step
                Vector3 moveVel = d.hip.velocity;
                moveVel.y = 0f;
                // 0.09 is 0.3 m/s squared. The step is forgotten only outside a pace cycle, so a
                // pause does not wipe it.
                if (moveVel.sqrMagnitude < 0.09f) { if (a.spPhase == 0) a.stairDir = 0; continue; }   // standing still
                // where the walk wants her - not where she faces, those differ when she strafes or circles
                Vector3 dir = d.groundedMovementDirectionObject.forward;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.001f) continue;
                dir.Normalize();
                // probing every tick is too much - every fifth, staggered per fighter
                if ((m_stairTick + a.uf) % 5 == 0) StairProbe(a, d.hip.position, dir, now);
                if (now > a.stairUntil || a.stairDir == 0) continue;
                d.cantFallForSeconds = Mathf.Max(d.cantFallForSeconds, 0.4f);   // keep her from toppling on the step
                if (a.stairDir < 0 || now < a.stairCd) continue;   // descents: left alone
                float k = gain * d.muscleControl;
                // When the stepping foot changes, the stall timer starts again for the new foot.
                if (a.stairFoot != d.isRight) { a.stairFoot = d.isRight; a.stairPush = 0f; }   // the foot that got there is on the step now
                Transform foot = d.isRight ? d.footRight : d.footLeft;
                Transform hip = d.isRight ? d.legRight : d.legLeft;
                Rigidbody fr = foot != null ? foot.GetComponent<Rigidbody>() : null;
                if (fr != null)
                {
                    // Aims 0.12 m above the step top. Example: 0.15 m still to go gives 35 +
                    // 110*0.5 = 90 upward, times k.
                    float need = a.stairTop + 0.12f - fr.position.y;
                    if (need > 0f)
                    {
                        // foot not rising for 0.7 s: this step can't be climbed, back off for 2 s
                        a.stairPush = fr.velocity.y < 0.25f ? a.stairPush + Time.fixedDeltaTime
                                                            : Mathf.Max(0f, a.stairPush - Time.fixedDeltaTime);
                        // The timer rises while the foot climbs slower than 0.25 m/s and drains
                        // otherwise. So 0.7 s of net stalling is needed before the 2 s cooldown.
                        if (a.stairPush > 0.7f)
                        {
                            a.stairPush = 0f;
                            a.stairCd = now + 2f;
                            continue;
                        }
                        fr.AddForce((Vector3.up * (35f + 110f * Mathf.Clamp01(need / 0.3f))
                                   + dir * 8f) * k, ForceMode.Acceleration);   // aims just above the top edge of the step
                    }
                    else
                    {
                        a.stairPush = 0f;
                        fr.AddForce(dir * 12f * k, ForceMode.Acceleration);   // up on it already, lean forward
                    }
                    Rigidbody hr = hip != null ? hip.GetComponent<Rigidbody>() : null;
                    if (hr != null && need > 0f)
                        hr.AddForce((Vector3.up * 45f + dir * 6f) * k, ForceMode.Acceleration);
                }
                // Scales with step height. Example: rise 0.1 gives 0.1/0.25 + 0.3 = 0.7; any rise
                // of 0.175 or more gives full strength.
                d.hip.AddForce((Vector3.up * 9f + dir * 4f) * k * Mathf.Clamp01(a.stairRise / 0.25f + 0.3f), ForceMode.Acceleration);
            }
        }

        // how she climbs: quick steps, pauses between, and her own way of doing it
        private void StairPace(Agent a, float now)
        {
            if (!C.StairPace.Value || !C.StairAssist.Value || a.data == null || a.downed || a.data.hip == null
                || (a.api != null && a.api.IsPossessed)) { a.spPhase = 0; return; }   // off with the steps, or somebody drives her
            bool busy = (a.nearestEnemy != null && a.nearestEnemyDist < C.StairPaceEnemyRange.Value)
                     || now - a.nfHurtAt < 2.0f;   // hit recently - somebody is shooting at her
            float h = a.data.hip.position.y;
            if (a.spPhase == 2)   // standing still
            {
                // The pause holds until spUntil and breaks at once when she is busy.
                if (now < a.spUntil && !busy) { a.forceStop = true; a.absSpeed = 0f; return; }
                a.spPhase = 1; a.spStepStart = now; a.spBaseY = h; a.spSteps = 0;
                // Stretches the step window so the climb still counts once the pause ends.
                a.stairUntil = Mathf.Max(a.stairUntil, now + 0.6f);
                return;
            }
            // The extra 0.6 s bridges the gaps between probes.
            bool climbing = a.stairDir > 0 && now < a.stairUntil + 0.6f;
            bool moving = a.absSpeed != 0f && !a.forceStop && (a.hasNavDest || a.steer);
            if (!climbing || !moving || busy) { a.spPhase = 0; return; }
            if (a.spPhase == 0) { a.spPhase = 1; a.spStepStart = now; a.spBaseY = h; a.spSteps = 0; return; }
            float need = Mathf.Max(0.08f, a.stairRise * 0.75f);   // rising this much counts as one step
            // A 1.2 s timeout also counts as a step, so a slow climb still reaches a pause.
            if (h - a.spBaseY >= need || now - a.spStepStart > 1.2f)
            {
                a.spSteps++; a.spBaseY = h; a.spStepStart = now;
                if (a.spSteps >= C.StairStepsPerPause.Value)
                {
                    a.spPhase = 2;
                    a.spSteps = 0;
                    // Example: 800 ms gives a pause between 0.72 and 0.88 s.
                    a.spUntil = now + C.StairPauseMs.Value / 1000f * UnityEngine.Random.Range(0.9f, 1.1f);
                }
            }
        }

        // NOT a raycast upward from the foot: the doorway frame sits above it, the ray stops there
        private void StairProbe(Agent a, Vector3 hip, Vector3 dir, float now)
        {
            // Starts 0.3 m above the hip and reaches 2.3 m below it. No ground means no step.
            if (!Physics.Raycast(hip + Vector3.up * 0.3f, Vector3.down, out var ground, 2.6f, m_mask)) { a.stairDir = 0; return; }
            if (IsWallAhead(hip, dir, 0.6f, ground.point.y) || IsWallAhead(hip + Vector3.up * 0.5f, dir, 0.8f, ground.point.y)) { a.stairDir = 0; a.stairUntil = 0f; return; }   // a wall dead ahead is not the first step
            // the nearest step in front of her, probing outward
            float rise = 0f, top = ground.point.y;
            int dir2 = 0;
            for (int i = 1; i <= 3 && dir2 == 0; i++)
            {
                // Samples 0.22, 0.44 and 0.66 m ahead, each ray cast down from 1 m above the hip.
                // The loop stops at the first step found.
                if (!Physics.Raycast(hip + dir * (0.22f * i) + Vector3.up * 1f, Vector3.down, out var t, 3.4f, m_mask)) continue;
                // Skips surfaces tilted more than about 22 degrees.
                if (t.normal.y < 0.93f) continue;
                float dh = t.point.y - ground.point.y;
                // Steps must rise between 0.07 and 0.5 m. Descents take the same range, with no
                // headroom or wall checks.
                if (dh > 0.07f && dh < 0.5f)
                {
                    if (Physics.Raycast(t.point + Vector3.up * 0.05f, Vector3.up, 1.5f, m_mask)) continue;   // no headroom above it - not a step
                    if (Physics.Linecast(new Vector3(hip.x, t.point.y + 0.2f, hip.z), t.point + Vector3.up * 0.2f, m_mask)) continue;   // there's a wall closer in than this step
                    rise = dh; top = t.point.y; dir2 = 1;
                }
                else if (dh < -0.07f && dh > -0.5f) dir2 = -1;
            }
            // A found step holds for 0.4 s. When none is found, the old one is kept until its
            // window ends, which smooths over single misses.
            if (dir2 != 0) { a.stairDir = dir2; a.stairRise = rise; a.stairTop = top; a.stairUntil = now + 0.4f; return; }
            if (now > a.stairUntil) a.stairDir = 0;
        }

        // a wall, not a step: too steep or too tall to step onto
        private bool IsWallAhead(Vector3 from, Vector3 dir, float dist, float groundY)
        {
            if (!Physics.Raycast(from, dir, out var t, dist, m_mask) || t.normal.y > 0.5f) return false;   // flatter than 60° - not a wall
            // The ray starts 0.12 m past the face and 1.2 m up, reaching 0.2 m below the hit.
            // Finding nothing there means no walkable top.
            if (!Physics.Raycast(t.point + dir * 0.12f + Vector3.up * 1.2f, Vector3.down, out var back, 1.4f, m_mask)) return true;
            // A hit within 0.2 m of the ray start, or at its start, means solid geometry is still
            // overhead.
            if (back.point.y > t.point.y + 1f || back.distance < 0.05f) return true;   // over the rise - a wall/awning edge
            // 0.55 sits just above StairProbe's 0.5 m step limit.
            return back.point.y - groundY > 0.55f;   // too tall a ledge to step onto
        }

        // ---------- group tactics ----------

        public void NoteShot(DataHandler d)
        {
            if (d == null) return;
            Agent a;
            // A handler with no known fighter is ignored.
            if (m_byData.TryGetValue(d, out a)) a.lastShot = Time.time;
        }

        // a shooter that has stood too long without firing moves to a spot with a clear shot
        private bool Stare(Agent a, float now)
        {
            // lastNotStare is reset whenever he can't stare, so the wait below counts only
            // unbroken time in range.
            if (!a.ranged || a.target == null || a.data == null) { a.lastNotStare = now; return false; }
            // a move he decided on is one move - nothing replans him for 3 s
            if (now < a.repoUntil)
            {
                // The move ends early on arrival within 0.8 m, or once he can shoot from where he
                // stands.
                if (Flat(a.pos, a.repoGoal) < 0.8f || (a.data.inRange && a.data.CanSeeTarget && HasLos(a.pos, a.target.pos)))
                { a.repoUntil = 0f; a.lastNotStare = now; return false; }
                SetNav(a, a.repoGoal, "reposition", 1f);
                a.ignoreInRange = true;   // can't judge his standing from here, and doesn't need to - there's no fire to control now
                return true;
            }
            if (Flat(a.pos, a.target.pos) > a.attackRange * 1.05f)
            { a.lastNotStare = now; return false; }
            Weapon w = RangedWeapon(a.data);
            // Example: cooldown 2 with speed 0.5 gives 4 s, so the wait is 6.5 s since the later
            // of his last shot and the last reset.
            float cd = w != null ? Mathf.Clamp(w.internalCooldown / Mathf.Max(0.1f, w.attackSpeedM), 0f, 6f) : 1f;
            if (now - Mathf.Max(a.lastShot, a.lastNotStare) < 2.5f + cd) return false;
            // a spot still in range with a clear line to the target
            a.repoGoal = FindShotSpot(a);
            a.repoUntil = now + 3f;   // stick to it for 3 s
            a.lastNotStare = now;
            a.hasCoverSpot = false;
            a.wcCooldown = now + 6f;   // keep the cover logic from pulling him back
            SetNav(a, a.repoGoal, "reposition", 1f);
            a.ignoreInRange = true;   // can't judge his standing from here, and doesn't need to - there's no fire to control now
            return true;
        }

        //  step sideways or a step closer
        private Vector3 FindShotSpot(Agent a)
        {
            Vector3 head = a.target.pos + Vector3.up * 0.5f;
            Vector3 toT = a.target.pos - a.pos; toT.y = 0f;
            float d = toT.magnitude;
            Vector3 inFwd = d > 0.01f ? toT / d : a.fwd;
            // fallback: a step toward the target
            Vector3 best = Snap(a.pos + inFwd * Mathf.Min(5f, d * 0.5f));
            float bestScore = float.MaxValue;
            if (m_mask == 0) return best;
            // rings 2-7 m out; line of sight from chest height
            foreach (float r in new[] { 2f, 3.5f, 5f, 7f })
            {
                for (int i = 0; i < 12; i++)
                {
                    float an = i * Mathf.PI * 2f / 12f;
                    Vector3 p = a.pos + new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an)) * r;
                    if (Flat(p, a.target.pos) > a.attackRange * 0.95f) continue;
                    Vector3 g = Snap(p);
                    // Drops samples where Snap moved the point more than 1.2 m.
                    if (Flat(g, p) > 1.2f) continue;
                    // Checks from 1.3 m above the snapped ground to 0.5 m above the target's
                    // position.
                    if (!Physics.Linecast(g + Vector3.up * 1.3f, head, m_mask))
                    {
                        float score = r + (Flat(g, a.target.pos) < 5f ? 6f : 0f);
                        if (score < bestScore)
                        {
                            bestScore = score; best = g;
                        }
                    }
                }
                if (bestScore < float.MaxValue) break;   // nearest ring that has one
            }
            return best;
        }

        // ---------- maneuvers (raid, hedgehog) ----------

        private void TacticsUpdate(int t, TeamState tm, TeamState en, float now)
        {
            // Turning maneuvers off releases raiders and drops the ring right away.
            if (!C.Maneuvers.Value)
            {
                if (tm.raid) EndRaid(t, tm, now);
                tm.hedgehog = false;
                return;
            }
            RaidUpdate(t, tm, en, now);
            HedgehogUpdate(t, tm, en, now);
        }

        // a cavalry raid on the enemy's archers when they have enough of them
        private void RaidUpdate(int t, TeamState tm, TeamState en, float now)
        {
            int archers = 0;
            // Every ranged enemy is counted, downed ones too.
            foreach (var a in m_team[1 - t]) if (a.ranged) archers++;
            if (tm.raid)
            {
                int n = 0;
                foreach (var a in m_team[t]) if (a.sqGroup == 3 && !a.downed) n++;
                // archers are down or line ate the cavalry - the raid is over
                if (n == 0 || archers == 0 || now - tm.raidSince > 35f || tm.hedgehog) EndRaid(t, tm, now);
                return;
            }
            if (now < tm.nextRaid) return;
            // A raid is considered at most every 4 s.
            tm.nextRaid = now + 4f;
            if (archers < 3 || en.rangedShare < 0.3f || tm.phase == OrgPhase.Brawl || tm.hedgehog) return;
            float dist = Flat(en.rangedCenter, tm.center);
            // 15 to 130 m between the archers' center and our own.
            if (dist < 15f || dist > 130f) return;   // nothing to tag, or too far to outrun the shot
            // cavalry's own order wins where he's already on one
            int avail = 0;
            Agent leader = null;
            foreach (var c in m_team[t])
                if (c.role == Role.Cavalry && c.active && !c.downed && c.sqGroup == 0 && c.pOrder == PlayerOrder.None
                    && c.rescueTarget == null && avail < 8) avail++;
            if (avail < 2) return;   // a raid needs at least two riders
            avail = 0;
            foreach (var c in m_team[t])
            {
                if (!(c.role == Role.Cavalry && c.active && !c.downed && c.sqGroup == 0 && c.pOrder == PlayerOrder.None
                    && c.rescueTarget == null && avail < 8)) continue;
                c.sqGroup = 3;
                avail++;
                if (leader == null || c.courage > leader.courage) leader = c;
            }
            tm.raid = true;
            tm.raidSince = now;
            // 1 flanks to the right of the line toward the archers, -1 to the left.
            tm.raidSide = UnityEngine.Random.value < 0.5f ? 1 : -1;
            tm.nextOrder = 0f;
            Order(tm, MainLeader(tm) ?? leader, Pick(s_raidOrder), now);
            if (C.Comms.Value && leader != null) SayLater(leader, Pick(s_raidGo), 1.0f);
        }

        private void EndRaid(int t, TeamState tm, float now)
        {
            tm.raid = false;
            // 30 s before another raid can start.
            tm.nextRaid = now + 30f;
            foreach (var a in m_team[t]) if (a.sqGroup == 3) a.sqGroup = 0;
        }

        // one raider's move: close to an enemy archer -> strike him; else ride around their flank
        private bool RaidDecide(Agent a, TeamState tm, float now)
        {
            if (!tm.raid) { a.sqGroup = 0; return false; }
            TeamState en = m_teams[1 - a.team];
            Agent tag = null;
            float best = float.MaxValue;
            foreach (var o in m_team[1 - a.team])
                if (o.ranged)
                {
                    float d = Flat(a.pos, o.pos);
                    if (d < best) { best = d; tag = o; }
                }
            if (tag == null) return false;
            // Within 12 m he is handed to normal combat with the archer forced as his target.
            // Returning false lets that logic drive him.
            if (best < 12f)
            {
                // Clearing nextRetarget lets the switch to this archer happen at once.
                if (a.target != tag) a.nextRetarget = 0f;
                a.helpTarget = tag; a.helpUntil = now + 3.0f;
                a.focusTarget = tag; a.focusUntil = now + 3.0f;
                a.chargeUntil = now + 2.0f;   // keep charging
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.15f)
                { Say(a, Pick(s_raidHit)); a.nextShout = now + 4f; }
                a.mode = "raid!";
                return false;
            }
            if (a.meleeAttackersClose > 0 && a.nearestEnemyDist < 3f) return false;   // engaged - let melee logic have him
            Vector3 toE = en.rangedCenter - tm.center; toE.y = 0f;
            toE = toE.sqrMagnitude > 1f ? toE.normalized : tm.front;
            // Cross(up, toE) is the right-hand side, looking toward the archers.
            Vector3 flank = Vector3.Cross(Vector3.up, toE);
            // Example: until he is 10 m out on his side, he rides to a point 16 m out on that
            // flank and 4 m back toward his own side.
            Vector3 goal = Vector3.Dot(a.pos - en.rangedCenter, flank * tm.raidSide) < 10f
                ? en.rangedCenter + flank * tm.raidSide * 16f - toE * 4f   // not round their flank yet - ride wide of it
                : tag.pos;   // round the flank - go for him
            SetNav(a, Snap(goal), "raid", 1f);
            a.ignoreInRange = true;   // can't judge his standing from here, and doesn't need to - there's no fire to control now
            return true;
        }

        // ---- hedgehog ----

        private void HedgehogUpdate(int t, TeamState tm, TeamState en, float now)
        {
            if (now < tm.nextHedgeCheck) return;
            tm.nextHedgeCheck = now + 1f;
            Vector3 c = tm.center;
            m_angles.Clear();
            foreach (var o in m_team[1 - t])
            {
                Vector3 d = o.pos - c; d.y = 0f;
                // Counts enemies from 0.5 to 35 m away.
                if (d.sqrMagnitude > 35f * 35f || d.sqrMagnitude < 0.25f) continue;
                m_angles.Add(Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg);
            }
            // Example: enemies at -90, 0 and 90 degrees leave a 180 degree gap, so the spread is
            // 180 and does not trigger.
            float spread = 0f;   // 360 minus the biggest gap
            if (m_angles.Count >= 3)
            {
                m_angles.Sort();
                // The gap across the wrap between the last and first angles.
                float gap = 360f - (m_angles[m_angles.Count - 1] - m_angles[0]);
                for (int i = 1; i < m_angles.Count; i++) gap = Mathf.Max(gap, m_angles[i] - m_angles[i - 1]);
                spread = 360f - gap;
            }
            // It starts above 200 degrees and ends below 140, and ratio uses 0.85 against 1.1. The
            // gaps stop it from flickering.
            bool want = spread > 200f && tm.ratio < 0.85f && tm.count >= 4;
            if (!tm.hedgehog && want)
            {
                tm.hedgehog = true; tm.hedgeSince = now; tm.hedgeCenter = Snap(c);
                // Example: 10 men give 4.2 m. Five or fewer give 2.7 m or less, floored at 2.5.
                // Twenty or more are capped at 7.
                tm.hedgeR = Mathf.Clamp(1.2f + tm.count * 0.3f, 2.5f, 7f);
                if (tm.man != Maneuver.None) EndManeuver(t, tm, now, 20f);   // a hedgehog rounds men up into a ring
                tm.nextOrder = 0f;
                Order(tm, MainLeader(tm), Pick(s_hedgeOrder), now);
                // At most two replies, each with a 50% chance, spaced 0.8 and 1.4 s after the
                // order.
                int n = 0;
                // two of them answer
                foreach (var o in m_team[t])
                    if (o.pOrder != PlayerOrder.Follow && C.Comms.Value && n < 2 && o != MainLeader(tm) && UnityEngine.Random.value < 0.5f)
                    { SayLater(o, Pick(s_hedgeAck), 0.8f + n * 0.6f); n++; }
            }
            else if (tm.hedgehog)
            {
                // hold the ring at least 6 s - breaking it early is worse
                if (spread < 140f || tm.ratio > 1.1f || tm.count < 3)
                {
                    if (now - tm.hedgeSince > 6f)
                    {
                        tm.hedgehog = false; tm.nextOrder = 0f;
                        Order(tm, MainLeader(tm), Pick(s_hedgeEnd), now);
                    }
                }
            }
        }
    }
}
