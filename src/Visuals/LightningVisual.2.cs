/*
 * Spawns short-lived lightning bolts near the local player. Show filters by distance and tracks
 * each bolt's root in a static list. Build draws a jagged line and adds a bright point light and a
 * 3D thunder sound, and Update hides the bolt after a brief flash before destroying it. The line
 * material and the generated thunder clip are shared static assets, created on first use and
 * released by Clear.
 */
using System.Collections.Generic;
using UnityEngine;
using WorldCataclysms.Config;

namespace WorldCataclysms.Visuals
{
    internal sealed class LightningVisual : MonoBehaviour
    {
        private static AudioClip thunder;
        private static Material sharedMaterial;
        private static readonly List<GameObject> live = new List<GameObject>();
        internal static int LiveCount => live.Count;

        private LineRenderer line;
        private Light flash;
        private float age;
        public static void Show(Vector3 position, int sequence)
        {
            Player player = Player.m_localPlayer;
            // The range is 350 units scaled by the configured multiplier; a multiplier of 2 allows
            // bolts up to 700 away.
            if (player == null || player.InInterior() || Vector3.Distance(player.transform.position, position) > 350f * ModConfig.VisualDistanceMultiplier.Value) return;
            GameObject root = new GameObject("WC_Lightning"); root.transform.position = position; live.Add(root);
            root.AddComponent<LightningVisual>().Build(position, sequence);
        }
        private void Build(Vector3 position, int sequence)
        {
            var random = new System.Random(sequence);
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                if (sharedMaterial == null) sharedMaterial = new Material(shader);
                line = gameObject.AddComponent<LineRenderer>();
                line.sharedMaterial = sharedMaterial;
                line.useWorldSpace = true;
                line.positionCount = 14;
                line.startWidth = .22f;
                line.endWidth = .08f;
                line.startColor = line.endColor = new Color(.7f, .85f, 1f);
                // Fourteen points 4 units apart give a bolt 52 units tall. The first point sits
                // exactly at position, and each later one is jittered by up to 3 units in x and z,
                // seeded by sequence.
                for (int i = 0; i < 14; i++)
                {
                    float y = i * 4f;
                    float x = i == 0 ? 0f : (float)(random.NextDouble() - .5) * 6f;
                    float z = i == 0 ? 0f : (float)(random.NextDouble() - .5) * 6f;
                    line.SetPosition(i, position + new Vector3(x, y, z));
                }
            }
            flash = gameObject.AddComponent<Light>();
            flash.color = new Color(.75f, .85f, 1f);
            flash.type = LightType.Point; flash.range = 35f; flash.intensity = 8f;
            if (thunder == null)
            {
                // Three seconds of mono audio at 24000 samples per second: smoothed noise plus a
                // faint tone under a decaying envelope, clamped to the valid sample range.
                float[] samples = new float[24000 * 3]; var random2 = new System.Random(7241); float smooth = 0;
                for (int i = 0; i < samples.Length; i++) { float t = i / 24000f; smooth = smooth * .94f + ((float)random2.NextDouble() * 2 - 1) * .06f; samples[i] = Mathf.Clamp((smooth * 3f + Mathf.Sin(t * 170f) * .08f) * Mathf.Exp(-t * 1.6f), -1, 1); }
                thunder = AudioClip.Create("WC_Thunder", samples.Length, 1, 24000, false); thunder.SetData(samples, 0);
            }
            AudioSource audio = gameObject.AddComponent<AudioSource>(); audio.clip = thunder; audio.spatialBlend = 1f; audio.minDistance = 15; audio.maxDistance = 300; audio.rolloffMode = AudioRolloffMode.Linear; audio.volume = .8f;
            // The delay grows by one second per 343 units of distance and is capped at one second,
            // so a bolt 171.5 away thunders after 0.5 s.
            audio.PlayDelayed(Mathf.Min(1f, Vector3.Distance(Player.m_localPlayer.transform.position, position) / 343f));
        }
        private void Update()
        {
            age += Time.unscaledDeltaTime;
            if (age > .22f) { if (line != null) line.enabled = false; if (flash != null) flash.enabled = false; }
            // Four seconds covers the longest delay of one second plus the three-second clip.
            if (age > 4f) Destroy(gameObject);
        }
        private void OnDestroy() { live.Remove(gameObject); }
        public static void Clear()
        {
            foreach (GameObject go in live.ToArray()) if (go != null) Destroy(go);
            live.Clear();
            // Destroying the shared clip and material here means the next bolt regenerates them.
            if (thunder != null) Destroy(thunder); thunder = null;
            if (sharedMaterial != null) Destroy(sharedMaterial); sharedMaterial = null;
        }
    }
}
