/*
 * Loads the plug-in into a fresh world and checks the startup log line, the config file's version
 * key, the `wc` console command and a Harmony patch on EnvMan.GetEnvironmentOverride owned by the
 * plug-in's GUID. It also checks the components attached under the plug-in object and every event
 * line from `wc events`. It then unloads the plug-in and checks that no patch under that GUID
 * remains.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WorldCataclysms.Tests
{
    public class LoadTests
    {
        // The plug-in loads as BepInEx loads it, answers `wc events` and unpatches on unload.
        [Fact]
        public void PluginLoadsRegistersAndUnloads()
        {
            using var host = new ModFixture();
            Assert.Contains("[Info   :WorldCataclysms] WorldCataclysms 1.3.50 cargado correctamente.", host.Output);
            Assert.Contains("ConfigurationVersion = 4", File.ReadAllLines(host.ConfigFile));
            Assert.True(Terminal.commands.ContainsKey("wc"));
            var target = AccessTools.Method(typeof(EnvMan), "GetEnvironmentOverride");
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(target).Owners);
            // Assert.Equal compares sequences in order, so adding, removing or reordering a
            // component on the plug-in object fails this check.
            Assert.Equal(new[] { "Plugin", "SeasonManager", "WorldEventManager", "AuroraVisual", "NativeMeteorAssets",
                "DustStormVisual", "CreatureResponseController", "WorldCataclysmsHud", "PersistentHazardController",
                "CataclysmEnvironmentRegistry" },
                host.PluginObject.GetComponentsInChildren<MonoBehaviour>(true).Select(c => c.GetType().Name));

            // Lines starting with "[" are prefixed log lines, and TrimEnd('\r') keeps the
            // comparison working when the output uses CRLF line endings.
            var lines = host.Line("wc events").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !l.StartsWith("[") && l.Contains(": enabled="));
            Assert.Equal(new[] {
                "Thunderstorm: enabled=True, ambiente=WC_Thunderstorm", "ToxicFog: enabled=True, ambiente=WC_ToxicFog",
                "MagicalAurora: enabled=True, ambiente=WC_MagicalAurora", "MeteorShower: enabled=True, ambiente=WC_MeteorShower",
                "Tsunami: enabled=False, ambiente=WC_Tsunami", "Hurricane: enabled=False, ambiente=WC_Hurricane",
                "Blizzard: enabled=True, ambiente=WC_Blizzard", "DustStorm: enabled=True, ambiente=WC_DustStorm" }, lines);

            // Unload destroys the plug-in's GameObject immediately, so the next check sees the
            // patches as they stand right after that destruction.
            host.Unload();
            Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        }
    }
}
