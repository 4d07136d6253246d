/*
 * Runs timed hazard effects: meteor impacts that land after a short delay and leave burning
 * patches, tsunami waves that raise the water surface and deal damage as they move, and water
 * pulled back during the tsunami warning. The static systems keep their own lists, bounded in size
 * and timed with Time.realtimeSinceStartup. PersistentHazardController ticks them every 0.2 s in a
 * fixed order: impacts, then fires, then waves, then water retreat. Each landed impact adds a
 * fire, so both fire from a new impact and older fires can deal damage in the same tick.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    internal static class MeteorImpactSystem
    {
        private sealed class Impact { public Vector3 Position, Direction; public float Due, Radius, PlayerDamage, CreatureDamage, NatureDamage, StructureDamage, PushForce; public bool Shelter; }
        private static readonly List<Impact> Pending = new List<Impact>();
        internal static int PendingCount { get { return Pending.Count; } }

        internal static void Schedule(Vector3 position, Vector3 direction, float radius, float playerDamage, float creatureDamage, float natureDamage, float structureDamage, float pushForce, bool shelter)
        {
            // Each impact lands 1.15 s after scheduling. Above 16 pending impacts, the oldest is
            // dropped without dealing damage.
            Pending.Add(new Impact { Position = position, Direction = direction, Due = Time.realtimeSinceStartup + 1.15f, Radius = radius, PlayerDamage = playerDamage, CreatureDamage = creatureDamage, NatureDamage = natureDamage, StructureDamage = structureDamage, PushForce = pushForce, Shelter = shelter });
            if (Pending.Count > 16) Pending.RemoveAt(0);
        }

        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            // Walking the list backwards lets landed impacts be removed without skipping entries.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                Impact impact = Pending[i]; if (now < impact.Due) continue;
                StrikeDamage.ApplyArea(impact.Position, impact.Direction, impact.Radius, HazardDamageType.Fire, impact.PlayerDamage, impact.CreatureDamage, impact.NatureDamage, impact.StructureDamage, impact.PushForce, impact.Shelter);
                MeteorFireSystem.Add(impact.Position); Pending.RemoveAt(i);
            }
        }

        internal static void Clear() { Pending.Clear(); }
    }

    internal static class TsunamiSystem
    {
        /// <summary>
        /// Damaged lasts as long as the wave and is passed to each of its damage calls, across all
        /// lanes and ticks.
        /// </summary>
        private sealed class Wave { public Vector3 Origin, Direction; public float Started, NextDamage; public readonly HashSet<int> Damaged = new HashSet<int>(); }
        private static readonly List<Wave> Waves = new List<Wave>();
        internal static int ActiveWaveCount { get { return Waves.Count; } }

        public static void Add(Vector3 origin, Vector3 direction)
        {
            // A direction of near zero length becomes Vector3.forward. The first damage comes 0.35
            // s after the wave starts. Above 6 waves, the oldest is dropped.
            Waves.Add(new Wave { Origin = origin, Direction = direction.sqrMagnitude < 0.01f ? Vector3.forward : direction.normalized, Started = Time.realtimeSinceStartup, NextDamage = Time.realtimeSinceStartup + 0.35f });
            if (Waves.Count > 6) Waves.RemoveAt(0);
        }
        public static void Clear() { Waves.Clear(); }
        /// <summary>
        /// Raises the surface only while a Tsunami event is Active. In every other case the water
        /// height is returned unchanged.
        /// </summary>
        public static float Surface(Vector3 point, float original)
        {
            WorldEventManager m = WorldEventManager.Instance;
            if (m == null || m.EventType != WorldEventType.Tsunami)
            {
                // Una tormenta ambiental residual nunca hincha la superficie del agua.
                return original;
            }
            if (m.Phase == EventPhase.Warning)
            {
                return original;
            }
            if (m.Phase != EventPhase.Active)
            {
                return original;
            }
            float result = original;
            for (int i = Waves.Count - 1; i >= 0; i--)
            {
                float age = Time.realtimeSinceStartup - Waves[i].Started;
                // Surface also removes waves older than 9 s, because the water patch calls it
                // outside Tick.
                if (age > 9f) { Waves.RemoveAt(i); continue; }
                Vector3 crest = Crest(Waves[i], age); Vector3 delta = point - crest;
                float along = Mathf.Abs(Vector3.Dot(delta, Waves[i].Direction));
                Vector3 lateral = delta - Waves[i].Direction * Vector3.Dot(delta, Waves[i].Direction);
                // A point within 12 m along the wave and 42 m to the side rises by
                // sin(age/9·π)·22. That gives 0 at the start, 11 m at 1.5 s, the 22 m peak at 4.5
                // s and 0 again at 9 s.
                if (along < 12f && lateral.magnitude < 42f) result = Mathf.Max(result, original + Mathf.Sin((age / 9f) * Mathf.PI) * 22f);
            }
            return result;
        }
        public static void Tick()
        {
            // Waves are cleared as soon as no tsunami is active.
            if (!ActiveEventRules.Active(WorldEventType.Tsunami)) { Clear(); return; }
            float now = Time.realtimeSinceStartup;
            for (int i = Waves.Count - 1; i >= 0; i--)
            {
                Wave wave = Waves[i]; float age = now - wave.Started;
                if (age > 9f) { Waves.RemoveAt(i); continue; }
                // Each wave deals damage at most once every 1.35 s.
                if (now < wave.NextDamage) continue; wave.NextDamage = now + 1.35f;
                Vector3 crest = Crest(wave, age), side = Vector3.Cross(Vector3.up, wave.Direction).normalized;
                float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : wave.Origin.y;
                // Damages three points 25 m apart across the crest, 6 m above sea level. The sea
                // level falls back to the wave origin height when there is no ZoneSystem.
                for (int lane = -1; lane <= 1; lane++)
                {
                    Vector3 p = crest + side * (lane * 25f); p.y = sea + 6f;
                    StrikeDamage.ApplyArea(p, wave.Direction, 13f, HazardDamageType.Blunt, 32f, 36f, 28f, 24f, 55f, false, wave.Damaged);
                }
                Player p0 = Player.m_localPlayer;
                // Shakes the camera only when the local player is within 85 m of the crest.
                if (p0 != null && Vector3.Distance(p0.transform.position, crest) < 85f && GameCamera.instance != null) GameCamera.instance.AddShake(crest, 100f, 2.2f);
            }
        }
        /// <summary>
        /// The crest starts 38 m behind the origin and moves 20 m per second, reaching 142 m ahead
        /// of it at 9 s.
        /// </summary>
        private static Vector3 Crest(Wave wave, float age) { return wave.Origin - wave.Direction * 38f + wave.Direction * (20f * age); }
    }

    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
    internal static class TsunamiWaterPatch
    {
        private static void Postfix(Vector3 point, ref float __result) => __result = TsunamiSystem.Surface(point, __result);
    }

    internal static class MeteorFireSystem
    {
        private sealed class Fire { public Vector3 Position; public float NextDamage, Expires; public GameObject Visual; }
        private static readonly List<Fire> Fires = new List<Fire>();
        private static Material fireMaterial;
        internal static int ActiveFireCount { get { return Fires.Count; } }
        public static void Add(Vector3 position)
        {
            // A fire first deals damage after 2 s, then every 2 s, and goes out after 75 s. Above
            // 12 fires, the oldest fire and its visual are removed.
            Fires.Add(new Fire { Position = position, NextDamage = Time.realtimeSinceStartup + 2f, Expires = Time.realtimeSinceStartup + 75f, Visual = CreateVisual(position) });
            if (Fires.Count > 12) { DestroyVisual(Fires[0]); Fires.RemoveAt(0); }
        }
        public static void Clear() { foreach (Fire f in Fires) DestroyVisual(f); Fires.Clear(); }
        public static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            for (int i = Fires.Count - 1; i >= 0; i--)
            {
                Fire f = Fires[i]; if (now >= f.Expires) { DestroyVisual(f); Fires.RemoveAt(i); continue; }
                if (now < f.NextDamage) continue; f.NextDamage = now + 2f; StrikeDamage.ApplyArea(f.Position, Vector3.zero, 4f, HazardDamageType.Fire, 8f, 8f, 3f, 3f, 0f, true);
            }
        }
        private static GameObject CreateVisual(Vector3 position)
        {
            // A dedicated server gets no visual. A null visual is allowed, since DestroyVisual
            // checks for it.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return null;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"); if (shader == null) return null;
            GameObject root = new GameObject("WC_MeteorFire") { transform = { position = position + Vector3.up * 0.15f } };
            ParticleSystem ps = root.AddComponent<ParticleSystem>(); ParticleSystem.MainModule main = ps.main;
            main.loop = true; main.startLifetime = 1.15f; main.startSpeed = 0.85f; main.startSize = 0.75f; main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.18f, 0.02f, 0.9f), new Color(1f, 0.75f, 0.08f, 0.85f)); main.maxParticles = 24;
            ParticleSystem.EmissionModule emission = ps.emission; emission.rateOverTime = 13f;
            ParticleSystem.ShapeModule shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.8f;
            // One material is created and shared by every fire visual.
            if (fireMaterial == null) fireMaterial = new Material(shader);
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = fireMaterial;
            Light l = root.AddComponent<Light>(); l.type = LightType.Point; l.color = new Color(1f, 0.3f, 0.05f); l.range = 9f; l.intensity = 2.2f;
            return root;
        }
        private static void DestroyVisual(Fire fire) { if (fire != null && fire.Visual != null) Object.Destroy(fire.Visual); }
    }

    internal sealed class PersistentHazardController : MonoBehaviour
    {
        private float nextTick;
        private float nextWaterUpdate;
        private float nextWaterScan;
        private readonly Dictionary<WaterVolume, Vector3> originalWaterPositions = new Dictionary<WaterVolume, Vector3>();
        internal static int TrackedWaterCount { get; private set; }
        internal static double LastTickMilliseconds { get; private set; }

        private void Update()
        {
            if (Time.realtimeSinceStartup < nextTick) return;
            nextTick = Time.realtimeSinceStartup + 0.2f;
            // A timestamp is taken only when diagnostics are on. A value of 0 skips the timing.
            long diagnosticStart = ModConfig.EnableDiagnostics.Value ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            MeteorImpactSystem.Tick(); MeteorFireSystem.Tick(); TsunamiSystem.Tick(); UpdateWaterRetreat();
            TrackedWaterCount = originalWaterPositions.Count;
            if (diagnosticStart != 0) LastTickMilliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - diagnosticStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }

        private void UpdateWaterRetreat()
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            WorldEventManager manager = WorldEventManager.Instance;
            if (manager != null && manager.EventType == WorldEventType.Tsunami && manager.Phase == EventPhase.Warning)
            {
                // Progress assumes a 60 s warning. Example: 45 s remaining gives progress 0.25,
                // and SmoothStep turns that into a drop of about 1.41 m out of 9.
                float progress = Mathf.Clamp01(1f - (manager.RemainingSeconds / 60f));
                if (Time.realtimeSinceStartup < nextWaterUpdate) return;
                nextWaterUpdate = Time.realtimeSinceStartup + 0.2f;
                float drop = Mathf.SmoothStep(0f, 9f, progress);
                Vector3 player = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                // Looks for new water volumes every 2 s, or at once when none are tracked. A
                // volume's original local position is stored only the first time it is seen. With
                // a local player, only volumes within 420 m are taken.
                if (originalWaterPositions.Count == 0 || Time.realtimeSinceStartup >= nextWaterScan)
                {
                    nextWaterScan = Time.realtimeSinceStartup + 2f;
                    foreach (WaterVolume water in WaterVolume.Instances)
                    {
                        if (water == null || water.m_waterSurface == null || originalWaterPositions.ContainsKey(water)) continue;
                        if (Player.m_localPlayer != null && (water.transform.position - player).sqrMagnitude > 420f * 420f) continue;
                        originalWaterPositions[water] = water.transform.localPosition;
                    }
                }
                foreach (KeyValuePair<WaterVolume, Vector3> pair in originalWaterPositions)
                {
                    if (pair.Key == null) continue;
                    // Each drop is applied to the stored original position, not added to the last
                    // one, so the total drop never goes past 9 m.
                    Vector3 position = pair.Value; position.y -= drop;
                    pair.Key.transform.localPosition = position;
                }
            }
            else if (originalWaterPositions.Count > 0)
            {
                // When the warning ends, for example because the tsunami turns Active, every
                // tracked volume goes back to its original position and tracking starts over.
                foreach (KeyValuePair<WaterVolume, Vector3> pair in originalWaterPositions) if (pair.Key != null) pair.Key.transform.localPosition = pair.Value;
                originalWaterPositions.Clear();
                TrackedWaterCount = 0;
            }
        }

        /// <summary>
        /// Restores the water if the controller is destroyed while the water is pulled back.
        /// </summary>
        private void OnDestroy() { foreach (KeyValuePair<WaterVolume, Vector3> pair in originalWaterPositions) if (pair.Key != null) pair.Key.transform.localPosition = pair.Value; originalWaterPositions.Clear(); TrackedWaterCount = 0; }
    }
}
