using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using CinematicOverhaul;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace TacticalSquads.Tests
{
    /// <summary>Reads the plug-in's state for the comms, menu and spectate tests.</summary>
    internal static class F
    {
        /// <summary>
        /// A Type argument reads a static field of that type with a null target. Any other object
        /// reads an instance field looked up on its runtime type. This lets the tests read the
        /// plug-in's private fields by name.
        /// </summary>
        public static object Get(object o, string field) => AccessTools.Field(o is Type t ? t : o.GetType(), field).GetValue(o is Type ? null : o);
        public static T Get<T>(object o, string field) => (T)Get(o, field);

        /// <summary>The bubbles now shown: (speaker's unit, team, text).</summary>
        public static List<(Unit unit, int team, string text)> Bubbles(Harness h)
        {
            var l = new List<(Unit, int, string)>();
            // m_bubbles holds only the bubbles up in the current frame, so this is a snapshot.
            // Each entry has a text and an agent whose unit and team fields name the speaker.
            // Heard builds on this to gather bubbles over time.
            foreach (object b in (IList)Get(h.Brain, "m_bubbles"))
            {
                object a = Get(b, "agent");
                l.Add((Get<Unit>(a, "unit"), Get<int>(a, "team"), Get<string>(b, "text")));
            }
            return l;
        }

        /// <summary>The menu's name of a setting ("Section/Key"), in the language now shown.</summary>
        public static string Name(string key) => ((Dictionary<string, string[]>)Get(typeof(Brain), "s_optRu"))[key][0];
        /// <summary>The menu's title of a section.</summary>
        public static string Section(string sec) => ((Dictionary<string, string>)Get(typeof(Brain), "s_secRu"))[sec];

        /// <summary>Clicks, in the next frame, the first button or toggle containing `button` drawn after the item containing `after`.</summary>
        public static void ClickAfter(string after, string button)
        {
            // seen counts every matching control from the top of the screen, including those
            // before the anchor, and that running count goes to Host.Click as the occurrence to
            // press. Trace: a "+" at item 1, the anchor label at item 2 and a "+" at item 3 give
            // seen 1 with past false, then past true, then seen 2 and Click("+", 2). The control
            // test runs before the anchor test, so an anchor item that is itself a matching
            // control is never the one clicked. An empty anchor matches the first item that has
            // text.
            int seen = 0; bool past = false;
            foreach (GuiItem i in Host.Screen)
            {
                bool control = i.Kind == "Button" || i.Kind == "Toggle";
                if (control && i.Text.Contains(button)) { seen++; if (past) { Host.Click(button, seen); return; } }
                if (!past && i.Text != null && i.Text.Contains(after)) past = true;
            }
            // Reached when the anchor is never drawn or no matching control follows it. The
            // message carries Host.ScreenText so the failure shows what was on screen.
            throw new InvalidOperationException("no \"" + button + "\" after \"" + after + "\":\n" + Host.ScreenText());
        }

        /// <summary>
        /// Presses F7, the label of the MenuKey button in EachKindOfValueIsEditedSavedAndReset,
        /// then runs one frame. Once MenuKey is bound to another key, this no longer opens the
        /// menu.
        /// </summary>
        public static void OpenMenu() { Host.PressKey(KeyCode.F7); Host.Step(); }
        public static bool MenuOpen(Harness h) => Get<bool>(h.Brain, "m_menuOpen");

        public static IEnumerable<GuiItem> Items(string kind) => Host.Screen.Where(i => i.Kind == kind);

        /// <summary>Runs frames until the condition holds (at most `seconds`); true if it did.</summary>
        public static bool RunUntil(Func<bool> done, float seconds)
        {
            // The loop treats a frame as 0.02 s, so seconds = 3 gives about 150 Steps. done is
            // checked before each Step and once after the last. A condition that already holds
            // costs no frame, and the result also reflects the final frame.
            for (int i = 0; i < seconds / 0.02f; i++)
            {
                if (done()) return true;
                Host.Step();
            }
            return done();
        }
    }

    public class CommsTests
    {
        [Fact]
        public void UnitsTalkInBubblesOverTheirHeads_NotWithBubblesOrCommsOff()
        {
            var h = new Harness();
            Harness.Battle();
            // Runs up to 3 s of frames until any bubble exists. The extra Step comes before both
            // snapshots, so bubbles and Box items are read from the same frame. Every bubble's
            // text must be among the drawn boxes, and its speaker among the spawned units.
            Assert.True(F.RunUntil(() => F.Bubbles(h).Count > 0, 3f));
            Host.Step();
            var said = F.Bubbles(h);
            var boxes = F.Items("Box").Select(i => i.Text).ToList();
            foreach (var b in said)
            {
                Assert.Contains(b.unit, GameHost.Units);
                Assert.Contains(b.text, boxes);
            }

            // Two more runs on fresh harnesses: the first (false) turns only Bubbles off, the
            // second (true) only Comms. In each, 2 s of frames must produce no bubble, and no Box
            // may show any text from the first run.
            foreach (bool commsOff in new[] { false, true })
            {
                h = new Harness();
                if (commsOff) Harness.C.Comms.Value = false; else Harness.C.Bubbles.Value = false;
                Harness.Battle();
                Assert.Empty(Heard(h, 2f));
                Assert.DoesNotContain(F.Items("Box"), i => said.Any(b => b.text == i.Text));
            }
        }

        /// <summary>Runs `seconds` and gathers every (unit, text) said meanwhile.</summary>
        static List<(Unit unit, int team, string text)> Heard(Harness h, float seconds)
        {
            var all = new List<(Unit, int, string)>();
            for (int i = 0; i < seconds / 0.02f; i++)
            {
                Host.Step();
                foreach (var b in F.Bubbles(h)) if (!all.Contains(b)) all.Add(b);
            }
            return all;
        }

        [Fact]
        public void SilentCreaturesStaySilent_NamedTalkersTalk()
        {
            var h = new Harness();
            for (int i = 0; i < 4; i++)
            {
                // Four units per side at x = -6, -4, -2 and 0. Team 0 stands at z -20 as two
                // "Chicken Man" then two "Grey Wolf". Team 1 stands at z 20 as two "Skeleton" then
                // two "Soldier". The third argument is true only for the last team 1 unit (i = 3).
                GameHost.SpawnUnit(0, new Vector3(-6f + i * 2f, 0f, -20f), false, 100f, i < 2 ? "Chicken Man" : "Grey Wolf");
                GameHost.SpawnUnit(1, new Vector3(-6f + i * 2f, 0f, 20f), i == 3, 100f, i < 2 ? "Skeleton" : "Soldier");
            }
            GameHost.StartBattle();
            var heard = Heard(h, 4f);
            Assert.Contains(heard, b => b.unit.name == "Chicken Man");
            Assert.Contains(heard, b => b.unit.name == "Soldier");
            Assert.DoesNotContain(heard, b => b.unit.name == "Grey Wolf" || b.unit.name == "Skeleton");
        }

        [Fact]
        public void TeamSwitchesAndTalkAmountSilenceSpeakers()
        {
            var h = new Harness();
            // With RedTalk off, team 0 must stay silent while team 1 still speaks within 3 s. The
            // second harness, with TalkAmount 0, must hear no one at all.
            Harness.C.RedTalk.Value = false;
            Harness.Battle();
            var heard = Heard(h, 3f);
            Assert.Contains(heard, b => b.team == 1);
            Assert.DoesNotContain(heard, b => b.team == 0);

            h = new Harness();
            Harness.C.TalkAmount.Value = 0f;
            Harness.Battle();
            Assert.Empty(Heard(h, 3f));
        }

        [Fact]
        public void TeamStatusLineShowsEachTeamsTacticAndStrength_OffHidesIt()
        {
            var h = new Harness();
            Harness.Battle();
            // Two more team 0 units make the sides unequal, and 1 s of frames runs before reading.
            // The two teams' ratio fields must therefore differ, which is checked after the loop.
            GameHost.SpawnUnit(0, new Vector3(8f, 0f, -24f), true);
            GameHost.SpawnUnit(0, new Vector3(10f, 0f, -24f), true);
            Host.Run(1f);
            var teams = (Array)F.Get(h.Brain, "m_teams");
            var labels = F.Items("Label").Select(i => i.Text).ToList();
            for (int t = 0; t < 2; t++)
            {
                float ratio = F.Get<float>(teams.GetValue(t), "ratio");
                string head = Loc.T(t == 0 ? "Красные: " : "Синие: ");
                // Each team's label must start with its header as given by Loc.T and contain the
                // ratio in the test's Loc.F pattern with two decimals. A ratio of 1.5 must
                // therefore appear as 1.50 inside the label.
                Assert.Contains(labels, l => l.StartsWith(head) && l.Contains(Loc.F("  (сила x{0:0.00})", ratio)));
            }
            Assert.NotEqual(F.Get<float>(teams.GetValue(0), "ratio"), F.Get<float>(teams.GetValue(1), "ratio"));

            // One frame after ShowTeamStatus goes false, no label may start with either team's
            // header.
            Harness.C.ShowTeamStatus.Value = false;
            Host.Step();
            Assert.DoesNotContain(F.Items("Label"), i => i.Text.StartsWith(Loc.T("Красные: ")) || i.Text.StartsWith(Loc.T("Синие: ")));
        }

        [Fact]
        public void ArmiesBeingPlacedChat_NotWithPreBattleTalkOff()
        {
            var h = new Harness();
            // Collects every known pre-battle line into one set: the single lines of s_preSolo
            // plus each line of every group in s_prePairs and s_preTriples. A line counts whether
            // it was said alone or as part of an exchange.
            var pre = F.Get<string[]>(typeof(Brain), "s_preSolo")
                .Concat(new[] { "s_prePairs", "s_preTriples" }.SelectMany(f => F.Get<string[][]>(typeof(Brain), f).SelectMany(x => x))).ToHashSet();
            // The battle is stopped right after Harness.Battle(3, 0), so the 6 s of frames run
            // with the armies standing. At least one pre-battle line must be heard here, and none
            // on the second harness with PreBattleTalk off.
            Harness.Battle(3, 0); GameHost.StopBattle();
            Assert.Contains(Heard(h, 6f), b => pre.Contains(b.text));

            h = new Harness();
            Harness.C.PreBattleTalk.Value = false;
            Harness.Battle(3, 0); GameHost.StopBattle();
            Assert.DoesNotContain(Heard(h, 6f), b => pre.Contains(b.text));
        }
    }

    public class CineBridgeTests
    {
        /// <summary>
        /// Team 0 gets "Red Soldier" and "Red Wolf" 3 m apart, which the tests read as
        /// GameHost.Units[0] and [1]. Team 1 gets one unit 40 m away. Then 0.5 s of frames runs
        /// before the test calls the other mod. The optional callback changes settings on the new
        /// Cfg before the battle starts.
        /// </summary>
        static Harness Start(Action<Cfg> set = null)
        {
            // The bridge polls once per process in the game; each test here starts it anew.
            new Harmony("tabs.tactical.squads.cine").UnpatchAll("tabs.tactical.squads.cine");
            // Static fields outlive each Harness, so without this reset the bridge state left by
            // an earlier test would carry into this one. The reset comes before the new Harness is
            // built.
            AccessTools.Field(typeof(Brain), "s_cineDone").SetValue(null, false);
            AccessTools.Field(typeof(Brain), "s_cineTries").SetValue(null, 0);
            AccessTools.Field(typeof(Brain), "s_cineNextTry").SetValue(null, 0f);
            _ = typeof(SquadCommander).Assembly;   // the other mod is loaded
            var h = new Harness();
            set?.Invoke(Harness.C);
            GameHost.SpawnUnit(0, new Vector3(0f, 0f, -10f), false, 100f, "Red Soldier");
            GameHost.SpawnUnit(0, new Vector3(3f, 0f, -10f), false, 100f, "Red Wolf");
            GameHost.SpawnUnit(1, new Vector3(0f, 0f, 30f), false);
            GameHost.StartBattle();
            Host.Run(0.5f);
            return h;
        }

        /// <summary>
        /// The test sees the other mod's callout only through the log: a line counts if it contains
        /// both "callout" and the text.
        /// </summary>
        static bool Shown(string text) => Host.Log.Any(l => l.Contains("callout") && l.Contains(text));

        [Fact]
        public void OtherModsCalloutIsReplacedByOurLineOfItsKind()
        {
            var h = Start();
            // The bridge must first log its hook. A kill line said for red must then stay out of
            // the log, and exactly one bubble must appear for red, with a text from the plug-in's
            // own s_cineKill lines.
            Assert.True(h.Logged("Cinematic Overhaul callouts intercepted (4 lines known)"));
            Unit red = GameHost.Units[0];
            SquadCommander.Say(new OverhaulUnit { unit = red }, 0, SquadCommander.SayKill[1]);
            Assert.False(Shown(SquadCommander.SayKill[1]));
            var b = Assert.Single(F.Bubbles(h), x => x.unit == red);
            Assert.Contains(b.text, F.Get<string[]>(typeof(Brain), "s_cineKill"));
        }

        [Fact]
        public void WithBlockOffTheCalloutShows_ButNotForASilentCreature()
        {
            // With CineBlock off, the callout gets through for Units[0] but not for Units[1],
            // which also gets no bubble in its place.
            var h = Start(c => c.CineBlock.Value = false);
            SquadCommander.Say(new OverhaulUnit { unit = GameHost.Units[0] }, 0, SquadCommander.SayPain[0]);
            SquadCommander.Say(new OverhaulUnit { unit = GameHost.Units[1] }, 0, SquadCommander.SayPain[1]);
            Assert.True(Shown(SquadCommander.SayPain[0]));
            Assert.False(Shown(SquadCommander.SayPain[1]));
            Assert.DoesNotContain(F.Bubbles(h), x => x.unit == GameHost.Units[1]);
        }
    }
}

namespace TacticalSquads.Tests
{
    public class MenuTests
    {
        [Fact]
        public void MenuKeyOpensAWindowThatHoldsTheGame_EscapeGivesItBack()
        {
            var h = new Harness();
            Harness.Battle();
            Host.Run(0.5f);
            // The cursor is locked and hidden first, so the test can tell that the menu frees it
            // and that closing restores exactly this state.
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            Transform cam = GameHost.Camera.transform;
            F.OpenMenu();
            Assert.True(F.MenuOpen(h));
            Assert.Contains(F.Items("Window"), w => w.Text.Contains(Harness.C.MenuKey.Value.ToString()));
            // Opening the menu must stop the game clock (timeScale 0) and free the cursor.
            Assert.Equal(0f, Time.timeScale);
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // Positions and camera rotation are compared exactly, so with the menu open no unit or
            // camera may drift at all. The mouse move and a one-frame left click must also
            // register no game click.
            Vector3[] at = GameHost.Units.Select(u => u.data.hip.position).ToArray();
            Quaternion look = cam.rotation;
            GameHost.MoveMouse(new Vector2(40f, 0f));
            Host.MouseButton(0, true); Host.Step(); Host.MouseButton(0, false);
            Host.Run(0.5f);
            Assert.Equal(at, GameHost.Units.Select(u => u.data.hip.position).ToArray());
            Assert.Equal(look, cam.rotation);
            Assert.Equal(0, GameHost.GameClicks);

            // After Escape and two frames, timeScale, cursor lock and visibility must be back as
            // before, and no Window may be drawn. The same mouse input must now turn the camera,
            // count one click and let the units move again.
            Host.PressKey(KeyCode.Escape); Host.Step(); Host.Step();
            Assert.False(F.MenuOpen(h));
            Assert.Equal(1f, Time.timeScale);
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.DoesNotContain(F.Items("Window"), w => true);
            GameHost.MoveMouse(new Vector2(40f, 0f));
            Host.MouseButton(0, true); Host.Step(); Host.MouseButton(0, false);
            Host.Run(0.5f);
            Assert.NotEqual(look, cam.rotation);
            Assert.Equal(1, GameHost.GameClicks);
            Assert.NotEqual(at, GameHost.Units.Select(u => u.data.hip.position).ToArray());
        }

        [Fact]
        public void SearchListsTheMatchingSettingsOfEverySection()
        {
            new Harness();
            F.OpenMenu();
            // After "medic" is typed, hits are the Toggle and Label items holding " › " between
            // section title and setting name. FieldMedics of 10_Wounded must be among them and
            // SpeechBubbles must not. Clicking ✕ must bring the SpeechBubbles toggle back.
            Host.Type("", "medic"); Host.Step();
            var hits = Host.Screen.Where(i => i.Kind == "Toggle" || i.Kind == "Label").Select(i => i.Text).Where(t => t.Contains(" › ")).ToList();
            Assert.Contains(hits, t => t.Contains(F.Section("10_Wounded") + " › " + F.Name("10_Wounded/FieldMedics")));
            Assert.DoesNotContain(hits, t => t.Contains(F.Name("5_Comms/SpeechBubbles")));
            Host.Click("✕"); Host.Step();
            Assert.Contains(F.Items("Toggle"), i => i.Text.Contains(F.Name("5_Comms/SpeechBubbles")));
        }

        [Fact]
        public void PresetSetsItsValuesOverDefaults_ProfilesSaveAndLoadBack()
        {
            var h = new Harness();
            Cfg c = Harness.C;
            c.Bubbles.Value = false;          // a preset leaves this one alone
            c.MaxHelpers.Value = 7;           // and puts this one back to its default
            F.OpenMenu();
            // The third entry of s_presets is applied by clicking its name as passed through
            // Loc.T.
            var preset = ((IList)F.Get(typeof(Brain), "s_presets"))[2];
            Host.Click(Loc.T(F.Get<string>(preset, "name"))); Host.Step();
            foreach (string kv in F.Get<string[]>(preset, "kv"))
            {
                // Each kv entry has the form Section/Key=value. For example,
                // "5_Comms/TalkAmount=0.25" splits into section 5_Comms, key TalkAmount and
                // expected value 0.25. That value is compared with the config entry's serialized
                // value, ignoring case.
                string key = kv.Substring(0, kv.IndexOf('=')), sec = key.Substring(0, key.IndexOf('/'));
                var e = TacticalPlugin.File.First(x => x.Key.Section == sec && x.Key.Key == key.Substring(sec.Length + 1)).Value;
                Assert.Equal(kv.Substring(kv.IndexOf('=') + 1), e.GetSerializedValue(), StringComparer.OrdinalIgnoreCase);
            }
            Assert.False(c.Bubbles.Value);
            Assert.Equal((int)c.MaxHelpers.DefaultValue, c.MaxHelpers.Value);

            Host.Click(Loc.T(F.Get<string>(typeof(Brain), "PresetTab"))); Host.Step();
            // With no profile saved yet, the button whose text is exactly Load is drawn disabled.
            Assert.False(Host.Screen.Where(i => i.Kind == "Button" && i.Text == "Load").First().Enabled);
            c.TalkAmount.Value = 0.25f;
            Host.Click("Save"); Host.Step(); Host.Step();   // profile 1
            // Save writes profile1.txt beside the settings file, and the file must hold the
            // TalkAmount just set.
            string saved = File.ReadAllText(Path.Combine(Path.GetDirectoryName(h.SettingsFile), "profile1.txt"));
            Assert.Contains("5_Comms/TalkAmount=0.25", saved);
            c.TalkAmount.Value = 0.9f; c.Bubbles.Value = true; c.MaxHelpers.Value = 5;
            // Load must restore all three values in force at saving, Bubbles false and MaxHelpers
            // at default included, not only the one changed before Save.
            Host.Click("Load"); Host.Step();
            Assert.Equal(0.25f, c.TalkAmount.Value);
            Assert.False(c.Bubbles.Value);
            Assert.Equal((int)c.MaxHelpers.DefaultValue, c.MaxHelpers.Value);
        }

        [Fact]
        public void FirstRunShowsTheHintOnce()
        {
            string hint = "<b>Tactical Squads</b>";
            // The callback gets the new harness's paths and writes a settings file there with
            // ShowMenuOnStart true and ShowHelp false. The first battle must still show the hint
            // Box, and FirstRun must be false 0.3 s in.
            var h = new Harness(x =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(x.SettingsFile));
                File.WriteAllText(x.SettingsFile, "[0_General]\nShowMenuOnStart = true\n[12_Player]\nShowHelp = false\n");
            });
            Harness.Battle();
            Host.Run(0.3f);
            Assert.False(Harness.C.FirstRun.Value);
            Assert.Contains(F.Items("Box"), i => i.Text.StartsWith(hint));
            Harness.C.ShowHelp.Value = false;
            string save = h.Save, config = h.Config;
            // A second harness pointed at the same save and config folders must not show the hint
            // again.
            new Harness(x => { Host.PersistentDataPath = save; Paths.ConfigPath = config; });
            Harness.Battle();
            Host.Run(0.3f);
            Assert.DoesNotContain(F.Items("Box"), i => i.Text.StartsWith(hint));
        }

        [Fact]
        public void UnusableSaveFolderKeepsSettingsAndProfilesInTheLoaderFolder()
        {
            // An empty file placed where the save folder should be makes that path unusable as a
            // folder. The plug-in must log this. It must then keep both the settings, read back
            // through a fresh ConfigFile, and profile 1 in the loader's config folder under names
            // starting with TacticalPlugin.Guid.
            var h = new Harness(x => { Directory.CreateDirectory(Path.GetDirectoryName(x.Save)); File.WriteAllText(x.Save, ""); });
            Assert.True(h.Logged("Can't use the game's save folder"));
            F.OpenMenu();
            Host.Click(F.Name("5_Comms/SpeechBubbles")); Host.Step();
            Host.Click(Loc.T(F.Get<string>(typeof(Brain), "PresetTab"))); Host.Step();
            Host.Click("Save"); Host.Step();
            string cfg = Path.Combine(h.Config, TacticalPlugin.Guid + ".cfg");
            Assert.False(new Cfg(new ConfigFile(cfg, false)).Bubbles.Value);
            Assert.Contains("5_Comms/SpeechBubbles=false", File.ReadAllText(Path.Combine(h.Config, TacticalPlugin.Guid + ".profile1.txt")));
        }

        [Fact]
        public void OldSettingsAndProfilesInTheLoaderFolderAreCopiedOnce()
        {
            var h = new Harness(x =>
            {
                // The loader's config folder gets settings with SpeechBubbles false and MaxHelpers
                // 6, plus profile 2. Both settings must be in force, and the profile must be
                // copied byte for byte into the settings folder.
                File.WriteAllText(Path.Combine(x.Config, TacticalPlugin.Guid + ".cfg"), "[5_Comms]\nSpeechBubbles = false\nMaxHelpers = 6\n");
                File.WriteAllText(Path.Combine(x.Config, TacticalPlugin.Guid + ".profile2.txt"), "5_Comms/MaxHelpers=2\n");
            });
            Assert.False(Harness.C.Bubbles.Value);
            Assert.Equal(6, Harness.C.MaxHelpers.Value);
            string profile = Path.Combine(Path.GetDirectoryName(h.SettingsFile), "profile2.txt");
            Assert.Equal("5_Comms/MaxHelpers=2\n", File.ReadAllText(profile));
            // After both the setting and the copied profile change, a restart on the same folders
            // must keep 9 and 4, so the old files are not copied a second time.
            Harness.C.MaxHelpers.Value = 9;
            File.WriteAllText(profile, "5_Comms/MaxHelpers=4\n");
            string save = h.Save, config = h.Config;
            new Harness(x => { Host.PersistentDataPath = save; Paths.ConfigPath = config; });
            Assert.Equal(9, Harness.C.MaxHelpers.Value);
            Assert.Equal("5_Comms/MaxHelpers=4\n", File.ReadAllText(profile));
        }

        [Fact]
        public void EachKindOfValueIsEditedSavedAndReset()
        {
            var h = new Harness();
            Cfg c = Harness.C;
            F.OpenMenu();
            // toggle
            Host.Click(F.Name("5_Comms/SpeechBubbles")); Host.Step();
            Assert.False(c.Bubbles.Value);
            // number typed (comma accepted)
            Host.Type(F.Name("5_Comms/TalkAmount"), "0,4"); Host.Step();
            Assert.Equal(0.4f, c.TalkAmount.Value, 4);
            // slider, rounded to hundredths on a 0..1 scale
            Host.Slide(F.Name("6_Tactics/Cockiness"), 0.777f); Host.Step();
            // A slider value of 0.777 must land on 0.78.
            Assert.Equal(0.78f, c.Cockiness.Value, 4);
            // a setting survives a restart: the file holds it
            Cfg again = new Cfg(new ConfigFile(h.SettingsFile, false));
            Assert.False(again.Bubbles.Value);
            Assert.Equal(0.78f, again.Cockiness.Value, 4);

            // whole number, in its section
            Host.Click(F.Section("5_Comms")); Host.Step();
            int helpers = c.MaxHelpers.Value;
            // ClickAfter presses the first "+" drawn after the MaxHelpers name, so a "+" belonging
            // to a setting above it is skipped.
            F.ClickAfter(F.Name("5_Comms/MaxHelpers"), "+"); Host.Step();
            Assert.Equal(helpers + 1, c.MaxHelpers.Value);
            // reset of one value
            F.ClickAfter(F.Name("5_Comms/MaxHelpers"), "↺"); Host.Step();
            Assert.Equal((int)c.MaxHelpers.DefaultValue, c.MaxHelpers.Value);
            // reset of the section
            Host.Click(F.Section("5_Comms") + "  •"); Host.Step();
            F.ClickAfter("", "Reset section"); Host.Step();
            Assert.True(c.Bubbles.Value);
            Assert.Equal(1f, c.TalkAmount.Value);
            Assert.Equal(0.78f, c.Cockiness.Value, 4);

            // key: press the key's button, then the new key
            Host.Click(F.Section("0_General")); Host.Step();
            // The MenuKey button shows F7, and pressing F6 in the next frame binds it. That
            // binding press must not toggle the menu, which is still open a frame later, and the
            // next F6 press closes it.
            F.ClickAfter(F.Name("0_General/MenuKey"), "F7"); Host.Step();
            Host.PressKey(KeyCode.F6); Host.Step();
            Assert.Equal(KeyCode.F6, c.MenuKey.Value);
            Host.Step();
            Assert.True(F.MenuOpen(h));
            Host.PressKey(KeyCode.F6); Host.Step();
            Assert.False(F.MenuOpen(h));
        }
    }
}

namespace TacticalSquads.Tests
{
    public class SpectateDebugTests
    {
        [Fact]
        public void SpectateRidesInAFightersHeadAndCyclesFighters()
        {
            var h = new Harness();
            Harness.Battle(2, 1);
            Host.Run(0.5f);
            Camera cam = GameHost.Camera;
            // The camera's own position is kept after 0.5 s of battle, for the checks that it
            // returns there.
            Vector3 own = cam.transform.position;
            var seen = new List<Vector3>();
            F.OpenMenu();
            Host.Click(Loc.T("Смотреть глазами бойца")); Host.Step();
            Assert.False(F.MenuOpen(h));
            // onPreCull records where the camera is just before it renders, which is where
            // spectating puts it during the frame. Between frames the camera must be back at its
            // own position.
            Camera.onPreCull += c => { if (c == cam) seen.Add(c.transform.position); };
            Host.Step();
            Unit first = F.Get<Unit>(F.Get(h.Brain, "m_spec"), "unit");
            Assert.True(Vector3.Distance(seen.Last(), first.data.head.position) < 0.3f);
            Assert.Equal(own, cam.transform.position);       // put back after the frame
            Assert.Contains(F.Items("Label"), i => i.Text.StartsWith(Loc.T("Глазами: ")));

            // Pressing ▶ and running two frames must switch to a different unit and put the camera
            // within 0.3 m of that unit's head.
            Host.Click("▶"); Host.Step(); Host.Step();
            Unit next = F.Get<Unit>(F.Get(h.Brain, "m_spec"), "unit");
            Assert.NotEqual(first, next);
            Assert.True(Vector3.Distance(seen.Last(), next.data.head.position) < 0.3f);

            // Killing the watched unit must, within 2 s, switch the view to another unit that is
            // alive.
            GameHost.Kill(next);
            Host.Run(2f);
            Unit after = F.Get<Unit>(F.Get(h.Brain, "m_spec"), "unit");
            Assert.NotEqual(next, after);
            Assert.False(after.data.Dead);

            Host.Click(Loc.T("Выйти")); Host.Step();
            // Every position recorded after the exit button must equal the camera's own, so
            // spectating no longer moves it.
            int n = seen.Count;
            Host.Run(0.2f);
            Assert.All(seen.Skip(n), p => Assert.Equal(own, p));
        }

        [Fact]
        public void DebugLabelsShowEachUnitsModeAndLogHeartbeats_OffShowsNone()
        {
            var h = new Harness();
            Harness.Battle();
            Host.Run(1f);
            // No heartbeat line with "[Tactical] units=" may appear while DebugLabels is off.
            Assert.DoesNotContain(h.Log, l => l.Contains("[Tactical] units="));
            F.OpenMenu();
            // DebugLabels is turned on through the menu, Escape closes the menu, and 0.5 s runs
            // before the labels are read.
            Host.Click(F.Name("0_General/DebugLabels")); Host.Step();
            Host.PressKey(KeyCode.Escape); Host.Step();
            Host.Run(0.5f);
            Assert.True(Harness.C.DebugLabels.Value);
            var labels = F.Items("Label").Select(i => i.Text).ToList();
            int modes = 0;
            // Each agent with a non-empty mode needs a label ending in that mode, or holding it
            // followed by the medic tag from Loc.T. Agents with an empty mode are skipped, and at
            // least one must have a mode.
            foreach (object a in (IList)F.Get(h.Brain, "m_agents"))
            {
                string mode = F.Get<string>(a, "mode");
                if (mode == "") continue;
                modes++;
                Assert.Contains(labels, t => t.EndsWith(mode) || t.Contains(mode + Loc.T(" [медик]")));
            }
            Assert.True(modes > 0);
            int agents = ((IList)F.Get(h.Brain, "m_agents")).Count;
            // The trailing space makes the count exact: with 1 agent, "units=1 " does not match a
            // line starting "units=12 ".
            Assert.Contains(h.Log, l => l.StartsWith("[Tactical] units=" + agents + " "));

            // Once DebugLabels is off, 6 s of frames must add no heartbeat line, and no label may
            // equal any agent's mode.
            Harness.C.DebugLabels.Value = false;
            int logged = h.Log.Count(l => l.Contains("[Tactical] units="));
            Host.Run(6f);
            Assert.Equal(logged, h.Log.Count(l => l.Contains("[Tactical] units=")));
            foreach (object a in (IList)F.Get(h.Brain, "m_agents"))
            {
                string mode = F.Get<string>(a, "mode");
                if (mode != "") Assert.DoesNotContain(F.Items("Label"), i => i.Text == mode);
            }
        }
    }
}
