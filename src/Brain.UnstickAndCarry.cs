/*
 * Runs per-agent stuck recovery, weapon upgrades, long-weapon carrying and grip correction for
 * squad agents. The per-frame methods (Unstick, UpgradeWeapon, WeaponCarry) set state on each
 * Agent: stuck stage and timers, the wanted weapon, and the carry window and pose. The
 * physics-step methods (UnstickFixed, WeaponCarryFixed, GripAssistFixed) read that state and push
 * hips or blend weapon rigidbody velocities. A stuck agent and its puller are linked through
 * usHelper and usPull, and each side clears the link. WeaponPose gives the target rotation for
 * both carry and grip assist, and carryUntil decides which of the two steers the weapon in a
 * physics step.
 */
using HarmonyLib;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // === stuck recovery: escape steering, lift, then an ally pulls =======
        private void Unstick(Agent a, float now)
        {
            // Resetting usStage on every bail-out keeps a stage from carrying over into a later
            // frame where the agent is controlled again.
            if (!C.Unstick.Value || a.data == null || a.downed || a.data.Dead ||
                (a.api != null && a.api.IsPossessed)) { a.usStage = 0; return; }

            // this agent was asked to pull a stuck ally free
            if (a.usPull != null)
            {
                Agent t = a.usPull;
                // The pull job ends when its 7-second window runs out or the ally is gone. It also
                // ends when the ally falls below stage 3, for example because it moved more than
                // 0.6 units and its episode was reset to stage 0.
                if (now > a.usPullUntil || t.data == null || t.downed || t.data.Dead || t.usStage < 3)
                    a.usPull = null;
                else
                {
                    float dist = Flat(a.pos, t.pos);
                    // The puller drops everything else: it stops holding position, stops steering,
                    // ignores its in-range state and holds fire while on this job.
                    a.forceStop = false; a.steer = false; a.ignoreInRange = true; a.holdFire = true; a.postureForce = 0;
                    // Beyond 1.6 units the puller navigates to the ally. Closer in, it only faces
                    // the ally at zero speed, and UnstickFixed applies the pulling force once they
                    // are within 2.2 units.
                    if (dist > 1.6f) { SetNav(a, t.pos, "pull-out", 1f); return; }
                    a.hasNavDest = false;
                    SetSteer(a, t.pos - a.pos, 1f, "pull-out");
                    a.absSpeed = 0f; a.forceStop = true;
                    return;
                }
            }

            // The agent wants to travel if it has nonzero speed, is not force-stopped, and has
            // either a nav goal more than 1.5 units away or a steer weight above 0.5.
            bool wantsMove = a.absSpeed != 0f && !a.forceStop &&
                             ((a.hasNavDest && Flat(a.navDest, a.pos) > 1.5f) ||
                              (a.steer && a.steerWeight > 0.5f));
            // The escape steering set by this method counts as wanting to move, so an agent that
            // is still stuck keeps advancing through the stages.
            if (a.usStage >= 1 && now < a.usSteerUntil) wantsMove = true;
            // A melee agent in range is meant to stand still, so it is never treated as stuck.
            if (!a.ranged && a.data.inRange && !a.ignoreInRange) wantsMove = false;
            // Standing still for up to 2 seconds after an edge stop is intended, not stuck.
            if (now - a.edgeStopAt < 2.0f) wantsMove = false;   // just stopped at an edge

            // Not wanting to move, or being more than 0.6 units from the anchor usPos, resets the
            // episode. The anchor moves to the agent, the timer restarts and the stage returns to
            // 0, so stuckFor measures time spent within 0.6 units of the anchor while trying to
            // move.
            if (!wantsMove || Flat(a.pos, a.usPos) > 0.6f)
            {
                // Spoken 60% of the time, and only when a stage-3 episode with a helper ends
                // because the agent actually moved away.
                if (a.usStage >= 3 && Flat(a.pos, a.usPos) > 0.6f && a.usHelper != null && C.Comms.Value
                    && UnityEngine.Random.value < 0.6f) Say(a, Pick(s_pullDone));
                // The helper is released only if its usPull still points at this agent, so a later
                // pull job it took on is left alone.
                if (a.usHelper != null && a.usHelper.usPull == a) a.usHelper.usPull = null;
                a.usHelper = null;
                a.usPos = a.pos; a.usSince = now; a.usStage = 0;
                if (wantsMove) a.usGood = a.pos;
                return;
            }

            // Timeline while stuck from t=0: stage 1 at 2.5 s, stage 2 at 4.5 s, stage 3 at 6 s,
            // restart at 12 s. The checks run one after another, so a long gap between calls can
            // pass several stages in a single call.
            float stuckFor = now - a.usSince;
            if (a.usStage == 0 && stuckFor > 2.5f)
            {
                // Stage 1 steers along an escape direction for 1.5 s. The shout has a 35% chance
                // and happens at most once every 6 s.
                a.usStage = 1; a.usDir = EscapeDir(a); a.usSteerUntil = now + 1.5f;
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.35f)
                { Say(a, Pick(s_stuck)); a.nextShout = now + 6f; }
            }
            // Stage 2 picks a fresh direction and opens a 0.7 s lift window. From this stage on,
            // UnstickFixed starts pushing the hip.
            if (a.usStage == 1 && stuckFor > 4.5f)
            { a.usStage = 2; a.usDir = EscapeDir(a); a.usSteerUntil = now + 1.5f; a.usLiftUntil = now + 0.7f; }
            if (a.usStage == 2 && stuckFor > 6f)
            {
                // Stage 3 asks the nearest suitable ally to pull. The helper gets 7 s for the job,
                // and this agent steers for 6 s, toward the helper when there is one.
                a.usStage = 3; a.usHelper = FindPuller(a);
                if (a.usHelper != null)
                {
                    a.usHelper.usPull = a; a.usHelper.usPullUntil = now + 7f;
                    if (C.Comms.Value) { Say(a.usHelper, Pick(s_pullGo)); a.usHelper.nextShout = now + 5f; }
                }
                a.usSteerUntil = now + 6f;
            }
            // After 12 s the episode restarts at stage 0 with a new anchor, so if the agent is
            // still stuck, escape steering begins again at 14.5 s.
            if (a.usStage == 3 && stuckFor > 12f)
            {
                if (a.usHelper != null && a.usHelper.usPull == a) a.usHelper.usPull = null;
                a.usHelper = null; a.usPos = a.pos; a.usSince = now; a.usStage = 0;   // give up for a while
            }
            // Escape steering overrides navigation during its window. A zero usDir, meaning no
            // open direction was found, skips the whole block, so the steer toward the helper is
            // skipped as well.
            if (now < a.usSteerUntil && a.usDir != Vector3.zero)
            {
                a.forceStop = false; a.hasNavDest = false;
                Vector3 d = a.usDir;
                if (a.usStage == 3 && a.usHelper != null) d = a.usHelper.pos - a.pos;
                SetSteer(a, d, 1f, "unstick"); a.absSpeed = 1f;
            }
        }

        // open horizontal direction, starting from the navigation goal (else
        // the heading) and trying angles to either side
        private Vector3 EscapeDir(Agent a)
        {
            // The base direction is toward the nav goal if there is one, else the current facing,
            // flattened to the horizontal plane.
            Vector3 d = a.hasNavDest ? a.navDest - a.pos : a.fwd;
            d.y = 0f;
            if (d.sqrMagnitude < 0.001f) d = Vector3.forward;
            d.Normalize();
            // Each candidate is probed 1.5 units at two heights, 0.3 and 0.9 above the agent, so
            // it must be open low and high.
            Vector3 o = a.pos + Vector3.up * 0.3f;
            // If no ground is found under the agent, the edge test is skipped and only the wall
            // probes decide.
            float gy = GroundY(a.pos, 0.3f, 4f, out bool gfound);
            int start = a.side > 0 ? 1 : -1;      // which side is tried first depends on the agent's side
            for (int i = 0; i < s_unstickAngles.Length; i++)
            {
                // Candidates are tried in the order of s_unstickAngles, mirrored by start, and the
                // first open one without an edge ahead is returned.
                Vector3 c = Quaternion.AngleAxis(s_unstickAngles[i] * start, Vector3.up) * d;
                if (!Blocked(o, c, 1.5f) && !Blocked(o + Vector3.up * 0.6f, c, 1.5f))
                {
                    if (!gfound || !EdgeAhead(a, c, gy, 0f, out _))
                        return c;
                }
            }
            // With every candidate blocked the agent heads back toward the last spot where it was
            // really moving; with none recorded, zero makes Unstick do no escape steering.
            return a.usGood != Vector3.zero ? Flatten(a.usGood - a.pos, -d).normalized : Vector3.zero;
        }

        // nearest free ally who could pull: close to us, horizontally and vertically
        private Agent FindPuller(Agent a)
        {
            // Only allies closer than 14 units on the flat can be chosen, and the closest of them
            // wins.
            Agent best = null; float bestD = 14f;
            foreach (Agent m in m_team[a.team])
            {
                // Allies that are already pulling, or that are at stage 2 or higher and stuck
                // themselves, are skipped.
                if (m == a || m.downed || m.data == null || m.data.Dead || m.usPull != null || m.usStage >= 2) continue;
                if (m.api != null && m.api.IsPossessed) continue;
                if (!m.ranged && m.data.inRange) continue;   // engaged melee ally stays on the target
                // engaged ranged ally stays on the enemy, unless still far away
                if (m.ranged && m.data.inRange && m.data.CanSeeTarget && m.nearestEnemyDist < 25f) continue;
                if (m.mode == "drag" || m.mode == "evac" || m.mode == "revive") continue;
                // More than 1.2 units of height difference means a different level, where a pull
                // would not connect.
                if (Mathf.Abs(m.pos.y - a.pos.y) > 1.2f) continue;
                float d = Flat(m.pos, a.pos);
                if (d < bestD) { bestD = d; best = m; }
            }
            return best;
        }

        // === stuck recovery physics (FixedUpdate): lift + helper pull ========
        private void UnstickFixed()
        {
            if (!C.Unstick.Value) return;
            float now = Time.time;
            foreach (Agent a in m_agents)
            {
                // Physics help starts at stage 2, the lift stage, and needs the hip rigidbody.
                if (a.usStage < 2 || a.data == null || a.downed || a.data.Dead || a.data.hip == null) continue;
                Rigidbody hip = a.data.hip;
                Vector3 f = Vector3.zero; float up = 0f;
                // During the lift window the hip is pushed along the escape direction with 22
                // units of upward acceleration.
                if (now < a.usLiftUntil) { f = a.usDir; up = 22f; }
                Agent h = a.usHelper;
                // The pull applies only while the helper is still assigned to this agent and
                // within 2.2 flat units of it.
                if (a.usStage == 3 && h != null && h.usPull == a && h.data != null && !h.data.Dead && Flat(h.pos, a.pos) < 2.2f)
                {
                    // The stuck agent is drawn toward the helper with at least 14 of lift, keeping
                    // a larger lift value if one is already active.
                    f = (h.pos - a.pos);
                    up = Mathf.Max(up, 14f);
                    if (h.data.hip != null)                       // helper leans back, away from the body
                        h.data.hip.AddForce(Flatten(h.pos - a.pos, Vector3.zero).normalized * 6f, ForceMode.Acceleration);
                }
                if (f == Vector3.zero) continue;
                f.y = 0f;
                float m = f.magnitude;
                if (m < 0.05f) continue;
                f /= m;
                // never shove the hip toward a drop - it tips the character over the edge
                float groundY = GroundY(a.pos, 0.3f, 4f, out bool hasGround);
                // Both probes, 0.6 and 1.1 units ahead, are measured from the ground height under
                // the hip. When no ground is found, no drop check is made.
                if (hasGround && (DropAhead(a, f, 0.6f, groundY) > C.EdgeDrop.Value || DropAhead(a, f, 1.1f, groundY) > C.EdgeDrop.Value)) continue;
                a.data.cantFallForSeconds = Mathf.Max(a.data.cantFallForSeconds, 0.5f);
                // Horizontal 18 plus the lift, scaled by muscleControl with a floor of 0.3. With
                // muscleControl 0.5 during a lift, that is 9 sideways and 11 up.
                hip.AddForce((f * 18f + Vector3.up * up) * Mathf.Max(0.3f, a.data.muscleControl), ForceMode.Acceleration);
            }
        }

        // === better-weapon pickup ============================================
        // Damage-per-second estimate for a weapon
        private float WeaponPower(Weapon w)
        {
            if (w == null) return 0f;
            if (m_power.TryGetValue(w, out float v)) return v;
            v = 0f;
            try
            {
                // The cooldown has a floor of 0.15 s, so a zero cooldown cannot divide by zero or
                // inflate the rate.
                float cd = Mathf.Max(0.15f, w.internalCooldown);
                RangeWeapon rw = w as RangeWeapon;
                if (rw != null)
                {
                    GameObject proto = s_objToSpawn != null ? s_objToSpawn.Invoke(rw) : null;
                    float max = 0f;
                    if (proto != null)
                    {
                        // The strongest single ProjectileHit counts, and every Explosion damage is
                        // added on top.
                        foreach (ProjectileHit ph in proto.GetComponentsInChildren<ProjectileHit>(true)) max = Mathf.Max(max, ph.damage);
                        foreach (Explosion ex in proto.GetComponentsInChildren<Explosion>(true)) max += ex.damage;
                    }
                    // Example: a hit of 40 plus an explosion of 60 gives 100; with 3 objects and a
                    // 0.5 s cooldown the result is 600.
                    v = max * Mathf.Max(1, rw.numberOfObjects) / cd;
                }
                else
                {
                    float max = 0f;
                    // For a melee weapon, the highest CollisionWeapon damage is divided by the
                    // cooldown; 50 damage at 1 s gives 50.
                    foreach (CollisionWeapon cw in w.GetComponentsInChildren<CollisionWeapon>(true)) max = Mathf.Max(max, cw.damage);
                    v = max / cd;
                }
            }
            catch { v = 0f; }
            // The whole cache is dropped past 1000 entries to bound its size. A failed estimate is
            // cached as 0 like any other.
            if (m_power.Count > 1000) m_power.Clear();
            m_power[w] = v;
            return v;
        }

        // Switch to a better weapon found lying nearby. Returns true while it is
        // heading for / equipping one, so regular combat pauses until then.
        private bool UpgradeWeapon(Agent a, float now)
        {
            // Every bail-out clears wantUpgrade so an ongoing pursuit stops at once.
            if (!C.PickupWeapons.Value || !C.WeaponUpgrade.Value) { a.wantUpgrade = null; return false; }
            if (!a.hasOrigWeapon || a.unit == null || Disarmed(a)) { a.wantUpgrade = null; return false; }
            if (a.api != null && a.api.IsPossessed) { a.wantUpgrade = null; return false; }
            if (a.pOrder != PlayerOrder.None || a.sqGroup != 0 || a.rescueTarget != null) { a.wantUpgrade = null; return false; }
            if (a.data.inRange) { a.wantUpgrade = null; return false; }   // mid-engagement: stay on the enemy
            if (a.nearestEnemyDist < 7f) { a.wantUpgrade = null; return false; }   // enemy too close for a detour

            Holdable want = a.wantUpgrade;
            // A wanted weapon stops counting once it is gone, picked up, or no longer listed in
            // Patches.Dropped.
            if (want == null || want.held || !Patches.Dropped.Contains(want))
            {
                a.wantUpgrade = null;
                // The first call only schedules a search 60–360 s ahead, so agents do not all
                // search at spawn. After that, each search schedules the next one at a fresh
                // random interval.
                if (a.nextUpgradeCheck <= 0f) { a.nextUpgradeCheck = now + UnityEngine.Random.Range(60f, 360f); return false; }
                if (now < a.nextUpgradeCheck) return false;
                a.nextUpgradeCheck = now + UnityEngine.Random.Range(60f, 360f);
                want = FindUpgrade(a);
                if (want == null) return false;
                a.wantUpgrade = want;
                // The agent has 8 s to reach the weapon before the pursuit is dropped.
                a.upgradeUntil = now + 8f;
                if (C.Comms.Value && now >= a.nextShout) { Say(a, Pick(s_upgrade)); a.nextShout = now + 4f; }
            }
            if (now > a.upgradeUntil) { a.wantUpgrade = null; return false; }

            Vector3 wp = want.rig != null ? want.rig.position : want.transform.position;
            // Within 1.3 units on the flat and 2.2 units vertically the weapon counts as reached.
            if (Flat(a.pos, wp) > 1.3f || Mathf.Abs(a.pos.y - wp.y) > 2.2f)
            {
                GoTo(a, Snap(wp), "get-better-weapon");
                return true;
            }
            // The want is cleared before equipping, and true is still returned so combat waits
            // this frame too.
            a.wantUpgrade = null;
            Equip(a, want, true);
            return true;
        }

        private Holdable FindUpgrade(Agent a)
        {
            HoldingHandler hand = a.unit.holdingHandler;
            if (hand == null || hand.rightObject == null) return null;
            // Two different held objects means each hand has its own weapon; such agents are never
            // upgraded.
            if (hand.leftObject != null && hand.leftObject != hand.rightObject) return null;   // akimbo
            WeaponHandler wh = a.unit.WeaponHandler != null ? a.unit.WeaponHandler : a.data.weaponHandler;
            Weapon cur = wh != null ? wh.rightWeapon : null;
            if (cur == null) return null;
            float curP = WeaponPower(cur);
            // Only weapons of the same kind as the current one, ranged or melee, are candidates.
            bool ranged = cur is RangeWeapon;
            Holdable best = null; float bestScore = 0f;
            // The search radius is the PickupRadius value, capped at 12 units.
            float maxD = Mathf.Min(C.PickupRadius.Value, 12f);
            foreach (Holdable h in Patches.Dropped)
            {
                if (h == null || h.held || h == hand.rightObject) continue;
                Weapon w = h.GetComponent<Weapon>();
                if (w == null || (w is RangeWeapon) != ranged) continue;
                Vector3 hp = h.rig != null ? h.rig.position : h.transform.position;
                float d = Flat(a.pos, hp);
                if (d > maxD) continue;
                if (a.nearestEnemy != null && Flat(hp, a.nearestEnemy.pos) < 6f) continue;   // do not run through an enemy for it
                bool taken = false;
                // A weapon a teammate already wants through wantWeapon or wantUpgrade is left to
                // that teammate.
                foreach (Agent m in m_team[a.team]) if (m != a && (m.wantWeapon == h || m.wantUpgrade == h)) { taken = true; break; }
                if (taken) continue;
                // A weapon more than 1.5 units from its snapped position is treated as
                // unreachable.
                if (Flat(Snap(hp), hp) > 1.5f) continue;   // too far from the navigable ground to reach
                float pw = WeaponPower(w);
                // Example: against a current power of 100, a candidate needs at least 131; against
                // 0 it needs at least 1.
                if (pw < curP * 1.3f + 1f) continue;            // not meaningfully better
                // Example: power 200 against 100 at 10 units scores 2 − 0.5 = 1.5, so a nearer
                // weapon of equal power wins.
                float score = pw / Mathf.Max(1f, curP) - d * 0.05f;
                if (score > bestScore) { bestScore = score; best = h; }
            }
            return best;
        }

        // === carrying a weapon safely ========================================
        // Longest dimension of a holdable, from its own colliders (cached).
        private float HoldLength(Holdable h)
        {
            if (m_holdLen.TryGetValue(h, out float v)) return v;
            v = 0f;
            try
            {
                // The bounds of all non-trigger colliders are merged, and the largest side is
                // taken as the length.
                bool any = false; Bounds b = default(Bounds);
                foreach (Collider col in h.GetComponentsInChildren<Collider>(true))
                {
                    if (col == null || col.isTrigger) continue;
                    if (!any) { b = col.bounds; any = true; }
                    else b.Encapsulate(col.bounds);
                }
                // Collider bounds are world-axis-aligned, so the value depends on the object's
                // orientation when first measured, and that first value stays cached.
                if (any) v = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            }
            catch { v = 0f; }
            if (m_holdLen.Count > 1000) m_holdLen.Clear();
            m_holdLen[h] = v;
            return v;
        }

        // While a long weapon touches the surroundings on the move (or the agent
        // is on stairs), hold fire and pick a carry pose that clears the walls.
        private void WeaponCarry(Agent a, float now)
        {
            if (!C.WeaponCarry.Value || a.data == null || a.downed || a.data.Dead || a.unit == null ||
                (a.api != null && a.api.IsPossessed) || a.data.muscleControl < 0.7f) { a.carryUntil = 0f; return; }
            HoldingHandler hand = a.unit.holdingHandler;
            Holdable h = hand != null ? hand.rightObject : null;
            // Only holdables at least 0.9 units long get carry handling; anything shorter ends the
            // carry.
            if (h == null || !h.held || h.rig == null || HoldLength(h) < 0.9f) { a.carryUntil = 0f; return; }
            // A WeaponTouch is found or added once per held object and is re-fetched only when the
            // held object changes. Its lastAt is read as the last contact time.
            if (a.carryHold != h || a.carryTouch == null)
            {
                a.carryHold = h;
                a.carryTouch = h.rig.GetComponent<WeaponTouch>();
                if (a.carryTouch == null) a.carryTouch = h.rig.gameObject.AddComponent<WeaponTouch>();
            }
            // This moving test is looser than the one in Unstick: it uses a 1-unit nav distance
            // and a 0.3 steer weight.
            bool moving = a.absSpeed != 0f && !a.forceStop &&
                          ((a.hasNavDest && Flat(a.navDest, a.pos) > 1f) || (a.steer && a.steerWeight > 0.3f));
            if (!a.ranged && a.data.inRange) moving = false;
            // Stairs still count for 0.3 s after stairUntil.
            bool onStairs = a.stairDir != 0 && now < a.stairUntil + 0.3f;
            bool touching = a.carryTouch != null && now - a.carryTouch.lastAt < 0.35f;
            bool wasCarrying = now < a.carryUntil;
            // Stairs extend the window to at least 0.8 s without shortening it. A touch while
            // moving resets it to 1.5 s.
            if (onStairs && (moving || a.spPhase == 2)) a.carryUntil = Mathf.Max(a.carryUntil, now + 0.8f);
            if (touching && moving) a.carryUntil = now + 1.5f;
            if (now < a.carryUntil)
            {
                a.holdFire = true;
                a.wsUntil = 0f;
                // Each new carry episode starts from pose 0 and may pick a new pose immediately.
                if (!wasCarrying) { a.carryPose = 0; a.carryPick = 0f; }
                // While touching, a new pose is chosen at most every 0.4 s, so the weapon does not
                // flip between poses every frame.
                if (touching && now >= a.carryPick)
                {
                    a.carryPose = FreeCarryPose(a, h, a.carryPose);
                    a.carryPick = now + 0.4f;
                }
            }
        }

        // Direction of a carry pose (x = yaw, y = pitch) relative to the body's level heading.
        private Vector3 CarryDir(Agent a, Vector2 pose, out Vector3 cf)
        {
            // Uses the character's forward object if present, else the agent's facing, flattened;
            // a degenerate result falls back to world forward.
            cf = a.data.characterForwardObject != null ? a.data.characterForwardObject.forward : a.fwd;
            cf.y = 0f;
            if (cf.sqrMagnitude < 0.001f) cf = Vector3.forward;
            cf.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, cf);
            // Pitch turns around the body's right axis with a negative sign, so a positive y
            // raises the direction: (0, 90) points straight up. Yaw then turns around world up.
            return Quaternion.AngleAxis(pose.x, Vector3.up) * (Quaternion.AngleAxis(-pose.y, right) * cf);
        }

        // Next carry pose whose weapon capsule is free of geometry.
        private int FreeCarryPose(Agent a, Holdable h, int cur)
        {
            // Without a layer mask or a valid hold pose, the next pose in the list is taken
            // blindly.
            if (m_mask == 0 || !WeaponPose(a, out _, out _, out Vector3 holdPos, out _))
                return (cur + 1) % s_carryPoses.Length;
            float len = Mathf.Clamp(HoldLength(h), 0.9f, 3f);
            int n = s_carryPoses.Length;
            // Poses are tried in order starting after the current one; the current pose itself is
            // checked last.
            for (int i = 1; i <= n; i++)
            {
                int j = (cur + i) % n;
                Vector3 dir = CarryDir(a, s_carryPoses[j], out _);
                Vector3 grip = holdPos + Vector3.up * 0.1f;
                Vector3 tip = grip + dir * (len * 0.65f);
                // The capsule has radius 0.06 and runs from 35% of the length behind the grip to
                // 65% ahead of it. A 2-unit weapon spans 0.7 behind to 1.3 ahead.
                if (!Physics.CheckCapsule(grip - dir * (len * 0.35f), tip, 0.06f, m_mask, QueryTriggerInteraction.Ignore))
                    return j;
            }
            // If no pose is free, pose 1 is used.
            return 1;
        }

        // Physics side of the carry: turn the weapon into the carry pose and keep it by the body.
        private void WeaponCarryFixed()
        {
            if (!C.WeaponCarry.Value) return;
            float now = Time.time;
            foreach (Agent a in m_agents)
            {
                if (now >= a.carryUntil || a.downed || a.data == null || a.data.Dead || a.data.mainRig == null ||
                    a.data.muscleControl < 0.7f) continue;
                try
                {
                    if (!WeaponPose(a, out Holdable h, out Quaternion target, out Vector3 holdPos, out _)) continue;
                    Rigidbody rb = h.rig;
                    Vector3 aim = target * Vector3.forward;
                    Vector3 dir = CarryDir(a, s_carryPoses[Mathf.Clamp(a.carryPose, 0, s_carryPoses.Length - 1)], out Vector3 cf);
                    // Rotates the stock target so its forward lies along the carry direction, then
                    // takes the rotation still needed from the weapon's current rotation.
                    Quaternion delta = Quaternion.FromToRotation(aim, dir) * target * Quaternion.Inverse(rb.rotation);
                    delta.ToAngleAxis(out float ang, out Vector3 axis);
                    // Wrapping to −180..180 makes the weapon turn the short way.
                    if (ang > 180f) ang -= 360f;
                    if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-6f) continue;
                    // The angular velocity would close the gap in 0.25 s, capped at 10 rad/s; a
                    // 90° gap asks for about 6.3 rad/s. It is blended in at 25% per step.
                    Vector3 spin = Vector3.ClampMagnitude(axis.normalized * (ang * Mathf.Deg2Rad) / 0.25f, 10f);
                    rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, spin, 0.25f);
                    // The hold point is 0.1 above the grip and 0.1 back along the body's heading.
                    Vector3 holdAt = holdPos + Vector3.up * 0.1f - cf * 0.1f;
                    Vector3 bodyVel = a.data.mainRig.velocity;
                    // The weapon's velocity follows the body plus a spring of 8 per unit of
                    // offset, capped at 4, blended 15% per step. A 0.3-unit offset adds 2.4.
                    rb.velocity = Vector3.Lerp(rb.velocity, bodyVel + Vector3.ClampMagnitude((holdAt - rb.position) * 8f, 4f), 0.15f);
                }
                catch { }
            }
        }

        // === projectile arc of the agent's ranged weapon (cached) ============
        private Arc GetArc(Agent a)
        {
            RangeWeapon rw = RangedWeapon(a.data) as RangeWeapon;
            if (rw == null) return default(Arc);
            if (m_arcs.TryGetValue(rw, out Arc arc)) return arc;
            arc = default(Arc);
            try
            {
                GameObject proto = s_objToSpawn != null ? s_objToSpawn.Invoke(rw) : null;
                MoveTransform mt = proto != null ? proto.GetComponentInChildren<MoveTransform>(true) : null;
                // Only projectiles with gravity above 0.01 get an arc; flat-flying ones leave ok
                // false.
                if (mt != null && mt.gravity > 0.01f)
                {
                    arc.g = mt.gravity;
                    // The launch speed is the larger of the self and world impulse magnitudes.
                    arc.v0 = Mathf.Max(mt.selfImpulse.magnitude, mt.worldImpulse.magnitude);
                    Compensation comp = proto.GetComponentInChildren<Compensation>(true);
                    if (comp != null)
                    {
                        arc.fc = comp.forwardCompensation;
                        // When the accessors are absent, the clamp defaults to 50 and the exponent
                        // to 1.
                        arc.clamp = s_compClamp != null ? s_compClamp.Invoke(comp) : 50f;
                        arc.pow = s_compPow != null ? s_compPow.Invoke(comp) : 1f;
                    }
                    // The arc is usable only with a launch speed above 0.5. Failures are cached
                    // too, so they are not re-queried.
                    arc.ok = arc.v0 > 0.5f;
                }
            }
            catch { arc.ok = false; }
            if (m_arcs.Count > 500) m_arcs.Clear();
            m_arcs[rw] = arc;
            return arc;
        }

        // Height of the projectile arc above the straight line at distance x of a shot over distance d.
        private float ArcClearance(Agent a, float x, float d)
        {
            Arc arc = GetArc(a);
            if (!arc.ok) return 0f;
            // The effective speed adds forward compensation, which grows with the distance clamped
            // to the compensation limit, raised to the exponent and times fc.
            float v = arc.v0 + (arc.fc > 0f
                ? Mathf.Pow(Mathf.Clamp(d, 0f, arc.clamp > 0f ? arc.clamp : 50f), arc.pow > 0f ? arc.pow : 1f) * arc.fc
                : 0f);
            if (v < 0.5f) return 0f;
            // This parabola is zero at both ends and highest at mid-distance. With g=20, v=40,
            // d=40 and x=20: 20·20·20/(2·1600) = 2.5.
            return x * (d - x) * arc.g / (2f * v * v);
        }

        // Target rotation for the held weapon: the stock hold pose, or for a
        // ranged weapon a level heading (toward the target when engaged) with a
        // clamped pitch. `angle` tells how far the barrel is off that pose.
        private bool WeaponPose(Agent a, out Holdable h, out Quaternion target,
                                out Vector3 holdPos, out float angle)
        {
            h = null; target = Quaternion.identity; holdPos = Vector3.zero; angle = 0f;
            if (a.unit == null || a.data == null) return false;
            HoldingHandler hand = a.unit.holdingHandler;
            h = hand != null ? hand.rightObject : null;
            if (h == null || !h.held || h.rig == null || h.holdableData == null) return false;
            Transform charForward = a.data.characterForwardObject;
            if (charForward == null || a.data.torso == null) return false;
            // The stock forward and up come from holdableData, turned into world space by the
            // character's forward object.
            Vector3 fwd = charForward.TransformDirection(h.holdableData.forwardRotation);
            Vector3 up = charForward.TransformDirection(h.holdableData.upRotation);
            if (fwd.sqrMagnitude < 0.0001f) return false;
            if (up.sqrMagnitude < 0.0001f) up = Vector3.up;
            // The hold position is holdableData.relativePosition taken in the torso's local space.
            holdPos = a.data.torso.TransformPoint(h.holdableData.relativePosition);
            // where the barrel points: the PID aim rig when it has one, else the weapon root
            Vector3 aim = (h.pidData != null && h.pidData.rig != null
                          ? h.pidData.rig.transform : h.rig.transform).forward;
            // The level look direction starts from the stock forward and may be replaced by the
            // target direction below.
            Vector3 lookDir = fwd;
            lookDir.y = 0f;
            bool rangedH = IsRangedHoldable(h);
            // an engaged ranged weapon heads toward the target
            if (rangedH && a.data.inRange && a.data.targetMainRig != null &&
                a.data.mainRig != null)
            {
                bool possessed = a.api != null && a.api.IsPossessed;
                if (!possessed)   // player owns aim
                {
                    Vector3 tgt = a.data.targetMainRig.position - a.data.mainRig.position;
                    tgt.y = 0f;
                    if (tgt.sqrMagnitude > 0.25f) lookDir = tgt;
                }
            }
            if (rangedH && lookDir.sqrMagnitude > 0.001f)
            {
                lookDir.Normalize();
                Vector3 aim0 = aim; aim0.y = 0f;
                // A horizontal length below 0.42 means the barrel is steeper than about 65° from
                // level. The angle then runs from about 142° up to 180°, so it always exceeds the
                // assist thresholds.
                float mag = aim0.magnitude;
                // near-vertical barrel counts as "way off" instead of measuring
                // the angle of a near-zero vector
                angle = mag < 0.42f ? 90f + (1f - mag) * 90f
                                    : Vector3.Angle(aim0, lookDir);
                // The current pitch is kept and only clamped below, so the target mostly corrects
                // heading and pitch beyond the limits.
                float curPitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;
                bool atEnemy = a.data.inRange && a.data.targetMainRig != null;
                // When engaged, the limits follow the sight line to the target. Example: a target
                // 10° below gives an upward limit of 2°, raised to the 10° minimum, and a downward
                // limit of 22°.
                float pLim = 15f, nLim = 20f;   // pitch limits when not aiming at a target
                if (atEnemy)
                {
                    Vector3 sightLine = a.data.targetMainRig.position - holdPos;
                    float sightPitch = Mathf.Atan2(sightLine.y,
                        new Vector2(sightLine.x, sightLine.z).magnitude) * Mathf.Rad2Deg;
                    // An arcing projectile is allowed 35° above the sight line, and a straight one
                    // 12°.
                    pLim = Mathf.Clamp(sightPitch + (GetArc(a).ok ? 35f : 12f), 10f, 60f);
                    nLim = Mathf.Clamp(-sightPitch + 12f, 10f, 60f);
                }
                curPitch = Mathf.Clamp(curPitch, -nLim, pLim);
                Vector3 axis = Vector3.Cross(Vector3.up, lookDir);
                target = Quaternion.LookRotation(Quaternion.AngleAxis(-curPitch, axis) * lookDir, up);
                return true;
            }
            // Non-ranged holdables use the stock pose, and the angle measures the barrel against
            // the stock forward.
            target = Quaternion.LookRotation(fwd, up);
            angle = Vector3.Angle(aim, fwd);
            return true;
        }

        // Whether a holdable carries a ranged weapon anywhere in it (cached).
        private bool IsRangedHoldable(Holdable h)
        {
            if (m_rangedHold.TryGetValue(h, out bool v)) return v;
            // The result is cached per holdable and the cache is dropped past 1000 entries.
            v = h.GetComponentInChildren<RangeWeapon>(true) != null;
            if (m_rangedHold.Count > 1000) m_rangedHold.Clear();
            m_rangedHold[h] = v;
            return v;
        }

        // Turn a held weapon that is clearly off its pose back toward it.
        private void GripAssistFixed()
        {
            if (!C.WeaponReset.Value) return;
            float now = Time.time;
            foreach (Agent a in m_agents)
            {
                if (a.downed || a.data == null || a.data.Dead || a.unit == null) continue;
                // Agents with poseStage 1 or 2 get no grip assist.
                if (a.poseStage == 1 || a.poseStage == 2) continue;
                bool mine = a.api != null && a.api.IsPossessed;
                // Assist runs for possessed agents, or for agents whose team passes TeamSmart.
                if (!mine && !TeamSmart(a.team)) continue;
                if (a.data.muscleControl < 0.7f) continue;            // downed / flinching: no assist torque
                if (now < a.carryUntil) continue;                     // the carry owns the weapon
                try {
                    Holdable h;
                    Quaternion target;
                    float angle;
                    Rigidbody rb;
                    if (!WeaponPose(a, out h, out target, out _, out angle)) continue;
                    // only a weapon that is clearly off its pose
                    if (angle < (mine ? 60f : 40f)) continue;
                    // a melee weapon that just went on cooldown is mid-swing: leave it alone briefly
                    Weapon wpn = h.GetComponent<Weapon>();
                    if (wpn != null && !(wpn is RangeWeapon))
                    {
                        // The start time of each cooldown is recorded, and the weapon is left
                        // alone for its first 0.8 s.
                        bool cd = wpn.IsOnCooldown();
                        if (cd && !a.gripCd) a.gripCdAt = now;
                        a.gripCd = cd;
                        if (cd && now - a.gripCdAt < 0.8f) continue;
                    }
                    rb = h.rig;
                    // The rotation needed to go from the current weapon rotation to the target.
                    Quaternion delta = target * Quaternion.Inverse(rb.rotation);
                    delta.ToAngleAxis(out float ang, out Vector3 axis);
                    if (ang > 180f) ang -= 360f;
                    if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-6f) continue;
                    // Severity is 0 at 30° and 1 at 120°, so the gain runs from 0.06 to 0.2. At
                    // 75°, the severity is 0.5 and the gain 0.13.
                    float failSeverity = Mathf.InverseLerp(30f, 120f, angle);
                    float gain = 0.06f + 0.14f * failSeverity;
                    // The angular velocity would close the gap in 0.35 s, capped at 9 rad/s, and
                    // is blended in by the gain each step.
                    Vector3 spin = Vector3.ClampMagnitude(axis.normalized * (ang * Mathf.Deg2Rad) / 0.35f, 9f);
                    rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, spin, gain);
                } catch { }
            }
        }
    }
}
