using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace TacticalSquads.Tests
{
    /// <summary>Helpers of this file: set traits, an agent's intel, a hidden enemy.</summary>
    internal static class RangedCoverMore
    {
        /// <summary>Sets the agent's traits (seeded from instance IDs, which depend on what ran before).</summary>
        public static void Traits(Agent a)
        {
            if (a == null) return;
            a.courage = 1f; a.loyalty = a.discipline = a.caution = a.smarts = 0.6f; a.side = 1;
        }

        /// <summary>What the unit's agent knows of the enemy now (the plug-in's Intel), null for nothing.</summary>
        public static Sighting Intel(Harness h, Unit who, Unit enemy)
        {
            object[] args = { RangedCover.Agent(h, who), RangedCover.Agent(h, enemy), Harness.C.IntelMemory.Value, null };
            return (bool)AccessTools.Method(typeof(Brain), "Intel").Invoke(h.Brain, args) ? (Sighting)args[3] : null;
        }

        /// <summary>Hides the enemy: puts it behind a long tall wall across the field, far from where it stood.</summary>
        public static void HideBehindWall(Unit foe, float wallZ)
        {
            GameHost.AddBox(new Vector3(0f, 2f, wallZ), new Vector3(40f, 4f, 1f));
            foe.data.mainRig.position = new Vector3(0f, 0.9f, wallZ + 4f);
        }
    }

    /// <summary>Ranged tactics, the parts not covered by RangedTacticsTests.</summary>
    public class RangedTacticsMoreTests
    {
        /// <summary>
        /// An archer shoots up at an enemy on a tower: with BetterArcAim the arrow leaves at the pitch that
        /// brings its arc through the aimed point; without it the game's own aim (flat-ground compensation)
        /// falls short.
        /// </summary>
        [Fact]
        public void ArcherCorrectsTheArcForTheHeightOfTheTargetUnlessBetterArcAimIsOff()
        {
            var miss = new Dictionary<bool, float>();
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.BetterArcAim.Value = on;
                GameHost.AddBox(new Vector3(0f, 4f, 10f), new Vector3(4f, 8f, 4f), "Tower");
                Unit archer = GameHost.SpawnUnit(Team.Red, new Vector3(0f, 0f, -12f), UnitKind.Archer);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 8f, 8.6f), false);
                GameHost.Possess(foe);                                  // stands still up there
                var bow = (RangeWeapon)archer.WeaponHandler.rightWeapon;
                bow.spread = 0f;
                bow.internalCounter = 0f;                               // the plug-in runs before the first shot
                GameHost.StartBattle();
                MoveTransform arrow = null;
                Vector3 aim = default(Vector3);
                for (int i = 0; i < 200 && arrow == null; i++)
                {
                    Host.Step(0.02f);
                    foreach (MoveTransform m in Object.FindObjectsOfType<MoveTransform>())
                        if (m.gameObject.activeSelf && m.velocity.sqrMagnitude > 1f) { arrow = m; aim = foe.data.mainRig.position; }
                }
                Assert.NotNull(arrow);
                // the arrow's height where its arc reaches the target's distance
                Vector3 p = arrow.transform.position, v = arrow.velocity;
                float t = new Vector2(aim.x - p.x, aim.z - p.z).magnitude / new Vector2(v.x, v.z).magnitude;
                miss[on] = p.y + v.y * t - 0.5f * arrow.gravity * t * t - aim.y;
            }
            Assert.True(Mathf.Abs(miss[true]) < 0.15f, $"corrected arc misses by {miss[true]}");
            Assert.True(miss[false] < -0.15f, $"game's own arc misses by {miss[false]}");
        }

        /// <summary>
        /// A rifleman sees his target over a low wall that blocks his barrel's line: he holds fire for the
        /// 3 s patience, then fires anyway; with PickShotMoment off he fires as soon as he is loaded. A crate
        /// right at the muzzle keeps him from firing even with PickShotMoment off.
        /// </summary>
        [Fact]
        public void RiflemanHoldsFireWhileTerrainOrAnObstacleAtTheMuzzleBlocksTheShot()
        {
            float FirstShot(bool pickMoment, bool crate, float seconds)
            {
                var h = new Harness();
                Harness.C.Accuracy.Value = pickMoment;
                if (crate) GameHost.AddBox(new Vector3(0.25f, 0.65f, -8f), new Vector3(1f, 1.3f, 0.3f));
                else GameHost.AddBox(new Vector3(0f, 0.7f, 0f), new Vector3(6f, 1.4f, 0.4f));
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -10f), true);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 10f), false);
                GameHost.Possess(foe);
                shooter.WeaponHandler.rightWeapon.internalCounter = 0f;     // loaded at 2 s
                GameHost.StartBattle();
                for (int i = 0; i < Mathf.RoundToInt(seconds / 0.02f); i++)
                {
                    Host.Step(0.02f);
                    Assert.True(shooter.data.CanSeeTarget);                // the head sees over it all along
                    if (GameHost.Attacks(shooter) > 0) return Time.time;
                }
                return float.PositiveInfinity;
            }
            float held = FirstShot(true, false, 4f);
            Assert.InRange(held, 3f, 3.6f);                 // loaded at 2 s, held for 3 s from the first blocked check
            Assert.InRange(FirstShot(false, false, 3f), 2f, 2.2f);
            Assert.Equal(float.PositiveInfinity, FirstShot(false, true, 3.2f));
        }

        /// <summary>
        /// A shooter in range of a seen target, standing, gets down to shoot: a rifleman who likes lying goes
        /// prone, an archer (an arcing bow) only kneels; with ShootPosture off both stand.
        /// </summary>
        [Fact]
        public void ShootersKneelOrLieDownToShootUnlessShootPostureIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.ShootPosture.Value = on;
                Unit rifle = GameHost.SpawnUnit(Team.Red, new Vector3(-3f, 0f, -11f), UnitKind.Ranged);
                Unit bow = GameHost.SpawnUnit(Team.Red, new Vector3(3f, 0f, -10f), UnitKind.Archer);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 10f), false);
                GameHost.Possess(foe);
                GameHost.StartBattle();
                Host.Run(0.3f);
                foreach (Unit u in new[] { rifle, bow }) RangedCover.Agent(h, u).pronePref = 1;
                Host.Run(1.5f);
                Agent r = RangedCover.Agent(h, rifle), b = RangedCover.Agent(h, bow);
                Assert.True(rifle.data.inRange && bow.data.inRange);
                Assert.Equal(on ? 2 : 0, r.posture);
                Assert.Equal(on ? 1 : 0, b.posture);
            }
        }

        /// <summary>
        /// Suppression: a fast shooter whose seen target ducks out of sight keeps on it in "suppress" mode;
        /// a rifleman under a volley from three enemies is pinned (suppression of 3 or more). With
        /// SuppressionFire off neither happens.
        /// </summary>
        [Fact]
        public void SuppressionFireAndPinningUnlessSuppressionFireIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.Suppression.Value = on;
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -12f), true);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 12f), true);
                foreach (Unit u in new[] { shooter, foe }) u.WeaponHandler.rightWeapon.internalCounter = 0f;
                shooter.WeaponHandler.rightWeapon.internalCooldown = 1f;      // a fast shooter
                GameHost.StartBattle();
                Host.Run(1f);
                RangedCoverMore.HideBehindWall(foe, 20f);
                Assert.Equal(on, RangedCover.Modes(h, shooter, 1.2f).Contains("suppress"));

                h = new Harness();
                Harness.C.Suppression.Value = on;
                Unit pinned = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -12f), true, 1000f);
                for (int i = 0; i < 3; i++) GameHost.SpawnUnit(1, new Vector3(-3f + 3f * i, 0f, 12f), true);
                GameHost.StartBattle();
                Host.Run(0.4f);                                   // the three shots have passed him
                Agent a = RangedCover.Agent(h, pinned);
                if (on) Assert.True(a.suppression >= 2.8f, $"{a.suppression}");
                else Assert.Equal(0f, a.suppression);
            }
        }

        /// <summary>
        /// A shooter under fire with a wall beside him reloads behind it ("reload-cover"), at a spot the wall
        /// hides from the enemy, holding fire while his weapon is on cooldown.
        /// </summary>
        [Fact]
        public void AShooterInCoverReloadsBehindTheWallHoldingFire()
        {
            var h = new Harness();
            Harness.C.CornerAmbushChance.Value = 0f;
            GameHost.AddBox(new Vector3(1.5f, 1.25f, -8f), new Vector3(1.2f, 2.5f, 0.4f));
            Unit shooter = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -10f), true, 1000f);   // hits don't knock him down
            Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 15f), true);
            GameHost.StartBattle();
            bool reloadedInCover = false;
            for (int i = 0; i < 200 && !reloadedInCover; i++)
            {
                Host.Step(0.05f);
                Agent a = RangedCover.Agent(h, shooter);
                if (a == null) continue;
                RangedCoverMore.Traits(a);
                RangedCoverMore.Traits(RangedCover.Agent(h, foe));
                if (a.mode == "reload-cover")
                {
                    reloadedInCover = true;
                    Assert.True(shooter.WeaponHandler.rightWeapon.IsOnCooldown() && a.holdFire);
                    Assert.True(Physics.Linecast(foe.data.mainRig.position, a.coverSpot + Vector3.up * 0.9f, GameHost.MapMask));
                }
            }
            Assert.True(reloadedInCover);
        }

        /// <summary>
        /// An archer on a roof behind a 1 m parapet, with his target below in range and in sight over it, stands
        /// still on the roof and fires ("roof-fire") instead of walking down; with RoofShooters off he does not.
        /// </summary>
        [Fact]
        public void AShooterOnARoofStaysUpAndFiresUnlessRoofShootersIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.RoofShooters.Value = on;
                GameHost.AddBox(new Vector3(0f, 3f, -10f), new Vector3(4f, 6f, 4f), "House");
                GameHost.AddBox(new Vector3(0f, 6.5f, -8.1f), new Vector3(4f, 1f, 0.2f), "Parapet");
                Unit archer = GameHost.SpawnUnit(Team.Red, new Vector3(0f, 6f, -9f), UnitKind.Archer);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 8f), false);
                GameHost.StartBattle();
                HashSet<string> modes = RangedCover.Modes(h, archer, 1f);
                Assert.Equal(on, modes.Contains("roof-fire"));
                if (on) Assert.True(RangedCover.Agent(h, archer).forceStop && archer.data.mainRig.position.y > 5f && archer.data.CanSeeTarget);
            }
        }
    }

    /// <summary>Cover and alarms, the parts not covered by CoverAlarmTests.</summary>
    public class CoverAlarmMoreTests
    {
        /// <summary>
        /// A soldier dies where no teammate sees it; a teammate who later comes upon the body tenses up, looks
        /// out beyond it and learns the place as a contact, and so does a mate within earshot; with
        /// FoundBodyAlarm off nobody reacts.
        /// </summary>
        [Fact]
        public void AFoundBodyMakesTheFinderAndMatesTenseUnlessFoundBodyAlarmIsOff()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Harness.C.FoundBodyAlarm.Value = on;
                GameHost.AddBox(new Vector3(20f, 2f, 0f), new Vector3(1f, 4f, 100f));   // the enemy is out of sight
                Unit victim = GameHost.SpawnUnit(0, new Vector3(-16f, 0f, 0f), false);
                Unit finder = GameHost.SpawnUnit(0, new Vector3(-30f, 0f, 0f), false);
                Unit mate = GameHost.SpawnUnit(0, new Vector3(-33f, 0f, 4f), false);
                GameHost.SpawnUnit(1, new Vector3(45f, 0f, 0f), false);
                GameHost.StartBattle();
                Host.Run(0.3f);
                GameHost.Kill(victim);
                Host.Run(0.2f);
                Vector3 body = victim.data.mainRig.position;
                // the finder comes upon the body, facing it
                finder.data.mainRig.position = body + new Vector3(-6f, 0f, 0f);
                Host.Run(0.6f);
                Agent f = RangedCover.Agent(h, finder), m = RangedCover.Agent(h, mate);
                float now = Time.time;
                if (on)
                {
                    Assert.True(f.tenseUntil > now && m.tenseUntil > now);
                    Assert.True(now - f.alarmAt < 0.7f);
                    Assert.True(f.alarmPos.x > body.x + 6f);        // looks out past the body, where the killer may be
                    Assert.True(Vector3.Distance(f.ctPos, body) < 1.5f && Vector3.Distance(m.ctPos, body) < 1.5f);
                    Assert.Equal(f.ctId, m.ctId);
                }
                else
                {
                    Assert.True(f.tenseUntil <= now && m.tenseUntil <= now);
                    Assert.True(Vector3.Distance(f.ctPos, body) > 1.5f);
                }
            }
        }

        /// <summary>
        /// A shooter who saw an enemy remembers the spot where he last saw him after the enemy is gone from
        /// sight (not where the enemy is now), for EnemyMemory seconds and no longer.
        /// </summary>
        [Fact]
        public void ASeenEnemyIsRememberedWhereLastSeenForEnemyMemorySeconds()
        {
            foreach (float memory in new[] { 4f, 30f })
            {
                var h = new Harness();
                Harness.C.IntelMemory.Value = memory;
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -12f), true);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 12f), true);
                foreach (Unit u in new[] { shooter, foe }) u.WeaponHandler.rightWeapon.internalCounter = 0f;   // no shots yet
                GameHost.StartBattle();
                Host.Run(1f);
                Vector3 seenAt = foe.data.mainRig.position;
                Sighting s = RangedCoverMore.Intel(h, shooter, foe);
                Assert.True(s != null && Flat(s.pos, seenAt) < 1f, $"{s?.pos} {s?.at} {seenAt}");
                float lost = Time.time;
                RangedCoverMore.HideBehindWall(foe, 20f);
                Host.Run(2f);
                Assert.False(shooter.data.CanSeeTarget);
                s = RangedCoverMore.Intel(h, shooter, foe);
                Assert.True(s != null && Flat(s.pos, seenAt) < 1f && s.at <= lost);
                Assert.True(Flat(foe.data.mainRig.position, seenAt) > 8f);
                Host.Run(2.5f);                                  // 4.5 s after the last sight
                Assert.Equal(memory > 4.5f, RangedCoverMore.Intel(h, shooter, foe) != null);
            }
        }

        /// <summary>
        /// A shooter in cover at a wall's corner, facing an enemy shooter, lies in wait at the corner (standing
        /// still, the ambush clock running) when he plans an ambush (CornerAmbushChance 1); with
        /// CornerAmbushChance 0 he peeks out instead and never lies in wait.
        /// </summary>
        [Fact]
        public void AShooterAtACornerLiesInAmbushWhenHePlansOneElseHePeeks()
        {
            foreach (float chance in new[] { 1f, 0f })
            {
                var h = new Harness();
                Harness.C.CornerAmbushChance.Value = chance;
                GameHost.AddBox(new Vector3(1.5f, 1.25f, -8f), new Vector3(1.2f, 2.5f, 0.4f));
                Unit shooter = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -10f), true);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 15f), true);
                foreach (Unit u in new[] { shooter, foe }) u.WeaponHandler.rightWeapon.internalCounter = 0f;   // the plug-in thinks first
                GameHost.StartBattle();
                var modes = new List<string>();
                bool ambushed = false;
                for (int i = 0; i < 120; i++)
                {
                    Host.Step(0.05f);
                    Agent a = RangedCover.Agent(h, shooter);
                    if (a == null) continue;
                    RangedCoverMore.Traits(a);                   // courage 1: no extra ambush chance from fear
                    RangedCoverMore.Traits(RangedCover.Agent(h, foe));
                    if (modes.Count == 0 || modes[modes.Count - 1] != a.mode) modes.Add(a.mode);
                    if (a.mode == "corner-ambush" && a.cornerAmbushSince >= 0f && a.forceStop) ambushed = true;
                }
                if (chance > 0f)
                {
                    Assert.True(ambushed, string.Join(" ", modes));
                }
                else
                {
                    Assert.True(modes.Contains("peek"), string.Join(" ", modes));
                    Assert.DoesNotContain("corner-ambush", modes);
                }
            }
        }

        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }
}
