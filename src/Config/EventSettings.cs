using BepInEx.Configuration;
namespace WorldCataclysms.Config { public sealed class EventSettings{public FixedValue<bool> Enabled;public FixedValue<float> Weight;public ConfigEntry<float> Duration;public bool Implemented;} }
