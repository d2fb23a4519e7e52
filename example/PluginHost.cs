using BepInEx;
using UnityEngine;

namespace PeldeBex.Skald.Example
{
    /// <summary>
    /// BepInEx's part: makes the plug-in's GameObject (its constructor gives it its Config and its
    /// Logger, and AddComponent runs its Awake), then runs its Start. World.Frame runs its Update.
    /// </summary>
    public static class PluginHost
    {
        public static GameObject Manager { get; private set; }

        /// <summary>configPath: the folder of the plug-in's .cfg file.</summary>
        public static void Load(string configPath)
        {
            if (Manager != null) Object.Destroy(Manager);
            Paths.ConfigPath = configPath;
            Manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(Manager);
            Manager.AddComponent<Plugin>();
            Manager.SendMessage("Start");
        }
    }
}
