/*
 * Holds every tunable setting of the tactical AI as a BepInEx ConfigEntry and binds all of them in
 * one constructor pass against the ConfigFile it is given. Each Bind call pairs a section name and
 * a key with a default and a description, and BepInEx returns the entry, filled with any value
 * already stored in the file under that exact section and key. The fields are grouped by topic
 * where they are declared, but only the Bind call decides which section a setting is written to,
 * so several fields sit in a different section from their declared neighbours. Every declared
 * field is assigned in the constructor, so none is left null once a Cfg exists.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TacticalSquads
{
    /// <summary>
    /// One instance carries all the entries, and it only becomes usable after the constructor has
    /// bound them. A ConfigFile keeps one entry per section and key, so a second Cfg built on the
    /// same file is handed the entries that already exist there rather than separate copies.
    /// </summary>
    internal class Cfg
    {
        /// <summary>
        /// Enabled is the master switch in section 0_General. Targeting, Cohesion, Flanking and
        /// RangedTactics are also bound under the key Enabled, but each in its own section, so the
        /// four do not clash. Each key is told apart by its section.
        /// </summary>
        public ConfigEntry<bool> Enabled, Targeting, Cohesion, Flanking, RangedTactics, DebugLabels;
        /// <summary>
        /// KeyCode entries are written to the file by Unity key name. ToggleKey defaults to F8 and
        /// DebugKey to F9. Together with MenuKey F7, BubbleKey F10 and HelpKey F11, the default
        /// function keys F7 to F11 each have one job.
        /// </summary>
        public ConfigEntry<KeyCode> ToggleKey, DebugKey;
        /// <summary>
        /// Apart from ThinkInterval and RetargetInterval, which are seconds, these are target
        /// scores that their descriptions give in meters, so they can be weighed against distances.
        /// Only BlasterDuelBonus has an allowed range (0 to 40). The others take any float found in
        /// the file, negatives included.
        /// </summary>
        public ConfigEntry<float> ThinkInterval, RetargetInterval, GangUpBonus, CrowdPenalty,
            WoundedBonus, CoverBonus, CoverRadius, SelfDefenseBonus, IsolatedBonus, Hysteresis, TargetSearchSlack,
            BlasterDuelBonus;
        /// <summary>
        /// These two ints only share a declaration. MeleeCrowdCap is bound in 1_Targeting with no
        /// range, and SearchGroupSize is bound in 8_Movement with the range 2 to 10.
        /// </summary>
        public ConfigEntry<int> MeleeCrowdCap, SearchGroupSize;
        /// <summary>
        /// SquadRadius, EngageDistance, LeashBase and RegroupDistance are meters. MinWaitSpeed is a
        /// multiplier on speed: at the default 0.25, a unit that ran ahead of its squad moves at a
        /// quarter of its speed.
        /// </summary>
        public ConfigEntry<float> SquadRadius, EngageDistance, MinWaitSpeed, LeashBase, RegroupDistance;
        /// <summary>
        /// A count of enemy shooters, default 3, kept in 2_Cohesion. At that default the third
        /// shooter aiming at a squad ends its waiting.
        /// </summary>
        public ConfigEntry<int> RushThreat;
        /// <summary>
        /// FlankAngle is in degrees: the default 110 aims past the side, and 180 is straight
        /// behind. FlankWeight is described as 0 to 1, but no range is bound, so the file can hold
        /// any value.
        /// </summary>
        public ConfigEntry<float> FlankRange, FlankAngle, FlankWeight, SeparationRadius;
        /// <summary>
        /// CoverSearchRadius (4_Ranged, key CoverSearchRadius, 6 m) is a separate entry from
        /// CoverSearchRadiusWall (9_Cover, key SearchRadius, 12 m). Changing one leaves the other
        /// as it is.
        /// </summary>
        public ConfigEntry<float> HideMinReload, CoverSearchRadius, LosSeekDelay;

        /// <summary>
        /// Comms is the 5_Comms section switch. Bubbles is stored under the key SpeechBubbles, not
        /// under the field's name.
        /// </summary>
        public ConfigEntry<bool> Comms, Bubbles;
        public ConfigEntry<KeyCode> BubbleKey;
        /// <summary>
        /// ModLanguage is an enum, so BepInEx stores it by member name. The default Auto follows
        /// the game language, per the description.
        /// </summary>
        public ConfigEntry<ModLanguage> Language;
        /// <summary>
        /// The default InteractKey is R, because the game already uses F for entering and leaving a
        /// unit. DragKey is V, and HelpKey is F11, which is a function key unlike the other two.
        /// </summary>
        public ConfigEntry<KeyCode> InteractKey, DragKey, HelpKey;
        /// <summary>
        /// The seven order keys default to Alpha1 through Alpha7, the digit row, in the order
        /// cover, follow, focus, hold, medic, charge, at ease. Each is bound in 13_Commands under a
        /// key named after the order, not after the field.
        /// </summary>
        public ConfigEntry<KeyCode> CmdCoverKey, CmdFollowKey, CmdFocusKey, CmdHoldKey, CmdMedicKey,
            CmdChargeKey, CmdEaseKey;
        /// <summary>
        /// Both fields are declared among the comms settings but are bound in 12_Player.
        /// PlayerActions is stored there under the key Enabled.
        /// </summary>
        public ConfigEntry<bool> PlayerActions, ShowHelp;
        /// <summary>
        /// Two radii in meters and two plain floats. HearRadius (16) works through walls and is
        /// shorter than SightRadius (30), which also needs facing and line of sight. ShoutCooldown
        /// is in seconds per unit. HelpBonus is a target score in meters, like the section 1
        /// bonuses.
        /// </summary>
        public ConfigEntry<float> HearRadius, SightRadius, HelpBonus, ShoutCooldown;
        /// <summary>
        /// The cap on how many allies answer one call. At the default 3, a fourth listener who
        /// hears the call stays out.
        /// </summary>
        public ConfigEntry<int> MaxHelpers;

        /// <summary>
        /// Tactics is the switch for 6_Tactics. Retreat and Cavalry are stored under the keys
        /// WoundedRetreat and CavalryHammer in the same section.
        /// </summary>
        public ConfigEntry<bool> Tactics, Retreat, Cavalry;
        /// <summary>
        /// The two ratios split own/enemy strength into three bands. At the defaults, 700 against
        /// 450 gives 1.56, above 1.4, so Assault. 300 against 500 gives 0.6, below 0.65, so Defend.
        /// Anything in between falls to the other tactics. AnvilRangedShare is a share from 0 to 1,
        /// and HoldMaxTime is in seconds.
        /// </summary>
        public ConfigEntry<float> AssaultRatio, DefendRatio, AnvilRangedShare, HoldMaxTime;

        /// <summary>
        /// Master switch of 7_Formation, stored there under the key Enabled.
        /// </summary>
        public ConfigEntry<bool> Formation;
        /// <summary>
        /// Spacings and radii are meters, FormUpTime and HoldNoTargetTime are seconds, and
        /// AdvanceSpeed is m/s. ShieldHealth is a max-health figure, not a distance. None of these
        /// carries a range.
        /// </summary>
        public ConfigEntry<float> FrontSpacing, RowGap, FormUpTime, AdvanceSpeed, ChargeDistance,
            MeleeEngageRadius, ShieldEngageRadius, Tether, HoldNoTargetTime, ShieldHealth;
        /// <summary>
        /// Units per rank. With the defaults, 25 units wrap into ranks of 10, 10 and 5. The front
        /// is then 9 gaps × FrontSpacing 1.4 = 12.6 m wide, and the block is 2 × RowGap 1.8 = 3.6 m
        /// deep.
        /// </summary>
        public ConfigEntry<int> MaxRowWidth;

        /// <summary>
        /// Stored as BoundingOverwatch in 7_Formation, not in the movement section where the rush
        /// settings live.
        /// </summary>
        public ConfigEntry<bool> Bounding;
        /// <summary>
        /// BoundRange (35 m) is the distance at which bounding starts. BoundDistance (6 m) is the
        /// length of each forward leap, so a team needs about six bounds to close from 35 m.
        /// </summary>
        public ConfigEntry<float> BoundRange, BoundDistance;

        /// <summary>
        /// Chatter sits in 5_Comms. Dodge and Avoid sit in 8_Movement, the latter under the key
        /// AllyAvoidance.
        /// </summary>
        public ConfigEntry<bool> Chatter;
        public ConfigEntry<bool> Dodge, Avoid;
        /// <summary>
        /// A probability with no bound range. The default 0.7 means about seven in ten incoming
        /// projectiles are noticed, before the discipline scaling the description mentions.
        /// </summary>
        public ConfigEntry<float> DodgeChance;

        /// <summary>
        /// WallCover is stored under the key Enabled of 9_Cover.
        /// </summary>
        public ConfigEntry<bool> WallCover;
        public ConfigEntry<float> CoverSearchRadiusWall;
        /// <summary>
        /// A lean amount with no bound range. 0 disables the lean, and the default is 20.
        /// </summary>
        public ConfigEntry<float> LeanStrength;

        /// <summary>
        /// Medic is the 10_Wounded switch, stored there under Enabled. The neighbouring Medics
        /// field is a different entry (key FieldMedics).
        /// </summary>
        public ConfigEntry<bool> Medic;
        /// <summary>
        /// These switches come from four sections. PickupWeapons and WeaponReset are in 11_Weapons
        /// (keys PickUp and FixTwistedWeapon). Crawl and Medics are in 10_Wounded. Radio and
        /// HoarseSpeech are in 5_Comms (Radio as SmartRadio). Maneuvers and LoneSense are in
        /// 6_Tactics (keys MultiDirectionAttack and CommonSense).
        /// </summary>
        public ConfigEntry<bool> PickupWeapons, Crawl, Radio, Medics, Maneuvers, HoarseSpeech, WeaponReset, LoneSense;
        public ConfigEntry<float> CrawlSpeed;
        /// <summary>
        /// Treatments allowed per life, counted across friend, self and player treatment. At the
        /// default 3, the fourth wound is fatal.
        /// </summary>
        public ConfigEntry<int> MaxHeals;
        /// <summary>
        /// All three are shares of max health. The player's heal is stored in 12_Player under
        /// HealAmount, a key name that 10_Wounded also uses for the friend heal. The two stay
        /// separate because their sections differ.
        /// </summary>
        public ConfigEntry<float> HealAmount, SelfAidAmount, PlayerHealAmount;
        /// <summary>
        /// WoundThreshold and HelpThreshold are health shares that together make three bands. For a
        /// unit with 100 max health at the defaults: 40 HP is above 0.30 and cannot collapse. 20 HP
        /// may collapse and then treats itself. 10 HP is below 0.15 and needs a friend.
        /// PickupRadius is bound in 11_Weapons under the key SearchRadius.
        /// </summary>
        public ConfigEntry<float> WoundThreshold, HelpThreshold, SelfAidTime,
            DownChance, BleedOutTime, ReviveTime, ReviveHealth, RescueRadius, PickupRadius;

        /// <summary>
        /// Both in 5_Comms. MetaTalk works with MetaChance further down.
        /// </summary>
        public ConfigEntry<bool> ShowTeamStatus, MetaTalk;
        /// <summary>
        /// Five switches from four sections. EdgeGuard is in 8_Movement. HighGround and Accuracy
        /// (key PickShotMoment) are in 4_Ranged. WeaponUpgrade (key UpgradeWeapon) is in
        /// 11_Weapons. Evacuation is in 10_Wounded.
        /// </summary>
        public ConfigEntry<bool> EdgeGuard, HighGround, Accuracy, WeaponUpgrade, Evacuation;
        /// <summary>
        /// The smallest team that may evacuate, range 2 to 60. At the default 10, a nine-man team
        /// never does.
        /// </summary>
        public ConfigEntry<int> EvacMinTeam;
        /// <summary>
        /// EdgeDrop (meters, 1 to 10), ShotPatience (seconds, 0 to 4) and BoundPause (a multiplier,
        /// 0.3 to 3, stored as RushPause) all come from different sections. TalkAmount is a 0 to 1
        /// share of spoken lines.
        /// </summary>
        public ConfigEntry<float> EdgeDrop, ShotPatience, BoundPause, TalkAmount;
        public ConfigEntry<bool> Rushes, Adaptation;
        /// <summary>
        /// ShootPosture and ProneCover are in 4_Ranged. Patrols and PatrolTactics are in 6_Tactics
        /// (keys SmallGroupsOnBigMaps and SmallGroupTactics). BuddyAid is in 10_Wounded.
        /// </summary>
        public ConfigEntry<bool> ShootPosture, ProneCover, Patrols, PatrolTactics, BuddyAid;

        /// <summary>
        /// OffAngles is in 9_Cover (key UnexpectedAngles). RedSmart and BlueSmart are per-team
        /// switches in 0_General, so either side can be given the game's own AI while the other
        /// keeps this one.
        /// </summary>
        public ConfigEntry<bool> OffAngles, RedSmart, BlueSmart;

        /// <summary>
        /// Suppression is in 4_Ranged (key SuppressionFire), and Crossfire is in 9_Cover.
        /// DangerZones is in 8_Movement, and the rest are in 6_Tactics, RearGuard under the key
        /// RearGuardRetreat.
        /// </summary>
        public ConfigEntry<bool> Suppression, PunishReload, Crossfire, DangerZones, Bait, RearGuard;

        /// <summary>
        /// Every one of these has a bound range. The Patrol* entries use keys named after groups
        /// (BigMapDistance, GroupSpacing, GroupHelpRadius). IntelMemory is stored in 9_Cover as
        /// EnemyMemory.
        /// </summary>
        public ConfigEntry<float> PatrolMapDist, PatrolSpacing, PatrolHelpRadius, IntelMemory,
                                  CornerAmbushChance, CornerAmbushTime, AdaptSpeed;

        /// <summary>
        /// ProneChance and MetaChance are 0 to 1 probabilities. PostureStrength is a 0 to 3 pull
        /// strength, where 0 turns the pull off.
        /// </summary>
        public ConfigEntry<float> ProneChance, PostureStrength, MetaChance;
        public ConfigEntry<bool> SadTalk, PreBattleTalk;

        /// <summary>
        /// The fallback chain is kept in 6_Tactics. Fallback is stored as OutnumberedFallback.
        /// </summary>
        public ConfigEntry<bool> Fallback, GroupFallback, CounterAttack;
        /// <summary>
        /// Chance from 0 to 1 that a unit ignores being outnumbered. At 0.3, about three units in
        /// ten do not back off.
        /// </summary>
        public ConfigEntry<float> Cockiness;

        /// <summary>
        /// The Cqb fields are bound in 14_CQB. HighPerch (key HighPositions) and Roam (key Roaming)
        /// are in 8_Movement, and Siege (key SquadSiege) is in 6_Tactics.
        /// </summary>
        public ConfigEntry<bool> Cqb, CqbStack, CqbEntry, CqbPie, CqbNoCrowd, CqbRear, HighPerch, Siege, Roam;

        /// <summary>
        /// CqbWidth is a passage width in meters (2.5 to 9). SiegeChance is a probability, and
        /// SiegeTime is in seconds (10 to 300).
        /// </summary>
        public ConfigEntry<float> CqbWidth, SiegeChance, SiegeTime;

        /// <summary>
        /// NoCrowding is bound in 8_Movement under the key NoCrowding. CqbNoCrowd uses the same key
        /// name in 14_CQB, and the two are independent entries. WeaponCarry is stored as
        /// RaiseWeaponInTightPlaces, and ReactToShots and FoundBodyAlarm are in 9_Cover.
        /// </summary>
        public ConfigEntry<bool> NoCrowding, Unstick, StairPace, WeaponCarry, ReactToShots, TeamSearch, FoundBodyAlarm, SearchGrid;

        /// <summary>
        /// StairPauseMs is in milliseconds, unlike the seconds used elsewhere: the default 900 is
        /// 0.9 s per stop. StairPaceEnemyRange is in meters, where 0 means always stop.
        /// </summary>
        public ConfigEntry<float> StairPauseMs, StairPaceEnemyRange;

        /// <summary>
        /// Steps climbed between two stops, 1 to 10. At 2 with a 900 ms pause, a ten-step flight
        /// has five stops.
        /// </summary>
        public ConfigEntry<int> StairStepsPerPause;

        /// <summary>
        /// ReloadBash and BashByStrength are in 11_Weapons. The two player entries are in
        /// 12_Player, so the player's hit has its own switches apart from the AI's.
        /// </summary>
        public ConfigEntry<bool> ReloadBash, PlayerBash, PlayerBashOnlyReload, BashByStrength;

        /// <summary>
        /// With BashByStrength on, damage follows price against BashAvgCost and is limited by the
        /// two multipliers. With the defaults, a 130-cost unit deals the full 40. A 1040-cost unit
        /// is above the ×4 cap and deals 160 at most. A very cheap unit deals no less than 0.4 × 40
        /// = 16.
        /// </summary>
        public ConfigEntry<float> BashAvgCost, BashStrengthMin, BashStrengthMax;

        /// <summary>
        /// All bound with ranges. BashDamage is the weapon-butt figure, and a fist deals 60 % of
        /// it, so 24 at the default 40. BashMinReload is in seconds: with less reload left than
        /// that, the unit shoots instead.
        /// </summary>
        public ConfigEntry<float> BashRange, BashDamage, BashForce, BashCooldown, BashMinReload, BashWeaponChance;

        /// <summary>
        /// Defaults to B. This entry is read together with PlayerBash and PlayerBashOnlyReload.
        /// </summary>
        public ConfigEntry<KeyCode> PlayerBashKey;

        /// <summary>
        /// All in 16_Fire except BetterArcAim, which is in 4_Ranged. FireShooters is stored as
        /// FireShooterPerch, and FireCrowdOnly as CrowdsOnly.
        /// </summary>
        public ConfigEntry<bool> BurnTalk, FireShooters, FireCrowdOnly, BetterArcAim;

        /// <summary>
        /// FireHeight is meters above the surroundings, and FireCrowdRadius is meters. FireCampMin
        /// and FireCampMax are seconds with the same 10 to 900 range, so by default a fire shooter
        /// camps between 3 and 6 minutes. FireMaxWait is the time limit on waiting for a crowd.
        /// </summary>
        public ConfigEntry<float> FireHeight, FireCampMin, FireCampMax, FireCrowdRadius, FireMaxWait;

        /// <summary>
        /// An enemy count from 2 to 20. At the default 4, a trio within FireCrowdRadius is not yet
        /// a crowd.
        /// </summary>
        public ConfigEntry<int> FireCrowdMin;

        /// <summary>
        /// RoofClimb is stored as RoofClimbWhenIdle. RoofShooters keeps shooters up high, and
        /// RoofClimb sends idle ones up.
        /// </summary>
        public ConfigEntry<bool> RoofShooters, RoofClimb;

        /// <summary>
        /// RoofHearSeconds is a time window, not a distance. With the default 15, shots heard 10 s
        /// ago still keep a roof shooter up, while shots heard 20 s ago no longer do.
        /// RoofIdleSeconds and RoofWaitSeconds are separate timers for climbing up and for coming
        /// down.
        /// </summary>
        public ConfigEntry<float> RoofHeight, RoofLean, RoofIdleSeconds, RoofSearchRadius, RoofWaitSeconds, RoofHearSeconds;

        public ConfigEntry<bool> WindowShooting;

        /// <summary>
        /// WindowDelay is seconds spent unable to shoot before searching, 0 to 10.
        /// WindowSearchRadius is meters, 2 to 15.
        /// </summary>
        public ConfigEntry<float> WindowDelay, WindowSearchRadius;

        /// <summary>
        /// HighRange is stored as HighGroundRange, and WeaponShift as RaiseWeaponOverFriend. All
        /// four are in 4_Ranged.
        /// </summary>
        public ConfigEntry<bool> HighRange, HardToSpotAbove, HoldHighGround, WeaponShift;

        /// <summary>
        /// With the defaults, a shooter 6.5 m above his target gets (6.5 − 1.5) × 0.06 = 0.30, so
        /// +30 % range. At 10 m above, 8.5 × 0.06 = 0.51 is cut to HighRangeMax 0.5. HighSpotChance
        /// is a probability per look.
        /// </summary>
        public ConfigEntry<float> HighRangePerMeter, HighRangeMax, HighSpotChance;

        /// <summary>
        /// NoFreeze is in 6_Tactics (key NoFreezeInFight), and the rest are in 5_Comms. RedTalk and
        /// BlueTalk only silence a team's speech, per their descriptions.
        /// </summary>
        public ConfigEntry<bool> NoFreeze, CineBlock, CineReplace, RedTalk, BlueTalk;

        /// <summary>
        /// SilentCreatures is the umbrella switch. SilentNoHands and SilentUndead are the two rules
        /// it relies on, and SilentNames adds to them.
        /// </summary>
        public ConfigEntry<bool> SilentCreatures, SilentNoHands, SilentUndead;

        /// <summary>
        /// Both are free-form strings of comma-separated name parts with no range or value list, so
        /// whatever text the file holds is kept as it is.
        /// </summary>
        public ConfigEntry<string> SilentNames, TalkNames;

        public ConfigEntry<bool> StairAssist;

        /// <summary>
        /// A foot-lift strength from 0.2 to 3, default 0.8. It has no 0-means-off value, so
        /// StairAssist is the only way to switch the lift off.
        /// </summary>
        public ConfigEntry<float> StairStrength;

        /// <summary>
        /// All four are in 15_Mentor. Mentor is stored there under Enabled, and the others under
        /// VanillaUnits, ModdedUnits and OnlySmartSide.
        /// </summary>
        public ConfigEntry<bool> Mentor, MentorVanilla, MentorModded, MentorOnlySmart;

        /// <summary>
        /// Skill follows cost against MentorMidCost. At the default 130, a 130-cost unit gets half
        /// the skill and a 260-cost unit the full skill, within MentorMin and MentorMax.
        /// MentorPower multiplies the result. MentorNoneBelow 0 leaves nobody out.
        /// </summary>
        public ConfigEntry<float> MentorMidCost, MentorMin, MentorMax, MentorPower, MentorNoneBelow;

        /// <summary>
        /// F7 by default, the lowest of the function keys this class binds.
        /// </summary>
        public ConfigEntry<KeyCode> MenuKey;
        /// <summary>
        /// The field name differs from its key ShowMenuOnStart in 0_General. Look for the key name
        /// in the file.
        /// </summary>
        public ConfigEntry<bool> FirstRun;

        /// <summary>
        /// Each entry is looked up by its section and key alone, so the order of the calls below
        /// never changes a value. It only decides which field receives which entry.
        /// </summary>
        public Cfg(ConfigFile f)
        {
            // 0_General holds the master switch and the two toggle keys, which the whole mod
            // shares.
            Enabled = f.Bind("0_General", "Enabled", true, "Master switch.");
            ToggleKey = f.Bind("0_General", "ToggleKey", KeyCode.F8, "Key that toggles the tactical AI on/off in game.");
            DebugKey = f.Bind("0_General", "DebugKey", KeyCode.F9, "Key that toggles the debug labels over units.");
            DebugLabels = f.Bind("0_General", "DebugLabels", false, "Show each unit's current tactical mode over its head.");
            // Default 0.2 s, which gives five tactical updates per second. It has no range, so 0
            // or a negative value is taken from the file unchanged.
            ThinkInterval = f.Bind("0_General", "ThinkInterval", 0.2f, "Seconds between tactical updates (squads, steering).");

            // The section switch for 1_Targeting, stored under the key Enabled. The bonuses below
            // are tuning values that sit beside it.
            Targeting = f.Bind("1_Targeting", "Enabled", true, "Smart target choice: help allies under attack, gang up, finish wounded, avoid overcrowding.");
            // At the default 0.5 s, each unit re-picks at most twice per second. That is slower
            // than ThinkInterval's five updates.
            RetargetInterval = f.Bind("1_Targeting", "RetargetInterval", 0.5f, "Seconds between target re-picks per unit.");
            // The bonus only applies while the number of allies already attacking is between one
            // and MeleeCrowdCap. Past the cap, CrowdPenalty takes over instead.
            GangUpBonus = f.Bind("1_Targeting", "GangUpBonus", 2.0f, "Bonus (meters) for an enemy that 1..cap allies already attack: units attack in groups.");
            MeleeCrowdCap = f.Bind("1_Targeting", "MeleeCrowdCap", 3, "Melee attackers per normal-sized enemy before others look elsewhere (big units allow more).");
            // The penalty grows with each attacker over MeleeCrowdCap. With cap 3 and five
            // attackers, the two extra give 2 × 2.5 = 5 m of penalty at the defaults.
            CrowdPenalty = f.Bind("1_Targeting", "CrowdPenalty", 2.5f, "Penalty (meters) per attacker above the cap.");
            // Scaled by missing health: at the default 3.0, an enemy missing half its health gets
            // 1.5.
            WoundedBonus = f.Bind("1_Targeting", "WoundedBonus", 3.0f, "Bonus (meters) for a fully wounded enemy (scaled by missing health).");
            // At the default 3.5, an enemy hitting a shooter ally gets 3.5 × 1.7 = 5.95, before
            // the extra for hits from behind.
            CoverBonus = f.Bind("1_Targeting", "CoverBonus", 3.5f, "Bonus (meters) for an enemy attacking a nearby ally (covering backs). x1.7 if the ally is a shooter, extra if hit from behind.");
            CoverRadius = f.Bind("1_Targeting", "CoverRadius", 8f, "How far (m) a unit looks to protect allies.");
            SelfDefenseBonus = f.Bind("1_Targeting", "SelfDefenseBonus", 2.0f, "Bonus (meters) for an enemy that attacks this unit.");
            IsolatedBonus = f.Bind("1_Targeting", "IsolatedBonus", 1.5f, "Bonus (meters) for an enemy with no friends nearby.");
            // A bonus for keeping the current target, so a new target must score at least 1.5
            // better before the unit switches.
            Hysteresis = f.Bind("1_Targeting", "Hysteresis", 1.5f, "Bonus for keeping the current target (prevents flip-flopping).");
            // With the nearest enemy at 10 m and the default 12, enemies out to 22 m are weighed
            // and farther ones are skipped.
            TargetSearchSlack = f.Bind("1_Targeting", "TargetSearchSlack", 12f, "Only enemies up to nearest-enemy-distance + this are considered.");
            // Bound through ConfigDescription with an AcceptableValueRange, so BepInEx clamps any
            // value outside 0 to 40 back into range. 0 turns the bonus off.
            BlasterDuelBonus = f.Bind("1_Targeting", "BlasterDuelBonus", 8.0f, new ConfigDescription(
                "Bonus (meters) when a unit that blows things up from a distance (cannon, bombs, rockets) picks an enemy who can do the same: they go after each other first, even a bit further than the nearest enemies (within range). 0 = off.", new AcceptableValueRange<float>(0f, 40f)));

            // The switch for 2_Cohesion. SquadRadius below sets how close units must be to link
            // into one squad.
            Cohesion = f.Bind("2_Cohesion", "Enabled", true, "Squads advance together: leaders wait, stragglers catch up, lone units regroup.");
            SquadRadius = f.Bind("2_Cohesion", "SquadRadius", 6f, "Units closer than this link into one squad.");
            EngageDistance = f.Bind("2_Cohesion", "EngageDistance", 14f, "When an enemy is this close to the squad, formation is dropped and the squad charges.");
            MinWaitSpeed = f.Bind("2_Cohesion", "MinWaitSpeed", 0.25f, "Speed multiplier for units that ran too far ahead of their squad.");
            // LeashBase is the starting allowance. The description says it grows with squad size,
            // so larger squads get more than 2 m.
            LeashBase = f.Bind("2_Cohesion", "LeashBase", 2f, "How far (m) ahead of the squad center a unit may get before it slows down (+ grows with squad size).");
            // Applies only to lone units of one or two. At 30 m, a pair with a friendly squad 25 m
            // away joins it instead of attacking.
            RegroupDistance = f.Bind("2_Cohesion", "RegroupDistance", 30f, "Lone units (1-2) move to a friendly squad within this distance instead of attacking alone.");
            // An int count compared against shooters targeting the squad. At 3, two shooters are
            // not yet enough.
            RushThreat = f.Bind("2_Cohesion", "RushThreat", 3, "If this many enemy shooters target a squad, it stops waiting and rushes in.");

            // The switch for 3_Flanking, stored under Enabled. FlankRange, FlankAngle, FlankWeight
            // and SeparationRadius are the values it tunes.
            Flanking = f.Bind("3_Flanking", "Enabled", true, "Melee units spread around an engaged enemy and hit its sides/back instead of queuing behind allies.");
            FlankRange = f.Bind("3_Flanking", "FlankRange", 8f, "Flanking starts within this distance of the target.");
            FlankAngle = f.Bind("3_Flanking", "FlankAngle", 110f, "Angle (deg) away from the engaged side the unit aims for. 180 = straight behind.");
            // At the default 0.75, flanking outweighs the game's own path three to one, by the
            // description's 0 to 1 scale.
            FlankWeight = f.Bind("3_Flanking", "FlankWeight", 0.75f, "How strongly flanking overrides the vanilla path (0..1).");
            // Allies closer than 1.1 m push apart. This is in 3_Flanking, separate from the
            // NoCrowding settings of 8_Movement and 14_CQB.
            SeparationRadius = f.Bind("3_Flanking", "SeparationRadius", 1.1f, "Allies closer than this push apart a bit (less blob, more surround).");

            // The switch for 4_Ranged, stored under Enabled. The many later 4_Ranged entries each
            // have their own switch as well.
            RangedTactics = f.Bind("4_Ranged", "Enabled", true, "Shooters hide behind cover while reloading under fire, peek corners to regain line of sight, stay behind the melee line.");
            // A shooter with 1.0 s of reload left stays put at the default 1.2, and one with 2.0 s
            // left may hide.
            HideMinReload = f.Bind("4_Ranged", "HideMinReload", 1.2f, "Only hide when at least this many seconds of reload are left.");
            CoverSearchRadius = f.Bind("4_Ranged", "CoverSearchRadius", 6f, "Max distance (m) to look for cover.");
            // Seconds without line of sight while the target is in range. At 0.6, a shooter who
            // loses sight waits that long before sidestepping.
            LosSeekDelay = f.Bind("4_Ranged", "LosSeekDelay", 0.6f, "Seconds without line of sight (target in range) before the shooter sidesteps to check the corner.");

            // The switch for 5_Comms. Bubbles, Chatter, Radio and the other talk entries sit in
            // the same section as their own switches.
            Comms = f.Bind("5_Comms", "Enabled", true, "Units talk: call for help, warn 'behind you!', squad leaders call focus targets and charges. Listeners who hear or see the call decide by their personality whether to help.");
            Bubbles = f.Bind("5_Comms", "SpeechBubbles", true, "Show what units say over their heads, and each team's current tactic.");
            BubbleKey = f.Bind("5_Comms", "BubbleKey", KeyCode.F10, "Key that toggles speech bubbles.");
            // Stored as Enabled in 12_Player. The later PlayerBash entries in this section have
            // their own switch.
            PlayerActions = f.Bind("12_Player", "Enabled", true, "Extra actions for the unit you control by hand (vanilla possession, F): pick up weapons, treat and drag the wounded.");
            // The same key does two things: a tap picks up a weapon, and holding it treats a
            // friend.
            InteractKey = f.Bind("12_Player", "InteractKey", KeyCode.R, "Tap: pick up the weapon at your feet. Hold: treat a wounded/hurt friend next to you. (F is taken by the game: enter/leave the unit.)");
            DragKey = f.Bind("12_Player", "DragKey", KeyCode.V, "Grab / let go of a wounded friend and drag him with you.");
            HelpKey = f.Bind("12_Player", "HelpKey", KeyCode.F11, "Shows / hides the key legend on screen.");
            // 13_Commands keys are named after the spoken order (CoverMe, FollowMe...), not after
            // the Cmd* fields.
            CmdCoverKey = f.Bind("13_Commands", "CoverMe", KeyCode.Alpha1, "'Cover me!' - nearby shooters fire at whoever threatens you, melee stick to you as bodyguards.");
            // The 25 s in the description is fixed text. Nothing bound here changes the follow
            // time, and the same applies to HoldPosition.
            CmdFollowKey = f.Bind("13_Commands", "FollowMe", KeyCode.Alpha2, "'Follow me!' - nearby soldiers follow you in a small group (25 s).");
            CmdFocusKey = f.Bind("13_Commands", "FireAtMyTarget", KeyCode.Alpha3, "'Fire at my target!' - everyone nearby attacks the enemy you are looking at.");
            CmdHoldKey = f.Bind("13_Commands", "HoldPosition", KeyCode.Alpha4, "'Hold position!' - nearby soldiers stay where they are (25 s).");
            // A treatment started by this order counts toward MaxHeals like any other treatment.
            CmdMedicKey = f.Bind("13_Commands", "Medic", KeyCode.Alpha5, "'Medic!' - a medic (or a nearby friend) runs to you and patches you up (counts toward the heal limit).");
            CmdChargeKey = f.Bind("13_Commands", "Charge", KeyCode.Alpha6, "'Charge, follow me!' - nearby soldiers charge the closest enemy with you.");
            CmdEaseKey = f.Bind("13_Commands", "AtEase", KeyCode.Alpha7, "'At ease!' - cancel your orders, soldiers act on their own again.");
            ShowHelp = f.Bind("12_Player", "ShowHelp", true, "Show the key legend on screen during battle.");
            // HearRadius is checked without line of sight and SightRadius with it. A call 20 m
            // away is therefore only noticed by allies facing it.
            HearRadius = f.Bind("5_Comms", "HearRadius", 16f, "Allies within this distance hear a shout (through walls).");
            SightRadius = f.Bind("5_Comms", "SightRadius", 30f, "Allies within this distance notice a call if they are facing it and have line of sight.");
            HelpBonus = f.Bind("5_Comms", "HelpBonus", 6f, "Target bonus (meters) for the enemy a unit agreed to help against.");
            MaxHelpers = f.Bind("5_Comms", "MaxHelpers", 3, "Max allies that answer one call for help.");
            // Per unit and in seconds. At 4, a unit shouts at most once every four seconds.
            ShoutCooldown = f.Bind("5_Comms", "ShoutCooldown", 4f, "Seconds between shouts of one unit.");

            // Each team gets a commander. AssaultRatio, DefendRatio and AnvilRangedShare decide
            // which of the four tactics it picks.
            Tactics = f.Bind("6_Tactics", "Enabled", true, "Each team has a commander that picks a tactic from the balance of power: Assault, Advance, Anvil (melee screen for shooters) or Defend.");
            // Bound in 11_Weapons although the field is declared with the wounded settings. The 15
            // s re-grip limit is fixed text, not a setting.
            WeaponReset = f.Bind("11_Weapons", "FixTwistedWeapon", true, "Units keep a proper grip: a weapon drifting sideways, backwards or upside down is gently turned back (bows and guns keep their aim up/down); a badly twisted one is re-gripped firmly (at most every 15 s). Works for the unit you control too.");
            LoneSense = f.Bind("6_Tactics", "CommonSense", true, "A unit left alone in the open with enemies around does not just stand there: it picks the best spot nearby (friends, cover, away from the enemy) and runs to it.");
            // Needs an army of 8 or more, per the description. That count is not a setting here.
            Maneuvers = f.Bind("6_Tactics", "MultiDirectionAttack", true, "Armies of 8+ split: a feint group noisily attacks one flank, a strike group goes around the other flank and hits once the enemy is distracted, the main body presses the front.");
            AssaultRatio = f.Bind("6_Tactics", "AssaultRatio", 1.4f, "Own strength / enemy strength above this -> Assault (no waiting, wide flanks).");
            DefendRatio = f.Bind("6_Tactics", "DefendRatio", 0.65f, "Below this -> Defend (group up, hold, let the enemy come).");
            // A share of army value in shooters. At 0.4, an army whose shooters make up half its
            // value chooses Anvil.
            AnvilRangedShare = f.Bind("6_Tactics", "AnvilRangedShare", 0.4f, "Share of army value in shooters above which the team uses Anvil (melee screens the shooters and holds).");
            // In seconds. At 12, a holding team with no contact for that long moves anyway.
            HoldMaxTime = f.Bind("6_Tactics", "HoldMaxTime", 12f, "Seconds a holding team waits without contact before it advances anyway (prevents both sides waiting forever).");
            Retreat = f.Bind("6_Tactics", "WoundedRetreat", true, "Badly wounded, less brave units that are outnumbered fall back to their friends and call for cover.");
            Cavalry = f.Bind("6_Tactics", "CavalryHammer", true, "Mounted melee units ride around the enemy main body and hit it from the side/rear.");

            // The switch for 7_Formation, stored under Enabled. FrontSpacing, RowGap and
            // MaxRowWidth set the shape.
            Formation = f.Bind("7_Formation", "Enabled", true, "The whole team acts as one organism: forms up (shields in front, shooters behind the shields, melee on the flanks, cavalry on the wings), advances in step, halts to shoot, and only breaks ranks on orders or when the enemy reaches the line.");
            FrontSpacing = f.Bind("7_Formation", "FrontSpacing", 1.4f, "Distance between neighbours in a rank (m).");
            RowGap = f.Bind("7_Formation", "RowGap", 1.8f, "Distance between ranks (m).");
            MaxRowWidth = f.Bind("7_Formation", "MaxRowWidth", 10, "Max units per rank; more units wrap into additional ranks.");
            // The upper limit on forming up at battle start. At 5 s, the army moves off even if
            // ranks are not complete.
            FormUpTime = f.Bind("7_Formation", "FormUpTime", 5f, "Max seconds spent forming up at battle start.");
            AdvanceSpeed = f.Bind("7_Formation", "AdvanceSpeed", 2.2f, "Speed (m/s) the formation advances at while ranks are kept.");
            // Used only by armies without many shooters. At 9 m, those armies charge once the
            // enemy is this close to the front rank.
            ChargeDistance = f.Bind("7_Formation", "ChargeDistance", 9f, "Armies without many shooters charge when the enemy is this close to the front rank.");
            MeleeEngageRadius = f.Bind("7_Formation", "MeleeEngageRadius", 5.5f, "Melee units leave their place to fight enemies this close to it.");
            // ShieldEngageRadius (2.8 m) is about half of MeleeEngageRadius (5.5 m), so shield
            // units hold the wall longer than other melee.
            ShieldEngageRadius = f.Bind("7_Formation", "ShieldEngageRadius", 2.8f, "Shield units hold the wall and only step out for enemies this close.");
            // A unit chasing farther than 9 m from its place in formation returns. This is a
            // distance from the formation slot, not from the enemy.
            Tether = f.Bind("7_Formation", "Tether", 9f, "A unit that chased an enemy further than this from its place returns to the formation.");
            // Seconds with no target for halted shooters. At 4, the formation moves up after that
            // idle spell.
            HoldNoTargetTime = f.Bind("7_Formation", "HoldNoTargetTime", 4f, "If halted shooters have nothing to shoot for this long, the formation moves closer.");
            Bounding = f.Bind("7_Formation", "BoundingOverwatch", true, "Near the enemy the army splits into two fire teams: one bounds forward while the other covers, then they swap (real infantry 'bounding overwatch').");
            BoundRange = f.Bind("7_Formation", "BoundRange", 35f, "Start bounding when the enemy is closer than this.");
            BoundDistance = f.Bind("7_Formation", "BoundDistance", 6f, "Length of one bound (m).");
            Chatter = f.Bind("5_Comms", "Chatter", true, "Extra talk: kill confirms, 'man down', 'reloading!' / 'covering!', contact reports, intent barks, small talk on the march.");
            Dodge = f.Bind("8_Movement", "Dodge", true, "Units sidestep incoming enemy projectiles that are about to hit them.");
            // No range is bound, so a value above 1 or below 0 is read as given.
            DodgeChance = f.Bind("8_Movement", "DodgeChance", 0.7f, "Chance a unit notices an incoming projectile in time (scaled a bit by discipline).");
            Avoid = f.Bind("8_Movement", "AllyAvoidance", true, "Units steer around friends instead of bumping into them, and shooters step aside when a friend blocks their line of fire.");
            WallCover = f.Bind("9_Cover", "Enabled", true, "Units press against walls that block the enemy. Shooters fire over low walls or peek around corners when loaded and duck back to reload; infantry waits behind walls while under fire.");
            // 9_Cover key SearchRadius, measured from the unit's place in formation. Another
            // SearchRadius key exists in 11_Weapons for the weapon search.
            CoverSearchRadiusWall = f.Bind("9_Cover", "SearchRadius", 12f, "How far (m) from its place in the formation a unit looks for a wall to hide behind.");
            // 0 turns the lean off. Larger values lean harder and have no upper limit.
            LeanStrength = f.Bind("9_Cover", "LeanStrength", 20f, "How hard a shooter leans its upper body out of the corner while peeking (0 = no lean).");

            // Collapsing wounded depends on WoundThreshold and a DownChance roll. HelpThreshold
            // then decides whether a friend is needed.
            Medic = f.Bind("10_Wounded", "Enabled", true, "Badly hurt units may collapse wounded (alive). A friend who sees him runs over, drags him out of the line of fire and patches him up. The dead stay dead.");
            WoundThreshold = f.Bind("10_Wounded", "WoundThreshold", 0.30f, "Health share (0-1) below which a unit may collapse wounded.");
            HelpThreshold = f.Bind("10_Wounded", "HelpThreshold", 0.15f, "Wounded below this health share (0-1) need a friend to get up (and bleed out without one). Above it they crawl to cover/friends and bandage themselves; nobody comes.");
            // Seconds in a safe spot. With the defaults, self-aid adds SelfAidAmount 0.25, which
            // lifts a unit at 0.20 health to 0.45.
            SelfAidTime = f.Bind("10_Wounded", "SelfAidTime", 4f, "Seconds a lightly wounded unit needs in a safe spot to bandage himself and get up.");
            // Rolled once per unit. At 0.6, about six in ten badly hurt units fall wounded instead
            // of fighting on.
            DownChance = f.Bind("10_Wounded", "DownChance", 0.6f, "Chance (0-1) that a badly hurt unit collapses wounded (rolled once per unit).");
            // At 25 s, a heavily wounded unit must be reached within that time. RescueRadius
            // limits how far a friend will run to reach it.
            BleedOutTime = f.Bind("10_Wounded", "BleedOutTime", 25f, "Seconds a wounded unit survives without help.");
            // The seconds a friend spends getting the unit up. HealAmount is what the friend adds
            // when done.
            ReviveTime = f.Bind("10_Wounded", "ReviveTime", 3f, "Seconds a friend needs to get a wounded unit back up.");
            ReviveHealth = f.Bind("10_Wounded", "ReviveHealth", 0.35f, "Not used any more (see HealAmount / SelfAidAmount).");
            RescueRadius = f.Bind("10_Wounded", "RescueRadius", 25f, "How far (m) a friend will run to a wounded unit.");
            // A share of max health. At 0.5, a 200-health unit at 20 HP comes back to 120.
            HealAmount = f.Bind("10_Wounded", "HealAmount", 0.5f, "Health added (share of max, 0-1) when a friend gets a wounded unit back up.");
            SelfAidAmount = f.Bind("10_Wounded", "SelfAidAmount", 0.25f, "Health added (share of max) when a lightly wounded unit bandages himself.");
            PlayerHealAmount = f.Bind("12_Player", "HealAmount", 0.4f, "Health added (share of max) when you treat a hurt (standing) friend with the interact key.");
            // The only description passed through Loc.T before binding. Whatever Loc.T returns is
            // what the entry stores as its description.
            Medics = f.Bind("10_Wounded", "FieldMedics", true, Loc.T("One soldier per ~8 becomes the squad's field medic. Wounded shout 'Медик!'; the nearest free medic who hears it answers and comes, even for light wounds."));
            // Counts every kind of treatment. After three treatments at the default, the fourth
            // wound kills.
            MaxHeals = f.Bind("10_Wounded", "MaxHeals", 3, "How many times one unit can be treated per life (by a friend, by himself or by the player). After that the next wound is fatal.");
            Crawl = f.Bind("10_Wounded", "Crawl", true, "Wounded units crawl out of the line of fire, then toward their friends.");
            // In m/s. At 0.7, crawling 5 m to cover takes about 7 s.
            CrawlSpeed = f.Bind("10_Wounded", "CrawlSpeed", 0.7f, "Crawling speed (m/s).");
            HoarseSpeech = f.Bind("5_Comms", "HoarseSpeech", true, "The lower a unit's HP, the hoarser and more broken its lines: coughing, stutter, pauses, and near death the phrase breaks off. Bubbles fade to grey.");
            Radio = f.Bind("5_Comms", "SmartRadio", true, "Tactical shouted reports (no radios - by voice, heard within shout range): enemy type, clock direction and distance, flanking alarms, kill counts, status reports, covering-fire requests. Listeners act on them.");
            // Bound under PickUp in 11_Weapons, with its radius in PickupRadius below.
            PickupWeapons = f.Bind("11_Weapons", "PickUp", true, "Disarmed units pick up weapons lying on the ground (their own or a fallen friend's).");
            // The key is SearchRadius in 11_Weapons. It is a different entry from 9_Cover's
            // SearchRadius.
            PickupRadius = f.Bind("11_Weapons", "SearchRadius", 15f, "How far (m) a disarmed unit looks for a weapon.");
            // A max-health threshold, not a distance, and it sits in 7_Formation. At 450, a
            // 500-health melee unit without a shield still stands in the front rank.
            ShieldHealth = f.Bind("7_Formation", "ShieldHealth", 450f, "Melee units with at least this much max health count as shield/heavy front-line units even without a shield.");

            // F7 by default. It opens the settings window that edits these entries.
            MenuKey = f.Bind("0_General", "MenuKey", KeyCode.F7, "Opens the in-game settings window of the mod.");
            // Auto follows the game's language. The enum also offers Russian and English directly.
            Language = f.Bind("0_General", "Language", ModLanguage.Auto, "Language of the mod: Auto = same as the game (Russian game - Russian, otherwise English), Russian, English.");
            // RedSmart and BlueSmart are independent, so both can be off and both teams then use
            // the game's own AI.
            RedSmart = f.Bind("0_General", "RedSmart", true, "Smart AI for the red team. Off - red fights with the game's own AI.");
            BlueSmart = f.Bind("0_General", "BlueSmart", true, "Smart AI for the blue team. Off - blue fights with the game's own AI.");
            // Clamped to 0 to 1. At 0.5, every second line is spoken.
            TalkAmount = f.Bind("5_Comms", "TalkAmount", 1f, new ConfigDescription("How much units talk: 1 = all lines, 0.5 = every second line, 0 = silent.", new AcceptableValueRange<float>(0f, 1f)));
            // Stored as ShowMenuOnStart. The description says it switches itself off after use.
            FirstRun = f.Bind("0_General", "ShowMenuOnStart", true, "Show the key hint on the next start even if it was hidden (switches itself off after that).");
            ShowTeamStatus = f.Bind("5_Comms", "ShowTeamStatus", true, "Show each team's tactic / formation status line in the top-left corner.");

            EdgeGuard = f.Bind("8_Movement", "EdgeGuard", true, "Units do not walk off cliffs, roofs and walls: they stop at the edge or walk along it.");
            // Clamped to 1 to 10 m. At 2.5, a 2 m drop is not counted as an edge, while a 3 m drop
            // is.
            EdgeDrop = f.Bind("8_Movement", "EdgeDrop", 2.5f, new ConfigDescription("Drop (m) that counts as a dangerous edge.", new AcceptableValueRange<float>(1f, 10f)));

            // Stored as ShortRushes. BoundPause (key RushPause) scales the stops between rushes.
            Rushes = f.Bind("8_Movement", "ShortRushes", true, "Under enemy fire units advance in short fast rushes with brief stops instead of walking across the open.");

            // Learning is per battle. AdaptSpeed sets how much evidence is needed before the army
            // reacts.
            Adaptation = f.Bind("6_Tactics", "Adaptation", true, "Each army notices what the enemy keeps doing in this battle (long-range fire, explosives, runs at our shooters, attacks from behind) and counters it. Forgotten after the battle.");

            Patrols = f.Bind("6_Tactics", "SmallGroupsOnBigMaps", true, "When the armies start far apart (big map) each army splits into groups of 2-3 that go on their own routes and come to help a group in trouble.");
            PatrolTactics = f.Bind("6_Tactics", "SmallGroupTactics", true, "Own tactics of the small groups: ambush, pair bounding under fire, flank help, withdrawing to friends when hopeless.");
            BuddyAid = f.Bind("10_Wounded", "BuddyAid", true, "In the small groups the buddy goes for his wounded mate first (also under fire and for light wounds), drags him harder and faster than a medic and patches him up.");
            // Clamped to 40 to 400 m. At 110, armies starting 120 m apart count as being on a big
            // map, and those 100 m apart do not.
            PatrolMapDist = f.Bind("6_Tactics", "BigMapDistance", 110f, new ConfigDescription("Distance between the armies at the start (m) from which the map counts as big.", new AcceptableValueRange<float>(40f, 400f)));
            // Clamped to 5 to 40 m. At 14, two neighbouring groups' routes run 14 m apart.
            PatrolSpacing = f.Bind("6_Tactics", "GroupSpacing", 14f, new ConfigDescription("Distance between neighbouring groups' routes (m).", new AcceptableValueRange<float>(5f, 40f)));
            // Clamped to 20 to 250 m. At 80, a group in trouble is helped only by groups within
            // that distance.
            PatrolHelpRadius = f.Bind("6_Tactics", "GroupHelpRadius", 80f, new ConfigDescription("Groups within this distance (m) come to help a group in trouble.", new AcceptableValueRange<float>(20f, 250f)));
            // Clamped to 0.3 to 3. A higher value means the army needs less evidence before
            // adapting.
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
            // Clamped to 0 to 1. At 0.35, about one squad in three sets up a siege when it gets
            // the chance.
            SiegeChance = f.Bind("6_Tactics", "SiegeChance", 0.35f, new ConfigDescription("Chance a squad decides to set up a siege when it gets the chance (higher when the team defends).", new AcceptableValueRange<float>(0f, 1f)));
            // Clamped to 10 to 300 s. At 60, a siege with no contact is dropped after one minute.
            SiegeTime = f.Bind("6_Tactics", "SiegeTime", 60f, new ConfigDescription("How long (s) a squad waits in a siege before it gives up and moves on.", new AcceptableValueRange<float>(10f, 300f)));
            RedTalk = f.Bind("5_Comms", "RedTalk", true, "Show what the red team says. Off - red units are silent (their tactics still work).");
            BlueTalk = f.Bind("5_Comms", "BlueTalk", true, "Show what the blue team says. Off - blue units are silent (their tactics still work).");
            SilentCreatures = f.Bind("5_Comms", "SilentCreatures", true, "Non-human creatures don't talk (no speech bubbles, also not the Cinematic Overhaul lines). Who counts is set by the options below.");
            SilentNoHands = f.Bind("5_Comms", "SilentNoHands", true, "Beasts don't talk: a unit whose body has no hands (mammoths, sharks, chickens and other animals, modded too).");
            SilentUndead = f.Bind("5_Comms", "SilentUndead", true, "Undead don't talk: units with skeleton, zombie, ghost, mummy, lich, wraith or undead in the name.");
            // Free text holding name parts in both Latin and Cyrillic script. The description says
            // case, spaces and underscores are ignored when matching.
            SilentNames = f.Bind("5_Comms", "SilentNames", "chicken, mammoth, shark, dragon, wolf, minotaur, tree giant, spider, slime, курица, мамонт, акула, дракон, волк, минотавр, паук", "These never talk too: parts of unit names, separated by commas (case, spaces and _ don't matter). Works for modded units.");
            // This list overrides all the silence rules above. The default makes units whose name
            // contains that part talk even though SilentNames lists chicken.
            TalkNames = f.Bind("5_Comms", "TalkNames", "chicken man", "These always talk, whatever the options above say: parts of unit names, separated by commas.");
            CineBlock = f.Bind("5_Comms", "BlockCinematicOverhaulCallouts", true, "If TABS Cinematic Overhaul is installed, its callouts over units' heads are blocked, so units don't talk twice.");
            // Acts only on callouts that CineBlock has blocked. With CineBlock off, there is
            // nothing to replace.
            CineReplace = f.Bind("5_Comms", "ReplaceCinematicOverhaulCallouts", true, "When a Cinematic Overhaul callout is blocked, the unit says one of this mod's lines on the same subject instead (pain, kill, retreat, cover...).");
            Unstick = f.Bind("8_Movement", "Unstick", true, "A soldier who wants to walk but is stuck (between rocks, in a crack, against a wall) gets out: first he tries another way, then climbs out, then a nearby teammate comes and pulls him out.");
            WeaponCarry = f.Bind("8_Movement", "RaiseWeaponInTightPlaces", true, "A soldier with a long weapon raises the muzzle up while walking on stairs. If the weapon catches a wall or a step and gets stuck, he turns it to where there is room: higher, to a side or down. With the weapon raised he doesn't shoot.");
            NoCrowding = f.Bind("8_Movement", "NoCrowding", true, "Soldiers don't pile up in one spot: when several walk to the same point each takes his own place around it, and a soldier squeezed between teammates steps aside.");
            NoFreeze = f.Bind("6_Tactics", "NoFreezeInFight", true, "A unit never stands still on a tactic's order (cover, bounding, waiting, stacking up) while an enemy is right next to him or he is being hit: the stop is cancelled and he fights. A shooter standing to fire is left alone.");
            StairAssist = f.Bind("8_Movement", "StairAssist", true, "On stairs the stepping foot is lifted over the next step, the hips get a small lift and the unit can't trip for a moment. Works for every unit, both sides.");
            // Clamped to 0.2 to 3, and only used while StairAssist is on.
            StairStrength = f.Bind("8_Movement", "StairAssistStrength", 0.8f, new ConfigDescription("How strongly feet are lifted on stairs.", new AcceptableValueRange<float>(0.2f, 3f)));

            BurnTalk = f.Bind("16_Fire", "BurnTalk", true, "Units set on fire by the game's fire shout about it, teammates react, and they say so when it goes out. Fire is recognized by the effect itself (burns over time, with flames), not by its name, so fire from other mods works too.");
            FireShooters = f.Bind("16_Fire", "FireShooterPerch", true, "Units with fire weapons (e.g. the Skeleton Archer's fire bow) take a high spot with a wide view and camp there for a few minutes; a spot with a poor view is left for another. Fire weapons are found by what their projectile does (sets the target on fire), so weapons from other mods are recognized too.");
            // Clamped to 0 to 20 m. At 3, a spot must stand 3 m above its surroundings.
            FireHeight = f.Bind("16_Fire", "PerchHeight", 3f, new ConfigDescription("How many meters the fire shooter's spot must be above the ground around it.", new AcceptableValueRange<float>(0f, 20f)));
            // Both limits are clamped to 10 to 900 s. The defaults give 180 to 360 s of camping on
            // one spot.
            FireCampMin = f.Bind("16_Fire", "CampMinSeconds", 180f, new ConfigDescription("Shortest camping on one spot (s).", new AcceptableValueRange<float>(10f, 900f)));
            FireCampMax = f.Bind("16_Fire", "CampMaxSeconds", 360f, new ConfigDescription("Longest camping on one spot (s).", new AcceptableValueRange<float>(10f, 900f)));
            FireCrowdOnly = f.Bind("16_Fire", "CrowdsOnly", true, "Fire shooters shoot only at crowds; a lone enemy, a pair or a trio only in an emergency (enemy close, being hit, few enemies left, waited too long).");
            // Clamped to 2 to 20. Used with CrowdRadius to decide what counts as a crowd.
            FireCrowdMin = f.Bind("16_Fire", "CrowdSize", 4, new ConfigDescription("How many enemies together count as a crowd.", new AcceptableValueRange<int>(2, 20)));
            FireCrowdRadius = f.Bind("16_Fire", "CrowdRadius", 4f, new ConfigDescription("Radius (m) in which enemies count as one crowd.", new AcceptableValueRange<float>(1f, 15f)));
            // Clamped to 5 to 600 s. After 60 s with no crowd, a fire shooter takes any target.
            FireMaxWait = f.Bind("16_Fire", "MaxWaitSeconds", 60f, new ConfigDescription("If no crowd shows up for this long (s), a fire shooter shoots at whatever he has.", new AcceptableValueRange<float>(5f, 600f)));

            RoofShooters = f.Bind("4_Ranged", "RoofShooters", true, "Shooters on roofs and other high places (including ones placed there by the map or the player) stay up there and shoot down instead of climbing down; if the target below is hidden by the edge they step to the edge and lean over to shoot. While shooting is heard nearby they never come down.");
            RoofClimb = f.Bind("4_Ranged", "RoofClimbWhenIdle", true, "Shooters with nothing to do (no enemy in range, not shooting, no shooting heard nearby) look for a high spot nearby and climb up there.");
            // Clamped to 1 to 20 m. At 2.5, a 3 m roof counts as high, while a 2 m shed does not.
            RoofHeight = f.Bind("4_Ranged", "RoofHeight", 2.5f, new ConfigDescription("How many meters above the ground around it a spot must be to count as high.", new AcceptableValueRange<float>(1f, 20f)));
            RoofLean = f.Bind("4_Ranged", "RoofLean", 1f, new ConfigDescription("How strongly a shooter up high leans over toward a target below (0 = not at all).", new AcceptableValueRange<float>(0f, 3f)));
            RoofIdleSeconds = f.Bind("4_Ranged", "RoofIdleSeconds", 6f, new ConfigDescription("How long (s) a shooter must have nothing to do before he goes up.", new AcceptableValueRange<float>(1f, 60f)));
            // The search radius in meters for a high spot to climb, used by RoofClimb.
            RoofSearchRadius = f.Bind("4_Ranged", "RoofSearchRadius", 30f, new ConfigDescription("How far (m) a shooter looks for a high spot to climb.", new AcceptableValueRange<float>(5f, 80f)));
            RoofWaitSeconds = f.Bind("4_Ranged", "RoofWaitSeconds", 60f, new ConfigDescription("How long (s) a shooter up high waits for enemies that are known but out of range before he climbs down to fight. While shooting is heard nearby the count does not run.", new AcceptableValueRange<float>(5f, 600f)));
            // 0 switches the heard-shots rule off, because no shot is ever recent enough.
            RoofHearSeconds = f.Bind("4_Ranged", "RoofHearSeconds", 15f, new ConfigDescription("Shots heard nearby (s ago): a shooter down below doesn't start climbing and a shooter up high doesn't come down while shooting was heard this recently.", new AcceptableValueRange<float>(0f, 120f)));
            WindowShooting = f.Bind("4_Ranged", "WindowShooting", true, "A shooter who knows where the enemy is but can't shoot (a wall in the way, or teammates in his line of fire, e.g. a file of soldiers in a corridor) finds a spot nearby on the same floor that sees the enemy - a window, a gap between pillars, a low parapet - and shoots from there. Each shooter takes his own spot.");
            WindowDelay = f.Bind("4_Ranged", "WindowDelay", 1f, new ConfigDescription("How long (s) a shooter waits unable to shoot before he looks for a window.", new AcceptableValueRange<float>(0f, 10f)));
            // The search distance for a window or opening. At 8.5 m, an opening 10 m away is not
            // found.
            WindowSearchRadius = f.Bind("4_Ranged", "WindowSearchRadius", 8.5f, new ConfigDescription("How far (m) a shooter looks for a window or opening.", new AcceptableValueRange<float>(2f, 15f)));
            HighRange = f.Bind("4_Ranged", "HighGroundRange", true, "A shooter above his target opens fire from further away (the game's weapon range ignores height, so a man on a gallery used to wait until the enemy walked right under him).");
            // Clamped to 0 to 0.3. The first 1.5 m of height add nothing.
            HighRangePerMeter = f.Bind("4_Ranged", "HighGroundRangePerMeter", 0.06f, new ConfigDescription("Extra range per meter above the target (beyond the first 1.5 m), as a share of the weapon's range (0.06 = +6%).", new AcceptableValueRange<float>(0f, 0.3f)));
            // Clamped to 0 to 2. At 0.5, range grows by at most 50 % no matter how high the
            // shooter is.
            HighRangeMax = f.Bind("4_Ranged", "HighGroundRangeMax", 0.5f, new ConfigDescription("Largest extra range from height, as a share of the weapon's range (0.5 = +50%).", new AcceptableValueRange<float>(0f, 2f)));
            WeaponShift = f.Bind("4_Ranged", "RaiseWeaponOverFriend", true, "Before shooting: if a teammate is in the line of fire, the shooter first re-holds the weapon - higher (over the teammate's head), higher and to a side, or to a side - and shoots once the muzzle is clear. If that doesn't help, he steps out of the line.");
            HoldHighGround = f.Bind("4_Ranged", "HoldHighGround", true, "A shooter above his target (stairs, a balcony, a slope) who is shooting keeps his place instead of walking down toward the enemy after each shot. He moves when he loses sight of the enemy, a teammate blocks his line of fire, or the enemy comes close.");
            HardToSpotAbove = f.Bind("4_Ranged", "HardToSpotAbove", true, "Soldiers below notice an enemy high above them worse: they spot him only with some chance, the sound of his shots is harder to place, and an enemy up high they know nothing about is not picked as a target.");
            // Applies to enemies 7.5 m or more above the looker. At 0.3, about three looks in ten
            // spot such an enemy.
            HighSpotChance = f.Bind("4_Ranged", "HighSpotChance", 0.3f, new ConfigDescription("Chance per look to spot an enemy 7.5 m or more above (less high - closer to 1; further than 15 m - lower).", new AcceptableValueRange<float>(0f, 1f)));
            BetterArcAim = f.Bind("4_Ranged", "BetterArcAim", true, "Shooters with lobbing weapons (bows, crossbows...) correct their aim for height: from above they no longer overshoot, from below they no longer fall short.");
            ReloadBash = f.Bind("11_Weapons", "ReloadBash", true, "A shooter whose weapon is reloading hits an enemy right next to him with the weapon (butt stroke) or his fists instead of waiting.");
            BashRange = f.Bind("11_Weapons", "BashRange", 1.8f, new ConfigDescription("How close (m) the enemy must be for a hit.", new AcceptableValueRange<float>(0.8f, 4f)));
            // The fist deals 60 % of this: 24 at the default 40. With BashByStrength, both are
            // scaled by the unit's price.
            BashDamage = f.Bind("11_Weapons", "BashDamage", 40f, new ConfigDescription("Damage of a weapon-butt hit (a fist does 60% of it).", new AcceptableValueRange<float>(0f, 500f)));
            BashByStrength = f.Bind("11_Weapons", "BashByStrength", true, "Hit damage depends on how strong the hitter is (his price compared with an average unit): expensive units hit harder, cheap ones weaker.");
            // Clamped to 10 to 5000. This is the price at which the multiplier is exactly 1.
            BashAvgCost = f.Bind("11_Weapons", "BashAvgCost", 130f, new ConfigDescription("Price of an average unit: he hits with exactly the set damage.", new AcceptableValueRange<float>(10f, 5000f)));
            BashStrengthMin = f.Bind("11_Weapons", "BashStrengthMin", 0.4f, new ConfigDescription("Damage multiplier of the weakest (cheapest) units, at least.", new AcceptableValueRange<float>(0.05f, 1f)));
            BashStrengthMax = f.Bind("11_Weapons", "BashStrengthMax", 4f, new ConfigDescription("Damage multiplier of the strongest (most expensive) units, at most.", new AcceptableValueRange<float>(1f, 20f)));
            BashForce = f.Bind("11_Weapons", "BashForce", 1f, new ConfigDescription("How hard a hit shoves the enemy.", new AcceptableValueRange<float>(0f, 5f)));
            BashCooldown = f.Bind("11_Weapons", "BashCooldown", 1.2f, new ConfigDescription("Seconds between two hits.", new AcceptableValueRange<float>(0.3f, 5f)));
            // Seconds of reload left. At 0.8, a unit with 0.5 s left waits and shoots instead of
            // hitting.
            BashMinReload = f.Bind("11_Weapons", "BashMinReload", 0.8f, new ConfigDescription("Units hit only if the reload has at least this many seconds left (otherwise they'd rather shoot).", new AcceptableValueRange<float>(0f, 5f)));
            // At 0.7, seven hits in ten use the weapon butt and the rest use fists.
            BashWeaponChance = f.Bind("11_Weapons", "BashWeaponChance", 0.7f, new ConfigDescription("Chance to hit with the weapon (butt stroke) rather than the fists.", new AcceptableValueRange<float>(0f, 1f)));
            // The switch in 12_Player. PlayerBashKey and PlayerBashOnlyReload belong with it.
            PlayerBash = f.Bind("12_Player", "PlayerBash", true, "The possessed shooter hits the enemy in front of him with the B key (weapon butt or fists). Not for melee units: they have their own attack.");
            PlayerBashKey = f.Bind("12_Player", "PlayerBashKey", KeyCode.B, "Key for the player's hit.");
            PlayerBashOnlyReload = f.Bind("12_Player", "PlayerBashOnlyReload", true, "The player's hit works only while his ranged weapon is reloading.");
            StairPace = f.Bind("8_Movement", "StairStepByStep", true, "Going up stairs step by step: a step, a short stop, the next step... up to the top. Not when an enemy is close or the unit has just been hit.");
            // Milliseconds, clamped to 0 to 3000. A value of 0 leaves no pause on each step.
            StairPauseMs = f.Bind("8_Movement", "StairPauseMs", 900f, new ConfigDescription("How long (ms) a unit stands on a step before the next one.", new AcceptableValueRange<float>(0f, 3000f)));
            // An int clamped to 1 to 10, so the unit always takes at least one step between stops.
            StairStepsPerPause = f.Bind("8_Movement", "StairStepsPerPause", 1, new ConfigDescription("How many steps up between two stops.", new AcceptableValueRange<int>(1, 10)));
            // Meters, clamped to 0 to 60. 0 means stops happen whatever the enemy distance.
            StairPaceEnemyRange = f.Bind("8_Movement", "StairPaceEnemyRange", 10f, new ConfigDescription("No stops on the stairs if an enemy is closer than this (m). 0 = always stop.", new AcceptableValueRange<float>(0f, 60f)));
            Roam = f.Bind("8_Movement", "Roaming", true, "When nobody in the squad knows where the enemy is, the squad searches the area along random routes (more toward the enemy side and unexplored places), checks corners and never lingers in dead ends. Not while defending or in a siege.");
            // Needs Roam, per the description. The two remain separate entries, and either can be
            // set alone in the file.
            TeamSearch = f.Bind("8_Movement", "TeamSearch", true, "Turns on after the first skirmish (until then the armies close in as usual). Soldiers who don't know where the enemy is search as a team instead of walking straight at him: the search comes before other moves toward the enemy, nobody senses an enemy through walls (only footsteps right next to him), each squad combs its own sector. There are no radios: searched places are known only to friends within earshot, and whoever sees the enemy shouts it - those who hear pass it on by shouting further, and the searching squads go there. Whoever hears the shooting himself knows where it is. Needs Roaming.");
            // Clamped to 2 to 10. At 4, a crowd of ten starting a search splits into groups of
            // four, four and two.
            SearchGroupSize = f.Bind("8_Movement", "SearchGroupSize", 4, new ConfigDescription("Team search: how many soldiers search together in one group. A crowd that starts searching splits into groups of this size, each with its own leader and its own sector.", new AcceptableValueRange<int>(2, 10)));
            // Grid and square sizes are fixed text here. No entry below changes them.
            SearchGrid = f.Bind("8_Movement", "SearchGrid", true, "Team search by grid squares: the battlefield is covered by a hidden grid of 1 m cells grouped into squares (50 x 50 m in the open, 30 and 20 m squares and rectangles among houses, 10 x 10 m in tight streets). The search groups talk over who takes which squares, check theirs place by place, call \"Square clear!\" and go on to the next one.");

            // The switch for 14_CQB, stored under Enabled. The five tactics have their own
            // switches below.
            Cqb = f.Bind("14_CQB", "Enabled", true, "Close quarters tactics in corridors, alleys and narrow gaps (like real assault teams).");
            CqbStack = f.Bind("14_CQB", "Stack", true, "Before stepping out of a narrow passage toward known enemies, wait a moment for a partner and go in together.");
            CqbEntry = f.Bind("14_CQB", "Entry", true, "Never stop in the doorway: go through fast, split to the corners criss-cross and hold your own sector for a moment.");
            CqbPie = f.Bind("14_CQB", "SliceThePie", true, "A side opening ahead: keep to the far wall and slow down to see around the corner first.");
            CqbNoCrowd = f.Bind("14_CQB", "NoCrowding", true, "Melee units wait behind a friend who already fights in a tight passage and take his place if he falls.");
            CqbRear = f.Bind("14_CQB", "RearCheck", true, "The last man of a group moving through a passage turns around now and then to check the rear.");
            // Clamped to 2.5 to 9 m. At 5, a 4 m corridor is close quarters and a 6 m street is
            // not.
            CqbWidth = f.Bind("14_CQB", "TightWidth", 5f, new ConfigDescription("A passage narrower than this (m) counts as close quarters.", new AcceptableValueRange<float>(2.5f, 9f)));

            // Skill follows unit cost relative to MidCost, within MinSkill and MaxSkill, and is
            // multiplied by Strength.
            Mentor = f.Bind("15_Mentor", "Enabled", true, "Melee units get the combat moves of the vanilla Teacher (parry, dodge, counter-attack...). The more expensive the unit, the better it uses them.");
            // Clamped to 10 to 5000. At 130, a 65-cost unit gets less than half the skill, per the
            // description.
            MentorMidCost = f.Bind("15_Mentor", "MidCost", 130f, new ConfigDescription("Unit cost that counts as 'average'. Units costing this much get half of the Teacher's skill, twice as much - the full skill, cheaper - less.", new AcceptableValueRange<float>(10f, 5000f)));
            MentorMin = f.Bind("15_Mentor", "MinSkill", 0.1f, new ConfigDescription("Skill of the cheapest units (1 = like the Teacher).", new AcceptableValueRange<float>(0f, 1f)));
            MentorMax = f.Bind("15_Mentor", "MaxSkill", 1f, new ConfigDescription("Skill of the most expensive units (1 = like the Teacher, more = better than him).", new AcceptableValueRange<float>(0.1f, 2f)));
            MentorPower = f.Bind("15_Mentor", "Strength", 1f, new ConfigDescription("Multiplies everyone's skill.", new AcceptableValueRange<float>(0.1f, 3f)));
            // Cost threshold clamped to 0 to 2000. At 50, units cheaper than 50 get no moves at
            // all.
            MentorNoneBelow = f.Bind("15_Mentor", "NoSkillBelowCost", 0f, new ConfigDescription("Units cheaper than this get no skills at all (0 = everyone gets some).", new AcceptableValueRange<float>(0f, 2000f)));
            MentorVanilla = f.Bind("15_Mentor", "VanillaUnits", true, "Give the skills to the game's own units.");
            MentorModded = f.Bind("15_Mentor", "ModdedUnits", true, "Give the skills to units from other mods and units made in the unit creator.");
            // Stored as OnlySmartSide. It relies on the RedSmart and BlueSmart choices.
            MentorOnlySmart = f.Bind("15_Mentor", "OnlySmartSide", true, "Only the side with Tactical Squads AI gets the skills (fair comparison with the regular AI).");

            ReactToShots = f.Bind("9_Cover", "ReactToShots", true, "A soldier who isn't fighting yet reacts to an enemy shot close by, a bullet flying past, or a teammate next to him getting hit: he stops for a moment, turns to where it came from, drops to a knee (shooters), calls it out. If he sees the shooter he takes him as his target; if he only heard him, he knows roughly where the shot came from, so he can take cover or go to check.");
            FoundBodyAlarm = f.Bind("9_Cover", "FoundBodyAlarm", true, "A soldier who died where no teammate saw or heard it took what he knew with him. The first teammate who finds the body tenses up: stops, turns to where the killer may be, drops to a knee (shooters) and calls it out. Those within earshot tense up too, the team search goes to check the place, and for 30 s they move slower, stop to look around and spot enemies sooner.");
            // Stored as EnemyMemory in 9_Cover, clamped to 3 to 120 s. At 30, a sighting from 40 s
            // ago is forgotten.
            IntelMemory = f.Bind("9_Cover", "EnemyMemory", 30f, new ConfigDescription("How long (s) a soldier remembers where he saw/heard an enemy (or was told by a friend standing next to him).", new AcceptableValueRange<float>(3f, 120f)));
            CornerAmbushChance = f.Bind("9_Cover", "CornerAmbushChance", 0.3f, new ConfigDescription("Chance a shooter decides to hold a new corner in ambush (waits for the enemy to walk out) instead of peeking.", new AcceptableValueRange<float>(0f, 1f)));
            // Each ambush lasts 0.5× to 1.5× of this value. At 120, that is 60 to 180 s.
            CornerAmbushTime = f.Bind("9_Cover", "CornerAmbushTime", 120f, new ConfigDescription("How long (s, on average; each ambush 0.5x-1.5x of it) a corner ambush is held if nobody walks out.", new AcceptableValueRange<float>(10f, 600f)));
            ProneCover = f.Bind("4_Ranged", "ProneCover", true, "Under fire shooters lie down behind low cover (rocks, mounds, low walls), rise to a knee to fire over it and drop again. Behind walls they lie / kneel while reloading.");
            // Clamped to 0 to 1. Under heavy enemy fire, every shooter lies down whatever this
            // value is.
            ProneChance = f.Bind("4_Ranged", "ProneChance", 0.45f, new ConfigDescription("Share of shooters (with a suitable weapon) who prefer to lie down. Under heavy enemy fire all of them do.", new AcceptableValueRange<float>(0f, 1f)));
            PostureStrength = f.Bind("4_Ranged", "PostureStrength", 1f, new ConfigDescription("How hard the body is pulled down when kneeling/lying (0 = off).", new AcceptableValueRange<float>(0f, 3f)));
            BoundPause = f.Bind("8_Movement", "RushPause", 1f, new ConfigDescription("Length of the stops between rushes (multiplier).", new AcceptableValueRange<float>(0.3f, 3f)));
            HighGround = f.Bind("4_Ranged", "HighGround", true, "Shooters climb a nearby rise that still sees the target (better view, shoot over friends).");
            Accuracy = f.Bind("4_Ranged", "PickShotMoment", true, "Shooters don't fire at a bad moment (stumbling, barrel not on the target yet, target flying through the air or tangled with friends, a hill in the way): they wait a moment for a better shot. Aim itself is unchanged.");
            // Clamped to 0 to 4 s. At 0, the shooter never waits for a better moment.
            ShotPatience = f.Bind("4_Ranged", "ShotPatience", 1.5f, new ConfigDescription("Max seconds a shooter waits for a better moment before firing anyway.", new AcceptableValueRange<float>(0f, 4f)));
            WeaponUpgrade = f.Bind("11_Weapons", "UpgradeWeapon", true, "Once every 1-6 minutes an armed unit looks around and swaps its weapon for a clearly stronger one lying nearby (any weapon, vanilla or modded), when no enemy is close.");
            Evacuation = f.Bind("10_Wounded", "Evacuation", true, "In a big army one soldier at a time asks for covering fire and carries a wounded friend far back from the front (15-26 m), then treats him there.");
            // Clamped to 2 to 60. Compared against team size.
            EvacMinTeam = f.Bind("10_Wounded", "EvacMinTeam", 10, new ConfigDescription("Minimum team size for the evacuation to the rear.", new AcceptableValueRange<int>(2, 60)));
            MetaTalk = f.Bind("5_Comms", "MetaTalk", true, "Very rarely (once per battle at most) a unit suspects he is an NPC in a funny game.");
            // Clamped to 0 to 1. At 0.05, about one battle in twenty has such a line.
            MetaChance = f.Bind("5_Comms", "MetaChance", 0.05f, new ConfigDescription("Chance per battle of such a line (0.05 = 5%).", new AcceptableValueRange<float>(0f, 1f)));
            SadTalk = f.Bind("5_Comms", "SadTalk", true, "Sad lines in battle: regret, home, 'should have been a baker', the wounded and the grieving.");
            PreBattleTalk = f.Bind("5_Comms", "PreBattleTalk", true, "Units chat while the army is being placed (waiting for the battle, jokes, reactions to reinforcements).");

            Fallback = f.Bind("6_Tactics", "OutnumberedFallback", true, "A unit that sees many more enemies than friends around backs off EARLY to a better spot.");
            GroupFallback = f.Bind("6_Tactics", "GroupFallback", true, "Friends nearby fall back together with him, to the same spot.");
            CounterAttack = f.Bind("6_Tactics", "CounterAttack", true, "After a fallback the group regroups and counter-attacks when the odds look good (even fight / chasers strung out).");
            // Clamped to 0 to 1. 0 means every outnumbered unit backs off.
            Cockiness = f.Bind("6_Tactics", "Cockiness", 0.3f, new ConfigDescription("Chance (0-1) that a unit overestimates himself and does not back off from a crowd.", new AcceptableValueRange<float>(0f, 1f)));
        }
    }
}
