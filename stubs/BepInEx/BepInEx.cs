// Stand-in for BepInEx: the plug-in attributes and base class, the Chainloader, log sources, and HarmonyX's
// UnpatchSelf handing on to Lib.Harmony. Not BepInEx.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        internal string GUID { get; }
        internal string Name { get; }
        internal string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2,
        }

        /// <summary>
        /// The dependency id and flags are dropped in this stub, so Load neither orders plug-ins by
        /// dependency nor checks that hard dependencies are present, as the BepInEx Chainloader
        /// does.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored here; BepInEx skips a plug-in whose BepInProcess names
        /// another executable.
        /// </summary>
        public BepInProcess(string ProcessName)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            // This path is relative to the working directory; BepInEx puts the file under its own
            // config folder.
            Config = new ConfigFile(System.IO.Path.Combine("BepInEx", "config", meta.GUID + ".cfg"), meta);
        }
    }

    public class PluginInfo
    {
        internal BepInPlugin Metadata;
        internal BaseUnityPlugin Instance;
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            private static GameObject manager;

            public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

            // Creates every plug-in class found in these assemblies on one manager object: all Awakes, then all Starts.
            internal static void Load(params Assembly[] assemblies)
            {
                manager ??= new GameObject("BepInEx_Manager");
                List<(PluginInfo info, Type type)> loaded = new List<(PluginInfo, Type)>();
                foreach (Assembly assembly in assemblies)
                    foreach (Type type in assembly.GetTypes())
                    {
                        BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                        if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                        PluginInfo info = new PluginInfo { Metadata = meta };
                        PluginInfos[meta.GUID] = info;
                        loaded.Add((info, type));
                    }
                ManualLogSource log = new ManualLogSource("BepInEx");
                foreach ((PluginInfo info, Type type) in loaded)
                {
                    log.LogInfo("Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                    // What Awake bound is written at once, so the file holds every setting.
                    info.Instance.Config.Save();
                }
                Frames.StartPending();
            }

            // The program ends: the manager goes, and with it every plug-in (OnDestroy).
            internal static void Unload()
            {
                if (manager != null) UnityEngine.Object.DestroyImmediate(manager);
                manager = null;
                PluginInfos.Clear();
            }
        }
    }

    namespace Logging
    {
        public class ManualLogSource
        {
            internal string SourceName { get; }

            internal ManualLogSource(string sourceName)
            {
                SourceName = sourceName;
            }

            public void LogInfo(object data) => Write("Info   ", data);
            public void LogWarning(object data) => Write("Warning", data);

            private void Write(string level, object data)
            {
                lock (Console.Out) Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
            }
        }
    }
}

namespace HarmonyLib
{
    // HarmonyX's call, which Lib.Harmony lacks: remove every patch made under this instance's id.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
