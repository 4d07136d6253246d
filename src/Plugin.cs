/*
 * Boots the mod when the game loads the plugin: it binds configuration, registers an admin console
 * command, initialises items, applies every Harmony patch class in the assembly, then attaches the
 * runtime managers to the plugin's own GameObject. The nested Survival rules are pure functions
 * that turn an event type, its intensity and a mitigation or exposure factor into stamina cost and
 * recovery multipliers, movement loss and capped impact damage. Protection rules decide shelter
 * and scale exposure. Indicator helpers map temperature, hydration and air readings to debuff
 * flags, Spanish labels and advice. ExposureSample holds one player's exposure readings, and only
 * this assembly can write them.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Entities;
using Jotunn.Managers;
using WorldCataclysms.Core;
using WorldCataclysms.Config;
using WorldCataclysms.Seasons;
using WorldCataclysms.Visuals;
using BepInEx.Logging;
using System;
using System.Reflection;
using UnityEngine;

namespace WorldCataclysms
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "solrerex.worldcataclysms";
        public const string PluginName = "WorldCataclysms";
        public const string PluginVersion = "1.3.50";

        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches this instance applied.
        /// </summary>
        private Harmony patches;

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ModConfig.Bind(Config, Logger);
            CommandManager.Instance.AddConsoleCommand(new AdminCommand());
            CataclysmItems.Init();

            patches = new Harmony(PluginGuid);
            // Each type is patched inside its own try, so one broken patch class is logged and the
            // remaining classes are still patched.
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
            {
                try { patches.CreateClassProcessor(t).Patch(); }
                catch (Exception ex) { Logger.LogError($"[WorldCataclysms] Error aplicando parche Harmony en {t.FullName}: {ex}"); }
            }

            // Components are added in this order, and Unity runs each Awake as it is added; all of
            // them share the plugin GameObject's lifetime.
            gameObject.AddComponent<SeasonManager>();
            gameObject.AddComponent<WorldEventManager>();
            gameObject.AddComponent<AuroraVisual>();
            gameObject.AddComponent<NativeMeteorAssets>();
            gameObject.AddComponent<DustStormVisual>();
            gameObject.AddComponent<CreatureResponseController>();
            gameObject.AddComponent<WorldCataclysmsHud>();
            gameObject.AddComponent<PersistentHazardController>();
            gameObject.AddComponent<CataclysmEnvironmentRegistry>();

            Logger.LogInfo($"{PluginName} {PluginVersion} cargado correctamente.");
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake can throw before the Harmony instance is assigned.
            patches?.UnpatchSelf();
            // Only clears the static reference if it still points at this plugin.
            if (Instance == this) Instance = null;
        }
    }

    namespace Survival
    {
        internal static class DustEffortRules
        {
            internal const float MovementLoss = 0.22f;
            /// <summary>
            /// Negative inputs count as zero, so the cost never drops below 1; intensity 1.5 with
            /// exposure 1 gives 1.45, and intensity 3 gives 1.9, which is capped to 1.65.
            /// </summary>
            internal static float Cost(float intensity, float exposure) { return Math.Min(1.65f, 1f + .3f * Math.Max(0, intensity) * Math.Max(0, exposure)); }
            /// <summary>
            /// Recovery falls by 0.35 per unit of intensity times exposure and is floored at 0.40;
            /// intensity 1 with exposure 1 gives 0.65, and intensity 2 gives 0.30, which is raised
            /// to 0.40.
            /// </summary>
            internal static float Recovery(float intensity, float exposure) { return Math.Max(.40f, 1f - .35f * Math.Max(0, intensity) * Math.Max(0, exposure)); }
            /// <summary>
            /// Extra fatigue applies only while running; otherwise it is always zero.
            /// </summary>
            internal static float RunningFatigue(float intensity, float exposure, bool running) { return running ? 2f * Math.Max(0, intensity) * Math.Max(0, exposure) : 0f; }
        }
        internal static class EventBalanceRules
        {
            /// <summary>
            /// Maps intensity linearly into the range 0.75 to 1.25: 0 gives 0.75, 1 gives 1.0, and
            /// 2 or more gives 1.25.
            /// </summary>
            internal static float EffortIntensity(float intensity) { return Math.Max(.75f, Math.Min(1.25f, .75f + .25f * intensity)); }
            /// <summary>
            /// Fraction of movement speed removed per event; unlisted types lose nothing.
            /// </summary>
            internal static float MovementLoss(Events.WorldEventType type) { switch (type) { case Events.WorldEventType.Thunderstorm: return .15f; case Events.WorldEventType.ToxicFog: return .12f; case Events.WorldEventType.Blizzard: return .20f; case Events.WorldEventType.MeteorShower: return .08f; case Events.WorldEventType.DustStorm: return .22f; default: return 0; } }
            /// <summary>
            /// Mitigation is clamped to 0..1 and scales the surcharge, so 0 means no extra cost; a
            /// blizzard at intensity 1 with full mitigation costs 1.22. Dust storms delegate to
            /// DustEffortRules with mitigation unclamped.
            /// </summary>
            internal static float Cost(Events.WorldEventType type, float intensity, float mitigation) { switch (type) { case Events.WorldEventType.Thunderstorm: return 1f+.20f*EffortIntensity(intensity)*Math.Max(0,Math.Min(1,mitigation)); case Events.WorldEventType.Blizzard: return 1f+.22f*EffortIntensity(intensity)*Math.Max(0,Math.Min(1,mitigation)); case Events.WorldEventType.ToxicFog: return 1f+.12f*EffortIntensity(intensity)*Math.Max(0,Math.Min(1,mitigation)); case Events.WorldEventType.MeteorShower: return 1f+.10f*EffortIntensity(intensity)*Math.Max(0,Math.Min(1,mitigation)); case Events.WorldEventType.DustStorm: return DustEffortRules.Cost(intensity, mitigation); default: return 1; } }
            /// <summary>
            /// A thunderstorm at intensity 2 with full mitigation gives 1 - 0.25 × 1.25 = 0.6875.
            /// </summary>
            internal static float Recovery(Events.WorldEventType type, float intensity, float mitigation) { switch (type) { case Events.WorldEventType.Thunderstorm: return 1f-.25f*EffortIntensity(intensity)*Math.Max(0,Math.Min(1,mitigation)); case Events.WorldEventType.Blizzard: return 1f-.25f*EffortIntensity(intensity)*Math.Max(0,Math.Min(1,mitigation)); case Events.WorldEventType.ToxicFog: return 1f-.20f*EffortIntensity(intensity)*Math.Max(0,Math.Min(1,mitigation)); case Events.WorldEventType.MeteorShower: return 1f-.15f*EffortIntensity(intensity)*Math.Max(0,Math.Min(1,mitigation)); case Events.WorldEventType.DustStorm: return DustEffortRules.Recovery(intensity, mitigation); default: return 1; } }
            /// <summary>
            /// Returns zero if nominal, max health or mitigation is not positive. A meteor with
            /// nominal 100 against 200 max health at intensity 1 gives min(50, 80) = 50, and
            /// mitigation 0.5 makes that 25. A thunderstorm with nominal 100 against 100 max health
            /// at intensity 2 is capped at 30.
            /// </summary>
            internal static float Impact(Events.WorldEventType type, float nominal, float maxHealth, float intensity, float mitigation) { if (nominal <= 0 || maxHealth <= 0 || mitigation <= 0) return 0f; float nominalRate = type == Events.WorldEventType.MeteorShower ? .50f : .40f; float capRate = type == Events.WorldEventType.MeteorShower ? .40f : .30f; float intensityFactor = Math.Max(.80f, Math.Min(1.25f, intensity)); return Math.Min(nominal * nominalRate * intensityFactor, maxHealth * capRate) * Math.Max(0,Math.Min(1,mitigation)); }
            /// <summary>
            /// How much can be taken without going below the floor: current 50, floor 10 and
            /// request 60 give 40; current 5 and floor 10 give 0.
            /// </summary>
            internal static float Drain(float current, float requested, float floor) { return Math.Min(Math.Max(0,current-floor), Math.Max(0,requested)); }
        }
        internal static class ProtectionRules
        {
            /// <summary>
            /// Mutable static; WispFactor clamps it to 0..0.9, so the factor stays between 0.1 and
            /// 1, and the default gives 0.60.
            /// </summary>
            internal static float WispMitigation = 0.40f;
            internal static float WispFactor { get { return 1f - Math.Max(0, Math.Min(.90f, WispMitigation)); } }
            /// <summary>
            /// A wisp overrides partial protection; without one, partial halves exposure.
            /// </summary>
            internal static float PartialFactor(bool wisp, bool partial) { return !wisp ? (partial ? .5f : 1f) : WispFactor; }
            /// <summary>
            /// An interior always counts as shelter; cover alone counts except in a blizzard, where
            /// a nearby fire is also required.
            /// </summary>
            internal static bool Sheltered(bool interior, bool covered, bool nearFire, bool blizzard) { return interior || (covered && (!blizzard || nearFire)); }
            /// <summary>
            /// Compares squared distance against 25 and 30 units with a smoothstep between them;
            /// 27.5 units gives a squared distance of 756.25, so t ≈ 0.477 and the factor ≈ 0.466.
            /// </summary>
            internal static float MarineWaveFactor(float distanceSquared) { if (distanceSquared <= 625f) return 0f; if (distanceSquared >= 900f) return 1f; float t=(distanceSquared-625f)/275f; return t*t*(3-2*t); }
        }
        internal static class SurvivalIndicators
        {
            /// <summary>
            /// Flags combine, but cold (below 30) and heat (above 80) exclude each other;
            /// suppression clears everything.
            /// </summary>
            public static SurvivalDebuff Active(bool suppressed, float temperature, float hydration, float normalizedAir) { if (suppressed) return SurvivalDebuff.None; var d=SurvivalDebuff.None; if (temperature<30) d|=SurvivalDebuff.Cold; if (temperature>80) d|=SurvivalDebuff.Heat; if (hydration<35) d|=SurvivalDebuff.Thirst; if (normalizedAir<.45f) d|=SurvivalDebuff.ToxicAir; return d; }
            /// <summary>
            /// Expects one flag; below 15 for cold or thirst, above 85 for heat, or below 0.2 for
            /// air selects the severe label, and a combined flag value yields an empty label.
            /// </summary>
            public static string Name(SurvivalDebuff kind, float temperature, float hydration, float air)
            { switch(kind){case SurvivalDebuff.Cold:return temperature<15?"Hipotermia":"Frío · exposición";case SurvivalDebuff.Heat:return temperature>85?"Sobrecalentamiento":"Calor · exposición";case SurvivalDebuff.Thirst:return hydration<15?"Deshidratación":"Sed · exposición";case SurvivalDebuff.ToxicAir:return air<.2f?"Aire tóxico":"Aire viciado";default:return "";} }

        /// <summary>
        /// During dust, toxic-air advice is replaced with dust-specific advice; every other case
        /// falls through to Countermeasure.
        /// </summary>
        public static string CountermeasureForEvent(SurvivalDebuff kind, bool dust) { if (dust && kind==SurvivalDebuff.ToxicAir) return "Busca techo; Wisp equipado mitiga el polvo. Equipa la antorcha Ápex de Lox con durabilidad para protegerte."; return Countermeasure(kind); }
            public static string Countermeasure(SurvivalDebuff kind)
            { switch(kind){case SurvivalDebuff.Cold:return "Busca techo con fuego o un interior; usa protección contra el frío o la Antorcha Polar Ápex.";case SurvivalDebuff.Heat:return "Busca refugio y protección contra el fuego o la Antorcha Ígnea Ápex.";case SurvivalDebuff.Thirst:return "Come o bebe para recuperar 15 puntos; el refugio recupera hidratación lentamente.";case SurvivalDebuff.ToxicAir:return "Busca refugio, Wisp como mitigación o protección Miasmática Ápex.";default:return "";} }
        }

        /// <summary>
        /// Setters are internal, so code outside the assembly can only read a sample.
        /// </summary>
        public sealed class ExposureSample
        {
            public Player Player { get; internal set; }
            public bool Sheltered { get; internal set; }
            public bool ApexProtected { get; internal set; }
            public bool Wet { get; internal set; }
            public bool Cold { get; internal set; }
            public bool Freezing { get; internal set; }
            public bool TemperatureEnabled { get; internal set; }
            public bool HydrationEnabled { get; internal set; }
            public bool AirQualityEnabled { get; internal set; }
            public float AirQuality { get; internal set; }
            public float Temperature { get; internal set; }
            public float Hydration { get; internal set; }
            public string Penalty { get; internal set; }
            public string Protection { get; internal set; }
            public string Effect { get; internal set; }
            public WorldCataclysms.Core.EventPhase Phase { get; internal set; }
        }
    }
}
