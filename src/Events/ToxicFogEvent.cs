/*
 * Toxic fog allowed in every season but winter, Unknown included; its pulses broadcast a hazard
 * with no position or direction and the final flag set, matching the blizzard pulse.
 */
using UnityEngine;
using WorldCataclysms.Seasons;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Events;

public sealed class ToxicFogEvent : Events.PulsedWorldEvent
{
    public override WorldEventType Type => WorldEventType.ToxicFog;

    public override bool IsAllowedInSeason(Seasons.WorldSeason season) =>
        season == Seasons.WorldSeason.Unknown ||
        season == Seasons.WorldSeason.Spring ||
        season == Seasons.WorldSeason.Summer ||
        season == Seasons.WorldSeason.Fall;

    protected override void EmitPulse(Core.WorldEventManager manager)
    {
        manager.BroadcastHazard(Type, Vector3.zero, Vector3.zero, true);
    }
}
