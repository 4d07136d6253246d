using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Core;
using WorldCataclysms.Events;
using Xunit;

namespace WorldCataclysms.Tests
{
    // The console, the scheduler, phase messages and the weather.
    public class ConsoleAndScheduleTests
    {
        private const string Idle = "WorldCataclysms 1.3.50: ninguno / Idle; fase=0s; próximo ciclo=2700s; estación=Unknown; ambiente=\n";

        internal static string[] Lines(string text) => text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // `wc`, `wc status` and `wc schedule` print the same schedule report; other words print the usage.
        [Fact]
        public void StatusAndScheduleReport()
        {
            using var host = new ModFixture();
            Assert.StartsWith(Idle, host.Line("wc").Replace("\r", ""));
            Assert.StartsWith(Idle, host.Line("wc status").Replace("\r", ""));
            Assert.StartsWith(Idle, host.Line("wc schedule").Replace("\r", ""));
            Assert.StartsWith("Uso: wc status | wc schedule", host.Line("wc what"));
            host.Line("wc start MeteorShower", "wait 10");
            Assert.StartsWith("WorldCataclysms 1.3.50: MeteorShower / Warning; fase=50s; próximo ciclo=2690s; estación=Unknown; ambiente=WC_MeteorShower",
                host.Line("wc status"));
        }

        // `wc start` replies and warns, and refuses usage errors, retired events, a disabled mod,
        // a busy timeline and Blizzard in Mountain.
        [Fact]
        public void StartRepliesAndRefuses()
        {
            using var host = new ModFixture();
            const string usage = "Uso: wc start <Thunderstorm|ToxicFog|MagicalAurora|MeteorShower|Blizzard|DustStorm>";
            foreach (string line in new[] { "wc start", "wc start Earthquake", "wc start Thunderstorm now" })
                Assert.StartsWith(usage, host.Line(line));
            Assert.StartsWith("Tsunami ha sido retirado definitivamente", host.Line("wc start tsunami"));
            Assert.StartsWith("Hurricane ha sido retirado definitivamente", host.Line("wc start Hurricane"));
            Assert.StartsWith("Blizzard no puede iniciarse en Mountain", host.Line("biome Mountain", "wc start Blizzard"));
            ModConfig.EnableMod.Value = false;
            Assert.StartsWith("EnableMod está desactivado en el servidor.", host.Line("wc start Thunderstorm"));
            ModConfig.EnableMod.Value = true;

            string started = host.Line("wc start Thunderstorm");
            Assert.Contains("[Message] La tormenta eléctrica se aproxima en 60 segundos. Construye un techo o busca refugio.", started);
            Assert.Contains("Thunderstorm: aviso fijo 60s, duración 120s (Día 1 (55%)).", started);
            Assert.StartsWith("Espera: Warning, 60s restantes.", host.Line("wc start DustStorm"));
            // Turning the mod off live ends the warning.
            ModConfig.EnableMod.Value = false;
            Assert.Contains("[Message] La tormenta eléctrica ha terminado.", host.Line("wait 1"));
            Assert.Equal(EventPhase.Idle, WorldEventManager.Instance.Phase);
        }

        // `wc stop` ends a warning or an event and restarts the automatic cycle.
        [Fact]
        public void StopEndsTheEvent()
        {
            using var host = new ModFixture();
            Assert.StartsWith("No hay evento ni aviso activo.", host.Line("wc stop"));
            host.Line("wc start ToxicFog", "wait 100");
            string stopped = host.Line("wc stop");
            Assert.Contains("[Message] La niebla tóxica ha terminado.", stopped);
            Assert.Contains("Evento detenido; nuevo ciclo automático iniciado.", stopped);
            Assert.Contains("ninguno / Idle; fase=0s; próximo ciclo=2700s", host.Line("wc status"));
            Assert.Contains("[EnvMan] environment: WC_ToxicFog -> Clear", host.Line("wait 1"));
        }

        // `wc perf`, `wc events`, `wc environments` and `wc exposure` answer.
        [Fact]
        public void ReportCommandsAnswer()
        {
            using var host = new ModFixture();
            Assert.StartsWith("WC perf: IA cargada=2, lote máximo=32,", host.Line("wc perf"));
            Assert.Equal(8, Lines(host.Line("wc events")).Count(l => !l.StartsWith("[")));
            Assert.Equal(new[] { "ThunderStorm", "Rain", "SwampRain", "Misty", "Twilight_Clear", "Clear", "Ashlands_RainCinder", "SnowStorm",
                "WC_Thunderstorm", "WC_ToxicFog", "WC_MagicalAurora", "WC_MeteorShower", "WC_Blizzard", "WC_DustStorm" },
                Lines(host.Line("wc environments")).Where(l => !l.StartsWith("[")));
            host.Line("wc start DustStorm", "wait 70");
            string exposure = host.Line("wc exposure");
            Assert.Matches(@"^Refugio=\w+, lluvia=False, temperatura=\d+, hidratación=\d+, aire=\d+%, penalización=.*; fase=Active; protección=", exposure);
        }

        // After 2700 s the scheduler picks an event; with nothing fitting (no biome) it retries in 30 s.
        // The pick follows season (winter: no ToxicFog, no DustStorm), biome (Mountain: no Blizzard) and
        // history (not the last event), over several draws from a saved world whose cycle is due.
        [Fact]
        public void SchedulerPicksBySeasonBiomeAndHistory()
        {
            using var host = new ModFixture();
            host.Line("biome None");
            Assert.DoesNotContain("Warning", host.Line("wait 2699"));
            host.Line("wait 2");
            Assert.Contains("ninguno / Idle; fase=0s; próximo ciclo=29s", host.Line("wc status"));
            host.Line("biome Meadows");
            Assert.Contains(": Warning (60s)", host.Line("wait 30"));

            var picks = new HashSet<WorldEventType>();
            for (int seed = 1; seed <= 6; seed++)
            {
                PlayerPrefs.SetInt("WC_1_Phase", 0);
                PlayerPrefs.SetFloat("WC_1_NextEvent", 1f);
                PlayerPrefs.SetString("WC_1_RecentEvents", "3,2,0"); // MeteorShower, MagicalAurora, then Thunderstorm last
                host.Restart();
                host.Line("biome Mountain", "setkey season_winter");
                UnityEngine.Random.InitState(seed);
                host.Line("wait 2");
                Assert.Equal(EventPhase.Warning, WorldEventManager.Instance.Phase);
                picks.Add(WorldEventManager.Instance.EventType);
            }
            Assert.Equal(new[] { WorldEventType.MagicalAurora, WorldEventType.MeteorShower }, picks.OrderBy(t => t));
        }

        // Warning, active and end messages and log lines, on the event's own clock; no end
        // message on a fresh load.
        [Fact]
        public void PhaseNotifications()
        {
            using var host = new ModFixture();
            Assert.DoesNotContain("ha terminado", host.Output);
            string warning = host.Line("wc start MagicalAurora");
            Assert.Contains("[Info   :WorldCataclysms] MagicalAurora: Warning (60s); estación=Unknown", warning);
            Assert.Contains("[Message] La aurora mágica se aproxima en 60 segundos. ¡Recursos x2 activos!", warning);
            Assert.DoesNotContain("[Message]", host.Line("wait 59.9"));
            string active = host.Line("wait 0.2");
            Assert.Contains("[Info   :WorldCataclysms] MagicalAurora: Active (120s); estación=Unknown", active);
            Assert.Contains("[Message] ¡Aurora mágica! El cielo se ha transformado y los recursos se duplican.", active);
            Assert.DoesNotContain("[Message]", host.Line("wait 119.8"));
            string end = host.Line("wait 0.2");
            Assert.Contains("[Info   :WorldCataclysms] MagicalAurora: Idle (0s); estación=Unknown", end);
            Assert.Contains("[Message] La aurora mágica ha terminado.", end);
            // A manual event restarts the automatic cycle from its end.
            Assert.Contains("próximo ciclo=2700s", host.Line("wc status"));
        }

        // The six WC_* environments are cloned from the base ones and tuned.
        [Fact]
        public void EventEnvironmentsRegistered()
        {
            using var host = new ModFixture();
            Assert.Contains("Ambiente WC_Blizzard creado desde SnowStorm.", host.Output);
            Assert.Contains("Ambiente WC_DustStorm creado: niebla ocre", host.Output);
            List<EnvSetup> envs = EnvMan.instance.m_environments;
            EnvSetup Env(string name) => envs.Single(e => e.m_name == name);
            Assert.Equal(14, envs.Count);
            Assert.True(Env("WC_Blizzard").m_isFreezing && Env("WC_Blizzard").m_isWet);
            Assert.True(Env("WC_Thunderstorm").m_isWet && Env("WC_Thunderstorm").m_alwaysDark);
            Assert.False(Env("WC_DustStorm").m_isWet || Env("WC_MagicalAurora").m_isCold);
            Assert.Equal(1f, Env("WC_MagicalAurora").m_auroraIntensityNight);
            Assert.False(Env("SnowStorm").m_isWet); // the base stays as it was
        }

        // The event's weather is forced only while active and only where the event applies.
        [Fact]
        public void WeatherFollowsTheActiveEvent()
        {
            using var host = new ModFixture();
            Assert.DoesNotContain("[EnvMan]", host.Line("wc start Blizzard", "wait 59"));
            Assert.Contains("[EnvMan] environment: Clear -> WC_Blizzard", host.Line("wait 2"));
            Assert.True(EnvMan.IsFreezing());
            Assert.Contains("[EnvMan] environment: WC_Blizzard -> Clear", host.Line("biome Mountain", "wait 1"));
            Assert.Contains("[EnvMan] environment: Clear -> WC_Blizzard", host.Line("biome Swamp", "wait 1"));
            Assert.Contains("[EnvMan] environment: WC_Blizzard -> Clear", host.Line("wc stop", "wait 1"));
            Assert.False(EnvMan.IsFreezing());
        }

        // PhaseChanged subscribers hear Warning, Active and Idle; a throwing one is logged and the others still run.
        [Fact]
        public void PhaseChangedReachesEverySubscriber()
        {
            using var host = new ModFixture();
            var heard = new List<(WorldEventType, EventPhase)>();
            WorldEventManager.Instance.PhaseChanged += (t, p) => throw new InvalidOperationException("subscriber broke");
            WorldEventManager.Instance.PhaseChanged += (t, p) => heard.Add((t, p));
            string output = host.Line("wc start DustStorm", "wait 61", "wc stop");
            Assert.Equal(new[] { (WorldEventType.DustStorm, EventPhase.Warning), (WorldEventType.DustStorm, EventPhase.Active),
                (WorldEventType.DustStorm, EventPhase.Idle) }, heard);
            Assert.Equal(3, Lines(output).Count(l => l.StartsWith("[Error  :WorldCataclysms] Hook externo falló: System.InvalidOperationException: subscriber broke")));
        }

        // Rule: the timeline's phases and deadlines, with jumps across phases, refusals and restores.
        [Fact]
        public void EventTimelineRules()
        {
            var t = new EventTimeline();
            Assert.True(t.Start(100, 30, 60));
            Assert.False(t.Start(101, 30, 60));
            Assert.Equal((EventPhase.Warning, 130d, 20d), (t.Phase, t.Deadline, t.Remaining(110)));
            Assert.False(t.Advance(129.9));
            Assert.True(t.Advance(130));
            Assert.Equal((EventPhase.Active, 190d), (t.Phase, t.Deadline));
            Assert.True(t.Advance(190));
            Assert.Equal((EventPhase.Idle, 0d), (t.Phase, t.Remaining(200)));
            Assert.True(t.Start(0, 10, 20));
            Assert.True(t.Advance(500)); // one jump crosses warning and event
            Assert.Equal(EventPhase.Idle, t.Phase);
            Assert.True(t.Start(0, 0, 0.2));
            Assert.Equal((EventPhase.Active, 1d), (t.Phase, t.Deadline)); // no warning; a duration of at least 1
            Assert.True(t.Stop(0.5));
            Assert.False(t.Stop(0.6));
            t.Restore(EventPhase.Active, 1000, -5, 300);
            Assert.Equal((EventPhase.Active, 1000d, 300d), (t.Phase, t.Deadline, t.Duration));
            Assert.True(t.Advance(1000));
            t.Restore((EventPhase)7, 10, 50, 50);
            Assert.Equal((EventPhase.Idle, 0d), (t.Phase, t.Deadline));
        }
    }
}
