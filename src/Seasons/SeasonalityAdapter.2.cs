using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Core;

namespace WorldCataclysms.Seasons;

/// <summary>
/// Integration with Seasonality.
///
/// The current season is read from the configured global keys; the result is
/// Unknown unless exactly one season key is set.
/// </summary>
public static class SeasonalityAdapter
{
    public static WorldSeason GetCurrentSeason()
    {
        if (!ModConfig.EnableSeasonalityIntegration.Value || ZoneSystem.instance == null)
        {
            return WorldSeason.Unknown;
        }

        int activeSeasons = 0;
        WorldSeason detected = WorldSeason.Unknown;

        if (ZoneSystem.instance.GetGlobalKey(ModConfig.SpringKey.Value))
        {
            activeSeasons++;
            detected = WorldSeason.Spring;
        }

        if (ZoneSystem.instance.GetGlobalKey(ModConfig.SummerKey.Value))
        {
            activeSeasons++;
            detected = WorldSeason.Summer;
        }

        if (ZoneSystem.instance.GetGlobalKey(ModConfig.FallKey.Value))
        {
            activeSeasons++;
            detected = WorldSeason.Fall;
        }

        if (ZoneSystem.instance.GetGlobalKey(ModConfig.WinterKey.Value))
        {
            activeSeasons++;
            detected = WorldSeason.Winter;
        }

        if (activeSeasons != 1)
        {
            return WorldSeason.Unknown;
        }

        return detected;
    }

}
