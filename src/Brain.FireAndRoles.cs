/*
 * Gives the Brain component its fire behaviour and several helpers. Burn effects and weapons are
 * classed as fire by scanning their names, particle and light colours, and the effects their
 * projectiles or spawned objects add, and each verdict is cached. Shooters found this way are
 * steered by FireDecide to a scored high perch, aim at crowded enemies through FireCrowdTarget,
 * and hold shots in FireWorthShot until a crowd forms. BurnTick checks every agent for running
 * fire effects to drive shouts, and AimPostfix adjusts the pitch of arcing shots after the game's
 * Compensation aim. The remaining methods assign roles, request blocking paths from the pathfinder
 * and follow a returned route.
 */
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Pathfinding;
using Unity.Entities;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // Is this burn effect visibly fire/flames? Checked by itself only — never the enclosing prefab.
        private static bool IsFireEffect(UnitEffectBase fx)
        {
            if (fx == null) return false;
            // The verdict is cached by instance ID in s_fireFx, so each effect object is inspected
            // only once until the cache is cleared.
            int id = fx.GetInstanceID();
            if (s_fireFx.TryGetValue(id, out bool known)) return known;
            bool fire = false;
            try
            {
                DamageOverTimeEffect dot = fx as DamageOverTimeEffect;
                // The cheapest test comes first: a fire-like name on the object or on the
                // damage-over-time colour decides at once. Only damage-over-time effects get the
                // deeper colour scan.
                if (FireName(fx.gameObject.name) || (dot != null && dot.color != null && FireName(dot.color.colorName)))
                {
                    fire = true;
                }
                else if (dot != null)
                {
                    // s_ps is a shared scratch list. Clearing it keeps an earlier effect's systems
                    // out, and its filled contents are read again after the loop by the
                    // dark-colour check.
                    s_ps.Clear();
                    fx.GetComponentsInChildren<ParticleSystem>(true, s_ps);
                    foreach (ParticleSystem ps in s_ps)
                    {
                        if (ps == null) continue;
                        // A flame-coloured start colour in any child particle system, inactive
                        // ones included, marks the effect as fire.
                        if (FlameColor(ps.main.startColor))
                        {
                            fire = true;
                            break;
                        }
                        // Colour over lifetime counts only while that module is enabled.
                        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                        if (col.enabled && FlameColor(col.color))
                        {
                            fire = true;
                            break;
                        }
                    }
                    if (!fire)
                    {
                        // Lights are scanned only when no particle colour matched.
                        s_lights.Clear();
                        fx.GetComponentsInChildren<Light>(true, s_lights);
                        foreach (Light lt in s_lights)
                        {
                            if (lt != null && FlameColor(lt.color))
                            {
                                fire = true;
                                break;
                            }
                        }
                    }
                    // Heuristic: a dark burn color with particles = charred, still burning.
                    if (!fire && dot.color != null && s_ps.Count > 0)
                    {
                        // Only the brightness value is kept. A burn colour with value 0.1 counts
                        // as fire when the effect has any particle system, while 0.3 does not.
                        Color.RGBToHSV(dot.color.color, out _, out _, out float v);
                        if (v < 0.2f) fire = true;
                    }
                }
            }
            catch { }
            // An exception leaves fire false, and that false is cached too. The whole cache is
            // dropped once it passes 2000 entries.
            if (s_fireFx.Count > 2000) s_fireFx.Clear();
            s_fireFx[id] = fire;
            return fire;
        }

        // Does this prefab define a burn that is convincingly fire? `selfFx` = also count effect components
        // found directly on the object and its children.
        private static bool CarriesFire(GameObject go, int depth, HashSet<GameObject> seen, bool selfFx = true)
        {
            // Recursion stops at depth above 3 and at any object already in seen, so prefabs that
            // spawn each other cannot loop. The seen set is shared across one whole IsFireShooter
            // check.
            if (go == null || depth > 3 || !seen.Add(go)) return false;
            // Each component on the object and its children is checked. Direct effects count only
            // when selfFx is true, while effect prefabs added by projectile hits, objects or
            // explosions always count.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c is UnitEffectBase fx)
                {
                    if (selfFx && IsFireEffect(fx)) return true;
                }
                else if (c is ProjectileHitAddEffect pa && pa.EffectPrefab != null && IsFireEffect(pa.EffectPrefab)) return true;
                else if (c is ProjectileHitAddEffectWithSize pw && pw.EffectPrefab != null && IsFireEffect(pw.EffectPrefab)) return true;
                else if (c is AddObjectEffect ao && ao.EffectPrefab != null && IsFireEffect(ao.EffectPrefab)) return true;
                else if (c is ExplosionAddEffect ea && ea.EffectPrefab != null && IsFireEffect(ea.EffectPrefab)) return true;
                else if (c is ProjectileHitSpawn ph && ph.objectToSpawn != null && CarriesFire(ph.objectToSpawn.objectToSpawn, depth + 1, seen)) return true;
                else if (c is ExplosionSpawnObject es && CarriesFire(es.objectToSpawnAsChild, depth + 1, seen)) return true;
                else if (c is SpawnObject so && CarriesFire(so.objectToSpawn, depth + 1, seen)) return true;
            }
            return false;
        }

        // A running fire burn counts; one already flagged as done does not.
        private static bool OnFire(Agent a)
        {
            if (a.unit == null) return false;
            s_fx.Clear();
            // Only active effect components are gathered, reusing the s_fx scratch list.
            a.unit.GetComponentsInChildren<UnitEffectBase>(false, s_fx);
            foreach (UnitEffectBase fx in s_fx)
            {
                // Only damage-over-time effects that IsFireEffect accepts are considered.
                if (fx == null || !(fx is DamageOverTimeEffect) || !IsFireEffect(fx)) continue;
                DamageOverTimeEffect dot = fx as DamageOverTimeEffect;
                if (dot != null)
                {
                    // s_dotDone is read reflectively. A true value skips the effect as finished,
                    // and a failed read leaves the effect counted as burning.
                    try { if (s_dotDone != null && (bool)s_dotDone.GetValue(dot)) continue; } catch { }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each agent is checked every third tick. The burnOn flag turns the OnFire result into
        /// start, ongoing and end events.
        /// </summary>
        private void BurnTick(float now)
        {
            if (!C.BurnTalk.Value || !C.Comms.Value) return;
            foreach (Agent ag in m_agents)
            {
                if (ag.data == null || ag.data.Dead) continue;
                // Adding the agent's uf staggers the checks, so agents with uf 0, 1 and 2 are
                // checked on different ticks.
                if (((m_tick + ag.uf) % 3) != 0) continue;
                bool burning = OnFire(ag);
                if (burning)
                {
                    if (!ag.burnOn)
                    {
                        ag.burnOn = true;
                        ag.burnSince = now;
                        ag.burnNext = now + 2.5f;
                        // The start shout is allowed up to 2 seconds before nextShout, so catching
                        // fire can cut a cooldown short.
                        if (now >= ag.nextShout - 2f) { Say(ag, Pick(s_burnStart)); ag.nextShout = now + 2.5f; }
                        // Only the first teammate within 10 metres whose cooldown is over gets a
                        // 50% chance to react. The loop breaks after it either way, so at most one
                        // witness speaks.
                        foreach (Agent o in m_team[ag.team])
                        {
                            if (o == ag || o.downed || o.data == null || o.data.Dead) continue;
                            if (Flat(o.pos, ag.pos) > 10f) continue;
                            if (now < o.nextShout) continue;
                            if (UnityEngine.Random.value < 0.5f) { Say(o, Pick(s_burnSeen)); o.nextShout = now + 4f; }
                            break;
                        }
                    }
                    else if (now >= ag.burnNext)
                    {
                        // Ongoing shouts come at random gaps of 2.5 to 4 seconds, each with a 60%
                        // chance, and ignore nextShout.
                        ag.burnNext = now + UnityEngine.Random.Range(2.5f, 4f);
                        if (UnityEngine.Random.value < 0.6f) Say(ag, Pick(s_burning));
                    }
                }
                else if (ag.burnOn)
                {
                    ag.burnOn = false;
                    // The burn-out line needs the agent to be standing and to have burned for over
                    // 1 second, and then it passes 70% of the time.
                    if (!ag.downed && now - ag.burnSince > 1f && UnityEngine.Random.value < 0.7f)
                        Say(ag, Pick(s_burnOut));
                }
            }
        }

        // ---------- fire discipline for weapons that light things on fire ----------

        // Does this shooter's weapon (its projectile, the weapon itself or the unit) set targets on fire? Cached per weapon.
        private bool IsFireShooter(Agent a)
        {
            // Only ranged agents with data qualify. The result is cached in m_fireWeapon, keyed by
            // the weapon object.
            if (!a.ranged || a.data == null) return false;
            Weapon weapon = RangedWeapon(a.data);
            if (weapon == null) return false;
            if (m_fireWeapon.TryGetValue(weapon, out bool fire)) return fire;
            fire = false;
            try
            {
                // One seen set spans all three checks below, so an object reached through the
                // projectile is not scanned again for the weapon or the unit.
                HashSet<GameObject> seen = new HashSet<GameObject>();
                RangeWeapon rw = weapon as RangeWeapon;
                if (rw != null)
                {
                    // s_objToSpawn fetches the projectile prefab from the RangeWeapon, and the
                    // projectile's own effects count.
                    GameObject proj = s_objToSpawn != null ? s_objToSpawn(rw) : null;
                    if (proj != null && CarriesFire(proj, 0, seen)) fire = true;
                }
                // For the weapon and the unit, effects sitting directly on them are ignored; only
                // effects they add or spawn count. The unit search starts at depth 1, which allows
                // one less level of nesting.
                if (!fire && CarriesFire(weapon.gameObject, 0, seen, false)) fire = true;
                if (!fire && a.unit != null && CarriesFire(a.unit.gameObject, 1, seen, false)) fire = true;
            }
            catch { }
            if (fire) TacticalPlugin.Log.LogInfo("[Tactical] fire shooter: " + a.unit?.name + " / " + weapon.name);
            // The cache is cleared entirely past 500 weapons.
            if (m_fireWeapon.Count > 500) m_fireWeapon.Clear();
            m_fireWeapon[weapon] = fire;
            return fire;
        }

        // Fire shooters walk to a high perch with a good view of the threat and hold there; returns true while this steers the agent.
        private bool FireDecide(Agent a, float now)
        {
            // Agents whose api reports IsPossessed are never steered here.
            if (!C.FireShooters.Value || !a.ranged || a.data == null || (a.api != null && a.api.IsPossessed)) return false;
            // Whether the weapon sets fires is re-evaluated every 10 seconds. The per-weapon cache
            // keeps this cheap.
            if (!a.fireChecked || now >= a.fireRecheck)
            {
                a.fireChecked = true;
                a.fireRecheck = now + 10f;
                a.fireShooter = IsFireShooter(a);
            }
            if (!a.fireShooter) return false;
            // The crowd target is refreshed at most every 1.5 seconds, before the close-enemy
            // check, so it still runs while an enemy is near.
            if (C.FireCrowdOnly.Value && now >= a.fsNextTarget)
            {
                a.fsNextTarget = now + 1.5f;
                FireCrowdTarget(a);
            }
            // An enemy within 10 metres hands control back to the other behaviours.
            if (a.nearestEnemy != null && a.nearestEnemyDist < 10f) return false;
            Agent threatAgent = ThreatAgent(a);
            Sighting sighting = null;
            // Without a current sighting, the shooter continues only if it already holds a perch,
            // steering on the remembered fsThreat.
            if ((threatAgent == null || !Intel(a, threatAgent, IntelAge, out sighting)) && !a.fsHas) return false;
            Vector3 threat = sighting != null ? sighting.pos : a.fsThreat;
            if (sighting != null) a.fsThreat = sighting.pos;
            // A perch whose time is up is dropped, and searching waits 2 seconds.
            if (a.fsHas && now > a.fsUntil)
            {
                a.fsHas = false;
                a.fsNextSearch = now + 2f;
            }
            if (!a.fsHas)
            {
                // A new search needs the timer, a fresh sighting and a unit of the shared
                // m_fireBudget. Once a unit is spent, the next search waits 8 seconds, whether
                // this one succeeds or fails.
                if (now < a.fsNextSearch || m_fireBudget <= 0 || sighting == null) return false;
                m_fireBudget--;
                a.fsNextSearch = now + 8f;
                if (!FindFireSpot(a, threat, out Vector3 spot)) return false;
                a.fsHas = true;
                a.fsSpot = spot;
                a.fsArrived = false;
                a.fsBadViews = 0;
                // The walk gets a 20 second allowance plus the camp time. The Max keeps a maximum
                // set below the minimum from inverting the range, so min 10 and max 5 give exactly
                // 10.
                a.fsUntil = now + 20f + UnityEngine.Random.Range(C.FireCampMin.Value, Mathf.Max(C.FireCampMin.Value, C.FireCampMax.Value));
            }
            float dist = Flat(a.pos, a.fsSpot);
            // Until arrival, the agent walks while more than 1.5 metres away, and it drops the
            // perch if the deadline passes on the way.
            if (dist > 1.5f && !a.fsArrived)
            {
                SetNav(a, a.fsSpot, "fire-to-perch", 1f);
                if (now > a.fsUntil) a.fsHas = false;
                return true;
            }
            // On arrival, the deadline resets to the camp time alone, and the first view check
            // waits 6 seconds.
            if (!a.fsArrived)
            {
                a.fsArrived = true;
                a.fsArrivedAt = now;
                a.fsNextView = now + 6f;
                a.fsUntil = now + UnityEngine.Random.Range(C.FireCampMin.Value, Mathf.Max(C.FireCampMin.Value, C.FireCampMax.Value));
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.5f)
                { Say(a, Pick(s_firePerch)); a.nextShout = now + 6f; }
            }
            // Once arrived, drifting up to 3 metres is tolerated. Beyond that, arrival is cleared
            // so the next call walks back; this call returns true without steering.
            if (dist > 3f)
            {
                a.fsArrived = false;
                return true;
            }
            // Every 8 seconds the view from the perch is rescored, and two scores below 5 in a row
            // abandon it.
            if (now >= a.fsNextView)
            {
                a.fsNextView = now + 8f;
                if (SpotView(a.fsSpot, threat) < 5) a.fsBadViews++;
                else a.fsBadViews = 0;
                if (a.fsBadViews >= 2)
                {
                    // Abandoned spots are remembered, keeping the six most recent, and
                    // FindFireSpot skips anything within 5 metres of them.
                    a.fsBad.Add(a.fsSpot);
                    if (a.fsBad.Count > 6) a.fsBad.RemoveAt(0);
                    a.fsHas = false;
                    a.fsNextSearch = now + 1f;
                    if (C.Comms.Value && now >= a.nextShout)
                    { Say(a, Pick(s_fireBadView)); a.nextShout = now + 5f; }
                    return false;
                }
            }
            // While holding the perch, navigation is cancelled, the agent faces the threat and its
            // speed is zeroed.
            a.forceStop = true;
            a.hasNavDest = false;
            SetSteer(a, threat - a.pos, 1f, "fire-perch");
            a.absSpeed = 0f;
            return true;
        }

        /// <summary>
        /// Builds twelve directions 30 degrees apart around the vertical, each tilted slightly
        /// downward, for SpotView to sample the surroundings.
        /// </summary>
        private static Vector3[] MakeViewDirs()
        {
            Vector3[] d = new Vector3[12];
            for (int i = 0; i < 12; i++) d[i] = Quaternion.AngleAxis(i * 30f, Vector3.up) * new Vector3(0f, -0.12f, 1f).normalized;
            return d;
        }

        // View score of a spot: open rays among the twelve view directions, plus 4 for a clear line to the threat.
        private int SpotView(Vector3 spot, Vector3 threat)
        {
            // Rays start 1.6 metres above the spot, and each direction not blocked within 25
            // metres adds 1.
            Vector3 eye = spot + Vector3.up * 1.6f;
            int openSum = 0;
            foreach (Vector3 d in s_viewDirs)
            {
                if (!Physics.Raycast(eye, d, 25f, m_mask)) openSum++;
            }
            // A clear line to 1 metre above the threat adds 4, so scores run from 0 to 16. For
            // example, 3 open rays plus a clear line give 7, which passes FindFireSpot's minimum
            // of 6.
            if (!Physics.Linecast(eye, threat + Vector3.up * 1.0f, m_mask)) openSum += 4;
            return openSum;
        }

        // Samples spots in a cone toward the threat and around the shooter; the best one scores on height over
        // its surroundings and view, minus a little for the walk.
        private bool FindFireSpot(Agent a, Vector3 threat, out Vector3 best)
        {
            best = Vector3.zero;
            // Without a raycast mask, no spot can be tested.
            if (m_mask == 0) return false;
            Vector3 toThreat = threat - a.pos; toThreat.y = 0f;
            float dThreat = toThreat.magnitude;
            // A threat closer than 1 metre gives no usable direction.
            if (dThreat < 1f) return false;
            toThreat /= dThreat;
            // The preferred distance is at least 15 metres, or the attack range if larger. With a
            // 30 metre range, cone samples land 15 to 28.5 metres from the threat.
            float want = Mathf.Max(15f, a.attackRange);
            float bestScore = float.MinValue;
            int samples = 26;
            for (int i = 0; i < samples; i++)
            {
                Vector3 wish;
                // The first 16 samples lie in a 150 degree cone on the shooter's side of the
                // threat. The other 10 lie 4 to 25 metres from the shooter in any direction.
                if (i < 16)
                {
                    float ang = Random.Range(-75f, 75f);
                    float r = Random.Range(want * 0.5f, want * 0.95f);
                    wish = threat - Quaternion.AngleAxis(ang, Vector3.up) * toThreat * r;
                }
                else
                {
                    wish = a.pos + Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward * Random.Range(4f, 25f);
                }
                // Each sample is dropped onto the ground from 80 metres up. Surfaces whose normal
                // has a y below 0.75 are rejected as too steep.
                if (!Physics.Raycast(wish + Vector3.up * 80f, Vector3.down, out RaycastHit gh, 160f, m_mask) || gh.normal.y < 0.75f) continue;
                Vector3 spot = gh.point;
                Vector3 snapped = Snap(spot);
                // The spot is kept only if Snap moves it no more than 1.2 metres across or up and
                // down. The snapped point is what is finally returned.
                if (Flat(snapped, spot) > 1.2f || Mathf.Abs(snapped.y - spot.y) > 1.2f) continue;
                bool known = false;
                // Spots within 5 metres of remembered bad perches, or within 4 metres of a
                // teammate's held perch, are skipped.
                foreach (Vector3 bs in a.fsBad) { if (Flat(bs, spot) < 5f) { known = true; break; } }
                if (known) continue;
                foreach (Agent o in m_team[a.team])
                {
                    if (o == a || !o.fsHas) continue;
                    if (Flat(o.fsSpot, spot) < 4f) { known = true; break; }
                }
                if (known) continue;
                float groundSum = 0f;
                int n = 0;
                // Elevation compares the spot with the mean ground height of six points 8 metres
                // around it. A spot at height 12 with surroundings averaging 7 has elevation 5; if
                // no ray hits, elevation is 0.
                for (int d = 0; d < 6; d++)
                {
                    if (Physics.Raycast(spot + Quaternion.AngleAxis(d * 60f, Vector3.up) * Vector3.forward * 8f + Vector3.up * 40f, Vector3.down, out RaycastHit rh, 100f, m_mask))
                    {
                        groundSum += rh.point.y;
                        n++;
                    }
                }
                float elevation = n > 0 ? spot.y - groundSum / n : 0f;
                if (elevation < C.FireHeight.Value) continue;
                int view = SpotView(spot, threat);
                if (view < 6) continue;
                // Height scores 1.2 per metre and view 1.5 per point, and each metre of walk costs
                // 0.05. Elevation 5, view 8 and 40 metres away give 6 + 12 - 2 = 16.
                float score = elevation * 1.2f + view * 1.5f - Flat(a.pos, spot) * 0.05f;
                if (score > bestScore) { bestScore = score; best = snapped; }
            }
            // Returns true only if some sample passed every filter.
            return bestScore > float.MinValue;
        }

        // Enemy with a crowd nearby that this weapon's own radius can reach -> forced attack order on it.
        private void FireCrowdTarget(Agent a)
        {
            // Only agents with an entity can receive an override.
            if (!a.hasEntity) return;
            Agent best = null;
            int bestCount = 0;
            Vector3 eye = a.pos + Vector3.up * 1.5f;
            // Candidates are enemies within 10 metres, or within the attack range if larger.
            float reach = Mathf.Max(10f, a.attackRange);
            foreach (Agent e in m_team[1 - a.team])
            {
                if (e.downed || e.data == null || e.data.Dead || !e.hasEntity) continue;
                if (Flat(e.pos, a.pos) > reach) continue;
                int c = CrowdAround(e.pos, 1 - a.team);
                // The line-of-sight cast runs only for an enemy that beats the current best count.
                // Ties keep the earlier enemy.
                if (c <= bestCount) continue;
                if (m_mask != 0 && Physics.Linecast(eye, e.pos + Vector3.up * 1f, m_mask)) continue;
                bestCount = c;
                best = e;
            }
            // An override is written only when the best crowd reaches C.FireCrowdMin; otherwise
            // targeting is left alone.
            if (best != null && bestCount >= C.FireCrowdMin.Value)
            {
                // TargetOverrides is keyed by the shooter's entity, and the agent's own target
                // fields are set as well.
                TargetOverrides[a.entity] = best.entity;
                a.target = best;
                a.pickedTarget = best;
            }
        }

        private int CrowdAround(Vector3 p, int team)
        {
            int n = 0;
            // Counts living, standing members of team within C.FireCrowdRadius of p by horizontal
            // distance. An enemy standing at p is itself included.
            float R = C.FireCrowdRadius.Value;
            foreach (Agent o in m_team[team])
            {
                if (o.downed || o.data == null || o.data.Dead) continue;
                if (Flat(o.pos, p) <= R) n++;
            }
            return n;
        }

        // Shooters that light enemies on fire hold shots until a crowd gathers at the target, unless an enemy is
        // close, they were just hurt, no crowd can form, or they have waited too long.
        private bool FireWorthShot(Agent a)
        {
            // Every exit that returns true lets the shot through; only reaching the end holds it.
            if (!a.fireShooter || !C.FireCrowdOnly.Value || a.data == null) return true;
            Rigidbody rig = a.data.targetMainRig;
            if (rig == null) return true;
            float now = Time.time;
            // The crowd is counted around the current target's main rigidbody.
            if (CrowdAround(rig.position, 1 - a.team) >= C.FireCrowdMin.Value)
            {
                if (C.Comms.Value && now >= a.nextShout && UnityEngine.Random.value < 0.05f)
                { Say(a, Pick(s_fireCrowd)); a.nextShout = now + 8f; }
                return true;
            }
            if (a.nearestEnemy != null && a.nearestEnemyDist < 12f) return true;
            if (now - a.nfHurtAt < 3f) return true; // just responding to hurt — do not hold
            int live = 0;
            foreach (Agent e in m_team[1 - a.team]) { if (!e.downed && e.data != null && !e.data.Dead) live++; }
            if (live < C.FireCrowdMin.Value) return true; // crowd impossible
            // The wait is measured from the later of the last shot and the perch arrival. Past
            // C.FireMaxWait, the shot goes regardless.
            if (now - Mathf.Max(a.lastShot, a.fsArrivedAt) > C.FireMaxWait.Value) return true;
            return false;
        }

        // Launch angle to hit a target `R` metres away and `h` metres above (negative = below) with the initial
        // speed `v` under downward acceleration `g`; the low arc. NaN when the speed cannot reach it.
        private static float LaunchAngle(float R, float h, float v, float g)
        {
            // Uses the projectile-angle formula tan θ = (v² − √(v⁴ − g(gR² + 2hv²))) / (gR). With
            // v 20, g 10, R 20 and h 0, inside is 120000, and tan θ ≈ (400 − 346.4) / 200 ≈ 0.268,
            // about 15 degrees.
            float v2 = v * v;
            float inside = v2 * v2 - g * (g * R * R + 2f * h * v2);
            // A negative discriminant means the target is out of reach. Very short ranges are
            // refused so the division by gR stays away from zero.
            if (inside < 0f || R < 0.01f) return float.NaN;
            return Mathf.Atan((v2 - Mathf.Sqrt(inside)) / (g * R));
        }

        // Corrects the pitch of arcing shots toward targets above or below, using the projectile's real speed and
        // gravity and removing the compensation already applied; the correction is clamped to 30 degrees.
        public static void AimPostfix(Compensation __instance, Vector3 targetRigPosition, ref Vector3 __result)
        { try
        {
            // Any exception is swallowed, so the game's own result stands.
            Brain brain = Instance;
            if (brain == null || !brain.Running || !C.BetterArcAim.Value || __instance == null) return;
            Vector3 muzzle = __instance.transform.position;
            float horiz = new Vector2(targetRigPosition.x - muzzle.x, targetRigPosition.z - muzzle.z).magnitude;
            float rise = targetRigPosition.y - muzzle.y;
            // Targets within 1 metre of muzzle height, or under 3 metres away, keep the game's
            // aim.
            if (Mathf.Abs(rise) < 1f || horiz < 3f) return;
            Agent owner = null;
            // The owner is the nearest ranged agent within 3 metres of the muzzle. The correction
            // applies only when TeamSmart accepts its team.
            float bestD = 3f;
            foreach (Agent o in brain.m_agents)
            {
                if (!o.ranged || o.data == null) continue;
                float d2 = (o.pos - muzzle).sqrMagnitude;
                if (d2 < bestD * bestD) { bestD = Mathf.Sqrt(d2); owner = o; }
            }
            if (owner == null || !TeamSmart(owner.team)) return;

            // The projectile's MoveTransform supplies its gravity and speed, and shots without
            // gravity get no arc correction.
            MoveTransform mt = __instance.GetComponentInParent<MoveTransform>();
            if (mt == null) mt = __instance.transform.root.GetComponentInChildren<MoveTransform>();
            if (mt == null || mt.gravity < 0.01f) return;
            // Launch speed is the larger of the two impulses, plus the distance-scaled forward
            // compensation when that is set.
            float impulse = Mathf.Max(mt.selfImpulse.magnitude, mt.worldImpulse.magnitude);
            if (__instance.forwardCompensation > 0f)
                impulse += Mathf.Pow(Mathf.Clamp(Mathf.Sqrt(horiz * horiz + rise * rise), 0f, __instance.clampDistance), __instance.rangePow) * __instance.forwardCompensation;
            if (impulse < 1f) return;

            float gravity = mt.gravity;
            // The correction is the gap between the ideal angle for the real height difference and
            // the flat-ground angle, minus the tilt the upward compensation already adds.
            float ideal = LaunchAngle(horiz, rise, impulse, gravity);
            float baked = LaunchAngle(horiz, 0f, impulse, gravity);
            if (float.IsNaN(ideal) || float.IsNaN(baked)) return;
            // naive is the upward offset rebuilt from the Compensation fields: distance clamped to
            // clampDistance, raised to rangePow, then scaled by upwardsRangeCompensation and
            // 0.001.
            float naive = Mathf.Pow(Mathf.Min(Vector3.Distance(muzzle, targetRigPosition), __instance.clampDistance), __instance.rangePow) * __instance.upwardsRangeCompensation * 0.001f;
            float wish = Mathf.Atan2(rise, horiz);
            // applied is the pitch after adding naive to the vertical part of the straight-line
            // direction, and offset is what naive alone gives on flat ground. Their difference is
            // the height-dependent tilt to remove.
            float applied = Mathf.Atan2(Mathf.Sin(wish) + naive, Mathf.Cos(wish));
            float offset = Mathf.Atan(naive);
            float delta = ideal - baked - (applied - offset);
            delta = Mathf.Clamp(delta, -0.5235988f, 0.5235988f);

            // The correction changes only pitch, keeping the horizontal heading and the original
            // vector length.
            Vector3 dir = __result.normalized;
            Vector3 horizDir = new Vector3(dir.x, 0f, dir.z);
            // A nearly vertical result has no heading to keep and is left alone.
            if (horizDir.sqrMagnitude < 0.0001f) return;
            horizDir.Normalize();
            float pitch = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) + delta;
            // The final pitch is clamped short of straight up or down.
            pitch = Mathf.Clamp(pitch, -1.3962634f, 1.3962634f);
            __result = (horizDir * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch)) * __result.magnitude;
        } catch { } }

        /// <summary>
        /// Counts as battle when the manager is missing, when it reports BattleState, or when the
        /// lookup throws.
        /// </summary>
        private static bool IsBattle()
        {
            try
            {
                Landfall.TABS.GameState.GameStateManager gsm = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
                return gsm == null || gsm.GameState == Landfall.TABS.GameState.GameState.BattleState;
            }
            catch { return true; }
        }

        private void DetectRole(Agent a, float now)
        {
            // Role detection runs at most twice per agent, at least 3 seconds apart, so a first
            // result gets one retry.
            if (a.roleChecks >= 2 || now < a.nextRoleCheck) return;
            a.roleChecks++;
            a.nextRoleCheck = now + 3f;
            // The order matters: non-targeting units become Support first, then ranged, then
            // riders, and only the remaining melee units are split into Shield or Melee.
            if (!a.enemyTargeting) { a.role = Role.Support; return; }
            if (a.ranged) { a.role = Role.Ranged; return; }
            if (a.isRider) { a.role = Role.Cavalry; return; }
            a.role = LooksShielded(a.unit) ? Role.Shield : Role.Melee;
        }

        private static bool LooksShielded(Unit u)
        {
            try
            {
                // Any one sign is enough: max health of at least C.ShieldHealth, a ShieldWobble
                // anywhere in the hierarchy, or a child whose name contains shield in any case.
                if (u.data != null && u.data.maxHealth >= C.ShieldHealth.Value) return true;
                if (u.GetComponentInChildren<ShieldWobble>(true) != null) return true;
                foreach (Transform t in u.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name.IndexOf("shield", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        // `ownBudget` skips the shared per-frame path budget; such callers cap their own rate.
        private bool ComputePath(Vector3 from, Vector3 to, List<Vector3> pts, bool ownBudget = false)
        {
            // A request is refused when no pathfinder is active. Callers without ownBudget also
            // need a unit of m_pathBudget, which is spent even if the search then fails.
            if ((!ownBudget && m_pathBudget <= 0) || AstarPath.active == null) return false;
            if (!ownBudget) m_pathBudget--;
            try
            {
                // The Seeker lookup happens once. If none exists, later calls skip post-processing
                // rather than search again.
                if (!m_seekerSearched)
                {
                    m_seekerSearched = true;
                    m_seeker = FindObjectOfType<Seeker>();
                }
                ABPath path = ABPath.Construct(from, to);
                // NNConstraint.None puts no limit on where the endpoints snap, beyond the graph
                // mask set below.
                NNConstraint nn = NNConstraint.None;
                nn.graphMask = 1 << 0; // first graph only
                path.nnConstraint = nn;
                AstarPath.StartPath(path, true); // front of the queue: the result is awaited right away
                // Blocks the caller until the search finishes, so each call pays for a full search
                // at once.
                path.BlockUntilCalculated();
                // A result with fewer than two points is not a usable route.
                if (path.error || path.vectorPath == null || path.vectorPath.Count < 2) return false;
                if (m_seeker != null)
                    m_seeker.RunModifiers(Seeker.ModifierPass.PostProcess, path);
                // pts is overwritten only on success; on failure the caller's list keeps its old
                // contents.
                pts.Clear();
                pts.AddRange(path.vectorPath);
                return pts.Count >= 2;
            }
            catch (System.Exception ex)
            {
                // Only the first failure is logged.
                if (!m_pathErrorLogged) { m_pathErrorLogged = true; TacticalPlugin.Log.LogWarning("Path request failed: " + ex.Message); }
                return false;
            }
        }

        /// <summary>
        /// Moves idx past every waypoint within reach horizontally, never beyond the last point,
        /// and returns the flat unit direction to the current one. At 1.0 metres from route[1] with
        /// reach 1.2, idx becomes 2 and the direction points at route[2].
        /// </summary>
        private static bool FollowRoute(List<Vector3> route, ref int idx, Vector3 pos, out Vector3 dir, float reach = 1.2f)
        {
            dir = Vector3.zero;
            if (route.Count < 2) return false;
            if (idx < 1) idx = 1;
            while (idx < route.Count - 1 && Flat(pos, route[idx]) < reach) idx++;
            Vector3 d = route[idx] - pos;
            d.y = 0f;
            // Within 0.2 metres of the waypoint, no direction is given and false is returned. With
            // the default reach, this only happens at the last point, which marks the route as
            // done.
            if (d.sqrMagnitude < 0.04f) return false;
            dir = d.normalized;
            return true;
        }

        /// <summary>
        /// Falls back to one metre below p when Ground finds nothing.
        /// </summary>
        private Vector3 GroundOf(Vector3 p)
        {
            Vector3 g;
            return Ground(p, out g) ? g : p - Vector3.up;
        }
    }
}
