/*
 * Draws an on-screen list of up to ten status rows for the local player and refreshes it four
 * times a second. Update first decides whether there is anything to show: a respawn shield, an
 * event phase other than inactive, or a penalty other than exactly "Ninguna". It then builds the
 * UI once through EnsureUi, calls Refresh to fill the parallel lines and rowSprites lists, and
 * copies them onto the prebuilt row objects. rowContainers, rowIcons and rows share indices and
 * are filled together. OnDestroy removes the canvas and resets the row count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Core
{
    internal sealed class WorldCataclysmsHud : MonoBehaviour
    {
        /// <summary>
        /// Number of rows shown by the last refresh; zero while the HUD is hidden.
        /// </summary>
        internal static int VisibleRowCount { get; private set; }
        private const int MaxRows = 10;
        /// <summary>
        /// lines and rowSprites run in parallel: index i of each describes row i, and Refresh
        /// rebuilds both on every refresh.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        private readonly List<Sprite> rowSprites = new List<Sprite>();
        private readonly List<GameObject> rowContainers = new List<GameObject>();
        private readonly List<Image> rowIcons = new List<Image>();
        private GameObject root; private RectTransform panel; private readonly List<Text> rows = new List<Text>();
        private float nextRefresh;

        private void Update()
        {
            if (Time.realtimeSinceStartup < nextRefresh) return;
            // Redraws at most every 0.25 seconds of real time.
            nextRefresh = Time.realtimeSinceStartup + 0.25f;
            WorldEventManager manager = WorldEventManager.Instance;
            ExposureSample sample = SurvivalManager.Current;
            bool respawnProtected = Player.m_localPlayer != null && RespawnProtection.IsProtected(Player.m_localPlayer);
            // Hides when the HUD is disabled or there is no manager or local player. It also hides
            // when nothing is happening: no respawn shield, an inactive event, and either no
            // sample or a penalty of exactly "Ninguna". An inactive event with another penalty
            // still shows.
            if (Config.ModConfig.ShowHud == null || !Config.ModConfig.ShowHud.Value || manager == null || Player.m_localPlayer == null ||
                (!respawnProtected && manager.Phase == EventPhase.Idle &&
                (sample == null || sample.Penalty == "Ninguna")))
            {
                if (root != null) root.SetActive(false);
                VisibleRowCount = 0;
                return;
            }
            EnsureUi();
            // EnsureUi leaves root null when no font is found; in that case nothing is drawn this
            // time, and the build is retried on the next refresh.
            if (root == null) return;
            root.SetActive(true);
            // HudY is measured from the top, so it is flipped into Unity's bottom-up anchor space;
            // with a pivot of (0,1), the panel's top-left corner sits at that point. Example: HudY
            // 0.1 gives anchor y 0.9.
            panel.anchorMin = panel.anchorMax = new Vector2(Config.ModConfig.HudX.Value, 1f - Config.ModConfig.HudY.Value);
            panel.localScale = Vector3.one * Config.ModConfig.HudScale.Value;
            Refresh(manager);
            // Rows beyond the number of lines are hidden, and a row's icon is hidden when its
            // sprite is null.
            for (int i = 0; i < rows.Count; i++) {
                bool visible = i < lines.Count;
                rowContainers[i].SetActive(visible);
                if (!visible) continue;
                rows[i].text = lines[i];
                Sprite icon = i < rowSprites.Count ? rowSprites[i] : null;
                rowIcons[i].gameObject.SetActive(icon != null);
                if (icon != null) rowIcons[i].sprite = icon;
            }
            VisibleRowCount = lines.Count;
        }

        private void EnsureUi()
        {
            if (root != null) return;
            Font font = null;
            // Tries LegacyRuntime.ttf first and falls back to Arial.ttf; if both fail, the HUD
            // stays hidden and a warning is logged.
            try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch
            {
                try { font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                catch { /* no fuente disponible */ }
            }
            if (font == null) {
                Plugin.Log.LogWarning("No se encontró una fuente integrada para el HUD.");
                return;
            }
            root = new GameObject("WC_StatusList", typeof(Canvas), typeof(CanvasScaler));
            // The canvas survives scene loads, so OnDestroy has to destroy it explicitly.
            DontDestroyOnLoad(root);
            Canvas canvas = root.GetComponent<Canvas>();
            // A screen-space overlay with sorting order 90 draws above canvases with a lower
            // order.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 90;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against a 1920×1080 reference, weighting width and height equally.
            scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
            GameObject panelObject = new GameObject("Rows", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            panelObject.transform.SetParent(root.transform, false);
            // The top-left pivot anchors the panel at its corner; width is fixed at 420, and the
            // ContentSizeFitter sets the height from the rows.
            panel = panelObject.GetComponent<RectTransform>(); panel.pivot = new Vector2(0, 1); panel.sizeDelta = new Vector2(420, 0);
            VerticalLayoutGroup layout = panelObject.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 2; layout.childAlignment = TextAnchor.UpperLeft; layout.childControlWidth = true;
            layout.childControlHeight = false; layout.childForceExpandWidth = false; layout.childForceExpandHeight = false;
            panelObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Each row is a horizontal group with a 20×20 icon and a 390-wide text. Both ignore
            // raycasts, so the overlay never catches clicks.
            for (int i = 0; i < MaxRows; i++) {
                GameObject rowObject = new GameObject("StatusRow" + i, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                rowObject.transform.SetParent(panel, false);
                HorizontalLayoutGroup rowLayout = rowObject.GetComponent<HorizontalLayoutGroup>();
                rowLayout.spacing = 6; rowLayout.childAlignment = TextAnchor.MiddleLeft;
                rowLayout.childControlWidth = false; rowLayout.childControlHeight = false;
                rowLayout.childForceExpandWidth = false; rowLayout.childForceExpandHeight = false;
                LayoutElement rowElement = rowObject.GetComponent<LayoutElement>();
                rowElement.preferredWidth = 420; rowElement.preferredHeight = 24;

                GameObject iconObject = new GameObject("Icon" + i, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                iconObject.transform.SetParent(rowObject.transform, false);
                RectTransform iconTransform = iconObject.GetComponent<RectTransform>();
                iconTransform.sizeDelta = new Vector2(20, 20);
                LayoutElement iconElement = iconObject.GetComponent<LayoutElement>();
                iconElement.preferredWidth = 20; iconElement.preferredHeight = 20;
                Image icon = iconObject.GetComponent<Image>(); icon.raycastTarget = false;

                GameObject go = new GameObject("Status" + i, typeof(RectTransform), typeof(Text), typeof(Outline), typeof(LayoutElement));
                go.transform.SetParent(rowObject.transform, false);
                RectTransform rt = go.GetComponent<RectTransform>(); rt.sizeDelta = new Vector2(390, 23);
                Text text = go.GetComponent<Text>(); text.font = font; text.fontSize = 15; text.fontStyle = FontStyle.Bold;
                // Long text overflows sideways instead of wrapping, and anything taller than the
                // row is cut off.
                text.color = Color.white; text.alignment = TextAnchor.MiddleLeft; text.horizontalOverflow = HorizontalWrapMode.Overflow; text.verticalOverflow = VerticalWrapMode.Truncate; text.raycastTarget = false;
                Outline outline = go.GetComponent<Outline>(); outline.effectColor = new Color(0, 0, 0, .92f); outline.effectDistance = new Vector2(1.4f, -1.4f);
                LayoutElement textElement = go.GetComponent<LayoutElement>();
                textElement.preferredWidth = 390; textElement.preferredHeight = 23;
                // All three lists are appended in the same step to keep their indices aligned.
                rowContainers.Add(rowObject); rowIcons.Add(icon); rows.Add(text);
            }
        }

        /// <summary>
        /// Adding both together keeps lines and rowSprites the same length, even when the icon is
        /// null.
        /// </summary>
        private void AddRow(string text, Sprite icon) { lines.Add(text); rowSprites.Add(icon); }

        private void Refresh(WorldEventManager manager)
        {
            lines.Clear(); rowSprites.Clear();
            Player player = Player.m_localPlayer;
            if (player != null && RespawnProtection.IsProtected(player))
            {
                // Seconds are rounded up, so the last partial second still reads 1s.
                AddRow($"🛡️ Escudo del Renacido: INMUNE ({Mathf.CeilToInt(RespawnProtection.RemainingSeconds(player))}s)", CataclysmStatusIcons.GetRespawnGraceSprite());
            }
            // Without a survival sample, only the respawn shield row (if any) appears.
            ExposureSample sample = SurvivalManager.Current; if (sample == null) return;
            Sprite eventSprite = CataclysmStatusIcons.GetEventSprite(manager.EventType);
            // While inactive, shows a general risk row with the day badge. Otherwise it shows
            // "Alerta" during the warning phase or "Activo", followed by the event name, whether
            // the player's biome fits, the world day, and the remaining seconds rounded up.
            if (manager.Phase == EventPhase.Idle) AddRow($"◆ Riesgo ambiental · {CataclysmDayScaling.GetDayBadge()}", CataclysmStatusIcons.GetPenaltySprite(sample.Penalty, false));
            else AddRow((manager.Phase == EventPhase.Warning ? "◆ Alerta: " : "◆ Activo: ") + EventName(manager.EventType) +
                " [" + BiomeName(manager.EventType) + " · Día " + CataclysmDayScaling.GetWorldDay() + "]  " + Mathf.CeilToInt(manager.RemainingSeconds) + "s",
                eventSprite);
            // Protection containing "ÁPEX" or "RENACIDO" counts as extreme and selects the extreme
            // icon variant.
            bool extreme = sample.Protection.Contains("ÁPEX") || sample.Protection.Contains("RENACIDO");
            // The prefix is a check mark for protection starting with "PROTEGIDO" or for extreme
            // protection, a half circle for exactly "MITIGADO", and "!" otherwise.
            AddRow((sample.Protection.StartsWith("PROTEGIDO") || extreme ? "✓ " : sample.Protection == "MITIGADO" ? "◐ " : "! ") + sample.Protection + " · " + sample.Effect,
                CataclysmStatusIcons.GetPenaltySprite(sample.Penalty, extreme));
            // A penalty row appears only when the penalty doesn't begin with "Ninguna".
            if (sample.Penalty != "Ninguna" && !sample.Penalty.StartsWith("Ninguna")) AddRow("▲ " + sample.Penalty, CataclysmStatusIcons.GetPenaltySprite(sample.Penalty, false));
            string balance = CataclysmStatBalance.BuildCompactStatsLine(player);
            if (!string.IsNullOrEmpty(balance))
                AddRow("⚔ " + balance, CataclysmStatusIcons.GetPenaltySprite(sample.Penalty, extreme));
            // Temperature is listed only outside the 35–75 band; for example, 30.6 reads as 31%.
            if (sample.TemperatureEnabled) { if (sample.Temperature < 35 || sample.Temperature > 75) AddRow($"● Temperatura {Mathf.RoundToInt(sample.Temperature)}%", CataclysmStatusIcons.GetPenaltySprite("Hipotermia", false)); }
            // Air quality is listed below 0.75, shown as a percentage; for example, 0.62 reads as
            // 62%.
            if (sample.AirQualityEnabled) { if (sample.AirQuality < .75f) AddRow($"● Aire {Mathf.RoundToInt(sample.AirQuality * 100)}%", CataclysmStatusIcons.GetPenaltySprite("Aire tóxico", false)); }
            // Hydration is listed only below 65.
            if (sample.HydrationEnabled) { if (sample.Hydration < 65) AddRow($"● Hidratación {Mathf.RoundToInt(sample.Hydration)}%", CataclysmStatusIcons.GetPenaltySprite("Deshidratación", false)); }
            if (sample.Wet) AddRow("● Humedad agrava frío y viento", null);
            string foodLine = FoodExposure.Description();
            if (!string.IsNullOrEmpty(foodLine)) AddRow("◆ " + foodLine, null);
        }

        private static string BiomeName(WorldEventType type)
        {
            // Checks the local player's current biome against the event type; without a local
            // player, the result is "Fuera de alcance".
            return Player.m_localPlayer != null && WorldEventManager.IsBiomeApplicable(type, Player.m_localPlayer.GetCurrentBiome()) ? "Bioma compatible" : "Fuera de alcance";
        }

        private static string EventName(WorldEventType type)
        {
            switch (type)
            {
                case WorldEventType.Thunderstorm: return "Tormenta eléctrica";
                case WorldEventType.ToxicFog: return "Niebla tóxica";
                case WorldEventType.MagicalAurora: return "Aurora mágica";
                case WorldEventType.MeteorShower: return "Lluvia de meteoritos";
                case WorldEventType.DustStorm: return "Tormenta de polvo";
                case WorldEventType.Blizzard: return "Ventisca";
                // Event types without a listed name fall back to the enum name.
                default: return type.ToString();
            }
        }

        private void OnDestroy()
        {
            // Destroys the canvas and empties the row lists, so the row count reads zero
            // afterward.
            if (root != null) Destroy(root); root = null; panel = null; rows.Clear(); rowContainers.Clear(); rowIcons.Clear(); rowSprites.Clear(); VisibleRowCount = 0;
        }
    }
}
