using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace TacticalSquads.Tests
{
    /// <summary>Helpers of this file: the plug-in's agent of a unit, and switching a setting.</summary>
    internal static class RangedCover
    {
        public static Agent Agent(Harness h, Unit u)
        {
            var byData = (Dictionary<DataHandler, Agent>)AccessTools.Field(typeof(Brain), "m_byData").GetValue(h.Brain);
            return byData.TryGetValue(u.data, out Agent a) ? a : null;
        }

        /// <summary>Steps 0.05 s frames for the given time, recording every mode the unit's agent had.</summary>
        public static HashSet<string> Modes(Harness h, Unit u, float seconds)
        {
            var seen = new HashSet<string>();
            for (int i = 0; i < Mathf.RoundToInt(seconds / 0.05f); i++)
            {
                Host.Step(0.05f);
                Agent a = Agent(h, u);
                if (a != null) seen.Add(a.mode);
            }
            return seen;
        }
    }

    /// <summary>Ranged tactics (hold fire, corner checks, arc aim).</summary>
    public class RangedTacticsTests
    {
        [Fact]
        public void ShooterHoldsFireWhileAFriendIsInTheLineAndFiresOnceItIsClear()
        {
            var h = new Harness();
            Unit shooter = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -12f), true);
            Unit friend = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -2f), false);
            Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 12f), false);
            Weapon gun = shooter.WeaponHandler.rightWeapon;
            gun.internalCounter = 0f;                       // reloading at the start: the plug-in thinks first
            GameHost.StartBattle();
            Host.Run(2.5f);
            // the game would fire now: in range, in sight, loaded
            Assert.True(shooter.data.inRange && shooter.data.CanSeeTarget && !gun.IsOnCooldown());
            Agent a = RangedCover.Agent(h, shooter);
            Assert.True(a.holdFire);
            Assert.Equal(0, GameHost.Attacks(shooter));
            Assert.True(Mathf.Abs(shooter.data.mainRig.position.x) > 1f);  // it stepped aside to clear the line
            // the friend falls: nothing is in the line any more, the shot goes
            GameHost.Kill(friend);
            Host.Run(1f);
            Assert.True(GameHost.Attacks(shooter) > 0, $"{a.holdFire} {a.mode} {GameHost.Attacks(shooter)} {shooter.data.inRange} {shooter.data.CanSeeTarget} {gun.IsOnCooldown()}");
        }

        /// <summary>A shooter whose target is in range but behind a wall sidesteps to see it (RangedLos); with
        /// the ranged tactics off he does not.</summary>
        [Fact]
        public void ShooterWithoutSightStepsAsideToSeeTheTargetUnlessRangedTacticsAreOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.RangedTactics.Value = on;
                Harness.C.WallCover.Value = false;
                GameHost.AddBox(new Vector3(0f, 1.5f, 0f), new Vector3(2f, 3f, 0.5f));
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -6f), true);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 8f), true);
                GameHost.StartBattle();
                HashSet<string> modes = RangedCover.Modes(h, shooter, 2f);
                Assert.Equal(on, modes.Contains("check-corner"));
            }
        }
    }

    /// <summary>Cover and alarms.</summary>
    public class CoverAlarmTests
    {
        /// <summary>
        /// A rifle shot wounds a soldier: he and a squadmate next to him are alarmed and, seeing the shooter,
        /// are handed him as their target; a teammate far away is not; with ReactToShots off nobody is.
        /// </summary>
        [Fact]
        public void AShotRaisesTheAlarmNearbyAndHandsOverTheShooterUnlessReactToShotsIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.ReactToShots.Value = on;
                Unit victim = GameHost.SpawnUnit(0, new Vector3(0f, 0f, 0f), false);
                Unit mate = GameHost.SpawnUnit(0, new Vector3(4f, 0f, -2f), false);
                Unit far = GameHost.SpawnUnit(0, new Vector3(-45f, 0f, -10f), false);
                Unit shooter = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 20f), true);
                GameHost.StartBattle();
                Host.Run(1f);
                Assert.True(victim.data.health < 100f);    // the first shot hit him
                Agent sh = RangedCover.Agent(h, shooter), v = RangedCover.Agent(h, victim);
                Agent m = RangedCover.Agent(h, mate), f = RangedCover.Agent(h, far);
                if (on)
                {
                    Assert.True(v.alarmAt > 0f && m.alarmAt > 0f);
                    Assert.Same(sh, m.helpTarget);
                    Assert.True(Vector3.Distance(m.alarmPos, shooter.data.mainRig.position) < 3f);
                    Assert.True(f.alarmAt < 0f);
                }
                else
                {
                    Assert.True(v.alarmAt < 0f && m.alarmAt < 0f && f.alarmAt < 0f);
                    Assert.Null(m.helpTarget);
                }
            }
        }

        /// <summary>A shooter under fire with a wall beside him goes to a spot the wall hides from the enemy;
        /// with wall cover off he does not.</summary>
        [Fact]
        public void ShooterUnderFireTakesWallCoverUnlessWallCoverIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.WallCover.Value = on;
                GameHost.AddBox(new Vector3(1.5f, 1.25f, -8f), new Vector3(1.2f, 2.5f, 0.4f));
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -10f), true);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 15f), true);
                GameHost.StartBattle();
                HashSet<string> modes = RangedCover.Modes(h, shooter, 1f);
                Agent a = RangedCover.Agent(h, shooter);
                Assert.Equal(on, a.hasCoverSpot);
                if (on)   // the spot it chose is hidden from the enemy by the wall
                    Assert.True(Physics.Linecast(foe.data.mainRig.position, a.coverSpot + Vector3.up * 0.9f, GameHost.MapMask));
            }
        }
    }
}
