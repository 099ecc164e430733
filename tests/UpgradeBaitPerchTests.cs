using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;
using Xunit;

namespace TacticalSquads.Tests
{
    /// <summary>Weapon upgrade and carry.</summary>
    public class UpgradeCarryTests
    {
        /// <summary>
        /// A swordsman far from the enemy, when his upgrade search comes due, finds a clearly
        /// stronger sword lying 5 m away, walks to it ("get-better-weapon") and swaps his own for
        /// it. With UpgradeWeapon off he keeps his own.
        /// </summary>
        [Fact]
        public void SwordsmanSwapsForAStrongerSwordLyingNearby()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.WeaponUpgrade.Value = on;
                Jd.C.PickupWeapons.Value = true;
                Jd.C.Patrols.Value = false;
                Unit u = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -60f), false);
                Unit donor = GameHost.SpawnUnit(0, new Vector3(20f, 0f, -60f), false);
                GameHost.SpawnUnit(1, new Vector3(0f, 0f, 60f), false);
                Holdable mine = u.holdingHandler.rightObject, better = donor.holdingHandler.rightObject;
                better.GetComponentInChildren<CollisionWeapon>().damage = 100f;
                GameHost.StartBattle(size: 160f);
                GameHost.DropWeapon(donor);
                GameHost.Kill(donor);
                Host.Run(0.5f);
                better.rig.position = u.data.mainRig.position + new Vector3(5f, 0f, 0f);
                Agent a = Jd.A(u);
                a.nextUpgradeCheck = Time.time;   // the search scheduled 60-360 s in comes due now
                bool went = false;
                bool swapped = Jd.RunUntil(4f, () => { went |= a.mode == "get-better-weapon"; return u.holdingHandler.rightObject == better; });
                Assert.Equal(on, swapped);
                Assert.Equal(on, went);
                if (!on) { Assert.Same(mine, u.holdingHandler.rightObject); continue; }
                Assert.Same(better.GetComponent<Weapon>(), u.WeaponHandler.rightWeapon);
                Assert.Contains(mine, Patches.Dropped);   // his old sword lies on the ground now
                Assert.True(a.nextUpgradeCheck >= Time.time + 55f, "the next search is 60-360 s on");
            }
        }

        /// <summary>
        /// A rifleman and a swordsman whom the plug-in walks toward enemies up a flight of eight 0.15 m steps:
        /// one of them raises his long weapon (a carry window opens, fire held, the weapon turned up toward the
        /// raised pose; the hand's own hold pulls it back, so it rises only some degrees). With
        /// RaiseWeaponInTightPlaces off nobody raises.
        /// </summary>
        [Fact]
        public void LongWeaponIsRaisedOnTheStairs()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.WeaponCarry.Value = on;
                for (int i = 0; i < 8; i++)
                    GameHost.AddBox(new Vector3(0f, 0.075f * (i + 1), 2.25f + i * 0.5f), new Vector3(10f, 0.15f * (i + 1), 0.5f), "Step");
                GameHost.AddBox(new Vector3(0f, 0.6f, 18f), new Vector3(10f, 1.2f, 24f), "Landing");
                Unit[] mine = { GameHost.SpawnUnit(0, new Vector3(-3f, 0f, -3f), true), GameHost.SpawnUnit(0, new Vector3(3f, 0f, -3f), false) };
                for (int i = 0; i < 3; i++) GameHost.SpawnUnit(1, new Vector3(-2f + i * 2f, 1.2f, 26f), false);
                GameHost.StartBattle(size: 64f);
                float pitch = -90f; bool carried = false, held = false;
                Jd.RunUntil(4f, () =>
                {
                    foreach (Unit u in mine)
                    {
                        Agent a = Jd.A(u);
                        if (a == null || Time.time >= a.carryUntil) continue;
                        carried = true;
                        held |= a.holdFire && a.carryPose == 0;
                        Vector3 f = u.holdingHandler.rightObject.rig.transform.forward;
                        pitch = Mathf.Max(pitch, Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg);
                    }
                    return false;
                });
                Assert.Equal(on, carried);
                Assert.Equal(on, held);   // fire held, weapon in the raised pose
                if (on) Assert.True(pitch > 5f, "the weapon is turned up: " + pitch);
            }
        }
    }

    /// <summary>The bait.</summary>
    public class BaitTests
    {
        /// <summary>
        /// Beside a rifleman who has held a corner ambush behind a wall for 12 s, a brave friend
        /// goes out as bait toward the enemy ("bait-go", to a lure point between the ambush and
        /// the enemy), shows himself and runs back to behind the ambusher ("bait-back"). With
        /// Bait off nobody goes.
        /// </summary>
        [Fact]
        public void FriendOfALongCornerAmbushGoesOutAsBait()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.Bait.Value = on;
                Jd.C.OffAngles.Value = true;
                Jd.C.CornerAmbushChance.Value = 1f;
                Jd.C.CornerAmbushTime.Value = 60f;
                Jd.C.Formation.Value = false;
                Host.Run(12f);   // the game ran a while before this fight, so an ambush can be dated 12 s back
                GameHost.AddBox(new Vector3(0f, 1.5f, -6f), new Vector3(4f, 3f, 0.6f));
                Unit amb = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -8f), true);
                GameHost.SpawnUnit(0, new Vector3(6f, 0f, -9f), false);   // the ambusher's lookout
                Unit friend = GameHost.SpawnUnit(0, new Vector3(-3f, 0f, -24f), false);
                Unit foe = GameHost.SpawnUnit(1, new Vector3(0f, 0f, 30f), true);
                AccessTools.Field(typeof(Unit), "m_walkSpeed").SetValue(foe, 0f);   // he stays where he is
                GameHost.StartBattle();
                Agent aa = null, fa = null;
                Assert.True(Jd.RunUntil(4f, () =>
                {
                    aa = Jd.A(amb); fa = Jd.A(friend);
                    if (fa != null) fa.courage = 1f;
                    return aa != null && aa.cornerAmbushSince >= 0f && Time.time - aa.cornerAmbushSince > 1.5f;
                }), "the rifleman lies in ambush at the corner");
                aa.cornerAmbushSince -= 12f;   // held for 12 s already
                BaitState bs = Jd.BF<BaitState[]>("m_bait")[0];
                bool went = Jd.RunUntil(4f, () => fa.mode == "bait-go");
                Assert.Equal(on, went);
                if (!on) { Assert.Null(bs.bait); Assert.Null(fa.baitOf); continue; }
                Assert.Same(fa, bs.bait);
                Assert.Same(aa, bs.amb);
                Assert.Same(Jd.A(foe), bs.enemy);
                Vector3 toE = bs.enemy.pos - aa.pos; toE.y = 0f; toE.Normalize();
                Assert.True(Vector3.Dot(bs.lure - aa.pos, toE) > 7f, "the lure lies out toward the enemy");
                Assert.True(Vector3.Dot(bs.home - aa.pos, toE) < -5f, "home lies behind the ambush");
                Assert.True(fa.navDest == bs.lure || Vector3.Dot(fa.steerDir, toE) > 0.5f, "heads for the lure");
                Assert.True(Jd.RunUntil(6f, () => fa.mode == "bait-back"), "shows himself and runs back");
                Assert.Equal(3, bs.phase);
            }
        }
    }

    /// <summary>The fire shooter's perch, with the game's nav graph.</summary>
    public class FirePerchNavTests
    {
        /// <summary>
        /// With the nav graph on, a shooter whose short-range weapon sets targets on fire picks a
        /// perch on a 4.8 m tower that a ramp leads up to, and the game's path for him ends up
        /// there ("fire-to-perch"). With FireShooterPerch off he doesn't go.
        /// </summary>
        [Fact]
        public void FireShooterHeadsUpARampToATowerPerchOnTheNavGraph()
        {
            foreach (bool on in new[] { true, false })
            {
                var h = new Harness();
                Jd.C.FireShooters.Value = on;
                GameHost.AddBox(new Vector3(7.7f, 2.4f, 12.8f), new Vector3(8f, 4.8f, 8f), "Tower");
                // an earth ramp on the tower's east side: its top rises from the ground at x = 25.7 to the tower's top at x = 11.7
                float slope = Mathf.Atan2(4.8f, 14f) * Mathf.Rad2Deg;
                GameObject ramp = GameHost.AddBox(Vector3.zero, new Vector3(14f / Mathf.Cos(slope * Mathf.Deg2Rad), 6f, 3.2f), "Ramp");
                ramp.transform.rotation = Quaternion.Euler(0f, 0f, -slope);
                ramp.transform.position = new Vector3(18.7f, 2.4f, 12.8f) - ramp.transform.up * 3f;
                Unit s = GameHost.SpawnUnit(0, new Vector3(0f, 0f, -6f), true);
                s.WeaponHandler.rightWeapon.maxRange = s.m_AttackDistance = 16f;   // a short-range fire weapon
                s.m_PreferedDistance = 12f;
                var fx = new GameObject("Fire");
                fx.SetActive(false);
                DamageOverTimeEffect dot = fx.AddComponent<DamageOverTimeEffect>();
                var tip = new GameObject("FireTip");
                tip.transform.SetParent(s.WeaponHandler.rightWeapon.transform, false);
                tip.AddComponent<ProjectileHitAddEffect>().EffectPrefab = dot;
                for (int i = 0; i < 4; i++) GameHost.SpawnUnit(1, new Vector3(-3f + i * 2f, 0f, 22f), false);
                GameHost.StartBattle(size: 80f);
                Agent a = null;
                bool perch = Jd.RunUntil(1f, () => (a = Jd.A(s))?.mode == "fire-to-perch");
                Assert.Equal(on, perch);
                if (!on) continue;
                Assert.True(a.fsSpot.y >= Jd.C.FireHeight.Value, "the perch is up on the tower: " + a.fsSpot);
                Host.Run(0.6f);   // the game asks for its next path
                var route = (List<Vector3>)AccessTools.Field(typeof(Unit), "m_route").GetValue(s);
                Assert.NotEmpty(route);
                Vector3 end = route[route.Count - 1];
                Assert.True(Vector3.Distance(end, a.fsSpot) < 1f, "the game's path ends at the perch: " + end + " " + a.fsSpot);
            }
        }
    }
}
