/*
 * Blizzard allowed only in winter or an Unknown season; each pulse broadcasts a hazard with zero
 * position and direction and the final flag set, as toxic fog does.
 */
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Core;
using WorldCataclysms.Seasons;

namespace WorldCataclysms.Events;

public sealed class BlizzardEvent : PulsedWorldEvent
{
    public override WorldEventType Type => WorldEventType.Blizzard;

    public override bool IsAllowedInSeason(WorldSeason season) =>
        season == WorldSeason.Unknown ||
        season == WorldSeason.Winter;

    protected override void EmitPulse(WorldEventManager manager)
    {
        manager.BroadcastHazard(Type, Vector3.zero, Vector3.zero, true);
    }
}
