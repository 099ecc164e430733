/*
 * Drives the per-unit tactical AI. Update runs the menu, spectate, bridge and player-input hooks
 * every frame, then adds up frame time and calls Think once the configured interval has passed.
 * Think reads the live unit list from the team system. Refresh then rebuilds the agent tables
 * keyed by API and by data handler, Relations computes spatial facts for each pair of units and
 * links nearby allies with a union-find, and BuildSquads turns those links into squad records.
 * Every active agent on a smart team then has its orders cleared and rebuilt through a fixed chain
 * of per-unit passes. Other code reads the results through HoldsFire, TryGetOrder and TryNavDest,
 * which only accept orders stamped within the last 0.75 seconds.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Systems;
using Pathfinding;
using Unity.Entities;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TacticalSquads
{
    /// Orchestrator. MonoBehaviour ticking at the configured think interval.
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Reads the plugin configuration through this property on every use, so every tuning value
        /// below is looked up when it is needed rather than cached here.
        /// </summary>
        private static Cfg C => TacticalPlugin.C;

        /// <summary>
        /// Makes this component the shared Instance; a later Awake on another Brain would replace
        /// it.
        /// </summary>
        private void Awake() { Instance = this; }

        /// <summary>
        /// Becomes true on the first Think that finds units and false again in Shutdown.
        /// </summary>
        public bool Running { get; private set; }

        /// Bash strength scales with unit cost relative to the configured average.
        private static float BashStrength(Agent a)
        {
            // Returns a neutral strength of 1 when strength scaling is turned off.
            if (!C.BashByStrength.Value) return 1f;
            // The floor of 1 keeps the division below finite when the average cost is configured
            // as zero or negative.
            float avg = Mathf.Max(1f, C.BashAvgCost.Value);
            // A unit without a positive cost counts as average, which gives a ratio of 1.
            float cost = a.cost > 0f ? a.cost : avg;
            float min = C.BashStrengthMin.Value;
            // Max is raised to at least min so that Clamp always gets a valid range.
            float max = Mathf.Max(min, C.BashStrengthMax.Value);
            // The 0.7 exponent flattens the curve before clamping. A unit costing four times the
            // average gets 4^0.7 ≈ 2.64, and one costing a quarter of it gets about 0.38.
            return Mathf.Clamp(Mathf.Pow(cost / avg, 0.7f), min, max);
        }

        /// Shove with the arm (or the held weapon) toward the enemy or the given direction,
        /// damaging and knocking back the enemy when there is one.
        private void DoBash(Agent a, Agent e, float now, Vector3 airDir = default(Vector3))
        {
            DataHandler d = a.data;
            // The cooldown is jittered by ±10% so that neighbouring units do not bash in lockstep.
            a.bashNext = now + C.BashCooldown.Value * Random.Range(0.9f, 1.1f);
            Vector3 from = d.mainRig.position;
            // With a live enemy the shove aims at its main rigidbody; otherwise it uses the
            // caller's air direction, which defaults to zero.
            Vector3 dir = e != null && e.data != null && e.data.mainRig != null ? e.data.mainRig.position - from : airDir;
            dir.y = 0f;
            // A zero or purely vertical direction falls back to the character's facing, or to
            // world forward when there is no forward object.
            if (dir.sqrMagnitude < 0.0001f)
                dir = d.characterForwardObject != null ? d.characterForwardObject.forward : Vector3.forward;
            // The direction is flattened a second time because the fallback facing vector may be
            // tilted.
            dir.y = 0f;
            dir.Normalize();

            HoldingHandler holding = a.unit != null ? a.unit.holdingHandler : null;
            Holdable weapon = holding != null ? holding.rightObject : null;
            // The weapon swings only when it is held and has a rigidbody, and then only with the
            // configured probability.
            bool withWeapon = weapon != null && weapon.held && weapon.rig != null && Random.value < C.BashWeaponChance.Value;
            Rigidbody hand = d.rightHand != null ? d.rightHand.GetComponent<Rigidbody>() : null;
            Rigidbody arm = d.rightArm != null ? d.rightArm.GetComponent<Rigidbody>() : null;
            // VelocityChange ignores mass, so every limb gets the same swing speed. The arm gets
            // half of it and the torso leans in at 1.5.
            Vector3 swing = dir * 7f + Vector3.up * (withWeapon ? 1.5f : 0.8f);
            if (hand != null) hand.AddForce(swing, ForceMode.VelocityChange);
            if (arm != null) arm.AddForce(swing * 0.5f, ForceMode.VelocityChange);
            if (withWeapon) weapon.rig.AddForce(dir * 6f + Vector3.up * 1f, ForceMode.VelocityChange);
            Rigidbody torso = d.torso != null ? d.torso.GetComponent<Rigidbody>() : null;
            if (torso != null) torso.AddForce(dir * 1.5f, ForceMode.VelocityChange);
            // Stops the attacker from falling over from its own shove for at least 0.4 seconds,
            // without shortening a longer timer that is already running.
            d.cantFallForSeconds = Mathf.Max(d.cantFallForSeconds, 0.4f);

            // An air swing, or an enemy without a health handler, ends here after the limb forces.
            if (e == null || e.data == null || e.data.healthHandler == null) return;
            // Example: BashDamage 40, strength 1.5, unarmed factor 0.6 and a random roll of 1.0
            // give 36 damage. The same bash with the weapon gives 60.
            float damage = C.BashDamage.Value * BashStrength(a) * (withWeapon ? 1f : 0.6f) * Random.Range(0.85f, 1.15f);
            // Any exception from the damage call is swallowed, so the knockback below still runs.
            try { e.data.healthHandler.TakeDamage(damage, dir, a.unit, default(DamageType)); }
            catch { }
            Rigidbody body = e.data.mainRig;
            // The square root softens strength for knockback: a strength of 2.25 gives 1.5 times
            // the configured force.
            float force = C.BashForce.Value * Mathf.Sqrt(BashStrength(a));
            if (body != null) body.AddForce((dir * 3.5f + Vector3.up * 0.8f) * force, ForceMode.VelocityChange);
            // The head gets a stronger, more upward push than the main body.
            Rigidbody head = e.data.head != null ? e.data.head.GetComponent<Rigidbody>() : null;
            if (head != null) head.AddForce((dir * 4f + Vector3.up * 1f) * force, ForceMode.VelocityChange);
        }

        /// Movement modes that may be broken up into rushes.
        private static bool BoundMode(string m)
        {
            // The empty mode string is included, so agents with no assigned mode can also rush.
            switch (m)
            {
                case "strike-move":
                case "high-ground":
                case "patrol-help":
                case "hammer":
                case "patrol":
                case "raid":
                case "reposition":
                case "check-corner":
                case "close-up":
                case "":
                    return true;
                default:
                    return false;
            }
        }

        /// Units advancing under enemy fire alternate short rushes with pauses.
        private void Bounding(Agent a, float now)
        {
            if (!C.Rushes.Value) return;
            // Player-controlled units never bound. Setting boundUntil to 0 makes the next eligible
            // call start a fresh rush.
            if (a.api != null && a.api.IsPossessed) { a.boundUntil = 0f; return; }
            // Stopped agents, modes outside BoundMode and agents with a nonzero pOrder are left
            // out of bounding.
            if (a.forceStop || a.absSpeed == 0f || !BoundMode(a.mode) || a.pOrder != 0) { a.boundUntil = 0f; return; }
            // Units already within attack range stop bounding unless they ignore range.
            if (!a.ignoreInRange && a.data != null && a.data.inRange) { a.boundUntil = 0f; return; }
            // Partial steering without a nav target belongs to another behaviour and is left
            // untouched.
            if (a.steer && a.steerWeight < 0.99f && !a.hasNavDest) { a.boundUntil = 0f; return; }
            // The last 5 metres to a nav destination are walked without pauses.
            if (a.hasNavDest && Flat(a.pos, a.navDest) < 5f) { a.boundUntil = 0f; return; }
            // A suppressed unit with no melee attacker within 4 m stops, gets postureForce 1 and
            // waits half a second instead of rushing.
            if (C.Suppression.Value && Suppressed(a) && a.meleeAttackersClose == 0)
            {
                a.absSpeed = 0f;
                a.postureForce = 1;
                a.boundUntil = now + 0.5f;
                return;
            }

            // Once per think cycle: does the opposing team have any shooters left?
            if (m_shootsTick != m_tick)
            {
                // The first agent handled this tick fills m_enemyShoots for both teams, and every
                // later agent reuses it. Entry t is true when the other team has at least one
                // active, standing ranged unit.
                m_shootsTick = m_tick;
                for (int t = 0; t < 2; t++)
                {
                    m_enemyShoots[t] = false;
                    foreach (Agent e in m_team[1 - t])
                    {
                        if (e.active && !e.downed && e.ranged)
                        {
                            m_enemyShoots[t] = true;
                            break;
                        }
                    }
                }
            }
            // With no enemy shooters there is no fire to bound against.
            if (!m_enemyShoots[a.team]) { a.boundUntil = 0f; return; }

            float dist = a.nearestEnemyDist;
            // Units adapted against gunfire start bounding from further out: 110 m instead of 75
            // m.
            float maxDist = C.Adaptation.Value && a.ad.vsFire ? 110f : 75f;
            // Bounding only happens between 9 m (ranged) or 14 m (melee) and the maximum range.
            // Outside that band the cycle is reset.
            if (dist < (a.ranged ? 9f : 14f) || dist > maxDist) { a.boundUntil = 0f; return; }

            if (a.boundUntil <= 0f)
            {
                // A zero timer starts a new cycle with a rush of 1 to 2.5 seconds.
                a.boundRush = true;
                a.boundUntil = now + Random.Range(1f, 2.5f);
                // Shouts are limited to once every 4 s per unit and once every 25 s per team, and
                // happen on a quarter of the eligible rush starts.
                if (C.Comms.Value && now >= a.nextShout && now >= m_nextBoundSay[a.team] && Random.value < 0.25f)
                {
                    Say(a, Pick(s_bound));
                    a.nextShout = now + 4f;
                    m_nextBoundSay[a.team] = now + 25f;
                }
            }
            else if (now >= a.boundUntil)
            {
                // The phases swap when their timer runs out. A pause lasts 0.4 to 1 times
                // BoundPause, so with BoundPause 2 a roll of 0.6 gives 1.2 s.
                a.boundRush = !a.boundRush;
                a.boundUntil = now + (a.boundRush ? Random.Range(1f, 2.5f) : Random.Range(0.4f, 1f) * C.BoundPause.Value);
            }

            if (a.boundRush)
            {
                // A negative absSpeed keeps its value, and only speedMul is raised to at least
                // 1.15.
                if (a.absSpeed < 0f)
                {
                    a.speedMul = Mathf.Max(a.speedMul, 1.15f);
                    return;
                }
                // A positive or zero speed is raised to at least 1.1 during a rush.
                a.absSpeed = Mathf.Max(a.absSpeed, 1.1f);
                return;
            }
            // During the pause phase the unit stands still.
            a.absSpeed = 0f;
        }

        /// Whether the unit currently has a fresh order to hold fire.
        public bool HoldsFire(DataHandler d)
        {
            // Orders older than 0.75 s are ignored, so a unit stops holding fire soon after Think
            // stops stamping it.
            return d != null && m_byData.TryGetValue(d, out var a) && a.holdFire
                && Time.time - a.orderTime < 0.75f;
        }

        /// Ranged units stop shooting while hiding, helping allies, with a friendly
        /// in their line of fire, or when world geometry blocks the shot.
        private bool ShouldHoldFire(Agent a)
        {
            // The checks run in order and the first match decides, so moving a line changes which
            // rule wins.
            if (a.mode == "in-cover" || a.mode == "reload-cover" || a.mode == "to-cover" || a.mode == "wait-peek") return true;
            if (a.mode == "lookout" || a.mode == "to-lookout") return true; // stay hidden
            if (a.mode == "revive" || a.mode == "drag" || a.mode == "evac") return true; // busy with a downed ally
            if (a.patrol != null && a.patrol.ambush && !a.patrol.ambushFire) return true; // silent ambush until it breaks
            // Pushing troops keep firing unless a friendly is in the line.
            if (a.mode == "push" || a.mode == "push-fire") return FriendInLine(a) != null;
            // Push modes have already returned above, so an active siege holds fire only for other
            // modes.
            if (a.siege != null) return true;
            // A unit in the fireShooter role holds fire when FireWorthShot rejects the shot.
            if (a.fireShooter && !FireWorthShot(a)) return true;
            if (a.mode == "patrol-withdraw" || a.mode == "patrol-move") return true;
            if (a.mode == "bait-go" || a.mode == "bait-back") return true;
            // Any friendly in the line of fire holds the shot, checked after the push modes, which
            // handle this themselves.
            if (a.mode == "clear-line" || FriendInLine(a) != null) return true;
            if (a.mode == "suppress") return false;  // keep putting rounds somewhere
            // Suppressed units fire in bursts. Each agent's uf & 7 shifts a one-second cycle by a
            // multiple of 0.13 s, and the unit holds fire for 55% of it.
            if (Suppressed(a) && Mathf.Repeat(Time.time + (a.uf & 7) * 0.13f, 1f) < 0.55f) return true;
            if (TerrainBlocksShot(a, Time.time)) return true;
            if (BadShotMoment(a, Time.time)) return true;
            // With no obstacle mask gathered yet, or no target, there is nothing to raycast
            // against.
            if (m_mask == 0 || a.target == null) return false;

            // Unit eye to target chest; only world geometry blocks.
            Vector3 src = a.pos + Vector3.up * 1.2f;
            // The ray runs from 1.2 m above the unit to 0.4 m above the target.
            Vector3 tgt = a.target.pos + Vector3.up * 0.4f;
            Vector3 d = tgt - src;
            float len = d.magnitude;
            // Never hold fire at point-blank range.
            if (len < 3.5f) return false;
            // Only the first 1.5 m of the ray, or len minus 1 when that is shorter, is tested, so
            // only geometry close in front of the shooter blocks. At len 4 the test covers 1.5 m.
            return Physics.Raycast(src, d / len, out _, Mathf.Min(1.5f, len - 1f), m_mask);
        }

        public bool TryGetOrder(UnitAPI api, out Agent a)
        {
            // Uses the same 0.75 s freshness rule as HoldsFire and hands back the agent for that
            // unit API.
            if (api != null && m_byApi.TryGetValue(api, out a) && Time.time - a.orderTime < 0.75f) return true;
            a = null;
            return false;
        }

        /// Fresh nav destination of the agent standing closest to start (within 0.7m).
        public bool TryNavDest(Vector3 start, out Vector3 dest)
        {
            dest = start;
            // Starting best at 0.7 only accepts agents within 0.7 m on the flat plane, and the
            // closest one wins.
            float best = 0.7f;
            bool found = false;
            float now = Time.time;
            for (int i = 0; i < m_agents.Count; i++)
            {
                Agent a = m_agents[i];
                // Skips agents without a nav destination or with stale orders.
                if (!a.hasNavDest || now - a.orderTime > 0.75f || a.data == null) continue;
                float dist = Flat(start, a.data.groundPosition);
                if (dist < best)
                {
                    best = dist;
                    dest = a.navDest;
                    found = true;
                }
            }
            return found;
        }

        private static bool NavAvailable => AstarPath.active != null;

        /// Walks the agent to the point over the navmesh, or steers straight at it
        /// when there is no navmesh.
        private void SetNav(Agent a, Vector3 dest, string mode, float speed = 1f)
        {
            // Without a navmesh, the mode is set through SetSteer along SlideDir of the flattened
            // offset to the target, and the speed is then applied directly.
            if (!NavAvailable) { SetSteer(a, SlideDir(a.pos, Flatten(dest - a.pos, a.fwd)), 1f, mode); a.absSpeed = speed; return; }
            // hasNavDest true and steer false mark this as a nav walk for Bounding and TryNavDest.
            a.hasNavDest = true;
            a.navDest = dest;
            a.steer = false;
            a.absSpeed = speed;
            a.mode = mode;
        }

        /// Nearest navmesh point to p, or p itself when there is no navmesh or no node.
        private Vector3 Snap(Vector3 p)
        {
            if (!NavAvailable) return p; // no navmesh: straight-line only, never throw
            try
            {
                // The constraint is created once and reused by later calls.
                if (m_nn == null) { m_nn = NNConstraint.None; m_nn.graphMask = 1; } // first graph only
                NNInfo info = AstarPath.active.GetNearest(p, m_nn);
                if (info.node != null) return info.position;
            }
            catch { }
            return p;
        }

        /// <summary>
        /// Team 0 reads the red setting, and every other team reads the blue one.
        /// </summary>
        private static bool TeamSmart(int team) { return team == 0 ? C.RedSmart.Value : C.BlueSmart.Value; }

        private void Update()
        {
            // Each hook has its own try block, so one failure does not stop the others. The
            // spectate and bridge hooks are also shut off when they throw.
            try { Loc.Tick(); } catch { }
            try { MenuUpdate(); } catch (Exception e) { TacticalPlugin.Log.LogWarning("Menu failed: " + e.Message); }
            try { SpecTick(); } catch (Exception e) { TacticalPlugin.Log.LogWarning("Spectate failed: " + e.Message); SpecStop(); }
            try { CineBridgeTick(); } catch (Exception e) { TacticalPlugin.Log.LogWarning("Cinematic Overhaul bridge failed: " + e.Message); s_cineDone = true; }
            if (!C.Enabled.Value)
            {
                // Turning the mod off drops all of its state.
                if (Running) Shutdown();
                return;
            }
            // Player command keys are handled out here, not inside Think: Think is throttled to the
            // think interval and bails out when there are no units, and a recall or squad hotkey has
            // to work at any time.
            try { PlayerUpdate(); }
            catch (Exception e) { TacticalPlugin.Log.LogWarning("Player actions failed: " + e.Message); }
            // Frame time adds up until it reaches the think interval, and Think gets the whole
            // span as dt. With a 0.25 s interval at 60 fps, that is 15 frames and about 0.25 s.
            m_timer += Time.deltaTime;
            if (m_timer < C.ThinkInterval.Value) return;
            float dt = m_timer;
            m_timer = 0f;
            try { Think(dt); }
            catch (Exception e)
            {
                // Errors are logged at most once every 10 real seconds, while Think is still
                // retried at every interval.
                if (Time.realtimeSinceStartup > m_nextErrorLog)
                {
                    m_nextErrorLog = Time.realtimeSinceStartup + 10f;
                    TacticalPlugin.Log.LogError("Think failed: " + e);
                }
            }
        }

        private void Shutdown()
        {
            // Drops every cached agent, squad, target override, downed and corpse record, so the
            // next Think rebuilds everything from scratch.
            Running = false;
            TargetOverrides.Clear();
            m_byApi.Clear();
            m_byData.Clear();
            m_agents.Clear();
            m_team[0].Clear();
            m_team[1].Clear();
            m_squads.Clear();
            m_downed.Clear();
            m_poseFixing.Clear();
            Patches.Dropped.Clear();
            StopDrag(null);
            m_corpses.Clear();
            ResetSocial();
        }

        private void Think(float dt)
        {
            var world = World.Active;
            var teams = world != null ? world.GetExistingManager<TeamSystem>() : null;
            var units = teams != null ? teams.GetAllUnits() : null;
            // With no world, team system or units, all state is dropped, and Running stays false
            // until units appear.
            if (units == null || units.Count == 0)
            {
                if (Running) Shutdown();
                return;
            }
            if (!Running)
            {
                Running = true;
                TacticalPlugin.Log.LogInfo($"[Tactical] engaged, {units.Count} units");
            }
            // m_tick stamps this cycle. Agents not stamped by Refresh count as gone, and per-tick
            // caches such as m_enemyShoots key off it.
            m_tick++;
            float now = Time.time;
            Refresh(units);
            // Every unit may be downed, which leaves no agents to think for.
            if (m_agents.Count == 0) return;
            // The order matters: Relations needs the positions from Refresh, and BuildSquads reads
            // the uf links that Relations leaves.
            Relations();
            BuildSquads();
            AdaptTick(now);
            ScanProjectiles(now);
            // Budgets are reset each cycle so that the expensive searches are spread across
            // cycles.
            m_coverBudget = 8; // cover searches per think cycle
            if (C.Medic.Value) MedicTick(now);
            if (C.Tactics.Value || C.Formation.Value) EvaluateTeams(now);
            if (C.Formation.Value) OrgUpdate(now, dt);
            PatrolUpdate(now);
            if (C.Comms.Value) Communicate(now);

            // Overrides are rebuilt from scratch each cycle, so units that no longer pick a target
            // have no entry.
            TargetOverrides.Clear();
            if (C.Targeting.Value)
            {
                foreach (Agent a in m_agents)
                {
                    if (!a.enemyTargeting || !a.hasEntity || !a.active || !TeamSmart(a.team))
                    {
                        a.pickedTarget = null;
                        continue;
                    }
                    // A picked target that was not seen this tick is dropped, which forces an
                    // immediate re-pick.
                    if (a.pickedTarget != null && a.pickedTarget.seen != m_tick) a.pickedTarget = null;
                    if (now >= a.nextRetarget || a.pickedTarget == null)
                    {
                        PickTarget(a, now);
                        // The 0.8 to 1.25 jitter spreads re-picks out: a 2 s interval gives 1.6 to
                        // 2.5 s.
                        a.nextRetarget = now + C.RetargetInterval.Value * Random.Range(0.8f, 1.25f);
                    }
                    if (a.pickedTarget != null && a.pickedTarget.hasEntity)
                    {
                        // Keyed by entity, and the agent's target is replaced by the pick.
                        TargetOverrides[a.entity] = a.pickedTarget.entity;
                        a.target = a.pickedTarget;
                    }
                }
            }

            IntelTick(now);
            SmartTick(now);
            SiegeTick(now);
            m_perchBudget = 3;
            m_fireBudget = 2;
            m_roofBudget = 2;
            try { BurnTick(Time.time); } catch { }
            foreach (Agent a in m_agents)
            {
                // Orders are cleared and stamped for every agent, including inactive and non-smart
                // ones, so the freshness checks see empty orders rather than stale ones.
                a.ClearOrders();
                a.orderTime = now;
                if (!a.active || a.downed || !TeamSmart(a.team)) continue;
                Decide(a, dt, now);
                FixWallStare(a, now);
                // While a push or close-in window is open, bounding, CQB posts and danger
                // crossings are skipped.
                bool sp = now < a.pushUntil || now < a.closeUntil;
                if (!sp) Bounding(a, now);
                if (!sp) CqbPost(a, now);
                if (!sp) DangerCrossing(a, now);
                EdgeGuard(a, now);
                WeaponPoseCheck(a, now);
                if (C.Comms.Value && C.Radio.Value) CoverMeCheck(a, now);
                if (a.ranged) a.holdFire = ShouldHoldFire(a);
                Posture(a, now);
                RoofLean(a, now);
                BashCheck(a, now);
                StairPace(a, now);
                NoFreeze(a, now);
                Crowd(a, now);
                Unstick(a, now);
            }

            // Possessed units still get the weapon pose check.
            foreach (Agent a in m_agents)
                if (a.api != null && a.api.IsPossessed && !a.downed) WeaponPoseCheck(a, now);
            IntentBarks(now);

            // Writes a heartbeat line every 5 seconds while debug labels are on.
            if (C.DebugLabels.Value && now > m_nextHeartbeat)
            {
                m_nextHeartbeat = now + 5f;
                TacticalPlugin.Log.LogInfo($"[Tactical] units={m_agents.Count} squads={m_squads.Count} " +
                                  $"overrides={TargetOverrides.Count} mask={m_mask} " +
                                  $"red={m_teams[0].tactic} blue={m_teams[1].tactic}");
            }
        }

        private void Refresh(List<Landfall.TABS.Unit> units)
        {
            // The per-tick lists are rebuilt each time, but m_byApi persists, which keeps each
            // unit's traits and state across ticks.
            m_agents.Clear();
            m_team[0].Clear();
            m_team[1].Clear();
            m_byData.Clear();
            m_downed.Clear();
            for (int i = 0; i < units.Count; i++)
            {
                Landfall.TABS.Unit u = units[i];
                if (u == null) continue;
                DataHandler d = u.data;
                if (d == null || u.dead || d.Dead || u.IsInPool) continue;
                UnitAPI api = u.api != null ? u.api : u.GetComponent<UnitAPI>();
                if (api == null) continue;
                int team = (int)u.Team;
                // Only teams 0 and 1 are modelled.
                if (team < 0 || team > 1) continue;

                Agent a;
                if (!m_byApi.TryGetValue(api, out a))
                {
                    // Seeding from the instance id makes each unit's traits repeatable for the
                    // same object. Each trait is 0.2 + 0.8 × a draw in [0, 1), so it lies between
                    // 0.2 and 1.0. An even id gives side 1, and an odd id gives side -1.
                    int seed = u.GetInstanceID();
                    var rnd = new System.Random(seed * 7919 + 17);
                    a = new Agent { unit = u, api = api, data = d,
                        side = ((seed & 1) == 0) ? 1 : -1,
                        courage = 0.2f + 0.8f * (float)rnd.NextDouble(),
                        loyalty = 0.2f + 0.8f * (float)rnd.NextDouble(),
                        discipline = 0.2f + 0.8f * (float)rnd.NextDouble(),
                        caution = 0.2f + 0.8f * (float)rnd.NextDouble(),
                        smarts = 0.2f + 0.8f * (float)rnd.NextDouble()
                    };
                    // Cost falls back to 100 when it is missing or throws, and a non-positive cost
                    // becomes 50, so later cost maths always sees a positive value.
                    try { a.cost = u.unitBlueprint != null ? (float)u.unitBlueprint.GetUnitCost(true) : 100f; }
                    catch { a.cost = 100f; }
                    if (a.cost <= 0f) a.cost = 50f;
                    m_byApi[api] = a;
                    InitWeapon(a);
                    a.lastShot = a.lastNotStare = Time.time; // the stare watch starts now, not at time zero
                    if (s_maskField != null)
                    {
                        // Each new unit's layer mask, read through s_maskField, is ORed into
                        // m_mask, so the obstacle mask grows with every unit seen.
                        try { m_mask |= ((LayerMask)s_maskField.GetValue(api)).value; } catch { }
                    }
                }
                a.seen = m_tick;
                // The data handler is reassigned every tick rather than trusted from when the
                // agent was created.
                a.data = d;

                // The ECS entity is looked up again on each tick until a non-null one is found.
                if (!a.hasEntity)
                {
                    var ge = u.GetComponent<GameObjectEntity>();
                    if (ge != null && ge.Entity != Entity.Null)
                    {
                        a.entity = ge.Entity;
                        a.hasEntity = true;
                    }
                }
                a.team = team;
                a.pos = d.mainRig != null ? d.mainRig.position : u.transform.position;
                Vector3 f = d.characterForwardObject != null ? d.characterForwardObject.forward : u.transform.forward;
                f.y = 0f;
                a.fwd = f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
                // Health is stored as a ratio; a unit with no max health counts as full.
                a.hp01 = d.maxHealth > 0f ? Mathf.Clamp01(d.health / d.maxHealth) : 1f;
                // A unit is ranged when its API says so, or when its attack distance is at least 6
                // and it carries a ranged weapon.
                a.ranged = api.IsRangedUnit || (u.m_AttackDistance >= 6f && RangedWeapon(d) != null);
                a.isRider = u.IsRider;
                if (!a.mentorDone) { a.mentorDone = true; try { GiveMentor(a, u); } catch (Exception ex) { TacticalPlugin.Log.LogWarning("[Tactical] mentor: " + ex.Message); } }
                a.enemyTargeting = api.CurrentTargetingType is Landfall.TABS.AI.Components.Tags.EnemyLeastWeightTargeting;
                // Possessed and remotely controlled units are marked inactive, so Think skips
                // them.
                a.active = api.Active && !api.IsPossessed && !api.IsRemotelyControlled;
                a.attackRange = u.m_AttackDistance;
                a.prefRange = u.m_PreferedDistance;
                a.thickness = u.thickness;
                a.priority = Mathf.Max(0.05f, u.targetingPriorityMultiplier);
                m_byData[d] = a;

                // Downed agents stay in m_byApi and m_byData but go to m_downed instead of the
                // active and team lists.
                if (a.downed) m_downed.Add(a);
                else { m_agents.Add(a); m_team[team].Add(a); m_byData[d] = a; }
            }
            m_dead.Clear();
            m_deadAgents.Clear();
            // An agent not seen this tick is removed from m_byApi, and its death is reported.
            foreach (var kv in m_byApi)
                if (kv.Value.seen != m_tick) { m_dead.Add(kv.Key); m_deadAgents.Add(kv.Value); }
            for (int i = 0; i < m_dead.Count; i++) m_byApi.Remove(m_dead[i]);
            if (m_deadAgents.Count > 0) ReportDeaths();
            NoteCorpses();

            // Targets are resolved once every unit of this cycle is known.
            foreach (Agent a in m_agents)
            {
                // Targets are resolved through m_byData, so a target outside this tick's table
                // becomes null. Downed agents are in that table and can still be targets.
                DataHandler td = a.data.targetData;
                Agent tgt;
                a.target = td != null && m_byData.TryGetValue(td, out tgt) ? tgt : null;
                // References to agents not seen this tick are cleared.
                if (a.helpTarget != null && a.helpTarget.seen != m_tick) a.helpTarget = null;
                if (a.focusTarget != null && a.focusTarget.seen != m_tick) a.focusTarget = null;
                if (a.leaderFocus != null && a.leaderFocus.seen != m_tick) a.leaderFocus = null;
            }
        }

        /// Spatial relations for this cycle: attackers and threats per unit, nearest enemies,
        /// allies nearby, separation and avoidance vectors, and squad clustering.
        private void Relations()
        {
            float squadSq = C.SquadRadius.Value * C.SquadRadius.Value;
            float sepRadius = C.SeparationRadius.Value;
            float sepSq = sepRadius * sepRadius;
            for (int i = 0; i < m_agents.Count; i++)
            {
                Agent a = m_agents[i];
                a.attackers = 0;
                a.rangedThreat = 0;
                a.threatSum = Vector3.zero;
                a.meleeThreatClose = false;
                a.meleeAttackersClose = 0;
                a.closestAttacker = null;
                a.closestAttackerDist = float.MaxValue;
                a.engageSum = Vector3.zero;
                a.engageCount = 0;
                a.flankL = 0;
                a.flankR = 0;
                a.nearestEnemy = null;
                a.nearestEnemyDist = float.MaxValue;
                a.alliesNear = 0;
                a.sep = Vector3.zero;
                a.avoid = Vector3.zero;
                // Every agent starts as its own union-find root, with uf equal to its index.
                a.uf = i;
            }

            foreach (Agent a in m_agents)
            {
                // Each flanker adds one to its target's left or right flank count.
                if (a.flankTarget != null && a.flankTarget.seen == m_tick)
                {
                    if (a.flankSide > 0) a.flankTarget.flankR++;
                    else if (a.flankSide < 0) a.flankTarget.flankL++;
                }
                Agent t = a.target;
                if (t == null || t.team == a.team) continue;
                // Only attackers aimed at the other team are counted.
                t.attackers++;
                Vector3 off = a.pos - t.pos;
                off.y = 0f;
                float dist = off.magnitude;
                if (dist < t.closestAttackerDist)
                {
                    t.closestAttackerDist = dist;
                    t.closestAttacker = a;
                }
                if (a.ranged)
                {
                    t.rangedThreat++;
                    // threatSum is the sum of the positions of ranged attackers.
                    t.threatSum += a.pos;
                }
                else
                {
                    // A melee attacker within 4 m counts as a close threat.
                    if (dist < 4f)
                    {
                        t.meleeThreatClose = true;
                        t.meleeAttackersClose++;
                    }
                    if (dist < 3.5f && dist > 0.01f)
                    {
                        // engageSum adds up unit vectors from the target to each melee attacker
                        // within 3.5 m.
                        t.engageSum += off / dist;
                        t.engageCount++;
                    }
                }
            }

            int n = m_agents.Count;
            // Each unordered pair is visited once, so the cost grows with the square of the agent
            // count.
            for (int i = 0; i < n; i++)
            {
                Agent a = m_agents[i];
                for (int j = i + 1; j < n; j++)
                {
                    Agent b = m_agents[j];
                    float dx = b.pos.x - a.pos.x;
                    float dz = b.pos.z - a.pos.z;
                    float sq = dx * dx + dz * dz;
                    if (a.team == b.team)
                    {
                        // 25 is 5 squared, so allies within 5 m count as near.
                        if (sq < 25f)
                        {
                            a.alliesNear++;
                            b.alliesNear++;
                        }
                        // Merging is transitive: if A is near B and B is near C, all three join
                        // one group even when A and C are far apart.
                        if (sq < squadSq) Union(i, j);
                        // Spread out wider against explosives, unless busy in melee.
                        float avoidRadius = C.Adaptation.Value && (a.ad.vsBlast || b.ad.vsBlast)
                            && (a.data == null || !a.data.inRange || a.ranged) ? 3.5f : 2f;
                        // The avoidance weight falls off quadratically. At 1 m inside a 2 m
                        // radius, w = (2 − 1)/2 = 0.5, squared to 0.25.
                        if (sq < avoidRadius * avoidRadius && sq > 0.0001f)
                        {
                            float dist = Mathf.Sqrt(sq);
                            float w = (avoidRadius - dist) / avoidRadius;
                            w *= w;
                            Vector3 push = new Vector3(dx / dist, 0f, dz / dist) * w;
                            // A push is only applied when it does not point mostly against the
                            // agent's facing, that is when the dot product is above −0.2.
                            if (Vector3.Dot(a.fwd, push) > -0.2f) a.avoid -= push;
                            if (Vector3.Dot(b.fwd, -push) > -0.2f) b.avoid += push;
                        }
                        // Separation uses the same direction as avoidance but with a linear weight
                        // and no facing check.
                        if (sq < sepSq && sq > 0.0001f)
                        {
                            float dist = Mathf.Sqrt(sq);
                            float w = (sepRadius - dist) / sepRadius;
                            Vector3 push = new Vector3(dx / dist, 0f, dz / dist) * w;
                            a.sep -= push;
                            b.sep += push;
                        }
                    }
                    else
                    {
                        // Enemy pairs only update the nearest enemy of each side.
                        float dist = Mathf.Sqrt(sq);
                        if (dist < a.nearestEnemyDist)
                        {
                            a.nearestEnemyDist = dist;
                            a.nearestEnemy = b;
                        }
                        if (dist < b.nearestEnemyDist)
                        {
                            b.nearestEnemyDist = dist;
                            b.nearestEnemy = a;
                        }
                    }
                }
            }
        }

        private int Find(int i)
        {
            // Path halving: each step points a node at its grandparent, which keeps later lookups
            // short.
            while (m_agents[i].uf != i)
            {
                m_agents[i].uf = m_agents[m_agents[i].uf].uf;
                i = m_agents[i].uf;
            }
            return i;
        }

        private void Union(int i, int j)
        {
            int ri = Find(i);
            int rj = Find(j);
            // Attaches one root under the other, with no rank, so tree depth depends on the merge
            // order.
            if (ri != rj) m_agents[ri].uf = rj;
        }

        /// Groups clustered allies into squads and fills in per-squad stats.
        private void BuildSquads()
        {
            m_squads.Clear();
            m_rootToSquad.Clear();
            for (int i = 0; i < m_agents.Count; i++)
            {
                // Each union root gets a squad index the first time it is met, in agent order.
                int root = Find(i);
                int index;
                if (!m_rootToSquad.TryGetValue(root, out index))
                {
                    index = m_squads.Count;
                    m_rootToSquad[root] = index;
                    m_squads.Add(new Squad { team = m_agents[i].team, nearestEnemyDist = float.MaxValue });
                }
                Agent a = m_agents[i];
                Squad s = m_squads[index];
                a.squad = index;
                s.count++;
                s.center += a.pos;
                s.rangedThreat += a.rangedThreat;
                if (a.ranged) s.ranged++;
                else
                {
                    s.melee++;
                    s.meleeCenter += a.pos;
                }
                if (a.nearestEnemyDist < s.nearestEnemyDist)
                {
                    s.nearestEnemyDist = a.nearestEnemyDist;
                    s.closestMember = a;
                }
                // Only active agents can lead, scored by cost × (0.5 + hp01). A 200-cost unit at
                // half health scores 200 and loses to a 150-cost unit at full health, which scores
                // 225.
                if (a.active && (s.leader == null || a.cost * (0.5f + a.hp01) > s.leader.cost * (0.5f + s.leader.hp01)))
                    s.leader = a;
            }
            foreach (Squad s in m_squads)
            {
                // Every squad was created together with a member, so count is at least 1.
                s.center /= (float)s.count;
                if (s.melee > 0) s.meleeCenter /= (float)s.melee;
                Vector3 front = Vector3.forward;
                if (s.closestMember != null && s.closestMember.nearestEnemy != null)
                {
                    // The front points from the squad centre toward the enemy closest to the
                    // member nearest the enemy.
                    front = s.closestMember.nearestEnemy.pos - s.center;
                    front.y = 0f;
                }
                s.front = front.sqrMagnitude > 0.001f ? front.normalized : Vector3.forward;
                // A squad is advancing while it is beyond engage distance and faces less ranged
                // threat than RushThreat.
                s.advancing = s.nearestEnemyDist > C.EngageDistance.Value && s.rangedThreat < C.RushThreat.Value;
            }
        }
    }
}
