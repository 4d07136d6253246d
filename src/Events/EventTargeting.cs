/*
 * Chooses where server-side events strike: it picks players from the network's character ZDO list,
 * filters them by regional rules or by height above sea level, and turns a chosen center into
 * ground-level points or directions. Every target point is snapped to terrain and lifted to at
 * least the water level. Player-picking calls return false when the network, zone system or event
 * manager is not ready.
 */
using System.Collections.Generic;
using UnityEngine;
using WorldCataclysms.Core;
using WorldCataclysms.Events;

namespace WorldCataclysms.Events;

/// <summary>
/// Shared coordinate and player targeting for server-owned world events.
/// Callers may pass the result to clients; local players are only a fallback.
/// </summary>
internal static class EventTargeting
{
    public static bool TryRandomPlayer(out Vector3 position)
    {
        position = Vector3.zero;
        if (ZNet.instance == null)
        {
            return false;
        }

        var players = ZNet.instance.GetAllCharacterZDOS();
        if (players.Count == 0)
        {
            return false;
        }

        // The regional check needs the manager's current event type, so without a manager no
        // player qualifies.
        var manager = WorldEventManager.Instance;
        if (manager == null)
        {
            return false;
        }

        // Scanning from a random start and wrapping with modulo tries each player once and returns
        // the first one the current event's regional rule accepts; with three players and start 2
        // the order is 2, 0, 1.
        var start = Random.Range(0, players.Count);
        for (var i = 0; i < players.Count; i++)
        {
            var candidate = players[(start + i) % players.Count].GetPosition();
            if (!RegionalEventRules.At(manager.EventType, candidate))
            {
                continue;
            }

            position = candidate;
            return true;
        }

        return false;
    }

    public static bool TryRandomCoastalPlayer(out Vector3 position)
    {
        position = Vector3.zero;

        if (ZNet.instance == null || ZoneSystem.instance == null)
        {
            return false;
        }

        var players = ZNet.instance.GetAllCharacterZDOS();
        if (players.Count == 0)
        {
            return false;
        }

        var start = Random.Range(0, players.Count);
        for (var i = 0; i < players.Count; i++)
        {
            var candidate = players[(start + i) % players.Count].GetPosition();
            // Coastal means the tsunami region rule holds and the player is no more than 10 units
            // above the water level; HasCoastalPlayer applies the same two tests without choosing
            // a player.
            if (!RegionalEventRules.At(WorldEventType.Tsunami, candidate))
            {
                continue;
            }

            if (candidate.y > ZoneSystem.instance.m_waterLevel + 10f)
            {
                continue;
            }

            position = candidate;
            return true;
        }

        return false;
    }

    public static bool HasCoastalPlayer()
    {
        if (ZNet.instance == null || ZoneSystem.instance == null)
        {
            return false;
        }

        foreach (var player in ZNet.instance.GetAllCharacterZDOS())
        {
            var position = player.GetPosition();
            if (RegionalEventRules.At(WorldEventType.Tsunami, position) &&
                position.y <= ZoneSystem.instance.m_waterLevel + 10f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collects the distinct biomes of players standing outside interiors; the set removes
    /// duplicates before it is copied to a list.
    /// </summary>
    public static List<Heightmap.Biome> GetActivePlayerBiomes()
    {
        var result = new HashSet<Heightmap.Biome>();

        if (ZNet.instance != null)
        {
            foreach (var playerZdo in ZNet.instance.GetAllCharacterZDOS())
            {
                var position = playerZdo.GetPosition();
                if (Character.InInterior(position))
                {
                    continue;
                }

                // Without a world generator every outdoor player counts as Meadows.
                var biome = WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetBiome(position)
                    : Heightmap.Biome.Meadows;

                result.Add(biome);
            }
        }

        // Dedicated servers may not have a local player. Keep the local
        // fallback only for singleplayer/local testing.
        if (Player.m_localPlayer != null && !Player.m_localPlayer.InInterior())
        {
            result.Add(Player.m_localPlayer.GetCurrentBiome());
        }

        return [.. result];
    }

    /// <summary>
    /// Picks a uniformly random point within radius of center on the horizontal plane, then sets
    /// its height in three passes, each overriding the last when available: generator height, zone
    /// ground height, then the water level as a floor.
    /// </summary>
    public static Vector3 GroundTarget(Vector3 center, float radius)
    {
        var offset = Random.insideUnitCircle * radius;
        var target = center + new Vector3(offset.x, 0f, offset.y);

        if (WorldGenerator.instance != null)
        {
            target.y = WorldGenerator.instance.GetHeight(target);
        }

        if (ZoneSystem.instance != null &&
            ZoneSystem.instance.GetGroundHeight(target, out var groundHeight))
        {
            target.y = groundHeight;
        }

        // Never target under the global water volume. Depth mesh can be
        // lower than the ocean surface along local shorelines.
        if (ZoneSystem.instance != null)
        {
            target.y = Mathf.Max(target.y, ZoneSystem.instance.m_waterLevel);
        }

        return target;
    }

    // First strike is close to the player. Final strike may reach the hazard
    // rim. Angles are stratified and then lightly jittered.
    public static Vector3 DistributedStrikeTarget(
        Vector3 center,
        int strikeIndex,
        int strikeCount,
        float baseRadius)
    {
        // Clamping the count to at least 1 keeps the sector division from dividing by zero.
        var count = Mathf.Max(1, strikeCount);
        var sector = Mathf.PI * 2f / count;
        // Example with five strikes and base radius 10: the sector is 72 degrees with up to 25.2
        // degrees of jitter; strike 0 lands 4.5 to 16 out, strikes 1 and 2 (index below 3) 13 to
        // 32, and strikes 3 and 4 26 to 58.
        var angle = strikeIndex * sector + Random.Range(-sector * 0.35f, sector * 0.35f);

        // Radii below 6 are treated as 6, so the distance bands never shrink below their fixed
        // minimums.
        var hazardRadius = Mathf.Max(6f, baseRadius);

        float minDistance;
        float maxDistance;
        if (strikeIndex == 0)
        {
            minDistance = 4.5f;
            maxDistance = Mathf.Max(14f, hazardRadius * 1.6f);
        }
        else if (strikeIndex < (count + 1) / 2)
        {
            minDistance = Mathf.Max(12f, hazardRadius * 1.3f);
            maxDistance = Mathf.Max(28f, hazardRadius * 3.2f);
        }
        else
        {
            minDistance = Mathf.Max(24f, hazardRadius * 2.6f);
            maxDistance = Mathf.Max(52f, hazardRadius * 5.8f);
        }

        var distance = Random.Range(minDistance, maxDistance);
        var target = center + new Vector3(
            Mathf.Cos(angle) * distance,
            0f,
            Mathf.Sin(angle) * distance);

        // Height is resolved the same way as in GroundTarget.
        if (WorldGenerator.instance != null)
        {
            target.y = WorldGenerator.instance.GetHeight(target);
        }

        if (ZoneSystem.instance != null &&
            ZoneSystem.instance.GetGroundHeight(target, out var groundHeight))
        {
            target.y = groundHeight;
        }

        if (ZoneSystem.instance != null)
        {
            target.y = Mathf.Max(target.y, ZoneSystem.instance.m_waterLevel);
        }

        return target;
    }

    public static Vector3 HorizontalDirection()
    {
        var flat = Random.insideUnitCircle.normalized;
        // A zero sample normalizes to a zero vector, which this check replaces with the positive x
        // axis.
        if (flat.sqrMagnitude < 0.1f)
        {
            flat = Vector2.right;
        }

        return new Vector3(flat.x, 0f, flat.y);
    }

    /// <summary>
    /// Samples terrain 90 units out in 16 directions 22.5 degrees apart and takes the lowest as the
    /// way to the sea; lowestHeight holds that height and starts at float.MaxValue, so the first
    /// sample is always kept.
    /// </summary>
    public static bool TryOceanToLandDirection(Vector3 coast, out Vector3 direction)
    {
        direction = Vector3.zero;
        if (WorldGenerator.instance == null || ZoneSystem.instance == null)
        {
            return false;
        }

        var water = ZoneSystem.instance.m_waterLevel;
        var lowestHeight = float.MaxValue;
        var bestSeaDirection = Vector3.zero;

        for (var i = 0; i < 16; i++)
        {
            var angle = i * Mathf.PI * 2f / 16f;
            var candidate = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var sample = coast + candidate * 90f;
            var height = WorldGenerator.instance.GetHeight(sample);
            if (height >= lowestHeight)
            {
                continue;
            }

            lowestHeight = height;
            bestSeaDirection = candidate;
        }

        // Fails unless the lowest sample is at least 2 below water; with water at 30, a low of 27
        // succeeds and 29 fails. The result points back from the sea toward land.
        if (bestSeaDirection.sqrMagnitude < 0.1f || lowestHeight > water - 2f)
        {
            return false;
        }

        direction = -bestSeaDirection.normalized;
        return true;
    }
}
