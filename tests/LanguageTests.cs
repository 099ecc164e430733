/*
 * Checks that the language setting switches both menu labels and speech pools between Russian and
 * English, and that Auto follows the game's language. Expected English texts come from the
 * embedded table, keyed by the Russian text, so each check looks up the shown or pooled string.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TacticalSquads.Tests
{
    public class LanguageTests
    {
        /// <summary>The embedded English table, read as plain text: Russian -> English.</summary>
        static Dictionary<string, string> Table()
        {
            var t = new Dictionary<string, string>();
            var asm = typeof(Loc).Assembly;
            // Single throws unless exactly one embedded resource name ends with en.txt. Each line
            // is a Russian key, a tab and its English text; lines with no key, nothing after the
            // tab or any backslash are skipped, and a later duplicate key overwrites an earlier
            // one.
            string res = asm.GetManifestResourceNames().Single(n => n.EndsWith("en.txt"));
            using (var r = new StreamReader(asm.GetManifestResourceStream(res), Encoding.UTF8))
                for (string l; (l = r.ReadLine()) != null;)
                {
                    int q = l.IndexOf('\t');
                    if (q > 0 && !l.Contains('\\') && l.Length > q + 1) t[l.Substring(0, q)] = l.Substring(q + 1);
                }
            return t;
        }

        /// <summary>
        /// Any character in the block U+0400 to U+04FF counts, so a line with none is taken as
        /// English.
        /// </summary>
        static bool Cyrillic(string s) => s.Any(ch => ch >= '\u0400' && ch <= '\u04FF');

        static bool Shown(string label) => Host.Screen.Any(i => i.Kind == "Label" && i.Text == label);

        /// <summary>Lines said from now on (after older bubbles expired).</summary>
        static List<string> FreshLines(Harness h)
        {
            Host.Run(4f);
            Assert.True(F.RunUntil(() => F.Bubbles(h).Count > 0, 4f));
            return F.Bubbles(h).Select(b => b.text).ToList();
        }

        static void Menu(string click)
        {
            F.OpenMenu();
            Host.Click(click); Host.Step();
            Host.PressKey(KeyCode.Escape); Host.Step();
        }

        [Fact]
        public void MenuAndSpeechFollowTheChosenLanguage_AutoFollowsTheGame()
        {
            var en = Table();
            const string title = "Главные переключатели";   // the quick page's title
            var h = new Harness(x => GameHost.SetLanguage(Localizer.Language.Russian));
            Assert.True(h.Logged("Language: Auto (game: Russian) -> Russian"));
            // The pool array is held on purpose: a language switch rewrites this same array in
            // place, as Assert.Same below checks, so pool[0] shows the current language.
            var pool = (string[])AccessTools.Field(typeof(Brain), "s_cineKill").GetValue(null);
            string kill = pool[0];
            Harness.Battle(3, 1);
            F.OpenMenu();
            Assert.True(Shown(title));

            // English, chosen in the menu: the table's texts, in the same pools
            Host.Click("English"); Host.Step(); Host.Step();
            Assert.True(Shown(en[title]));
            Assert.Equal(en[kill], pool[0]);
            Assert.Same(pool, AccessTools.Field(typeof(Brain), "s_cineKill").GetValue(null));
            Host.PressKey(KeyCode.Escape); Host.Step();
            Assert.All(FreshLines(h), l => Assert.False(Cyrillic(l), l));

            // Russian
            Menu("Русский");
            Assert.Equal(kill, pool[0]);
            Assert.All(FreshLines(h), l => Assert.True(Cyrillic(l), l));

            // Auto: follows the game's language, which the plug-in polls
            AccessTools.Field(typeof(Loc), "s_nextCheck").SetValue(null, 0f);
            Menu("Авто (как в игре)");
            Assert.Equal(ModLanguage.Auto, Harness.C.Language.Value);
            GameHost.SetLanguage(Localizer.Language.English);
            Host.Run(2.1f);
            Assert.Equal(en[kill], pool[0]);
            F.OpenMenu();
            Assert.True(Shown(en[title]));
        }
    }
}
