/*
 * Loads the game's own meteor projectile prefab on demand and turns it into inert visual templates
 * for meteor showers. A single instance polls every half second on non-dedicated clients. It
 * requests an asynchronous load only while a meteor shower is in a non-inactive phase. When the
 * load completes, it copies the projectile and each enabled hit effect with their gameplay
 * components stripped. Other code uses the static members to spawn flying copies and impact
 * effects; any failure logs an error and stops polling for good.
 */
using BepInEx.Logging;
using Jotunn.Managers;
using SoftReferenceableAssets;
using System;
using System.Collections.Generic;
using UnityEngine;
using WorldCataclysms.Core;
using WorldCataclysms.Events;

namespace WorldCataclysms.Visuals
{
    internal sealed class NativeMeteorAssets : MonoBehaviour
    {
        private const string ProjectileName = "projectile_meteor";
        /// <summary>
        /// Set in Awake; the static accessors read state through it, so only the most recently
        /// awakened component is used.
        /// </summary>
        private static NativeMeteorAssets instance;
        private SoftReference<GameObject> reference;
        /// <summary>
        /// requested marks that a load was started, prepared that the templates exist, failed that
        /// polling is over, and warned that the not-ready warning was logged.
        /// </summary>
        private bool requested, prepared, failed, warned;
        private float nextPoll;
        private GameObject templates, projectileTemplate;
        private EffectList impactEffects;
        private string visualPath;
        private Vector3 spin;
        private float gravity;

        internal static bool Ready { get { return instance != null && instance.prepared; } }
        internal static float Gravity { get { return Ready ? instance.gravity : 0f; } }
        internal static Vector3 Spin { get { return Ready ? instance.spin : Vector3.zero; } }

        private void Awake() { instance = this; }

        private void Update()
        {
            // Realtime throttling keeps the half-second poll independent of game time scale.
            if (prepared || failed || Time.realtimeSinceStartup < nextPoll) return;
            nextPoll = Time.realtimeSinceStartup + 0.5f;
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            var manager = WorldEventManager.Instance;
            if (manager == null || manager.EventType != WorldEventType.MeteorShower || manager.Phase == EventPhase.Idle) return;
            var assets = AssetManager.Instance;
            if (!assets.IsReady()) return;
            try
            {
                // The first eligible pass only starts the load and returns; later passes check its
                // result.
                if (!requested)
                {
                    reference = assets.GetSoftReference<GameObject>(ProjectileName);
                    if (!reference.IsValid) { Fail("El recurso nativo projectile_meteor no está disponible."); return; }
                    requested = true;
                    reference.LoadAsync();
                    Plugin.Log.LogInfo("Preparando el proyectil nativo de Yagluth durante el aviso de meteoros.");
                    return;
                }
                // A loaded asset is prepared; an asset that is neither loaded nor still loading
                // counts as a failed load.
                if (reference.IsLoaded) Prepare(reference.Asset);
                else if (!reference.IsLoading) Fail("Falló la carga asíncrona del proyectil nativo de Yagluth.");
            }
            catch (Exception exception) { Fail("No se pudo preparar el meteoro nativo: " + exception); }
        }

        private void Prepare(GameObject prefab)
        {
            var projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
            if (projectile == null || projectile.m_hitEffects == null || projectile.m_hitEffects.m_effectPrefabs == null)
            {
                Fail("projectile_meteor no contiene Projectile y sus efectos de impacto esperados."); return;
            }
            templates = new GameObject("WC_YagluthVisualTemplates");
            // The parent is inactive, so copies created under it run no Awake or other callbacks
            // before VisualTemplate strips them.
            templates.transform.SetParent(transform, false); templates.SetActive(false);
            projectileTemplate = VisualTemplate(prefab);
            // Negative gravity is clamped to 0.
            gravity = Mathf.Max(0f, projectile.m_gravity);
            spin = new Vector3(projectile.m_rotateVisual, projectile.m_rotateVisualY, projectile.m_rotateVisualZ);
            if (projectile.m_visual != null)
            {
                var path = new List<string>(); Transform node = projectile.m_visual.transform;
                // Walks up from the visual to the prefab root, building a slash-joined path such
                // as "A/B". The path is kept only if the root was reached, so a visual outside the
                // prefab leaves it unset.
                while (node != null && node != prefab.transform) { path.Insert(0, node.name); node = node.parent; }
                if (node == prefab.transform) visualPath = string.Join("/", path.ToArray());
            }
            var effects = new List<EffectList.EffectData>();
            foreach (EffectList.EffectData source in projectile.m_hitEffects.m_effectPrefabs)
            {
                // Disabled or empty entries are skipped; the rest keep their settings but point to
                // stripped copies.
                if (source == null || !source.m_enabled || source.m_prefab == null) continue;
                effects.Add(new EffectList.EffectData {
                    m_prefab = VisualTemplate(source.m_prefab), m_enabled = true, m_variant = source.m_variant,
                    m_attach = source.m_attach, m_follow = source.m_follow, m_inheritParentRotation = source.m_inheritParentRotation,
                    m_inheritParentScale = source.m_inheritParentScale, m_multiplyParentVisualScale = source.m_multiplyParentVisualScale,
                    m_randomRotation = source.m_randomRotation, m_scale = source.m_scale, m_childTransform = source.m_childTransform
                });
            }
            if (effects.Count == 0) { Fail("El meteoro nativo no tiene efectos de impacto habilitados."); return; }
            impactEffects = new EffectList { m_effectPrefabs = effects.ToArray() };
            prepared = true;
            Plugin.Log.LogInfo("Meteoro nativo preparado: projectile_meteor; " + effects.Count + " efectos originales de impacto/audio. Sin Projectile, Aoe ni ZNetView activos en las copias visuales.");
        }

        private GameObject VisualTemplate(GameObject source)
        {
            // Each copy is deactivated itself as well, so its clones start inactive until
            // CreateProjectile or CreateImpact activates them.
            var copy = UnityEngine.Object.Instantiate(source, templates.transform); copy.SetActive(false);
            // DestroyImmediate strips the template at once rather than at the end of the frame.
            // Behaviours stay only when their full type name is on the whitelist. Colliders and
            // rigidbodies are always removed, so copies neither collide nor simulate physics.
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null && !MeteorPresentationRules.Keep(behaviour.GetType().FullName)) UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
            return copy;
        }

        internal static GameObject CreateProjectile(Transform parent)
        {
            if (!Ready) { WarnNotReady(); return null; }
            var copy = UnityEngine.Object.Instantiate(instance.projectileTemplate, parent);
            copy.SetActive(true); return copy;
        }

        internal static Transform VisualOf(GameObject copy)
        {
            // Expects an instance to exist. With no recorded path it returns the copy's root;
            // otherwise it returns the child at the path, which Transform.Find gives as null if
            // missing.
            return string.IsNullOrEmpty(instance.visualPath) ? copy.transform : copy.transform.Find(instance.visualPath);
        }

        internal static GameObject[] CreateImpact(Vector3 position)
        {
            if (!Ready) return null;
            // Uses variant -1 and scale 1 with no parent; the returned clones are activated and
            // destroyed after 12 s.
            GameObject[] effects = instance.impactEffects.Create(position, Quaternion.identity, null, 1f, -1);
            foreach (GameObject effect in effects) { if (effect == null) continue; effect.SetActive(true); UnityEngine.Object.Destroy(effect, MeteorPresentationRules.EffectLifetime); }
            return effects;
        }

        private static void WarnNotReady()
        {
            // The warning is logged at most once per instance.
            if (instance == null || instance.warned) return;
            instance.warned = true;
            Plugin.Log.LogWarning("Visual de meteoro no disponible todavía; no se crea una bola de partículas de respaldo.");
        }

        private void Fail(string message)
        {
            failed = true; Plugin.Log.LogError(message);
            // Removes any templates already made; polling stays stopped because failed remains
            // set.
            if (templates != null) UnityEngine.Object.Destroy(templates);
        }

        private void OnDestroy()
        {
            // Only the current instance clears shared state, so destroying a stale duplicate
            // leaves it intact.
            if (instance != this) return;
            HazardVisual.Clear();
            if (templates != null) UnityEngine.Object.Destroy(templates);
            // The soft reference is released only if a load was requested and the asset manager is
            // still ready.
            if (requested && AssetManager.Instance.IsReady()) reference.Release();
            instance = null;
        }
    }
}
