/*
 * Entry point of the mod under BepInEx. On load it binds configuration, registers an admin console
 * command, initialises the cataclysm items and applies every Harmony patch class in the assembly.
 * It then attaches the long-lived manager, HUD and visual components to its own GameObject. The
 * static Instance and Log give other code the plugin and its logger once Awake has run, and
 * OnDestroy removes the patches again.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using WorldCataclysms.Config;
using WorldCataclysms.Core;

namespace WorldCataclysms
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "solrerex.worldcataclysms";
        public const string PluginName = "WorldCataclysms";
        public const string PluginVersion = "1.3.3";

        public static Plugin Instance { get; private set; }
        public static BepInEx.Logging.ManualLogSource Log { get; private set; }
        private Harmony patches;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ModConfig.Bind(Config, Logger);
            CommandManager.Instance.AddConsoleCommand(new AdminCommand());
            CataclysmItems.Init();
            patches = new Harmony(PluginGuid);
            // Patches are applied class by class, so an exception in one class is logged and the
            // remaining classes are still patched.
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                try { patches.CreateClassProcessor(type).Patch(); }
                catch (System.Exception exception)
                { Logger.LogError($"[WorldCataclysms] Error aplicando parche Harmony en {type.FullName}: {exception}"); }
            }
            gameObject.AddComponent<Seasons.SeasonManager>();
            gameObject.AddComponent<WorldEventManager>();
            gameObject.AddComponent<Visuals.AuroraVisual>();
            gameObject.AddComponent<CreatureResponseController>();
            gameObject.AddComponent<WorldCataclysmsHud>();
            gameObject.AddComponent<PersistentHazardController>();
            gameObject.AddComponent<CataclysmEnvironmentRegistry>();
            Logger.LogInfo($"{PluginName} {PluginVersion} cargado correctamente.");
        }
        private void OnDestroy()
        {
            patches?.UnpatchSelf();
            // The static is cleared only if it still points at this instance, so a newer plugin
            // instance is not wiped out.
            if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }
}
