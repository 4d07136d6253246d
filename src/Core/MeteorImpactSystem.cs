/*
 * Delays meteor impacts. Schedule queues an impact with a due time from MeteorPresentationRules,
 * and Tick applies fire-typed area damage once the impact is due. Tick does not check which event
 * is active, so only Clear empties the queue early.
 */
using System.Collections.Generic;
using UnityEngine;
using WorldCataclysms.Visuals;

namespace WorldCataclysms.Core {
  internal static class MeteorImpactSystem {
    /// <summary>
    /// A reference type, so each queued impact is read in place rather than copied.
    /// </summary>
    private sealed class Impact {
      public Vector3 Position, Direction;
      public float Due, Radius, PlayerDamage;
      public float CreatureDamage, NatureDamage, StructureDamage, PushForce;
      public bool Shelter;
    }
    private static readonly List<Impact> Pending = new List<Impact>();

    internal static int PendingCount { get { return Pending.Count; } }

    internal static void Schedule(
        Vector3 position, Vector3 direction, float radius, float playerDamage,
        float creatureDamage, float natureDamage, float structureDamage,
        float pushForce, bool shelter
    ) {
      Pending.Add(new Impact {
        Position = position, Direction = direction,
        Due = MeteorPresentationRules.Due(Time.time), Radius = radius,
        PlayerDamage = playerDamage, CreatureDamage = creatureDamage,
        NatureDamage = natureDamage, StructureDamage = structureDamage,
        PushForce = pushForce, Shelter = shelter
      });
      // Above 16 entries the oldest is dropped, so the newest impact is always queued.
      if (Pending.Count > MeteorPresentationRules.MaxPendingImpacts) Pending.RemoveAt(0);
    }

    internal static void Tick() {
      float now = Time.time;
      // Backwards iteration keeps RemoveAt from skipping entries.
      for (int index = Pending.Count - 1; index >= 0; index--) {
        Impact impact = Pending[index];
        if (!MeteorPresentationRules.IsDue(now, impact.Due)) continue;
        StrikeDamage.ApplyArea(impact.Position, impact.Direction, impact.Radius,
            HazardDamageType.Fire, impact.PlayerDamage,
            impact.CreatureDamage, impact.NatureDamage,
            impact.StructureDamage, impact.PushForce, impact.Shelter);
        Pending.RemoveAt(index);
      }
    }

    internal static void Clear() { Pending.Clear(); }
  }
}
