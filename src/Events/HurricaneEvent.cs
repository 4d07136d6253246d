/*
 * Hurricane event whose season check rejects every season, Unknown included.
 */
using WorldCataclysms.Seasons;

namespace WorldCataclysms.Events;

public sealed class HurricaneEvent : PulsedWorldEvent
{
    public override WorldEventType Type => WorldEventType.Hurricane;
    public override bool IsAllowedInSeason(WorldSeason season) => false;
    protected override void EmitPulse(Core.WorldEventManager manager) { }
}
