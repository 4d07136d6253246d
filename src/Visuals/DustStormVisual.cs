/*
 * Draws a local dust storm around the camera while the local player is in Plains or Meadows during
 * an active dust-storm event. It hides the storm on dedicated servers, indoors, in shelter, during
 * the intro or when the player is dead. Update re-checks those conditions every quarter second and
 * drives PrepareAssets, which spends several polls loading two native materials, wrapping them
 * through CopyOrFallback and building two emitters under one root. SetVisible then switches that
 * root on or off. While showing, the root follows the camera every frame, wind steers the fine
 * dust, and a ground bank is emitted by hand every 0.2 seconds.
 */
using System;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Core;
using WorldCataclysms.Events;

namespace WorldCataclysms.Visuals
{
    internal sealed class DustStormVisual : MonoBehaviour
    {
        /// <summary>
        /// HasEnvironment compares this name against every environment registered in EnvMan.
        /// </summary>
        internal const string EnvironmentName = "WC_DustStorm";

        /// <summary>
        /// Both soft references are kept after loading so OnDestroy can release the loads this
        /// component started.
        /// </summary>
        private SoftReference<Material> fineReference;
        private SoftReference<Material> bankReference;
        /// <summary>
        /// requested is set on the first PrepareAssets call that reaches the loads. fineRequested
        /// and bankRequested record which reference was valid and actually loaded, and they guard
        /// the matching Release.
        /// </summary>
        private bool requested;
        private bool fineRequested;
        private bool bankRequested;
        /// <summary>
        /// prepared stops PrepareAssets after success, and failed stops it after any exception,
        /// with no retry.
        /// </summary>
        private bool prepared;
        private bool failed;
        /// <summary>
        /// showing holds the last value given to SetVisible, so SetVisible acts only on changes.
        /// </summary>
        private bool showing;
        /// <summary>
        /// nextCheck is measured in real time, so polling stays at 0.25 s steps whatever the time
        /// scale. nextBank is measured in game time.
        /// </summary>
        private float nextCheck;
        private float nextBank;
        /// <summary>
        /// terrainMask stays zero until preparation succeeds, and a zero mask makes the bank
        /// raycast step bail out.
        /// </summary>
        private int terrainMask;
        private Camera camera;
        private GameObject root;
        private ParticleSystem fine;
        private ParticleSystem banks;
        private Material fineMaterial;
        private Material bankMaterial;
        private Texture2D fallbackTexture;
        /// <summary>
        /// lastCenter is the camera position from the previous frame, used to detect a jump.
        /// </summary>
        private Vector3 lastCenter;

        internal static bool AppliesToBiome(Heightmap.Biome biome)
        {
            return biome == Heightmap.Biome.Plains || biome == Heightmap.Biome.Meadows;
        }

        /// <summary>
        /// Returns false when EnvMan does not exist yet, and also when no registered entry has the
        /// name.
        /// </summary>
        internal static bool HasEnvironment()
        {
            if (EnvMan.instance == null)
                return false;

            foreach (EnvSetup setup in EnvMan.instance.m_environments)
            {
                if (setup != null && setup.m_name == EnvironmentName)
                    return true;
            }

            return false;
        }

        private void Update()
        {
            // The visibility conditions are evaluated only four times a second; the per-frame code
            // below relies on the cached camera and the showing flag.
            if (Time.realtimeSinceStartup >= nextCheck)
            {
                nextCheck = Time.realtimeSinceStartup + 0.25f;
                Player player = Player.m_localPlayer;
                WorldEventManager manager = WorldEventManager.Instance;
                // Short-circuit order matters: the player is null-checked before any of its
                // methods are called, and the manager before its fields are read.
                bool chain = ZNet.instance != null && !ZNet.instance.IsDedicated() &&
                             player != null && !player.IsDead() && !player.InInterior() &&
                             !player.InIntro() && AppliesToBiome(player.GetCurrentBiome()) &&
                             manager != null && manager.EventType == WorldEventType.DustStorm &&
                             manager.Phase != EventPhase.Idle;

                // Loading starts only when the effect is first needed. PrepareAssets is called
                // again on later polls until it either succeeds or fails.
                if (chain && !prepared && !failed)
                    PrepareAssets();

                camera = chain ? Camera.main : null;
                // Shelter hides the dust but does not hold up preparation. Because visible also
                // requires prepared, root always exists when showing turns true.
                bool visible = chain && prepared && camera != null && !player.InShelter();
                SetVisible(visible);
            }

            if (!showing || camera == null || EnvMan.instance == null) return;

            Vector3 center = camera.transform.position;
            // A move of more than 40 m in one frame, such as a teleport, clears both systems,
            // because world-space particles would otherwise stay behind at the old place.
            if ((center - lastCenter).sqrMagnitude > 40f * 40f)
            {
                fine.Clear();
                banks.Clear();
            }
            root.transform.position = center;
            lastCenter = center;

            Vector3 wind = EnvMan.instance.GetWindDir();
            wind.y = 0f;
            // A near-zero horizontal wind cannot be normalized meaningfully, so it falls back to
            // world forward.
            if (wind.sqrMagnitude < 0.01f) wind = Vector3.forward;
            wind.Normalize();
            // gust drifts slowly between 0.65 and 1. At gust 0.8 the fine dust moves at 9 m/s
            // along the wind and is emitted at 70.4 particles per second.
            float gust = 0.65f + 0.35f * Mathf.PerlinNoise(Time.time * 0.12f, 7.3f);
            ParticleSystem.VelocityOverLifetimeModule velocity = fine.velocityOverLifetime;
            velocity.x = wind.x * (5f + 5f * gust);
            velocity.z = wind.z * (5f + 5f * gust);
            ParticleSystem.EmissionModule fineEmission = fine.emission;
            fineEmission.rateOverTime = 48f + 28f * gust;
            Color ambient = RenderSettings.ambientLight;
            // daylight is ambient grayscale times 2.2 plus sun intensity times 0.4, clamped to
            // 0.12..1. For example, grayscale 0.2 and intensity 1 give 0.84. It darkens only the
            // bank colour.
            float daylight = Mathf.Clamp(ambient.grayscale * 2.2f +
                (EnvMan.instance.m_dirLight != null ? EnvMan.instance.m_dirLight.intensity * 0.4f : 0f), 0.12f, 1f);

            // Dune-like ground movement: low, fading puffs carried by the same wind.
            // The interval preserves the particle budget while the spatial lanes avoid a cube.
            if (Time.time < nextBank) return;
            nextBank = Time.time + 0.2f;
            // side is the wind direction rotated 90 degrees in the horizontal plane.
            Vector3 side = new Vector3(-wind.z, 0f, wind.x);
            float lane = Mathf.PerlinNoise(Time.time * 0.47f, 13.7f) * 2f - 1f;
            // Banks start 14 m upwind of the camera and wander up to 16 m to either side, so they
            // drift past the player. With wind along +X and lane 0.5, the spot is 14 m toward -X
            // and 8 m to the side.
            Vector3 spot = center - wind * 14f + side * lane * 16f;
            // The ray starts 30 m above the spot and reaches 55 m below it. If it misses terrain,
            // this interval emits no bank.
            if (terrainMask == 0 || !Physics.Raycast(spot + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 85f, terrainMask, QueryTriggerInteraction.Ignore))
                return;

            ParticleSystem.EmitParams bank = new ParticleSystem.EmitParams();
            // The bank is lifted 0.55 m so the puff sits on the ground instead of inside it.
            bank.position = hit.point + Vector3.up * 0.55f;
            bank.velocity = wind * (4f + gust * 3f);
            bank.startLifetime = 4f;
            bank.startSize = 4.5f + 2.5f * gust;
            bank.startColor = new Color(0.68f * daylight, 0.46f * daylight, 0.26f * daylight, 0.22f);
            banks.Emit(bank, 1);
        }

        /// <summary>
        /// Works as a small state machine over successive calls. The first call requests both loads
        /// and returns. Later calls return while either load is still running. The next call builds
        /// the materials, the root and the emitters. An AssetManager that is not ready simply
        /// defers the work to the next poll. Any exception logs a warning, sets failed and disposes
        /// partial objects, so the storm stays off for the rest of this component's life.
        /// </summary>
        private void PrepareAssets()
        {
            AssetManager assets = AssetManager.Instance;
            if (!assets.IsReady()) return;
            try
            {
                if (!requested)
                {
                    fineReference = assets.GetSoftReference<Material>("dust_particle");
                    bankReference = assets.GetSoftReference<Material>("slowwispysmoke_nearfade");
                    requested = true;
                    if (fineReference.IsValid) { fineReference.LoadAsync(); fineRequested = true; }
                    if (bankReference.IsValid) { bankReference.LoadAsync(); bankRequested = true; }
                    Plugin.Log.LogInfo("Polvo de Planicies: solicitando materiales nativos de forma asincrona.");
                    return;
                }
                // An invalid reference is never loaded, so it cannot hold up this check; it later
                // receives the procedural fallback instead.
                if ((fineReference.IsValid && fineReference.IsLoading) || (bankReference.IsValid && bankReference.IsLoading)) return;

                fineMaterial = CopyOrFallback(fineReference.IsValid && fineReference.IsLoaded ? fineReference.Asset : null);
                bankMaterial = CopyOrFallback(bankReference.IsValid && bankReference.IsLoaded ? bankReference.Asset : null);
                // The materials can be null only when none of the three shaders exists.
                if (fineMaterial == null || bankMaterial == null)
                    throw new InvalidOperationException("No hay shader transparente compatible.");

                root = new GameObject("WC_PlainsDust_Local");
                // The root is created inactive so the emitters show nothing until SetVisible turns
                // them on.
                root.SetActive(false);
                root.transform.SetParent(transform, false);
                terrainMask = LayerMask.GetMask("terrain");
                // The caps of 384 and 24 particles give the 408 total reported in the log.
                fine = CreateEmitter("FineDust", fineMaterial, 384, false);
                banks = CreateEmitter("GroundBanks", bankMaterial, 24, true);
                prepared = true;
                Plugin.Log.LogInfo("Polvo de Planicies preparado: 2 emisores locales, maximo 408 particulas, sin fisica ni entidades de red. Audio: viento nativo de EnvMan/AudioMan.");
            }
            catch (Exception ex)
            {
                failed = true;
                Plugin.Log.LogWarning("No se pudo preparar el polvo de Planicies; se conserva el ambiente: " + ex);
                DisposeVisuals();
            }
        }

        /// <summary>
        /// Always returns a new material built on the first shader found, or null when none is
        /// found; it never returns the source material itself. This is why DisposeVisuals may
        /// destroy both materials. The source's texture, scale and offset are carried over.
        /// </summary>
        private Material CopyOrFallback(Material source)
        {
            Shader shader = Shader.Find("Custom/Particles/Alpha Blended") ??
                            Shader.Find("Particles/Standard Unlit") ??
                            Shader.Find("Sprites/Default");
            if (source != null && source.mainTexture != null && shader != null)
            {
                Material copy = new Material(shader);
                copy.name = source.name;
                copy.mainTexture = source.mainTexture;
                copy.mainTextureScale = source.mainTextureScale;
                copy.mainTextureOffset = source.mainTextureOffset;
                Plugin.Log.LogInfo("Polvo: textura nativa " + source.name + "; shader " + shader.name);
                return copy;
            }

            if (shader == null) return null;
            // The procedural texture is built only once and shared by both fallback materials.
            if (fallbackTexture == null)
            {
                fallbackTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                fallbackTexture.name = "WC_SoftDustAlpha";
                Color32[] pixels = new Color32[64 * 64];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // Pixel centres are normalized so the middle of each edge lies at radius
                        // 1. Alpha is the squared falloff times noise between 0.65 and 1. For
                        // example, pixel (47,31) has r about 0.49, soft about 0.51 and alpha
                        // between about 0.17 and 0.26, stored as 42 to 65.
                        float dx = (x - 31.5f) / 31.5f, dy = (y - 31.5f) / 31.5f;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        float soft = Mathf.Clamp01(1f - r);
                        float a = soft * soft * (0.65f + 0.35f * Mathf.PerlinNoise(x * 0.13f, y * 0.13f));
                        pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                    }
                fallbackTexture.SetPixels32(pixels);
                // Passing makeNoLongerReadable as true uploads the pixels to the GPU and drops the
                // CPU copy.
                fallbackTexture.Apply(false, true);
                fallbackTexture.wrapMode = TextureWrapMode.Clamp;
            }

            Plugin.Log.LogWarning("Material de polvo nativo no disponible; usando textura suave procedural local.");
            return new Material(shader) { name = "WC_FallbackSoftDust", mainTexture = fallbackTexture };
        }

        /// <summary>
        /// With ground set, the emission, shape and velocity modules are disabled, so the system
        /// produces particles only through the Emit calls in Update, each carrying its own
        /// velocity. Otherwise the system spawns fine dust continuously in a 28 by 7 by 28 m box
        /// around the root, with its velocity rewritten every frame.
        /// </summary>
        private ParticleSystem CreateEmitter(string name, Material material, int cap, bool ground)
        {
            GameObject object3d = new GameObject(name);
            object3d.transform.SetParent(root.transform, false);

            ParticleSystem system = object3d.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            main.maxParticles = cap;
            // World simulation space leaves particles where they were born while the root follows
            // the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = ground ? 4f : 4.5f;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            main.startSize = ground ? 4.5f : 0.16f;
            main.startColor = ground ? new Color(0.70f, 0.43f, 0.22f, 0.27f) : new Color(0.72f, 0.49f, 0.28f, 0.32f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);

            ParticleSystem.RotationOverLifetimeModule rotation = system.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);

            // No placed props and no particle collision: the active chain owns CPU cost.
            ParticleSystem.CollisionModule collision = system.collision;
            collision.enabled = false;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = !ground;
            emission.rateOverTime = 60f;

            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = !ground;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(28f, 7f, 28f);

            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = !ground;
            velocity.space = ParticleSystemSimulationSpace.World;

            ParticleSystem.ColorOverLifetimeModule alphaLife = system.colorOverLifetime;
            alphaLife.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .18f), new GradientAlphaKey(1f, .6f), new GradientAlphaKey(0f, 1f) });
            alphaLife.color = fade;

            // Animate smoke frames without extra components or meshes.
            if (ground && material != null && (material.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                               (material.mainTexture != null && material.mainTexture.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                ParticleSystem.TextureSheetAnimationModule texture = system.textureSheetAnimation;
                texture.enabled = true;
                texture.numTilesX = 8;
                texture.numTilesY = 8;
                texture.mode = ParticleSystemAnimationMode.Grid;
                texture.animation = ParticleSystemAnimationType.WholeSheet;
                texture.timeMode = ParticleSystemAnimationTimeMode.Lifetime;
                texture.cycleCount = 1;
                texture.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.999f);
                texture.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 0.999f));
            }

            ParticleSystemRenderer renderer = object3d.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return system;
        }

        /// <summary>
        /// Acts only when the value changes. Hiding stops and clears both systems so nothing
        /// lingers. Showing snaps the root to the camera and resets lastCenter, so the 40 m jump
        /// test does not clear at once. It also sets nextBank to now, so the first bank comes on
        /// the next frame.
        /// </summary>
        private void SetVisible(bool value)
        {
            if (value == showing) return;
            showing = value;
            // showing is updated even when no root exists, so a later call with the same value
            // does nothing.
            if (root == null) return;
            if (!value)
            {
                fine.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                banks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                root.SetActive(false);
                return;
            }
            root.transform.position = camera.transform.position;
            lastCenter = root.transform.position;
            nextBank = Time.time;
            root.SetActive(true);
            fine.Play();
            banks.Play();
        }

        /// <summary>
        /// Resets prepared but not failed, so after a failure PrepareAssets is not attempted again.
        /// </summary>
        private void DisposeVisuals()
        {
            showing = false;
            prepared = false;
            if (root != null) Destroy(root);
            // The materials are shared Valheim references; never destroy those, only our clone.
            if (fineMaterial != null) Destroy(fineMaterial);
            if (bankMaterial != null) Destroy(bankMaterial);
            if (fallbackTexture != null) Destroy(fallbackTexture);
            // Nulling the references lets SetVisible's root check skip the emitters afterwards.
            root = null; fine = banks = null; fineMaterial = bankMaterial = null; fallbackTexture = null;
        }

        private void OnDestroy()
        {
            DisposeVisuals();
            // The dictionary keeps an asset-bundle reference alive after shared loads.
            // Release our references on disconnect/plugin cleanup to avoid pinning it.
            if (fineRequested) fineReference.Release();
            if (bankRequested) bankReference.Release();
        }
    }
}
