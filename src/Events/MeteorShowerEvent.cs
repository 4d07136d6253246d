/*
 * Each pulse picks one eligible player and drops a wave of meteor impacts around them, one hazard
 * broadcast per impact; the wave grows with world-day progression between the configured minimum
 * and maximum.
 */
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Core;
using WorldCataclysms.Seasons;
using WorldCataclysms.Events;

namespace WorldCataclysms.Events;

public sealed class MeteorShowerEvent : PulsedWorldEvent
{
    public override WorldEventType Type => WorldEventType.MeteorShower;

    public override bool IsAllowedInSeason(WorldSeason season) => true;

    protected override void EmitPulse(WorldEventManager manager)
    {
        if (!EventTargeting.TryRandomPlayer(out var center))
        {
            return;
        }

        // Fallbacks of 2, 6 and 300 apply when the config entries are null.
        var minMeteors =
            ModConfig.MeteorMinPerWave?.Value ?? 2;

        var maxMeteors =
            ModConfig.MeteorMaxPerWave?.Value ?? 6;

        var maximumDay =
            ModConfig.MaxProgressionWorldDay?.Value ?? 300;

        var progress = Survival.SurvivalRules.DayProgressionFraction(
            CataclysmDayScaling.GetWorldDay(),
            maximumDay);

        // Example: with 2 and 6 and progress 0.5 the lerp gives 4, so four meteors fall; the clamp
        // holds the rounded count inside the configured bounds.
        var meteorCount =
            Mathf.Clamp(
                Mathf.RoundToInt(Mathf.Lerp(
                    minMeteors,
                    maxMeteors,
                    progress)),
                minMeteors,
                maxMeteors);

        float radius =
            ModConfig.Hazards[Type]
                .TargetRadius
                .Value;

        for (var i = 0; i < meteorCount; i++)
        {
            // Choose impact before sending the RPC.
            var target = EventTargeting.GroundTarget(center, radius);

            manager.BroadcastHazard(
                Type,
                target,
                Vector3.zero,
                false);
        }
    }
}
