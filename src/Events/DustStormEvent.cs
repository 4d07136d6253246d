/*
 * Dust storm allowed in summer, fall or an Unknown season; it has no server tick of its own, so it
 * keeps the base class's empty begin and tick.
 */
using WorldCataclysms.Seasons;

namespace WorldCataclysms.Events;

public sealed class DustStormEvent : WorldEventBase
{
    public override WorldEventType Type => WorldEventType.DustStorm;

    public override bool IsAllowedInSeason(WorldSeason season)
    {
        return season switch
        {
            WorldSeason.Unknown => true,
            WorldSeason.Summer => true,
            WorldSeason.Fall => true,

            _ => false
        };
    }
}
