/*
 * Shows client-side visuals for cataclysm hazards. Lightning is handed to LightningVisual, meteor
 * strikes get a MeteorVisual and tsunamis get a moving water crest mesh, while other event types
 * show nothing. Each spawned meteor or wave root is added to the shared Live list and removes
 * itself in its own OnDestroy. Clear destroys whatever is still listed, together with the
 * lightning visuals. Meteors try to reuse the game's own MeteorSmash effect found among loaded
 * prefabs and fall back to a particle fireball with generated sound. The wave borrows the material
 * of the nearest native water surface.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Events;

namespace WorldCataclysms.Visuals
{
    internal static class HazardVisual
    {
        /// <summary>
        /// Holds meteor and wave roots so Clear can remove them and LiveCount can report how many
        /// exist.
        /// </summary>
        private static readonly List<GameObject> Live = new List<GameObject>();
        internal static int LiveCount => Live.Count;

        public static void Show(WorldEventType type, Vector3 position, Vector3 direction, int sequence)
        {
            if (type == WorldEventType.Lightning) LightningVisual.Show(position, sequence);
            else if (type == WorldEventType.MeteorShower) SpawnMeteor(position, sequence);
            else if (type == WorldEventType.Tsunami) SpawnNativeWaterWave(position, direction);
        }
        private static void SpawnMeteor(Vector3 position, int sequence)
        {
            Player player = Player.m_localPlayer;
            // Meteors farther than 400 units times the configured multiplier are skipped; with a
            // multiplier of 0.5 the limit is 200.
            if (player == null || player.InInterior() || Vector3.Distance(player.transform.position, position) > 400f * ModConfig.VisualDistanceMultiplier.Value) return;
            GameObject root = new GameObject("WC_Meteor");
            Live.Add(root);
            root.AddComponent<MeteorVisual>().Build(position, sequence);
        }
        public static void Clear()
        {
            LightningVisual.Clear();
            // Iterates a snapshot because each destroyed object also removes itself from Live in
            // OnDestroy; entries that are already destroyed are skipped.
            foreach (GameObject go in Live.ToArray()) if (go != null) Object.Destroy(go);
            Live.Clear();
        }
        private sealed class MeteorVisual : MonoBehaviour
        {
            private static AudioClip impactSound;
            private static MeteorSmash nativeMeteorTemplate;
            /// <summary>
            /// searchedNativePrefab and nextNativeSearch throttle failed lookups. After a search
            /// finds nothing, TryNativeEffect returns false without searching for the next 30
            /// seconds of real time.
            /// </summary>
            private static bool searchedNativePrefab;
            private static bool warnedNativeFallback;
            /// <summary>
            /// Field handle used to write m_timeToLand by reflection as well as directly;
            /// AccessTools returns null when the field is absent, and then only the direct write
            /// happens.
            /// </summary>
            private static readonly FieldInfo TimeToLandField = AccessTools.Field(typeof(MeteorSmash), "m_timeToLand");
            private static float nextNativeSearch;
            private GameObject nativeAttack;
            private Material material;
            private Light flash;
            private Vector3 start;
            private Vector3 end;
            private float age;
            private bool impacted;
            public void Build(Vector3 position, int sequence)
            {
                end = position;
                var random = new System.Random(sequence);
                // Seeding with sequence makes the same sequence give the same start point: 105
                // above the impact, 22 to 38 units toward negative x and 24 to 42 toward positive
                // z.
                start = position + new Vector3(-38f + (float)random.NextDouble() * 16f, 105f, 24f + (float)random.NextDouble() * 18f);
                transform.position = start;
                bool nativeEffect = TryNativeEffect();
                if (!nativeEffect)
                {
                    // The warning is logged once per process, because this static flag is only
                    // ever set to true.
                    if (!warnedNativeFallback)
                    {
                        warnedNativeFallback = true;
                        Plugin.Log.LogWarning("MeteorSmash nativo no estaba cargado; se usará el efecto de respaldo en esta escena.");
                    }
                    BuildFallbackFireball();
                }
                flash = gameObject.AddComponent<Light>();
                flash.type = LightType.Point;
                flash.color = new Color(1f, .2f, .025f);
                flash.range = 32;
                flash.intensity = 4f;
                // Only the fallback path gets the generated impact sound.
                if (!nativeEffect) BuildSound();
            }
            private bool TryNativeEffect()
            {
                if (ZNetScene.instance == null) return false;
                if (searchedNativePrefab && nativeMeteorTemplate == null && Time.realtimeSinceStartup < nextNativeSearch) return false;
                if (nativeMeteorTemplate == null)
                {
                    searchedNativePrefab = true;
                    nextNativeSearch = Time.realtimeSinceStartup + 30f;
                    GameObject nativeAsset = ZNetScene.instance.GetPrefab("GoblinKing_Meteors");
                    if (nativeAsset != null) nativeMeteorTemplate = nativeAsset.GetComponent<MeteorSmash>();
                    if (nativeMeteorTemplate != null) Plugin.Log.LogInfo("Ataque nativo de Yagluth localizado: GoblinKing_Meteors.");
                }
                if (nativeMeteorTemplate == null)
                {
                    // The second attempt scans every loaded MeteorSmash and keeps only ones that
                    // have both a meteor object and a landing effect.
                    foreach (MeteorSmash candidate in Resources.FindObjectsOfTypeAll<MeteorSmash>())
                    {
                        if (candidate == null || candidate.gameObject == null || candidate.m_meteorObject == null || candidate.m_landingEffect == null) continue;
                        // Instances active in a valid scene are live objects rather than
                        // templates, so they are passed over.
                        if (candidate.gameObject.scene.IsValid() && candidate.gameObject.activeInHierarchy) continue;
                        nativeMeteorTemplate = candidate;
                        Plugin.Log.LogInfo("Ataque visual nativo de Yagluth localizado en recursos cargados: " + candidate.gameObject.name);
                        break;
                    }
                }
                if (nativeMeteorTemplate == null && ZNetScene.instance != null)
                {
                    // The last attempt walks every prefab registered with ZNetScene and takes the
                    // first complete MeteorSmash.
                    System.Collections.Generic.List<string> prefabNames = ZNetScene.instance.GetPrefabNames();
                    for (int i = 0; i < prefabNames.Count; i++)
                    {
                        GameObject prefab = ZNetScene.instance.GetPrefab(prefabNames[i]);
                        MeteorSmash candidate = prefab != null ? prefab.GetComponent<MeteorSmash>() : null;
                        if (candidate == null || candidate.m_meteorObject == null || candidate.m_landingEffect == null) continue;
                        nativeMeteorTemplate = candidate;
                        Plugin.Log.LogInfo("Ataque nativo de meteoros de Yagluth seleccionado: " + prefabNames[i]);
                        break;
                    }
                }
                if (nativeMeteorTemplate == null || nativeMeteorTemplate.m_meteorObject == null || nativeMeteorTemplate.m_landingEffect == null) return false;
                // A separate object at the impact point carries the copy; it is destroyed in
                // OnDestroy, so the effect lives exactly as long as this visual.
                nativeAttack = new GameObject("WC_YagluthMeteorSmash");
                nativeAttack.transform.position = end;
                MeteorSmash effect = nativeAttack.AddComponent<MeteorSmash>();
                // The component stays disabled while the meteor and landing objects are cloned and
                // the curves, spawn settings and landing time are copied in, and is enabled only
                // after that.
                effect.enabled = false;
                effect.m_meteorObject = Object.Instantiate(nativeMeteorTemplate.m_meteorObject, nativeAttack.transform);
                effect.m_landingEffect = Object.Instantiate(nativeMeteorTemplate.m_landingEffect, nativeAttack.transform);
                effect.m_meteorObject.SetActive(false);
                effect.m_landingEffect.SetActive(false);
                effect.m_speedCurve = nativeMeteorTemplate.m_speedCurve;
                effect.m_scaleCurve = nativeMeteorTemplate.m_scaleCurve;
                effect.m_spawnDistance = nativeMeteorTemplate.m_spawnDistance;
                effect.m_spawnAngle = nativeMeteorTemplate.m_spawnAngle;
                // 1.15 s matches the descent time used in Update, so the flash and camera shake
                // coincide with the native landing.
                effect.m_timeToLand = 1.15f;
                if (TimeToLandField != null) TimeToLandField.SetValue(effect, 1.15f);
                effect.enabled = true;
                return true;
            }
            private void BuildFallbackFireball()
            {
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                // Without either shader no particles are created, and the meteor shows only its
                // light.
                if (shader != null)
                {
                    material = new Material(shader);
                    ParticleSystem particles = gameObject.AddComponent<ParticleSystem>();
                    ParticleSystem.MainModule main = particles.main;
                    main.loop = true;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(.45f, 1.1f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 4f);
                    main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 3.2f);
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, .08f, .01f), new Color(1f, .75f, .06f));
                    main.maxParticles = 100;
                    ParticleSystem.EmissionModule emission = particles.emission; emission.rateOverTime = 72;
                    ParticleSystem.ShapeModule shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 1.5f;
                    ParticleSystem.NoiseModule noise = particles.noise; noise.enabled = true; noise.strength = 1.2f; noise.frequency = .65f;
                    ParticleSystemRenderer renderer = gameObject.GetComponent<ParticleSystemRenderer>(); renderer.material = material; renderer.renderMode = ParticleSystemRenderMode.Billboard;
                }
            }
            private void Update()
            {
                age += Time.unscaledDeltaTime;
                // downTime runs from 0 to 1 over 1.15 s. Squaring it makes the fall accelerate: at
                // 0.575 s the meteor has covered a quarter of the path.
                float downTime = Mathf.Clamp01(age / 1.15f);
                if (!impacted)
                {
                    transform.position = Vector3.Lerp(start, end, downTime * downTime);
                    if (downTime >= 1f)
                    {
                        impacted = true;
                        // On impact the light jumps to intensity 12, then fades by 10 per second
                        // and reaches zero about 1.2 s later.
                        if (flash != null) { flash.intensity = 12f; flash.range = 55f; }
                        if (GameCamera.instance != null) GameCamera.instance.AddShake(end, 150f, 2.8f, false);
                    }
                }
                else if (flash != null) flash.intensity = Mathf.MoveTowards(flash.intensity, 0f, Time.unscaledDeltaTime * 10f);
                // The object lives 4.5 s in total, after which OnDestroy also removes the native
                // effect copy and the fallback material.
                if (age > 4.5f) Destroy(gameObject);
            }
            private void BuildSound()
            {
                if (impactSound == null)
                {
                    // Builds a two-second mono clip at 24000 samples per second once and caches it
                    // in a static. The clip is low-passed noise plus a slow sine under an envelope
                    // that falls to about 1.5% by the end, since exp(-4.2) is about 0.015.
                    float[] samples = new float[48000]; var random = new System.Random(9951); float smooth = 0;
                    for (int i = 0; i < samples.Length; i++)
                    {
                        float t = i / 24000f; smooth = smooth * .975f + ((float)random.NextDouble() * 2 - 1) * .025f;
                        samples[i] = Mathf.Clamp((smooth * 4 + Mathf.Sin(t * 54) * .35f) * Mathf.Exp(-t * 2.1f), -1, 1);
                    }
                    impactSound = AudioClip.Create("WC_MeteorImpact", samples.Length, 1, 24000, false); impactSound.SetData(samples, 0);
                }
                // Playback starts 1.05 s after spawn, just before the 1.15 s impact.
                AudioSource audio = gameObject.AddComponent<AudioSource>(); audio.clip = impactSound; audio.spatialBlend = 1f; audio.minDistance = 18; audio.maxDistance = 350; audio.volume = 1f; audio.PlayDelayed(1.05f);
            }
            private void OnDestroy()
            {
                Live.Remove(gameObject);
                if (nativeAttack != null) Destroy(nativeAttack);
                if (material != null) Destroy(material);
            }
        }

        private sealed class NativeWaterWaveVisual : MonoBehaviour
        {
            /// <summary>
            /// A 17 by 9 grid gives 153 vertices and 16 by 8 cells of two triangles each, so 768
            /// triangle indices.
            /// </summary>
            private const int Columns = 17, Rows = 9;
            private Mesh mesh; private Vector3[] vertices; private Vector3 origin; private Vector3 direction; private float age;
            public void Build(Vector3 at, Vector3 travel)
            {
                // A near-zero travel vector falls back to world forward, so the rotation always
                // gets a defined direction.
                origin = at; direction = travel.sqrMagnitude < .01f ? Vector3.forward : travel.normalized;
                // Rotating toward the travel direction points the mesh's local z axis, the depth
                // of the crest, along the direction of motion.
                transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
                mesh = new Mesh { name = "WC_NativeTsunamiMesh" }; GetComponent<MeshFilter>().sharedMesh = mesh;
                vertices = new Vector3[Columns * Rows]; Vector2[] uvs = new Vector2[vertices.Length]; int[] triangles = new int[(Columns - 1) * (Rows - 1) * 6]; int t = 0;
                for (int y = 0; y < Rows - 1; y++) for (int x = 0; x < Columns - 1; x++)
                {
                    // Each cell, with a and b on one row and c and d on the next, is split into
                    // triangles a-c-b and b-c-d.
                    int a = y * Columns + x, b = a + 1, c = a + Columns, d = c + 1; triangles[t++] = a; triangles[t++] = c; triangles[t++] = b; triangles[t++] = b; triangles[t++] = c; triangles[t++] = d;
                }
                // UVs step 0.55 per vertex, so the water texture tiles across the crest.
                for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++) uvs[y * Columns + x] = new Vector2(x * .55f, y * .55f);
                mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles; UpdateMesh(0f);
            }
            private void Update()
            {
                age += Time.unscaledDeltaTime;
                float seaLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : origin.y;
                // The crest starts 38 units behind the origin and moves 20 units per second along
                // the direction, so after 9 s it is 142 units past the origin.
                transform.position = origin - direction * 38f + direction * (20f * age);
                // Height is pinned to the world water level, or to the origin's height when there
                // is no ZoneSystem.
                transform.position = new Vector3(transform.position.x, seaLevel, transform.position.z);
                // Crest height follows a half sine over 9 s: it peaks at 22 at 4.5 s and is back
                // to 0 at 9 s, when the object is destroyed.
                UpdateMesh(Mathf.Sin(Mathf.Clamp01(age / 9f) * Mathf.PI) * 22f);
                if (age > 9f) Destroy(gameObject);
            }
            private void UpdateMesh(float height)
            {
                int i = 0;
                for (int y = 0; y < Rows; y++) for (int x = 0; x < Columns; x++)
                {
                    // Vertices span 84 units sideways and 24 units in depth.
                    float sideways = Mathf.Lerp(-42f, 42f, x / (float)(Columns - 1)); float depth = Mathf.Lerp(-12f, 12f, y / (float)(Rows - 1));
                    // A Gaussian profile across depth keeps full height on the centre line and
                    // about 1.6% of it at the front and back edges, since exp(-144/35) is about
                    // 0.016.
                    float crest = Mathf.Exp(-(depth * depth) / 35f) * height; vertices[i++] = new Vector3(sideways, crest, depth);
                }
                mesh.vertices = vertices; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            }
            /// <summary>
            /// Only the mesh is destroyed; the material belongs to the native water surface and is
            /// only shared here.
            /// </summary>
            private void OnDestroy() { Live.Remove(gameObject); if (mesh != null) Destroy(mesh); }
        }
        private static void SpawnNativeWaterWave(Vector3 position, Vector3 direction)
        {
            Player player = Player.m_localPlayer;
            // The wave's range is 260 units times the visual distance multiplier.
            if (player == null || player.InInterior() || Vector3.Distance(player.transform.position, position) > 260f * ModConfig.VisualDistanceMultiplier.Value) return;
            Material waterMaterial = null; float nearest = float.MaxValue;
            // Picks the surface material of the nearest WaterVolume by squared distance; volumes
            // without a surface or material are skipped.
            foreach (WaterVolume water in WaterVolume.Instances)
            {
                if (water == null || water.m_waterSurface == null || water.m_waterSurface.sharedMaterial == null) continue;
                float distance = (water.transform.position - position).sqrMagnitude;
                if (distance < nearest) { nearest = distance; waterMaterial = water.m_waterSurface.sharedMaterial; }
            }
            // Without any native water material the wave is not shown at all, and only a warning
            // is logged.
            if (waterMaterial == null) { Plugin.Log.LogWarning("No se encontró material de agua nativo para visualizar la cresta del maremoto."); return; }
            GameObject wave = new GameObject("WC_NativeWaterCrest"); Live.Add(wave); wave.AddComponent<MeshFilter>(); wave.AddComponent<MeshRenderer>().sharedMaterial = waterMaterial;
            wave.AddComponent<NativeWaterWaveVisual>().Build(position, direction);
        }
    }
}
