/*
 * Carries one exposure reading for a player: shelter, wetness and cold flags, which survival
 * systems are enabled, their current values, penalty, protection and effect text, and the event
 * phase. Setters are internal, so only this assembly fills it, while other code can only read it.
 */
using WorldCataclysms.Core;

namespace WorldCataclysms.Survival
{
    public sealed class ExposureSample
    {
        public Player Player { get; internal set; }
        public bool Sheltered { get; internal set; }
        public bool Wet { get; internal set; }
        public bool Cold { get; internal set; }
        public bool Freezing { get; internal set; }
        public bool TemperatureEnabled { get; internal set; }
        public bool HydrationEnabled { get; internal set; }
        public bool AirQualityEnabled { get; internal set; }
        public float AirQuality { get; internal set; }
        public float Temperature { get; internal set; }
        public float Hydration { get; internal set; }
        public string Penalty { get; internal set; }
        public string Protection { get; internal set; }
        public string Effect { get; internal set; }
        public EventPhase Phase { get; internal set; }
    }
}
