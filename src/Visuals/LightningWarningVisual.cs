/*
 * Draws a short-lived pale blue ring on the client to warn of a strike: each warning is its own
 * object that destroys itself after 1.4 seconds, while all rings share one static material until
 * Release destroys it.
 */
using UnityEngine;

namespace WorldCataclysms.Visuals;

internal sealed class LightningWarningVisual : MonoBehaviour
{
    private static Material? shared;
    private float until;

    internal static void Show(Vector3 position, float radius)
    {
        var player = Player.m_localPlayer;
        // Skips players indoors or more than 200 units away, comparing squared distances to avoid
        // a square root.
        if (player == null || player.InInterior() ||
            (player.transform.position - position).sqrMagnitude > 200f * 200f)
        {
            return;
        }

        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (shader == null)
        {
            return;
        }

        if (shared == null)
        {
            shared = new Material(shader);
        }

        var obj = new GameObject("WC_LightningWarning");
        obj.AddComponent<LightningWarningVisual>().until = Time.time + 1.4f;
        var line = obj.AddComponent<LineRenderer>();
        line.sharedMaterial = shared;
        line.useWorldSpace = true;
        line.loop = true;
        line.positionCount = 32;
        line.startWidth = line.endWidth = 0.12f;
        line.startColor = line.endColor = new Color(0.65f, 0.85f, 1f, 0.75f);

        for (var i = 0; i < 32; i++)
        {
            var angle = i * Mathf.PI * 2f / 32f;
            // Thirty-two points every 11.25 degrees, raised 0.15 above the given point and closed
            // by the loop flag, form the ring.
            line.SetPosition(i, position + new Vector3(
                Mathf.Cos(angle) * radius, 0.15f, Mathf.Sin(angle) * radius));
        }
    }

    private void Update()
    {
        if (Time.time >= until)
        {
            Destroy(gameObject);
        }
    }

    internal static void Release()
    {
        if (shared != null)
        {
            Destroy(shared);
        }

        shared = null;
    }
}
