/*
 * Part of the tactical Brain that turns hit-point drops, downs and deaths into alarms. Those
 * alarms turn nearby squadmates toward the likely shooter and can hand that shooter to them as a
 * target. The same part runs reload bashes for AI units and for the player, alternates rushes and
 * pauses for units advancing under fire, and decides when a ranged unit holds fire because a
 * friendly, terrain or a close obstacle is in the way. Update runs every frame and calls Think
 * only once the configured interval has built up; Shutdown clears every registry when the mod is
 * switched off.
 */
using System;
using Landfall.TABS;
using Landfall.TABS.AI;
using Pathfinding;
using UnityEngine;
using HarmonyLib;

namespace TacticalSquads
{
    /// <summary>
    /// Tactical layer over the vanilla AI: every think interval it applies overlays to both teams.
    /// </summary>
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Shutdown sets this to false, and Update calls Shutdown only while it is true, so
        /// switching off clears the registries once.
        /// </summary>
        public bool Running { get; private set; }

        /// <summary>
        /// The live Brain, set in Awake; the Harmony patches read it.
        /// </summary>
        internal static Brain Instance { get; private set; }

        /// <summary>
        /// Shortcut that reads TacticalPlugin.C on every access.
        /// </summary>
        private static Cfg C => TacticalPlugin.C;

        /// <summary>
        /// Watches for hp drops, downs and deaths and raises the alarm for each.
        /// </summary>
        private void AlarmTick(float now)
        {
            // Walking backwards keeps RemoveAt from skipping entries. Shots stay listed for 3 s,
            // longer than the 1.5 s line match in AttackerOf, so its last fallback can still see
            // older shots.
            for (int k = m_recentShots.Count - 1; k >= 0; k--)
                if (now - m_recentShots[k].at > 3f) m_recentShots.RemoveAt(k);

            foreach (var a in m_agents)
            {
                // A wound needs a drop of more than 0.02 since the last tick: alHp 0.80 to 0.77
                // triggers it, 0.80 to 0.79 does not, and alHp still moves to 0.79.
                if (a.hp01 < a.alHp - 0.02f) Wounded(a, now);
                a.alHp = a.hp01;
                a.alDown = false;
            }
            // alDown and alDead make each down or death raise its alarm and ContactDown once;
            // alDead is never cleared here.
            foreach (var a in m_downed)
            { if (!a.alDown) { a.alDown = true; Wounded(a, now); ContactDown(a, now); } }
            foreach (var a in m_deadAgents)
            { if (!a.alDead) { a.alDead = true; Wounded(a, now); ContactDown(a, now); } }

        }

        /// <summary>
        /// Records the skirmish and the attacker's position as heard by the victim's team even when
        /// ReactToShots is off. The victim then gets a kind 3 alarm and teammates within 18 m flat
        /// get a kind 2 alarm.
        /// </summary>
        private void Wounded(Agent b, float now)
        {
            NoteSkirmish(b.team);
            Agent attacker = AttackerOf(b, now);
            if (attacker != null) { Sighting e = Entry(b.team, attacker); e.heardPos = attacker.pos; e.heardAt = now; }
            if (!C.ReactToShots.Value) return;
            // With no attacker found, the alarm points at the victim's own position.
            Vector3 src = attacker != null ? attacker.pos : b.pos;
            foreach (var f in m_team[b.team])
            {
                // Kind 3 makes RaiseAlarm aim exactly at the source and skips the shout.
                if (f == b) RaiseAlarm(f, src, attacker, now, 3);
                else if (Flat(f.pos, b.pos) < 18f) RaiseAlarm(f, src, attacker, now, 2);
            }
        }

        /// <summary>Who actually shot him - a live recent shooter whose shot line passes through his last position.</summary>
        private Agent AttackerOf(Agent b, float now)
        {
            // Stage one picks the recent enemy shot line that passes closest to the victim, with a
            // miss distance under 2.5 m.
            Agent best = null; float bd = 2.5f;
            foreach (var r in m_recentShots)
            {
                var s = r.shooter;
                if (now - r.at > 1.5f || s == null || s.team == b.team || s.data == null || s.data.Dead) continue;
                // The line is measured to a point 1 m above the victim. Shots whose projection
                // along r.dir is under 0.5 m started beside or past him and are skipped.
                Vector3 to = b.pos + Vector3.up - r.pos;
                float along = Vector3.Dot(to, r.dir);
                if (along < 0.5f) continue;
                // A shooter who targets the victim gets 1 m off his miss distance: a 3.0 m miss
                // counts as 2.0 and is accepted, but without the bonus it is rejected.
                float perp = (to - r.dir * along).magnitude - (s.target == b ? 1f : 0f);
                if (perp < bd) { bd = perp; best = s; }
            }
            if (best != null) return best;
            // duel: nearest enemy within 3.5m is who downed him, shots or not
            float nd = 3.5f;
            // Stage two, with no matching shot line, takes the nearest enemy within 3.5 m flat.
            foreach (var e in m_team[1 - b.team])
            {
                float d = Flat(e.pos, b.pos);
                if (d < nd) { nd = d; best = e; }
            }
            if (best != null) return best;
            // Last resort: the first listed shot, up to 3 s old, from an enemy whose target is the
            // victim.
            foreach (var r in m_recentShots)
                if (r.shooter != null && r.shooter.team != b.team && r.shooter.target == b) return r.shooter;
            return null;
        }

        /// <summary>Who fired a recorded shot: the unit the projectile names as its spawner, else the nearest
        /// standing unit of the projectile's team within 3 m of where the shot was recorded.</summary>
        private Agent ShooterAt(Patches.ShotEvent ev)
        {
            // The TeamHolder comes from ScanProjectiles' cache; a projectile already gone leaves the
            // team unknown, and then any side's unit may match.
            TeamHolder h = null;
            if (!ReferenceEquals(ev.mt, null) && !m_projTeam.TryGetValue(ev.mt, out h) && ev.mt != null)
                m_projTeam[ev.mt] = h = ev.mt.GetComponent<TeamHolder>();
            int team = h != null ? (int)h.team : -1;
            Unit spawner = h != null ? h.spawner : null;
            Agent best = null; float bd = 9f;
            foreach (var a in m_agents)
            {
                if (team >= 0 && a.team != team) continue;
                if (spawner != null && a.unit == spawner) return a;
                float d = (a.pos - ev.pos).sqrMagnitude;
                if (d < bd) { bd = d; best = a; }
            }
            return best;
        }

        /// <summary>Keeps the shot for AttackerOf and, with ReactToShots on, alarms the shooter's enemies who are
        /// not fighting yet: a round passing within 2.5 m (kind 1) or a shot fired within 30 m (kind 0).</summary>
        private void NoteShotForAlarm(Agent sh, Vector3 pos, Vector3 dir, float at, float now)
        {
            // AlarmTick drops shots after 3 s; the cap only bounds a long burst between ticks.
            if (m_recentShots.Count >= 512) m_recentShots.RemoveAt(0);
            m_recentShots.Add(new RecentShot { shooter = sh, pos = pos, dir = dir, at = at });
            if (!C.ReactToShots.Value) return;
            foreach (var b in m_team[1 - sh.team])
            {
                // Seeing a target in range means he is already fighting.
                if (b.data.inRange && b.data.CanSeeTarget) continue;
                // The same line test as AttackerOf, measured to 1 m above him, up to 80 m out.
                Vector3 to = b.pos + Vector3.up - pos;
                float along = Vector3.Dot(to, dir);
                if (along > 0.5f && along < 80f && (to - dir * along).sqrMagnitude < 6.25f) RaiseAlarm(b, sh.pos, sh, now, 1);
                else if (Flat(b.pos, pos) < 30f) RaiseAlarm(b, sh.pos, sh, now, 0);
            }
        }

        /// <summary>Turns a unit toward the alarm source and, if he sees the shooter, hands him over as a target.</summary>
        private void RaiseAlarm(Agent a, Vector3 src, Agent shooter, float now, int kind)
        {
            // Possessed units, downed or dead units and teams without smart AI get no alarm.
            if (a.data == null || a.downed || a.data.Dead || (a.api != null && a.api.IsPossessed) || !TeamSmart(a.team)) return;
            // alarmAt moves on every call, so alarms arriving less than 8 s apart keep extending
            // the window and never turn the unit again.
            bool fresh = now - a.alarmAt > 8f;
            a.alarmAt = now;
            bool seen = shooter != null && SeesBody(a, shooter);
            // The victim and anyone who sees the shooter face the exact source; others get a
            // direction randomly rotated by up to 20° around the vertical.
            if (fresh) a.alarmPos = seen || kind == 3 ? src : a.pos + Quaternion.AngleAxis(UnityEngine.Random.Range(-20f, 20f), Vector3.up) * (src - a.pos);
            // A squadmate who sees the shooter takes him as his target, unless already busy with
            // another visible target in range.
            if (seen && shooter.team != a.team && !shooter.downed &&
                !(a.data.inRange && a.data.CanSeeTarget && a.target != null && a.target != shooter) &&
                (a.ranged || Flat(a.pos, shooter.pos) < 25f))
            {
                // Only a fresh alarm zeroes nextRetarget to force an immediate retarget; the help
                // target lasts 5 s either way.
                a.helpTarget = shooter; a.helpUntil = now + 5f; if (fresh) a.nextRetarget = 0f;
            }
            if (!fresh) return;
            // AlarmDecide turns the unit for the 1.2 s that start here.
            a.alarmStart = now; a.alarmLen = 1.2f;
            // Shouts need Comms, the unit's own 4 s gap, the team's 1.5 s gap and a 60% roll. Kind
            // 2 picks the hurt lines, kind 1 the whizz lines, anything else the shot lines.
            if (kind != 3 && C.Comms.Value && now >= a.nextShout && now >= m_nextAlarmSay[a.team] && UnityEngine.Random.value < 0.6f)
            { Say(a, Pick(kind == 2 ? s_alarmHurt : kind == 1 ? s_alarmWhizz : s_alarmShot)); a.nextShout = now + 4f; m_nextAlarmSay[a.team] = now + 1.5f; }
        }

        /// <summary>Turns toward the alarm position. true = we are busy this frame.</summary>
        private bool AlarmDecide(Agent a, float now)
        {
            // Returns false once the alarm window set in RaiseAlarm has passed, leaving the frame
            // to other logic.
            if (now - a.alarmStart > a.alarmLen) return false;
            if (a.data.inRange && a.data.CanSeeTarget) return false;     // vision is fresher than sound
            if (a.pOrder != PlayerOrder.None) return false;
            // The turn is computed on the flat plane.
            Vector3 d = a.alarmPos - a.pos; d.y = 0f;
            if (d.sqrMagnitude < 0.25f) return false;                    // already there - vanilla reaction takes over
            // absSpeed 0 makes the unit turn in place toward the alarm.
            SetSteer(a, d, 1f, "alarm"); a.absSpeed = 0f;
            // Ranged units are also forced into posture 1 while turning when ShootPosture is on.
            if (a.ranged && C.ShootPosture.Value) a.postureForce = 1;
            return true;
        }

        /// <summary>Reload-bash: a ranged unit mid-reload shoves the nearest enemy in front of him.</summary>
        private void BashCheck(Agent a, float now)
        {
            if (!C.ReloadBash.Value || !a.ranged || a.downed || a.data == null || a.data.Dead || a.data.mainRig == null) return;
            if (a.api != null && a.api.IsPossessed) return;
            // Each unit has its own bash cooldown, and units with muscleControl under 0.6 do not
            // bash.
            if (now < a.bashNext || a.data.muscleControl < 0.6f) return;
            // A bash starts only while more than BashMinReload seconds of reload remain.
            if (!Reloading(a, C.BashMinReload.Value)) return;
            Agent tgt = BashTarget(a, C.BashRange.Value, a.data.characterForwardObject != null ? a.data.characterForwardObject.forward : a.fwd);
            if (tgt == null) return;
            SetSteer(a, tgt.pos - a.pos, 1f, "bash"); a.absSpeed = 0.3f;
            // Dropping the nav destination leaves this tick's steer toward the target as the
            // movement order.
            a.forceStop = false; a.hasNavDest = false;
            DoBash(a, tgt, now);
            if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.25f)
            { Say(a, Pick(s_bash)); a.nextShout = now + 4f; }
        }

        /// <summary>The ranged weapon is on cooldown with more than minLeft seconds to go.</summary>
        private bool Reloading(Agent a, float minLeft)
        {
            Weapon r = RangedWeapon(a.data);
            // The time left is internalCooldown minus internalCounter: cooldown 3 with counter 1.2
            // leaves 1.8 s.
            return r != null && r.IsOnCooldown() && r.internalCooldown - r.internalCounter > minLeft;
        }

        /// <summary>Closest living enemy within reach, not behind the given facing; enemies straight ahead score better.</summary>
        private Agent BashTarget(Agent a, float reach, Vector3 facing)
        {
            Agent best = null; float bd = float.MaxValue;
            // Distances are measured from the main rig when there is one, otherwise from the
            // agent's position.
            Vector3 ap = a.data.mainRig != null ? a.data.mainRig.position : a.pos;
            foreach (var b in m_team[1 - a.team])
            {
                if (b.downed || b.data == null || b.data.Dead || b.data.mainRig == null || b.data.healthHandler == null) continue;
                Vector3 to = b.data.mainRig.position - ap;
                // Enemies more than 1.6 m above or below the basher are skipped.
                if (Mathf.Abs(to.y) > 1.6f) continue;
                to.y = 0f;
                float flat = to.magnitude;
                if (flat > reach) continue;
                // dot is the cosine between facing and the enemy; it defaults to 1 when either
                // vector is too small to normalize.
                float dot = facing.sqrMagnitude > 0.001f && flat > 0.01f ? Vector3.Dot(facing.normalized, to / flat) : 1f;
                if (dot < -0.2f) continue;                   // за спиной
                // Lower scores win, and facing buys up to 0.6 m: an enemy 1.5 m straight ahead
                // scores 0.9 and beats one 1.2 m to the side, which scores 1.2.
                float score = flat - dot * 0.6f;
                if (score >= bd) continue;
                bd = score; best = b;
            }
            return best;
        }

        /// <summary>Manual bash on a key press, aimed along the camera view.</summary>
        private void PlayerBash(Agent p, float now)
        {
            // The key is ignored while the menu is open.
            if (!C.PlayerBash.Value || m_menuOpen || p.data == null || p.data.mainRig == null) return;
            if (!Input.GetKeyDown(C.PlayerBashKey.Value)) return;
            if (RangedWeapon(p.data) == null) return;
            if (now < p.bashNext) return;
            // A loaded weapon only brings up a 1.5 s real-time popup; bashNext is not set, so the
            // player can retry at once.
            if (C.PlayerBashOnlyReload.Value && RangedWeapon(p.data) != null && !Reloading(p, 0f)) { m_popups.Add(new Popup { agent = p, text = Loc.T("Оружие заряжено - стреляй"), until = Time.realtimeSinceStartup + 1.5f }); return; }
            // The camera's forward is preferred, then the character's forward, then fwd, and the
            // result is flattened.
            Vector3 look = Camera.main != null ? Camera.main.transform.forward : (p.data.characterForwardObject != null ? p.data.characterForwardObject.forward : p.fwd);
            look.y = 0f;
            // The player gets 0.4 m more reach than AI bashers. DoBash also runs with no target
            // and swings along the look direction.
            Agent tgt = BashTarget(p, C.BashRange.Value + 0.4f, look);
            DoBash(p, tgt, now, look);
        }

        /// <summary>Hit multiplier from unit cost relative to the configured average cost, clamped so one heavy or one
        /// featherweight cannot blow the force range.</summary>
        private static float BashStrength(Agent a)
        {
            if (!C.BashByStrength.Value) return 1f;
            // An average cost of at least 1 prevents dividing by zero. A unit with no positive
            // cost counts as average, so its ratio is 1 before clamping.
            float avg = Mathf.Max(1f, C.BashAvgCost.Value);
            float cost = a.cost > 0 ? a.cost : avg;
            float lo = C.BashStrengthMin.Value, hi = Mathf.Max(lo, C.BashStrengthMax.Value);
            // Example: average 100 and cost 200 give 2^0.7 ≈ 1.62, then clamped to the configured
            // range; hi is never below lo.
            return Mathf.Clamp(Mathf.Pow(cost / avg, 0.7f), lo, hi);
        }

        /// <summary>The swing itself: pushes the arm (and sometimes the held weapon) forward, then damages and
        /// knocks back the target. With no target the swing goes along airDir.</summary>
        private void DoBash(Agent a, Agent e, float now, Vector3 airDir = default)
        {
            DataHandler d = a.data;
            // The cooldown is jittered by ±10% so bashers do not swing in step.
            a.bashNext = now + C.BashCooldown.Value * UnityEngine.Random.Range(0.9f, 1.1f);
            Vector3 pos = d.mainRig.position;
            // The swing goes toward the target's main rig when one exists, otherwise along airDir.
            Vector3 swingDir = e != null && e.data != null && e.data.mainRig != null ? e.data.mainRig.position - pos : airDir;
            swingDir.y = 0f;
            // A zero direction falls back to the character's forward or world forward. It is
            // flattened again because that forward may tilt.
            if (swingDir.sqrMagnitude < 0.0001f) swingDir = d.characterForwardObject != null ? d.characterForwardObject.forward : Vector3.forward;
            swingDir.y = 0f; swingDir.Normalize();
            HoldingHandler held = a.unit != null ? a.unit.holdingHandler : null;
            Holdable w = held != null ? held.rightObject : null;
            // A weapon swing needs a held weapon with a rigidbody and passes a BashWeaponChance
            // roll; it changes the lift, adds a weapon shove and gives full damage.
            bool useW = w != null && w.held && w.rig != null && UnityEngine.Random.value < C.BashWeaponChance.Value;
            Rigidbody hand = d.rightHand != null ? d.rightHand.GetComponent<Rigidbody>() : null;
            Rigidbody fore = d.rightArm != null ? d.rightArm.GetComponent<Rigidbody>() : null;
            // A 7 m/s horizontal velocity change on the hand, half of it on the forearm and a
            // small torso push make the visible swing.
            Vector3 shove = swingDir * 7f + Vector3.up * (useW ? 1.5f : 0.8f);
            if (hand != null) hand.AddForce(shove, ForceMode.VelocityChange);
            if (fore != null) fore.AddForce(shove * 0.5f, ForceMode.VelocityChange);
            if (useW) w.rig.AddForce(swingDir * 6f + Vector3.up * 1f, ForceMode.VelocityChange);
            Rigidbody torso = d.torso != null ? d.torso.GetComponent<Rigidbody>() : null;
            if (torso != null) torso.AddForce(swingDir * 1.5f, ForceMode.VelocityChange);
            // The basher cannot fall for at least 0.4 s while these forces act.
            d.cantFallForSeconds = Mathf.Max(d.cantFallForSeconds, 0.4f);
            // With no valid target the call ends after the swing.
            if (e == null || e.data == null || e.data.healthHandler == null) return;
            // Example: BashDamage 50, strength 1.2, bare hand 0.6 and roll 1.0 give 36 damage.
            float dmg = C.BashDamage.Value * BashStrength(a)
                      * (useW ? 1f : 0.6f) * UnityEngine.Random.Range(0.85f, 1.15f);
            // Exceptions from TakeDamage are swallowed so the knockback below still applies.
            try { ((Damagable)e.data.healthHandler).TakeDamage(dmg, swingDir, a.unit, default(DamageType)); } catch { }
            Rigidbody targetRig = e.data.mainRig;
            // Force grows with the square root of strength, so strength 1.44 gives ×1.44 damage
            // but only ×1.2 knockback.
            float force = C.BashForce.Value * Mathf.Sqrt(BashStrength(a));
            if (targetRig != null) targetRig.AddForce((swingDir * 3.5f + Vector3.up * 0.8f) * force, ForceMode.VelocityChange);
            Rigidbody hd = e.data.head != null ? e.data.head.GetComponent<Rigidbody>() : null;
            if (hd != null) hd.AddForce((swingDir * 4f + Vector3.up * 1f) * force, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Lists the modes in which an advancing unit may bound; the empty string is one of them.
        /// </summary>
        private static bool BoundMode(string m)
        {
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

        /// <summary>Bounding under fire: an advancing unit alternates short rushes with pauses while the enemy has shooters.</summary>
        private void Bounding(Agent a, float now)
        {
            if (!C.Rushes.Value) return;
            // Every early exit zeroes boundUntil, so the next tick that qualifies starts with a
            // fresh rush.
            if (a.api != null && a.api.IsPossessed) { a.boundUntil = 0f; return; }
            if (a.forceStop || a.absSpeed == 0f || !BoundMode(a.mode) || a.pOrder != PlayerOrder.None)
            { a.boundUntil = 0f; return; }
            if (!a.ignoreInRange && a.data != null && a.data.inRange) { a.boundUntil = 0f; return; }
            // Partial steering without a nav destination rules out bounding.
            if (a.steer && a.steerWeight < 0.99f && !a.hasNavDest) { a.boundUntil = 0f; return; }
            // Within 5 m of the nav destination the unit walks the rest.
            if (a.hasNavDest && Flat(a.pos, a.navDest) < 5f) { a.boundUntil = 0f; return; }
            // Suppressed and not in melee: stay down instead of rushing.
            if (C.Suppression.Value && Suppressed(a) && a.meleeAttackersClose == 0)
            { a.absSpeed = 0f; a.postureForce = 1; a.boundUntil = now + 0.5f; return; }
            // The enemy-has-shooters flags are computed once per m_tick for both teams and shared
            // by every agent in that tick.
            if (m_shootsTick != m_tick)
            {
                m_shootsTick = m_tick;
                for (int t = 0; t < 2; t++)
                {
                    m_enemyShoots[t] = false;
                    foreach (var foe in m_team[1 - t])
                        if (foe.active && !foe.downed && foe.ranged) { m_enemyShoots[t] = true; break; }
                }
            }
            if (!m_enemyShoots[a.team]) { a.boundUntil = 0f; return; }
            float nd = a.nearestEnemyDist;
            // Advancing against fire with Adaptation on stretches the outer limit from 75 m to 110
            // m.
            float cap = C.Adaptation.Value && a.ad.vsFire ? 110f : 75f;
            // Bounding happens only between 9 m (ranged) or 14 m (melee) and the cap; closer or
            // farther, the unit advances normally.
            if (nd < (a.ranged ? 9f : 14f) || nd > cap) { a.boundUntil = 0f; return; }
            // A new bound opens with a 1–2.5 s rush. The team-wide bound shout is limited to one
            // every 25 s.
            if (a.boundUntil <= 0f)
            {
                a.boundRush = true;
                a.boundUntil = now + UnityEngine.Random.Range(1f, 2.5f);
                if (C.Comms.Value && now >= a.nextShout && now >= m_nextBoundSay[a.team] && UnityEngine.Random.value < 0.25f)
                { Say(a, Pick(s_bound)); a.nextShout = now + 4f; m_nextBoundSay[a.team] = now + 25f; }
            }
            else if (now >= a.boundUntil)
            {
                a.boundRush = !a.boundRush;
                // Phases alternate: rushes of 1–2.5 s, pauses of 0.4–1 s times BoundPause.
                a.boundUntil = now + (a.boundRush ? UnityEngine.Random.Range(1f, 2.5f) : UnityEngine.Random.Range(0.4f, 1f) * C.BoundPause.Value);
            }
            if (a.boundRush)
            {
                // A negative absSpeed is left alone and speedMul is raised to at least 1.15;
                // otherwise absSpeed is raised to at least 1.1. Pauses set absSpeed to 0.
                if (a.absSpeed < 0f) a.speedMul = Mathf.Max(a.speedMul, 1.15f);
                else a.absSpeed = Mathf.Max(a.absSpeed, 1.1f);
            }
            else a.absSpeed = 0f;
        }

        /// <summary>
        /// Assigns this component to Instance.
        /// </summary>
        void Awake() => Instance = this;

        public bool HoldsFire(DataHandler d)
        {
            Agent a;
            if (d == null || !m_byData.TryGetValue(d, out a)) return false;
            // A hold-fire order counts only if issued within the last 0.75 s; a stale order lets
            // the unit fire.
            return a.holdFire && Time.time - a.orderTime < 0.75f;
        }

        /// <summary>A friendly stands on the line to the target or along the muzzle direction.</summary>
        private bool FriendOnShot(Agent a)
        {
            if (a.data == null || !a.ranged) return false;
            RangeWeapon rw = RangedWeapon(a.data) as RangeWeapon;
            // The muzzle transform comes from the s_shootPos accessor; without it the line starts
            // 1.2 m above the unit.
            Transform sp = rw != null && s_shootPos != null ? s_shootPos(rw) : null;
            Vector3 from = sp != null ? sp.position : a.pos + Vector3.up * 1.2f;
            Rigidbody er = a.data.targetMainRig;
            // With no target rig the distance defaults to 30 m, so only the muzzle check runs,
            // capped at 14 m.
            float dist = er != null ? Vector3.Distance(from, er.position) : 30f;
            if (er != null)
            {
                float flat = new Vector2(er.position.x - from.x, er.position.z - from.z).magnitude;
                // The line to the target uses the arc check; the muzzle-direction check below
                // does not.
                if (FriendAlong(a, from, er.position - from, dist, flat, true)) return true;
            }
            if (sp != null && FriendAlong(a, from, sp.forward, Mathf.Min(dist, 14f), 0f, false)) return true;
            return false;
        }

        private bool FriendAlong(Agent a, Vector3 from, Vector3 dir, float dist, float flatDist, bool arcCheck) =>
            FriendAlongWho(a, from, dir, dist, flatDist, arcCheck) != null;

        /// <summary>The first friendly (standing or downed) whose pelvis, torso or head is on the shot line.</summary>
        private Agent FriendAlongWho(Agent a, Vector3 from, Vector3 dir, float dist, float flatDist, bool arcCheck)
        {
            // A degenerate direction or a distance under 1 m never reports a blocker.
            if (dir.sqrMagnitude < 0.0001f || dist < 1f) return null;
            dir.Normalize();
            // Pass 0 scans the shooter's team, pass 1 m_downed; the team test below skips enemies
            // from m_downed.
            for (int pass = 0; pass < 2; pass++)
                foreach (var f in pass == 0 ? m_team[a.team] : m_downed)
                {
                    if (f == a || f.team != a.team || f.data == null) continue;
                    for (int part = 0; part < 3; part++)
                    {
                        Transform t = part == 0 ? (f.data.mainRig != null ? f.data.mainRig.transform : null)
                                    : part == 1 ? f.data.torso : f.data.head;
                        // A missing main rig falls back to a point 1 m above the unit's position;
                        // a missing torso or head is skipped.
                        if (t == null && part > 0) continue;
                        Vector3 to = (t != null ? t.position : f.pos + Vector3.up) - from;
                        float along = Vector3.Dot(to, dir);
                        // Parts within 0.25 m of the muzzle or within 0.5 m of the line's end are
                        // ignored.
                        if (along < 0.25f || along > dist - 0.5f) continue;
                        // The tolerance widens with distance: 0.55 m at the muzzle, 0.55 + 20 ×
                        // 0.035 = 1.25 m at 20 m.
                        if ((to - dir * along).magnitude > 0.55f + along * 0.035f) continue;
                        if (arcCheck && flatDist > 1f)
                        {
                            float flat = new Vector2(to.x, to.z).magnitude;
                            // The friend is skipped if ArcClearance exceeds 0.9 for a downed
                            // friend or 1.9 for a standing one.
                            if (ArcClearance(a, flat, flatDist) > (f.downed ? 0.9f : 1.9f)) continue;
                        }
                        return f;
                    }
                }
            return null;
        }

        /// <summary>
        /// While wsUntil is ahead it uses the muzzle and target checks above; otherwise it uses
        /// FriendInLine.
        /// </summary>
        private bool FriendBlocks(Agent a) =>
            Time.time < a.wsUntil ? FriendOnShot(a) : FriendInLine(a) != null;

        private bool ShouldHoldFire(Agent a)
                {
            // Checks run in order and the first match decides, so cover, lookout, medic, ambush
            // and siege states hold fire before any line test.
            if (a.mode == "in-cover" || a.mode == "reload-cover" || a.mode == "to-cover" || a.mode == "wait-peek")
                return true;
            if (a.mode == "lookout" || a.mode == "to-lookout") return true;
            if (a.mode == "revive" || a.mode == "drag" || a.mode == "evac") return true;
            if (a.patrol != null && a.patrol.ambush && !a.patrol.ambushFire) return true;
            // Push modes return the blocking result directly and skip every later check.
            if (a.mode == "push" || a.mode == "push-fire") return FriendBlocks(a);
            if (a.siege != null) return true;
            if (a.fireShooter && !FireWorthShot(a)) return true;
            if (a.mode == "patrol-withdraw" || a.mode == "patrol-move") return true;
            if (a.mode == "bait-go" || a.mode == "bait-back") return true;
            if (a.mode == "clear-line" || FriendBlocks(a)) return true;
            // Suppress mode skips the suppression flicker, terrain, timing and muzzle-obstacle
            // checks, but not the friendly-line check above.
            if (a.mode == "suppress") return false;
            // A suppressed unit holds fire for 55% of each second, phase-shifted by (uf & 7) ×
            // 0.13 s; uf 3 shifts it by 0.39 s.
            if (Suppressed(a) && Mathf.Repeat(Time.time + (a.uf & 7) * 0.13f, 1f) < 0.55f) return true;
            if (TerrainBlocksShot(a, Time.time)) return true;
            if (BadShotMoment(a, Time.time)) return true;
            if (m_mask == 0 || a.target == null) return false;
            Vector3 from = MuzzlePos(a);
            Vector3 to = (a.data.targetMainRig != null ? a.data.targetMainRig.position : a.target.pos + Vector3.up * 0.9f) - from;
            float d = to.magnitude;
            // Targets closer than 3.5 m never trigger the obstacle ray.
            if (d < 3.5f) return false;
            RaycastHit q;
            // Because d is at least 3.5, the ray length is always 1.5 m, so only obstacles right
            // at the muzzle hold fire.
            return Physics.Raycast(from, to / d, out q, Mathf.Min(1.5f, d - 1f), m_mask);
        }

        private Vector3 MuzzlePos(Agent a)
        {
            try
            {
                RangeWeapon rw = a.data != null ? RangedWeapon(a.data) as RangeWeapon : null;
                Transform sp = rw != null && s_shootPos != null ? s_shootPos(rw) : null;
                if (sp != null) return sp.position;
            }
            catch {}
            // Without a muzzle transform, or if reading it throws, the point is 1.45 m above the
            // unit's position.
            return a.pos + Vector3.up * 1.45f;
        }

        public bool TryNavDest(Vector3 start, out Vector3 dest)
        {
            // Finds the agent whose ground position is nearest start within 0.7 m flat and whose
            // order is under 0.75 s old, and returns that agent's nav destination.
            dest = start; float best = 0.7f; bool ok = false;
            float now = Time.time;
            for (int i = 0; i < m_agents.Count; i++)
            {
                Agent o = m_agents[i];
                if (!o.hasNavDest || now - o.orderTime > 0.75f || o.data == null) continue;
                float d = Flat(start, o.data.groundPosition);
                if (d >= best) continue;
                best = d; dest = o.navDest; ok = true;
            }
            return ok;
        }

        private static bool NavAvailable => AstarPath.active != null;

        /// <summary>Moves along the nav graph; without one it steers straight at the destination.</summary>
        private void SetNav(Agent a, Vector3 dest, string mode, float speed = 1f)
        {
            if (!NavAvailable)
            {
                // Without an A* graph it steers straight along SlideDir of the flattened
                // direction, and hasNavDest is left as it was.
                SetSteer(a, SlideDir(a.pos, Flatten(dest - a.pos, a.fwd)), 1f, mode);
                a.absSpeed = speed;
                return;
            }
            // With a graph, steering is switched off so the nav destination drives movement.
            a.hasNavDest = true; a.navDest = dest; a.steer = false; a.absSpeed = speed; a.mode = mode;
        }

        private Vector3 Snap(Vector3 p)
        {
            if (!NavAvailable) return p;
            try
            {
                // The constraint is created once and cached; graphMask 1 limits the nearest-node
                // search to the first graph.
                if (m_nn == null) { m_nn = NNConstraint.None; m_nn.graphMask = 1; }
                NNInfo i = AstarPath.active.GetNearest(p, m_nn);
                // With no node found, or if the query throws, the point is returned unchanged.
                if (i.node != null) return i.position;
            }
            catch { }
            return p;
        }

        /// <summary>
        /// Team 0 follows RedSmart; any other team follows BlueSmart.
        /// </summary>
        private static bool TeamSmart(int team) =>
            team != 0 ? C.BlueSmart.Value : C.RedSmart.Value;

        private void Update()
        {
            // Localization, menu, spectating and the cinematic bridge run even while the mod is
            // disabled, each in its own try so one failure cannot stop the rest.
            try { Loc.Tick(); } catch {}
            try { MenuUpdate(); }
            catch (Exception e) { TacticalPlugin.Log.LogWarning("Menu failed: " + e.Message); }
            try { SpecTick(); }
            catch (Exception e) { TacticalPlugin.Log.LogWarning("Spectate failed: " + e.Message); SpecStop(); }
            try { CineBridgeTick(); }
            catch (Exception e) { TacticalPlugin.Log.LogWarning("Cinematic Overhaul bridge failed: " + e.Message); s_cineDone = true; }
            if (!C.Enabled.Value) { if (Running) Shutdown(); return; }
            try { PlayerUpdate(); }
            catch (Exception e) { TacticalPlugin.Log.LogWarning("Player actions failed: " + e.Message); }
            // Think gets the whole accumulated time: with a 0.2 s interval and 0.016 s frames, it
            // runs on the 13th frame with dt ≈ 0.208.
            m_timer += Time.deltaTime;
            if (m_timer < C.ThinkInterval.Value) return;
            float dt = m_timer;
            m_timer = 0f;
            try { Think(dt); }
            catch (Exception e)
            {
                // Think errors are logged at most once per 10 real seconds; errors in between are
                // dropped.
                if (Time.realtimeSinceStartup > m_nextErrorLog)
                {
                    m_nextErrorLog = Time.realtimeSinceStartup + 10f;
                    TacticalPlugin.Log.LogError("Think failed: " + e);
                }
            }
        }

        public bool TryGetOrder(UnitAPI api, out Agent a)
        {
            // Like HoldsFire, an order counts only if issued within the last 0.75 s.
            if (api != null && m_byApi.TryGetValue(api, out a) && Time.time - a.orderTime < 0.75f)
                return true;
            a = null; return false;
        }

        #region Редактор юнитов

        private static Component EditorHandler()
        {
            // The flag is set before the lookup, so a missing editor type is searched for only
            // once.
            if (!s_editorLooked)
            {
                s_editorLooked = true;
                try
                {
                    Type t = AccessTools.TypeByName("UnitEditorHandler");
                    s_editorInst = t != null ? AccessTools.Property(t, "Instance") : null;
                }
                catch { s_editorInst = null; }
            }
            try { return s_editorInst != null ? s_editorInst.GetValue(null, null) as Component : null; }
            catch { return null; }
        }

        /// <summary>The editor mannequin is a live Unit living in the unit editor's scene.</summary>
        private static bool IsEditorMannequin(Unit u, Component editor) =>
            editor != null && u.gameObject.scene == editor.gameObject.scene;

        #endregion

        /// <summary>Switched off: every registry is cleared.</summary>
        private void Shutdown()
        {
            // Running is cleared first, then every registry, patch list, drag, corpse and search
            // state is reset.
            Running = false;
            TargetOverrides.Clear();
            m_byApi.Clear(); m_byData.Clear(); m_agents.Clear();
            m_team[0].Clear(); m_team[1].Clear(); m_squads.Clear(); m_downed.Clear();
            m_poseFixing.Clear();
            Patches.Dropped.Clear(); StopDrag(null); m_corpses.Clear(); m_lostBodies.Clear(); m_sgroups.Clear();
            ResetSearchGrid(); ResetSkirmish(); ResetSocial();
        }
    }
}
