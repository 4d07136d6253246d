/*
 * Runs events on a schedule: begin sets the first pulse one initial delay ahead, and a tick that
 * reaches it schedules the next pulse one interval later, then emits.
 */
using WorldCataclysms.Config;
using WorldCataclysms.Core;

namespace WorldCataclysms.Events;

public abstract class PulsedWorldEvent : WorldEventBase
{
    /// <summary>
    /// Stays 0 until BeginServer runs, so a tick before it pulses at once.
    /// </summary>
    private double nextPulse;

    protected abstract void EmitPulse(WorldEventManager manager);

    protected virtual float InitialDelay => ModConfig.Hazards[Type].Interval.Value;

    public override void BeginServer(double now)
    {
        nextPulse = now + InitialDelay;
    }

    public override void TickServer(double now, WorldEventManager manager)
    {
        if (now < nextPulse)
        {
            return;
        }

        nextPulse = now + ModConfig.Hazards[Type].Interval.Value;
        EmitPulse(manager);
    }
}
