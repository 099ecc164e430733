/*
 * Keeps one soldier's whole tactical state as public fields that are read and written directly,
 * with a single method, ClearOrders. Identity and game handles come first, then tallies of threats
 * and nearby units, then long-lived timers, flags, spots and links to other agents, grouped by
 * behaviour. Many positions have a bool beside them, because a Vector3 can never be null and the
 * flag is what marks it as set. ClearOrders wipes only the order fields, so everything else
 * carries across calls.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Entities;
using Landfall.TABS.AI;

namespace TacticalSquads
{
    /// <summary>
    /// Agent is a reference type, so target, rescuer, dragBy and every other Agent field point at
    /// the same shared object and see each other's changes at once; none of them holds a copy of
    /// the soldier.
    /// </summary>
    internal class Agent
    {
        public Landfall.TABS.Unit unit;
        public Landfall.TABS.AI.UnitAPI api;
        public DataHandler data;
        /// <summary>
        /// Entity is a struct and cannot be null, so hasEntity is the only thing here that says
        /// whether entity holds a real one.
        /// </summary>
        public Entity entity;
        public bool hasEntity;
        public int seen;
        public int team;
        public bool ranged;
        public bool enemyTargeting;
        public bool active;
        public bool isRider;
        public Vector3 pos, fwd;
        public float hp01;
        public float attackRange;
        public float prefRange;
        public float thickness;
        public float priority;
        public float cost;
        public int side;
        public float courage, loyalty, discipline, caution, smarts;
        /// <summary>
        /// These starting values are the same ones ClearOrders writes back, so a newly made agent
        /// and a freshly cleared one hold the same speed settings.
        /// </summary>
        public float speedMul = 1f;
        public float absSpeed = -1f;
        /// <summary>
        /// mode starts empty and ClearOrders empties it again; lastMode is never touched there, so
        /// it keeps whatever was last written to it across calls.
        /// </summary>
        public string mode = "";
        public string lastMode = "";

        /// <summary>
        /// Resets just the order fields to their defaults. Targets, threat tallies, cover, timers,
        /// memory and lastMode are left alone, so state built up over earlier calls survives.
        /// navDest and steerDir keep their old vectors and only their flags, hasNavDest and steer,
        /// are lowered, so a flag raised again without a new vector would pair with the old one.
        /// </summary>
        public void ClearOrders()
        {
            hasNavDest = false;
            forceStop = false; holdFire = false; leaning = false;
            steer = false; ignoreInRange = false; steerWeight = 0f;
            speedMul = 1f; absSpeed = -1f;
            mode = "";
            postureForce = 0;     // drop any posture order this pass
            flankTarget = null; flankSide = 0;      // and any flank order it set
        }
        /// <summary>
        /// The fields from target down to squad are not reset by ClearOrders; each holds whatever
        /// was last written to it until it is written again.
        /// </summary>
        public Agent target;
        public int attackers;
        public int rangedThreat;
        public Vector3 threatSum;
        public bool meleeThreatClose;
        public int meleeAttackersClose;
        public Agent closestAttacker;
        /// <summary>
        /// closestAttackerDist and nearestEnemyDist start at 0 like any float field, so before
        /// their first real value they read as a distance of zero.
        /// </summary>
        public float closestAttackerDist;
        public Vector3 engageSum;     // normalised direction pointing at every enemy close enough to matter
        public int engageCount;       // how many contributed
        public int flankL, flankR;    // how many enemies sit left / right of this agent
        public Agent nearestEnemy;
        public float nearestEnemyDist;
        public int alliesNear;
        public Vector3 sep;
        public int uf;
        public int squad;

        /// <summary>
        /// readonly means this AdaptMemory object is made once with the agent and never swapped for
        /// another; its own contents can still change.
        /// </summary>
        public readonly AdaptMemory ad = new AdaptMemory();
        public bool steer;
        public bool ignoreInRange;
        public Vector3 steerDir;
        public float steerWeight;
        public float orderTime;
        public float nextRetarget;
        public Agent pickedTarget;
        public float noLos;
        public float losUntil;
        public Vector3 losPoint;
        /// <summary>
        /// hasCover tells whether coverPoint holds a real spot, since a Vector3 always has some
        /// value; the same flag-beside-vector pairing recurs in hasSlot, coverSlotValid,
        /// hasNavDest, hasCoverSpot, hasPeek, hasProneSpot, hasScoutSpot, hasSiegeSpot,
        /// hasThreatPos and others below.
        /// </summary>
        public bool hasCover;
        public Vector3 coverPoint;
        public float coverUntil;
        public float nextCoverSearch;
        /// <summary>
        /// helpTarget and focusTarget each have a matching Until time, but the reference and its
        /// time are written separately, so nothing in this class keeps them in step.
        /// </summary>
        public Agent helpTarget;
        public float helpUntil;
        public Agent focusTarget;
        public float focusUntil;
        public Agent leaderFocus;
        public float chargeUntil;
        public float nextShout;
        public float warnedUntil;
        public float retreatUntil;
        public float nextRetreatAllowed;
        public Vector3 retreatDir;
        public int flankPrefer;
        public float flankPreferUntil;
        public Agent flankTarget;
        /// <summary>
        /// flankTarget and flankSide are cleared together by ClearOrders, while flankPrefer and
        /// flankPreferUntil above are kept.
        /// </summary>
        public int flankSide;
        public bool wasAdvancing;
        public Role role;
        public int roleChecks;
        public float nextRoleCheck;
        public bool hasSlot;
        public Vector3 slot;
        public float releasedUntil;
        public bool coverSlotValid;
        public Vector3 coverSlot;
        public Vector3 coverBase;
        public float nextCoverSlot;
        public float blindTime;
        public bool hasNavDest;
        public Vector3 navDest;
        public Vector3 lastProgPos;
        public float lastProgTime;
        public float stuckUntil;
        public float lastMoveTick;
        public float nextReloadBark;

        public int fireteam;
        public float dodgeUntil;
        public float nextDodge;
        public float clearUntil;
        public Vector3 dodgeDir;
        public Vector3 clearDir;
        public Vector3 avoid;
        public bool hasCoverSpot;
        public bool hasPeek;
        public bool lowWall;
        public bool forceStop;
        public bool holdFire;
        public bool leaning;
        public Vector3 coverSpot, peekSpot, peekSide, leanDir;
        /// <summary>
        /// Unity's equality treats a destroyed Rigidbody as equal to null, so these read as null
        /// once their bodies are gone even though the reference is still stored.
        /// </summary>
        public Rigidbody torsoRig, headRig, handRig, leftHandRig;
        public bool crawling;
        public Vector3 crawlDir;
        public bool downed;
        public bool downedOnce;
        public bool allowDeath;
        public bool dragging;
        public float downedAt;
        public float reviveProgress;
        public float dragSince;
        public float rescueCooldown;
        public float nextMoan;
        public float safeSince;
        /// <summary>
        /// rescuer, rescueTarget and dragBy are separate references, so nothing in this class keeps
        /// both sides of a rescue or drag pairing in step.
        /// </summary>
        public Agent rescuer;
        public Agent rescueTarget;
        public Agent dragBy;
        public Vector3 dragGoal;
        public Holdable origHoldable;
        public Holdable wantWeapon;
        public bool hasOrigWeapon;
        public bool origIsRanged;
        public float origAttack, origPref;
        public float nextWeaponSearch;
        public int origLayer;

        // cover co-op state
        public float nextCoverReq;
        public float coverWaitUntil;
        public float overwatchUntil;
        public bool coverAcked;
        public Agent overwatchFor;
        public Agent overwatchThreat;
        public Agent playerDrag, healAlly;
        public float healedUntil;
        public float diedAt;
        public int healCount;
        public bool isMedic;
        public float nextWeaponReset;
        public int poseStage;
        public bool gripCd;
        public float gripCdAt;
        public float poseStageUntil;
        public Vector3 wallLook;
        public float wallLookUntil;
        public float healAllyUntil;
        public float nextAllyScan;
            public PlayerOrder pOrder;
        public float pOrderUntil;
        public Vector3 pHold;
        public int pSlot;
        public Agent pLeader;
        public int pTag;
        public float pTagUntil;
        public Rigidbody[] bodyRigs;
        public Vector3 loneGoal;
        public float loneUntil;
        public float nextLoneCheck;
        public bool loneOut;
        public float regroupUntil;   // until then head back to the squad instead of picking up the fight
        public float nextRegroupEval;
        public float counterUntil;   // a flanker turning back to meet an enemy pushing around them
        public Agent counterTarget;
        public bool cocky;
        public float nextCockyRoll;
        public float edgeUntil;
        public float nextHighCheck;
        public float highUntil;
        public Vector3 edgeDir, highGoal;
        public bool evac, evacuated;
        public float evacUntil;
        public Holdable wantUpgrade;
        public float nextUpgradeCheck;
        public float upgradeUntil;
        public float kiteUntil;
        public float nextKite;
        public Vector3 kiteGoal;
        public bool rearSaid;
        public int posture;            // Posture: STAND / CROUCH / PRONE / ROLLING
        public int posAllow;           // MaskOf of postures this ones weapon may take. stand always
        public float postureSince;     // when it entered its current posture, for the settle delay
        /// <summary>
        /// As an sbyte field it starts at 0, so every new agent begins undecided.
        /// </summary>
        public sbyte pronePref;        // -1 no, 0 undecided, 1 yes. whether it may prone at all, decided once on its current weapon
        public Weapon posAllowW;       // the weapon that decision was made for, recomputed on a swap
        public int proneFails;         // tries it prone and is put straight back up
        public int crouchFails;        // same for crouch
        public float postureBanUntil;  // cant prone again until then
        public float badPoseSince = -1f;
        public float lastSaw;          // last time it was seen
        public int postureForce = 0;
        public bool hasProneSpot;
        public bool proneLying;
        public Vector3 proneSpot;
        public float proneNext;
        public float proneRecheck;     // 0 not yet checked, otherwise until rescan
        public float proneCycleUntil;
        public float proneBlind;       // lying since with no enemy seeing his body
        public float proneCd;          // cant prone again until

        public Agent ambushPartner;
        public Agent scoutFor;
        public Agent holdBy;
        public float holdOrderUntil, nextScoutReport;
        public bool hasScoutSpot;
        public Vector3 scoutSpot;
        public float cornerAmbushLen;
        public bool cornerPlan;
        public float cornerAmbushSince = -1f;
        public Vector3 cornerPlanSpot = new Vector3(9999f, 0f, 9999f);

        public bool peeking;
        public bool peekLow;
        public int peekCount;
        public int peekLimit;
        public float peekWaitSince = -1f;
        /// <summary>
        /// peekWaitMax is a per-agent value starting at 2 rather than a shared constant, so one
        /// soldier's limit can be changed without touching any other.
        /// </summary>
        public float peekWaitMax = 2f;
        public float burnUntil;
        public Vector3 burnSpot;
        public PatrolGroup patrol;
        public float suppression;
        public float suppressUntil;
        public float nextSuppress = 0;
        public float exploitUntil;
        public float reloadUntil;
        public float nextPunish;
        public float punishUntil;
        public MoveTransform lastNearMiss;     // where the last round went past
        public float badShotSince = -1;        // how long the line of fire has been blocked
        public bool wasOnCd;                   // on their CD last pass, to spot the moment it rolls off
        public bool reloadCalled;              // reloading, or about to from low ammo, so the whole squad holds together
        public int dangerState;
        public float nextDangerCheck;
        public float crossingUntil;            // mid-crossing
        public float crossWaitSince = -1f;

        public float wallSince = -1f;
        public float deadSince = -1;
        public BaitState baitOf;
        /// <summary>
        /// zones and visited are created with each agent and, being readonly, cannot be replaced;
        /// they are emptied or edited in place, and every Agent has its own.
        /// </summary>
        public readonly List<DangerZone> zones = new List<DangerZone>();
        /// <summary>
        /// visited maps a long key to a float; writing an existing key through the indexer replaces
        /// its value, while Add with a key already present throws.
        /// </summary>
        public readonly Dictionary<long, float> visited = new Dictionary<long, float>();
        public float rearUntil;
        public bool rearActive;
        public float blockedSince = -1;
        public bool cqbTight;
        public bool cqbClearSaid;
        public int cqbOpen;
        public int cqbSide;
        public int cqbPhase;
        public float cqbNext;
        public float cqbSenseAt;
        public float cqbWidth;
        public float cqbExitL, cqbExitR, cqbOpenDist;
        public float cqbUntil, cqbNextEntry, cqbWaitSince, cqbRearNext, cqbRearUntil, cqbPieNext;
        /// <summary>
        /// cqbEntryAt and cqbStackSince have their own negative starting values, while the other
        /// cqb times in the line above start at 0.
        /// </summary>
        public float cqbEntryAt = -99f;
        public float cqbStackSince = -1f;
        public Vector3 cqbDir;
        public Vector3 cqbExit;
        public Vector3 cqbGoal;
        public Vector3 cqbRearDir;
        public Agent cqbWaitFor;

        /// <summary>
        /// knownCorners is a second readonly DangerZone list kept apart from zones, so an entry in
        /// one is not in the other unless it is added to both.
        /// </summary>
        public readonly List<DangerZone> knownCorners = new List<DangerZone>();
        public float idlePrev = -1;
        public float lastEngaged = -1f;
        public float nfHp = 1f;
        public float nfHurtAt = -10;
        public float edgeStopAt = -10;
        public bool onPlat;
        public bool hasPerch;
        public bool perchSaid;
        public float platCheck;

        public float roofIdleSince = -1;
        public float roofWaitSince = -1;
        public float roofPeekSince = -1;
        public float hhSaw = -10;
        public float hhBlocked = -1;

        public float perchNext;
        public float perchRecheck;
        public Vector3 perchSpot;
        public SiegeState siege;
        public bool hasSiegeSpot;
        public Vector3 siegeSpot;
        public float siegeHp;
        public float siegeCd;
        public float siegeSearchAt;
        public bool hasRoam;
        public bool cornerSaid;
        public int cornerState;
        public Vector3 roamGoal, roamFollow, cornerPt, cornerWide, cornerFace;
        public float roamUntil, roamFollowAt, roamSense, cornerUntil, cornerHoldUntil;
        public float roamSeenAt = -10f;
        public Vector3 threatPos;
        public bool hasThreatPos;
        public bool boundRush;
        public float boundUntil;
        public int sqGroup;
        public float turnUntil;
        public float alarmAt = -10;
        public float alarmStart = -10;
        public float alarmLen = 1.2f;
        public float alHp = 1f;
        public float nextMedicCall;
        public string prevMode;
        public float lastShot;
        public float lastNotStare = -10;
        public float repoUntil;
        public Vector3 repoGoal;
        public float pushUntil;
        public float idleSee = -1;
        public float closeUntil;
        public bool mentorDone;
        public float mentor;
        public int stairDir;
        public float stairUntil;
        public float stairTop, stairRise;
        public float stairPush;
        public float stairCd;
        public bool stairFoot;
        public int usStage;
        public float usSince;
        public float usSteerUntil;
        public float usLiftUntil;
        public float usPullUntil;
        public Vector3 usPos;
        public Vector3 usDir;
        public Vector3 usGood;
        public Agent usHelper;
        public Agent usPull;
        public float bashNext;
        public bool burnOn;
        public float burnSince;
        public float burnNext;
        public bool fireChecked;
        public bool fireShooter;
        public bool fsHas;
        public bool fsArrived;
        public float fireRecheck;
        public float fsUntil;
        public float fsNextSearch;
        public float fsNextView;
        public float fsNextTarget;
        public float fsArrivedAt;
        public int fsBadViews;
        /// <summary>
        /// fsBad is a readonly list owned by this agent, and fsBadViews is a separate int, so that
        /// count and the list's Count can differ.
        /// </summary>
        public readonly List<Vector3> fsBad = new List<Vector3>();
        public Vector3 fsSpot;
        public Vector3 fsThreat;
        public int spPhase;
        public int spSteps;
        public float spUntil;
        public float spStepStart;
        public float spBaseY;
        public bool roofHigh;
        public bool roofKeep;
        public bool roofGo;
        public float roofCheck;
        public float roofPeekBan;
        public float roofLeanUntil;
        public float roofNext;
        public float roofGoUntil;
        public float wsUntil, wsSince, wsBan;
        public Vector3 wsWorld;
        public bool rangeBoosted;
        public bool alDown, alDead;
        public Vector3 alarmPos;
        public bool corpseNoted;
        public float tenseUntil;
        public float tenseLookAt;
        public float tenseLookUntil;
        public Vector3 tenseLook;
        public SearchGroup sg;
        public int sgSlot;
        public Vector3 npDest, detour, detourTarget;
        public float npSince = -1f, npBest;
        public float detourUntil;
        public int detourTries;
        public int detourSide;
        public float wbSince = -1f;
        public bool wbBlocked;
        public bool wbHasGoal;
        public float wbCheckAt;
        public float wbPathAt;
        public int wbIdx;
        public Vector3 wbGoal, wbFor;
        public float slSince = -1f;
        public int slSide;
        public float slUntil;
        public int silentVer = -1;
        public bool silent;
        public Weapon blastW;
        public bool blaster;
        public float chkNext;
        /// <summary>
        /// chkPos and chkAt are separate lists, so pairing a position with its time by index holds
        /// only while both are added to and removed from together.
        /// </summary>
        public readonly List<Vector3> chkPos = new List<Vector3>();
        public readonly List<float> chkAt = new List<float>();
        public readonly List<Vector3> wbRoute = new List<Vector3>();
        /// <summary>
        /// blkDone is a HashSet, so adding an int already present leaves a single entry and Add
        /// returns false.
        /// </summary>
        public readonly HashSet<int> blkDone = new HashSet<int>();
        public int roamContact;
        public int roamContactSaid;
        public Vector3 ctPos;
        public float ctAt = -999f, ctRelayAt, ctShoutAt = -999f;
        public int ctId, ctHops;
        public float carryUntil;
        public float carryPick;
        public int carryPose;
        public Holdable carryHold;
        public WeaponTouch carryTouch;
        public float winSince = -1f;
        public bool winHas;
        public bool winKneel;
        public float winNext;
        public float winCheck;
        public float winUntil;
        public Vector3 winSpot;
        public Vector3 roofSpot;
        public Vector3 roofLeanDir;

        /// <summary>
        /// None of the fields from here to the end has an initializer, so coverState, the wc times
        /// and peekSince all start at 0; peekSince is separate from peekWaitSince above, which
        /// starts at -1.
        /// </summary>
        public int coverState;
        public float wcNext;
        public float wcRecheck;
        public float wcSince;
        public float wcCooldown;
        public float peekSince;
    }
}
