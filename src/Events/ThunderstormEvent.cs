/*
 * Schedules lightning waves on its own timer: each due tick picks an eligible player, asks the
 * survival rules for a strike range scaled by world day, and spreads that many strikes around the
 * player in angular sectors and widening distance bands.
 */
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Core;
using WorldCataclysms.Seasons;

namespace WorldCataclysms.Events;

public sealed class ThunderstormEvent : WorldEventBase
{
    private double nextStrike;

    public override WorldEventType Type => WorldEventType.Thunderstorm;
    public override float Weight => ModConfig.Events[Type].Weight.Value;
    public override float DurationSeconds => ModConfig.Events[Type].Duration.Value;

    public override bool IsAllowedInSeason(WorldSeason season) => true;

    public override void BeginServer(double now)
    {
        nextStrike = now + ModConfig.Hazards[Type].Interval.Value;
    }

    public override void TickServer(double now, WorldEventManager manager)
    {
        if (now < nextStrike)
        {
            return;
        }

        // The next strike is scheduled before targeting, so a wave with no eligible player is
        // skipped until the next interval instead of retried every tick.
        nextStrike = now + ModConfig.Hazards[Type].Interval.Value;

        if (!EventTargeting.TryRandomPlayer(out var center))
        {
            return;
        }

        var hazard = ModConfig.Hazards[Type];

        Survival.SurvivalRules.ThunderstormStrikeRange(
            CataclysmDayScaling.GetWorldDay(),
            ModConfig.ThunderstormMinStrikesPerWave?.Value ?? 2,
            ModConfig.ThunderstormMaxStrikesPerWave?.Value ?? 10,
            ModConfig.MaxProgressionWorldDay?.Value ?? 300,
            out var minStrikes,
            out var maxStrikes);

        // Integer Random.Range excludes its upper bound, so the +1 makes maxStrikes reachable.
        var strikeCount = Random.Range(minStrikes, maxStrikes + 1);

        var radius = hazard.TargetRadius.Value;

        for (var i = 0; i < strikeCount; i++)
        {
            var target = EventTargeting.DistributedStrikeTarget(
                center,
                i,
                strikeCount,
                radius);

            manager.BroadcastHazard(Type, target, Vector3.zero, false);
        }
    }
}
