/*
 * Turns world-event notifications into local-only visuals. Lightning is passed on to
 * LightningVisual, and a meteor becomes a self-animating object. A moving water crest can also be
 * built from the nearest water surface's material. Meteor and crest objects are recorded in Live
 * and remove themselves in OnDestroy, while Clear destroys all of them together with the lightning
 * visuals. A spawn is skipped when the local player is missing, indoors, or farther than a base
 * distance times ModConfig.VisualDistanceMultiplier.
 */
using System.Collections.Generic;
using UnityEngine;
using WorldCataclysms.Events;

namespace WorldCataclysms.Visuals
{
    /// <summary>
    /// Dispatch visual cliente-local para eventos mundiales. Mantiene una lista de
    /// objetos vivos para poder limpiarlos todos a la vez.
    /// </summary>
    internal static class HazardVisual
    {
        private static readonly List<GameObject> Live = new List<GameObject>();

        internal static int LiveCount { get { return Live.Count; } }

        /// <summary>
        /// Event types other than Lightning and MeteorShower draw nothing here.
        /// </summary>
        public static void Show(WorldEventType type, Vector3 position, Vector3 direction, int sequence)
        {
            if (type == WorldEventType.Thunderstorm)
                LightningVisual.Show(position, sequence);
            else if (type == WorldEventType.MeteorShower)
                SpawnMeteor(position, sequence);
        }

        private static void SpawnMeteor(Vector3 position, int sequence)
        {
            Player player = Player.m_localPlayer;
            // The limit is 400 m times the multiplier, so a multiplier of 1.5 allows meteors up to
            // 600 m away.
            if (player == null || player.InInterior() || Vector3.Distance(player.transform.position, position) > 400f * Config.ModConfig.VisualDistanceMultiplier.Value)
                return;

            GameObject owner = new GameObject("WC_Meteor");
            // The object stays inactive during AddComponent and Build, so MeteorVisual.Update
            // never runs on an unbuilt meteor. A failed build is destroyed without ever becoming
            // visible.
            owner.SetActive(false);
            MeteorVisual meteor = owner.AddComponent<MeteorVisual>();
            if (!meteor.Build(position, sequence))
            {
                Object.Destroy(owner);
                return;
            }
            Live.Add(owner);
            owner.SetActive(true);
        }

        public static void Clear()
        {
            LightningVisual.Clear();
            LightningWarningVisual.Release();
            // Iterates over a copy because each destroyed object's OnDestroy calls Live.Remove.
            // Destroy is deferred to the end of the frame, so Live.Clear empties the list first.
            foreach (GameObject item in Live.ToArray())
                if (item != null) Object.Destroy(item);
            Live.Clear();
        }

        private static void SpawnNativeWaterWave(Vector3 position, Vector3 direction)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.InInterior() || Vector3.Distance(player.transform.position, position) > 260f * Config.ModConfig.VisualDistanceMultiplier.Value)
                return;

            Material material = null;
            float best = float.MaxValue;
            // Picks the water volume nearest by squared distance. Its shared material is reused
            // rather than copied, so the crest never destroys it.
            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                if (volume == null || volume.m_waterSurface == null || volume.m_waterSurface.sharedMaterial == null)
                    continue;
                float d = (volume.transform.position - position).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    material = volume.m_waterSurface.sharedMaterial;
                }
            }
            if (material == null)
            {
                Plugin.Log.LogWarning("No se encontró material de agua nativo para visualizar la cresta del maremoto.");
                return;
            }

            GameObject crest = new GameObject("WC_NativeWaterCrest");
            Live.Add(crest);
            crest.AddComponent<MeshFilter>();
            MeshRenderer renderer = crest.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            crest.AddComponent<NativeWaterWaveVisual>().Build(position, direction);
        }

        /// <summary>
        /// Reutiliza el material nativo de WaterVolume y desplaza una sola cresta sinusoidal por
        /// agua local. No crea volúmenes, colisiones ni objetos persistentes.
        /// </summary>
        private sealed class NativeWaterWaveVisual : MonoBehaviour
        {
            /// <summary>
            /// A 17 by 9 grid gives 153 vertices and 16 by 8 quads, which need 768 triangle
            /// indices.
            /// </summary>
            private const int Columns = 17, Rows = 9;
            private Mesh mesh;
            private Vector3[] vertices;
            private Vector3 origin, direction;
            private float age;

            public void Build(Vector3 at, Vector3 travel)
            {
                origin = at;
                direction = travel.sqrMagnitude < .01f ? Vector3.forward : travel.normalized;
                transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
                mesh = new Mesh { name = "WC_NativeTsunamiMesh" };
                GetComponent<MeshFilter>().sharedMesh = mesh;
                vertices = new Vector3[Columns * Rows];
                Vector2[] uvs = new Vector2[vertices.Length];
                int[] triangles = new int[(Columns - 1) * (Rows - 1) * 6];
                int t = 0;
                for (int r = 0; r < Rows - 1; r++)
                    for (int c = 0; c < Columns - 1; c++)
                    {
                        // Each quad is split into two triangles: (i, up, right) and (right, up,
                        // diag).
                        int i = r * Columns + c; int right = i + 1; int up = i + Columns; int diag = up + 1;
                        triangles[t++] = i; triangles[t++] = up; triangles[t++] = right;
                        triangles[t++] = right; triangles[t++] = up; triangles[t++] = diag;
                    }
                for (int r = 0; r < Rows; r++)
                    for (int c = 0; c < Columns; c++)
                        uvs[r * Columns + c] = new Vector2(c * .55f, r * .55f);
                mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles;
                UpdateMesh(0f);
            }

            private void Update()
            {
                age += Time.unscaledDeltaTime;
                float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : origin.y;
                // The crest starts 38 m behind the origin and moves at 20 m/s. It passes the
                // origin at 1.9 s and is 142 m past it at 9 s, with its height pinned to the water
                // level.
                transform.position = origin - direction * 38f + direction * (20f * age);
                transform.position = new Vector3(transform.position.x, waterLevel, transform.position.z);
                float life = Mathf.Clamp01(age / 9f);
                // Height follows a sine curve, peaking at 22 m at 4.5 s and falling back to 0 at 9
                // s of unscaled time, after which the object is destroyed.
                UpdateMesh(Mathf.Sin(life * Mathf.PI) * 22f);
                if (age > 9f) Object.Destroy(gameObject);
            }

            private void UpdateMesh(float height)
            {
                int i = 0;
                for (int r = 0; r < Rows; r++)
                {
                    // Rows span 24 m along the direction of travel and columns span 84 m across
                    // it. The envelope exp(-f^2/35) is 1 on the centre row, about 0.36 at ±6 m and
                    // about 0.016 at the edges, which makes a single ridge.
                    float forward = Mathf.Lerp(-12f, 12f, r / (float)(Rows - 1));
                    for (int c = 0; c < Columns; c++)
                    {
                        float side = Mathf.Lerp(-42f, 42f, c / (float)(Columns - 1));
                        float envelope = Mathf.Exp(-(forward * forward) / 35f);
                        vertices[i++] = new Vector3(side, height * envelope, forward);
                    }
                }
                mesh.vertices = vertices; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            }

            private void OnDestroy()
            {
                // Destroys only the mesh it created; the material belongs to the water surface.
                Live.Remove(gameObject);
                if (mesh != null) Object.Destroy(mesh);
            }
        }
        private sealed class MeteorVisual : MonoBehaviour
        {
            private GameObject projectile;
            private GameObject[] impacts;
            private Transform model;
            private Vector3 spin, start, end;
            private float started, gravity;
            private bool impacted;

            /// <summary>
            /// Returns false when no projectile can be created, and the caller then discards the
            /// object. Seeding with sequence makes the same sequence always produce the same start
            /// point: 105 m up, x offset -38..-22 and z offset 24..42 from the target.
            /// </summary>
            public bool Build(Vector3 position, int sequence)
            {
                projectile = NativeMeteorAssets.CreateProjectile(transform);
                if (projectile == null) return false;
                System.Random layout = new System.Random(sequence);
                start = position + new Vector3(-38f + (float)layout.NextDouble() * 16f, 105f, 24f + (float)layout.NextDouble() * 18f);
                end = position;
                started = Time.time;
                gravity = NativeMeteorAssets.Gravity;
                model = NativeMeteorAssets.VisualOf(projectile);
                spin = NativeMeteorAssets.Spin;
                transform.position = start;
                transform.rotation = Quaternion.LookRotation(end - start, Vector3.up);
                projectile.transform.localPosition = Vector3.zero;
                return true;
            }

            private void Update()
            {
                float age = Time.time - started;
                if (!impacted)
                {
                    float t = MeteorPresentationRules.Fraction(age);
                    if (model != null) model.Rotate(spin * Time.deltaTime);
                    // The position follows the straight line from start to end at
                    // MeteorPresentationRules.Fraction. A vertical term that is zero at both ends
                    // is added; it is largest at t = 0.5, where it equals about 0.165 times
                    // gravity.
                    transform.position = Vector3.Lerp(start, end, t) + Vector3.up * (.5f * gravity * MeteorPresentationRules.FlightSeconds * MeteorPresentationRules.FlightSeconds * t * (1f - t));

                    // The impact happens once: the projectile is hidden and impact objects are
                    // created at the end point.
                    if (MeteorPresentationRules.IsDue(Time.time, MeteorPresentationRules.Due(started)))
                    {
                        impacted = true;
                        if (projectile != null) projectile.SetActive(false);
                        impacts = NativeMeteorAssets.CreateImpact(end);
                    }
                }
                // The meteor object is destroyed 13.15 s after Build whether or not the impact has
                // happened; OnDestroy then removes the impact objects.
                if (age >= 13.15f) Object.Destroy(gameObject);
            }

            private void OnDestroy()
            {
                // Removes itself from Live and destroys the impact objects this meteor created.
                Live.Remove(gameObject);
                if (impacts == null) return;
                foreach (GameObject item in impacts)
                    if (item != null) Object.Destroy(item);
            }
        }
    }
}
