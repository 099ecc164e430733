/*
 * Loads as a BepInEx plugin. It first picks where settings live, copying older settings and
 * profiles into the game's persistent data folder when needed. It then builds the shared
 * configuration, starts localisation and installs Harmony patches on AI, pathfinding, weapon,
 * projectile and cursor methods. The static fields give other classes the logger, configuration
 * and settings folder. Last, it creates a persistent object carrying the Brain component.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TacticalSquads
{
    [BepInPlugin(Guid, "Tactical Squads", Version)]
    public class TacticalPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the plugin id, the Harmony instance id and the prefix of the older profile
        /// file names.
        /// </summary>
        public const string Guid = "tabs.tactical.squads";
        public const string Version = "1.20.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Cfg C;
        internal static BepInEx.Configuration.ConfigFile File;
        /// <summary>
        /// Set by OpenSettings: the TacticalSquads folder under persistent data, or BepInEx/config
        /// if that folder can't be used.
        /// </summary>
        internal static string SettingsDir;

        //  The settings and profiles are stored in the game's persistent data
        //  folder. A settings file or profiles already sitting in
        //  BepInEx/config are copied there the first time.
        private BepInEx.Configuration.ConfigFile OpenSettings()
        {
            // Any exception from creating the folder, copying or opening the file falls back to
            // BepInEx's own Config.
            try
            {
                SettingsDir = Path.Combine(Application.persistentDataPath, "TacticalSquads");
                Directory.CreateDirectory(SettingsDir);
                string cfg = Path.Combine(SettingsDir, "settings.cfg");
                // Copies only when the new file is missing, so existing settings are never
                // overwritten, and before the ConfigFile is opened, so it loads the copied values.
                if (!System.IO.File.Exists(cfg) && System.IO.File.Exists(Config.ConfigFilePath))
                {
                    System.IO.File.Copy(Config.ConfigFilePath, cfg);
                }
                // For example, i = 2 copies tabs.tactical.squads.profile2.txt to profile2.txt.
                for (int i = 1; i <= 3; i++)
                {
                    string oldOne = Path.Combine(Paths.ConfigPath,
                        Guid + ".profile" + i + ".txt");
                    string keep = Path.Combine(SettingsDir, "profile" + i + ".txt");
                    if (!System.IO.File.Exists(keep) && System.IO.File.Exists(oldOne))
                    {
                        System.IO.File.Copy(oldOne, keep);
                    }
                }
                // The true argument makes the file be saved as soon as it is created.
                var f = new BepInEx.Configuration.ConfigFile(cfg, true, Info.Metadata);
                Logger.LogInfo("Settings: " + cfg);
                return f;
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("Can't use the game's save folder for settings (" +
                                  e.Message + "), using BepInEx/config.");
                SettingsDir = Paths.ConfigPath;
                return Config;
            }
        }

        private void Awake()
        {
            Log = Logger;
            // The settings file must be open before Cfg is built from it, and Log is set first so
            // both can log.
            File = OpenSettings();
            C = new Cfg(File);
            Loc.Init();
            var h = new Harmony(Guid);
            // These five patches have no try block, so an exception from any of them ends Awake
            // before the later patches and the Brain object are set up.
            h.Patch(AccessTools.Method(typeof(Landfall.TABS.AI.UnitAPI), "SetLookDirection"),
                prefix: new HarmonyMethod(typeof(Patches), "LookPrefix"));
            h.Patch(AccessTools.Method(typeof(Landfall.TABS.AI.UnitAPI), "SetMovementSpeed"),
                prefix: new HarmonyMethod(typeof(Patches), "SpeedPrefix"));
            h.Patch(AccessTools.Method(typeof(Landfall.TABS.AI.Systems.FindEnemyTargetSystem), "OnUpdate"),
                postfix: new HarmonyMethod(typeof(Patches), "TargetPostfix"));
            // A Harmony finalizer runs after OnUpdate even when it throws.
            h.Patch(AccessTools.Method(typeof(Landfall.TABS.AI.Systems.CalculateNavPathSystem), "OnUpdate"),
                prefix: new HarmonyMethod(typeof(Patches), "NavPrefix"),
                finalizer: new HarmonyMethod(typeof(Patches), "NavPostfix"));
            // The parameter types pick this exact overload of Construct.
            h.Patch(AccessTools.Method(typeof(Pathfinding.ABPath), "Construct", new[] { typeof(Vector3), typeof(Vector3), typeof(Pathfinding.OnPathDelegate) }),
                prefix: new HarmonyMethod(typeof(Patches), "ConstructPrefix"));
            // Each optional patch logs a warning on failure and loading continues.
            try
            {
                h.Patch(AccessTools.Method(typeof(RangeWeapon), "Attack"),
                    prefix: new HarmonyMethod(typeof(Patches), "HoldFirePrefix"));
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Hold-fire patch failed: " + e.Message);
            }
            try
            {
                h.Patch(AccessTools.Method(typeof(Holdable), "WasDropped"),
                    postfix: new HarmonyMethod(typeof(Patches), "DroppedPostfix"));
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Weapon-drop patch failed: " + e.Message);
            }
            try
            {
                h.Patch(AccessTools.Method(typeof(Compensation), "GetCompensation"),
                    postfix: new HarmonyMethod(typeof(Brain), "AimPostfix"));
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Arc-aim patch failed: " + e.Message);
            }
            // The same postfix is attached to both Start and Initialize.
            h.Patch(AccessTools.Method(typeof(MoveTransform), "Start"),
                postfix: new HarmonyMethod(typeof(Patches), "ProjectilePostfix"));
            h.Patch(AccessTools.Method(typeof(MoveTransform), "Initialize"),
                postfix: new HarmonyMethod(typeof(Patches), "ProjectilePostfix"));
            try
            {
                // The type is looked up by name, and a missing method gives null, which is only
                // logged.
                var pointerOver = AccessTools.Method(AccessTools.TypeByName("TFBGames.CursorController"),
                    "IsPointerOverGameObject");
                if (pointerOver != null)
                    h.Patch(pointerOver, postfix: new HarmonyMethod(typeof(Brain), "PointerOverPostfix"));
                else Log.LogWarning("CursorController.IsPointerOverGameObject not found: menu clicks may reach the game.");
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Menu click-block patch failed: " + e.Message);
            }
            var go = new GameObject("TacticalSquadsBrain");
            // Keeps the Brain alive across scene loads.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Brain>();
            Log.LogInfo("Tactical Squads " + Version + " loaded. Menu: " + C.MenuKey.Value);
        }
    }
}
