using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

// The mod keeps static state and Harmony patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldCataclysms.Tests
{
    // A fresh stand-in scene with a console, a temp data folder and captured standard output; the
    // plug-in is loaded as BepInEx does it. Dispose unloads it and clears the scene.
    public sealed class ModFixture : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter previousOut = System.Console.Out;

        public ModFixture(bool load = true)
        {
            EngineLoop.Reset();
            Terminal.commands.Clear();
            DataDir = Path.Combine(Path.GetTempPath(), "wc-tests-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = Path.Combine(DataDir, "BepInEx", "config");
            PlayerPrefs.FilePath = Path.Combine(DataDir, "prefs.txt");
            System.Console.SetOut(output);
            Console = new GameObject("Console").AddComponent<global::Console>();
            if (load) Load();
        }

        public string DataDir { get; }
        public global::Console Console { get; }
        public GameObject PluginObject { get; private set; }
        public BaseUnityPlugin Plugin { get; private set; }
        public string ConfigFile => Plugin.Config.ConfigFilePath;
        public string Output => output.ToString();

        // The [BepInPlugin] class of the mod assembly, as BepInEx finds it.
        public static Type PluginType => typeof(WorldCataclysms.Plugin).Assembly.GetTypes()
            .Single(t => t.GetCustomAttribute<BepInPlugin>() != null);

        public void Load()
        {
            PluginObject = new GameObject("BepInEx_Manager");
            Plugin = (BaseUnityPlugin)PluginObject.AddComponent(PluginType);
        }

        // Types a line into the game console; returns what was printed meanwhile.
        public string Type(string line)
        {
            int start = output.GetStringBuilder().Length;
            Console.TryRunCommand(line);
            return Output.Substring(start);
        }

        public void Unload()
        {
            if (PluginObject != null) UnityEngine.Object.DestroyImmediate(PluginObject);
        }

        public void Dispose()
        {
            Unload();
            EngineLoop.Reset();
            System.Console.SetOut(previousOut);
            if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        }
    }
}
