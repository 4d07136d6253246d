/*
 * Binds every setting the mod reads to the BepInEx config file, keeping them in static fields and
 * two per-event dictionaries, and migrates older files through a stored schema version. Bind must
 * run before anything reads these fields, because they stay null until it does. Event settings
 * come from looping over WorldEventType, and hazard settings are built per type by Hazard. After
 * that, version checks overwrite chosen values and save the file. Wisp mitigation is copied into
 * ProtectionRules at bind time and again whenever that entry changes.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;
namespace WorldCataclysms.Config {
public static class ModConfig {
 /// <summary>
 /// These are fixed, not configurable; 2700 seconds is the 45-minute automatic cycle, and
 /// WarningSeconds also serves as the lowest allowed minimum event duration.
 /// </summary>
 public const float WarningSeconds=60f,AutomaticEventIntervalSeconds=2700f;
 public static ConfigEntry<bool> EnableMod,EnableSeasonalityIntegration,EnableDiagnostics,AllowAllEventsInMeadows;
 /// <summary>
 /// Compile-time constants, so these features cannot be switched off from the config file.
 /// </summary>
 public const bool EnableRegionalCataclysmsOnly=true,EnableTemperature=true,EnableHydration=true,EnableAirQuality=true;
 public static ConfigEntry<bool> EnableDayScaling,ShowStatusEffectIcons;
 public static ConfigEntry<float> PenaltyIntensityMultiplier,PostDeathInvulnerabilitySeconds,MinEventDurationSeconds,MaxEventDurationSeconds;
 public static ConfigEntry<int> MaxProgressionWorldDay;
 public static ConfigEntry<float> MaxProgressionIntensityMultiplier;
 public static ConfigEntry<int> MeteorMinPerWave,MeteorMaxPerWave,ThunderstormMinStrikesPerWave,ThunderstormMaxStrikesPerWave;
 public static ConfigEntry<float> WispMitigationPercent;
 public static ConfigEntry<float> HudX,HudY,HudScale,VisualDistanceMultiplier;
 public static ConfigEntry<bool> ShowHud;
 public static ConfigEntry<string> SpringKey,SummerKey,FallKey,WinterKey;
 /// <summary>
 /// Filled only by Bind; each is cleared before refilling, so a second Bind leaves no stale
 /// entries.
 /// </summary>
 public static readonly Dictionary<WorldEventType,EventSettings> Events=new Dictionary<WorldEventType,EventSettings>();
 public static readonly Dictionary<WorldEventType,HazardSettings> Hazards=new Dictionary<WorldEventType,HazardSettings>();
 /// <summary>
 /// Binds a float whose value BepInEx restricts to the range from min to max, so out-of-range
 /// values in the file are brought back inside it.
 /// </summary>
 static ConfigEntry<float> Number(ConfigFile c,string section,string key,float value,float min,float max,string help)=>c.Bind(section,key,value,new ConfigDescription(help,new AcceptableValueRange<float>(min,max)));
 /// <summary>
 /// Default selection weights per event; Tsunami and Hurricane get 0, and any other enum value
 /// falls back to 10.
 /// </summary>
 static float Weight(WorldEventType type){switch(type){
 case WorldEventType.Thunderstorm:return 30f;case WorldEventType.ToxicFog:return 18f;case WorldEventType.MagicalAurora:return 12f;case WorldEventType.MeteorShower:return 8f;case WorldEventType.DustStorm:return 10f;case WorldEventType.Blizzard:return 24f;case WorldEventType.Tsunami:return 0f;case WorldEventType.Hurricane:return 0f;default:return 10f;
 }}
 public static void Bind(ConfigFile c,ManualLogSource log){
 // A new file also starts at 0, so fresh installs run through every migration block below.
 var version=c.Bind("General","ConfigurationVersion",0,"Versión interna del esquema. Se actualiza automáticamente.");
 // Read before any block raises the version, so the first migration can still see the old value.
 bool migrateFromInternalV1=version.Value<1;
 EnableMod=c.Bind("General","EnableMod",true,"El servidor decide eventos. Desactivar cancela también el aviso previo.");
 EnableDiagnostics=c.Bind("General","EnablePerformanceDiagnostics",false,"Mide el tiempo de los lotes para wc perf. Déjalo apagado salvo durante diagnóstico.");
 AllowAllEventsInMeadows=c.Bind("Diagnostics","AllowAllEventsInMeadows",false,"OBSOLETO: Todos los cataclismos están disponibles en todos los biomas (salvo Blizzard en Mountain). Conservado únicamente por compatibilidad.");
 EnableDayScaling=c.Bind("Progression","EnableDayScaling",true,"Escala progresivamente la duración de los eventos y sus penalizaciones/efectos conforme avanzan los días del mundo.");
 // The lower bound is WarningSeconds (60), so a minimum duration can never be shorter than the
 // warning.
 MinEventDurationSeconds=Number(c,"Progression","MinEventDurationSeconds",120f,WarningSeconds,600f,"Duración mínima de cataclismos en días iniciales (Día 1 = 120s / 2 min).");
 MaxEventDurationSeconds=Number(c,"Progression","MaxEventDurationSeconds",900f,300f,3600f,"Duración máxima de cataclismos alcanzada en días avanzados (Día 300+ = 900s / 15 min).");
 MaxProgressionWorldDay=c.Bind("Progression","MaxProgressionWorldDay",300,new ConfigDescription("Día del mundo en el que la duración e intensidad alcanzan su tope máximo.",new AcceptableValueRange<int>(100,2000)));
 PenaltyIntensityMultiplier=Number(c,"Progression","PenaltyIntensityMultiplier",1f,.25f,2.5f,"Multiplicador global de intensidad de penalizaciones de eventos (compatible con el selector de dificultad de TameMate).");
 MaxProgressionIntensityMultiplier=Number(c,"Progression","MaxProgressionIntensityMultiplier",1.75f,1f,3f,"Tope máximo del multiplicador de intensidad por progresión de días.");
 MeteorMinPerWave=c.Bind("Hazards.MeteorShower","MeteorMinPerWave",2,new ConfigDescription("Cantidad mínima de meteoros generados por oleada en días iniciales.",new AcceptableValueRange<int>(1,10)));
 MeteorMaxPerWave=c.Bind("Hazards.MeteorShower","MeteorMaxPerWave",6,new ConfigDescription("Cantidad máxima de meteoros generados por oleada en días avanzados (Día 300+).",new AcceptableValueRange<int>(2,20)));
 ThunderstormMinStrikesPerWave=c.Bind("Hazards.Thunderstorm","ThunderstormMinStrikesPerWave",2,new ConfigDescription("Cantidad mínima base de rayos generados por oleada en días iniciales (Día 1 = 2-3).",new AcceptableValueRange<int>(1,10)));
 ThunderstormMaxStrikesPerWave=c.Bind("Hazards.Thunderstorm","ThunderstormMaxStrikesPerWave",10,new ConfigDescription("Cantidad máxima de rayos generados por oleada en días avanzados (Día 300+ = 7-10).",new AcceptableValueRange<int>(3,20)));
 WispMitigationPercent=Number(c,"Survival","WispMitigationPercent",40f,10f,80f,"Porcentaje global de mitigación del Wisp contra daños y penalizaciones de cataclismos (por defecto 40%).");
 // The percent becomes a fraction: the default 40 becomes 0.4.
 ProtectionRules.WispMitigation=WispMitigationPercent.Value/100f;
 // Keeps ProtectionRules in step with in-game or file edits without needing another Bind.
 WispMitigationPercent.SettingChanged+=(sender,args)=>{ProtectionRules.WispMitigation=WispMitigationPercent.Value/100f;};
 PostDeathInvulnerabilitySeconds=Number(c,"Survival","PostDeathInvulnerabilitySeconds",10f,0f,30f,"Segundos de invulnerabilidad total para el jugador al reaparecer después de morir.");
 ShowStatusEffectIcons=c.Bind("HUD","ShowStatusEffectIcons",true,"Muestra iconos nativos de eventos, penalizaciones y protección post-muerte en la barra de estado superior (compatible con Seasonality y MyLittleUI).");
 EnableSeasonalityIntegration=c.Bind("Compatibility","EnableSeasonalityIntegration",true,"Integración opcional y de solo lectura. Sin claves todos los eventos conservan disponibilidad básica.");
 SpringKey=c.Bind("Compatibility","SpringKey","season_spring","Clave global de primavera.");
 SummerKey=c.Bind("Compatibility","SummerKey","season_summer","Clave global de verano.");
 FallKey=c.Bind("Compatibility","FallKey","season_fall","Clave global de otoño.");
 WinterKey=c.Bind("Compatibility","WinterKey","season_winter","Clave global de invierno.");
 Events.Clear();
 foreach(WorldEventType type in System.Enum.GetValues(typeof(WorldEventType))){
  string section="Event."+type;
  // Hurricane and Tsunami are marked not implemented, disabled and weighted 0, yet they still get
  // a DurationSeconds entry.
  bool future=type==WorldEventType.Hurricane||type==WorldEventType.Tsunami;
  // Enabled and Weight are plain FixedValue objects, not config entries, so users cannot change
  // them; only the duration (300–1500 s, default 300) is exposed per event.
  Events[type]=new EventSettings{Implemented=!future,Enabled=new FixedValue<bool>(!future),Weight=new FixedValue<float>(future?0f:Weight(type)),Duration=Number(c,section,"DurationSeconds",300f,300f,1500f,"Duración activa; mínimo fijo de cinco minutos y sin solapar el ciclo de treinta minutos.")};
 }
 // This step only raises the version to 1 and saves, because the enabled flags are fixed in code
 // and need no rewriting.
 if(migrateFromInternalV1){
  version.Value=1;c.Save();log.LogInfo("Configuración anterior migrada: los siete eventos de 1.0 quedaron activos.");
 }
 Hazards.Clear();
 // Argument order is interval, radius, target radius, then player, creature, nature and structure
 // damage, push force and three flags; thunderstorm strikes every 5 s within 7 m, landing up to 9
 // m from the target.
 Hazards[WorldEventType.Thunderstorm]=Hazard(c,WorldEventType.Thunderstorm,"WC_Thunderstorm",5f,7f,9f,72f,72f,55f,48f,12f,true,true,true);
 Hazards[WorldEventType.ToxicFog]=Hazard(c,WorldEventType.ToxicFog,"WC_ToxicFog",1f,0f,0f,3f,3f,0f,0f,0f,true,false,false);
 // Every damage value and the push force are zero, so the aurora's pulses deal no hazard damage.
 Hazards[WorldEventType.MagicalAurora]=Hazard(c,WorldEventType.MagicalAurora,"WC_MagicalAurora",15f,0f,0f,0f,0f,0f,0f,0f,false,false,false);
 Hazards[WorldEventType.MeteorShower]=Hazard(c,WorldEventType.MeteorShower,"WC_MeteorShower",5.5f,9f,36f,85f,85f,75f,80f,18f,true,true,true);
 Hazards[WorldEventType.Tsunami]=Hazard(c,WorldEventType.Tsunami,"WC_Tsunami",28f,0f,0f,0f,0f,0f,0f,0f,false,true,true);
 Hazards[WorldEventType.Hurricane]=Hazard(c,WorldEventType.Hurricane,"WC_Hurricane",6f,0f,0f,2.5f,3f,18f,12f,22f,true,true,true);
 Hazards[WorldEventType.DustStorm]=Hazard(c,WorldEventType.DustStorm,"WC_DustStorm",1f,0f,0f,0f,0f,0f,0f,0f,true,false,false);
 Hazards[WorldEventType.Blizzard]=Hazard(c,WorldEventType.Blizzard,"WC_Blizzard",1f,0f,0f,4f,4f,0f,0f,0f,true,false,false);
 // Runs after Hazards is filled and writes "WC_" plus the enum name into every Environment entry,
 // which replaces any custom environment a version 0 or 1 file held.
 if(version.Value<2){foreach(var item in Hazards){item.Value.Environment.Value="WC_"+item.Key;}version.Value=2;c.Save();log.LogInfo("Configuración migrada a 1.1: ambientes intensos y daño base revisado.");}
 VisualDistanceMultiplier=Number(c,"Visuals","DistanceMultiplier",1f,.5f,1.5f,"Distancia de efectos locales. Reducir ayuda a equipos con menor rendimiento.");
 HudX=Number(c,"HUD","HorizontalPosition",.78f,0f,.9f,"Posición horizontal normalizada de la lista compacta.");
 HudY=Number(c,"HUD","VerticalPosition",.28f,0f,.86f,"Posición vertical normalizada de la lista compacta.");
 HudScale=Number(c,"HUD","Scale",1f,.65f,1.5f,"Escala del panel de evento.");
 ShowHud=c.Bind("HUD","Visible",false,"Muestra textos compactos adicionales en pantalla. Por defecto desactivado para no saturar la interfaz de juego.");
 // There is no version 3 step: a file at version 2 or 3 jumps straight to 4 here, which hides the
 // HUD and sets the hurricane pulse interval to 6 s.
 if(version.Value<4){
  ShowHud.Value=false;
  HazardSettings hurricane;
  // Guarded so the interval change is skipped if the hurricane entry or its interval is absent.
  if(Hazards.TryGetValue(WorldEventType.Hurricane,out hurricane)&&hurricane.Interval!=null){hurricane.Interval.Value=6f;}
  version.Value=4;c.Save();log.LogInfo("Configuración migrada a 1.3.3: HUD minimalista limpio e intervalo de ráfagas de huracán optimizado a 6s.");
 }
 // The text is fixed and is not built from the settings that were actually loaded.
 log.LogInfo("Configuración completa cargada. Seis eventos activos, aviso fijo de 60 segundos y ciclo automático de 45 minutos.");
 }
 /// <summary>
 /// Each hazard uses its event type name as the config section; the four damage values are plain
 /// fields taken from the arguments, so they cannot be changed in the file.
 /// </summary>
 static HazardSettings Hazard(ConfigFile c,WorldEventType type,string environment,float interval,float radius,float targetRadius,float playerDamage,float creatureDamage,float natureDamage,float structureDamage,float pushForce,bool shelterProtects,bool natureEnabled,bool structureEnabled)=>new HazardSettings{Environment=c.Bind(type.ToString(),"Environment",environment,"Ambiente registrado. Vacío conserva el clima actual; si falta, el peligro sigue funcionando."),Interval=Number(c,type.ToString(),"PulseIntervalSeconds",interval,1f,300f,"Intervalo entre impactos o pulsos del peligro."),Radius=Number(c,type.ToString(),"DamageRadiusMeters",radius,0f,100f,"Radio de daño; 0 indica un pulso ambiental global."),TargetRadius=Number(c,type.ToString(),"TargetRadiusMeters",targetRadius,0f,200f,"Radio aleatorio alrededor del objetivo para impactos localizados."),PlayerDamage=playerDamage,CreatureDamage=creatureDamage,NatureDamage=natureDamage,StructureDamage=structureDamage,PushForce=Number(c,type.ToString(),"PushForce",pushForce,0f,100f,"Fuerza de empuje aplicada a personajes."),ShelterProtects=c.Bind(type.ToString(),"ShelterProtectsPlayers",shelterProtects,"Refugio o techo protege a jugadores; interiores siempre quedan excluidos."),NatureDamageEnabled=c.Bind(type.ToString(),"EnableNatureDamage",natureEnabled,"Permite daño a árboles y troncos."),StructureDamageEnabled=c.Bind(type.ToString(),"EnableStructureDamage",structureEnabled,"Permite daño a piezas construidas por jugadores.")};
}}
