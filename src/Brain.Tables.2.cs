/*
 * Fills the static tables of Brain once, inside its static constructor. The tables are Russian
 * voice-line pools grouped by situation, two- and three-line dialogue tables, numeric offset and
 * angle sequences, Russian titles, labels and hints for the settings menu keyed by "section/Name",
 * an ordered quick-settings key list, presets, and reflection handles onto non-public fields of
 * game types. Nothing here picks a line, reads a setting or touches a field. It only builds the
 * data. Every field is static, so all Brain components share one copy of each table and each
 * scratch collection. Statement order matters where a later table stores references to arrays
 * assigned above it.
 */
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS.AI;
using UnityEngine;
namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        /// <summary>
        /// The runtime runs this once, before the first access to any static member of Brain or the
        /// first Brain instance, so every table is ready before other Brain code can read it. If
        /// any statement here throws, for example through a repeated key in one of the dictionary
        /// initializers, type initialization fails and every later use of Brain raises
        /// TypeInitializationException. Each added entry must therefore keep its dictionary keys
        /// unique.
        /// </summary>
        static Brain()
        {
            // Four lines reacting to enemies who keep shooting from range: get low and move from
            // cover to cover. This is the first of four adaptation pools (fire, blast, charge,
            // flank). They match the four enemy habits named in the 6_Tactics/Adaptation option
            // text in s_optRu: ranged fire, explosions, rushes on shooters and attacks from the
            // rear.
            s_adFire = new string[]{"Они всё время лупят издалека! Пригибаемся, ложимся и перебежками!", "Стрелки у них злые. Голову ниже, от укрытия к укрытию!", "Понял их: расстреливают издалека. Не стоим столбом!", "Хватит ловить стрелы грудью - ниже, ниже!"};
            // Four lines about enemy explosives telling the squad to spread out and not bunch up.
            // Like the other adaptation pools it has exactly four entries, so any index into it
            // must lie in 0..3.
            s_adBlast = new string[]{"У них взрывчатка! Не кучкуемся, рассредоточиться!", "Опять бахнуло! Разойдись, не стоим толпой!", "Держим дистанцию друг от друга - они бьют по толпе!", "Одна бомба - и полвзвода нет. Шире, шире!"};
            // Four lines about enemy infantry running at friendly shooters, telling them to step
            // back and fire. The same counter is voiced by the individual shooter lines in s_kite
            // below.
            s_adCharge = new string[]{"Они всё время бегут на наших стрелков! Стрелки - отходим и стреляем!", "Их пехота лезет на лучников. Стрелкам - держать дистанцию!", "Не подпускать их вплотную! Шаг назад - выстрел!", "Стрелки, не ждите их - пятимся и бьём!"};
            // Four lines about enemies who keep coming from behind, asking for a couple of men to
            // watch the rear. The lines a fighter says while doing that are in s_rearGuard.
            s_adFlank = new string[]{"Они всё время заходят с тыла! Пара человек - прикрыть спину!", "Нас опять обходят! Выставить заслон сзади!", "Хватит получать в спину - кто-нибудь смотрите назад!", "Тыл! Они любят тыл! Держим тыл!"};
            // Six short acknowledgements. Unlike the four adaptation pools above they name no
            // threat, so any of them reads as a reply to any adaptation call. Six replies against
            // four calls means the two cannot be indexed in lockstep.
            s_adAck = new string[]{"Понял!", "Есть!", "Принято, учтём.", "Так и сделаем!", "Учёл, командир!", "Давно пора."};
            // Four lines for backing away while shooting. They carry out the counter voiced in
            // s_adCharge.
            s_kite = new string[]{"Назад, назад!", "Не подпущу!", "Отхожу и стреляю!", "Шаг назад - выстрел!"};
            // Four lines for the fighter who turns to watch the rear. They answer the request in
            // s_adFlank.
            s_rearGuard = new string[]{"Смотрю назад.", "Тыл мой.", "Прикрываю спину.", "Сзади никто не пройдёт."};
            // Five lines for striking with a weapon butt or fists. This matches the
            // 11_Weapons/ReloadBash option text: a reloading shooter hits a nearby enemy instead
            // of standing still.
            s_bash = new string[]{"Получай прикладом!", "На, держи!", "Отвали!", "Раз - и в челюсть!", "Не подходи!"};
            // Eight lines about moving in short dashes, the theme of the 8_Movement/ShortRushes
            // option. This is one of the larger movement pools, so repeats come less often than in
            // the four-line pools.
            s_bound = new string[]{"Перебежками!", "Короткими, пошли!", "Не стоять на месте!", "Рывок!", "Двигаемся рывками!", "Пригнись и вперёд!", "Бегом-бегом, не тормози!", "По одному не высовываться!"};
            // Harmony's AccessTools.Field looks up a field named m_raycastMask on UnitAPI whatever
            // its access level and returns its FieldInfo. If no field of that exact name exists it
            // returns null, so code reading through this handle has to cope with null.
            s_maskField = AccessTools.Field(typeof(UnitAPI), "m_raycastMask");
            // Eight lines spoken while running to a downed partner. Together with s_buddyDrag,
            // s_buddyRevived and s_buddyThanks they read as one rescue sequence: run to, drag, get
            // up, thank. That sequence matches the 10_Wounded/BuddyAid option text.
            s_buddyGo = new string[]{"Держись, напарник, я иду!", "Не вздумай умирать, я рядом!", "Брат, иду к тебе!", "Своего не брошу!", "Лежи, я сейчас!", "Держись! Мы же тройка!", "Я тебя вытащу, слышишь?!", "Иду, иду! Не шевелись!"};
            // Six lines the rescuing partner says while dragging the wounded one and asking for
            // cover. This is the second step of the buddy sequence.
            s_buddyDrag = new string[]{"Тащу напарника! Прикройте!", "Держись за меня, вытаскиваю!", "Своих не бросаем! Тяну!", "Тяжёлый ты, брат... Но вытащу!", "Прикройте, тащу своего!", "Терпи, сейчас будем в укрытии!"};
            // Six lines the rescuer says to the partner who has just been put back on his feet.
            s_buddyRevived = new string[]{"Вставай, напарник, нас ждут!", "Живой! Пошли дальше.", "Ну вот, как новенький.", "Не пугай меня так больше.", "Держи строй, брат.", "Подлатал. Теперь не подставляйся."};
            // Six lines of thanks spoken by the revived partner. They close the buddy sequence and
            // are addressed back to the rescuer.
            s_buddyThanks = new string[]{"Спасибо, брат. Я твой должник.", "Знал, что не бросишь.", "Ты лучший напарник.", "Я уж думал - всё...", "С меня причитается.", "Тройка своих не бросает!"};
            // Starts empty, and nothing in this constructor adds to it. A lookup made before other
            // code fills it finds no key: TryGetValue returns false and the indexer throws
            // KeyNotFoundException.
            s_cineKind = new Dictionary<string, string>();
            // Six pain cries. This array must be assigned before s_cineMap is built below, because
            // that dictionary stores whatever reference the field holds at that moment. Six map
            // keys (SayPain, SayPainArm, SayPainLeg, SayHeadHit, SayGut, SayChoke) all point to
            // this one array.
            s_cineHurt = new string[]{"Ай!", "Зацепило!", "Ранен!", "Больно, чёрт!", "Попали в меня!", "А-а, зараза!"};
            // Three lines for being down and unable to stand. Only the SayDowned key in s_cineMap
            // leads here.
            s_cineDowned = new string[]{"Не могу встать...", "Я лежу! Помогите!", "Ноги не держат..."};
            // Four lines for a comrade falling. Both SayManDown and SayManDownNear map here, so
            // near and far cases share wording.
            s_cineManDown = new string[]{"Наш упал!", "Минус один у нас!", "Потеряли бойца!", "Его убили!"};
            // Four lines for a confirmed kill, reached through SayKill and SayFinish.
            s_cineKill = new string[]{"Готов!", "Один есть!", "Минус один у них!", "Лежит!"};
            // Three first-contact lines, reached only through SayContact.
            s_cineContact = new string[]{"Контакт!", "Вижу врага!", "Враг впереди!"};
            // Four forward calls shared by five keys: SayCharge, SayAdvance, SayPush, SayLead and
            // SayRally. Any of them yields one of these lines.
            s_cineGo = new string[]{"Вперёд!", "За мной!", "Давим их!", "Пошли, пошли!"};
            // Four pull-back calls shared by SayFallBack, SayRetreat, SayRegroup, SayScatter and
            // SayFormUp.
            s_cineBack = new string[]{"Отходим!", "Назад!", "Перегруппировка!", "Собираемся!"};
            // Four take-cover calls shared by SayTakeCover, SayToCover, SayGetDown, SayDuck and
            // SayUnderFire.
            s_cineCover = new string[]{"В укрытие!", "Ложись!", "По нам стреляют!", "Пригнись!"};
            // Three calls for help, reached through SayHelp and SayMedicGo.
            s_cineHelp = new string[]{"Помогите!", "Медика сюда!", "Нужна помощь!"};
            // Three thank-you lines, reached through SayThanks and SayPatched.
            s_cineThanks = new string[]{"Спасибо!", "Выручил.", "С меня должок."};
            // Three victory lines, reached through SayVictory and SayCheer.
            s_cineWin = new string[]{"Победа!", "Мы сделали это!", "Всё, они кончились!"};
            // Three panic lines, reached through SayPanic and SayCower.
            s_cinePanic = new string[]{"Не хочу умирать!", "Мама...", "Я не могу, не могу!"};
            // Three burning cries, reached through SayBurning and SayBurnScream.
            s_cineBurn = new string[]{"Горю!", "Потушите меня!", "Жжёт!"};
            // Only two falling cries, the smallest of the cinematic pools. Valid indices are 0 and
            // 1. It is reached through SayFalling.
            s_cineFall = new string[]{"А-а-а!", "Падаю!"};
            // Three fire orders, reached through SayFire and SayArtyFire.
            s_cineFire = new string[]{"Огонь!", "Стреляй!", "Бей по ним!"};
            // Three hold-position lines, reached through SayHold and SayWait.
            s_cineHold = new string[]{"Стоим!", "Держим позицию!", "Ждём!"};
            // Three flanking calls shared by five keys: SayFlankL, SayFlankR, SayGoLeft,
            // SayGoRight and SayGoWide. Left and right cases get the same wording.
            s_cineFlank = new string[]{"Обходим!", "Заходи сбоку!", "Давай в обход!"};
            // Three revenge lines, reached through SayAvenge and SayRage.
            s_cineAvenge = new string[]{"Это тебе за него!", "Отомщу!", "За нашего!"};
            // Three grief lines, reached through SayGrief, SayComfort and SayComfortFar.
            // Comforting and grieving share this pool.
            s_cineGrief = new string[]{"Нет... только не он...", "Держись, брат...", "Как же так..."};
            // Maps 52 callout keys to the 19 cinematic pools above, with many keys sharing one
            // array. The option texts for 5_Comms/BlockCinematicOverhaulCallouts and
            // ReplaceCinematicOverhaulCallouts describe muting another mod's callouts and saying
            // one of ours on the same topic, and these key-to-pool pairs encode that topic match.
            // Lookups use the default ordinal, case-sensitive string comparer. Because values are
            // shared references, editing an element of s_cineHurt changes the line for all six
            // pain keys. Example: "SayRetreat" gives s_cineBack and then one of four lines such as
            // "Отходим!".
            s_cineMap = new Dictionary<string, string[]>
            {
                {
                    "SayPain",
                    s_cineHurt
                },
                {
                    "SayPainArm",
                    s_cineHurt
                },
                {
                    "SayPainLeg",
                    s_cineHurt
                },
                {
                    "SayHeadHit",
                    s_cineHurt
                },
                {
                    "SayGut",
                    s_cineHurt
                },
                {
                    "SayChoke",
                    s_cineHurt
                },
                {
                    "SayDowned",
                    s_cineDowned
                },
                {
                    "SayManDown",
                    s_cineManDown
                },
                {
                    "SayManDownNear",
                    s_cineManDown
                },
                {
                    "SayKill",
                    s_cineKill
                },
                {
                    "SayFinish",
                    s_cineKill
                },
                {
                    "SayContact",
                    s_cineContact
                },
                {
                    "SayCharge",
                    s_cineGo
                },
                {
                    "SayAdvance",
                    s_cineGo
                },
                {
                    "SayPush",
                    s_cineGo
                },
                {
                    "SayLead",
                    s_cineGo
                },
                {
                    "SayRally",
                    s_cineGo
                },
                {
                    "SayFallBack",
                    s_cineBack
                },
                {
                    "SayRetreat",
                    s_cineBack
                },
                {
                    "SayRegroup",
                    s_cineBack
                },
                {
                    "SayScatter",
                    s_cineBack
                },
                {
                    "SayFormUp",
                    s_cineBack
                },
                {
                    "SayTakeCover",
                    s_cineCover
                },
                {
                    "SayToCover",
                    s_cineCover
                },
                {
                    "SayGetDown",
                    s_cineCover
                },
                {
                    "SayDuck",
                    s_cineCover
                },
                {
                    "SayUnderFire",
                    s_cineCover
                },
                {
                    "SayHelp",
                    s_cineHelp
                },
                {
                    "SayMedicGo",
                    s_cineHelp
                },
                {
                    "SayThanks",
                    s_cineThanks
                },
                {
                    "SayPatched",
                    s_cineThanks
                },
                {
                    "SayVictory",
                    s_cineWin
                },
                {
                    "SayCheer",
                    s_cineWin
                },
                {
                    "SayPanic",
                    s_cinePanic
                },
                {
                    "SayCower",
                    s_cinePanic
                },
                {
                    "SayBurning",
                    s_cineBurn
                },
                {
                    "SayBurnScream",
                    s_cineBurn
                },
                {
                    "SayFalling",
                    s_cineFall
                },
                {
                    "SayFire",
                    s_cineFire
                },
                {
                    "SayArtyFire",
                    s_cineFire
                },
                {
                    "SayHold",
                    s_cineHold
                },
                {
                    "SayWait",
                    s_cineHold
                },
                {
                    "SayFlankL",
                    s_cineFlank
                },
                {
                    "SayFlankR",
                    s_cineFlank
                },
                {
                    "SayGoLeft",
                    s_cineFlank
                },
                {
                    "SayGoRight",
                    s_cineFlank
                },
                {
                    "SayGoWide",
                    s_cineFlank
                },
                {
                    "SayAvenge",
                    s_cineAvenge
                },
                {
                    "SayRage",
                    s_cineAvenge
                },
                {
                    "SayGrief",
                    s_cineGrief
                },
                {
                    "SayComfort",
                    s_cineGrief
                },
                {
                    "SayComfortFar",
                    s_cineGrief
                }
            };
            // Three values rising by 0.7, from 1.3 to 2.7. Unlike s_rings, s_siegeRings and
            // s_proneRings it has no leading 0, so no entry means no offset.
            s_scoutRings = new float[]{1.3f, 2f, 2.7f};
            // Four lines asking a comrade to hold a neighbouring corner as a second ambush. The
            // replies are in s_ackHold, which also has four entries.
            s_askHold = new string[]{"Держи свой угол, тоже засада!", "Засядь рядом, ждём вместе!", "Ты тоже держи угол - вдвоём встретим!", "Займи соседний угол и замри!"};
            // Ten lines asking a comrade to act as spotter: watch and report quietly. The replies
            // are in s_ackScout, which has nine entries, so the two pools cannot share one index.
            s_askScout = new string[]{"Ты на разведку - смотри и докладывай!", "Глянь, что там, и рассказывай!", "Будь моими глазами!", "Найди, откуда видно, и говори мне, что видишь!", "Сядь рядом и смотри. Шёпотом докладывай.", "Ты наблюдаешь, я стреляю. Договорились?", "Глаза у тебя острые - работай.", "Пригнись рядом и смотри в оба!", "Будешь корректировщиком. Говори, где они.", "Я держу угол, ты держишь обзор."};
            // Four replies accepting the corner-holding request from s_askHold.
            s_ackHold = new string[]{"Держу!", "Понял, засада.", "Замер. Жду.", "Есть держать угол!"};
            // Nine replies accepting the spotter role from s_askScout.
            s_ackScout = new string[]{"Понял, смотрю!", "Буду глазами!", "Иду на наблюдение!", "Есть, докладываю, что вижу!", "Смотрю в оба.", "Глаза на месте, уши тоже.", "Есть. Буду шептать.", "Наблюдаю. Ни звука.", "Принял, я твой бинокль."};
            // Sixteen "nothing seen yet" reports from a spotter, the largest of the scout pools. A
            // quiet wait therefore repeats lines less often than the four- to six-line pools do.
            s_scoutClear = new string[]{"Чисто пока.", "Никого не вижу.", "Тишина. Держи угол.", "Пусто. Ждём.", "Ничего не движется.", "Ни души.", "Только ветер.", "Пока никого. Не расслабляйся.", "Чисто. Но мне это не нравится.", "Никто не высовывается.", "Тихо, как в библиотеке.", "Вижу камни, траву... и всё.", "Ждём. Они где-то рядом.", "Ничего. Может, обходят?", "Пусто. Слышал что-то, но не вижу.", "Спокойно пока. Держим."};
            // Ten replies the corner holder gives back to a spotter's report, mostly short "got
            // it, holding" lines.
            s_scoutAck = new string[]{"Понял.", "Принял.", "Жду.", "Хорошо, держу.", "Тихо, не спугни.", "Вижу угол, жду.", "Говори, если что.", "Ага.", "Держу прицел.", "Пусть идут."};
            // Single-enemy report templates. Each has {0} for a direction phrase and {1} placed
            // before the word for metres, with no {2}. A string.Format call must pass at least two
            // arguments or it throws FormatException. Example: Format of entry 1, "Один, {0}.
            // Метров {1}.", with ("слева", 15) gives "Один, слева. Метров 15.".
            s_scoutSpot1 = new string[]{"Вижу одного, {0}, метров {1}.", "Один, {0}. Метров {1}.", "Есть один! {0}, около {1} метров.", "Вон он, {0}. Метров {1} до него.", "Движение {0}! Один, метров {1}.", "Одиночка {0}, метров {1}."};
            // Group report templates. Here {2} is the enemy count, {0} the direction and {1} the
            // metres, so three arguments are needed in that order. Example: entry 1, "Их {2}! {0},
            // метров {1}.", with ("справа", 20, 3) gives "Их 3! справа, метров 20.".
            s_scoutSpotN = new string[]{"Вижу их - {2}, {0}, метров {1}.", "Их {2}! {0}, метров {1}.", "Группа - {2} штук, {0}, около {1} метров.", "Целая компания: {2}, {0}, метров {1}.", "Внимание, их {2}, {0}, метров {1}.", "Насчитал {2}, {0}. Дистанция метров {1}."};
            // Every entry starts with a space, so it can be appended straight after a spot
            // sentence that ends in a period. Example: "Один, слева. Метров 15." followed by "
            // Идут к тебе!". These lines say the enemies are all coming toward the listener.
            s_scoutAllComing = new string[]{" Идут к тебе!", " Прямо на тебя идут!", " Готовься, они сюда!", " Идут в твою сторону!", " Сейчас выйдут на тебя!"};
            // Three suffixes with the same leading space, saying that only part of the group is
            // coming this way.
            s_scoutSomeComing = new string[]{" Часть идёт к тебе!", " Кто-то идёт сюда.", " Один-двое двинулись к нам."};
            // Five suffixes with a leading space, saying the enemies are standing still or have
            // not noticed anyone.
            s_scoutStill = new string[]{" Пока стоят.", " Не двигаются.", " Стоят, осматриваются.", " Нас не видят.", " Пока не идут."};
            // Four suffixes with a leading space and no placeholder, for the case of exactly one
            // armed shooter.
            s_scoutOneGun = new string[]{" Один со стволом.", " Есть стрелок.", " У одного дальнобой.", " Осторожно, один стреляет."};
            // Suffixes with a leading space and {0} for the number of shooters. Example: Format("
            // {0} со стволами.", 2) gives " 2 со стволами.". Keeping s_scoutOneGun separate lets a
            // count of one avoid the numbered wording.
            s_scoutGuns = new string[]{" Стрелков - {0}.", " {0} со стволами.", " Из них стрелков {0}."};
            // Four lines said when the awaited enemy finally steps out in front of a held corner.
            s_ambushSprung = new string[]{"Вот ты где!", "Дождался!", "Вышел - получай!", "Я же говорил - сам придёт!"};
            // Eight values: 0, then steps of 1.5 up to 6, then steps of 2 up to 12. The leading 0
            // means the unshifted point comes first when the array is walked in order.
            s_rings = new float[]{0f, 1.5f, 3f, 4.5f, 6f, 8f, 10f, 12f};
            // Seven taunts for appearing from a side the enemy is not watching. This is the theme
            // of the 9_Cover/UnexpectedAngles option.
            s_offAngle = new string[]{"Не ждал меня отсюда?", "Сюрприз из-за угла!", "Ку-ку!", "С другой стороны, дружок!", "А я тут!", "Отвернулся? Зря.", "Пока смотришь туда - я здесь."};
            // Five lines for a shooter who cannot see the enemy and decides to wait at a corner
            // instead. The 9_Cover/CornerAmbushChance option text describes this choice.
            s_cornerAmbush = new string[]{"Не вижу его. Засяду тут.", "Пусть сам выйдет - я жду.", "Держу угол.", "Где он? Ладно, подожду у поворота.", "Кто выйдет из-за угла - получит."};
            // Five lines telling a comrade that the enemy has turned away and it is time to act.
            s_turnedAway = new string[]{"Отвернулся - давай!", "Он смотрит не туда, бей!", "Сейчас! Он к тебе спиной!", "Чисто, он отвлёкся!", "Вижу его, отвернулся - работай!"};
            // Six lines for leaving a spot that has been noticed and moving to another angle.
            // UnexpectedAngles also mentions changing the angle after a couple of shots.
            s_changeAngle = new string[]{"Меняю угол!", "Засекли - перехожу!", "Здесь меня уже ждут. Ухожу на другой угол.", "Новая точка!", "Не стой на одном месте - переползаю!", "Сменю позицию, пусть гадают."};
            // Seven lines for leaning out and firing from behind a corner. The count happens to
            // equal that of s_peekOffs below.
            s_peek = new string[]{"Выглядываю!", "Работаю!", "Огонь из-за угла!", "Высовываюсь, прикройте!", "Вижу! Стреляю!", "Из-за угла получай!", "Щас я его достану!"};
            // Seven rising values from 0.45 to 2.2. The gaps widen from 0.25 at first to 0.4 at
            // the end.
            s_peekOffs = new float[]{0.45f, 0.7f, 0.95f, 1.2f, 1.5f, 1.8f, 2.2f};
            // Nine mode names held in a HashSet with the default ordinal, case-sensitive comparer,
            // so "To-Cover" would not match. Five of them (to-cover, check-corner, seek-angle,
            // fall-back, regroup) are also keys of s_intent. reposition, get-weapon, to-wounded
            // and flank are not, so an s_intent lookup for those finds nothing.
            s_moveModes = new HashSet<string>{"to-cover", "reposition", "get-weapon", "to-wounded", "fall-back", "seek-angle", "regroup", "check-corner", "flank"};
            // First step of a cover-me exchange: four lines asking others to cover a dash. The
            // replies are s_coverYes, s_coverNone when nobody answers, and s_coverDone on arrival.
            s_coverMe = new string[]{"Прикройте, перебегаю!", "Прикрой! Двигаюсь!", "Прикройте меня!", "Перебегаю, прикрой!"};
            // Four replies agreeing to cover the runner who spoke a line from s_coverMe.
            s_coverYes = new string[]{"Прикрываю, пошёл!", "Работаю, иди!", "Держу его, беги!", "Прикрою, давай!"};
            // Only two lines, for a runner who got no cover reply and goes anyway. Valid indices
            // are 0 and 1.
            s_coverNone = new string[]{"Никто? Ладно, иду так!", "Эх, иду без прикрытия!"};
            // Three arrival lines that close the cover-me exchange.
            s_coverDone = new string[]{"На месте!", "Добежал!", "Я на позиции!"};
            // Three values rising in equal steps of 1.5, from 1.5 to 4.5, with no zero entry.
            s_cqbAhead = new float[]{1.5f, 3f, 4.5f};
            // Five lines for stopping at a passage entrance to wait for a partner, as the
            // 14_CQB/Stack option text describes.
            s_cqbStack = new string[]{"Стек у входа! Ждём.", "Встаём у прохода, подтягивайтесь!", "Не лезем по одному - собираемся!", "Жду напарника у входа.", "Стоп у прохода. Вместе заходим."};
            // Five lines for going through the entrance together once the stack is formed.
            s_cqbGo = new string[]{"Пошли!", "Захожу!", "Вхожу!", "На три... пошли!", "Работаем!"};
            // Three lines for taking the left corner after entry. The right-hand pool s_cqbRight
            // also has three, so a cross-over pair gets matching choice.
            s_cqbLeft = new string[]{"Беру левый угол!", "Левый мой!", "Ухожу влево!"};
            // Three lines for taking the right corner. These mirror s_cqbLeft for the crisscross
            // entry described in the 14_CQB/Entry option text.
            s_cqbRight = new string[]{"Беру правый угол!", "Правый мой!", "Ухожу вправо!"};
            // Four "sector clear" lines. The Entry option text says fighters call clear or contact
            // after holding their sector.
            s_cqbClear = new string[]{"Чисто!", "Мой сектор чист!", "Угол чист!", "Пусто!"};
            // Three contact lines for the entry case, the alternative to s_cqbClear.
            s_cqbContact = new string[]{"Контакт!", "Вижу его!", "Тут они!"};
            // Three lines for edging slowly around a side turn along the far wall, as the
            // 14_CQB/SliceThePie option text describes.
            s_cqbPie = new string[]{"Режу угол, медленно.", "Угол - не спешим.", "Прижимаюсь к стене, смотрю за угол."};
            // Three lines for a melee fighter waiting behind a comrade who is already fighting in
            // a tight spot. The 14_CQB/NoCrowding option text describes this.
            s_cqbWait = new string[]{"Тесно! Жду за тобой.", "Я за спиной - если что, сменю!", "Двоим тут не развернуться, жду."};
            // Three lines for stepping in to replace the comrade who was fighting in front.
            s_cqbSwap = new string[]{"Сменяю!", "Я вместо него!", "Держись, я тут!"};
            // Three lines for the last man reporting the rear clear, as in the 14_CQB/RearCheck
            // option text.
            s_cqbRearClear = new string[]{"Тыл чист!", "Сзади никого.", "Прикрываю тыл - пусто."};
            // Three lines for the last man reporting contact behind. This is the alternative to
            // s_cqbRearClear.
            s_cqbRearContact = new string[]{"Сзади! Контакт с тыла!", "Нам в спину идут!", "Тыл! Они сзади!"};
            // Five cries for catching fire. Together with s_burning, s_burnOut and s_burnSeen they
            // follow the 16_Fire/BurnTalk option text: the burning fighter shouts, comrades react,
            // and he speaks again when the fire goes out.
            s_burnStart = new string[]{"Я горю!", "А-а-а, огонь!", "Горю! Потушите!", "Жжёт, жжёт!", "Огонь на мне!"};
            // Four lines for while the fighter keeps burning.
            s_burning = new string[]{"Сбейте пламя!", "Горячо, горячо!", "Да потушите же!", "Жарко-о!"};
            // Four lines for when the fire has gone out.
            s_burnOut = new string[]{"Фух, потух.", "Погас... кажется.", "Чуть не зажарился.", "Всё, не горю."};
            // Four lines comrades say on seeing a burning ally, one of them warning others not to
            // come close.
            s_burnSeen = new string[]{"Он горит!", "Наш горит!", "Держись, сейчас потухнет!", "Горит! Не подходите к нему!"};
            // One empty list of UnitEffectBase created here and shared by every Brain component,
            // since the field is static. Its contents persist between uses unless code clears it.
            s_fx = new List<UnitEffectBase>();
            // Type.GetField with Instance | NonPublic finds only a non-public instance field named
            // currentTime. A public field of that name would not match, and private fields
            // declared on a base class are not returned this way. When no match exists the result
            // is null.
            s_dotTime = typeof(DamageOverTimeEffect).GetField("currentTime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Same lookup for the non-public instance field effectDone on DamageOverTimeEffect. It
            // returns null on no match, so this handle and s_dotTime can be null independently of
            // each other.
            s_dotDone = typeof(DamageOverTimeEffect).GetField("effectDone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Starts empty, with int keys and bool values. Nothing here adds entries, so the
            // indexer throws KeyNotFoundException on any key until other code stores one.
            s_fireFx = new Dictionary<int, bool>();
            // One shared, initially empty list of ParticleSystem. Like the other static lists, all
            // Brain components see the same instance.
            s_ps = new List<ParticleSystem>();
            // One shared, initially empty list of Light.
            s_lights = new List<Light>();
            // Three lines for a fire-weapon shooter taking a high spot and waiting for enemies to
            // gather. This matches the 16_Fire/FireShooterPerch option text.
            s_firePerch = new string[]{"Займу высоту. Отсюда всё видно.", "Хорошее место. Жду, пока соберутся.", "Сяду повыше, подожгу их кучу."};
            // Three lines for leaving a spot with a poor view. The FireShooterPerch text says
            // shooters move off such spots.
            s_fireBadView = new string[]{"Отсюда ничего не видно. Ухожу.", "Плохое место, ищу другое.", "Не тот обзор. Меняю позицию."};
            // Three lines for firing at a cluster. This matches the 16_Fire/CrowdsOnly option
            // text, which says fire shooters prefer crowds.
            s_fireCrowd = new string[]{"Их там куча - поджигаю!", "Гори, толпа!", "Огонь по скоплению!"};
            // Stores whatever MakeViewDirs returns. It is called once, here, so every Brain shares
            // that one result.
            s_viewDirs = MakeViewDirs();
            // Seven values: 0, then ±35, ±70 and ±110, with the positive value of each pair first.
            // Walking the array in order tries the unrotated case, then alternates sides with
            // growing magnitude.
            s_slideAngles = new float[]{0f, 35f, -35f, 70f, -70f, 110f, -110f};
            // Four values, 0, 2, 4 and 6.5. The leading 0 puts the origin first, and the last gap
            // is 2.5 rather than 2.
            s_perchRings = new float[]{0f, 2f, 4f, 6.5f};
            // Three values that are multiples of 0.9 (0.9, 1.8, 2.7), with no zero entry.
            s_edgeProbe = new float[]{0.9f, 1.8f, 2.7f};
            // Six calls not to crowd on a high place, to spread to separate points and to move
            // away from the edge toward the wall. This matches the 8_Movement/HighPositions option
            // text.
            s_perchCall = new string[]{"Не толпимся наверху - по точкам!", "Рассредоточиться!", "Не стоим кучей - разошлись!", "От края подальше, к стене!", "Каждый на свою позицию!", "Одна граната - и всех нас сразу. Разойдись!"};
            // Five replies confirming that a separate point on the high place has been taken.
            s_perchAck = new string[]{"Занял позицию.", "На месте.", "Я у стены.", "Тут удобно.", "Точку держу."};
            // Three orders launching the noisy decoy group. The 6_Tactics/MultiDirectionAttack
            // option text names a decoy squad plus a flank strike.
            s_feintGo = new string[]{"Отвлекаем! За мной, шумим!", "Мы - приманка! Пошли!", "Отвлекающий - вперёд!"};
            // Four taunts the decoy group shouts to draw attention.
            s_feintTaunt = new string[]{"Эй! Сюда, уроды!", "А ну иди сюда!", "Мы здесь! Сюда смотри!", "Ха! Догони!"};
            // Three quiet orders for the strike group to go round. This is the flank half of the
            // multi-direction attack.
            s_strikeGo = new string[]{"Ударная - за мной, тихо!", "Обходим. Не шуметь!", "В обход, быстро!"};
            // Three lines for the strike group waiting in position for the signal.
            s_strikeWait = new string[]{"На позиции. Ждём сигнала.", "Ждём... Пусть отвернутся.", "Готовы к удару."};
            // Three lines for the strike group hitting the flank.
            s_strikeHit = new string[]{"Удар с фланга! Вперёд!", "Бей в бок! Пошли!", "Сейчас! Навались с фланга!"};
            // Three orders for a pincer: both wings go round and the centre holds.
            s_pincerOrder = new string[]{"Клещи! Оба крыла - в обход! Центр - держать!", "Берём в клещи! Крылья - пошли!", "Окружаем! Фланги - вперёд!"};
            // Three lines for closing the pincer.
            s_pincerClose = new string[]{"Сжимаем клещи!", "Захлопывай!", "Окружены! Бей!"};
            // Three lines for attacking at once because the hidden group has been noticed.
            s_spottedUs = new string[]{"Нас засекли! Бьём сейчас!", "Заметили! Вперёд, пока не построились!", "Раскрыты! В атаку!"};
            // Four acknowledgements for turning to meet a flank threat.
            s_turnAck = new string[]{"Разворачиваюсь!", "Встречаем!", "Понял, держу фланг!", "Иду туда!"};
            // Ten cries from a fighter who has just gone down wounded.
            s_downed = new string[]{"Я ранен!", "Медик!", "Меня задело!", "Помогите!", "А-а-а! Нога!", "Меня зацепило, не могу встать!", "Чёрт, рука! Не чувствую руку!", "Я подбит, ребята!", "Кровь... много крови!", "Не бросайте меня здесь!"};
            // Seven lines for running to a downed comrade and asking for cover while doing it.
            s_goRescue = new string[]{"Держись! Иду!", "Прикройте, я за раненым!", "Брат, я рядом!", "Сейчас вытащу!", "Не умирай, слышишь? Бегу!", "Держись, своих не бросаем!", "Я за ним, прикройте меня!"};
            // Fourteen lines for dragging a wounded comrade out of the line of fire. This is the
            // largest pool in the wounded set, so long drags repeat less.
            s_drag = new string[]{"Тащу его!", "Уходим с линии огня!", "Держись, вытаскиваю!", "Тяжёлый же ты, брат!", "Потерпи, сейчас за стену!", "Расступись, раненого несу!", "Раненый на руках! Дорогу!", "Ещё чуть-чуть, держись!", "Тяну-тяну...", "Не дёргайся, я тебя держу!", "Прикройте, у меня раненый!", "Сколько ты ел перед боем?!", "Уже почти в укрытии!", "Не бросаю, не бросаю!"};
            // Nine lines the wounded fighter says while being dragged.
            s_beingDragged = new string[]{"Ай! Аккуратнее!", "Ноги... ноги волочатся!", "Спасибо... что не бросил...", "Больно же!", "Быстрее, они стреляют!", "Я сам... нет, не сам.", "Только не урони!", "Держусь...", "Сапог потерял!"};
            // Six lines the helper says when putting a downed comrade back on his feet.
            s_revived = new string[]{"Вставай, ты в порядке!", "Жить будешь!", "Поднимайся, боец!", "Кровь остановил, вставай!", "Всё, перевязал, можешь драться!", "До свадьбы заживёт!"};
            // Six thanks from the fighter who was just revived.
            s_thanks = new string[]{"Спасибо, брат!", "Я снова в строю!", "Должен тебе!", "Ты спас мне жизнь!", "Век не забуду!", "Ну всё, теперь я злой!"};
            // Four lines for a wounded comrade who died before help came. The
            // 10_Wounded/BleedOutTime option sets how long he lasts without help.
            s_bleedOut = new string[]{"Не дождался...", "Мы его потеряли!", "Не успели... прости, брат.", "Он ушёл. Держимся!"};
            // SafeRef is given CollisionWeapon as the declaring type, DataHandler as the field
            // type and "connectedData" as the field name. The string has to match the field name
            // exactly.
            s_cwData = SafeRef<CollisionWeapon, DataHandler>("connectedData");
            // SafeRef is given Holdable, HoldingHandler and "holdingHandler" in the same pattern
            // as s_cwData above.
            s_holdHandler = SafeRef<Holdable, HoldingHandler>("holdingHandler");
            // Five calls for a medic from a wounded fighter. This opens the medic exchange of the
            // 10_Wounded/FieldMedics option.
            s_medicCall = new string[]{"Медик!", "Медик! Сюда!", "Санитар! Я ранен!", "Медика сюда!", "Медик! Меня задело!"};
            // Three lines the wounded fighter uses to guide an approaching medic.
            s_guideMedic = new string[]{"Я здесь!", "Сюда! Я тут!", "Медик, здесь!"};
            // Four lines a medic says while coming.
            s_medicComing = new string[]{"Медик идёт! Держись!", "Иду, не шевелись!", "Санитар на подходе!", "Держись, я рядом!"};
            // Three lines for when no medic is free, telling the wounded fighter to hold on.
            s_noMedic = new string[]{"Медик занят, держись!", "Медика нет! Держись, брат!", "Терпи, сейчас кто-нибудь подойдёт!"};
            // Three lines a medic uses to announce himself to the squad.
            s_iAmMedic = new string[]{"Я санитар, если что - зовите!", "Медик здесь!", "Аптечка при мне!"};
            // Four lines for a medic starting to bandage a fighter who is wounded but still
            // standing.
            s_patchGo = new string[]{"Стой, перевяжу!", "Ты ранен, иди сюда!", "Дай гляну рану!", "Не дёргайся, бинтую!"};
            // Three lines for finishing a patch-up. They pair with the replies in s_patchThanks.
            s_patchDone = new string[]{"Готово, воюй!", "Жить будешь!", "Залатал!"};
            // Three thanks to the medic after patching.
            s_patchThanks = new string[]{"Спасибо, док!", "Должен буду!", "Как новенький!"};
            // Six lines for a wounded fighter crawling toward comrades. The 10_Wounded/Crawl hint
            // text says the wounded first crawl out of the line of fire, then toward their own
            // side.
            s_crawl = new string[]{"Ползу к вам!", "Я тут! Ползу!", "Не бросайте!", "Держусь... ползу!", "Ещё чуть-чуть... доползу!", "Ребята, я к вам!"};
            // Five lines for crawling out of the line of fire toward cover, the first half of that
            // crawl.
            s_crawlSelf = new string[]{"Задело... отползаю!", "Ухожу с линии огня!", "Ползу в укрытие!", "Надо за стену, тут простреливают!", "Не достанете, гады!"};
            // Five lines for self-bandaging. The 10_Wounded/SelfAidTime hint text says a lightly
            // wounded fighter needs some seconds in a safe place for this.
            s_bandage = new string[]{"Перевязываюсь!", "Сейчас... затяну жгут!", "Царапина, справлюсь!", "Бинт... где мой бинт?", "Ничего, и не такое бывало!"};
            // Five lines for getting back up after self-aid.
            s_selfAid = new string[]{"Перевязался, я в строю!", "Порядок, встаю!", "Жить буду, продолжаем!", "Встаю! Рано меня списали!", "Я ещё повоюю!"};
            // Five lines for starting to carry a wounded comrade to the rear while asking for
            // cover. This opens the 10_Wounded/Evacuation exchange.
            s_evacStart = new string[]{"Прикройте! Выношу раненого в тыл!", "Прикрой меня, тащу его подальше!", "Беру его, уношу с передовой! Прикройте!", "Держись, брат, вытащу тебя отсюда! Прикройте!", "Прикрывайте! Эвакуирую раненого!"};
            // Four calls for covering fire during the carry.
            s_evacCover = new string[]{"Прикройте, я с раненым!", "Огня, огня! Тащу его!", "Не давайте им высунуться!", "Прикрой, ещё немного!"};
            // Four lines for reaching the rear and starting treatment.
            s_evacDone = new string[]{"Дотащил! Сейчас подлатаю.", "Всё, тут спокойно. Держись.", "В тылу. Сейчас перевяжу.", "Ну вот, тут не достанут."};
            // Four lines the carried fighter says.
            s_evacHurt = new string[]{"Куда... куда ты меня...", "Спасибо, брат...", "Только не бросай...", "Больно... тише..."};
            // Three values that are not sorted: the middle one, 26, is the largest. Walking the
            // array in order does not give rising values.
            s_evacR = new float[]{20f, 26f, 15f};
            // Two values with the smaller first. Its upper value, 6.5, stays below s_safeFar's
            // lower value, 8.
            s_safeNear = new float[]{4f, 6.5f};
            // Two values with the smaller first, 8 and 12. If the two arrays are read as bounds,
            // their ranges do not overlap.
            s_safeFar = new float[]{8f, 12f};
            // One shared, initially empty list of Holdable, visible to all Brain components.
            s_dropTmp = new List<Holdable>();
            // Eight lines for a near miss or dodging a projectile. The 8_Movement/Dodge hint text
            // describes jumping aside from incoming projectiles.
            s_dodge = new string[]{"Мимо!", "Ложись!", "Чуть не попали!", "Ух!", "Над головой прошло!", "Косой, мазила!", "Эй, аккуратнее!", "Пригнись!"};
            // Seven mode names in a HashSet with the default ordinal, case-sensitive comparer.
            // None of these strings is in s_moveModes, so no mode belongs to both sets.
            s_faceWallOk = new HashSet<string>{"in-cover", "reload-cover", "peek", "revive", "patching", "heal-player", "lift"};
            // The player's "cover me" order, matching the 13_Commands/CoverMe key. Each player
            // command below pairs an order pool with a reply pool.
            s_pCover = new string[]{"Прикройте меня!", "Прикрыть! Я иду!", "Огонь на подавление!"};
            // Four replies to the cover-me order.
            s_pCoverYes = new string[]{"Прикрываю!", "Держу его, иди!", "Есть прикрыть!", "Работаю по ним!"};
            // Three "follow me" orders, for 13_Commands/FollowMe.
            s_pFollow = new string[]{"За мной!", "Все ко мне, за мной!", "Держитесь рядом!"};
            // Four replies agreeing to follow.
            s_pFollowYes = new string[]{"Иду за тобой!", "Есть, за тобой!", "Рядом, командир!", "Веди!"};
            // Three "fire at my target" orders, for 13_Commands/FireAtMyTarget. The hint text says
            // comrades hit whoever the player looks at.
            s_pFocus = new string[]{"Огонь по моей цели!", "Бей туда, куда я смотрю!", "Все по нему!"};
            // Four replies confirming the target.
            s_pFocusYes = new string[]{"Вижу цель!", "Цель принял!", "Есть, огонь!", "Беру его!"};
            // Three "hold position" orders, for 13_Commands/HoldPosition.
            s_pHold = new string[]{"Держать позицию!", "Стоять здесь!", "Окопаться, ни шагу назад!"};
            // Four replies agreeing to hold.
            s_pHoldYes = new string[]{"Держу!", "Есть держать!", "Стою!", "Никуда не уйду!"};
            // Three calls for a medic from the player, for 13_Commands/Medic.
            s_pMedic = new string[]{"Медик! Я ранен!", "Санитар, ко мне!", "Подлатайте меня!"};
            // Three replies from the medic answering the player.
            s_pMedicYes = new string[]{"Иду, командир!", "Сейчас подлатаю!", "Держись, бегу!"};
            // Three lines for finishing patching the player.
            s_pMedicDone = new string[]{"Готово, ты в строю!", "Залатал, иди!", "Жить будешь!"};
            // Three charge orders, for 13_Commands/Charge.
            s_pCharge = new string[]{"В атаку! За мной!", "Вперёд! Ура-а!", "Навались!"};
            // Four replies to the charge order.
            s_pChargeYes = new string[]{"Ура-а-а!", "За командиром!", "Вперёд!", "Рвём их!"};
            // Two "at ease" lines, for 13_Commands/AtEase, whose hint text says it cancels the
            // player's orders.
            s_pEase = new string[]{"Вольно! Действуйте сами!", "Отбой, по обстановке!"};
            // Two replies to the at-ease order. Valid indices are 0 and 1.
            s_pEaseYes = new string[]{"Понял!", "Есть, по обстановке!"};
            // Four refusals from a fighter who is under fire himself.
            s_pRefuse = new string[]{"Сам под огнём!", "Не могу, занят!", "Не сейчас!", "Тут жарко, держусь!"};
            // Two lines for when nobody is nearby to hear the order. Entry 0 is only three dots.
            s_pNobody = new string[]{"...", "Никого рядом..."};
            // Seven tag texts. Entry 0 is an empty string. Entries 1 to 6 pair a symbol with a
            // caption: following you, holding, going to heal, covering, hitting the target,
            // attacking. These match the player command replies above. Any index must lie in 0..6.
            s_tagText = new string[]{"", "▲ ЗА ТОБОЙ", "■ ДЕРЖИТ", "✚ ИДЁТ ЛЕЧИТЬ", "◎ ПРИКРЫВАЕТ", "✖ БЬЁТ ЦЕЛЬ", "» В АТАКУ"};
            // Eight calls to split into pairs and threes on a wide front. This matches the
            // 6_Tactics/SmallGroupsOnBigMaps option text.
            s_patrolStart = new string[]{"Фронт широк! Делимся по двое-трое! Не теряйте друг друга из виду!", "Расходимся группами! Кто наткнётся на врага - зовите, прибежим!", "Мелкими группами - вперёд! Толпой нас накроют.", "Разбиться на тройки! Идём широким фронтом!", "Растянуться! Двойками и тройками - марш!", "По одному их не возьмёшь, толпой нас не возьмут. Делимся!", "Фронт широк! Каждая тройка - своей тропой!", "Не сбиваться в кучу! Группами, с интервалом!"};
            // Twenty-four lines said between members of a small group as it sets off on its own
            // route.
            s_patrolGo = new string[]{"Мы с тобой - туда.", "Держись рядом.", "Пошли, напарник.", "Я веду, ты прикрываешь.", "Втроём не пропадём.", "Ну что, опять мы вдвоём?", "Не отставай, я тебя ждать не буду. Ладно, буду.", "Смотри налево, я - направо.", "Если что - я за тобой, ты за мной.", "Наша тропа - вон та.", "Тройка, за мной!", "Держим интервал, не толпимся.", "Иду первым. Если упаду - беги.", "Нас мало, но мы в тельняшках... В смысле, в доспехах.", "Ну, с богом.", "Двое - уже отряд.", "Ты за глазами, я за ушами.", "Держи дистанцию, но не теряйся.", "Тройка готова!", "Идём тихо, как мыши.", "Я впереди, ты сзади, он посередине - и все живы.", "Пошли, пока ноги несут.", "Наша задача - дойти. Потом разберёмся.", "Не болтаем. Ну, почти не болтаем."};
            // Fifteen calls for help from a small group that is pinned or outnumbered.
            s_patrolCall = new string[]{"Нас прижали! Нужна помощь!", "Тут их много! Сюда, все сюда!", "Контакт! Их больше, помогите!", "Не вытянем вдвоём! Подмогу!", "Нарвались! Кто рядом - на помощь!", "Нас окружают! Кто-нибудь!", "Тут целая толпа! Нужна подмога, срочно!", "Нас двое, их куча! Помогите!", "Эй, соседи! Мы тут тонем!", "Тройка в беде! Кто слышит?!", "Помогите, нас сейчас сомнут!", "Мы их держим, но недолго! Сюда!", "Кто-нибудь, хоть кто-нибудь!", "Нужны руки! Много рук!", "Сюда, пока нас не съели!"};
            // Fifteen replies from a group running to help. The 6_Tactics/GroupHelpRadius hint
            // text says only groups within that radius come.
            s_patrolAnswer = new string[]{"Держитесь, идём!", "Бежим к вам!", "Уже иду!", "Не сдавайтесь, мы рядом!", "Держись, брат, подмога!", "Слышим! Бежим!", "Продержитесь минуту!", "Тройка, разворот - наших бьют!", "Иду-иду, не умирай там!", "Своих не бросаем! Бегом!", "Держитесь, мы уже близко!", "Наших прижали - за мной!", "Не сдаваться, идём на выручку!", "Потерпите, сейчас будем!", "Слышу, слышу! Уже бегу!"};
            // Eleven lines for the helping group arriving.
            s_patrolArrive = new string[]{"Мы тут! Вместе их!", "Подмога прибыла!", "Ну что, кто тут наших обижает?", "Успели! Теперь поровну.", "А вот и мы!", "Звали? Получайте!", "Кавалерия! Ну, почти.", "Не ждали? А мы пришли!", "Теперь нас больше, ребята!", "Живы? Отлично, работаем!", "Держались? Молодцы. Теперь вместе!"};
            // Fifteen lines for a small group lying in ambush. Ambush is listed first in the
            // 6_Tactics/SmallGroupTactics option text.
            s_pAmbushSet = new string[]{"Тихо! Ложись, ждём.", "Засада. Ни звука.", "Пусть подойдут поближе...", "Замри. Они нас не видят.", "Не стрелять без команды!", "Ш-ш-ш... идут прямо к нам.", "Ложимся. Подпустим и врежем.", "Не дыши. Даже не моргай.", "Сами к нам идут. Вежливые.", "Ждём, пока подойдут на бросок.", "Прижались к земле. Мы - кочка.", "Кто чихнёт - лично придушу.", "Ни шагу. Пусть думают, что тут пусто.", "Терпение... терпение...", "Я скажу когда. Не раньше!"};
            // Thirteen lines for springing that ambush.
            s_pAmbushFire = new string[]{"Огонь!", "Сейчас! Бей!", "Сюрприз!", "Огонь! Все разом!", "Получайте!", "Попались!", "А вот и мы!", "Добро пожаловать!", "Не ждали?", "Давай-давай-давай!", "Вставай, бей!", "Сейчас или никогда!", "Привет из кустов!"};
            // Thirteen lines for the partner who dashes forward while the others cover. This is
            // the pair-bounding tactic named in SmallGroupTactics.
            s_pBoundGo = new string[]{"Прикрой, я пошёл!", "Перебегаю!", "Двигаюсь!", "Ты прикрываешь - я бегу!", "Рывок!", "Пошёл вперёд!", "Бегу до того камня!", "Держи их, я перебегаю!", "Моя очередь!", "Прикрывай, не зевай!", "Рвусь вперёд!", "Три секунды - и я там!", "Не дай им поднять голову!"};
            // Thirteen lines for the partner giving cover during that dash. The count matches
            // s_pBoundGo, but nothing here ties one index to the other.
            s_pBoundCover = new string[]{"Прикрываю!", "Давай, давай!", "Беги, я держу!", "Чисто, вперёд!", "Пошёл, пошёл!", "Держу их!", "Беги, не оглядывайся!", "Прижал их, давай!", "Я тут, прикрою!", "Ниже голову, беги!", "Под огнём держу, вперёд!", "Есть прикрытие!", "Давай, следующий я!"};
            // Twelve lines for a small group picking one shared target.
            s_grpFocus = new string[]{"Бьём одного! Вон того!", "Все по нему!", "Валим его вместе!", "По одному, по одному их!", "Цель общая - этот!", "Этот самый наглый - по нему!", "Вдвоём на одного - честно!", "Кончаем этого и к следующему!", "Огонь по ближнему!", "Не разбрасываемся! По одному!", "Мой - твой, твой - мой. Ладно, этот общий!", "Он почти готов, добиваем!"};
            // Twelve lines for a small group pulling back to a neighbouring group when it has no
            // chance. This is the last item in the SmallGroupTactics text.
            s_pWithdraw = new string[]{"Их слишком много! Отходим к своим!", "Назад, к нашим! Тут не удержимся!", "Отступаем к соседям!", "Не геройствуем - отходим!", "Отходим, вдвоём не вытянем!", "Отход! К соседней тройке!", "Мы своё сделали - назад!", "Тактическое отступление! Ну, то есть бежим!", "Живыми мы нужнее! Отходим!", "Назад к нашим, там вместе встретим!", "Их толпа, нас горстка. Уходим!", "Не стоим! К своим, бегом!"};
            // Nine lines for a survivor whose group was wiped out asking to join another group.
            s_pMerge = new string[]{"Остался один! Я к вам!", "Напарника нет... Возьмите к себе.", "Один я не вояка. Иду к вам!", "Мою тройку перебили. Я с вами!", "Я последний из своих. Возьмёте?", "Одному тут не выжить - к вам иду!", "Мои легли... Теперь вы моя тройка.", "Подвиньтесь, я с вами!", "Нас было трое. Теперь я к вам."};
            // Nine lines for the other group taking the survivor in.
            s_pMergeAck = new string[]{"Давай к нам!", "Становись рядом.", "Добро пожаловать в тройку.", "Держись нас.", "Теперь нас больше!", "Вставай слева, прикроешь.", "Свой - значит наш.", "Без вопросов. Пошли.", "Отомстим за твоих."};
            // Twelve lines for a small group reacting to a partner going down.
            s_pBuddyDown = new string[]{"Напарника ранило!", "Держись, дружище!", "Нет! Его задели!", "Нас стало меньше...", "Брат, вставай!", "Минус один! Держимся!", "Не умирай, слышишь?!", "Его зацепило! Прикрой!", "Только не ты...", "Лежи, не двигайся, я тут!", "Они за это заплатят!", "Нас двое осталось. Держись ближе!"};
            // Eight lines for helping from the flank, the third item in the SmallGroupTactics
            // text.
            s_pFlankHelp = new string[]{"Заходим сбоку!", "Ударим им во фланг!", "Не в лоб - обходим!", "С боку зайдём, они не ждут!", "Обходим, бьём в бок!", "Пусть смотрят на наших - а мы сбоку!", "Крюком, через фланг!", "Они повернулись спиной - туда!"};
            // Thirty two-line exchanges for a small group on the march, as a jagged string[][].
            // Element 0 is the opener and element 1 the reply. Every inner array has length 2, so
            // reading element 2 throws IndexOutOfRangeException.
            s_pChat = new[]
            {
                new[]{"Тихо тут как-то...", "Слишком тихо. Не нравится мне это."},
                new[]{"Смотри по сторонам.", "Смотрю. Тут одна трава."},
                new[]{"Ты что-нибудь слышишь?", "Только как ты сопишь."},
                new[]{"Далеко ещё?", "Пока не встретим - близко."},
                new[]{"Если что - прикроешь?", "Всегда. Ну, почти всегда."},
                new[]{"Где все наши?", "Где-то там. Идут своими тропами."},
                new[]{"Красиво тут. Жаль, воюем.", "После войны приедем на пикник."},
                new[]{"Чую, они где-то рядом.", "Ты так каждые пять минут говоришь."},
                new[]{"Не наступи на что-нибудь.", "На что, например?"},
                new[]{"Втроём мы сила!", "Вдвоём... нас двое."},
                new[]{"Слышал, как соседи шумят?", "Это не соседи. Это бой."},
                new[]{"Я первый их увижу.", "Спорим, что я?"},
                new[]{"У тебя вода есть?", "Есть. Но не для тебя."},
                new[]{"Ноги гудят.", "Зато голова не гудит. Пока."},
                new[]{"Может, срежем вон там?", "Последний, кто срезал, до сих пор где-то срезает."},
                new[]{"Ты чего такой хмурый?", "Я всегда такой перед боем."},
                new[]{"Как думаешь, мы победим?", "Думаю, надо дойти сначала."},
                new[]{"А тот куст подозрительный.", "Это ты подозрительный. Куст как куст."},
                new[]{"Не отставай.", "Я не отстаю. Я прикрываю тыл."},
                new[]{"Сколько их там, как думаешь?", "Больше, чем хотелось бы."},
                new[]{"Мне мама говорила держаться толпы.", "А командир - не держаться. Слушай командира."},
                new[]{"Если я упаду - вытащишь?", "Если ты упадёшь, я упаду рядом. Для солидарности."},
                new[]{"Давай договоримся: геройствуем по очереди.", "Чур, сегодня твоя очередь."},
                new[]{"Ты карту помнишь?", "Какую карту? Мы идём туда, где шумно."},
                new[]{"Странно, что никого нет.", "Не каркай."},
                new[]{"Я так-то разведчиком хотел быть.", "Поздравляю. Ты разведчик."},
                new[]{"Втроём веселее.", "Втроём - и бояться в три раза меньше."},
                new[]{"Слышишь? Шаги!", "Это мои. Расслабься."},
                new[]{"После боя - первым делом поспать.", "А я - поесть. Потом поспать."},
                new[]{"А где третий?", "Нас и было двое. Ты считать разучился?"}
            };
            // Five lines the player-controlled fighter says when healing a comrade. The
            // 12_Player/Enabled text lists healing and dragging as player actions.
            s_playerHeal = new string[]{"Вставай, боец!", "Держись, перевязал!", "Жить будешь!", "Подъём, война не кончилась!", "Всё, ты в строю!"};
            // Three lines for the player dragging a wounded comrade.
            s_playerDrag = new string[]{"Держу тебя!", "Тащу, держись!", "Вытаскиваю!"};
            // Five thanks from a comrade the player healed, addressed to the commander.
            s_healed = new string[]{"Спасибо, командир!", "Я снова в строю!", "Должен тебе!", "За вами - хоть в огонь!", "Служу, командир!"};
            // The largest single-speaker pool here: idle remarks, worries and jokes said during
            // army placement before a battle. The 5_Comms/PreBattleTalk option text names this
            // chatter while the army is being placed.
            s_preSolo = new string[]{"Ну когда уже начнём?", "Стоим, ждём...", "Чего тянут-то?", "Руки чешутся.", "Скорей бы уже.", "Тишина перед бурей.", "Так, оружие на месте... вроде.", "Главное - не бежать первым.", "Кто-нибудь знает план?", "Я готов. Наверное.", "Ох, не люблю я это ожидание.", "Ну, с богом.", "Командир, мы долго ещё?", "Нервы ни к чёрту.", "Только бы не в первой линии...", "Хоть бы дождь не пошёл.", "Сапог жмёт. Ну, потерплю.", "Это моё первое сражение...", "Опять стоять в строю.", "Сейчас начнётся...", "Пересчитал врагов. Лучше бы не считал.", "Кто меня сюда поставил?", "Ветер в лицо, хороший знак.", "Помолюсь-ка на всякий случай.", "Мама говорила: иди в пекари...", "Так, вдох... выдох...", "Где мой шлем? А, на голове.", "Ну и рожи у них там.", "Зевать перед боем - плохая примета?", "Есть охота.", "Спину не подставлять, спину не подставлять...", "Интересно, кто первый побежит.", "Я бы сейчас поспал.", "Солнце в глаза светит, неудобно.", "Чую, жарко будет.", "Командир знает, что делает. Надеюсь.", "Я вообще-то повар.", "Кто-нибудь видел мою ложку?", "Ноги затекли стоять.", "Если что - я не боюсь. Просто холодно.", "Хорошее место. Для могилы.", "Шучу-шучу. Наверное.", "Тихо как-то...", "Всё, решено: после боя женюсь.", "Сегодня без геройства. Просто выжить.", "Эх, где наша не пропадала.", "Строй держать, строй держать...", "А может, договоримся с ними?", "Меня не ждите к ужину.", "Я их запомнил. Всех.", "Не толкайся там сзади!", "Кто так ставит? Ну кто так ставит...", "Ровнее, ровнее встаём!", "Ладно, хоть погода хорошая.", "Папа говорил: иди в кузнецы. Сидел бы сейчас у горна...", "Бабушка просила вернуться к ужину. Не обещаю.", "Мог бы сейчас пасти коз. Козы не кусаются. Почти.", "Я вообще-то в лавке торговал. Записался за бесплатный обед.", "Сказали: «армия - это путешествия». Ну, путешествую.", "Жена думает, я на рыбалке.", "Надо было в монахи идти. Там кормят.", "Брат пошёл в пекари. Брат умный.", "Обещал соседу вернуть грабли. Ну, видимо, не верну.", "Я записался, потому что шлем красивый.", "Матушка, если слышишь - я честно пытался.", "Мне вообще-то только в сапожники надо было...", "Дома корова не доена, а я тут.", "Кто-нибудь знает, тут есть обеденный перерыв?", "Хорошая новость: врагов видно. Плохая: врагов видно.", "Сегодня у меня выходной. Должен был быть.", "Мой учитель музыки говорил, что я опасен. Он про пение.", "Мама говорила: не связывайся с плохой компанией. Вон она, напротив стоит.", "Тётка гадала: дальняя дорога. Не сказала, что в один конец.", "Я на эту войну только посмотреть пришёл.", "Вот бы сейчас пирожок... с капустой...", "Мне в детстве говорили: из тебя толк выйдет. Ну, выходит.", "Если выживу - открою пекарню. Точно открою.", "Учился на писаря. Теперь пишу историю. Мечом.", "Отец сказал: будь мужчиной. Я бы лучше был пекарем.", "Деревенские узнают - засмеют.", "Кот один дома остался...", "Слышал, у них тоже никто не хотел идти.", "Пойду в бой как в последний раз. Ну, он и может быть последним.", "Нам сказали «стоять». Я стою. Это я умею.", "Если что - передайте маме, что я был храбрым. Соврите, если надо.", "Утром съел последнее яблоко. Чувствовал, что пригодится.", "Мой конь сбежал вчера. Умный конь.", "Надо было соглашаться на свадьбу с мельниковой дочкой...", "Я не трус. Я просто очень осторожный."};
            // Twenty pre-battle three-line exchanges as a jagged string[][]. Element 0 is the
            // opening remark, element 1 the question back and element 2 the punchline. Index 2 is
            // valid here but not in the two-line tables.
            s_preTriples = new[]
            {
                new[]{"Мама говорила: иди в пекари...", "И чего не пошёл?", "Тесто боюсь. Оно живое."},
                new[]{"Знаешь, почему я в армии?", "Почему?", "Проиграл спор. Очень глупый спор."},
                new[]{"Я сегодня видел чёрного кота.", "И что?", "Он тоже записался. Стоит вон там, у врагов."},
                new[]{"Если я погибну - забери мои сапоги.", "Они ж дырявые.", "Вот и я о том. Не погибай в них."},
                new[]{"Ты почему улыбаешься?", "Я перед боем всегда улыбаюсь.", "Жуткий ты человек."},
                new[]{"Я дома пекарню открыть хотел.", "И что помешало?", "Вот это всё. Всё вот это."},
                new[]{"Слушай, а ради чего мы деремся?", "Командир знает.", "А командир у нас кто?"},
                new[]{"Мне гадалка сказала - проживу сто лет.", "Ну так чего бояться?", "Она была пьяная."},
                new[]{"Знаешь анекдот про двух солдат?", "Нет.", "Вот и я не знаю. Скучно стоим."},
                new[]{"Ты молился сегодня?", "Дважды.", "Помолись и за меня, у меня не получается."},
                new[]{"Говорят, кто первым побежит - того накормят.", "Правда?", "Нет. Но ты бы видел своё лицо."},
                new[]{"Я обещал маме, что буду осторожен.", "И как?", "Стою в первом ряду. Не вышло."},
                new[]{"Бросаю это всё после битвы.", "И куда пойдёшь?", "В пекари. Мама была права."},
                new[]{"Чую запах хлеба...", "Тут нет хлеба.", "Значит, это я уже умираю от голода."},
                new[]{"Сколько ты в армии?", "Третий день.", "Ветеран, значит. Я - второй."},
                new[]{"Знаешь, что самое страшное в бою?", "Что?", "Ожидание. Вот это вот всё."},
                new[]{"Брат обещал прийти помочь.", "И где он?", "Пекарню открыл. Предатель."},
                new[]{"У меня план.", "Какой?", "Стоять сзади тебя."},
                new[]{"Я написал письмо домой.", "Что написал?", "«Всё хорошо». Соврал, как обычно."},
                new[]{"Ты храпел всю ночь.", "Это был не я.", "Тогда кто-то рядом с нами храпит прямо сейчас."}
            };
            // Fifty-four pre-battle two-line exchanges, each holding an opener then a reply.
            // Combined with s_preSolo and s_preTriples they give solo, pair and triple variants.
            s_prePairs = new[]
            {
                new[]{"Видел, сколько их там?", "Видел. Тем больше славы."},
                new[]{"Как думаешь, начнём скоро?", "Как командир расставит - так и пойдём."},
                new[]{"Страшно?", "Не-а. Ну... немного."},
                new[]{"После боя - по кружке?", "Если доживём - по две!"},
                new[]{"Ты где встанешь?", "Где поставят. Рядом с тобой, надеюсь."},
                new[]{"Что-то их многовато.", "Зато мы злее!"},
                new[]{"Ты меч наточил?", "Ещё вчера. А ты?"},
                new[]{"Чего ждём?", "Пока всех расставят."},
                new[]{"Говорят, у них лучники меткие.", "Щит держи повыше - и всё."},
                new[]{"Прикроешь меня, если что?", "Как всегда, брат."},
                new[]{"Мне снился плохой сон.", "Мне тоже. Будем стоять вместе."},
                new[]{"Кто нас ведёт сегодня?", "Тот, кто там сверху всех двигает."},
                new[]{"Смотри, их строй кривой.", "Ха! Это нам на руку."},
                new[]{"Я последний раз дрался год назад.", "Руки вспомнят."},
                new[]{"Ещё одного поставили, гляди!", "Чем больше - тем веселее."},
                new[]{"Не дрейфь.", "Я и не дрейфлю. Это у меня колени так стоят."},
                new[]{"Ты завещание написал?", "Не умею писать. Значит, жить буду."},
                new[]{"Почему мы всегда стоим в грязи?", "Потому что в чистом стоят генералы."},
                new[]{"Видишь того здоровяка?", "Вижу. Он твой."},
                new[]{"Чем пахнет?", "Страхом. Или это обед."},
                new[]{"Я слышал, у них нет плана.", "У нас тоже."},
                new[]{"Держись меня, не пропадёшь.", "Ты в прошлый раз так же говорил."},
                new[]{"А нам заплатят?", "Если победим - может быть."},
                new[]{"Ты боишься смерти?", "Я боюсь сержанта."},
                new[]{"Сколько можно ждать?!", "Терпи. Начальство думает."},
                new[]{"Эй, не стой у меня за спиной с копьём!", "А куда мне его деть?"},
                new[]{"Ты в какую сторону побежишь, если что?", "Вперёд. Наверное."},
                new[]{"Красиво стоим.", "Ага. Как на картине. Последней."},
                new[]{"Ты чего такой бледный?", "Я всегда такой перед боем."},
                new[]{"Ставлю монету, что первым свалишь ты.", "Принято. Свою не забудь отдать."},
                new[]{"Слышишь барабаны?", "Это моё сердце."},
                new[]{"Как они там, тоже трясутся?", "Ещё как. Смотри, вон тот уже икает."},
                new[]{"Расскажи что-нибудь, а то тошно.", "Жил-был солдат... и стоял. Долго стоял."},
                new[]{"Помнишь прошлую битву?", "Помню. Не хочу вспоминать."},
                new[]{"Лучники наши хоть стрелять умеют?", "По своим не попадают - уже хорошо."},
                new[]{"А мы точно на той стороне?", "Поздно уже менять."},
                new[]{"Ты чего жуёшь?", "Сухарь. Последний. Не дам."},
                new[]{"Кем был до армии?", "Пекарем хотел быть. Мама не пустила... то есть наоборот."},
                new[]{"Ты что, плачешь?", "Это пыль. Пыль в глаза."},
                new[]{"Я в лучшей форме своей жизни.", "Ты задыхаешься, стоя на месте."},
                new[]{"Говорят, враги тоже люди.", "Вот пусть люди и идут домой."},
                new[]{"Сколько, по-твоему, нас там переживёт?", "Все, кто будет стоять за мной."},
                new[]{"Ты храбрый?", "Я быстрый. Это почти то же самое."},
                new[]{"Вот бы домой...", "Всем бы домой, брат."},
                new[]{"Смотри, у них знамя красивее.", "Отберём - будет наше."},
                new[]{"Ты кашу будешь доедать?", "Ты серьёзно? Сейчас?"},
                new[]{"Что-то мне нехорошо.", "Это нервы. Или вчерашняя похлёбка."},
                new[]{"Я сегодня в новых штанах.", "Ну, постарайся их не испачкать."},
                new[]{"Кто последний - тот моет котлы!", "Это же не забег!"},
                new[]{"Ты слышал? Нам не будут платить.", "Нам и не платили."},
                new[]{"Как думаешь, нас запомнят?", "Запомнят. Если победим."},
                new[]{"Ты щит держать умеешь?", "Им же прикрываться, да?"},
                new[]{"Если я упаду - тащи меня к лекарю.", "Если ты упадёшь, я упаду рядом."},
                new[]{"Видишь, у них все в шлемах.", "А у нас - в надежде."}
            };
            // Ten lines said on seeing friendly reinforcements added to the field.
            s_reinf = new string[]{"О, подкрепление!", "Ещё наши подошли!", "Вот это другое дело!", "Добро пожаловать в строй!", "Теперь повеселее будет.", "Новенький? Держись рядом.", "Вот теперь повоюем!", "Становись, браток.", "Наших прибыло!", "Ну, теперь им конец."};
            // Eight lines said on seeing the enemy side get more units.
            s_enemyReinf = new string[]{"Ещё ихних привели...", "Там ещё подходят!", "Их всё больше...", "Опа, у них пополнение.", "Ну вот, ещё один...", "Да сколько ж их!", "Они что, размножаются?", "Мне это не нравится."};
            // Twelve lines for the moment the battle starts.
            s_battleStart = new string[]{"Началось!", "Пошли!", "Ну, понеслась!", "Вперёд, ребята!", "За нами слава!", "Наконец-то!", "В бой!", "Ура-а-а!", "Покажем им!", "Держать строй!", "Ну, мама, не поминай лихом!", "За дело!"};
            // Sixteen lines in which fighters wonder whether they are characters in a game. The
            // 5_Comms/MetaTalk option text says this happens at most once per battle, and the
            // MetaChance text gives 0.05 as 5%.
            s_meta = new string[]{"А ведь может быть мы - НПС в какой-то забавной игре...", "Иногда мне кажется, что нами кто-то управляет. Сверху.", "Почему у нас нет коленей? Ты когда-нибудь задумывался?", "Я помню, как появился тут. Прямо из воздуха. По щелчку.", "Ты заметил, что мы шатаемся, как пьяные? Все. Всегда.", "Кто-то нас расставил, как фигурки. Я видел курсор.", "А что, если после боя нас просто... перезапустят?", "Мне кажется, кто-то смотрит на нас и смеётся.", "Я уже воевал в этом поле. Точно так же. Раз сто.", "Почему враги всегда стоят ровно напротив? Подозрительно.", "Слышишь? Кто-то нажал кнопку. И мы пошли.", "Я не помню своего детства. Только эту битву.", "Если мы в игре - надеюсь, мы хотя бы смешные.", "А вдруг там, сверху, кто-то читает, что я говорю?..", "Иногда время останавливается. Ты тоже это чувствуешь?", "Почему мы так смешно падаем? Это ведь не нормально, да?"};
            // Eight replies to a remark from s_meta. Eight replies against sixteen remarks means
            // the two cannot share an index.
            s_metaReply = new string[]{"Не говори глупостей. Воюй.", "Тсс! Тебя услышат.", "...Я тоже об этом думал.", "Тебя по голове сильно ударили, да?", "Если и так - давай хотя бы победим.", "Замолчи, у меня от этого голова кружится.", "Значит, нас можно загрузить заново? Неплохо.", "Ха! Тогда я - главный герой."};
            // Six values, 0 to 7.5 in equal steps of 1.5. The leading 0 puts the origin first.
            s_proneRings = new float[]{0f, 1.5f, 3f, 4.5f, 6f, 7.5f};
            // Six lines for lying down behind a rock, mound or low wall. This matches the
            // 4_Ranged/ProneCover option text.
            s_proneCover = new string[]{"Залёг!", "Ложусь за укрытие!", "За бугром не достанут!", "Тут низко, ложусь.", "Камень - мой лучший друг.", "Ниже травы, тише воды!"};
            // Six lines for giving up waiting and going forward.
            s_pushGo = new string[]{"Хватит прятаться! Вперёд!", "Сколько можно ждать? Иду!", "Надоело! Работаем!", "Так мы до ночи простоим. Пошли!", "Ладно, сам к нему схожу.", "Чего стоим? В бой!"};
            // Four lines for a shooter who has watched without firing for a long time and moves
            // closer.
            s_idleChange = new string[]{"Да что я, трус, что ли? Иду ближе!", "Всё, хватит смотреть. Иду к нему!", "Три минуты пялюсь - и ни одного выстрела. Позор. Вперёд!", "Ладно, по-другому надо. Подойду ближе!"};
            // One shared, initially empty list of Agent, used by all Brain components alike.
            s_tmpAgents = new List<Agent>();
            // Six acknowledgements of a spotted target that a comrade called out.
            s_spotAck = new string[]{"Вижу его!", "Принял, работаю!", "Есть цель!", "Беру его!", "Цель вижу, веду!", "Понял, смещаю огонь!"};
            // Five acknowledgements for turning to cover a flank.
            s_flankAck = new string[]{"Разворачиваюсь!", "Беру фланг!", "Понял, держу!", "Встречаем гостей!", "Фланг мой!"};
            // Four lines for starting to sweep the area. The 8_Movement/Roaming option text says a
            // squad that knows nowhere the enemy is searches along random routes.
            s_roamGo = new string[]{"Прочешем местность.", "Ищем их. Смотреть в оба.", "Двигаемся, проверяем всё.", "Где-то они тут. Ищем."};
            // Three lines for checking a corner during the sweep.
            s_roamCorner = new string[]{"Проверяю угол.", "Угол...", "Смотрю, что за углом."};
            // Five lines for a corner found empty.
            s_roamClear = new string[]{"Чисто за углом.", "Пусто.", "Никого.", "Угол чист, идём дальше.", "За углом пусто."};
            // Four lines telling others a corner was already checked. The Roaming text says
            // searches prefer places not yet visited.
            s_roamSeen = new string[]{"Угол уже проверили.", "Не ходи, угол проверен.", "Там чисто, уже смотрели.", "Этот угол чекнули, дальше."};
            // Four lines for leaving a dead end. The Roaming text says squads do not linger in
            // dead ends.
            s_roamDead = new string[]{"Тупик - выходим.", "Тут тупик, назад!", "Не застреваем, выходим.", "Ловушка, а не место. Уходим."};
            // Four lines for a shooter climbing up high while things are quiet. This matches the
            // 4_Ranged/RoofClimbWhenIdle option text.
            s_roofUp = new string[]{"Полезу наверх, оттуда виднее.", "Займу крышу.", "Наверх! Сверху удобнее.", "Пока тихо - заберусь повыше."};
            // Three lines for a shooter choosing to stay up on a roof. This matches the
            // 4_Ranged/RoofShooters option text.
            s_roofStay = new string[]{"Сижу наверху, отсюда всех видно.", "С крыши не слезу - тут хорошо.", "Держу высоту."};
            // Three lines for moving to the edge to reach a target below. RoofShooters describes
            // leaning over an edge that blocks the shot.
            s_roofPeek = new string[]{"Не видно его - подойду к краю.", "Сейчас перегнусь и достану.", "Он под нами! К краю!"};
            // Two lines for climbing down because nobody is coming. RoofWaitSeconds sets how long
            // that wait lasts.
            s_roofDown = new string[]{"Никто не идёт. Спускаюсь.", "Сверху их не достать. Иду вниз."};
            // Eight lines for a fighter alone in the open heading back toward friends. The
            // 6_Tactics/CommonSense option text describes this.
            s_lone = new string[]{"Я тут один! Отхожу!", "Меня тут как на ладони!", "Один в поле не воин!", "Ну нафиг, к своим!", "Где все?! Отхожу к нашим!", "Тут голо, ищу укрытие!", "Прикройте, бегу к вам!", "Не стоять же тут!"};
            // Five lines for reaching friends or cover after moving away from the open.
            s_loneSafe = new string[]{"Фух, свои.", "Добрался.", "Так-то лучше.", "Я с вами!", "Тут хоть спрятаться есть где."};
            // One shared, initially empty list of Agent, separate from s_tmpAgents, so using one
            // does not change the other.
            s_seenEnemies = new List<Agent>();
            // Eight lines for falling back from a crowd of enemies. This matches the
            // 6_Tactics/OutnumberedFallback option text.
            s_outnumbered = new string[]{"Их слишком много! Назад!", "Отходим, нас мало!", "Не удержим, отступаем!", "Их тьма! Сматываемся!", "Назад, назад!", "Это не наш бой, отходим!", "Тут целая толпа, валим!", "Отступаем к своим!"};
            // Four rising values, 6, 11, 17 and 24. The gaps grow by one each step: 5, 6, 7.
            s_loneRings = new float[]{6f, 11f, 17f, 24f};
            // Eight boastful lines for a fighter who refuses to retreat. The 6_Tactics/Cockiness
            // option text gives 0.3 as a 30% chance of that refusal.
            s_cocky = new string[]{"Да я их всех один уложу!", "Подходите, не бойтесь!", "Я не отступлю!", "Ха! Всего-то?", "Сколько бы ни было - всех!", "Пусть только сунутся!", "Ни шагу назад!", "Мне и одному хватит!"};
            // Five lines for neighbours falling back together. This matches the
            // 6_Tactics/GroupFallback option text.
            s_withYou = new string[]{"Понял, отходим!", "За тобой!", "Иду!", "Отходим вместе!", "Держимся кучей!"};
            // Six orders for a counterattack after a fallback. This matches the
            // 6_Tactics/CounterAttack option text.
            s_counter = new string[]{"Контратака! Вперёд!", "Теперь наша очередь!", "Собрались - бьём!", "Они растянулись, вперёд!", "За мной, в атаку!", "Разворачиваемся и бьём!"};
            // Five replies to the counterattack order.
            s_counterAck = new string[]{"Ура-а!", "Вперёд!", "Бей их!", "Пошли!", "Наконец-то!"};
            // One more shared, initially empty list of Agent, distinct from s_tmpAgents and
            // s_seenEnemies.
            s_group = new List<Agent>();
            // Maps the 17 section keys, 0_General to 16_Fire, to Russian section titles. Each
            // option key in s_optRu begins with one of these sections before the '/'. The numeric
            // prefix is part of the string, so an ordinal text sort puts "10_Wounded" before
            // "2_Cohesion". Only numeric parsing of the prefix gives 0 to 16 order.
            s_secRu = new Dictionary<string, string>
            {
                { "0_General", "Общее" },
                { "1_Targeting", "Выбор целей" },
                { "2_Cohesion", "Сплочённость" },
                { "3_Flanking", "Обход с флангов" },
                { "4_Ranged", "Стрелки" },
                { "5_Comms", "Разговоры и связь" },
                { "6_Tactics", "Тактика" },
                { "7_Formation", "Строй" },
                { "8_Movement", "Движение" },
                { "9_Cover", "Укрытия" },
                { "10_Wounded", "Раненые и медики" },
                { "11_Weapons", "Оружие" },
                { "12_Player", "Игрок" },
                { "13_Commands", "Команды игрока" },
                { "14_CQB", "Узкие места" },
                { "15_Mentor", "Навыки Наставника" },
                { "16_Fire", "Огонь" }
            };
            // Maps "section/Name" option keys to a two-element array: entry 0 is the menu label
            // and entry 1 the description. Short names repeat across sections (Enabled, NoCrowding
            // in 8_Movement and 14_CQB, SearchRadius in 9_Cover and 11_Weapons, HealAmount in
            // 10_Wounded and 12_Player), so only the section prefix keeps keys distinct. A
            // repeated full key throws ArgumentException during initialization. Entries are not
            // grouped strictly by section, and Dictionary enumeration order is unspecified, so
            // neither gives a display order.
            s_optRu = new Dictionary<string, string[]>
            {
                {
                    "0_General/Enabled",
                    new string[]
                    {
                        "Умные неписи (весь мод)",
                        "Главный выключатель. Выключено - обычный ИИ игры."
                    }
                },
                {
                    "0_General/Language",
                    new string[]
                    {
                        "Язык",
                        "Язык мода. «Авто» - как в игре (русская игра - русский, иначе английский)."
                    }
                },
                {
                    "0_General/RedSmart",
                    new string[]
                    {
                        "Умный ИИ у красных",
                        "Выключи - красные дерутся обычным ИИ игры (и молчат). Можно проверить, кто сильнее."
                    }
                },
                {
                    "0_General/BlueSmart",
                    new string[]
                    {
                        "Умный ИИ у синих",
                        "Выключи - синие дерутся обычным ИИ игры (и молчат)."
                    }
                },
                {
                    "5_Comms/TalkAmount",
                    new string[]
                    {
                        "Сколько говорят",
                        "1 = все реплики, 0.5 = каждая вторая, 0 = молчат."
                    }
                },
                {
                    "0_General/DebugLabels",
                    new string[]
                    {
                        "Отладка: кто что делает",
                        "Над каждым бойцом написан его текущий режим (отход, укрытие, контратака...)."
                    }
                },
                {
                    "0_General/ToggleKey",
                    new string[]
                    {
                        "Клавиша вкл/выкл мода",
                        ""
                    }
                },
                {
                    "0_General/DebugKey",
                    new string[]
                    {
                        "Клавиша отладки",
                        ""
                    }
                },
                {
                    "0_General/MenuKey",
                    new string[]
                    {
                        "Клавиша этого меню",
                        ""
                    }
                },
                {
                    "0_General/ShowMenuOnStart",
                    new string[]
                    {
                        "Показать подсказку с клавишами при следующем запуске",
                        "Само выключается после показа."
                    }
                },
                {
                    "0_General/ThinkInterval",
                    new string[]
                    {
                        "Частота мышления (сек)",
                        "Как часто бойцы принимают решения. Меньше - умнее, но тяжелее для ПК."
                    }
                },
                {
                    "1_Targeting/Enabled",
                    new string[]
                    {
                        "Умный выбор целей",
                        "Помогают своим, бьют группой, добивают раненых, не толпятся."
                    }
                },
                {
                    "1_Targeting/RetargetInterval",
                    new string[]
                    {
                        "Смена цели (сек)",
                        ""
                    }
                },
                {
                    "1_Targeting/GangUpBonus",
                    new string[]
                    {
                        "Бить группой",
                        ""
                    }
                },
                {
                    "1_Targeting/MeleeCrowdCap",
                    new string[]
                    {
                        "Макс. бойцов на одного врага",
                        ""
                    }
                },
                {
                    "1_Targeting/CrowdPenalty",
                    new string[]
                    {
                        "Штраф за толпу",
                        ""
                    }
                },
                {
                    "1_Targeting/WoundedBonus",
                    new string[]
                    {
                        "Добивать раненых",
                        ""
                    }
                },
                {
                    "1_Targeting/CoverBonus",
                    new string[]
                    {
                        "Прикрывать спины своих",
                        ""
                    }
                },
                {
                    "1_Targeting/CoverRadius",
                    new string[]
                    {
                        "Радиус прикрытия (м)",
                        ""
                    }
                },
                {
                    "1_Targeting/SelfDefenseBonus",
                    new string[]
                    {
                        "Отвечать тому, кто бьёт",
                        ""
                    }
                },
                {
                    "1_Targeting/IsolatedBonus",
                    new string[]
                    {
                        "Охота на одиночек",
                        ""
                    }
                },
                {
                    "1_Targeting/Hysteresis",
                    new string[]
                    {
                        "Держаться своей цели",
                        ""
                    }
                },
                {
                    "1_Targeting/TargetSearchSlack",
                    new string[]
                    {
                        "Дальность поиска целей",
                        ""
                    }
                },
                {
                    "2_Cohesion/Enabled",
                    new string[]
                    {
                        "Отряды держатся вместе",
                        "Лидеры ждут, отставшие догоняют, одиночки идут к своим."
                    }
                },
                {
                    "2_Cohesion/SquadRadius",
                    new string[]
                    {
                        "Радиус отряда (м)",
                        ""
                    }
                },
                {
                    "2_Cohesion/EngageDistance",
                    new string[]
                    {
                        "Дистанция атаки (м)",
                        ""
                    }
                },
                {
                    "2_Cohesion/MinWaitSpeed",
                    new string[]
                    {
                        "Скорость ожидающих",
                        ""
                    }
                },
                {
                    "2_Cohesion/LeashBase",
                    new string[]
                    {
                        "Насколько можно оторваться (м)",
                        ""
                    }
                },
                {
                    "2_Cohesion/RegroupDistance",
                    new string[]
                    {
                        "Дальность сбора к своим (м)",
                        ""
                    }
                },
                {
                    "2_Cohesion/RushThreat",
                    new string[]
                    {
                        "Стрелков до рывка",
                        ""
                    }
                },
                {
                    "3_Flanking/Enabled",
                    new string[]
                    {
                        "Обход врага с боков",
                        "Ближники окружают врага и бьют в бок и спину."
                    }
                },
                {
                    "3_Flanking/FlankRange",
                    new string[]
                    {
                        "Дистанция обхода (м)",
                        ""
                    }
                },
                {
                    "3_Flanking/FlankAngle",
                    new string[]
                    {
                        "Угол обхода (°)",
                        ""
                    }
                },
                {
                    "3_Flanking/FlankWeight",
                    new string[]
                    {
                        "Сила обхода",
                        ""
                    }
                },
                {
                    "3_Flanking/SeparationRadius",
                    new string[]
                    {
                        "Личное пространство (м)",
                        ""
                    }
                },
                {
                    "4_Ranged/Enabled",
                    new string[]
                    {
                        "Умные стрелки",
                        "Прячутся на перезарядке, выглядывают из-за углов, стоят за линией."
                    }
                },
                {
                    "4_Ranged/HideMinReload",
                    new string[]
                    {
                        "Прятаться при перезарядке от (сек)",
                        ""
                    }
                },
                {
                    "4_Ranged/CoverSearchRadius",
                    new string[]
                    {
                        "Поиск укрытия (м)",
                        ""
                    }
                },
                {
                    "4_Ranged/LosSeekDelay",
                    new string[]
                    {
                        "Задержка перед выглядыванием",
                        ""
                    }
                },
                {
                    "5_Comms/Enabled",
                    new string[]
                    {
                        "Все сообщения / связь",
                        "Бойцы зовут на помощь, предупреждают, командиры отдают приказы."
                    }
                },
                {
                    "5_Comms/SpeechBubbles",
                    new string[]
                    {
                        "Текст над головами",
                        "Показывать реплики бойцов."
                    }
                },
                {
                    "5_Comms/ShowTeamStatus",
                    new string[]
                    {
                        "Строка тактики команд",
                        "Строка «Красные: … / Синие: …» в левом верхнем углу."
                    }
                },
                {
                    "5_Comms/MetaTalk",
                    new string[]
                    {
                        "Слова про игру (очень редко)",
                        "«А ведь может быть мы - НПС в какой-то забавной игре...» - не больше раза за бой."
                    }
                },
                {
                    "5_Comms/MetaChance",
                    new string[]
                    {
                        "Шанс слов про игру за бой",
                        "0.05 = 5%."
                    }
                },
                {
                    "5_Comms/BubbleKey",
                    new string[]
                    {
                        "Клавиша реплик",
                        ""
                    }
                },
                {
                    "5_Comms/Chatter",
                    new string[]
                    {
                        "Болтовня",
                        "Доклады, шутки, разговоры на марше и в бою."
                    }
                },
                {
                    "5_Comms/SadTalk",
                    new string[]
                    {
                        "Грустные сообщения",
                        "Тоска по дому, «иди в пекари», раненые и скорбь по погибшим."
                    }
                },
                {
                    "5_Comms/PreBattleTalk",
                    new string[]
                    {
                        "Разговоры при расстановке",
                        "Болтовня, пока ты ставишь армию."
                    }
                },
                {
                    "5_Comms/HoarseSpeech",
                    new string[]
                    {
                        "Речь ломается от ран",
                        "Чем меньше здоровья - тем обрывистее речь и бледнее текст."
                    }
                },
                {
                    "5_Comms/SmartRadio",
                    new string[]
                    {
                        "Тактическая рация",
                        "Доклады о врагах, направлениях, обходах."
                    }
                },
                {
                    "5_Comms/HearRadius",
                    new string[]
                    {
                        "Слышимость крика (м)",
                        ""
                    }
                },
                {
                    "5_Comms/SightRadius",
                    new string[]
                    {
                        "Видимость сигнала (м)",
                        ""
                    }
                },
                {
                    "5_Comms/HelpBonus",
                    new string[]
                    {
                        "Сила отклика на помощь",
                        ""
                    }
                },
                {
                    "5_Comms/MaxHelpers",
                    new string[]
                    {
                        "Макс. помощников на зов",
                        ""
                    }
                },
                {
                    "5_Comms/ShoutCooldown",
                    new string[]
                    {
                        "Пауза между криками (сек)",
                        ""
                    }
                },
                {
                    "6_Tactics/Enabled",
                    new string[]
                    {
                        "Командир и тактики",
                        "Штурм, наступление, наковальня, оборона - по соотношению сил."
                    }
                },
                {
                    "6_Tactics/CommonSense",
                    new string[]
                    {
                        "Здравый смысл",
                        "Один на открытом месте - бежит в лучшую точку."
                    }
                },
                {
                    "6_Tactics/OutnumberedFallback",
                    new string[]
                    {
                        "Отступление от толпы",
                        "Видя много врагов, заранее отходят."
                    }
                },
                {
                    "6_Tactics/GroupFallback",
                    new string[]
                    {
                        "Отходить вместе",
                        "Соседи отступают вместе с ним, а не по одному."
                    }
                },
                {
                    "6_Tactics/CounterAttack",
                    new string[]
                    {
                        "Контратака",
                        "После отхода собираются и бьют, если есть шанс."
                    }
                },
                {
                    "6_Tactics/Cockiness",
                    new string[]
                    {
                        "Шанс переоценить себя",
                        "Вероятность, что боец не отступит от толпы (0.3 = 30%)."
                    }
                },
                {
                    "6_Tactics/MultiDirectionAttack",
                    new string[]
                    {
                        "Атака с разных сторон",
                        "Отвлекающий отряд + удар с фланга."
                    }
                },
                {
                    "6_Tactics/WoundedRetreat",
                    new string[]
                    {
                        "Отход раненых",
                        "Тяжело раненые отходят к своим."
                    }
                },
                {
                    "6_Tactics/CavalryHammer",
                    new string[]
                    {
                        "Удар кавалерии",
                        "Конница обходит и бьёт во фланг/тыл."
                    }
                },
                {
                    "6_Tactics/AssaultRatio",
                    new string[]
                    {
                        "Порог штурма",
                        ""
                    }
                },
                {
                    "6_Tactics/DefendRatio",
                    new string[]
                    {
                        "Порог обороны",
                        ""
                    }
                },
                {
                    "6_Tactics/AnvilRangedShare",
                    new string[]
                    {
                        "Доля стрелков для «наковальни»",
                        ""
                    }
                },
                {
                    "6_Tactics/HoldMaxTime",
                    new string[]
                    {
                        "Макс. ожидание (сек)",
                        ""
                    }
                },
                {
                    "7_Formation/Enabled",
                    new string[]
                    {
                        "Строй армии",
                        "Щиты впереди, стрелки за ними, кавалерия на крыльях."
                    }
                },
                {
                    "7_Formation/BoundingOverwatch",
                    new string[]
                    {
                        "Перекаты (одни бегут, другие прикрывают)",
                        ""
                    }
                },
                {
                    "7_Formation/FrontSpacing",
                    new string[]
                    {
                        "Интервал в шеренге (м)",
                        ""
                    }
                },
                {
                    "7_Formation/RowGap",
                    new string[]
                    {
                        "Расстояние между шеренгами (м)",
                        ""
                    }
                },
                {
                    "7_Formation/MaxRowWidth",
                    new string[]
                    {
                        "Бойцов в шеренге",
                        ""
                    }
                },
                {
                    "7_Formation/FormUpTime",
                    new string[]
                    {
                        "Время построения (сек)",
                        ""
                    }
                },
                {
                    "7_Formation/AdvanceSpeed",
                    new string[]
                    {
                        "Скорость марша (м/с)",
                        ""
                    }
                },
                {
                    "7_Formation/ChargeDistance",
                    new string[]
                    {
                        "Дистанция атаки строем (м)",
                        ""
                    }
                },
                {
                    "7_Formation/MeleeEngageRadius",
                    new string[]
                    {
                        "Выход ближников из строя (м)",
                        ""
                    }
                },
                {
                    "7_Formation/ShieldEngageRadius",
                    new string[]
                    {
                        "Выход щитовиков из строя (м)",
                        ""
                    }
                },
                {
                    "7_Formation/Tether",
                    new string[]
                    {
                        "Возврат в строй (м)",
                        ""
                    }
                },
                {
                    "7_Formation/HoldNoTargetTime",
                    new string[]
                    {
                        "Стоять без целей (сек)",
                        ""
                    }
                },
                {
                    "7_Formation/BoundRange",
                    new string[]
                    {
                        "Начало перекатов (м)",
                        ""
                    }
                },
                {
                    "7_Formation/BoundDistance",
                    new string[]
                    {
                        "Длина переката (м)",
                        ""
                    }
                },
                {
                    "7_Formation/ShieldHealth",
                    new string[]
                    {
                        "Здоровье «тяжёлого» бойца",
                        ""
                    }
                },
                {
                    "8_Movement/EdgeGuard",
                    new string[]
                    {
                        "Не падать с высоты",
                        "Не сходят с обрывов, крыш и стен: останавливаются или идут вдоль края."
                    }
                },
                {
                    "8_Movement/EdgeDrop",
                    new string[]
                    {
                        "Опасная высота (м)",
                        "Перепад, который считается обрывом."
                    }
                },
                {
                    "6_Tactics/Adaptation",
                    new string[]
                    {
                        "Адаптация к тактике врага",
                        "Замечают, что враг часто делает в этом бою (обстрел издалека, взрывы, набеги на стрелков, обходы с тыла), и противодействуют. В следующем бою забывают."
                    }
                },
                {
                    "6_Tactics/SmallGroupsOnBigMaps",
                    new string[]
                    {
                        "Малые группы на больших картах",
                        "Если армии далеко друг от друга, делятся на группы по 2-3 бойца, идут своими путями и прибегают на помощь."
                    }
                },
                {
                    "4_Ranged/SuppressionFire",
                    new string[]
                    {
                        "Огонь на подавление",
                        "Стрелки держат под огнём место, где спрятался враг. Кого обстреливают плотно - прижат: лежит и не высовывается, а свои бойцы ближнего боя бегут на прижатого врага."
                    }
                },
                {
                    "6_Tactics/PunishReload",
                    new string[]
                    {
                        "Наказывать перезарядку",
                        "Враг с медленным оружием выстрелил - кричат \"перезаряжается!\": стрелки сразу выглядывают, ближний бой бежит на него."
                    }
                },
                {
                    "9_Cover/Crossfire",
                    new string[]
                    {
                        "Перекрёстный огонь",
                        "Стрелки выбирают укрытие под другим углом к тому же врагу, чем товарищи, чтобы одна стена не спасала его от обоих."
                    }
                },
                {
                    "8_Movement/DangerZones",
                    new string[]
                    {
                        "Опасные зоны",
                        "Помнят простреливаемые места; открытое место под огнём перебегают по одному, бегом, остальные ждут."
                    }
                },
                {
                    "6_Tactics/Bait",
                    new string[]
                    {
                        "Приманка",
                        "Рядом с долгой засадой кто-то выбегает показаться и убегает обратно - выманивает врага под засаду."
                    }
                },
                {
                    "6_Tactics/RearGuardRetreat",
                    new string[]
                    {
                        "Арьергард при отходе",
                        "Когда группа отходит, один (лучше стрелок) остаётся на пару секунд прикрыть остальных."
                    }
                },
                {
                    "6_Tactics/SquadSiege",
                    new string[]
                    {
                        "Осада (засада отряда)",
                        "Отряд, который знает, что враг идёт, прячется: каждый в своё укрытие, огонь не открывают. По сигналу бьют все разом - когда враг в зоне поражения и не видит их, занят боем, перезаряжается или подошёл вплотную. Если отряд раскрыли - огонь сразу."
                    }
                },
                {
                    "6_Tactics/SiegeChance",
                    new string[]
                    {
                        "Шанс осады",
                        "Как часто отряд решает сесть в осаду, когда есть возможность. В обороне чаще."
                    }
                },
                {
                    "6_Tactics/SiegeTime",
                    new string[]
                    {
                        "Сколько ждать в осаде (сек)",
                        "Если враг так и не пришёл - отряд встаёт и идёт дальше."
                    }
                },
                {
                    "8_Movement/StairAssist",
                    new string[]
                    {
                        "Помощь на лестницах",
                        "На лестнице шагающая нога поднимается выше следующей ступеньки, таз немного подтягивается вверх, и боец на мгновение не может споткнуться и упасть. Для всех юнитов обеих сторон."
                    }
                },
                {
                    "5_Comms/RedTalk",
                    new string[]
                    {
                        "Реплики красных",
                        "Показывать, что говорят красные. Выкл - красные молчат (тактика у них работает как обычно)."
                    }
                },
                {
                    "5_Comms/BlueTalk",
                    new string[]
                    {
                        "Реплики синих",
                        "Показывать, что говорят синие. Выкл - синие молчат (тактика у них работает как обычно)."
                    }
                },
                {
                    "5_Comms/BlockCinematicOverhaulCallouts",
                    new string[]
                    {
                        "Глушить реплики Cinematic Overhaul",
                        "Если установлен мод TABS Cinematic Overhaul, его фразы над головами бойцов не показываются, чтобы бойцы не говорили дважды."
                    }
                },
                {
                    "5_Comms/ReplaceCinematicOverhaulCallouts",
                    new string[]
                    {
                        "Наши фразы вместо его",
                        "Вместо заглушённой фразы Cinematic Overhaul боец говорит нашу на ту же тему (ранение, убил, отход, укрытие...)."
                    }
                },
                {
                    "16_Fire/BurnTalk",
                    new string[]
                    {
                        "Реплики горящих",
                        "Боец, которого поджёг огонь игры, кричит об этом, товарищи рядом реагируют, а когда огонь погаснет, он об этом скажет. Огонь узнаётся по самому эффекту (горит со временем, с пламенем), а не по названию - работает и с огнём из других модов."
                    }
                },
                {
                    "16_Fire/FireShooterPerch",
                    new string[]
                    {
                        "Огневые стрелки на высоте",
                        "Бойцы с огненным оружием (например, огненный лук скелета-лучника) занимают высокое место с широким обзором и сидят там несколько минут. С места с плохим обзором уходят на другое. Огненное оружие мод находит по тому, что делает его снаряд (поджигает при попадании), так что узнаются и пушки из других модов."
                    }
                },
                {
                    "16_Fire/PerchHeight",
                    new string[]
                    {
                        "Высота позиции (м)",
                        "На сколько метров место огневого стрелка должно быть выше земли вокруг него. 0 = любое место с хорошим обзором."
                    }
                },
                {
                    "16_Fire/CampMinSeconds",
                    new string[]
                    {
                        "Сидеть на месте, от (с)",
                        "Самое короткое время на одной позиции. 180 = 3 минуты."
                    }
                },
                {
                    "16_Fire/CampMaxSeconds",
                    new string[]
                    {
                        "Сидеть на месте, до (с)",
                        "Самое долгое время на одной позиции. 360 = 6 минут."
                    }
                },
                {
                    "16_Fire/CrowdsOnly",
                    new string[]
                    {
                        "Огнём только по толпам",
                        "Огневые стрелки бьют только по скоплениям. По одиночке, паре или тройке - только в крайнем случае: враг рядом, по нему попадают, врагов осталось мало или толпы долго нет."
                    }
                },
                {
                    "16_Fire/CrowdSize",
                    new string[]
                    {
                        "Сколько врагов - толпа",
                        "Сколько врагов рядом друг с другом считаются толпой."
                    }
                },
                {
                    "16_Fire/CrowdRadius",
                    new string[]
                    {
                        "Радиус толпы (м)",
                        "В каком радиусе враги считаются одной толпой."
                    }
                },
                {
                    "16_Fire/MaxWaitSeconds",
                    new string[]
                    {
                        "Ждать толпу не дольше (с)",
                        "Если толпы нет так долго, огневой стрелок стреляет по тому, что есть."
                    }
                },
                {
                    "4_Ranged/BetterArcAim",
                    new string[]
                    {
                        "Прицел с учётом высоты",
                        "Стрелки с навесным оружием (луки, арбалеты...) учитывают разницу высот: сверху больше не перелетают, снизу не недолетают."
                    }
                },
                {
                    "4_Ranged/RoofShooters",
                    new string[]
                    {
                        "Стрелки на крышах",
                        "Стрелки на крышах и других высотах (и те, кого туда поставила карта или игрок) остаются наверху и стреляют вниз, а не слезают. Если цель внизу закрыта краем - подходят к краю и перегибаются. Пока рядом слышна стрельба, вниз не спускаются."
                    }
                },
                {
                    "4_Ranged/RoofClimbWhenIdle",
                    new string[]
                    {
                        "Без боя - наверх",
                        "Стрелок, которому нечего делать (враг не в досягаемости, давно не стрелял, рядом не слышно стрельбы), ищет рядом высокое место и забирается туда."
                    }
                },
                {
                    "4_Ranged/RoofHeight",
                    new string[]
                    {
                        "Высота крыши (м)",
                        "На сколько метров место должно быть выше земли вокруг, чтобы считаться высоким."
                    }
                },
                {
                    "4_Ranged/RoofLean",
                    new string[]
                    {
                        "Наклон вниз",
                        "Насколько сильно стрелок наверху наклоняется к цели внизу (0 - не наклоняется)."
                    }
                },
                {
                    "4_Ranged/RoofIdleSeconds",
                    new string[]
                    {
                        "Ожидание до подъёма (с)",
                        "Сколько секунд стрелку должно быть нечего делать, прежде чем он полезет наверх."
                    }
                },
                {
                    "4_Ranged/RoofSearchRadius",
                    new string[]
                    {
                        "Радиус поиска высоты (м)",
                        "Как далеко стрелок ищет высокое место, чтобы забраться."
                    }
                },
                {
                    "4_Ranged/RoofHearSeconds",
                    new string[]
                    {
                        "Слышна стрельба (с)",
                        "Если рядом стреляли не дольше столько секунд назад, стрелок внизу не лезет наверх, а стрелок наверху не спускается."
                    }
                },
                {
                    "4_Ranged/RoofWaitSeconds",
                    new string[]
                    {
                        "Ждать наверху (с)",
                        "Сколько секунд стрелок наверху ждёт врагов, которые известны, но далеко, прежде чем спуститься в бой. Пока рядом слышна стрельба, отсчёт не идёт."
                    }
                },
                {
                    "11_Weapons/ReloadBash",
                    new string[]
                    {
                        "Бить при перезарядке",
                        "Стрелок, у которого перезаряжается оружие, бьёт врага рядом прикладом или кулаками, а не стоит и ждёт."
                    }
                },
                {
                    "11_Weapons/BashRange",
                    new string[]
                    {
                        "Дистанция удара (м)",
                        "Насколько близко должен быть враг, чтобы ударить."
                    }
                },
                {
                    "11_Weapons/BashDamage",
                    new string[]
                    {
                        "Урон удара",
                        "Урон удара прикладом у бойца средней цены. Кулак бьёт на 60% от этого."
                    }
                },
                {
                    "11_Weapons/BashByStrength",
                    new string[]
                    {
                        "Урон по силе бойца",
                        "Урон удара зависит от силы бойца (его цены по сравнению со средним юнитом): дорогие бьют сильнее, дешёвые слабее."
                    }
                },
                {
                    "11_Weapons/BashAvgCost",
                    new string[]
                    {
                        "Цена среднего бойца",
                        "Боец такой цены бьёт ровно с уроном из «Урон удара». Вдвое дороже - примерно в 1.6 раза сильнее."
                    }
                },
                {
                    "11_Weapons/BashStrengthMin",
                    new string[]
                    {
                        "Множитель самых слабых",
                        "Во сколько раз от обычного бьют самые дешёвые бойцы (не меньше этого)."
                    }
                },
                {
                    "11_Weapons/BashStrengthMax",
                    new string[]
                    {
                        "Множитель самых сильных",
                        "Во сколько раз от обычного бьют самые дорогие бойцы (не больше этого)."
                    }
                },
                {
                    "11_Weapons/BashForce",
                    new string[]
                    {
                        "Сила отталкивания",
                        "Насколько сильно удар отталкивает врага. 0 = не отталкивает."
                    }
                },
                {
                    "11_Weapons/BashCooldown",
                    new string[]
                    {
                        "Пауза между ударами (с)",
                        "Сколько секунд должно пройти между двумя ударами."
                    }
                },
                {
                    "11_Weapons/BashMinReload",
                    new string[]
                    {
                        "Бить, если до конца перезарядки (с)",
                        "Боец бьёт, только если перезарядка продлится ещё хотя бы столько секунд. Иначе он лучше дождётся выстрела."
                    }
                },
                {
                    "11_Weapons/BashWeaponChance",
                    new string[]
                    {
                        "Шанс ударить оружием",
                        "Как часто бьют прикладом, а не кулаками. 1 = всегда прикладом, 0 = всегда кулаками."
                    }
                },
                {
                    "12_Player/PlayerBash",
                    new string[]
                    {
                        "Удар игрока",
                        "Боец, в которого ты вселился, бьёт врага перед собой на клавишу (по умолчанию B)."
                    }
                },
                {
                    "12_Player/PlayerBashKey",
                    new string[]
                    {
                        "Клавиша удара",
                        "Клавиша, которой бьёт боец, в которого ты вселился."
                    }
                },
                {
                    "12_Player/PlayerBashOnlyReload",
                    new string[]
                    {
                        "Бить только при перезарядке",
                        "Удар работает, только пока перезаряжается оружие стрелка. Ближники и безоружные бьют всегда."
                    }
                },
                {
                    "8_Movement/StairStepByStep",
                    new string[]
                    {
                        "По лестнице шаг за шагом",
                        "Наверх по лестнице с остановками: шаг, короткая пауза, следующий шаг... до самого верха. Если враг рядом или по бойцу попали - идёт без остановок."
                    }
                },
                {
                    "8_Movement/StairPauseMs",
                    new string[]
                    {
                        "Пауза на ступеньке (мс)",
                        "Сколько миллисекунд боец стоит на ступеньке перед следующим шагом. 900 = почти секунда."
                    }
                },
                {
                    "8_Movement/StairStepsPerPause",
                    new string[]
                    {
                        "Шагов между паузами",
                        "Сколько ступенек боец проходит между двумя остановками."
                    }
                },
                {
                    "8_Movement/StairPaceEnemyRange",
                    new string[]
                    {
                        "Без пауз, если враг ближе (м)",
                        "Если враг ближе этого расстояния, боец идёт по лестнице без остановок. 0 = останавливаться всегда."
                    }
                },
                {
                    "8_Movement/Unstick",
                    new string[]
                    {
                        "Выбираться, если застрял",
                        "Боец, который хочет идти, но застрял (между камней, в щели, у стены), выбирается: сначала пробует другой путь, потом вылезает, потом подходит напарник и вытаскивает его."
                    }
                },
                {
                    "8_Movement/NoCrowding",
                    new string[]
                    {
                        "Не толпиться",
                        "Бойцы не сбиваются в кучу в одной точке: если несколько идут в одно место, каждый занимает своё рядом, а зажатый между своими отходит в сторону."
                    }
                },
                {
                    "6_Tactics/NoFreezeInFight",
                    new string[]
                    {
                        "Без заминок в бою",
                        "Боец не стоит столбом по приказу тактики (укрытие, перебежка, ожидание), если враг рядом или по нему попадают: остановка отменяется, и он дерётся. Стрелок, который стоит и стреляет, не трогается."
                    }
                },
                {
                    "8_Movement/StairAssistStrength",
                    new string[]
                    {
                        "Сила помощи на лестницах",
                        "Насколько сильно поднимать ноги на ступеньках. Если юниты подпрыгивают - уменьши, если всё ещё запинаются - увеличь."
                    }
                },
                {
                    "8_Movement/Roaming",
                    new string[]
                    {
                        "Прочёсывание местности",
                        "Если никто в отряде не знает, где враг, отряд ищет его по случайным маршрутам (чаще в сторону врага и туда, где ещё не были), проверяет углы и не задерживается в тупиках. Не в обороне и не в осаде."
                    }
                },
                {
                    "8_Movement/HighPositions",
                    new string[]
                    {
                        "Позиции на высоте",
                        "На крышах, башнях и скалах держатся у стен и парапетов, а не у края. Не стоят толпой: каждый занимает свою точку, стрелки - ту, откуда видно врага."
                    }
                },
                {
                    "14_CQB/Enabled",
                    new string[]
                    {
                        "Тактика узких мест",
                        "Коридоры, переулки, проходы между домами: работают как штурмовая группа. Выключено - всё в этом разделе не работает."
                    }
                },
                {
                    "14_CQB/Stack",
                    new string[]
                    {
                        "Стек у входа",
                        "Перед выходом из прохода к врагу ждут пару секунд напарника и заходят вместе, а не по одному."
                    }
                },
                {
                    "14_CQB/Entry",
                    new string[]
                    {
                        "Не стоять в дверях",
                        "Проход пробегают без остановки и расходятся по углам крест-накрест: первый в одну сторону, второй в другую. Секунду держат свой сектор: «Чисто!» или «Контакт!»."
                    }
                },
                {
                    "14_CQB/SliceThePie",
                    new string[]
                    {
                        "Срезка угла",
                        "Перед боковым поворотом прижимаются к дальней стене и идут медленно - видят за угол раньше, чем их."
                    }
                },
                {
                    "14_CQB/NoCrowding",
                    new string[]
                    {
                        "Не толпиться в тесноте",
                        "Если товарищ уже дерётся в узком проходе, бойцы ближнего боя ждут за его спиной и сменяют его, если он упал."
                    }
                },
                {
                    "14_CQB/RearCheck",
                    new string[]
                    {
                        "Замыкающий смотрит назад",
                        "Последний в группе иногда оборачивается: «Тыл чист!» или «Сзади!»."
                    }
                },
                {
                    "15_Mentor/Enabled",
                    new string[]
                    {
                        "Навыки Наставника",
                        "Бойцы ближнего боя получают приёмы ванильного Наставника: парирование, уклонение, контратаку. Чем дороже юнит, тем лучше он ими владеет. Действует со следующего боя."
                    }
                },
                {
                    "15_Mentor/MidCost",
                    new string[]
                    {
                        "Средняя цена",
                        "Юнит такой цены владеет навыками наполовину, вдвое дороже - в полную силу, дешевле - хуже."
                    }
                },
                {
                    "15_Mentor/MinSkill",
                    new string[]
                    {
                        "Навык самых дешёвых",
                        "Насколько хорошо владеют приёмами самые дешёвые (1 = как Наставник)."
                    }
                },
                {
                    "15_Mentor/MaxSkill",
                    new string[]
                    {
                        "Навык самых дорогих",
                        "Потолок для дорогих юнитов (1 = как Наставник, больше - лучше него)."
                    }
                },
                {
                    "15_Mentor/Strength",
                    new string[]
                    {
                        "Общая сила навыков",
                        "Умножает навык всем сразу."
                    }
                },
                {
                    "15_Mentor/NoSkillBelowCost",
                    new string[]
                    {
                        "Без навыков дешевле чем",
                        "Юниты дешевле этой цены не получают приёмы совсем (0 = получают все)."
                    }
                },
                {
                    "15_Mentor/VanillaUnits",
                    new string[]
                    {
                        "Обычные юниты игры",
                        "Давать навыки юнитам из самой игры."
                    }
                },
                {
                    "15_Mentor/ModdedUnits",
                    new string[]
                    {
                        "Юниты из модов и свои",
                        "Давать навыки юнитам из других модов и созданным в редакторе юнитов."
                    }
                },
                {
                    "15_Mentor/OnlySmartSide",
                    new string[]
                    {
                        "Только стороне с умным ИИ",
                        "Навыки получает только сторона, у которой включён Tactical Squads, - честное сравнение с обычным ИИ."
                    }
                },
                {
                    "14_CQB/TightWidth",
                    new string[]
                    {
                        "Ширина узкого места (м)",
                        "Проход уже этой ширины считается узким. Больше - тактика включается чаще, в том числе на улицах."
                    }
                },
                {
                    "9_Cover/UnexpectedAngles",
                    new string[]
                    {
                        "Неожиданные углы",
                        "Выглядывают из углов, куда враг не смотрит, ждут, пока отвернётся, иногда стреляют с колена и меняют угол после пары выстрелов."
                    }
                },
                {
                    "9_Cover/EnemyMemory",
                    new string[]
                    {
                        "Память о враге (сек)",
                        "Сколько помнят, где видели или слышали врага (или что сказал товарищ рядом, до 4 м)."
                    }
                },
                {
                    "9_Cover/CornerAmbushChance",
                    new string[]
                    {
                        "Шанс засады у угла",
                        "Шанс, что стрелок сам решит держать угол и ждать врага, а не выглядывать."
                    }
                },
                {
                    "9_Cover/CornerAmbushTime",
                    new string[]
                    {
                        "Сколько держат засаду (сек)",
                        "В среднем; каждая засада от половины до полутора этого времени. 120 = около 2 минут."
                    }
                },
                {
                    "10_Wounded/BuddyAid",
                    new string[]
                    {
                        "Напарник спасает своего",
                        "В двойках-тройках напарник первым бежит к раненому (даже под огнём), тащит сильнее медика и лечит."
                    }
                },
                {
                    "6_Tactics/SmallGroupTactics",
                    new string[]
                    {
                        "Тактики малых групп",
                        "Засада, перебежки парой (один бежит - другие прикрывают), помощь с фланга, отход к своим, когда шансов нет."
                    }
                },
                {
                    "6_Tactics/BigMapDistance",
                    new string[]
                    {
                        "Большая карта - с какой дистанции (м)",
                        "Расстояние между армиями в начале боя."
                    }
                },
                {
                    "6_Tactics/GroupSpacing",
                    new string[]
                    {
                        "Расстояние между группами (м)",
                        ""
                    }
                },
                {
                    "6_Tactics/GroupHelpRadius",
                    new string[]
                    {
                        "Радиус помощи (м)",
                        "Группы ближе этого бегут на помощь попавшим в беду."
                    }
                },
                {
                    "6_Tactics/AdaptSpeed",
                    new string[]
                    {
                        "Скорость обучения",
                        "Больше = быстрее замечают повторяющуюся тактику."
                    }
                },
                {
                    "4_Ranged/ShootPosture",
                    new string[]
                    {
                        "Пригибаться / ложиться при стрельбе",
                        "Стрелки стреляют с колена, а если оружие позволяет (ружья, арбалеты) - лёжа."
                    }
                },
                {
                    "4_Ranged/ProneCover",
                    new string[]
                    {
                        "Ложиться за укрытием",
                        "Под обстрелом залегают за камнем, бугром или низкой стеной, привстают на колено для выстрела и снова ложатся."
                    }
                },
                {
                    "4_Ranged/ProneChance",
                    new string[]
                    {
                        "Доля стрелков, что ложатся",
                        "Под сильным обстрелом ложатся все, у кого подходит оружие."
                    }
                },
                {
                    "4_Ranged/PostureStrength",
                    new string[]
                    {
                        "Сила приседания/залегания",
                        "Насколько сильно тянет тело вниз (0 = выкл)."
                    }
                },
                {
                    "8_Movement/ShortRushes",
                    new string[]
                    {
                        "Перебежки под огнём",
                        "Под обстрелом идут короткими быстрыми рывками с короткими остановками."
                    }
                },
                {
                    "8_Movement/RushPause",
                    new string[]
                    {
                        "Длина остановок между рывками",
                        "Множитель паузы: 1 = 0.4-1 с."
                    }
                },
                {
                    "4_Ranged/HighGround",
                    new string[]
                    {
                        "Занимать высоту",
                        "Стрелки забираются на ближайший холм, откуда видно цель."
                    }
                },
                {
                    "4_Ranged/PickShotMoment",
                    new string[]
                    {
                        "Выбирать момент выстрела",
                        "Не стреляют, когда спотыкаются, ствол ещё не на цели, цель летит или сцепилась со своими, впереди холм. Сам прицел не меняется."
                    }
                },
                {
                    "4_Ranged/ShotPatience",
                    new string[]
                    {
                        "Терпение стрелка (сек)",
                        "Сколько максимум ждать лучшего момента, потом стрелять всё равно."
                    }
                },
                {
                    "8_Movement/Dodge",
                    new string[]
                    {
                        "Уклонение от снарядов",
                        ""
                    }
                },
                {
                    "8_Movement/DodgeChance",
                    new string[]
                    {
                        "Шанс уклониться",
                        ""
                    }
                },
                {
                    "8_Movement/AllyAvoidance",
                    new string[]
                    {
                        "Не стрелять по своим / обходить своих",
                        ""
                    }
                },
                {
                    "9_Cover/Enabled",
                    new string[]
                    {
                        "Укрытия за стенами",
                        "Стрелки стреляют из-за стен, пехота ждёт за ними."
                    }
                },
                {
                    "9_Cover/SearchRadius",
                    new string[]
                    {
                        "Поиск стены (м)",
                        ""
                    }
                },
                {
                    "9_Cover/LeanStrength",
                    new string[]
                    {
                        "Наклон при выглядывании",
                        ""
                    }
                },
                {
                    "10_Wounded/Enabled",
                    new string[]
                    {
                        "Раненые и спасение",
                        "Тяжело раненые падают живыми, друзья их вытаскивают."
                    }
                },
                {
                    "10_Wounded/FieldMedics",
                    new string[]
                    {
                        "Полевые медики",
                        "Медик на каждые ~5 бойцов, бегут на зов «Медик!»."
                    }
                },
                {
                    "10_Wounded/Evacuation",
                    new string[]
                    {
                        "Вынос раненых в тыл",
                        "В большой армии один боец просит прикрыть, утаскивает раненого далеко от фронта и лечит там."
                    }
                },
                {
                    "10_Wounded/EvacMinTeam",
                    new string[]
                    {
                        "Мин. размер армии для выноса",
                        ""
                    }
                },
                {
                    "10_Wounded/Crawl",
                    new string[]
                    {
                        "Раненые ползут",
                        ""
                    }
                },
                {
                    "10_Wounded/CrawlSpeed",
                    new string[]
                    {
                        "Скорость ползания",
                        ""
                    }
                },
                {
                    "10_Wounded/MaxHeals",
                    new string[]
                    {
                        "Лечений за жизнь",
                        ""
                    }
                },
                {
                    "10_Wounded/WoundThreshold",
                    new string[]
                    {
                        "Порог падения (здоровье)",
                        ""
                    }
                },
                {
                    "10_Wounded/HelpThreshold",
                    new string[]
                    {
                        "Порог «нужна помощь»",
                        ""
                    }
                },
                {
                    "10_Wounded/SelfAidTime",
                    new string[]
                    {
                        "Самоперевязка (сек)",
                        ""
                    }
                },
                {
                    "10_Wounded/DownChance",
                    new string[]
                    {
                        "Шанс упасть раненым",
                        ""
                    }
                },
                {
                    "10_Wounded/BleedOutTime",
                    new string[]
                    {
                        "Время до смерти без помощи (сек)",
                        ""
                    }
                },
                {
                    "10_Wounded/ReviveTime",
                    new string[]
                    {
                        "Время поднять раненого (сек)",
                        ""
                    }
                },
                {
                    "10_Wounded/RescueRadius",
                    new string[]
                    {
                        "Дальность спасения (м)",
                        ""
                    }
                },
                {
                    "10_Wounded/HealAmount",
                    new string[]
                    {
                        "Лечение от друга",
                        ""
                    }
                },
                {
                    "10_Wounded/SelfAidAmount",
                    new string[]
                    {
                        "Лечение самоперевязкой",
                        ""
                    }
                },
                {
                    "11_Weapons/PickUp",
                    new string[]
                    {
                        "Подбирать оружие",
                        "Безоружные ищут оружие на земле."
                    }
                },
                {
                    "11_Weapons/UpgradeWeapon",
                    new string[]
                    {
                        "Брать оружие посильнее",
                        "Раз в 1-6 минут осматриваются и меняют своё оружие на заметно более сильное с земли (любое, из игры или модов)."
                    }
                },
                {
                    "11_Weapons/SearchRadius",
                    new string[]
                    {
                        "Поиск оружия (м)",
                        ""
                    }
                },
                {
                    "11_Weapons/FixTwistedWeapon",
                    new string[]
                    {
                        "Ровный хват оружия",
                        "Если оружие уехало вбок, назад или перевернулось, его мягко возвращают в руки как надо. Луки и ружья при этом могут целиться вверх и вниз. Сильно перекрученное перехватывают твёрдо (не чаще раза в 15 сек). Работает и у юнита, которым управляешь ты."
                    }
                },
                {
                    "12_Player/Enabled",
                    new string[]
                    {
                        "Действия игрока",
                        "Подбор оружия, лечение и перетаскивание раненых, когда управляешь бойцом."
                    }
                },
                {
                    "12_Player/ShowHelp",
                    new string[]
                    {
                        "Подсказка внизу слева",
                        "Панелька с клавишами и кнопкой настроек."
                    }
                },
                {
                    "12_Player/InteractKey",
                    new string[]
                    {
                        "Клавиша взаимодействия",
                        ""
                    }
                },
                {
                    "12_Player/DragKey",
                    new string[]
                    {
                        "Клавиша тащить раненого",
                        ""
                    }
                },
                {
                    "12_Player/HelpKey",
                    new string[]
                    {
                        "Клавиша подсказки",
                        ""
                    }
                },
                {
                    "12_Player/HealAmount",
                    new string[]
                    {
                        "Твоё лечение",
                        ""
                    }
                },
                {
                    "13_Commands/CoverMe",
                    new string[]
                    {
                        "«Прикройте!»",
                        ""
                    }
                },
                {
                    "13_Commands/FollowMe",
                    new string[]
                    {
                        "«За мной!»",
                        ""
                    }
                },
                {
                    "13_Commands/FireAtMyTarget",
                    new string[]
                    {
                        "«Огонь по моей цели!»",
                        ""
                    }
                },
                {
                    "13_Commands/HoldPosition",
                    new string[]
                    {
                        "«Держать позицию!»",
                        ""
                    }
                },
                {
                    "13_Commands/Medic",
                    new string[]
                    {
                        "«Медик!»",
                        ""
                    }
                },
                {
                    "13_Commands/Charge",
                    new string[]
                    {
                        "«В атаку!»",
                        ""
                    }
                },
                {
                    "13_Commands/AtEase",
                    new string[]
                    {
                        "«Вольно!»",
                        ""
                    }
                }
            };
            // Longer Russian hints keyed by the same "section/Name" strings. Each key here also
            // appears in s_optRu, though many s_optRu keys have no hint. Several hints give worked
            // values. MinWaitSpeed says 0.25 means four times slower. TargetSearchSlack says only
            // enemies within nearest distance plus the setting count, so a nearest of 10 m with
            // slack 5 allows up to 15 m. DownChance says 0.6 means 60%.
            s_hintRu = new Dictionary<string, string>
            {
                {
                    "1_Targeting/RetargetInterval",
                    "Как часто (в секундах) боец заново выбирает, кого бить."
                },
                {
                    "1_Targeting/GangUpBonus",
                    "Насколько охотно бьют врага, на которого уже напали свои: бойцы атакуют группой."
                },
                {
                    "1_Targeting/MeleeCrowdCap",
                    "Сколько бойцов ближнего боя на одного обычного врага; лишние ищут другую цель (на больших врагов можно больше)."
                },
                {
                    "1_Targeting/CrowdPenalty",
                    "Насколько не хочется лезть в толпу сверх лимита выше."
                },
                {
                    "1_Targeting/WoundedBonus",
                    "Насколько охотно добивают раненых врагов (чем меньше у врага здоровья, тем сильнее)."
                },
                {
                    "1_Targeting/CoverBonus",
                    "Насколько охотно бьют врага, который напал на соседа. Сильнее, если сосед - стрелок или врага бьют в спину."
                },
                {
                    "1_Targeting/CoverRadius",
                    "На каком расстоянии боец замечает, что соседа надо защитить."
                },
                {
                    "1_Targeting/SelfDefenseBonus",
                    "Насколько охотно отвечают тому, кто бьёт именно их."
                },
                {
                    "1_Targeting/IsolatedBonus",
                    "Насколько охотно нападают на врага, рядом с которым нет его друзей."
                },
                {
                    "1_Targeting/Hysteresis",
                    "Насколько держатся своей цели и не мечутся между врагами."
                },
                {
                    "1_Targeting/TargetSearchSlack",
                    "Рассматриваются только враги не дальше ближайшего + столько метров."
                },
                {
                    "2_Cohesion/SquadRadius",
                    "Бойцы ближе этого расстояния считаются одним отрядом."
                },
                {
                    "2_Cohesion/EngageDistance",
                    "Когда враг ближе этого к отряду, строй ломается и отряд бросается в атаку."
                },
                {
                    "2_Cohesion/MinWaitSpeed",
                    "Насколько замедляются те, кто убежал далеко вперёд от своего отряда (0.25 = в 4 раза медленнее)."
                },
                {
                    "2_Cohesion/LeashBase",
                    "На сколько метров боец может обогнать центр отряда, прежде чем притормозить (больше в большом отряде)."
                },
                {
                    "2_Cohesion/RegroupDistance",
                    "Одиночки (1-2 бойца) идут к своему отряду в этом радиусе, а не атакуют в одиночку."
                },
                {
                    "2_Cohesion/RushThreat",
                    "Если по отряду стреляет столько вражеских стрелков, он перестаёт ждать и бежит в атаку."
                },
                {
                    "3_Flanking/FlankRange",
                    "С какого расстояния до цели начинают её обходить."
                },
                {
                    "3_Flanking/FlankAngle",
                    "Насколько далеко заходят сбоку. 90 = точно в бок, 180 = прямо в спину."
                },
                {
                    "3_Flanking/FlankWeight",
                    "Насколько сильно обход важнее обычного пути (0 - не обходят, 1 - всегда обходят)."
                },
                {
                    "3_Flanking/SeparationRadius",
                    "Свои ближе этого немного расходятся - меньше кучи, больше окружения."
                },
                {
                    "4_Ranged/HideMinReload",
                    "Прячутся, только если до конца перезарядки осталось не меньше стольких секунд."
                },
                {
                    "4_Ranged/CoverSearchRadius",
                    "Как далеко (м) стрелок ищет укрытие на перезарядке."
                },
                {
                    "4_Ranged/LosSeekDelay",
                    "Сколько секунд стрелок ждёт, не видя цель, прежде чем шагнуть в сторону и выглянуть."
                },
                {
                    "5_Comms/HearRadius",
                    "Свои в этом радиусе слышат крик (даже через стены)."
                },
                {
                    "5_Comms/SightRadius",
                    "Свои в этом радиусе замечают жест, если смотрят в ту сторону и видят его."
                },
                {
                    "5_Comms/HelpBonus",
                    "Насколько охотно бьют врага, против которого согласились помочь."
                },
                {
                    "5_Comms/MaxHelpers",
                    "Сколько своих максимум прибегает на один зов о помощи."
                },
                {
                    "5_Comms/ShoutCooldown",
                    "Сколько секунд один боец молчит между криками."
                },
                {
                    "6_Tactics/AssaultRatio",
                    "Если своих сил больше вражеских во столько раз - штурм: без ожидания, широкие обходы."
                },
                {
                    "6_Tactics/DefendRatio",
                    "Если сил меньше этой доли от вражеских - оборона: собраться, держаться, ждать врага."
                },
                {
                    "6_Tactics/AnvilRangedShare",
                    "Если доля стрелков в армии больше этой - «наковальня»: ближний бой прикрывает стрелков и держит врага."
                },
                {
                    "6_Tactics/HoldMaxTime",
                    "Сколько секунд обороняющаяся армия ждёт без боя, потом всё равно идёт вперёд (чтобы обе стороны не стояли вечно)."
                },
                {
                    "7_Formation/FrontSpacing",
                    "Расстояние между соседями в шеренге (м)."
                },
                {
                    "7_Formation/RowGap",
                    "Расстояние между шеренгами (м)."
                },
                {
                    "7_Formation/MaxRowWidth",
                    "Сколько бойцов максимум в одной шеренге; остальные встают в следующие."
                },
                {
                    "7_Formation/FormUpTime",
                    "Сколько секунд максимум строятся в начале боя."
                },
                {
                    "7_Formation/AdvanceSpeed",
                    "С какой скоростью (м/с) идёт строй, держа шеренги."
                },
                {
                    "7_Formation/ChargeDistance",
                    "Армии без большого числа стрелков бросаются в атаку, когда враг ближе этого к первой шеренге."
                },
                {
                    "7_Formation/MeleeEngageRadius",
                    "Бойцы ближнего боя выходят из строя драться с врагом ближе этого расстояния."
                },
                {
                    "7_Formation/ShieldEngageRadius",
                    "Щитовики держат стену и выходят только к врагу ближе этого."
                },
                {
                    "7_Formation/Tether",
                    "Кто погнался за врагом дальше этого от своего места - возвращается в строй."
                },
                {
                    "7_Formation/HoldNoTargetTime",
                    "Если стоящим стрелкам столько секунд не в кого стрелять, строй подходит ближе."
                },
                {
                    "7_Formation/BoundingOverwatch",
                    "У врага армия делится на две группы: одна перебегает вперёд, другая прикрывает огнём, потом меняются."
                },
                {
                    "7_Formation/BoundRange",
                    "Перекаты начинаются, когда враг ближе этого расстояния."
                },
                {
                    "7_Formation/BoundDistance",
                    "Длина одного переката (м)."
                },
                {
                    "7_Formation/ShieldHealth",
                    "Бойцы ближнего боя с таким здоровьем и больше считаются «тяжёлыми» и стоят в первой шеренге, даже без щита."
                },
                {
                    "8_Movement/Dodge",
                    "Бойцы отскакивают в сторону от летящих в них снарядов."
                },
                {
                    "8_Movement/DodgeChance",
                    "Шанс вовремя заметить летящий снаряд (0.7 = 70%, дисциплинированные замечают чаще)."
                },
                {
                    "8_Movement/AllyAvoidance",
                    "Обходят своих, а не толкаются; стрелок отходит в сторону, если свой закрывает линию огня."
                },
                {
                    "9_Cover/SearchRadius",
                    "Как далеко (м) от своего места в строю боец ищет стену, чтобы за ней спрятаться."
                },
                {
                    "9_Cover/LeanStrength",
                    "Насколько сильно стрелок наклоняется из-за угла, когда выглядывает (0 = не наклоняется)."
                },
                {
                    "10_Wounded/WoundThreshold",
                    "Ниже этой доли здоровья (0.3 = 30%) боец может упасть раненым, а не умереть."
                },
                {
                    "10_Wounded/HelpThreshold",
                    "Раненым ниже этой доли здоровья нужен друг, чтобы встать (без помощи истекут кровью). Те, у кого больше, сами отползают и перевязываются."
                },
                {
                    "10_Wounded/SelfAidTime",
                    "Сколько секунд легко раненому нужно в безопасном месте, чтобы перевязаться и встать."
                },
                {
                    "10_Wounded/DownChance",
                    "Шанс (0.6 = 60%), что тяжело раненый падает живым, а не умирает сразу. Бросается один раз на бойца."
                },
                {
                    "10_Wounded/BleedOutTime",
                    "Сколько секунд раненый живёт без помощи."
                },
                {
                    "10_Wounded/ReviveTime",
                    "Сколько секунд другу нужно, чтобы поднять раненого."
                },
                {
                    "10_Wounded/RescueRadius",
                    "Как далеко (м) друг побежит к раненому."
                },
                {
                    "10_Wounded/HealAmount",
                    "Сколько здоровья (доля от максимума, 0.5 = половина) получает раненый, когда его поднимает друг."
                },
                {
                    "10_Wounded/SelfAidAmount",
                    "Сколько здоровья (доля от максимума) получает легко раненый после самоперевязки."
                },
                {
                    "10_Wounded/MaxHeals",
                    "Сколько раз одного бойца можно вылечить за жизнь (другом, самому или тобой). Потом следующая рана смертельна."
                },
                {
                    "10_Wounded/Crawl",
                    "Раненые отползают с линии огня, потом к своим."
                },
                {
                    "10_Wounded/CrawlSpeed",
                    "Скорость ползания (м/с)."
                },
                {
                    "11_Weapons/SearchRadius",
                    "Как далеко (м) безоружный ищет оружие на земле."
                },
                {
                    "12_Player/HealAmount",
                    "Сколько здоровья (доля от максимума) получает стоящий раненый друг, когда ты лечишь его клавишей взаимодействия."
                },
                {
                    "12_Player/InteractKey",
                    "Нажать - подобрать оружие под ногами. Держать - лечить раненого или союзника рядом."
                },
                {
                    "12_Player/DragKey",
                    "Схватить или отпустить раненого друга (или тело) и тащить за собой."
                },
                {
                    "0_General/MenuKey",
                    "Открывает это окно настроек."
                },
                {
                    "13_Commands/CoverMe",
                    "Когда управляешь бойцом: свои рядом прикрывают тебя огнём."
                },
                {
                    "13_Commands/FollowMe",
                    "Когда управляешь бойцом: свои рядом идут за тобой."
                },
                {
                    "13_Commands/FireAtMyTarget",
                    "Когда управляешь бойцом: свои бьют того, на кого ты смотришь."
                },
                {
                    "13_Commands/HoldPosition",
                    "Когда управляешь бойцом: свои рядом стоят на месте и держат позицию."
                },
                {
                    "13_Commands/Medic",
                    "Когда управляешь бойцом: ближайший медик бежит к тебе."
                },
                {
                    "13_Commands/Charge",
                    "Когда управляешь бойцом: свои рядом бегут в атаку за тобой."
                },
                {
                    "13_Commands/AtEase",
                    "Отменяет твои команды, бойцы снова действуют сами."
                }
            };
            // An ordered list of option keys, starting with language and the master switch. Each
            // one also exists as a key in s_optRu. An array keeps the order written here, which
            // the option dictionary does not guarantee. Keys are matched by exact text, so a typo
            // would find no entry.
            s_quick = new[]
            {
                "0_General/Language",
                "0_General/Enabled",
                "0_General/RedSmart",
                "0_General/BlueSmart",
                "12_Player/ShowHelp",
                "5_Comms/TalkAmount",
                "5_Comms/RedTalk",
                "5_Comms/BlueTalk",
                "0_General/DebugLabels",
                "5_Comms/Enabled",
                "5_Comms/SpeechBubbles",
                "5_Comms/ShowTeamStatus",
                "5_Comms/Chatter",
                "5_Comms/SadTalk",
                "5_Comms/MetaTalk",
                "5_Comms/PreBattleTalk",
                "5_Comms/HoarseSpeech",
                "6_Tactics/Enabled",
                "6_Tactics/CommonSense",
                "6_Tactics/OutnumberedFallback",
                "6_Tactics/GroupFallback",
                "6_Tactics/CounterAttack",
                "6_Tactics/Cockiness",
                "6_Tactics/MultiDirectionAttack",
                "7_Formation/Enabled",
                "9_Cover/Enabled",
                "8_Movement/EdgeGuard",
                "8_Movement/ShortRushes",
                "6_Tactics/Adaptation",
                "6_Tactics/SmallGroupsOnBigMaps",
                "9_Cover/UnexpectedAngles",
                "4_Ranged/SuppressionFire",
                "6_Tactics/PunishReload",
                "9_Cover/Crossfire",
                "8_Movement/DangerZones",
                "6_Tactics/Bait",
                "6_Tactics/RearGuardRetreat",
                "4_Ranged/ShootPosture",
                "4_Ranged/ProneCover",
                "4_Ranged/HighGround",
                "4_Ranged/PickShotMoment",
                "10_Wounded/Enabled",
                "10_Wounded/FieldMedics",
                "10_Wounded/Evacuation",
                "11_Weapons/PickUp",
                "11_Weapons/UpgradeWeapon",
                "12_Player/Enabled"
            };
            // Four presets, each with a name, a hint and kv, a list of "key=value" strings. Every
            // key in those lists also exists in s_optRu. Booleans are written "false" and numbers
            // use a period as decimal mark, for example "0.8". The second preset turns off many
            // behaviours and sets Cockiness 0.8 and DownChance 0.2. The third sets
            // CornerAmbushTime 180, which by that option's text means each ambush lasts 90 to 270
            // s. The fourth lowers ThinkInterval to 0.4 and shrinks three search radii.
            s_presets = new[]
            {
                new Preset
                {
                    name = "\u041e\u0431\u044b\u0447\u043d\u043e",
                    hint = "\u0412\u0441\u0451 \u043a\u0430\u043a \u0437\u0430\u0434\u0443\u043c\u0430\u043d\u043e \u043f\u043e \u0443\u043c\u043e\u043b\u0447\u0430\u043d\u0438\u044e.",
                    kv = new string[0]
                },
                new Preset
                {
                    name = "\u0410\u0440\u043a\u0430\u0434\u0430",
                    hint = "\u0411\u044b\u0441\u0442\u0440\u044b\u0439 \u0438 \u0436\u0430\u0440\u043a\u0438\u0439 \u0431\u043e\u0439: \u043d\u0435 \u043e\u0442\u0441\u0442\u0443\u043f\u0430\u044e\u0442, \u043d\u0435 \u0441\u0438\u0434\u044f\u0442 \u0432 \u0437\u0430\u0441\u0430\u0434\u0430\u0445, \u043d\u0435 \u043f\u043e\u043b\u0437\u0430\u044e\u0442, \u043c\u0430\u043b\u043e \u0440\u0430\u043d\u0435\u043d\u044b\u0445.",
                    kv = new[]
                    {
                        "6_Tactics/OutnumberedFallback=false",
                        "6_Tactics/Cockiness=0.8",
                        "7_Formation/Enabled=false",
                        "9_Cover/CornerAmbushChance=0",
                        "9_Cover/CornerAmbushTime=20",
                        "6_Tactics/Bait=false",
                        "8_Movement/DangerZones=false",
                        "8_Movement/ShortRushes=false",
                        "4_Ranged/SuppressionFire=false",
                        "4_Ranged/ProneCover=false",
                        "4_Ranged/ShootPosture=false",
                        "10_Wounded/DownChance=0.2",
                        "10_Wounded/Evacuation=false",
                        "6_Tactics/SmallGroupsOnBigMaps=false",
                        "14_CQB/Stack=false",
                        "14_CQB/SliceThePie=false",
                        "6_Tactics/SquadSiege=false",
                        "8_Movement/Roaming=false",
                        "8_Movement/StairStepByStep=false",
                        "16_Fire/FireShooterPerch=false",
                        "4_Ranged/RoofClimbWhenIdle=false"
                    }
                },
                new Preset
                {
                    name = "\u0420\u0435\u0430\u043b\u0438\u0437\u043c",
                    hint = "\u0411\u0435\u0440\u0435\u0433\u0443\u0442 \u0441\u0435\u0431\u044f: \u0434\u043e\u043b\u0433\u0438\u0435 \u0437\u0430\u0441\u0430\u0434\u044b, \u0447\u0430\u0449\u0435 \u043b\u043e\u0436\u0430\u0442\u0441\u044f, \u0440\u0430\u043d\u0435\u043d\u044b\u0445 \u0431\u043e\u043b\u044c\u0448\u0435 \u0438 \u043e\u043d\u0438 \u0434\u043e\u043b\u044c\u0448\u0435 \u0436\u0438\u0432\u0443\u0442, \u043f\u043e\u043c\u043d\u044f\u0442 \u0432\u0440\u0430\u0433\u0430 \u0434\u043e\u043b\u044c\u0448\u0435.",
                    kv = new[]
                    {
                        "6_Tactics/Cockiness=0.1",
                        "9_Cover/CornerAmbushChance=0.45",
                        "9_Cover/CornerAmbushTime=180",
                        "4_Ranged/ProneChance=0.75",
                        "10_Wounded/DownChance=0.8",
                        "10_Wounded/BleedOutTime=40",
                        "9_Cover/EnemyMemory=45",
                        "8_Movement/DodgeChance=0.5",
                        "8_Movement/RushPause=1.3",
                        "6_Tactics/SiegeChance=0.5",
                        "6_Tactics/SiegeTime=120"
                    }
                },
                new Preset
                {
                    name = "\u0421\u043b\u0430\u0431\u044b\u0439 \u043a\u043e\u043c\u043f",
                    hint = "\u0414\u0443\u043c\u0430\u044e\u0442 \u0440\u0435\u0436\u0435 \u0438 \u0438\u0449\u0443\u0442 \u0443\u043a\u0440\u044b\u0442\u0438\u044f \u043f\u043e\u0431\u043b\u0438\u0436\u0435 - \u043c\u0435\u043d\u044c\u0448\u0435 \u043d\u0430\u0433\u0440\u0443\u0437\u043a\u0430 \u043d\u0430 \u043f\u0440\u043e\u0446\u0435\u0441\u0441\u043e\u0440 \u0432 \u0431\u043e\u043b\u044c\u0448\u0438\u0445 \u0431\u043e\u044f\u0445.",
                    kv = new[]
                    {
                        "0_General/ThinkInterval=0.4",
                        "4_Ranged/CoverSearchRadius=4",
                        "9_Cover/SearchRadius=8",
                        "11_Weapons/SearchRadius=8"
                    }
                }
            };
            // Four values, 0, 3, 6 and 9, in equal steps of 3, with the origin first.
            s_siegeRings = new float[]{0f, 3f, 6f, 9f};
            // Six orders to go quiet and take cover in a squad siege. This matches the
            // 6_Tactics/SquadSiege option text: hide, hold fire, then fire together on a signal.
            s_siegeSet = new string[]{"Идут сюда. В осаду - затаились!", "Все в укрытия! Ни звука!", "Садимся в осаду. Огонь только по команде!", "Прячемся. Пусть подойдут поближе.", "Залегли! Ждём моего сигнала.", "Тихо... Пусть думают, что тут никого."};
            // Five replies confirming the hide.
            s_siegeAck = new string[]{"Затаился.", "Понял, жду сигнала.", "Тихо сижу.", "Лежу. Не дышу.", "Готов."};
            // Four lines said while waiting for the enemy to come closer.
            s_siegeWait = new string[]{"Тихо... ещё не время.", "Ждём... ждём...", "Ближе... ещё ближе...", "Не высовываться!"};
            // Five lines for the shared signal to open fire.
            s_siegeFire = new string[]{"Огонь!", "Сейчас! Огонь!", "Давай! Все разом!", "Получайте!", "Огонь из всех стволов!"};
            // Three lines for opening fire at once because the squad was discovered. SquadSiege
            // says a discovered squad fires immediately.
            s_siegeBlown = new string[]{"Нас заметили! Огонь!", "Раскрыли! Бей их!", "Засветились - огонь!"};
            // Three lines for calling the siege off. The 6_Tactics/SiegeTime option text says the
            // squad moves on if the enemy never comes.
            s_siegeOff = new string[]{"Не идут. Снимаемся.", "Хватит сидеть - пошли.", "Похоже, мимо прошли. Двигаемся."};
            // Five lines for the side caught in the siege.
            s_siegeShock = new string[]{"Засада!", "Откуда они?!", "Нас ждали!", "Ловушка!", "В укрытие, засада!"};
            // Six lines for a shooter keeping fire on the enemy's hiding spot. This matches the
            // 4_Ranged/SuppressionFire option text.
            s_suppress = new string[]{"Прижимаю его!", "Огонь на подавление!", "Держу его под огнём - обходите!", "Не давай ему высунуться!", "Сиди там, сиди!", "Засыпаю его укрытие!"};
            // Six lines for being pinned down by that fire.
            s_suppressed = new string[]{"Голову не поднять!", "Плотно бьют!", "Прижали!", "Не высунуться!", "Пули над головой!", "Лежу, лежу!"};
            // Four lines urging melee fighters to go for the pinned enemy. SuppressionFire says
            // they run at the pinned foe.
            s_exploit = new string[]{"Пока прижат - бери его!", "Он не высовывается - вперёд!", "Под прикрытием - обходи!", "Сейчас, пока он лежит!"};
            // Five calls that an enemy is reloading. This matches the 6_Tactics/PunishReload
            // option text.
            s_reloadCall = new string[]{"Перезаряжается - пошли!", "Он пустой! Вперёд!", "Перезарядка! Давай!", "Сейчас, пока заряжает!", "Отстрелялся - бегом!"};
            // Four lines for taking a second angle on the same enemy. This matches the
            // 9_Cover/Crossfire option text.
            s_cross = new string[]{"Беру его с фланга - перекрёстный!", "Зайду под углом, возьмём в два ствола!", "Ты оттуда, я отсюда!", "Перекрёстный огонь - ему не спрятаться!"};
            // Five warnings that an open area is under fire and must be crossed one at a time at a
            // run. This matches the 8_Movement/DangerZones option text.
            s_danger = new string[]{"Открытое место простреливается - по одному, бегом!", "Тут бьют! Пробегаем быстро!", "Простреливаемая зона - не стоять!", "Здесь по нам стреляли - бегом!", "Перебегаем по одному!"};
            // Four lines for a fighter going out as bait. This opens the 6_Tactics/Bait exchange.
            s_baitGo = new string[]{"Я их приманю!", "Сейчас приведу их к вам!", "Выманю - готовьтесь!", "Побуду приманкой. Не промахнитесь."};
            // Five taunts the bait shouts at the enemy.
            s_baitTaunt = new string[]{"Эй! Сюда!", "Ау, я тут!", "Слабо догнать?", "Эй, вы! Поймайте меня!", "Ку-ку, я здесь!"};
            // Five lines for the bait running back with the enemy following.
            s_baitBack = new string[]{"Бегу! Они за мной!", "Ведёт! Готовьтесь!", "Клюнули! Несу их к вам!", "Хвост за мной - встречайте!"};
            // Three lines the waiting ambushers say as the bait approaches.
            s_baitAmb = new string[]{"Ведёт их к нам - готовься!", "Тихо... сейчас будут.", "Пропусти его - бьём тех, кто за ним!"};
            // Four lines for the rear guard staying behind while the group falls back. This
            // matches the 6_Tactics/RearGuardRetreat option text.
            s_rearStart = new string[]{"Отходите, я прикрою!", "Уходите, я задержу!", "Бегите, я их придержу!", "Я прикрываю - все назад!"};
            // Four lines the retreating group says to the rear guard.
            s_rearAck = new string[]{"Не задерживайся!", "Догоняй!", "Ты лучший!", "Не геройствуй долго!"};
            // Four lines for the rear guard breaking off to follow.
            s_rearDone = new string[]{"Догоняю!", "Всё, отхожу!", "Иду к вам!", "Задержал - бегу!"};
            // Seven calls for help under pressure. The 5_Comms/MaxHelpers option caps how many
            // come to one call.
            s_help = new string[]{"Помогите!", "Меня окружают!", "На помощь!", "Прикройте!", "Их тут много!", "Сюда, быстро!", "Один не вытяну!"};
            // Seven replies from comrades coming to help.
            s_coming = new string[]{"Иду!", "Держись!", "Прикрою!", "Уже бегу!", "Я с тобой!", "Держись, брат!", "Не дам в обиду!"};
            // Four refusals from comrades too busy to help.
            s_busy = new string[]{"Сам занят!", "Не могу!", "Держись сам!", "Позже!"};
            // Six calls to focus on one target.
            s_focus = new string[]{"Все на него!", "Бей того!", "Фокус на цель!", "Его первым!", "Валим здоровяка!", "Огонь по этому!"};
            // Five short acknowledgements of a focus call.
            s_ack = new string[]{"Понял!", "Есть!", "Принято!", "Так точно!", "Сделаю!"};
            // Six charge orders. Their replies are in the three-line s_cheer.
            s_charge = new string[]{"В атаку!", "За мной!", "Вперёд!", "Ура-а-а!", "Навались!", "Не жалеть никого!"};
            // Three battle cries in reply to a charge order.
            s_cheer = new string[]{"Ура-а!", "А-а-а!", "Вперёд!"};
            // Five warnings that an enemy is behind.
            s_warn = new string[]{"Сзади!", "Обернись!", "За спиной!", "Осторожно, сзади!", "Тыл!"};
            // Three replies to a rear warning.
            s_warnAck = new string[]{"Вижу!", "Спасибо!", "Ах ты!"};
            // Three lines for a wounded fighter pulling back. The 6_Tactics/WoundedRetreat option
            // text says the badly wounded withdraw to their own side.
            s_retreat = new string[]{"Отхожу! Прикройте!", "Я ранен!", "Отступаю!"};
            // Two lines only, for a fighter who expects to die. Valid indices are 0 and 1.
            s_doomed = new string[]{"Мне конец!", "Я не сдамся!"};
            // Three cavalry flanking calls. This matches the 6_Tactics/CavalryHammer option text.
            s_hammer = new string[]{"Обходим!", "Кавалерия, за мной!", "С фланга!"};
            // Four cough fragments, the only entries here starting in lowercase or wrapped in
            // asterisks. The 5_Comms/HoarseSpeech option text says speech breaks up as health
            // drops.
            s_cough = new string[]{"кх-кх...", "*кашель*", "кха...", "кх..."};
            // Three orders sending cavalry around to the enemy shooters.
            s_raidOrder = new string[]{"Конница - по стрелкам! Обходи!", "Кавалерия, рубите лучников!", "Всадники - в тыл к стрелкам!"};
            // Three lines for riders setting off on that raid.
            s_raidGo = new string[]{"Рубим стрелков!", "За мной, по лучникам!", "Галопом! В обход!"};
            // Three lines for riders reaching the shooters.
            s_raidHit = new string[]{"Руби их!", "Стрелки, получайте!", "Попались!"};
            // Three orders for an all-round defence when surrounded. s_intent also has a
            // "hedgehog" key with its own two lines.
            s_hedgeOrder = new string[]{"Нас окружили! Круговая оборона!", "Спина к спине! Держать круг!", "В кольцо! Щиты наружу!"};
            // Three replies for standing back to back in the ring.
            s_hedgeAck = new string[]{"Держу спину!", "Я с тобой, спина к спине!", "Круг держим!"};
            // Three lines for breaking out of the ring.
            s_hedgeEnd = new string[]{"Прорвались! Вперёд!", "Кольцо разбито! В атаку!", "Выходим из круга!"};
            // Ten kill confirmations. This is a larger pool than the four-line s_cineKill used for
            // mapped callouts.
            s_kill = new string[]{"Готов!", "Минус один!", "Цель уничтожена!", "Есть!", "Лёг!", "Отбегался!", "Попал!", "Этот больше не встанет!", "Спёкся!", "Чистый!"};
            // Seven lines for a friendly fighter falling.
            s_manDown = new string[]{"Потеряли бойца!", "Наш упал!", "Чёрт, его убили!", "Минус наш!", "Нет! Только не он!", "Брат упал!", "Мы теряем людей!"};
            // Six panic lines. Two of them, "Мама..." and "Я не хочу умирать!", are close to lines
            // in s_cinePanic.
            s_panic = new string[]{"Нас перебьют!", "Их слишком много!", "Мы не выстоим!", "Мама...", "Я не хочу умирать!", "Это конец!"};
            // Six revenge lines.
            s_avenge = new string[]{"Отомщу!", "Ну всё, держитесь!", "За него!", "Вы за это заплатите!", "Это было зря!", "Кровь за кровь!"};
            // Five reload calls. Their answers are in s_cover, whose lines tell the reloader to go
            // ahead.
            s_reload = new string[]{"Перезаряжаюсь!", "Пустой! Перезарядка!", "Меняю магазин!", "Секунду, заряжаю!", "Прикройте, перезарядка!"};
            // Five replies covering a reloading comrade.
            s_cover = new string[]{"Прикрываю!", "Работаю, перезаряжайся!", "Держу их!", "Заряжайся, я держу!", "Давай, я на стрёме!"};
            // Six first-contact reports.
            s_contact = new string[]{"Контакт! Враг впереди!", "Вижу противника!", "Враг на позиции!", "Движение впереди!", "Вот они!", "Противник! К бою!"};
            // Five fire orders given in reply to a contact report.
            s_contactOrder = new string[]{"Огонь по готовности!", "Огонь!", "Работаем!", "К бою!", "Без приказа не бежать! Огонь!"};
            // Three lines for a call for help that nobody answers. These follow s_help when
            // s_coming never comes.
            s_noHelp = new string[]{"Никто не идёт?!", "Эй! Мне нужна помощь!", "Ну где вы?!"};
            // Five lines for the moving half of bounding overwatch. The
            // 7_Formation/BoundingOverwatch hint text says one group runs forward while the other
            // covers.
            s_move = new string[]{"Двигаюсь!", "Пошёл!", "Перебегаю!", "Рывок!", "Иду вперёд!"};
            // Five lines for the covering half of bounding overwatch.
            s_overwatch = new string[]{"Прикрываю, иди!", "Чисто, двигайся!", "Держу сектор!", "Сектор мой, вперёд!", "Пошёл, я смотрю!"};
            // Twenty-eight two-line exchanges for quiet moments, each holding an opener and a
            // reply. As with the other pair tables, only indices 0 and 1 exist in each inner
            // array.
            s_smallTalk = new[]
            {
                new[]{"Тихо как-то...", "Слишком тихо."},
                new[]{"Не растягиваемся!", "Держимся вместе!"},
                new[]{"Кто-нибудь видит их?", "Пока нет."},
                new[]{"Смотрите по окнам!", "Окна чисто."},
                new[]{"Проверь фланг!", "Фланг чист!"},
                new[]{"Держим дистанцию!", "Понял, держу."},
                new[]{"Все готовы?", "Готов!"},
                new[]{"Не шуметь.", "Есть."},
                new[]{"Как думаешь, долго ещё?", "Пока не победим."},
                new[]{"Патроны есть?", "Хватит на всех."},
                new[]{"Чую, будет жарко.", "Мне не впервой."},
                new[]{"Ты справа, я слева.", "Договорились."},
                new[]{"Держи ухо востро.", "Всегда держу."},
                new[]{"Где командир?", "Впереди, как всегда."},
                new[]{"Если что - прикроешь?", "Конечно, брат."},
                new[]{"Видишь тот холм?", "Хорошая позиция."},
                new[]{"Что-то шевельнулось...", "Показалось. Смотри дальше."},
                new[]{"После боя - по кружке?", "Сначала выживи."},
                new[]{"Ботинки жмут...", "Терпи, скоро снимешь."},
                new[]{"Ты откуда родом?", "Из деревни. А ты?"},
                new[]{"Дома, небось, ждут.", "Ждут. Вернёмся."},
                new[]{"Ветер меняется.", "Значит, и удача тоже."},
                new[]{"Ненавижу ждать.", "Ждать - тоже работа."},
                new[]{"Кто последний - тот копает.", "Ха! Тогда я первый."},
                new[]{"Слышал? Там, за холмом.", "Птица. Не дёргайся."},
                new[]{"Спина затекла.", "Разомнись, пока тихо."},
                new[]{"Что на обед?", "Сухари. Как всегда."},
                new[]{"Сколько их там, как думаешь?", "Узнаем, когда начнётся."}
            };
            // Maps 12 mode names to two spoken lines each. Lookup is ordinal and case-sensitive. A
            // mode that is not a key here (for example reposition, get-weapon, to-wounded or flank
            // from s_moveModes) finds nothing: TryGetValue returns false and the indexer throws
            // KeyNotFoundException.
            s_intent = new Dictionary<string, string[]>
            {
                {
                    "to-cover",
                    new string[]
                    {
                        "В укрытие!",
                        "Прячусь!"
                    }
                },
                {
                    "check-corner",
                    new string[]
                    {
                        "Проверяю угол!",
                        "Смотрю за угол!"
                    }
                },
                {
                    "seek-angle",
                    new string[]
                    {
                        "Ищу позицию!",
                        "Не вижу его, обхожу!"
                    }
                },
                {
                    "fall-back",
                    new string[]
                    {
                        "Отхожу за щиты!",
                        "Близко! Отхожу!"
                    }
                },
                {
                    "regroup",
                    new string[]
                    {
                        "Иду к своим!",
                        "Догоняю!"
                    }
                },
                {
                    "hide",
                    new string[]
                    {
                        "Я в укрытии!",
                        "Сижу за стеной!"
                    }
                },
                {
                    "feint",
                    new string[]
                    {
                        "Отвлекаю!",
                        "Сюда смотрите!"
                    }
                },
                {
                    "strike-move",
                    new string[]
                    {
                        "Обхожу тихо.",
                        "В обход."
                    }
                },
                {
                    "raid",
                    new string[]
                    {
                        "Конница пошла!",
                        "Галопом!"
                    }
                },
                {
                    "hedgehog",
                    new string[]
                    {
                        "Держу круг!",
                        "Спина к спине!"
                    }
                },
                {
                    "hold-pos",
                    new string[]
                    {
                        "Держу позицию!",
                        "Стою насмерть!"
                    }
                },
                {
                    "turn-flank",
                    new string[]
                    {
                        "Разворачиваюсь на фланг!",
                        "Встречаю обход!"
                    }
                }
            };
            // Ten lines for melee fighting.
            s_fight = new string[]{"Получай!", "На, держи!", "Ну давай, давай!", "Не уйдёшь!", "За наших!", "Сдохни!", "Это тебе за ребят!", "Ещё хочешь?", "Стоять!", "Куда полез?!"};
            // Eight lines for shooting.
            s_shoot = new string[]{"Огонь!", "Работаю!", "Держи подарок!", "Не высовывайся!", "Прижал его!", "Веду огонь!", "Голову не поднимут!", "Ещё очередь!"};
            // Four defiant lines for fighting on while hurt.
            s_hurtFight = new string[]{"Не дождётесь!", "Я ещё стою!", "Царапина!", "Меня так просто не возьмёшь!"};
            // Twelve two-line combat exchanges, each holding an opener and a reply.
            s_combatPairs = new[]
            {
                new[]{"Сколько их ещё?!", "Хватит на всех!"},
                new[]{"Ты цел?", "Пока да!"},
                new[]{"Держимся!", "Держимся, брат!"},
                new[]{"Они отходят!", "Не давай им уйти!"},
                new[]{"Патроны на исходе!", "Бери мои!"},
                new[]{"Слева чисто?", "Чисто! Работай вперёд!"},
                new[]{"Кто-нибудь видит командира?", "Он впереди, за ним!"},
                new[]{"Это ад какой-то!", "Не ной, стреляй!"},
                new[]{"Прижали нас!", "Сейчас мы их сами прижмём!"},
                new[]{"Не отставать!", "Иду, иду!"},
                new[]{"Видал, как я его?!", "Видал! Ещё давай!"},
                new[]{"Держи левый край!", "Держу!"}
            };
            // Fifty sad lines about home and the pointlessness of the fight. This matches the
            // 5_Comms/SadTalk option text: longing for home and grief for the fallen.
            s_sadFight = new string[]{"Мама говорила: иди в пекари... Надо было слушать.", "Сидел бы сейчас дома, у печки...", "Зачем я здесь? Зачем мы все здесь?", "Мог бы пасти коз. Мог бы жениться. А я - тут.", "Дома сейчас, наверное, хлеб пекут...", "Я просто хотел жить спокойно.", "Кто-нибудь, скажите маме, что я её люблю.", "Никогда больше. Если выживу - никогда больше.", "Сколько же нас тут ляжет...", "Вчера мы смеялись у костра. А сегодня...", "Это не слава. Это просто грязь и кровь.", "Хочу домой. Просто хочу домой.", "Брат в пекарне сейчас... тепло, мука, тишина...", "Ради чего всё это? Ради чего?", "Я ведь даже не знаю, за что мы деремся.", "Отец воевал. Дед воевал. Я думал - со мной будет иначе.", "Мой огород, наверное, уже зарос...", "Жена ждёт. Жена ждёт...", "Когда-нибудь это закончится. Хоть бы при мне.", "Я ведь мог отказаться. Мог...", "Тут даже птицы не поют.", "Весной я хотел посадить яблоню...", "Дочка просила привезти ленту. Красную...", "Помню запах сена дома. Здесь пахнет только железом.", "Мы ведь были обычными людьми. Пахари, пекари, пастухи...", "Кто будет помнить нас через год?", "Песни про войну врут. Все до одной.", "Я слишком молод для этого.", "Я слишком стар для этого.", "Обещал вернуться к сбору урожая...", "Мать, наверное, ставит свечку.", "Утром нас было больше.", "Руки дрожат... не могу остановить.", "Мне снилась река у дома. Тёплая.", "Кому нужна эта победа?", "Я не хочу умирать в чужом поле.", "Мой пёс, наверное, ждёт у ворот...", "Не так я представлял свою жизнь.", "Хоть бы ещё раз увидеть рассвет дома.", "Мы просто фигурки на чьём-то столе...", "Я даже не попрощался толком.", "Почему они? Почему не я?", "Каждый крик - чей-то сын.", "Там, напротив, такие же, как мы. Такие же...", "Я думал, война - это подвиг. А это - страх.", "Тише, сердце, тише...", "Кто-нибудь, остановите это...", "Сестра выходит замуж осенью. Я обещал быть.", "Эх, хлеб с маслом... и тишина...", "Вернусь - никогда больше не возьму меч."};
            // Twenty-five sad lines from a fighter who is down. These are separate from the plain
            // cries in s_downed.
            s_sadDowned = new string[]{"Мама... я ведь хотел стать пекарем...", "Не так... я не так хотел...", "Дома... пахнет хлебом...", "Скажите им... я пытался...", "Холодно... почему так холодно...", "Я ведь только хотел... жить спокойно...", "Не оставляйте меня здесь...", "Жена... дети... простите...", "Как глупо... как всё глупо...", "Я ещё столько не успел...", "Небо такое красивое...", "Мама... мама, ты здесь?..", "Я вижу дом... вижу печь...", "Передайте... передайте яблоню посадить...", "Темнеет... уже вечер?..", "Я не боюсь... почти не боюсь...", "Кто-нибудь... подержите за руку...", "Не говорите маме... что так...", "Ленту... красную ленту дочке...", "Река... тёплая река...", "Я хотел... просто хлеб печь...", "Так тихо стало...", "Простите меня... все простите...", "Ещё немного... ещё бы немного пожить...", "Слышу... колокола дома..."};
            // Twenty-two sad lines from someone watching a comrade die.
            s_sadWitness = new string[]{"Он ведь хотел открыть пекарню...", "Он говорил, что после боя женится...", "Только что шутил... только что...", "За что?! Он же мухи не обидел!", "Я обещал его матери, что верну его...", "Ещё один... Сколько можно...", "Он всё рассказывал про свой дом у реки...", "Спи спокойно, брат. Теперь спокойно.", "Мы же вместе собирались домой...", "Кто теперь скажет его матери?..", "Он должен мне монету. Пусть... пусть останется.", "Утром он делился со мной хлебом...", "Как же так, брат... как же так...", "Он был лучше нас всех.", "Я даже имени его толком не знал...", "Он просто хотел домой.", "Нет... нет, вставай! Вставай же!", "Он обещал научить меня играть на дудке...", "Почему всегда лучшие?..", "Его дочь ждёт ленту...", "Я запомню тебя, брат. Клянусь.", "Он ведь даже меч держать толком не умел..."};
            // Seventeen sad two-line exchanges, each holding an opener and a reply.
            s_sadPairs = new[]
            {
                new[]{"Ты бы чем занимался, если бы не война?", "Пёк бы хлеб. А ты?"},
                new[]{"Нас дома ждут, слышишь? Ждут!", "Значит, надо выжить."},
                new[]{"Я больше не могу...", "Можешь. Ради дома - можешь."},
                new[]{"Зачем мы сюда пришли?", "Не знаю, брат. Не знаю."},
                new[]{"Мама говорила: иди в пекари...", "Моя тоже. Все мамы так говорят."},
                new[]{"Если я не вернусь...", "Вернёшься. Вместе вернёмся."},
                new[]{"Сколько ещё?", "Пока стоим - столько и будет."},
                new[]{"Ты помнишь, как пахнет дом?", "Хлебом и дымом. Держись за это."},
                new[]{"Я забыл лицо матери...", "Вспомнишь. Когда вернёшься - вспомнишь."},
                new[]{"Утром нас было двадцать.", "Не считай. Не надо."},
                new[]{"Они ведь тоже чьи-то сыновья...", "Знаю. Не думай об этом сейчас."},
                new[]{"Мне страшно, брат.", "Мне тоже. Стой рядом."},
                new[]{"Расскажи мне про свой дом.", "Потом. У костра. Обещаю."},
                new[]{"Я хотел посадить яблоню...", "Посадишь. Две посадишь."},
                new[]{"Зачем им наша земля?", "Им - незачем. Командирам - зачем-то."},
                new[]{"Мы же просто пекари и пастухи...", "Сегодня - солдаты. Завтра снова будем пекарями."},
                new[]{"Если выживем - что будешь делать?", "Спать. Неделю. Без снов."}
            };
            // Six values, ±35, ±70 and ±110, the same as s_slideAngles without its leading 0.
            // Walking it in order never tries the unrotated case.
            s_edgeAngles = new float[]{35f, -35f, 70f, -70f, 110f, -110f};
            // Five lines for stopping at a drop. This matches the 8_Movement/EdgeGuard option
            // text: stop or walk along the edge.
            s_edge = new string[]{"Тут обрыв!", "Ого, высоко!", "Не прыгать!", "Тут не спуститься, обхожу.", "Осторожно, край!"};
            // Four lines for climbing to higher ground. This matches the 4_Ranged/HighGround
            // option text.
            s_high = new string[]{"Занимаю высоту!", "Сверху виднее!", "Лезу повыше!", "С холма бить удобнее!"};
            // SafeRef is given RangeWeapon, Transform and "shootPosition", in the same pattern as
            // s_cwData.
            s_shootPos = SafeRef<RangeWeapon, Transform>("shootPosition");
            // Four lines for being stuck. The 8_Movement/Unstick option text says a stuck fighter
            // first tries another path, then climbs out, then a partner pulls him free.
            s_stuck = new string[]{"Застрял!", "Чёрт, зажало!", "Не могу выбраться!", "Да что ж такое, застрял!"};
            // Four lines for the partner coming to pull a stuck fighter free.
            s_pullGo = new string[]{"Держись, вытащу!", "Сейчас помогу!", "Давай руку!", "Тяну, держись!"};
            // Three lines for getting free.
            s_pullDone = new string[]{"Спасибо, выбрался!", "Фух, вытащили.", "Всё, свободен!"};
            // Eight entries starting at 180, then ±135 and ±90, and ending at 0. The sixth entry
            // takes the value of HearShot instead of a literal. That value is copied into the
            // array when this line runs, so if HearShot is not const, a later change to it does
            // not reach the array.
            s_unstickAngles = new float[]{180f, 135f, -135f, 90f, -90f, HearShot, -45f, 0f};
            // Seven lines for swapping the current weapon for a better one from the ground. This
            // matches the 11_Weapons/UpgradeWeapon option text.
            s_upgrade = new string[]{"О, вот это вещь!", "Меняю на получше!", "Это мне больше нравится.", "Ну-ка, дай сюда...", "Моё старьё - в кусты!", "Вот это я понимаю оружие!", "Беру! Ему уже не понадобится."};
            // SafeRef is given RangeWeapon, GameObject and "objectToSpawn". The name must match
            // exactly.
            s_objToSpawn = SafeRef<RangeWeapon, GameObject>("objectToSpawn");
            // SafeRef is given Compensation, float and "clampDistance".
            s_compClamp = SafeRef<Compensation, float>("clampDistance");
            // SafeRef is given Compensation, float and "rangePow". Like s_compClamp it targets
            // Compensation, so the two handles refer to the same object type.
            s_compPow = SafeRef<Compensation, float>("rangePow");
            // Four lines for straightening a twisted weapon grip. This matches the
            // 11_Weapons/FixTwistedWeapon option text.
            s_fixWeapon = new string[]{"Поправил оружие!", "Так-то лучше.", "Перехватил!", "Ну-ка, ровно!"};
            // One shared, initially empty list of Agent, separate from the other Agent lists
            // above. It is the last table assigned, so by the time the constructor returns every
            // static here has been set.
            s_poseDone = new List<Agent>();
        }
    }
}
