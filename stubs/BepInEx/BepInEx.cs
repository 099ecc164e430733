/*
 * Stand-in for the mod loader's plugin API (namespace BepInEx), for building and testing the
 * plug-in: the plugin attribute, the plugin base class with its Logger, Config and Info, and the
 * loader's paths. Written from the plug-in's calls; only what it uses.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    /// <summary>The loader's folders. The host points ConfigPath at a folder of its own.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } =
            Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    /// <summary>
    /// Base of every plugin: the loader adds it to a GameObject, and it comes with its own log
    /// source and its own config file "GUID.cfg" in Paths.ConfigPath.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetDefaultAttribute(GetType());
            Info = new PluginInfo { Metadata = meta };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        private static Attribute GetDefaultAttribute(Type t) =>
            Attribute.GetCustomAttribute(t, typeof(BepInPlugin))
            ?? throw new InvalidOperationException(t.Name + " has no BepInPlugin attribute");
    }
}
