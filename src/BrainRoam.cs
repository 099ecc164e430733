/*
 * Drives idle and roof behaviour for each agent, plus the squad's spoken status reports.
 * RoamDecide runs when nothing is threatening the agent: it records visited cells, then either
 * trails a roaming squad leader or picks its own goal with PickRoamGoal. Every half second
 * RoamSense checks for dead ends and open corners, and the DangerZone memory decides whether a
 * corner gets sliced, skipped or reported clear. RoofDecide, UpdateRoofHigh and FindRoofSpot send
 * ranged agents up to high ground and keep them there. RoofLean then sets a short-lived lean
 * toward targets below.
 */
namespace TacticalSquads {
  using System.Collections.Generic;
  using UnityEngine;

  internal partial class Brain : MonoBehaviour {
    // Periodic radio check: the squad's main voice asks, two nearby mates answer, then a summary follows.
    private void StatusCheck(int t, TeamState tm, float now) {
      // Without contact the check is only postponed, to at least ten seconds from now, so a report
      // never fires the moment contact begins.
      if (!tm.contact) {
        m_nextStatus[t] = Mathf.Max(m_nextStatus[t], now + 10f);
        return;
      }
      if (now < m_nextStatus[t]) return;
      // The next check is scheduled before the caller is validated, so a missing or busy caller
      // costs a full 25–40 s interval.
      m_nextStatus[t] = now + Random.Range(25f, 40f);
      Agent caller = MainLeader(tm);
      if (caller == null || now < caller.nextShout) return;
      // s_tmpAgents is a shared static scratch list, so it is refilled here rather than kept
      // between calls.
      s_tmpAgents.Clear();
      foreach (Agent mate in m_team[t]) {
        if (mate != caller && mate.active && Flat(mate.pos, caller.pos) < 22f) s_tmpAgents.Add(mate);
      }
      if (s_tmpAgents.Count == 0) return;
      Say(caller, Loc.T("Доложить обстановку!"));
      caller.nextShout = now + 4f;
      // At most two mates answer, each drawn without repeats, with delays of 1.0 s and 2.3 s so
      // their lines follow the call in turn.
      for (int n = 0; n < 2 && s_tmpAgents.Count > 0; n++) {
        int idx = Random.Range(0, s_tmpAgents.Count);
        Agent mate = s_tmpAgents[idx];
        s_tmpAgents.RemoveAt(idx);
        SayLater(mate, StatusLine(mate), 1f + n * 1.3f);
      }
      // The summary takes the first matching case: wounded teammates, then five or fewer entries
      // in the enemy team list, then a strength ratio above 1.4 or below 0.7, then a neutral line.
      int wounded = 0;
      foreach (Agent down in m_downed) {
        if (down.team == t) wounded++;
      }
      int enemies = m_team[1 - t].Count;
      string summary =
        wounded > 0 ? Loc.F("У нас {0} {1}! Вытаскиваем!", new object[] { wounded, Plural(wounded, "раненый", "раненых", "раненых") }) :
        enemies <= 5 ? Loc.F("Их осталось {0}! Дожимаем!", new object[] { enemies }) :
        tm.ratio > 1.4f ? Loc.T("Мы сильнее, давим!") :
        tm.ratio < 0.7f ? Loc.T("Их больше, держимся за укрытиями!") :
        Loc.T("Держим темп!");
      SayLater(caller, summary, 3.8f);
    }

    /// <summary>
    /// The first true case picks the line: health under half, a weapon cooldown with more than one
    /// second left, a cover mode, a rescue, an aimed shot with range, a nearby enemy with clock
    /// bearing and range, else all clear.
    /// </summary>
    private string StatusLine(Agent x) {
      Weapon weapon = x.ranged ? RangedWeapon(x.data) : null;
      if (x.hp01 < 0.5f) return Loc.T("Ранен, но держусь!");
      if (weapon != null && weapon.IsOnCooldown() && weapon.internalCooldown - weapon.internalCounter > 1f)
        return Loc.T("Перезаряжаюсь!");
      if (x.mode == "in-cover" || x.mode == "peek" || x.mode == "fire-over-wall")
        return Loc.T("На позиции, в укрытии!");
      if (x.rescueTarget != null) return Loc.T("Вытаскиваю раненого!");
      if (x.target != null && x.data.inRange && x.data.CanSeeTarget)
        return Loc.T("Веду огонь, ") + Meters(Flat(x.pos, x.target.pos)) + "!";
      if (x.nearestEnemy != null && x.nearestEnemyDist < HearShot)
        return Loc.T("Противник ") + Clock(x, x.nearestEnemy.pos) + ", " + Meters(x.nearestEnemyDist) + "!";
      return Loc.T("Чисто!");
    }

    /// <summary>
    /// Role checks run in order, so an agent that is ranged is always described as a shooter, even
    /// with a cavalry or shield role.
    /// </summary>
    private static string Describe(Agent e, int grp) {
      string kind =
        e.role == Role.Ranged || e.ranged ? Loc.T("стрелок") :
        e.role == Role.Cavalry ? Loc.T("кавалерия") :
        e.role == Role.Shield ? Loc.T("щитовик") :
        e.data != null && e.data.maxHealth > 1500f ? Loc.T("тяжёлый") :
        Loc.T("пехота");
      // A group count of 2 or more adds the count and the plural noun, for example "3 … (kind)".
      if (grp >= 2)
        return Loc.F("{0} {1} ({2})", new object[] { grp, Plural(grp, "противник", "противника", "противников"), kind });
      return kind;
    }

    // Direction as a clock face relative to where the agent is facing.
    private static string Clock(Agent a, Vector3 p) {
      Vector3 to = p - a.pos;
      to.y = 0f;
      if (to.sqrMagnitude < 0.01f) return Loc.T("рядом");
      // SignedAngle spans −180..180, so dividing by 30 and rounding gives −6..6, and wrapping
      // non-positives by 12 gives 6..12. An enemy 90° to the right gives 3, 90° to the left gives
      // −3 and so 9, and dead ahead gives 12.
      int hour = Mathf.RoundToInt(Vector3.SignedAngle(a.fwd, to, Vector3.up) / 30f);
      if (hour <= 0) hour += 12;
      if (hour == 12) return Loc.T("прямо");
      return Loc.F("на {0} {1}", new object[] { hour, Plural(hour, "час", "часа", "часов") });
    }

    private static string Meters(float d) {
      // Rounds to the nearest 5 m with a floor of 5: 13 m becomes 15 m, and 2 m becomes 0, which
      // is raised to 5.
      return Loc.F("{0} м", new object[] { Mathf.Max(5, Mathf.RoundToInt(d / 5f) * 5) });
    }

    /// <summary>
    /// Applies the Russian three-form rule: 1, 21 and 101 take `one`; 2–4, 22–24 take `few`; 11–14,
    /// 5–20 and 25 take `many`. In English mode only `one` or `many` is chosen, and it goes through
    /// Loc.T.
    /// </summary>
    private static string Plural(int n, string one, string few, string many) {
      int last = n % 10;
      int lastTwo = n % 100;
      if (Loc.En) return Loc.T(n == 1 ? one : many);
      if (last == 1 && lastTwo != 11) return one;
      if (last >= 2 && last <= 4 && (lastTwo < 12 || lastTwo > 14)) return few;
      return many;
    }

    private static string Cap(string s) {
      if (string.IsNullOrEmpty(s)) return s;
      // Null or empty input is returned unchanged, so Substring never sees an empty string.
      return char.ToUpper(s[0]).ToString() + s.Substring(1);
    }

    // 7 m grid cell key for the visited-area memory.
    private static long VisitKey(Vector3 p) {
      // The x cell fills the high 32 bits. The z cell is cast to uint so a negative value does not
      // sign-extend over them: z = −3 gives cell −1, which becomes 0xFFFFFFFF and only touches the
      // low half.
      return ((long)Mathf.FloorToInt(p.x / 7f) << 32) ^ (uint)Mathf.FloorToInt(p.z / 7f);
    }

    /// <summary>
    /// A cell never visited scores 1. A visited cell recovers linearly over 90 s: seen 45 s ago
    /// scores 0.5, and 90 s or more scores 1.
    /// </summary>
    private static float Novelty(Agent a, Vector3 p, float now) {
      float seenAt;
      if (!a.visited.TryGetValue(VisitKey(p), out seenAt)) return 1f;
      return Mathf.Clamp01((now - seenAt) / 90f);
    }

    /// <summary>
    /// True as soon as any non-downed enemy has intel within the given age, so a larger age makes
    /// the check easier to trip.
    /// </summary>
    private bool KnowsAnyEnemy(Agent a, float age) {
      foreach (Agent enemy in m_team[1 - a.team]) {
        Sighting s;
        if (!enemy.downed && Intel(a, enemy, age, out s)) return true;
      }
      return false;
    }

    // Counts blocked directions out of eight; openDir is the longest free one.
    private int Enclosed(Vector3 p, float len, out Vector3 openDir) {
      int blocked = 0;
      float longest = -1f;
      openDir = Vector3.zero;
      // Rays start 1 m up, so kerbs and low clutter do not count as walls.
      Vector3 origin = p + Vector3.up * 1f;
      for (int i = 0; i < 8; i++) {
        Vector3 dir = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
        RaycastHit hit;
        // A miss is recorded as len + 1, longer than any hit, so an open direction always wins
        // openDir. With strict >, the first open direction found is kept.
        float dist = Physics.Raycast(origin, dir, out hit, len, m_mask) ? hit.distance : len + 1f;
        if (dist <= len) blocked++;
        if (dist > longest) {
          longest = dist;
          openDir = dir;
        }
      }
      return blocked;
    }

    private bool DeadEnd(Vector3 p) {
      Vector3 open;
      // Six of eight directions blocked within 4.5 m counts as a dead end. RoamSense applies the
      // same threshold over time.
      return Enclosed(p, 4.5f, out open) >= 6;
    }

    // Heading toward the most recent seen or heard enemy, else the team front.
    private Vector3 RoamFront(Agent a) {
      Vector3 latestPos = Vector3.zero;
      float latest = -999f;
      foreach (KeyValuePair<Agent, Sighting> kv in m_intel[a.team]) {
        Sighting s = kv.Value;
        // The sighting with the latest seen-or-heard time wins, and its position comes from
        // whichever of the two timestamps is newer.
        float t = Mathf.Max(s.at, s.heardAt);
        if (t > latest) {
          latest = t;
          latestPos = s.at >= s.heardAt ? s.pos : s.heardPos;
        }
      }
      // With no intel entries, latest stays −999 and the team front is used instead.
      Vector3 dir = latest > -999f ? latestPos - a.pos : m_teams[a.team].front;
      dir.y = 0f;
      // Written as a negated > so a NaN length also falls back to the agent's facing.
      if (!(dir.sqrMagnitude > 0.001f)) return a.fwd;
      return dir.normalized;
    }

    private void PickRoamGoal(Agent a, float now) {
      Vector3 front = RoamFront(a);
      Vector3 best = Vector3.zero;
      float bestScore = float.MinValue;
      for (int i = 0; i < 12; i++) {
        float angle = Random.Range(-110f, 110f);
        Vector3 dir = Quaternion.AngleAxis(angle, Vector3.up) * front;
        // Samples 12 points within ±110° of the front, 10–22 m out.
        Vector3 probe = a.pos + dir * Random.Range(10f, 22f);
        Vector3 ground;
        if (!Ground(probe, out ground)) continue;
        Vector3 spot = Snap(ground);
        // Rejects a sample when snapping moves it more than 2 m, when it is more than 6 m above or
        // below the agent, when it is under 5 m away, or when it is a dead end.
        if (Flat(spot, ground) > 2f || Mathf.Abs(spot.y - a.pos.y) > 6f || Flat(spot, a.pos) < 5f || DeadEnd(spot)) continue;
        // Novelty dominates, the forward bias is smaller, and up to 1 of noise breaks ties. An
        // unvisited spot straight ahead scores 4.2 + r; a just-visited spot at 90° scores only r.
        float score = Novelty(a, spot, now) * 3f + Mathf.Cos(angle * Mathf.Deg2Rad) * 1.2f + Random.value;
        if (score > bestScore) {
          bestScore = score;
          best = spot;
        }
      }
      // If every sample was rejected, the fallback is the snapped point 12 m along the front.
      if (bestScore == float.MinValue) best = Snap(a.pos + front * 12f);
      a.roamGoal = best;
      a.hasRoam = true;
      a.roamUntil = now + 15f;
    }

    private bool CornerChecked(Agent a, Vector3 p, float now) {
      // The `at` field holds an expiry time, so expired corners are pruned here before the 4 m
      // proximity test.
      a.knownCorners.RemoveAll(z => now > z.at);
      foreach (DangerZone z in a.knownCorners) {
        if (Flat(z.pos, p) < 4f) return true;
      }
      return false;
    }

    /// <summary>
    /// A corner within 4 m of a stored one merges into it and can only extend its expiry. The heard
    /// flag can be set here but is never cleared. Past 40 entries, the oldest inserted entry is
    /// dropped.
    /// </summary>
    private static void RememberCorner(Agent b, Vector3 p, float until, bool heard = false) {
      foreach (DangerZone z in b.knownCorners) {
        if (Flat(z.pos, p) < 4f) {
          z.at = Mathf.Max(z.at, until);
          if (heard) z.hits = 1;
          return;
        }
      }
      if (b.knownCorners.Count >= 40) b.knownCorners.RemoveAt(0);
      b.knownCorners.Add(new DangerZone { pos = p, at = until, hits = heard ? 1 : 0 });
    }

    private static bool HeardClear(Agent b, Vector3 p, float now) {
      foreach (DangerZone z in b.knownCorners) {
        if (z.hits == 1 && now <= z.at && Flat(z.pos, p) < 4f) return true;
      }
      return false;
    }

    private void CornerStart(Agent a, float now) {
      // A six-second entry covers the hold itself, so RoamSense does not start a second slice at
      // the same corner.
      RememberCorner(a, a.cornerPt, now + 6f, false);
      if (C.Comms.Value && now >= a.nextShout && Random.value < 0.25f) {
        Say(a, Pick(s_roamCorner));
        a.nextShout = now + 5f;
      }
    }

    // A nearby mate who already called this corner clear tells the agent so.
    private bool CornerWarned(Agent a, Vector3 cp, float now) {
      // A mate can warn only if they are within 15 m flat and 4 m vertically, not possessed, hold
      // an unexpired heard-clear entry for this corner, and have an unblocked line to the agent.
      if (!C.Comms.Value) return false;
      foreach (Agent mate in m_team[a.team]) {
        if (mate == a || mate.downed || !mate.active) continue;
        if (mate.api != null && mate.api.IsPossessed) continue;
        if (Flat(mate.pos, a.pos) > 15f || Mathf.Abs(mate.pos.y - a.pos.y) > 4f) continue;
        if (!HeardClear(mate, cp, now)) continue;
        if (Physics.Linecast(mate.pos + Vector3.up * 1.5f, a.pos + Vector3.up * 1.2f, m_mask)) continue;
        Say(mate, Pick(s_roamSeen));
        mate.nextShout = now + 4f;
        // The warned agent keeps the corner for 30 s, shorter than the 180 s kept by whoever
        // cleared it.
        RememberCorner(a, cp, now + 30f, false);
        return true;
      }
      return false;
    }

    private void CornerClear(Agent a, float now) {
      // With comms off, the result stays private and is not flagged heard, so no mate can later
      // pass it on through CornerWarned.
      if (!C.Comms.Value) {
        RememberCorner(a, a.cornerPt, now + 180f, false);
        return;
      }
      RememberCorner(a, a.cornerPt, now + 180f, true);
      Say(a, Pick(s_roamClear));
      a.nextShout = now + 4f;
      // Only mates practically alongside, within 4 m flat and under 3 m of height difference,
      // share the heard-clear entry.
      foreach (Agent mate in m_team[a.team]) {
        if (mate != a && !mate.downed && Flat(mate.pos, a.pos) <= 4f && Mathf.Abs(mate.pos.y - a.pos.y) < 3f)
          RememberCorner(mate, a.cornerPt, now + 180f, true);
      }
    }

    // Dead-end escape and corner detection while roaming.
    private void RoamSense(Agent a, Vector3 goal, float now) {
      Vector3 open;
      // The agent must stay enclosed for more than 1.2 s before escaping. deadSince is the timer,
      // and −1 means it is not running.
      if (Enclosed(a.pos, 4.5f, out open) >= 6) {
        if (a.deadSince < 0f) a.deadSince = now;
        if (now - a.deadSince > 1.2f) {
          a.deadSince = -1f;
          // Goal and follow point are both set to 10 m along the open direction, so a following
          // agent also escapes. Any corner slice is cancelled.
          a.roamGoal = a.roamFollow = Snap(a.pos + open * 10f);
          a.hasRoam = true;
          a.roamUntil = now + 6f;
          a.roamFollowAt = now + 4f;
          a.cornerState = 0;
          if (C.Comms.Value && now >= a.nextShout && Random.value < 0.5f) {
            Say(a, Pick(s_roamDead));
            a.nextShout = now + 5f;
          }
        }
      } else {
        a.deadSince = -1f;
      }
      // While a slice is in progress, no new corner is looked for.
      if (a.cornerState == 1) return;

      Rigidbody rig = a.data.mainRig;
      Vector3 fwd = rig != null ? rig.velocity : Vector3.zero;
      fwd.y = 0f;
      // When moving slower than about 0.7 m/s, the heading comes from the goal instead of the
      // velocity.
      if (fwd.sqrMagnitude < 0.5f) fwd = goal - a.pos;
      fwd.y = 0f;
      if (fwd.sqrMagnitude < 0.001f) return;
      fwd.Normalize();
      Vector3 right = Vector3.Cross(Vector3.up, fwd);
      Vector3 origin = a.pos + Vector3.up * 0.5f;
      // A wall within 3.5 m ahead means a wall face, not a corner, so the scan stops.
      if (CqbRay(origin, fwd, 3.5f) < 3.5f) return;
      float rightNear = CqbRay(origin, right, 3f);
      float leftNear = CqbRay(origin, -right, 3f);
      Vector3 ahead = origin + fwd * 2.5f;
      float rightFar = CqbRay(ahead, right, 8f);
      float leftFar = CqbRay(ahead, -right, 8f);
      // A corner is a wall within 2.6 m on one side next to an opening over 6 m wide on that side
      // 2.5 m ahead. The right side is checked first.
      int side = rightNear < 2.6f && rightFar > 6f ? 1 : leftNear < 2.6f && leftFar > 6f ? -1 : 0;
      if (side == 0) return;
      Vector3 corner = a.pos + fwd * 2.5f;
      if (CornerChecked(a, corner, now) || CornerWarned(a, corner, now)) return;
      // Slice chance is 0.35 + 0.65 × caution: 35% at caution 0, 100% at caution 1. A skipped
      // corner is remembered for 15 s so the roll is not repeated every half second.
      if (Random.value > 0.35f + a.caution * 0.65f) {
        RememberCorner(a, corner, now + 15f, false);
        return;
      }
      a.cornerState = 1;
      a.cornerPt = corner;
      // The wide point sits 1.4 m away from the wall side, and the facing angles toward the
      // opening.
      a.cornerWide = Snap(corner - right * side * 1.4f);
      a.cornerFace = Flatten(fwd + right * side * 1.2f, fwd);
      a.cornerUntil = now + 4f;
    }

    private bool RoamDecide(Agent a, TeamState tm, float now) {
      // Returning false hands the agent to other behaviour. Clearing hasRoam makes a later roam
      // start fresh, which allows the go line to be spoken.
      if (!C.Roam.Value || m_mask == 0 || a.siege != null || a.isRider || (a.api != null && a.api.IsPossessed) || a.pOrder != 0) {
        a.hasRoam = false;
        return false;
      }
      if (a.patrol != null && C.Patrols.Value) return false;
      if (tm.Holding(now) || (C.Formation.Value && tm.anchorInit && tm.phase == OrgPhase.Hold)) {
        a.hasRoam = false;
        return false;
      }
      if (a.nearestEnemyDist < 14f || a.meleeAttackersClose > 0 || a.suppression > 0.5f || KnowsAnyEnemy(a, 15f)) {
        a.hasRoam = false;
        a.cornerState = 0;
        return false;
      }
      // The visited memory is wiped whole once it passes 1500 cells, which resets all novelty
      // scores.
      if (a.visited.Count > 1500) a.visited.Clear();
      a.visited[VisitKey(a.pos)] = now;

      // Corner hold: the agent stands facing the opening. In its final 0.3 s it reports clear
      // once, and only if no enemy intel is under 2 s old.
      if (now < a.cornerHoldUntil) {
        a.forceStop = true;
        SetSteer(a, a.cornerFace, 1f, "roam-corner");
        a.absSpeed = 0f;
        if (!a.cornerSaid && now > a.cornerHoldUntil - 0.3f) {
          a.cornerSaid = true;
          if (!KnowsAnyEnemy(a, 2f)) CornerClear(a, now);
        }
        return true;
      }

      Squad squad = m_squads[a.squad];
      // The agent trails the leader only if the leader is someone else, is itself roaming, and is
      // within 25 m.
      Agent leader = squad.leader != null && squad.leader != a && squad.leader.hasRoam && Flat(squad.leader.pos, a.pos) < 25f ? squad.leader : null;
      Vector3 dest;
      if (leader != null) {
        Vector3 lfwd = Flatten(leader.roamGoal - leader.pos, leader.fwd);
        Vector3 lright = Vector3.Cross(Vector3.up, lfwd);
        if (Flat(a.pos, leader.pos) > 12f) {
          dest = leader.pos;
        } else {
          // The follow slot is recomputed every 1.5 s, or at once if the leader's goal jumped more
          // than 30 m. It sits side × 2.2 m to the side and 1.5 + 3 × discipline metres behind, so
          // discipline 0.5 puts it 3 m back.
          if (now >= a.roamFollowAt || Flat(a.roamFollow, leader.roamGoal) > 30f) {
            a.roamFollowAt = now + 1.5f;
            a.roamFollow = Snap(leader.roamGoal + lright * a.side * 2.2f - lfwd * (1.5f + a.discipline * 3f));
          }
          dest = a.roamFollow;
        }
        a.hasRoam = true;
        a.roamGoal = dest;
        // The short two-second validity means the agent picks its own goal soon after the leader
        // stops roaming.
        a.roamUntil = now + 2f;
      } else {
        bool fresh = !a.hasRoam;
        if (!a.hasRoam || now > a.roamUntil || Flat(a.pos, a.roamGoal) < 2.5f) PickRoamGoal(a, now);
        if (fresh && squad.count >= 2 && C.Comms.Value && now >= a.nextShout && Random.value < 0.5f) {
          Say(a, Pick(s_roamGo));
          a.nextShout = now + 6f;
        }
        dest = a.roamGoal;
      }
      if (now >= a.roamSense) {
        a.roamSense = now + 0.5f;
        RoamSense(a, dest, now);
        // RoamSense may have rewritten roamGoal, so dest is reloaded from it.
        dest = a.roamGoal;
      }

      // Caution 0 moves at full speed and caution 1 at 0.65.
      float speed = 0.65f + (1f - a.caution) * 0.35f;
      if (leader == null && squad.count >= 2) {
        int strayed = 0;
        foreach (Agent mate in m_team[a.team]) {
          if (mate != a && mate.squad == a.squad && Flat(mate.pos, a.pos) > 9f) strayed++;
        }
        // A leaderless agent slows to 0.35 when at least half of the others are over 9 m away:
        // squad of 5, 2 strays, 2 × 2 ≥ 4.
        if (strayed * 2 >= squad.count - 1) speed = 0.35f;
      }

      // The slice ends when the agent is within 1.3 m of the wide point or 1.2 m of the corner, or
      // after 4 s. Arrival starts a hold of 0.8–1.4 s.
      if (a.cornerState == 1) {
        if (now > a.cornerUntil) {
          a.cornerState = 0;
        } else {
          if (Flat(a.pos, a.cornerWide) < 1.3f || Flat(a.pos, a.cornerPt) < 1.2f) {
            a.cornerState = 0;
            a.cornerHoldUntil = now + Random.Range(0.8f, 1.4f);
            a.cornerSaid = false;
            CornerStart(a, now);
            a.forceStop = true;
            SetSteer(a, a.cornerFace, 1f, "roam-corner");
            a.absSpeed = 0f;
            return true;
          }
          SetNav(a, a.cornerWide, "roam-slice", 0.55f);
          return true;
        }
      }
      SetNav(a, dest, "roam", speed);
      return true;
    }

    // Number of directions (of eight) where the ground drops by at least `rise`.
    private int DropDirs(Vector3 p, float rise) {
      int drops = 0;
      for (int i = 0; i < 8; i++) {
        Vector3 dir = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
        for (int step = 1; step <= 2; step++) {
          RaycastHit hit;
          // A ray that misses counts as an 80 m drop, so open space past an edge reads as a drop.
          float y = Physics.Raycast(p + dir * (5f * step) + Vector3.up * 2f, Vector3.down, out hit, 80f, m_mask) ? hit.point.y : p.y - 80f;
          // Each direction counts once, if the ground 5 m or 10 m out lies at least `rise` below
          // p.
          if (p.y - y >= rise) {
            drops++;
            break;
          }
        }
      }
      return drops;
    }

    private void UpdateRoofHigh(Agent a, float now) {
      if (now < a.roofCheck || m_mask == 0) return;
      // The check is throttled to once every 1.5–2.5 s, with random spacing so agents spread their
      // raycasts.
      a.roofCheck = now + 1.5f + Random.value;
      bool grounded;
      float y = GroundY(a.pos, 0.3f, 4f, out grounded);
      a.roofHigh = grounded && DropDirs(new Vector3(a.pos.x, y, a.pos.z), C.RoofHeight.Value) >= 3;
    }

    private bool RoofDecide(Agent a, TeamState tm, float now) {
      // roofKeep is reset on each call and set again only while the agent holds a roof.
      a.roofKeep = false;
      if (!C.RoofShooters.Value || !a.ranged || a.data == null || m_mask == 0) {
        a.roofGo = false;
        return false;
      }
      if ((a.api != null && a.api.IsPossessed) || a.isRider || a.isMedic || a.pOrder != 0 || now < a.holdOrderUntil || a.siege != null || a.fireShooter) {
        a.roofGo = false;
        return false;
      }
      if (a.meleeAttackersClose > 0 || (a.nearestEnemy != null && a.nearestEnemyDist < 7f)) {
        a.roofGo = false;
        return false;
      }
      UpdateRoofHigh(a, now);
      Agent threat = ThreatAgent(a);
      Sighting seen = null;
      bool known = threat != null && Intel(a, threat, IntelAge, out seen);
      float dist = known ? Flat(seen.pos, a.pos) : float.MaxValue;
      // Reach is the attack range but never below 8 m, and later thresholds scale from it.
      float reach = Mathf.Max(8f, a.attackRange);
      bool hearsFight = HearsShooting(a, now, C.RoofHearSeconds.Value);

      if (a.roofHigh) {
        a.roofGo = false;
        a.roofIdleSince = -1f;
        if (hearsFight) {
          a.roofWaitSince = -1f;
        } else if (known && dist > reach * 1.3f) {
          if (a.roofWaitSince < 0f) a.roofWaitSince = now;
          if (now - a.roofWaitSince > C.RoofWaitSeconds.Value) {
            a.roofNext = now + 120f;
            if (C.Comms.Value && now >= a.nextShout && Random.value < 0.5f) {
              Say(a, Pick(s_roofDown));
              a.nextShout = now + 5f;
            }
            return false;
          }
        } else {
          a.roofWaitSince = -1f;
        }
        a.roofKeep = true;

        // Peek applies when a known enemy is within 1.1 × reach, more than 1.5 m below, and out of
        // sight. A peek lasts at most 5 s, and an 8 s ban follows.
        if (known && dist <= reach * 1.1f && seen.pos.y < a.pos.y - 1.5f && !a.data.CanSeeTarget && now >= a.roofPeekBan) {
          if (a.roofPeekSince < 0f) {
            a.roofPeekSince = now;
            if (C.Comms.Value && now >= a.nextShout && Random.value < 0.3f) {
              Say(a, Pick(s_roofPeek));
              a.nextShout = now + 5f;
            }
          }
          if (now - a.roofPeekSince > 5f) {
            a.roofPeekSince = -1f;
            a.roofPeekBan = now + 8f;
          } else {
            Vector3 toward = seen.pos - a.pos;
            toward.y = 0f;
            toward.Normalize();
            float edge = EdgeAlong(a, toward);
            if (edge > 0.9f) {
              // The agent walks to 0.6 m short of the edge at reduced speed. Once less than 0.9 m
              // remains, it stops and faces the enemy.
              SetNav(a, a.pos + toward * (edge - 0.6f), "roof-peek", 1f);
              a.absSpeed = 0.6f;
              return true;
            }
            a.forceStop = true;
            a.hasNavDest = false;
            SetSteer(a, toward, 1f, "roof-peek");
            a.absSpeed = 0f;
            return true;
          }
        } else if (a.data.CanSeeTarget) {
          a.roofPeekSince = -1f;
        }

        // Keeps firing while in range and the target is seen or a shot was made in the last 3 s.
        // Aim order is target, then last sighting, then straight ahead.
        if (a.data.inRange && (a.data.CanSeeTarget || now - a.lastShot < 3f)) {
          Vector3 aim = (a.target != null ? a.target.pos : known ? seen.pos : a.pos + a.fwd) - a.pos;
          aim.y = 0f;
          a.forceStop = true;
          a.hasNavDest = false;
          SetSteer(a, aim.sqrMagnitude > 0.001f ? aim.normalized : a.fwd, 1f, "roof-fire");
          a.absSpeed = 0f;
          return true;
        }
        if (PerchDecide(a, tm, now)) return true;

        Vector3 watch = ThreatPoint(a) - a.pos;
        watch.y = 0f;
        a.forceStop = true;
        a.hasNavDest = false;
        SetSteer(a, watch.sqrMagnitude > 0.001f ? watch.normalized : a.fwd, 1f, "roof-hold");
        a.absSpeed = 0f;
        // The 1% chance applies per call, so the stay line is rare even though this branch runs
        // often.
        if (C.Comms.Value && now >= a.nextShout && Random.value < 0.01f) {
          Say(a, Pick(s_roofStay));
          a.nextShout = now + 10f;
        }
        return true;
      }

      a.roofWaitSince = -1f;
      a.roofPeekSince = -1f;
      if (!C.RoofClimb.Value) {
        a.roofGo = false;
        return false;
      }
      // Any sign of fighting cancels a climb and resets the idle timer, so the agent must be idle
      // for RoofIdleSeconds again afterwards.
      bool engaged = hearsFight || a.data.inRange || now - a.lastShot < 6f
        || (known && dist < reach * 1.4f)
        || (a.nearestEnemy != null && a.nearestEnemyDist < reach * 1.4f);
      if (engaged) {
        a.roofIdleSince = -1f;
        a.roofGo = false;
        return false;
      }
      if (a.patrol != null || a.cornerAmbushSince >= 0f) {
        a.roofGo = false;
        return false;
      }
      if (a.roofGo) {
        // A climb that misses its deadline marks the spot bad (the last six are kept) and waits 20
        // s before trying again.
        if (now > a.roofGoUntil) {
          a.roofGo = false;
          a.roofNext = now + 20f;
          a.fsBad.Add(a.roofSpot);
          if (a.fsBad.Count > 6) a.fsBad.RemoveAt(0);
          return false;
        }
        SetNav(a, a.roofSpot, "roof-go", 1f);
        return true;
      }
      if (a.roofIdleSince < 0f) a.roofIdleSince = now;
      if (now - a.roofIdleSince < C.RoofIdleSeconds.Value || now < a.roofNext || m_roofBudget <= 0) return false;
      // The shared roof budget is spent per attempt, even when no spot is found.
      m_roofBudget--;
      a.roofNext = now + 10f;

      int shooters = 0;
      int perched = 0;
      foreach (Agent mate in m_team[a.team]) {
        if (!mate.ranged || mate.downed || mate.data == null || mate.data.Dead) continue;
        shooters++;
        if (mate.roofGo || mate.roofHigh || mate.fsHas) perched++;
      }
      // Caps perched shooters, counting this agent, at max(2, ceil(0.6 × shooters)): 5 shooters
      // allow 3, and 2 shooters allow 2.
      if (perched + 1 > Mathf.Max(2, Mathf.CeilToInt(shooters * 0.6f))) return false;

      Vector3 spot;
      if (!FindRoofSpot(a, ThreatPoint(a), out spot)) return false;
      a.roofGo = true;
      a.roofSpot = spot;
      // The deadline allows 1.2 m/s plus 15 s: a spot 24 m away allows 35 s.
      a.roofGoUntil = now + Flat(a.pos, spot) / 1.2f + 15f;
      if (C.Comms.Value && now >= a.nextShout && Random.value < 0.4f) {
        Say(a, Pick(s_roofUp));
        a.nextShout = now + 6f;
      }
      SetNav(a, spot, "roof-go", 1f);
      return true;
    }

    // Distance along dir to the roof edge (a drop of more than 1.2 m), up to 6 m.
    private float EdgeAlong(Agent a, Vector3 dir) {
      bool grounded;
      float baseY = GroundY(a.pos, 0.3f, 4f, out grounded);
      // When not grounded, the agent is treated as already at the edge.
      if (!grounded) return 0f;
      for (float d = 0.5f; d <= 6f; d += 0.5f) {
        bool hit;
        float y = GroundY(a.pos + dir * d, 1.2f, 10f, out hit);
        // Steps out in 0.5 m increments and returns the first distance with no ground or a drop
        // over 1.2 m below the start.
        if (!hit || baseY - y > 1.2f) return d;
      }
      return 6f;
    }

    private bool FindRoofSpot(Agent a, Vector3 threat, out Vector3 best) {
      best = Vector3.zero;
      float bestScore = float.MinValue;
      float radius = C.RoofSearchRadius.Value;
      float height = C.RoofHeight.Value;
      for (int i = 0; i < 24; i++) {
        Vector3 offset = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward * Random.Range(3f, radius);
        RaycastHit hit;
        // A surface normal with y under 0.75 is steeper than about 41° and is rejected as a roof
        // top.
        if (!Physics.Raycast(a.pos + offset + Vector3.up * 80f, Vector3.down, out hit, 160f, m_mask) || hit.normal.y < 0.75f) continue;
        Vector3 top = hit.point;
        if (top.y < a.pos.y + 1f) continue;
        Vector3 snapped = Snap(top);
        // Snapping may move the point no more than 1.2 m horizontally or vertically, so the chosen
        // spot stays reachable.
        if (Flat(snapped, top) > 1.2f || Mathf.Abs(snapped.y - top.y) > 1.2f) continue;

        bool taken = false;
        foreach (Vector3 bad in a.fsBad) {
          // Spots within 5 m of a failed climb, or within 3 m of a mate's roof or fs spot, are
          // skipped.
          if (Flat(bad, top) < 5f) {
            taken = true;
            break;
          }
        }
        if (!taken) {
          foreach (Agent mate in m_team[a.team]) {
            if (mate == a) continue;
            if ((mate.roofGo && Flat(mate.roofSpot, top) < 3f) || (mate.fsHas && Flat(mate.fsSpot, top) < 3f)) {
              taken = true;
              break;
            }
          }
        }
        if (taken) continue;

        int drops = DropDirs(top, height);
        if (drops < 3) continue;
        bool clearShot = !Physics.Linecast(top + Vector3.up * 1.5f, threat + Vector3.up * 1f, m_mask);
        // Example: 5 drop directions, a clear shot, 6 m of height and 12 m of distance give 5 + 3
        // + 1.2 − 1.2 = 8. Height gain counts only up to 10 m.
        float score = drops + (clearShot ? 3f : 0f) + Mathf.Min(top.y - a.pos.y, 10f) * 0.2f - Flat(a.pos, top) * 0.1f;
        if (score > bestScore) {
          bestScore = score;
          best = snapped;
        }
      }
      // False only if all 24 samples were rejected.
      return bestScore > float.MinValue;
    }

    // Lean over the edge toward a target below.
    private void RoofLean(Agent a, float now) {
      if (C.RoofLean.Value <= 0f || !C.RoofShooters.Value || !a.ranged || a.data == null || a.downed || (a.api != null && a.api.IsPossessed)) return;
      UpdateRoofHigh(a, now);
      if (!a.roofHigh) return;
      Agent target = a.target;
      if (target == null || target.team == a.team || target.data == null) return;
      float drop = a.pos.y - target.pos.y;
      Vector3 flat = target.pos - a.pos;
      flat.y = 0f;
      float dist = flat.magnitude;
      // Leaning needs the target at least 1.5 m below and no farther than 1.2 × attack range. It
      // also needs the agent to be in range or in roof-peek mode.
      if (drop < 1.5f || dist < 0.5f || dist > a.attackRange * 1.2f) return;
      if (!a.data.inRange && a.mode != "roof-peek") return;
      // Lean grows with the depression angle over 50°. Drop 4 at distance 4 is 45°, giving 0.9.
      // Drop 1.5 at 20 m is about 4.3°, giving about 0.09, which is below 0.15 and so skipped.
      float lean = Mathf.Clamp01(Mathf.Atan2(drop, dist) * Mathf.Rad2Deg / 50f);
      if (lean < 0.15f) return;
      a.roofLeanDir = flat / dist * lean;
      // The lean lasts only 0.4 s, so it stops unless this runs again.
      a.roofLeanUntil = now + 0.4f;
    }
  }
}
