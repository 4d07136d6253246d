/*
 * Draws two waving colored bands above the local player while the requested event is an active
 * magical aurora. The component reads the static state set by SetState each frame; when the
 * conditions hold, the bands are built once and redrawn, otherwise everything is torn down. Each
 * build creates its own objects and materials, and Clear destroys both, also when the component is
 * destroyed.
 */
using UnityEngine;

namespace WorldCataclysms.Visuals;

/// <summary>
/// Discreet client fantasy layers using line renderers.
/// </summary>
internal sealed class AuroraVisual : MonoBehaviour
{
    /// <summary>
    /// Static, so one SetState call steers every aurora component.
    /// </summary>
    private static Events.WorldEventType requestedType;

    private static Core.EventPhase requestedPhase;

    public static void SetState(
        Events.WorldEventType type,
        Core.EventPhase phase)
    {
        requestedType = type;
        requestedPhase = phase;
    }
    private GameObject? root;
    private LineRenderer? first;
    private LineRenderer? second;
    private Material? firstMaterial;
    private Material? secondMaterial;

    private void Update()
    {
        var player = Player.m_localPlayer;
        // Any failed condition clears the bands, so leaving the region, entering a building, the
        // intro or a phase change removes them at once.
        if (requestedType != Events.WorldEventType.MagicalAurora ||
            requestedPhase != Core.EventPhase.Active ||
            player == null ||
            !Core.RegionalEventRules.Affects(
                Events.WorldEventType.MagicalAurora,
                player) ||
    player.InInterior() ||
    player.InIntro())
        {
            Clear();
            return;
        }

        if (root == null)
        {
            Build();
        }

        // Build leaves root null when neither shader exists, so drawing waits for a later frame
        // that succeeds.
        if (root == null)
        {
            return;
        }

        var center = player.transform.position;

        Draw(first!, center, 0f, new Color(.1f, 1f, .65f, .8f));
        Draw(second!, center, 9f, new Color(.55f, .2f, 1f, .72f));
    }

    private void Build()
    {
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (shader == null)
        {
            return;
        }

        root = new GameObject("WC_Aurora");
        firstMaterial = new Material(shader);
        secondMaterial = new Material(shader);
        first = MakeLine("AuroraGreen", firstMaterial, 3.8f);
        second = MakeLine("AuroraViolet", secondMaterial, 3f);
    }

    private LineRenderer MakeLine(
        string name,
        Material material,
        float width)
    {
        var obj = new GameObject(name);
        // Parenting under root means destroying root also removes both line objects.
        obj.transform.SetParent(root!.transform, false);

        var line =
            obj.AddComponent<LineRenderer>();

        line.material = material;

        line.useWorldSpace = true;

        line.positionCount = 28;

        line.startWidth =
        line.endWidth = width;

        return line;
    }

    private static void Draw(LineRenderer line, Vector3 center, float phase, Color color)
    {
        line.startColor = line.endColor = color;
        for (var i = 0; i < line.positionCount; i++)
        {
            // Across 28 points x runs from -67.5 to 67.5 in steps of 5, height waves between 33
            // and 43 over time, and z sways 12 to either side, with phase 9 offsetting the second
            // band.
            var x = (i - (line.positionCount - 1) / 2f) * 5f;
            var y = 38f + Mathf.Sin(Time.unscaledTime * 0.5f + i * 0.42f + phase) * 5f;
            var z = Mathf.Sin(i * 0.23f + phase) * 12f;
            line.SetPosition(i, center + new Vector3(x, y, z));
        }
    }

    private void Clear()
    {
        if (root != null)
        {
            Destroy(root);
        }

        root = null;
        first = second = null;

        // The materials were created with new Material, so they are destroyed separately from the
        // objects.
        if (firstMaterial != null)
        {
            Destroy(firstMaterial);
        }

        if (secondMaterial != null)
        {
            Destroy(secondMaterial);
        }

        firstMaterial = secondMaterial = null;
    }

    private void OnDestroy() => Clear();
}
