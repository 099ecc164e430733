/*
 * Declares the mod's tunable settings as BepInEx ConfigEntry fields and binds each one in the
 * constructor against the ConfigFile it receives. Each Bind call ties a section name and a key in
 * that file to a default value and a description. If the file already holds that section and key,
 * the saved value is loaded; otherwise the default is used. The constructor is the only place the
 * fields are assigned, so a Cfg must be built before any entry is read. Callers read the current
 * setting through each entry's Value. Some entries carry an AcceptableValueRange that bounds what
 * they can hold; the rest accept any value of their type.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TacticalSquads {
    /// <summary>
    /// The section and key written to the file come from each Bind call, not from the field name. A
    /// field can be renamed freely, but changing a section or key string makes the entry start
    /// again from its default, and the value saved under the old name is no longer read. Many
    /// fields are bound under keys different from their names, and the grouping comments on the
    /// declarations do not always match the section a field is bound to; go by the Bind call.
    /// </summary>
    internal class Cfg {
        /// <summary>
        /// Enabled is the master switch in 0_General. Targeting, Cohesion, Flanking and
        /// RangedTactics are each bound under the key Enabled in their own numbered section, which
        /// keeps them apart, while DebugLabels stays in 0_General.
        /// </summary>
        public ConfigEntry<bool> Enabled, Targeting, Cohesion, Flanking, RangedTactics, DebugLabels;
        /// <summary>
        /// Both keys are bound in 0_General, with defaults F8 and F9. Together with MenuKey (F7),
        /// BubbleKey (F10) and HelpKey (F11), the default function keys run from F7 to F11 with no
        /// key used twice.
        /// </summary>
        public ConfigEntry<KeyCode> ToggleKey, DebugKey;
        /// <summary>
        /// The default is 0.2 s. It is bound with a plain string description, so no range limits
        /// what the file may set here.
        /// </summary>
        public ConfigEntry<float> ThinkInterval;
        // 1 targeting
        public ConfigEntry<float> RetargetInterval, GangUpBonus, CrowdPenalty, WoundedBonus, CoverBonus,
            CoverRadius, SelfDefenseBonus, IsolatedBonus, Hysteresis, TargetSearchSlack;
        /// <summary>
        /// The default is 3 attackers. As an int entry it cannot hold a fractional cap. The float
        /// weights declared just above are all in 1_Targeting, are stated in meters of target bonus
        /// or penalty by their descriptions, and have no range.
        /// </summary>
        public ConfigEntry<int> MeleeCrowdCap;
        // 2 cohesion
        public ConfigEntry<float> SquadRadius, EngageDistance, MinWaitSpeed,
            LeashBase, RegroupDistance;
        /// <summary>
        /// An int count of enemy shooters (default 3). The cohesion floats above it all bind in
        /// 2_Cohesion: SquadRadius 6 m, EngageDistance 14 m, MinWaitSpeed 0.25, LeashBase 2 m and
        /// RegroupDistance 30 m.
        /// </summary>
        public ConfigEntry<int> RushThreat;
        // 3 flanking
        public ConfigEntry<float> FlankRange, FlankAngle, FlankWeight, SeparationRadius;
        // 4 ranged
        public ConfigEntry<float> HideMinReload, CoverSearchRadius, LosSeekDelay;
        // 5 comms
        public ConfigEntry<bool> Comms, Bubbles;
        /// <summary>
        /// Defaults to F10. Comms and Bubbles, declared above, bind in 5_Comms under the keys
        /// Enabled and SpeechBubbles.
        /// </summary>
        public ConfigEntry<KeyCode> BubbleKey;
        /// <summary>
        /// Bound in 0_General, not 5_Comms, with default ModLanguage.Auto. Being an enum, it is
        /// stored in the file by member name.
        /// </summary>
        public ConfigEntry<ModLanguage> Language;
        /// <summary>
        /// All four bind in 5_Comms: HearRadius 16 m, SightRadius 30 m, HelpBonus 6 m of target
        /// bonus and ShoutCooldown 4 s. None has a range.
        /// </summary>
        public ConfigEntry<float> HearRadius, SightRadius, HelpBonus, ShoutCooldown;
        /// <summary>
        /// Caps the allies answering one call for help, default 3, with no range.
        /// </summary>
        public ConfigEntry<int> MaxHelpers;
        // 6 tactics
        public ConfigEntry<bool> Tactics, Retreat, Cavalry;
        /// <summary>
        /// AssaultRatio (1.4) and DefendRatio (0.65) are own-to-enemy strength ratios,
        /// AnvilRangedShare (0.4) is a share of army value and HoldMaxTime is 12 s. All are
        /// unranged and set independently of one another in 6_Tactics.
        /// </summary>
        public ConfigEntry<float> AssaultRatio, DefendRatio, AnvilRangedShare, HoldMaxTime;
        // battle/formation AI
        public ConfigEntry<bool> Formation;
        /// <summary>
        /// FrontSpacing (1.4 m) and RowGap (1.8 m) set the rank layout together with MaxRowWidth.
        /// For example, 25 units at the default 10 per rank fill two full ranks and a third of 5,
        /// which puts the last rank 3.6 m behind the first.
        /// </summary>
        public ConfigEntry<float> FrontSpacing, RowGap, FormUpTime, AdvanceSpeed, ChargeDistance,
            MeleeEngageRadius, ShieldEngageRadius, Tether, HoldNoTargetTime, ShieldHealth;
        /// <summary>
        /// An int (default 10). By its description, units beyond this count per rank wrap into
        /// further ranks.
        /// </summary>
        public ConfigEntry<int> MaxRowWidth;
        /// <summary>
        /// Bound as BoundingOverwatch in 7_Formation. Its distances, BoundRange (35 m) and
        /// BoundDistance (6 m), are declared further down among the wounded fields but also bind in
        /// 7_Formation.
        /// </summary>
        public ConfigEntry<bool> Bounding;
        /// <summary>
        /// Bound in 5_Comms even though it is declared among the formation fields.
        /// </summary>
        public ConfigEntry<bool> Chatter;
        /// <summary>
        /// Both bind in 8_Movement, Avoid under the key AllyAvoidance.
        /// </summary>
        public ConfigEntry<bool> Dodge, Avoid;
        /// <summary>
        /// The default is 0.7. Its description reads it as a chance, but it has no range, so values
        /// outside 0-1 load unchanged.
        /// </summary>
        public ConfigEntry<float> DodgeChance;
        // wall cover
        public ConfigEntry<bool> WallCover;
        /// <summary>
        /// CoverSearchRadiusWall binds as SearchRadius in 9_Cover with a default of 12 m. It is a
        /// separate setting from CoverSearchRadius in 4_Ranged (6 m) and from PickupRadius, which
        /// also uses the key SearchRadius, in 11_Weapons. LeanStrength defaults to 20.
        /// </summary>
        public ConfigEntry<float> CoverSearchRadiusWall, LeanStrength;
        // wounded / line of fire / pickup
        public ConfigEntry<bool> Medic, PickupWeapons;
        /// <summary>
        /// Bound in 10_Wounded. Its speed is CrawlSpeed, declared below.
        /// </summary>
        public ConfigEntry<bool> Crawl;
        /// <summary>
        /// Radio binds as SmartRadio in 5_Comms and Medics as FieldMedics in 10_Wounded. Medics and
        /// Medic are different entries despite the near-identical names.
        /// </summary>
        public ConfigEntry<bool> Radio, Medics;
        /// <summary>
        /// Bound as MultiDirectionAttack in 6_Tactics.
        /// </summary>
        public ConfigEntry<bool> Maneuvers;
        /// <summary>
        /// Bound in 5_Comms.
        /// </summary>
        public ConfigEntry<bool> HoarseSpeech;
        /// <summary>
        /// Bound as FixTwistedWeapon in 11_Weapons.
        /// </summary>
        public ConfigEntry<bool> WeaponReset;
        /// <summary>
        /// Bound as CommonSense in 6_Tactics.
        /// </summary>
        public ConfigEntry<bool> LoneSense;
        /// <summary>
        /// Meters per second, default 0.7, with no range.
        /// </summary>
        public ConfigEntry<float> CrawlSpeed;
        /// <summary>
        /// An int treatment count per life, default 3. By its description, treatments by a friend,
        /// by the unit itself and by the player all count toward it.
        /// </summary>
        public ConfigEntry<int> MaxHeals;
        /// <summary>
        /// Health shares read as 0-1 by their descriptions: HealAmount 0.5, SelfAidAmount 0.25,
        /// PlayerHealAmount 0.4, WoundThreshold 0.3 and HelpThreshold 0.15, plus SelfAidTime of 4
        /// s. PlayerHealAmount binds as HealAmount in 12_Player, so two entries share that key in
        /// different sections. None has a range.
        /// </summary>
        public ConfigEntry<float> HealAmount, SelfAidAmount, PlayerHealAmount, WoundThreshold, HelpThreshold, SelfAidTime;
        /// <summary>
        /// DownChance 0.6, BleedOutTime 25 s, ReviveTime 3 s, ReviveHealth 0.35 and RescueRadius 25
        /// m bind in 10_Wounded. PickupRadius (15 m, key SearchRadius) belongs to 11_Weapons, and
        /// BoundRange and BoundDistance to 7_Formation.
        /// </summary>
        public ConfigEntry<float> DownChance, BleedOutTime, ReviveTime, ReviveHealth,
            RescueRadius, PickupRadius, BoundRange, BoundDistance;
        // player
        public ConfigEntry<KeyCode> InteractKey, DragKey, HelpKey;
        /// <summary>
        /// PlayerActions binds as Enabled in 12_Player, next to ShowHelp.
        /// </summary>
        public ConfigEntry<bool> PlayerActions, ShowHelp;
        // 13 player commands
        public ConfigEntry<KeyCode> CmdCoverKey, CmdFollowKey, CmdFocusKey, CmdHoldKey, CmdMedicKey, CmdChargeKey, CmdEaseKey;
        // movement
        public ConfigEntry<bool> ShowTeamStatus, MetaTalk, EdgeGuard, HighGround, Accuracy, WeaponUpgrade, Evacuation;
        /// <summary>
        /// Range 2-60, default 10. A file value of 1 loads as 2.
        /// </summary>
        public ConfigEntry<int> EvacMinTeam;
        /// <summary>
        /// All four carry ranges: EdgeDrop 1-10 m, ShotPatience 0-4 s, BoundPause 0.3-3 (key
        /// RushPause) and TalkAmount 0-1. For example, an EdgeDrop of 0.5 in the file loads as 1,
        /// and a TalkAmount of 2 loads as 1.
        /// </summary>
        public ConfigEntry<float> EdgeDrop, ShotPatience, BoundPause, TalkAmount;
        /// <summary>
        /// Rushes binds as ShortRushes in 8_Movement. ShootPosture and ProneCover go to 4_Ranged,
        /// BuddyAid to 10_Wounded, and the rest to 6_Tactics, with Patrols and PatrolTactics under
        /// SmallGroupsOnBigMaps and SmallGroupTactics.
        /// </summary>
        public ConfigEntry<bool> Rushes, Adaptation, ShootPosture, ProneCover, Patrols, PatrolTactics,
            BuddyAid;
        // new combat features
        public ConfigEntry<bool> OffAngles, RedSmart, BlueSmart, Suppression, PunishReload, Crossfire,
            DangerZones, Bait, RearGuard;
        /// <summary>
        /// Every float on this declaration is ranged. IntelMemory binds as EnemyMemory and is in
        /// 9_Cover with the two corner-ambush entries. ProneChance and PostureStrength are in
        /// 4_Ranged, MetaChance in 5_Comms, and the patrol and adapt entries in 6_Tactics.
        /// </summary>
        public ConfigEntry<float> PatrolMapDist, PatrolSpacing, PatrolHelpRadius, IntelMemory,
            CornerAmbushChance, CornerAmbushTime, AdaptSpeed, ProneChance, PostureStrength, MetaChance;
        /// <summary>
        /// Both bind in 5_Comms.
        /// </summary>
        public ConfigEntry<bool> SadTalk, PreBattleTalk;
        /// <summary>
        /// All three bind in 6_Tactics, Fallback under the key OutnumberedFallback.
        /// </summary>
        public ConfigEntry<bool> Fallback, GroupFallback, CounterAttack;
        /// <summary>
        /// A 0-1 chance (default 0.3), clamped by its range.
        /// </summary>
        public ConfigEntry<float> Cockiness;
        // close quarters / siege
        public ConfigEntry<bool> Cqb, CqbStack, CqbEntry, CqbPie, CqbNoCrowd, CqbRear, HighPerch, Siege, Roam;
        /// <summary>
        /// CqbWidth ranges 2.5-9 m (default 5) and SiegeChance 0-1 (default 0.35). SiegeTime ranges
        /// 10-300 s (default 60), so a file value of 600 loads as 300.
        /// </summary>
        public ConfigEntry<float> CqbWidth, SiegeChance, SiegeTime;
        /// <summary>
        /// Both bind in 8_Movement, the plain NoCrowding entry of that section.
        /// </summary>
        public ConfigEntry<bool> NoCrowding, Unstick;
        // stairs step by step
        public ConfigEntry<bool> StairPace;
        /// <summary>
        /// StairPauseMs is in milliseconds (0-3000, default 900), unlike the other time settings
        /// here, which are in seconds. StairPaceEnemyRange ranges 0-60 m, and by its description 0
        /// means always stop.
        /// </summary>
        public ConfigEntry<float> StairPauseMs, StairPaceEnemyRange;
        /// <summary>
        /// An int ranged 1-10. A 0 in the file loads as 1, so at least one step is taken between
        /// stops.
        /// </summary>
        public ConfigEntry<int> StairStepsPerPause;
        // reload melee hit
        public ConfigEntry<bool> ReloadBash, PlayerBash, PlayerBashOnlyReload, BashByStrength;
        /// <summary>
        /// All of these bind in 11_Weapons with ranges. BashStrengthMin is held to 0.05-1 and
        /// BashStrengthMax to 1-20, so the lower multiplier can never exceed the upper one.
        /// </summary>
        public ConfigEntry<float> BashAvgCost, BashStrengthMin, BashStrengthMax, BashRange, BashDamage, BashForce,
            BashCooldown, BashMinReload, BashWeaponChance;
        /// <summary>
        /// Defaults to B and binds in 12_Player.
        /// </summary>
        public ConfigEntry<KeyCode> PlayerBashKey;
        // fire
        public ConfigEntry<bool> BurnTalk, FireShooters, FireCrowdOnly, BetterArcAim;
        /// <summary>
        /// All bind in 16_Fire with ranges: FireHeight as PerchHeight (0-20 m), FireCrowdRadius as
        /// CrowdRadius (1-15 m) and FireMaxWait as MaxWaitSeconds (5-600 s).
        /// </summary>
        public ConfigEntry<float> FireHeight, FireCampMin, FireCampMax, FireCrowdRadius, FireMaxWait;
        /// <summary>
        /// Bound as CrowdSize, an int ranged 2-20 with default 4.
        /// </summary>
        public ConfigEntry<int> FireCrowdMin;
        // roof shooters
        public ConfigEntry<bool> RoofShooters, RoofClimb;
        /// <summary>
        /// All ranged, in 4_Ranged. RoofHeight runs 1-20 m, RoofLean 0-3, RoofIdleSeconds 1-60,
        /// RoofSearchRadius 5-80 m, RoofWaitSeconds 5-600 and RoofHearSeconds 0-120.
        /// </summary>
        public ConfigEntry<float> RoofHeight, RoofLean, RoofIdleSeconds, RoofSearchRadius, RoofWaitSeconds, RoofHearSeconds;
        // settings window / balance
        public ConfigEntry<bool> NoFreeze, CineBlock, CineReplace, RedTalk, BlueTalk, StairAssist;
        /// <summary>
        /// Bound as StairAssistStrength in 8_Movement, ranged 0.2-3 with default 0.8.
        /// </summary>
        public ConfigEntry<float> StairStrength;
        /// <summary>
        /// All bind in 15_Mentor, as Enabled, VanillaUnits, ModdedUnits and OnlySmartSide.
        /// </summary>
        public ConfigEntry<bool> Mentor, MentorVanilla, MentorModded, MentorOnlySmart;
        /// <summary>
        /// Bound in 15_Mentor as MidCost, MinSkill, MaxSkill, Strength and NoSkillBelowCost, each
        /// with its own range.
        /// </summary>
        public ConfigEntry<float> MentorMidCost, MentorMin, MentorMax, MentorPower, MentorNoneBelow;
        /// <summary>
        /// Defaults to F7 and binds in 0_General.
        /// </summary>
        public ConfigEntry<KeyCode> MenuKey;
        /// <summary>
        /// Bound as ShowMenuOnStart in 0_General.
        /// </summary>
        public ConfigEntry<bool> FirstRun;
        /// <summary>
        /// Assigns every field declared above exactly once, so none is left null once construction
        /// ends. The call order does not follow the section numbers and does not affect any value,
        /// because each entry is found by section and key alone. The numeric prefix is part of each
        /// section name, so renumbering a section renames it.
        /// </summary>
        public Cfg(ConfigFile f) {
            // Keys are unique only within a section. Enabled appears here and again in
            // 1_Targeting, 2_Cohesion, 3_Flanking, 4_Ranged, 5_Comms, 6_Tactics, 7_Formation,
            // 9_Cover, 10_Wounded, 12_Player, 14_CQB and 15_Mentor, each as its own entry.
            Enabled = f.Bind("0_General", "Enabled", true, "Master switch.");
            ToggleKey = f.Bind("0_General", "ToggleKey", KeyCode.F8, "Key that toggles the tactical AI on/off in game.");
            DebugKey = f.Bind("0_General", "DebugKey", KeyCode.F9, "Key that toggles the debug labels over units.");
            DebugLabels = f.Bind("0_General", "DebugLabels", false, "Show each unit's current tactical mode over its head.");
            // The first of many settings with no range. Only entries created with an
            // AcceptableValueRange in a ConfigDescription are bounded.
            ThinkInterval = f.Bind("0_General", "ThinkInterval", 0.2f, "Seconds between tactical updates (squads, steering).");

            // The 1_Targeting bonuses and penalties that follow are all in meters by their
            // descriptions, and have no ranges.
            Targeting = f.Bind("1_Targeting", "Enabled", true, "Smart target choice: help allies under attack, gang up, finish wounded, avoid overcrowding.");
            RetargetInterval = f.Bind("1_Targeting", "RetargetInterval", 0.5f, "Seconds between target re-picks per unit.");
            GangUpBonus = f.Bind("1_Targeting", "GangUpBonus", 2f, "Bonus (meters) for an enemy that 1..cap allies already attack: units attack in groups.");
            // The only int in 1_Targeting.
            MeleeCrowdCap = f.Bind("1_Targeting", "MeleeCrowdCap", 3, "Melee attackers per normal-sized enemy before others look elsewhere (big units allow more).");
            CrowdPenalty = f.Bind("1_Targeting", "CrowdPenalty", 2.5f, "Penalty (meters) per attacker above the cap.");
            WoundedBonus = f.Bind("1_Targeting", "WoundedBonus", 3f, "Bonus (meters) for a fully wounded enemy (scaled by missing health).");
            CoverBonus = f.Bind("1_Targeting", "CoverBonus", 3.5f, "Bonus (meters) for an enemy attacking a nearby ally (covering backs). x1.7 if the ally is a shooter, extra if hit from behind.");
            CoverRadius = f.Bind("1_Targeting", "CoverRadius", 8f, "How far (m) a unit looks to protect allies.");
            SelfDefenseBonus = f.Bind("1_Targeting", "SelfDefenseBonus", 2f, "Bonus (meters) for an enemy that attacks this unit.");
            IsolatedBonus = f.Bind("1_Targeting", "IsolatedBonus", 1.5f, "Bonus (meters) for an enemy with no friends nearby.");
            // Defaults to 1.5, stated as a bonus for keeping the current target.
            Hysteresis = f.Bind("1_Targeting", "Hysteresis", 1.5f, "Bonus for keeping the current target (prevents flip-flopping).");
            // Defaults to 12 m. For example, with the nearest enemy at 10 m, enemies up to 22 m
            // away are considered, by this setting's description.
            TargetSearchSlack = f.Bind("1_Targeting", "TargetSearchSlack", 12f, "Only enemies up to nearest-enemy-distance + this are considered.");

            Cohesion = f.Bind("2_Cohesion", "Enabled", true, "Squads advance together: leaders wait, stragglers catch up, lone units regroup.");
            SquadRadius = f.Bind("2_Cohesion", "SquadRadius", 6f, "Units closer than this link into one squad.");
            EngageDistance = f.Bind("2_Cohesion", "EngageDistance", 14f, "When an enemy is this close to the squad, formation is dropped and the squad charges.");
            MinWaitSpeed = f.Bind("2_Cohesion", "MinWaitSpeed", 0.25f, "Speed multiplier for units that ran too far ahead of their squad.");
            LeashBase = f.Bind("2_Cohesion", "LeashBase", 2f, "How far (m) ahead of the squad center a unit may get before it slows down (+ grows with squad size).");
            RegroupDistance = f.Bind("2_Cohesion", "RegroupDistance", 30f, "Lone units (1-2) move to a friendly squad within this distance instead of attacking alone.");
            // An int threshold of enemy shooters, default 3.
            RushThreat = f.Bind("2_Cohesion", "RushThreat", 3, "If this many enemy shooters target a squad, it stops waiting and rushes in.");

            Flanking = f.Bind("3_Flanking", "Enabled", true, "Melee units spread around an engaged enemy and hit its sides/back instead of queuing behind allies.");
            FlankRange = f.Bind("3_Flanking", "FlankRange", 8f, "Flanking starts within this distance of the target.");
            // Defaults to 110 degrees. By its description, 180 is straight behind.
            FlankAngle = f.Bind("3_Flanking", "FlankAngle", 110f, "Angle (deg) away from the engaged side the unit aims for. 180 = straight behind.");
            // Described as 0..1, but bound without a range.
            FlankWeight = f.Bind("3_Flanking", "FlankWeight", 0.75f, "How strongly flanking overrides the vanilla path (0..1).");
            SeparationRadius = f.Bind("3_Flanking", "SeparationRadius", 1.1f, "Allies closer than this push apart a bit (less blob, more surround).");

            RangedTactics = f.Bind("4_Ranged", "Enabled", true, "Shooters hide behind cover while reloading under fire, peek corners to regain line of sight, stay behind the melee line.");
            HideMinReload = f.Bind("4_Ranged", "HideMinReload", 1.2f, "Only hide when at least this many seconds of reload are left.");
            CoverSearchRadius = f.Bind("4_Ranged", "CoverSearchRadius", 6f, "Max distance (m) to look for cover.");
            LosSeekDelay = f.Bind("4_Ranged", "LosSeekDelay", 0.6f, "Seconds without line of sight (target in range) before the shooter sidesteps to check the corner.");

            Comms = f.Bind("5_Comms", "Enabled", true, "Units talk: call for help, warn 'behind you!', squad leaders call focus targets and charges. Listeners who hear or see the call decide by their personality whether to help.");
            Bubbles = f.Bind("5_Comms", "SpeechBubbles", true, "Show what units say over their heads, and each team's current tactic.");
            BubbleKey = f.Bind("5_Comms", "BubbleKey", KeyCode.F10, "Key that toggles speech bubbles.");
            // The first 12_Player entry is bound in the middle of the 5_Comms block. The section
            // written comes from this call, not from its place in the constructor.
            PlayerActions = f.Bind("12_Player", "Enabled", true, "Extra actions for the unit you control by hand (vanilla possession, F): pick up weapons, treat and drag the wounded.");
            InteractKey = f.Bind("12_Player", "InteractKey", KeyCode.R, "Tap: pick up the weapon at your feet. Hold: treat a wounded/hurt friend next to you. (F is taken by the game: enter/leave the unit.)");
            DragKey = f.Bind("12_Player", "DragKey", KeyCode.V, "Grab / let go of a wounded friend and drag him with you.");
            HelpKey = f.Bind("12_Player", "HelpKey", KeyCode.F11, "Shows / hides the key legend on screen.");
            // The seven command keys bind in 13_Commands with defaults Alpha1 to Alpha7, none of
            // which clash with the function-key or letter defaults.
            CmdCoverKey = f.Bind("13_Commands", "CoverMe", KeyCode.Alpha1, "'Cover me!' - nearby shooters fire at whoever threatens you, melee stick to you as bodyguards.");
            CmdFollowKey = f.Bind("13_Commands", "FollowMe", KeyCode.Alpha2, "'Follow me!' - nearby soldiers follow you in a small group (25 s).");
            CmdFocusKey = f.Bind("13_Commands", "FireAtMyTarget", KeyCode.Alpha3, "'Fire at my target!' - everyone nearby attacks the enemy you are looking at.");
            CmdHoldKey = f.Bind("13_Commands", "HoldPosition", KeyCode.Alpha4, "'Hold position!' - nearby soldiers stay where they are (25 s).");
            // The key name is Medic in 13_Commands. This is a KeyCode entry unrelated to the bool
            // Medic field, which is bound as Enabled in 10_Wounded.
            CmdMedicKey = f.Bind("13_Commands", "Medic", KeyCode.Alpha5, "'Medic!' - a medic (or a nearby friend) runs to you and patches you up (counts toward the heal limit).");
            CmdChargeKey = f.Bind("13_Commands", "Charge", KeyCode.Alpha6, "'Charge, follow me!' - nearby soldiers charge the closest enemy with you.");
            CmdEaseKey = f.Bind("13_Commands", "AtEase", KeyCode.Alpha7, "'At ease!' - cancel your orders, soldiers act on their own again.");
            ShowHelp = f.Bind("12_Player", "ShowHelp", true, "Show the key legend on screen during battle.");
            HearRadius = f.Bind("5_Comms", "HearRadius", 16f, "Allies within this distance hear a shout (through walls).");
            SightRadius = f.Bind("5_Comms", "SightRadius", 30f, "Allies within this distance notice a call if they are facing it and have line of sight.");
            HelpBonus = f.Bind("5_Comms", "HelpBonus", 6f, "Target bonus (meters) for the enemy a unit agreed to help against.");
            MaxHelpers = f.Bind("5_Comms", "MaxHelpers", 3, "Max allies that answer one call for help.");
            ShoutCooldown = f.Bind("5_Comms", "ShoutCooldown", 4f, "Seconds between shouts of one unit.");

            Tactics = f.Bind("6_Tactics", "Enabled", true, "Each team has a commander that picks a tactic from the balance of power: Assault, Advance, Anvil (melee screen for shooters) or Defend.");
            // WeaponReset is bound in 11_Weapons although it sits among the 6_Tactics calls.
            WeaponReset = f.Bind("11_Weapons", "FixTwistedWeapon", true, "Units keep a proper grip: a weapon drifting sideways, backwards or upside down is gently turned back (bows and guns keep their aim up/down); a badly twisted one is re-gripped firmly (at most every 15 s). Works for the unit you control too.");
            LoneSense = f.Bind("6_Tactics", "CommonSense", true, "A unit left alone in the open with enemies around does not just stand there: it picks the best spot nearby (friends, cover, away from the enemy) and runs to it.");
            Maneuvers = f.Bind("6_Tactics", "MultiDirectionAttack", true, "Armies of 8+ split: a feint group noisily attacks one flank, a strike group goes around the other flank and hits once the enemy is distracted, the main body presses the front.");
            // AssaultRatio and DefendRatio are compared against the same own-to-enemy strength
            // ratio by their descriptions: above 1.4 means Assault and below 0.65 means Defend
            // with the defaults.
            AssaultRatio = f.Bind("6_Tactics", "AssaultRatio", 1.4f, "Own strength / enemy strength above this -> Assault (no waiting, wide flanks).");
            DefendRatio = f.Bind("6_Tactics", "DefendRatio", 0.65f, "Below this -> Defend (group up, hold, let the enemy come).");
            // A share of army value, default 0.4, with no range.
            AnvilRangedShare = f.Bind("6_Tactics", "AnvilRangedShare", 0.4f, "Share of army value in shooters above which the team uses Anvil (melee screens the shooters and holds).");
            HoldMaxTime = f.Bind("6_Tactics", "HoldMaxTime", 12f, "Seconds a holding team waits without contact before it advances anyway (prevents both sides waiting forever).");
            Retreat = f.Bind("6_Tactics", "WoundedRetreat", true, "Badly wounded, less brave units that are outnumbered fall back to their friends and call for cover.");
            Cavalry = f.Bind("6_Tactics", "CavalryHammer", true, "Mounted melee units ride around the enemy main body and hit it from the side/rear.");

            Formation = f.Bind("7_Formation", "Enabled", true, "The whole team acts as one organism: forms up (shields in front, shooters behind the shields, melee on the flanks, cavalry on the wings), advances in step, halts to shoot, and only breaks ranks on orders or when the enemy reaches the line.");
            FrontSpacing = f.Bind("7_Formation", "FrontSpacing", 1.4f, "Distance between neighbours in a rank (m).");
            RowGap = f.Bind("7_Formation", "RowGap", 1.8f, "Distance between ranks (m).");
            // An int rank width (default 10) with no range.
            MaxRowWidth = f.Bind("7_Formation", "MaxRowWidth", 10, "Max units per rank; more units wrap into additional ranks.");
            FormUpTime = f.Bind("7_Formation", "FormUpTime", 5f, "Max seconds spent forming up at battle start.");
            AdvanceSpeed = f.Bind("7_Formation", "AdvanceSpeed", 2.2f, "Speed (m/s) the formation advances at while ranks are kept.");
            ChargeDistance = f.Bind("7_Formation", "ChargeDistance", 9f, "Armies without many shooters charge when the enemy is this close to the front rank.");
            MeleeEngageRadius = f.Bind("7_Formation", "MeleeEngageRadius", 5.5f, "Melee units leave their place to fight enemies this close to it.");
            ShieldEngageRadius = f.Bind("7_Formation", "ShieldEngageRadius", 2.8f, "Shield units hold the wall and only step out for enemies this close.");
            Tether = f.Bind("7_Formation", "Tether", 9f, "A unit that chased an enemy further than this from its place returns to the formation.");
            HoldNoTargetTime = f.Bind("7_Formation", "HoldNoTargetTime", 4f, "If halted shooters have nothing to shoot for this long, the formation moves closer.");
            // BoundRange and BoundDistance, which it uses, are bound much further down.
            Bounding = f.Bind("7_Formation", "BoundingOverwatch", true, "Near the enemy the army splits into two fire teams: one bounds forward while the other covers, then they swap (real infantry 'bounding overwatch').");
            BoundRange = f.Bind("7_Formation", "BoundRange", 35f, "Start bounding when the enemy is closer than this.");
            BoundDistance = f.Bind("7_Formation", "BoundDistance", 6f, "Length of one bound (m).");
            // Chatter is bound here among the 7_Formation calls, but its section is 5_Comms.
            Chatter = f.Bind("5_Comms", "Chatter", true, "Extra talk: kill confirms, 'man down', 'reloading!' / 'covering!', contact reports, intent barks, small talk on the march.");
            Dodge = f.Bind("8_Movement", "Dodge", true, "Units sidestep incoming enemy projectiles that are about to hit them.");
            DodgeChance = f.Bind("8_Movement", "DodgeChance", 0.7f, "Chance a unit notices an incoming projectile in time (scaled a bit by discipline).");
            Avoid = f.Bind("8_Movement", "AllyAvoidance", true, "Units steer around friends instead of bumping into them, and shooters step aside when a friend blocks their line of fire.");

            WallCover = f.Bind("9_Cover", "Enabled", true, "Units press against walls that block the enemy. Shooters fire over low walls or peek around corners when loaded and duck back to reload; infantry waits behind walls while under fire.");
            // The key SearchRadius is also used by PickupRadius in 11_Weapons. The two are
            // separate entries because the sections differ.
            CoverSearchRadiusWall = f.Bind("9_Cover", "SearchRadius", 12f, "How far (m) from its place in the formation a unit looks for a wall to hide behind.");
            LeanStrength = f.Bind("9_Cover", "LeanStrength", 20f, "How hard a shooter leans its upper body out of the corner while peeking (0 = no lean).");

            // Bound as Enabled in 10_Wounded.
            Medic = f.Bind("10_Wounded", "Enabled", true, "Badly hurt units may collapse wounded (alive). A friend who sees him runs over, drags him out of the line of fire and patches him up. The dead stay dead.");
            WoundThreshold = f.Bind("10_Wounded", "WoundThreshold", 0.3f, "Health share (0-1) below which a unit may collapse wounded.");
            // Read together with WoundThreshold by their descriptions: with the defaults, a unit
            // at 0.2 of max health is below 0.3 and may collapse, and because 0.2 is above 0.15 it
            // looks after itself.
            HelpThreshold = f.Bind("10_Wounded", "HelpThreshold", 0.15f, "Wounded below this health share (0-1) need a friend to get up (and bleed out without one). Above it they crawl to cover/friends and bandage themselves; nobody comes.");
            SelfAidTime = f.Bind("10_Wounded", "SelfAidTime", 4f, "Seconds a lightly wounded unit needs in a safe spot to bandage himself and get up.");
            DownChance = f.Bind("10_Wounded", "DownChance", 0.6f, "Chance (0-1) that a badly hurt unit collapses wounded (rolled once per unit).");
            BleedOutTime = f.Bind("10_Wounded", "BleedOutTime", 25f, "Seconds a wounded unit survives without help.");
            ReviveTime = f.Bind("10_Wounded", "ReviveTime", 3f, "Seconds a friend needs to get a wounded unit back up.");
            ReviveHealth = f.Bind("10_Wounded", "ReviveHealth", 0.35f, "Not used any more (see HealAmount / SelfAidAmount).");
            RescueRadius = f.Bind("10_Wounded", "RescueRadius", 25f, "How far (m) a friend will run to a wounded unit.");
            HealAmount = f.Bind("10_Wounded", "HealAmount", 0.5f, "Health added (share of max, 0-1) when a friend gets a wounded unit back up.");
            SelfAidAmount = f.Bind("10_Wounded", "SelfAidAmount", 0.25f, "Health added (share of max) when a lightly wounded unit bandages himself.");
            // Bound as HealAmount in 12_Player. It is a separate entry from HealAmount in
            // 10_Wounded, which defaults to 0.5.
            PlayerHealAmount = f.Bind("12_Player", "HealAmount", 0.4f, "Health added (share of max) when you treat a hurt (standing) friend with the interact key.");
            // Unlike every other description here, this one is passed through Loc.T before
            // binding. Loc.T therefore runs during construction, and its return value is the text
            // given to the config entry.
            Medics = f.Bind("10_Wounded", "FieldMedics", true, Loc.T("One soldier per ~8 becomes the squad's field medic. Wounded shout 'Медик!'; the nearest free medic who hears it answers and comes, even for light wounds."));
            // An int count per life, default 3, with no range.
            MaxHeals = f.Bind("10_Wounded", "MaxHeals", 3, "How many times one unit can be treated per life (by a friend, by himself or by the player). After that the next wound is fatal.");
            Crawl = f.Bind("10_Wounded", "Crawl", true, "Wounded units crawl out of the line of fire, then toward their friends.");
            CrawlSpeed = f.Bind("10_Wounded", "CrawlSpeed", 0.7f, "Crawling speed (m/s).");
            HoarseSpeech = f.Bind("5_Comms", "HoarseSpeech", true, "The lower a unit's HP, the hoarser and more broken its lines: coughing, stutter, pauses, and near death the phrase breaks off. Bubbles fade to grey.");
            Radio = f.Bind("5_Comms", "SmartRadio", true, "Tactical callouts that carry information: enemy type, clock direction and distance, flanking alarms, kill counts, status reports, covering-fire requests. Listeners act on them.");
            PickupWeapons = f.Bind("11_Weapons", "PickUp", true, "Disarmed units pick up weapons lying on the ground (their own or a fallen friend's).");
            // Bound as SearchRadius in 11_Weapons, default 15 m.
            PickupRadius = f.Bind("11_Weapons", "SearchRadius", 15f, "How far (m) a disarmed unit looks for a weapon.");
            // Defaults to 450 max health, with no range.
            ShieldHealth = f.Bind("7_Formation", "ShieldHealth", 450f, "Melee units with at least this much max health count as shield/heavy front-line units even without a shield.");
            MenuKey = f.Bind("0_General", "MenuKey", KeyCode.F7, "Opens the in-game settings window of the mod.");
            // The only enum-typed entry apart from the KeyCode keys. Its default is
            // ModLanguage.Auto.
            Language = f.Bind("0_General", "Language", ModLanguage.Auto, "Language of the mod: Auto = same as the game (Russian game - Russian, otherwise English), Russian, English.");
            // RedSmart and BlueSmart are bound in 0_General, next to the master switch.
            RedSmart = f.Bind("0_General", "RedSmart", true, "Smart AI for the red team. Off - red fights with the game's own AI.");
            BlueSmart = f.Bind("0_General", "BlueSmart", true, "Smart AI for the blue team. Off - blue fights with the game's own AI.");
            // The first entry bound with an AcceptableValueRange. BepInEx clamps such a value into
            // its range when it is read from the file or set, so 1.5 loads as 1 and -0.2 as 0.
            TalkAmount = f.Bind("5_Comms", "TalkAmount", 1f, new ConfigDescription("How much units talk: 1 = all lines, 0.5 = every second line, 0 = silent.", new AcceptableValueRange<float>(0f, 1f)));
            // FirstRun is stored as ShowMenuOnStart.
            FirstRun = f.Bind("0_General", "ShowMenuOnStart", true, "Show the key hint on the next start even if it was hidden (switches itself off after that).");
            ShowTeamStatus = f.Bind("5_Comms", "ShowTeamStatus", true, "Show each team's tactic / formation status line in the top-left corner.");
            EdgeGuard = f.Bind("8_Movement", "EdgeGuard", true, "Units do not walk off cliffs, roofs and walls: they stop at the edge or walk along it.");
            // Ranged 1-10 m, default 2.5.
            EdgeDrop = f.Bind("8_Movement", "EdgeDrop", 2.5f, new ConfigDescription("Drop (m) that counts as a dangerous edge.", new AcceptableValueRange<float>(1f, 10f)));
            Rushes = f.Bind("8_Movement", "ShortRushes", true, "Under enemy fire units advance in short fast rushes with brief stops instead of walking across the open.");
            Adaptation = f.Bind("6_Tactics", "Adaptation", true, "Each army notices what the enemy keeps doing in this battle (long-range fire, explosives, runs at our shooters, attacks from behind) and counters it. Forgotten after the battle.");
            Patrols = f.Bind("6_Tactics", "SmallGroupsOnBigMaps", true, "When the armies start far apart (big map) each army splits into groups of 2-3 that go on their own routes and come to help a group in trouble.");
            PatrolTactics = f.Bind("6_Tactics", "SmallGroupTactics", true, "Own tactics of the small groups: ambush, pair bounding under fire, flank help, withdrawing to friends when hopeless.");
            BuddyAid = f.Bind("10_Wounded", "BuddyAid", true, "In the small groups the buddy goes for his wounded mate first (also under fire and for light wounds), drags him harder and faster than a medic and patches him up.");
            // Ranged 40-400 m. The defaults of this entry and the two following ones (110, 14 and
            // 80) lie inside their ranges, as does the default of every ranged entry in this
            // constructor.
            PatrolMapDist = f.Bind("6_Tactics", "BigMapDistance", 110f, new ConfigDescription("Distance between the armies at the start (m) from which the map counts as big.", new AcceptableValueRange<float>(40f, 400f)));
            PatrolSpacing = f.Bind("6_Tactics", "GroupSpacing", 14f, new ConfigDescription("Distance between neighbouring groups' routes (m).", new AcceptableValueRange<float>(5f, 40f)));
            PatrolHelpRadius = f.Bind("6_Tactics", "GroupHelpRadius", 80f, new ConfigDescription("Groups within this distance (m) come to help a group in trouble.", new AcceptableValueRange<float>(20f, 250f)));
            AdaptSpeed = f.Bind("6_Tactics", "AdaptSpeed", 1f, new ConfigDescription("How quickly they learn (higher = need less evidence).", new AcceptableValueRange<float>(0.3f, 3f)));
            ShootPosture = f.Bind("4_Ranged", "ShootPosture", true, "Shooters kneel while firing, or lie down if their weapon allows (straight-shooting guns/crossbows).");
            OffAngles = f.Bind("9_Cover", "UnexpectedAngles", true, "Shooters in cover peek from corners the enemy is not looking at, wait until he looks away, sometimes peek low from the knee, and change corners after a few shots.");
            Suppression = f.Bind("4_Ranged", "SuppressionFire", true, "Fast shooters keep firing at the spot where a known enemy hid, so he cannot peek. Units under heavy near-miss fire get pinned: they hug the ground and stop peeking, and melee friends rush a pinned enemy.");
            PunishReload = f.Bind("6_Tactics", "PunishReload", true, "When an enemy with a slow weapon fires, his friends call it out: shooters in cover peek at once, melee units nearby charge him during the reload.");
            Crossfire = f.Bind("9_Cover", "Crossfire", true, "Shooters choose cover at a different angle to the same enemy than their friends, so one wall cannot hide him from both.");
            DangerZones = f.Bind("8_Movement", "DangerZones", true, "Spots that were shot at are remembered; open ground under fire is crossed one at a time, at a sprint, while the others wait.");
            Bait = f.Bind("6_Tactics", "Bait", true, "Next to a long corner ambush, a friend runs out to show himself and runs back, to lure the enemy into the ambush.");
            RearGuard = f.Bind("6_Tactics", "RearGuardRetreat", true, "When a group falls back, one (a shooter if possible) stays behind for a few seconds to cover the others.");
            HighPerch = f.Bind("8_Movement", "HighPositions", true, "Units up high (roofs, towers, cliff tops) keep to walls and parapets instead of the edge, and spread out: each takes his own spot (shooters - one that sees the enemy) instead of standing in a crowd.");
            Siege = f.Bind("6_Tactics", "SquadSiege", true, "A squad that knows the enemy is coming hides (each man in his own hidden spot), holds fire and opens fire all at once at a moment the enemy does not expect: he is in the kill zone and doesn't see us, is busy fighting or reloading, or is too close.");
            // A 0-1 chance, default 0.35.
            SiegeChance = f.Bind("6_Tactics", "SiegeChance", 0.35f, new ConfigDescription("Chance a squad decides to set up a siege when it gets the chance (higher when the team defends).", new AcceptableValueRange<float>(0f, 1f)));
            SiegeTime = f.Bind("6_Tactics", "SiegeTime", 60f, new ConfigDescription("How long (s) a squad waits in a siege before it gives up and moves on.", new AcceptableValueRange<float>(10f, 300f)));
            RedTalk = f.Bind("5_Comms", "RedTalk", true, "Show what the red team says. Off - red units are silent (their tactics still work).");
            BlueTalk = f.Bind("5_Comms", "BlueTalk", true, "Show what the blue team says. Off - blue units are silent (their tactics still work).");
            // Both CineBlock and CineReplace bind in 5_Comms.
            CineBlock = f.Bind("5_Comms", "BlockCinematicOverhaulCallouts", true, "If TABS Cinematic Overhaul is installed, its callouts over units' heads are blocked, so units don't talk twice.");
            CineReplace = f.Bind("5_Comms", "ReplaceCinematicOverhaulCallouts", true, "When a Cinematic Overhaul callout is blocked, the unit says one of this mod's lines on the same subject instead (pain, kill, retreat, cover...).");
            Unstick = f.Bind("8_Movement", "Unstick", true, "A soldier who wants to walk but is stuck (between rocks, in a crack, against a wall) gets out: first he tries another way, then climbs out, then a nearby teammate comes and pulls him out.");
            NoCrowding = f.Bind("8_Movement", "NoCrowding", true, "Soldiers don't pile up in one spot: when several walk to the same point each takes his own place around it, and a soldier squeezed between teammates steps aside.");
            NoFreeze = f.Bind("6_Tactics", "NoFreezeInFight", true, "A unit never stands still on a tactic's order (cover, bounding, waiting, stacking up) while an enemy is right next to him or he is being hit: the stop is cancelled and he fights. A shooter standing to fire is left alone.");
            StairAssist = f.Bind("8_Movement", "StairAssist", true, "On stairs the stepping foot is lifted over the next step, the hips get a small lift and the unit can't trip for a moment. Works for every unit, both sides.");
            // Ranged 0.2-3. A file value of 5 loads as 3.
            StairStrength = f.Bind("8_Movement", "StairAssistStrength", 0.8f, new ConfigDescription("How strongly feet are lifted on stairs.", new AcceptableValueRange<float>(0.2f, 3f)));
            BurnTalk = f.Bind("16_Fire", "BurnTalk", true, "Units set on fire by the game's fire shout about it, teammates react, and they say so when it goes out. Fire is recognized by the effect itself (burns over time, with flames), not by its name, so fire from other mods works too.");
            FireShooters = f.Bind("16_Fire", "FireShooterPerch", true, "Units with fire weapons (e.g. the Skeleton Archer's fire bow) take a high spot with a wide view and camp there for a few minutes; a spot with a poor view is left for another. Fire weapons are found by what their projectile does (sets the target on fire), so weapons from other mods are recognized too.");
            FireHeight = f.Bind("16_Fire", "PerchHeight", 3f, new ConfigDescription("How many meters the fire shooter's spot must be above the ground around it.", new AcceptableValueRange<float>(0f, 20f)));
            // CampMinSeconds and CampMaxSeconds are each clamped to 10-900 s on their own, with
            // defaults 180 and 360.
            FireCampMin = f.Bind("16_Fire", "CampMinSeconds", 180f, new ConfigDescription("Shortest camping on one spot (s).", new AcceptableValueRange<float>(10f, 900f)));
            FireCampMax = f.Bind("16_Fire", "CampMaxSeconds", 360f, new ConfigDescription("Longest camping on one spot (s).", new AcceptableValueRange<float>(10f, 900f)));
            FireCrowdOnly = f.Bind("16_Fire", "CrowdsOnly", true, "Fire shooters shoot only at crowds; a lone enemy, a pair or a trio only in an emergency (enemy close, being hit, few enemies left, waited too long).");
            // An int range (2-20), so a crowd size of 1 in the file loads as 2.
            FireCrowdMin = f.Bind("16_Fire", "CrowdSize", 4, new ConfigDescription("How many enemies together count as a crowd.", new AcceptableValueRange<int>(2, 20)));
            FireCrowdRadius = f.Bind("16_Fire", "CrowdRadius", 4f, new ConfigDescription("Radius (m) in which enemies count as one crowd.", new AcceptableValueRange<float>(1f, 15f)));
            FireMaxWait = f.Bind("16_Fire", "MaxWaitSeconds", 60f, new ConfigDescription("If no crowd shows up for this long (s), a fire shooter shoots at whatever he has.", new AcceptableValueRange<float>(5f, 600f)));
            RoofShooters = f.Bind("4_Ranged", "RoofShooters", true, "Shooters on roofs and other high places (including ones placed there by the map or the player) stay up there and shoot down instead of climbing down; if the target below is hidden by the edge they step to the edge and lean over to shoot. While shooting is heard nearby they never come down.");
            RoofClimb = f.Bind("4_Ranged", "RoofClimbWhenIdle", true, "Shooters with nothing to do (no enemy in range, not shooting, no shooting heard nearby) look for a high spot nearby and climb up there.");
            RoofHeight = f.Bind("4_Ranged", "RoofHeight", 2.5f, new ConfigDescription("How many meters above the ground around it a spot must be to count as high.", new AcceptableValueRange<float>(1f, 20f)));
            RoofLean = f.Bind("4_Ranged", "RoofLean", 1f, new ConfigDescription("How strongly a shooter up high leans over toward a target below (0 = not at all).", new AcceptableValueRange<float>(0f, 3f)));
            RoofIdleSeconds = f.Bind("4_Ranged", "RoofIdleSeconds", 6f, new ConfigDescription("How long (s) a shooter must have nothing to do before he goes up.", new AcceptableValueRange<float>(1f, 60f)));
            RoofSearchRadius = f.Bind("4_Ranged", "RoofSearchRadius", 30f, new ConfigDescription("How far (m) a shooter looks for a high spot to climb.", new AcceptableValueRange<float>(5f, 80f)));
            // Ranged 5-600 s, default 60.
            RoofWaitSeconds = f.Bind("4_Ranged", "RoofWaitSeconds", 60f, new ConfigDescription("How long (s) a shooter up high waits for enemies that are known but out of range before he climbs down to fight. While shooting is heard nearby the count does not run.", new AcceptableValueRange<float>(5f, 600f)));
            RoofHearSeconds = f.Bind("4_Ranged", "RoofHearSeconds", 15f, new ConfigDescription("Shots heard nearby (s ago): a shooter down below doesn't start climbing and a shooter up high doesn't come down while shooting was heard this recently.", new AcceptableValueRange<float>(0f, 120f)));
            BetterArcAim = f.Bind("4_Ranged", "BetterArcAim", true, "Shooters with lobbing weapons (bows, crossbows...) correct their aim for height: from above they no longer overshoot, from below they no longer fall short.");
            ReloadBash = f.Bind("11_Weapons", "ReloadBash", true, "A shooter whose weapon is reloading hits an enemy right next to him with the weapon (butt stroke) or his fists instead of waiting.");
            BashRange = f.Bind("11_Weapons", "BashRange", 1.8f, new ConfigDescription("How close (m) the enemy must be for a hit.", new AcceptableValueRange<float>(0.8f, 4f)));
            // Ranged 0-500, default 40.
            BashDamage = f.Bind("11_Weapons", "BashDamage", 40f, new ConfigDescription("Damage of a weapon-butt hit (a fist does 60% of it).", new AcceptableValueRange<float>(0f, 500f)));
            BashByStrength = f.Bind("11_Weapons", "BashByStrength", true, "Hit damage depends on how strong the hitter is (his price compared with an average unit): expensive units hit harder, cheap ones weaker.");
            // Ranged 10-5000, default 130. BashStrengthMin and BashStrengthMax, which follow,
            // bound the multiplier from 0.05 up to 20 at their extremes.
            BashAvgCost = f.Bind("11_Weapons", "BashAvgCost", 130f, new ConfigDescription("Price of an average unit: he hits with exactly the set damage.", new AcceptableValueRange<float>(10f, 5000f)));
            BashStrengthMin = f.Bind("11_Weapons", "BashStrengthMin", 0.4f, new ConfigDescription("Damage multiplier of the weakest (cheapest) units, at least.", new AcceptableValueRange<float>(0.05f, 1f)));
            BashStrengthMax = f.Bind("11_Weapons", "BashStrengthMax", 4f, new ConfigDescription("Damage multiplier of the strongest (most expensive) units, at most.", new AcceptableValueRange<float>(1f, 20f)));
            BashForce = f.Bind("11_Weapons", "BashForce", 1f, new ConfigDescription("How hard a hit shoves the enemy.", new AcceptableValueRange<float>(0f, 5f)));
            BashCooldown = f.Bind("11_Weapons", "BashCooldown", 1.2f, new ConfigDescription("Seconds between two hits.", new AcceptableValueRange<float>(0.3f, 5f)));
            // Ranged 0-5 s, default 0.8.
            BashMinReload = f.Bind("11_Weapons", "BashMinReload", 0.8f, new ConfigDescription("Units hit only if the reload has at least this many seconds left (otherwise they'd rather shoot).", new AcceptableValueRange<float>(0f, 5f)));
            BashWeaponChance = f.Bind("11_Weapons", "BashWeaponChance", 0.7f, new ConfigDescription("Chance to hit with the weapon (butt stroke) rather than the fists.", new AcceptableValueRange<float>(0f, 1f)));
            PlayerBash = f.Bind("12_Player", "PlayerBash", true, "The possessed unit hits the enemy in front of him with the B key (weapon butt or fists).");
            PlayerBashKey = f.Bind("12_Player", "PlayerBashKey", KeyCode.B, "Key for the player's hit.");
            PlayerBashOnlyReload = f.Bind("12_Player", "PlayerBashOnlyReload", true, "The player's hit works only while his ranged weapon is reloading (melee units and unarmed can always hit).");
            StairPace = f.Bind("8_Movement", "StairStepByStep", true, "Going up stairs step by step: a step, a short stop, the next step... up to the top. Not when an enemy is close or the unit has just been hit.");
            // Milliseconds, 0-3000, default 900.
            StairPauseMs = f.Bind("8_Movement", "StairPauseMs", 900f, new ConfigDescription("How long (ms) a unit stands on a step before the next one.", new AcceptableValueRange<float>(0f, 3000f)));
            StairStepsPerPause = f.Bind("8_Movement", "StairStepsPerPause", 1, new ConfigDescription("How many steps up between two stops.", new AcceptableValueRange<int>(1, 10)));
            // Ranged 0-60 m, default 10.
            StairPaceEnemyRange = f.Bind("8_Movement", "StairPaceEnemyRange", 10f, new ConfigDescription("No stops on the stairs if an enemy is closer than this (m). 0 = always stop.", new AcceptableValueRange<float>(0f, 60f)));
            Roam = f.Bind("8_Movement", "Roaming", true, "When nobody in the squad knows where the enemy is, the squad searches the area along random routes (more toward the enemy side and unexplored places), checks corners and never lingers in dead ends. Not while defending or in a siege.");
            Cqb = f.Bind("14_CQB", "Enabled", true, "Close quarters tactics in corridors, alleys and narrow gaps (like real assault teams).");
            CqbStack = f.Bind("14_CQB", "Stack", true, "Before stepping out of a narrow passage toward known enemies, wait a moment for a partner and go in together.");
            CqbEntry = f.Bind("14_CQB", "Entry", true, "Never stop in the doorway: go through fast, split to the corners criss-cross and hold your own sector for a moment.");
            CqbPie = f.Bind("14_CQB", "SliceThePie", true, "A side opening ahead: keep to the far wall and slow down to see around the corner first.");
            CqbNoCrowd = f.Bind("14_CQB", "NoCrowding", true, "Melee units wait behind a friend who already fights in a tight passage and take his place if he falls.");
            CqbRear = f.Bind("14_CQB", "RearCheck", true, "The last man of a group moving through a passage turns around now and then to check the rear.");
            // Ranged 2.5-9 m, default 5.
            CqbWidth = f.Bind("14_CQB", "TightWidth", 5f, new ConfigDescription("A passage narrower than this (m) counts as close quarters.", new AcceptableValueRange<float>(2.5f, 9f)));
            Mentor = f.Bind("15_Mentor", "Enabled", true, "Melee units get the combat moves of the vanilla Teacher (parry, dodge, counter-attack...). The more expensive the unit, the better it uses them.");
            // Ranged 10-5000, default 130.
            MentorMidCost = f.Bind("15_Mentor", "MidCost", 130f, new ConfigDescription("Unit cost that counts as 'average'. Units costing this much get half of the Teacher's skill, twice as much - the full skill, cheaper - less.", new AcceptableValueRange<float>(10f, 5000f)));
            MentorMin = f.Bind("15_Mentor", "MinSkill", 0.1f, new ConfigDescription("Skill of the cheapest units (1 = like the Teacher).", new AcceptableValueRange<float>(0f, 1f)));
            MentorMax = f.Bind("15_Mentor", "MaxSkill", 1f, new ConfigDescription("Skill of the most expensive units (1 = like the Teacher, more = better than him).", new AcceptableValueRange<float>(0.1f, 2f)));
            MentorPower = f.Bind("15_Mentor", "Strength", 1f, new ConfigDescription("Multiplies everyone's skill.", new AcceptableValueRange<float>(0.1f, 3f)));
            // Defaults to 0. Its description reads 0 as everyone receiving some skill.
            MentorNoneBelow = f.Bind("15_Mentor", "NoSkillBelowCost", 0f, new ConfigDescription("Units cheaper than this get no skills at all (0 = everyone gets some).", new AcceptableValueRange<float>(0f, 2000f)));
            MentorVanilla = f.Bind("15_Mentor", "VanillaUnits", true, "Give the skills to the game's own units.");
            MentorModded = f.Bind("15_Mentor", "ModdedUnits", true, "Give the skills to units from other mods and units made in the unit creator.");
            MentorOnlySmart = f.Bind("15_Mentor", "OnlySmartSide", true, "Only the side with Tactical Squads AI gets the skills (fair comparison with the regular AI).");
            // Bound as EnemyMemory in 9_Cover, ranged 3-120 s.
            IntelMemory = f.Bind("9_Cover", "EnemyMemory", 30f, new ConfigDescription("How long (s) a soldier remembers where he saw/heard an enemy (or was told by a friend standing next to him).", new AcceptableValueRange<float>(3f, 120f)));
            CornerAmbushChance = f.Bind("9_Cover", "CornerAmbushChance", 0.3f, new ConfigDescription("Chance a shooter decides to hold a new corner in ambush (waits for the enemy to walk out) instead of peeking.", new AcceptableValueRange<float>(0f, 1f)));
            // Ranged 10-600 s. By its description, each ambush lasts 0.5x to 1.5x of this, so
            // 60-180 s with the default 120.
            CornerAmbushTime = f.Bind("9_Cover", "CornerAmbushTime", 120f, new ConfigDescription("How long (s, on average; each ambush 0.5x-1.5x of it) a corner ambush is held if nobody walks out.", new AcceptableValueRange<float>(10f, 600f)));
            ProneCover = f.Bind("4_Ranged", "ProneCover", true, "Under fire shooters lie down behind low cover (rocks, mounds, low walls), rise to a knee to fire over it and drop again. Behind walls they lie / kneel while reloading.");
            ProneChance = f.Bind("4_Ranged", "ProneChance", 0.45f, new ConfigDescription("Share of shooters (with a suitable weapon) who prefer to lie down. Under heavy enemy fire all of them do.", new AcceptableValueRange<float>(0f, 1f)));
            PostureStrength = f.Bind("4_Ranged", "PostureStrength", 1f, new ConfigDescription("How hard the body is pulled down when kneeling/lying (0 = off).", new AcceptableValueRange<float>(0f, 3f)));
            // Bound as RushPause, a multiplier ranged 0.3-3.
            BoundPause = f.Bind("8_Movement", "RushPause", 1f, new ConfigDescription("Length of the stops between rushes (multiplier).", new AcceptableValueRange<float>(0.3f, 3f)));
            HighGround = f.Bind("4_Ranged", "HighGround", true, "Shooters climb a nearby rise that still sees the target (better view, shoot over friends).");
            Accuracy = f.Bind("4_Ranged", "PickShotMoment", true, "Shooters don't fire at a bad moment (stumbling, barrel not on the target yet, target flying through the air or tangled with friends, a hill in the way): they wait a moment for a better shot. Aim itself is unchanged.");
            // Ranged 0-4 s, default 1.5.
            ShotPatience = f.Bind("4_Ranged", "ShotPatience", 1.5f, new ConfigDescription("Max seconds a shooter waits for a better moment before firing anyway.", new AcceptableValueRange<float>(0f, 4f)));
            WeaponUpgrade = f.Bind("11_Weapons", "UpgradeWeapon", true, "Once every 1-6 minutes an armed unit looks around and swaps its weapon for a clearly stronger one lying nearby (any weapon, vanilla or modded), when no enemy is close.");
            Evacuation = f.Bind("10_Wounded", "Evacuation", true, "In a big army one soldier at a time asks for covering fire and carries a wounded friend far back from the front (15-26 m), then treats him there.");
            // An int range of 2-60, default 10.
            EvacMinTeam = f.Bind("10_Wounded", "EvacMinTeam", 10, new ConfigDescription("Minimum team size for the evacuation to the rear.", new AcceptableValueRange<int>(2, 60)));
            MetaTalk = f.Bind("5_Comms", "MetaTalk", true, "Very rarely (once per battle at most) a unit suspects he is an NPC in a funny game.");
            // Ranged 0-1, default 0.05.
            MetaChance = f.Bind("5_Comms", "MetaChance", 0.05f, new ConfigDescription("Chance per battle of such a line (0.05 = 5%).", new AcceptableValueRange<float>(0f, 1f)));
            SadTalk = f.Bind("5_Comms", "SadTalk", true, "Sad lines in battle: regret, home, 'should have been a baker', the wounded and the grieving.");
            PreBattleTalk = f.Bind("5_Comms", "PreBattleTalk", true, "Units chat while the army is being placed (waiting for the battle, jokes, reactions to reinforcements).");
            Fallback = f.Bind("6_Tactics", "OutnumberedFallback", true, "A unit that sees many more enemies than friends around backs off EARLY to a better spot.");
            GroupFallback = f.Bind("6_Tactics", "GroupFallback", true, "Friends nearby fall back together with him, to the same spot.");
            CounterAttack = f.Bind("6_Tactics", "CounterAttack", true, "After a fallback the group regroups and counter-attacks when the odds look good (even fight / chasers strung out).");
            // Ranged 0-1, default 0.3. This is the last binding, after which every field holds its
            // entry.
            Cockiness = f.Bind("6_Tactics", "Cockiness", 0.3f, new ConfigDescription("Chance (0-1) that a unit overestimates himself and does not back off from a crowd.", new AcceptableValueRange<float>(0f, 1f)));
        }
    }
}
