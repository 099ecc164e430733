/*
 * Per-agent combat behaviours for the Brain component: flanking a target others already fight,
 * hiding behind cover while a ranged weapon reloads, side-stepping to regain a line of fire,
 * pairing soldiers for corner ambushes with a scout who reports enemies by voice, sending patrol
 * mates to downed comrades, and noticing bodies whose deaths nobody saw. The behaviour methods
 * write their decision into the Agent (steer direction and weight, navigation goal, mode label,
 * stop and hold-fire flags), and the bool ones return true when they set a movement order. Cover,
 * line-of-fire and lookout searches sample candidate points, put them on the ground with a
 * downward raycast and test them with linecasts against m_mask. OnGUI draws flash text, the menu
 * and per-agent labels. A reflection bridge patches another add-on's callout method so that its
 * lines are muted or swapped for this add-on's own.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using AI;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using Pathfinding;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Moves the agent around its target toward a flank. The flank is measured from the average
        /// direction of everyone engaging the target, and the agent steers toward that direction
        /// rotated by C.FlankAngle. It stops at a distance just outside melee hold range and
        /// records which side it took.
        /// </summary>
        private void Flank(Agent a, float now, Tactic tac)
        {
            Agent e = a.target;
            if (e == null || e.team == a.team || e.engageCount == 0) return;

            Vector3 toMe = a.pos - e.pos; toMe.y = 0f;
            float d = toMe.magnitude;
            // hold is the spacing at which the agent would stand and fight. Flanking is skipped
            // when the agent is already within 0.3 of it, or when it is farther away than
            // C.FlankRange.
            float hold = a.attackRange + e.thickness + 0.4f;
            if (d < hold + 0.3f || d > C.FlankRange.Value || d < 0.01f) return;
            // цель никто, кроме меня, не держит — обходить незачем
            if (e.engageCount - (d < 3.5f ? 1 : 0) <= 0) return;

            Vector3 front = e.engageSum / e.engageCount;
            // A short average means the attackers come from opposite sides and cancel out, leaving
            // no clear front to flank from.
            if (front.magnitude < 0.25f) return;
            front.y = 0f; front.Normalize();

            Vector3 meDir = toMe / d;
            // The sign of the cross product's y tells which side of the front the agent stands on.
            // With front (0,0,1) and meDir (1,0,0), cs is 1, so s is 1. Near the front line (|cs|
            // ≤ 0.15) the side falls back to a.side, which FindLosPoint also updates.
            float cs = Vector3.Cross(front, meDir).y;
            int s = Mathf.Abs(cs) > 0.15f ? (cs > 0f ? 1 : -1) : a.side;
            // A recent flank preference overrides the geometric choice. Without one, a lopsided
            // flank count (a difference of 2 or more) sends the agent to the less crowded side.
            if (now < a.flankPreferUntil && a.flankPrefer != 0) s = a.flankPrefer;
            else if (e.flankR - e.flankL >= 2) s = -1;
            else if (e.flankL - e.flankR >= 2) s = 1;

            float ang = C.FlankAngle.Value + (tac == Tactic.Assault ? 25f : 0f);
            // A positive AngleAxis turn about up is clockwise seen from above, so s = 1 rotates
            // front toward the same side that cs > 0 detected.
            Vector3 desired = Quaternion.AngleAxis(s * ang, Vector3.up) * front;
            if (Vector3.Angle(meDir, desired) < 25f) return;

            // Each call turns at most 60° from the agent's current bearing. The agent therefore
            // circles the target in steps instead of cutting straight through it.
            Vector3 go = Vector3.RotateTowards(meDir, desired, 60f * Mathf.Deg2Rad, 0f);
            // dOut stays between hold and hold + 1.5 and never exceeds d - 0.5. Example: hold 2, d
            // 5 gives min(4.5, 3.5) = 3.5, then max(2, 3.5) = 3.5.
            float dOut = Mathf.Max(hold, Mathf.Min(d - 0.5f, hold + 1.5f));
            Vector3 point = e.pos + go * dOut;
            Vector3 move = point - a.pos;
            move.y = 0f;
            if (move.sqrMagnitude < 0.2f) return;

            SetSteer(a, move.normalized, C.FlankWeight.Value, s > 0 ? "flank-R" : "flank-L");
            a.flankTarget = e;
            a.flankSide = s;
            if (C.Comms.Value) MaybeCallFlank(a, e, s, now);
        }

        /// <summary>
        /// Takes cover while a ranged weapon has enough reload time left and ranged threats are
        /// present. A close melee threat or a quick reload cancels cover. The search runs at most
        /// once per second, and a found spot is kept for 3 s.
        /// </summary>
        private bool RangedHide(Agent a, float now)
        {
            if (a.rangedThreat == 0 || a.meleeThreatClose) { a.hasCover = false; return false; }
            Weapon rw = RangedWeapon(a.data);
            if (rw == null) return false;
            // Remaining reload time is the unfinished part of the cooldown divided by the attack
            // speed multiplier, floored at 0.1 to avoid dividing by zero. Example: cooldown 3,
            // counter 1, multiplier 1 gives 2 s, and hiding happens only if C.HideMinReload.Value
            // is above that.
            if ((rw.internalCooldown - rw.internalCounter) / Mathf.Max(0.1f, rw.attackSpeedM) < C.HideMinReload.Value)
            { a.hasCover = false; return false; }
            // The threat point is a.threatSum averaged over a.rangedThreat. rangedThreat is
            // non-zero here because of the check above.
            Vector3 threat = a.threatSum / a.rangedThreat;

            // A failed search leaves hasCover false, but nextCoverSearch still throttles retries
            // to one per second.
            if (!a.hasCover || now >= a.coverUntil)
            {
                if (now >= a.nextCoverSearch)
                {
                    a.nextCoverSearch = now + 1.0f;
                    a.hasCover = FindCover(a.pos, threat, out a.coverPoint);
                    a.coverUntil = now + 3.0f;
                }
            }
            if (!a.hasCover) return false;

            a.ignoreInRange = true;
            Vector3 spot = a.coverPoint - a.pos; spot.y = 0f;
            // The agent walks by navigation until it is within 0.7 of the spot. After that it
            // stands still and faces the threat, falling back to its current facing when the
            // threat is at its feet.
            if (spot.magnitude > 0.7f)
            {
                SetNav(a, a.coverPoint, "to-cover", 1f);
            }
            else
            {
                Vector3 face = threat - a.pos; face.y = 0f;
                SetSteer(a, face.sqrMagnitude > 0.001f ? face.normalized : a.fwd, 1f, "hide");
                a.absSpeed = 0f;
            }
            return true;
        }

        /// <summary>
        /// When the target is within 1.15× attack range but out of sight, the agent waits
        /// C.LosSeekDelay seconds, then walks sideways to a point that sees the target. A point is
        /// reused for 2 s before a new search.
        /// </summary>
        private bool RangedLos(Agent a, float dt, float now)
        {
            Agent e = a.target;
            if (e == null || e.team == a.team) { a.noLos = 0f; return false; }
            // Being out of range or seeing the target resets both the timer and the cached point,
            // so the next blind spell starts the delay from zero.
            if (a.data.distanceToTarget > a.attackRange * 1.15f || a.data.CanSeeTarget)
            {
                a.noLos = 0f; a.losUntil = 0f; return false;
            }
            a.noLos += dt;
            if (a.noLos < C.LosSeekDelay.Value) return false;
            if (now >= a.losUntil)
            {
                // Setting noLos to -1 on failure makes the next attempt wait one extra second
                // beyond the normal delay.
                if (!FindLosPoint(a, e, out a.losPoint)) { a.noLos = -1f; return false; }
                a.losUntil = now + 2.0f;
            }
            Vector3 d = a.losPoint - a.pos; d.y = 0f;
            // Clearing losUntil on arrival forces a fresh search if the target is still hidden.
            if (d.magnitude < 0.5f) { a.losUntil = 0f; return false; }
            SetNav(a, a.losPoint, "check-corner", 1f);
            a.ignoreInRange = true;
            return true;
        }

        /// <summary>
        /// Looks for a point on rings of 1.5, 0.55·radius and radius around pos, sampling 12
        /// directions 30° apart. The point must be reachable, and it must be hidden from the threat
        /// at both seat height (0.9) and 0.5 above that. The first ring with any valid point ends
        /// the search, so nearer cover always wins. Within a ring, points that lie toward the
        /// threat cost 2 extra. The result keeps pos's height over the found ground.
        /// </summary>
        private bool FindCover(Vector3 pos, Vector3 threat, out Vector3 best)
        {
            best = pos;
            float bestD = float.MaxValue;
            Vector3 toThreat = threat - pos; toThreat.y = 0f;
            toThreat = toThreat.sqrMagnitude > 0.001f ? toThreat.normalized : Vector3.forward;
            float radius = C.CoverSearchRadius.Value;
            // Example: radius 10 gives rings 1.5, 5.5 and 10.
            foreach (float dist in new float[] { 1.5f, radius * 0.55f, radius })
            {
                for (int i = 0; i < 12; i++)
                {
                    float ang = i * 30f * Mathf.Deg2Rad;
                    Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    if (!Ground(pos + dir * dist, out Vector3 g)) continue;
                    Vector3 seat = g + Vector3.up * 0.9f;
                    // The agent must be able to reach the seat directly, so a blocked line from
                    // pos disqualifies it.
                    if (Physics.Linecast(pos, seat, m_mask)) continue;
                    if (!Physics.Linecast(threat, seat, m_mask)) continue;
                    if (!Physics.Linecast(threat, seat + Vector3.up * 0.5f, m_mask)) continue;
                    float score = dist + (Vector3.Dot(dir, toThreat) > 0.4f ? 2f : 0f);
                    if (score < bestD)
                    { bestD = score; best = g + Vector3.up * (pos.y - g.y); }
                }
                if (bestD < float.MaxValue) return true;
            }
            return false;
        }

        /// <summary>
        /// Tries sideways offsets of 1.5, 3 and 4.5 from the agent, each nudged 0.5 toward the
        /// target, on the preferred side first and then the other. A point qualifies when the agent
        /// can reach it and a line from 0.3 above it to the target is clear. Success stores the
        /// winning side in a.side.
        /// </summary>
        private bool FindLosPoint(Agent a, Agent t, out Vector3 point)
        {
            point = a.pos;
            Vector3 d = t.pos - a.pos; d.y = 0f;
            if (d.sqrMagnitude < 0.001f) return false;
            d.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, d);
            foreach (float off in new float[] { 1.5f, 3.0f, 4.5f })
            {
                for (int s = 0; s < 2; s++)
                {
                    int sign = s == 0 ? a.side : -a.side;
                    Vector3 c = a.pos + side * (off * sign) + d * 0.5f;
                    if (!Ground(c, out Vector3 g)) continue;
                    Vector3 p = g + Vector3.up * 1.0f;
                    if (Physics.Linecast(a.pos, p, m_mask)) continue;
                    if (Physics.Linecast(p + Vector3.up * 0.3f, t.pos, m_mask)) continue;
                    point = p; a.side = sign; return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Casts down from 3 above p for 8 units, so ground is found between 3 above and 5 below p.
        /// On a miss, g is p unchanged.
        /// </summary>
        private bool Ground(Vector3 p, out Vector3 g)
        {
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit h, 8f, m_mask))
            { g = h.point; return true; }
            g = p; return false;
        }

        private bool Blocked(Vector3 from, Vector3 dir, float dist)
        {
            // An empty mask makes every ray count as unblocked.
            if (m_mask == 0) return false;
            return Physics.Raycast(from, dir, dist, m_mask);
        }

        private bool HasLos(Vector3 from, Vector3 to)
        {
            if (m_mask == 0) return true;
            // Both ends are raised 0.4 so that a low lip of ground between two units does not hide
            // them from each other.
            return !Physics.Linecast(from + Vector3.up * 0.4f, to + Vector3.up * 0.4f, m_mask);
        }

        private static Weapon RangedWeapon(DataHandler d)
        {
            WeaponHandler wh = d.weaponHandler;
            if (wh == null) return null;
            // The right hand is checked first, so a unit with two ranged weapons uses the right
            // one.
            if (wh.rightWeapon != null && wh.rightWeapon.isRange) return wh.rightWeapon;
            if (wh.leftWeapon != null && wh.leftWeapon.isRange) return wh.leftWeapon;
            return null;
        }

        private static void SetSteer(Agent a, Vector3 dir, float weight, string mode)
        {
            dir.y = 0f;
            // A near-zero direction is ignored and leaves any earlier steer untouched.
            if (dir.sqrMagnitude < 0.0001f) return;
            a.steer = true;
            a.steerDir = dir.normalized;
            a.steerWeight = Mathf.Clamp01(weight);
            a.mode = mode;
        }

        private static Vector3 Flatten(Vector3 v, Vector3 fallback)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : fallback;
        }

        /// <summary>
        /// Horizontal distance, ignoring y.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private void Flash(string msg)
        {
            m_flash = msg;
            // Uses real time, so the 2.5 s display ignores any game time scaling.
            m_flashUntil = Time.realtimeSinceStartup + 2.5f;
            TacticalPlugin.Log.LogInfo(msg);
        }

        private void OnGUI()
        {
            // Styles are built on first draw because GUI.skin can only be read during OnGUI.
            if (m_style == null)
            {
                m_style = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                m_bigStyle = new GUIStyle(m_style) { fontSize = 22 };
                m_bubbleStyle = new GUIStyle(GUI.skin.box) { fontSize = 13, fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter, wordWrap = false };
                m_bubbleStyle.normal.textColor = Color.white;
            }
            if (m_flash != null && Time.realtimeSinceStartup < m_flashUntil)
                GUI.Label(new Rect(0f, 40f, Screen.width, 40f), m_flash, m_bigStyle);
            // While the menu is open, the cursor is released and only the menu is drawn. A drawing
            // exception is logged instead of breaking the GUI loop.
            if (m_menuOpen)
            {
                FreeCursor();
                try { DrawMenu(); }
                catch (Exception ex) { TacticalPlugin.Log.LogWarning("Menu draw failed: " + ex.Message); }
                return;
            }
            if (!Running) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            DrawSpectateBar();
            // A true result from SpecApply is always paired with SpecRestore in finally, even when
            // world drawing throws.
            bool spec = SpecApply(cam);
            try { OnGuiWorld(cam); }
            finally { if (spec) SpecRestore(); }
        }

        private void OnGuiWorld(Camera cam)
        {
            DrawPlayerHints();
            DrawPopups(cam);
            DrawCommandFeedback(cam);
            if (C.Bubbles.Value) { DrawTactics(); DrawBubbles(cam); }
            if (!C.DebugLabels.Value) return;
            foreach (Agent a in m_agents)
            {
                if (a.hasSlot && C.Formation.Value)
                {
                    // The slot marker is drawn only when sp.z > 0, meaning the slot is in front of
                    // the camera. GUI y runs top-down, so the screen y is flipped with
                    // Screen.height.
                    Vector3 sp = cam.WorldToScreenPoint(a.slot);
                    if (sp.z > 0f)
                    {
                        GUI.color = a.team == 0 ? new Color(1f, 0.4f, 0.3f, 0.8f) : new Color(0.4f, 0.6f, 1f, 0.8f);
                        GUI.Label(new Rect(sp.x - 10f, Screen.height - sp.y - 10f, 20f, 20f),
                            a.role == Role.Shield ? "#" : a.role == Role.Ranged ? "o" : "+", m_style);
                    }
                }
                // Agents with no mode label or no unit get no text.
                if (a.mode == "" || a.unit == null) continue;
                Vector3 p = cam.WorldToScreenPoint(a.pos + Vector3.up * 1.0f);
                if (p.z < 0f) continue;
                GUI.color = a.team == 0 ? new Color(1f, 0.55f, 0.5f) : new Color(0.55f, 0.75f, 1f);
                GUI.Label(new Rect(p.x - 60f, Screen.height - p.y - 10f, 120f, 20f), a.isMedic ? "+" + a.mode + Loc.T(" [медик]") : a.mode, m_style);
            }
            // The tint is reset so that later GUI drawing is not coloured by the last agent's
            // team.
            GUI.color = Color.white;
        }

        /// <summary>
        /// True only when both agents share the same non-null patrol and both patrol and buddy-aid
        /// options are on.
        /// </summary>
        private bool Buddy(Agent r, Agent w) =>
            r != null && w != null && r.patrol != null && r.patrol == w.patrol
            && C.Patrols.Value && C.BuddyAid.Value;

        /// <summary>
        /// Sends the nearest free patrol mate to the downed agent w. It measures from w's body rig
        /// when that exists. Candidates that are busy rescuing, cooling down, possessed, or within
        /// 4 of an enemy are skipped. The pair is linked both ways and the rescue progress is
        /// reset.
        /// </summary>
        private void BuddySeek(Agent w, float now)
        {
            PatrolGroup pg = w.patrol;
            if (pg == null || !C.Patrols.Value || !C.BuddyAid.Value || !C.Medic.Value) return;
            Vector3 wp = w.data.mainRig != null ? w.data.mainRig.position : w.pos;
            Agent best = null;
            // The search radius is never below 40. Example: a C.RescueRadius of 25 gives 40, and
            // 60 stays 60.
            float bestD = Mathf.Max(C.RescueRadius.Value, 40f);
            foreach (Agent o in pg.m)
            {
                if (o == w || !o.active || o.downed || o.rescueTarget != null) continue;
                if (now < o.rescueCooldown) continue;
                if (o.api != null && o.api.IsPossessed) continue;
                if (o.meleeAttackersClose > 0 && o.nearestEnemyDist < 3f) continue;
                if (o.nearestEnemyDist < 4f) continue;
                float dd = Flat(o.pos, wp);
                if (dd >= bestD) continue;
                bestD = dd; best = o;
            }
            if (best == null) return;
            best.rescueTarget = w;
            best.reviveProgress = 0f;
            best.dragging = false;
            w.rescuer = best;
            // The go-callout is throttled to one every 3 s per speaker.
            if (C.Comms.Value && now >= best.nextShout)
            {
                Say(best, Pick(s_buddyGo));
                best.nextShout = now + 3f;
            }
        }

        /// <summary>
        /// Polls every 5 s of real time, up to 24 tries, for the other add-on's assembly. It
        /// indexes every static string[] field whose name starts with "Say" by line text. It then
        /// patches that add-on's Say(unit, int, string) with CineSayPrefix. Done is set before
        /// patching, so a failed patch is not retried.
        /// </summary>
        private void CineBridgeTick()
        {
            if (s_cineDone || Time.realtimeSinceStartup < s_cineNextTry) return;
            s_cineNextTry = Time.realtimeSinceStartup + 5f;
            if (++s_cineTries > 24) { s_cineDone = true; return; }
            Type commander = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetName().Name != "TABSCinematicOverhaul") continue;
                commander = asm.GetType("CinematicOverhaul.SquadCommander");
                if (commander == null) break;
                // Lines map to the name of the field that holds them. When a line appears in two
                // fields, the first field seen keeps it.
                foreach (var t in asm.GetTypes())
                {
                    foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (f.FieldType != typeof(string[])) continue;
                        if (!f.Name.StartsWith("Say")) continue;
                        try
                        {
                            object v = f.GetValue(null);
                            if (v is string[] lines)
                                foreach (string ln in lines)
                                    if (ln != null && !s_cineKind.ContainsKey(ln))
                                        s_cineKind[ln] = f.Name;
                        }
                        catch { }
                    }
                }
                break;
            }
            // If the assembly is present but the commander type is not, this also returns and
            // retries on the next poll.
            if (commander == null) return;     // ещё не загружен — попробуем позже
            s_cineDone = true;
            try
            {
                Type overhaulUnit = AccessTools.TypeByName("CinematicOverhaul.OverhaulUnit");
                var m = AccessTools.Method(commander, "Say", new[] { overhaulUnit, typeof(int), typeof(string) });
                s_cineUnitField = AccessTools.Field(overhaulUnit, "unit");
                if (m == null) { TacticalPlugin.Log.LogWarning("Cinematic Overhaul found, but its Say() was not: callouts not intercepted."); return; }
                new Harmony("tabs.tactical.squads.cine").Patch(m,
                    prefix: new HarmonyMethod(typeof(Brain), nameof(CineSayPrefix)));
                TacticalPlugin.Log.LogInfo($"Cinematic Overhaul callouts intercepted ({s_cineKind.Count} lines known).");
            }
            catch (Exception e) { TacticalPlugin.Log.LogWarning("Cinematic Overhaul patch failed: " + e.Message); }
        }

        /// <summary>
        /// A Harmony prefix, where returning false skips the original Say. Speakers whose agent is
        /// Silent are always muted. With C.CineBlock off, every other line passes through. With it
        /// on, the original line is always dropped, and when C.CineReplace is on and the line's
        /// kind has a pool in s_cineMap, a line from that pool is spoken through this add-on's Say
        /// instead.
        /// </summary>
        private static bool CineSayPrefix(object who, int team, string text)
        {
            // Exceptions are swallowed so that a lookup failure never propagates into the patched
            // caller.
            try
            {
                Brain brain = Instance;
                Unit u = (brain != null && who != null && s_cineUnitField != null)
                    ? s_cineUnitField.GetValue(who) as Unit : null;
                if (u != null && u.data != null && brain.m_byData.TryGetValue(u.data, out Agent a) && brain.Silent(a))
                    return false;
            }
            catch { }
            if (!TacticalPlugin.C.CineBlock.Value) return true;
            try
            {
                Brain brain = Instance;
                if (!TacticalPlugin.C.CineReplace.Value || brain == null || who == null
                    || s_cineUnitField == null || text == null)
                    return false;
                if (!s_cineKind.TryGetValue(text, out string kind)) return false;
                if (!s_cineMap.TryGetValue(kind, out string[] pool)) return false;
                Unit su = s_cineUnitField.GetValue(who) as Unit;
                if (su == null || su.data == null || !brain.m_byData.TryGetValue(su.data, out Agent spk)) return false;
                if (Time.time < spk.nextShout - 4f) return false;
                brain.Say(spk, Pick(pool));
            }
            catch { }
            return false;   // запасная реплика встала на её место — родную убираем
        }

        /// <summary>
        /// Keeps an existing ambush partner while it is alive and standing. Otherwise it picks the
        /// nearest teammate within 10 that has no order, rescue, evacuation, scout task, partner or
        /// ambush of its own. A ranged partner is told to hold with a 50% chance, and every other
        /// partner becomes the scout.
        /// </summary>
        private void AmbushPartner(Agent a, float now)
        {
            if (a.ambushPartner != null && a.ambushPartner.active && !a.ambushPartner.downed) return;
            a.ambushPartner = null;
            Agent best = null; float bd = 10f;
            foreach (Agent o in m_team[a.team])
            {
                if (o == a || !o.active || o.downed || o.isMedic) continue;
                if (o.api != null && o.api.IsPossessed) continue;
                if (o.pOrder != PlayerOrder.None || o.rescueTarget != null || o.evac
                    || o.scoutFor != null || o.ambushPartner != null || o.cornerAmbushSince >= 0f) continue;
                float dd = Flat(o.pos, a.pos);
                if (dd >= bd) continue;
                bd = dd; best = o;
            }
            if (best == null) return;
            a.ambushPartner = best;
            bool shoot = best.ranged && UnityEngine.Random.value < 0.5f;
            if (shoot)
            {
                // The hold lasts as long as this agent's corner ambush, and holdBy lets
                // EndCornerAmbush release exactly this hold.
                best.holdOrderUntil = now + a.cornerAmbushLen;
                best.holdBy = a;
                best.cornerPlanSpot = new Vector3(9999f, 0f, 9999f);
            }
            else
            {
                best.scoutFor = a;
                best.hasScoutSpot = false;
                // The scout's first report comes 4 s after assignment.
                best.nextScoutReport = now + 4f;
            }
            if (C.Comms.Value)
            {
                Say(a, Pick(shoot ? s_askHold : s_askScout));
                a.nextShout = now + 4f;
                // The partner answers 1.6 s after the request, and both speakers are throttled for
                // 4 s.
                SayLater(best, Pick(shoot ? s_ackHold : s_ackScout), 1.6f);
                best.nextShout = now + 4f;
            }
        }

        /// <summary>
        /// Clears only the partner's links that point back to a, so a partner already re-assigned
        /// to someone else keeps its new task.
        /// </summary>
        private void EndCornerAmbush(Agent a)
        {
            a.cornerAmbushSince = -1f;
            a.cornerPlan = false;
            Agent o = a.ambushPartner;
            if (o != null)
            {
                if (o.scoutFor == a) { o.scoutFor = null; o.hasScoutSpot = false; }
                if (o.holdBy == a) { o.holdOrderUntil = 0f; o.holdBy = null; }
            }
            a.ambushPartner = null;
        }

        /// <summary>
        /// Runs the scout half of a corner ambush. The task is released when the ambusher is gone,
        /// no longer ambushing, or paired with someone else. Near enemies (under 12) or melee
        /// attackers make it return false without releasing the task. Otherwise the scout walks to
        /// a lookout, then stands facing the ambusher's threat without firing and reports every
        /// 6–10 s.
        /// </summary>
        private bool ScoutDecide(Agent a, float now)
        {
            Agent amb = a.scoutFor;
            if (amb == null) return false;
            if (!C.OffAngles.Value || !amb.active || amb.downed
                || amb.cornerAmbushSince < 0f || amb.ambushPartner != a)
            { a.scoutFor = null; a.hasScoutSpot = false; return false; }
            if (a.api != null && a.api.IsPossessed) return false;
            if (a.nearestEnemyDist < 12f || a.meleeAttackersClose > 0) return false;
            Vector3 threat = ThreatPoint(amb) - amb.pos;
            threat.y = 0f;
            threat = threat.sqrMagnitude > 0.001f ? threat.normalized : amb.fwd;
            // The lookout is recomputed once the ambusher has moved more than 3.5 away from it.
            if (a.hasScoutSpot && Flat(a.scoutSpot, amb.pos) > 3.5f) a.hasScoutSpot = false;
            if (!a.hasScoutSpot) { a.scoutSpot = FindLookout(a, amb, threat); a.hasScoutSpot = true; }
            if (Flat(a.pos, a.scoutSpot) > 0.8f)
            {
                GoTo(a, a.scoutSpot, "to-lookout");
                return true;
            }
            a.forceStop = true;
            SetSteer(a, threat, 1f, "lookout");
            a.absSpeed = 0f;
            a.ignoreInRange = true;
            a.holdFire = true;
            a.postureForce = 1;
            if (now >= a.nextScoutReport)
            {
                a.nextScoutReport = now + UnityEngine.Random.Range(6f, 10f);
                ScoutReport(a, amb, threat, now);
            }
            return true;
        }

        /// <summary>
        /// Scores candidates on rings s_scoutRings around the ambusher in 9 directions, -160° to
        /// +160° from front in 40° steps. A candidate must snap within 0.6 of its raw position, lie
        /// within 2 in height and 1 to 3 in flat distance, and not be claimed. If none qualifies,
        /// the spot 1.5 behind the ambusher is used.
        /// </summary>
        private Vector3 FindLookout(Agent a, Agent amb, Vector3 front)
        {
            Vector3 best = Snap(amb.pos - front * 1.5f);
            float bestScore = float.MinValue;
            for (int i = -4; i <= 4; i++)
            {
                Vector3 dir = Quaternion.AngleAxis(i * 40f, Vector3.up) * front;
                foreach (float r in s_scoutRings)
                {
                    Vector3 raw = amb.pos + dir * r;
                    Vector3 c = Snap(raw);
                    if (Flat(c, raw) > 0.6f) continue;
                    if (Mathf.Abs(c.y - amb.pos.y) > 2f) continue;
                    float dd = Flat(c, amb.pos);
                    if (dd < 1f || dd > 3f) continue;
                    if (Claimed(c, a)) continue;
                    Vector3 eye = c + Vector3.up * 1.4f;
                    int open = 0;
                    for (int j = -2; j <= 2; j++)
                    {
                        Vector3 d = Quaternion.AngleAxis(j * 15f, Vector3.up) * front;
                        if (m_mask == 0 || !Physics.Raycast(eye, d, 30f, m_mask)) open++;
                    }
                    // Each of 5 open rays (±30° around front, 30 long, from eye height 1.4) adds
                    // 2, each metre of height adds 0.6, and each metre the scout must walk costs
                    // 0.1. Example: 4 open, 0.5 m higher, 10 m away gives 8 + 0.3 - 1 = 7.3.
                    float score = open * 2f + (c.y - amb.pos.y) * 0.6f - Flat(a.pos, c) * 0.1f;
                    if (score > bestScore) { bestScore = score; best = c; }
                }
            }
            return best;
        }

        /// <summary>
        /// Marks every enemy within 70 that the scout sees as spotted, even when comms are off. The
        /// voice report gives direction and rounded distance relative to the ambusher, whether they
        /// are approaching, and how many carry ranged weapons.
        /// </summary>
        private void ScoutReport(Agent a, Agent amb, Vector3 front, float now)
        {
            int n = 0, coming = 0, ranged = 0;
            Vector3 sum = Vector3.zero;
            foreach (Agent o in m_team[1 - a.team])
            {
                if (!o.active || o.downed) continue;
                if (Flat(o.pos, a.pos) > 70f) continue;
                if (!SeesBody(a, o)) continue;
                Spot(a, o, now);
                n++;
                sum += o.pos;
                if (o.ranged) ranged++;
                Rigidbody mr = o.data != null ? o.data.mainRig : null;
                if (mr != null)
                {
                    Vector3 mv = mr.velocity; mv.y = 0f;
                    Vector3 toAmb = amb.pos - o.pos; toAmb.y = 0f;
                    // An enemy counts as approaching when its horizontal speed toward the ambusher
                    // exceeds 0.8.
                    if (toAmb.sqrMagnitude > 0.001f && Vector3.Dot(mv, toAmb.normalized) > 0.8f) coming++;
                }
            }
            if (!C.Comms.Value) return;
            string msg;
            if (n == 0)
            {
                msg = Pick(s_scoutClear);
            }
            else
            {
                Vector3 rel = sum / n - amb.pos; rel.y = 0f;
                // sideV is the right of front, so a negative dot puts the group on the left. The
                // straight-ahead label wins when the sideways part is under half the forward part.
                Vector3 sideV = Vector3.Cross(Vector3.up, front);
                float side = Vector3.Dot(rel, sideV);
                float fwd = Vector3.Dot(rel, front);
                string where = Mathf.Abs(side) < Mathf.Abs(fwd) * 0.5f ? Loc.T("прямо перед тобой") : (side < 0f ? Loc.T("слева") : Loc.T("справа"));
                // Distance is rounded to the nearest 5. Example: 12.6 / 5 = 2.52, which rounds to
                // 3, giving 15.
                int dist = Mathf.RoundToInt(rel.magnitude / 5f) * 5;
                string how = n == 1 ? Pick(s_scoutSpot1) : Pick(s_scoutSpotN);
                // The format arguments are {0} direction, {1} distance and {2} count.
                msg = string.Format(how, where, dist, n);
                msg = char.ToUpper(msg[0]) + msg.Substring(1);
                msg += coming > 0 ? (coming == n ? Pick(s_scoutAllComing) : Pick(s_scoutSomeComing)) : Pick(s_scoutStill);
                msg += ranged > 0 ? (ranged == 1 ? Pick(s_scoutOneGun) : string.Format(Pick(s_scoutGuns), ranged)) : "";
            }
            Say(a, msg);
            a.nextShout = now + 4f;
            // The ambusher acknowledges 40% of reports, 2.2 s later.
            if (UnityEngine.Random.value < 0.4f)
            {
                SayLater(amb, Pick(s_scoutAck), 2.2f);
                amb.nextShout = now + 4f;
            }
        }

        private static bool Tense(Agent a, float now) => now < a.tenseUntil;

        /// <summary>
        /// Prefers the physics body's position, since it can lie apart from a.pos. On any exception
        /// or a missing rig, a.pos is used.
        /// </summary>
        private static Vector3 BodyPos(Agent d)
        {
            try
            {
                if (d.data != null && d.data.mainRig != null) return d.data.mainRig.position;
            }
            catch { }
            return d.pos;
        }

        /// <summary>
        /// Queues each dead agent of team 0 or 1 once, when its team is smart and no teammate
        /// witnessed the death. Every 0.4 s it checks whether a teammate now sees the body and, if
        /// so, passes it to FoundBody. Entries are dropped after 240 s or once the body's rig is
        /// gone.
        /// </summary>
        private void CorpseTick(float now)
        {
            if (!C.FoundBodyAlarm.Value) { m_lostBodies.Clear(); return; }
            foreach (Agent d in m_deadAgents)
            {
                if (d.corpseNoted || d.team < 0 || d.team > 1) continue;
                // The flag is set before the smart-team and witness checks, so a dead agent is
                // never examined twice.
                d.corpseNoted = true;
                if (!TeamSmart(d.team)) continue;
                Vector3 bp = BodyPos(d);
                if (DeathWitnessed(d, bp)) continue;
                m_lostBodies.Add(new LostBody { who = d, pos = bp, team = d.team, at = now });
            }
            if (m_lostBodies.Count == 0 || now < m_nextBodyCheck) return;
            m_nextBodyCheck = now + 0.4f;
            // Iterating backwards keeps indices valid while entries are removed.
            for (int i = m_lostBodies.Count - 1; i >= 0; i--)
            {
                LostBody lb = m_lostBodies[i];
                if (now - lb.at > 240f || lb.who == null || lb.who.data == null || lb.who.data.mainRig == null)
                { m_lostBodies.RemoveAt(i); continue; }
                // The position is refreshed because physics can move the body.
                lb.pos = BodyPos(lb.who);
                Agent found = null;
                foreach (Agent o in m_team[lb.team])
                {
                    if (o.downed || o.data == null) continue;
                    if (o.api != null && o.api.IsPossessed) continue;
                    float dd = Flat(o.pos, lb.pos);
                    if (dd > 8f || Mathf.Abs(o.pos.y - lb.pos.y) > 4f) continue;
                    Vector3 to = lb.pos - o.pos; to.y = 0f;
                    // The finder must be within 8 flat and 4 vertical, and face within 70° of the
                    // body unless closer than 1. The first teammate in list order that also has a
                    // clear line from its eyes wins.
                    if (dd > 1f && Vector3.Angle(Flatten(o.fwd, Vector3.forward), to) > 70f) continue;
                    if (m_mask != 0 && Physics.Linecast(EyePos(o), lb.pos + Vector3.up * 0.3f, m_mask)) continue;
                    found = o;
                    break;
                }
                if (found != null)
                {
                    m_lostBodies.RemoveAt(i);
                    FoundBody(found, lb, now);
                }
            }
        }

        /// <summary>
        /// A death counts as witnessed when any standing teammate is within 5, or within 12 with a
        /// clear line from its eyes to 0.5 above the body. An empty mask counts every line as
        /// clear.
        /// </summary>
        private bool DeathWitnessed(Agent d, Vector3 bp)
        {
            foreach (Agent o in m_team[d.team])
            {
                if (o.downed || o.data == null || o == d) continue;
                float dd = Flat(o.pos, bp);
                if (dd < 5f) return true;
                if (dd < 12f && (m_mask == 0 || !Physics.Linecast(EyePos(o), bp + Vector3.up * 0.5f, m_mask)))
                    return true;
            }
            return false;
        }
    }
}
