using System;
using System.IO;
using System.Reflection;
using BepInEx;
using GameHost;
using UnityEngine;
using Xunit;

// The mod keeps static state and Harmony patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldCataclysms.Tests
{
    // The host's world in a temp data folder, with the plug-in loaded as the host (BepInEx) loads it
    // and standard output captured. Dispose quits the world, which unloads the plug-in.
    public sealed class ModFixture : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter previousOut = System.Console.Out;
        private readonly string[] options;

        public ModFixture(params string[] options)
        {
            this.options = options;
            DataDir = Path.Combine(Path.GetTempPath(), "wc-tests-" + Guid.NewGuid().ToString("N"));
            System.Console.SetOut(output);
            Start();
        }

        public string DataDir { get; }
        public World World { get; private set; }
        public GameObject PluginObject => World.Plugin.gameObject;
        public BaseUnityPlugin Plugin => World.Plugin;
        public string ConfigFile => Plugin.Config.ConfigFilePath;
        public string Output => output.ToString();

        private void Start()
        {
            var args = new string[options.Length + 2];
            args[0] = "--data"; args[1] = DataDir;
            options.CopyTo(args, 2);
            // The game loads the mod once per process and registers its torches once; each world here is a new game.
            typeof(WorldCataclysms.Core.CataclysmItems).GetField("registered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            World = new World(args);
        }

        // Runs typed lines as the host does; returns what was printed meanwhile.
        public string Line(params string[] lines)
        {
            int start = output.GetStringBuilder().Length;
            foreach (string line in lines) World.Line(line);
            return Output.Substring(start);
        }

        // Quits the game and starts it again on the same data folder.
        public void Restart()
        {
            World.Quit();
            Start();
        }

        public void Unload()
        {
            if (World.Plugin != null) UnityEngine.Object.DestroyImmediate(PluginObject);
        }

        public void Dispose()
        {
            World.Quit();
            System.Console.SetOut(previousOut);
            if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        }
    }
}
