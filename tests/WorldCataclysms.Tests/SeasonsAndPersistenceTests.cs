using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Core;
using WorldCataclysms.Events;
using WorldCataclysms.Seasons;
using WorldCataclysms.Survival;
using Xunit;
using Biome = Heightmap.Biome;

namespace WorldCataclysms.Tests
{
    // Config migration, day scaling, seasons, regions and restarts, and the rules under them.
    public class SeasonsAndPersistenceTests
    {
        private static void Edit(string file, string pattern, string replacement) =>
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), pattern, replacement, RegexOptions.Multiline));

        // A fresh file runs every migration to version 4; a file at version 1 or 2 migrates again on
        // the next start; a live change of WispMitigationPercent reaches ProtectionRules.
        [Fact]
        public void ConfigFileMigratesAndFollowsLiveChanges()
        {
            using var host = new ModFixture();
            Assert.Contains("Configuración anterior migrada", host.Output);
            Assert.Contains("ConfigurationVersion = 4", File.ReadAllText(host.ConfigFile));
            Assert.Equal(0.4f, ProtectionRules.WispMitigation, 3);
            Edit(host.ConfigFile, @"^WispMitigationPercent = .*$", "WispMitigationPercent = 95");
            host.Plugin.Config.Reload();
            Assert.Equal(0.8f, ProtectionRules.WispMitigation, 3); // kept within 10..80 %

            // Version 1: the environments are rewritten (1.1) and the HUD hidden (1.3.3).
            Edit(host.ConfigFile, @"^ConfigurationVersion = 4", "ConfigurationVersion = 1");
            Edit(host.ConfigFile, @"^Environment = WC_ToxicFog", "Environment = Misty");
            Edit(host.ConfigFile, @"^Visible = false", "Visible = true");
            string first = RestartOutput(host);
            Assert.DoesNotContain("Configuración anterior migrada", first);
            Assert.Contains("migrada a 1.1", first);
            Assert.Contains("migrada a 1.3.3", first);
            Assert.Equal("WC_ToxicFog", ModConfig.Hazards[WorldEventType.ToxicFog].Environment.Value);
            Assert.False(ModConfig.ShowHud.Value);
            Assert.Equal(0.8f, ProtectionRules.WispMitigation, 3); // the file's value at start
            // Version 2: only the 1.3.3 step runs; a custom environment stays.
            Edit(host.ConfigFile, @"^ConfigurationVersion = 4", "ConfigurationVersion = 2");
            Edit(host.ConfigFile, @"^Environment = WC_ToxicFog", "Environment = Misty");
            Edit(host.ConfigFile, @"^Visible = false", "Visible = true");
            Edit(host.ConfigFile, @"^PulseIntervalSeconds = 6$", "PulseIntervalSeconds = 9");
            string second = RestartOutput(host);
            Assert.DoesNotContain("migrada a 1.1", second);
            Assert.Contains("migrada a 1.3.3", second);
            Assert.Equal("Misty", ModConfig.Hazards[WorldEventType.ToxicFog].Environment.Value);
            Assert.Equal((false, 6f), (ModConfig.ShowHud.Value, ModConfig.Hazards[WorldEventType.Hurricane].Interval.Value));
            Assert.Contains("ConfigurationVersion = 4", File.ReadAllText(host.ConfigFile));
            Assert.DoesNotContain("migrada", RestartOutput(host));
        }

        private static string RestartOutput(ModFixture host)
        {
            int before = host.Output.Length;
            host.Restart();
            return host.Output.Substring(before);
        }

        // The season comes from exactly one of the configured global keys.
        [Fact]
        public void SeasonFromGlobalKeys()
        {
            using var host = new ModFixture();
            Assert.Contains("estación=Winter", host.Line("setkey season_winter", "wc status"));
            Assert.Contains("[Info   :WorldCataclysms] Estación detectada: Winter", host.Line("wait 5"));
            Assert.Contains("estación=Unknown", host.Line("setkey season_fall", "wc status"));
            Assert.Contains("estación=Fall", host.Line("removekey season_winter", "wc status"));
            ModConfig.WinterKey.Value = "custom_cold";
            Assert.Contains("estación=Winter", host.Line("removekey season_fall", "setkey custom_cold", "wc status"));
            ModConfig.EnableSeasonalityIntegration.Value = false;
            Assert.Contains("estación=Unknown", host.Line("wc status"));
        }

        // The world's day scales the duration `wc start` reports and the timeline keeps; off, the
        // event's own configured duration applies.
        [Fact]
        public void DayScalesDurationAndIntensity()
        {
            using var host = new ModFixture();
            Assert.Contains("Thunderstorm: aviso fijo 60s, duración 360s (Día 100 (100%)).", host.Line("day 99", "wc start Thunderstorm"));
            Assert.Contains("fase=359s", host.Line("wait 61", "wc status"));
            host.Line("wc stop", "day 400");
            Assert.Contains("duración 900s (Día 401 (175%))", host.Line("wc start ToxicFog"));
            host.Line("wc stop");
            ModConfig.EnableDayScaling.Value = false;
            ModConfig.PenaltyIntensityMultiplier.Value = 1.5f;
            Assert.Contains("duración 300s (Día 401 (150%))", host.Line("wc start ToxicFog"));
        }

        // Rule: day progression bands (50, 100, 200, last day) and their scaling with MaxProgressionWorldDay.
        [Fact]
        public void DayScalingRules()
        {
            Assert.Equal(120f, SurvivalRules.DayDurationSeconds(1), 2);
            Assert.Equal(240f, SurvivalRules.DayDurationSeconds(50), 2);
            Assert.Equal(300f, SurvivalRules.DayDurationSeconds(75), 2);
            Assert.Equal(600f, SurvivalRules.DayDurationSeconds(200), 2);
            Assert.Equal(900f, SurvivalRules.DayDurationSeconds(300), 2);
            Assert.Equal(360f, SurvivalRules.DayDurationSeconds(200, 120f, 900f, 600), 2); // bands doubled
            Assert.Equal(0.75f, SurvivalRules.DayIntensityMultiplier(50), 3);
            Assert.Equal(1.1875f, SurvivalRules.DayIntensityMultiplier(150), 3);
            Assert.Equal(2.5f, SurvivalRules.DayIntensityMultiplier(1000, 2.5f), 3);
        }

        // Rule: which events each season allows, and which biomes each event reaches.
        [Fact]
        public void SeasonAndRegionalRules()
        {
            WorldEventBase[] events = { new ThunderstormEvent(), new ToxicFogEvent(), new MagicalAuroraEvent(), new MeteorShowerEvent(), new BlizzardEvent(), new DustStormEvent() };
            string Allowed(WorldSeason s) => string.Join(",", events.Where(e => e.IsAllowedInSeason(s)).Select(e => e.Type));
            Assert.Equal("Thunderstorm,ToxicFog,MagicalAurora,MeteorShower,Blizzard,DustStorm", Allowed(WorldSeason.Unknown));
            Assert.Equal("Thunderstorm,ToxicFog,MeteorShower", Allowed(WorldSeason.Spring));
            Assert.Equal("Thunderstorm,ToxicFog,MeteorShower,DustStorm", Allowed(WorldSeason.Summer));
            Assert.Equal("Thunderstorm,ToxicFog,MagicalAurora,MeteorShower,DustStorm", Allowed(WorldSeason.Fall));
            Assert.Equal("Thunderstorm,MagicalAurora,MeteorShower,Blizzard", Allowed(WorldSeason.Winter));

            Assert.False(RegionalEventRules.Applies(WorldEventType.Blizzard, Biome.Mountain));
            Assert.True(RegionalEventRules.Applies(WorldEventType.Blizzard, Biome.DeepNorth | Biome.Mountain));
            Assert.True(RegionalEventRules.Applies(WorldEventType.DustStorm, Biome.Mistlands));
            Assert.False(RegionalEventRules.Applies(WorldEventType.Tsunami, Biome.Ocean));
            Assert.All(events, e => Assert.False(RegionalEventRules.Applies(e.Type, Biome.None)));
        }

        // After a restart on the same data folder the running event, the schedule and the history come back.
        [Fact]
        public void RestartRestoresEventAndSchedule()
        {
            using var host = new ModFixture();
            // The state is saved every 10 s: the last save before the restart is 70 s after the start.
            host.Line("wc start Thunderstorm", "wait 75");
            host.Restart();
            Assert.Contains("[Info   :WorldCataclysms] Thunderstorm: Active (110s)", host.Output.Substring(host.Output.LastIndexOf("Configuración completa cargada")));
            Assert.Contains("Thunderstorm / Active; fase=110s; próximo ciclo=2630s;", host.Line("wc status"));
            Assert.Contains("[EnvMan] environment: Clear -> WC_Thunderstorm", host.Line("wait 1"));
            Assert.Equal("0", PlayerPrefs.GetString("WC_1_RecentEvents"));
            // A saved event that is now retired is cancelled instead.
            PlayerPrefs.SetInt("WC_1_Type", (int)WorldEventType.Tsunami);
            host.Restart();
            Assert.Contains("Partida con evento retirado detectado (Tsunami, fase Active)", host.Output);
            Assert.Contains("ninguno / Idle; fase=0s; próximo ciclo=2700s", host.Line("wc status"));
        }

        // Leaving the world resets the session (PhaseChanged hears Idle, `wc` needs a world);
        // closing the game unloads the plug-in and its patches.
        [Fact]
        public void LeavingResetsAndQuitUnpatches()
        {
            using var host = new ModFixture();
            host.Line("wc start Blizzard", "wait 61");
            EventPhase? heard = null;
            WorldEventManager.Instance.PhaseChanged += (t, p) => heard = p;
            Object.Destroy(ZNet.instance);
            host.Line("wait 0.1");
            Assert.Equal((EventPhase.Idle, EventPhase.Idle), (heard, WorldEventManager.Instance.Phase));
            Assert.Null(SurvivalManager.Current);
            Assert.StartsWith("Carga un mundo antes de usar wc.", host.Line("wc status"));
            host.World.Quit();
            Assert.Null(WorldCataclysms.Plugin.Instance);
            Assert.Null(WorldEventManager.Instance);
            Assert.False(Harmony.HasAnyPatches(WorldCataclysms.Plugin.PluginGuid));
        }
    }
}
