/*
 * Decides whether an event reaches a biome, a position or a character. Applies holds the per-event
 * biome rules, and At checks a world position. Affects checks a character: it reads a player's own
 * current biome and caches other characters' biomes for half a second in a table keyed weakly by
 * character.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using WorldCataclysms.Events; using WorldCataclysms.Survival;

namespace WorldCataclysms.Core {
  internal static class RegionalEventRules {
    /// <summary>
    /// Union of the named biomes; a biome value with none of these flags never matches.
    /// </summary>
    public const Heightmap.Biome AllBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands;
    /// <summary>
    /// ConditionalWeakTable entries go away with their character, so the cache needs no cleanup.
    /// SampleFactory is stored once so GetValue does not allocate a delegate on every call.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, BiomeSample> Samples = new ConditionalWeakTable<Character, BiomeSample>();
    private static readonly ConditionalWeakTable<Character, BiomeSample>.CreateValueCallback SampleFactory = CreateSample;
    private sealed class BiomeSample { public WorldGenerator World; public float Next; public Heightmap.Biome Biome; }

    private static BiomeSample CreateSample(Character _) { return new BiomeSample(); }

    /// <summary>
    /// Thunderstorm, ToxicFog, MagicalAurora, MeteorShower and DustStorm reach every listed biome,
    /// Blizzard reaches all but Mountain, and any other type returns false. Example: Blizzard in
    /// Mountain gives Mountain &amp; allowed = 0, so the result is false.
    /// </summary>
    public static bool Applies(WorldEventType type, Heightmap.Biome biome) {
      Heightmap.Biome allowed;
      switch (type) {
        case WorldEventType.Thunderstorm: case WorldEventType.ToxicFog:
        case WorldEventType.MagicalAurora: case WorldEventType.MeteorShower:
        case WorldEventType.DustStorm: allowed = AllBiomes; break;
        case WorldEventType.Blizzard: allowed = AllBiomes & ~Heightmap.Biome.Mountain; break;
        default: return false;
      }
      return (biome & allowed) != 0;
    }

    /// <summary>
    /// Returns false inside interiors and before the world generator exists.
    /// </summary>
    public static bool At(WorldEventType type, Vector3 position) {
      return !Character.InInterior(position) && WorldGenerator.instance != null
          && Applies(type, WorldGenerator.instance.GetBiome(position));
    }

    public static bool Affects(WorldEventType type, Character character) {
      if (character == null || Character.InInterior(character.transform.position)) return false;
      var player = character as Player;
      // Players use their own current biome. Tsunami also requires the player to be in water or
      // attached to a ship.
      if (player != null) return Applies(type, player.GetCurrentBiome()) && (type != WorldEventType.Tsunami || player.InWater() || player.IsAttachedToShip());
      var world = WorldGenerator.instance; if (world == null) return false;
      var sample = Samples.GetValue(character, SampleFactory);
      // Resampled after 0.5 s or when the world generator instance changes, so a new world never
      // reuses a biome sampled in an old one.
      if (sample.World != world || Time.realtimeSinceStartup >= sample.Next) {
        sample.World = world; sample.Biome = world.GetBiome(character.transform.position); sample.Next = Time.realtimeSinceStartup + 0.5f;
      }
      return Applies(type, sample.Biome);
    }
  }
}
