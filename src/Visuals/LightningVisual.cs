/*
 * Draws a short-lived lightning bolt, a point-light flash and a thunder sound at a world position
 * for the local player. Show filters requests by distance and interiors, then creates a GameObject
 * that builds its own line, light and audio. Every bolt stays in a static list until it destroys
 * itself about four seconds later. The thunder clip and the line material are created once and
 * shared by all bolts until Clear destroys them along with any live bolts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldCataclysms.Visuals
{
    internal sealed class LightningVisual : MonoBehaviour
    {
        /// <summary>
        /// Bolts still alive; entries leave the list in OnDestroy, and LiveCount feeds the visuals
        /// figure of the admin perf output.
        /// </summary>
        private static readonly List<GameObject> live = new List<GameObject>();
        private static AudioClip thunder;
        private static Material sharedMaterial;
        internal static int LiveCount { get { return live.Count; } }

        private LineRenderer line;
        private Light flash;
        private float age;

        public static void Show(Vector3 position, int sequence)
        {
            Player localPlayer = Player.m_localPlayer;
            // No bolt is made without a local player or while inside an interior, and none beyond
            // 350 units scaled by the config multiplier, e.g. 700 units with a multiplier of 2.
            if (localPlayer == null || localPlayer.InInterior() ||
                Vector3.Distance(localPlayer.transform.position, position) > 350f * WorldCataclysms.Config.ModConfig.VisualDistanceMultiplier.Value) return;
            GameObject effect = new GameObject("WC_Lightning");
            effect.transform.position = position;
            live.Add(effect);
            effect.AddComponent<LightningVisual>().Build(position, sequence);
        }

        private void Build(Vector3 position, int sequence)
        {
            // Seeding with the sequence number gives the same bolt shape every time the same
            // number is shown.
            System.Random random = new System.Random(sequence);
            // If neither shader exists, no line is drawn and the bolt is only the flash and the
            // sound.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                if (sharedMaterial == null) sharedMaterial = new Material(shader);
                line = gameObject.AddComponent<LineRenderer>();
                line.sharedMaterial = sharedMaterial; line.useWorldSpace = true; line.positionCount = 14;
                line.startWidth = 0.22f; line.endWidth = 0.08f; line.startColor = line.endColor = new Color(0.7f, 0.85f, 1f);
                for (int index = 0; index < 14; index++)
                {
                    // 14 points spaced 4 units apart make a 52-unit column; the first point sits
                    // exactly on the strike position and the rest drift up to 3 units either way
                    // on x and z.
                    float height = index * 4f;
                    float x = index == 0 ? 0f : (float)(random.NextDouble() - 0.5) * 6f;
                    float z = index == 0 ? 0f : (float)(random.NextDouble() - 0.5) * 6f;
                    line.SetPosition(index, position + new Vector3(x, height, z));
                }
            }

            flash = gameObject.AddComponent<Light>();
            flash.color = new Color(0.75f, 0.85f, 1f); flash.type = LightType.Point; flash.range = 35f; flash.intensity = 8f;
            if (thunder == null)
            {
                // 72000 samples at 24000 Hz make a 3-second mono clip; the fixed seed makes it
                // identical each time it is rebuilt.
                float[] data = new float[72000]; System.Random noise = new System.Random(7241); float last = 0f;
                for (int sample = 0; sample < data.Length; sample++)
                {
                    float time = sample / 24000f;
                    // Each sample keeps 94% of the previous value and adds 6% fresh noise, which
                    // smooths the noise into a low rumble; a sine is added, and the sum fades with
                    // exp(-1.6t) and is clamped to [-1, 1].
                    last = last * .94f + ((float)(noise.NextDouble() * 2.0 - 1.0)) * .06f;
                    data[sample] = Mathf.Clamp((last * 3f + Mathf.Sin(time * 170f) * .08f) * Mathf.Exp(-time * 1.6f), -1f, 1f);
                }
                thunder = AudioClip.Create("WC_Thunder", data.Length, 1, 24000, false); thunder.SetData(data, 0);
            }
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.clip = thunder; source.spatialBlend = 1f; source.minDistance = 15f; source.maxDistance = 300f;
            source.rolloffMode = AudioRolloffMode.Linear; source.volume = .8f;
            // The start is delayed by the distance divided by 343, capped at 1 second, e.g. 171.5
            // units gives 0.5 s.
            source.PlayDelayed(Mathf.Min(1f, Vector3.Distance(Player.m_localPlayer.transform.position, position) / 343f));
        }

        private void Update()
        {
            // Unscaled time keeps the timing independent of Time.timeScale.
            age += Time.unscaledDeltaTime;
            // The visible flash lasts 0.22 s; the object is destroyed after 4 s, which covers the
            // 3-second clip plus its delay of at most 1 s.
            if (age > .22f) { if (line != null) line.enabled = false; if (flash != null) flash.enabled = false; }
            if (age > 4f) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            live.Remove(gameObject);
        }

        public static void Clear()
        {
            // Iterates a copy, then empties the list directly, because Destroy only runs the
            // OnDestroy removals later.
            foreach (GameObject effect in live.ToArray()) if (effect != null) UnityEngine.Object.Destroy(effect);
            live.Clear();
            // Clearing the shared clip and material lets the next Build recreate them.
            if (thunder != null) UnityEngine.Object.Destroy(thunder);
            thunder = null;
            if (sharedMaterial != null) UnityEngine.Object.Destroy(sharedMaterial);
            sharedMaterial = null;
        }
    }
}
