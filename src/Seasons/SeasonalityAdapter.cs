/*
 * Maps the configured global keys to one season: each of the four keys is checked, and a season is
 * reported only when exactly one of them is set.
 */
using WorldCataclysms.Config;

namespace WorldCataclysms.Seasons;

/// <summary>
/// Adapts Seasonality's global keys to WorldCataclysms concepts.
/// The host can configure which key belongs to each supported season.
/// </summary>
public static class SeasonalityAdapter
{
    public static WorldSeason GetCurrentSeason()
    {
        // With the integration turned off or no zone system yet, the answer is Unknown, which most
        // events accept.
        if (!ModConfig.EnableSeasonalityIntegration.Value || ZoneSystem.instance == null)
        {
            return WorldSeason.Unknown;
        }

        var active = 0;
        var season = WorldSeason.Unknown;

        if (ZoneSystem.instance.GetGlobalKey(ModConfig.SpringKey.Value))
        {
            active++;
            season = WorldSeason.Spring;
        }

        if (ZoneSystem.instance.GetGlobalKey(ModConfig.SummerKey.Value))
        {
            active++;
            season = WorldSeason.Summer;
        }

        if (ZoneSystem.instance.GetGlobalKey(ModConfig.FallKey.Value))
        {
            active++;
            season = WorldSeason.Fall;
        }

        if (ZoneSystem.instance.GetGlobalKey(ModConfig.WinterKey.Value))
        {
            active++;
            season = WorldSeason.Winter;
        }

        // Zero or several set keys give Unknown; with Summer and Fall both set, active reaches 2
        // and the later Fall assignment is discarded.
        return active == 1 ? season : WorldSeason.Unknown;
    }
}
