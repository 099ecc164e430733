/*
 * Runs the possessed soldier's side of the squad AI and the AI shooters' crouch and prone stances.
 * PlayerOrderDecide steers AI teammates that hold a player order (follow, hold, heal the player)
 * and returns whether that order decided the agent this tick. PlayerUpdate finds the possessed
 * agent each frame, scans for nearby downed or hurt teammates, dropped weapons and corpses, and
 * handles drag and hold-to-heal input. PlayerDragFixed then pulls the dragged body in the physics
 * step, and DrawPlayerHints builds its hints from the m_player, m_near*, m_dragged and
 * heal-progress fields that the latest PlayerUpdate left behind. Posture picks each AI shooter's
 * stance, FellOnBack bans stances that topple the ragdoll, and PostureFixed pushes the body into
 * the chosen stance with impulses.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // -------------------------------------------------- radio / player actions

        private bool PlayerOrderDecide(Agent a, float now, float dt)
        {
            // True means the player order fully decided the agent this tick. False hands the agent
            // back to the normal AI, either because no order is active or because the order lapsed
            // or yields to a close fight.
            if (a.pOrder == PlayerOrder.None)
            {
                return false;
            }
            Agent leader = a.pLeader;
            // The order lapses when its deadline passes or when the leader is not present this
            // tick (seen differs from m_tick), is dead, or is no longer possessed. In every case
            // the order and leader link are cleared.
            if (now >= a.pOrderUntil || leader == null || leader.seen != m_tick || leader.data == null || leader.data.Dead || leader.api == null || !leader.api.IsPossessed)
            {
                // Only a heal order that ran out of time while the leader is still present gets
                // the apology line. A leader who vanished, died or was released cancels the order
                // silently.
                if (a.pOrder == PlayerOrder.HealPlayer && leader != null && leader.seen == m_tick && now >= a.pOrderUntil)
                {
                    SayLater(a, Loc.T("Не добрался, прости!"), 0.3f);
                }
                a.pOrder = PlayerOrder.None;
                a.pLeader = null;
                return false;
            }
            // A clear shot needs both the target in range and in sight. Follow and hold use this
            // to keep ranged agents firing instead of walking.
            bool canShoot = a.data.inRange && a.data.CanSeeTarget;
            switch (a.pOrder)
            {
                case PlayerOrder.Follow:
                    {
                        // A melee agent with an enemy within 3.5 m drops the order for this tick
                        // so the normal AI can fight, instead of walking away from the enemy.
                        if (!a.ranged && a.nearestEnemyDist < 3.5f)
                        {
                            return false;
                        }
                        // The leader's heading is flattened onto the ground. A near-zero heading
                        // falls back to world forward, so the slot maths never normalizes a zero
                        // vector.
                        Vector3 forward = leader.fwd;
                        forward.y = 0f;
                        forward = ((forward.sqrMagnitude > 0.001f) ? forward.normalized : Vector3.forward);
                        Vector3 right = Vector3.Cross(Vector3.up, forward);
                        int pSlot = a.pSlot;
                        // Slots form rows of three behind the leader. For pSlot 4: row 4/3=1 gives
                        // 2.2+1.8=4.0 m back, and column 4%3-1=0 keeps it centred. pSlot 0 is 2.2
                        // m back and 1.9 m to the left (negative right). pSlot 2 is 2.2 m back and
                        // 1.9 m to the right.
                        Vector3 slotPos = leader.pos - forward * (2.2f + (float)(pSlot / 3) * 1.8f) + right * ((float)(pSlot % 3 - 1) * 1.9f);
                        float dist = Flat(a.pos, slotPos);
                        if (dist > 1.6f)
                        {
                            // When the agent is off its slot but under 5 m from it, a ranged agent
                            // with a clear shot keeps firing rather than closing the gap.
                            if (a.ranged && canShoot && dist < 5f)
                            {
                                a.mode = "fire";
                                return true;
                            }
                            // The agent runs at full speed when more than 6 m from its slot and at
                            // 0.85 otherwise. ignoreInRange stays set only while it is more than 5
                            // m away.
                            SetNav(a, Snap(slotPos), "follow-me", (dist > 6f) ? 1f : 0.85f);
                            a.ignoreInRange = dist > 5f;
                            return true;
                        }
                        if (a.ranged && canShoot)
                        {
                            a.mode = "fire";
                            return true;
                        }
                        // On its slot with no shot, the agent faces the leader's heading and
                        // stands still.
                        SetSteer(a, forward, 1f, "follow-me");
                        a.absSpeed = 0f;
                        return true;
                    }
                case PlayerOrder.Hold:
                    {
                        if (!a.ranged && a.nearestEnemyDist < 3.5f)
                        {
                            return false;
                        }
                        Vector3 pHold = a.pHold;
                        // Beyond 1.5 m from the hold point the agent walks back with ignoreInRange
                        // set, so it returns before anything else.
                        if (Flat(a.pos, pHold) > 1.5f)
                        {
                            SetNav(a, Snap(pHold), "hold-pos", 1f);
                            a.ignoreInRange = true;
                            return true;
                        }
                        // At the hold point the agent is pinned in place. If it has a target it
                        // cannot shoot, it still turns toward it.
                        a.forceStop = true;
                        a.absSpeed = 0f;
                        a.mode = "hold-pos";
                        if (!canShoot && a.target != null)
                        {
                            Vector3 toTarget = a.target.pos - a.pos;
                            toTarget.y = 0f;
                            if (toTarget.sqrMagnitude > 0.001f)
                            {
                                SetSteer(a, toTarget.normalized, 1f, "hold-pos");
                            }
                        }
                        return true;
                    }
                case PlayerOrder.HealPlayer:
                    {
                        // Unlike follow and hold, the heal order yields to any enemy within 3 m,
                        // ranged or melee.
                        if (a.nearestEnemyDist < 3f)
                        {
                            return false;
                        }
                        Vector3 playerPos = ((leader.data.mainRig != null) ? leader.data.mainRig.position : leader.pos);
                        // Beyond 1.8 m the agent walks to the player and revive progress resets.
                        // The heal therefore only completes after uninterrupted time spent next to
                        // the player.
                        if (Flat(a.pos, playerPos) > 1.8f)
                        {
                            SetNav(a, Snap(playerPos), "to-player", 1f);
                            a.ignoreInRange = true;
                            a.reviveProgress = 0f;
                            return true;
                        }
                        Vector3 toPlayer = playerPos - a.pos;
                        toPlayer.y = 0f;
                        SetSteer(a, (toPlayer.sqrMagnitude > 0.001f) ? toPlayer.normalized : a.fwd, 1f, "heal-player");
                        a.forceStop = true;
                        a.absSpeed = 0f;
                        a.ignoreInRange = true;
                        // Medics work 1.25 times faster and reach the 2-second threshold in 1.6 s.
                        // Others take the full 2 s.
                        a.reviveProgress += dt * ((!a.isMedic) ? 1f : 1.25f);
                        if (a.reviveProgress >= 2f)
                        {
                            a.reviveProgress = 0f;
                            a.pOrder = PlayerOrder.None;
                            a.pLeader = null;
                            // The order ends either way. When the leader already has MaxHeals
                            // heals, no HP is restored and no confirmation appears. Medics restore
                            // HealAmount, other soldiers PlayerHealAmount.
                            if (leader.healCount < C.MaxHeals.Value)
                            {
                                leader.healCount++;
                                Heal(leader, a.isMedic ? C.HealAmount.Value : C.PlayerHealAmount.Value);
                                Say(a, Pick(s_pMedicDone));
                                m_cmdOk = true;
                                // m_cmdOk, m_cmdUntil and m_cmdText carry a confirmation that
                                // lasts three seconds of real time. It shows the leader's new HP
                                // percent and heal count.
                                m_cmdUntil = Time.realtimeSinceStartup + 3f;
                                m_cmdText = Loc.F("Тебя подлатали: {0}% HP  (лечений: {1}/{2})", Mathf.RoundToInt(leader.hp01 * 100f), leader.healCount, C.MaxHeals.Value);
                            }
                        }
                        return true;
                    }
                default:
                    return false;
            }
        }

        // -------------------------------------------- manual control (player actions)

        private void PlayerUpdate()
        {
            // m_player is cleared and searched for again every frame. It therefore stays null
            // whenever the mod is off or nothing is possessed, and DrawPlayerHints depends on
            // that.
            m_player = null;
            if (!Running || !C.PlayerActions.Value)
            {
                // Turning the feature off or stopping the mod ends any drag in progress.
                if (m_dragged != null)
                {
                    StopDrag(null);
                }
                return;
            }
            // The first possessed, living agent in m_agents becomes the player.
            foreach (Agent agent in m_agents)
            {
                if (agent.api != null && agent.api.IsPossessed && agent.data != null && !agent.data.Dead)
                {
                    m_player = agent;
                    break;
                }
            }
            if (m_player == null)
            {
                if (m_dragged != null)
                {
                    // With no player left, the drag is ended on behalf of whichever agent still
                    // has playerDrag set. If several have it, the last one in m_agents is used.
                    Agent dragger = null;
                    foreach (Agent other in m_agents)
                    {
                        if (other.playerDrag != null)
                        {
                            dragger = other;
                        }
                    }
                    StopDrag(dragger);
                }
                m_healProgress = 0f;
                m_healTarget = null;
                return;
            }
            Agent p = m_player;
            Vector3 playerPos = ((p.data.mainRig != null) ? p.data.mainRig.position : p.pos);
            float time = Time.time;
            PlayerCommands(p, time);
            PlayerBash(p, time);
            m_nearWounded = null;
            // Only downed teammates within 2.4 m of the player count; the nearest one wins.
            float bestWounded = 2.4f;
            foreach (Agent wounded in m_downed)
            {
                if (wounded.team != p.team || !wounded.downed || wounded.data == null)
                {
                    continue;
                }
                Vector3 woundedPos = ((wounded.data.mainRig != null) ? wounded.data.mainRig.position : wounded.pos);
                float dist = Flat(playerPos, woundedPos);
                if (dist < bestWounded)
                {
                    bestWounded = dist;
                    m_nearWounded = wounded;
                }
            }
            m_nearHurt = null;
            m_nearSpent = null;
            float bestHurt = 2.4f;
            float bestSpent = 2.4f;
            // Hurt teammates are those below 60% HP, not downed and not inside the 20-second
            // cooldown after a heal. Those under the heal cap go to m_nearHurt. Those at the cap
            // go to m_nearSpent, which only drives a hint.
            foreach (Agent mate in m_team[p.team])
            {
                if (mate == p || mate.downed || mate.hp01 >= 0.6f || time < mate.healedUntil || mate.data == null)
                {
                    continue;
                }
                float dist = Flat(playerPos, mate.pos);
                if (mate.healCount < C.MaxHeals.Value)
                {
                    if (dist < bestHurt)
                    {
                        bestHurt = dist;
                        m_nearHurt = mate;
                    }
                }
                else if (dist < bestSpent)
                {
                    bestSpent = dist;
                    m_nearSpent = mate;
                }
            }
            m_nearWeapon = null;
            float bestWeapon = 2.2f;
            // Dropped weapons are measured with 3D Vector3.Distance within 2.2 m, unlike the Flat
            // distance used for soldiers. Held items and holdables without a Weapon component are
            // skipped.
            foreach (Holdable holdable in Patches.Dropped)
            {
                if (!(holdable == null) && !holdable.held && !(holdable.GetComponent<Weapon>() == null))
                {
                    Vector3 weaponPos = ((holdable.rig != null) ? holdable.rig.position : holdable.transform.position);
                    float dist = Vector3.Distance(playerPos, weaponPos);
                    if (dist < bestWeapon)
                    {
                        bestWeapon = dist;
                        m_nearWeapon = holdable;
                    }
                }
            }
            m_nearCorpse = null;
            // Corpses come from m_corpses, which NoteCorpses maintains, and are found within a
            // slightly larger 2.6 m radius.
            float bestCorpse = 2.6f;
            foreach (Agent c in m_corpses)
            {
                if (c.data == null || c.data.mainRig == null)
                {
                    continue;
                }
                float dist = Flat(playerPos, c.data.mainRig.position);
                if (dist < bestCorpse)
                {
                    bestCorpse = dist;
                    m_nearCorpse = c;
                }
            }
            // Nearest downed teammate at any distance, used only for the distance hints. It stays
            // float.MaxValue when there is none, so neither the 60 m nor the 25 m check passes.
            m_woundedDist = float.MaxValue;
            foreach (Agent wounded in m_downed)
            {
                if (wounded.team == p.team && wounded.downed && wounded.data != null && wounded.data.mainRig != null)
                {
                    m_woundedDist = Mathf.Min(m_woundedDist, Flat(playerPos, wounded.data.mainRig.position));
                }
            }
            // A drag that became invalid (revived body, body too far away, rig gone) ends before
            // the key is read.
            if (m_dragged != null && !DragStillValid(p, playerPos))
            {
                StopDrag(p);
            }
            // The drag key toggles dragging. A downed teammate is preferred over a corpse. With
            // neither in reach, a flash gives the distance to the nearest wounded teammate if it
            // is under 60 m.
            if (Input.GetKeyDown(C.DragKey.Value))
            {
                if (m_dragged != null)
                {
                    StopDrag(p);
                }
                else if (m_nearWounded != null)
                {
                    StartDrag(p, m_nearWounded);
                }
                else if (m_nearCorpse != null)
                {
                    StartDrag(p, m_nearCorpse);
                }
                else
                {
                    Flash((m_woundedDist < 60f) ? Loc.F("Некого тащить рядом. Ближайший раненый: {0} м", Mathf.RoundToInt(m_woundedDist)) : Loc.T("Некого тащить: рядом нет раненых и тел"));
                }
            }
            // A downed teammate takes priority over a merely hurt one as the heal patient.
            Agent patient = m_nearWounded ?? m_nearHurt;
            if (Input.GetKey(C.InteractKey.Value) && patient != null)
            {
                // Switching to another patient restarts the timer, so progress never carries over
                // between soldiers.
                if (patient != m_healTarget)
                {
                    m_healTarget = patient;
                    m_healProgress = 0f;
                }
                m_healProgress += Time.deltaTime;
                // A hurt ally takes 2 s of holding and a downed one takes ReviveTime. If the key
                // is released, the else branch below resets progress.
                if (m_healProgress >= HealTime(patient))
                {
                    if (patient.downed)
                    {
                        // A patient being dragged by the player is released before the revive.
                        if (m_dragged == patient)
                        {
                            StopDrag(p);
                        }
                        Revive(patient);
                    }
                    else if (patient.data != null)
                    {
                        patient.healCount++;
                        Heal(patient, C.PlayerHealAmount.Value);
                    }
                    // The 20-second mark keeps this soldier out of the hurt-ally scan, which
                    // prevents repeat heals back to back.
                    patient.healedUntil = time + 20f;
                    if (C.Comms.Value)
                    {
                        Say(p, Pick(s_playerHeal));
                        SayLater(patient, Pick(s_healed), 0.9f);
                    }
                    m_healProgress = 0f;
                    m_healTarget = null;
                    // Returning here skips the weapon branch, so finishing a heal never also picks
                    // up a weapon.
                    return;
                }
            }
            else
            {
                m_healProgress = 0f;
                m_healTarget = null;
                // A weapon is picked up only on the key press, and only when no patient is in
                // reach. When a teammate can be healed, the interact key always means heal.
                if (Input.GetKeyDown(C.InteractKey.Value) && patient == null && m_nearWeapon != null)
                {
                    Equip(p, m_nearWeapon, swap: true);
                }
            }
        }

        /// <summary>
        /// Must match the threshold PlayerUpdate uses, because DrawPlayerHints divides progress by
        /// it for the percentage.
        /// </summary>
        private float HealTime(Agent t)
        {
            if (!t.downed)
            {
                return 2f;
            }
            return C.ReviveTime.Value;
        }

        /// <summary>
        /// Adds each dead agent to m_corpses once and stamps diedAt. It then drops entries whose
        /// rig is gone or that died more than 240 s ago. Finally it trims the list to 80 from the
        /// front, where the earliest-added entries sit.
        /// </summary>
        private void NoteCorpses()
        {
            float time = Time.time;
            foreach (Agent agent in m_deadAgents)
            {
                if (agent.data != null && agent.data.Dead && !m_corpses.Contains(agent))
                {
                    agent.diedAt = time;
                    m_corpses.Add(agent);
                }
            }
            m_corpses.RemoveAll((Agent c) => c.data == null || c.data.mainRig == null || time - c.diedAt > 240f);
            while (m_corpses.Count > 80)
            {
                m_corpses.RemoveAt(0);
            }
        }

        /// <summary>
        /// Starts a player drag of a downed teammate or a corpse. A body with neither a torso rig
        /// nor a main rig is refused.
        /// </summary>
        private void StartDrag(Agent p, Agent body)
        {
            if (p.data == null || p.data.mainRig == null || body.data == null)
            {
                return;
            }
            // The torso rigidbody is looked up once and cached on the agent, and DragStillValid
            // reads it too.
            if (body.torsoRig == null && body.data.torso != null)
            {
                body.torsoRig = body.data.torso.GetComponent<Rigidbody>();
            }
            if (((body.torsoRig != null) ? body.torsoRig : body.data.mainRig) == null)
            {
                return;
            }
            // A downed body is taken from any AI rescuer, whose rescue target and dragging flag
            // are cleared, and is linked both ways through playerDrag and dragBy. A corpse is
            // tracked only through m_dragged and m_dragger.
            if (body.downed)
            {
                if (body.rescuer != null)
                {
                    body.rescuer.rescueTarget = null;
                    body.rescuer.dragging = false;
                    body.rescuer = null;
                }
                p.playerDrag = body;
                body.dragBy = p;
            }
            m_dragger = p;
            m_dragged = body;
            if (C.Comms.Value)
            {
                Say(p, body.downed ? Pick(s_playerDrag) : Loc.T("Забираю тело!"));
            }
        }

        /// <summary>
        /// A drag stays valid while the body is downed or dead and its torso (or main rig) is
        /// within 4 m of the player. A revived body therefore ends the drag.
        /// </summary>
        private bool DragStillValid(Agent p, Vector3 playerPos)
        {
            if (m_dragged == null || m_dragged.data == null || m_dragged.data.mainRig == null)
            {
                return false;
            }
            if (!m_dragged.downed && !m_dragged.data.Dead)
            {
                return false;
            }
            Vector3 bodyPos = ((m_dragged.torsoRig != null) ? m_dragged.torsoRig.position : m_dragged.data.mainRig.position);
            return Flat(playerPos, bodyPos) < 4f;
        }

        /// <summary>
        /// p may be null. The body's dragBy link is cleared only when it is unset, belongs to p, or
        /// belongs to an agent that is not dragging. An AI rescuer that is actively dragging keeps
        /// its claim.
        /// </summary>
        private void StopDrag(Agent p)
        {
            m_dragger = null;
            if (m_dragged != null)
            {
                Agent dragBy = m_dragged.dragBy;
                if (dragBy != null && dragBy.playerDrag == m_dragged)
                {
                    dragBy.playerDrag = null;
                }
                if (dragBy == null || dragBy == p || !dragBy.dragging)
                {
                    m_dragged.dragBy = null;
                }
            }
            if (p != null)
            {
                p.playerDrag = null;
            }
            // Every agent's leftover playerDrag is cleared, so no stale player-drag link survives
            // the call.
            foreach (Agent agent in m_agents)
            {
                if (agent.playerDrag != null)
                {
                    if (agent.playerDrag.dragBy == agent)
                    {
                        agent.playerDrag.dragBy = null;
                    }
                    agent.playerDrag = null;
                }
            }
            m_dragged = null;
        }

        private void ReleaseDrag(Agent p)
        {
            StopDrag(p);
        }

        /// <summary>
        /// Physics-step half of dragging. It ends the drag if the dragger died, lost possession or
        /// lost its rig. Otherwise it applies DragForces with a factor of 1.25.
        /// </summary>
        private void PlayerDragFixed()
        {
            if (m_dragged == null)
            {
                return;
            }
            Agent p = m_dragger;
            if (p == null || p.data == null || p.data.mainRig == null || p.data.Dead || p.api == null || !p.api.IsPossessed || m_dragged.data == null || m_dragged.data.mainRig == null)
            {
                StopDrag(p);
            }
            else
            {
                DragForces(m_dragged, p, 1.25f);
            }
        }

        private void DrawPlayerHints()
        {
            // Both styles are built on the first call, from inside the GUI pass where GUI.skin is
            // available, and are reused afterwards.
            if (m_hintStyle == null)
            {
                m_hintStyle = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 16,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false
                };
                m_hintStyle.normal.textColor = Color.white;
                m_helpStyle = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 13,
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = false,
                    richText = true
                };
                m_helpStyle.normal.textColor = Color.white;
                m_helpStyle.padding = new RectOffset(10, 10, 8, 8);
            }
            string interactKey = KeyName(C.InteractKey.Value);
            string dragKey = KeyName(C.DragKey.Value);
            if (m_player != null && C.PlayerActions.Value)
            {
                StringBuilder hints = new StringBuilder();
                Agent patient = m_nearWounded ?? m_nearHurt;
                // The first hint line has a fixed priority: heal patient, then teammate at the
                // heal cap, then weapon pickup. While healing it shows a percentage; for example,
                // ReviveTime 5 with progress 2.5 shows 50%.
                if (patient != null)
                {
                    string who = (patient.downed ? Loc.T("раненого") : Loc.T("союзника"));
                    string heals = Loc.F("(лечений: {0}/{1})", patient.healCount, C.MaxHeals.Value);
                    if (m_healTarget == patient && m_healProgress > 0f)
                    {
                        hints.AppendLine(Loc.F("Лечу {0}... {1}%  {2}", who, Mathf.RoundToInt(100f * m_healProgress / HealTime(patient)), heals));
                    }
                    else
                    {
                        hints.AppendLine(Loc.F("[{0}] удерживать - лечить {1} {2}", interactKey, who, heals));
                    }
                }
                else if (m_nearSpent != null)
                {
                    // The cap is shown as both numbers, because a soldier at the cap has used all
                    // of its heals.
                    hints.AppendLine(Loc.F("Этого бойца больше нельзя лечить ({0}/{0})", C.MaxHeals.Value));
                }
                else if (m_nearWeapon != null)
                {
                    hints.AppendLine(Loc.F("[{0}] подобрать: {1}", interactKey, WeaponName(m_nearWeapon)));
                }
                // The second line describes dragging: releasing the current body, then the drag
                // offers, then the distance to a wounded teammate closer than 25 m.
                if (m_dragged != null)
                {
                    hints.AppendLine(m_dragged.downed ? Loc.F("[{0}] отпустить раненого", dragKey) : Loc.F("[{0}] отпустить тело", dragKey));
                }
                else if (m_nearWounded != null)
                {
                    hints.AppendLine(Loc.F("[{0}] тащить раненого", dragKey));
                }
                else if (m_nearCorpse != null)
                {
                    hints.AppendLine(Loc.F("[{0}] тащить тело", dragKey));
                }
                else if (m_woundedDist < 25f)
                {
                    hints.AppendLine(Loc.F("Раненый в {0} м", Mathf.RoundToInt(m_woundedDist)));
                }
                // The bash hint needs bash enabled and a ranged weapon. If bashing is limited to
                // reloads, the soldier must also be reloading. A target must lie within BashRange
                // plus 0.4 m along the flattened camera forward, or the player's facing when there
                // is no camera.
                if (C.PlayerBash.Value && m_player.data != null && m_player.data.mainRig != null && RangedWeapon(m_player.data) != null && (!C.PlayerBashOnlyReload.Value || Reloading(m_player, 0f)))
                {
                    Vector3 bashDir = ((Camera.main != null) ? Camera.main.transform.forward : m_player.fwd);
                    bashDir.y = 0f;
                    if (BashTarget(m_player, C.BashRange.Value + 0.4f, bashDir) != null)
                    {
                        hints.AppendLine(Loc.F("[{0}] ударить", KeyName(C.PlayerBashKey.Value)));
                    }
                }
                if (hints.Length > 0)
                {
                    // TrimEnd drops the newline left by the last AppendLine so the box has no
                    // empty row.
                    GUIContent content = new GUIContent(hints.ToString().TrimEnd(Array.Empty<char>()));
                    Vector2 size = m_hintStyle.CalcSize(content);
                    size.x += 24f;
                    size.y += 10f;
                    GUI.color = new Color(1f, 1f, 1f, 0.95f);
                    // The hint box is centred horizontally with its top at 68% of the screen
                    // height, padded 24 by 10 pixels around the text.
                    GUI.Box(new Rect((Screen.width - size.x) * 0.5f, Screen.height * 0.68f, size.x, size.y), content, m_hintStyle);
                    GUI.color = Color.white;
                }
            }
            if (!C.ShowHelp.Value)
            {
                return;
            }
            string menuKey = KeyName(C.MenuKey.Value);
            string help;
            // The full key reference is shown while a soldier is possessed; otherwise a short
            // panel explains how to take control.
            if (m_player != null)
            {
                help = Loc.T("<b>Ручное управление</b>\n") + Loc.T("F - войти в юнита / выйти\n") + Loc.T("WASD - ходьба,  мышь - обзор\n") + Loc.T("ЛКМ - атака,  ПКМ - вторая атака\n") + Loc.T("Пробел - третья атака (если есть у юнита)\n") + Loc.T("E - особое действие юнита\n") + Loc.T("C - сменить камеру\n") + Loc.T("<b>Мод</b>\n") + Loc.F("{0} - подобрать оружие\n", interactKey) + Loc.F("{0} (удерживать) - лечить раненого/союзника\n", interactKey) + Loc.F("{0} - тащить / отпустить раненого или тело\n", dragKey) + Loc.T("<b>Команды бойцам</b>\n") + Loc.F("{0} - «Прикройте меня!»   {1} - «За мной!»\n", KeyName(C.CmdCoverKey.Value), KeyName(C.CmdFollowKey.Value)) + Loc.F("{0} - «Огонь по моей цели!» (куда смотришь)\n", KeyName(C.CmdFocusKey.Value)) + Loc.F("{0} - «Держать позицию!»   {1} - «Медик!»\n", KeyName(C.CmdHoldKey.Value), KeyName(C.CmdMedicKey.Value)) + Loc.F("{0} - «В атаку, за мной!»   {1} - «Вольно» (отмена)\n", KeyName(C.CmdChargeKey.Value), KeyName(C.CmdEaseKey.Value)) + Loc.F("{0} - настройки мода (выйди из юнита)", menuKey);
            }
            else
            {
                help = "<b>Tactical Squads</b>\n" + Loc.T("F - взять юнита под управление\n") + Loc.F("{0} - настройки мода\n", menuKey) + Loc.T("ИИ, реплики, метки и эта подсказка - вкл/выкл в настройках");
            }
            GUIContent helpContent = new GUIContent(help);
            Vector2 helpSize = m_helpStyle.CalcSize(helpContent);
            // The help panel sits at the left edge, with its bottom 90 pixels above the screen
            // bottom.
            float y = (float)Screen.height - helpSize.y - 60f - 30f;
            GUI.color = new Color(1f, 1f, 1f, 0.9f);
            GUI.Box(new Rect(12f, y, helpSize.x + 4f, helpSize.y), helpContent, m_helpStyle);
            GUI.color = Color.white;
            // The settings button appears only with no player and the menu closed. m_helpBtnRect
            // stores its rectangle and is Rect.zero otherwise.
            if (m_player == null && !m_menuOpen)
            {
                if (GUI.Button(m_helpBtnRect = new Rect(12f, y + helpSize.y + 4f, Mathf.Max(150f, helpSize.x + 4f), 26f), Loc.T("⚙ Настройки мода (") + KeyName(C.MenuKey.Value) + ")"))
                {
                    SetMenu(open: true);
                }
            }
            else
            {
                m_helpBtnRect = Rect.zero;
            }
        }

        /// <summary>
        /// Strips the Alpha prefix from number-row keys, so Alpha3 shows as 3. Other key names pass
        /// through unchanged.
        /// </summary>
        private static string KeyName(KeyCode k)
        {
            string name = k.ToString();
            if (!name.StartsWith("Alpha"))
            {
                return name;
            }
            return name.Substring(5);
        }

        /// <summary>
        /// Removes the (Clone) suffix and turns underscores into spaces, so Long_Rifle(Clone)
        /// becomes Long Rifle. Names longer than 28 characters are cut to 28.
        /// </summary>
        private static string WeaponName(Holdable h)
        {
            string name = h.name.Replace("(Clone)", "").Replace("_", " ").Trim();
            if (name.Length <= 28)
            {
                return name;
            }
            return name.Substring(0, 28);
        }

        /// <summary>
        /// want is the stance: 0 standing, 1 crouched, 2 prone. Posing is limited to ranged,
        /// non-possessed, undowned agents with the target in range. It is also blocked while
        /// leaning, during a ban, or in the dodge, kite, clear-line, evac and drag modes.
        /// </summary>
        private void Posture(Agent a, float now)
        {
            int want = 0;
            bool canPose = C.ShootPosture.Value && a.ranged && !a.downed && a.data != null && (!(a.api != null) || !a.api.IsPossessed) && a.data.inRange && !a.leaning && now >= a.postureBanUntil && a.mode != "dodge" && a.mode != "kite" && a.mode != "clear-line" && a.mode != "evac" && a.mode != "drag";
            // lastSaw keeps the stance for 1.2 s after sight of the target is lost, so a brief
            // occlusion does not make the agent stand up.
            if (canPose && a.data.CanSeeTarget)
            {
                a.lastSaw = now;
            }
            if (canPose && now - a.lastSaw < 1.2f)
            {
                // The stance is refused while walking to a destination more than 2.5 m away, while
                // steering hard, or while sliding faster than 2.5 m/s from standing. It is also
                // refused with a melee enemy within 7 m, or any enemy within 5 m.
                bool moving = a.hasNavDest && a.absSpeed != 0f && Flat(a.navDest, a.pos) > 2.5f;
                bool steering = a.steer && a.absSpeed > 0f && a.steerWeight > 0.9f;
                Rigidbody mainRig = a.data.mainRig;
                bool sliding = mainRig != null && new Vector2(mainRig.velocity.x, mainRig.velocity.z).magnitude > 2.5f && a.posture == 0;
                float nearestEnemyDist = a.nearestEnemyDist;
                bool meleeClose = a.nearestEnemy != null && !a.nearestEnemy.ranged && nearestEnemyDist < 7f;
                if (!moving && !steering && !sliding && !meleeClose && nearestEnemyDist > 5f)
                {
                    int allowed = PostureAllowed(a);
                    if (allowed > 0)
                    {
                        if (a.pronePref == 0)
                        {
                            // The prone preference is rolled once per agent: +1 with probability
                            // ProneChance, otherwise -1. Zero means not yet rolled.
                            a.pronePref = (sbyte)((UnityEngine.Random.value < C.ProneChance.Value) ? 1 : (-1));
                        }
                        bool vsFire = C.Adaptation.Value && a.ad.vsFire;
                        // Prone needs the weapon to allow it, the nearest enemy beyond 16 m, fewer
                        // than two prone failures, and either the prone preference or adaptation
                        // against fire. With the enemy at 12 m the agent crouches instead.
                        want = (allowed >= 2 && nearestEnemyDist > 16f && a.proneFails < 2 && (a.pronePref > 0 || vsFire)) ? 2 : 1;
                    }
                }
            }
            // postureForce overrides the choice unless a melee enemy is within 6 m. A forced prone
            // falls back to crouch after two prone failures.
            if (a.postureForce > 0 && C.ShootPosture.Value && !a.downed && a.data != null && (!(a.api != null) || !a.api.IsPossessed) && now >= a.postureBanUntil && (a.nearestEnemy == null || a.nearestEnemy.ranged || !(a.nearestEnemyDist < 6f)))
            {
                want = ((a.postureForce == 2 && a.proneFails >= 2) ? 1 : a.postureForce);
                canPose = true;
            }
            // During the first 1.5 s of a stance the agent keeps it even when conditions lapse,
            // which stops rapid standing and crouching.
            if (want == 0 && a.posture != 0 && now - a.postureSince < 1.5f && canPose && (a.nearestEnemy == null || a.nearestEnemy.ranged || !(a.nearestEnemyDist < 7f)))
            {
                want = a.posture;
            }
            // A topple counts against the stance it happened in. The ban lasts 5 s, or 20 s on the
            // second crouch failure, which also resets the crouch count; proneFails is never reset
            // here.
            if (want != 0 && FellOnBack(a, now, want))
            {
                if (want == 2)
                {
                    a.proneFails++;
                }
                else
                {
                    a.crouchFails++;
                }
                a.postureBanUntil = now + ((a.crouchFails >= 2) ? 20f : 5f);
                if (a.crouchFails >= 2)
                {
                    a.crouchFails = 0;
                }
                want = 0;
            }
            if (want != a.posture)
            {
                a.posture = want;
                a.postureSince = now;
            }
            // Any stance pins the agent in place for this tick.
            if (want != 0)
            {
                a.forceStop = true;
                a.absSpeed = 0f;
            }
        }

        /// <summary>
        /// Skips the first 0.7 s of a stance while the body settles. The spine runs from hip to
        /// head, and the body counts as lying when its vertical part is under 45% of its length.
        /// </summary>
        private bool FellOnBack(Agent a, float now, int want)
        {
            if (now - a.postureSince < 0.7f)
            {
                return false;
            }
            if (a.headRig == null && a.data.head != null)
            {
                a.headRig = a.data.head.GetComponent<Rigidbody>();
            }
            Rigidbody hip = a.data.hip;
            if (a.headRig == null || hip == null)
            {
                return false;
            }
            Vector3 spine = a.headRig.position - hip.position;
            float length = spine.magnitude;
            if (length < 0.1f)
            {
                return false;
            }
            if (!(spine.y < 0.45f * length))
            {
                return false;
            }
            // Crouching while lying at all counts as a fall. Prone only fails when the head points
            // away from the aim. Example: spine (0, 0.2, -1) has length about 1.02, so 0.2 < 0.46
            // means lying; with aim (0, 0, 1) the dot product is -1, which is a fall.
            if (want == 1)
            {
                return true;
            }
            Vector3 aimDir = AimDir(a);
            return Vector3.Dot(new Vector3(spine.x, 0f, spine.z), aimDir) < 0f;
        }

        /// <summary>
        /// Aims at the target, else the nearest enemy, else the agent's facing, flattened. It falls
        /// back to the facing, then world forward, so the result is always a unit vector.
        /// </summary>
        private Vector3 AimDir(Agent a)
        {
            Vector3 dir = ((a.target != null) ? (a.target.pos - a.pos) : ((a.nearestEnemy != null) ? (a.nearestEnemy.pos - a.pos) : a.fwd));
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f)
            {
                dir = a.fwd;
                dir.y = 0f;
            }
            if (!(dir.sqrMagnitude > 0.001f))
            {
                return Vector3.forward;
            }
            return dir.normalized;
        }

        /// <summary>
        /// Returns 0 (no stance), 1 (crouch only) or 2 (prone allowed), cached per weapon in
        /// posAllowW and posAllow. A weapon rigidbody heavier than 30 gives 0. A range weapon whose
        /// arc check fails and whose projectile has no Explosion gives 2. Everything else,
        /// including any exception, gives 1.
        /// </summary>
        private int PostureAllowed(Agent a)
        {
            Weapon weapon = RangedWeapon(a.data);
            if (weapon == null)
            {
                return 0;
            }
            if (a.posAllowW == weapon)
            {
                return a.posAllow;
            }
            int allow = 1;
            try
            {
                RangeWeapon rangeWeapon = weapon as RangeWeapon;
                if (rangeWeapon != null)
                {
                    bool ok = GetArc(a).ok;
                    bool explosive = false;
                    // s_objToSpawn may be null. In that case no projectile is inspected and the
                    // weapon counts as non-explosive.
                    GameObject projectile = ((s_objToSpawn != null) ? s_objToSpawn(rangeWeapon) : null);
                    if (projectile != null)
                    {
                        explosive = projectile.GetComponentInChildren<Explosion>(true) != null;
                    }
                    Rigidbody rig = weapon.GetComponent<Rigidbody>();
                    if (rig != null && rig.mass > 30f)
                    {
                        allow = 0;
                    }
                    else if (!ok && !explosive)
                    {
                        allow = 2;
                    }
                }
            }
            catch
            {
                allow = 1;
            }
            a.posAllowW = weapon;
            a.posAllow = allow;
            return allow;
        }

        /// <summary>
        /// Physics-step half of the stances. Agents whose orderTime is more than 0.5 s old are
        /// skipped, so only agents that Posture updated recently get pushed.
        /// </summary>
        private void PostureFixed()
        {
            if (!C.ShootPosture.Value)
            {
                return;
            }
            float time = Time.time;
            float strength = C.PostureStrength.Value;
            if (strength <= 0f)
            {
                return;
            }
            foreach (Agent agent in m_agents)
            {
                if (agent.posture == 0 || agent.downed || agent.data == null || time - agent.orderTime > 0.5f)
                {
                    continue;
                }
                if (agent.torsoRig == null && agent.data.torso != null)
                {
                    agent.torsoRig = agent.data.torso.GetComponent<Rigidbody>();
                }
                if (agent.headRig == null && agent.data.head != null)
                {
                    agent.headRig = agent.data.head.GetComponent<Rigidbody>();
                }
                Rigidbody hip = agent.data.hip;
                // Force ramps up over 0.5 s: 0.25 s into a stance it acts at half strength.
                float ramp = Mathf.Clamp01((time - agent.postureSince) / 0.5f);
                Vector3 aimDir = AimDir(agent);
                // Crouch pushes the hip down and slightly back, the torso forward and down, and
                // the head forward along the aim.
                if (agent.posture == 1)
                {
                    if (hip != null)
                    {
                        hip.AddForce((Vector3.down * 14f - aimDir * 2f) * (strength * ramp), ForceMode.Impulse);
                    }
                    if (agent.torsoRig != null)
                    {
                        agent.torsoRig.AddForce((aimDir * 9f + Vector3.down * 4f) * (strength * ramp), ForceMode.Impulse);
                    }
                    if (agent.headRig != null)
                    {
                        agent.headRig.AddForce(aimDir * (6f * strength * ramp), ForceMode.Impulse);
                    }
                    continue;
                }
                // For prone, the hip ramp starts 0.25 s later than the upper body, so torso and
                // head go down first. At 0.5 s the upper body is at full force and the hip at
                // half.
                float hipRamp = Mathf.Clamp01((time - agent.postureSince - 0.25f) / 0.5f);
                if (agent.torsoRig != null)
                {
                    agent.torsoRig.AddForce((aimDir * 28f + Vector3.down * 22f) * (strength * ramp), ForceMode.Impulse);
                }
                if (agent.headRig != null)
                {
                    agent.headRig.AddForce((aimDir * 24f + Vector3.down * 14f) * (strength * ramp), ForceMode.Impulse);
                }
                if (hip != null)
                {
                    hip.AddForce((Vector3.down * 18f + aimDir * 4f) * (strength * hipRamp), ForceMode.Impulse);
                }
                // Once the torso is under 0.6 m above the agent position, its horizontal velocity
                // is damped so the body does not slide along the ground.
                if (agent.torsoRig != null && agent.torsoRig.position.y - agent.pos.y < 0.6f)
                {
                    Vector3 velocity = agent.torsoRig.velocity;
                    velocity.y = 0f;
                    agent.torsoRig.AddForce(-velocity * 6f, ForceMode.Impulse);
                }
            }
        }
    }
}
