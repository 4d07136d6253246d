/*
 * Leaves water untouched. Surface returns the given height as is, the wave count is always zero,
 * and adding, ticking or clearing changes nothing.
 */
using UnityEngine;

namespace WorldCataclysms.Core {
  internal static class TsunamiSystem {
    internal static int ActiveWaveCount { get { return 0; } }
    public static void Add(Vector3 origin, Vector3 direction) {}
    public static float Surface(Vector3 point, float original) {
      return original;
    }
    public static void Tick() {}
    public static void Clear() {}
  }
}
