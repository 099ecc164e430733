using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Systems;
using Pathfinding;
using UnityEngine;
using Xunit;

namespace TacticalSquads.Tests
{
    /// <summary>Reads the Brain's private state, and records what the game's systems pass to the patched methods.</summary>
    internal static class OverlayPeek
    {
        public static T F<T>(object obj, string name) => (T)AccessTools.Field(obj.GetType(), name).GetValue(obj);
        public static List<Agent> Agents(Brain b) => F<List<Agent>>(b, "m_agents");
        public static Agent AgentOf(Brain b, Unit u) => Agents(b).FirstOrDefault(a => a.unit == u);
        public static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        // what the game asked for in the last call, per unit (seen before the plug-in's prefixes)
        public static readonly Dictionary<UnitAPI, Vector3> AskedLook = new Dictionary<UnitAPI, Vector3>();
        public static readonly Dictionary<UnitAPI, float> AskedSpeed = new Dictionary<UnitAPI, float>();
        const string Id = "tests.overlay.peek";

        static void LookFirst(UnitAPI __instance, Vector3 localDirection) => AskedLook[__instance] = localDirection;
        static void SpeedFirst(UnitAPI __instance, float movementSpeed) => AskedSpeed[__instance] = movementSpeed;

        /// <summary>Runs the body with a prefix ahead of the plug-in's on the UnitAPI calls.</summary>
        public static void WatchingApi(Action body)
        {
            AskedLook.Clear(); AskedSpeed.Clear();
            var h = new Harmony(Id);
            h.Patch(AccessTools.Method(typeof(UnitAPI), "SetLookDirection"), prefix: new HarmonyMethod(typeof(OverlayPeek), nameof(LookFirst)) { priority = Priority.First });
            h.Patch(AccessTools.Method(typeof(UnitAPI), "SetMovementSpeed"), prefix: new HarmonyMethod(typeof(OverlayPeek), nameof(SpeedFirst)) { priority = Priority.First });
            try { body(); }
            finally { h.UnpatchAll(Id); }
        }

        /// <summary>Units whose last received speed or look differs from what the game passed in.</summary>
        public static List<Unit> Overridden() =>
            GameHost.Units.Where(u => u != null && !u.dead && AskedSpeed.ContainsKey(u.api) &&
                (Mathf.Abs(AskedSpeed[u.api] - u.api.MovementSpeed) > 0.01f ||
                 (AskedLook.ContainsKey(u.api) && Vector3.Angle(AskedLook[u.api], u.api.LookDirection) > 1f))).ToList();
    }

    /// <summary>The battle overlay.</summary>
    public class OverlayTests
    {
        [Fact]
        public void EngagesBuildsSquadsAndTacticsAndOverridesMovementUntilSwitchedOff()
        {
            var h = new Harness();
            // six against two: the strong side should assault, the weak one defend
            for (int i = 0; i < 6; i++) GameHost.SpawnUnit(0, new Vector3(-5f + i * 2f, 0f, -20f), false);
            for (int i = 0; i < 2; i++) GameHost.SpawnUnit(1, new Vector3(-1f + i * 2f, 0f, 20f), false);
            GameHost.StartBattle();
            OverlayPeek.WatchingApi(() =>
            {
                // some unit moves by the plug-in's order instead of the game's values
                var over = new HashSet<Unit>();
                bool asOrdered = false;
                for (int f = 0; f < 75; f++)
                {
                    Host.Step();
                    foreach (Unit u in OverlayPeek.Overridden())
                    {
                        over.Add(u);
                        Agent a = OverlayPeek.AgentOf(h.Brain, u);
                        if (a != null && a.absSpeed >= 0f && !a.forceStop && !a.data.inRange)
                            asOrdered |= Mathf.Abs(u.api.MovementSpeed - a.absSpeed) < 1e-4f && Mathf.Abs(OverlayPeek.AskedSpeed[u.api] - a.absSpeed) > 0.01f;
                    }
                }
                Assert.NotEmpty(over);
                Assert.True(asOrdered);
                Brain b = h.Brain;
                Assert.True(h.Logged("[Tactical] engaged"));
                Assert.True(b.Running);
                var agents = OverlayPeek.Agents(b);
                Assert.Equal(8, agents.Count);
                // the squads hold every agent once, each with its own team only
                var squads = OverlayPeek.F<List<Squad>>(b, "m_squads");
                Assert.Contains(squads, s => s.team == 0);
                Assert.Contains(squads, s => s.team == 1);
                Assert.Equal(8, squads.Sum(s => s.count));
                Assert.All(agents, a => Assert.Equal(a.team, squads[a.squad].team));
                var teams = OverlayPeek.F<TeamState[]>(b, "m_teams");
                Assert.Equal(Tactic.Assault, teams[0].tactic);
                Assert.Equal(Tactic.Defend, teams[1].tactic);

                // switched off in the settings: shut down, and the game's values pass untouched
                Harness.C.Enabled.Value = false;
                Host.Run(1f);
                Assert.False(b.Running);
                Assert.Empty(OverlayPeek.Agents(b));
                Assert.Empty(OverlayPeek.Overridden());
            });
        }

        [Fact]
        public void ShutsDownWhenTheUnitsAreGone()
        {
            var h = new Harness();
            Harness.Battle(2, 0);
            Host.Run(0.5f);
            Assert.True(h.Brain.Running);
            foreach (Unit u in GameHost.Units) UnityEngine.Object.Destroy(u.gameObject);
            Host.Run(0.5f);
            Assert.False(h.Brain.Running);
            Assert.Empty(OverlayPeek.Agents(h.Brain));
        }

        [Fact]
        public void IgnoresUnitEditorMannequins()
        {
            var h = new Harness();
            GameHost.OpenUnitEditor(true);
            Host.Run(0.5f);
            // a mannequin alone does not start the overlay
            Assert.False(h.Brain.Running);
            Assert.False(h.Logged("[Tactical] engaged"));
            // a battle beside the editor: its units are taken, the mannequin is not
            Harness.Battle(2, 0);
            Host.Run(0.5f);
            Assert.True(h.Brain.Running);
            Assert.Equal(4, OverlayPeek.Agents(h.Brain).Count);
            Assert.DoesNotContain(OverlayPeek.Agents(h.Brain), a => a.unit.name == "Mannequin");
        }
    }

    /// <summary>Targeting.</summary>
    public class TargetingTests
    {
        // A melee fighter of team 0 with two enemies side by side: the nearer one healthy, the other one,
        // a little farther, badly hurt.
        static (Unit me, Unit near, Unit wounded) Layout()
        {
            Unit me = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -15f), false);
            Unit near = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 5f), false);
            Unit wounded = GameHost.SpawnUnit(1, new Vector3(2.5f, 0f, 5.5f), false);
            for (int i = 0; i < 2; i++) GameHost.Damage(wounded, 30f);   // 40% left: hurt, not down
            GameHost.StartBattle();
            return (me, near, wounded);
        }

        [Fact]
        public void PicksTheWoundedEnemyOverTheNearestAndWritesItIntoTheGame()
        {
            var h = new Harness();
            Harness.C.WoundedBonus.Value = 10f;
            var (me, near, wounded) = Layout();
            Host.Run(1f);
            Agent a = OverlayPeek.AgentOf(h.Brain, me);
            Assert.Equal(wounded, a.pickedTarget.unit);
            Assert.Equal(wounded, GameHost.TargetOf(me));
            Assert.Equal(wounded.data, me.data.targetData);
        }

        [Fact]
        public void MeleeCrowdOverTheCapSpreadsToTheOtherEnemy()
        {
            var h = new Harness();
            var mine = new List<Unit>();
            for (int i = 0; i < 5; i++) mine.Add(GameHost.SpawnUnit(0, new Vector3(-2f + i, 0f, -10f), false));
            Unit near = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 5f), false);
            Unit other = GameHost.SpawnUnit(1, new Vector3(4f, 0f, 6f), false);
            GameHost.StartBattle();
            Host.Step();
            // the game alone sends all five at the nearest one
            Assert.All(mine, u => Assert.Equal(near, GameHost.TargetOf(u)));
            Host.Run(0.6f);
            int cap = Harness.C.MeleeCrowdCap.Value;
            int onNear = mine.Count(u => GameHost.TargetOf(u) == near);
            Assert.InRange(onNear, 1, cap);
            Assert.Equal(mine.Count - onNear, mine.Count(u => GameHost.TargetOf(u) == other));
        }

        [Fact]
        public void TargetingOffLeavesTheGamesPick()
        {
            var h = new Harness();
            Harness.C.WoundedBonus.Value = 10f;
            Harness.C.Targeting.Value = false;
            var (me, near, wounded) = Layout();
            Host.Run(1f);
            Assert.True(h.Brain.Running);
            Assert.Empty(h.Brain.TargetOverrides);
            Assert.Equal(near, GameHost.TargetOf(me));
        }
    }

    /// <summary>Navigation.</summary>
    public class NavigationTests
    {
        [Fact]
        public void PathRequestsEndAtThePluginsDestination()
        {
            var h = new Harness();
            Harness.Battle();
            int matched = 0;
            var next = new Dictionary<Unit, float>();
            for (int f = 0; f < 100; f++)
            {
                foreach (Unit u in GameHost.Units) next[u] = OverlayPeek.F<float>(u, "m_nextPath");
                Host.Step();
                foreach (Agent a in OverlayPeek.Agents(h.Brain))
                {
                    Unit u = a.unit;
                    var route = OverlayPeek.F<List<Vector3>>(u, "m_route");
                    if (OverlayPeek.F<float>(u, "m_nextPath") == next[u] || !a.hasNavDest || route.Count == 0) continue;
                    // a path asked this frame, for a unit the plug-in sends somewhere: it ends there, not at the target
                    Assert.True(OverlayPeek.Flat(route[route.Count - 1], a.navDest) < 0.8f, a.mode);
                    Unit t = GameHost.TargetOf(u);
                    if (t != null && OverlayPeek.Flat(a.navDest, t.data.groundPosition) > 2f) matched++;
                }
            }
            Assert.True(matched > 0);

            // switched off: paths end at the targets again
            Harness.C.Enabled.Value = false;
            Host.Run(1f);
            foreach (Unit u in GameHost.Units)
            {
                Unit t = GameHost.TargetOf(u);
                if (u.dead || t == null || OverlayPeek.F<List<Vector3>>(u, "m_route").Count == 0) continue;
                Assert.True(OverlayPeek.Flat(OverlayPeek.F<List<Vector3>>(u, "m_route").Last(), t.data.groundPosition) < 2.5f);
            }
        }

        [Fact]
        public void ShooterBlockedByAWallWalksARouteAroundIt()
        {
            var h = new Harness();
            GameHost.AddBox(new Vector3(0f, 2f, 0f), new Vector3(12f, 4f, 1f));
            Unit me = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -8f), true);
            Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 8f), true);
            GameHost.StartBattle();
            bool walked = false;
            for (int f = 0; f < 200 && !walked; f++)
            {
                Host.Step();
                Agent a = OverlayPeek.AgentOf(h.Brain, me);
                if (a == null || a.mode != "around-wall" || me.api.MovementSpeed <= 0f) continue;
                // in range but walled off: a route that never crosses the wall, to a goal that sees the enemy
                List<Vector3> r = a.wbRoute;
                Assert.True(r.Count >= 2);
                for (int i = 1; i < r.Count; i++)
                    Assert.False(Physics.Linecast(r[i - 1] + Vector3.up, r[i] + Vector3.up, GameHost.MapMask));
                Assert.True(OverlayPeek.Flat(r[r.Count - 1], a.wbGoal) < 1f);
                Assert.True(Physics.Linecast(me.data.head.position, foe.data.torso.position, GameHost.MapMask));
                // and the unit walks it: the look it received heads for the route's next point
                Vector3 next = r[Mathf.Clamp(a.wbIdx, 1, r.Count - 1)] - a.pos; next.y = 0f;
                Assert.True(Vector3.Angle(next, me.api.LookDirection) < 15f);
                walked = true;
            }
            Assert.True(walked);
        }
    }
}
