/*
 * Finds players with apex Tsunami protection and lowers wave strength near them. Refresh runs at
 * most every 0.5 s of real time and rebuilds a list of protected positions. The local player
 * publishes an expiry time in its ZDO, and other players count as protected while their published
 * expiry is ahead of network time. WaveFactor then uses the horizontal distance to the nearest
 * protected player.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using WorldCataclysms.Events; using WorldCataclysms.Survival;

namespace WorldCataclysms.Core {
  internal static class MarineProtection {
    /// <summary>
    /// Fixed capacity, so players past the 64th are not considered.
    /// </summary>
    private static readonly Vector3[] centers = new Vector3[64];
    private static readonly int Marker = StringExtensionMethods.GetStableHashCode("WC_134_MarineUntil");
    private static int count;
    private static float nextRefresh, nextPublish;
    private static void Refresh() {
      float now = Time.realtimeSinceStartup;
      if (now < nextRefresh) return;
      // count is reset before the Tsunami check, so outside a Tsunami no player is protected.
      nextRefresh = now + 0.5f; count = 0;
      if (!ActiveEventRules.Active(WorldEventType.Tsunami) || ZNet.instance == null) return;
      // Network time in milliseconds, the same clock used for the published expiry, so every peer
      // compares against one shared value.
      long timeMilliseconds = (long)(ZNet.instance.GetTimeSeconds() * 1000d);
      List<Player> players = Player.GetAllPlayers();
      for (int index = 0; index < players.Count && index < centers.Length; index++) {
        Player current = players[index];
        if (current == null || current.IsDead() || current.InInterior() || current.InIntro()) continue;
        ZNetView view = current.GetComponent<ZNetView>(); ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        bool protectedPlayer;
        if (current == Player.m_localPlayer) {
          protectedPlayer = CataclysmItems.HasApexProtection(WorldEventType.Tsunami, current, out _);
          // Published at most once a second and only by the ZDO owner. Because the expiry is 3 s
          // ahead, protection lapses about 3 s after publishing stops; 0 clears it.
          if (zdo != null && view.IsOwner() && now >= nextPublish) { zdo.Set(Marker, protectedPlayer ? timeMilliseconds + 3000L : 0L); nextPublish = now + 1f; }
        } else protectedPlayer = zdo != null && zdo.GetLong(Marker, 0L) > timeMilliseconds;
        if (protectedPlayer) centers[count++] = current.transform.position;
      }
    }
    internal static float WaveFactor(Vector3 point) {
      // Distances are squared and horizontal only. Starting at 900 ignores players 30 m or more
      // away, and within 25 m (625) the wave is removed outright. Example: an offset of (20, 10)
      // gives 500 and returns 0. Otherwise the nearest squared distance goes to
      // ProtectionRules.MarineWaveFactor.
      Refresh(); float best = 900f;
      for (int i = 0; i < count; i++) {
        float dx = point.x - centers[i].x, dz = point.z - centers[i].z, distance = dx * dx + dz * dz;
        if (distance < best) best = distance;
        if (best <= 625f) return 0f;
      }
      return ProtectionRules.MarineWaveFactor(best);
    }
  }
}
