/*
 * Draws a two-band aurora above the local player while a magical aurora event is in its active
 * phase. Other code pushes the current event type and phase into static fields through SetState.
 * Update reads them every frame, lazily builds a root object with two line renderers and their own
 * materials, and redraws both bands around the player. Clear tears everything down as soon as the
 * conditions fail or the component is destroyed.
 */
using UnityEngine;
using WorldCataclysms.Core;
using WorldCataclysms.Events;

namespace WorldCataclysms.Visuals
{
    internal sealed class AuroraVisual : MonoBehaviour
    {
        private static WorldEventType requestedType;
        private static EventPhase requestedPhase;
        public static void SetState(WorldEventType type, EventPhase phase)
        {
            requestedType = type;
            requestedPhase = phase;
        }
        private GameObject root;
        private LineRenderer first;
        private LineRenderer second;
        private Material firstMaterial;
        private Material secondMaterial;
        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Leaving the event, going indoors, the intro or having no local player all destroy
            // the objects, so they are rebuilt fresh next time.
            if (requestedType != WorldEventType.MagicalAurora || requestedPhase != EventPhase.Active || player == null || player.InInterior() || player.InIntro()) { Clear(); return; }
            if (root == null) Build();
            // Build leaves root null when neither shader is found, so it is retried every frame.
            if (root == null) return;
            Vector3 center = player.transform.position;
            Draw(first, center, 0f, new Color(.1f, 1f, .65f, .8f));
            Draw(second, center, 9f, new Color(.55f, .2f, 1f, .72f));
        }
        private void Build()
        {
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null) return;
            root = new GameObject("WC_Aurora");
            firstMaterial = new Material(shader);
            secondMaterial = new Material(shader);
            first = MakeLine("AuroraGreen", firstMaterial, 3.8f);
            second = MakeLine("AuroraViolet", secondMaterial, 3f);
        }
        private LineRenderer MakeLine(string name, Material material, float width)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.material = material;
            line.useWorldSpace = true;
            line.positionCount = 28;
            line.startWidth = line.endWidth = width;
            return line;
        }
        private static void Draw(LineRenderer line, Vector3 center, float phase, Color color)
        {
            line.startColor = line.endColor = color;
            for (int i = 0; i < line.positionCount; i++)
            {
                // With 28 points, x runs from -67.5 to 67.5 in steps of 5 around the player. y
                // waves between 33 and 43 over unscaled time, z bends by up to 12, and phase
                // offsets the second band.
                float x = (i - (line.positionCount - 1) / 2f) * 5f;
                float y = 38f + Mathf.Sin(Time.unscaledTime * .5f + i * .42f + phase) * 5f;
                float z = Mathf.Sin(i * .23f + phase) * 12f;
                line.SetPosition(i, center + new Vector3(x, y, z));
            }
        }
        private void Clear()
        {
            if (root != null) Destroy(root);
            root = null; first = second = null;
            if (firstMaterial != null) Destroy(firstMaterial);
            if (secondMaterial != null) Destroy(secondMaterial);
            firstMaterial = secondMaterial = null;
        }
        private void OnDestroy() { Clear(); }
    }
}
