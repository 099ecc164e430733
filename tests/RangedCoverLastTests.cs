using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace TacticalSquads.Tests
{
    /// <summary>Helpers of this file: stepping while recording modes, what an agent knows.</summary>
    internal static class RangedCoverLast
    {
        /// <summary>Steps 0.05 s frames for the given time with set traits, recording the unit's modes in order.</summary>
        public static List<string> Modes(Harness h, Unit u, float seconds, System.Action<Agent> each = null)
        {
            var seen = new List<string>();
            for (int i = 0; i < Mathf.RoundToInt(seconds / 0.05f); i++)
            {
                Host.Step(0.05f);
                Agent a = RangedCover.Agent(h, u);
                if (a == null) continue;
                RangedCoverMore.Traits(a);
                if (seen.Count == 0 || seen[seen.Count - 1] != a.mode) seen.Add(a.mode);
                each?.Invoke(a);
            }
            return seen;
        }

        /// <summary>True when the unit's agent knows where the enemy is (the plug-in's Intel).</summary>
        public static bool Knows(Harness h, Unit who, Unit enemy)
        {
            object[] args = { RangedCover.Agent(h, who), RangedCover.Agent(h, enemy), Harness.C.IntelMemory.Value, null };
            return args[0] != null && args[1] != null && (bool)AccessTools.Method(typeof(Brain), "Intel").Invoke(h.Brain, args);
        }

        public static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }

    /// <summary>Ranged tactics, high ground and windows.</summary>
    public class RangedTacticsLastTests
    {
        /// <summary>
        /// A shooter standing on a platform above a target in range keeps his place ("hold-high"): stopped,
        /// facing the target, still up there; with HoldHighGround off he never holds that way.
        /// </summary>
        [Fact]
        public void AShooterAboveHisTargetHoldsTheHeightUnlessHoldHighGroundIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.HoldHighGround.Value = on;
                Harness.C.RoofShooters.Value = false;                  // the roof handler comes first
                GameHost.AddBox(new Vector3(0f, 1.5f, -10f), new Vector3(4f, 3f, 4f), "Platform");
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(0f, 3f, -10f), true);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 8f), false);
                GameHost.Possess(foe);
                GameHost.StartBattle();
                List<string> modes = RangedCoverLast.Modes(h, shooter, 1f);
                Agent a = RangedCover.Agent(h, shooter);
                Assert.Equal(on, modes.Contains("hold-high"));
                if (on)
                {
                    Assert.Equal("hold-high", a.mode);
                    Assert.True(a.forceStop && shooter.data.mainRig.position.y > 3f);
                    Vector3 to = RangedCoverLast.Flat(foe.data.mainRig.position - shooter.data.mainRig.position);
                    Assert.True(Vector3.Angle(a.steerDir, to) < 10f, $"{a.steerDir} {to}");
                }
            }
        }

        /// <summary>A 2 m rise east of x = 6, and a ramp up to it from x = 1, around z = -10.</summary>
        static void RampAndRise()
        {
            GameHost.AddBox(new Vector3(3.574f, 0.8143f, -10f), new Vector3(5.8f, 0.4f, 4f), "Ramp").transform.rotation = Quaternion.Euler(0f, 0f, 21.8f);
            GameHost.AddBox(new Vector3(9f, 1f, -10f), new Vector3(6f, 2f, 6f), "Rise");
        }

        /// <summary>
        /// A shooter on flat ground next to a rise reached by a ramp climbs up there ("high-ground") to a spot
        /// at least 1.5 m higher that still sees the target; with HighGround off he stays down.
        /// </summary>
        [Fact]
        public void AShooterClimbsANearbyRiseThatSeesTheTargetUnlessHighGroundIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.HighGround.Value = on;
                RampAndRise();
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(1f, 0f, -10f), true);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 14f), false);
                GameHost.Possess(foe);
                GameHost.StartBattle();
                List<string> modes = RangedCoverLast.Modes(h, shooter, 4.2f);
                Agent a = RangedCover.Agent(h, shooter);
                Vector3 p = shooter.data.mainRig.position;
                Assert.Equal(on, modes.Contains("high-ground"));
                if (on)
                {
                    Assert.True(a.highGoal.y >= 1.5f, $"{a.highGoal}");
                    Assert.False(Physics.Linecast(a.highGoal + Vector3.up * 1.4f, foe.data.mainRig.position, GameHost.MapMask));
                    Assert.True(Vector3.Distance(RangedCoverLast.Flat(p), RangedCoverLast.Flat(a.highGoal)) < 1f, $"{p} {a.highGoal}");
                    Assert.True(p.y > a.highGoal.y, $"{p}");        // standing up there
                }
                else Assert.True(p.y < 1.2f, $"{p}");
            }
        }

        /// <summary>
        /// A shooter 1.1 times his range from the target picks a perch within range of it on the rise and keeps
        /// it until he stands up there.
        /// </summary>
        [Fact]
        public void AShooterJustOutOfRangeKeepsThePerchHeChose()
        {
            var h = new Harness();
            RampAndRise();
            Unit shooter = GameHost.SpawnUnit(0, new Vector3(1f, 0f, -10f), true);
            GameHost.Possess(GameHost.SpawnUnit(1, new Vector3(24.3f, 0f, 13.3f), false));   // 33 m off, 27 m from the rise
            GameHost.StartBattle();
            List<string> modes = RangedCoverLast.Modes(h, shooter, 8f);
            Assert.Equal("high-ground", modes[0]);
            Assert.True(shooter.data.mainRig.position.y > 2.5f, $"{shooter.data.mainRig.position} {string.Join(",", modes)}");
        }

        /// <summary>
        /// A shooter whose line to a seen enemy is cut by a wall (put up after he saw him) looks for a window
        /// after WindowDelay: he walks to a spot from which the shot clears ("to-window") and stands there
        /// ("window"), kneeling at the sill, seeing the enemy; with WindowShooting off he never does.
        /// </summary>
        [Fact]
        public void AShooterCutOffByAWallGoesToAWindowUnlessWindowShootingIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.WindowShooting.Value = on;
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(-0.6f, 0f, -8.4f), true);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 14f), false, 1000f);
                GameHost.Possess(foe);
                GameHost.StartBattle();
                for (int i = 0; i < 40 && !RangedCoverLast.Knows(h, shooter, foe); i++) RangedCoverLast.Modes(h, shooter, 0.05f);
                Assert.True(RangedCoverLast.Knows(h, shooter, foe));  // he has seen the enemy
                // a wall with a window (sill 0.9 m, lintel 2.2 m) between x 0 and 2
                GameHost.AddBox(new Vector3(-5f, 1.5f, -7f), new Vector3(10f, 3f, 0.4f));
                GameHost.AddBox(new Vector3(6f, 1.5f, -7f), new Vector3(8f, 3f, 0.4f));
                GameHost.AddBox(new Vector3(1f, 0.45f, -7f), new Vector3(2f, 0.9f, 0.4f));
                GameHost.AddBox(new Vector3(1f, 2.6f, -7f), new Vector3(2f, 0.8f, 0.4f));
                GameHost.RebuildNav();
                Vector3 start = shooter.data.mainRig.position, aim = foe.data.mainRig.position + Vector3.up * 0.1f;
                Assert.True(Physics.Linecast(start + Vector3.up * 0.55f, aim, GameHost.MapMask));   // cut off where he stands
                bool atWindow = false;
                List<string> modes = RangedCoverLast.Modes(h, shooter, 2.4f, a =>
                {
                    if (a.mode != "window" || atWindow) return;
                    atWindow = true;
                    Assert.True(RangedCoverLast.Flat(a.pos - a.winSpot).magnitude <= 0.6f);
                    Assert.False(Physics.Linecast(a.winSpot + Vector3.up * 1.45f, aim, GameHost.MapMask));
                    Assert.True(a.winKneel && a.postureForce == 1);
                });
                Assert.True(on == modes.Contains("to-window"), on + " " + string.Join(" ", modes));
                Assert.True(on == atWindow, on + " " + string.Join(" ", modes));
                if (on)
                {
                    Assert.True(modes.IndexOf("to-window") < modes.IndexOf("window"), string.Join(" ", modes));
                    Assert.True(shooter.data.CanSeeTarget);
                }
            }
        }
    }

    /// <summary>Cover, crossfire.</summary>
    public class CoverAlarmLastTests
    {
        /// <summary>
        /// Two low walls at the same distance from a shooter: one hides him at about the same angle to the
        /// enemy as a mate's cover, the other at a wide angle. With Crossfire he picks the wide-angle wall
        /// (50° to 130° from the mate's, seen from the enemy); without it the other one.
        /// </summary>
        [Fact]
        public void WithCrossfireAShooterTakesCoverAtAnotherAngleThanHisMate()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.Crossfire.Value = on;
                Harness.C.OffAngles.Value = false;                    // the enemy's facing does not count
                GameHost.AddBox(new Vector3(10f, 1.5f, -0.3f), new Vector3(2f, 3f, 0.4f));   // the mate's wall
                GameHost.AddBox(new Vector3(3f, 0.6f, 0.8f), new Vector3(2f, 1.2f, 0.4f));
                GameHost.AddBox(new Vector3(-3f, 0.6f, 0.8f), new Vector3(2f, 1.2f, 0.4f));
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(0.5f, 0f, 0f), true);
                Unit mate = GameHost.SpawnUnit(0, new Vector3(10f, 0f, -1f), true);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 10f), true, 1000f);
                foreach (Unit u in new[] { shooter, mate, foe }) u.WeaponHandler.rightWeapon.internalCounter = 0f;
                GameHost.Possess(foe);
                GameHost.StartBattle();
                Vector3 foePos = foe.data.mainRig.position;
                Agent a = null;
                for (int i = 0; i < 20 && (a == null || !a.hasCoverSpot); i++)
                {
                    // the mate holds his cover behind the tall wall (he can't see the enemy from there)
                    Agent m = RangedCover.Agent(h, mate);
                    if (m != null)
                    {
                        RangedCoverMore.Traits(m);
                        m.hasCoverSpot = m.hasThreatPos = true; m.hasPeek = false;
                        m.coverSpot = new Vector3(10f, 0f, -1f); m.threatPos = foePos;
                    }
                    Host.Step(0.05f);
                    a = RangedCover.Agent(h, shooter);
                    RangedCoverMore.Traits(a);
                }
                Assert.True(a.hasCoverSpot && a.lowWall);
                float angle = Vector3.Angle(RangedCoverLast.Flat(a.coverSpot - foePos), RangedCoverLast.Flat(new Vector3(10f, 0f, -1f) - foePos));
                if (on) Assert.InRange(angle, 50f, 130f);
                else Assert.True(angle < 50f, $"{angle} {a.coverSpot}");
            }
        }

        /// <summary>
        /// A shooter reloading behind a wall ("reload-cover") whose enemy, as a mate next to him reports, is
        /// looking right at the corner he would peek from, waits in cover once loaded ("wait-peek", stopped
        /// at the spot) for up to his peekWaitMax and then peeks; with UnexpectedAngles off he peeks as soon
        /// as he is loaded.
        /// </summary>
        [Fact]
        public void ALoadedShooterWaitsInCoverWhileTheEnemyWatchesHisCornerUnlessUnexpectedAnglesIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.OffAngles.Value = on;
                Harness.C.CornerAmbushChance.Value = 0f;
                Harness.C.WindowShooting.Value = false;
                GameHost.AddBox(new Vector3(1.5f, 1.25f, -8f), new Vector3(1.2f, 2.5f, 0.4f));
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -10f), true);
                Unit spotter = GameHost.SpawnUnit(0, new Vector3(-1.2f, 0f, -11f), true);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 15f), true, 1000f);   // faces the shooters
                foreach (Unit u in new[] { shooter, spotter, foe }) u.WeaponHandler.rightWeapon.internalCounter = 0f;
                Weapon gun = shooter.WeaponHandler.rightWeapon;
                gun.internalCooldown = 3.5f;                          // a slow reload: he is in cover before it ends
                GameHost.Possess(foe);
                GameHost.StartBattle();
                float loaded = -1f, waitedFrom = -1f, peekedAt = -1f;
                List<string> modes = RangedCoverLast.Modes(h, shooter, 5.2f, a =>
                {
                    RangedCoverMore.Traits(RangedCover.Agent(h, spotter));
                    a.peekWaitMax = 1f;
                    if (loaded < 0f && !gun.IsOnCooldown()) loaded = Time.time;
                    if (a.mode == "wait-peek" && waitedFrom < 0f)
                    {
                        waitedFrom = Time.time;
                        Assert.True(a.forceStop && Vector3.Distance(RangedCoverLast.Flat(a.pos), RangedCoverLast.Flat(a.coverSpot)) < 0.7f);
                    }
                    if (a.mode == "peek" && peekedAt < 0f) peekedAt = Time.time;
                });
                Assert.True(modes.Contains("reload-cover"), string.Join(" ", modes));
                Assert.True(loaded > 0f && peekedAt > loaded, $"{loaded} {peekedAt} {string.Join(" ", modes)}");
                Assert.Equal(on, waitedFrom > 0f);
                if (on) Assert.InRange(peekedAt - waitedFrom, 0.9f, 1.3f);      // waited his peekWaitMax
                else Assert.True(peekedAt - loaded < 0.3f, $"{loaded} {peekedAt}");
            }
        }
    }
}
