/*
 * Timing constants and a component whitelist for meteor visuals: a meteor lands 1.15 s after it
 * starts, and Fraction gives flight progress clamped to [0, 1], e.g. 0.575 s elapsed gives 0.5.
 */
using System;

namespace WorldCataclysms.Visuals
{
    internal static class MeteorPresentationRules
    {
        public const float FlightSeconds = 1.15f;
        public const float EffectLifetime = 12.0f;
        public const int MaxPendingImpacts = 16;

        public static float Due(float started) { return started + FlightSeconds; }
        public static bool IsDue(float now, float due) { return now >= due; }
        public static float Fraction(float elapsed) { return Math.Max(0.0f, Math.Min(1.0f, elapsed / FlightSeconds)); }

        /// <summary>
        /// Names of the components allowed to stay on visual copies; every other behaviour is
        /// removed.
        /// </summary>
        public static bool Keep(string typeName)
        {
            return typeName == "ZSFX" || typeName == "TimedDestruction" || typeName == "LightFlicker" ||
                typeName == "Billboard" || typeName == "EffectFade" || typeName == "CamShaker" ||
                typeName == "Tail" || typeName == "ParticleIntensityScaler" || typeName == "LightLod";
        }
    }
}
