/*
 * Handles a squad's downed, disarmed and mentored fighters. EvacPoint and SafeSpot pick a drag
 * target or a retreat point by sampling directions and distances around the body, passing each
 * through Snap and ranking it with an optional cover linecast. MedicFixed applies forces to every
 * downed fighter each step and calls DragForces and HandTo while a rescuer's order is fresh;
 * Revive and Heal bring a fighter back up and queue popups, which DrawPopups draws and expires.
 * SeekWeapon, FindWeapon and Equip share the Patches.Dropped set, with InitWeapon's spawn record
 * as the baseline. GiveMentor clones the moves found by TeacherMoves and scales them with
 * TuneMentor by MentorLevel.
 */
using DM;
using HarmonyLib;
using Landfall.TABS;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // Medic drag-phase orders: a wide arc at increasing distance, best spot wins.
        Vector3 EvacPoint(Vector3 body, Vector3 threat, int team)
        {
            // The flee direction is horizontal, running from the threat through the body. When the
            // two coincide it falls back to the reverse of the team front, and to world forward if
            // that is also zero.
            Vector3 away = body - threat; away.y = 0f;
            if (away.sqrMagnitude < 0.001f) away = -m_teams[team].front;
            away.y = 0f;
            away = away.sqrMagnitude > 0.001f ? away.normalized : Vector3.forward;
            // If every sample is rejected, the body's own position is returned.
            Vector3 best = body;
            float bestScore = float.MinValue;
            // Samples five headings from -60° to +60° around the flee direction at each radius in
            // s_evacR.
            foreach (float dist in s_evacR)
                for (int k = -2; k <= 2; k++)
                {
                    Vector3 dir = Quaternion.AngleAxis(k * 30f, Vector3.up) * away;
                    Vector3 want = body + dir * dist;
                    Vector3 pt = Snap(want);
                    // A wanted point whose snapped position lies more than 2 away by Flat is
                    // skipped.
                    if (Flat(pt, want) > 2f) continue;
                    // distance to the nearest enemy
                    float nearE = float.MaxValue;
                    foreach (Agent o in m_team[1 - team])
                        nearE = Mathf.Min(nearE, Flat(o.pos, pt));
                    // Points within 15 of any enemy are rejected outright.
                    if (nearE < 15f) continue;
                    // Cover means the line from the threat at 1.2 up to 0.6 above the spot hits
                    // something in m_mask. With a zero mask there is never cover.
                    bool cover = m_mask != 0 && Physics.Linecast(threat + Vector3.up * 1.2f, pt + Vector3.up * 0.6f, m_mask);
                    // trust enemy ranges up to 50m; anything beyond ties
                    float score = Mathf.Min(nearE, 50f) * 0.3f + (cover ? 6f : 0f) - Mathf.Abs(k) * 1.5f - Mathf.Abs(dist - 20f) * 0.2f;
                    // Higher wins. A covered spot with the nearest enemy 30 away, 30° off and at
                    // 20 scores 9+6-1.5-0 = 13.5. An open spot straight ahead at 20 with enemies
                    // 50 away scores 15, so distance can outweigh cover.
                    if (score > bestScore) { bestScore = score; best = pt; }
                }
            return best;
        }

        // Self-aid or a medic bringing them back up.
        void Revive(Agent w, bool selfAid = false)
        {
            // Clears every downed, evacuation, crawl and rescue link, so MedicFixed and the drag
            // code stop acting on this fighter. healCount rises even when data is missing and no
            // HP is added.
            w.healCount++;
            w.downed = false;
            w.evacuated = false;
            w.crawling = false;
            w.rescuer = null;
            w.dragBy = null;
            if (w.data == null) return;
            // Zeroing fallTime undoes the 0.3 floor that MedicFixed holds on downed fighters.
            w.data.fallTime = 0f;
            // The share is a fraction of max health, taken from C.SelfAidAmount or C.HealAmount.
            Heal(w, selfAid ? C.SelfAidAmount.Value : C.HealAmount.Value);
        }

        // Add HP so the health bar fills, and float a green popup over the fighter.
        void Heal(Agent w, float share)
        {
            if (w.data == null || share <= 0f) return;
            float before = w.data.health;
            // Negative health counts as zero before the share of max is added, then the total is
            // capped at max. With max 100, health -20 and share 0.3, health becomes 30, and the
            // gain is 50 because it is measured from -20.
            w.data.health = Mathf.Min(w.data.maxHealth, Mathf.Max(0f, w.data.health) + w.data.maxHealth * share);
            float gain = w.data.health - before;
            // hp01 falls back to 1 when max health is zero or less, which avoids a division by
            // zero.
            w.hp01 = w.data.maxHealth > 0f ? Mathf.Clamp01(w.data.health / w.data.maxHealth) : 1f;
            // Gains of 0.5 HP or less make no popup. A popup lives 2.5 s of real time, unaffected
            // by time scale.
            if (gain > 0.5f)
                m_popups.Add(new Popup { agent = w, text = "+" + Mathf.RoundToInt(gain) + " HP (" + Mathf.RoundToInt(w.hp01 * 100f) + "%)", until = Time.realtimeSinceStartup + 2.5f });
        }

        // Heal popups: a bold green "+HP" floating over the rescued fighter, fading out.
        void DrawPopups(Camera cam)
        {
            if (m_popups.Count == 0) return;
            // The style is built once, the first time a popup is waiting.
            if (m_popupStyle == null)
            {
                m_popupStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                m_popupStyle.normal.textColor = new Color(0.35f, 1f, 0.35f);
            }
            float now = Time.realtimeSinceStartup;
            // Walks backwards so that RemoveAt does not skip the next entry. Expired popups, and
            // those whose fighter or its data is gone, are dropped.
            for (int i = m_popups.Count - 1; i >= 0; i--)
            {
                Popup p = m_popups[i];
                if (now > p.until || p.agent == null || p.agent.data == null) { m_popups.RemoveAt(i); continue; }
                // The rise grows from 0 at creation to 1.5 at expiry. One second in it is
                // (2.5-1.5)*0.6 = 0.6, so the label sits 3.0 above the fighter.
                float rise = (2.5f - (p.until - now)) * 0.6f;
                Vector3 sp = cam.WorldToScreenPoint(p.agent.pos + Vector3.up * (2.4f + rise));
                // A point behind the camera is skipped for this frame, but the popup is kept.
                if (sp.z < 0f) continue;
                // Screen y is flipped into GUI space, and the 180 by 28 box is centred on the
                // point.
                GUI.Label(new Rect(sp.x - 90f, Screen.height - sp.y - 14f, 180f, 28f), p.text, m_popupStyle);
            }
        }

        /// <summary>
        /// Picks a retreat point for a fighter under threat, where the lowest score wins. far
        /// selects the s_safeFar radii and a default of 10 instead of s_safeNear and 6.
        /// </summary>
        Vector3 SafeSpot(Vector3 body, Vector3 threat, int team, bool far = false)
        {
            const int dirs = 12;
            Vector3 away = body - threat; away.y = 0f;
            // A threat standing on the body leaves no direction, so world forward is used.
            away = away.sqrMagnitude > 0.001f ? away.normalized : Vector3.forward;
            // default to the safe direction itself if nothing better is found
            Vector3 best = Snap(body + away * (far ? 10f : 6f));
            // Any candidate that passes the filters beats MaxValue, so the default survives only
            // when every sample is skipped.
            float bestScore = float.MaxValue;
            for (int i = 0; i < dirs; i++)
            {
                // Twelve headings, 30° apart, all the way round.
                float ang = i * Mathf.PI * 2f / dirs;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // A dot below -0.2 means more than about 101° from the flee direction.
                if (Vector3.Dot(dir, away) < -0.2f) continue; // never go straight under fire
                foreach (float dist in far ? s_safeFar : s_safeNear)
                {
                    Vector3 want = body + dir * dist;
                    Vector3 pt = Snap(want);
                    if (Flat(pt, want) > 1.5f) continue; // not on the mesh anywhere near
                    bool cover = m_mask != 0 && Physics.Linecast(threat + Vector3.up * 1.2f, pt + Vector3.up * 0.6f, m_mask);
                    // Lower is better. A covered spot 6 out along the flee line scores 6-3 = 3,
                    // while the same spot in the open scores 15, so cover is worth 12 of distance.
                    float score = dist - Vector3.Dot(dir, away) * 3f + (cover ? 0f : 12f);
                    if (score < bestScore) { bestScore = score; best = pt; }
                }
            }
            return best;
        }

        // Downed soldiers stay down and twitch; crawlers pull themselves along; a rescuer
        // with a fresh order drags them.
        void MedicFixed()
        {
            // Entries that are no longer downed or have no data are passed over here, not removed.
            if (m_downed.Count == 0) return;
            float now = Time.time;
            foreach (Agent w in m_downed)
            {
                if (!w.downed || w.data == null) continue;
                if (w.data.fallTime < 0.3f) w.data.fallTime = 0.3f;
                // The phase comes from the low 8 bits of the instance id, giving 0 to 25.5, so
                // downed fighters twitch out of step.
                float phase = (w.data.GetInstanceID() & 255) * 0.1f;
                // Only the positive half of the sine is kept, so the head is lifted in pulses and
                // drops between them.
                float twitch = Mathf.Max(0f, Mathf.Sin(now * 2.2f + phase));
                // Part rigidbodies are looked up once and cached on the agent. A missing part
                // leaves the cache null, and the force for that part is skipped.
                if (w.headRig == null && w.data.head != null) w.headRig = w.data.head.GetComponent<Rigidbody>();
                if (w.headRig != null) w.headRig.AddForce(Vector3.up * (14f * twitch), ForceMode.Acceleration);
                if (w.handRig == null && w.data.rightHand != null) w.handRig = w.data.rightHand.GetComponent<Rigidbody>();
                // Dragged means the rescuer is auto-dragging or hand-dragging this fighter, and
                // crawling pauses while that holds.
                bool dragged = w.dragBy != null && (w.dragBy.dragging || w.dragBy.playerDrag == w);
                if (w.crawling && w.data.mainRig != null && !dragged)
                {
                    // slow crawl: drive the body forward and pump the arms
                    float spd = C.CrawlSpeed.Value;
                    Vector3 v = w.data.mainRig.velocity; v.y = 0f;
                    // A proportional drive toward crawlDir at C.CrawlSpeed acts on horizontal
                    // velocity and is capped at 14. With a unit crawlDir, speed 1 and the body at
                    // rest, it pushes 4, falling to zero once the body matches that speed.
                    Vector3 drive = Vector3.ClampMagnitude((w.crawlDir * spd - v) * 4f, 14f);
                    w.data.mainRig.AddForce(drive, ForceMode.Acceleration);
                    if (w.torsoRig == null && w.data.torso != null) w.torsoRig = w.data.torso.GetComponent<Rigidbody>();
                    if (w.torsoRig != null) w.torsoRig.AddForce(drive, ForceMode.Acceleration);
                    if (w.leftHandRig == null && w.data.leftHand != null) w.leftHandRig = w.data.leftHand.GetComponent<Rigidbody>();
                    // The arms alternate. The right hand pulls on the positive half of the stroke
                    // and the left on the negative half, each reaching forward and down.
                    float stroke = Mathf.Sin(now * 4f + phase);
                    Vector3 reach = w.crawlDir * 30f + Vector3.down * 6f;
                    if (w.handRig != null && stroke > 0f) w.handRig.AddForce(reach * stroke, ForceMode.Acceleration);
                    if (w.leftHandRig != null && stroke < 0f) w.leftHandRig.AddForce(reach * -stroke, ForceMode.Acceleration);
                }
                else
                {
                    // idle: a faint weak reach, nothing more
                    if (w.handRig != null)
                    {
                        // A slower, offset sine keeps the idle reach out of step with the head
                        // twitch.
                        float lift = Mathf.Max(0f, Mathf.Sin(now * 1.3f + phase * 2f));
                        w.handRig.AddForce(Vector3.up * (22f * lift), ForceMode.Acceleration);
                    }
                }
                // the rescuer's drag forces move the victim
                Agent rescuer = w.dragBy;
                // Without a rescuer that has a main rig, the victim gets only the crawl or idle
                // forces above.
                if (rescuer == null || rescuer.data == null || rescuer.data.mainRig == null) continue;
                // A manual drag follows m_dragged, and once that points elsewhere both links are
                // cleared. No drag force is applied from here in either case.
                if (rescuer.playerDrag == w)
                {
                    // manual drag: released once the player no longer drags this one
                    if (m_dragged != w)
                    {
                        rescuer.playerDrag = null;
                        w.dragBy = null;
                    }
                    continue;
                }
                // auto-carry only while the order is fresh
                if (!rescuer.dragging || rescuer.rescueTarget != w || now - rescuer.orderTime > 0.5f) continue;
                // buddies pull hardest, medics and evacuators harder than the rest
                float power = Buddy(rescuer, w) ? 1.6f : (rescuer.isMedic || rescuer.evac ? 1.3f : 1f);
                // The power of 1.6, 1.3 or 1 scales every gain and cap in DragForces. The order
                // check needs orderTime refreshed within 0.5 s, so a rescuer whose orders stop
                // lets go within half a second.
                DragForces(w, rescuer, power);
            }
        }

        // The victim's torso tracks a low point just in front of the rescuer, the other
        // body parts follow its velocity, and the rescuer's hands reach for the shoulders.
        void DragForces(Agent w, Agent r, float power)
        {
            // The victim's torso is preferred as the body to pull, with its main rig as the
            // fallback.
            if (w.data == null || r.data == null || r.data.mainRig == null) return;
            if (w.torsoRig == null && w.data.torso != null) w.torsoRig = w.data.torso.GetComponent<Rigidbody>();
            Rigidbody body = w.torsoRig != null ? w.torsoRig : w.data.mainRig;
            if (body == null) return;
            // All rigidbodies under the unit are collected once. If that throws or there is no
            // unit, the list holds only the pulled body.
            if (w.bodyRigs == null)
            {
                try { w.bodyRigs = w.unit != null ? w.unit.GetComponentsInChildren<Rigidbody>() : null; }
                catch { }
                if (w.bodyRigs == null) w.bodyRigs = new[] { body };
            }
            Rigidbody rr = r.data.mainRig;
            Vector3 rp = rr.position;
            Vector3 rv = rr.velocity; rv.y = 0f;

            Vector3 awayD = body.position - rp; awayD.y = 0f;
            // If victim and rescuer overlap, the anchor goes behind the rescuer, along -fwd.
            awayD = awayD.sqrMagnitude > 0.001f ? awayD.normalized : -r.fwd;
            Vector3 anchor = rp + awayD * 0.7f; anchor.y = rp.y - 0.1f; // low, just behind

            Vector3 toAnchor = anchor - body.position;
            // A spring toward the anchor plus damping toward the rescuer's horizontal velocity,
            // capped at 220 per unit of power. A victim lying still 1 away from the anchor, with a
            // still rescuer, gets 90 at power 1.
            Vector3 force = toAnchor * (90f * power) + (rv - body.velocity) * (10f * power);
            force = Vector3.ClampMagnitude(force, 220f * power);
            body.AddForce(force, ForceMode.Acceleration);

            // every body joint follows too, or the rest of the corpse trails and snaps
            Vector3 counter = -Physics.gravity * 0.35f; // hold the limbs up, not dragging
            // Limbs whose horizontal gap to the anchor exceeds 0.6 get an extra push toward it. At
            // 1.6 away that is min(1.0, 2) * 25 = 25 at power 1, and it is never more than 50 per
            // unit of power.
            Vector3 lag = toAnchor; lag.y = 0f; float lagDist = lag.magnitude;
            Vector3 lagPush = lagDist > 0.6f ? lag / lagDist * Mathf.Min(lagDist - 0.6f, 2f) * (25f * power) : Vector3.zero;
            foreach (Rigidbody jr in w.bodyRigs)
            {
                if (jr == null || jr == body) continue;
                Vector3 jv = rv - jr.velocity; jv.y = 0f;
                // Each limb matches the rescuer's horizontal velocity. That force plus the push is
                // capped at 80 per unit of power, and the 35% lift is added outside the cap. The
                // pulled body is skipped because it already got its own force.
                jr.AddForce(Vector3.ClampMagnitude(jv * (6f * power) + lagPush, 80f * power) + counter, ForceMode.Acceleration);
            }
            if (w.headRig == null && w.data.head != null) w.headRig = w.data.head.GetComponent<Rigidbody>();
            if (w.headRig != null)
            {
                // The head aims slightly above the anchor and 0.1 back toward the rescuer, pulled
                // at 40 per metre up to 90 per unit of power.
                Vector3 hTarget = anchor + Vector3.up * 0.15f - awayD * 0.1f;
                Vector3 hv = hTarget - w.headRig.position;
                w.headRig.AddForce(Vector3.ClampMagnitude(hv * (40f * power), 90f * power), ForceMode.Acceleration);
            }

            // the rescuer's arms track two points astride the line so the hands land on
            // the victim's shoulders, not the back
            if (r.handRig == null && r.data.rightHand != null) r.handRig = r.data.rightHand.GetComponent<Rigidbody>();
            if (r.leftHandRig == null && r.data.leftHand != null) r.leftHandRig = r.data.leftHand.GetComponent<Rigidbody>();
            // across is horizontal and perpendicular to the drag line, 0.18 long, giving one
            // shoulder target on each side, 0.1 above the body.
            Vector3 across = Vector3.Cross(Vector3.up, awayD) * 0.18f;
            HandTo(r.handRig, body.position + across + Vector3.up * 0.1f, body, power);
            HandTo(r.leftHandRig, body.position - across + Vector3.up * 0.1f, body, power);

            // rescuer leans toward the casualty and down
            if (r.torsoRig == null && r.data.torso != null) r.torsoRig = r.data.torso.GetComponent<Rigidbody>();
            // The lean is capped at power 1.3, so a buddy leans no further than a medic.
            if (r.torsoRig != null) r.torsoRig.AddForce((awayD * 14f + Vector3.down * 8f) * Mathf.Min(power, 1.3f), ForceMode.Acceleration);
        }

        // A hand reaching for its target: pull hard when far; in contact, damp the hand
        // against the body and pass the pull on to it.
        static void HandTo(Rigidbody hand, Vector3 target, Rigidbody body, float power)
        {
            // The pull is 140 per metre of gap and saturates at 90 from about 0.64 on. A hand
            // already on its target gets nothing.
            if (hand == null) return;
            Vector3 d = target - hand.position;
            float dist = d.magnitude;
            if (dist < 0.001f) return;
            hand.AddForce(d / dist * Mathf.Min(dist * 140f, 90f), ForceMode.Acceleration);
            // Within 0.35, the hand's velocity relative to the body is damped, and that relative
            // velocity, scaled by power, is added to the body, so the hand's motion carries the
            // body along.
            if (dist < 0.35f && body != null)
            {
                Vector3 rel = hand.velocity - body.velocity;
                hand.AddForce(-rel * 4f, ForceMode.Acceleration);
                body.AddForce(rel * (1.5f * power), ForceMode.Acceleration);
            }
        }

        // === Lost weapons ===

        // Remember whatever the fighter spawned holding in the right hand.
        void InitWeapon(Agent a)
        {
            // Any exception leaves hasOrigWeapon false, and Disarmed then never reports this
            // fighter.
            try
            {
                WeaponHandler wh = a.unit.WeaponHandler != null ? a.unit.WeaponHandler : a.data.weaponHandler;
                if (wh == null || wh.rightWeapon == null) return;
                Holdable h = wh.rightWeapon.GetComponent<Holdable>();
                if (h == null) return;
                a.origHoldable = h;
                a.hasOrigWeapon = true;
                a.origIsRanged = wh.rightWeapon is RangeWeapon;
                // Equip restores these spawn distances when a later weapon matches the original
                // kind, and FixLayers applies the recorded layer to picked-up parts.
                a.origAttack = a.unit.m_AttackDistance;
                a.origPref = a.unit.m_PreferedDistance;
                a.origLayer = h.gameObject.layer;
            }
            catch { }
        }

        // Disarmed: the right holding slot is empty while the gun they used to hold has
        // dropped or gone on to someone else.
        bool Disarmed(Agent a)
        {
            // A fighter is never disarmed without a recorded spawn weapon, and never while the
            // right slot holds anything.
            if (!a.hasOrigWeapon || a.unit == null) return false;
            HoldingHandler hh = a.unit.holdingHandler;
            if (hh == null || hh.rightObject != null) return false;
            Holdable h = a.origHoldable;
            // The recorded weapon counts as lost when it is destroyed, loose, or held by another
            // fighter's data.
            return h == null || !h.held || h.holderData != a.data;
        }

        // March to a fallen weapon and pick it up; returns true while that is what the fighter
        // is doing. Off limits inside a few metres of combat.
        bool SeekWeapon(Agent a, float now)
        {
            // Leaving the disarmed state, or C.PickupWeapons being false, drops the target. Being
            // within 2.5 of an enemy only pauses the walk and keeps the target.
            if (!C.PickupWeapons.Value || !Disarmed(a)) { a.wantWeapon = null; return false; }
            if (a.nearestEnemyDist < 2.5f) return false;
            Holdable h = a.wantWeapon;
            // A target that was destroyed, picked up or taken out of Patches.Dropped is replaced,
            // with the search throttled to once per second.
            if (h == null || h.held || !Patches.Dropped.Contains(h))
            {
                a.wantWeapon = null;
                if (now < a.nextWeaponSearch) return false;
                a.nextWeaponSearch = now + 1f;
                h = FindWeapon(a);
                if (h == null) return false;
                a.wantWeapon = h;
            }
            Vector3 at = h.rig != null ? h.rig.position : h.transform.position;
            // Out of reach means more than 1.3 apart by Flat or more than 2.2 apart in height. The
            // fighter walks to the snapped weapon position, and Equip runs once both limits are
            // met.
            if (Flat(a.pos, at) > 1.3f || Mathf.Abs(a.pos.y - at.y) > 2.2f)
            {
                GoTo(a, Snap(at), "get-weapon");
                return true;
            }
            Equip(a, h);
            return true;
        }

        // Nearest loose weapon in reach and on solid ground, nobody else already walking to it.
        Holdable FindWeapon(Agent a)
        {
            Holdable best = null;
            float bestScore = float.MaxValue;
            float reach = C.PickupRadius.Value;
            // Spent entries are gathered in s_dropTmp and removed after the loop, so the
            // collection is not changed while it is being enumerated.
            s_dropTmp.Clear();
            foreach (Holdable h in Patches.Dropped)
            {
                if (h == null || h.held) { s_dropTmp.Add(h); continue; } // someone picked it up without us
                Weapon w = h.GetComponent<Weapon>();
                // Holdables without a Weapon stay in the set but are never chosen.
                if (w == null) continue;
                Vector3 at = h.rig != null ? h.rig.position : h.transform.position;
                float d = Flat(a.pos, at);
                if (d > reach) continue;
                bool taken = false;
                foreach (Agent o in m_team[a.team])
                    if (o != a && o.wantWeapon == h) { taken = true; break; }
                // A weapon that another teammate is already walking to is left to them.
                if (taken) continue;
                if (Flat(Snap(at), at) > 1.5f) continue; // under a roof or off the mesh
                // the same kind as the lost weapon first, the very weapon they lost better still
                float score = d;
                if ((w is RangeWeapon) == a.origIsRanged) score -= 4f;
                if (h == a.origHoldable) score -= 6f;
                // Lower wins. Matching the lost weapon's kind is worth 4 and being the lost weapon
                // itself another 6, so one's own weapon 9 away scores -1 and beats a weapon of the
                // other kind 3 away.
                if (score < bestScore) { bestScore = score; best = h; }
            }
            foreach (Holdable s in s_dropTmp) Patches.Dropped.Remove(s);
            return best;
        }

        // Pick it up: hand it to the right slot and point the fighter's combat distances
        // at the weapon's reach. swap drops what's already carried first;
        // a fighter already holding this exact weapon is left alone.
        void Equip(Agent a, Holdable h, bool swap = false)
        {
            try
            {
                HoldingHandler hh = a.unit.holdingHandler;
                WeaponHandler wh = a.unit.WeaponHandler != null ? a.unit.WeaponHandler : a.data.weaponHandler;
                Weapon w = h.GetComponent<Weapon>();
                // Without a holding handler, a weapon handler and a Weapon, nothing happens and
                // the weapon stays in Patches.Dropped.
                if (hh == null || wh == null || w == null) return;
                if (hh.rightObject != null)
                {
                    // An occupied right slot stops the pickup, unless swap is set and the held
                    // object is a different one. In that case everything held is let go first.
                    if (!swap || hh.rightObject == h) return;
                    hh.LetGoOfAll();
                }
                // The weapon is reparented to the unit's root and keeps its world pose. Its parts
                // on layer 9 take the layer recorded from the spawn weapon.
                h.transform.SetParent(a.unit.transform.root, true);
                if (a.hasOrigWeapon) FixLayers(h.transform, a.origLayer);
                // Every weapon part, inactive ones included, is credited to this fighter. s_cwData
                // and s_holdHandler also write the collision weapons' data and the holdable's
                // handler when they are set.
                foreach (Weapon cw in h.GetComponentsInChildren<Weapon>(true)) cw.connectedData = a.data;
                if (s_cwData != null)
                    foreach (CollisionWeapon cw2 in h.GetComponentsInChildren<CollisionWeapon>(true)) s_cwData(cw2) = a.data;
                if (s_holdHandler != null) s_holdHandler(h) = hh;
                // The left hand joins only if the weapon has a HandLeft part and that hand is
                // empty.
                bool left = h.GetComponentInChildren<HandLeft>(true) != null && hh.leftObject == null;
                hh.GrabObject(h, left, true, null);
                wh.SetWeapon(w, HoldingHandler.HandType.rightHand);
                // a left-hand part of the same weapon is not a second weapon
                if (wh.leftWeapon != null && wh.leftWeapon.GetComponent<HandLeft>() != null) wh.leftWeapon = null;
                bool nowRanged = w is RangeWeapon;
                // Matching the original kind restores the spawn distances; otherwise they follow
                // the weapon. A maxRange of 2 gives attack 2 and preferred 1.7, while a maxRange
                // of 0.6 gives a preferred distance of 0.5 from the floor.
                if (nowRanged == a.origIsRanged && a.origAttack > 0f)
                {
                    a.unit.m_AttackDistance = a.origAttack;
                    a.unit.m_PreferedDistance = a.origPref;
                }
                else
                {
                    a.unit.m_AttackDistance = w.maxRange;
                    a.unit.m_PreferedDistance = Mathf.Max(0.5f, w.maxRange - 0.3f);
                }
                a.api.UpdateECSValues();
                Patches.Dropped.Remove(h);
                // The pickup becomes the new reference weapon and kind, so later Disarmed checks
                // and kind matches track it rather than the spawn weapon.
                a.origHoldable = h;
                a.origIsRanged = nowRanged;
                a.wantWeapon = null;
                // When C.Comms is set, the fighter calls out one of two lines through Loc.T,
                // chosen by whether the weapon is ranged.
                if (C.Comms.Value) Say(a, nowRanged ? Loc.T("Ствол есть!") : Loc.T("Подобрал оружие!"));
            }
            catch (Exception e)
            {
                // A failed pickup removes the weapon from Patches.Dropped, so nobody keeps walking
                // to it.
                Patches.Dropped.Remove(h);
                a.wantWeapon = null;
                TacticalPlugin.Log.LogWarning("Weapon pickup failed: " + e.Message);
            }
        }

        /// <summary>
        /// Recurses over the whole hierarchy below t, inactive children included.
        /// </summary>
        static void FixLayers(Transform t, int layer)
        {
            if (t.gameObject.layer == 9) t.gameObject.layer = layer; // only parts on layer 9 take the fighter's layer
            for (int i = 0; i < t.childCount; i++) FixLayers(t.GetChild(i), layer);
        }

        // === Mentor (secret teacher) ===

        // The teacher's move objects, looked up by blueprint name at most every 30 s.
        static GameObject[] TeacherMoves()
        {
            // Once found, the moves stay cached. Until then a lookup runs at most every 30 s of
            // unscaled time, and null is returned in between.
            if (s_teacherMoves != null) return s_teacherMoves;
            if (Time.unscaledTime < s_teacherNextLook) return null;
            s_teacherNextLook = Time.unscaledTime + 30f;
            try
            {
                // Searches the content database first for a blueprint named TeacherName that has
                // child objects to spawn.
                var db = ContentDatabase.Instance();
                var blueprints = db == null ? null : db.GetAllUnitBlueprints();
                if (blueprints != null)
                    foreach (UnitBlueprint bp in blueprints)
                    {
                        if (bp == null || bp.Entity == null || bp.Entity.Name != TeacherName) continue;
                        GameObject[] m = bp.objectsToSpawnAsChildren;
                        if (m != null && m.Length > 0) { s_teacherMoves = m; break; }
                    }
            }
            catch (Exception e) { TacticalPlugin.Log.LogWarning("[Tactical] Teacher database lookup failed: " + e.Message); }
            // When the database gave nothing, falls back to every UnitBlueprint loaded in memory,
            // including ones not in a scene.
            if (s_teacherMoves == null) try
            {
                foreach (UnitBlueprint bp in Resources.FindObjectsOfTypeAll<UnitBlueprint>())
                {
                    if (bp == null || bp.Entity == null || bp.Entity.Name != TeacherName) continue;
                    GameObject[] m = bp.objectsToSpawnAsChildren;
                    if (m != null && m.Length > 0) { s_teacherMoves = m; break; }
                }
            }
            catch (Exception e) { TacticalPlugin.Log.LogWarning("[Tactical] Teacher lookup failed: " + e.Message); }
            // Only the first attempt is reported: either a warning, or each move's name followed
            // by its non-Transform component types.
            if (!s_teacherLogged)
            {
                s_teacherLogged = true; // one report per session, never a console flood
                if (s_teacherMoves == null) TacticalPlugin.Log.LogWarning("[Tactical] Teacher (UNIT_SECRET_TEACHER) not found yet - mentor skills wait");
                else
                {
                    var sb = new StringBuilder("[Tactical] Teacher moves:");
                    foreach (GameObject m in s_teacherMoves)
                    {
                        if (m == null) continue;
                        sb.Append(' ').Append(m.name).Append('(');
                        foreach (Component c in m.GetComponentsInChildren<Component>(true))
                            if (c != null && !(c is Transform)) sb.Append(c.GetType().Name).Append(',');
                        sb.Append(')');
                    }
                    TacticalPlugin.Log.LogInfo(sb.ToString());
                }
            }
            return s_teacherMoves;
        }

        // Mentor strength from the unit's cost: none below a floor, otherwise clamped
        // between the configured bounds and scaled by the mentor power.
        static float MentorLevel(float cost)
        {
            // Below C.MentorNoneBelow there is no mentoring. Otherwise the cost is scaled so that
            // MentorMidCost maps to 0.5; with a mid cost of 1000, cost 1500 gives 0.75. That is
            // clamped to MentorMin..MentorMax, with the upper bound never below the lower, then
            // multiplied by MentorPower. The divisor never drops below 1.
            if (cost < C.MentorNoneBelow.Value) return 0f;
            return Mathf.Clamp(0.5f * cost / Mathf.Max(1f, C.MentorMidCost.Value), C.MentorMin.Value, Mathf.Max(C.MentorMin.Value, C.MentorMax.Value)) * C.MentorPower.Value;
        }

        // Clone the teacher's move children onto the recruit, then tune them to his level.
        void GiveMentor(Agent a, Unit u)
        {
            // Riders, ranged fighters and a disabled C.Mentor all skip. C.MentorOnlySmart further
            // limits mentoring to teams that TeamSmart accepts.
            if (!C.Mentor.Value || a.ranged || u == null || u.IsRider) return;
            if (C.MentorOnlySmart.Value && !TeamSmart(a.team)) return;
            string id = null;
            // A blueprint lookup that throws leaves id null.
            try { id = u.unitBlueprint != null && u.unitBlueprint.Entity != null ? u.unitBlueprint.Entity.Name : null; } catch { }
            if (id == TeacherName) return; // the teacher does not teach himself
            // Ids starting with UNIT_ follow C.MentorVanilla. Any other id, and a null one, follow
            // C.MentorModded.
            if (id != null && id.StartsWith("UNIT_") ? !C.MentorVanilla.Value : !C.MentorModded.Value)
                return; // mentor filter: vanilla units named UNIT_* / the rest are mods
            if (u.GetComponentInChildren<Parry>(true) != null || u.GetComponentInChildren<DodgeMove>(true) != null) return; // already has moves
            float lvl = MentorLevel(a.cost);
            if (lvl <= 0.01f) return; // a rookie has nothing to learn
            GameObject[] src = TeacherMoves();
            if (src == null) return;
            // Each move object is cloned as a child at the unit's pose and renamed with a _TS
            // suffix. A failed clone is logged and skipped.
            foreach (GameObject moveObj in src)
            {
                if (moveObj == null) continue;
                GameObject copy;
                try { copy = UnityEngine.Object.Instantiate(moveObj, u.transform.position, u.transform.rotation, u.transform); }
                catch (Exception e) { TacticalPlugin.Log.LogWarning("[Tactical] mentor move failed: " + e.Message); continue; }
                copy.name = moveObj.name + "_TS";
                TuneMentor(copy, lvl);
            }
            // mentor records the level even when some clones failed.
            a.mentor = lvl;
        }

        static void TuneMentor(GameObject root, float lvl)
        {
            // k never drops below 0.05, which keeps the division below finite.
            float k = Mathf.Max(0.05f, lvl);

            // A) trigger conditions of every ConditionalEvent
            foreach (ConditionalEvent cev in root.GetComponentsInChildren<ConditionalEvent>(true))
            {
                if (cev.events == null) continue;
                foreach (ConditionalEventInstance e in cev.events)
                {
                    if (e == null || e.conditions == null) continue;
                    foreach (EventCondition c in e.conditions)
                    {
                        if (c == null) continue;
                        // Value thresholds shrink as skill rises: at k 0.5 a threshold of 10
                        // becomes 20, and at k 2 it becomes 5. Other condition types are left as
                        // they are.
                        switch (c.conditionType)
                        {
                            case EventCondition.ConditionType.value: // divided by the pupil's level
                                c.value = c.value / k;
                                break;
                            case EventCondition.ConditionType.fallingTime: // scaled by the level, capped at 1
                                c.value = Mathf.Clamp01(c.value * k);
                                break;
                            case EventCondition.ConditionType.healing: // scaled by the level
                                c.value = c.value * k;
                                break;
                        }
                    }
                }
            }

            // B) Move-level bonuses: a weak pupil parries and dodges plainly and blocks narrowly.
            float modBonus = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(k)) * (k > 1f ? Mathf.Sqrt(k) : 1f);
            // modBonus runs from 0.4 toward 1 as k rises to 1, and grows with the square root of k
            // above that. k 0.5 gives 0.7 and k 4 gives 2.
            foreach (DodgeMove dm in root.GetComponentsInChildren<DodgeMove>(true)) dm.forceMultiplier *= modBonus;
            // Parry power and block power scale with k directly.
            foreach (Parry p in root.GetComponentsInChildren<Parry>(true)) p.parryPower *= k;
            foreach (BlockMove bm in root.GetComponentsInChildren<BlockMove>(true))
            {
                bm.blockPower = bm.blockPower * k;
                // Block angle uses modBonus clamped to 0.4..1.3, so at k 4 the angle widens by
                // only 1.3.
                bm.blockAngle = bm.blockAngle * Mathf.Clamp(modBonus, 0.4f, 1.3f);
            }
        }
    }
}
