/*
 * Translates the mod's Russian text to English at run time from a tab-separated table embedded in
 * the assembly. T and F look strings up, and Init loads the table, reads the game's language
 * through reflection and applies the choice. Tick then re-evaluates the choice at most every 2
 * seconds. When the language changes, SwapPools rewrites in place every static string array and
 * string-valued dictionary in the assembly, using Russian snapshots taken on the first swap so
 * that switching back restores the originals. Until Init has built the table, T returns its input
 * unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using System.IO;
using System.Text;

namespace TacticalSquads
{
    // Локализация. Русский текст в исходнике оригинальный, английский — в словаре en.txt.
    internal static class Loc
    {
        /// <summary>
        /// Holds the language that output text is currently in. Only Refresh sets it.
        /// </summary>
        public static bool En { get; private set; }

        /// <summary>
        /// Returns the Russian key itself when English is off, the key is null, the table is absent
        /// or the key has no entry, so a missing translation shows the Russian text.
        /// </summary>
        public static string T(string ru)
        {
            if (!En || ru == null || s_en == null) return ru;
            string v;
            return s_en.TryGetValue(ru, out v) ? v : ru;
        }

        /// <summary>
        /// When formatting the translated pattern throws, for example because its placeholders
        /// don't match args, it falls back to the Russian pattern. That second Format call sits
        /// outside the try, so a faulty Russian pattern still throws.
        /// </summary>
        public static string F(string ru, params object[] args)
        {
            try { return string.Format(T(ru), args); }
            catch { return string.Format(ru, args); }
        }

        static Dictionary<string, string> s_en;
        /// <summary>
        /// "?" marks an unknown language. GameLanguage returns it on any failure, and IsRussian
        /// then falls back to the system language.
        /// </summary>
        static string s_gameLang = "?";
        // Пулы в памяти должны совпадать с режимом.
        static bool s_poolsEn;
        /// <summary>
        /// Compared against Time.realtimeSinceStartup, so the 2-second throttle keeps running while
        /// game time is paused or scaled.
        /// </summary>
        static float s_nextCheck;
        static bool s_collected;

        // Рефлексия по Localizer.
        static Type s_locType, s_langType;
        static MemberInfo s_langMember;
        static bool s_langStatic;
        static MemberInfo s_instMember;
        /// <summary>
        /// Set before the search runs, so a search that fails or finds nothing is never repeated in
        /// this session.
        /// </summary>
        static bool s_searched;

        // --- публичное API ---

        public static void Init()
        {
            // The table is assigned before the try block, so a read error partway through keeps
            // the lines already loaded and T never sees a null table after Init.
            s_en = new Dictionary<string, string>();
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                string res = null;
                // Every resource name is checked, and the last one ending in "en.txt" wins.
                foreach (var r in asm.GetManifestResourceNames())
                    if (r.EndsWith("en.txt")) res = r;
                if (res != null)
                    using (var st = asm.GetManifestResourceStream(res))
                    using (var rd = new StreamReader(st, Encoding.UTF8))
                    {
                        string line;
                        while ((line = rd.ReadLine()) != null)
                        {
                            int tab = line.IndexOf('\t');
                            // Lines with no tab, or with the tab in the first position (an empty
                            // key), are skipped.
                            if (tab <= 0) continue;
                            string ru = Unescape(line.Substring(0, tab));
                            string en = Unescape(line.Substring(tab + 1));
                            // Entries with an empty English side are dropped so T falls back to
                            // Russian. A repeated key overwrites the earlier line.
                            if (en.Length > 0) s_en[ru] = en;
                        }
                    }
            }
            catch (Exception ex) { TacticalPlugin.Log.LogWarning("English table failed: " + ex.Message); }

            s_gameLang = GameLanguage();
            // Forced, so the pools get their first swap and snapshot even when the language equals
            // the default of En.
            Refresh(true);
            TacticalPlugin.Log.LogInfo(string.Format("Language: {0} (game: {1}) -> {2}, {3} English lines",
                TacticalPlugin.C.Language.Value, s_gameLang, En ? "English" : "Russian", s_en.Count));
        }

        // Читаем язык игры раз в 2 с.
        public static void Tick()
        {
            if (Time.realtimeSinceStartup < s_nextCheck) return;
            s_nextCheck = Time.realtimeSinceStartup + 2f;
            // The game's language is only re-read in UseGame mode, but Refresh still runs every
            // time, so a change to the Language option takes effect within 2 seconds.
            if (TacticalPlugin.C.Language.Value == ModLanguage.UseGame)
                s_gameLang = GameLanguage();
            Refresh(false);
        }

        public static void Refresh(bool force)
        {
            var mode = TacticalPlugin.C.Language.Value;
            // English applies when the option is English, or when it is UseGame and the game's
            // language is not Russian. Any other option value gives Russian.
            bool en = mode == ModLanguage.English || (mode == ModLanguage.UseGame && !IsRussian(s_gameLang));
            // Skips the pool rewrite only when both En and the language the pools hold already
            // match, so the two can't drift apart.
            if (!force && en == En && en == s_poolsEn) return;
            En = en;
            SwapPools(en);
        }

        static bool IsRussian(string lang)
        {
            // An unknown game language falls back to the operating system's language, where
            // Russian, Ukrainian and Belarusian all count as Russian.
            if (string.IsNullOrEmpty(lang) || lang == "?")
                return Application.systemLanguage == SystemLanguage.Russian
                    || Application.systemLanguage == SystemLanguage.Ukrainian
                    || Application.systemLanguage == SystemLanguage.Belarusian;
            var l = lang.ToLowerInvariant();
            // The check ignores case. Example: "Russian" lowers to "russian", which contains
            // "rus", so the result is true. "ru" must match exactly, and a Cyrillic spelling also
            // counts.
            return l.Contains("rus") || l == "ru" || l.Contains("рус");
        }

        public static string GameLanguageName { get { return s_gameLang; } }

        static string GameLanguage()
        {
            try
            {
                if (!s_searched)
                {
                    s_searched = true;
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asm.GetName().Name != "Assembly-CSharp") continue;
                        Type[] types;
                        try { types = asm.GetTypes(); }
                        catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                        foreach (var t in types)
                        {
                            if (t == null) continue;
                            // Looks for a type named Localizer in Assembly-CSharp, and the last
                            // match wins. Types that fail to load come back as null entries and
                            // are skipped.
                            if (t.Name == "Localizer") s_locType = t;
                        }
                    }
                    if (s_locType == null) return "?";
                    s_langType = s_locType.GetNestedType("Language", BindingFlags.Public | BindingFlags.NonPublic);

                    foreach (var mi in s_locType.GetMembers(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        Type vt = (mi as FieldInfo)?.FieldType ?? (mi as PropertyInfo)?.PropertyType;
                        if (vt == null) continue;
                        // A property counts as static when its getter is static. A property
                        // without a getter counts as instance.
                        bool statik = (mi is FieldInfo) ? ((FieldInfo)mi).IsStatic : ((mi as PropertyInfo).GetGetMethod(true)?.IsStatic ?? false);
                        // The first member whose type is the nested Language type becomes the
                        // language source. The first static member whose type is Localizer itself
                        // becomes the way to fetch an instance.
                        if (vt == s_langType && s_langMember == null) { s_langMember = mi; s_langStatic = statik; }
                        if (vt == s_locType && statik && s_instMember == null) s_instMember = mi;
                    }
                }

                if (s_langMember == null) return "?";
                object inst = null;
                // An instance language member needs an object: first the static instance member is
                // tried, then any Localizer object in the scene. With neither, the result is "?".
                if (!s_langStatic)
                {
                    if (s_instMember != null) inst = Get(s_instMember, null);
                    if (inst == null) inst = UnityEngine.Object.FindObjectOfType(s_locType);
                    if (inst == null) return "?";
                }
                var v = Get(s_langMember, inst);
                // Returns the value's ToString, which for an enum is its member name, and any
                // exception along the way becomes "?".
                return v != null ? v.ToString() : "?";
            }
            catch { return "?"; }
        }

        static object Get(MemberInfo m, object inst)
        {
            // Reads a field or a property, and returns null for any other kind of member.
            var fi = m as FieldInfo; if (fi != null) return fi.GetValue(inst);
            var pi = m as PropertyInfo; if (pi != null) return pi.GetValue(inst, null);
            return null;
        }

        // --- пулы ---

        static readonly List<KeyValuePair<string[], string[]>> s_arrays = new List<KeyValuePair<string[], string[]>>();
        /// <summary>
        /// Each entry pairs a live dictionary with a snapshot of its original Russian values, keyed
        /// the same way.
        /// </summary>
        static readonly List<KeyValuePair<IDictionary, Dictionary<object, string>>> s_dicts = new List<KeyValuePair<IDictionary, Dictionary<object, string>>>();

        static void Collect()
        {
            s_collected = true;
            // Runs once, on the first swap, and scans every static non-const field of every closed
            // type in this assembly. A static field that receives a new array after that point is
            // not registered.
            foreach (var t in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (t.ContainsGenericParameters) continue;
                foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Constants are skipped because they cannot be written back.
                    if (f.IsLiteral) continue;
                    object v;
                    // Reading a field can throw, for example from a failing static initializer.
                    // Such fields are skipped instead of aborting the scan.
                    try { v = f.GetValue(null); } catch { continue; }
                    if (v == null) continue;

                    if (v is string[]) AddArray((string[])v);
                    else if (v is string[][]) { foreach (var a in (string[][])v) AddArray(a); }
                    else
                    {
                        var d = v as IDictionary;
                        if (d != null && f.FieldType.IsGenericType)
                        {
                            var args = f.FieldType.GetGenericArguments();
                            // Only dictionaries with two generic arguments are handled. Those with
                            // string[] values register each value array as its own pool, and those
                            // with string values are snapshotted whole.
                            if (args.Length == 2 && args[1] == typeof(string[]))
                                foreach (var dv in d.Values) AddArray(dv as string[]);
                            else if (args.Length == 2 && args[1] == typeof(string))
                            {
                                var ru = new Dictionary<object, string>();
                                foreach (DictionaryEntry de in d) ru[de.Key] = de.Value as string;
                                s_dicts.Add(new KeyValuePair<IDictionary, Dictionary<object, string>>(d, ru));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The clone keeps the Russian originals. Strings are immutable, so a shallow copy is
        /// enough, and null arrays are ignored.
        /// </summary>
        static void AddArray(string[] a) { if (a != null) s_arrays.Add(new KeyValuePair<string[], string[]>(a, (string[])a.Clone())); }

        static void SwapPools(bool en)
        {
            if (!s_collected) Collect();
            s_poolsEn = en;
            // Each slot is rebuilt from its Russian snapshot, never from its current text, so
            // repeated swaps can't translate twice or lose the original.
            foreach (var kv in s_arrays)
                for (int i = 0; i < kv.Key.Length; i++)
                    kv.Key[i] = en ? T(kv.Value[i]) : kv.Value[i];
            // The loop walks the snapshot rather than the live dictionary, which is what allows
            // writing into the live one during iteration. Keys added after collection keep
            // whatever value they have.
            foreach (var kv in s_dicts)
                foreach (var e in kv.Value)
                    kv.Key[e.Key] = en ? (object)T(e.Value) : e.Value;
        }

        static string Unescape(string s)
        {
            // Lines without a backslash are returned unchanged. Otherwise \n, \t, \" and \\ are
            // decoded. Example: a backslash followed by t becomes one tab character.
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    switch (n)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        // Unknown escapes are kept literally, backslash included. A lone backslash
                        // at the very end is copied as well.
                        default: sb.Append('\\').Append(n); break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
