/*
 * Draws round medallion icons pixel by pixel at runtime and feeds them, with countdown text and
 * rich-text tooltips, into the game's HUD status-effect list. A Harmony postfix on
 * SEMan.GetHUDStatusEffects hands the local player's list to AppendHudStatusEffects. That method
 * updates two lazily created CataclysmDynamicStatusEffect objects and appends them when respawn
 * protection runs or an event is in its warning or active phase. Icons come from the Get*Sprite
 * methods, which draw each texture once through CreateMedallionSprite and DrawGlyph and keep it in
 * a shared string-keyed cache. Tooltip text is rebuilt at most twice per second through a separate
 * set of static cache fields, and the subclass returns whatever text was last assigned.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Core
{
    /// <summary>
    /// Sprites sintéticos para los iconos de efectos de estado del HUD.
    /// </summary>
    internal static class CataclysmStatusIcons
    {
        /// <summary>
        /// Holds every generated sprite for the lifetime of the process, keyed by strings such as
        /// "Event_Blizzard" or "Protected_Apex". Entries are never removed, so each distinct key
        /// costs one 64x64 texture.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Both status-effect objects are created once and then reused. Their names, icons and text
        /// are overwritten in place on every call, so the HUD list keeps seeing the same instances.
        /// </summary>
        private static CataclysmDynamicStatusEffect eventEffect;
        private static CataclysmDynamicStatusEffect respawnEffect;

        /// <summary>
        /// Returns the cached badge for an event type and draws it on first request. The key uses
        /// the enum name, so each type maps to exactly one sprite.
        /// </summary>
        public static Sprite GetEventSprite(WorldEventType type)
        {
            string key = "Event_" + type;
            // The extra null test uses Unity's overloaded equality. A sprite destroyed elsewhere
            // therefore counts as missing and is redrawn and stored again instead of being
            // returned.
            if (SpriteCache.TryGetValue(key, out Sprite cached) && cached != null)
                return cached;

            Sprite sprite;
            switch (type)
            {
                case WorldEventType.Thunderstorm:
                    sprite = CreateMedallionSprite(key, new Color(0.14f, 0.24f, 0.45f), new Color(1f, 0.86f, 0.22f), new Color(0.45f, 0.82f, 1f), GlyphKind.Lightning);
                    break;
                case WorldEventType.ToxicFog:
                    sprite = CreateMedallionSprite(key, new Color(0.10f, 0.28f, 0.14f), new Color(0.38f, 0.95f, 0.32f), new Color(0.75f, 1f, 0.45f), GlyphKind.BioFog);
                    break;
                case WorldEventType.Blizzard:
                    sprite = CreateMedallionSprite(key, new Color(0.10f, 0.26f, 0.42f), new Color(0.55f, 0.92f, 1f), Color.white, GlyphKind.Snowflake);
                    break;
                case WorldEventType.DustStorm:
                    sprite = CreateMedallionSprite(key, new Color(0.35f, 0.16f, 0.06f), new Color(0.85f, 0.52f, 0.22f), new Color(1f, 0.84f, 0.54f), GlyphKind.Vortex);
                    break;
                case WorldEventType.MeteorShower:
                    sprite = CreateMedallionSprite(key, new Color(0.38f, 0.10f, 0.06f), new Color(1f, 0.42f, 0.10f), new Color(1f, 0.88f, 0.25f), GlyphKind.Meteor);
                    break;
                case WorldEventType.MagicalAurora:
                    sprite = CreateMedallionSprite(key, new Color(0.24f, 0.10f, 0.40f), new Color(0.82f, 0.38f, 1f), new Color(0.35f, 0.98f, 0.9f), GlyphKind.AuroraStar);
                    break;
                // Any event type without its own case gets the neutral grey medallion with the
                // warning triangle.
                default:
                    sprite = CreateMedallionSprite(key, new Color(0.20f, 0.20f, 0.25f), Color.yellow, Color.white, GlyphKind.Warning);
                    break;
            }

            SpriteCache[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// Picks the penalty badge. When protectedApex is true, the penalty string is ignored and
        /// the shared shield badge is returned.
        /// </summary>
        public static Sprite GetPenaltySprite(string penalty, bool protectedApex)
        {
            // A null penalty becomes the key "Penalty_None" and falls to the default orange
            // warning badge. Every unrecognised string gets its own cache entry, even though all
            // of them look identical.
            string key = protectedApex ? "Protected_Apex" : "Penalty_" + (penalty ?? "None");
            if (SpriteCache.TryGetValue(key, out Sprite cached) && cached != null)
                return cached;

            Sprite sprite;
            if (protectedApex)
            {
                sprite = CreateMedallionSprite(key, new Color(0.14f, 0.32f, 0.18f), new Color(0.35f, 0.95f, 0.52f), new Color(1f, 0.9f, 0.45f), GlyphKind.ShieldTorch);
            }
            else switch (penalty)
            {
                case "Hipotermia":
                    sprite = CreateMedallionSprite(key, new Color(0.08f, 0.22f, 0.42f), new Color(0.4f, 0.85f, 1f), Color.white, GlyphKind.Snowflake);
                    break;
                case "Sobrecalentamiento":
                    sprite = CreateMedallionSprite(key, new Color(0.42f, 0.12f, 0.05f), new Color(1f, 0.38f, 0.08f), new Color(1f, 0.85f, 0.25f), GlyphKind.Flame);
                    break;
                case "Deshidratación":
                    sprite = CreateMedallionSprite(key, new Color(0.38f, 0.26f, 0.06f), new Color(1f, 0.72f, 0.18f), new Color(1f, 0.92f, 0.55f), GlyphKind.Droplet);
                    break;
                case "Aire tóxico":
                    sprite = CreateMedallionSprite(key, new Color(0.12f, 0.30f, 0.10f), new Color(0.45f, 0.98f, 0.25f), new Color(0.82f, 1f, 0.5f), GlyphKind.BioFog);
                    break;
                default:
                    sprite = CreateMedallionSprite(key, new Color(0.36f, 0.22f, 0.08f), new Color(1f, 0.64f, 0.18f), Color.white, GlyphKind.Warning);
                    break;
            }

            SpriteCache[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// Uses the same shield-and-cross glyph as the apex badge, but in gold-brown colours so the
        /// two can be told apart.
        /// </summary>
        public static Sprite GetRespawnGraceSprite()
        {
            const string key = "RespawnGrace_Shield";
            if (SpriteCache.TryGetValue(key, out Sprite cached) && cached != null)
                return cached;
            Sprite sprite = CreateMedallionSprite(key, new Color(0.35f, 0.26f, 0.06f), new Color(1f, 0.84f, 0.22f), Color.white, GlyphKind.ShieldTorch);
            SpriteCache[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// Renders a 64x64 RGBA medallion in four layers: transparent outside, a gold ring with a
        /// soft rim, a background fill that darkens toward the edge, and a glyph blended on top
        /// using DrawGlyph's strength and colour choice.
        /// </summary>
        private static Sprite CreateMedallionSprite(string name, Color bg, Color primary, Color accent, GlyphKind glyph)
        {
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "WC_Icon_" + name
            };
            // Bilinear filtering with clamped wrapping keeps the scaled icon's edge from sampling
            // the opposite side of the texture.
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            // A centre at 31.5 falls exactly between pixels 31 and 32, so the disc is symmetric
            // across the 64 pixel centres.
            const float cx = 31.5f;
            const float cy = 31.5f;
            const float outerR = 29.5f;
            const float innerR = 25.5f;
            Color ring = new Color(0.86f, 0.72f, 0.36f, 1f);
            Color dark = new Color(0.06f, 0.07f, 0.09f, 0.95f);

            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = x - cx;
                    float dy = y - cy;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Pixels more than 30.7 from the centre are fully transparent, which leaves
                    // the texture's corners clear.
                    if (d > outerR + 1.2f)
                    {
                        pixels[y * 64 + x] = Color.clear;
                        continue;
                    }

                    // Anti-aliased rim: alpha is 1 up to distance 29.3 and falls to 0 at 30.7. At
                    // d = 30 it is (30.7 - 30) / 1.4 = 0.5.
                    float a = Mathf.Clamp01((outerR + 1.2f - d) / 1.4f);
                    Color c;
                    // The ring band starts at 25.5 and goes outward. t runs from 0 to 1 across it,
                    // clamped beyond 29.5. The blend toward dark is smallest at t = 0.45, which
                    // gives a bright gold line in the middle of the band. The factor is 0.72 at t
                    // = 0 and 0.88 at t = 1.
                    if (d >= innerR)
                    {
                        float t = Mathf.InverseLerp(innerR, outerR, d);
                        c = Color.Lerp(ring, dark, Mathf.Abs(t - 0.45f) * 1.6f);
                    }
                    else
                    {
                        // Inside the ring, the fill goes from bg tinted 22% toward primary at the
                        // centre to bg darkened to 65% at the inner edge. The falloff is squared,
                        // so the centre stays bright for longer.
                        float fill = d / innerR;
                        c = Color.Lerp(Color.Lerp(bg, primary, 0.22f), bg * 0.65f, fill * fill);
                        // Glyph coordinates are divided by the inner radius, so the inner disc
                        // spans -1 to 1 on both axes. Unity's SetPixels fills rows from the
                        // bottom, so positive ny points toward the top of the icon.
                        float nx = dx / innerR;
                        float ny = dy / innerR;
                        if (DrawGlyph(glyph, nx, ny, out float strength, out bool useAccent))
                        {
                            c = Color.Lerp(c, useAccent ? accent : primary, Mathf.Clamp01(strength));
                        }
                    }

                    // Alpha is applied last and overrides any alpha the colour blends produced,
                    // including the scaled alpha from bg * 0.65.
                    c.a = a;
                    pixels[y * 64 + x] = c;
                }
            }

            tex.SetPixels(pixels);
            // Apply uploads the pixel array to the GPU; until it runs, the SetPixels data is not
            // what the sprite renders.
            tex.Apply();
            // The sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Tests one normalised point against a glyph shape. On a hit it returns true, a strength
        /// from 0 to 1 (how much glyph colour replaces the background) and whether to use the
        /// accent colour instead of primary. On a miss it returns false and the background stays
        /// untouched.
        /// </summary>
        private static bool DrawGlyph(GlyphKind kind, float nx, float ny, out float strength, out bool useAccent)
        {
            strength = 0f;
            useAccent = false;
            float r = Mathf.Sqrt(nx * nx + ny * ny);
            // Nothing is drawn beyond 0.86 of the inner radius, which keeps every glyph clear of
            // the ring.
            if (r > 0.86f)
                return false;

            switch (kind)
            {
                case GlyphKind.Lightning:
                {
                    // The bolt is two slanted strokes with a sideways jump at ny = 0.05. Above the
                    // jump the stroke centre is -0.25 + 0.65 ny, so ny = 0.5 gives 0.075. Below it
                    // the centre is 0.2 + 0.65 ny, so ny = -0.5 gives -0.125.
                    float bolt = ny > 0.05f ? (-0.25f + ny * 0.65f) : (0.2f + ny * 0.65f);
                    // A short horizontal accent bar across the middle joins the two strokes. It is
                    // checked first, so it always wins.
                    if (Mathf.Abs(ny) < 0.1f && Mathf.Abs(nx) < 0.28f)
                    {
                        strength = 1f;
                        useAccent = true;
                        return true;
                    }

                    float dist = Mathf.Abs(nx - bolt);
                    if (Mathf.Abs(ny) < 0.72f && dist < 0.16f)
                    {
                        // Stroke edges fade linearly over a half-width of 0.16, with an accent
                        // core narrower than 0.06.
                        strength = 1f - dist / 0.16f;
                        useAccent = dist < 0.06f;
                        return true;
                    }
                    return false;
                }
                case GlyphKind.Snowflake:
                {
                    float angle = Mathf.Atan2(ny, nx);
                    // |cos(3θ)| peaks at every multiple of 60 degrees, so the 0.86 threshold gives
                    // six arms out to radius 0.72. A ring around radius 0.42 is added in the
                    // accent colour.
                    float spoke = Mathf.Abs(Mathf.Cos(angle * 3f));
                    bool isArm = r < 0.72f && spoke > 0.86f;
                    bool isRing = Mathf.Abs(r - 0.42f) < 0.07f;
                    if (isArm || isRing)
                    {
                        strength = 0.95f;
                        useAccent = r < 0.24f || isRing;
                        return true;
                    }
                    return false;
                }
                case GlyphKind.Vortex:
                {
                    float angle = Mathf.Atan2(ny, nx);
                    // sin(2θ - 7.5r) forms two spiral arms that turn as the radius grows. Only the
                    // annulus from 0.12 to 0.75 is drawn, and strength ramps from 0 at a spiral
                    // value of 0.35 to 1 at 0.95.
                    float spiral = Mathf.Sin(angle * 2f - r * 7.5f);
                    if (r > 0.12f && r < 0.75f && spiral > 0.35f)
                    {
                        strength = Mathf.InverseLerp(0.35f, 0.95f, spiral);
                        useAccent = r < 0.36f;
                        return true;
                    }
                    return false;
                }
                case GlyphKind.Meteor:
                {
                    // The head is a solid disc of radius 0.30 centred at (-0.22, -0.22), toward
                    // the lower left, with an accent core inside 0.15.
                    float core = Mathf.Sqrt((nx + 0.22f) * (nx + 0.22f) + (ny + 0.22f) * (ny + 0.22f));
                    if (core < 0.30f)
                    {
                        strength = 1f;
                        useAccent = core < 0.15f;
                        return true;
                    }
                    // The tail follows the diagonal nx = ny toward the upper right and narrows
                    // with distance. Its width is 0.22 at the centre and 0.22 × 0.57 ≈ 0.125 at r
                    // = 0.86.
                    float streak = Mathf.Abs(nx - ny);
                    if (nx > -0.2f && ny > -0.2f && streak < 0.22f * (1f - r * 0.5f))
                    {
                        strength = 0.88f;
                        useAccent = streak < 0.08f;
                        return true;
                    }
                    return false;
                }
                case GlyphKind.Wave:
                {
                    float waveY = -0.1f + Mathf.Sin(nx * 4.5f) * 0.22f;
                    float dist = Mathf.Abs(ny - waveY);
                    if (dist < 0.16f || (ny < waveY && ny > -0.65f))
                    {
                        strength = dist < 0.16f ? 1f : 0.75f;
                        useAccent = dist < 0.08f;
                        return true;
                    }
                    return false;
                }
                case GlyphKind.AuroraStar:
                {
                    // Raising |nx| and |ny| to 0.65 before summing bends the diamond's sides
                    // inward, giving a four-pointed star. Strength drops from 1 at the centre to
                    // 0.6 at the tips.
                    float px = Mathf.Pow(Mathf.Abs(nx), 0.65f);
                    float py = Mathf.Pow(Mathf.Abs(ny), 0.65f);
                    float star = px + py;
                    if (star < 0.68f)
                    {
                        strength = 1f - star / 0.68f * 0.4f;
                        useAccent = star < 0.32f;
                        return true;
                    }
                    return false;
                }
                case GlyphKind.BioFog:
                {
                    // The cloud is three circles of radius 0.24: upper left, upper right and
                    // bottom centre. A point is inside when its nearest centre is within 0.24.
                    float d1 = Mathf.Sqrt((nx + 0.24f) * (nx + 0.24f) + (ny - 0.14f) * (ny - 0.14f));
                    float d2 = Mathf.Sqrt((nx - 0.24f) * (nx - 0.24f) + (ny - 0.14f) * (ny - 0.14f));
                    float d3 = Mathf.Sqrt(nx * nx + (ny + 0.26f) * (ny + 0.26f));
                    float d = Mathf.Min(d1, Mathf.Min(d2, d3));
                    if (d < 0.24f)
                    {
                        strength = 1f - d / 0.24f * 0.3f;
                        useAccent = d < 0.10f;
                        return true;
                    }
                    return false;
                }
                case GlyphKind.Droplet:
                {
                    float halfW;
                    // Above ny = 0 the droplet is a triangle narrowing to a tip at 0.68. Below it
                    // is a half-ellipse with half-width 0.43 at ny = -0.12 that closes near ny =
                    // -0.67, which matches the -0.66 bound.
                    if (ny > 0f)
                        halfW = (0.68f - ny) * 0.65f;
                    else
                        halfW = 0.43f * Mathf.Sqrt(Mathf.Max(0f, 1f - (ny + 0.12f) * (ny + 0.12f) / 0.30f));
                    if (ny > -0.66f && ny < 0.68f && Mathf.Abs(nx) < halfW)
                    {
                        strength = 1f;
                        // A small accent highlight sits on the left side, near the middle.
                        useAccent = nx < -0.10f && ny > -0.20f && ny < 0.10f;
                        return true;
                    }
                    return false;
                }
                case GlyphKind.Flame:
                {
                    // The flame narrows linearly to a point at ny = 0.70. Its centre line wavers
                    // up to 0.10 sideways with sin(5 ny), and the accent marks the low central
                    // core.
                    float flameW = (0.70f - ny) * 0.48f;
                    if (ny > -0.62f && ny < 0.70f && Mathf.Abs(nx + Mathf.Sin(ny * 5f) * 0.10f) < flameW)
                    {
                        strength = 1f;
                        useAccent = ny < 0.12f && Mathf.Abs(nx) < 0.18f;
                        return true;
                    }
                    return false;
                }
                case GlyphKind.ShieldTorch:
                {
                    // The shield keeps a half-width of 0.48 down to ny = 0 and tapers below that.
                    // At ny = -0.65 the half-width is 0.48 - 0.29 ≈ 0.19.
                    float halfW = 0.48f - Mathf.Max(0f, -ny * 0.45f);
                    if (Mathf.Abs(nx) < halfW && ny < 0.55f && ny > -0.65f)
                    {
                        // A cross of strokes 0.09 wide runs vertically through nx = 0 and
                        // horizontally through ny = 0.05. It is drawn at full strength in the
                        // accent colour over a body at 0.80.
                        bool cross = Mathf.Abs(nx) < 0.09f || Mathf.Abs(ny - 0.05f) < 0.09f;
                        strength = cross ? 1f : 0.80f;
                        useAccent = cross;
                        return true;
                    }
                    return false;
                }
                default: // Warning
                {
                    // This branch also catches any kind without its own case. It draws an
                    // upward-pointing triangle with its apex at ny = 0.58. The accent slot is a
                    // vertical bar from -0.15 to 0.32 above a short dot from -0.42 to -0.26.
                    if (ny > -0.55f && ny < 0.58f && Mathf.Abs(nx) < (0.58f - ny) * 0.52f)
                    {
                        bool slot = Mathf.Abs(nx) < 0.08f && ((ny > -0.15f && ny < 0.32f) || (ny > -0.42f && ny < -0.26f));
                        strength = 0.95f;
                        useAccent = slot;
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Añade al HUD los efectos de escudo de respawn y de evento activo o en alerta.
        /// </summary>
        internal static void AppendHudStatusEffects(SEMan seman, List<StatusEffect> effects)
        {
            // A missing config entry leaves the icons enabled; only an explicit false turns them
            // off.
            if ((ModConfig.ShowStatusEffectIcons != null && !ModConfig.ShowStatusEffectIcons.Value)
                || effects == null || Player.m_localPlayer == null)
                return;
            WorldEventManager mgr = WorldEventManager.Instance;
            // Without a world event manager nothing is added, not even the respawn shield.
            if (mgr == null)
                return;

            Player player = Player.m_localPlayer;
            float graceLeft = RespawnProtection.RemainingSeconds(player);
            if (graceLeft > 0f)
            {
                if (respawnEffect == null)
                {
                    respawnEffect = ScriptableObject.CreateInstance<CataclysmDynamicStatusEffect>();
                    respawnEffect.name = "WC_SE_RespawnGrace";
                }
                respawnEffect.m_name = "Escudo del Renacido";
                respawnEffect.m_icon = GetRespawnGraceSprite();
                // The icon flashes during the last three seconds. The count is rounded up, so 2.1
                // seconds left reads "3s" and the badge never shows "0s" while it is visible.
                respawnEffect.m_flashIcon = graceLeft < 3f;
                respawnEffect.DynamicIconText = string.Format("{0}s", Mathf.CeilToInt(graceLeft));
                respawnEffect.DynamicTooltip =
                    "Protección divina tras caer en un cataclismo:\n" +
                    "• <color=#FFD700>100% Inmune a todo daño y empuje</color>\n" +
                    "• <color=#80FF80>+20% Velocidad de movimiento</color>\n" +
                    "• <color=#80FF80>+50 Capacidad de peso</color>";
                // The Contains check prevents a second copy when the same list passes through here
                // more than once.
                if (!effects.Contains(respawnEffect))
                    effects.Add(respawnEffect);
            }

            // In any other phase the event badge is not appended, although its object stays
            // allocated for reuse.
            if (mgr.Phase == EventPhase.Warning || mgr.Phase == EventPhase.Active)
            {
                if (eventEffect == null)
                {
                    eventEffect = ScriptableObject.CreateInstance<CataclysmDynamicStatusEffect>();
                    eventEffect.name = "WC_SE_ActiveCataclysm";
                }
                // Remaining time is rounded up before it is split. For example, 125.2 seconds
                // becomes 126 and shows as "! 126s" during a warning or "02:06" while active. The
                // minutes field widens past two digits above 99 minutes.
                int total = Mathf.CeilToInt(mgr.RemainingSeconds);
                int minutes = total / 60;
                int seconds = total % 60;
                string main = mgr.Phase == EventPhase.Warning ? $"! {total}s" : $"{minutes:00}:{seconds:00}";

                eventEffect.m_name = EventTitle(mgr.EventType);
                eventEffect.m_icon = GetEventSprite(mgr.EventType);
                eventEffect.m_flashIcon = (mgr.Phase == EventPhase.Warning);
                eventEffect.DynamicIconText = main;
                // The tooltip goes through the half-second cache because this code runs every time
                // the HUD list is gathered.
                eventEffect.DynamicTooltip = BuildEventTooltip(mgr, player);
                if (!effects.Contains(eventEffect))
                    effects.Add(eventEffect);
            }
        }

        private static string ShortBadge(Player player)
        {
            float moveDelta = (EventProtection.PlayerMovement(player) - 1f) * 100f;
            float weightDelta = CataclysmStatBalance.GetCarryWeightDelta(player);
            if (Mathf.Abs(moveDelta) >= 1f)
                return $"{moveDelta:F0}% Vel";
            if (Mathf.Abs(weightDelta) >= 1f)
                return $"{weightDelta:F0} Peso";
            return "EXPUESTO";
        }

        /// <summary>
        /// Unmapped types fall back to the enum member name.
        /// </summary>
        private static string EventTitle(WorldEventType type)
        {
            switch (type)
            {
                case WorldEventType.Thunderstorm: return "Tormenta Eléctrica";
                case WorldEventType.ToxicFog: return "Niebla Tóxica";
                case WorldEventType.Blizzard: return "Ventisca Polar";
                case WorldEventType.DustStorm: return "Tormenta de polvo";
                case WorldEventType.MeteorShower: return "Lluvia de Meteoros";
                case WorldEventType.MagicalAurora: return "Aurora Mágica";
                default: return type.ToString();
            }
        }

        /// <summary>
        /// Cache state for BuildEventTooltip: the last text; the player, event type and phase it
        /// was built for; and the real-time moment after which it must be rebuilt.
        /// </summary>
        private static string cachedTooltip;
        private static Player tooltipPlayer;
        private static WorldEventType tooltipEvent;
        private static EventPhase tooltipPhase;
        private static float nextTooltipRefresh;

        /// <summary>
        /// Returns the stored text while under half a second has passed and the player, event type
        /// and phase are unchanged. A change in any of those forces an immediate rebuild. On the
        /// first call the text is null, so the tooltip is always built.
        /// </summary>
        private static string BuildEventTooltip(WorldEventManager mgr, Player player)
        {
            // Real time since startup keeps the refresh interval independent of the game's time
            // scale.
            float now = Time.realtimeSinceStartup;
            if (now < nextTooltipRefresh && tooltipPlayer == player && tooltipEvent == mgr.EventType && tooltipPhase == mgr.Phase && cachedTooltip != null)
                return cachedTooltip;

            nextTooltipRefresh = now + 0.5f;
            tooltipPlayer = player;
            tooltipEvent = mgr.EventType;
            tooltipPhase = mgr.Phase;
            cachedTooltip = BuildEventTooltipUncached(mgr, player);
            return cachedTooltip;
        }

        private static string BuildEventTooltipUncached(WorldEventManager mgr, Player player)
        {
            int worldDay = CataclysmDayScaling.GetWorldDay();
            float dayIntensity = CataclysmDayScaling.GetDayIntensity();
            // Player effects appear only while the event is active and a survival sample exists.
            // During the warning phase, or without a sample, a fixed line says penalties begin on
            // activation.
            string exposure = (mgr.Phase == EventPhase.Active && SurvivalManager.Current != null)
                ? BuildExposureTooltip(SurvivalManager.Current, player) + DebuffDetails(SurvivalManager.Current)
                : "Las penalizaciones comienzan al activarse el evento.";
            // Day intensity is a fraction shown as a percentage, so 1.35 prints as "135%". Only
            // the aurora event reports unchanged wild-creature behaviour.
            return $"<color=#FFD700>Día del Mundo {worldDay}</color> (Escala de severidad: <color=#FFA500>{dayIntensity * 100f:F0}%</color>)\n" +
                   "Estado: <color=#80D8FF>" + (mgr.Phase == EventPhase.Warning ? "Alerta previa" : "Cataclismo activo") + "</color>\n" +
                   (string.IsNullOrEmpty(exposure) ? "" : "Efectos en Jugador: <color=#FF9966>" + exposure + "</color>\n") +
                   "Criaturas Salvajes: <color=#FF6666>" + (mgr.EventType == WorldEventType.MagicalAurora ? "Comportamiento natural" : $"Furia y resistencia por día ({dayIntensity*100f:F0}%)") + "</color>\n" +
                   "Criaturas Domesticadas: <color=#80FF80>Protegidas bajo techo o a <22m de tu Antorcha Ápex</color>";
        }

        /// <summary>
        /// Lists each active survival debuff with its countermeasure, one per line. Each line
        /// starts with a newline so it follows directly after the exposure text.
        /// </summary>
        private static string DebuffDetails(ExposureSample s)
        {
            // Apex protection, or a protection label containing "RENACIDO" or "AURORA", suppresses
            // the whole list.
            if (s.ApexProtected || s.Protection.Contains("RENACIDO") || s.Protection.Contains("AURORA"))
                return "";
            SurvivalDebuff debuffs = SurvivalIndicators.Active(false, s.Temperature, s.Hydration, s.AirQuality);
            string text = "";
            // Walks the single-bit flag values 1, 2, 4 and 8 in that order, so lines always appear
            // in flag-value order. Bits above 8 are never listed.
            for (int i = 1; i <= 8; i <<= 1)
            {
                SurvivalDebuff flag = (SurvivalDebuff)i;
                if ((debuffs & flag) != 0)
                {
                    // Each set flag adds its name, computed from the flag and the current
                    // readings, followed by a countermeasure. The countermeasure call receives
                    // true only while the current event is a dust storm.
                    text += "\n" + SurvivalIndicators.Name(flag, s.Temperature, s.Hydration, s.AirQuality) + ": "
                        + SurvivalIndicators.CountermeasureForEvent(flag, WorldEventManager.Instance != null
                            && WorldEventManager.Instance.EventType == WorldEventType.DustStorm);
                }
            }
            return text;
        }
        /// <summary>
        /// Shows a whole-number percentage, or "desactivado" when that meter is switched off.
        /// </summary>
        private static string Meter(bool enabled, float value)
        {
            return enabled ? value.ToString("F0") + "%" : "desactivado";
        }

        /// <summary>
        /// Converts each multiplier into a signed percentage change: a movement multiplier of 0.85
        /// prints as "-15%" and 1.2 as "+20%". The plus sign is added by hand because F0 prints
        /// only the minus. Carry weight is already a delta in weight units, so it has no percent
        /// sign.
        /// </summary>
        private static string BuildExposureTooltip(ExposureSample s, Player player)
        {
            float carryDelta = CataclysmStatBalance.GetCarryWeightDelta(player);
            float moveDelta = (EventProtection.PlayerMovement(player) - 1f) * 100f;
            float outDmgDelta = (CataclysmStatBalance.GetPlayerOutgoingDamageMultiplier(player, null) - 1f) * 100f;
            float inDmgDelta = (CataclysmStatBalance.GetPlayerIncomingDamageMultiplier(player, null) - 1f) * 100f;
            float hpRegenDelta = (CataclysmStatBalance.GetHealthRegenMultiplier(player) - 1f) * 100f;
            float stamRegenDelta = (SurvivalManager.RecoveryMultiplier - 1f) * 100f;
            float eitrRegenDelta = (CataclysmStatBalance.GetEitrRegenMultiplier(player) - 1f) * 100f;
            // Food losses are fractions printed with a fixed leading minus and one decimal, so
            // 0.125 reads "-12.5%". Air quality is multiplied by 100 before Meter, while
            // temperature and hydration are printed as stored.
            return $"Aguante: coste x{SurvivalManager.StaminaCostMultiplier:F2}, recuperación x{SurvivalManager.RecoveryMultiplier:F2}\n" +
                   $"Comida (salud / aguante / Eitr): -{FoodExposure.HealthLoss()*100f:F1}% / -{FoodExposure.StaminaLoss()*100f:F1}% / -{FoodExposure.EitrLoss()*100f:F1}%\n" +
                   "Protección: <color=#FFD700>" + s.Protection + "</color> (" + s.Effect + ")\n" +
                   $"• Peso Máximo: <color=#FFA500>{(carryDelta >= 0 ? "+" : "")}{carryDelta:F0}</color>\n" +
                   $"• Velocidad de Movimiento: <color=#FFA500>{(moveDelta >= 0 ? "+" : "")}{moveDelta:F0}%</color>\n" +
                   $"• Daño al Atacar: <color=#FFA500>{(outDmgDelta >= 0 ? "+" : "")}{outDmgDelta:F0}%</color>\n" +
                   $"• Daño Recibido: <color=#FFA500>{(inDmgDelta >= 0 ? "+" : "")}{inDmgDelta:F0}%</color>\n" +
                   $"• Regen Salud / Estamina / Eitr: <color=#FFA500>{(hpRegenDelta >= 0 ? "+" : "")}{hpRegenDelta:F0}% / {(stamRegenDelta >= 0 ? "+" : "")}{stamRegenDelta:F0}% / {(eitrRegenDelta >= 0 ? "+" : "")}{eitrRegenDelta:F0}%</color>\n" +
                   "• Temp: " + Meter(s.TemperatureEnabled, s.Temperature) + " | Hidratación: " + Meter(s.HydrationEnabled, s.Hydration) + " | Aire: " + Meter(s.AirQualityEnabled, s.AirQuality * 100f);
        }

        /// <summary>
        /// Selects a shape branch in DrawGlyph; Warning shares the default branch.
        /// </summary>
        private enum GlyphKind : int
        {
            Lightning,
            BioFog,
            Snowflake,
            Vortex,
            Meteor,
            Wave,
            AuroraStar,
            ShieldTorch,
            Droplet,
            Flame,
            Warning
        }
    }

    /// <summary>
    /// Tooltip e icono dinámico por instancia, sin mutar los datos compartidos de SE_Stats.
    /// </summary>
    internal sealed class CataclysmDynamicStatusEffect : SE_Stats
    {
        /// <summary>
        /// AppendHudStatusEffects overwrites both fields on each HUD gather. The overrides below
        /// return them and turn null into an empty string.
        /// </summary>
        public string DynamicIconText = "";
        public string DynamicTooltip = "";

        /// <summary>
        /// Replaces the base icon text with the stored countdown, so each instance shows its own
        /// value.
        /// </summary>
        public override string GetIconText()
        {
            return DynamicIconText ?? "";
        }

        public override string GetTooltipString()
        {
            return DynamicTooltip ?? "";
        }
    }

    /// <summary>
    /// Priority.Last makes this postfix run after other patches on the same method, so these badges
    /// are appended after any entries those patches add.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.GetHUDStatusEffects))]
    [HarmonyPriority(Priority.Last)]
    internal static class SEManHudStatusEffectsIconsPatch
    {
        private static void Postfix(SEMan __instance, List<StatusEffect> effects)
        {
            if (__instance == null || Player.m_localPlayer == null)
                return;
            // Lists gathered for any SEMan other than the local player's are left unchanged.
            if (__instance != Player.m_localPlayer.GetSEMan())
                return;
            CataclysmStatusIcons.AppendHudStatusEffects(__instance, effects);
        }
    }
}
