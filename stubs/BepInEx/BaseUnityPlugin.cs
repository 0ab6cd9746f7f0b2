// Stand-in for BepInEx's plug-in base class, its attribute and its loader: the loader creates each
// [BepInPlugin] class of an assembly on one kept GameObject, as BepInEx does at game start.
using System;
using System.Linq;
using System.Reflection;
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

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(System.IO.Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static GameObject manager;

        // Loads the assembly at dllPath and creates its plug-in classes; returns the first one.
        public static BaseUnityPlugin LoadPlugin(string dllPath)
        {
            Assembly asm = Assembly.LoadFrom(dllPath);
            if (!manager)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            BaseUnityPlugin first = null;
            foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                BaseUnityPlugin p = (BaseUnityPlugin)manager.AddComponent(t);
                first ??= p;
            }
            return first;
        }
    }
}
