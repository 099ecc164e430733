using System.Collections;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace TacticalSquads.Tests
{
    /// <summary>Reads the plug-in's state for the player and command tests.</summary>
    internal static class PlayerKit
    {
        public static Agent A(Unit u) => (Agent)((IDictionary)AccessTools.Field(typeof(Brain), "m_byApi").GetValue(Brain.Instance))[u.api];
        public static T Get<T>(string field) => (T)AccessTools.Field(typeof(Brain), field).GetValue(Brain.Instance);
        public static Cfg C => TacticalPlugin.C;

        /// <summary>Presses the key for one frame, then lets one more frame pass so the next press is a new one.</summary>
        public static void Press(KeyCode k) { Host.PressKey(k); Host.Step(); Host.Step(); }

        /// <summary>
        /// Traits come from the unit's instance id, which depends on how many objects earlier tests made; a soldier
        /// low on loyalty and discipline may refuse "Follow me!". These ones don't.
        /// </summary>
        public static void Steady(params Agent[] agents) { foreach (Agent a in agents) a.loyalty = a.discipline = 0.6f; }

        /// <summary>Starts the battle with the first unit possessed and steps past the plug-in's first two ticks.</summary>
        public static void Start(Unit player)
        {
            GameHost.StartBattle();
            GameHost.Possess(player);
            Host.Run(0.5f);
        }
    }

    /// <summary>The possessed unit's interact, drag, heal and bash keys, and the help hints.</summary>
    public class PlayerTests
    {
        [Fact]
        public void DragAndHealKeysActOnTheWoundedNearby_AndStayOffWithPlayerActionsOff()
        {
            new Harness();
            var C = PlayerKit.C;
            C.DownChance.Value = 1f;        // the wound puts him down
            C.SelfAidTime.Value = 30f;      // and he doesn't get up by himself meanwhile
            C.ReviveTime.Value = 1f;
            C.DragKey.Value = KeyCode.G;
            C.InteractKey.Value = KeyCode.H;
            Unit p = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -40f), true);
            Unit mate = GameHost.SpawnUnit(0, new Vector3(1.5f, 0f, -40f), false);
            GameHost.SpawnUnit(1, new Vector3(0f, 0f, 40f), false);
            GameHost.Damage(mate, 75f);     // 25 %: below WoundThreshold, above HelpThreshold
            PlayerKit.Start(p);
            Agent m = PlayerKit.A(mate);
            Assert.True(m.downed);
            string dragHint = Loc.F("[{0}] тащить раненого", "G");
            Assert.Contains(dragHint, Host.ScreenText());

            // switched off: no hint, and neither key does anything
            C.PlayerActions.Value = false;
            PlayerKit.Press(KeyCode.G);
            Host.HoldKey(KeyCode.H, true);
            Host.Run(C.ReviveTime.Value + 0.4f);
            Host.HoldKey(KeyCode.H, false);
            Assert.DoesNotContain(dragHint, Host.ScreenText());
            Assert.Null(PlayerKit.Get<Agent>("m_dragged"));
            Assert.True(m.downed);

            // on: the drag key takes the body along as the player walks away
            C.PlayerActions.Value = true;
            Host.Step();
            PlayerKit.Press(KeyCode.G);
            Assert.Same(m, PlayerKit.Get<Agent>("m_dragged"));
            Assert.Same(PlayerKit.A(p), m.dragBy);
            Vector3 bodyFrom = mate.data.mainRig.position;
            GameHost.PlayerMove(new Vector3(-1f, 0f, 0f));
            Host.Run(1.5f);
            GameHost.PlayerMove(Vector3.zero);
            Vector3 pp = p.data.mainRig.position, bp = mate.data.mainRig.position;
            Assert.True(bodyFrom.x - bp.x > 2f, "body moved " + (bodyFrom - bp));
            Assert.True(new Vector2(pp.x - bp.x, pp.z - bp.z).magnitude < 2.4f);

            // holding the interact key for ReviveTime gets him up with HealAmount of his health
            float before = mate.data.health;
            Host.HoldKey(KeyCode.H, true);
            Host.Run(C.ReviveTime.Value + 0.2f);
            Host.HoldKey(KeyCode.H, false);
            Assert.False(m.downed);
            Assert.Equal(1, m.healCount);
            Assert.Equal(Mathf.Min(mate.data.maxHealth, before + mate.data.maxHealth * C.HealAmount.Value), mate.data.health, 3);
            Assert.Null(PlayerKit.Get<Agent>("m_dragged"));
        }

        [Fact]
        public void InteractKeyTakesTheWeaponAtTheFeet()
        {
            new Harness();
            Unit p = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -40f), true);
            Unit fallen = GameHost.SpawnUnit(0, new Vector3(-1.5f, 0f, -43.5f), false);
            GameHost.SpawnUnit(1, new Vector3(0f, 0f, 40f), false);
            Holdable sword = fallen.holdingHandler.rightObject, rifle = p.holdingHandler.rightObject;
            PlayerKit.Start(p);
            GameHost.Kill(fallen);          // his sword falls at the player's feet
            Host.Run(0.3f);
            Assert.Contains(Loc.F("[{0}] подобрать: {1}", "R", "Sword"), Host.ScreenText());
            PlayerKit.Press(KeyCode.R);
            Assert.Same(sword, p.holdingHandler.rightObject);
            Assert.Same(sword.GetComponent<Weapon>(), p.WeaponHandler.rightWeapon);
            Assert.False(rifle.held);       // swapped: the rifle was let go
            Assert.Contains(rifle, Patches.Dropped);
        }

        [Fact]
        public void BashKeyHitsTheEnemyAtHandWhileReloading_AndStaysOffWithPlayerBashOff()
        {
            new Harness();
            var C = PlayerKit.C;
            C.PlayerBashKey.Value = KeyCode.N;
            C.BashWeaponChance.Value = 0f;  // a fist: 60 % of BashDamage
            C.BashRange.Value = 4f;         // the enemy's shots knock the player back a little
            Unit p = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -40f), true);
            Unit e = GameHost.SpawnUnit(1, new Vector3(1.1f, 0f, -40f), true);
            PlayerKit.Start(p);
            Agent pa = PlayerKit.A(p);

            // loaded: the key only says so
            PlayerKit.Press(KeyCode.N);
            Assert.Equal(100f, e.data.health);
            Assert.Equal(0f, pa.bashNext);

            Assert.True(GameHost.PlayerAttack());   // the rifle fires and reloads
            Host.Run(0.1f);
            Assert.Contains(Loc.F("[{0}] ударить", "N"), Host.ScreenText());
            C.PlayerBash.Value = false;
            float hp = e.data.health;
            PlayerKit.Press(KeyCode.N);
            Assert.Equal(hp, e.data.health);
            Assert.Equal(0f, pa.bashNext);
            Assert.DoesNotContain(Loc.F("[{0}] ударить", "N"), Host.ScreenText());

            C.PlayerBash.Value = true;
            float now = Time.time + Time.deltaTime;
            PlayerKit.Press(KeyCode.N);
            float strength = (float)AccessTools.Method(typeof(Brain), "BashStrength").Invoke(null, new object[] { pa });
            float dmg = hp - e.data.health, full = C.BashDamage.Value * strength * 0.6f;
            Assert.InRange(dmg, full * 0.85f - 0.01f, full * 1.15f + 0.01f);
            Assert.InRange(pa.bashNext - now, C.BashCooldown.Value * 0.9f - 0.05f, C.BashCooldown.Value * 1.1f + 0.05f);
        }

        [Fact]
        public void HelpPanelListsTheKeysWhilePossessed_AndStaysOffWithShowHelpOff()
        {
            new Harness();
            var C = PlayerKit.C;
            C.CmdFollowKey.Value = KeyCode.Alpha9;
            Unit p = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -40f), true);
            GameHost.SpawnUnit(1, new Vector3(0f, 0f, 40f), false);
            GameHost.StartBattle();
            Host.Run(0.3f);
            string legend = Loc.F("{0} - «Прикройте меня!»   {1} - «За мной!»\n", "1", "9").TrimEnd();
            Assert.Contains(Loc.T("F - взять юнита под управление\n").TrimEnd(), Host.ScreenText());
            Assert.DoesNotContain(legend, Host.ScreenText());
            GameHost.Possess(p);
            Host.Step();
            Assert.Contains(legend, Host.ScreenText());
            C.ShowHelp.Value = false;
            Host.Run(0.3f);
            Assert.DoesNotContain(legend, Host.ScreenText());
        }

        [Fact]
        public void HoldingInteractPatchesUpAHurtMateOnceAndNotPastTheHealLimit()
        {
            new Harness();
            var C = PlayerKit.C;
            C.MaxHeals.Value = 1;
            Unit p = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -40f), true);
            Unit mate = GameHost.SpawnUnit(0, new Vector3(1.5f, 0f, -41f), false);
            Unit spent = GameHost.SpawnUnit(0, new Vector3(-1.5f, 0f, -41f), false);
            GameHost.SpawnUnit(1, new Vector3(0f, 0f, 40f), false);
            PlayerKit.Start(p);
            Agent m = PlayerKit.A(mate), s = PlayerKit.A(spent);
            PlayerKit.Press(KeyCode.Alpha4);        // they hold their ground beside the player
            GameHost.Damage(mate, 50f);
            Host.Run(0.5f);

            // let go early: nothing
            Host.HoldKey(KeyCode.R, true);
            Host.Run(1f);
            Host.HoldKey(KeyCode.R, false);
            Host.Step();
            Assert.Equal(50f, mate.data.health);
            // held for the whole 2 s: PlayerHealAmount of his health, one heal counted
            Host.HoldKey(KeyCode.R, true);
            Host.Run(2.1f);
            Host.HoldKey(KeyCode.R, false);
            Assert.Equal(50f + mate.data.maxHealth * C.PlayerHealAmount.Value, mate.data.health, 3);
            Assert.Equal(1, m.healCount);

            // at the limit he can't be treated: a hint says so and the key does nothing
            GameHost.Damage(spent, 60f);
            s.healCount = C.MaxHeals.Value;
            Host.Run(0.5f);
            Assert.Contains(Loc.F("Этого бойца больше нельзя лечить ({0}/{0})", 1), Host.ScreenText());
            Host.HoldKey(KeyCode.R, true);
            Host.Run(2.1f);
            Host.HoldKey(KeyCode.R, false);
            Assert.Equal(40f, spent.data.health);
        }
    }

    /// <summary>The keys 1 to 7 give nearby AI teammates the player's orders, and they act on them.</summary>
    public class CommandTests
    {
        static string Result(string order, string what, int n) =>
            Loc.F("ПРИКАЗ «{0}» - {1}: {2} {3}", Loc.T(order), Loc.T(what), n, Loc.T(n == 1 ? "боец" : "бойцов"));

        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        [Fact]
        public void FollowHoldAndAtEaseSteerTheTeammates_AndStayOffWithPlayerActionsOff()
        {
            new Harness();
            var C = PlayerKit.C;
            Unit p = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -40f), true);
            Unit m1 = GameHost.SpawnUnit(0, new Vector3(2f, 0f, -43f), false);
            Unit m2 = GameHost.SpawnUnit(0, new Vector3(-2f, 0f, -43f), true);
            GameHost.SpawnUnit(1, new Vector3(0f, 0f, 40f), false);
            PlayerKit.Start(p);
            Agent pa = PlayerKit.A(p), a1 = PlayerKit.A(m1), a2 = PlayerKit.A(m2);
            PlayerKit.Steady(a1, a2);

            C.PlayerActions.Value = false;
            PlayerKit.Press(KeyCode.Alpha2);
            Assert.Equal(PlayerOrder.None, a1.pOrder);
            Assert.Equal(PlayerOrder.None, a2.pOrder);
            C.PlayerActions.Value = true;

            // "Follow me!": both take a slot behind the player and walk to it
            Host.PressKey(KeyCode.Alpha2);
            Host.Step();
            Host.PressKey(KeyCode.Alpha4);      // within 0.6 s of the last order: not heard
            Host.Step();
            Assert.Contains(Result("За мной!", "идут за тобой", 2), Host.ScreenText());
            foreach (Agent a in new[] { a1, a2 })
            {
                Assert.Equal(PlayerOrder.Follow, a.pOrder);
                Assert.Same(pa, a.pLeader);
            }
            Assert.NotEqual(a1.pSlot, a2.pSlot);
            Assert.Contains(Loc.F("Под твоей командой: {0}", 2) + Loc.F("  · за тобой {0}", 2), Host.ScreenText());
            Host.Run(1.5f);
            Vector3 right = Vector3.Cross(Vector3.up, pa.fwd);
            foreach (Agent a in new[] { a1, a2 })
            {
                Vector3 slot = pa.pos - pa.fwd * (2.2f + a.pSlot / 3 * 1.8f) + right * ((a.pSlot % 3 - 1) * 1.9f);
                Assert.True(Flat(a.pos, slot) < 1.8f, a.pSlot + ": " + a.pos + " vs " + slot);
            }

            // "Hold position!": they stay where they stood while the player walks off
            PlayerKit.Press(KeyCode.Alpha4);
            Assert.Equal(PlayerOrder.Hold, a1.pOrder);
            Vector3 hold1 = a1.pHold, hold2 = a2.pHold;
            GameHost.PlayerMove(new Vector3(0f, 0f, 1f));
            Host.Run(1.5f);
            GameHost.PlayerMove(Vector3.zero);
            Assert.True(Flat(pa.pos, hold1) > 4f);
            Assert.True(Flat(a1.pos, hold1) < 1.5f && Flat(a2.pos, hold2) < 1.5f);
            Assert.Equal("hold-pos", a1.mode);

            // "At ease!": the orders and their tags are gone
            PlayerKit.Press(KeyCode.Alpha7);
            foreach (Agent a in new[] { a1, a2 })
            {
                Assert.Equal(PlayerOrder.None, a.pOrder);
                Assert.Null(a.pLeader);
                Assert.Equal(0, a.pTag);
            }
        }

        [Fact]
        public void FireAtMyTargetCoverAndChargeTurnTheTeammatesOnTheEnemy()
        {
            new Harness();
            Unit p = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -30f), true);
            Unit m1 = GameHost.SpawnUnit(0, new Vector3(2f, 0f, -32f), false);
            Unit m2 = GameHost.SpawnUnit(0, new Vector3(-2f, 0f, -32f), true);
            Unit near = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 0f), false);
            Unit far = GameHost.SpawnUnit(1, new Vector3(-4f, 0f, 0f), true);
            PlayerKit.Start(p);
            Agent pa = PlayerKit.A(p), a1 = PlayerKit.A(m1), a2 = PlayerKit.A(m2), an = PlayerKit.A(near), af = PlayerKit.A(far);

            // "Fire at my target!": the enemy in the middle of the view, not the nearest one
            Transform cam = GameHost.Camera.transform;
            cam.rotation = Quaternion.LookRotation(far.data.mainRig.position - cam.position);
            PlayerKit.Press(KeyCode.Alpha3);
            Assert.Same(af, a1.focusTarget);
            Assert.Same(af, a1.helpTarget);
            Assert.Same(af, a2.focusTarget);
            Host.Run(0.5f);
            Assert.Same(far, GameHost.TargetOf(m1));

            // "Cover me!": the shooter watches over the player against the threat, the swordsman escorts him
            Host.Run(0.2f);
            PlayerKit.Press(KeyCode.Alpha1);
            Agent threat = Flat(af.pos, pa.pos) < af.attackRange * 1.15f ? af : an;
            Assert.Same(pa, a2.overwatchFor);
            Assert.Same(threat, a2.overwatchThreat);
            Assert.Equal(PlayerOrder.Follow, a1.pOrder);
            bool covering = false;      // a dodge may come first
            for (int i = 0; i < 50 && !covering; i++) { Host.Step(); covering = a2.mode == "covering"; }
            Assert.True(covering);

            // "Charge!": orders dropped, everyone goes; the swordsman at the nearest enemy
            Host.Run(0.4f);
            PlayerKit.Press(KeyCode.Alpha6);
            Agent nearest = Flat(an.pos, pa.pos) < Flat(af.pos, pa.pos) ? an : af;
            Assert.Equal(PlayerOrder.None, a1.pOrder);
            Assert.Same(nearest, a1.helpTarget);
            Assert.True(a1.chargeUntil > Time.time && a2.chargeUntil > Time.time);
        }

        [Fact]
        public void MedicRunsToTheHurtPlayerAndPatchesHimUp_AndNobodyComesWhileHeIsWhole()
        {
            new Harness();
            var C = PlayerKit.C;
            Unit p = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -45f), true);
            Unit m1 = GameHost.SpawnUnit(0, new Vector3(5f, 0f, -47f), false);
            Unit m2 = GameHost.SpawnUnit(0, new Vector3(-12f, 0f, -47f), false);
            GameHost.SpawnUnit(1, new Vector3(0f, 0f, 45f), false);
            PlayerKit.Start(p);
            Agent pa = PlayerKit.A(p), a1 = PlayerKit.A(m1), a2 = PlayerKit.A(m2);

            PlayerKit.Press(KeyCode.Alpha5);
            Assert.Contains(Loc.T("ПРИКАЗ «Медик!» - ты почти здоров, лечить нечего"), Host.ScreenText());
            Assert.True(a1.pOrder == PlayerOrder.None && a2.pOrder == PlayerOrder.None);

            GameHost.Damage(p, 50f);
            Host.Run(0.7f);
            float before = p.data.health;
            PlayerKit.Press(KeyCode.Alpha5);
            // a medic gets 25 m of head start over the others
            float Score(Agent a) => Flat(a.pos, pa.pos) - (a.isMedic ? 25f : 0f);
            Agent medic = Score(a1) <= Score(a2) ? a1 : a2, other = medic == a1 ? a2 : a1;
            Assert.Equal(PlayerOrder.HealPlayer, medic.pOrder);
            Assert.Equal(PlayerOrder.None, other.pOrder);
            for (int i = 0; i < 40 && medic.pOrder == PlayerOrder.HealPlayer; i++) Host.Run(0.2f);
            Assert.Equal(PlayerOrder.None, medic.pOrder);
            Assert.Equal(1, pa.healCount);
            float share = medic.isMedic ? C.HealAmount.Value : C.PlayerHealAmount.Value;
            Assert.Equal(Mathf.Min(p.data.maxHealth, before + p.data.maxHealth * share), p.data.health, 3);
        }

        [Fact]
        public void OrdersLapseWhenThePlayerLetsGoOfHisUnit()
        {
            new Harness();
            Unit p = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -40f), true);
            Unit m1 = GameHost.SpawnUnit(0, new Vector3(2f, 0f, -43f), false);
            GameHost.SpawnUnit(1, new Vector3(0f, 0f, 40f), false);
            PlayerKit.Start(p);
            Agent a1 = PlayerKit.A(m1);
            PlayerKit.Steady(a1);
            PlayerKit.Press(KeyCode.Alpha2);
            Host.Run(0.3f);
            Assert.Equal("follow-me", a1.mode);
            GameHost.Possess(null);
            Host.Run(0.3f);
            Assert.Equal(PlayerOrder.None, a1.pOrder);
            Assert.Null(a1.pLeader);
            Assert.NotEqual("follow-me", a1.mode);
        }
    }
}
