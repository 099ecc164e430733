using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;
using Xunit;

namespace TacticalSquads.Tests
{
    /// <summary>What the movement, team and close-quarters tests share: the plug-in's agents, bubbles and stepping.</summary>
    internal static class Jd
    {
        public static Cfg C => TacticalPlugin.C;

        public static T F<T>(object o, string name) => (T)AccessTools.Field(o.GetType(), name).GetValue(o);
        public static T BF<T>(string name) => (T)AccessTools.Field(typeof(Brain), name).GetValue(Brain.Instance);
        public static T SF<T>(string name) => (T)AccessTools.Field(typeof(Brain), name).GetValue(null);

        /// <summary>The plug-in's agent of the unit (null before it saw the unit).</summary>
        public static Agent A(Unit u)
        {
            var d = BF<Dictionary<UnitAPI, Agent>>("m_byApi");
            return d.TryGetValue(u.api, out Agent a) ? a : null;
        }

        /// <summary>Steps 0.02 s frames until cond holds (true) or the time is up (false).</summary>
        public static bool RunUntil(float seconds, Func<bool> cond)
        {
            for (float t = 0f; t < seconds; t += 0.02f)
            {
                Host.Step();
                if (cond()) return true;
            }
            return false;
        }

        /// <summary>The texts of the speech bubbles now over the unit's head.</summary>
        public static List<string> Bubbles(Unit u)
        {
            var list = new List<string>();
            foreach (object b in BF<System.Collections.IList>("m_bubbles"))
                if (F<Agent>(b, "agent")?.unit == u) list.Add(F<string>(b, "text"));
            return list;
        }

        /// <summary>Every bubble now shown (over any head) whose text is one of the pool's lines.</summary>
        public static bool SaidFrom(string pool)
        {
            string[] lines = SF<string[]>(pool);
            foreach (object b in BF<System.Collections.IList>("m_bubbles"))
                if (Array.IndexOf(lines, F<string>(b, "text")) >= 0) return true;
            return false;
        }
    }

    /// <summary>Team tactics.</summary>
    public class TeamTacticsTests
    {
        /// <summary>
        /// Melee enemies running at our shooters are evidence; enough of it sets the army's answer
        /// (vsCharge on every soldier), a leader calls it out and the status line names it. With
        /// Adaptation off the same fight teaches nothing.
        /// </summary>
        [Fact]
        public void RunsAtOurShootersAreLearnedAndCalledOut()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Adaptation.Value = on;
                Jd.C.AdaptSpeed.Value = 3f;
                var shooters = new List<Unit>();
                for (int i = 0; i < 3; i++) shooters.Add(GameHost.SpawnUnit(0, new Vector3(-2f + i * 2f, 0f, -10f), true));
                for (int i = 0; i < 4; i++) GameHost.SpawnUnit(1, new Vector3(-3f + i * 2f, 0f, -3f), false);
                GameHost.StartBattle();
                bool learned = Jd.RunUntil(3f, () => Jd.A(shooters[0])?.ad.vsCharge == true);
                Assert.Equal(on, learned);
                var mem = Jd.BF<AdaptMemory[]>("m_adapt")[0];
                Assert.Equal(on, mem.vsCharge);
                Assert.True(mem.charge >= (on ? 12f : 0f) && (on || mem.charge == 0f));
                Host.Step();
                Assert.Equal(on, Jd.SaidFrom("s_adCharge"));
                Assert.Equal(on, Host.ScreenText().Contains("runs at our shooters"));
            }
        }
        /// <summary>
        /// Three friends who see ten enemies fall back together to a better spot ("to-better-spot",
        /// away from the enemy) and one of them stays as rear guard. With OutnumberedFallback off
        /// they hold; with RearGuardRetreat off nobody stays behind.
        /// </summary>
        [Fact]
        public void OutnumberedGroupFallsBackWithARearGuard()
        {
            foreach (int variant in new[] { 0, 1, 2 })   // 0 all on, 1 no fallback, 2 no rear guard
            {
                var h = new Harness();
                Jd.C.Formation.Value = false;
                Jd.C.Cockiness.Value = 0f;
                Jd.C.Fallback.Value = variant != 1;
                Jd.C.RearGuard.Value = variant != 2;
                var ours = new List<Unit>();
                for (int i = 0; i < 3; i++) ours.Add(GameHost.SpawnUnit(0, new Vector3(-2f + i * 2f, 0f, -5f), false, 1000f));
                for (int i = 0; i < 10; i++) GameHost.SpawnUnit(1, new Vector3(-9f + i * 2f, 0f, 22f), true);
                GameHost.StartBattle();
                Agent back = null;
                bool fell = Jd.RunUntil(3f, () => ours.Exists(u => (back = Jd.A(u)) != null && back.mode == "to-better-spot" && back.loneOut));
                Assert.Equal(variant != 1, fell);
                if (variant == 1) continue;
                Assert.True(back.loneGoal.z < back.pos.z - 2f, "the spot lies away from the enemy");
                Host.Step();
                Assert.True(ours.Count(u => Jd.A(u).loneOut) >= 2, "the neighbours go along");
                Assert.Equal(variant == 0, ours.Exists(u => Jd.A(u).rearActive));
            }
        }

        /// <summary>
        /// A volley of four rifle rounds from 26 m whizzing past our men is evidence of long-range fire: the army
        /// learns it (vsFire, which also lets its men rush from further out) and a leader says so.
        /// </summary>
        [Fact]
        public void LongRangeNearMissesAreLearned()
        {
            var h = new Harness();
            Jd.C.AdaptSpeed.Value = 3f;
            var ours = new List<Unit>();
            for (int i = 0; i < 3; i++) ours.Add(GameHost.SpawnUnit(0, new Vector3(-2f + i * 2f, 0f, -12f), false, 1000f));
            for (int i = 0; i < 4; i++) GameHost.SpawnUnit(1, new Vector3(-3f + i * 2f, 0f, 14f), true);
            GameHost.StartBattle();
            Assert.True(Jd.RunUntil(3f, () => Jd.A(ours[0])?.ad.vsFire == true));
            var mem = Jd.BF<AdaptMemory[]>("m_adapt");
            Assert.True(mem[0].fire >= 12f);
            Assert.False(mem[1].vsFire);
            Host.Step();
            Assert.True(Jd.SaidFrom("s_adFire"));
        }

        /// <summary>
        /// A shooter whom a swordsman runs at steps back from him ("kite", to a spot further from
        /// the runner) and shoots again; with ranged tactics off he stands.
        /// </summary>
        [Fact]
        public void ShooterStepsBackFromAMeleeRunner()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.RangedTactics.Value = on;
                Unit s = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -10f), true);
                Unit e = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 4f), false, 1000f);
                GameHost.StartBattle();
                Agent a = null;
                bool kite = Jd.RunUntil(4f, () => (a = Jd.A(s))?.mode == "kite");
                Assert.Equal(on, kite);
                if (!on) continue;
                Vector3 ep = Jd.A(e).pos;
                Assert.True(Vector3.Distance(a.kiteGoal, ep) > Vector3.Distance(a.pos, ep) + 1f, "away from the runner");
            }
        }

        /// <summary>
        /// After the group has fallen back and regroups, most of the enemy falls: the group now
        /// outweighs what it sees and counter-attacks the nearest enemy. With CounterAttack off it
        /// stays in its regroup.
        /// </summary>
        [Fact]
        public void RegroupedGroupCounterAttacksWhenTheOddsTurn()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Formation.Value = false;
                Jd.C.Cockiness.Value = 0f;
                Jd.C.CounterAttack.Value = on;
                var ours = new List<Unit>();
                for (int i = 0; i < 3; i++) ours.Add(GameHost.SpawnUnit(0, new Vector3(-2f + i * 2f, 0f, -5f), false, 1000f));
                var theirs = new List<Unit>();
                // eight shooters hold at range; two swordsmen follow the group
                for (int i = 0; i < 10; i++) theirs.Add(GameHost.SpawnUnit(1, new Vector3(-9f + i * 2f, 0f, 22f), i < 8));
                GameHost.StartBattle();
                Agent r = null;
                Assert.True(Jd.RunUntil(12f, () => ours.Exists(u => (r = Jd.A(u)) != null && r.regroupUntil > Time.time)), "falls back and regroups");
                for (int i = 0; i < 8; i++) GameHost.Kill(theirs[i]);
                bool counter = Jd.RunUntil(2f, () => r.counterTarget != null && Time.time < r.counterUntil);
                Assert.Equal(on, counter);
                if (!on) continue;
                Assert.Contains(r.counterTarget.unit, theirs.Skip(8));
                Assert.Same(r.counterTarget, r.focusTarget);
            }
        }

        /// <summary>
        /// A squad that sees an enemy squad walking at it from 60 m sets up a siege: its members
        /// are registered in one siege and go to hidden spots. With SquadSiege off nothing starts.
        /// </summary>
        [Fact]
        public void ApproachingEnemyMeetsASiege()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Siege.Value = on;
                Jd.C.SiegeChance.Value = 1f;
                var ours = new List<Unit>();
                for (int i = 0; i < 3; i++) ours.Add(GameHost.SpawnUnit(0, new Vector3(-2f + i * 2f, 0f, -30f), false));
                for (int i = 0; i < 3; i++) GameHost.SpawnUnit(1, new Vector3(-2f + i * 2f, 0f, 30f), false);
                GameHost.StartBattle();
                bool set = Jd.RunUntil(5f, () => ours.TrueForAll(u => Jd.A(u)?.siege != null));
                Assert.Equal(on, set);
                var sieges = Jd.BF<System.Collections.Generic.List<SiegeState>[]>("m_sieges");
                Assert.Equal(on ? 1 : 0, sieges[0].Count);
                if (on) Assert.Same(sieges[0][0], Jd.A(ours[1]).siege);
            }
        }

        /// <summary>
        /// A cavalryman in front of the enemy's main body rides round it toward its flank
        /// ("hammer": the goal lies further round the enemy's side than he is); with CavalryHammer
        /// off he does not.
        /// </summary>
        [Fact]
        public void CavalryRidesRoundToTheEnemyFlank()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Cavalry.Value = on;
                Jd.C.Formation.Value = false;
                Unit rider = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -15f), false);
                GameHost.Mount(rider);
                for (int i = 0; i < 6; i++) GameHost.SpawnUnit(0, new Vector3(-5f + i * 2f, 0f, -19f), false);
                for (int i = 0; i < 6; i++) GameHost.SpawnUnit(1, new Vector3(-5f + i * 2f, 0f, 15f), false);
                GameHost.StartBattle();
                Agent a = null;
                bool hammer = Jd.RunUntil(2f, () => (a = Jd.A(rider))?.mode == "hammer");
                Assert.Equal(on, hammer);
                if (!on) continue;
                TeamState enemy = Jd.BF<TeamState[]>("m_teams")[1];
                Vector3 c = enemy.main.center, f = enemy.front;
                float Ang(Vector3 p) { Vector3 d = p - c; d.y = 0f; return Vector3.Angle(f, d); }
                Assert.True(Ang(a.navDest) > Ang(a.pos) + 10f, "the goal is round the enemy's side");
            }
        }

        /// <summary>
        /// Armies that start far apart (a big map) split into small groups of 2-3 with their own
        /// routes ("patrol"); with SmallGroupsOnBigMaps off they stay whole.
        /// </summary>
        [Fact]
        public void BigMapArmiesSplitIntoPatrols()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Patrols.Value = on;
                Jd.C.PatrolMapDist.Value = 40f;
                var ours = new List<Unit>();
                for (int i = 0; i < 6; i++) ours.Add(GameHost.SpawnUnit(0, new Vector3(-5f + i * 2f, 0f, -40f), false));
                for (int i = 0; i < 6; i++) GameHost.SpawnUnit(1, new Vector3(-5f + i * 2f, 0f, 40f), false);
                GameHost.StartBattle(size: 120f);
                bool split = Jd.RunUntil(2f, () => ours.TrueForAll(u => Jd.A(u)?.patrol != null));
                Assert.Equal(on, split);
                var groups = Jd.BF<List<PatrolGroup>[]>("m_patrols")[0];
                Assert.Equal(on, groups.Count >= 2);
                foreach (PatrolGroup g in groups) Assert.InRange(g.m.Count, 2, 4);
                if (on) Assert.True(ours.Exists(u => Jd.A(u).mode.StartsWith("patrol")));
            }
        }
    }

    /// <summary>Movement.</summary>
    public class MovementTests
    {
        /// <summary>
        /// A unit walking at a flight of 0.2 m steps finds the step ahead (up, its height) and
        /// the assist lifts its body onto it; with StairAssist off nothing is probed and the body
        /// stays down at the first step.
        /// </summary>
        [Fact]
        public void StepsAheadAreFoundAndClimbed()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.StairAssist.Value = on;
                for (int i = 0; i < 6; i++)
                    GameHost.AddBox(new Vector3(0f, 0.1f + i * 0.1f, 2f + i * 0.3f + (6 - i) * 0.15f), new Vector3(40f, 0.2f + i * 0.2f, (6 - i) * 0.3f), "Step");
                Unit u = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -2f), false);
                GameHost.SpawnUnit(1, new Vector3(0f, 0f, 30f), false);
                GameHost.StartBattle(navGraph: false);
                float rise = 0f, top = 0f;
                Jd.RunUntil(2.5f, () =>
                {
                    Agent a = Jd.A(u);
                    if (a != null && a.stairDir == 1) rise = a.stairRise;
                    top = Mathf.Max(top, u.data.mainRig.position.y);
                    return false;
                });
                if (on) Assert.InRange(rise, 0.15f, 0.25f); else Assert.Equal(0f, rise);
                Assert.Equal(on, top > 1.05f);
            }
        }

        /// <summary>
        /// A squad that knows of no enemy (he is far away behind a wall) goes roaming toward a goal
        /// the plug-in picks, and walks toward it; with Roaming off nobody roams.
        /// </summary>
        [Fact]
        public void SquadWithoutContactRoams()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Roam.Value = on;
                Jd.C.TeamSearch.Value = false;
                GameHost.AddBox(new Vector3(0f, 2f, 0f), new Vector3(60f, 4f, 1f));
                var us = new List<Unit>();
                for (int i = 0; i < 3; i++) us.Add(GameHost.SpawnUnit(0, new Vector3(-2f + i * 2f, 0f, -20f), false));
                GameHost.SpawnUnit(1, new Vector3(0f, 0f, 35f), false);
                GameHost.StartBattle();
                Agent a = null;
                bool roams = Jd.RunUntil(3f, () => us.Exists(x => (a = Jd.A(x)) != null && a.hasRoam && a.mode.StartsWith("roam")));
                Assert.Equal(on, roams);
                if (!on) continue;
                Vector3 goal = a.roamGoal;
                float d0 = Vector3.Distance(Flat(a.pos), Flat(goal));
                Host.Run(1f);
                Assert.True(Vector3.Distance(Flat(a.pos), Flat(goal)) < d0 - 0.5f || Flat(a.roamGoal) != Flat(goal), "walks to the goal");
            }
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// After a first skirmish, with the enemy out of sight, the team builds the search grid,
        /// forms search groups and the group leader heads for a point of his group's square; with
        /// SearchGrid off no grid is built.
        /// </summary>
        [Fact]
        public void TeamSearchSweepsTheGridBySquares()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.SearchGrid.Value = on;
                GameHost.AddBox(new Vector3(0f, 2f, 0f), new Vector3(60f, 4f, 1f));
                var us = new List<Unit>();
                for (int i = 0; i < 4; i++) us.Add(GameHost.SpawnUnit(0, new Vector3(-3f + i * 2f, 0f, -20f), false));
                Unit e = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 35f), false);
                GameHost.StartBattle();
                Host.Run(0.5f);
                GameHost.Damage(us[0], 10f);      // the first skirmish: a wound
                bool searching = Jd.RunUntil(on ? 6f : 3f, () =>
                {
                    var blocks = Jd.BF<System.Collections.IList>("m_blocks");
                    if (blocks == null) return false;
                    foreach (Unit x in us)
                    {
                        Agent a = Jd.A(x);
                        if (a?.sg == null || a.sg.leader != a || a.sg.cur < 0 || !a.hasRoam) continue;
                        var b = (SearchBlock)blocks[a.sg.cur];
                        return a.roamGoal.x >= b.x0 - 1f && a.roamGoal.x <= b.x1 + 1f && a.roamGoal.z >= b.z0 - 1f && a.roamGoal.z <= b.z1 + 1f;
                    }
                    return false;
                });
                Assert.Equal(on, searching);
                Assert.Equal(on, Jd.BF<object>("m_blocks") != null);
            }
        }

        /// <summary>
        /// A rifle shot flying at a unit makes it step aside, across the bullet's line (mode
        /// "dodge"); with Dodge off it walks on.
        /// </summary>
        [Fact]
        public void IncomingBulletIsDodgedSideways()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Dodge.Value = on;
                Jd.C.DodgeChance.Value = 1f;
                Unit shooter = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 12f), true);
                Unit u = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -12f), false);
                GameHost.StartBattle();
                bool dodged = Jd.RunUntil(5f, () => Jd.A(u)?.mode == "dodge");
                Assert.Equal(on, dodged);
                if (!on) continue;
                Agent a = Jd.A(u);
                Vector3 line = (a.pos - Jd.A(shooter).pos); line.y = 0f;
                Assert.True(Mathf.Abs(Vector3.Dot(a.dodgeDir, line.normalized)) < 0.2f, "dodge across the shot");
                Assert.True(a.dodgeDir.sqrMagnitude > 0.9f);
            }
        }

        /// <summary>
        /// A shooter with a friend standing in his line of fire steps to the side away from the
        /// friend ("clear-line"); with AllyAvoidance off he stays put.
        /// </summary>
        [Fact]
        public void ShooterStepsOutOfAFriendsWay()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Avoid.Value = on;
                Unit a = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -12f), true);
                Unit f = GameHost.SpawnUnit(0, new Vector3(0.4f, 0f, -7f), true);
                GameHost.SpawnUnit(1, new Vector3(0f, 0f, 12f), false);
                GameHost.StartBattle();
                bool stepped = Jd.RunUntil(4f, () => Jd.A(a)?.mode == "clear-line");
                Assert.Equal(on, stepped);
                if (on) Assert.True(Jd.A(a).clearDir.x < -0.9f, "steps to the side away from the friend");
            }
        }

        /// <summary>
        /// A swordsman on a 3.5 m tower whose enemy stands at its foot, and one on a 5 m roof whose enemy is
        /// beyond it: with no way down, both stop at the edge or walk along it and stay up; with EdgeGuard off
        /// one of them walks off and falls.
        /// </summary>
        [Fact]
        public void EdgeGuardKeepsUnitsOnATowerAndARoof()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.EdgeGuard.Value = on;
                GameHost.AddBox(new Vector3(-6f, 1.75f, 0f), new Vector3(6f, 3.5f, 6f), "Tower");
                Unit tower = GameHost.SpawnUnit(0, new Vector3(-6f, 3.5f, 0f), false);
                GameHost.SpawnUnit(1, new Vector3(-6f, 0f, 18f), false);
                GameHost.AddBox(new Vector3(8f, 2.5f, 2f), new Vector3(7f, 5f, 5f), "Roof");
                Unit roof = GameHost.SpawnUnit(0, new Vector3(8f, 5f, 2f), false);
                GameHost.SpawnUnit(1, new Vector3(14f, 0f, 20f), false);
                GameHost.StartBattle();
                bool guarded = false;
                bool fell = Jd.RunUntil(15f, () =>
                {
                    guarded |= Jd.A(tower)?.mode?.StartsWith("edge") == true || Jd.A(roof)?.mode?.StartsWith("edge") == true;
                    return tower.data.mainRig.position.y < 3f || roof.data.mainRig.position.y < 4.5f;
                });
                Assert.Equal(on, guarded);
                Assert.Equal(!on, fell);
            }
        }

        /// <summary>
        /// A unit advancing on an enemy shooter from 40 m goes in rushes with stops between them;
        /// with ShortRushes off it never stops.
        /// </summary>
        [Fact]
        public void AdvanceUnderFireGoesInShortRushes()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Rushes.Value = on;
                // only the rushes: no alarm turn, no pinning, no danger-zone sprint
                Jd.C.ReactToShots.Value = Jd.C.Suppression.Value = Jd.C.DangerZones.Value = false;
                Unit u = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -20f), false);
                GameHost.SpawnUnit(1, new Vector3(0f, 0f, 20f), true);
                GameHost.StartBattle();
                bool rush = false, pause = false;
                Jd.RunUntil(4f, () =>
                {
                    Agent a = Jd.A(u);
                    if (a == null || a.boundUntil <= 0f) return false;
                    if (a.boundRush && (a.absSpeed >= 1.1f || a.speedMul >= 1.15f)) rush = true;
                    if (!a.boundRush && a.absSpeed == 0f) pause = true;
                    return rush && pause;
                });
                Assert.Equal(on, rush && pause);
                Assert.Equal(on, rush);
            }
        }

        /// <summary>
        /// Shots passing close mark the shooter's spot as a danger zone; a unit in its open sight
        /// then crosses at a sprint. With DangerZones off no zone is kept.
        /// </summary>
        [Fact]
        public void OpenGroundUnderFireIsCrossedAtASprint()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.DangerZones.Value = on;
                Unit u = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -12f), false);
                Unit s = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 14f), true);
                GameHost.StartBattle();
                bool crossing = Jd.RunUntil(6f, () =>
                {
                    Agent a = Jd.A(u);
                    return a != null && a.dangerState == 2 && a.crossingUntil > Time.time && (a.absSpeed >= 1.2f || a.speedMul >= 1.25f);
                });
                Assert.Equal(on, crossing);
                Agent ag = Jd.A(u);
                Assert.Equal(on, ag.zones.Count > 0);
            }
        }

        /// <summary>
        /// A lone unit sent to regroup with his friends (no enemy in sight) but shut in by walls
        /// goes through the stages (escape steering, lift) and then the nearest free friend comes
        /// to pull him out. With Unstick off he stays at stage 0.
        /// </summary>
        [Fact]
        public void StuckUnitTriesToGetOutAndAFriendComesToPull()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Unstick.Value = on;
                Jd.C.Formation.Value = false;
                Unit u = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -10f), false);
                GameHost.AddBox(new Vector3(0f, 1f, -9.35f), new Vector3(1.6f, 2f, 0.3f));
                GameHost.AddBox(new Vector3(0f, 1f, -10.65f), new Vector3(1.6f, 2f, 0.3f));
                GameHost.AddBox(new Vector3(-0.65f, 1f, -10f), new Vector3(0.3f, 2f, 1.6f));
                GameHost.AddBox(new Vector3(0.65f, 1f, -10f), new Vector3(0.3f, 2f, 1.6f));
                var friends = new List<Unit>();
                for (int i = 0; i < 4; i++) friends.Add(GameHost.SpawnUnit(0, new Vector3(6f + i, 0f, -12f), false));
                GameHost.StartBattle();
                bool pulled = Jd.RunUntil(on ? 8f : 3f, () => Jd.A(u)?.usStage == 3);
                Assert.Equal(on, pulled);
                if (!on) { Assert.Equal(0, Jd.A(u).usStage); continue; }
                Agent helper = Jd.A(u).usHelper;
                Assert.NotNull(helper);
                Assert.Same(Jd.A(u), helper.usPull);
                Assert.Contains(helper.unit, friends);
            }
        }
    }
    /// <summary>Close quarters, fire and the mentor.</summary>
    public class CqbFireMentorTests
    {
        /// <summary>
        /// Two men walking out of a 3 m wide corridor toward a known enemy don't walk out in file:
        /// at the doorway they go in fast to a corner past the opening ("cqb-entry"), after a stack
        /// if the partner lags. With CQB off none of that happens.
        /// </summary>
        [Fact]
        public void CorridorExitIsEnteredToACorner()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Cqb.Value = on;
                GameHost.AddBox(new Vector3(-2f, 1.5f, -6f), new Vector3(1f, 3f, 12f));
                GameHost.AddBox(new Vector3(2f, 1.5f, -6f), new Vector3(1f, 3f, 12f));
                Unit a = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -8f), false);
                Unit b = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -10f), false);
                GameHost.SpawnUnit(1, new Vector3(0f, 0f, 22f), false);
                GameHost.StartBattle();
                Agent entry = null;
                bool cqb = false;
                Jd.RunUntil(4f, () =>
                {
                    foreach (Unit u in new[] { a, b })
                    {
                        Agent x = Jd.A(u);
                        if (x == null || x.mode == null) continue;
                        if (x.mode.StartsWith("cqb")) cqb = true;
                        if (x.mode == "cqb-entry") entry = x;
                    }
                    return entry != null;
                });
                Assert.Equal(on, cqb);
                Assert.Equal(on, entry != null);
                if (!on) continue;
                Assert.True(entry.cqbGoal.z > -0.5f, "the goal lies past the doorway");
                Assert.True(Mathf.Abs(entry.cqbGoal.x) > 0.8f, "to a corner, not straight on");
            }
        }

        /// <summary>
        /// A unit set on fire shouts about it (a line of the burn pool over his head) and is marked
        /// burning; with BurnTalk off he says nothing of it.
        /// </summary>
        [Fact]
        public void BurningUnitShoutsAboutIt()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.BurnTalk.Value = on;
                Unit u = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -20f), false, 500f);
                GameHost.SpawnUnit(0, new Vector3(2f, 0f, -20f), false);
                GameHost.SpawnUnit(1, new Vector3(0f, 0f, 20f), false);
                GameHost.StartBattle();
                // lit once he is done with his last shout (the start of a burn may cut its pause short by 2 s)
                Jd.RunUntil(6f, () => Jd.A(u) != null && Time.time > Jd.A(u).nextShout - 1.5f);
                GameHost.SetOnFire(u, 5f, 3f);
                bool burning = Jd.RunUntil(1.5f, () => Jd.A(u).burnOn);
                Assert.Equal(on, burning);
                string[] pool = Jd.SF<string[]>("s_burnStart");
                Assert.Equal(on, Jd.Bubbles(u).Exists(t => Array.IndexOf(pool, t) >= 0));
            }
        }

        /// <summary>
        /// A shooter whose weapon sets targets on fire picks a perch on a tower (high above the
        /// ground around it) and heads there ("fire-to-perch"); with FireShooterPerch off he
        /// doesn't, and a plain rifleman never does.
        /// </summary>
        [Fact]
        public void FireShooterHeadsForAHighPerch()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.FireShooters.Value = on;
                for (int i = 0; i < 3; i++) GameHost.AddBox(new Vector3(-14f + i * 14f, 2.5f, -4f), new Vector3(8f, 5f, 8f), "Tower");
                Unit s = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -18f), true);
                Unit plain = GameHost.SpawnUnit(0, new Vector3(4f, 0f, -18f), true);
                var fx = new GameObject("Fire");
                fx.SetActive(false);
                DamageOverTimeEffect dot = fx.AddComponent<DamageOverTimeEffect>();
                var tip = new GameObject("FireTip");
                tip.transform.SetParent(s.WeaponHandler.rightWeapon.transform, false);
                tip.AddComponent<ProjectileHitAddEffect>().EffectPrefab = dot;
                for (int i = 0; i < 4; i++) GameHost.SpawnUnit(1, new Vector3(-3f + i * 2f, 0f, 22f), false);
                GameHost.StartBattle(navGraph: false);
                Agent a = null;
                bool perch = Jd.RunUntil(3f, () => (a = Jd.A(s))?.mode == "fire-to-perch");
                Assert.Equal(on, perch);
                Assert.False(Jd.A(plain).fsHas);
                if (!on) continue;
                Assert.True(a.fireShooter);
                Assert.True(a.fsSpot.y >= Jd.C.FireHeight.Value, "the perch is up on a tower");
            }
        }

        /// <summary>
        /// With the teacher in the game's content, melee units get copies of his moves tuned to
        /// their cost: a dearer unit parries harder than a cheap one, a shooter gets none and the
        /// teacher's own moves stay as they were. With the mentor off nobody learns.
        /// </summary>
        [Fact]
        public void MeleeUnitsLearnTheTeachersMovesByCost()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                // the plug-in caches the teacher per process; each test starts it anew
                AccessTools.Field(typeof(Brain), "s_teacherMoves").SetValue(null, null);
                AccessTools.Field(typeof(Brain), "s_teacherNextLook").SetValue(null, 0f);
                Jd.C.Mentor.Value = on;
                UnitBlueprint teacher = GameHost.AddTeacher();
                UnitBlueprint dear = GameHost.AddBlueprint("UNIT_KNIGHT", 300);
                Unit cheap = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -20f), false);
                Unit knight = GameHost.SpawnUnit(Team.Red, new Vector3(2f, 0f, -20f), UnitKind.Melee, 100f, null, dear);
                Unit rifle = GameHost.SpawnUnit(0, new Vector3(4f, 0f, -20f), true);
                GameHost.SpawnUnit(1, new Vector3(0f, 0f, 20f), false);
                GameHost.StartBattle();
                Host.Run(0.3f);
                Parry p1 = cheap.GetComponentInChildren<Parry>(true), p2 = knight.GetComponentInChildren<Parry>(true);
                Assert.Equal(on, p1 != null);
                Assert.Null(rifle.GetComponentInChildren<Parry>(true));
                Assert.Equal(1f, teacher.objectsToSpawnAsChildren.First(g => g.name == "Parry").GetComponent<Parry>().parryPower);
                if (!on) continue;
                Assert.True(p2.parryPower > p1.parryPower, "the dearer unit parries harder");
                Assert.Equal(Jd.A(cheap).mentor, p1.parryPower, 3);
                Assert.NotNull(cheap.GetComponentInChildren<DodgeMove>(true));
                Assert.NotNull(cheap.GetComponentInChildren<BlockMove>(true));
            }
        }
    }
}
