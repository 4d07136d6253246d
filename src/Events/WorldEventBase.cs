/*
 * Defines the event contract: a type, a weight and duration read from that type's config entry, a
 * season filter that allows everything by default, and server begin and tick hooks that do nothing
 * unless overridden.
 */
using WorldCataclysms.Config;
using WorldCataclysms.Core;
using WorldCataclysms.Seasons;

namespace WorldCataclysms.Events;

/// <summary>
/// Base class for all large-scale world events.
/// </summary>
public abstract class WorldEventBase
{
    public abstract WorldEventType Type { get; }

    public virtual float Weight => ModConfig.Events[Type].Weight.Value;
    public virtual float DurationSeconds => ModConfig.Events[Type].Duration.Value;

    public virtual bool IsAllowedInSeason(WorldSeason season) => true;

    public virtual void BeginServer(double now) { }
    public virtual void TickServer(double now, WorldEventManager manager) { }
}
