using BepInEx.Configuration;
namespace WorldCataclysms.Config { public sealed class HazardSettings{public ConfigEntry<string> Environment;public ConfigEntry<float> Interval,Radius,TargetRadius;public float PlayerDamage,CreatureDamage,NatureDamage,StructureDamage;public ConfigEntry<float> PushForce;public ConfigEntry<bool> ShelterProtects,NatureDamageEnabled,StructureDamageEnabled;} }
