/*
 * Adds event weather environments to the game's environment manager by copying an existing
 * environment and overriding its fog, light, wind, clouds and weather flags. Update watches for
 * each new EnvMan object, then calls Register once per event type plus RegisterDust. Each one
 * picks a source environment, clones it, renames it, applies a tuning method and appends the
 * clone. The shared Fog helper fills every time-of-day slot, and tuners call it first so their
 * later assignments win. Running registration again adds nothing, because each name is checked
 * before it is added.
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
        /// Holds the EnvMan object that was last populated; when EnvMan.instance becomes a
        /// different object, registration runs again against it.
        /// </summary>
        EnvMan registeredFor;

        /// <summary>
        /// Names are the enum member's name with a WC_ prefix, so Blizzard gives WC_Blizzard;
        /// anything looking these environments up must build the name the same way.
        /// </summary>
        internal static string Name(WorldEventType type) { return "WC_" + type; }

        void Update()
        {
            // Returns while the manager is null, and also when this same manager object was
            // already populated.
            if (EnvMan.instance == null || registeredFor == EnvMan.instance) return;
            registeredFor = EnvMan.instance;
            // Each array lists candidate source environments in order of preference.
            Register(WorldEventType.Thunderstorm, new[] { "ThunderStorm", "Rain" }, TuneThunder);
            Register(WorldEventType.ToxicFog, new[] { "SwampRain", "Misty", "Rain" }, TuneToxic);
            Register(WorldEventType.MagicalAurora, new[] { "Twilight_Clear", "Clear" }, TuneAurora);
            Register(WorldEventType.MeteorShower, new[] { "Ashlands_RainCinder", "Ashlands_CinderRain", "Ashlands_Misty", "Clear" }, TuneMeteor);
            Register(WorldEventType.Blizzard, new[] { "SnowStorm", "DeepNorth_SnowStorm", "Misty" }, TuneBlizzard);
            RegisterDust();
        }

        static void Register(WorldEventType type, IEnumerable<string> bases, Action<EnvSetup> tune)
        {
            string name = Name(type);
            if (EnvMan.instance.m_environments.Any(e => e != null && e.m_name == name)) return;
            // Takes the first candidate name that exists, in the given order, and otherwise falls
            // back to the first non-null environment of any kind. Example: Blizzard with no
            // SnowStorm but with DeepNorth_SnowStorm clones DeepNorth_SnowStorm.
            EnvSetup source = bases.Select(n => EnvMan.instance.m_environments.FirstOrDefault(e => e != null && e.m_name == n))
                .FirstOrDefault(e => e != null) ?? EnvMan.instance.m_environments.FirstOrDefault(e => e != null);
            if (type == WorldEventType.MagicalAurora)
            {
                // For the aurora, strength beats the name list. Environments are ranked by the
                // larger of their night and evening aurora intensity, so one at 0.6 night outranks
                // one at 0.4 evening. If the top value is 0, the name-based source stays.
                EnvSetup aurora = EnvMan.instance.m_environments.Where(e => e != null)
                    .OrderByDescending(e => Mathf.Max(e.m_auroraIntensityNight, e.m_auroraIntensityEvening)).FirstOrDefault();
                if (aurora != null && Mathf.Max(aurora.m_auroraIntensityNight, aurora.m_auroraIntensityEvening) > 0f) source = aurora;
            }
            // An empty environment list leaves source null, and then nothing is registered for
            // this type.
            if (source == null) return;
            EnvSetup env = source.Clone(); env.m_name = name; env.m_default = false; tune(env);
            EnvMan.instance.AppendEnvironment(env);
            Plugin.Log.LogInfo("Ambiente " + name + " creado desde " + source.m_name + ".");
        }

        /// <summary>
        /// Writes one colour and one density into all four time-of-day slots, so any per-time
        /// variation in the source is lost. The sun-facing fog is 12% brighter, and Unity scales
        /// alpha too: (0.105, 0.125, 0.18, 1) becomes about (0.118, 0.14, 0.202, 1.12).
        /// </summary>
        static void Fog(EnvSetup e, Color color, float density)
        {
            e.m_fogColorDay = e.m_fogColorMorning = e.m_fogColorEvening = e.m_fogColorNight = color;
            e.m_fogColorSunDay = e.m_fogColorSunMorning = e.m_fogColorSunEvening = e.m_fogColorSunNight = color * 1.12f;
            e.m_fogDensityDay = e.m_fogDensityMorning = e.m_fogDensityEvening = e.m_fogDensityNight = density;
        }

        static void TuneThunder(EnvSetup e)
        {
            Fog(e, new Color(0.105f, 0.125f, 0.18f), 0.045f); e.m_alwaysDark = true; e.m_isWet = true;
            e.m_windMin = .72f; e.m_windMax = 1f;
            e.m_lightIntensityDay = .35f; e.m_lightIntensityNight = .18f;
            // Ambient volume is only ever raised to 0.9, never lowered, so a source at 1.0 keeps
            // 1.0.
            e.m_cloudOpacityDay = e.m_cloudOpacityNight = 1f; e.m_ambientVol = Mathf.Max(e.m_ambientVol, .9f);
            e.m_rainCloudAlpha = 1f;
        }
        static void TuneToxic(EnvSetup e)
        {
            Fog(e, new Color(.14f, .44f, .10f), .11f); e.m_alwaysDark = true; e.m_isWet = true;
            e.m_windMin = .05f; e.m_windMax = .18f;
            e.m_ambColorDay = new Color(.20f, .48f, .12f); e.m_ambColorNight = new Color(.06f, .22f, .04f);
            e.m_sunColorDay = e.m_sunColorEvening = new Color(.4f, .85f, .2f); e.m_sunColorMorning = e.m_sunColorNight = new Color(.25f, .6f, .12f);
            e.m_lightIntensityDay = .42f; e.m_lightIntensityNight = .16f; e.m_cloudOpacityDay = e.m_cloudOpacityNight = .98f;
        }
        static void TuneMeteor(EnvSetup e)
        {
            Fog(e, new Color(.48f, .14f, .02f), .055f); e.m_alwaysDark = true;
            e.m_windMin = .45f; e.m_windMax = .85f;
            e.m_ambColorDay = new Color(.55f, .18f, .05f); e.m_ambColorNight = new Color(.25f, .05f, .02f);
            e.m_sunColorDay = e.m_sunColorEvening = new Color(1f, .40f, .06f); e.m_sunColorMorning = new Color(.9f, .30f, .04f);
            e.m_sunColorNight = new Color(.65f, .15f, .02f);
            e.m_lightIntensityDay = .75f; e.m_lightIntensityNight = .38f; e.m_cloudOpacityDay = e.m_cloudOpacityNight = .95f;
            e.m_rainCloudAlpha = 1f;
        }
        static void TuneTsunami(EnvSetup e)
        {
            // Applies the thunderstorm settings first and then overrides fog and wind; the call
            // order decides which values win.
            TuneThunder(e); Fog(e, new Color(.075f,.12f,.16f), .052f); e.m_windMin=.85f; e.m_windMax=1f;
        }
        static void TuneHurricane(EnvSetup e)
        {
            TuneThunder(e); Fog(e, new Color(.09f,.105f,.115f), .068f); e.m_windMin=.96f; e.m_windMax=1f; e.m_lightIntensityDay=.22f; e.m_lightIntensityNight=.10f;
        }
        static void TuneBlizzard(EnvSetup e)
        {
            // The flags are set explicitly because the clone inherits them from whichever source
            // was found, which may be the Misty fallback.
            Fog(e, new Color(.72f,.79f,.84f), .12f); e.m_alwaysDark=false; e.m_isCold=e.m_isFreezing=e.m_isWet=true; e.m_windMin=.92f; e.m_windMax=1f;
            e.m_snowBuildup=1f; e.m_lightIntensityDay=.48f; e.m_lightIntensityNight=.25f; e.m_cloudOpacityDay=e.m_cloudOpacityNight=1f;
        }
        static void TuneAurora(EnvSetup e)
        {
            Fog(e, new Color(.025f,.065f,.105f), .012f); e.m_alwaysDark=false; e.m_windMin=.05f; e.m_windMax=.18f;
            e.m_cloudOpacityDay=e.m_cloudOpacityNight=.08f;
            e.m_auroraIntensityDay=e.m_auroraIntensityMorning=e.m_auroraIntensityEvening=e.m_auroraIntensityNight=1f;
            e.m_lightIntensityDay=.45f; e.m_lightIntensityNight=.38f;
            // Clears the cold, freezing and wet flags, because a source chosen by aurora strength
            // can carry them.
            e.m_isCold=e.m_isColdAtNight=e.m_isFreezing=e.m_isFreezingAtNight=e.m_isWet=false;
        }

        static void RegisterDust()
        {
            string name = "WC_DustStorm";
            if (EnvMan.instance.m_environments.Any(e => e != null && e.m_name == name)) return;
            // Unlike Register, there is no fallback: without an environment named Clear, no dust
            // storm is added. The name is a literal rather than built by Name.
            EnvSetup source = EnvMan.instance.m_environments.FirstOrDefault(e => e != null && e.m_name == "Clear");
            if (source == null) return;
            EnvSetup env = source.Clone(); env.m_name=name; env.m_default=false;
            // Clears the cloned scene object, the particle systems and the ambient sound fields,
            // so none of the source's effects carry over.
            env.m_envObject = null; env.m_psystems = Array.Empty<GameObject>(); env.m_ambientLoop = null; env.m_ambientList="";
            env.m_isWet = env.m_isCold = env.m_isColdAtNight = env.m_isFreezing = env.m_isFreezingAtNight = false;
            env.m_alwaysDark = false; env.m_snowBuildup = 0f; env.m_rainCloudAlpha = 0f;
            Fog(env, new Color(.64f,.37f,.18f), .038f);
            // Runs after Fog so the night slots get a darker ochre instead of the day colour that
            // Fog wrote everywhere.
            env.m_fogColorNight = new Color(.22f,.15f,.09f); env.m_fogColorSunNight = new Color(.18f,.12f,.075f);
            env.m_ambColorDay = new Color(.66f,.43f,.25f); env.m_ambColorNight = new Color(.10f,.075f,.055f);
            env.m_sunColorDay = env.m_sunColorMorning = env.m_sunColorEvening = new Color(1f,.66f,.36f);
            env.m_sunColorNight = new Color(.30f,.24f,.17f);
            env.m_lightIntensityDay=.65f; env.m_lightIntensityNight=.18f;
            env.m_windMin=.8f; env.m_windMax=1f;
            env.m_cloudOpacityDay=env.m_cloudOpacityMorning=env.m_cloudOpacityEvening=env.m_cloudOpacityNight=.9f;
            env.m_auroraIntensityDay=env.m_auroraIntensityMorning=env.m_auroraIntensityEvening=env.m_auroraIntensityNight=0f;
            EnvMan.instance.AppendEnvironment(env);
            Plugin.Log.LogInfo("Ambiente WC_DustStorm creado: niebla ocre, sin lluvia; viento y audio nativos.");
        }
    }
}
