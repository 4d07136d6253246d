/*
 * Holds the pure threshold rules behind survival exposure: movement slowdown, hydration change per
 * sample, danger, the penalty label, and two linear scalings by world day. An axis whose switch is
 * off never affects a result.
 */
namespace WorldCataclysms.Survival;

internal static class SurvivalRules
{
    public static float MovementMultiplier(
        bool temperatureEnabled,
        float temperature,
        bool hydrationEnabled,
        float hydration,
        bool airEnabled,
        float air)
    {
        // Air is a 0-1 fraction here; critical wins over severe, e.g. hydration 10 gives 0.75.
        bool critical = hydrationEnabled && hydration < 15f
            || temperatureEnabled && (temperature < 15f || temperature > 90f)
            || airEnabled && air < .2f;
        bool severe = hydrationEnabled && hydration < 35f
            || temperatureEnabled && (temperature < 30f || temperature > 80f)
            || airEnabled && air < .45f;
        return critical
            ? 0.75f
            : severe ? 0.9f : 1f;
    }

    public static float HydrationDelta(bool enabled, bool active, bool meteorShower, bool sheltered)
    {
        if (!enabled) return 0f;
        // Meteor showers dry twice as fast as other exposed events.
        if (active && meteorShower && !sheltered) return -0.075f;
        if (active && !sheltered) return -0.035f;
        // Shelter replenishes slowly.
        return sheltered ? .05f : 0f;
    }

    /// <summary>
    /// Temperature below 8 or above 92, hydration below 5, or air below 8 out of 100.
    /// </summary>
    public static bool IsDangerous(bool temperatureEnabled, float temperature, bool hydrationEnabled, float hydration, bool airEnabled, float air)
    {
        return temperatureEnabled && (temperature < 8f || temperature > 92f)
            || hydrationEnabled && hydration < 5f
            || airEnabled && air < 8f;
    }

    /// <summary>
    /// Air is on the 0-100 scale here; the first matching check wins, so cold outranks dehydration.
    /// </summary>
    public static string Penalty(bool temperatureEnabled, float temperature, bool hydrationEnabled, float hydration, bool airEnabled, float air)
    {
        if (temperatureEnabled && temperature < 15f) return "Hipotermia";
        if (temperatureEnabled && temperature > 85f) return "Sobrecalentamiento";
        if (hydrationEnabled && hydration < 15f) return "Deshidratación";
        if (airEnabled && air < 20f) return "Aire tóxico";
        if (temperatureEnabled && temperature < 30f || hydrationEnabled && hydration < 35f || airEnabled && air < 45f) return "Exposición moderada";
        return "Ninguna";
    }

    /// <summary>
    /// Linear from 0.65 on day 1 to 1.6 on day 100; day 50 gives about 1.12.
    /// </summary>
    public static float DayDurationMultiplier(int worldDay)
    {
        if (worldDay <= 1) return .65f;
        if (worldDay >= 100) return 1.6f;
        float progress = (worldDay - 1f) / 99f;
        return .65f + (1.6f - .65f) * progress;
    }

    /// <summary>
    /// Linear from 0.55 on day 1 to 1.45 on day 100; day 50 gives about 0.995.
    /// </summary>
    public static float DayIntensityMultiplier(int worldDay)
    {
        if (worldDay <= 1) return .55f;
        if (worldDay >= 100) return 1.45f;
        float progress = (worldDay - 1f) / 99f;
        return .55f + (1.45f - .55f) * progress;
    }
}
