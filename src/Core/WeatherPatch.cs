/*
 * Replaces the game's environment override with the active event's weather name whenever that name
 * is non-empty, running after other postfixes.
 */
namespace WorldCataclysms.Core;
using HarmonyLib; using WorldCataclysms.Events;

[HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
[HarmonyPriority(Priority.Last)]
internal static class WeatherPatch
{
    private static void Postfix(ref string __result)
    {
        string weather = WorldEventManager.Instance?.GetWeatherOverride();
        if (!string.IsNullOrEmpty(weather)) __result = weather;
    }
}
