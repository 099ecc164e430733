/*
 * Drives squad chatter and small-unit tactics for the two teams in m_team. Between fights,
 * PreBattleTalk runs idle banter and reinforcement lines; at battle start it plans one MetaTalk
 * exchange. Per agent, ProneCoverDecide finds and holds a covered firing spot, PushDecide and
 * IdleWatch send idle fighters toward known enemies, and UpdateRoofHigh flags agents on high
 * ground. Radio runs per team each tick for spot reports, flank alarms and status checks.
 * Throttling rests on the shared Agent.nextShout times and per-team cooldown arrays.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TacticalSquads {
	internal partial class Brain : MonoBehaviour {
		/// <summary>
		/// Fires once, after m_metaAt, for the exchange planned at battle start. It tries up to 10
		/// random picks for a speaker who is not downed, not in range and not possessed. If none
		/// qualifies, it retries 3 s later.
		/// </summary>
		void MetaTalk(float now) {
			if (!m_metaPlanned || now < m_metaAt) return;
			if (!C.Comms.Value || !C.MetaTalk.Value) { m_metaPlanned = false; return; }
			Agent a = null;
			for (int tries = 0; tries < 10 && a == null; tries++) {
				int pick = Random.Range(0, 2); var tm = m_team[pick];
				if (tm.Count == 0) continue;
				var x = tm[Random.Range(0, tm.Count)];
				if (x.downed || x.data == null || x.data.inRange || (x.api != null && x.api.IsPossessed)) continue;
				a = x;
			}
			if (a == null) { m_metaAt = now + 3f; return; }
			m_metaPlanned = false;
			Say(a, Pick(s_meta)); a.nextShout = now + 6f;
			// The reply goes to the nearest teammate within 10 m of the speaker, 2 s later; with
			// nobody that close, the line stands alone.
			Agent near = null; float nd = 10f;
			foreach (var x in m_team[a.team]) {
				if (x == a || x.downed) continue;
				float d = Flat(x.pos, a.pos);
				if (d < nd) { nd = d; near = x; }
			}
			if (near != null) { SayLater(near, Pick(s_metaReply), 2f); near.nextShout = now + 5f; }
		}

		/// <summary>
		/// Returns false while a battle runs and true between fights. It also keeps m_wasBattle so
		/// the battle-start lines play only on the first battle tick.
		/// </summary>
		bool PreBattleTalk(float now) {
			if (IsBattle()) {
				MetaTalk(now);
				if (!m_wasBattle) {
					m_wasBattle = true;
					// opening banter at battle start (not every battle)
					m_metaPlanned = C.MetaTalk.Value && Random.value < C.MetaChance.Value;
					m_metaAt = now + Random.Range(8f, 45f);
					if (C.Comms.Value && C.Chatter.Value) {
						for (int t = 0; t < 2; t++) {
							// Team 0 gets up to two opening shouts and team 1 one. Picks are
							// random with repeats allowed, so the same agent may speak twice.
							int n = Mathf.Min(t == 0 ? 2 : 1, m_team[t].Count);
							for (int i = 0; i < n; i++) {
								var x = m_team[t][Random.Range(0, m_team[t].Count)];
								SayLater(x, Pick(s_battleStart), 0.1f + Random.value * 1.2f);
								x.nextShout = now + 3f;
							}
						}
					}
				}
				return false;
			}
			m_wasBattle = false;
			if (!C.Comms.Value || !C.Chatter.Value || !C.PreBattleTalk.Value) return true;
			// backup arrived between fights - colleagues welcome them / the enemy taunts
			for (int t = 0; t < 2; t++) {
				int n = m_team[t].Count;
				// A reinforcement is a rise in head count since the last peaceful call, from a
				// non-zero count. Each rise has a 25% chance to trigger lines, with a 15 s
				// cooldown per team.
				if (n > m_preCount[t] && m_preCount[t] > 0 && now >= m_nextReinfTalk[t] && Random.value < 0.25f) {
					m_nextReinfTalk[t] = now + 15f;
					var own = m_team[t]; var opp = m_team[1 - t];
					int k = Random.Range(1, 4);
					var used = new HashSet<Agent>();
					for (int j = 0; j < k; j++) {
						// The first line always comes from the reinforced side; later ones come
						// from the enemy 40% of the time. The used set drops repeat speakers, so
						// fewer than k lines may play.
						bool enemy = opp.Count > 0 && j > 0 && Random.value < 0.4f;
						var list = enemy ? opp : own;
						var x = list[Random.Range(0, list.Count)];
						if (used.Add(x)) {
							SayLater(x, Pick(enemy ? s_enemyReinf : s_reinf), 0.1f + j * 0.9f + Random.value * 0.4f);
							x.nextShout = now + 4f;
						}
					}
				}
				// The count is refreshed only between fights, so the first call after a battle
				// compares against the last peaceful count.
				m_preCount[t] = n;
			}
			if (now < m_nextPreTalk) return true;
			m_nextPreTalk = now + Random.Range(2.5f, 5f);
			// between fights - troops gab among themselves, each to their own
			int side = m_team[0].Count == 0 ? 1 : m_team[1].Count == 0 ? 0 : Random.Range(0, 2);
			var tm = m_team[side];
			if (tm.Count == 0) return true;
			var a = tm[Random.Range(0, tm.Count)];
			if (now < a.nextShout) return true;
			Agent near = null; float d = 8f;
			foreach (var x in tm) {
				if (x == a) continue;
				float dist = Flat(x.pos, a.pos);
				if (dist < d) { d = dist; near = x; }
			}
			// The two random rolls are independent. With a partner within 8 m, that gives 25%
			// triple, 0.75 × 0.6 = 45% pair and 30% solo; without a partner, the line is always
			// solo.
			if (near != null && Random.value < 0.25f) {
				var lines = PickTalk(s_preTriples);
				Say(a, lines[0]);
				SayLater(near, lines[1], 1.4f);
				SayLater(a, lines[2], 2.9f);
				a.nextShout = near.nextShout = now + 8f;
				m_nextPreTalk = Mathf.Max(m_nextPreTalk, now + 4f);
			} else if (near != null && Random.value < 0.6f) {
				var pair = PickTalk(s_prePairs);
				Say(a, pair[0]);
				SayLater(near, pair[1], 1.4f);
				a.nextShout = near.nextShout = now + 6f;
			} else {
				Say(a, Pick(s_preSolo));
				a.nextShout = now + 6f;
			}
			return true;
		}

		// An exposed shooter drops behind cover facing the enemy: while there is cover
		// between them and the threat, they lie (sometimes taking a knee) and shoot.
		// Works solo and in formation.
		bool ProneCoverDecide(Agent a, TeamState tm, float now) {
			// Any failed gate clears hasProneSpot, so a stale spot is never reused once the
			// conditions change.
			if (!C.ProneCover.Value || !C.ShootPosture.Value || !a.ranged || m_mask == 0 || !NavAvailable) { a.hasProneSpot = false; return false; }
			if (a.api != null && a.api.IsPossessed) { a.hasProneSpot = false; return false; }
			// proneFails at 2 or more shuts prone cover off for this agent; this method never
			// resets it.
			if (now < a.proneCd || now < a.postureBanUntil || a.proneFails >= 2) { a.hasProneSpot = false; return false; }
			Agent th = a.nearestEnemy;
			bool inForm = C.Formation.Value && tm.anchorInit && tm.phase != OrgPhase.Brawl;
			float thD = a.nearestEnemyDist;
			// in a formation don't go prone during a charge
			if (th == null || thD <= 10f || thD >= a.attackRange * 1.3f + 4f || (th != null && !th.ranged && thD < 10f) || ((a.rangedThreat <= 0 && m_teams[1 - a.team].rangedShare <= 0.15f) || (inForm && tm.phase == OrgPhase.Charge)) || PostureAllowed(a) <= 0) { a.hasProneSpot = false; return false; }
			Vector3 threat = ThreatPoint(a);
			// A held spot is rechecked once a second. It is dropped if its cover or line of fire
			// is gone, or if it lies more than 10 m from the formation slot or the agent.
			if (a.hasProneSpot && now >= a.proneRecheck) {
				a.proneRecheck = now + 1f;
				Vector3 chk = inForm && a.hasSlot ? a.slot : a.pos;
				if (!ProneSpotOk(a.proneSpot, threat) || Flat(a.proneSpot, chk) > 10f) { a.hasProneSpot = false; a.proneNext = now + 1f; }
			}
			if (!a.hasProneSpot) {
				// m_coverBudget is shared by all agents and spent per search. An agent that gets
				// none simply does nothing this tick and tries again later.
				if (now < a.proneNext || m_coverBudget <= 0) return false;
				m_coverBudget--;
				a.proneNext = now + 3f + Random.value * 1.5f;
				Vector3 chk = inForm && a.hasSlot ? a.slot : a.pos;
				a.hasProneSpot = FindProneSpot(a, threat, chk, out a.proneSpot);
				a.proneRecheck = now + 1f;
				// A new search resets the posture cycle: proneCycleUntil 0 forces a toggle on the
				// first non-fresh tick, and proneBlind 0 restarts the view timer.
				a.proneBlind = 0f; a.proneLying = true; a.proneCycleUntil = 0f;
				if (!a.hasProneSpot) return false;
				if (C.Comms.Value && now >= a.nextShout && Random.value < 0.2f) { SayLater(a, Pick(s_proneCover), 1.5f); a.nextShout = now + 5f; }
			}
			Vector3 toThreat = threat - a.pos; toThreat.y = 0f;
			Vector3 fwd = toThreat.sqrMagnitude > 0.001f ? toThreat.normalized : a.fwd;
			if (Flat(a.pos, a.proneSpot) > 0.6f) {
				GoTo(a, a.proneSpot, "to-prone-cover");
				return true;
			}
			Weapon w = RangedWeapon(a.data);
			bool fresh = w == null || w.internalCooldown >= 1.5f;
			bool canShoot = w == null || !w.IsOnCooldown();
			// a fresh prone drop opens with a shot, after it the shooter alternates between lying and a kneel
			bool lieNow;
			// When w is null or its internalCooldown is at least 1.5, the agent lies only while it
			// cannot fire. Otherwise it alternates lying for 1.5–2.5 s and kneeling for 3–5 s.
			if (fresh) lieNow = !canShoot;
			else {
				if (now >= a.proneCycleUntil) {
					a.proneLying = !a.proneLying;
					a.proneCycleUntil = now + (a.proneLying ? Random.Range(1.5f, 2.5f) : Random.Range(3f, 5f));
				}
				lieNow = a.proneLying;
			}
			a.forceStop = true; a.absSpeed = 0f;
			SetSteer(a, fwd, 1f, lieNow ? "prone-cover" : "fire-from-knee");
			// absSpeed is set to zero on both sides of the steer call, so the agent ends the tick
			// standing still.
			a.absSpeed = 0f;
			if (lieNow) {
				a.postureForce = 2; a.ignoreInRange = true;
				// Lying restarts the blind clock, so only continuous kneeling time counts toward
				// the 2.5 s limit.
				a.proneBlind = now;
			} else {
				a.postureForce = 1;
				// no visual for too long = the spot gives no view: move on
				if (a.proneBlind <= 0f || (a.data.inRange && a.data.CanSeeTarget)) a.proneBlind = now;
				else if (now - a.proneBlind > 2.5f) { a.hasProneSpot = false; a.proneCd = now + 5f; }
			}
			return true;
		}
		/// <summary>
		/// A spot qualifies when the threat is at least 6 m away on the flat and something blocks
		/// the 2.2 m ray from prone eye height toward it. The line from kneel height (1.05 m) to
		/// the threat's chest (1 m) must also be clear, so cover hides the lying agent yet the
		/// kneeling one can fire over it.
		/// </summary>
		bool ProneSpotOk(Vector3 g, Vector3 threat) {
			Vector3 eye = g + Vector3.up * 0.3f; // just below the crest, as if lying there
			Vector3 toT = threat - eye; toT.y = 0f;
			float d = toT.magnitude;
			if (d < 6f) return false;
			toT /= d;
			if (!Physics.Raycast(eye, toT, 2.2f, m_mask)) return false; // nothing hides them
			if (Physics.Linecast(g + Vector3.up * 1.05f, threat + Vector3.up * 1f, m_mask)) return false; // no line of fire from a kneel
			return true;
		}
		bool FindProneSpot(Agent a, Vector3 threat, Vector3 center, out Vector3 spot) {
			spot = a.pos;
			float best = float.MaxValue;
			foreach (float r in s_proneRings) {
				// A zero radius gets a single sample. Other rings get 10 samples at 36° steps, and
				// rings wider than 2 m are offset by half a step.
				int n = r == 0f ? 1 : 10;
				for (int i = 0; i < n; i++) {
					float ang = (i + (r > 2f ? 0.5f : 0f)) * Mathf.PI * 2f / n;
					Vector3 p = center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
					Vector3 g = Snap(p);
					// The snapped point is rejected if it moved more than 1.2 m sideways or
					// differs from the agent's height by more than 3 m.
					if (Flat(g, p) > 1.2f || Mathf.Abs(g.y - a.pos.y) > 3f) continue;
					if (!ProneSpotOk(g, threat) || Claimed(g, a) || ProneClaimed(g, a)) continue;
					// Travel distance counts fully and distance from center counts half: a spot 2
					// m from the agent and 4 m from center scores 4.
					float score = Flat(a.pos, g) + Flat(g, center) * 0.5f;
					if (score < best) { best = score; spot = g; }
				}
				// Inner rings never end the search early; from the first ring of radius 3 or more
				// that yields a spot, outer rings are skipped.
				if (best < float.MaxValue && r >= 3f) break;
			}
			return best < float.MaxValue;
		}
		/// <summary>
		/// Teammates' prone spots within 1.3 m count as taken, which keeps squad members from
		/// stacking on one spot.
		/// </summary>
		bool ProneClaimed(Vector3 g, Agent self) {
			foreach (var x in m_team[self.team])
				if (x != self && x.hasProneSpot && Flat(x.proneSpot, g) < 1.3f) return true;
			return false;
		}

		// a fighter who has been out of the fight too long while the enemy is near goes after them
		bool PushDecide(Agent a, float now) {
			if (a.data == null || a.downed || (a.api != null && a.api.IsPossessed)) { a.lastEngaged = now; a.pushUntil = 0f; return false; }
			if (a.lastEngaged < 0f) a.lastEngaged = now;
			// Ranged agents count as engaged for 5 s after a shot, melee agents while in range.
			bool engaged = a.ranged ? now - a.lastShot < 5f : a.data.inRange;
			Agent e = ThreatAgent(a);
			Sighting s = null;
			bool known = e != null && Intel(a, e, IntelAge, out s);
			float dist = known ? Flat(s.pos, a.pos) : float.MaxValue;
			// A known enemy counts as near within attackRange + 12 m for ranged agents, or 35 m
			// for melee.
			bool near = known && dist < (a.ranged ? a.attackRange + 12f : 35f);
			if (engaged || !near) {
				a.lastEngaged = now;
				// Firing within the last second during a push shortens the push to at most 3 more
				// seconds.
				if (engaged && now < a.pushUntil && now - a.lastShot < 1f) a.pushUntil = Mathf.Min(a.pushUntil, now + 3f);
				if (!near) a.pushUntil = 0f;
			}
			if (now >= a.pushUntil) {
				// Patience grows with caution: caution 0.5 gives 13 s without engagement before a
				// push. The push then lasts 8 + 4 × courage seconds and cancels siege, cover and
				// corner ambush.
				float patience = 8f + 10f * a.caution;
				if (now - a.lastEngaged < patience) return false;
				a.pushUntil = now + 8f + 4f * a.courage;
				a.lastEngaged = now;
				a.siege = null; a.siegeCd = now + 30f;
				a.hasCoverSpot = false;
				if (a.cornerAmbushSince >= 0f) EndCornerAmbush(a);
				if (C.Comms.Value && now >= a.nextShout && Random.value < 0.5f) { Say(a, Pick(s_pushGo)); a.nextShout = now + 5f; }
			}
			IdleWatch(a, e, s, known, engaged, now);
			if (!known) return false;
			// A sighting the agent made itself within 1.5 s skips the square check, so fresh
			// personal sightings are always chased.
			if ((s.by != a || now - s.at >= 1.5f) && SquareTakenByOther(a, s.pos)) {
				a.closeUntil = 0f; a.pushUntil = 0f; a.lastEngaged = now;
				if (C.Comms.Value && now >= a.nextShout && Random.value < 0.15f) { Say(a, Pick(s_squareTaken)); a.nextShout = now + 6f; }
				return false;
			}
			if (now < a.closeUntil) {
				// While closing, a ranged agent fires once within max(6, 0.6 × range) and with
				// sight: range 40 gives 24 m. Melee agents fight once in range.
				float fireAt = a.ranged ? Mathf.Max(6f, a.attackRange * 0.6f) : 0f;
				if (a.ranged && dist <= fireAt && a.data.CanSeeTarget) { a.closeUntil = 0f; a.mode = "push-fire"; return true; }
				if (!a.ranged && a.data.inRange) { a.closeUntil = 0f; a.mode = "fight"; return true; }
				GoTowardEnemy(a, s.pos, now);
				return true;
			}
			if (a.ranged) {
				if (a.data.inRange && a.data.CanSeeTarget) { a.mode = "push-fire"; return true; }
			} else if (a.data.inRange) { a.mode = "fight"; return true; }
			GoTowardEnemy(a, s.pos, now);
			return true;
		}
		bool WaitsOnPurpose(Agent a, float now) {
			// Agents on orders, in siege, ambush, rescue, lookout, bait, rearguard or roof and
			// perch modes are waiting on purpose. IdleWatch does not count that waiting as idle.
			if (a.siege != null || a.cornerAmbushSince >= 0f || now < a.holdOrderUntil || a.pOrder != 0) return true;
			if (a.patrol != null && a.patrol.ambush && !a.patrol.ambushFire) return true;
			string m = a.mode;
			return m == "lookout" || m == "to-lookout" || m == "bait-go" || m == "bait-back" || m == "bait-show" || m == "revive" || m == "drag" || m == "evac" || m == "rearguard" || m == "fire-perch" || m == "fire-to-perch" || m == "roof-hold" || m == "roof-fire" || m == "roof-peek" || m == "roof-go" || m == "hold-high";
		}
		// watching an enemy for minutes without a fight: get bolder and go for them
		void IdleWatch(Agent a, Agent e, Sighting s, bool known, bool engaged, float now) {
			// Each call adds at most 1 s of watch time, and the first call adds none, so long
			// frame gaps cannot inflate the count.
			float dt = a.idlePrev < 0f ? 0f : Mathf.Min(now - a.idlePrev, 1f);
			a.idlePrev = now;
			if (engaged) { a.idleSee = 0f; return; }
			if (!known || WaitsOnPurpose(a, now)) return;
			bool sees = a.data.CanSeeTarget || (s.by == a && now - s.at < 2f);
			if (!sees) return;
			a.idleSee += dt;
			// After 180 s of watching without engagement, courage rises by 0.3 (capped at 1) and
			// caution drops by 0.3 (floored at 0.2). A 25 s close-in push then starts.
			if (a.idleSee < 180f) return;
			a.idleSee = 0f;
			a.courage = Mathf.Clamp01(a.courage + 0.3f);
			a.caution = Mathf.Max(0.2f, a.caution - 0.3f);
			a.closeUntil = now + 25f;
			a.pushUntil = now + 25f;
			a.lastEngaged = now;
			a.siegeCd = now + 60f;
			a.hasCoverSpot = false;
			if (C.Comms.Value) { Say(a, Pick(s_idleChange)); a.nextShout = now + 5f; }
		}

		// ---- radio: spotting, flank alarms, status checks ----
		void ResetRadio() {
			for (int t = 0; t < 2; t++) {
				m_known[t].Clear(); m_flankCalled[t].Clear();
				m_nextSpot[t] = m_nextStatus[t] = m_nextFlank[t] = 0f;
			}
		}
		void Radio(float now) {
			float hear = C.HearRadius.Value;
			for (int t = 0; t < 2; t++) {
				TeamState tm = m_teams[t];
				if (tm.count == 0) continue;
				var known = m_known[t];
				// Only enemies marked seen on the current tick stay in the known set. An enemy
				// that leaves sight can be called out again when it returns.
				known.RemoveWhere(x => x == null || x.seen != m_tick);
				SpotReport(t, known, hear, now);
				FlankAlarm(t, tm, now);
				StatusCheck(t, tm, now);
			}
		}
		/// <summary>
		/// Makes at most one report per team per call, then 2.5 s of quiet. Enemies within 7 m of
		/// the target are added to known and counted into the call, so one group gets one report.
		/// </summary>
		void SpotReport(int t, HashSet<Agent> known, float hear, float now) {
			if (now < m_nextSpot[t]) return;
			foreach (var a in m_team[t]) {
				if (!a.active || now < a.nextShout) continue;
				Agent e = a.target;
				if (e == null || e.team == t || !a.data.CanSeeTarget || known.Contains(e)) continue;
				int n = 0;
				foreach (var x in m_team[1 - t])
					if (Flat(x.pos, e.pos) < 7f && !known.Contains(x)) { known.Add(x); n++; }
				known.Add(e);
				if (n < 1) n = 1;
				Say(a, Cap(Describe(e, n)) + ", " + Clock(a, e.pos) + ", " + Meters(Flat(a.pos, e.pos)) + "!");
				a.nextShout = now + 3f;
				m_nextSpot[t] = now + 2.5f;
				int acks = 0;
				foreach (var h in m_team[t]) {
					// Teammates who hear the call get the target as focus for 4 s. They must be
					// ranged, within HearRadius of the caller, not already firing at a seen
					// target, and within 1.3 × their range of the enemy. Only the first of them
					// may answer, 60% of the time.
					if (h == a || !h.active || !h.ranged || Flat(h.pos, a.pos) > hear) continue;
					if (h.data.inRange && h.data.CanSeeTarget) continue;
					if (Flat(h.pos, e.pos) > h.attackRange * 1.3f) continue;
					h.focusTarget = e; h.focusUntil = now + 4f; h.nextRetarget = 0f;
					if (acks++ == 0 && Random.value < 0.6f) SayLater(h, Pick(s_spotAck), 0.8f);
				}
				return;
			}
		}
		void FlankAlarm(int t, TeamState tm, float now) {
			if (now < m_nextFlank[t]) return;
			Vector3 face = tm.anchorInit ? tm.facing : tm.front;
			if (face.sqrMagnitude < 0.01f) return;
			var called = m_flankCalled[t];
			foreach (var e in m_team[1 - t]) {
				float until;
				if (called.TryGetValue(e, out until) && now < until) continue;
				TeamState opp = m_teams[1 - t];
				// A sneaking enemy is skipped while its team is moving and its strike has not been
				// spotted.
				if (Sneaking(e, opp) && opp.man == ManPhase.Move && !opp.strikeSpotted) continue;
				Vector3 v = e.pos - tm.center; v.y = 0f;
				if (v.sqrMagnitude < 1f) continue;
				float ang = Vector3.SignedAngle(face, v, Vector3.up);
				// An enemy within 75° of the team's facing is ahead, not a flank.
				if (Mathf.Abs(ang) < 75f) continue;
				Agent caller = null; float best = 18f;
				foreach (var x in m_team[t]) {
					if (!x.active || now < x.nextShout) continue;
					float d = Flat(x.pos, e.pos);
					if (d >= best) continue;
					Vector3 to = e.pos - x.pos; to.y = 0f;
					// Within 8 m, a caller counts as facing for a wide cone (dot above -0.2);
					// beyond that, the cone is narrower (above 0.3). Line of sight is also
					// required. Anyone within 6 m can call regardless.
					bool facing = d < 0.01f || Vector3.Dot(x.fwd, to / d) > (d < 8f ? -0.2f : 0.3f);
					if (d < 6f || (facing && HasLos(x.pos, e.pos))) { best = d; caller = x; }
				}
				if (caller == null) continue;
				// The caller's target and every enemy within 8 m of it are muted for 15 s, so one
				// group raises one alarm.
				called[e] = now + 15f;
				foreach (var x in m_team[1 - t])
					if (Flat(x.pos, e.pos) < 8f) called[x] = now + 15f;
				// Beyond 130° the enemy is treated as behind and the distance is added. Otherwise
				// the sign of the signed angle, positive being clockwise seen from above, picks
				// the side line.
				string line = Mathf.Abs(ang) > 130f ? Loc.T("Враг в тылу! ") + Meters(best) + "!" : ang > 0f ? Loc.T("Обходят справа!") : Loc.T("Обходят слева!");
				Say(caller, line);
				caller.nextShout = now + 3f;
				m_nextFlank[t] = now + 3f;
				int helpers = 0;
				foreach (var x in m_team[t]) {
					// Up to three teammates within 14 m get the flanker as a help target for 4 s.
					// Those already fighting a seen target within 6 m are skipped.
					if (helpers >= 3 || !x.active || Flat(x.pos, e.pos) > 14f) continue;
					if (x.data.inRange && x.data.CanSeeTarget && x.target != null && Flat(x.target.pos, x.pos) < 6f) continue;
					x.helpTarget = e; x.helpUntil = now + 4f; x.nextRetarget = 0f;
					if (helpers++ == 0 && x != caller && Random.value < 0.5f) SayLater(x, Pick(s_flankAck), 0.7f);
				}
				return;
			}
		}
		void StatusCheck(int t, TeamState tm, float now) {
			// Without contact, the next check is kept at least 10 s away, so one never fires the
			// instant contact starts.
			if (!tm.contact) { m_nextStatus[t] = Mathf.Max(m_nextStatus[t], now + 10f); return; }
			if (now < m_nextStatus[t]) return;
			m_nextStatus[t] = now + Random.Range(25f, 40f);
			Agent lead = MainLeader(tm);
			if (lead == null || now < lead.nextShout) return;
			// s_tmpAgents is a shared scratch list, cleared before each use. It holds active
			// teammates within 22 m of the lead.
			s_tmpAgents.Clear();
			foreach (var x in m_team[t])
				if (x != lead && x.active && Flat(x.pos, lead.pos) < 22f) s_tmpAgents.Add(x);
			if (s_tmpAgents.Count == 0) return;
			Say(lead, Loc.T("Доложить обстановку!"));
			lead.nextShout = now + 4f;
			// Up to two random listeners answer, 1 s and 2.3 s after the request; the lead's
			// summary follows at 3.8 s.
			for (int i = 0; i < 2 && s_tmpAgents.Count > 0; i++) {
				int k = Random.Range(0, s_tmpAgents.Count);
				var who = s_tmpAgents[k];
				s_tmpAgents.RemoveAt(k);
				SayLater(who, StatusLine(who), 1f + i * 1.3f);
			}
			int hurt = 0;
			foreach (var x in m_downed)
				if (x.team == t) hurt++;
			int left = m_team[1 - t].Count;
			// The summary is chosen by priority: own downed count, then 5 or fewer enemies left,
			// then a strength ratio above 1.4 or below 0.7, then a default.
			string line = hurt > 0 ? Loc.F("У нас {0} {1}! Вытаскиваем!", new object[] { hurt, Plural(hurt, "раненый", "раненых", "раненых") })
				: left <= 5 ? Loc.F("Их осталось {0}! Дожимаем!", new object[] { left })
				: tm.ratio > 1.4f ? Loc.T("Мы сильнее, давим!")
				: tm.ratio < 0.7f ? Loc.T("Их больше, держимся за укрытиями!")
				: Loc.T("Держим темп!");
			SayLater(lead, line, 3.8f);
		}
		string StatusLine(Agent x) {
			Weapon w = x.ranged ? RangedWeapon(x.data) : null;
			if (x.hp01 < 0.5f) return Loc.T("Ранен, но держусь!");
			// The reload line needs more than 1 s of cooldown left, measured as internalCooldown
			// minus internalCounter.
			if (w != null && w.IsOnCooldown() && w.internalCooldown - w.internalCounter > 1f) return Loc.T("Перезаряжаюсь!");
			if (x.mode == "in-cover" || x.mode == "peek" || x.mode == "fire-over-wall") return Loc.T("На позиции, в укрытии!");
			if (x.rescueTarget != null) return Loc.T("Вытаскиваю раненого!");
			if (x.target != null && x.data.inRange && x.data.CanSeeTarget) return Loc.T("Веду огонь, ") + Meters(Flat(x.pos, x.target.pos)) + "!";
			if (x.nearestEnemy != null && x.nearestEnemyDist < HearShot) return Loc.T("Противник ") + Clock(x, x.nearestEnemy.pos) + ", " + Meters(x.nearestEnemyDist) + "!";
			return Loc.T("Чисто!");
		}
		static string Describe(Agent e, int grp) {
			// The first matching role wins. A Ranged role or ranged flag beats Cavalry and Shield,
			// and only otherwise does maxHealth above 1500 pick the heavy label.
			string kind = e.role == Role.Ranged || e.ranged ? Loc.T("стрелок")
				: e.role == Role.Cavalry ? Loc.T("кавалерия")
				: e.role == Role.Shield ? Loc.T("щитовик")
				: e.data != null && e.data.maxHealth > 1500f ? Loc.T("тяжёлый")
				: Loc.T("пехота");
			if (grp >= 2) return Loc.F("{0} {1} ({2})", new object[] { grp, Plural(grp, "противник", "противника", "противников"), kind });
			return kind;
		}
		static string Clock(Agent a, Vector3 p) {
			Vector3 v = p - a.pos; v.y = 0f;
			if (v.sqrMagnitude < 0.01f) return Loc.T("рядом");
			// Each clock hour is 30° of signed angle from facing. 90° gives 3, -90° gives -3 + 12
			// = 9, and 0 becomes 12, which gets its own wording.
			int h = Mathf.RoundToInt(Vector3.SignedAngle(a.fwd, v, Vector3.up) / 30f);
			if (h <= 0) h += 12;
			if (h == 12) return Loc.T("прямо");
			return Loc.F("на {0} {1}", new object[] { h, Plural(h, "час", "часа", "часов") });
		}
		static string Meters(float d) {
			// Rounds to the nearest 5 m with a floor of 5: 12.4 m gives 10 m and 1 m gives 5 m.
			return Loc.F("{0} м", new object[] { Mathf.Max(5, Mathf.RoundToInt(d / 5f) * 5) });
		}
		/// <summary>
		/// With English set, only one or many is used. Otherwise the Russian rules apply: 1, 21 and
		/// 31 take one (11 does not); 2–4 and 22–24 take few (12–14 do not); everything else takes
		/// many.
		/// </summary>
		static string Plural(int n, string one, string few, string many) {
			int d = n % 10, dd = n % 100;
			if (Loc.En) return Loc.T(n == 1 ? one : many);
			if (d == 1 && dd != 11) return one;
			if (d >= 2 && d <= 4 && (dd < 12 || dd > 14)) return few;
			return many;
		}
		static string Cap(string s) {
			if (string.IsNullOrEmpty(s)) return s;
			return char.ToUpper(s[0]) + s.Substring(1);
		}

		// ---- roofs: how many of 8 directions drop off by at least the given height ----
		int DropDirs(Vector3 p, float rise) {
			int n = 0;
			for (int i = 0; i < 8; i++) {
				Vector3 dir = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
				for (int k = 1; k <= 2; k++) {
					RaycastHit hit;
					float y = Physics.Raycast(p + dir * (5f * k) + Vector3.up * 2f, Vector3.down, out hit, 80f, m_mask) ? hit.point.y : p.y - 80f;
					if (p.y - y >= rise) { n++; break; }
				}
			}
			return n;
		}
		void UpdateRoofHigh(Agent a, float now) {
			if (now < a.roofCheck || m_mask == 0) return;
			a.roofCheck = now + 1.5f + Random.value;
			bool ok;
			float y = GroundY(a.pos, 0.3f, 4f, out ok);
			// The height is taken from ground under the agent. The agent counts as on a high roof
			// when at least 3 of the 8 directions drop by RoofHeight; rechecks come every 1.5–2.5
			// s.
			a.roofHigh = ok && DropDirs(new Vector3(a.pos.x, y, a.pos.z), C.RoofHeight.Value) >= 3;
		}
	}
}
