/*
 * Adds one custom weather environment per world event type to the game's environment manager, each
 * named with a "WC_" prefix. Update watches EnvMan.instance and, once for each manager object it
 * sees, calls Register for seven event types, each with an ordered list of base environment names
 * and a tuning method. Register skips names that already exist, clones a base environment, lets
 * the tuning method overwrite its values and appends the copy. The tuning methods share the Fog
 * helper, and the tsunami and hurricane variants start from TuneThunder and then override parts of
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    internal sealed class CataclysmEnvironmentRegistry : MonoBehaviour
    {
        /// <summary>
        /// The manager the environments were last registered for; comparing it with EnvMan.instance
        /// lets registration run again when the instance becomes a different object.
        /// </summary>
        private EnvMan registeredFor;

        /// <summary>
        /// Concatenating the enum gives its member name, so Thunderstorm yields "WC_Thunderstorm".
        /// </summary>
        internal static string Name(WorldEventType type) =>
            "WC_" + type;

        private void Update()
        {
            // Runs every frame but does nothing until a manager exists, and nothing while it is
            // the one already handled.
            if (EnvMan.instance == null || registeredFor == EnvMan.instance)
                return;

            // Recorded before the Register calls, so each manager object is processed at most once
            // per change.
            registeredFor = EnvMan.instance;

            Register(
                WorldEventType.Thunderstorm,
                new[] { "ThunderStorm", "Rain" },
                TuneThunder);

            Register(
                WorldEventType.ToxicFog,
                new[] { "SwampRain", "Misty", "Rain" },
                TuneToxic);

            Register(
                WorldEventType.MagicalAurora,
                new[] { "Twilight_Clear", "Clear" },
                TuneAurora);

            Register(
                WorldEventType.MeteorShower,
                new[] { "Ashlands_RainCinder", "Ashlands_CinderRain", "Ashlands_Misty", "Clear" },
                TuneMeteor);

            Register(
                WorldEventType.Tsunami,
                new[] { "ThunderStorm", "Rain" },
                TuneTsunami);

            Register(
                WorldEventType.Hurricane,
                new[] { "ThunderStorm", "Rain" },
                TuneHurricane);

            Register(
                WorldEventType.Blizzard,
                new[] { "SnowStorm", "DeepNorth_SnowStorm", "Misty" },
                TuneBlizzard);
        }

        private static void Register(
            WorldEventType type,
            IEnumerable<string> bases,
            Action<EnvSetup> tune)
        {
            string name = Name(type);

            // This name check makes Register do nothing when an environment with the same name is
            // already in the list, so repeated runs add no duplicates.
            if (EnvMan.instance.m_environments.Any(
                    e => e != null && e.m_name == name))
            {
                return;
            }

            // The first name in bases with a matching non-null environment wins. For ToxicFog,
            // "SwampRain" is used over "Misty" when both exist. If no name matches, the first
            // non-null environment in the list is used, and from stays null only when there is
            // none.
            EnvSetup from = bases
                .Select(n => EnvMan.instance.m_environments
                    .FirstOrDefault(e => e != null && e.m_name == n))
                .FirstOrDefault(e => e != null)
                ?? EnvMan.instance.m_environments.FirstOrDefault(
                       e => e != null);

            // La aurora mágica se clona del ambiente con mayor intensidad
            // de aurora, si alguno la tiene.
            if (type == WorldEventType.MagicalAurora)
            {
                // Ranks by the larger of night and evening aurora intensity. LINQ ordering is
                // stable, so ties keep list order.
                EnvSetup aurora = EnvMan.instance.m_environments
                    .Where(e => e != null)
                    .OrderByDescending(e => Mathf.Max(
                        e.m_auroraIntensityNight,
                        e.m_auroraIntensityEvening))
                    .FirstOrDefault();

                // The aurora source replaces the chosen base only when its intensity is above
                // zero. Otherwise the base found from the name list stays.
                if (aurora != null &&
                    Mathf.Max(aurora.m_auroraIntensityNight,
                              aurora.m_auroraIntensityEvening) > 0f)
                {
                    from = aurora;
                }
            }

            if (from == null)
                return;

            // Edits go to the clone, so the base environment keeps its values.
            EnvSetup env = from.Clone();
            env.m_name = name;
            env.m_default = false;

            // Tuning runs before AppendEnvironment, so the manager receives the finished values.
            tune(env);
            EnvMan.instance.AppendEnvironment(env);

            Plugin.Log.LogInfo(
                "Ambiente " + name + " creado desde " + from.m_name + ".");
        }

        /// <summary>
        /// Uses one color and density for all four times of day. The sun-side fog color is the
        /// color scaled by 1.12, so red 0.105 becomes about 0.118.
        /// </summary>
        private static void Fog(
            EnvSetup e,
            Color color,
            float density)
        {
            e.m_fogColorDay =
            e.m_fogColorMorning =
            e.m_fogColorEvening =
            e.m_fogColorNight = color;

            e.m_fogColorSunDay =
            e.m_fogColorSunMorning =
            e.m_fogColorSunEvening =
            e.m_fogColorSunNight = color * 1.12f;

            e.m_fogDensityDay =
            e.m_fogDensityMorning =
            e.m_fogDensityEvening =
            e.m_fogDensityNight = density;
        }

        private static void TuneThunder(EnvSetup e)
        {
            Fog(e, new Color(0.105f, 0.125f, 0.18f), 0.045f);

            e.m_alwaysDark = true;
            e.m_isWet = true;
            e.m_windMin = 0.72f;
            e.m_windMax = 1f;
            e.m_lightIntensityDay = 0.35f;
            e.m_lightIntensityNight = 0.18f;
            e.m_cloudOpacityDay = e.m_cloudOpacityNight = 1f;
            // Keeps the base ambient volume when it is already above 0.9.
            e.m_ambientVol = Mathf.Max(e.m_ambientVol, 0.9f);
            e.m_rainCloudAlpha = 1f;
        }

        private static void TuneToxic(EnvSetup e)
        {
            Fog(e, new Color(0.14f, 0.44f, 0.1f), 0.11f);

            e.m_alwaysDark = true;
            e.m_isWet = true;
            e.m_windMin = 0.05f;
            e.m_windMax = 0.18f;

            e.m_ambColorDay = new Color(0.20f, 0.48f, 0.12f);
            e.m_ambColorNight = new Color(0.06f, 0.22f, 0.04f);

            e.m_sunColorDay = 
                e.m_sunColorEvening = new Color(0.40f, 0.85f, 0.20f);

            e.m_sunColorMorning =
            e.m_sunColorNight = new Color(0.25f, 0.60f, 0.12f);

            e.m_lightIntensityDay = 0.42f;
            e.m_lightIntensityNight = 0.16f;
            e.m_cloudOpacityDay = e.m_cloudOpacityNight = 0.98f;
        }

        private static void TuneMeteor(EnvSetup e)
        {
            Fog(e, new Color(0.48f, 0.14f, 0.02f), 0.055f);

            e.m_alwaysDark = true;
            e.m_windMin = 0.45f;
            e.m_windMax = 0.85f;

            e.m_ambColorDay = new Color(0.55f, 0.18f, 0.05f);
            e.m_ambColorNight = new Color(0.25f, 0.05f, 0.02f);

            e.m_sunColorDay =
            e.m_sunColorEvening = new Color(1f, 0.40f, 0.06f);

            e.m_sunColorMorning = new Color(0.90f, 0.30f, 0.04f);
            e.m_sunColorNight = new Color(0.65f, 0.15f, 0.02f);

            e.m_lightIntensityDay = 0.75f;
            e.m_lightIntensityNight = 0.38f;
            e.m_cloudOpacityDay = e.m_cloudOpacityNight = 0.95f;
            e.m_rainCloudAlpha = 1f;
        }

        private static void TuneTsunami(EnvSetup e)
        {
            // Order matters: the thunder settings are applied first, then fog and wind are
            // overwritten. Always-dark, wet and cloud values carry over from TuneThunder.
            TuneThunder(e);
            Fog(e, new Color(0.075f, 0.12f, 0.16f), 0.052f);
            e.m_windMin = 0.85f;
            e.m_windMax = 1f;
        }

        private static void TuneHurricane(EnvSetup e)
        {
            // Same pattern as the tsunami, but light intensity is also lowered below the thunder
            // values.
            TuneThunder(e);
            Fog(e, new Color(0.09f, 0.105f, 0.115f), 0.068f);
            e.m_windMin = 0.96f;
            e.m_windMax = 1f;
            e.m_lightIntensityDay = 0.22f;
            e.m_lightIntensityNight = 0.10f;
        }

        private static void TuneBlizzard(EnvSetup e)
        {
            Fog(e, new Color(0.72f, 0.79f, 0.84f), 0.12f);

            // The flag is set explicitly because the clone keeps whatever value its base had.
            e.m_alwaysDark = false;
            e.m_isCold = true;
            e.m_isFreezing = true;
            e.m_isWet = true;
            e.m_windMin = 0.92f;
            e.m_windMax = 1f;

            e.m_snowBuildup = 1f;
            e.m_lightIntensityDay = 0.48f;
            e.m_lightIntensityNight = 0.25f;
            e.m_cloudOpacityDay = e.m_cloudOpacityNight = 1f;
        }

        private static void TuneAurora(EnvSetup e)
        {
            Fog(e, new Color(0.025f, 0.065f, 0.105f), 0.012f);

            e.m_alwaysDark = false;
            e.m_windMin = 0.05f;
            e.m_windMax = 0.18f;
            e.m_cloudOpacityDay = e.m_cloudOpacityNight = 0.08f;

            e.m_auroraIntensityDay =
            e.m_auroraIntensityMorning =
            e.m_auroraIntensityEvening =
            e.m_auroraIntensityNight = 1f;

            e.m_lightIntensityDay = 0.45f;
            e.m_lightIntensityNight = 0.38f;
            // The aurora may be cloned from any environment with aurora intensity, so the cold,
            // freezing and wet flags it inherits are cleared here.
            e.m_isCold = false;
            e.m_isColdAtNight = false;
            e.m_isFreezing = false;
            e.m_isFreezingAtNight = false;
            e.m_isWet = false;
        }
    }
}
