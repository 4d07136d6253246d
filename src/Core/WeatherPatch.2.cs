/*
 * Postfix on EnvMan's environment override that substitutes the active event's weather whenever it
 * returns a non-empty name.
 */
using HarmonyLib;

namespace WorldCataclysms.Core;

/// <summary>
/// Priority.Last runs this postfix after the others, so the event weather has the final say.
/// </summary>
[HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
[HarmonyPriority(Priority.Last)]
internal static class WeatherPatch
{
    private static void Postfix(ref string __result)
    {
        string? environment = WorldEventManager.Instance?.GetWeatherOverride();
        if (!string.IsNullOrEmpty(environment)) __result = environment!;
    }
}
