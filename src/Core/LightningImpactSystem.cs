/*
 * Delays lightning strikes. Schedule queues a strike 1.4 s ahead and shows a warning marker, and
 * Tick applies area damage and the strike visual once the strike is due. The whole queue is
 * dropped whenever no Thunderstorm is active.
 */
using System.Collections.Generic;
using UnityEngine;
using WorldCataclysms.Events;
using WorldCataclysms.Visuals;

namespace WorldCataclysms.Core {
  internal static class LightningImpactSystem {
    private struct Strike {
      internal Vector3 Position, Direction; internal float Due;
      internal float Radius, Player, Creature, Nature, Structure, Push;
      internal bool Shelter; internal int Sequence;
    }
    private static readonly List<Strike> Pending = new List<Strike>(16);

    internal static void Schedule(
        Vector3 position, Vector3 direction, float radius, float player,
        float creature, float nature, float structure, float push,
        bool shelter, int sequence
    ) {
      // Holds at most 16 strikes; later requests are dropped rather than queued.
      if (Pending.Count >= 16) return;
      Pending.Add(new Strike {
        Position = position, Direction = direction, Radius = radius,
        Player = player, Creature = creature, Nature = nature,
        Structure = structure, Push = push, Shelter = shelter,
        Sequence = sequence, Due = Time.time + 1.4f
      });
      // Visuals are skipped on a dedicated server; damage is still applied there by Tick.
      if (ZNet.instance != null && !ZNet.instance.IsDedicated())
        LightningWarningVisual.Show(position, radius);
    }

    internal static void Tick() {
      if (!ActiveEventRules.Active(WorldCataclysms.Events.WorldEventType.Thunderstorm)) { Clear(); return; }
      // Walks backwards so RemoveAt does not shift strikes that have not been visited yet.
      for (int index = Pending.Count - 1; index >= 0; index--) {
        Strike strike = Pending[index];
        if (Time.time < strike.Due) continue;
        StrikeDamage.ApplyArea(strike.Position, strike.Direction, strike.Radius,
            HazardDamageType.Lightning, strike.Player, strike.Creature,
            strike.Nature, strike.Structure, strike.Push, strike.Shelter);
        if (ZNet.instance != null && !ZNet.instance.IsDedicated())
          HazardVisual.Show(WorldCataclysms.Events.WorldEventType.Thunderstorm,
              strike.Position, strike.Direction, strike.Sequence);
        Pending.RemoveAt(index);
      }
    }
    internal static void Clear() { Pending.Clear(); }
  }
}
