/*
 * Declares the records the Brain works on: a per-unit Agent, a per-squad Squad summary, a
 * Sighting, and small nested Brain types for presets, shot arcs, delayed plan text and popups.
 * Only Agent has behaviour, the ClearOrders reset; everything else is public fields that other
 * code reads and writes directly. Agents refer to one another by reference through many fields, so
 * one unit's record can reach its target, rescuer, leader or overwatch partner. The steering and
 * speed fields that ClearOrders resets are the ones the movement hooks in Patches read each time
 * the game asks a unit for its direction or speed.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Unity.Entities;
using UnityEngine;
using Component = UnityEngine.Component;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// Nested inside Brain, so only Brain code can use it. It is a named preset with a hint
        /// text, and it keeps its key–value data in one flat string array rather than a dictionary.
        /// </summary>
        class Preset
        {
            public string name;    // название пресета
            public string hint;    // подсказка "что именно меняет"
            public string[] kv;    // пары ключ–значение
        }

        // Параметры траектории выстрела.
        struct Arc { public bool ok; public float g, v0, fc, clamp, pow; }

        // Запись плана действий: текст появится не раньше момента at (для синхронизации с выстрелом).
        struct Delayed { public Agent a; public string text; public float at; }

        // Активная выноска: привязана к цели, держится фиксированное время.
        struct Popup { public Agent agent; public string text; public float until; }
    }

    /// <summary>
    /// Mutable per-unit record made only of public fields. Because it is a class, every Agent-typed
    /// field here and in Squad or Sighting is a shared reference, so a write through any of them
    /// changes the same record.
    /// </summary>
    internal class Agent
    {
        public Unit unit;
        public UnitAPI api;
        /// <summary>
        /// The movement hooks read this handler's inRange flag and hand control back to the game
        /// while it is set, unless ignoreInRange is on. A null handler is tolerated there and
        /// counts as not in range.
        /// </summary>
        public DataHandler data;
        /// <summary>
        /// Entity is a value type and cannot be null, so hasEntity separately records whether this
        /// field holds a real entity.
        /// </summary>
        public Entity entity;
        public bool hasEntity;
        public int seen;

        public int team;
        public bool ranged;
        public bool enemyTargeting;
        public bool active;
        public bool isRider;

        public Vector3 pos;
        public Vector3 fwd;
        public float hp01;
        public float attackRange;
        public float prefRange;
        public float thickness;
        public float priority;
        public float cost;
        public int side;

        // Черты характера юнита.
        public float courage, loyalty, discipline, caution, smarts;

        // --- разведка окружения ---
        public Agent target;
        public int attackers;          // юнитов противника, у которых цель именно этот юнит
        public int rangedThreat;
        public Vector3 threatSum;      // сумма векторов на угрожающих своему телу врагов
        public bool meleeThreatClose;
        public int meleeAttackersClose;
        public Agent closestAttacker;
        public float closestAttackerDist;
        public Vector3 engageSum;      // сумма направлений на всех активных врагов вблизи
        public int engageCount;
        public int flankL, flankR;
        public Agent nearestEnemy;
        public float nearestEnemyDist;
        public int alliesNear;
        public Vector3 sep;

        // --- план ---
        public int uf;
        public int squad;
        /// <summary>
        /// Turns on blending toward steerDir in the direction hook. While it is false, that hook
        /// leaves the game's direction as it is, apart from the avoid push.
        /// </summary>
        public bool steer;
        /// <summary>
        /// When set, the direction and speed hooks keep overriding even while the game reports the
        /// unit in range. Otherwise being in range ends the override, although forceStop still
        /// zeroes the speed.
        /// </summary>
        public bool ignoreInRange;
        /// <summary>
        /// Blended with the game's own horizontal direction by steerWeight. It is used exactly as
        /// stored, not normalized, and only the sum is normalized. Example: with weight 0.25, game
        /// direction (1,0,0) and steerDir (0,0,1), the result is (0.75,0,0.25) before normalizing.
        /// </summary>
        public Vector3 steerDir;
        /// <summary>
        /// A weight of 0 keeps the game's direction. A weight of 0.999 or more replaces it outright
        /// with steerDir, as does a game direction shorter than 0.01. ClearOrders sets it back to
        /// 0.
        /// </summary>
        public float steerWeight;
        public float orderTime;
        public float nextRetarget;
        public Agent pickedTarget;

        public float noLos;            // секунд подряд нет прямого линейного огня по цели
        public float losUntil;
        public Vector3 losPoint;

        public bool hasCover;
        public Vector3 coverPoint;
        public float coverUntil;
        public float nextCoverSearch;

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

        public int flankPrefer;        // >0 обойти налево, <0 обойти направо
        public float flankPreferUntil;
        public Agent flankTarget;
        public int flankSide;   // от кого обходит: +1 слева, -1 справа, 0 не важно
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

        // --- состояние контроллера ---
        public bool hasNavDest;
        /// <summary>
        /// ClearOrders clears hasNavDest but leaves this point holding its old value.
        /// </summary>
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
        /// <summary>
        /// A push that the direction hook adds, scaled by 1.2, after the steered direction has been
        /// normalized. It applies only when its length exceeds 0.05 (squared 0.0025), the Avoid
        /// option is on, mode is not "dodge" and absSpeed is not exactly 0. ClearOrders does not
        /// reset it.
        /// </summary>
        public Vector3 avoid;

        public bool hasCoverSpot;
        public bool hasPeek;
        public bool lowWall;
        /// <summary>
        /// Makes the speed hook return 0. That check comes before the in-range test, so the unit is
        /// held still even while in range.
        /// </summary>
        public bool forceStop;
        /// <summary>
        /// Cleared by ClearOrders together with the steering and speed flags, so a fresh order
        /// starts with firing allowed.
        /// </summary>
        public bool holdFire;
        public bool leaning;
        public Vector3 coverSpot;
        public Vector3 peekSpot;
        public Vector3 peekSide;
        public Vector3 leanDir;
        public Rigidbody torsoRig;
        public Rigidbody headRig;
        public Rigidbody handRig;
        public Rigidbody leftHandRig;
        public bool crawling;
        public Vector3 crawlDir;
        public bool downed;        // лежит на земле — без боеспособности
        public bool downedOnce;    // сбивали хоть раз за бой
        public bool allowDeath;
        public bool dragging;      // сейчас тащат к укрытию
        public float downedAt;
        public float reviveProgress;
        public float dragSince;
        public float rescueCooldown;
        public float nextMoan;
        public float safeSince;    // сколько в относительной безопасности
        public Agent rescuer;      // кто тащит
        public Agent rescueTarget; // кого тащит
        public Agent dragBy;
        public Vector3 dragGoal;   // куда тащит перетаскивающий
        public Holdable origHoldable;
        public Holdable wantWeapon;
        public bool hasOrigWeapon;
        public bool origIsRanged;
        public float origAttack;
        public float origPref;
        public float nextWeaponSearch;
        public int origLayer;
        public float nextCoverReq;
        public float coverWaitUntil;
        public float overwatchUntil;
        public bool coverAcked;
        public Agent overwatchFor;
        public Agent overwatchThreat; // кого нашёл прикрывающий
        public Agent playerDrag;    // тащит игрок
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
        public Agent healAlly;
        public float healAllyUntil;
        public float nextAllyScan;

        // --- приказ игрока ---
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

        public float regroupUntil;     // срочный сбор остатка отряда
        public float nextRegroupEval;  // когда можно снова оценить «надо стянуться»

        public float counterUntil;
        public Agent counterTarget;

        public bool cocky;             // в этот отрезок боя самоуверен
        public float nextCockyRoll;

        public float edgeUntil;
        public float nextHighCheck;    // когда можно решиться идти искать высоту
        public float highUntil;
        public Vector3 edgeDir;
        public Vector3 highGoal;

        public bool evac;           // уходит с поля боя (сами решили или внешний приказ)
        public bool evacuated;      // уже покинул поле — обратного пути нет
        public float evacUntil;

        // --- подбор тяжёлого оружия / апгрейды ---
        public Holdable wantUpgrade;
        public float nextUpgradeCheck;
        public float upgradeUntil;

        public float kiteUntil;
        public float nextKite;
        public Vector3 kiteGoal;

        public bool rearSaid;

        public int posture;           // 0 стоя, 1 на коленке, 2 лёжа
        public int posAllow;
        public float postureSince;    // когда выбрали текущую позу
        public sbyte pronePref;
        public Weapon posAllowW;
        public int proneFails;        // сколько раз подряд лечь не сработало
        public int crouchFails;       // сколько раз подряд встать на колено не сработало
        public float postureBanUntil;
        public float lastSaw;         // последний раз, когда видел врага
        public int postureForce;
        public bool hasProneSpot;
        public bool proneLying;
        public Vector3 proneSpot;
        public float proneNext;
        public float proneRecheck;
        public float proneCycleUntil;
        public float proneBlind;
        public float proneCd;

        // --- засады и ложные цели ---
        public Agent ambushPartner;
        public Agent scoutFor;
        public Agent holdBy;
        public float holdOrderUntil;
        public float nextScoutReport;
        public bool hasScoutSpot;
        public Vector3 scoutSpot;

        // --- засада за углом ---
        public float cornerAmbushLen;
        public bool cornerPlan;
        public Vector3 cornerPlanSpot = new Vector3(9999, 0, 9999);
        public float cornerAmbushSince = -1f;

        public bool peeking;
        public bool peekLow;
        public int peekCount;
        public int peekLimit;
        public float peekWaitSince = -1f;
        public float peekWaitMax = 2f;
        public float crossWaitSince = -1f;

        public float burnUntil;
        public Vector3 burnSpot;

        public PatrolGroup patrol;

        public float suppression;
        public float suppressUntil;
        public float nextSuppress;
        public float exploitUntil;
        public float reloadUntil;
        public float nextPunish;
        public float punishUntil;
        public MoveTransform lastNearMiss;
        public bool wasOnCd;
        public bool reloadCalled;
        public int dangerState;
        public float nextDangerCheck;
        public float crossingUntil;

        public BaitState baitOf;
        public float rearUntil;
        public bool rearActive;

        // --- cqb ---
        public bool cqbTight;
        public bool cqbClearSaid;
        public int cqbOpen;
        public int cqbSide;
        public int cqbPhase;
        public float cqbNext;
        public float cqbSenseAt;
        public float cqbWidth;
        public float cqbExitL, cqbExitR;
        public float cqbOpenDist;
        public float cqbUntil;
        public float cqbNextEntry;
        public float cqbEntryAt = -99f;
        public float cqbWaitSince;
        public Agent cqbWaitFor;
        public Vector3 cqbDir;        // направление входа
        public Vector3 cqbExit;       // куда выходит
        public Vector3 cqbGoal;       // куда идти
        public float cqbStackSince = -1f;
        public float cqbRearNext;
        public float cqbRearUntil;
        public Vector3 cqbRearDir;
        public float cqbPieNext;

        public float deadSince = -1f;
        /// <summary>
        /// Created together with the record and readonly, so it is never null. ClearOrders leaves
        /// this list, ad, zones, visited and fsBad untouched, so they persist across orders.
        /// </summary>
        public readonly List<DangerZone> knownCorners = new List<DangerZone>();

        public float lastEngaged = -1f;  // когда в последний раз видел врага (или был рядом)
        public float idlePrev = -1f;
        public float nfHp = 1f;
        public float nfHurtAt = -10f;
        /// <summary>
        /// Each Agent gets its own instance when it is created. The readonly modifier stops the
        /// reference from being swapped, but its contents can still change.
        /// </summary>
        public readonly AdaptMemory ad = new AdaptMemory();
        public readonly List<DangerZone> zones = new List<DangerZone>();
        public readonly Dictionary<long, float> visited = new Dictionary<long, float>();

        public bool onPlat;
        public float platCheck;
        public bool hasPerch;
        public bool perchSaid;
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
        public Vector3 roamGoal;
        public Vector3 roamFollow;
        public Vector3 cornerPt;
        public Vector3 cornerWide;
        public Vector3 cornerFace;
        public int cornerState;
        public bool cornerSaid;
        public float roamUntil;
        public float roamFollowAt;
        public float roamSense;

        public float cornerUntil;
        public float cornerHoldUntil;

        public Vector3 threatPos;

        public bool hasThreatPos;
        public bool boundRush;
        public float boundUntil;

        public int sqGroup;
        public float turnUntil;
        public float nextMedicCall;

        public string prevMode;
        public float lastShot;
        public float lastNotStare;
        public float repoUntil;
        public float pushUntil;
        public float idleSee;
        public float closeUntil;
        public bool mentorDone;
        public float mentor;

        public int stairDir;
        public float stairUntil;
        public float stairTop;       // верхняя отметка лестницы
        public float stairRise;      // подъём за шаг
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
        public float fsNextSearch, fsNextView, fsNextTarget;
        public float fsArrivedAt;
        public Vector3 fsSpot, fsThreat;
        public int fsBadViews;     // сколько раз подряд смотрелся и оказался небезопасен
        public readonly List<Vector3> fsBad = new List<Vector3>(); // где уже смотрелся — не возвращаться

        public bool roofHigh;
        public bool roofKeep;
        public bool roofGo;
        public Vector3 roofSpot;
        public Vector3 roofLeanDir;
        public float roofCheck;
        public float roofPeekBan;
        public float roofLeanUntil;
        public float roofNext;
        public float roofGoUntil;
        public float roofIdleSince = -1f;
        public float roofWaitSince = -1f;
        public float roofPeekSince = -1f;

        public int spPhase;
        public int spSteps;
        public float spUntil;
        public float spStepStart;
        public float spBaseY;
        public Vector3 repoGoal;

        public int coverState;
        public float wcNext;
        public float wcRecheck;
        public float wcSince;
        public float wcCooldown;
        public float peekSince;

        /// <summary>
        /// The speed hook applies this multiplier only when absSpeed is negative and the game's
        /// speed is positive. Example: a speed of 4 with speedMul 0.5 becomes 2. The value 1 set by
        /// ClearOrders leaves the speed unchanged.
        /// </summary>
        public float speedMul = 1f;
        /// <summary>
        /// A value of 0 or more replaces the game's speed outright. The default -1 means speedMul
        /// applies instead. Exactly 0 also stops the direction hook from adding the avoid push.
        /// </summary>
        public float absSpeed = -1f;
        /// <summary>
        /// The direction hook compares this as text, and "dodge" turns avoidance off. An empty
        /// string is the reset state written by ClearOrders and the initial value.
        /// </summary>
        public string mode = "";
        public string lastMode = "";
        public float badPoseSince = -1f;
        public float wallSince = -1f;
        public float blockedSince = -1f;
        public float badShotSince = -1f;

        /// <summary>
        /// Returns every field the movement hooks read to a neutral value: no steering, no forced
        /// stop, no in-range override, speedMul 1 with absSpeed -1 so speed passes through, an
        /// empty mode and no posture force. It also drops the flank target and flank side. Targets,
        /// cover, rescue state, timers and collections are left as they are, so callers must reset
        /// those separately.
        /// </summary>
        public void ClearOrders()
        {
            hasNavDest = false;
            forceStop = false;
            holdFire = false;
            leaning = false;
            steer = false;
            ignoreInRange = false;
            steerWeight = 0f;
            speedMul = 1f;
            absSpeed = -1f;
            mode = "";
            postureForce = 0;
            flankTarget = null;
            flankSide = 0;
        }
    }

    /// <summary>
    /// Per-squad summary with only public fields and no logic. leader and closestMember are shared
    /// references to Agent records, not copies.
    /// </summary>
    internal class Squad
    {
        public int team;
        public int count;
        public int melee;
        public int ranged;
        public int rangedThreat;
        public Vector3 center;
        public Vector3 meleeCenter;
        public Vector3 front;
        public float nearestEnemyDist;
        public Agent closestMember;
        public Agent leader;
        public bool advancing;
    }

    /// <summary>
    /// A record of a position and look direction with the agent that reported them, plus a separate
    /// heard position. Both timestamps start at -999 rather than 0, so an unset record holds a time
    /// far below zero.
    /// </summary>
    internal class Sighting
    {
        public float at = -999f;
        public Vector3 pos;
        public Vector3 look;
        public Agent by;
        public float heardAt = -999f;
        public Vector3 heardPos;
    }
}
