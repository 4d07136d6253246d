/*
 * Tracks the local player's temperature, hydration and air quality in static state, saves it per
 * world and player in PlayerPrefs, and turns it into damage and gameplay multipliers. Tick
 * receives the world event manager, loads the stored values for the current player key, then at
 * most once per real-time second moves each value toward a target set by biome, shelter, the
 * active event and torch protection. It then builds the ExposureSample in Current, applies
 * stamina, health, eitr and ship damage, saves every 30 seconds and raises ExposureUpdated. The
 * three multiplier properties read Current and return fixed values while it is null. A Harmony
 * postfix adds hydration after a successful item consumption.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using WorldCataclysms.Core;
using WorldCataclysms.Events;

namespace WorldCataclysms.Survival;

/// <summary>
/// Calcula la exposición del jugador local (temperatura, hidratación y aire),
/// aplica su daño y expone los multiplicadores de movimiento, estamina y recuperación.
/// </summary>
public static class SurvivalManager
{
    /// <summary>
    /// Resolved once by reflection because Resistance calls Character.GetDamageModifier through
    /// Invoke; if the lookup yields null, Resistance treats every damage type as neutral.
    /// </summary>
    private static readonly MethodInfo GetDamageModifierMethod = AccessTools.Method(typeof(Character), "GetDamageModifier");

    /// <summary>
    /// Deadlines in Time.realtimeSinceStartup seconds: sampling and damage run at most once per
    /// second, saving every 30 seconds and ship damage every 5 seconds.
    /// </summary>
    private static float nextSample;
    private static float nextDamage;
    private static float nextSave;
    private static float nextShipDamage;
    /// <summary>
    /// Temperature is on a 0-100 scale with 55 as the neutral start; hydration and air are 0-100
    /// percentages. Reset, ResetExposureToSafe and EnsureLoaded fall back to these same values.
    /// </summary>
    private static float temperature = 55f;
    private static float hydration = 100f;
    private static float air = 100f;
    /// <summary>
    /// Grows by 1 per exposed sample (0.35 with the wisp torch) and shrinks by 2 per unexposed one,
    /// floored at 0; ExposureDamage ramps event damage over it. It is not written to PlayerPrefs.
    /// </summary>
    private static float exposureSeconds;
    /// <summary>
    /// PlayerPrefs key prefix of the values currently loaded; null makes SaveExposure do nothing
    /// and forces EnsureLoaded to reload.
    /// </summary>
    private static string? loadedStorageKey;

    public static event System.Action<ExposureSample?>? ExposureUpdated;
    /// <summary>
    /// Null when there is no local player or environment manager, and after Reset.
    /// </summary>
    public static ExposureSample? Current { get; private set; }
    /// <summary>
    /// Checks run in order: respawn protection gives 1.2, an active event with apex protection
    /// 1.08, and an active event outside its biomes a plain 1. Otherwise the survival factor is
    /// used, e.g. temperature 25 gives 0.9, and the event's own factor is multiplied in only while
    /// the event is active and the sample is not sheltered.
    /// </summary>
    public static float MovementMultiplier
    {
        get
        {
            if (Current == null) return 1f;
            var manager = WorldEventManager.Instance;
            var player = Current.Player;
            if (RespawnProtection.IsProtected(player)) return 1.2f;
            if (manager != null && manager.Phase == EventPhase.Active)
            {
                bool perfectProtection = CataclysmItems.HasApexProtection(manager.EventType, player, out _);
                if (perfectProtection) return 1.08f;
                if (!WorldEventManager.IsBiomeApplicable(manager.EventType, player != null ? player.GetCurrentBiome() : Heightmap.Biome.Meadows)) return 1f;
            }
            float baseFactor = SurvivalRules.MovementMultiplier(Current.TemperatureEnabled, Current.Temperature, Current.HydrationEnabled, Current.Hydration, Current.AirQualityEnabled, Current.AirQuality);
            if (manager == null || manager.Phase != EventPhase.Active || Current.Sheltered) return baseFactor;
            return baseFactor * CataclysmStatBalance.GetEventMovementFactor(manager.EventType, player, CataclysmDayScaling.GetDayIntensity());
        }
    }

    /// <summary>
    /// Saves under the old key before clearing it, so the next Tick reloads through EnsureLoaded
    /// instead of carrying one player's values to another.
    /// </summary>
    internal static void Reset()
    {
        SaveExposure();
        Current = null;
        nextSample = exposureSeconds = 0f;
        loadedStorageKey = null;
        temperature = 55f; hydration = air = 100f;
    }

    /// <summary>
    /// Unlike Reset, keeps the loaded key and Current and writes the safe values straight to
    /// PlayerPrefs; Current shows the old values until the next sample.
    /// </summary>
    internal static void ResetExposureToSafe()
    {
        exposureSeconds = 0f;
        temperature = 55f;
        hydration = 100f;
        air = 100f;
        SaveExposure();
    }

    /// <summary>
    /// Ignores zero or negative amounts and caps at 100, e.g. 90 + 15 gives 100. Nothing is saved
    /// here; the next periodic save or Reset writes it.
    /// </summary>
    internal static void Rehydrate(float amount)
    {
        if (amount <= 0f) return;
        hydration = Mathf.Clamp(hydration + amount, 0f, 100f);
    }

    internal static void Tick(WorldEventManager manager)
    {
        var player = Player.m_localPlayer;
        // Clearing Current makes the multiplier properties return their fallback values.
        if (player == null || EnvMan.instance == null) { Current = null; return; }
        // Respawn state and the storage key are handled on every call, before the one-second
        // throttle, so a new world or player reloads at once.
        RespawnProtection.TickPlayerState(player);
        EnsureLoaded(player);
        if (Time.realtimeSinceStartup < nextSample) return;
        nextSample = Time.realtimeSinceStartup + 1f;

        // Snapshot taken before this sample's damage and passed to
        // FoodExposure.AdjustCurrentResources below.
        float maximumHealth = player.GetMaxHealth();
        float health = player.GetHealth();
        float maximumStamina = player.GetMaxStamina();
        float stamina = player.GetStamina();
        float maximumEitr = player.GetMaxEitr();
        float eitr = player.GetEitr();

        // Set through HasApexProtection's out parameter, which is only called when the event
        // applies to this biome; wisp protection also forces it true, though every wisp branch
        // below is checked before hasAegis.
        bool hasAegis = false;
        // The Apex torch grants full immunity; the Wisp torch only mitigates exposure.
        bool eventHere = WorldEventManager.IsBiomeApplicable(manager.EventType, player.GetCurrentBiome());
        bool apexProtection = eventHere && CataclysmItems.HasApexProtection(manager.EventType, player, out hasAegis);
        bool wispProtection = eventHere && CataclysmItems.HasWispProtection(player);
        if (wispProtection) hasAegis = true;
        // Active means the event is running and applies to the player's current biome.
        bool active = manager.Phase == EventPhase.Active && eventHere;
        bool confirmedShelter = player.InShelter() || player.InInterior() || StrikeDamage.HasRoof(player);
        // Respawn and apex protection always count as shelter. During an active blizzard an
        // interior suffices, but a roof or shelter counts only next to a fire; in every other case
        // any confirmed shelter counts.
        bool sheltered = RespawnProtection.IsProtected(player) || apexProtection ||
            (active && manager.EventType == WorldEventType.Blizzard
                ? player.InInterior() || (confirmedShelter && StrikeDamage.IsNearFire(player))
                : confirmedShelter);
        // The aurora never adds exposure. Example: 10 unprotected exposed samples give 10, then 3
        // sheltered samples bring it to 4.
        exposureSeconds = active && manager.EventType != WorldEventType.MagicalAurora && !sheltered
            ? exposureSeconds + (wispProtection ? 0.35f : 1f)
            : Mathf.Max(0f, exposureSeconds - 2f);

        if (manager.TemperatureEnabled)
        {
            float target = BaseTemperature(player);
            // Target priority: protection pins 55, aurora 58, unsheltered blizzard 38, 25 or 0 and
            // unsheltered meteor shower 68, 75 or 100, for wisp, aegis or neither.
            if (RespawnProtection.IsProtected(player) || apexProtection) target = 55f;
            else if (active && manager.EventType == WorldEventType.MagicalAurora) target = 58f;
            else if (!sheltered && active && manager.EventType == WorldEventType.Blizzard) target = wispProtection ? 38f : hasAegis ? 25f : 0f;
            else if (active && manager.EventType == WorldEventType.MeteorShower && !sheltered)
                target = wispProtection ? 68f : hasAegis ? 75f : 100f;

            // Shelter or a nearby fire pulls the target up to 18 toward 58, the wisp up to 10
            // toward 55; e.g. an unsheltered blizzard target of 0 beside a fire becomes 18.
            if (sheltered || StrikeDamage.IsNearFire(player)) target = Mathf.MoveTowards(target, 58f, 18f);
            else if (wispProtection) target = Mathf.MoveTowards(target, 55f, 10f);

            // Step per sample: 2.2 sheltered, 1.35 exposed in an active event (0.55 with the
            // wisp), 0.55 otherwise; from 55 toward 0 an exposed player reaches 0 after 41
            // samples.
            float speed = sheltered ? 2.2f : active ? (wispProtection ? 0.55f : 1.35f) : 0.55f;
            temperature = Mathf.MoveTowards(temperature, target, speed);
        }
        else temperature = 55f;

        // Hydration has its own switch. If hydration is disabled, do not force the
        // other axes to neutral; temperature and air quality remain independent.
        bool taintProtected = RespawnProtection.IsProtected(player) || apexProtection || (active && manager.EventType == WorldEventType.MagicalAurora);

        if (manager.HydrationEnabled)
        {
            // Protection or the aurora gives a fixed +0.12 per sample; otherwise SurvivalRules
            // decides, with the wisp counted as shelter for this rate only.
            float hydrationDelta = taintProtected ? 0.12f : SurvivalRules.HydrationDelta(true, active, manager.EventType == WorldEventType.MeteorShower, sheltered || wispProtection);
            // Above 80 an unprotected player loses another 0.04; exposed in a meteor shower that
            // is -0.115 per sample, about 870 samples from 100 to 0.
            if (!sheltered && !wispProtection && temperature > 80f) hydrationDelta -= 0.04f;
            hydration = Mathf.Clamp(hydration + hydrationDelta, 0f, 100f);
        }
        else hydration = 100f;

        if (manager.AirQualityEnabled)
        {
            float baseAir = player.GetCurrentBiome() switch
            {
                Heightmap.Biome.Swamp => 82f,
                Heightmap.Biome.Mistlands => 88f,
                _ => 100f
            };

            // Toxic fog drives the target to 72, 50 or 5 for wisp, aegis or neither; shelter
            // overrides every target with 100.
            float airTarget = taintProtected ? 100f
                : active && manager.EventType == WorldEventType.ToxicFog && !sheltered ? (wispProtection ? 72f : hasAegis ? 50f : 5f)
                : baseAir;
            if (sheltered) airTarget = 100f;
            // Falling air moves 4.5 per sample in an active event (1.5 with the wisp) and 0.35
            // otherwise; rising air recovers 2. Unprotected fog takes air from 100 to 5 in 22
            // samples.
            air = Mathf.MoveTowards(air, airTarget, airTarget < air ? (active ? (wispProtection ? 1.5f : 4.5f) : 0.35f) : 2f);
        }
        else air = 100f;

        bool auroraHere = active && manager.EventType == WorldEventType.MagicalAurora;
        // During the aurora the cold status effects are removed on every sample, looked up by
        // their stable name hashes.
        if (auroraHere)
        {
            var sem = player.GetSEMan();
            if (sem != null)
            {
                int freezingHash = "Freezing".GetStableHashCode();
                int coldHash = "Cold".GetStableHashCode();
                if (sem.HaveStatusEffect(freezingHash)) sem.RemoveStatusEffect(freezingHash, true);
                if (sem.HaveStatusEffect(coldHash)) sem.RemoveStatusEffect(coldHash, true);
            }
        }

        // Each label checks respawn protection and the apex torch first; the penalty then falls to
        // SurvivalRules with air on its 0-100 scale.
        string penalty = RespawnProtection.IsProtected(player) ? "Protección Post-Muerte (10s)"
            : apexProtection ? "Ninguna (Antorcha Ápex)"
            : auroraHere ? "Ninguna (Aurora Serena)"
            : SurvivalRules.Penalty(manager.TemperatureEnabled, temperature, manager.HydrationEnabled, hydration, manager.AirQualityEnabled, air);
        // Used only for the labels; ExposureDamage applies its own 0.4 ocean factor to meteor
        // showers.
        bool oceanMitigated = active && !sheltered && (player.GetCurrentBiome() == Heightmap.Biome.Ocean || player.IsAttachedToShip());
        string effect = RespawnProtection.IsProtected(player) ? "Inmunidad total post-muerte"
            : apexProtection ? "Inmunidad total por Antorcha Ápex"
            : wispProtection ? "Luz Guía (Wisp): debufos mitigados (-65%)"
            : auroraHere ? "Armonía de Aurora: +25% Velocidad, +Eitr y tranquilidad"
            : Effect(manager, sheltered, oceanMitigated);
        // A hurricane counts as mitigated once the shield reduction exceeds 0.05.
        string protection = RespawnProtection.IsProtected(player) ? "RENACIDO (INMUNE)"
            : apexProtection ? "PROTEGIDO (ANTORCHA ÁPEX)"
            : auroraHere ? "SERENO (AURORA)"
            : sheltered ? "PROTEGIDO"
            : wispProtection ? "MITIGADO (WISP)"
            : (oceanMitigated || (active && manager.EventType == WorldEventType.Hurricane && HurricaneDefense.ShieldReduction(player) > 0.05f)) || hasAegis ? "MITIGADO"
            : active ? "EXPUESTO" : "AMBIENTE";
        // The aurora is reported as sheltered with a fixed 60 temperature, and air as a 0-1
        // fraction, the scale the multiplier properties and SurvivalRules.MovementMultiplier
        // compare against.
        Current = new ExposureSample
        {
            Player = player, Sheltered = sheltered || auroraHere,
            Wet = !sheltered && !auroraHere && EnvMan.IsWet(),
            Cold = !auroraHere && !sheltered && EnvMan.IsCold(),
            Freezing = !auroraHere && !sheltered && EnvMan.IsFreezing(),
            TemperatureEnabled = manager.TemperatureEnabled,
            HydrationEnabled = manager.HydrationEnabled,
            AirQualityEnabled = manager.AirQualityEnabled,
            AirQuality = air / 100f,
            Temperature = auroraHere ? 60f : temperature,
            Hydration = hydration,
            Penalty = penalty, Phase = manager.Phase, Protection = protection, Effect = effect
        };

        FoodExposure.AdjustCurrentResources(
            player, maximumHealth, health, maximumStamina, stamina, maximumEitr, eitr);

        // Uses the raw values, so the aurora's reported 60 does not hide a dangerous temperature;
        // the aurora itself disables the flag.
        bool dangerous = !auroraHere && SurvivalRules.IsDangerous(manager.TemperatureEnabled, temperature, manager.HydrationEnabled, hydration, manager.AirQualityEnabled, air);

        // Damage keeps its own one-second deadline, independent of the sample deadline.
        if (Time.realtimeSinceStartup >= nextDamage)
        {
            nextDamage = Time.realtimeSinceStartup + 1f;
            float eventIntensity = CataclysmDayScaling.GetDayIntensity();
            // Under the aurora stamina and, if the player has any maximum eitr, eitr are restored
            // instead of damaging.
            if (!RespawnProtection.IsProtected(player) && auroraHere)
            {
                if (player.GetMaxEitr() > 0f) player.AddEitr(3f);
                player.AddStamina(2f);
            }
            else if (!RespawnProtection.IsProtected(player))
            {
                float multiplier = wispProtection ? 0.35f : 1f;
                // Example: a blizzard after 75 exposed seconds with no frost modifier gives 6; at
                // day intensity 1 without the wisp that drains 2.7 stamina when stamina is above
                // 15.
                float damage = ExposureDamage(manager, player, sheltered, dangerous) * eventIntensity * multiplier;
                if (damage > 0f)
                {
                    if (player.GetStamina() > 15f) player.UseStamina(damage * 0.45f);
                    // Direct health damage while exposure is dangerous or a harsh event is active,
                    // never taking the player below 18% of maximum health.
                    if (dangerous || (active && (manager.EventType == WorldEventType.ToxicFog || manager.EventType == WorldEventType.Blizzard || manager.EventType == WorldEventType.MeteorShower)))
                    {
                        if (player.GetHealth() > player.GetMaxHealth() * 0.18f)
                        {
                            // Each step is 28% of the damage bounded to 0.35-2.2; damage 6 removes
                            // 1.68 health, and with maximum health 100 the player stops at 18.
                            float stepDamage = Mathf.Clamp(damage * 0.28f, 0.35f, 2.2f);
                            float nextHealth = Mathf.Max(player.GetMaxHealth() * 0.18f, player.GetHealth() - stepDamage);
                            player.SetHealth(nextHealth);
                        }
                    }
                    if (active)
                    {
                        // Eitr drain of 30% of the damage bounded to 0.4-1.8, only while eitr is
                        // above 5.
                        if (manager.EventType == WorldEventType.MeteorShower || manager.EventType == WorldEventType.None || manager.EventType == WorldEventType.ToxicFog)
                        {
                            if (player.GetEitr() > 5f) player.UseEitr(Mathf.Clamp(damage * 0.3f, 0.4f, 1.8f));
                        }
                    }
                }
            }

            // Sits outside the protection checks, so it runs whenever the meteor shower is active
            // here and the player is on a ship.
            if (active && manager.EventType == WorldEventType.MeteorShower)
            {
                // A few mounted seconds must not burn the boat down: ship damage is applied at most every 5 seconds.
                if (player.IsAttachedToShip() && Time.realtimeSinceStartup >= nextShipDamage)
                {
                    nextShipDamage = Time.realtimeSinceStartup + 5f;
                    StrikeDamage.ApplyShipExposure(player, 1.5f);
                }
            }
        }

        if (Time.realtimeSinceStartup >= nextSave)
        {
            nextSave = Time.realtimeSinceStartup + 30f;
            SaveExposure();
        }
        // Listeners get one update per sample, after damage and saving.
        HookDispatcher.Invoke(ExposureUpdated, Current);
    }

    /// <summary>
    /// Starts from a biome value, lowers it by 10 at night except in Plains (own night value) and
    /// AshLands, caps it for freezing or cold weather, then subtracts for rain and water. Example:
    /// Mountain at night, freezing and wet: 12 - 10 = 2, min 8 keeps 2, minus 10 gives -8, clamped
    /// to 0.
    /// </summary>
    private static float BaseTemperature(Player player)
    {
        var biome = player.GetCurrentBiome();
        bool night = EnvMan.instance != null && EnvMan.IsNight();
        float value = biome switch
        {
            Heightmap.Biome.BlackForest => 44f,
            Heightmap.Biome.Swamp => 42f,
            Heightmap.Biome.Mountain => 12f,
            Heightmap.Biome.Plains => night ? 44f : 72f,
            Heightmap.Biome.Mistlands => 46f,
            Heightmap.Biome.AshLands => 94f,
            Heightmap.Biome.DeepNorth => 3f,
            Heightmap.Biome.Ocean => 48f,
            _ => 55f
        };
        if (night && biome != Heightmap.Biome.Plains && biome != Heightmap.Biome.AshLands) value -= 10f;
        if (EnvMan.IsFreezing()) value = Mathf.Min(value, 8f);
        else if (EnvMan.IsCold()) value = Mathf.Min(value, 28f);
        if (EnvMan.IsWet()) value -= 10f;
        if (player.InWater()) value -= 12f;
        else if (player.IsAttachedToShip() && EnvMan.instance.GetWindIntensity() > .65f) value -= 4f;
        return Mathf.Clamp(value, 0f, 100f);
    }

    /// <summary>
    /// The key combines the world UID ("none" without a network instance) and player ID; values are
    /// read from PlayerPrefs only when that key changes.
    /// </summary>
    private static void EnsureLoaded(Player player)
    {
        // Exposure is gameplay state: persist it per world and player character.
        string worldKey = ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "none";
        string key = "WC_Exposure_" + worldKey + "_" + player.GetPlayerID().ToString();
        if (loadedStorageKey == key) return;
        loadedStorageKey = key;
        temperature = PlayerPrefs.GetFloat(key + "_Temperature", 55f);
        hydration = PlayerPrefs.GetFloat(key + "_Hydration", 100f);
        air = PlayerPrefs.GetFloat(key + "_Air", 100f);
    }

    /// <summary>
    /// Writes under the loaded key and flushes with PlayerPrefs.Save; does nothing before a load or
    /// after Reset.
    /// </summary>
    private static void SaveExposure()
    {
        if (string.IsNullOrEmpty(loadedStorageKey)) return;
        PlayerPrefs.SetFloat(loadedStorageKey + "_Temperature", temperature);
        PlayerPrefs.SetFloat(loadedStorageKey + "_Hydration", hydration);
        PlayerPrefs.SetFloat(loadedStorageKey + "_Air", air);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Protections lower the cost: 0.85 with respawn protection or no sample, and during an active
    /// event 0.8 aurora, 0.9 apex, 0.96 wisp. Temperature 30-80, hydration from 35 and air from
    /// 0.45 cost 1; otherwise 1 + 0.16 × intensity, clamped to 1.04-1.25, e.g. 1.16 at intensity 1
    /// or 1.056 with the wisp.
    /// </summary>
    internal static float StaminaCostMultiplier
    {
        get
        {
            if (Current == null || RespawnProtection.IsProtected(Current.Player)) return 0.85f;
            var manager = WorldEventManager.Instance;
            if (manager != null && manager.Phase == EventPhase.Active && Current.Player != null)
            {
                if (manager.EventType == WorldEventType.MagicalAurora) return 0.8f;
                bool magicProtection = CataclysmItems.HasApexProtection(manager.EventType, Current.Player, out _);
                if (magicProtection) return 0.9f;
                if (CataclysmItems.HasWispProtection(Current.Player)) return 0.96f;
            }
            if (Current.Temperature >= 30f && Current.Temperature <= 80f && Current.Hydration >= 35f && Current.AirQuality >= .45f) return 1f;
            float wispDiscount = Current.Player != null && CataclysmItems.HasWispProtection(Current.Player) ? .35f : 1f;
            return Mathf.Clamp(1f + .16f * CataclysmDayScaling.GetDayIntensity() * wispDiscount, 1.04f, 1.25f);
        }
    }

    /// <summary>
    /// Critical conditions use 1 - 0.35 × intensity clamped to 0.50-0.92, severe ones 1 - 0.18 ×
    /// intensity clamped to 0.72-0.95; at intensity 1 that is 0.65 and 0.82.
    /// </summary>
    internal static float RecoveryMultiplier
    {
        get
        {
            // Respawn protection and the aurora accelerate recovery.
            if (Current == null || RespawnProtection.IsProtected(Current.Player)) return 1.35f;
            var manager = WorldEventManager.Instance;
            if (manager != null && manager.Phase == EventPhase.Active && Current.Player != null)
            {
                if (manager.EventType == WorldEventType.MagicalAurora) return 1.3f;
                bool magicProtection = CataclysmItems.HasApexProtection(manager.EventType, Current.Player, out _);
                if (magicProtection) return 1.15f;
            }
            float day = CataclysmDayScaling.GetDayIntensity();
            float wispDiscount = Current.Player != null && CataclysmItems.HasWispProtection(Current.Player) ? .35f : 1f;
            if (Current.Temperature < 15f || Current.Temperature > 90f || Current.Hydration < 15f || Current.AirQuality < .2f)
                return Mathf.Clamp(1f - .35f * day * wispDiscount, .50f, .92f);
            if (Current.Temperature < 30f || Current.Temperature > 80f || Current.Hydration < 35f || Current.AirQuality < .45f)
                return Mathf.Clamp(1f - .18f * day * wispDiscount, .72f, .95f);
            return 1f;
        }
    }

    /// <summary>
    /// During the active phase listed events deal their own damage whether or not values are
    /// dangerous, ramping with exposureSeconds; other cases deal 1.25 only when dangerous, with
    /// cold checked before heat and air.
    /// </summary>
    private static float ExposureDamage(WorldEventManager manager, Player player, bool sheltered, bool dangerous)
    {
        if (player == null || sheltered) return 0f;
        if (manager.Phase == EventPhase.Active)
        {
            switch (manager.EventType)
            {
                case WorldEventType.ToxicFog: return Mathf.Lerp(3f, 5f, Mathf.Clamp01(exposureSeconds / 60f)) * Resistance(player, HitData.DamageType.Poison, .45f);
                case WorldEventType.Blizzard: return Mathf.Lerp(4f, 6f, Mathf.Clamp01(exposureSeconds / 75f)) * Resistance(player, HitData.DamageType.Frost, .45f);
                case WorldEventType.MeteorShower:
                {
                    float oceanFactor = player.GetCurrentBiome() == Heightmap.Biome.Ocean || player.IsAttachedToShip() ? .4f : 1f;
                    // Example: 30 exposed seconds on a ship gives 4.5 × fire factor × 0.4, i.e.
                    // 1.8 with no fire modifier.
                    return Mathf.Lerp(3.5f, 5.5f, Mathf.Clamp01(exposureSeconds / 60f)) * Resistance(player, HitData.DamageType.Fire, .35f) * oceanFactor;
                }
                case WorldEventType.Hurricane:
                    // Gusts are softened by the player's shield reduction.
                    return 2.5f * (1f - HurricaneDefense.ShieldReduction(player) * .7f);
                case WorldEventType.Thunderstorm:
                    return 1.5f;
            }
        }
        if (!dangerous) return 0f;
        if (temperature < 8f) return 1.25f * Resistance(player, HitData.DamageType.Frost, 0f);
        if (temperature > 92f) return 1.25f * Resistance(player, HitData.DamageType.Fire, .2f);
        if (air < 8f) return 1.25f * Resistance(player, HitData.DamageType.Poison, .2f);
        return 1.25f;
    }

    /// <summary>
    /// Immune or very resistant give the minimum, resistant 0.65 (never below the minimum), weak
    /// 1.25, very weak 1.5, anything else 1; a minimum of 0 lets frost immunity cancel cold damage.
    /// </summary>
    private static float Resistance(Player player, HitData.DamageType type, float minimum)
    {
        if (GetDamageModifierMethod == null) return 1f;

        return (HitData.DamageModifier)GetDamageModifierMethod.Invoke(player, new object[] { type }) switch
        {
            HitData.DamageModifier.Immune or HitData.DamageModifier.VeryResistant => minimum,
            HitData.DamageModifier.Resistant => Mathf.Max(minimum, .65f),
            HitData.DamageModifier.Weak => 1.25f,
            HitData.DamageModifier.VeryWeak => 1.5f,
            _ => 1f
        };
    }

    /// <summary>
    /// Phase texts come first, then shelter and ocean travel, then a per-event description.
    /// </summary>
    private static string Effect(WorldEventManager manager, bool sheltered, bool oceanMitigated)
    {
        if (manager.Phase == EventPhase.Warning) return "Prepárate y busca refugio";
        if (manager.Phase == EventPhase.None) return "Condición natural del bioma";
        if (sheltered) return "El techo bloquea la exposición";
        if (oceanMitigated) return "Navegación oceánica · daño reducido 60%";
        return manager.EventType switch
        {
            WorldEventType.Thunderstorm => "Rayos cercanos · daño eléctrico",
            WorldEventType.ToxicFog => "Veneno continuo · aire irrespirable",
            WorldEventType.MagicalAurora => "Velocidad +25% · daño causado -50%",
            WorldEventType.MeteorShower => "Calor extremo · impactos incendiarios",
            WorldEventType.Tsunami => "Sube a terreno alto · evita el agua",
            WorldEventType.Hurricane => "Movimiento -42% · viento y golpes",
            WorldEventType.Blizzard => "Movimiento -28% · frío implacable",
            _ => "Exposición peligrosa"
        };
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
internal static class HydrationConsumePatch
{
    /// <summary>
    /// Any successfully consumed item adds 15 hydration while hydration is enabled on the event
    /// manager.
    /// </summary>
    private static void Postfix(bool __result, ItemDrop.ItemData? item)
    {
        if (__result && item != null && WorldEventManager.Instance != null && WorldEventManager.Instance.HydrationEnabled)
        {
            SurvivalManager.Rehydrate(15f);
        }
    }
}
