// The host's part of a run: loads the plug-in as the mod loader would, lays out one small battle
// in the game stand-in, steps about a minute of game time and prints what the plug-in did.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Landfall.TABS;
using TacticalSquads;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        string dir = Path.Combine(Path.GetTempPath(), "tactical-example");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Host.PersistentDataPath = Path.Combine(dir, "save");
        Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");

        // The mod loader's part: the plug-in's GameObject with TacticalPlugin on it.
        new GameObject("BepInEx_Manager").AddComponent<TacticalPlugin>();

        // One fixed battle: 6 melee and 4 ranged a side, 40 m apart, two walls between them.
        GameHost.AddBox(new Vector3(-8f, 1.5f, 0f), new Vector3(6f, 3f, 0.6f));
        GameHost.AddBox(new Vector3(9f, 1.5f, 4f), new Vector3(0.6f, 3f, 6f));
        for (int team = 0; team < 2; team++)
        {
            float side = team == 0 ? -1f : 1f;
            for (int i = 0; i < 6; i++)
                GameHost.SpawnUnit(team, new Vector3(-7.5f + i * 3f, 0f, side * 20f), false);
            for (int i = 0; i < 4; i++)
                GameHost.SpawnUnit(team, new Vector3(-6f + i * 4f, 0f, side * 26f), true);
        }
        GameHost.StartBattle();

        for (int second = 1; second <= 60; second++)
        {
            Host.Run(1f);
            if (second % 15 == 0)
            {
                Console.WriteLine($"---- screen at {Time.time:0} s ----");
                Console.Write(Host.ScreenText());
            }
        }

        Console.WriteLine("---- outcome ----");
        for (int team = 0; team < 2; team++)
        {
            var units = GameHost.Units.Where(u => (int)u.Team == team).ToList();
            int dead = units.Count(u => u.data.Dead);
            // A fighter on the ground (the plug-in holds its downed ones there) counts as down.
            int down = units.Count(u => !u.data.Dead && u.data.fallTime > 0f);
            Console.WriteLine($"team {team}: {units.Count - dead - down} standing, {down} down, {dead} dead");
        }
    }
}
