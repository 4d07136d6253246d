/*
 * Holds a Postfix that takes a point and a float result and leaves the result unchanged.
 */
using HarmonyLib; using UnityEngine; namespace WorldCataclysms.Core {
internal static class TsunamiWaterPatch {
  private static void Postfix(Vector3 point, ref float __result) { }
}
}
