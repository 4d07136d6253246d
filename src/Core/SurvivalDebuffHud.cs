/*
 * Shows survival warnings under the active cataclysm's status icon and is driven by a postfix on
 * the HUD's status-effect update. On each call it finds the event's widget by effect name. It
 * hides the panel when there is no widget, no sample for the local player, or no active debuff. It
 * rebuilds the rows when the host widget changes, and rewrites row positions and labels only when
 * a new sample object arrives. The arrays rows, labels, kinds and penaltyNames share the same index
 * for each debuff.
 */
namespace WorldCataclysms.Core;

using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;

internal static class SurvivalDebuffHud
{
    private static readonly GameObject[] rows = new GameObject[4];
    private static readonly TextMeshProUGUI[] labels = new TextMeshProUGUI[4];
    private static readonly SurvivalDebuff[] kinds = { SurvivalDebuff.Cold, SurvivalDebuff.Heat, SurvivalDebuff.Thirst, SurvivalDebuff.ToxicAir };
    private static readonly string[] penaltyNames = { "Hipotermia", "Sobrecalentamiento", "Deshidratación", "Aire tóxico" };
    private static RectTransform host;
    private static GameObject panel;
    private static ExposureSample lastSample;

    // El widget se coloca debajo del icono de estado del evento activo y
    // solo se actualiza cuando cambia la muestra de exposición.
    internal static void Update(List<StatusEffect> effects, List<RectTransform> widgets)
    {
        WorldEventManager ev = WorldEventManager.Instance;
        ExposureSample sample = SurvivalManager.Current;
        Player player = Player.m_localPlayer;
        RectTransform eventWidget = null;
        if (ev != null && ev.Phase == EventPhase.Active && player != null && !player.IsDead() && !player.InIntro()
            && effects != null && widgets != null && effects.Count == widgets.Count)
        {
            for (int i = 0; i < effects.Count; ++i)
            {
                if (effects[i] != null && effects[i].name == "WC_SE_ActiveCataclysm")
                {
                    eventWidget = widgets[i];
                    break;
                }
            }
        }
        // A sample that belongs to another player is treated as missing.
        if (eventWidget == null || sample == null || sample.Player != player)
        {
            if (panel != null)
                panel.SetActive(false);
            lastSample = null;
            return;
        }
        // Respawn protection, apex gear, or a magical aurora that affects the player are passed as
        // the protection flag together with the three exposure readings.
        SurvivalDebuff active = SurvivalIndicators.Active(RespawnProtection.IsProtected(player) || sample.ApexProtected || (ev.EventType == WorldEventType.MagicalAurora && RegionalEventRules.Affects(ev.EventType, player)),
            sample.Temperature, sample.Hydration, sample.AirQuality);
        if (active == 0)
        {
            if (panel != null)
                panel.SetActive(false);
            lastSample = null;
            return;
        }
        // The rows are rebuilt when the status list hands over a different widget object or the
        // panel has been destroyed.
        if (host != eventWidget || panel == null)
            Build(eventWidget);
        if (panel == null)
            return;
        panel.SetActive(true);
        // Checks reference identity, not values, so the labels refresh only when SurvivalManager
        // publishes a new sample object.
        if (ReferenceEquals(lastSample, sample))
            return;
        lastSample = sample; int shown = 0;
        for (int i = 0; i < kinds.Length; ++i)
        {
            bool has = (active & kinds[i]) != 0; rows[i].SetActive(has);
            // Visible rows are stacked 30 units apart in kind order. Example: if Cold and Thirst
            // are active, Cold sits at y 0 and Thirst at y -30.
            if (has) { rows[i].GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -shown++ * 30f); labels[i].text = SurvivalIndicators.Name(kinds[i], sample.Temperature, sample.Hydration, sample.AirQuality); }
        }
    }
    private static void Build(RectTransform eventWidget)
    {
        if (panel != null)
            UnityEngine.Object.Destroy(panel);
        host = eventWidget;
        panel = new GameObject("WC_SurvivalDebuffs", typeof(RectTransform), typeof(LayoutElement));
        // Ignoring layout keeps the host's layout group from moving or resizing the panel.
        panel.GetComponent<LayoutElement>().ignoreLayout = true;
        RectTransform root = panel.GetComponent<RectTransform>();
        root.SetParent(host, false); root.anchorMin = root.anchorMax = new Vector2(0f, 0f); root.pivot = new Vector2(0f, 1f);
        // The panel hangs 8 units below the widget's bottom-left corner and is at least 180 wide.
        root.anchoredPosition = new Vector2(0f, -8f); root.sizeDelta = new Vector2(Mathf.Max(180f, host.rect.width), 120f);
        TMP_Text source = host.GetComponentInChildren<TMP_Text>();
        for (int i = 0; i < kinds.Length; ++i)
        {
            rows[i] = new GameObject("WC_Debuff_" + kinds[i], typeof(RectTransform));
            RectTransform row = rows[i].GetComponent<RectTransform>(); row.SetParent(root, false);
            row.anchorMin = row.anchorMax = new Vector2(0f, 1f); row.pivot = new Vector2(0f, 1f); row.sizeDelta = new Vector2(root.sizeDelta.x, 28f);
            GameObject icon = new("Icon", typeof(RectTransform), typeof(Image)); RectTransform iconRect = icon.GetComponent<RectTransform>(); iconRect.SetParent(row, false);
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 1f); iconRect.pivot = new Vector2(0f, 1f); iconRect.sizeDelta = new Vector2(26f, 26f);
            Image image = icon.GetComponent<Image>(); image.raycastTarget = false; image.sprite = CataclysmStatusIcons.GetPenaltySprite(penaltyNames[i], false);
            GameObject label = new("Label", typeof(RectTransform), typeof(TextMeshProUGUI)); RectTransform labelRect = label.GetComponent<RectTransform>(); labelRect.SetParent(row, false);
            labelRect.anchorMin = labelRect.anchorMax = new Vector2(0f, 1f); labelRect.pivot = new Vector2(0f, 1f); labelRect.anchoredPosition = new Vector2(32f, 0f); labelRect.sizeDelta = new Vector2(root.sizeDelta.x - 32f, 28f);
            TextMeshProUGUI tmp = label.GetComponent<TextMeshProUGUI>(); if (source != null) tmp.font = source.font; tmp.fontSize = 14f; tmp.color = new Color(1f, .74f, .4f);
            tmp.alignment = TextAlignmentOptions.MidlineLeft; tmp.raycastTarget = false; tmp.textWrappingMode = TextWrappingModes.NoWrap; labels[i] = tmp;
        }
        // Clearing the last sample forces the new rows to be filled on the next update.
        lastSample = null;
    }
}

[HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
[HarmonyPriority(Priority.Last)]
internal static class SurvivalDebuffHudPatch
{
    /// <summary>
    /// Harmony passes the original method's first argument as __0 and the private status-widget
    /// list as ___m_statusEffects.
    /// </summary>
    private static void Postfix(List<StatusEffect> __0, List<RectTransform> ___m_statusEffects)
    {
        SurvivalDebuffHud.Update(__0, ___m_statusEffects);
    }
}
