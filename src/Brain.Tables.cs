/*
 * Holds the static data the rest of Brain draws on. It has pools of Russian speech lines grouped
 * by situation, and tables that map callout kinds, action modes and settings keys to text. It also
 * has short numeric tables of distances, angles and offsets, and reflection handles onto private
 * fields of game types. Every field is static readonly, so it is built once when the Brain type is
 * first initialized and one copy is shared by every Brain component. Initializers here run top to
 * bottom, which is why a table such as s_cineMap sits below the arrays it points at. The few
 * mutable members are empty lists and dictionaries that all instances share as scratch space or
 * caches.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS.AI;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // Adapting to what the enemy keeps doing in this battle.
        static readonly string[] s_adFire = new string[] { "Они всё время лупят издалека! Пригибаемся, ложимся и перебежками!", "Стрелки у них злые. Голову ниже, от укрытия к укрытию!", "Понял их: расстреливают издалека. Не стоим столбом!", "Хватит ловить стрелы грудью - ниже, ниже!" };
        /// <summary>
        /// Four lines for an enemy that keeps using explosives. They tell comrades to spread out
        /// and stop bunching up, which answers that habit in the same way s_adFire answers
        /// long-range shooting with lower bodies and short dashes.
        /// </summary>
        static readonly string[] s_adBlast = new string[] { "У них взрывчатка! Не кучкуемся, рассредоточиться!", "Опять бахнуло! Разойдись, не стоим толпой!", "Держим дистанцию друг от друга - они бьют по толпе!", "Одна бомба - и полвзвода нет. Шире, шире!" };
        /// <summary>
        /// Lines for an enemy whose infantry keeps running at our shooters. They tell the shooters
        /// to step back and fire instead of waiting. The short kiting shouts in s_kite voice the
        /// same action in the first person.
        /// </summary>
        static readonly string[] s_adCharge = new string[] { "Они всё время бегут на наших стрелков! Стрелки - отходим и стреляем!", "Их пехота лезет на лучников. Стрелкам - держать дистанцию!", "Не подпускать их вплотную! Шаг назад - выстрел!", "Стрелки, не ждите их - пятимся и бьём!" };
        /// <summary>
        /// Lines for an enemy that keeps coming round behind us. They ask a couple of men to screen
        /// the rear, and the first-person lines in s_rearGuard fit the man who takes that job.
        /// </summary>
        static readonly string[] s_adFlank = new string[] { "Они всё время заходят с тыла! Пара человек - прикрыть спину!", "Нас опять обходят! Выставить заслон сзади!", "Хватит получать в спину - кто-нибудь смотрите назад!", "Тыл! Они любят тыл! Держим тыл!" };
        /// <summary>
        /// Short replies such as "Understood!", "Will do" and "About time." None of them names a
        /// particular enemy habit, so this one pool fits as an answer to any of the four adaptation
        /// calls above it.
        /// </summary>
        static readonly string[] s_adAck = new string[] { "Понял!", "Есть!", "Принято, учтём.", "Так и сделаем!", "Учёл, командир!", "Давно пора." };
        /// <summary>
        /// First-person lines of a shooter backing off while still firing ("Back, back!", "Step
        /// back - shot!"). All four are short, so they fit a speech bubble shown while the unit is
        /// moving.
        /// </summary>
        static readonly string[] s_kite = new string[] { "Назад, назад!", "Не подпущу!", "Отхожу и стреляю!", "Шаг назад - выстрел!" };
        /// <summary>
        /// First-person lines of a man who has turned to watch the rear ("The rear is mine",
        /// "Nobody gets past behind"). They are the counterpart to the rear-screening calls in
        /// s_adFlank.
        /// </summary>
        static readonly string[] s_rearGuard = new string[] { "Смотрю назад.", "Тыл мой.", "Прикрываю спину.", "Сзади никто не пройдёт." };
        /// <summary>
        /// Alarm lines for hearing enemy fire nearby ("Contact!", "Where is it coming from?!").
        /// With s_alarmWhizz and s_alarmHurt below, these three pools line up with the three
        /// triggers that the 9_Cover/ReactToShots hint in s_optRu lists: a shot nearby, a bullet
        /// passing close, and a comrade hit nearby.
        /// </summary>
        static readonly string[] s_alarmShot = new string[] { "Стреляют!", "Контакт!", "Откуда стреляют?!", "Огонь по нам!", "Слышу стрельбу!" };
        /// <summary>
        /// Alarm lines for a bullet passing close by. There are only three entries, so repeats are
        /// more likely here than in the five-line pool of shot alarms above.
        /// </summary>
        static readonly string[] s_alarmWhizz = new string[] { "По нам стреляют!", "Пули рядом!", "Ложись, стреляют!" };
        /// <summary>
        /// Alarm lines for a nearby comrade being wounded ("One of ours is hit!"). They are said by
        /// a witness, not by the wounded man, whose own lines are in s_downed and s_cineHurt.
        /// </summary>
        static readonly string[] s_alarmHurt = new string[] { "Нашего задело!", "Ранен наш!", "Своего зацепило!", "Есть раненый!" };
        /// <summary>
        /// Lines said while striking a close enemy with the butt or a fist ("Take the butt!", "Back
        /// off!"). They match the reload-bash options in section 11_Weapons and the player bash
        /// option in 12_Player.
        /// </summary>
        static readonly string[] s_bash = new string[] { "Получай прикладом!", "На, держи!", "Отвали!", "Раз - и в челюсть!", "Не подходи!" };
        /// <summary>
        /// Eight lines for moving in short rushes under fire ("By rushes!", "Don't stand still!").
        /// This is a separate pool from s_move and s_pBoundGo, which cover plain advances and the
        /// dash of a small group.
        /// </summary>
        static readonly string[] s_bound = new string[] { "Перебежками!", "Короткими, пошли!", "Не стоять на месте!", "Рывок!", "Двигаемся рывками!", "Пригнись и вперёд!", "Бегом-бегом, не тормози!", "По одному не высовываться!" };
        /// <summary>
        /// FieldInfo for the non-public field m_raycastMask of UnitAPI, found once through
        /// Harmony's AccessTools so the lookup is not repeated on every use. AccessTools.Field
        /// returns null when the type has no field by that name, so every read through it depends
        /// on the game type still declaring that field. Reading it means calling GetValue with a
        /// UnitAPI instance and casting the boxed object to the field's type.
        /// </summary>
        static readonly FieldInfo s_maskField = AccessTools.Field(typeof(UnitAPI), "m_raycastMask");
        static readonly string[] s_buddyGo = new string[] { "Держись, напарник, я иду!", "Не вздумай умирать, я рядом!", "Брат, иду к тебе!", "Своего не брошу!", "Лежи, я сейчас!", "Держись! Мы же тройка!", "Я тебя вытащу, слышишь?!", "Иду, иду! Не шевелись!" };
        /// <summary>
        /// The partner's lines while dragging the wounded man, most of them asking others for
        /// cover. Read in order, these four buddy pools make one rescue exchange: going, dragging,
        /// reviving, thanks.
        /// </summary>
        static readonly string[] s_buddyDrag = new string[] { "Тащу напарника! Прикройте!", "Держись за меня, вытаскиваю!", "Своих не бросаем! Тяну!", "Тяжёлый ты, брат... Но вытащу!", "Прикройте, тащу своего!", "Терпи, сейчас будем в укрытии!" };
        /// <summary>
        /// The partner's lines once the wounded man is back on his feet ("Alive! Let's go on.",
        /// "Patched you up. Don't expose yourself now.").
        /// </summary>
        static readonly string[] s_buddyRevived = new string[] { "Вставай, напарник, нас ждут!", "Живой! Пошли дальше.", "Ну вот, как новенький.", "Не пугай меня так больше.", "Держи строй, брат.", "Подлатал. Теперь не подставляйся." };
        /// <summary>
        /// The revived man's thanks to his partner. They are spoken by the wounded side, so they
        /// answer s_buddyRevived rather than s_buddyGo.
        /// </summary>
        static readonly string[] s_buddyThanks = new string[] { "Спасибо, брат. Я твой должник.", "Знал, что не бросишь.", "Ты лучший напарник.", "Я уж думал - всё...", "С меня причитается.", "Тройка своих не бросает!" };

        // Our lines in place of the Cinematic Overhaul callouts, by the callout's kind.
        static readonly Dictionary<string, string> s_cineKind = new Dictionary<string, string>();
        /// <summary>
        /// Replacement pain lines. s_cineMap points six kinds at this one array (SayPain,
        /// SayPainArm, SayPainLeg, SayHeadHit, SayGut, SayChoke), so the wording does not depend on
        /// where the hit landed.
        /// </summary>
        static readonly string[] s_cineHurt = new string[] { "Ай!", "Зацепило!", "Ранен!", "Больно, чёрт!", "Попали в меня!", "А-а, зараза!" };
        /// <summary>
        /// Lines of a man who has fallen and cannot get up. Only SayDowned maps here, so this pool
        /// serves a single kind.
        /// </summary>
        static readonly string[] s_cineDowned = new string[] { "Не могу встать...", "Я лежу! Помогите!", "Ноги не держат..." };
        /// <summary>
        /// Lines for a comrade falling; both SayManDown and SayManDownNear map here, so distance to
        /// the fallen man does not change the wording.
        /// </summary>
        static readonly string[] s_cineManDown = new string[] { "Наш упал!", "Минус один у нас!", "Потеряли бойца!", "Его убили!" };
        /// <summary>
        /// Kill lines shared by SayKill and SayFinish, so finishing off an enemy sounds the same as
        /// any other kill.
        /// </summary>
        static readonly string[] s_cineKill = new string[] { "Готов!", "Один есть!", "Минус один у них!", "Лежит!" };
        /// <summary>
        /// Three contact lines for the single kind SayContact. This pool is shorter than the mod's
        /// own s_contact further down.
        /// </summary>
        static readonly string[] s_cineContact = new string[] { "Контакт!", "Вижу врага!", "Враг впереди!" };
        /// <summary>
        /// Go-forward lines. Five kinds share them (SayCharge, SayAdvance, SayPush, SayLead,
        /// SayRally), so a rally and a charge produce the same shouts.
        /// </summary>
        static readonly string[] s_cineGo = new string[] { "Вперёд!", "За мной!", "Давим их!", "Пошли, пошли!" };
        /// <summary>
        /// Fall-back and regroup lines for five kinds, including SayScatter and SayFormUp.
        /// Scattering and forming up are opposite moves, yet both get the same regroup-style
        /// wording.
        /// </summary>
        static readonly string[] s_cineBack = new string[] { "Отходим!", "Назад!", "Перегруппировка!", "Собираемся!" };
        /// <summary>
        /// Take-cover lines shared by five kinds, including SayUnderFire. One entry, "They're
        /// shooting at us!", reads as a warning more than an order.
        /// </summary>
        static readonly string[] s_cineCover = new string[] { "В укрытие!", "Ложись!", "По нам стреляют!", "Пригнись!" };
        /// <summary>
        /// Calls for help and for a medic, shared by SayHelp and SayMedicGo.
        /// </summary>
        static readonly string[] s_cineHelp = new string[] { "Помогите!", "Медика сюда!", "Нужна помощь!" };
        static readonly string[] s_cineThanks = new string[] { "Спасибо!", "Выручил.", "С меня должок." };
        /// <summary>
        /// Victory lines for SayVictory and SayCheer, so a mid-battle cheer can come out as "It's
        /// over, they're gone!".
        /// </summary>
        static readonly string[] s_cineWin = new string[] { "Победа!", "Мы сделали это!", "Всё, они кончились!" };
        /// <summary>
        /// Panic lines for SayPanic and SayCower.
        /// </summary>
        static readonly string[] s_cinePanic = new string[] { "Не хочу умирать!", "Мама...", "Я не могу, не могу!" };
        /// <summary>
        /// Burning screams for SayBurning and SayBurnScream. They are separate from the mod's own
        /// burning pools (s_burnStart, s_burning, s_burnOut) further down.
        /// </summary>
        static readonly string[] s_cineBurn = new string[] { "Горю!", "Потушите меня!", "Жжёт!" };
        /// <summary>
        /// Only two falling cries, for SayFalling; with two entries, back-to-back repeats are
        /// likely.
        /// </summary>
        static readonly string[] s_cineFall = new string[] { "А-а-а!", "Падаю!" };
        /// <summary>
        /// Order-to-fire lines, shared by SayFire and SayArtyFire.
        /// </summary>
        static readonly string[] s_cineFire = new string[] { "Огонь!", "Стреляй!", "Бей по ним!" };
        /// <summary>
        /// Hold lines for SayHold and SayWait.
        /// </summary>
        static readonly string[] s_cineHold = new string[] { "Стоим!", "Держим позицию!", "Ждём!" };
        /// <summary>
        /// Flank lines for five kinds, including SayFlankL and SayFlankR, SayGoLeft and SayGoRight.
        /// Because left and right share one array, none of these lines names a side.
        /// </summary>
        static readonly string[] s_cineFlank = new string[] { "Обходим!", "Заходи сбоку!", "Давай в обход!" };
        /// <summary>
        /// Revenge lines for SayAvenge and SayRage.
        /// </summary>
        static readonly string[] s_cineAvenge = new string[] { "Это тебе за него!", "Отомщу!", "За нашего!" };
        /// <summary>
        /// Grief lines shared by SayGrief, SayComfort and SayComfortFar. Comforting someone
        /// therefore uses the same mournful wording as grieving.
        /// </summary>
        static readonly string[] s_cineGrief = new string[] { "Нет... только не он...", "Держись, брат...", "Как же так..." };
        /// <summary>
        /// Maps each callout kind name to the pool of replacement lines. Initializers run in text
        /// order, so every array referenced here must be declared above this one; moved below it,
        /// they would still be null and the map would hold nulls. Several keys share one array
        /// object, so editing that array changes the lines for every kind that points at it. The
        /// initializer calls Add for each pair, so a repeated key would throw during type
        /// initialization and make Brain unusable. A kind with no key simply has no entry:
        /// TryGetValue returns false for it, while the indexer would throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<string, string[]> s_cineMap = new Dictionary<string, string[]>
        {
            {"SayPain", s_cineHurt}, {"SayPainArm", s_cineHurt}, {"SayPainLeg", s_cineHurt}, {"SayHeadHit", s_cineHurt}, {"SayGut", s_cineHurt}, {"SayChoke", s_cineHurt},
            {"SayDowned", s_cineDowned},
            {"SayManDown", s_cineManDown}, {"SayManDownNear", s_cineManDown},
            {"SayKill", s_cineKill}, {"SayFinish", s_cineKill},
            {"SayContact", s_cineContact},
            {"SayCharge", s_cineGo}, {"SayAdvance", s_cineGo}, {"SayPush", s_cineGo}, {"SayLead", s_cineGo}, {"SayRally", s_cineGo},
            {"SayFallBack", s_cineBack}, {"SayRetreat", s_cineBack}, {"SayRegroup", s_cineBack}, {"SayScatter", s_cineBack}, {"SayFormUp", s_cineBack},
            {"SayTakeCover", s_cineCover}, {"SayToCover", s_cineCover}, {"SayGetDown", s_cineCover}, {"SayDuck", s_cineCover}, {"SayUnderFire", s_cineCover},
            {"SayHelp", s_cineHelp}, {"SayMedicGo", s_cineHelp},
            {"SayThanks", s_cineThanks}, {"SayPatched", s_cineThanks},
            {"SayVictory", s_cineWin}, {"SayCheer", s_cineWin},
            {"SayPanic", s_cinePanic}, {"SayCower", s_cinePanic},
            {"SayBurning", s_cineBurn}, {"SayBurnScream", s_cineBurn},
            {"SayFalling", s_cineFall},
            {"SayFire", s_cineFire}, {"SayArtyFire", s_cineFire},
            {"SayHold", s_cineHold}, {"SayWait", s_cineHold},
            {"SayFlankL", s_cineFlank}, {"SayFlankR", s_cineFlank}, {"SayGoLeft", s_cineFlank}, {"SayGoRight", s_cineFlank}, {"SayGoWide", s_cineFlank},
            {"SayAvenge", s_cineAvenge}, {"SayRage", s_cineAvenge},
            {"SayGrief", s_cineGrief}, {"SayComfort", s_cineGrief}, {"SayComfortFar", s_cineGrief}
        };

        // Corner ambush and the scout who watches for it.
        static readonly float[] s_scoutRings = new float[] { 1.3f, 2f, 2.7f };
        /// <summary>
        /// Lines where one shooter asks another to hold a neighbouring corner as a second ambush.
        /// s_ackHold holds the matching answers.
        /// </summary>
        static readonly string[] s_askHold = new string[] { "Держи свой угол, тоже засада!", "Засядь рядом, ждём вместе!", "Ты тоже держи угол - вдвоём встретим!", "Займи соседний угол и замри!" };
        static readonly string[] s_askScout = new string[] { "Ты на разведку - смотри и докладывай!", "Глянь, что там, и рассказывай!", "Будь моими глазами!", "Найди, откуда видно, и говори мне, что видишь!", "Сядь рядом и смотри. Шёпотом докладывай.", "Ты наблюдаешь, я стреляю. Договорились?", "Глаза у тебя острые - работай.", "Пригнись рядом и смотри в оба!", "Будешь корректировщиком. Говори, где они.", "Я держу угол, ты держишь обзор." };
        /// <summary>
        /// Answers from a man agreeing to hold his own corner ("Holding!", "Froze. Waiting.").
        /// </summary>
        static readonly string[] s_ackHold = new string[] { "Держу!", "Понял, засада.", "Замер. Жду.", "Есть держать угол!" };
        /// <summary>
        /// Answers from a man agreeing to scout. There are nine here against ten requests in
        /// s_askScout, so the two pools do not line up one to one.
        /// </summary>
        static readonly string[] s_ackScout = new string[] { "Понял, смотрю!", "Буду глазами!", "Иду на наблюдение!", "Есть, докладываю, что вижу!", "Смотрю в оба.", "Глаза на месте, уши тоже.", "Есть. Буду шептать.", "Наблюдаю. Ни звука.", "Принял, я твой бинокль." };
        /// <summary>
        /// Sixteen quiet reports from the spotter when nothing is in view. It is the largest pool
        /// in this group, which keeps a long wait from repeating quickly.
        /// </summary>
        static readonly string[] s_scoutClear = new string[] { "Чисто пока.", "Никого не вижу.", "Тишина. Держи угол.", "Пусто. Ждём.", "Ничего не движется.", "Ни души.", "Только ветер.", "Пока никого. Не расслабляйся.", "Чисто. Но мне это не нравится.", "Никто не высовывается.", "Тихо, как в библиотеке.", "Вижу камни, траву... и всё.", "Ждём. Они где-то рядом.", "Ничего. Может, обходят?", "Пусто. Слышал что-то, но не вижу.", "Спокойно пока. Держим." };
        /// <summary>
        /// The ambusher's short replies to a spotter's report ("Got it.", "Holding aim.", "Let them
        /// come.").
        /// </summary>
        static readonly string[] s_scoutAck = new string[] { "Понял.", "Принял.", "Жду.", "Хорошо, держу.", "Тихо, не спугни.", "Вижу угол, жду.", "Говори, если что.", "Ага.", "Держу прицел.", "Пусть идут." };
        /// <summary>
        /// Format templates for a single enemy sighted. {0} is where the enemy is and {1} is the
        /// distance in metres, the number that "метров" follows. Filled through string.Format,
        /// every template needs at least two arguments; fewer would throw FormatException.
        /// </summary>
        static readonly string[] s_scoutSpot1 = new string[] { "Вижу одного, {0}, метров {1}.", "Один, {0}. Метров {1}.", "Есть один! {0}, около {1} метров.", "Вон он, {0}. Метров {1} до него.", "Движение {0}! Один, метров {1}.", "Одиночка {0}, метров {1}." };
        /// <summary>
        /// Templates for a group sighted. {2} is the number of enemies and may come before {0} in
        /// the text, because placeholders are matched by index, not by position. For example,
        /// arguments ("X", 12, 3) with the first template give "Вижу их - 3, X, метров 12." Each
        /// template needs three arguments.
        /// </summary>
        static readonly string[] s_scoutSpotN = new string[] { "Вижу их - {2}, {0}, метров {1}.", "Их {2}! {0}, метров {1}.", "Группа - {2} штук, {0}, около {1} метров.", "Целая компания: {2}, {0}, метров {1}.", "Внимание, их {2}, {0}, метров {1}.", "Насчитал {2}, {0}. Дистанция метров {1}." };
        /// <summary>
        /// Endings for a sighting report when all the enemies are heading at the listener. Each
        /// starts with a space, so it reads correctly when appended straight after a sighting line.
        /// </summary>
        static readonly string[] s_scoutAllComing = new string[] { " Идут к тебе!", " Прямо на тебя идут!", " Готовься, они сюда!", " Идут в твою сторону!", " Сейчас выйдут на тебя!" };
        /// <summary>
        /// Endings for the case where only some of the enemies are coming. They also start with a
        /// space so they can be appended directly.
        /// </summary>
        static readonly string[] s_scoutSomeComing = new string[] { " Часть идёт к тебе!", " Кто-то идёт сюда.", " Один-двое двинулись к нам." };
        /// <summary>
        /// Endings for enemies that are standing still or have not seen us. They are the third
        /// choice beside "all coming" and "some coming".
        /// </summary>
        static readonly string[] s_scoutStill = new string[] { " Пока стоят.", " Не двигаются.", " Стоят, осматриваются.", " Нас не видят.", " Пока не идут." };
        /// <summary>
        /// Ending for exactly one enemy with a ranged weapon. It has no placeholder, unlike
        /// s_scoutGuns, which carries a count.
        /// </summary>
        static readonly string[] s_scoutOneGun = new string[] { " Один со стволом.", " Есть стрелок.", " У одного дальнобой.", " Осторожно, один стреляет." };
        /// <summary>
        /// Ending that carries the number of shooters in {0}. For example, " {0} со стволами." with
        /// 3 becomes " 3 со стволами." A leading space lets it follow another ending directly.
        /// </summary>
        static readonly string[] s_scoutGuns = new string[] { " Стрелков - {0}.", " {0} со стволами.", " Из них стрелков {0}." };
        /// <summary>
        /// The ambusher's shout when the enemy finally walks into the corner he was holding ("There
        /// you are!", "Waited for you!").
        /// </summary>
        static readonly string[] s_ambushSprung = new string[] { "Вот ты где!", "Дождался!", "Вышел - получай!", "Я же говорил - сам придёт!" };
        /// <summary>
        /// Lines for finding a dead comrade nobody saw fall. They match the 9_Cover/FoundBodyAlarm
        /// option, whose hint describes the finder tensing up and shouting.
        /// </summary>
        static readonly string[] s_bodyFound = new string[] { "Тут наш убитый!", "Наш лежит... Осторожно!", "Кто-то положил нашего! Смотреть в оба!", "Нашего убили! Враг где-то рядом!", "Тихо! Тут наш - мёртвый." };
        /// <summary>
        /// Eight distances. The first is zero, meaning the centre point itself. The rest grow in
        /// 1.5 steps up to 6, then in steps of 2 up to 12, so the gaps widen as the distance grows.
        /// </summary>
        static readonly float[] s_rings = new float[] { 0f, 1.5f, 3f, 4.5f, 6f, 8f, 10f, 12f };
        /// <summary>
        /// Taunts for appearing from an angle the enemy was not watching ("Didn't expect me from
        /// here?"). They match 9_Cover/UnexpectedAngles.
        /// </summary>
        static readonly string[] s_offAngle = new string[] { "Не ждал меня отсюда?", "Сюрприз из-за угла!", "Ку-ку!", "С другой стороны, дружок!", "А я тут!", "Отвернулся? Зря.", "Пока смотришь туда - я здесь." };
        /// <summary>
        /// Lines of a shooter who cannot see his target and settles in to wait at a corner. They
        /// relate to 9_Cover/CornerAmbushChance and CornerAmbushTime.
        /// </summary>
        static readonly string[] s_cornerAmbush = new string[] { "Не вижу его. Засяду тут.", "Пусть сам выйдет - я жду.", "Держу угол.", "Где он? Ладно, подожду у поворота.", "Кто выйдет из-за угла - получит." };
        /// <summary>
        /// Lines urging a comrade to strike because the enemy has turned his back or looked the
        /// other way.
        /// </summary>
        static readonly string[] s_turnedAway = new string[] { "Отвернулся - давай!", "Он смотрит не туда, бей!", "Сейчас! Он к тебе спиной!", "Чисто, он отвлёкся!", "Вижу его, отвернулся - работай!" };
        /// <summary>
        /// Lines for leaving a corner that has been spotted and moving to a new angle. They fit the
        /// "changes the angle after a couple of shots" part of the UnexpectedAngles hint.
        /// </summary>
        static readonly string[] s_changeAngle = new string[] { "Меняю угол!", "Засекли - перехожу!", "Здесь меня уже ждут. Ухожу на другой угол.", "Новая точка!", "Не стой на одном месте - переползаю!", "Сменю позицию, пусть гадают." };
        /// <summary>
        /// Lines while leaning or stepping out from a corner to fire.
        /// </summary>
        static readonly string[] s_peek = new string[] { "Выглядываю!", "Работаю!", "Огонь из-за угла!", "Высовываюсь, прикройте!", "Вижу! Стреляю!", "Из-за угла получай!", "Щас я его достану!" };
        /// <summary>
        /// Seven distances from 0.45 to 2.2. They rise by 0.25 three times, then by 0.3 twice, then
        /// by 0.4, so the later steps grow slightly larger.
        /// </summary>
        static readonly float[] s_peekOffs = new float[] { 0.45f, 0.7f, 0.95f, 1.2f, 1.5f, 1.8f, 2.2f };
        /// <summary>
        /// Names of the modes that count as moving. HashSet&lt;string&gt; with the default comparer
        /// is case-sensitive and ordinal, so a mode must be spelled exactly as here. to-cover,
        /// seek-angle, fall-back, regroup and check-corner are also keys in s_intent, so renaming a
        /// mode means changing every table that spells it. A repeated entry in this initializer
        /// would just be ignored, because HashSet.Add returns false instead of throwing.
        /// </summary>
        static readonly HashSet<string> s_moveModes = new HashSet<string> { "to-cover", "reposition", "get-weapon", "to-wounded", "fall-back", "seek-angle", "regroup", "check-corner", "flank" };
        static readonly string[] s_coverMe = new string[] { "Прикройте, перебегаю!", "Прикрой! Двигаюсь!", "Прикройте меня!", "Перебегаю, прикрой!" };
        /// <summary>
        /// A comrade agreeing to give that cover.
        /// </summary>
        static readonly string[] s_coverYes = new string[] { "Прикрываю, пошёл!", "Работаю, иди!", "Держу его, беги!", "Прикрою, давай!" };
        /// <summary>
        /// Only two lines, for when nobody answers and the man goes without cover anyway.
        /// </summary>
        static readonly string[] s_coverNone = new string[] { "Никто? Ладно, иду так!", "Эх, иду без прикрытия!" };
        /// <summary>
        /// Arrival lines at the end of a covered dash ("In position!").
        /// </summary>
        static readonly string[] s_coverDone = new string[] { "На месте!", "Добежал!", "Я на позиции!" };

        // Tight places: stacking at an entry, cutting the corner, clearing.
        static readonly float[] s_cqbAhead = new float[] { 1.5f, 3f, 4.5f };
        /// <summary>
        /// Lines for gathering at an entrance and waiting to go through together instead of one by
        /// one. They match the 14_CQB/Stack option.
        /// </summary>
        static readonly string[] s_cqbStack = new string[] { "Стек у входа! Ждём.", "Встаём у прохода, подтягивайтесь!", "Не лезем по одному - собираемся!", "Жду напарника у входа.", "Стоп у прохода. Вместе заходим." };
        /// <summary>
        /// The go signal once the stack is ready ("Entering!", "On three... go!").
        /// </summary>
        static readonly string[] s_cqbGo = new string[] { "Пошли!", "Захожу!", "Вхожу!", "На три... пошли!", "Работаем!" };
        /// <summary>
        /// Lines for taking the left corner after entry. With s_cqbRight it forms a mirrored pair,
        /// three entries each, matching the crisscross split that the 14_CQB/Entry hint describes.
        /// </summary>
        static readonly string[] s_cqbLeft = new string[] { "Беру левый угол!", "Левый мой!", "Ухожу влево!" };
        /// <summary>
        /// The right-corner counterpart of s_cqbLeft, kept at the same length so neither side
        /// repeats more often.
        /// </summary>
        static readonly string[] s_cqbRight = new string[] { "Беру правый угол!", "Правый мой!", "Ухожу вправо!" };
        /// <summary>
        /// Report after holding a sector with nothing in it ("Clear!", "Corner clear!").
        /// </summary>
        static readonly string[] s_cqbClear = new string[] { "Чисто!", "Мой сектор чист!", "Угол чист!", "Пусто!" };
        /// <summary>
        /// The other outcome of holding the sector: an enemy is there.
        /// </summary>
        static readonly string[] s_cqbContact = new string[] { "Контакт!", "Вижу его!", "Тут они!" };
        /// <summary>
        /// Lines for slicing the pie: hugging the far wall and moving slowly round a side turn.
        /// </summary>
        static readonly string[] s_cqbPie = new string[] { "Режу угол, медленно.", "Угол - не спешим.", "Прижимаюсь к стене, смотрю за угол." };
        /// <summary>
        /// Lines for waiting behind a comrade who is already fighting in a passage too narrow for
        /// two.
        /// </summary>
        static readonly string[] s_cqbWait = new string[] { "Тесно! Жду за тобой.", "Я за спиной - если что, сменю!", "Двоим тут не развернуться, жду." };
        /// <summary>
        /// Lines for stepping in to take the place of the man in front ("Swapping in!").
        /// </summary>
        static readonly string[] s_cqbSwap = new string[] { "Сменяю!", "Я вместо него!", "Держись, я тут!" };
        /// <summary>
        /// The last man's report when a look back finds nothing. It matches 14_CQB/RearCheck.
        /// </summary>
        static readonly string[] s_cqbRearClear = new string[] { "Тыл чист!", "Сзади никого.", "Прикрываю тыл - пусто." };
        /// <summary>
        /// The last man's report when the look back finds enemies coming from behind.
        /// </summary>
        static readonly string[] s_cqbRearContact = new string[] { "Сзади! Контакт с тыла!", "Нам в спину идут!", "Тыл! Они сзади!" };
        /// <summary>
        /// Lines for a blocked route that forces a detour ("Can't get through - going around!").
        /// </summary>
        static readonly string[] s_noWay = new string[] { "Тут не пройти - обходим!", "Не пролезть. Ищем другой путь!", "Стена. Обходим!", "Зайдём с другой стороны!" };
        /// <summary>
        /// Lines for a target that cannot be reached through a wall, so the man runs round it.
        /// </summary>
        static readonly string[] s_wallAround = new string[] { "Через стену не достать - в обход!", "Он за стеной! Заходим кругом!", "Тут стена, обегаем!" };
        /// <summary>
        /// Six angles from 30 to 130 in steps of 20, all positive. Unlike s_slideAngles, nothing
        /// here covers the opposite side, so any mirroring has to be done where the table is read.
        /// </summary>
        static readonly float[] s_wallSlideAngles = new float[] { 30f, 50f, 70f, 90f, 110f, 130f };
        /// <summary>
        /// A comrade's reaction to seeing one of ours on fire. One line warns others not to go near
        /// him.
        /// </summary>
        static readonly string[] s_burnSeen = new string[] { "Он горит!", "Наш горит!", "Держись, сейчас потухнет!", "Горит! Не подходите к нему!" };
        /// <summary>
        /// Lines of a fire-weapon shooter taking a high spot with a wide view. They match
        /// 16_Fire/FireShooterPerch.
        /// </summary>
        static readonly string[] s_firePerch = new string[] { "Займу высоту. Отсюда всё видно.", "Хорошее место. Жду, пока соберутся.", "Сяду повыше, подожгу их кучу." };
        /// <summary>
        /// Lines for leaving a perch because the view from it is poor.
        /// </summary>
        static readonly string[] s_fireBadView = new string[] { "Отсюда ничего не видно. Ухожу.", "Плохое место, ищу другое.", "Не тот обзор. Меняю позицию." };
        /// <summary>
        /// Lines for firing on a bunched-up group. They fit 16_Fire/CrowdsOnly, where these
        /// shooters hold fire for crowds.
        /// </summary>
        static readonly string[] s_fireCrowd = new string[] { "Их там куча - поджигаю!", "Гори, толпа!", "Огонь по скоплению!" };
        /// <summary>
        /// Filled once by MakeViewDirs during type initialization and then shared by every Brain.
        /// Because the call runs inside the static initializer, any static field it reads that is
        /// declared further down in this declaration would still hold its default. An exception
        /// thrown there would fail the whole type initialization.
        /// </summary>
        static readonly Vector3[] s_viewDirs = MakeViewDirs();
        /// <summary>
        /// Angles starting at 0, then ±35, ±70 and ±110, alternating sides with growing size.
        /// Walked in order, straight ahead comes first and each later pair turns further. A search
        /// that stops at the first good entry therefore prefers the smallest turn.
        /// </summary>
        static readonly float[] s_slideAngles = new float[] { 0f, 35f, -35f, 70f, -70f, 110f, -110f };
        /// <summary>
        /// Four distances: 0, 2, 4 and 6.5. The zero entry is the point itself, and the last gap is
        /// larger than the first two.
        /// </summary>
        static readonly float[] s_perchRings = new float[] { 0f, 2f, 4f, 6.5f };
        /// <summary>
        /// Three distances in equal steps of 0.9, ending at 2.7.
        /// </summary>
        static readonly float[] s_edgeProbe = new float[] { 0.9f, 1.8f, 2.7f };
        /// <summary>
        /// Orders to spread out over a high position instead of crowding together or standing at
        /// the edge. They match 8_Movement/HighPositions.
        /// </summary>
        static readonly string[] s_perchCall = new string[] { "Не толпимся наверху - по точкам!", "Рассредоточиться!", "Не стоим кучей - разошлись!", "От края подальше, к стене!", "Каждый на свою позицию!", "Одна граната - и всех нас сразу. Разойдись!" };
        static readonly string[] s_perchAck = new string[] { "Занял позицию.", "На месте.", "Я у стены.", "Тут удобно.", "Точку держу." };
        /// <summary>
        /// Lines for reaching the place where the enemy was and finding it empty.
        /// </summary>
        static readonly string[] s_spotEmpty = new string[] { "Пусто, ушёл!", "Тут его нет!", "Ушёл, гад. Ищем!", "Никого. Смотрим вокруг!" };
        /// <summary>
        /// The decoy group setting off and making noise. Together with s_strikeGo this forms the
        /// two halves of 6_Tactics/MultiDirectionAttack.
        /// </summary>
        static readonly string[] s_feintGo = new string[] { "Отвлекаем! За мной, шумим!", "Мы - приманка! Пошли!", "Отвлекающий - вперёд!" };
        /// <summary>
        /// The decoy group's taunts meant to draw the enemy's eyes.
        /// </summary>
        static readonly string[] s_feintTaunt = new string[] { "Эй! Сюда, уроды!", "А ну иди сюда!", "Мы здесь! Сюда смотри!", "Ха! Догони!" };
        /// <summary>
        /// The strike group moving quietly round the flank.
        /// </summary>
        static readonly string[] s_strikeGo = new string[] { "Ударная - за мной, тихо!", "Обходим. Не шуметь!", "В обход, быстро!" };
        /// <summary>
        /// The strike group waiting in position for the right moment.
        /// </summary>
        static readonly string[] s_strikeWait = new string[] { "На позиции. Ждём сигнала.", "Ждём... Пусть отвернутся.", "Готовы к удару." };
        /// <summary>
        /// The strike group's shouts as it hits the flank.
        /// </summary>
        static readonly string[] s_strikeHit = new string[] { "Удар с фланга! Вперёд!", "Бей в бок! Пошли!", "Сейчас! Навались с фланга!" };
        /// <summary>
        /// A commander's order for a pincer: both wings go around while the centre holds.
        /// </summary>
        static readonly string[] s_pincerOrder = new string[] { "Клещи! Оба крыла - в обход! Центр - держать!", "Берём в клещи! Крылья - пошли!", "Окружаем! Фланги - вперёд!" };
        /// <summary>
        /// Shouts as the two wings of the pincer close.
        /// </summary>
        static readonly string[] s_pincerClose = new string[] { "Сжимаем клещи!", "Захлопывай!", "Окружены! Бей!" };
        /// <summary>
        /// Lines for a flanking force that has been spotted and attacks at once instead of waiting.
        /// </summary>
        static readonly string[] s_spottedUs = new string[] { "Нас засекли! Бьём сейчас!", "Заметили! Вперёд, пока не построились!", "Раскрыты! В атаку!" };
        /// <summary>
        /// Replies from men turning to meet an enemy flank. The pool overlaps in meaning with
        /// s_flankAck further down.
        /// </summary>
        static readonly string[] s_turnAck = new string[] { "Разворачиваюсь!", "Встречаем!", "Понял, держу фланг!", "Иду туда!" };

        // The wounded, their rescuers and the medics.
        static readonly string[] s_downed = new string[] { "Я ранен!", "Медик!", "Меня задело!", "Помогите!", "А-а-а! Нога!", "Меня зацепило, не могу встать!", "Чёрт, рука! Не чувствую руку!", "Я подбит, ребята!", "Кровь... много крови!", "Не бросайте меня здесь!" };
        /// <summary>
        /// A general rescuer setting off toward a downed comrade. Unlike s_buddyGo, these lines do
        /// not assume a pair or three.
        /// </summary>
        static readonly string[] s_goRescue = new string[] { "Держись! Иду!", "Прикройте, я за раненым!", "Брат, я рядом!", "Сейчас вытащу!", "Не умирай, слышишь? Бегу!", "Держись, своих не бросаем!", "Я за ним, прикройте меня!" };
        /// <summary>
        /// Fourteen lines said while dragging a wounded man. It is one of the largest pools, which
        /// suits a long drag that may produce several lines.
        /// </summary>
        static readonly string[] s_drag = new string[] { "Тащу его!", "Уходим с линии огня!", "Держись, вытаскиваю!", "Тяжёлый же ты, брат!", "Потерпи, сейчас за стену!", "Расступись, раненого несу!", "Раненый на руках! Дорогу!", "Ещё чуть-чуть, держись!", "Тяну-тяну...", "Не дёргайся, я тебя держу!", "Прикройте, у меня раненый!", "Сколько ты ел перед боем?!", "Уже почти в укрытии!", "Не бросаю, не бросаю!" };
        /// <summary>
        /// The dragged man's own lines ("Careful!", "Lost a boot!").
        /// </summary>
        static readonly string[] s_beingDragged = new string[] { "Ай! Аккуратнее!", "Ноги... ноги волочатся!", "Спасибо... что не бросил...", "Больно же!", "Быстрее, они стреляют!", "Я сам... нет, не сам.", "Только не урони!", "Держусь...", "Сапог потерял!" };
        /// <summary>
        /// The rescuer's lines once the wounded man is back up.
        /// </summary>
        static readonly string[] s_revived = new string[] { "Вставай, ты в порядке!", "Жить будешь!", "Поднимайся, боец!", "Кровь остановил, вставай!", "Всё, перевязал, можешь драться!", "До свадьбы заживёт!" };
        /// <summary>
        /// The revived man's thanks. They are general, where s_buddyThanks speaks to a partner.
        /// </summary>
        static readonly string[] s_thanks = new string[] { "Спасибо, брат!", "Я снова в строю!", "Должен тебе!", "Ты спас мне жизнь!", "Век не забуду!", "Ну всё, теперь я злой!" };
        /// <summary>
        /// Lines for a downed man who died before help came. They relate to
        /// 10_Wounded/BleedOutTime.
        /// </summary>
        static readonly string[] s_bleedOut = new string[] { "Не дождался...", "Мы его потеряли!", "Не успели... прости, брат.", "Он ушёл. Держимся!" };
        /// <summary>
        /// Harmony field reference to the connectedData field of CollisionWeapon, a DataHandler,
        /// built once through SafeRef. A FieldRef is a delegate that returns the field by
        /// reference. s_cwData(weapon) therefore reads it, and assigning to s_cwData(weapon) writes
        /// it, without boxing or a FieldInfo call.
        /// </summary>
        static readonly AccessTools.FieldRef<CollisionWeapon, DataHandler> s_cwData = SafeRef<CollisionWeapon, DataHandler>("connectedData");
        /// <summary>
        /// Field reference to Holdable's holdingHandler, built the same way as s_cwData. Calling it
        /// with a Holdable gives that object's HoldingHandler by reference.
        /// </summary>
        static readonly AccessTools.FieldRef<Holdable, HoldingHandler> s_holdHandler = SafeRef<Holdable, HoldingHandler>("holdingHandler");
        /// <summary>
        /// Calls for a medic from a wounded man. They match 10_Wounded/FieldMedics, whose hint says
        /// medics run to the call "Medic!".
        /// </summary>
        static readonly string[] s_medicCall = new string[] { "Медик!", "Медик! Сюда!", "Санитар! Я ранен!", "Медика сюда!", "Медик! Меня задело!" };
        /// <summary>
        /// The wounded man's lines to guide an approaching medic ("Over here!").
        /// </summary>
        static readonly string[] s_guideMedic = new string[] { "Я здесь!", "Сюда! Я тут!", "Медик, здесь!" };
        /// <summary>
        /// The medic's lines on his way to the wounded man.
        /// </summary>
        static readonly string[] s_medicComing = new string[] { "Медик идёт! Держись!", "Иду, не шевелись!", "Санитар на подходе!", "Держись, я рядом!" };
        /// <summary>
        /// Lines for when no medic can come, telling the wounded man to hold on.
        /// </summary>
        static readonly string[] s_noMedic = new string[] { "Медик занят, держись!", "Медика нет! Держись, брат!", "Терпи, сейчас кто-нибудь подойдёт!" };
        /// <summary>
        /// A medic announcing himself to the squad.
        /// </summary>
        static readonly string[] s_iAmMedic = new string[] { "Я санитар, если что - зовите!", "Медик здесь!", "Аптечка при мне!" };
        /// <summary>
        /// A medic stopping a walking wounded to bandage him.
        /// </summary>
        static readonly string[] s_patchGo = new string[] { "Стой, перевяжу!", "Ты ранен, иди сюда!", "Дай гляну рану!", "Не дёргайся, бинтую!" };
        /// <summary>
        /// The medic's lines when the patching is done.
        /// </summary>
        static readonly string[] s_patchDone = new string[] { "Готово, воюй!", "Жить будешь!", "Залатал!" };
        /// <summary>
        /// Thanks to the medic. They are separate from s_thanks, which thank a rescuer.
        /// </summary>
        static readonly string[] s_patchThanks = new string[] { "Спасибо, док!", "Должен буду!", "Как новенький!" };
        /// <summary>
        /// A downed man's lines while crawling toward his comrades.
        /// </summary>
        static readonly string[] s_crawl = new string[] { "Ползу к вам!", "Я тут! Ползу!", "Не бросайте!", "Держусь... ползу!", "Ещё чуть-чуть... доползу!", "Ребята, я к вам!" };
        /// <summary>
        /// A downed man's lines while crawling out of the line of fire to cover. The Crawl hint in
        /// s_hintRu gives that order, first off the line of fire and then to comrades, and this
        /// pool and s_crawl match its two legs.
        /// </summary>
        static readonly string[] s_crawlSelf = new string[] { "Задело... отползаю!", "Ухожу с линии огня!", "Ползу в укрытие!", "Надо за стену, тут простреливают!", "Не достанете, гады!" };
        /// <summary>
        /// Lines while bandaging oneself. They relate to 10_Wounded/SelfAidTime.
        /// </summary>
        static readonly string[] s_bandage = new string[] { "Перевязываюсь!", "Сейчас... затяну жгут!", "Царапина, справлюсь!", "Бинт... где мой бинт?", "Ничего, и не такое бывало!" };
        /// <summary>
        /// Lines on standing up after self-aid.
        /// </summary>
        static readonly string[] s_selfAid = new string[] { "Перевязался, я в строю!", "Порядок, встаю!", "Жить буду, продолжаем!", "Встаю! Рано меня списали!", "Я ещё повоюю!" };
        /// <summary>
        /// Lines for starting to carry a wounded man far to the rear, each asking for cover. They
        /// match 10_Wounded/Evacuation.
        /// </summary>
        static readonly string[] s_evacStart = new string[] { "Прикройте! Выношу раненого в тыл!", "Прикрой меня, тащу его подальше!", "Беру его, уношу с передовой! Прикройте!", "Держись, брат, вытащу тебя отсюда! Прикройте!", "Прикрывайте! Эвакуирую раненого!" };
        /// <summary>
        /// Calls for covering fire during the carry.
        /// </summary>
        static readonly string[] s_evacCover = new string[] { "Прикройте, я с раненым!", "Огня, огня! Тащу его!", "Не давайте им высунуться!", "Прикрой, ещё немного!" };
        /// <summary>
        /// Lines on reaching a safe spot before treating the wounded man.
        /// </summary>
        static readonly string[] s_evacDone = new string[] { "Дотащил! Сейчас подлатаю.", "Всё, тут спокойно. Держись.", "В тылу. Сейчас перевяжу.", "Ну вот, тут не достанут." };
        /// <summary>
        /// The carried man's weak replies during the carry.
        /// </summary>
        static readonly string[] s_evacHurt = new string[] { "Куда... куда ты меня...", "Спасибо, брат...", "Только не бросай...", "Больно... тише..." };
        /// <summary>
        /// Three distances that are not sorted: 20, then the larger 26, then the smaller 15. Walked
        /// first to last, the preferred distance comes first, then a farther one, and the nearest
        /// last.
        /// </summary>
        static readonly float[] s_evacR = new float[] { 20f, 26f, 15f };
        /// <summary>
        /// Two distances, 4 and 6.5. Both lie below the two in s_safeFar, so read as ranges the
        /// near band and the far band do not overlap.
        /// </summary>
        static readonly float[] s_safeNear = new float[] { 4f, 6.5f };
        /// <summary>
        /// Two distances, 8 and 12, the far counterpart of s_safeNear.
        /// </summary>
        static readonly float[] s_safeFar = new float[] { 8f, 12f };
        /// <summary>
        /// Scratch list of Holdable objects. Being static, one list serves every Brain, so its
        /// contents only mean something inside one call that fills and reads it, and each use has
        /// to start by clearing it.
        /// </summary>
        static readonly List<Holdable> s_dropTmp = new List<Holdable>();
        /// <summary>
        /// Lines after a projectile just missed ("Missed!", "Went over my head!"). They relate to
        /// 8_Movement/Dodge.
        /// </summary>
        static readonly string[] s_dodge = new string[] { "Мимо!", "Ложись!", "Чуть не попали!", "Ух!", "Над головой прошло!", "Косой, мазила!", "Эй, аккуратнее!", "Пригнись!" };
        /// <summary>
        /// Mode names in which facing a wall is acceptable. As written, none of them appears in
        /// s_moveModes. Like that set, it compares names exactly and is case-sensitive, so a mode
        /// string must match these spellings.
        /// </summary>
        static readonly HashSet<string> s_faceWallOk = new HashSet<string> { "in-cover", "reload-cover", "peek", "revive", "patching", "heal-player", "lift" };

        // The player's orders and the answers.
        static readonly string[] s_pCover = new string[] { "Прикройте меня!", "Прикрыть! Я иду!", "Огонь на подавление!" };
        /// <summary>
        /// The squad's answers to the player's "cover me". Each player order below comes as two
        /// pools, the player's line and the squad's reply.
        /// </summary>
        static readonly string[] s_pCoverYes = new string[] { "Прикрываю!", "Держу его, иди!", "Есть прикрыть!", "Работаю по ним!" };
        /// <summary>
        /// The player's "follow me" orders.
        /// </summary>
        static readonly string[] s_pFollow = new string[] { "За мной!", "Все ко мне, за мной!", "Держитесь рядом!" };
        /// <summary>
        /// Replies to "follow me" ("Lead on!").
        /// </summary>
        static readonly string[] s_pFollowYes = new string[] { "Иду за тобой!", "Есть, за тобой!", "Рядом, командир!", "Веди!" };
        /// <summary>
        /// The player's order to fire at the target he is looking at.
        /// </summary>
        static readonly string[] s_pFocus = new string[] { "Огонь по моей цели!", "Бей туда, куда я смотрю!", "Все по нему!" };
        /// <summary>
        /// Replies that take the player's target.
        /// </summary>
        static readonly string[] s_pFocusYes = new string[] { "Вижу цель!", "Цель принял!", "Есть, огонь!", "Беру его!" };
        /// <summary>
        /// The player's hold-position orders.
        /// </summary>
        static readonly string[] s_pHold = new string[] { "Держать позицию!", "Стоять здесь!", "Окопаться, ни шагу назад!" };
        /// <summary>
        /// Replies to the hold order.
        /// </summary>
        static readonly string[] s_pHoldYes = new string[] { "Держу!", "Есть держать!", "Стою!", "Никуда не уйду!" };
        /// <summary>
        /// The player's call for a medic.
        /// </summary>
        static readonly string[] s_pMedic = new string[] { "Медик! Я ранен!", "Санитар, ко мне!", "Подлатайте меня!" };
        /// <summary>
        /// A medic's answers to the player's call.
        /// </summary>
        static readonly string[] s_pMedicYes = new string[] { "Иду, командир!", "Сейчас подлатаю!", "Держись, бегу!" };
        /// <summary>
        /// The medic's lines when done with the player, making the medic order the only one with a
        /// third stage.
        /// </summary>
        static readonly string[] s_pMedicDone = new string[] { "Готово, ты в строю!", "Залатал, иди!", "Жить будешь!" };
        /// <summary>
        /// The player's charge orders.
        /// </summary>
        static readonly string[] s_pCharge = new string[] { "В атаку! За мной!", "Вперёд! Ура-а!", "Навались!" };
        /// <summary>
        /// The squad's charge cries in reply.
        /// </summary>
        static readonly string[] s_pChargeYes = new string[] { "Ура-а-а!", "За командиром!", "Вперёд!", "Рвём их!" };
        /// <summary>
        /// The player's "at ease" lines, which give control back to the units.
        /// </summary>
        static readonly string[] s_pEase = new string[] { "Вольно! Действуйте сами!", "Отбой, по обстановке!" };
        /// <summary>
        /// Replies to "at ease".
        /// </summary>
        static readonly string[] s_pEaseYes = new string[] { "Понял!", "Есть, по обстановке!" };
        /// <summary>
        /// Refusals from a unit that cannot obey because it is under fire or busy.
        /// </summary>
        static readonly string[] s_pRefuse = new string[] { "Сам под огнём!", "Не могу, занят!", "Не сейчас!", "Тут жарко, держусь!" };
        /// <summary>
        /// Lines for an order that nobody is near enough to hear; the first is just an ellipsis.
        /// </summary>
        static readonly string[] s_pNobody = new string[] { "...", "Никого рядом..." };
        /// <summary>
        /// Text labels read by index. Index zero holds an empty label, and each later slot pairs a
        /// symbol with a label for follow, hold, going to heal, covering, striking a target and
        /// charging. Reordering the array changes which label a given index shows.
        /// </summary>
        static readonly string[] s_tagText = new string[] { "", "▲ ЗА ТОБОЙ", "■ ДЕРЖИТ", "✚ ИДЁТ ЛЕЧИТЬ", "◎ ПРИКРЫВАЕТ", "✖ БЬЁТ ЦЕЛЬ", "» В АТАКУ" };
        /// <summary>
        /// Lines spoken while healing with the interact key, ending with the healed man standing.
        /// </summary>
        static readonly string[] s_playerHeal = new string[] { "Вставай, боец!", "Держись, перевязал!", "Жить будешь!", "Подъём, война не кончилась!", "Всё, ты в строю!" };
        /// <summary>
        /// Lines for dragging a wounded man with the drag key.
        /// </summary>
        static readonly string[] s_playerDrag = new string[] { "Держу тебя!", "Тащу, держись!", "Вытаскиваю!" };
        /// <summary>
        /// Thanks from a unit healed by the player, addressed to the commander.
        /// </summary>
        static readonly string[] s_healed = new string[] { "Спасибо, командир!", "Я снова в строю!", "Должен тебе!", "За вами - хоть в огонь!", "Служу, командир!" };

        // Talk while the armies are being placed.
        static readonly string[] s_preSolo = new string[] { "Ну когда уже начнём?", "Стоим, ждём...", "Чего тянут-то?", "Руки чешутся.", "Скорей бы уже.", "Тишина перед бурей.", "Так, оружие на месте... вроде.", "Главное - не бежать первым.", "Кто-нибудь знает план?", "Я готов. Наверное.", "Ох, не люблю я это ожидание.", "Ну, с богом.", "Командир, мы долго ещё?", "Нервы ни к чёрту.", "Только бы не в первой линии...", "Хоть бы дождь не пошёл.", "Сапог жмёт. Ну, потерплю.", "Это моё первое сражение...", "Опять стоять в строю.", "Сейчас начнётся...", "Пересчитал врагов. Лучше бы не считал.", "Кто меня сюда поставил?", "Ветер в лицо, хороший знак.", "Помолюсь-ка на всякий случай.", "Мама говорила: иди в пекари...", "Так, вдох... выдох...", "Где мой шлем? А, на голове.", "Ну и рожи у них там.", "Зевать перед боем - плохая примета?", "Есть охота.", "Спину не подставлять, спину не подставлять...", "Интересно, кто первый побежит.", "Я бы сейчас поспал.", "Солнце в глаза светит, неудобно.", "Чую, жарко будет.", "Командир знает, что делает. Надеюсь.", "Я вообще-то повар.", "Кто-нибудь видел мою ложку?", "Ноги затекли стоять.", "Если что - я не боюсь. Просто холодно.", "Хорошее место. Для могилы.", "Шучу-шучу. Наверное.", "Тихо как-то...", "Всё, решено: после боя женюсь.", "Сегодня без геройства. Просто выжить.", "Эх, где наша не пропадала.", "Строй держать, строй держать...", "А может, договоримся с ними?", "Меня не ждите к ужину.", "Я их запомнил. Всех.", "Не толкайся там сзади!", "Кто так ставит? Ну кто так ставит...", "Ровнее, ровнее встаём!", "Ладно, хоть погода хорошая.", "Папа говорил: иди в кузнецы. Сидел бы сейчас у горна...", "Бабушка просила вернуться к ужину. Не обещаю.", "Мог бы сейчас пасти коз. Козы не кусаются. Почти.", "Я вообще-то в лавке торговал. Записался за бесплатный обед.", "Сказали: «армия - это путешествия». Ну, путешествую.", "Жена думает, я на рыбалке.", "Надо было в монахи идти. Там кормят.", "Брат пошёл в пекари. Брат умный.", "Обещал соседу вернуть грабли. Ну, видимо, не верну.", "Я записался, потому что шлем красивый.", "Матушка, если слышишь - я честно пытался.", "Мне вообще-то только в сапожники надо было...", "Дома корова не доена, а я тут.", "Кто-нибудь знает, тут есть обеденный перерыв?", "Хорошая новость: врагов видно. Плохая: врагов видно.", "Сегодня у меня выходной. Должен был быть.", "Мой учитель музыки говорил, что я опасен. Он про пение.", "Мама говорила: не связывайся с плохой компанией. Вон она, напротив стоит.", "Тётка гадала: дальняя дорога. Не сказала, что в один конец.", "Я на эту войну только посмотреть пришёл.", "Вот бы сейчас пирожок... с капустой...", "Мне в детстве говорили: из тебя толк выйдет. Ну, выходит.", "Если выживу - открою пекарню. Точно открою.", "Учился на писаря. Теперь пишу историю. Мечом.", "Отец сказал: будь мужчиной. Я бы лучше был пекарем.", "Деревенские узнают - засмеют.", "Кот один дома остался...", "Слышал, у них тоже никто не хотел идти.", "Пойду в бой как в последний раз. Ну, он и может быть последним.", "Нам сказали «стоять». Я стою. Это я умею.", "Если что - передайте маме, что я был храбрым. Соврите, если надо.", "Утром съел последнее яблоко. Чувствовал, что пригодится.", "Мой конь сбежал вчера. Умный конь.", "Надо было соглашаться на свадьбу с мельниковой дочкой...", "Я не трус. Я просто очень осторожный." };
        /// <summary>
        /// Three-line jokes told during placement: opener, reply, punchline. Every inner array has
        /// exactly three lines, so reading [0], [1] and [2] works for all of them; a shorter entry
        /// would throw IndexOutOfRangeException. The first triple opens with a line that s_preSolo
        /// also holds.
        /// </summary>
        static readonly string[][] s_preTriples = new string[][]
        {
            new string[]{"Мама говорила: иди в пекари...", "И чего не пошёл?", "Тесто боюсь. Оно живое."},
            new string[]{"Знаешь, почему я в армии?", "Почему?", "Проиграл спор. Очень глупый спор."},
            new string[]{"Я сегодня видел чёрного кота.", "И что?", "Он тоже записался. Стоит вон там, у врагов."},
            new string[]{"Если я погибну - забери мои сапоги.", "Они ж дырявые.", "Вот и я о том. Не погибай в них."},
            new string[]{"Ты почему улыбаешься?", "Я перед боем всегда улыбаюсь.", "Жуткий ты человек."},
            new string[]{"Я дома пекарню открыть хотел.", "И что помешало?", "Вот это всё. Всё вот это."},
            new string[]{"Слушай, а ради чего мы деремся?", "Командир знает.", "А командир у нас кто?"},
            new string[]{"Мне гадалка сказала - проживу сто лет.", "Ну так чего бояться?", "Она была пьяная."},
            new string[]{"Знаешь анекдот про двух солдат?", "Нет.", "Вот и я не знаю. Скучно стоим."},
            new string[]{"Ты молился сегодня?", "Дважды.", "Помолись и за меня, у меня не получается."},
            new string[]{"Говорят, кто первым побежит - того накормят.", "Правда?", "Нет. Но ты бы видел своё лицо."},
            new string[]{"Я обещал маме, что буду осторожен.", "И как?", "Стою в первом ряду. Не вышло."},
            new string[]{"Бросаю это всё после битвы.", "И куда пойдёшь?", "В пекари. Мама была права."},
            new string[]{"Чую запах хлеба...", "Тут нет хлеба.", "Значит, это я уже умираю от голода."},
            new string[]{"Сколько ты в армии?", "Третий день.", "Ветеран, значит. Я - второй."},
            new string[]{"Знаешь, что самое страшное в бою?", "Что?", "Ожидание. Вот это вот всё."},
            new string[]{"Брат обещал прийти помочь.", "И где он?", "Пекарню открыл. Предатель."},
            new string[]{"У меня план.", "Какой?", "Стоять сзади тебя."},
            new string[]{"Я написал письмо домой.", "Что написал?", "«Всё хорошо». Соврал, как обычно."},
            new string[]{"Ты храпел всю ночь.", "Это был не я.", "Тогда кто-то рядом с нами храпит прямо сейчас."}
        };
        /// <summary>
        /// Two-line exchanges for placement, opener and reply. Every inner array holds exactly two
        /// strings, so a new entry must keep that shape.
        /// </summary>
        static readonly string[][] s_prePairs = new string[][]
        {
            new string[]{"Видел, сколько их там?", "Видел. Тем больше славы."},
            new string[]{"Как думаешь, начнём скоро?", "Как командир расставит - так и пойдём."},
            new string[]{"Страшно?", "Не-а. Ну... немного."},
            new string[]{"После боя - по кружке?", "Если доживём - по две!"},
            new string[]{"Ты где встанешь?", "Где поставят. Рядом с тобой, надеюсь."},
            new string[]{"Что-то их многовато.", "Зато мы злее!"},
            new string[]{"Ты меч наточил?", "Ещё вчера. А ты?"},
            new string[]{"Чего ждём?", "Пока всех расставят."},
            new string[]{"Говорят, у них лучники меткие.", "Щит держи повыше - и всё."},
            new string[]{"Прикроешь меня, если что?", "Как всегда, брат."},
            new string[]{"Мне снился плохой сон.", "Мне тоже. Будем стоять вместе."},
            new string[]{"Кто нас ведёт сегодня?", "Тот, кто там сверху всех двигает."},
            new string[]{"Смотри, их строй кривой.", "Ха! Это нам на руку."},
            new string[]{"Я последний раз дрался год назад.", "Руки вспомнят."},
            new string[]{"Ещё одного поставили, гляди!", "Чем больше - тем веселее."},
            new string[]{"Не дрейфь.", "Я и не дрейфлю. Это у меня колени так стоят."},
            new string[]{"Ты завещание написал?", "Не умею писать. Значит, жить буду."},
            new string[]{"Почему мы всегда стоим в грязи?", "Потому что в чистом стоят генералы."},
            new string[]{"Видишь того здоровяка?", "Вижу. Он твой."},
            new string[]{"Чем пахнет?", "Страхом. Или это обед."},
            new string[]{"Я слышал, у них нет плана.", "У нас тоже."},
            new string[]{"Держись меня, не пропадёшь.", "Ты в прошлый раз так же говорил."},
            new string[]{"А нам заплатят?", "Если победим - может быть."},
            new string[]{"Ты боишься смерти?", "Я боюсь сержанта."},
            new string[]{"Сколько можно ждать?!", "Терпи. Начальство думает."},
            new string[]{"Эй, не стой у меня за спиной с копьём!", "А куда мне его деть?"},
            new string[]{"Ты в какую сторону побежишь, если что?", "Вперёд. Наверное."},
            new string[]{"Красиво стоим.", "Ага. Как на картине. Последней."},
            new string[]{"Ты чего такой бледный?", "Я всегда такой перед боем."},
            new string[]{"Ставлю монету, что первым свалишь ты.", "Принято. Свою не забудь отдать."},
            new string[]{"Слышишь барабаны?", "Это моё сердце."},
            new string[]{"Как они там, тоже трясутся?", "Ещё как. Смотри, вон тот уже икает."},
            new string[]{"Расскажи что-нибудь, а то тошно.", "Жил-был солдат... и стоял. Долго стоял."},
            new string[]{"Помнишь прошлую битву?", "Помню. Не хочу вспоминать."},
            new string[]{"Лучники наши хоть стрелять умеют?", "По своим не попадают - уже хорошо."},
            new string[]{"А мы точно на той стороне?", "Поздно уже менять."},
            new string[]{"Ты чего жуёшь?", "Сухарь. Последний. Не дам."},
            new string[]{"Кем был до армии?", "Пекарем хотел быть. Мама не пустила... то есть наоборот."},
            new string[]{"Ты что, плачешь?", "Это пыль. Пыль в глаза."},
            new string[]{"Я в лучшей форме своей жизни.", "Ты задыхаешься, стоя на месте."},
            new string[]{"Говорят, враги тоже люди.", "Вот пусть люди и идут домой."},
            new string[]{"Сколько, по-твоему, нас там переживёт?", "Все, кто будет стоять за мной."},
            new string[]{"Ты храбрый?", "Я быстрый. Это почти то же самое."},
            new string[]{"Вот бы домой...", "Всем бы домой, брат."},
            new string[]{"Смотри, у них знамя красивее.", "Отберём - будет наше."},
            new string[]{"Ты кашу будешь доедать?", "Ты серьёзно? Сейчас?"},
            new string[]{"Что-то мне нехорошо.", "Это нервы. Или вчерашняя похлёбка."},
            new string[]{"Я сегодня в новых штанах.", "Ну, постарайся их не испачкать."},
            new string[]{"Кто последний - тот моет котлы!", "Это же не забег!"},
            new string[]{"Ты слышал? Нам не будут платить.", "Нам и не платили."},
            new string[]{"Как думаешь, нас запомнят?", "Запомнят. Если победим."},
            new string[]{"Ты щит держать умеешь?", "Им же прикрываться, да?"},
            new string[]{"Если я упаду - тащи меня к лекарю.", "Если ты упадёшь, я упаду рядом."},
            new string[]{"Видишь, у них все в шлемах.", "А у нас - в надежде."}
        };
        /// <summary>
        /// Lines from our side when more of our units arrive ("Reinforcements!", "Now we'll
        /// fight!").
        /// </summary>
        static readonly string[] s_reinf = new string[] { "О, подкрепление!", "Ещё наши подошли!", "Вот это другое дело!", "Добро пожаловать в строй!", "Теперь повеселее будет.", "Новенький? Держись рядом.", "Вот теперь повоюем!", "Становись, браток.", "Наших прибыло!", "Ну, теперь им конец." };
        /// <summary>
        /// Uneasy lines when more enemy units appear during placement.
        /// </summary>
        static readonly string[] s_enemyReinf = new string[] { "Ещё ихних привели...", "Там ещё подходят!", "Их всё больше...", "Опа, у них пополнение.", "Ну вот, ещё один...", "Да сколько ж их!", "Они что, размножаются?", "Мне это не нравится." };
        /// <summary>
        /// Twelve shouts for the moment the battle starts.
        /// </summary>
        static readonly string[] s_battleStart = new string[] { "Началось!", "Пошли!", "Ну, понеслась!", "Вперёд, ребята!", "За нами слава!", "Наконец-то!", "В бой!", "Ура-а-а!", "Покажем им!", "Держать строй!", "Ну, мама, не поминай лихом!", "За дело!" };
        /// <summary>
        /// Lines in which a soldier wonders whether they are pieces in a game. The 5_Comms/MetaTalk
        /// and MetaChance options govern them, and their hints say at most once per battle.
        /// </summary>
        static readonly string[] s_meta = new string[] { "А ведь может быть мы - НПС в какой-то забавной игре...", "Иногда мне кажется, что нами кто-то управляет. Сверху.", "Почему у нас нет коленей? Ты когда-нибудь задумывался?", "Я помню, как появился тут. Прямо из воздуха. По щелчку.", "Ты заметил, что мы шатаемся, как пьяные? Все. Всегда.", "Кто-то нас расставил, как фигурки. Я видел курсор.", "А что, если после боя нас просто... перезапустят?", "Мне кажется, кто-то смотрит на нас и смеётся.", "Я уже воевал в этом поле. Точно так же. Раз сто.", "Почему враги всегда стоят ровно напротив? Подозрительно.", "Слышишь? Кто-то нажал кнопку. И мы пошли.", "Я не помню своего детства. Только эту битву.", "Если мы в игре - надеюсь, мы хотя бы смешные.", "А вдруг там, сверху, кто-то читает, что я говорю?..", "Иногда время останавливается. Ты тоже это чувствуешь?", "Почему мы так смешно падаем? Это ведь не нормально, да?" };
        /// <summary>
        /// Replies to a meta line. Like s_metaReply's own opener, they are free-standing, so any
        /// reply fits any of the lines in s_meta.
        /// </summary>
        static readonly string[] s_metaReply = new string[] { "Не говори глупостей. Воюй.", "Тсс! Тебя услышат.", "...Я тоже об этом думал.", "Тебя по голове сильно ударили, да?", "Если и так - давай хотя бы победим.", "Замолчи, у меня от этого голова кружится.", "Значит, нас можно загрузить заново? Неплохо.", "Ха! Тогда я - главный герой." };
        /// <summary>
        /// Distances from 0 to 7.5 in even steps of 1.5, with the zero entry meaning the point
        /// itself.
        /// </summary>
        static readonly float[] s_proneRings = new float[] { 0f, 1.5f, 3f, 4.5f, 6f, 7.5f };
        /// <summary>
        /// Lines for going prone behind a rock, bump or low wall. They match 4_Ranged/ProneCover.
        /// </summary>
        static readonly string[] s_proneCover = new string[] { "Залёг!", "Ложусь за укрытие!", "За бугром не достанут!", "Тут низко, ложусь.", "Камень - мой лучший друг.", "Ниже травы, тише воды!" };
        /// <summary>
        /// Lines of a man who is tired of waiting and advances on his own.
        /// </summary>
        static readonly string[] s_pushGo = new string[] { "Хватит прятаться! Вперёд!", "Сколько можно ждать? Иду!", "Надоело! Работаем!", "Так мы до ночи простоим. Пошли!", "Ладно, сам к нему схожу.", "Чего стоим? В бой!" };
        /// <summary>
        /// Lines of a man who has only been watching and decides to close in.
        /// </summary>
        static readonly string[] s_idleChange = new string[] { "Да что я, трус, что ли? Иду ближе!", "Всё, хватит смотреть. Иду к нему!", "Три минуты пялюсь - и ни одного выстрела. Позор. Вперёд!", "Ладно, по-другому надо. Подойду ближе!" };
        /// <summary>
        /// Scratch list of agents shared by every Brain. As with the other static scratch lists,
        /// each use must clear it first, and its contents are only valid within that one call.
        /// </summary>
        static readonly List<Agent> s_tmpAgents = new List<Agent>();
        /// <summary>
        /// Replies from a shooter taking up a target a comrade pointed out.
        /// </summary>
        static readonly string[] s_spotAck = new string[] { "Вижу его!", "Принял, работаю!", "Есть цель!", "Беру его!", "Цель вижу, веду!", "Понял, смещаю огонь!" };
        /// <summary>
        /// Replies from a man turning to take a flank.
        /// </summary>
        static readonly string[] s_flankAck = new string[] { "Разворачиваюсь!", "Беру фланг!", "Понял, держу!", "Встречаем гостей!", "Фланг мой!" };

        // Shooters on roofs and searching the map.
        static readonly string[] s_roofUp = new string[] { "Полезу наверх, оттуда виднее.", "Займу крышу.", "Наверх! Сверху удобнее.", "Пока тихо - заберусь повыше." };
        /// <summary>
        /// Lines of a shooter staying on a roof.
        /// </summary>
        static readonly string[] s_roofStay = new string[] { "Сижу наверху, отсюда всех видно.", "С крыши не слезу - тут хорошо.", "Держу высоту." };
        /// <summary>
        /// Lines for moving to the roof edge to reach a target below that the edge hides. They fit
        /// the 4_Ranged/RoofShooters hint.
        /// </summary>
        static readonly string[] s_roofPeek = new string[] { "Не видно его - подойду к краю.", "Сейчас перегнусь и достану.", "Он под нами! К краю!" };
        /// <summary>
        /// Lines for leaving the roof because nobody is coming or the target cannot be reached from
        /// up there.
        /// </summary>
        static readonly string[] s_roofDown = new string[] { "Никто не идёт. Спускаюсь.", "Сверху их не достать. Иду вниз." };
        /// <summary>
        /// Lines for a squad starting to search an area when nobody knows where the enemy is. They
        /// match 8_Movement/Roaming.
        /// </summary>
        static readonly string[] s_roamGo = new string[] { "Прочешем местность.", "Ищем их. Смотреть в оба.", "Двигаемся, проверяем всё.", "Где-то они тут. Ищем." };
        /// <summary>
        /// Short lines while checking a corner during the search.
        /// </summary>
        static readonly string[] s_roamCorner = new string[] { "Проверяю угол.", "Угол...", "Смотрю, что за углом." };
        /// <summary>
        /// Lines for a corner found empty.
        /// </summary>
        static readonly string[] s_roamClear = new string[] { "Чисто за углом.", "Пусто.", "Никого.", "Угол чист, идём дальше.", "За углом пусто." };
        /// <summary>
        /// Lines telling a comrade that a corner was already checked. The TeamSearch hint says only
        /// those within earshot learn of checked places.
        /// </summary>
        static readonly string[] s_roamSeen = new string[] { "Угол уже проверили.", "Не ходи, угол проверен.", "Там чисто, уже смотрели.", "Этот угол чекнули, дальше." };
        /// <summary>
        /// Lines for backing out of a dead end.
        /// </summary>
        static readonly string[] s_roamDead = new string[] { "Тупик - выходим.", "Тут тупик, назад!", "Не застреваем, выходим.", "Ловушка, а не место. Уходим." };
        /// <summary>
        /// Lines of a searching group heading toward a shout or gunfire that gave away the enemy.
        /// </summary>
        static readonly string[] s_contactGo = new string[] { "Слышали? Наши их нашли. Идём туда!", "Стрельба там - идём на помощь!", "Есть контакт. За мной!", "Кричат, что враг там. Выдвигаемся!" };
        /// <summary>
        /// Lines for arriving at a reported spot and finding nobody, after which the search goes
        /// on.
        /// </summary>
        static readonly string[] s_contactEmpty = new string[] { "Тут пусто. Ищем дальше.", "Ушли они. Продолжаем поиск.", "Никого. Прочёсываем дальше." };
        /// <summary>
        /// Lines that pass a sighting on by shouting. They match the TeamSearch hint, where
        /// listeners relay the shout further.
        /// </summary>
        static readonly string[] s_contactPass = new string[] { "Передай дальше: враг там!", "Эй! Наши видят их - туда!", "Враг в той стороне, передай!", "Там они, слышите?!" };
        /// <summary>
        /// Static scratch list of ints shared by every Brain. It is declared beside s_sqKey, so
        /// when the two are filled together, entry i of each is meant to describe the same item.
        /// </summary>
        static readonly List<int> s_sqIdx = new List<int>();
        /// <summary>
        /// Static scratch list of floats paired with s_sqIdx. Any code that sorts or trims one of
        /// the pair has to do the same to the other to keep them in step.
        /// </summary>
        static readonly List<float> s_sqKey = new List<float>();
        /// <summary>
        /// Lines for splitting a crowd into search groups. They match 8_Movement/SearchGroupSize.
        /// </summary>
        static readonly string[] s_splitUp = new string[] { "Делимся на группы! Прочёсываем!", "Разбились - и ищем!", "Вы налево, мы направо!", "Расходимся по группам, ищем их!" };
        /// <summary>
        /// Lines for starting to divide the area into squares. They match 8_Movement/SearchGrid.
        /// </summary>
        static readonly string[] s_planStart = new string[] { "Делим квадраты! Каждый - свой.", "Разбираем квадраты, кто куда!", "Слушай сюда: делим район на квадраты." };
        /// <summary>
        /// "Square clear!" lines for finishing one square and moving to the next.
        /// </summary>
        static readonly string[] s_blockClear = new string[] { "Квадрат чист! Дальше.", "Здесь пусто, следующий квадрат!", "Чисто. Идём в следующий.", "Этот квадрат пустой. Двигаем!" };
        /// <summary>
        /// Lines for leaving a square that another group is already working.
        /// </summary>
        static readonly string[] s_squareTaken = new string[] { "Там другая группа работает, не лезем.", "Это их квадрат, ищем свой.", "Тот квадрат уже чешут наши." };

        // Small groups on big maps.
        static readonly string[] s_patrolStart = new string[] { "Фронт широк! Делимся по двое-трое! Не теряйте друг друга из виду!", "Расходимся группами! Кто наткнётся на врага - зовите, прибежим!", "Мелкими группами - вперёд! Толпой нас накроют.", "Разбиться на тройки! Идём широким фронтом!", "Растянуться! Двойками и тройками - марш!", "По одному их не возьмёшь, толпой нас не возьмут. Делимся!", "Фронт широк! Каждая тройка - своей тропой!", "Не сбиваться в кучу! Группами, с интервалом!" };
        /// <summary>
        /// Twenty-four lines for setting off as a pair or three on a wide front, said by members of
        /// the small group.
        /// </summary>
        static readonly string[] s_patrolGo = new string[] { "Мы с тобой - туда.", "Держись рядом.", "Пошли, напарник.", "Я веду, ты прикрываешь.", "Втроём не пропадём.", "Ну что, опять мы вдвоём?", "Не отставай, я тебя ждать не буду. Ладно, буду.", "Смотри налево, я - направо.", "Если что - я за тобой, ты за мной.", "Наша тропа - вон та.", "Тройка, за мной!", "Держим интервал, не толпимся.", "Иду первым. Если упаду - беги.", "Нас мало, но мы в тельняшках... В смысле, в доспехах.", "Ну, с богом.", "Двое - уже отряд.", "Ты за глазами, я за ушами.", "Держи дистанцию, но не теряйся.", "Тройка готова!", "Идём тихо, как мыши.", "Я впереди, ты сзади, он посередине - и все живы.", "Пошли, пока ноги несут.", "Наша задача - дойти. Потом разберёмся.", "Не болтаем. Ну, почти не болтаем." };
        /// <summary>
        /// Calls for help from a small group that has run into more enemies than it can handle.
        /// </summary>
        static readonly string[] s_patrolCall = new string[] { "Нас прижали! Нужна помощь!", "Тут их много! Сюда, все сюда!", "Контакт! Их больше, помогите!", "Не вытянем вдвоём! Подмогу!", "Нарвались! Кто рядом - на помощь!", "Нас окружают! Кто-нибудь!", "Тут целая толпа! Нужна подмога, срочно!", "Нас двое, их куча! Помогите!", "Эй, соседи! Мы тут тонем!", "Тройка в беде! Кто слышит?!", "Помогите, нас сейчас сомнут!", "Мы их держим, но недолго! Сюда!", "Кто-нибудь, хоть кто-нибудь!", "Нужны руки! Много рук!", "Сюда, пока нас не съели!" };
        /// <summary>
        /// Answers from a nearby group coming to help. They fit 6_Tactics/GroupHelpRadius.
        /// </summary>
        static readonly string[] s_patrolAnswer = new string[] { "Держитесь, идём!", "Бежим к вам!", "Уже иду!", "Не сдавайтесь, мы рядом!", "Держись, брат, подмога!", "Слышим! Бежим!", "Продержитесь минуту!", "Тройка, разворот - наших бьют!", "Иду-иду, не умирай там!", "Своих не бросаем! Бегом!", "Держитесь, мы уже близко!", "Наших прижали - за мной!", "Не сдаваться, идём на выручку!", "Потерпите, сейчас будем!", "Слышу, слышу! Уже бегу!" };
        /// <summary>
        /// Lines of the helpers arriving.
        /// </summary>
        static readonly string[] s_patrolArrive = new string[] { "Мы тут! Вместе их!", "Подмога прибыла!", "Ну что, кто тут наших обижает?", "Успели! Теперь поровну.", "А вот и мы!", "Звали? Получайте!", "Кавалерия! Ну, почти.", "Не ждали? А мы пришли!", "Теперь нас больше, ребята!", "Живы? Отлично, работаем!", "Держались? Молодцы. Теперь вместе!" };
        /// <summary>
        /// Lines for a small group lying in wait and holding fire.
        /// </summary>
        static readonly string[] s_pAmbushSet = new string[] { "Тихо! Ложись, ждём.", "Засада. Ни звука.", "Пусть подойдут поближе...", "Замри. Они нас не видят.", "Не стрелять без команды!", "Ш-ш-ш... идут прямо к нам.", "Ложимся. Подпустим и врежем.", "Не дыши. Даже не моргай.", "Сами к нам идут. Вежливые.", "Ждём, пока подойдут на бросок.", "Прижались к земле. Мы - кочка.", "Кто чихнёт - лично придушу.", "Ни шагу. Пусть думают, что тут пусто.", "Терпение... терпение...", "Я скажу когда. Не раньше!" };
        /// <summary>
        /// Lines for springing that small-group ambush.
        /// </summary>
        static readonly string[] s_pAmbushFire = new string[] { "Огонь!", "Сейчас! Бей!", "Сюрприз!", "Огонь! Все разом!", "Получайте!", "Попались!", "А вот и мы!", "Добро пожаловать!", "Не ждали?", "Давай-давай-давай!", "Вставай, бей!", "Сейчас или никогда!", "Привет из кустов!" };
        /// <summary>
        /// The runner's lines in a two-man dash where one moves and the other covers.
        /// </summary>
        static readonly string[] s_pBoundGo = new string[] { "Прикрой, я пошёл!", "Перебегаю!", "Двигаюсь!", "Ты прикрываешь - я бегу!", "Рывок!", "Пошёл вперёд!", "Бегу до того камня!", "Держи их, я перебегаю!", "Моя очередь!", "Прикрывай, не зевай!", "Рвусь вперёд!", "Три секунды - и я там!", "Не дай им поднять голову!" };
        static readonly string[] s_pBoundCover = new string[] { "Прикрываю!", "Давай, давай!", "Беги, я держу!", "Чисто, вперёд!", "Пошёл, пошёл!", "Держу их!", "Беги, не оглядывайся!", "Прижал их, давай!", "Я тут, прикрою!", "Ниже голову, беги!", "Под огнём держу, вперёд!", "Есть прикрытие!", "Давай, следующий я!" };
        /// <summary>
        /// Lines for a small group concentrating on one enemy.
        /// </summary>
        static readonly string[] s_grpFocus = new string[] { "Бьём одного! Вон того!", "Все по нему!", "Валим его вместе!", "По одному, по одному их!", "Цель общая - этот!", "Этот самый наглый - по нему!", "Вдвоём на одного - честно!", "Кончаем этого и к следующему!", "Огонь по ближнему!", "Не разбрасываемся! По одному!", "Мой - твой, твой - мой. Ладно, этот общий!", "Он почти готов, добиваем!" };
        /// <summary>
        /// Lines for a small group falling back to its neighbours when it has no chance.
        /// </summary>
        static readonly string[] s_pWithdraw = new string[] { "Их слишком много! Отходим к своим!", "Назад, к нашим! Тут не удержимся!", "Отступаем к соседям!", "Не геройствуем - отходим!", "Отходим, вдвоём не вытянем!", "Отход! К соседней тройке!", "Мы своё сделали - назад!", "Тактическое отступление! Ну, то есть бежим!", "Живыми мы нужнее! Отходим!", "Назад к нашим, там вместе встретим!", "Их толпа, нас горстка. Уходим!", "Не стоим! К своим, бегом!" };
        /// <summary>
        /// Lines of the last man of a group joining another.
        /// </summary>
        static readonly string[] s_pMerge = new string[] { "Остался один! Я к вам!", "Напарника нет... Возьмите к себе.", "Один я не вояка. Иду к вам!", "Мою тройку перебили. Я с вами!", "Я последний из своих. Возьмёте?", "Одному тут не выжить - к вам иду!", "Мои легли... Теперь вы моя тройка.", "Подвиньтесь, я с вами!", "Нас было трое. Теперь я к вам." };
        /// <summary>
        /// The receiving group's welcome to a newcomer.
        /// </summary>
        static readonly string[] s_pMergeAck = new string[] { "Давай к нам!", "Становись рядом.", "Добро пожаловать в тройку.", "Держись нас.", "Теперь нас больше!", "Вставай слева, прикроешь.", "Свой - значит наш.", "Без вопросов. Пошли.", "Отомстим за твоих." };
        /// <summary>
        /// Lines when a member of the small group goes down.
        /// </summary>
        static readonly string[] s_pBuddyDown = new string[] { "Напарника ранило!", "Держись, дружище!", "Нет! Его задели!", "Нас стало меньше...", "Брат, вставай!", "Минус один! Держимся!", "Не умирай, слышишь?!", "Его зацепило! Прикрой!", "Только не ты...", "Лежи, не двигайся, я тут!", "Они за это заплатят!", "Нас двое осталось. Держись ближе!" };
        /// <summary>
        /// Lines for a small group helping a neighbour by hitting the enemy's flank.
        /// </summary>
        static readonly string[] s_pFlankHelp = new string[] { "Заходим сбоку!", "Ударим им во фланг!", "Не в лоб - обходим!", "С боку зайдём, они не ждут!", "Обходим, бьём в бок!", "Пусть смотрят на наших - а мы сбоку!", "Крюком, через фланг!", "Они повернулись спиной - туда!" };
        /// <summary>
        /// Two-line chats on the march for small groups. Every inner array holds exactly two
        /// strings, so reading [0] and [1] works for each.
        /// </summary>
        static readonly string[][] s_pChat = new string[][]
        {
            new string[]{"Тихо тут как-то...", "Слишком тихо. Не нравится мне это."},
            new string[]{"Смотри по сторонам.", "Смотрю. Тут одна трава."},
            new string[]{"Ты что-нибудь слышишь?", "Только как ты сопишь."},
            new string[]{"Далеко ещё?", "Пока не встретим - близко."},
            new string[]{"Если что - прикроешь?", "Всегда. Ну, почти всегда."},
            new string[]{"Где все наши?", "Где-то там. Идут своими тропами."},
            new string[]{"Красиво тут. Жаль, воюем.", "После войны приедем на пикник."},
            new string[]{"Чую, они где-то рядом.", "Ты так каждые пять минут говоришь."},
            new string[]{"Не наступи на что-нибудь.", "На что, например?"},
            new string[]{"Втроём мы сила!", "Вдвоём... нас двое."},
            new string[]{"Слышал, как соседи шумят?", "Это не соседи. Это бой."},
            new string[]{"Я первый их увижу.", "Спорим, что я?"},
            new string[]{"У тебя вода есть?", "Есть. Но не для тебя."},
            new string[]{"Ноги гудят.", "Зато голова не гудит. Пока."},
            new string[]{"Может, срежем вон там?", "Последний, кто срезал, до сих пор где-то срезает."},
            new string[]{"Ты чего такой хмурый?", "Я всегда такой перед боем."},
            new string[]{"Как думаешь, мы победим?", "Думаю, надо дойти сначала."},
            new string[]{"А тот куст подозрительный.", "Это ты подозрительный. Куст как куст."},
            new string[]{"Не отставай.", "Я не отстаю. Я прикрываю тыл."},
            new string[]{"Сколько их там, как думаешь?", "Больше, чем хотелось бы."},
            new string[]{"Мне мама говорила держаться толпы.", "А командир - не держаться. Слушай командира."},
            new string[]{"Если я упаду - вытащишь?", "Если ты упадёшь, я упаду рядом. Для солидарности."},
            new string[]{"Давай договоримся: геройствуем по очереди.", "Чур, сегодня твоя очередь."},
            new string[]{"Ты карту помнишь?", "Какую карту? Мы идём туда, где шумно."},
            new string[]{"Странно, что никого нет.", "Не каркай."},
            new string[]{"Я так-то разведчиком хотел быть.", "Поздравляю. Ты разведчик."},
            new string[]{"Втроём веселее.", "Втроём - и бояться в три раза меньше."},
            new string[]{"Слышишь? Шаги!", "Это мои. Расслабься."},
            new string[]{"После боя - первым делом поспать.", "А я - поесть. Потом поспать."},
            new string[]{"А где третий?", "Нас и было двое. Ты считать разучился?"}
        };

        // A lone man, a crowd of enemies, falling back together and the counter-attack.
        static readonly string[] s_lone = new string[] { "Я тут один! Отхожу!", "Меня тут как на ладони!", "Один в поле не воин!", "Ну нафиг, к своим!", "Где все?! Отхожу к нашим!", "Тут голо, ищу укрытие!", "Прикройте, бегу к вам!", "Не стоять же тут!" };
        /// <summary>
        /// Lines for a lone man reaching his own side or real cover.
        /// </summary>
        static readonly string[] s_loneSafe = new string[] { "Фух, свои.", "Добрался.", "Так-то лучше.", "Я с вами!", "Тут хоть спрятаться есть где." };
        /// <summary>
        /// Scratch list of enemy agents shared by every Brain. Its contents are only meaningful
        /// within one call that clears and fills it.
        /// </summary>
        static readonly List<Agent> s_seenEnemies = new List<Agent>();
        /// <summary>
        /// Lines for falling back from a crowd of enemies. They match
        /// 6_Tactics/OutnumberedFallback.
        /// </summary>
        static readonly string[] s_outnumbered = new string[] { "Их слишком много! Назад!", "Отходим, нас мало!", "Не удержим, отступаем!", "Их тьма! Сматываемся!", "Назад, назад!", "Это не наш бой, отходим!", "Тут целая толпа, валим!", "Отступаем к своим!" };
        /// <summary>
        /// Four distances, 6, 11, 17 and 24, whose gaps grow by one each time (5, 6, 7).
        /// </summary>
        static readonly float[] s_loneRings = new float[] { 6f, 11f, 17f, 24f };
        /// <summary>
        /// Boasts of a man who refuses to fall back from a crowd. The 6_Tactics/Cockiness hint
        /// gives the chance of that as 0.3 = 30%.
        /// </summary>
        static readonly string[] s_cocky = new string[] { "Да я их всех один уложу!", "Подходите, не бойтесь!", "Я не отступлю!", "Ха! Всего-то?", "Сколько бы ни было - всех!", "Пусть только сунутся!", "Ни шагу назад!", "Мне и одному хватит!" };
        /// <summary>
        /// Replies from neighbours falling back with him. They match 6_Tactics/GroupFallback.
        /// </summary>
        static readonly string[] s_withYou = new string[] { "Понял, отходим!", "За тобой!", "Иду!", "Отходим вместе!", "Держимся кучей!" };
        /// <summary>
        /// Lines calling a counter-attack after a regroup.
        /// </summary>
        static readonly string[] s_counter = new string[] { "Контратака! Вперёд!", "Теперь наша очередь!", "Собрались - бьём!", "Они растянулись, вперёд!", "За мной, в атаку!", "Разворачиваемся и бьём!" };
        /// <summary>
        /// Replies to the counter-attack call.
        /// </summary>
        static readonly string[] s_counterAck = new string[] { "Ура-а!", "Вперёд!", "Бей их!", "Пошли!", "Наконец-то!" };
        /// <summary>
        /// Scratch list of agents shared by every Brain. Like the other static lists, it must be
        /// cleared before each use and not kept between calls.
        /// </summary>
        static readonly List<Agent> s_group = new List<Agent>();

        // The settings menu in Russian: section titles, option names and hints, presets.
        static readonly Dictionary<string, string> s_secRu = new Dictionary<string, string>
        {
            {"0_General", "Общее"}, {"1_Targeting", "Выбор целей"}, {"2_Cohesion", "Сплочённость"}, {"3_Flanking", "Обход с флангов"},
            {"4_Ranged", "Стрелки"}, {"5_Comms", "Разговоры и связь"}, {"6_Tactics", "Тактика"}, {"7_Formation", "Строй"},
            {"8_Movement", "Движение"}, {"9_Cover", "Укрытия"}, {"10_Wounded", "Раненые и медики"}, {"11_Weapons", "Оружие"},
            {"12_Player", "Игрок"}, {"13_Commands", "Команды игрока"}, {"14_CQB", "Узкие места"}, {"15_Mentor", "Навыки Наставника"}, {"16_Fire", "Огонь"}
        };
        /// <summary>
        /// Russian label and hint for each setting, keyed "section/option", where the part before
        /// the slash is one of the section keys in s_secRu. Each value holds two strings: [0] the
        /// label and [1] the hint, and the hint is empty for many options. Keys appear out of
        /// section order in the source, and a Dictionary's enumeration order is not guaranteed, so
        /// nothing should rely on it. The initializer calls Add, so a repeated key would throw
        /// during type initialization.
        /// </summary>
        static readonly Dictionary<string, string[]> s_optRu = new Dictionary<string, string[]>
        {
            {"0_General/Enabled", new string[]{"Умные неписи (весь мод)", "Главный выключатель. Выключено - обычный ИИ игры."}},
            {"0_General/Language", new string[]{"Язык", "Язык мода. «Авто» - как в игре (русская игра - русский, иначе английский)."}},
            {"0_General/RedSmart", new string[]{"Умный ИИ у красных", "Выключи - красные дерутся обычным ИИ игры (и молчат). Можно проверить, кто сильнее."}},
            {"0_General/BlueSmart", new string[]{"Умный ИИ у синих", "Выключи - синие дерутся обычным ИИ игры (и молчат)."}},
            {"5_Comms/TalkAmount", new string[]{"Сколько говорят", "1 = все реплики, 0.5 = каждая вторая, 0 = молчат."}},
            {"0_General/DebugLabels", new string[]{"Отладка: кто что делает", "Над каждым бойцом написан его текущий режим (отход, укрытие, контратака...)."}},
            {"0_General/ToggleKey", new string[]{"Клавиша вкл/выкл мода", ""}},
            {"0_General/DebugKey", new string[]{"Клавиша отладки", ""}},
            {"0_General/MenuKey", new string[]{"Клавиша этого меню", ""}},
            {"0_General/ShowMenuOnStart", new string[]{"Показать подсказку с клавишами при следующем запуске", "Само выключается после показа."}},
            {"0_General/ThinkInterval", new string[]{"Частота мышления (сек)", "Как часто бойцы принимают решения. Меньше - умнее, но тяжелее для ПК."}},
            {"1_Targeting/Enabled", new string[]{"Умный выбор целей", "Помогают своим, бьют группой, добивают раненых, не толпятся."}},
            {"1_Targeting/RetargetInterval", new string[]{"Смена цели (сек)", ""}},
            {"1_Targeting/GangUpBonus", new string[]{"Бить группой", ""}},
            {"1_Targeting/MeleeCrowdCap", new string[]{"Макс. бойцов на одного врага", ""}},
            {"1_Targeting/CrowdPenalty", new string[]{"Штраф за толпу", ""}},
            {"1_Targeting/WoundedBonus", new string[]{"Добивать раненых", ""}},
            {"1_Targeting/CoverBonus", new string[]{"Прикрывать спины своих", ""}},
            {"1_Targeting/CoverRadius", new string[]{"Радиус прикрытия (м)", ""}},
            {"1_Targeting/SelfDefenseBonus", new string[]{"Отвечать тому, кто бьёт", ""}},
            {"1_Targeting/IsolatedBonus", new string[]{"Охота на одиночек", ""}},
            {"1_Targeting/Hysteresis", new string[]{"Держаться своей цели", ""}},
            {"1_Targeting/TargetSearchSlack", new string[]{"Дальность поиска целей", ""}},
            {"1_Targeting/BlasterDuelBonus", new string[]{"Подрывники бьют подрывников", ""}},
            {"2_Cohesion/Enabled", new string[]{"Отряды держатся вместе", "Лидеры ждут, отставшие догоняют, одиночки идут к своим."}},
            {"2_Cohesion/SquadRadius", new string[]{"Радиус отряда (м)", ""}},
            {"2_Cohesion/EngageDistance", new string[]{"Дистанция атаки (м)", ""}},
            {"2_Cohesion/MinWaitSpeed", new string[]{"Скорость ожидающих", ""}},
            {"2_Cohesion/LeashBase", new string[]{"Насколько можно оторваться (м)", ""}},
            {"2_Cohesion/RegroupDistance", new string[]{"Дальность сбора к своим (м)", ""}},
            {"2_Cohesion/RushThreat", new string[]{"Стрелков до рывка", ""}},
            {"3_Flanking/Enabled", new string[]{"Обход врага с боков", "Ближники окружают врага и бьют в бок и спину."}},
            {"3_Flanking/FlankRange", new string[]{"Дистанция обхода (м)", ""}},
            {"3_Flanking/FlankAngle", new string[]{"Угол обхода (°)", ""}},
            {"3_Flanking/FlankWeight", new string[]{"Сила обхода", ""}},
            {"3_Flanking/SeparationRadius", new string[]{"Личное пространство (м)", ""}},
            {"4_Ranged/Enabled", new string[]{"Умные стрелки", "Прячутся на перезарядке, выглядывают из-за углов, стоят за линией."}},
            {"4_Ranged/HideMinReload", new string[]{"Прятаться при перезарядке от (сек)", ""}},
            {"4_Ranged/CoverSearchRadius", new string[]{"Поиск укрытия (м)", ""}},
            {"4_Ranged/LosSeekDelay", new string[]{"Задержка перед выглядыванием", ""}},
            {"5_Comms/Enabled", new string[]{"Все сообщения / связь", "Бойцы зовут на помощь, предупреждают, командиры отдают приказы."}},
            {"5_Comms/SpeechBubbles", new string[]{"Текст над головами", "Показывать реплики бойцов."}},
            {"5_Comms/ShowTeamStatus", new string[]{"Строка тактики команд", "Строка «Красные: … / Синие: …» в левом верхнем углу."}},
            {"5_Comms/MetaTalk", new string[]{"Слова про игру (очень редко)", "«А ведь может быть мы - НПС в какой-то забавной игре...» - не больше раза за бой."}},
            {"5_Comms/MetaChance", new string[]{"Шанс слов про игру за бой", "0.05 = 5%."}},
            {"5_Comms/BubbleKey", new string[]{"Клавиша реплик", ""}},
            {"5_Comms/Chatter", new string[]{"Болтовня", "Доклады, шутки, разговоры на марше и в бою."}},
            {"5_Comms/SadTalk", new string[]{"Грустные сообщения", "Тоска по дому, «иди в пекари», раненые и скорбь по погибшим."}},
            {"5_Comms/PreBattleTalk", new string[]{"Разговоры при расстановке", "Болтовня, пока ты ставишь армию."}},
            {"5_Comms/HoarseSpeech", new string[]{"Речь ломается от ран", "Чем меньше здоровья - тем обрывистее речь и бледнее текст."}},
            {"5_Comms/SmartRadio", new string[]{"Тактические доклады голосом", "Выкрики о врагах: кто, где по часам, как далеко, обходы, просьбы прикрыть. Раций нет - слышат только те, кто в пределах крика."}},
            {"5_Comms/HearRadius", new string[]{"Слышимость крика (м)", ""}},
            {"5_Comms/SightRadius", new string[]{"Видимость сигнала (м)", ""}},
            {"5_Comms/HelpBonus", new string[]{"Сила отклика на помощь", ""}},
            {"5_Comms/MaxHelpers", new string[]{"Макс. помощников на зов", ""}},
            {"5_Comms/ShoutCooldown", new string[]{"Пауза между криками (сек)", ""}},
            {"6_Tactics/Enabled", new string[]{"Командир и тактики", "Штурм, наступление, наковальня, оборона - по соотношению сил."}},
            {"6_Tactics/CommonSense", new string[]{"Здравый смысл", "Один на открытом месте - бежит в лучшую точку."}},
            {"6_Tactics/OutnumberedFallback", new string[]{"Отступление от толпы", "Видя много врагов, заранее отходят."}},
            {"6_Tactics/GroupFallback", new string[]{"Отходить вместе", "Соседи отступают вместе с ним, а не по одному."}},
            {"6_Tactics/CounterAttack", new string[]{"Контратака", "После отхода собираются и бьют, если есть шанс."}},
            {"6_Tactics/Cockiness", new string[]{"Шанс переоценить себя", "Вероятность, что боец не отступит от толпы (0.3 = 30%)."}},
            {"6_Tactics/MultiDirectionAttack", new string[]{"Атака с разных сторон", "Отвлекающий отряд + удар с фланга."}},
            {"6_Tactics/WoundedRetreat", new string[]{"Отход раненых", "Тяжело раненые отходят к своим."}},
            {"6_Tactics/CavalryHammer", new string[]{"Удар кавалерии", "Конница обходит и бьёт во фланг/тыл."}},
            {"6_Tactics/AssaultRatio", new string[]{"Порог штурма", ""}},
            {"6_Tactics/DefendRatio", new string[]{"Порог обороны", ""}},
            {"6_Tactics/AnvilRangedShare", new string[]{"Доля стрелков для «наковальни»", ""}},
            {"6_Tactics/HoldMaxTime", new string[]{"Макс. ожидание (сек)", ""}},
            {"7_Formation/Enabled", new string[]{"Строй армии", "Щиты впереди, стрелки за ними, кавалерия на крыльях."}},
            {"7_Formation/BoundingOverwatch", new string[]{"Перекаты (одни бегут, другие прикрывают)", ""}},
            {"7_Formation/FrontSpacing", new string[]{"Интервал в шеренге (м)", ""}},
            {"7_Formation/RowGap", new string[]{"Расстояние между шеренгами (м)", ""}},
            {"7_Formation/MaxRowWidth", new string[]{"Бойцов в шеренге", ""}},
            {"7_Formation/FormUpTime", new string[]{"Время построения (сек)", ""}},
            {"7_Formation/AdvanceSpeed", new string[]{"Скорость марша (м/с)", ""}},
            {"7_Formation/ChargeDistance", new string[]{"Дистанция атаки строем (м)", ""}},
            {"7_Formation/MeleeEngageRadius", new string[]{"Выход ближников из строя (м)", ""}},
            {"7_Formation/ShieldEngageRadius", new string[]{"Выход щитовиков из строя (м)", ""}},
            {"7_Formation/Tether", new string[]{"Возврат в строй (м)", ""}},
            {"7_Formation/HoldNoTargetTime", new string[]{"Стоять без целей (сек)", ""}},
            {"7_Formation/BoundRange", new string[]{"Начало перекатов (м)", ""}},
            {"7_Formation/BoundDistance", new string[]{"Длина переката (м)", ""}},
            {"7_Formation/ShieldHealth", new string[]{"Здоровье «тяжёлого» бойца", ""}},
            {"8_Movement/EdgeGuard", new string[]{"Не падать с высоты", "Не сходят с обрывов, крыш и стен: останавливаются или идут вдоль края."}},
            {"8_Movement/EdgeDrop", new string[]{"Опасная высота (м)", "Перепад, который считается обрывом."}},
            {"6_Tactics/Adaptation", new string[]{"Адаптация к тактике врага", "Замечают, что враг часто делает в этом бою (обстрел издалека, взрывы, набеги на стрелков, обходы с тыла), и противодействуют. В следующем бою забывают."}},
            {"6_Tactics/SmallGroupsOnBigMaps", new string[]{"Малые группы на больших картах", "Если армии далеко друг от друга, делятся на группы по 2-3 бойца, идут своими путями и прибегают на помощь."}},
            {"4_Ranged/SuppressionFire", new string[]{"Огонь на подавление", "Стрелки держат под огнём место, где спрятался враг. Кого обстреливают плотно - прижат: лежит и не высовывается, а свои бойцы ближнего боя бегут на прижатого врага."}},
            {"6_Tactics/PunishReload", new string[]{"Наказывать перезарядку", "Враг с медленным оружием выстрелил - кричат \"перезаряжается!\": стрелки сразу выглядывают, ближний бой бежит на него."}},
            {"9_Cover/Crossfire", new string[]{"Перекрёстный огонь", "Стрелки выбирают укрытие под другим углом к тому же врагу, чем товарищи, чтобы одна стена не спасала его от обоих."}},
            {"8_Movement/DangerZones", new string[]{"Опасные зоны", "Помнят простреливаемые места; открытое место под огнём перебегают по одному, бегом, остальные ждут."}},
            {"6_Tactics/Bait", new string[]{"Приманка", "Рядом с долгой засадой кто-то выбегает показаться и убегает обратно - выманивает врага под засаду."}},
            {"6_Tactics/RearGuardRetreat", new string[]{"Арьергард при отходе", "Когда группа отходит, один (лучше стрелок) остаётся на пару секунд прикрыть остальных."}},
            {"6_Tactics/SquadSiege", new string[]{"Осада (засада отряда)", "Отряд, который знает, что враг идёт, прячется: каждый в своё укрытие, огонь не открывают. По сигналу бьют все разом - когда враг в зоне поражения и не видит их, занят боем, перезаряжается или подошёл вплотную. Если отряд раскрыли - огонь сразу."}},
            {"6_Tactics/SiegeChance", new string[]{"Шанс осады", "Как часто отряд решает сесть в осаду, когда есть возможность. В обороне чаще."}},
            {"6_Tactics/SiegeTime", new string[]{"Сколько ждать в осаде (сек)", "Если враг так и не пришёл - отряд встаёт и идёт дальше."}},
            {"8_Movement/StairAssist", new string[]{"Помощь на лестницах", "На лестнице шагающая нога поднимается выше следующей ступеньки, таз немного подтягивается вверх, и боец на мгновение не может споткнуться и упасть. Для всех юнитов обеих сторон."}},
            {"5_Comms/RedTalk", new string[]{"Реплики красных", "Показывать, что говорят красные. Выкл - красные молчат (тактика у них работает как обычно)."}},
            {"5_Comms/BlueTalk", new string[]{"Реплики синих", "Показывать, что говорят синие. Выкл - синие молчат (тактика у них работает как обычно)."}},
            {"5_Comms/SilentCreatures", new string[]{"Нелюди молчат", "Нечеловеческие твари не говорят: нет реплик над головой, и реплик Cinematic Overhaul тоже. Кто считается нелюдью - в настройках ниже."}},
            {"5_Comms/SilentNoHands", new string[]{"Звери молчат", "Молчит юнит, у которого нет рук: мамонты, акулы, курицы и другие звери, из модов тоже."}},
            {"5_Comms/SilentUndead", new string[]{"Нежить молчит", "Молчат юниты, в названии которых есть скелет, зомби, призрак, мумия, лич (skeleton, zombie, ghost, mummy, lich, wraith, undead)."}},
            {"5_Comms/SilentNames", new string[]{"Ещё молчат (названия)", "Части названий юнитов через запятую. Регистр, пробелы и _ не важны. Подходит и для юнитов из модов."}},
            {"5_Comms/TalkNames", new string[]{"Говорят всегда (названия)", "Части названий юнитов через запятую. Эти говорят всегда, что бы ни было выбрано выше."}},
            {"5_Comms/BlockCinematicOverhaulCallouts", new string[]{"Глушить реплики Cinematic Overhaul", "Если установлен мод TABS Cinematic Overhaul, его фразы над головами бойцов не показываются, чтобы бойцы не говорили дважды."}},
            {"5_Comms/ReplaceCinematicOverhaulCallouts", new string[]{"Наши фразы вместо его", "Вместо заглушённой фразы Cinematic Overhaul боец говорит нашу на ту же тему (ранение, убил, отход, укрытие...)."}},
            {"16_Fire/BurnTalk", new string[]{"Реплики горящих", "Боец, которого поджёг огонь игры, кричит об этом, товарищи рядом реагируют, а когда огонь погаснет, он об этом скажет. Огонь узнаётся по самому эффекту (горит со временем, с пламенем), а не по названию - работает и с огнём из других модов."}},
            {"16_Fire/FireShooterPerch", new string[]{"Огневые стрелки на высоте", "Бойцы с огненным оружием (например, огненный лук скелета-лучника) занимают высокое место с широким обзором и сидят там несколько минут. С места с плохим обзором уходят на другое. Огненное оружие мод находит по тому, что делает его снаряд (поджигает при попадании), так что узнаются и пушки из других модов."}},
            {"16_Fire/PerchHeight", new string[]{"Высота позиции (м)", "На сколько метров место огневого стрелка должно быть выше земли вокруг него. 0 = любое место с хорошим обзором."}},
            {"16_Fire/CampMinSeconds", new string[]{"Сидеть на месте, от (с)", "Самое короткое время на одной позиции. 180 = 3 минуты."}},
            {"16_Fire/CampMaxSeconds", new string[]{"Сидеть на месте, до (с)", "Самое долгое время на одной позиции. 360 = 6 минут."}},
            {"16_Fire/CrowdsOnly", new string[]{"Огнём только по толпам", "Огневые стрелки бьют только по скоплениям. По одиночке, паре или тройке - только в крайнем случае: враг рядом, по нему попадают, врагов осталось мало или толпы долго нет."}},
            {"16_Fire/CrowdSize", new string[]{"Сколько врагов - толпа", "Сколько врагов рядом друг с другом считаются толпой."}},
            {"16_Fire/CrowdRadius", new string[]{"Радиус толпы (м)", "В каком радиусе враги считаются одной толпой."}},
            {"16_Fire/MaxWaitSeconds", new string[]{"Ждать толпу не дольше (с)", "Если толпы нет так долго, огневой стрелок стреляет по тому, что есть."}},
            {"4_Ranged/BetterArcAim", new string[]{"Прицел с учётом высоты", "Стрелки с навесным оружием (луки, арбалеты...) учитывают разницу высот: сверху больше не перелетают, снизу не недолетают."}},
            {"4_Ranged/HighGroundRange", new string[]{"Сверху стреляют дальше", "Стрелок выше цели открывает огонь с большего расстояния. В игре дальность оружия не учитывает высоту, и стрелок на галерее ждал, пока враг подойдёт прямо под него."}},
            {"4_Ranged/HighGroundRangePerMeter", new string[]{"Прибавка за метр высоты", "Насколько растёт дальность за каждый метр выше цели (после первых 1,5 м), доля от дальности оружия (0,06 = +6%)."}},
            {"4_Ranged/HighGroundRangeMax", new string[]{"Наибольшая прибавка", "Самая большая прибавка дальности от высоты, доля от дальности оружия (0,5 = +50%)."}},
            {"4_Ranged/RaiseWeaponOverFriend", new string[]{"Оружие над своими", "До выстрела: если на линии огня свой, стрелок сначала перехватывает оружие - выше (над головой своего), выше и в сторону или просто в сторону - и стреляет, когда ствол свободен. Если не помогает - отходит с линии."}},
            {"4_Ranged/HoldHighGround", new string[]{"Не спускаться после выстрелов", "Стрелок выше цели (на лестнице, балконе, склоне), который стреляет, держит место, а не идёт вниз к врагу после каждого выстрела. Уходит, если потерял врага из виду, свой встал на линию огня или враг подошёл близко."}},
            {"4_Ranged/HardToSpotAbove", new string[]{"Верхних замечают хуже", "Бойцы внизу хуже замечают врага высоко над собой: видят его только с некоторым шансом, звук его выстрелов труднее определить, а неизвестного врага наверху не выбирают целью."}},
            {"4_Ranged/HighSpotChance", new string[]{"Шанс заметить верхнего", "Шанс за один взгляд заметить врага на 7,5 м и выше (ниже - ближе к 1, дальше 15 м - меньше)."}},
            {"4_Ranged/WindowShooting", new string[]{"Стрельба через окна", "Стрелок знает, где враг, но выстрелить не может (стена или свои на линии огня, например колонна бойцов в коридоре). Тогда он ищет рядом на том же этаже место, откуда видно врага (окно, проём между колоннами, низкий парапет), и стреляет оттуда. У каждого своё место."}},
            {"4_Ranged/WindowDelay", new string[]{"Ждать до поиска окна (с)", "Сколько секунд стрелок стоит, не имея возможности выстрелить, прежде чем искать окно."}},
            {"4_Ranged/WindowSearchRadius", new string[]{"Радиус поиска окна (м)", "Как далеко стрелок ищет окно или проём."}},
            {"4_Ranged/RoofShooters", new string[]{"Стрелки на крышах", "Стрелки на крышах и других высотах (и те, кого туда поставила карта или игрок) остаются наверху и стреляют вниз, а не слезают. Если цель внизу закрыта краем - подходят к краю и перегибаются. Пока рядом слышна стрельба, вниз не спускаются."}},
            {"4_Ranged/RoofClimbWhenIdle", new string[]{"Без боя - наверх", "Стрелок, которому нечего делать (враг не в досягаемости, давно не стрелял, рядом не слышно стрельбы), ищет рядом высокое место и забирается туда."}},
            {"4_Ranged/RoofHeight", new string[]{"Высота крыши (м)", "На сколько метров место должно быть выше земли вокруг, чтобы считаться высоким."}},
            {"4_Ranged/RoofLean", new string[]{"Наклон вниз", "Насколько сильно стрелок наверху наклоняется к цели внизу (0 - не наклоняется)."}},
            {"4_Ranged/RoofIdleSeconds", new string[]{"Ожидание до подъёма (с)", "Сколько секунд стрелку должно быть нечего делать, прежде чем он полезет наверх."}},
            {"4_Ranged/RoofSearchRadius", new string[]{"Радиус поиска высоты (м)", "Как далеко стрелок ищет высокое место, чтобы забраться."}},
            {"4_Ranged/RoofHearSeconds", new string[]{"Слышна стрельба (с)", "Если рядом стреляли не дольше столько секунд назад, стрелок внизу не лезет наверх, а стрелок наверху не спускается."}},
            {"4_Ranged/RoofWaitSeconds", new string[]{"Ждать наверху (с)", "Сколько секунд стрелок наверху ждёт врагов, которые известны, но далеко, прежде чем спуститься в бой. Пока рядом слышна стрельба, отсчёт не идёт."}},
            {"11_Weapons/ReloadBash", new string[]{"Бить при перезарядке", "Стрелок, у которого перезаряжается оружие, бьёт врага рядом прикладом или кулаками, а не стоит и ждёт."}},
            {"11_Weapons/BashRange", new string[]{"Дистанция удара (м)", "Насколько близко должен быть враг, чтобы ударить."}},
            {"11_Weapons/BashDamage", new string[]{"Урон удара", "Урон удара прикладом у бойца средней цены. Кулак бьёт на 60% от этого."}},
            {"11_Weapons/BashByStrength", new string[]{"Урон по силе бойца", "Урон удара зависит от силы бойца (его цены по сравнению со средним юнитом): дорогие бьют сильнее, дешёвые слабее."}},
            {"11_Weapons/BashAvgCost", new string[]{"Цена среднего бойца", "Боец такой цены бьёт ровно с уроном из «Урон удара». Вдвое дороже - примерно в 1.6 раза сильнее."}},
            {"11_Weapons/BashStrengthMin", new string[]{"Множитель самых слабых", "Во сколько раз от обычного бьют самые дешёвые бойцы (не меньше этого)."}},
            {"11_Weapons/BashStrengthMax", new string[]{"Множитель самых сильных", "Во сколько раз от обычного бьют самые дорогие бойцы (не больше этого)."}},
            {"11_Weapons/BashForce", new string[]{"Сила отталкивания", "Насколько сильно удар отталкивает врага. 0 = не отталкивает."}},
            {"11_Weapons/BashCooldown", new string[]{"Пауза между ударами (с)", "Сколько секунд должно пройти между двумя ударами."}},
            {"11_Weapons/BashMinReload", new string[]{"Бить, если до конца перезарядки (с)", "Боец бьёт, только если перезарядка продлится ещё хотя бы столько секунд. Иначе он лучше дождётся выстрела."}},
            {"11_Weapons/BashWeaponChance", new string[]{"Шанс ударить оружием", "Как часто бьют прикладом, а не кулаками. 1 = всегда прикладом, 0 = всегда кулаками."}},
            {"12_Player/PlayerBash", new string[]{"Удар игрока", "Стрелок, в которого ты вселился, бьёт врага перед собой на клавишу (по умолчанию B). У ближников этой кнопки нет: у них своя атака."}},
            {"12_Player/PlayerBashKey", new string[]{"Клавиша удара", "Клавиша, которой бьёт боец, в которого ты вселился."}},
            {"12_Player/PlayerBashOnlyReload", new string[]{"Бить только при перезарядке", "Удар работает, только пока перезаряжается оружие стрелка."}},
            {"8_Movement/StairStepByStep", new string[]{"По лестнице шаг за шагом", "Наверх по лестнице с остановками: шаг, короткая пауза, следующий шаг... до самого верха. Если враг рядом или по бойцу попали - идёт без остановок."}},
            {"8_Movement/StairPauseMs", new string[]{"Пауза на ступеньке (мс)", "Сколько миллисекунд боец стоит на ступеньке перед следующим шагом. 900 = почти секунда."}},
            {"8_Movement/StairStepsPerPause", new string[]{"Шагов между паузами", "Сколько ступенек боец проходит между двумя остановками."}},
            {"8_Movement/StairPaceEnemyRange", new string[]{"Без пауз, если враг ближе (м)", "Если враг ближе этого расстояния, боец идёт по лестнице без остановок. 0 = останавливаться всегда."}},
            {"8_Movement/Unstick", new string[]{"Выбираться, если застрял", "Боец, который хочет идти, но застрял (между камней, в щели, у стены), выбирается: сначала пробует другой путь, потом вылезает, потом подходит напарник и вытаскивает его."}},
            {"8_Movement/RaiseWeaponInTightPlaces", new string[]{"Оружие в тесноте", "Боец с длинным оружием на лестнице поднимает ствол вверх. Если оружие задело стену или ступени и застряло, он поворачивает его туда, где есть место: выше, в сторону или вниз. С поднятым оружием он не стреляет."}},
            {"8_Movement/NoCrowding", new string[]{"Не толпиться", "Бойцы не сбиваются в кучу в одной точке: если несколько идут в одно место, каждый занимает своё рядом, а зажатый между своими отходит в сторону."}},
            {"6_Tactics/NoFreezeInFight", new string[]{"Без заминок в бою", "Боец не стоит столбом по приказу тактики (укрытие, перебежка, ожидание), если враг рядом или по нему попадают: остановка отменяется, и он дерётся. Стрелок, который стоит и стреляет, не трогается."}},
            {"8_Movement/StairAssistStrength", new string[]{"Сила помощи на лестницах", "Насколько сильно поднимать ноги на ступеньках. Если юниты подпрыгивают - уменьши, если всё ещё запинаются - увеличь."}},
            {"8_Movement/TeamSearch", new string[]{"Командный поиск", "Бойцы не знают, где враг, пока кто-то из своих его не увидит или не услышит. До этого команда ищет вместе, а не идёт прямо на врага за стенами: врага сквозь стену не чуют (только шаги совсем рядом), у каждого отряда свой сектор. Раций нет: о проверенных местах знают только те, кто рядом и слышит. Кто увидел врага, кричит об этом, услышавшие передают криком дальше, и ищущие отряды идут туда. Кто сам слышит стрельбу, знает, где она. Включается после первой стычки, до неё армии сходятся как обычно. Работает вместе с прочёсыванием местности."}},
            {"8_Movement/SearchGroupSize", new string[]{"Размер поисковой группы", "Командный поиск: сколько бойцов ищут вместе. Толпа, которая начинает поиск, делится на группы такого размера, у каждой свой ведущий и свой сектор."}},
            {"8_Movement/SearchGrid", new string[]{"Поиск по квадратам", "Поле боя покрыто скрытой сеткой (клетка 1 м), клетки собраны в квадраты: 50 на 50 м на открытом месте, квадраты и прямоугольники 30 и 20 м среди домов, 10 на 10 м в тесных улицах. Поисковые группы договариваются, кто какие квадраты берёт, проверяют свой квадрат точка за точкой, говорят \"Квадрат чист!\" и идут к следующему."}},
            {"8_Movement/Roaming", new string[]{"Прочёсывание местности", "Если никто в отряде не знает, где враг, отряд ищет его по случайным маршрутам (чаще в сторону врага и туда, где ещё не были), проверяет углы и не задерживается в тупиках. Не в обороне и не в осаде."}},
            {"8_Movement/HighPositions", new string[]{"Позиции на высоте", "На крышах, башнях и скалах держатся у стен и парапетов, а не у края. Не стоят толпой: каждый занимает свою точку, стрелки - ту, откуда видно врага."}},
            {"14_CQB/Enabled", new string[]{"Тактика узких мест", "Коридоры, переулки, проходы между домами: работают как штурмовая группа. Выключено - всё в этом разделе не работает."}},
            {"14_CQB/Stack", new string[]{"Стек у входа", "Перед выходом из прохода к врагу ждут пару секунд напарника и заходят вместе, а не по одному."}},
            {"14_CQB/Entry", new string[]{"Не стоять в дверях", "Проход пробегают без остановки и расходятся по углам крест-накрест: первый в одну сторону, второй в другую. Секунду держат свой сектор: «Чисто!» или «Контакт!»."}},
            {"14_CQB/SliceThePie", new string[]{"Срезка угла", "Перед боковым поворотом прижимаются к дальней стене и идут медленно - видят за угол раньше, чем их."}},
            {"14_CQB/NoCrowding", new string[]{"Не толпиться в тесноте", "Если товарищ уже дерётся в узком проходе, бойцы ближнего боя ждут за его спиной и сменяют его, если он упал."}},
            {"14_CQB/RearCheck", new string[]{"Замыкающий смотрит назад", "Последний в группе иногда оборачивается: «Тыл чист!» или «Сзади!»."}},
            {"15_Mentor/Enabled", new string[]{"Навыки Наставника", "Бойцы ближнего боя получают приёмы ванильного Наставника: парирование, уклонение, контратаку. Чем дороже юнит, тем лучше он ими владеет. Действует со следующего боя."}},
            {"15_Mentor/MidCost", new string[]{"Средняя цена", "Юнит такой цены владеет навыками наполовину, вдвое дороже - в полную силу, дешевле - хуже."}},
            {"15_Mentor/MinSkill", new string[]{"Навык самых дешёвых", "Насколько хорошо владеют приёмами самые дешёвые (1 = как Наставник)."}},
            {"15_Mentor/MaxSkill", new string[]{"Навык самых дорогих", "Потолок для дорогих юнитов (1 = как Наставник, больше - лучше него)."}},
            {"15_Mentor/Strength", new string[]{"Общая сила навыков", "Умножает навык всем сразу."}},
            {"15_Mentor/NoSkillBelowCost", new string[]{"Без навыков дешевле чем", "Юниты дешевле этой цены не получают приёмы совсем (0 = получают все)."}},
            {"15_Mentor/VanillaUnits", new string[]{"Обычные юниты игры", "Давать навыки юнитам из самой игры."}},
            {"15_Mentor/ModdedUnits", new string[]{"Юниты из модов и свои", "Давать навыки юнитам из других модов и созданным в редакторе юнитов."}},
            {"15_Mentor/OnlySmartSide", new string[]{"Только стороне с умным ИИ", "Навыки получает только сторона, у которой включён Tactical Squads, - честное сравнение с обычным ИИ."}},
            {"14_CQB/TightWidth", new string[]{"Ширина узкого места (м)", "Проход уже этой ширины считается узким. Больше - тактика включается чаще, в том числе на улицах."}},
            {"9_Cover/UnexpectedAngles", new string[]{"Неожиданные углы", "Выглядывают из углов, куда враг не смотрит, ждут, пока отвернётся, иногда стреляют с колена и меняют угол после пары выстрелов."}},
            {"9_Cover/ReactToShots", new string[]{"Реагировать на выстрелы", "Боец, который ещё не в бою, реагирует на вражеский выстрел рядом (до 30 м), пулю, пролетевшую мимо, или ранение товарища рядом (до 18 м): на миг замирает, поворачивается туда, откуда стреляли, стрелок садится на колено, кричит об этом. Если видит стрелка - берёт его целью, если только слышал - знает примерно, откуда стреляли, и может укрыться или пойти проверить."}},
            {"9_Cover/FoundBodyAlarm", new string[]{"Найденный убитый", "Если боец погиб там, где этого не видел и не слышал никто из своих, он не успел ничего передать. Первый, кто найдёт тело, сразу напрягается: замирает, поворачивается туда, где может быть убийца, стрелок садится на колено, и кричит об этом. Те, кто слышит, тоже напрягаются, поиск идёт проверить это место, и 30 секунд они идут медленнее, останавливаются осмотреться и быстрее замечают врага."}},
            {"9_Cover/EnemyMemory", new string[]{"Память о враге (сек)", "Сколько помнят, где видели или слышали врага (или что сказал товарищ рядом, до 4 м)."}},
            {"9_Cover/CornerAmbushChance", new string[]{"Шанс засады у угла", "Шанс, что стрелок сам решит держать угол и ждать врага, а не выглядывать."}},
            {"9_Cover/CornerAmbushTime", new string[]{"Сколько держат засаду (сек)", "В среднем; каждая засада от половины до полутора этого времени. 120 = около 2 минут."}},
            {"10_Wounded/BuddyAid", new string[]{"Напарник спасает своего", "В двойках-тройках напарник первым бежит к раненому (даже под огнём), тащит сильнее медика и лечит."}},
            {"6_Tactics/SmallGroupTactics", new string[]{"Тактики малых групп", "Засада, перебежки парой (один бежит - другие прикрывают), помощь с фланга, отход к своим, когда шансов нет."}},
            {"6_Tactics/BigMapDistance", new string[]{"Большая карта - с какой дистанции (м)", "Расстояние между армиями в начале боя."}},
            {"6_Tactics/GroupSpacing", new string[]{"Расстояние между группами (м)", ""}},
            {"6_Tactics/GroupHelpRadius", new string[]{"Радиус помощи (м)", "Группы ближе этого бегут на помощь попавшим в беду."}},
            {"6_Tactics/AdaptSpeed", new string[]{"Скорость обучения", "Больше = быстрее замечают повторяющуюся тактику."}},
            {"4_Ranged/ShootPosture", new string[]{"Пригибаться / ложиться при стрельбе", "Стрелки стреляют с колена, а если оружие позволяет (ружья, арбалеты) - лёжа."}},
            {"4_Ranged/ProneCover", new string[]{"Ложиться за укрытием", "Под обстрелом залегают за камнем, бугром или низкой стеной, привстают на колено для выстрела и снова ложатся."}},
            {"4_Ranged/ProneChance", new string[]{"Доля стрелков, что ложатся", "Под сильным обстрелом ложатся все, у кого подходит оружие."}},
            {"4_Ranged/PostureStrength", new string[]{"Сила приседания/залегания", "Насколько сильно тянет тело вниз (0 = выкл)."}},
            {"8_Movement/ShortRushes", new string[]{"Перебежки под огнём", "Под обстрелом идут короткими быстрыми рывками с короткими остановками."}},
            {"8_Movement/RushPause", new string[]{"Длина остановок между рывками", "Множитель паузы: 1 = 0.4-1 с."}},
            {"4_Ranged/HighGround", new string[]{"Занимать высоту", "Стрелки забираются на ближайший холм, откуда видно цель."}},
            {"4_Ranged/PickShotMoment", new string[]{"Выбирать момент выстрела", "Не стреляют, когда спотыкаются, ствол ещё не на цели, цель летит или сцепилась со своими, впереди холм. Сам прицел не меняется."}},
            {"4_Ranged/ShotPatience", new string[]{"Терпение стрелка (сек)", "Сколько максимум ждать лучшего момента, потом стрелять всё равно."}},
            {"8_Movement/Dodge", new string[]{"Уклонение от снарядов", ""}},
            {"8_Movement/DodgeChance", new string[]{"Шанс уклониться", ""}},
            {"8_Movement/AllyAvoidance", new string[]{"Не стрелять по своим / обходить своих", ""}},
            {"9_Cover/Enabled", new string[]{"Укрытия за стенами", "Стрелки стреляют из-за стен, пехота ждёт за ними."}},
            {"9_Cover/SearchRadius", new string[]{"Поиск стены (м)", ""}},
            {"9_Cover/LeanStrength", new string[]{"Наклон при выглядывании", ""}},
            {"10_Wounded/Enabled", new string[]{"Раненые и спасение", "Тяжело раненые падают живыми, друзья их вытаскивают."}},
            {"10_Wounded/FieldMedics", new string[]{"Полевые медики", "Медик на каждые ~5 бойцов, бегут на зов «Медик!»."}},
            {"10_Wounded/Evacuation", new string[]{"Вынос раненых в тыл", "В большой армии один боец просит прикрыть, утаскивает раненого далеко от фронта и лечит там."}},
            {"10_Wounded/EvacMinTeam", new string[]{"Мин. размер армии для выноса", ""}},
            {"10_Wounded/Crawl", new string[]{"Раненые ползут", ""}},
            {"10_Wounded/CrawlSpeed", new string[]{"Скорость ползания", ""}},
            {"10_Wounded/MaxHeals", new string[]{"Лечений за жизнь", ""}},
            {"10_Wounded/WoundThreshold", new string[]{"Порог падения (здоровье)", ""}},
            {"10_Wounded/HelpThreshold", new string[]{"Порог «нужна помощь»", ""}},
            {"10_Wounded/SelfAidTime", new string[]{"Самоперевязка (сек)", ""}},
            {"10_Wounded/DownChance", new string[]{"Шанс упасть раненым", ""}},
            {"10_Wounded/BleedOutTime", new string[]{"Время до смерти без помощи (сек)", ""}},
            {"10_Wounded/ReviveTime", new string[]{"Время поднять раненого (сек)", ""}},
            {"10_Wounded/RescueRadius", new string[]{"Дальность спасения (м)", ""}},
            {"10_Wounded/HealAmount", new string[]{"Лечение от друга", ""}},
            {"10_Wounded/SelfAidAmount", new string[]{"Лечение самоперевязкой", ""}},
            {"11_Weapons/PickUp", new string[]{"Подбирать оружие", "Безоружные ищут оружие на земле."}},
            {"11_Weapons/UpgradeWeapon", new string[]{"Брать оружие посильнее", "Раз в 1-6 минут осматриваются и меняют своё оружие на заметно более сильное с земли (любое, из игры или модов)."}},
            {"11_Weapons/SearchRadius", new string[]{"Поиск оружия (м)", ""}},
            {"11_Weapons/FixTwistedWeapon", new string[]{"Ровный хват оружия", "Если оружие уехало вбок, назад или перевернулось, его мягко возвращают в руки как надо. Луки и ружья при этом могут целиться вверх и вниз. Сильно перекрученное перехватывают твёрдо (не чаще раза в 15 сек). Работает и у юнита, которым управляешь ты."}},
            {"12_Player/Enabled", new string[]{"Действия игрока", "Подбор оружия, лечение и перетаскивание раненых, когда управляешь бойцом."}},
            {"12_Player/ShowHelp", new string[]{"Подсказка внизу слева", "Панелька с клавишами и кнопкой настроек."}},
            {"12_Player/InteractKey", new string[]{"Клавиша взаимодействия", ""}},
            {"12_Player/DragKey", new string[]{"Клавиша тащить раненого", ""}},
            {"12_Player/HelpKey", new string[]{"Клавиша подсказки", ""}},
            {"12_Player/HealAmount", new string[]{"Твоё лечение", ""}},
            {"13_Commands/CoverMe", new string[]{"«Прикройте!»", ""}},
            {"13_Commands/FollowMe", new string[]{"«За мной!»", ""}},
            {"13_Commands/FireAtMyTarget", new string[]{"«Огонь по моей цели!»", ""}},
            {"13_Commands/HoldPosition", new string[]{"«Держать позицию!»", ""}},
            {"13_Commands/Medic", new string[]{"«Медик!»", ""}},
            {"13_Commands/Charge", new string[]{"«В атаку!»", ""}},
            {"13_Commands/AtEase", new string[]{"«Вольно!»", ""}}
        };
        /// <summary>
        /// Longer Russian hints, keyed like s_optRu. Every key here has an empty hint slot in
        /// s_optRu, so for these options the text lives only in this table. For example,
        /// "1_Targeting/RetargetInterval" has an empty hint there and its explanation here. A key
        /// added here that is not in s_optRu would name an option that has no label.
        /// </summary>
        static readonly Dictionary<string, string> s_hintRu = new Dictionary<string, string>
        {
            {"1_Targeting/RetargetInterval", "Как часто (в секундах) боец заново выбирает, кого бить."},
            {"1_Targeting/GangUpBonus", "Насколько охотно бьют врага, на которого уже напали свои: бойцы атакуют группой."},
            {"1_Targeting/MeleeCrowdCap", "Сколько бойцов ближнего боя на одного обычного врага; лишние ищут другую цель (на больших врагов можно больше)."},
            {"1_Targeting/CrowdPenalty", "Насколько не хочется лезть в толпу сверх лимита выше."},
            {"1_Targeting/WoundedBonus", "Насколько охотно добивают раненых врагов (чем меньше у врага здоровья, тем сильнее)."},
            {"1_Targeting/CoverBonus", "Насколько охотно бьют врага, который напал на соседа. Сильнее, если сосед - стрелок или врага бьют в спину."},
            {"1_Targeting/CoverRadius", "На каком расстоянии боец замечает, что соседа надо защитить."},
            {"1_Targeting/SelfDefenseBonus", "Насколько охотно отвечают тому, кто бьёт именно их."},
            {"1_Targeting/IsolatedBonus", "Насколько охотно нападают на врага, рядом с которым нет его друзей."},
            {"1_Targeting/Hysteresis", "Насколько держатся своей цели и не мечутся между врагами."},
            {"1_Targeting/TargetSearchSlack", "Рассматриваются только враги не дальше ближайшего + столько метров."},
            {"1_Targeting/BlasterDuelBonus", "Насколько охотнее те, кто взрывает с расстояния (пушки, бомбы, ракеты), бьют врагов, которые умеют так же. Такого врага берут даже чуть дальше ближайших, если он в досягаемости. 0 - выключено."},
            {"2_Cohesion/SquadRadius", "Бойцы ближе этого расстояния считаются одним отрядом."},
            {"2_Cohesion/EngageDistance", "Когда враг ближе этого к отряду, строй ломается и отряд бросается в атаку."},
            {"2_Cohesion/MinWaitSpeed", "Насколько замедляются те, кто убежал далеко вперёд от своего отряда (0.25 = в 4 раза медленнее)."},
            {"2_Cohesion/LeashBase", "На сколько метров боец может обогнать центр отряда, прежде чем притормозить (больше в большом отряде)."},
            {"2_Cohesion/RegroupDistance", "Одиночки (1-2 бойца) идут к своему отряду в этом радиусе, а не атакуют в одиночку."},
            {"2_Cohesion/RushThreat", "Если по отряду стреляет столько вражеских стрелков, он перестаёт ждать и бежит в атаку."},
            {"3_Flanking/FlankRange", "С какого расстояния до цели начинают её обходить."},
            {"3_Flanking/FlankAngle", "Насколько далеко заходят сбоку. 90 = точно в бок, 180 = прямо в спину."},
            {"3_Flanking/FlankWeight", "Насколько сильно обход важнее обычного пути (0 - не обходят, 1 - всегда обходят)."},
            {"3_Flanking/SeparationRadius", "Свои ближе этого немного расходятся - меньше кучи, больше окружения."},
            {"4_Ranged/HideMinReload", "Прячутся, только если до конца перезарядки осталось не меньше стольких секунд."},
            {"4_Ranged/CoverSearchRadius", "Как далеко (м) стрелок ищет укрытие на перезарядке."},
            {"4_Ranged/LosSeekDelay", "Сколько секунд стрелок ждёт, не видя цель, прежде чем шагнуть в сторону и выглянуть."},
            {"5_Comms/HearRadius", "Свои в этом радиусе слышат крик (даже через стены)."},
            {"5_Comms/SightRadius", "Свои в этом радиусе замечают жест, если смотрят в ту сторону и видят его."},
            {"5_Comms/HelpBonus", "Насколько охотно бьют врага, против которого согласились помочь."},
            {"5_Comms/MaxHelpers", "Сколько своих максимум прибегает на один зов о помощи."},
            {"5_Comms/ShoutCooldown", "Сколько секунд один боец молчит между криками."},
            {"6_Tactics/AssaultRatio", "Если своих сил больше вражеских во столько раз - штурм: без ожидания, широкие обходы."},
            {"6_Tactics/DefendRatio", "Если сил меньше этой доли от вражеских - оборона: собраться, держаться, ждать врага."},
            {"6_Tactics/AnvilRangedShare", "Если доля стрелков в армии больше этой - «наковальня»: ближний бой прикрывает стрелков и держит врага."},
            {"6_Tactics/HoldMaxTime", "Сколько секунд обороняющаяся армия ждёт без боя, потом всё равно идёт вперёд (чтобы обе стороны не стояли вечно)."},
            {"7_Formation/FrontSpacing", "Расстояние между соседями в шеренге (м)."},
            {"7_Formation/RowGap", "Расстояние между шеренгами (м)."},
            {"7_Formation/MaxRowWidth", "Сколько бойцов максимум в одной шеренге; остальные встают в следующие."},
            {"7_Formation/FormUpTime", "Сколько секунд максимум строятся в начале боя."},
            {"7_Formation/AdvanceSpeed", "С какой скоростью (м/с) идёт строй, держа шеренги."},
            {"7_Formation/ChargeDistance", "Армии без большого числа стрелков бросаются в атаку, когда враг ближе этого к первой шеренге."},
            {"7_Formation/MeleeEngageRadius", "Бойцы ближнего боя выходят из строя драться с врагом ближе этого расстояния."},
            {"7_Formation/ShieldEngageRadius", "Щитовики держат стену и выходят только к врагу ближе этого."},
            {"7_Formation/Tether", "Кто погнался за врагом дальше этого от своего места - возвращается в строй."},
            {"7_Formation/HoldNoTargetTime", "Если стоящим стрелкам столько секунд не в кого стрелять, строй подходит ближе."},
            {"7_Formation/BoundingOverwatch", "У врага армия делится на две группы: одна перебегает вперёд, другая прикрывает огнём, потом меняются."},
            {"7_Formation/BoundRange", "Перекаты начинаются, когда враг ближе этого расстояния."},
            {"7_Formation/BoundDistance", "Длина одного переката (м)."},
            {"7_Formation/ShieldHealth", "Бойцы ближнего боя с таким здоровьем и больше считаются «тяжёлыми» и стоят в первой шеренге, даже без щита."},
            {"8_Movement/Dodge", "Бойцы отскакивают в сторону от летящих в них снарядов."},
            {"8_Movement/DodgeChance", "Шанс вовремя заметить летящий снаряд (0.7 = 70%, дисциплинированные замечают чаще)."},
            {"8_Movement/AllyAvoidance", "Обходят своих, а не толкаются; стрелок отходит в сторону, если свой закрывает линию огня."},
            {"9_Cover/SearchRadius", "Как далеко (м) от своего места в строю боец ищет стену, чтобы за ней спрятаться."},
            {"9_Cover/LeanStrength", "Насколько сильно стрелок наклоняется из-за угла, когда выглядывает (0 = не наклоняется)."},
            {"10_Wounded/WoundThreshold", "Ниже этой доли здоровья (0.3 = 30%) боец может упасть раненым, а не умереть."},
            {"10_Wounded/HelpThreshold", "Раненым ниже этой доли здоровья нужен друг, чтобы встать (без помощи истекут кровью). Те, у кого больше, сами отползают и перевязываются."},
            {"10_Wounded/SelfAidTime", "Сколько секунд легко раненому нужно в безопасном месте, чтобы перевязаться и встать."},
            {"10_Wounded/DownChance", "Шанс (0.6 = 60%), что тяжело раненый падает живым, а не умирает сразу. Бросается один раз на бойца."},
            {"10_Wounded/BleedOutTime", "Сколько секунд раненый живёт без помощи."},
            {"10_Wounded/ReviveTime", "Сколько секунд другу нужно, чтобы поднять раненого."},
            {"10_Wounded/RescueRadius", "Как далеко (м) друг побежит к раненому."},
            {"10_Wounded/HealAmount", "Сколько здоровья (доля от максимума, 0.5 = половина) получает раненый, когда его поднимает друг."},
            {"10_Wounded/SelfAidAmount", "Сколько здоровья (доля от максимума) получает легко раненый после самоперевязки."},
            {"10_Wounded/MaxHeals", "Сколько раз одного бойца можно вылечить за жизнь (другом, самому или тобой). Потом следующая рана смертельна."},
            {"10_Wounded/Crawl", "Раненые отползают с линии огня, потом к своим."},
            {"10_Wounded/CrawlSpeed", "Скорость ползания (м/с)."},
            {"11_Weapons/SearchRadius", "Как далеко (м) безоружный ищет оружие на земле."},
            {"12_Player/HealAmount", "Сколько здоровья (доля от максимума) получает стоящий раненый друг, когда ты лечишь его клавишей взаимодействия."},
            {"12_Player/InteractKey", "Нажать - подобрать оружие под ногами. Держать - лечить раненого или союзника рядом."},
            {"12_Player/DragKey", "Схватить или отпустить раненого друга (или тело) и тащить за собой."},
            {"0_General/MenuKey", "Открывает это окно настроек."},
            {"13_Commands/CoverMe", "Когда управляешь бойцом: свои рядом прикрывают тебя огнём."},
            {"13_Commands/FollowMe", "Когда управляешь бойцом: свои рядом идут за тобой."},
            {"13_Commands/FireAtMyTarget", "Когда управляешь бойцом: свои бьют того, на кого ты смотришь."},
            {"13_Commands/HoldPosition", "Когда управляешь бойцом: свои рядом стоят на месте и держат позицию."},
            {"13_Commands/Medic", "Когда управляешь бойцом: ближайший медик бежит к тебе."},
            {"13_Commands/Charge", "Когда управляешь бойцом: свои рядом бегут в атаку за тобой."},
            {"13_Commands/AtEase", "Отменяет твои команды, бойцы снова действуют сами."}
        };
        /// <summary>
        /// Option keys that also appear in s_optRu, in the order written here. Most are on/off
        /// switches, but 5_Comms/TalkAmount and 6_Tactics/Cockiness are numbers. A misspelt key
        /// would not match any setting.
        /// </summary>
        static readonly string[] s_quick = new string[] { "0_General/Language", "0_General/Enabled", "0_General/RedSmart", "0_General/BlueSmart", "12_Player/ShowHelp", "5_Comms/TalkAmount", "5_Comms/RedTalk", "5_Comms/BlueTalk", "0_General/DebugLabels", "5_Comms/Enabled", "5_Comms/SpeechBubbles", "5_Comms/ShowTeamStatus", "5_Comms/Chatter", "5_Comms/SadTalk", "5_Comms/MetaTalk", "5_Comms/PreBattleTalk", "5_Comms/HoarseSpeech", "6_Tactics/Enabled", "6_Tactics/CommonSense", "6_Tactics/OutnumberedFallback", "6_Tactics/GroupFallback", "6_Tactics/CounterAttack", "6_Tactics/Cockiness", "6_Tactics/MultiDirectionAttack", "7_Formation/Enabled", "9_Cover/Enabled", "8_Movement/EdgeGuard", "8_Movement/ShortRushes", "6_Tactics/Adaptation", "6_Tactics/SmallGroupsOnBigMaps", "9_Cover/UnexpectedAngles", "4_Ranged/SuppressionFire", "6_Tactics/PunishReload", "9_Cover/Crossfire", "8_Movement/DangerZones", "6_Tactics/Bait", "6_Tactics/RearGuardRetreat", "4_Ranged/ShootPosture", "4_Ranged/ProneCover", "4_Ranged/HighGround", "4_Ranged/PickShotMoment", "10_Wounded/Enabled", "10_Wounded/FieldMedics", "10_Wounded/Evacuation", "11_Weapons/PickUp", "11_Weapons/UpgradeWeapon", "12_Player/Enabled" };
        /// <summary>
        /// Named settings presets. Each kv entry is "key=value" text whose key is an s_optRu key
        /// and whose value follows the equals sign. "Обычно" lists no overrides at all. Values are
        /// text with a dot as the decimal mark, so they must be read with a culture that uses a
        /// dot. For example, "Реализм" sets 10_Wounded/DownChance=0.8, which on that option's own
        /// scale of 0.6 = 60% means 80%. "Аркада" lists 21 overrides, and "Слабый комп" sets
        /// ThinkInterval to 0.4 and three search radii to 4, 8 and 8.
        /// </summary>
        static readonly Preset[] s_presets = new Preset[]
        {
            new Preset { name = "Обычно", hint = "Всё как задумано по умолчанию.", kv = new string[0] },
            new Preset
            {
                name = "Аркада",
                hint = "Быстрый и жаркий бой: не отступают, не сидят в засадах, не ползают, мало раненых.",
                kv = new string[] { "6_Tactics/OutnumberedFallback=false", "6_Tactics/Cockiness=0.8", "7_Formation/Enabled=false", "9_Cover/CornerAmbushChance=0", "9_Cover/CornerAmbushTime=20", "6_Tactics/Bait=false", "8_Movement/DangerZones=false", "8_Movement/ShortRushes=false", "4_Ranged/SuppressionFire=false", "4_Ranged/ProneCover=false", "4_Ranged/ShootPosture=false", "10_Wounded/DownChance=0.2", "10_Wounded/Evacuation=false", "6_Tactics/SmallGroupsOnBigMaps=false", "14_CQB/Stack=false", "14_CQB/SliceThePie=false", "6_Tactics/SquadSiege=false", "8_Movement/Roaming=false", "8_Movement/StairStepByStep=false", "16_Fire/FireShooterPerch=false", "4_Ranged/RoofClimbWhenIdle=false" }
            },
            new Preset
            {
                name = "Реализм",
                hint = "Берегут себя: долгие засады, чаще ложатся, раненых больше и они дольше живут, помнят врага дольше.",
                kv = new string[] { "6_Tactics/Cockiness=0.1", "9_Cover/CornerAmbushChance=0.45", "9_Cover/CornerAmbushTime=180", "4_Ranged/ProneChance=0.75", "10_Wounded/DownChance=0.8", "10_Wounded/BleedOutTime=40", "9_Cover/EnemyMemory=45", "8_Movement/DodgeChance=0.5", "8_Movement/RushPause=1.3", "6_Tactics/SiegeChance=0.5", "6_Tactics/SiegeTime=120" }
            },
            new Preset
            {
                name = "Слабый комп",
                hint = "Думают реже и ищут укрытия поближе - меньше нагрузка на процессор в больших боях.",
                kv = new string[] { "0_General/ThinkInterval=0.4", "4_Ranged/CoverSearchRadius=4", "9_Cover/SearchRadius=8", "11_Weapons/SearchRadius=8" }
            }
        };

        // Squad siege, suppression, crossfire, bait and rear guard.
        static readonly float[] s_siegeRings = new float[] { 0f, 3f, 6f, 9f };
        /// <summary>
        /// A squad leader's lines for hiding the whole squad and holding fire. They match
        /// 6_Tactics/SquadSiege.
        /// </summary>
        static readonly string[] s_siegeSet = new string[] { "Идут сюда. В осаду - затаились!", "Все в укрытия! Ни звука!", "Садимся в осаду. Огонь только по команде!", "Прячемся. Пусть подойдут поближе.", "Залегли! Ждём моего сигнала.", "Тихо... Пусть думают, что тут никого." };
        /// <summary>
        /// Squad members confirming that they are hidden.
        /// </summary>
        static readonly string[] s_siegeAck = new string[] { "Затаился.", "Понял, жду сигнала.", "Тихо сижу.", "Лежу. Не дышу.", "Готов." };
        /// <summary>
        /// Lines while the hidden squad waits for the signal.
        /// </summary>
        static readonly string[] s_siegeWait = new string[] { "Тихо... ещё не время.", "Ждём... ждём...", "Ближе... ещё ближе...", "Не высовываться!" };
        /// <summary>
        /// The signal to fire all at once.
        /// </summary>
        static readonly string[] s_siegeFire = new string[] { "Огонь!", "Сейчас! Огонь!", "Давай! Все разом!", "Получайте!", "Огонь из всех стволов!" };
        /// <summary>
        /// Lines for a squad that has been spotted and opens fire at once.
        /// </summary>
        static readonly string[] s_siegeBlown = new string[] { "Нас заметили! Огонь!", "Раскрыли! Бей их!", "Засветились - огонь!" };
        /// <summary>
        /// Lines for abandoning the wait when the enemy never comes. They match
        /// 6_Tactics/SiegeTime.
        /// </summary>
        static readonly string[] s_siegeOff = new string[] { "Не идут. Снимаемся.", "Хватит сидеть - пошли.", "Похоже, мимо прошли. Двигаемся." };
        /// <summary>
        /// The enemy side's shouts when it walks into the ambush.
        /// </summary>
        static readonly string[] s_siegeShock = new string[] { "Засада!", "Откуда они?!", "Нас ждали!", "Ловушка!", "В укрытие, засада!" };
        /// <summary>
        /// A shooter's lines while pinning an enemy's hiding place. They match
        /// 4_Ranged/SuppressionFire.
        /// </summary>
        static readonly string[] s_suppress = new string[] { "Прижимаю его!", "Огонь на подавление!", "Держу его под огнём - обходите!", "Не давай ему высунуться!", "Сиди там, сиди!", "Засыпаю его укрытие!" };
        /// <summary>
        /// The pinned man's lines.
        /// </summary>
        static readonly string[] s_suppressed = new string[] { "Голову не поднять!", "Плотно бьют!", "Прижали!", "Не высунуться!", "Пули над головой!", "Лежу, лежу!" };
        /// <summary>
        /// Lines urging melee men to rush an enemy while he stays pinned.
        /// </summary>
        static readonly string[] s_exploit = new string[] { "Пока прижат - бери его!", "Он не высовывается - вперёд!", "Под прикрытием - обходи!", "Сейчас, пока он лежит!" };
        /// <summary>
        /// Lines calling a rush while an enemy with a slow weapon reloads. They match
        /// 6_Tactics/PunishReload.
        /// </summary>
        static readonly string[] s_reloadCall = new string[] { "Перезаряжается - пошли!", "Он пустой! Вперёд!", "Перезарядка! Давай!", "Сейчас, пока заряжает!", "Отстрелялся - бегом!" };
        /// <summary>
        /// Lines for taking cover at another angle to the same enemy. They match 9_Cover/Crossfire.
        /// </summary>
        static readonly string[] s_cross = new string[] { "Беру его с фланга - перекрёстный!", "Зайду под углом, возьмём в два ствола!", "Ты оттуда, я отсюда!", "Перекрёстный огонь - ему не спрятаться!" };
        /// <summary>
        /// Warnings about a spot under fire that must be crossed one at a time at a run. They match
        /// 8_Movement/DangerZones.
        /// </summary>
        static readonly string[] s_danger = new string[] { "Открытое место простреливается - по одному, бегом!", "Тут бьют! Пробегаем быстро!", "Простреливаемая зона - не стоять!", "Здесь по нам стреляли - бегом!", "Перебегаем по одному!" };
        /// <summary>
        /// A bait man setting off to draw the enemy. The 6_Tactics/Bait hint describes him showing
        /// himself near a long ambush.
        /// </summary>
        static readonly string[] s_baitGo = new string[] { "Я их приманю!", "Сейчас приведу их к вам!", "Выманю - готовьтесь!", "Побуду приманкой. Не промахнитесь." };
        /// <summary>
        /// The bait man's taunts.
        /// </summary>
        static readonly string[] s_baitTaunt = new string[] { "Эй! Сюда!", "Ау, я тут!", "Слабо догнать?", "Эй, вы! Поймайте меня!", "Ку-ку, я здесь!" };
        /// <summary>
        /// The bait man running back with the enemy behind him.
        /// </summary>
        static readonly string[] s_baitBack = new string[] { "Бегу! Они за мной!", "Ведёт! Готовьтесь!", "Клюнули! Несу их к вам!", "Хвост за мной - встречайте!" };
        /// <summary>
        /// The ambushers getting ready as the bait returns.
        /// </summary>
        static readonly string[] s_baitAmb = new string[] { "Ведёт их к нам - готовься!", "Тихо... сейчас будут.", "Пропусти его - бьём тех, кто за ним!" };
        /// <summary>
        /// The rear guard's lines as he stays behind to cover a retreat. They match
        /// 6_Tactics/RearGuardRetreat.
        /// </summary>
        static readonly string[] s_rearStart = new string[] { "Отходите, я прикрою!", "Уходите, я задержу!", "Бегите, я их придержу!", "Я прикрываю - все назад!" };
        /// <summary>
        /// The retreating men's replies to the rear guard.
        /// </summary>
        static readonly string[] s_rearAck = new string[] { "Не задерживайся!", "Догоняй!", "Ты лучший!", "Не геройствуй долго!" };
        /// <summary>
        /// The rear guard's lines when he leaves his post to catch up.
        /// </summary>
        static readonly string[] s_rearDone = new string[] { "Догоняю!", "Всё, отхожу!", "Иду к вам!", "Задержал - бегу!" };

        // Cries for help and answers when some of ours are hurt.
        static readonly string[] s_help = new string[] { "Помогите!", "Меня окружают!", "На помощь!", "Прикройте!", "Их тут много!", "Сюда, быстро!", "Один не вытяну!" };
        static readonly string[] s_coming = new string[] { "Иду!", "Держись!", "Прикрою!", "Уже бегу!", "Я с тобой!", "Держись, брат!", "Не дам в обиду!" };
        /// <summary>
        /// Refusals from men too busy to help.
        /// </summary>
        static readonly string[] s_busy = new string[] { "Сам занят!", "Не могу!", "Держись сам!", "Позже!" };

        // Spelled-out aims, and how you answer.
        static readonly string[] s_focus = new string[] { "Все на него!", "Бей того!", "Фокус на цель!", "Его первым!", "Валим здоровяка!", "Огонь по этому!" };
        /// <summary>
        /// Plain acknowledgements of an order to focus on a target.
        /// </summary>
        static readonly string[] s_ack = new string[] { "Понял!", "Есть!", "Принято!", "Так точно!", "Сделаю!" };

        // Shouts when the whole team ends up together and moves.
        static readonly string[] s_charge = new string[] { "В атаку!", "За мной!", "Вперёд!", "Ура-а-а!", "Навались!", "Не жалеть никого!" };
        /// <summary>
        /// Three cheers, shorter than s_charge, fitting replies from the rest of the team.
        /// </summary>
        static readonly string[] s_cheer = new string[] { "Ура-а!", "А-а-а!", "Вперёд!" };

        // A man behind us, a retreat, the last stand, a flank run.
        static readonly string[] s_warn = new string[] { "Сзади!", "Обернись!", "За спиной!", "Осторожно, сзади!", "Тыл!" };
        /// <summary>
        /// Replies to a warning about an enemy behind.
        /// </summary>
        static readonly string[] s_warnAck = new string[] { "Вижу!", "Спасибо!", "Ах ты!" };
        /// <summary>
        /// Lines for pulling back when hurt.
        /// </summary>
        static readonly string[] s_retreat = new string[] { "Отхожу! Прикройте!", "Я ранен!", "Отступаю!" };
        /// <summary>
        /// Two lines of a man who sees no way out.
        /// </summary>
        static readonly string[] s_doomed = new string[] { "Мне конец!", "Я не сдамся!" };
        /// <summary>
        /// Cavalry lines for swinging round the flank. They match 6_Tactics/CavalryHammer.
        /// </summary>
        static readonly string[] s_hammer = new string[] { "Обходим!", "Кавалерия, за мной!", "С фланга!" };

        // Commander and tactics.
        static readonly string[] s_undeadKeys = new string[] { "skeleton", "zombie", "ghost", "mummy", "lich", "wraith", "undead", "скелет", "зомби", "призрак", "мумия", "нежить" };
        /// <summary>
        /// Cough fragments. The 5_Comms/HoarseSpeech hint says speech breaks up more as health
        /// falls.
        /// </summary>
        static readonly string[] s_cough = new string[] { "кх-кх...", "*кашель*", "кха...", "кх..." };
        /// <summary>
        /// A commander's order for horsemen to ride round and go for the shooters.
        /// </summary>
        static readonly string[] s_raidOrder = new string[] { "Конница - по стрелкам! Обходи!", "Кавалерия, рубите лучников!", "Всадники - в тыл к стрелкам!" };
        /// <summary>
        /// The riders' lines as they set off.
        /// </summary>
        static readonly string[] s_raidGo = new string[] { "Рубим стрелков!", "За мной, по лучникам!", "Галопом! В обход!" };
        /// <summary>
        /// The riders' lines on reaching the shooters.
        /// </summary>
        static readonly string[] s_raidHit = new string[] { "Руби их!", "Стрелки, получайте!", "Попались!" };
        /// <summary>
        /// An order for an all-round defence when the group is surrounded.
        /// </summary>
        static readonly string[] s_hedgeOrder = new string[] { "Нас окружили! Круговая оборона!", "Спина к спине! Держать круг!", "В кольцо! Щиты наружу!" };
        /// <summary>
        /// Replies of men closing the ring.
        /// </summary>
        static readonly string[] s_hedgeAck = new string[] { "Держу спину!", "Я с тобой, спина к спине!", "Круг держим!" };
        /// <summary>
        /// Lines for breaking out of the ring.
        /// </summary>
        static readonly string[] s_hedgeEnd = new string[] { "Прорвались! Вперёд!", "Кольцо разбито! В атаку!", "Выходим из круга!" };

        /// <summary>
        /// Ten kill lines, the mod's own pool, separate from the replacement pool s_cineKill.
        /// </summary>
        static readonly string[] s_kill = new string[] { "Готов!", "Минус один!", "Цель уничтожена!", "Есть!", "Лёг!", "Отбегался!", "Попал!", "Этот больше не встанет!", "Спёкся!", "Чистый!" };
        /// <summary>
        /// Lines for one of ours falling.
        /// </summary>
        static readonly string[] s_manDown = new string[] { "Потеряли бойца!", "Наш упал!", "Чёрт, его убили!", "Минус наш!", "Нет! Только не он!", "Брат упал!", "Мы теряем людей!" };
        /// <summary>
        /// Lines of men losing their nerve.
        /// </summary>
        static readonly string[] s_panic = new string[] { "Нас перебьют!", "Их слишком много!", "Мы не выстоим!", "Мама...", "Я не хочу умирать!", "Это конец!" };
        /// <summary>
        /// Vows of revenge after a loss.
        /// </summary>
        static readonly string[] s_avenge = new string[] { "Отомщу!", "Ну всё, держитесь!", "За него!", "Вы за это заплатите!", "Это было зря!", "Кровь за кровь!" };
        /// <summary>
        /// A shooter announcing his reload.
        /// </summary>
        static readonly string[] s_reload = new string[] { "Перезаряжаюсь!", "Пустой! Перезарядка!", "Меняю магазин!", "Секунду, заряжаю!", "Прикройте, перезарядка!" };
        /// <summary>
        /// A comrade covering the man who is reloading.
        /// </summary>
        static readonly string[] s_cover = new string[] { "Прикрываю!", "Работаю, перезаряжайся!", "Держу их!", "Заряжайся, я держу!", "Давай, я на стрёме!" };
        /// <summary>
        /// Contact reports.
        /// </summary>
        static readonly string[] s_contact = new string[] { "Контакт! Враг впереди!", "Вижу противника!", "Враг на позиции!", "Движение впереди!", "Вот они!", "Противник! К бою!" };
        /// <summary>
        /// Orders that follow a contact report, telling men to fire.
        /// </summary>
        static readonly string[] s_contactOrder = new string[] { "Огонь по готовности!", "Огонь!", "Работаем!", "К бою!", "Без приказа не бежать! Огонь!" };
        /// <summary>
        /// Lines of a man whose cry for help got no answer.
        /// </summary>
        static readonly string[] s_noHelp = new string[] { "Никто не идёт?!", "Эй! Мне нужна помощь!", "Ну где вы?!" };
        /// <summary>
        /// Lines for moving forward during an overwatch advance.
        /// </summary>
        static readonly string[] s_move = new string[] { "Двигаюсь!", "Пошёл!", "Перебегаю!", "Рывок!", "Иду вперёд!" };
        /// <summary>
        /// The covering man's lines in an overwatch advance.
        /// </summary>
        static readonly string[] s_overwatch = new string[] { "Прикрываю, иди!", "Чисто, двигайся!", "Держу сектор!", "Сектор мой, вперёд!", "Пошёл, я смотрю!" };
        /// <summary>
        /// Two-line idle chats in the field, opener and reply. Every inner array has exactly two
        /// strings, so a new entry must keep that shape.
        /// </summary>
        static readonly string[][] s_smallTalk = new string[][]
        {
            new string[]{"Тихо как-то...", "Слишком тихо."},
            new string[]{"Не растягиваемся!", "Держимся вместе!"},
            new string[]{"Кто-нибудь видит их?", "Пока нет."},
            new string[]{"Смотрите по окнам!", "Окна чисто."},
            new string[]{"Проверь фланг!", "Фланг чист!"},
            new string[]{"Держим дистанцию!", "Понял, держу."},
            new string[]{"Все готовы?", "Готов!"},
            new string[]{"Не шуметь.", "Есть."},
            new string[]{"Как думаешь, долго ещё?", "Пока не победим."},
            new string[]{"Патроны есть?", "Хватит на всех."},
            new string[]{"Чую, будет жарко.", "Мне не впервой."},
            new string[]{"Ты справа, я слева.", "Договорились."},
            new string[]{"Держи ухо востро.", "Всегда держу."},
            new string[]{"Где командир?", "Впереди, как всегда."},
            new string[]{"Если что - прикроешь?", "Конечно, брат."},
            new string[]{"Видишь тот холм?", "Хорошая позиция."},
            new string[]{"Что-то шевельнулось...", "Показалось. Смотри дальше."},
            new string[]{"После боя - по кружке?", "Сначала выживи."},
            new string[]{"Ботинки жмут...", "Терпи, скоро снимешь."},
            new string[]{"Ты откуда родом?", "Из деревни. А ты?"},
            new string[]{"Дома, небось, ждут.", "Ждут. Вернёмся."},
            new string[]{"Ветер меняется.", "Значит, и удача тоже."},
            new string[]{"Ненавижу ждать.", "Ждать - тоже работа."},
            new string[]{"Кто последний - тот копает.", "Ха! Тогда я первый."},
            new string[]{"Слышал? Там, за холмом.", "Птица. Не дёргайся."},
            new string[]{"Спина затекла.", "Разомнись, пока тихо."},
            new string[]{"Что на обед?", "Сухари. Как всегда."},
            new string[]{"Сколько их там, как думаешь?", "Узнаем, когда начнётся."}
        };

        // What a man says when he leaves the fight for one of these.
        static readonly Dictionary<string, string[]> s_intent = new Dictionary<string, string[]>
        {
            {"to-cover", new string[]{"В укрытие!", "Прячусь!"}},
            {"check-corner", new string[]{"Проверяю угол!", "Смотрю за угол!"}},
            {"seek-angle", new string[]{"Ищу позицию!", "Не вижу его, обхожу!"}},
            {"fall-back", new string[]{"Отхожу за щиты!", "Близко! Отхожу!"}},
            {"regroup", new string[]{"Иду к своим!", "Догоняю!"}},
            {"hide", new string[]{"Я в укрытии!", "Сижу за стеной!"}},
            {"feint", new string[]{"Отвлекаю!", "Сюда смотрите!"}},
            {"strike-move", new string[]{"Обхожу тихо.", "В обход."}},
            {"raid", new string[]{"Конница пошла!", "Галопом!"}},
            {"hedgehog", new string[]{"Держу круг!", "Спина к спине!"}},
            {"hold-pos", new string[]{"Держу позицию!", "Стою насмерть!"}},
            {"turn-flank", new string[]{"Разворачиваюсь на фланг!", "Встречаю обход!"}}
        };

        /// <summary>
        /// Ten melee taunts.
        /// </summary>
        static readonly string[] s_fight = new string[] { "Получай!", "На, держи!", "Ну давай, давай!", "Не уйдёшь!", "За наших!", "Сдохни!", "Это тебе за ребят!", "Ещё хочешь?", "Стоять!", "Куда полез?!" };
        /// <summary>
        /// Lines while firing.
        /// </summary>
        static readonly string[] s_shoot = new string[] { "Огонь!", "Работаю!", "Держи подарок!", "Не высовывайся!", "Прижал его!", "Веду огонь!", "Голову не поднимут!", "Ещё очередь!" };
        /// <summary>
        /// Defiant lines of a wounded man still fighting.
        /// </summary>
        static readonly string[] s_hurtFight = new string[] { "Не дождётесь!", "Я ещё стою!", "Царапина!", "Меня так просто не возьмёшь!" };

        /// <summary>
        /// Two-line exchanges in the middle of a fight. Every inner array holds exactly two
        /// strings, so reading [0] and [1] works for each.
        /// </summary>
        static readonly string[][] s_combatPairs = new string[][]
        {
            new string[]{"Сколько их ещё?!", "Хватит на всех!"},
            new string[]{"Ты цел?", "Пока да!"},
            new string[]{"Держимся!", "Держимся, брат!"},
            new string[]{"Они отходят!", "Не давай им уйти!"},
            new string[]{"Патроны на исходе!", "Бери мои!"},
            new string[]{"Слева чисто?", "Чисто! Работай вперёд!"},
            new string[]{"Кто-нибудь видит командира?", "Он впереди, за ним!"},
            new string[]{"Это ад какой-то!", "Не ной, стреляй!"},
            new string[]{"Прижали нас!", "Сейчас мы их сами прижмём!"},
            new string[]{"Не отставать!", "Иду, иду!"},
            new string[]{"Видал, как я его?!", "Видал! Ещё давай!"},
            new string[]{"Держи левый край!", "Держу!"}
        };

        /// <summary>
        /// Sad lines during a fight about home, family and the point of the war. They match the
        /// 5_Comms/SadTalk option, whose hint mentions homesickness.
        /// </summary>
        static readonly string[] s_sadFight = new string[]
        {
            "Мама говорила: иди в пекари... Надо было слушать.",
            "Сидел бы сейчас дома, у печки...",
            "Зачем я здесь? Зачем мы все здесь?",
            "Мог бы пасти коз. Мог бы жениться. А я - тут.",
            "Дома сейчас, наверное, хлеб пекут...",
            "Я просто хотел жить спокойно.",
            "Кто-нибудь, скажите маме, что я её люблю.",
            "Никогда больше. Если выживу - никогда больше.",
            "Сколько же нас тут ляжет...",
            "Вчера мы смеялись у костра. А сегодня...",
            "Это не слава. Это просто грязь и кровь.",
            "Хочу домой. Просто хочу домой.",
            "Брат в пекарне сейчас... тепло, мука, тишина...",
            "Ради чего всё это? Ради чего?",
            "Я ведь даже не знаю, за что мы деремся.",
            "Отец воевал. Дед воевал. Я думал - со мной будет иначе.",
            "Мой огород, наверное, уже зарос...",
            "Жена ждёт. Жена ждёт...",
            "Когда-нибудь это закончится. Хоть бы при мне.",
            "Я ведь мог отказаться. Мог...",
            "Тут даже птицы не поют.",
            "Весной я хотел посадить яблоню...",
            "Дочка просила привезти ленту. Красную...",
            "Помню запах сена дома. Здесь пахнет только железом.",
            "Мы ведь были обычными людьми. Пахари, пекари, пастухи...",
            "Кто будет помнить нас через год?",
            "Песни про войну врут. Все до одной.",
            "Я слишком молод для этого.",
            "Я слишком стар для этого.",
            "Обещал вернуться к сбору урожая...",
            "Мать, наверное, ставит свечку.",
            "Утром нас было больше.",
            "Руки дрожат... не могу остановить.",
            "Мне снилась река у дома. Тёплая.",
            "Кому нужна эта победа?",
            "Я не хочу умирать в чужом поле.",
            "Мой пёс, наверное, ждёт у ворот...",
            "Не так я представлял свою жизнь.",
            "Хоть бы ещё раз увидеть рассвет дома.",
            "Мы просто фигурки на чьём-то столе...",
            "Я даже не попрощался толком.",
            "Почему они? Почему не я?",
            "Каждый крик - чей-то сын.",
            "Там, напротив, такие же, как мы. Такие же...",
            "Я думал, война - это подвиг. А это - страх.",
            "Тише, сердце, тише...",
            "Кто-нибудь, остановите это...",
            "Сестра выходит замуж осенью. Я обещал быть.",
            "Эх, хлеб с маслом... и тишина...",
            "Вернусь - никогда больше не возьму меч.",
        };

        /// <summary>
        /// A dying man's broken last words. The ellipses show the breaking-up of the speech.
        /// </summary>
        static readonly string[] s_sadDowned = new string[]
        {
            "Мама... я ведь хотел стать пекарем...", "Не так... я не так хотел...", "Дома... пахнет хлебом...",
            "Скажите им... я пытался...", "Холодно... почему так холодно...", "Я ведь только хотел... жить спокойно...",
            "Не оставляйте меня здесь...", "Жена... дети... простите...", "Как глупо... как всё глупо...",
            "Я ещё столько не успел...", "Небо такое красивое...", "Мама... мама, ты здесь?..",
            "Я вижу дом... вижу печь...", "Передайте... передайте яблоню посадить...", "Темнеет... уже вечер?..",
            "Я не боюсь... почти не боюсь...", "Кто-нибудь... подержите за руку...", "Не говорите маме... что так...",
            "Ленту... красную ленту дочке...", "Река... тёплая река...", "Я хотел... просто хлеб печь...",
            "Так тихо стало...", "Простите меня... все простите...", "Ещё немного... ещё бы немного пожить...",
            "Слышу... колокола дома..."
        };

        /// <summary>
        /// Lines of a man who saw a comrade die.
        /// </summary>
        static readonly string[] s_sadWitness = new string[]
        {
            "Он ведь хотел открыть пекарню...", "Он говорил, что после боя женится...", "Только что шутил... только что...",
            "За что?! Он же мухи не обидел!", "Я обещал его матери, что верну его...", "Ещё один... Сколько можно...",
            "Он всё рассказывал про свой дом у реки...", "Спи спокойно, брат. Теперь спокойно.", "Мы же вместе собирались домой...",
            "Кто теперь скажет его матери?..", "Он должен мне монету. Пусть... пусть останется.", "Утром он делился со мной хлебом...",
            "Как же так, брат... как же так...", "Он был лучше нас всех.", "Я даже имени его толком не знал...",
            "Он просто хотел домой.", "Нет... нет, вставай! Вставай же!", "Он обещал научить меня играть на дудке...",
            "Почему всегда лучшие?..", "Его дочь ждёт ленту...", "Я запомню тебя, брат. Клянусь.", "Он ведь даже меч держать толком не умел..."
        };

        /// <summary>
        /// Sad two-line exchanges, opener and reply. Every inner array holds exactly two strings.
        /// </summary>
        static readonly string[][] s_sadPairs = new string[][]
        {
            new string[]{"Ты бы чем занимался, если бы не война?", "Пёк бы хлеб. А ты?"},
            new string[]{"Нас дома ждут, слышишь? Ждут!", "Значит, надо выжить."},
            new string[]{"Я больше не могу...", "Можешь. Ради дома - можешь."},
            new string[]{"Зачем мы сюда пришли?", "Не знаю, брат. Не знаю."},
            new string[]{"Мама говорила: иди в пекари...", "Моя тоже. Все мамы так говорят."},
            new string[]{"Если я не вернусь...", "Вернёшься. Вместе вернёмся."},
            new string[]{"Сколько ещё?", "Пока стоим - столько и будет."},
            new string[]{"Ты помнишь, как пахнет дом?", "Хлебом и дымом. Держись за это."},
            new string[]{"Я забыл лицо матери...", "Вспомнишь. Когда вернёшься - вспомнишь."},
            new string[]{"Утром нас было двадцать.", "Не считай. Не надо."},
            new string[]{"Они ведь тоже чьи-то сыновья...", "Знаю. Не думай об этом сейчас."},
            new string[]{"Мне страшно, брат.", "Мне тоже. Стой рядом."},
            new string[]{"Расскажи мне про свой дом.", "Потом. У костра. Обещаю."},
            new string[]{"Я хотел посадить яблоню...", "Посадишь. Две посадишь."},
            new string[]{"Зачем им наша земля?", "Им - незачем. Командирам - зачем-то."},
            new string[]{"Мы же просто пекари и пастухи...", "Сегодня - солдаты. Завтра снова будем пекарями."},
            new string[]{"Если выживем - что будешь делать?", "Спать. Неделю. Без снов."}
        };

        // Do not walk into a drop.
        static readonly float[] s_edgeAngles = new float[] { 35f, -35f, 70f, -70f, 110f, -110f };
        /// <summary>
        /// Lines for stopping at a drop. They match 8_Movement/EdgeGuard.
        /// </summary>
        static readonly string[] s_edge = new string[] { "Тут обрыв!", "Ого, высоко!", "Не прыгать!", "Тут не спуститься, обхожу.", "Осторожно, край!" };
        /// <summary>
        /// Lines for climbing to higher ground. They match 4_Ranged/HighGround.
        /// </summary>
        static readonly string[] s_high = new string[] { "Занимаю высоту!", "Сверху виднее!", "Лезу повыше!", "С холма бить удобнее!" };
        /// <summary>
        /// Five distances from 0.45 to 1.8 with growing gaps (0.3, 0.3, 0.35, 0.4).
        /// </summary>
        static readonly float[] s_edgeNear = new float[] { 0.45f, 0.75f, 1.05f, 1.4f, 1.8f };

        /// <summary>
        /// Field reference to RangeWeapon's shootPosition, a Transform. It is built once through
        /// SafeRef and read by calling it with a RangeWeapon.
        /// </summary>
        static readonly AccessTools.FieldRef<RangeWeapon, Transform> s_shootPos = SafeRef<RangeWeapon, Transform>("shootPosition");
        /// <summary>
        /// Lines of a man who is stuck and cannot move. They match 8_Movement/Unstick.
        /// </summary>
        static readonly string[] s_stuck = new string[] { "Застрял!", "Чёрт, зажало!", "Не могу выбраться!", "Да что ж такое, застрял!" };
        // Helping: the comrade says so, runs up and frees the stuck man.
        static readonly string[] s_pullGo = new string[] { "Держись, вытащу!", "Сейчас помогу!", "Давай руку!", "Тяну, держись!" };
        /// <summary>
        /// Thanks from a man a comrade has pulled free.
        /// </summary>
        static readonly string[] s_pullDone = new string[] { "Спасибо, выбрался!", "Фух, вытащили.", "Всё, свободен!" };
        /// <summary>
        /// Eight angles starting with 180, then ±135, ±90, ±45, and ending at 0. Walked in order,
        /// the direction directly behind comes first and straight ahead last.
        /// </summary>
        static readonly float[] s_unstickAngles = new float[] { 180f, 135f, -135f, 90f, -90f, 45f, -45f, 0f };
        /// <summary>
        /// Lines for trading one's weapon for a clearly stronger one found on the ground. They
        /// match 11_Weapons/UpgradeWeapon.
        /// </summary>
        static readonly string[] s_upgrade = new string[] { "О, вот это вещь!", "Меняю на получше!", "Это мне больше нравится.", "Ну-ка, дай сюда...", "Моё старьё - в кусты!", "Вот это я понимаю оружие!", "Беру! Ему уже не понадобится." };
        /// <summary>
        /// Eight two-value pairs. Beside the centred ones, the x values come mirrored (-45/45 and
        /// -80/80), so each side gets a matching entry with the same second value.
        /// </summary>
        static readonly Vector2[] s_carryPoses = new Vector2[] { new Vector2(0f, 55f), new Vector2(0f, 78f), new Vector2(-45f, 35f), new Vector2(45f, 35f), new Vector2(-80f, 20f), new Vector2(80f, 20f), new Vector2(0f, -35f), new Vector2(0f, 15f) };
        /// <summary>
        /// Field reference to RangeWeapon's objectToSpawn, a GameObject, built through SafeRef like
        /// the other references.
        /// </summary>
        static readonly AccessTools.FieldRef<RangeWeapon, GameObject> s_objToSpawn = SafeRef<RangeWeapon, GameObject>("objectToSpawn");
        /// <summary>
        /// Field reference to Compensation's clampDistance float. As a FieldRef it returns the
        /// field by reference, so it can be read or overwritten without reflection on every call.
        /// </summary>
        static readonly AccessTools.FieldRef<Compensation, float> s_compClamp = SafeRef<Compensation, float>("clampDistance");
        /// <summary>
        /// Field reference to Compensation's rangePow float, built and used the same way as
        /// s_compClamp.
        /// </summary>
        static readonly AccessTools.FieldRef<Compensation, float> s_compPow = SafeRef<Compensation, float>("rangePow");
        // What the comrade says when he corrects a bad hold.
        static readonly string[] s_fixWeapon = new string[] { "Поправил оружие!", "Так-то лучше.", "Перехватил!", "Ну-ка, ровно!" };
        /// <summary>
        /// Scratch list of agents shared by every Brain. It must be cleared before each use, since
        /// other instances fill the same list.
        /// </summary>
        static readonly List<Agent> s_poseDone = new List<Agent>();
        /// <summary>
        /// Five offsets: straight up by 0.45, then up by 0.35 with 0.3 to either side, then almost
        /// level with 0.4 to either side. These match the order the 4_Ranged/RaiseWeaponOverFriend
        /// hint gives: higher, higher and aside, or just aside.
        /// </summary>
        static readonly Vector3[] s_shiftOffs = new Vector3[] { new Vector3(0f, 0.45f, 0f), new Vector3(0.3f, 0.35f, 0f), new Vector3(-0.3f, 0.35f, 0f), new Vector3(0.4f, 0.05f, 0f), new Vector3(-0.4f, 0.05f, 0f) };
        /// <summary>
        /// A shooter's lines for moving to a window or gap because he cannot shoot from where he
        /// stands. They match 4_Ranged/WindowShooting.
        /// </summary>
        static readonly string[] s_winGo = new string[] { "Отсюда не достать - к окну!", "Займу проём.", "Через окно постреляю!", "Свои мешают - встану у окна." };
        /// <summary>
        /// Six distances from 1.2 to 8.5 whose gaps widen from 1 to 2 as they go out.
        /// </summary>
        static readonly float[] s_winRings = new float[] { 1.2f, 2.2f, 3.4f, 4.8f, 6.5f, 8.5f };

        // Burning men.
        static readonly string[] s_burnStart = new string[] { "Я горю!", "А-а-а, огонь!", "Горю! Потушите!", "Жжёт, жжёт!", "Огонь на мне!" };
        /// <summary>
        /// Lines while still on fire.
        /// </summary>
        static readonly string[] s_burning = new string[] { "Сбейте пламя!", "Горячо, горячо!", "Да потушите же!", "Жарко-о!" };
        /// <summary>
        /// Lines once the fire has gone out.
        /// </summary>
        static readonly string[] s_burnOut = new string[] { "Фух, потух.", "Погас... кажется.", "Чуть не зажарился.", "Всё, не горю." };
        /// <summary>
        /// FieldInfo for DamageOverTimeEffect's non-public instance field currentTime, found once
        /// with standard reflection. Type.GetField returns null when no such field exists, so every
        /// read through it depends on that field still being present.
        /// </summary>
        static readonly FieldInfo s_dotTime = typeof(DamageOverTimeEffect).GetField("currentTime", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// FieldInfo for DamageOverTimeEffect's non-public effectDone field. Like s_dotTime, it is
        /// null when the field is absent, and GetValue returns a boxed object that must be cast.
        /// </summary>
        static readonly FieldInfo s_dotDone = typeof(DamageOverTimeEffect).GetField("effectDone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Cache keyed by int that starts empty. Because it is static, its entries outlive any one
        /// Brain and any one battle unless something clears them.
        /// </summary>
        static readonly Dictionary<int, bool> s_fireFx = new Dictionary<int, bool>();

        /// <summary>
        /// Scratch list of ParticleSystem components shared by every Brain. It must be cleared
        /// before each fill, since every instance fills the same list.
        /// </summary>
        static readonly List<ParticleSystem> s_ps = new List<ParticleSystem>();
        /// <summary>
        /// Scratch list of Light components. It is shared and reused across calls like s_ps.
        /// </summary>
        static readonly List<Light> s_lights = new List<Light>();
        /// <summary>
        /// Scratch list of UnitEffectBase objects. It is shared by every Brain and only holds
        /// meaningful contents within one call that clears and fills it.
        /// </summary>
        static readonly List<UnitEffectBase> s_fx = new List<UnitEffectBase>();
    }
}
