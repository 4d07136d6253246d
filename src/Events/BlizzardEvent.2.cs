/*
 * Defines a pulsed world event that reports itself as a blizzard, is allowed only in winter or
 * when the season is unknown, and broadcasts a hazard at zero vectors through the manager on each
 * pulse.
 */
using WorldCataclysms.Config;
using WorldCataclysms.Core;
using WorldCataclysms.Seasons;

namespace WorldCataclysms.Events;

public sealed class BlizzardEvent : PulsedWorldEvent
{
    public override WorldEventType Type => WorldEventType.Blizzard;

    public override bool IsAllowedInSeason(WorldSeason season)
    {
        return season == WorldSeason.Unknown ||
               season == WorldSeason.Winter;
    }

    protected override void EmitPulse(WorldEventManager manager)
    {
        manager.BroadcastHazard(Type, UnityEngine.Vector3.zero, UnityEngine.Vector3.zero, true);
    }
}
