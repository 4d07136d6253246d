/*
 * Aurora event allowed in winter, fall or an Unknown season; the client aurora visual draws only
 * while this type is requested in the active phase.
 */
using WorldCataclysms.Seasons;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Events;

public sealed class MagicalAuroraEvent : WorldEventBase
{
    public override WorldEventType Type => WorldEventType.MagicalAurora;

    public override bool IsAllowedInSeason(WorldSeason season) =>
        season == WorldSeason.Unknown ||
        season == WorldSeason.Winter ||
        season == WorldSeason.Fall;
}
