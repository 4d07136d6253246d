/*
 * Derives event strength and length from the in-game day. Each config entry is read with a
 * fallback default when it is null. Turning day scaling off replaces the day-based values with the
 * penalty multiplier alone and each event's own configured duration.
 */
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Core
{
    public static class CataclysmDayScaling
    {
        public static int GetWorldDay()
        {
            // One-based and never below 1: game day 0 reports 1, and with no EnvMan the result is
            // 1.
            return EnvMan.instance == null ? 1 : Mathf.Max(1, EnvMan.instance.GetDay() + 1);
        }

        public static float GetDayIntensity()
        {
            float penalty = ModConfig.PenaltyIntensityMultiplier != null ? ModConfig.PenaltyIntensityMultiplier.Value : 1f;
            float maxMultiplier = ModConfig.MaxProgressionIntensityMultiplier != null ? ModConfig.MaxProgressionIntensityMultiplier.Value : 1.75f;
            if (ModConfig.EnableDayScaling != null && !ModConfig.EnableDayScaling.Value) return penalty;

            return SurvivalRules.DayIntensityMultiplier(GetWorldDay(), maxMultiplier) * penalty;
        }

        public static float GetScaledDuration(WorldEventType type)
        {
            float minimum = ModConfig.MinEventDurationSeconds != null ? ModConfig.MinEventDurationSeconds.Value : 120f;
            float maximum = ModConfig.MaxEventDurationSeconds != null ? ModConfig.MaxEventDurationSeconds.Value : 900f;
            int maximumDay = ModConfig.MaxProgressionWorldDay != null ? ModConfig.MaxProgressionWorldDay.Value : 300;
            if (ModConfig.EnableDayScaling != null && !ModConfig.EnableDayScaling.Value)
            {
                EventSettings settings;
                // Falls back to 300 s when the event has no settings or no duration entry.
                return ModConfig.Events.TryGetValue(type, out settings) && settings != null && settings.Duration != null ? settings.Duration.Value : 300f;
            }
            return SurvivalRules.DayDurationSeconds(GetWorldDay(), minimum, maximum, maximumDay);
        }

        public static string GetDayBadge()
        {
            int day = GetWorldDay();
            float multiplier = GetDayIntensity();
            // E.g. day 5 at a multiplier of 1.25 gives "Día 5 (125%)".
            return string.Format("Día {0} ({1}%)", day, Mathf.RoundToInt(multiplier * 100f));
        }
    }
}
