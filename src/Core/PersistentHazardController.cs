/*
 * Unity component that ticks the strike queues every frame and the tsunami system every 0.2 s of
 * real time.
 */
using System.Diagnostics;
using UnityEngine;
using WorldCataclysms.Config;

namespace WorldCataclysms.Core {
  internal sealed class PersistentHazardController : MonoBehaviour {
    internal static int TrackedWaterCount { get; private set; }
    internal static double LastTickMilliseconds { get; private set; }
    private float nextTick;

    private void Update() {
      // The strike queues tick before the throttle check, so their due times are met within a
      // frame.
      LightningImpactSystem.Tick(); MeteorImpactSystem.Tick();
      if (Time.realtimeSinceStartup < nextTick) return;
      nextTick = Time.realtimeSinceStartup + 0.2f;
      // With diagnostics on, the tsunami tick is timed with Stopwatch and stored in milliseconds;
      // otherwise LastTickMilliseconds keeps its previous value.
      long start = ModConfig.EnableDiagnostics.Value ? Stopwatch.GetTimestamp() : 0;
      TsunamiSystem.Tick();
      if (start != 0) LastTickMilliseconds = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
    }
    private void UpdateWaterRetreat() {}
    private void OnDestroy() { TrackedWaterCount = 0; }
  }
}
