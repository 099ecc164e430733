using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TacticalSquads;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TacticalSquads.Tests
{
    /// <summary>
    /// Does the mod loader's and the game's part, as the example does: a clean engine and game, the
    /// save and config folders in a fresh temp folder, and the plug-in created on its GameObject.
    /// </summary>
    internal sealed class Harness : ILogListener
    {
        public readonly string Save, Config;
        public readonly List<string> Log = new List<string>();
        public TacticalPlugin Plugin;

        public Harness(Action<Harness> beforeStart = null, bool start = true)
        {
            GameHost.Clear();
            // The real loader starts the plug-in once per process; here each test starts it anew.
            new Harmony(TacticalPlugin.Guid).UnpatchAll(TacticalPlugin.Guid);
            string dir = Path.Combine(Path.GetTempPath(), "tactical-tests", Guid.NewGuid().ToString("N"));
            Save = Path.Combine(dir, "save");
            Config = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(Config);
            Host.PersistentDataPath = Save;
            Paths.ConfigPath = Config;
            BepInEx.Logging.Logger.Listeners.Clear();
            BepInEx.Logging.Logger.Listeners.Add(this);
            beforeStart?.Invoke(this);
            if (start) Start();
        }

        public void Start()
        {
            var go = new GameObject("BepInEx_Manager");
            Plugin = go.AddComponent<TacticalPlugin>();
        }

        public string SettingsFile => Path.Combine(Save, "TacticalSquads", "settings.cfg");
        public Brain Brain => Brain.Instance;
        public static Cfg C => TacticalPlugin.C;

        public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.Data?.ToString());

        public bool Logged(string part) => Log.Exists(l => l != null && l.Contains(part));

        /// <summary>Lays out two lines of units, 40 m apart, and starts the battle.</summary>
        public static void Battle(int melee = 4, int ranged = 2, float gap = 40f)
        {
            for (int t = 0; t < 2; t++)
            {
                float z = t == 0 ? -gap / 2 : gap / 2;
                for (int i = 0; i < melee + ranged; i++)
                    GameHost.SpawnUnit(t, new Vector3(-6f + i * 2f, 0f, z + (i >= melee ? (t == 0 ? -4f : 4f) : 0f)), i >= melee);
            }
            GameHost.StartBattle();
        }
    }
}
