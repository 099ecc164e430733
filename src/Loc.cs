/*
 * Translates the mod's own Russian texts to English at runtime. Init reads an embedded
 * tab-separated English table and an embedded extra-lines resource into one Russian-to-English
 * map, then calls Refresh to choose the effective language from the setting and the game's
 * language. The first swap collects every static string array, jagged string array and
 * string-valued dictionary in the mod's assembly, each with a pristine copy. Every later swap
 * rewrites those same objects in place from the copies, so code that reads the pools sees the
 * current language without calling T. Tick polls every two seconds and swaps only when the
 * decision changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace TacticalSquads
{
    internal static class Loc
    {
        /// <summary>
        /// "?" marks an unknown game language; IsRussian treats it like an empty value and falls
        /// back to the system locale.
        /// </summary>
        private static string s_gameLang = "?";

        /// <summary>
        /// Effective language: when true, T returns English. Only Refresh sets it.
        /// </summary>
        public static bool En { get; private set; }

        /// <summary>
        /// Russian-to-English map keyed by exact text. It is null until Init runs, and until then T
        /// returns its input unchanged.
        /// </summary>
        private static Dictionary<string, string> s_en;

        // Each collected array: live reference + a pristine copy. While off we
        // put originals back; while on we rewrite by exact key match.
        private static readonly List<KeyValuePair<string[], string[]>> s_arrays =
            new List<KeyValuePair<string[], string[]>>();

        /// <summary>
        /// Each collected string-valued dictionary, paired with a snapshot of its entries taken at
        /// collection time.
        /// </summary>
        private static readonly List<KeyValuePair<IDictionary, Dictionary<object, string>>> s_dicts =
            new List<KeyValuePair<IDictionary, Dictionary<object, string>>>();

        /// <summary>
        /// Language the pools were last rewritten to. It is kept apart from En so Refresh can tell
        /// when the pools lag behind the decision.
        /// </summary>
        private static bool s_poolsEn;
        /// <summary>
        /// Value of realtimeSinceStartup before which Tick does nothing.
        /// </summary>
        private static float s_nextCheck;
        /// <summary>
        /// Set at the start of Collect, so the scan runs at most once even if it throws partway
        /// through.
        /// </summary>
        private static bool s_collected;

        // ---------------------------------------------------------------
        public static string T(string ru)
        {
            // Returns the input when the language is off, the text is null or no table exists. A
            // key missing from the table also returns the Russian text itself.
            if (!En || ru == null || s_en == null) return ru;
            string t;
            return s_en.TryGetValue(ru, out t) ? t : ru;
        }

        // Formats the translated template; falls back to the original one.
        public static string F(string ru, params object[] args)
        {
            // If the translated template has placeholders the args cannot fill, Format throws and
            // the original template is used instead. If that second call also throws, the
            // exception reaches the caller.
            try { return string.Format(T(ru), args); }
            catch { return string.Format(ru, args); }
        }

        public static void Init()
        {
            // The table is rebuilt empty on every call, so a repeated Init starts from scratch.
            s_en = new Dictionary<string, string>();
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string res = null;
                // Uses the last resource whose name ends in en.txt. If there is none, the table
                // stays empty and every text stays Russian.
                foreach (string n in asm.GetManifestResourceNames())
                    if (n.EndsWith("en.txt")) res = n;
                if (res != null)
                    using (Stream s = asm.GetManifestResourceStream(res))
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    {
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            // Each line splits at its first tab into key and value. A line with no
                            // tab, or one starting with a tab (q <= 0), is skipped. A later
                            // duplicate key overwrites an earlier one.
                            int q = line.IndexOf('\t');
                            if (q <= 0) continue;
                            string key = Unescape(line.Substring(0, q));
                            string val = Unescape(line.Substring(q + 1));
                            // empty value = keep the original text
                            if (val.Length > 0) s_en[key] = val;
                        }
                    }
            }
            catch (Exception ex)
            {
                TacticalPlugin.Log.LogWarning("English table failed: " + ex.Message);
            }

            // Runs after the table is loaded, because LoadExtraLines adds English only for keys
            // the table lacks.
            try { LoadExtraLines(); }
            catch (Exception ex)
            {
                TacticalPlugin.Log.LogWarning("Extra lines failed: " + ex.Message);
            }

            // The game language is read before the forced Refresh, which also performs the first
            // collection and swap.
            s_gameLang = GameLanguage();
            Refresh(true);

            TacticalPlugin.Log.LogInfo(string.Format(
                "Language: {0} (game: {1}) -> {2}, {3} English lines",
                TacticalPlugin.C.Language.Value, s_gameLang,
                En ? "English" : "Russian", s_en.Count));
        }

        // Cheap (2 s) poll: converts the shared pools when the effective
        // language flips — after opening options or switching the game
        // language. No per-frame cost.
        public static void Tick()
        {
            // Throttle: after one check, nothing happens until two real seconds have passed, even
            // while the game is paused.
            if (Time.realtimeSinceStartup < s_nextCheck) return;
            s_nextCheck = Time.realtimeSinceStartup + 2f;
            // re-ask the game while on Auto (without a game language the
            // system locale decides)
            if (TacticalPlugin.C.Language.Value == ModLanguage.Auto)
                s_gameLang = GameLanguage();
            // Without force, Refresh returns early unless the decision changed, so most polls cost
            // one comparison.
            Refresh(false);
        }

        public static void Refresh(bool force)
        {
            // Example: an Auto setting with a game language of "Russian" gives en false; an
            // English setting gives true whatever the game says.
            ModLanguage ml = TacticalPlugin.C.Language.Value;
            bool en = ml == ModLanguage.English
                      || (ml == ModLanguage.Auto && !IsRussian(s_gameLang));
            // force makes Init's call always swap, so collection happens even when the first
            // decision is Russian.
            if (!force && en == En && en == s_poolsEn) return;
            En = en;
            SwapPools(en);
        }

        private static bool IsRussian(string lang)
        {
            // An empty or unknown game language falls back to the system locale; Russian,
            // Belarusian and Ukrainian count as Russian.
            if (string.IsNullOrEmpty(lang) || lang == "?")
                return Application.systemLanguage == SystemLanguage.Russian
                       || Application.systemLanguage == SystemLanguage.Belarusian
                       || Application.systemLanguage == SystemLanguage.Ukrainian;
            string l = lang.ToLowerInvariant();
            // Matching is on lowercase substrings, so a name such as "Russian" matches through
            // "rus".
            return l.Contains("rus") || l == "ru" || l.Contains("рус");
        }

        public static string GameLanguageName { get { return s_gameLang; } }

        // ---------------------------------------------------------------
        // The game's language lives in its Localizer type, as a member of
        // its nested Language type — static, or on an instance. The lookup
        // is reflective and tolerant: if nothing is found, ModLanguage.Auto
        // falls back to the system locale instead of breaking.
        private static Type s_locType;
        /// <summary>
        /// Type nested inside Localizer; a field or property of this type holds the game's
        /// language.
        /// </summary>
        private static Type s_langType;
        /// <summary>
        /// The first such member found, and whether it is static.
        /// </summary>
        private static MemberInfo s_langMember;
        private static bool s_langStatic;
        /// <summary>
        /// A static member typed as Localizer itself, used to reach an instance when the language
        /// member is not static.
        /// </summary>
        private static MemberInfo s_instMember;
        /// <summary>
        /// Set before searching, so a failed search is never repeated and later calls return "?" at
        /// once.
        /// </summary>
        private static bool s_searched;

        private static string GameLanguage()
        {
            try
            {
                if (!s_searched)
                {
                    s_searched = true;
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (a.GetName().Name != "Assembly-CSharp") continue;
                        Type[] ts;
                        // If some types fail to load, the exception still carries the loaded ones,
                        // with null entries for the rest; hence the null check below.
                        try { ts = a.GetTypes(); }
                        catch (ReflectionTypeLoadException e) { ts = e.Types; }
                        foreach (Type t in ts)
                            if (t != null && t.Name == "Localizer") { s_locType = t; break; }
                    }
                    if (s_locType == null) return "?";
                    s_langType = s_locType.GetNestedType("Language",
                        BindingFlags.Public | BindingFlags.NonPublic);
                    foreach (MemberInfo m in s_locType.GetMembers(
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Static | BindingFlags.Instance))
                    {
                        // Only fields and properties are considered; for any other member ft stays
                        // null and it is skipped.
                        Type ft = (m as FieldInfo) != null ? ((FieldInfo)m).FieldType
                            : (m as PropertyInfo) != null ? ((PropertyInfo)m).PropertyType : null;
                        if (ft == null) continue;
                        // A property counts as static only when its getter, public or not, exists
                        // and is static.
                        bool stat = (m as FieldInfo) != null ? ((FieldInfo)m).IsStatic
                            : (m as PropertyInfo) != null
                                && ((PropertyInfo)m).GetGetMethod(true) != null
                                && ((PropertyInfo)m).GetGetMethod(true).IsStatic;
                        // The first member of each kind wins; later matches are ignored.
                        if (ft == s_langType && s_langMember == null) { s_langMember = m; s_langStatic = stat; }
                        else if (ft == s_locType && stat && s_instMember == null) s_instMember = m;
                    }
                }
                if (s_langMember == null) return "?";
                object inst = null;
                // For an instance member, the static instance member is tried first, then any live
                // Localizer object in the scene. If neither exists yet, "?" is returned, and on
                // Auto the next Tick asks again.
                if (!s_langStatic)
                {
                    if (s_instMember != null) inst = Get(s_instMember, null);
                    if (inst == null) inst = UnityEngine.Object.FindObjectOfType(s_locType);
                    if (inst == null) return "?";
                }
                object v = Get(s_langMember, inst);
                // The value's ToString is what IsRussian matches against.
                return v != null ? v.ToString() : "?";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Reads a field or property; inst is null for static members. Any other member kind yields
        /// null.
        /// </summary>
        private static object Get(MemberInfo m, object inst)
        {
            FieldInfo f = m as FieldInfo;
            if (f != null) return f.GetValue(inst);
            PropertyInfo p = m as PropertyInfo;
            return p != null ? p.GetValue(inst, null) : null;
        }

        /// <summary>
        /// Scans every static, non-const field of every type in this assembly, skipping open
        /// generic types. Live objects are registered by reference, so the rewrites in SwapPools
        /// reach all code holding them.
        /// </summary>
        private static void Collect()
        {
            s_collected = true;
            Assembly asm = Assembly.GetExecutingAssembly();
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public
                                       | BindingFlags.NonPublic;
            foreach (Type t in asm.GetTypes())
            {
                if (t.ContainsGenericParameters) continue;
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (f.IsLiteral) continue;
                    object v;
                    // A field whose read throws is skipped instead of aborting the scan.
                    try { v = f.GetValue(null); } catch { continue; }
                    if (v == null) continue;

                    string[] arr = v as string[];
                    if (arr != null) { AddArray(arr); continue; }
                    string[][] two = v as string[][];
                    if (two != null)
                    {
                        // A jagged array registers each inner array separately, so dialogue lines
                        // are translated line by line.
                        foreach (string[] sub in two) AddArray(sub);
                        continue;
                    }
                    IDictionary d = v as IDictionary;
                    // Only generic dictionaries with two type arguments qualify, and only when the
                    // value type is string[] or string.
                    if (d == null || !f.FieldType.IsGenericType) continue;
                    Type[] ga = f.FieldType.GetGenericArguments();
                    if (ga.Length != 2) continue;
                    if (ga[1] == typeof(string[]))
                    {
                        foreach (object entry in d.Values) AddArray(entry as string[]);
                    }
                    else if (ga[1] == typeof(string))
                    {
                        var pristine = new Dictionary<object, string>();
                        foreach (DictionaryEntry e in d)
                            pristine[e.Key] = e.Value as string;
                        s_dicts.Add(new KeyValuePair<IDictionary, Dictionary<object, string>>(d, pristine));
                    }
                }
            }
        }

        private static void AddArray(string[] a)
        {
            if (a == null) return;
            // Clone makes a new array holding the same string references, which SwapPools restores
            // from later.
            s_arrays.Add(new KeyValuePair<string[], string[]>(a, (string[])a.Clone()));
        }

        private static void SwapPools(bool en)
        {
            // Collection waits for the first swap, which Init triggers after the extra lines have
            // loaded.
            if (!s_collected) Collect();
            s_poolsEn = en;
            foreach (var kv in s_arrays)
            {
                string[] arr = kv.Key;
                string[] orig = kv.Value;
                // Always writes from the pristine copy, so repeated switching never compounds.
                // Example: orig "a" with T("a") = "b" gives "b" when on and "a" again when off.
                for (int i = 0; i < arr.Length; i++)
                    arr[i] = en ? T(orig[i]) : orig[i];
            }
            foreach (var kv in s_dicts)
            {
                IDictionary d = kv.Key;
                foreach (var e in kv.Value)
                    d[e.Key] = en ? T(e.Value) : e.Value;
            }
        }

        private static string Unescape(string s)
        {
            // Fast path: a string with no backslash is returned as is.
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A trailing lone backslash is copied unchanged. An unknown escape keeps both
                // characters, so "\x" stays "\x".
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    switch (n)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        default: sb.Append('\\').Append(n); break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // Generated extras: lines the resource defines but the pools lack.
        // Their English goes into the same table, so T covers them.
        public static int ExtraCount { get; private set; }
        /// <summary>
        /// Keyed by the live pool array itself; arrays compare by reference. Each value holds the
        /// new lines that pool lacks.
        /// </summary>
        private static readonly Dictionary<string[], string[]> s_extra =
            new Dictionary<string[], string[]>();
        /// <summary>
        /// Same as s_extra, for dialogue groups: the live jagged array maps to its added dialogues.
        /// </summary>
        private static readonly Dictionary<string[][], string[][]> s_extraTalk =
            new Dictionary<string[][], string[][]>();
        /// <summary>
        /// Every extra dialogue from all pools, in one array.
        /// </summary>
        private static string[][] s_extraTalkAll = new string[0][];

        /// <summary>
        /// Lookup is by reference, so callers must pass the very array held in the pool's field.
        /// Returns null when the pool is null or has no extras.
        /// </summary>
        public static string[] ExtraFor(string[] pool)
        {
            string[] v;
            return pool != null && s_extra.TryGetValue(pool, out v) ? v : null;
        }

        /// <summary>
        /// Like ExtraFor, for dialogue pools.
        /// </summary>
        public static string[][] ExtraTalkFor(string[][] pool)
        {
            string[][] v;
            return pool != null && s_extraTalk.TryGetValue(pool, out v) ? v : null;
        }

        /// <summary>
        /// Resource lines are "pool, Russian, optional English", separated by tabs, where pool is
        /// the name of a static field in this assembly.
        /// </summary>
        private static void LoadExtraLines()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string res = null;
            foreach (string n in asm.GetManifestResourceNames())
                if (n.EndsWith("lines.txt")) res = n;
            if (res == null) return;

            // pool identity by field name
            var texts = new Dictionary<string, string[]>();
            // Pools of dialogues: field name to jagged array, where each inner array is one
            // dialogue.
            var talks = new Dictionary<string, string[][]>();
            foreach (Type t in asm.GetTypes())
            {
                if (t.ContainsGenericParameters) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // s_extraTalkAll is skipped so Loc's own aggregate is never taken as a pool.
                    // When several types share a field name, the first one found wins.
                    if (f.IsLiteral || f.Name == "s_extraTalkAll") continue;
                    try
                    {
                        if (f.FieldType == typeof(string[]) && !texts.ContainsKey(f.Name))
                        {
                            var v = f.GetValue(null) as string[];
                            if (v != null) { texts[f.Name] = v; continue; }
                        }
                        if (f.FieldType == typeof(string[][]) && !talks.ContainsKey(f.Name))
                        {
                            var v = f.GetValue(null) as string[][];
                            // Only non-empty groups are kept, because group[0].Length sets the
                            // line count of every added dialogue.
                            if (v != null && v.Length > 0) talks[f.Name] = v;
                        }
                    }
                    catch { }
                }
            }

            var texLines = new Dictionary<string, List<string>>();
            var talkLines = new Dictionary<string, List<string[]>>();
            int skipped = 0;
            using (Stream s = asm.GetManifestResourceStream(res))
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    string[] f = line.Split('\t');
                    // Lines with fewer than two fields, an empty pool name, or a leading '#' are
                    // skipped.
                    if (f.Length < 2 || f[0].Length == 0 || f[0][0] == '#') continue;
                    string pool = f[0].Trim();
                    string ru = Unescape(f[1].Trim());
                    string en = f.Length >= 3 ? Unescape(f[2].Trim()) : "";
                    if (ru.Length == 0) continue;

                    string[][] group;
                    if (talks.TryGetValue(pool, out group))
                    {
                        string[] parts = ru.Split('|');
                        string[] eparts = en.Split('|');
                        // Example: if the pool's first dialogue has 3 lines, the Russian side must
                        // be "a|b|c". A mismatch is counted, warned about and dropped.
                        int seq = group[0].Length;
                        if (parts.Length != seq) { skipped++; continue; }
                        for (int q = 0; q < seq; q++)
                        {
                            parts[q] = parts[q].Trim();
                            // English is used only when its part count matches too and the table
                            // has no entry yet. Otherwise the line stays Russian.
                            if (eparts.Length == seq && eparts[q].Trim().Length > 0
                                && !s_en.ContainsKey(parts[q]))
                                s_en[parts[q]] = eparts[q].Trim();
                        }
                        List<string[]> tl;
                        if (!talkLines.TryGetValue(pool, out tl))
                            talkLines[pool] = tl = new List<string[]>();
                        tl.Add(parts);
                        continue;
                    }

                    string[] vanilla;
                    // lines of pools that all begin with a space get one
                    // too, or the match fails
                    if (texts.TryGetValue(pool, out vanilla) && vanilla.Length > 0
                        && Array.TrueForAll(vanilla, x => x.StartsWith(" ")))
                    {
                        // Example: a pool whose entries all begin with " " turns a new "x" into "
                        // x", and its English gets the same space.
                        ru = " " + ru;
                        if (en.Length > 0) en = " " + en;
                    }
                    List<string> tex;
                    if (!texLines.TryGetValue(pool, out tex))
                        texLines[pool] = tex = new List<string>();
                    // A line repeated within one pool is added once. English from en.txt wins,
                    // because only missing keys are filled.
                    if (!tex.Contains(ru)) tex.Add(ru);
                    if (en.Length > 0 && !s_en.ContainsKey(ru)) s_en[ru] = en;
                }
            }

            var allTalk = new List<string[]>();
            foreach (var kv in talkLines)
            {
                // The key is the live jagged array the pool name resolved to.
                s_extraTalk[talks[kv.Key]] = kv.Value.ToArray();
                allTalk.AddRange(kv.Value);
            }
            s_extraTalkAll = allTalk.ToArray();

            if (skipped > 0)
                TacticalPlugin.Log.LogWarning("Extra lines: " + skipped
                    + " dialogues with a wrong number of lines skipped");
            // The total counts every added dialogue plus the text lines that turned out to be new.
            int total = allTalk.Count;
            foreach (var kv in texLines)
            {
                string[] vanilla;
                // A pool name that matches no string[] field is logged and skipped.
                if (!texts.TryGetValue(kv.Key, out vanilla))
                { TacticalPlugin.Log.LogWarning("Extra lines: no pool " + kv.Key); continue; }
                var fresh = new List<string>();
                // Lines the pool already holds are dropped, so only genuinely new lines become
                // extras.
                foreach (string x in kv.Value)
                    if (Array.IndexOf(vanilla, x) < 0) fresh.Add(x);
                if (fresh.Count == 0) continue;
                s_extra[vanilla] = fresh.ToArray();
                total += fresh.Count;
            }
            ExtraCount = total;
            TacticalPlugin.Log.LogInfo(string.Format(
                "Extra lines: {0} in {1} pools", total, s_extra.Count));
        }
    }
}
