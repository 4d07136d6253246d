/*
 * Tsunami event whose first pulse comes 4 after begin instead of after the configured interval,
 * while its season check rejects every season.
 */
using WorldCataclysms.Seasons;

namespace WorldCataclysms.Events;

public sealed class TsunamiEvent : PulsedWorldEvent
{
    public override WorldEventType Type => WorldEventType.Tsunami;
    protected override float InitialDelay => 4f;

    public override bool IsAllowedInSeason(WorldSeason season)
    {
        return false;
    }

    protected override void EmitPulse(Core.WorldEventManager manager)
    {
    }
}
