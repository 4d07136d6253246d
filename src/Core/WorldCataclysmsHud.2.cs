/*
 * Builds and updates a screen overlay listing the local player's cataclysm status, refreshed four
 * times per real second. Update decides whether the overlay is shown, creates the canvas once
 * through EnsureUi and places and scales it from configuration. It then has Refresh fill parallel
 * lists of row texts and icons from the event manager and the current survival sample. Those texts
 * are copied into a fixed pool of ten row objects, hiding rows with no text and icons with no
 * sprite. OnDestroy tears the canvas down, because it survives scene loads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WorldCataclysms.Core
{
    internal sealed class WorldCataclysmsHud : MonoBehaviour
    {
        /// <summary>
        /// Number of lines produced by the last Refresh, or 0 while the overlay is hidden or
        /// destroyed.
        /// </summary>
        internal static int VisibleRowCount { get; private set; }
        /// <summary>
        /// Size of the fixed row pool built by EnsureUi. Lines beyond this count are not displayed.
        /// </summary>
        private const int MaxRows = 10;
        /// <summary>
        /// lines and rowSprites are parallel lists rebuilt on each refresh. rowContainers, rowIcons
        /// and rows are parallel lists built once and matched to them by index.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        private readonly List<Sprite> rowSprites = new List<Sprite>();
        private readonly List<GameObject> rowContainers = new List<GameObject>();
        private readonly List<Image> rowIcons = new List<Image>();
        private readonly List<Text> rows = new List<Text>();
        private GameObject root;
        private RectTransform panel;
        private float nextRefresh;

        private void Update()
        {
            if (Time.realtimeSinceStartup < nextRefresh)
            {
                return;
            }

            // Quarter-second throttle on real time.
            nextRefresh = Time.realtimeSinceStartup + 0.25f;
            var manager = WorldEventManager.Instance;
            var sample = Survival.SurvivalManager.Current;
            bool protectedByRespawn = Player.m_localPlayer != null && RespawnProtection.IsProtected(Player.m_localPlayer);
            // The overlay is hidden when the HUD setting is missing or off, or when there is no
            // manager or local player. It is also hidden when the player has no respawn
            // protection, the phase is Idle and the survival sample is missing or reports the
            // "Ninguna" penalty.
            if (Config.ModConfig.ShowHud == null
                || !Config.ModConfig.ShowHud.Value
                || manager == null
                || Player.m_localPlayer == null
                || (!protectedByRespawn && manager.Phase == EventPhase.Idle && (sample == null || sample.Penalty == "Ninguna")))
            {
                if (root != null)
                {
                    root.SetActive(false);
                }
                VisibleRowCount = 0;
                return;
            }

            // EnsureUi leaves root null when no font is found. The overlay then stays hidden and
            // creation is tried again on the next refresh.
            EnsureUi();
            if (root == null)
            {
                return;
            }

            root.SetActive(true);
            // HudX and HudY place the panel's top-left pivot as screen fractions, with HudY
            // measured down from the top. For example, HudY 0.1 puts the anchor at 0.9 of the
            // height.
            panel.anchorMin = panel.anchorMax = new Vector2(
                Config.ModConfig.HudX.Value, 1f - Config.ModConfig.HudY.Value);
            panel.localScale = Vector3.one * Config.ModConfig.HudScale.Value;
            Refresh(manager);
            // Rows beyond the produced lines are deactivated, which also drops them from the
            // vertical layout.
            for (int i = 0; i < rows.Count; i++)
            {
                bool visible = i < lines.Count;
                rowContainers[i].SetActive(visible);
                if (visible)
                {
                    rows[i].text = lines[i];
                    // A row whose sprite is null shows text only.
                    var icon = i < rowSprites.Count ? rowSprites[i] : null;
                    rowIcons[i].gameObject.SetActive(icon != null);
                    if (icon != null)
                    {
                        rowIcons[i].sprite = icon;
                    }
                }
            }
            VisibleRowCount = lines.Count;
        }

        /// <summary>
        /// Creates the canvas, the vertical panel and MaxRows rows once. Later calls return
        /// immediately while root exists.
        /// </summary>
        private void EnsureUi()
        {
            if (root != null)
            {
                return;
            }

            Font font = null;
            try
            {
                // Tries one built-in font name and falls back to a second one if loading the first
                // throws.
                font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            catch
            {
                try
                {
                    font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                }
                catch
                {
                }
            }

            if (font == null)
            {
                Plugin.Log.LogWarning("No se encontró una fuente integrada para el HUD.");
                return;
            }

            root = new GameObject("WC_StatusList", typeof(Canvas), typeof(CanvasScaler));
            // The canvas survives scene loads, so OnDestroy must destroy it explicitly.
            DontDestroyOnLoad(root);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 90;
            var scaler = root.GetComponent<CanvasScaler>();
            // The UI scales from a 1920×1080 reference, weighting width and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            var host = new GameObject("Rows",
                typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            host.transform.SetParent(root.transform, false);
            panel = host.GetComponent<RectTransform>();
            panel.pivot = new Vector2(0f, 1f);
            // Width is fixed at 420. The height comes from the ContentSizeFitter, which sizes the
            // panel to its active rows.
            panel.sizeDelta = new Vector2(420f, 0f);
            var layout = host.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 2f;
            layout.childAlignment = TextAnchor.UpperLeft;
            // The panel controls row widths but not heights, and no child is stretched.
            layout.childControlWidth = true;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            var fitter = host.GetComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            for (int i = 0; i < MaxRows; i++)
            {
                var rowObject = new GameObject("StatusRow" + i, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                rowObject.transform.SetParent(panel, false);
                var rowLayout = rowObject.GetComponent<HorizontalLayoutGroup>();
                rowLayout.spacing = 6f;
                rowLayout.childAlignment = TextAnchor.MiddleLeft;
                rowLayout.childControlWidth = false;
                rowLayout.childControlHeight = false;
                rowLayout.childForceExpandWidth = false;
                rowLayout.childForceExpandHeight = false;
                var rowElement = rowObject.GetComponent<LayoutElement>();
                rowElement.preferredWidth = 420f;
                rowElement.preferredHeight = 24f;

                var iconObject = new GameObject("Icon" + i, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                iconObject.transform.SetParent(rowObject.transform, false);
                iconObject.GetComponent<RectTransform>().sizeDelta = new Vector2(20f, 20f);
                var iconElement = iconObject.GetComponent<LayoutElement>();
                iconElement.preferredWidth = 20f;
                iconElement.preferredHeight = 20f;
                var icon = iconObject.GetComponent<Image>();
                // Icons and texts are not raycast targets, so the overlay does not catch pointer
                // input.
                icon.raycastTarget = false;

                var textObject = new GameObject("Status" + i, typeof(RectTransform), typeof(Text), typeof(Outline), typeof(LayoutElement));
                textObject.transform.SetParent(rowObject.transform, false);
                textObject.GetComponent<RectTransform>().sizeDelta = new Vector2(390f, 23f);
                var text = textObject.GetComponent<Text>();
                text.font = font;
                text.fontSize = 15;
                text.fontStyle = FontStyle.Bold;
                text.color = Color.white;
                text.alignment = TextAnchor.MiddleLeft;
                // Long lines run past the 390-unit box instead of wrapping.
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Truncate;
                text.raycastTarget = false;
                var outline = textObject.GetComponent<Outline>();
                // A dark outline offset down and to the right keeps white text readable on bright
                // backgrounds.
                outline.effectColor = new Color(0f, 0f, 0f, 0.92f);
                outline.effectDistance = new Vector2(1.4f, -1.4f);
                var textElement = textObject.GetComponent<LayoutElement>();
                textElement.preferredWidth = 390f;
                textElement.preferredHeight = 23f;
                rowContainers.Add(rowObject);
                rowIcons.Add(icon);
                rows.Add(text);
            }
        }

        /// <summary>
        /// Keeps lines and rowSprites the same length. The icon may be null.
        /// </summary>
        private void AddRow(string text, Sprite icon)
        {
            lines.Add(text);
            rowSprites.Add(icon);
        }

        /// <summary>
        /// Rebuilds the line list in display order: respawn shield, event status, protection,
        /// penalty and compact stats, then the optional temperature, air, hydration, wetness, food
        /// and hurricane shield rows. With no survival sample, only the respawn row can appear.
        /// </summary>
        private void Refresh(WorldEventManager manager)
        {
            lines.Clear();
            rowSprites.Clear();
            var player = Player.m_localPlayer;
            if (player != null && RespawnProtection.IsProtected(player))
            {
                AddRow("🛡️ Escudo del Renacido: INMUNE (" + Mathf.CeilToInt(RespawnProtection.RemainingSeconds(player)) + "s)", CataclysmStatusIcons.GetRespawnGraceSprite());
            }
            var sample = Survival.SurvivalManager.Current;
            if (sample == null)
            {
                return;
            }

            var eventIcon = CataclysmStatusIcons.GetEventSprite(manager.EventType);
            // The Idle phase shows a general risk line with the day badge. The Warning and Active
            // phases show the event name, its biome label, the world day and the remaining seconds
            // rounded up.
            if (manager.Phase == EventPhase.Idle)
            {
                AddRow("◆ Riesgo ambiental · " + CataclysmDayScaling.GetDayBadge(), CataclysmStatusIcons.GetPenaltySprite(sample.Penalty, false));
            }
            else
            {
                string biome = BiomeName(manager.EventType);
                AddRow("◆ " + (manager.Phase == EventPhase.Warning ? "Alerta: " : "Activo: ")
                                       + EventName(manager.EventType) + " [" + biome + " · Día " + CataclysmDayScaling.GetWorldDay() + "]  "
                                       + Mathf.CeilToInt(manager.RemainingSeconds) + "s", eventIcon);
            }

            // Protection text containing "ÁPEX" or "RENACIDO" counts as permanent, which selects
            // the icon variant and the check-mark prefix.
            bool permanent = sample.Protection.Contains("ÁPEX") || sample.Protection.Contains("RENACIDO");
            // The prefix is a check mark for text starting with "PROTEGIDO" or for permanent
            // protection, a half circle for exactly "MITIGADO", and an exclamation mark otherwise.
            AddRow((sample.Protection.StartsWith("PROTEGIDO") || permanent ? "✓ " : sample.Protection == "MITIGADO" ? "◐ " : "! ")
                                        + sample.Protection + " · " + sample.Effect, CataclysmStatusIcons.GetPenaltySprite(sample.Penalty, permanent));
            // The penalty row appears only when the penalty text does not start with "Ninguna".
            if (sample.Penalty != "Ninguna" && !sample.Penalty.StartsWith("Ninguna"))
            {
                AddRow("▲ " + sample.Penalty, CataclysmStatusIcons.GetPenaltySprite(sample.Penalty, false));
            }

            var playerStats = Player.m_localPlayer;
            string compactStats = CataclysmStatBalance.BuildCompactStatsLine(playerStats);
            if (!string.IsNullOrEmpty(compactStats))
            {
                AddRow("⚔ " + compactStats, CataclysmStatusIcons.GetPenaltySprite(sample.Penalty, permanent));
            }

            // Temperature is shown only outside the 35–75 band. Air is shown only below 0.75, as a
            // percentage (0.62 becomes 62%), and hydration only below 65.
            if (sample.TemperatureEnabled && (sample.Temperature < 35f || sample.Temperature > 75f))
            {
                AddRow("● Temperatura " + Mathf.RoundToInt(sample.Temperature) + "%", CataclysmStatusIcons.GetPenaltySprite("Hipotermia", false));
            }

            if (sample.AirQualityEnabled && sample.AirQuality < 0.75f)
            {
                AddRow("● Aire " + Mathf.RoundToInt(sample.AirQuality * 100f) + "%", CataclysmStatusIcons.GetPenaltySprite("Aire tóxico", false));
            }

            if (sample.HydrationEnabled && sample.Hydration < 65f)
            {
                AddRow("● Hidratación " + Mathf.RoundToInt(sample.Hydration) + "%", CataclysmStatusIcons.GetPenaltySprite("Deshidratación", false));
            }

            if (sample.Wet)
            {
                AddRow("● Humedad agrava frío y viento", null);
            }

            string foodStatus = FoodExposure.Description();
            if (!string.IsNullOrEmpty(foodStatus))
            {
                AddRow("◆ " + foodStatus, null);
            }

            // Shown when a hurricane is active and the shield cancels more than 5% of the wind
            // push, using the same calculation as the physics patch.
            if (ActiveEventRules.Active(Events.WorldEventType.Hurricane)
                && Core.HurricaneDefense.ShieldReduction(Player.m_localPlayer) > 0.05f)
            {
                AddRow("▣ Escudo contra el viento", CataclysmStatusIcons.GetPenaltySprite(null, true));
            }
        }

        /// <summary>
        /// Biome label for the status row. Unlisted types read "Mundo".
        /// </summary>
        private static string BiomeName(Events.WorldEventType type)
        {
            switch (type)
            {
                case Events.WorldEventType.Thunderstorm: return "Praderas/Bosque";
                case Events.WorldEventType.ToxicFog: return "Pantano";
                case Events.WorldEventType.Blizzard: return "Montaña";
                case Events.WorldEventType.Hurricane: return "Bosque/Planicies";
                case Events.WorldEventType.MeteorShower: return "Ashlands";
                case Events.WorldEventType.MagicalAurora: return "Mistlands";
                case Events.WorldEventType.Tsunami: return "Océano";
                default: return "Mundo";
            }
        }
        /// <summary>
        /// Display name for each event. Unlisted types fall back to the enum name.
        /// </summary>
        private static string EventName(Events.WorldEventType type)
        {
            switch (type)
            {
                case Events.WorldEventType.Thunderstorm: return "Tormenta eléctrica";
                case Events.WorldEventType.ToxicFog: return "Niebla tóxica";
                case Events.WorldEventType.MagicalAurora: return "Aurora mágica";
                case Events.WorldEventType.MeteorShower: return "Lluvia de meteoritos";
                case Events.WorldEventType.Tsunami: return "Maremoto";
                case Events.WorldEventType.Hurricane: return "Huracán";
                case Events.WorldEventType.Blizzard: return "Ventisca";
                default: return type.ToString();
            }
        }

        /// <summary>
        /// Destroys the persistent canvas and empties the pools, so no references to destroyed
        /// objects remain and the row count reads 0.
        /// </summary>
        private void OnDestroy()
        {
            if (root != null)
            {
                Destroy(root);
            }
            root = null;
            panel = null;
            rows.Clear();
            rowContainers.Clear();
            rowIcons.Clear();
            rowSprites.Clear();
            VisibleRowCount = 0;
        }
    }
}
