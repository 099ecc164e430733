/*
 * Tests for the plug-in's handling of wounded soldiers (going down, self-aid, revival by a medic
 * or patrol buddy, crawling, dragging or evacuation, bleeding out) and of weapons (picking up a
 * dropped one, bashing while reloading, turning a twisted one back into the hand). Each test
 * builds a fresh Harness, sets config switches before anything spawns, then spawns units through
 * GameHost and steps the game with Host.Run. The WW helpers read the plug-in's Agent for a unit
 * out of the Brain and poll a condition frame by frame. Most tests run twice, once with the
 * feature on and once off, and expect opposite outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace TacticalSquads.Tests
{
    /// <summary>Shared set-up for the wounded and weapons tests: a battle, the plug-in's agent of a unit, stepping until something happens.</summary>
    internal static class WW
    {
        /// <summary>
        /// Looks the unit up by its api in the Brain's private m_byApi dictionary, read through
        /// reflection. It returns null rather than throwing when the plug-in holds no agent for
        /// that unit.
        /// </summary>
        public static Agent AgentOf(Harness h, Unit u)
        {
            var map = (Dictionary<Landfall.TABS.AI.UnitAPI, Agent>)AccessTools.Field(typeof(Brain), "m_byApi").GetValue(h.Brain);
            return map.TryGetValue(u.api, out Agent a) ? a : null;
        }

        /// <summary>Steps 0.1 s frames until the condition holds (true) or the time runs out (false); `each` runs after every frame.</summary>
        public static bool RunUntil(Func<bool> cond, float seconds, Action each = null)
        {
            // Time accumulates in 0.1 s steps, so the number of frames is about seconds / 0.1. The
            // condition is first tested after one frame, so even a condition that already holds
            // costs a frame.
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                Host.Run(0.1f);
                // `each` runs before the test of `cond`, so it also sees the frame on which the
                // condition turns true. The rescue tests rely on this to catch the rescuer before
                // his link to the wounded is cleared.
                each?.Invoke();
                if (cond()) return true;
            }
            return false;
        }

        /// <summary>A line of red units at z and one blue unit far off; the battle starts and the plug-in takes them on.</summary>
        public static List<Unit> Line(int n, float z, bool blueRanged = false, float blueZ = 80f, float health = 100f)
        {
            var red = new List<Unit>();
            // Red units stand 2 m apart along x at the given z, all melee, each with the given
            // health.
            for (int i = 0; i < n; i++) red.Add(GameHost.SpawnUnit(Team.Red, new Vector3(i * 2f, 0f, z), UnitKind.Melee, health));
            GameHost.SpawnUnit(1, new Vector3(0f, 0f, blueZ), blueRanged);
            GameHost.StartBattle(size: 240f);
            // Half a second of play lets the plug-in create agents for the new units before
            // callers query AgentOf.
            Host.Run(0.5f);
            return red;
        }
    }

    public class WoundedTests
    {
        static Agent A(Harness h, Unit u) => WW.AgentOf(h, u);

        [Fact]
        public void LightWoundGoesDownAndBandagesHimself_NotWhenWoundedIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.Medic.Value = on;
                // A chance of 1 makes every qualifying wound put the unit down, so the outcome
                // does not depend on a roll.
                Harness.C.DownChance.Value = 1f;
                Harness.C.SelfAidTime.Value = 2f;
                Unit u = WW.Line(1, -80f)[0];
                Host.Run(Harness.C.SelfAidTime.Value);   // some time into the battle
                GameHost.Damage(u, 75f);   // 25 %: under WoundThreshold, over HelpThreshold
                bool down = WW.RunUntil(() => A(h, u).downed, 1f);
                Assert.Equal(on, down);
                // With the switch off, the 75 damage simply stays: 100 - 75 = 25 health, and the
                // unit never goes down.
                if (!on) { Assert.False(WW.RunUntil(() => A(h, u).downed, 3f)); Assert.Equal(25f, u.data.health); continue; }
                Assert.True(u.data.fallTime > 0f);   // lies on the ground
                // With SelfAidTime 2 he must still be down after 1.7 s, so self-aid does not
                // finish early. He must then be up within the next 4 s.
                Assert.False(WW.RunUntil(() => !A(h, u).downed, Harness.C.SelfAidTime.Value - 0.3f));
                // safe (no enemy near, no shooter) for SelfAidTime: bandages himself and gets up
                Assert.True(WW.RunUntil(() => !A(h, u).downed, Harness.C.SelfAidTime.Value + 2f));
                // SelfAidAmount is a fraction of 100 health. An amount of 0.3, for example, gives
                // 25 + 30 = 55.
                Assert.Equal(25f + Harness.C.SelfAidAmount.Value * 100f, u.data.health, 2);
                Assert.Equal(1, A(h, u).healCount);
            }
        }

        [Fact]
        public void FieldMedicRevivesASeriousWound_AVolunteerWhenFieldMedicsAreOff()
        {
            foreach (bool medics in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.Medics.Value = medics;
                Harness.C.Patrols.Value = false;
                Harness.C.DownChance.Value = 1f;
                List<Unit> red = WW.Line(6, -80f);
                // Six units give exactly one medic when medics are on and none when they are off.
                Assert.Equal(medics ? 1 : 0, red.Count(u => A(h, u).isMedic));   // one medic per ~5
                Unit w = red.First(u => !A(h, u).isMedic);
                GameHost.Damage(w, 90f);   // 10 %: serious, a comrade is near
                Agent rescuer = null;
                Assert.True(WW.RunUntil(() => A(h, w).downed, 1f));
                // A rescuer is kept once seen (`?? rescuer`), so a rescuer field cleared on
                // revival does not lose him.
                Assert.True(WW.RunUntil(() => !A(h, w).downed, 8f, () => rescuer = A(h, w).rescuer ?? rescuer));
                Assert.NotNull(rescuer);
                Assert.Equal(medics, rescuer.isMedic);
                Assert.Equal(10f + Harness.C.HealAmount.Value * 100f, w.data.health, 2);
                Assert.False(w.dead);
            }
        }

        [Fact]
        public void BuddyOfTheSmallGroupRevivesHisMate_TheMedicWhenBuddyAidIsOff()
        {
            foreach (bool buddy in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.BuddyAid.Value = buddy;
                Harness.C.DownChance.Value = 1f;
                List<Unit> red = WW.Line(6, -80f, blueZ: 80f);   // armies 160 m apart: small groups
                Host.Run(1f);
                // Single also asserts that exactly one of the six is a medic.
                Agent medic = red.Select(u => A(h, u)).Single(a => a.isMedic);
                // The wounded unit comes from a patrol of at least three that neither contains the
                // medic nor is led by himself. That leaves a buddy to help, and a buddy rescue
                // cannot be confused with the medic's.
                Unit w = red.First(u => A(h, u).patrol != null && A(h, u).patrol.m.Count >= 3 && !A(h, u).patrol.m.Contains(medic) && A(h, u).patrol.leader != A(h, u));
                Agent wa = A(h, w);
                GameHost.Damage(w, 90f);
                Agent rescuer = null;
                Assert.True(WW.RunUntil(() => wa.downed, 1f));
                Assert.True(WW.RunUntil(() => !wa.downed, 8f, () => rescuer = wa.rescuer ?? rescuer));
                Assert.NotNull(rescuer);
                // A buddy rescuer is recognised by sharing the wounded unit's patrol. Without
                // buddy aid, the only medic must come.
                if (buddy) Assert.Same(wa.patrol, rescuer.patrol);
                else Assert.Same(medic, rescuer);
                Assert.Equal(10f + Harness.C.HealAmount.Value * 100f, w.data.health, 2);
            }
        }

        [Fact]
        public void ExposedWoundedCrawlsAwayFromTheShooter_NotWhenCrawlIsOff()
        {
            foreach (bool crawl in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.Crawl.Value = crawl;
                Harness.C.DownChance.Value = 1f;
                // 1000 health minus 750 leaves 25 %, the same fraction as the light wound above.
                // The ranged enemy stands 22 m away (z -10 to 12), so the downed unit is exposed
                // to a shooter.
                Unit u = WW.Line(1, -10f, blueRanged: true, blueZ: 12f, health: 1000f)[0];
                GameHost.Damage(u, 750f);
                Agent a = A(h, u);
                Assert.True(WW.RunUntil(() => a.downed, 1f));
                bool crawled = WW.RunUntil(() => a.crawling, 2.5f);
                Assert.Equal(crawl, crawled);
                if (!crawl) continue;
                Vector3 start = u.data.mainRig.position;
                // The away direction is flattened to the ground, so height differences of the rigs
                // do not count.
                Vector3 away = start - GameHost.Units.Single(x => x.Team == Team.Blue).data.mainRig.position; away.y = 0f;
                Assert.True(Vector3.Dot(a.crawlDir, away.normalized) > 0.3f, "crawls toward the shooter: " + a.crawlDir);
                Host.Run(10f);
                // Progress is measured only along the away direction: after 10 s it must exceed 3
                // m.
                float gone = Vector3.Dot(u.data.mainRig.position - start, away.normalized);
                Assert.True(gone > 3f, "crawled away from the shooter: " + gone);
            }
        }

        [Fact]
        public void RescuerDragsTheWoundedAwayFromTheEnemy_OrEvacuatesHimInABigEnoughTeam()
        {
            foreach (bool evac in new[] { false, true })
            {
                var h = new Harness();
                Harness.C.Evacuation.Value = evac;
                Harness.C.EvacMinTeam.Value = 2;
                Harness.C.Patrols.Value = false;
                Harness.C.DownChance.Value = 1f;
                // Red at z -20 and the enemy at 25 leaves them 45 m apart.
                List<Unit> red = WW.Line(3, -20f, blueZ: 25f);   // the enemy within 50 m
                Host.Run(3.5f);   // a rescuer starts a drag at most every 4 s of game time
                Unit w = red.First(u => !A(h, u).isMedic);
                Agent wa = A(h, w);
                GameHost.Damage(w, 90f);
                Assert.True(WW.RunUntil(() => wa.downed, 1f));
                Agent r = null;
                // Polls until the wounded unit has a rescuer who has actually begun dragging.
                Assert.True(WW.RunUntil(() => (r = wa.rescuer) != null && r.dragging, 6f));
                // EvacMinTeam 2 is met by the three-unit line, so turning Evacuation on must
                // switch the rescuer to evacuation.
                Assert.Equal(evac, r.evac);
                Assert.Equal(evac ? "evac" : "drag", r.mode);
                Vector3 enemy = GameHost.Units.Single(x => x.Team == Team.Blue).data.mainRig.position;
                Vector3 body0 = w.data.mainRig.position, goal = r.dragGoal;
                // The drag goal must lie more than 3 m farther from the enemy than the body does.
                Assert.True((goal - enemy).magnitude > (body0 - enemy).magnitude + 3f, "the goal is not away from the enemy");
                float before = (goal - body0).magnitude;
                Host.Run(2f);
                // After 2 s the body must be over 1 m closer to the goal than it was at the start.
                Assert.True((goal - w.data.mainRig.position).magnitude < before - 1f, "the body was not carried toward the goal");
            }
        }

        [Fact]
        public void SeriousWoundNobodyCanReachBleedsOutAfterBleedOutTime()
        {
            var h = new Harness();
            Harness.C.Medics.Value = false;
            Harness.C.Patrols.Value = false;
            Harness.C.DownChance.Value = 1f;
            Harness.C.BleedOutTime.Value = 3f;
            Unit w = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -80f), false);
            GameHost.SpawnUnit(0, new Vector3(10f, 0f, -80f), false);
            // The 0.5 m wall at x = 5 stands between the units at x 0 and x 10. With medics and
            // patrols also off, no one can reach the wounded unit.
            GameHost.AddBox(new Vector3(5f, 1.5f, -80f), new Vector3(0.5f, 3f, 8f));   // a wall between them: no sight
            GameHost.SpawnUnit(1, new Vector3(0f, 0f, 80f), false);
            GameHost.StartBattle(size: 240f);
            Host.Run(0.5f);
            GameHost.Damage(w, 90f);
            Agent wa = A(h, w);
            Assert.True(WW.RunUntil(() => wa.downed, 1f));
            float downedAt = wa.downedAt;
            Assert.True(WW.RunUntil(() => w.dead, 5f));
            Assert.Null(wa.rescuer);
            // Death must come between BleedOutTime and half a second later, measured from
            // downedAt. With the setting at 3, that means 3 to 3.5 s.
            Assert.InRange(Time.time - downedAt, Harness.C.BleedOutTime.Value, Harness.C.BleedOutTime.Value + 0.5f);
        }
    }

    public class WeaponsTests
    {
        static Agent A(Harness h, Unit u) => WW.AgentOf(h, u);

        [Fact]
        public void DisarmedUnitWalksToTheDroppedWeaponAndPicksItUp_NotWhenPickUpIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.PickupWeapons.Value = on;
                Unit u = WW.Line(1, -60f, blueZ: 60f)[0];
                Holdable gun = u.holdingHandler.rightObject;
                GameHost.DropWeapon(u);
                Assert.Contains(gun, Patches.Dropped);   // DroppedPostfix saw it fall
                // The weapon is moved 4 m from its owner, so getting it back needs a walk, not
                // just a grab on the spot.
                gun.rig.position = u.data.mainRig.position + new Vector3(4f, 0f, 0f);
                bool got = WW.RunUntil(() => u.holdingHandler.rightObject == gun, 4f);
                Assert.Equal(on, got);
                if (!on) { Assert.Null(u.holdingHandler.rightObject); continue; }
                Assert.Same(gun.GetComponent<Weapon>(), u.WeaponHandler.rightWeapon);
                Assert.Same(u.data, gun.holderData);
                // Once the weapon is picked up again, it must leave the list of dropped items.
                Assert.DoesNotContain(gun, Patches.Dropped);
            }
        }

        [Fact]
        public void ReloadingShooterBashesTheEnemyInFrontOfHim_NotWhenReloadBashIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.ReloadBash.Value = on;
                Harness.C.BashWeaponChance.Value = 1f;   // always the weapon butt: full damage
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(0f, 0f, 0f), true);
                // The foe stands 1.2 m in front of the shooter, within bash reach.
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 1.2f), false);
                foe.m_AttackDistance = 0f;   // the foe only stands there
                GameHost.StartBattle();
                Weapon rifle = shooter.WeaponHandler.rightWeapon;
                rifle.internalCounter = 0f;   // just fired: reloading for 2 s
                Host.Run(0.6f);
                float lost = 100f - foe.data.health;
                if (!on) { Assert.Equal(0f, lost); continue; }
                // Expected bash strength is (150 / BashAvgCost)^0.7, clamped to the configured
                // range. For example, a BashAvgCost of 150 gives 1, so the damage is BashDamage
                // ±15 %.
                float s = Mathf.Clamp(Mathf.Pow(150f / Harness.C.BashAvgCost.Value, 0.7f), Harness.C.BashStrengthMin.Value, Harness.C.BashStrengthMax.Value);
                Assert.InRange(lost, Harness.C.BashDamage.Value * s * 0.85f, Harness.C.BashDamage.Value * s * 1.15f);
                // A successful bash must push bashNext into the future, which acts as a cooldown.
                Assert.True(A(h, shooter).bashNext > Time.time);
            }
        }

        [Fact]
        public void TwistedWeaponIsTurnedBackIntoTheHand_NotWhenFixTwistedWeaponIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.WeaponReset.Value = on;
                Unit u = WW.Line(1, -60f, blueZ: 60f)[0];
                Holdable w = u.holdingHandler.rightObject;
                Transform cf = u.data.characterForwardObject;
                // Off gives the angle in degrees between the weapon's rotation and the character's
                // forward facing.
                float Off() => Quaternion.Angle(w.rig.rotation, Quaternion.LookRotation(cf.forward, cf.up));
                // The weapon is turned 150° around world up. After one frame it must still be more
                // than 100° off, so the later recovery is the fix at work and not a snap on the
                // next frame.
                w.rig.rotation = Quaternion.AngleAxis(150f, Vector3.up) * w.rig.rotation;   // turned backwards
                Host.Run(0.1f);
                Assert.True(Off() > 100f);
                bool fixedIt = WW.RunUntil(() => Off() < 35f, 4f);
                Assert.Equal(on, fixedIt);
            }
        }
    }
}
