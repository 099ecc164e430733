/*
 * Drives the in-battle choices of soldiers who stand alone or are outnumbered, plus the settings
 * overlay. LoneSense runs a per-agent state machine over timestamps: a counter-attack phase, then
 * a short regroup, then a move to a better spot, then periodic checks that may start a new move.
 * The spot search shares s_seenEnemies and s_outnum with SpotScore, so those must be filled before
 * any scoring. While the menu is open, SetMenu pauses time, frees the cursor, freezes the camera
 * and game UI, and restores each on close. Presets are written through Batch, so the config file
 * is saved once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Landfall.TABS;
using BepInEx.Configuration;

namespace TacticalSquads {
  internal partial class Brain {
    /// <summary>
    /// While an agent's roofLeanUntil is in the future, pushes its torso and head along roofLeanDir
    /// and downward and its hip the opposite way, so the body bends over an edge. Each force scales
    /// with RoofLean times the lean vector's length. For example, strength 1 and length 0.5 give
    /// the torso (ld*7 + down*5)*0.5. Rigidbodies are looked up once and cached on the agent.
    /// </summary>
    private void RoofLeanFixed() {
      float levStr = C.RoofLean.Value;
      if (levStr <= 0f || !C.RoofShooters.Value) return;
      float now = Time.time;
      foreach (Agent a in m_agents) {
        if (now >= a.roofLeanUntil || a.downed || a.data == null) continue;
        if (a.api != null && a.api.IsPossessed) continue;
        if (a.torsoRig == null && a.data.torso != null) a.torsoRig = a.data.torso.GetComponent<Rigidbody>();
        if (a.headRig == null && a.data.head != null) a.headRig = a.data.head.GetComponent<Rigidbody>();
        float lmag = a.roofLeanDir.magnitude;
        if (lmag < 0.01f) continue;
        Vector3 ld = a.roofLeanDir / lmag;
        if (a.torsoRig != null)
          a.torsoRig.AddForce((ld * 7f + Vector3.down * 5f) * (levStr * lmag), ForceMode.Acceleration);
        if (a.headRig != null)
          a.headRig.AddForce((ld * 6f + Vector3.down * 5f) * (levStr * lmag), ForceMode.Acceleration);
        if (a.data.hip != null)
          a.data.hip.AddForce(-ld * (3f * levStr * lmag), ForceMode.Acceleration);
      }
    }
    /// <summary>
    /// Returns true when this agent's movement was set here, and false to leave it to normal
    /// behaviour. Any reset case clears loneUntil so no old move goes on. Phases are checked in
    /// order: counter-attack, regroup, an active move, then a new check at most every 1 to 1.5
    /// seconds.
    /// </summary>
    private bool LoneSense(Agent a, Squad sq, float now) {
      if (a.downed || a.data == null || a.sqGroup != 0 || a.pOrder != PlayerOrder.None) { a.loneUntil = 0f; return false; }
      // Игрок управляет лично - самодействие не в его пользу
      if (a.api != null && a.api.IsPossessed) { a.loneUntil = 0f; return false; }
      if (m_teams[a.team].hedgehog) { a.loneUntil = 0f; return false; }
      Agent counter;
      if (now < a.counterUntil) {
        counter = a.counterTarget;
        if (counter == null || counter.downed || counter.data == null || counter.data.Dead) {
          a.counterUntil = 0f;
          a.counterTarget = null;
        } else {
          a.focusTarget = counter;
          a.focusUntil = Mathf.Max(a.focusUntil, now + 1f);
          // Ranged fighters and those already in reach keep their focus but use their own attack
          // logic instead of being steered.
          if (a.ranged || a.data.inRange) return false;
          SetNav(a, counter.pos, "counter-attack", 1f);
          return true;
        }
      }
      if (now < a.regroupUntil) {
        if (now >= a.nextRegroupEval) {
          a.nextRegroupEval = now + 0.5f;
          // A successful TryCounter clears regroupUntil and sets counterUntil, so the recursive
          // call lands in the counter-attack branch.
          if (C.CounterAttack.Value && TryCounter(a, now)) return LoneSense(a, sq, now);
        }
        if (a.data.inRange) return false;
        // The agent faces its nearest enemy, or its team front if none is known, while standing
        // still (absSpeed 0).
        Vector3 away = a.nearestEnemy != null ? (a.nearestEnemy.pos - a.pos) : (Vector3)m_teams[a.team].front;
        away.y = 0f;
        SetSteer(a, away.sqrMagnitude > 0.001f ? away.normalized : a.fwd, 1f, "regroup");
        a.absSpeed = 0f;
        return true;
      }
      // Right after regrouping ends, forces an immediate new lone check.
      if (a.regroupUntil > 0f) { a.regroupUntil = 0f; a.nextLoneCheck = now; }
      if (now < a.loneUntil) {
        bool reached = Flat(a.pos, a.loneGoal) < 1.5f;
        // A friend within 4 m ends only a lone move, not an outnumbered retreat, which must reach
        // its goal.
        bool newFriend = !a.loneOut && a.alliesNear > 0 && NearestFriend(a) < 4f;
        // A finished retreat turns into a 3 to 4.5 second regroup, checked for counter-attack from
        // 0.8 seconds on.
        if (reached && a.loneOut) {
          a.loneUntil = 0f;
          a.regroupUntil = now + 3f + UnityEngine.Random.value * 1.5f;
          a.nextRegroupEval = now + 0.8f;
          return LoneSense(a, sq, now);
        }
        if (reached || newFriend) {
          a.loneUntil = 0f;
          a.nextLoneCheck = now + 5f;
          if (C.Comms.Value && newFriend && UnityEngine.Random.value < 0.5f && now >= a.nextShout) {
            Say(a, Pick(s_loneSafe));
            a.nextShout = now + 4f;
          }
          return false;
        }
        SetNav(a, a.loneGoal, "to-better-spot", 1f);
        a.ignoreInRange = true;
        return true;
      }
      if (now < a.nextLoneCheck) return false;
      a.nextLoneCheck = now + 1f + UnityEngine.Random.value * 0.5f;
      if (m_mask == 0) return false;
      // Starts at 1 to count the agent itself. Teammates within 12 m add to it, and nf tracks the
      // closest one.
      int allies = 1;
      float nf = float.MaxValue;
      foreach (Agent o in m_team[a.team]) {
        if (o == a || o.downed) continue;
        float d = Flat(a.pos, o.pos);
        if (d < nf) nf = d;
        if (d < 12f) allies++;
      }
      // Lone means no teammate within 10 m and no squad of two or more. Six or more in the local
      // group never fall back.
      bool lone = nf >= 10f && (sq == null || sq.count <= 1);
      if (allies >= 6) return false;
      s_seenEnemies.Clear();
      Vector3 seenCenter = Vector3.zero;
      foreach (Agent o in m_team[1 - a.team]) {
        if (o.downed || Flat(o.pos, a.pos) > 35f) continue;
        if (!HasLos(a.pos, o.pos)) continue;
        s_seenEnemies.Add(o);
        seenCenter += o.pos;
        // At most 16 visible enemies within 35 m are kept, and seenCenter averages them.
        if (s_seenEnemies.Count >= 16) break;
      }
      int visible = s_seenEnemies.Count;
      if (visible == 0) return false;
      seenCenter /= visible;
      // Braver and healthier agents accept worse odds. With courage 0.5 and full health the
      // threshold is 2.7, so 2 allies fall back only at 6 or more visible enemies.
      float outThresh = 1.6f + a.courage * 1.2f + (a.hp01 - 0.5f);
      bool outnumbered = C.Fallback.Value && visible >= 3 && visible >= allies * outThresh;
      if (outnumbered) {
        // The cocky roll is kept for 20 seconds, so a cocky agent keeps holding its ground instead
        // of rolling again each check.
        if (now >= a.nextCockyRoll) {
          a.cocky = UnityEngine.Random.value < C.Cockiness.Value;
          a.nextCockyRoll = now + 20f;
          if (a.cocky && C.Comms.Value && now >= a.nextShout) {
            Say(a, Pick(s_cocky));
            a.nextShout = now + 5f;
          }
        }
        if (a.cocky) return false;
      }
      if (!lone && !outnumbered) return false;
      // A lone agent facing a single enemy at half health or more stays.
      if (!outnumbered && visible == 1 && a.hp01 >= 0.5f) return false;
      // Set before any SpotScore call, since SpotScore weighs distance from enemies by this flag.
      s_outnum = outnumbered;
      bool covHere;
      float here = SpotScore(a, a.pos, seenCenter, out covHere);
      if (covHere && !outnumbered) return false;
      Vector3 best = a.pos;
      // A candidate must beat the current spot by a margin of 1.5 when outnumbered and 3
      // otherwise, so small gains don't trigger a move.
      float bestScore = here + (outnumbered ? 1.5f : 3f);
      foreach (Squad sg in m_squads) {
        // Other squads of two or more within HearShot offer their centers as places to join.
        if (sg.team != a.team || sg.count < 2 || sg == sq) continue;
        if (Flat(sg.center, a.pos) > HearShot) continue;
        Vector3 cand = Snap(sg.center);
        bool cc;
        float cs = SpotScore(a, cand, seenCenter, out cc);
        if (cs > bestScore) { bestScore = cs; best = cand; }
      }
      Vector3 awayDir = a.pos - seenCenter;
      awayDir.y = 0f;
      awayDir = awayDir.sqrMagnitude > 0.001f ? awayDir.normalized : -a.fwd;
      foreach (float radius in s_loneRings)
        for (int k = 0; k < 12; k++) {
          // Twelve directions 30 degrees apart start from the direction away from the seen
          // enemies, on each ring radius in s_loneRings.
          Vector3 dir = Quaternion.AngleAxis(k * 30f, Vector3.up) * awayDir;
          if (!Ground(a.pos + dir * radius, out Vector3 p)) continue;
          Vector3 cand = Snap(p);
          // Drops snapped points that landed under 60% of the ring radius from the agent, so the
          // ring keeps its intended distance.
          if (Flat(cand, a.pos) < radius * 0.6f) continue;
          bool cc;
          float cs = SpotScore(a, cand, seenCenter, out cc);
          if (cs > bestScore) { bestScore = cs; best = cand; }
        }
      // No candidate beat the margin, so the agent stays.
      if (best == a.pos) return false;
      float gap = Flat(best, a.pos);
      a.loneGoal = best;
      a.loneOut = outnumbered;
      // Time allowed grows with distance: a 20 m gap gives 20/4+2 = 7 seconds, clamped to 3 to 10.
      a.loneUntil = now + Mathf.Clamp(gap / 4f + 2f, 3f, 10f);
      if (C.Comms.Value && now >= a.nextShout) {
        if (outnumbered && allies > 1 && a.closestAttacker != null) {
          Shout(a, MsgType.Help, a.closestAttacker, Pick(s_outnumbered), now, null, 0, true);
        } else {
          Say(a, Pick(outnumbered ? s_outnumbered : s_lone));
        }
        a.nextShout = now + 5f;
      }
      // When outnumbered with company, nearby teammates are pulled along and a rearguard is
      // chosen, if GroupFallback is on.
      if (outnumbered && allies > 1) {
        if (C.GroupFallback.Value) {
          PullGroup(a, best, now, a.loneUntil);
          PickRearguard(a, best, now);
        }
      }
      SetNav(a, best, "to-better-spot", 1f);
      a.ignoreInRange = true;
      return true;
    }

    /// <summary>
    /// Sends free nearby teammates to spots around the caller's retreat goal as outnumbered
    /// retreats (loneOut) of their own. Cocky teammates stay and may taunt instead. Only the first
    /// joiner may answer aloud.
    /// </summary>
    private void PullGroup(Agent a, Vector3 goal, float now, float until) {
      Vector3 dir = goal - a.pos;
      dir.y = 0f;
      dir = dir.sqrMagnitude > 0.001f ? dir.normalized : -a.fwd;
      Vector3 side = Vector3.Cross(Vector3.up, dir);
      int n = 0;
      bool comms = false;
      foreach (Agent o in m_team[a.team]) {
        if (o == a || o.downed || o.data == null) continue;
        if (Flat(o.pos, a.pos) > 12f) continue;
        if (o.sqGroup != 0 || o.pOrder != PlayerOrder.None || o.rescueTarget != null) continue;
        if (o.api != null && o.api.IsPossessed) continue;
        if (now < o.loneUntil) continue;
        if (now >= o.nextCockyRoll) {
          o.cocky = UnityEngine.Random.value < C.Cockiness.Value;
          o.nextCockyRoll = now + 20f;
        }
        if (o.cocky) {
          if (C.Comms.Value && now >= o.nextShout && UnityEngine.Random.value < 0.5f) {
            SayLater(o, Pick(s_cocky), 0.6f);
            o.nextShout = now + 5f;
          }
          continue;
        }
        n++;
        // Slots fill right, left, then center in rows of three. n=1 gives lane 1, depth 0. n=3
        // gives lane 0, pushed 1.6 m further. n=4 starts depth 1, 1.6 m further along dir.
        int lane = n % 3 == 1 ? 1 : n % 3 == 2 ? -1 : 0;
        int depth = (n - 1) / 3;
        Vector3 spot = goal + side * (lane * 1.8f) + dir * (depth * 1.6f + (lane == 0 ? 1.6f : 0f));
        o.loneGoal = Snap(spot);
        o.loneOut = true;
        o.loneUntil = until + 0.5f;
        // Lone checks stay off until 3 seconds after the shared deadline, so the pulled agents
        // don't start their own moves on arrival.
        o.nextLoneCheck = until + 3f;
        if (!comms && C.Comms.Value && now >= o.nextShout) {
          SayLater(o, Pick(s_withYou), 0.5f + UnityEngine.Random.value * 0.4f);
          o.nextShout = now + 4f;
          comms = true;
        }
      }
    }

    /// <summary>
    /// Gathers the agent and teammates within 10 m and compares them with enemies seen from their
    /// center within 28 m. Returns true and sets a 7 second counter on the nearest enemy for every
    /// group member without other orders.
    /// </summary>
    private bool TryCounter(Agent a, float now) {
      s_group.Clear();
      s_group.Add(a);
      Vector3 center = a.pos;
      float hpsum = a.hp01;
      foreach (Agent o in m_team[a.team]) {
        if (o == a || o.downed || o.data == null || Flat(o.pos, a.pos) > 10f) continue;
        if (o.api != null && o.api.IsPossessed) continue;
        s_group.Add(o);
        center += o.pos;
        hpsum += o.hp01;
      }
      int allies = s_group.Count;
      if (allies < 2) return false;
      center /= allies;
      hpsum /= allies;
      // Returns false when the group's average health is under 35%.
      if (hpsum < 0.35f) return false;
      int visible = 0, close = 0;
      Agent nearest = null;
      float nearestD = float.MaxValue;
      foreach (Agent o in m_team[1 - a.team]) {
        if (o.downed) continue;
        float d = Flat(o.pos, center);
        if (d > 28f || !HasLos(center, o.pos)) continue;
        visible++;
        if (d < 14f) close++;
        if (d < nearestD) {
          nearestD = d;
          nearest = o;
        }
      }
      if (nearest == null) return false;
      // Strong example: 3 allies at average health 0.8 give 3*1.3*1.08 = 4.2, enough against 4
      // visible. Exposed means at least one enemy within 14 m and the group has 1.6 members per
      // close enemy.
      bool strong = allies * 1.3f * (0.6f + hpsum * 0.6f) >= visible;
      bool exposed = close >= 1 && close * 1.6f <= allies;
      if (!strong && !exposed) return false;
      bool ackDone = false;
      foreach (Agent g in s_group) {
        if (g.sqGroup != 0 || g.pOrder != PlayerOrder.None || g.rescueTarget != null) continue;
        g.counterTarget = nearest;
        g.counterUntil = now + 7f;
        g.focusTarget = nearest;
        g.focusUntil = now + 7f;
        // Clears retarget delay, regroup and lone moves so the counter takes over at once. Lone
        // checks are held off for 8 seconds and a charge of at least 4 seconds is ensured.
        g.nextRetarget = 0f;
        g.regroupUntil = 0f;
        g.loneUntil = 0f;
        g.nextLoneCheck = now + 8f;
        g.chargeUntil = Mathf.Max(g.chargeUntil, now + 4f);
        if (C.Comms.Value && g != a && !ackDone && now >= g.nextShout && UnityEngine.Random.value < 0.7f) {
          SayLater(g, Pick(s_counterAck), 0.4f + UnityEngine.Random.value * 0.5f);
          g.nextShout = now + 4f;
          ackDone = true;
        }
      }
      if (C.Comms.Value) {
        Say(a, Pick(s_counter));
        a.nextShout = now + 5f;
      }
      return true;
    }

    /// <summary>
    /// Returns float.MaxValue when no teammate is standing.
    /// </summary>
    private float NearestFriend(Agent a) {
      float nf = float.MaxValue;
      foreach (Agent o in m_team[a.team]) {
        if (o == a || o.downed) continue;
        float d = Flat(a.pos, o.pos);
        if (d < nf) nf = d;
      }
      return nf;
    }

    /// <summary>
    /// Scores a spot p for agent a against the threat point and reports through covered whether the
    /// line from the threat to p at 0.9 m height is blocked. Up to 4 allies within 7 m add 3.5
    /// each, cover adds 6 and each of four 3 m rays that hits adds 1. Seen enemies within 6 m of p
    /// or within 4 m of the path cost points. Distance from the nearest enemy adds up to 16 when
    /// outnumbered, else up to 5. Travel costs 0.12 per metre.
    /// </summary>
    private float SpotScore(Agent a, Vector3 p, Vector3 threat, out bool covered) {
      float score = 0f;
      Vector3 eye = p + Vector3.up * 0.9f;
      int nearAllies = 0;
      foreach (Agent o in m_team[a.team]) {
        if (o == a || o.downed) continue;
        if (Flat(o.pos, p) < 7f && ++nearAllies >= 4) break;
      }
      score += nearAllies * 3.5f;
      covered = Physics.Linecast(threat + Vector3.up * 0.9f, eye, m_mask);
      if (covered) score += 6f;
      int blocked = 0;
      for (int k = 0; k < 4; k++) {
        Vector3 dir = Quaternion.AngleAxis(k * 90f + HearShot, Vector3.up) * Vector3.forward;
        if (Physics.Raycast(eye, dir, 3f, m_mask)) blocked++;
      }
      score += blocked * 1f;
      Vector3 toSpot = p - a.pos;
      toSpot.y = 0f;
      float tLen = toSpot.magnitude;
      foreach (Agent e in s_seenEnemies) {
        float de = Flat(e.pos, p);
        if (de < 6f) score -= (6f - de) * 2f;
        if (tLen > 1f) {
          Vector3 ea = e.pos - a.pos;
          ea.y = 0f;
          // Projects the enemy onto the segment from the agent to p. An enemy near that line past
          // its first 5% costs 8.
          float along = Mathf.Clamp(Vector3.Dot(ea, toSpot) / (tLen * tLen), 0f, 1f);
          Vector3 onPath = a.pos + toSpot * along;
          onPath.y = e.pos.y;
          if (Flat(onPath, e.pos) < 4f && along > 0.05f) score -= 8f;
        }
      }
      float enEnemyT = float.MaxValue;
      foreach (Agent e in s_seenEnemies) enEnemyT = Mathf.Min(enEnemyT, Flat(e.pos, p));
      if (enEnemyT < float.MaxValue)
        score += s_outnum ? Mathf.Min(enEnemyT, 40f) * 0.4f : Mathf.Min(enEnemyT, 25f) * 0.2f;
      score -= tLen * 0.12f;
      return score;
    }

    // ---------- оверлей настроек ----------
    private void MenuUpdate() {
      // The toggle key is ignored while a key binding is waiting for input.
      if (m_waitKey == null && Input.GetKeyDown(C.MenuKey.Value)) SetMenu(!m_menuOpen);
      FirstRunMenu();
      // MenuBlocking outlives the menu until every mouse button is up, so the click that closed it
      // doesn't reach the game.
      if (!m_menuOpen && MenuBlocking && !Input.GetMouseButton(0)
          && !Input.GetMouseButton(1) && !Input.GetMouseButton(2)) MenuBlocking = false;
      if (m_menuOpen) {
        FreeCursor();
        if (Input.GetKeyDown(KeyCode.Escape) && m_waitKey == null) SetMenu(false);
      }
    }

    private static void FreeCursor() {
      if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
      if (!Cursor.visible) Cursor.visible = true;
    }

    /// <summary>
    /// Disables every enabled MouseLook and CameraMovement and records each one, so unfreezing
    /// re-enables only those the menu turned off. Camera velocity is zeroed so the view doesn't
    /// drift while frozen.
    /// </summary>
    private void FreezeCamera(bool freeze) {
      try {
        if (!freeze) {
          foreach (Behaviour b in m_frozenCam) if (b != null) b.enabled = true;
          m_frozenCam.Clear();
          return;
        }
        foreach (MouseLook ml in UnityEngine.Object.FindObjectsOfType<MouseLook>())
          if (ml != null && ml.enabled && !m_frozenCam.Contains(ml)) {
            ml.enabled = false;
            m_frozenCam.Add(ml);
          }
        foreach (CameraMovement cm in UnityEngine.Object.FindObjectsOfType<CameraMovement>())
          if (cm != null && cm.enabled && !m_frozenCam.Contains(cm)) {
            cm.Velocity = Vector3.zero;
            cm.enabled = false;
            m_frozenCam.Add(cm);
          }
      } catch (Exception e) { TacticalPlugin.Log.LogWarning("Menu: camera freeze failed: " + e.Message); }
    }

    private void LateUpdate() {
      // Restores the free cursor after other scripts may have locked it again this frame.
      if (m_menuOpen) FreeCursor();
    }

    /// <summary>
    /// Runs once: clears FirstRun and turns on the help display.
    /// </summary>
    private void FirstRunMenu() {
      if (!C.FirstRun.Value) return;
      C.FirstRun.Value = false;
      C.ShowHelp.Value = true;
    }

    /// <summary>
    /// Reports the pointer as over UI while MenuBlocking is set or while the mouse is inside the
    /// help button rect. Mouse y is flipped because GUI rects count from the top.
    /// </summary>
    public static void PointerOverPostfix(ref bool __result) {
      if (MenuBlocking) { __result = true; return; }
      Rect hr = m_helpBtnRect;
      if (hr.width > 0f) {
        Vector2 hq = Input.mousePosition;
        hq.y = Screen.height - hq.y;
        if (hr.Contains(hq)) { __result = true; return; }
      }
    }

    private void SetGameUi(bool enabled) {
      try {
        if (!enabled) {
          // EventSystem is found by type name and its current instance; the one disabled here is
          // kept so only it is re-enabled later.
          Behaviour es = System.Type.GetType("UnityEngine.EventSystems.EventSystem, UnityEngine.UI")
            ?.GetProperty("current")?.GetValue(null, null) as Behaviour;
          if (es != null && es.enabled) { es.enabled = false; m_disabledEventSystem = es; }
        } else if (m_disabledEventSystem != null) {
          m_disabledEventSystem.enabled = true;
          m_disabledEventSystem = null;
        }
      } catch { }
    }

    /// <summary>
    /// Cursor state is saved only on the first open and restored on close.
    /// </summary>
    private void SetMenu(bool open) {
      m_menuOpen = open;
      if (open) MenuBlocking = true;
      SetGameUi(!open);
      m_waitKey = null;
      FreezeCamera(open);
      if (open && !m_cursorSaved) {
        m_cursorSaved = true;
        m_savedCursorVisible = Cursor.visible;
        m_savedCursorLock = Cursor.lockState;
      }
      if (open) FreeCursor();
      else if (m_cursorSaved) {
        m_cursorSaved = false;
        Cursor.lockState = m_savedCursorLock;
        Cursor.visible = m_savedCursorVisible;
      }
      // Пауза: Time.timeScale 0 - бой и анимации заморожены
      if (open) {
        BuildMenuIndex();
        m_paused = false;
        // If time was already stopped, m_paused stays false so closing the menu leaves it stopped;
        // a zero scale is saved as 1.
        m_savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
        if (Time.timeScale > 0f) {
          Time.timeScale = 0f;
          m_paused = true;
        }
      } else if (m_paused) {
        Time.timeScale = m_savedTimeScale;
        m_paused = false;
      }
    }

    /// <summary>
    /// Rebuilds the tab list: the quick tab first, then config sections ordered by their numeric
    /// prefix. Five hotkey or technical entries are left out.
    /// </summary>
    private void BuildMenuIndex() {
      m_bySection.Clear();
      m_sections = new List<string> { QuickTab };
      ConfigFile file = TacticalPlugin.File;
      if (file == null) return;
      foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in file) {
        string sec = kv.Key.Section;
        string fq = sec + "/" + kv.Key.Key;
        if (fq == "10_Wounded/ReviveHealth" || fq == "0_General/ToggleKey" || fq == "0_General/DebugKey"
            || fq == "5_Comms/BubbleKey" || fq == "12_Player/HelpKey") continue;
        List<ConfigEntryBase> list;
        if (!m_bySection.TryGetValue(sec, out list)) { list = new List<ConfigEntryBase>(); m_bySection[sec] = list; }
        list.Add(kv.Value);
      }
      List<string> named = new List<string>(m_bySection.Keys);
      named.Sort((x, y) => SecNum(x).CompareTo(SecNum(y)));
      m_sections.AddRange(named);
      // отсутствующий в сборке ключ вкладки «Быстрое» пропускается
      List<ConfigEntryBase> quick = new List<ConfigEntryBase>();
      // Each s_quick entry is "Section/Key", split at the first slash.
      foreach (string key in s_quick) {
        int sp = key.IndexOf('/');
        List<ConfigEntryBase> sec;
        if (!m_bySection.TryGetValue(key.Substring(0, sp), out sec)) continue;
        foreach (ConfigEntryBase e in sec) {
          if (e.Definition.Key != key.Substring(sp + 1)) continue;
          quick.Add(e);
        }
      }
      m_bySection[QuickTab] = quick;
    }

    /// <summary>
    /// "10_Wounded" gives 10. A name without a leading number before '_' gives 999 and sorts last.
    /// </summary>
    private static int SecNum(string s) {
      int u = s.IndexOf('_');
      int n;
      return u > 0 && int.TryParse(s.Substring(0, u), out n) ? n : 999;
    }

    private void DrawMenu() {
      if (!m_menuOpen) return;
      // Styles are built once on first draw, since GUI.skin can only be read during OnGUI.
      if (m_mTitle == null) {
        m_mTitle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
        m_mName = new GUIStyle(GUI.skin.label) { fontSize = 13 };
        m_mHint = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true };
        m_mHint.normal.textColor = new Color(0.75f, 0.75f, 0.75f);
        m_mTab = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft, fontSize = 12 };
        m_mTabOn = new GUIStyle(m_mTab) { fontStyle = FontStyle.Bold };
        m_mTabOn.normal.textColor = new Color(1f, 0.85f, 0.3f);
        m_mNameChanged = new GUIStyle(m_mName);
        m_mNameChanged.normal.textColor = new Color(1f, 0.85f, 0.3f);
        m_mChanged = new GUIStyle(GUI.skin.toggle);
        m_mChanged.normal.textColor = m_mChanged.onNormal.textColor = new Color(1f, 0.85f, 0.3f);
      }
      // Centered on the first draw only; afterwards GUI.Window's returned rect keeps any position
      // change.
      if (!m_menuPlaced) {
        m_menuRect.x = (Screen.width - m_menuRect.width) / 2f;
        m_menuRect.y = (Screen.height - m_menuRect.height) / 2f;
        m_menuPlaced = true;
      }
      // полупрозрачная подложка - игровой мир виден сквозь меню
      Color dim = GUI.color;
      GUI.color = new Color(0f, 0f, 0f, 0.45f);
      GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
      GUI.color = dim;
      m_menuRect = GUI.Window(31429, m_menuRect, MenuWindow,
        Loc.T("Tactical Squads - настройки (") + C.MenuKey.Value + Loc.T(" / Esc - закрыть)"));
    }

    // Набор не перетирает технические ключи и горячие клавиши всех групп, тоггл мода,
    // параметры отображения и справки
    private static bool PresetSkips(ConfigEntryBase e) {
      if (e is ConfigEntry<KeyCode>) return true;
      string fq = e.Definition.Section + "/" + e.Definition.Key;
      return fq == "12_Player/ShowHelp" || fq == "0_General/ShowMenuOnStart" || fq == "0_General/Enabled"
        || fq == "0_General/RedSmart" || fq == "0_General/BlueSmart" || fq == "0_General/DebugLabels"
        || fq == "5_Comms/SpeechBubbles" || fq == "5_Comms/ShowTeamStatus";
    }

    /// <summary>
    /// Maps "Section/Key" to every entry of the plugin's config file. Empty when the file is null.
    /// </summary>
    private Dictionary<string, ConfigEntryBase> AllEntries() {
      Dictionary<string, ConfigEntryBase> a = new Dictionary<string, ConfigEntryBase>();
      ConfigFile f = TacticalPlugin.File;
      if (f != null)
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in f)
          a[kv.Key.Section + "/" + kv.Key.Key] = kv.Value;
      return a;
    }

    /// <summary>
    /// Uses real time because Time.timeScale is 0 while the menu is open.
    /// </summary>
    private void MenuMsg(string s) {
      m_menuMsg = s;
      m_menuMsgUntil = Time.realtimeSinceStartup + 4f;
    }

    // Пакетная запись: файл сохраняется один раз, а не на каждое значение
    private void Batch(Action act) {
      ConfigFile f = TacticalPlugin.File;
      bool was = f.SaveOnConfigSet;
      f.SaveOnConfigSet = false;
      try { act(); } finally { f.SaveOnConfigSet = was; f.Save(); }
      // поля ввода и диапазонов на экране держат прежние значения - заново с записи
      m_edit.Clear();
    }

    /// <summary>
    /// Resets every entry a preset may touch to its default, then applies the preset's
    /// "Section/Key=value" lines. Unknown keys are skipped and values that fail to parse are
    /// ignored.
    /// </summary>
    private void ApplyPreset(Preset p) {
      Dictionary<string, ConfigEntryBase> all = AllEntries();
      Batch(delegate {
        foreach (ConfigEntryBase e in all.Values) if (!PresetSkips(e)) e.BoxedValue = e.DefaultValue;
        foreach (string line in p.kv) {
          int eq = line.IndexOf('=');
          ConfigEntryBase e;
          if (!all.TryGetValue(line.Substring(0, eq), out e)) continue;
          try { e.SetSerializedValue(line.Substring(eq + 1)); } catch { }
        }
      });
      MenuMsg(Loc.T("Набор «") + Loc.T(p.name) + Loc.T("» применён."));
    }

    // «Активен» - набор совпадает с настройками; число сравнивается
    // по значению, остальное по записанной строке
    private bool PresetActive(Preset p, Dictionary<string, ConfigEntryBase> all) {
      Dictionary<string, string> want = new Dictionary<string, string>();
      foreach (string line in p.kv) {
        int eq = line.IndexOf('=');
        want[line.Substring(0, eq)] = line.Substring(eq + 1);
      }
      foreach (KeyValuePair<string, ConfigEntryBase> kv in all) {
        ConfigEntryBase e = kv.Value;
        if (PresetSkips(e)) continue;
        string w;
        if (want.TryGetValue(kv.Key, out w)) {
          ConfigEntry<float> ef = e as ConfigEntry<float>;
          if (ef != null) {
            float f;
            if (float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out f)
                && Mathf.Abs(ef.Value - f) <= 0.0001f) continue;
            return false;
          }
          if (string.Equals(e.GetSerializedValue(), w, StringComparison.OrdinalIgnoreCase)) continue;
          return false;
        }
        if (IsChanged(e)) return false;
      }
      return true;
    }

    /// <summary>
    /// Highlights each preset matching the current settings and applies one on click. A preset with
    /// no lines is labelled as the default.
    /// </summary>
    private void DrawPresetRow() {
      GUILayout.Label(Loc.T("Набор настроек"), m_mName);
      Dictionary<string, ConfigEntryBase> all = AllEntries();
      GUILayout.BeginHorizontal();
      bool any = false;
      foreach (Preset pr in s_presets) {
        bool on = PresetActive(pr, all);
        any |= on;
        if (GUILayout.Button(new GUIContent(
          Loc.T(pr.name) + (pr.kv.Length == 0 ? Loc.T(" (по умолчанию)") : ""),
          Loc.T(pr.hint)), on ? m_mTabOn : m_mTab, GUILayout.Height(26f))) ApplyPreset(pr);
      }
      GUILayout.EndHorizontal();
      GUILayout.Label(any ? Loc.T("Подсвечен набор, который сейчас включён.")
        : Loc.T("Сейчас свои настройки (ни один набор не совпадает)."), m_mHint);
      GUILayout.Space(6f);
    }
  }
}
