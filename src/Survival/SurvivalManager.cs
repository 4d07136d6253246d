/*
 * Samples the local player's exposure once per second: it derives temperature, hydration and air
 * targets from biome, weather, the active world event and protection, moves the stored values
 * toward them, applies stamina, health, eitr and ship damage, and publishes an ExposureSample. The
 * three values live in static fields shared by every member; they are loaded from PlayerPrefs
 * under a world-and-player key before sampling and written back every 30 seconds and on Reset. The
 * three multiplier properties read only Current, so they lag by at most one sample and return 1
 * while no sample exists.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Core;
using WorldCataclysms.Events;

namespace WorldCataclysms.Survival
{
    public static class SurvivalManager
    {
        /// <summary>
        /// Resolved once by reflection because Resistance calls Character.GetDamageModifier by
        /// name; when it is not found the field is null and every resistance factor falls back to
        /// 1.
        /// </summary>
        private static readonly MethodInfo GetDamageModifierMethod = AccessTools.Method(typeof(Character), "GetDamageModifier");
        /// <summary>
        /// Deadlines in Time.realtimeSinceStartup seconds: sampling and damage every second, saving
        /// every 30 seconds and ship damage every 5 seconds; the default of 0 makes each one fire
        /// on its first check.
        /// </summary>
        private static float nextSample,nextDamage,nextSave,nextShipDamage;
        /// <summary>
        /// Working values on a 0 to 100 scale, with air published divided by 100; exposureSeconds
        /// grows while the player is exposed and drives the damage ramps in ExposureDamage.
        /// </summary>
        private static float temperature=55f,hydration=100f,air=100f,exposureSeconds;
        /// <summary>
        /// PlayerPrefs key prefix of the values currently held; null means nothing is loaded, so
        /// SaveExposure does nothing and the next EnsureLoaded reads fresh values.
        /// </summary>
        private static string loadedStorageKey;

        /// <summary>Latest local-player sample; null while no world/player exists.</summary>
        public static ExposureSample Current { get; private set; }

        /// <summary>Multiplicador de velocidad actual: penalizaciones físicas/aire y evento activo sin techo.</summary>
        public static float MovementMultiplier
        {
            // Order decides the result: respawn protection wins with 1.2, a missing player or one
            // outside the event's region gets only the physical penalty, Apex gear gets 1.08, and
            // only an unsheltered player in an active event gets the physical value scaled by the
            // day-intensity event factor.
            get
            {
                if(Current==null)return 1f;
                // Current.AirQuality is a 0 to 1 fraction, which matches the 0.2 and 0.45
                // thresholds inside SurvivalRules.MovementMultiplier.
                float physical=SurvivalRules.MovementMultiplier(Current.TemperatureEnabled,Current.Temperature,Current.HydrationEnabled,
                    Current.Hydration,Current.AirQualityEnabled,Current.AirQuality);
                var manager=WorldEventManager.Instance;
                var player=Current.Player;
                if(RespawnProtection.IsProtected(player))return 1.2f;
                if(manager != null && manager.Phase==EventPhase.Active)
                {
                    if(player == null || !RegionalEventRules.Affects(manager.EventType,player))return physical;
                    if(CataclysmItems.HasApexProtection(manager.EventType,player,out bool hasApex))return 1.08f;
                }
                if(manager == null || manager.Phase!=EventPhase.Active || Current.Sheltered)return physical;
                float intensity=CataclysmDayScaling.GetDayIntensity();
                return physical*CataclysmStatBalance.GetEventMovementFactor(manager.EventType,player,intensity);
            }
        }

        /// <summary>
        /// Respawn protection gives 0.85 and the aurora or Apex gear give 0.9; otherwise a physical
        /// stress term and, for an unsheltered affected player, the event cost are combined by
        /// taking the larger.
        /// </summary>
        internal static float StaminaCostMultiplier
        {
            get
            {
                if(Current==null)return 1f;
                var player=Current.Player;
                if(RespawnProtection.IsProtected(player))return 0.85f;
                var manager=WorldEventManager.Instance;
                bool active=manager!=null&&manager.Phase==EventPhase.Active&&player != null&&RegionalEventRules.Affects(manager.EventType,player);
                if(active&&manager.EventType==WorldEventType.MagicalAurora)return 0.9f;
                if(active&&CataclysmItems.HasApexProtection(manager.EventType,player,out bool hasApex))return 0.9f;
                // The factor comes from EventProtection when the event affects the player,
                // otherwise from the Wisp item, and is 1 with neither; it multiplies the penalty
                // terms below.
                float factor=active?EventProtection.PartialFactor(player,manager.EventType):player != null&&CataclysmItems.HasWispProtection(player)?ProtectionRules.WispFactor:1f;
                float intensity=CataclysmDayScaling.GetDayIntensity();
                // Any moderate stress adds 0.16 times intensity times factor, capped at 1.25:
                // intensity 1 and factor 1 give 1.16, while intensity 1.75 gives 1.28, which is
                // clamped to 1.25.
                float physical=Current.Temperature<30f || Current.Temperature>80f || Current.Hydration<35f || Current.AirQuality<0.45f ? Mathf.Clamp(1f+0.16f*intensity*factor,1f,1.25f):1f;
                return active&&!Current.Sheltered?Mathf.Max(physical,EventBalanceRules.Cost(manager.EventType,intensity,factor)):physical;
            }
        }
        /// <summary>
        /// Mirrors StaminaCostMultiplier in the opposite direction: protections raise recovery
        /// above 1, and stress or an exposed event lowers it, with the event term combined by
        /// taking the smaller value.
        /// </summary>
        internal static float RecoveryMultiplier
        {
            get
            {
                if(Current==null)return 1f;
                var player=Current.Player;
                if(RespawnProtection.IsProtected(player))return 1.35f;
                var manager=WorldEventManager.Instance;
                bool active=manager!=null&&manager.Phase==EventPhase.Active&&player != null&&RegionalEventRules.Affects(manager.EventType,player);
                if(active&&manager.EventType==WorldEventType.MagicalAurora)return 1.15f;
                if(active&&CataclysmItems.HasApexProtection(manager.EventType,player,out bool hasApex))return 1.15f;
                float factor=active?EventProtection.PartialFactor(player,manager.EventType):player != null&&CataclysmItems.HasWispProtection(player)?ProtectionRules.WispFactor:1f;
                float intensity=CataclysmDayScaling.GetDayIntensity();
                bool dangerous=Current.Temperature<15f || Current.Temperature>90f || Current.Hydration<15f || Current.AirQuality<0.2f;
                bool physicalStress=Current.Temperature<30f || Current.Temperature>80f || Current.Hydration<35f || Current.AirQuality<0.45f;
                // Dangerous levels take up to 35 percent off with a floor of 0.5, milder stress up
                // to 18 percent with a floor of 0.72; intensity 1.75 and factor 1 give 1 minus
                // 0.6125, which the floor raises to 0.5.
                float physical=dangerous?Mathf.Clamp(1f-0.35f*intensity*factor,0.5f,1f):physicalStress?Mathf.Clamp(1f-0.18f*intensity*factor,0.72f,1f):1f;
                return active&&!Current.Sheltered?Mathf.Min(physical,EventBalanceRules.Recovery(manager.EventType,intensity,factor)):physical;
            }
        }

        /// <summary>Publishes a fresh exposure sample approximately once per second.</summary>
        public static event Action<ExposureSample> ExposureUpdated;

        internal static void Reset()
        {
            // Al salir al menú persiste la exposición del jugador local; tras nueva/cargar partida
            // (mismo Player.m_localPlayer) EnsureLoaded relee los PlayerPrefs de ese mundo/personaje.
            SaveExposure();
            // Zeroing nextSample lets the first Tick after a reload sample at once instead of
            // waiting for the old deadline.
            Current=null;nextSample=exposureSeconds=0;loadedStorageKey=null;
            temperature=55f;hydration=air=100f;
        }

        /// <summary>Devuelve la exposición del jugador a valores seguros y la persiste.</summary>
        internal static void ResetExposureToSafe()
        {
            // Unlike Reset it keeps the storage key and Current, so the safe values are written to
            // the same world-and-player entry and the next sample starts from them.
            exposureSeconds=0f;
            temperature=55f;hydration=air=100f;
            SaveExposure();
        }

        /// <summary>Increases hydration after food or drink, without exceeding the safety cap.</summary>
        internal static void Rehydrate(float amount) { if(amount>0f)hydration=Mathf.Clamp(hydration+amount,0,100); }

        /// <summary>
        /// The setup steps run on every call, but the full sample runs at most once per real-time
        /// second, so every rate and drain below is an amount per sample.
        /// </summary>
        internal static void Tick(WorldEventManager manager)
        {
            var player=Player.m_localPlayer;
            // Without a local player or environment there is nothing to sample, so Current is
            // cleared and the multiplier properties return their neutral values.
            if(player==null || EnvMan.instance==null){Current=null;return;}
            RespawnProtection.TickPlayerState(player);
            // Runs before the throttle so that a change of world or character swaps in that
            // entry's stored values before they are sampled.
            EnsureLoaded(player);
            if(Time.realtimeSinceStartup<nextSample)return;
            nextSample=Time.realtimeSinceStartup+1f;
            // Resource levels are read before this sample changes anything and are handed to
            // FoodExposure.AdjustCurrentResources afterwards.
            float maxHp=player.GetMaxHealth(),hp=player.GetHealth(),maxStamina=player.GetMaxStamina(),stamina=player.GetStamina(),maxEitr=player.GetMaxEitr(),eitr=player.GetEitr();
            bool apexProtected=false;
            bool regionalEventAffects=RegionalEventRules.Affects(manager.EventType,player);
            bool respawnProtected=RespawnProtection.IsProtected(player);
            bool activeEvent=manager.Phase==EventPhase.Active&&regionalEventAffects;
            // Short-circuiting skips the call outside an affecting active event, leaving
            // apexProtected false; the returned flag counts as full shelter, while the out value
            // only selects the milder targets and mitigation below.
            bool apexProtectedEvent=activeEvent&&CataclysmItems.HasApexProtection(manager.EventType,player,out apexProtected);
            bool wispProtected=regionalEventAffects&&CataclysmItems.HasWispProtection(player);
            // A Wisp counts as Apex protection for every later check that reads apexProtected,
            // though not as shelter.
            if(wispProtected) apexProtected=true;
            bool sheltered=respawnProtected||apexProtectedEvent||EventProtection.IsSheltered(player,manager.EventType);
            // While the player is exposed to an active non-aurora event the counter grows by 1 per
            // sample, or by the Wisp factor with a Wisp; otherwise it falls by 2, so 60 exposed
            // seconds wear off in 30.
            exposureSeconds=activeEvent&&manager.EventType!=WorldEventType.MagicalAurora&&!sheltered?exposureSeconds+(wispProtected?ProtectionRules.WispFactor:1f):Mathf.Max(0f,exposureSeconds-2f);
            if(manager.TemperatureEnabled){
                // Respawn and Apex protection force 55 and the aurora 58; blizzard and meteor
                // targets apply only when unsheltered, with Wisp targets milder than Apex ones and
                // unprotected extremes of 0 and 100.
                float target=BaseTemperature(player);if(respawnProtected || apexProtectedEvent)target=55f;
                else if(activeEvent&&manager.EventType==WorldEventType.MagicalAurora)target=58f;
                else if(!sheltered&&activeEvent&&manager.EventType==WorldEventType.Blizzard)target=wispProtected?38f:apexProtected?25f:0f;
                else if(!sheltered&&activeEvent&&manager.EventType==WorldEventType.MeteorShower)target=wispProtected?68f:apexProtected?75f:100f;
                // Shelter or a nearby fire pulls the target up to 18 toward 58: a night mountain
                // base of 2 becomes 20, and an unsheltered meteor target of 100 beside a fire
                // becomes 82.
                if(sheltered||StrikeDamage.IsNearFire(player))target=Mathf.MoveTowards(target,58f,18f);
                else if(wispProtected)target=Mathf.MoveTowards(target,55f,10f);
                // The value moves at most 2.2 per sample under shelter, 1.35 in an active event
                // (0.55 with a Wisp) and 0.55 otherwise, so a blizzard needs about 41 samples to
                // pull 55 down to 0.
                temperature=Mathf.MoveTowards(temperature,target,sheltered?2.2f:activeEvent?wispProtected?0.55f:1.35f:0.55f);
            }else temperature=55f;
            if(manager.HydrationEnabled){
                // Respawn, Apex and the aurora give a flat gain of 0.12; otherwise
                // EventHydrationDelta gives 0.05 under shelter, nothing outside events, and a
                // mitigated loss during one, such as 0.5 per sample in a dust storm at mitigation
                // 1.
                float drain=respawnProtected || apexProtectedEvent || (activeEvent&&manager.EventType==WorldEventType.MagicalAurora)?0.12f:SurvivalRules.EventHydrationDelta(activeEvent,manager.EventType==WorldEventType.MeteorShower,manager.EventType==WorldEventType.DustStorm,sheltered,ProtectionRules.PartialFactor(wispProtected,apexProtected));
                // Heat above 80 adds 0.04 of loss per sample for an unsheltered player without a
                // Wisp, even when no event is active.
                if(!sheltered && !wispProtected && temperature>80f)drain-=0.04f;
                hydration=Mathf.Clamp(hydration+drain,0,100);
            }else hydration=100f;
            if(manager.AirQualityEnabled){
                // Swamp and Mistlands hold air below full even without any event.
                float target=player.GetCurrentBiome()==Heightmap.Biome.Swamp?82f:player.GetCurrentBiome()==Heightmap.Biome.Mistlands?88f:100f;
                if(respawnProtected || apexProtectedEvent || (activeEvent&&manager.EventType==WorldEventType.MagicalAurora))target=100f;
                else if(activeEvent&&manager.EventType==WorldEventType.ToxicFog&&!sheltered)target=wispProtected?72f:apexProtected?50f:5f;
                // Dust storms bring unprotected air down to 35, not to the 5 of toxic fog.
                if(activeEvent&&manager.EventType==WorldEventType.DustStorm&&!sheltered)target=wispProtected?72f:apexProtected?50f:35f;
                // Shelter restores the target to 100 after every event rule has run.
                if(sheltered)target=100f;
                // Air falls 4.5 per sample during an active event (1.5 with a Wisp) and 0.35
                // otherwise, and always recovers at 2; toxic fog takes about 22 samples to drop
                // 100 to 5.
                air=Mathf.MoveTowards(air,target,target<air?activeEvent?wispProtected?1.5f:4.5f:.35f:2f);
            }else air=100f;

            bool shelteredMagicalAurora=activeEvent&&manager.EventType==WorldEventType.MagicalAurora;
            if(shelteredMagicalAurora){
                var se=player.GetSEMan();
                // Status effects are looked up by the stable hash of their names, and both are
                // removed on every sample while the aurora lasts.
                if(se!=null){int frozen="Freezing".GetStableHashCode(),cold="Cold".GetStableHashCode();
                    if(se.HaveStatusEffect(frozen)) se.RemoveStatusEffect(frozen,true);
                    if(se.HaveStatusEffect(cold)) se.RemoveStatusEffect(cold,true);
                }
            }
            // Protection states take priority over the physiological penalty that
            // SurvivalRules.Penalty picks from the 0 to 100 values.
            string penalty=respawnProtected?"Protección Post-Muerte (10s)":apexProtectedEvent?"Ninguna (Ápex: antorcha equipada)":shelteredMagicalAurora?"Ninguna (Aurora Serena)":SurvivalRules.Penalty(manager.TemperatureEnabled,temperature,manager.HydrationEnabled,hydration,manager.AirQualityEnabled,air);
            // The rules return Ninguna when no threshold is crossed; during an affecting event
            // that text is replaced by one saying event effects still apply.
            if(penalty=="Ninguna" && activeEvent) penalty="Efectos del evento activos; sin condición fisiológica crítica";
            // Meteor exposure on the ocean or aboard a ship is flagged as mitigated, matching the
            // 0.4 ocean factor in ExposureDamage.
            bool oceanMitigated=activeEvent&&manager.EventType==WorldEventType.MeteorShower&&!sheltered&&(player.GetCurrentBiome()==Heightmap.Biome.Ocean||player.IsAttachedToShip());
            string effect=respawnProtected?"Inmunidad total post-muerte":apexProtectedEvent?"Protección completa frente al evento":wispProtected?"Wisp equipado: mitigación global del 40% frente al cataclismo; no cuenta como refugio":shelteredMagicalAurora?"Armonía de Aurora: +25% velocidad, recursos naturales x2 en su región y calma":Effect(manager,sheltered,oceanMitigated);
            // Labels follow the same priority as the penalty and effect texts; MITIGADO covers
            // ocean or ship meteor exposure and the apexProtected flag.
            string protection=respawnProtected?"RENACIDO (INMUNE)":apexProtectedEvent?"PROTEGIDO (ÁPEX: ANTORCHA EQUIPADA)":shelteredMagicalAurora?"SERENO (AURORA)":sheltered?"PROTEGIDO":wispProtected?"MITIGADO (WISP)":oceanMitigated||apexProtected?"MITIGADO":activeEvent?"EXPUESTO":"AMBIENTE";
            // The published sample counts the aurora and Apex as sheltered and reports 60 during
            // the aurora, while the stored temperature keeps moving toward its own target; Wet,
            // Cold and Freezing come from the environment only when unsheltered and outside the
            // aurora.
            Current=new ExposureSample{
                Player=player,Sheltered=sheltered||shelteredMagicalAurora||apexProtectedEvent,ApexProtected=apexProtectedEvent,Wet=!sheltered&&!shelteredMagicalAurora&&EnvMan.IsWet(),Cold=!shelteredMagicalAurora&&!sheltered&&EnvMan.IsCold(),Freezing=!shelteredMagicalAurora&&!sheltered&&EnvMan.IsFreezing(),
                TemperatureEnabled=manager.TemperatureEnabled,HydrationEnabled=manager.HydrationEnabled,AirQualityEnabled=manager.AirQualityEnabled,AirQuality=air/100f,
                Temperature=shelteredMagicalAurora?60f:temperature,Hydration=hydration,Penalty=penalty,Phase=manager.Phase,Protection=protection,Effect=effect
            };
            FoodExposure.AdjustCurrentResources(player,maxHp,hp,maxStamina,stamina,maxEitr,eitr);
            // Danger is judged on the 0 to 100 values and is always false during the aurora.
            bool dangerous=!shelteredMagicalAurora&&SurvivalRules.IsDangerous(manager.TemperatureEnabled,temperature,manager.HydrationEnabled,hydration,manager.AirQualityEnabled,air);
            // Damage has its own one-second deadline, which is checked only inside a sample.
            if(Time.realtimeSinceStartup>=nextDamage){
                nextDamage=Time.realtimeSinceStartup+1f;
                float progression=CataclysmDayScaling.GetDayIntensity();
                if(!respawnProtected && !shelteredMagicalAurora){
                    // PartialFactor turns the Wisp and Apex flags into the mitigation multiplier
                    // applied to all damage below.
                    float tuning=ProtectionRules.PartialFactor(wispProtected,apexProtected);
                    if(activeEvent&&manager.EventType==WorldEventType.DustStorm&&!sheltered){
                        // Dust storms cost stamina only through DustEffortRules, which is told
                        // whether the player is running.
                        float running=DustEffortRules.RunningFatigue(progression,tuning,player.IsRunning());
                        if(running>0f)player.UseStamina(running);
                    }
                    // Base damage is scaled by day intensity and mitigation, and Apex shelter
                    // makes it 0: toxic fog after 30 exposed seconds gives 4, unchanged at
                    // intensity 1 and tuning 1.
                    float loss=ExposureDamage(manager,player,sheltered||apexProtectedEvent,dangerous)*progression*tuning;
                    if(loss>0f){
                        // EnvironmentalDrain never takes stamina below 15, so 45 percent of the
                        // loss comes only from the part above that floor.
                        if(player.GetStamina()>15f)player.AddStamina(-SurvivalRules.EnvironmentalDrain(player.GetStamina(),loss*0.45f));
                        if(dangerous||(activeEvent&&(manager.EventType==WorldEventType.ToxicFog||manager.EventType==WorldEventType.Blizzard||manager.EventType==WorldEventType.MeteorShower))) {
                            // Dividing by tuning before the clamp applies the 0.35 to 2.2 band to
                            // the unmitigated amount, and health never goes below 18 percent of
                            // maximum; a loss of 4 at tuning 1 removes 1.12 health.
                            if(player.GetHealth()>player.GetMaxHealth()*.18f){float healthLoss=Mathf.Clamp(loss/tuning*.28f,.35f,2.2f)*tuning;player.SetHealth(Mathf.Max(player.GetMaxHealth()*.18f,player.GetHealth()-healthLoss));}
                        }
                        if(activeEvent){
                            if(manager.EventType==WorldEventType.MeteorShower||manager.EventType==WorldEventType.Thunderstorm||manager.EventType==WorldEventType.ToxicFog){
                                // Eitr is drained only above 5, by an amount clamped from 0.4 to
                                // 1.8 before mitigation, and EventBalanceRules.Drain receives 5 as
                                // its floor.
                                if(player.GetEitr()>5f)player.AddEitr(-EventBalanceRules.Drain(player.GetEitr(),Mathf.Clamp(loss/tuning*.3f,.4f,1.8f)*tuning,5f));
                            }
                        }
                    }
                }
                // Ship exposure runs on its own 5-second deadline and is not skipped by respawn
                // protection.
                if(activeEvent&&manager.EventType==WorldEventType.MeteorShower&&player.IsAttachedToShip()&&Time.realtimeSinceStartup>=nextShipDamage){nextShipDamage=Time.realtimeSinceStartup+5f;StrikeDamage.ApplyShipExposure(player,1.5f);}
            }
            // Saving is throttled to every 30 seconds; Reset and ResetExposureToSafe save at once.
            if(Time.realtimeSinceStartup>=nextSave){nextSave=Time.realtimeSinceStartup+30f;SaveExposure();}
            // Subscribers receive the same object that the multiplier properties read.
            HookDispatcher.Invoke(ExposureUpdated,Current);
        }

        /// <summary>
        /// Starts from a per-biome value, lowers it for night, cold or freezing weather, rain,
        /// water and windy sailing, then clamps it to 0 to 100; a wet Black Forest day gives 44
        /// minus 10, or 34.
        /// </summary>
        private static float BaseTemperature(Player player)
        {
            Heightmap.Biome biome=player.GetCurrentBiome();bool night=EnvMan.instance!=null&&EnvMan.IsNight();
            float value=biome switch{
                Heightmap.Biome.BlackForest=>44f,
                Heightmap.Biome.Swamp=>42f,
                Heightmap.Biome.Mountain=>12f,
                Heightmap.Biome.Plains=>night?44f:72f,
                Heightmap.Biome.Mistlands=>46f,Heightmap.Biome.AshLands=>94f,Heightmap.Biome.DeepNorth=>3f,Heightmap.Biome.Ocean=>48f,_=>55f
            };
            // Plains already has its own night value and the Ash Lands stay hot, so both skip the
            // night drop.
            if(night&&biome!=Heightmap.Biome.Plains&&biome!=Heightmap.Biome.AshLands)value-=10f;
            // Freezing and cold weather cap the value instead of subtracting, so a biome that is
            // already colder keeps its lower value.
            if(EnvMan.IsFreezing())value=Mathf.Min(value,8f);else if(EnvMan.IsCold())value=Mathf.Min(value,28f);
            if(EnvMan.IsWet())value-=10f;
            if(player.InWater())value-=12f;else if(player.IsAttachedToShip()&&EnvMan.instance.GetWindIntensity()>.65f)value-=4f;
            return Mathf.Clamp(value,0,100);
        }

        /// <summary>
        /// The key joins the world UID, or none without ZNet, with the player ID, so each character
        /// keeps separate values per world; values load only when the key changes, with defaults
        /// when nothing is stored.
        /// </summary>
        private static void EnsureLoaded(Player player)
        {
            string world=ZNet.instance!=null?ZNet.instance.GetWorldUID().ToString():"none";
            string key="WC_Exposure_"+world+"_"+player.GetPlayerID().ToString();
            if(loadedStorageKey==key)return;
            loadedStorageKey=key;
            temperature=PlayerPrefs.GetFloat(key+"_Temperature",55f);
            hydration=PlayerPrefs.GetFloat(key+"_Hydration",100f);
            air=PlayerPrefs.GetFloat(key+"_Air",100f);
        }

        /// <summary>
        /// Writes all three values and flushes PlayerPrefs to storage in one step.
        /// </summary>
        private static void SaveExposure()
        {
            if(string.IsNullOrEmpty(loadedStorageKey))return;
            PlayerPrefs.SetFloat(loadedStorageKey+"_Temperature",temperature);
            PlayerPrefs.SetFloat(loadedStorageKey+"_Hydration",hydration);
            PlayerPrefs.SetFloat(loadedStorageKey+"_Air",air);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns damage per sample before day and mitigation scaling: affecting events ramp from
        /// a base to a peak as exposureSeconds grows, dust storms and thunderstorms give 0 here,
        /// and other cases fall through to a fixed 1.25 when dangerous.
        /// </summary>
        private static float ExposureDamage(WorldEventManager manager,Player player,bool sheltered,bool dangerous)
        {
            if(player==null || sheltered)return 0f;
            if(manager.Phase==EventPhase.Active && RegionalEventRules.Affects(manager.EventType,player))
            {
                switch(manager.EventType)
                {
                    case WorldEventType.ToxicFog:return Mathf.Lerp(3f,5f,Mathf.Clamp01(exposureSeconds/60f))*Resistance(player,HitData.DamageType.Poison,.45f);
                    case WorldEventType.Blizzard:return Mathf.Lerp(4f,6f,Mathf.Clamp01(exposureSeconds/75f))*Resistance(player,HitData.DamageType.Frost,.45f);
                    case WorldEventType.MeteorShower:
                        // Ocean or ship travel cuts meteor damage to 40 percent, so 60 exposed
                        // seconds give 2.5 times 0.4, or 1, before resistance.
                        float oceanFactor=player.GetCurrentBiome()==Heightmap.Biome.Ocean||player.IsAttachedToShip()?0.4f:1f;
                        return Mathf.Lerp(1.5f,2.5f,Mathf.Clamp01(exposureSeconds/60f))*Resistance(player,HitData.DamageType.Fire,.35f)*oceanFactor;
                    case WorldEventType.DustStorm:return 0f;
                    case WorldEventType.Thunderstorm:return 0f;
                }
            }
            // The first crossed danger threshold picks the resistance type, and low hydration
            // alone gets an unmodified 1.25.
            if(!dangerous)return 0f;
            // A minimum of 0 lets frost immunity or strong frost resistance remove cold damage
            // entirely.
            if(temperature<8f)return 1.25f*Resistance(player,HitData.DamageType.Frost,0f);
            if(temperature>92f)return 1.25f*Resistance(player,HitData.DamageType.Fire,.2f);
            if(air<8f)return 1.25f*Resistance(player,HitData.DamageType.Poison,.2f);
            return 1.25f;
        }

        /// <summary>
        /// Immune and very resistant return the given minimum, resistant gives 0.65 unless the
        /// minimum is higher, weak 1.25, very weak 1.5 and anything else 1.
        /// </summary>
        private static float Resistance(Player player,HitData.DamageType type,float minimum)
        {
            if(GetDamageModifierMethod==null)return 1f;
            var modifier=(HitData.DamageModifier)GetDamageModifierMethod.Invoke(player,new object[]{type});
            switch(modifier)
            {
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.VeryResistant:return minimum;
                case HitData.DamageModifier.Resistant:return Mathf.Max(minimum,0.65f);
                case HitData.DamageModifier.Weak:return 1.25f;
                case HitData.DamageModifier.VeryWeak:return 1.5f;
                default:return 1f;
            }
        }

        /// <summary>
        /// Used only when no protection text applies; phase comes first, so warning and inactive
        /// texts show even for sheltered players, then shelter, then ocean mitigation, then a
        /// per-event description.
        /// </summary>
        private static string Effect(WorldEventManager manager,bool sheltered,bool oceanMitigated)
        {
            if(manager.Phase==EventPhase.Warning)return "Prepárate y busca refugio";
            if(manager.Phase==EventPhase.Idle)return "Condición natural del bioma";
            if(sheltered)return "El techo bloquea la exposición";
            if(oceanMitigated)return "Navegación oceánica · daño reducido 60%";
            return manager.EventType switch{
                WorldEventType.Thunderstorm=>"Rayos cercanos · daño eléctrico",
                WorldEventType.DustStorm=>"Polvo en suspensión · sed y aire viciado; busca techo, come o bebe; antorcha Ápex de Lox equipada protege",
                WorldEventType.ToxicFog=>"Veneno continuo · aire irrespirable",
                WorldEventType.MagicalAurora=>"Armonía: x2 recolección de recursos, velocidad y paz",
                WorldEventType.MeteorShower=>"Calor extremo · impactos incendiarios",
                WorldEventType.Blizzard=>"Frío y desgaste; busca techo con fuego",_=>"Exposición peligrosa"
            };
        }
    }
}
