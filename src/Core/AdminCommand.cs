/*
 * Registers the "wc" console command. Exactly one argument of environments, exposure, perf or
 * events, in any letter case, is answered here by printing world, player or performance data.
 * Anything else, including no arguments or extra words, goes to WorldEventManager.RunCommand once
 * the manager exists. For example "wc PERF" is handled here, while "wc perf now" is forwarded.
 */
using Jotunn.Entities;
using System;
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Core
{
    internal sealed class AdminCommand : ConsoleCommand
    {
        public override string Name { get { return "wc"; } }

        public override string Help
        {
            get
            {
                return "wc status | wc schedule | wc perf | wc events | wc start <evento> | wc stop | wc environments | wc exposure";
            }
        }

        public override void Run(string[] args)
        {
            if (args.Length == 1 && args[0].ToLowerInvariant() == "environments")
            {
                // Environment names come from EnvMan, which is only present once a world is
                // loaded.
                if (EnvMan.instance == null) { WorldEventManager.Print("Carga un mundo primero."); return; }
                foreach (EnvSetup environment in EnvMan.instance.m_environments) WorldEventManager.Print(environment.m_name);
                return;
            }

            if (args.Length == 1 && args[0].ToLowerInvariant() == "exposure")
            {
                // Without a local player the sample is null and only a short notice is printed.
                ExposureSample sample = SurvivalManager.Current;
                // Air quality is held as a fraction and printed as a percentage, e.g. 0.42 becomes
                // 42%; movement, stamina and Eitr values are multipliers printed with two
                // decimals.
                WorldEventManager.Print(sample == null ? "Sin jugador local." :
                    string.Format("Refugio={0}, lluvia={1}, temperatura={2:F0}, hidratación={3:F0}, aire={4:F0}%, penalización={5}; fase={6}; protección={7}; movimiento x{8:F2}, coste de aguante x{9:F2}, recuperación de aguante x{10:F2}, Eitr x{11:F2}; fuente={12}; {13}.",
                        sample.Sheltered, sample.Wet, sample.Temperature, sample.Hydration, sample.AirQuality * 100f, sample.Penalty, sample.Phase, sample.Protection,
                        EventProtection.PlayerMovement(sample.Player), SurvivalManager.StaminaCostMultiplier, SurvivalManager.RecoveryMultiplier,
                        CataclysmStatBalance.GetEitrRegenMultiplier(sample.Player), CataclysmItems.DescribeProtection(WorldEventManager.Instance.EventType, sample.Player), sample.Effect));
                return;
            }

            if (args.Length == 1 && args[0].ToLowerInvariant() == "perf")
            {
                int ais = BaseAI.GetAllInstances() != null ? BaseAI.GetAllInstances().Count : 0;
                int waters = WaterVolume.Instances != null ? WaterVolume.Instances.Count : 0;
                // Batch and hazard timings are printed only when diagnostics are on; otherwise a
                // note names the setting that turns them on.
                string diagnostics = ModConfig.EnableDiagnostics.Value
                    ? string.Format(", último lote IA={0:F2}ms, peligros={1:F2}ms", CreatureResponseController.LastBatchMilliseconds, PersistentHazardController.LastTickMilliseconds)
                    : ", medición temporal apagada (EnablePerformanceDiagnostics=false)";
                // The visuals figure adds live hazard visuals and lightning bolts; the batch limit
                // of 32 is fixed text.
                WorldEventManager.Print(string.Format("WC perf: IA cargada={0}, lote máximo=32, aguas cargadas={1}, aguas modificadas={2}, olas={3}, meteoritos en vuelo={4}, incendios={5}, visuales={6}, filas HUD={7}{8}.",
                    ais, waters, PersistentHazardController.TrackedWaterCount, TsunamiSystem.ActiveWaveCount, MeteorImpactSystem.PendingCount,
                    MeteorFireSystem.ActiveFireCount, Visuals.HazardVisual.LiveCount + Visuals.LightningVisual.LiveCount, WorldCataclysmsHud.VisibleRowCount, diagnostics));
                return;
            }

            if (args.Length == 1 && args[0].ToLowerInvariant() == "events")
            {
                // Lists every event type, so ModConfig.Events and ModConfig.Hazards need an entry
                // for each one.
                foreach (WorldEventType type in Enum.GetValues(typeof(WorldEventType)))
                {
                    EventSettings settings = ModConfig.Events[type];
                    WorldEventManager.Print(string.Format("{0}: enabled={1}, ambiente={2}", type,
                        settings.Enabled.Value, ModConfig.Hazards[type].Environment.Value));
                }
                return;
            }

            // Every other input, including an empty argument list, reaches this point.
            if (WorldEventManager.Instance == null) { WorldEventManager.Print("WorldCataclysms aún no está listo."); return; }
            WorldEventManager.Instance.RunCommand(args);
        }
    }
}
