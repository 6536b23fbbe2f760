// Stand-in for the mod loader BepInEx: plain attributes, plugin base and log source, plus its chainloader
// (the host's part: it adds each [BepInPlugin] class of an assembly as a component to one manager GameObject).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; private set; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; private set; }
        public string MinimumVersion { get; private set; }
        public BepInDependency(string DependencyGUID, string MinimumVersion) { this.DependencyGUID = DependencyGUID; this.MinimumVersion = MinimumVersion; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // A class without a BepInPlugin attribute gets a log named after its type here, where
            // BepInEx throws instead.
            Logger = new Logging.ManualLogSource(info != null ? info.Name : GetType().Name);
        }

        protected Logging.ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; private set; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile { }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds each [BepInPlugin] class of the assembly to the manager object, so its Awake runs.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                // This stub does no BepInProcess or BepInDependency check and no dependency sort,
                // unlike BepInEx's chainloader, so plugins start in the order GetTypes gives them.
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || !type.IsDefined(typeof(BepInPlugin), false)) continue;
                plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }
            return plugins;
        }
    }
}
