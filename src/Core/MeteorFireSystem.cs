/*
 * Always reports zero fires; adding, ticking and clearing have no effect.
 */
using UnityEngine;

namespace WorldCataclysms.Core {
  internal static class MeteorFireSystem {
    internal static int ActiveFireCount { get { return 0; } }

    public static void Add(Vector3 position) {}
    public static void Clear() {}
    public static void Tick() {}
  }
}
