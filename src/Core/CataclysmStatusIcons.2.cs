/*
 * Draws round 64x64 medallion icons for world events, survival penalties and the respawn shield,
 * caching each under a string key, and adds up to two status effects to the local player's HUD
 * list. A Harmony postfix on SEMan.GetHUDStatusEffects passes only the local player's SEMan to
 * AppendHudStatusEffects. That method reads the respawn time left and the event manager's phase,
 * and on each call rewrites the name, icon, flash flag, icon text and tooltip of two lazily
 * created CataclysmDynamicStatusEffect instances before appending them. Sprites come from
 * CreateMedallionSprite, which asks DrawGlyph about every pixel inside the inner disk; the cache
 * and both effect instances are static and shared across calls.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Core
{
    internal static class CataclysmStatusIcons
    {
        /// <summary>
        /// Keys look like "Event_Blizzard", "Penalty_&lt;name&gt;", "Protected_Apex" or
        /// "RespawnGrace_Shield". Entries are never removed, so each icon is drawn once per key.
        /// Readers also test the cached sprite against null because a destroyed Unity object
        /// compares equal to null, so a destroyed sprite gets redrawn and overwritten.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Warning has no case of its own in DrawGlyph; it is drawn by the switch's default branch,
        /// the triangle.
        /// </summary>
        private enum GlyphKind { Lightning, BioFog, Snowflake, Vortex, Meteor, Wave, AuroraStar, ShieldTorch, Warning }

        /// <summary>
        /// Both effects are created once and reused, so effects.Contains can find them by reference
        /// and no new ScriptableObject is created on every HUD refresh.
        /// </summary>
        private static CataclysmDynamicStatusEffect eventEffect;
        private static CataclysmDynamicStatusEffect respawnEffect;

        /// <summary>
        /// The key comes from the enum name. Any event type without a case gets the grey warning
        /// medallion, still cached under its own key.
        /// </summary>
        public static Sprite GetEventSprite(WorldEventType type)
        {
            string key = "Event_" + type.ToString();
            if (SpriteCache.TryGetValue(key, out Sprite cached) && cached != null) return cached;

            switch (type)
            {
                case WorldEventType.Thunderstorm:
                    cached = CreateMedallionSprite(key, new Color(0.14f, 0.24f, 0.45f), new Color(1f, 0.86f, 0.22f), new Color(0.45f, 0.82f, 1f), GlyphKind.Lightning);
                    break;
                case WorldEventType.ToxicFog:
                    cached = CreateMedallionSprite(key, new Color(0.10f, 0.28f, 0.14f), new Color(0.38f, 0.95f, 0.32f), new Color(0.75f, 1f, 0.45f), GlyphKind.BioFog);
                    break;
                case WorldEventType.Blizzard:
                    cached = CreateMedallionSprite(key, new Color(0.10f, 0.26f, 0.42f), new Color(0.55f, 0.92f, 1f), Color.white, GlyphKind.Snowflake);
                    break;
                case WorldEventType.Hurricane:
                    cached = CreateMedallionSprite(key, new Color(0.12f, 0.30f, 0.34f), new Color(0.42f, 0.95f, 0.85f), new Color(0.85f, 1f, 0.98f), GlyphKind.Vortex);
                    break;
                case WorldEventType.MeteorShower:
                    cached = CreateMedallionSprite(key, new Color(0.38f, 0.10f, 0.06f), new Color(1f, 0.42f, 0.10f), new Color(1f, 0.88f, 0.25f), GlyphKind.Meteor);
                    break;
                case WorldEventType.Tsunami:
                    cached = CreateMedallionSprite(key, new Color(0.06f, 0.18f, 0.40f), new Color(0.20f, 0.72f, 1f), new Color(0.85f, 0.96f, 1f), GlyphKind.Wave);
                    break;
                case WorldEventType.MagicalAurora:
                    cached = CreateMedallionSprite(key, new Color(0.24f, 0.10f, 0.40f), new Color(0.82f, 0.38f, 1f), new Color(0.35f, 0.98f, 0.90f), GlyphKind.AuroraStar);
                    break;
                default:
                    cached = CreateMedallionSprite(key, new Color(0.20f, 0.20f, 0.25f), Color.yellow, Color.white, GlyphKind.Warning);
                    break;
            }

            SpriteCache[key] = cached;
            return cached;
        }

        public static Sprite GetPenaltySprite(string penalty, bool protectedApex)
        {
            // protectedApex takes precedence over penalty, so every call with it set shares one
            // sprite. A null penalty maps to "Penalty_None", which falls through to the amber
            // warning icon.
            string key = protectedApex ? "Protected_Apex" : ("Penalty_" + (penalty ?? "None"));
            if (SpriteCache.TryGetValue(key, out Sprite cached) && cached != null) return cached;

            Sprite icon;
            if (protectedApex)
            {
                icon = CreateMedallionSprite(key, new Color(0.14f, 0.32f, 0.18f), new Color(0.35f, 0.95f, 0.52f), new Color(1f, 0.9f, 0.45f), GlyphKind.ShieldTorch);
            }
            else if (penalty == "Hipotermia")
            {
                icon = CreateMedallionSprite(key, new Color(0.08f, 0.22f, 0.42f), new Color(0.40f, 0.85f, 1f), Color.white, GlyphKind.Snowflake);
            }
            else if (penalty == "Sobrecalentamiento")
            {
                icon = CreateMedallionSprite(key, new Color(0.42f, 0.12f, 0.05f), new Color(1f, 0.38f, 0.08f), new Color(1f, 0.85f, 0.25f), GlyphKind.Meteor);
            }
            else if (penalty == "Deshidratación")
            {
                icon = CreateMedallionSprite(key, new Color(0.38f, 0.26f, 0.06f), new Color(1f, 0.72f, 0.18f), new Color(1f, 0.92f, 0.55f), GlyphKind.Warning);
            }
            else if (penalty == "Aire tóxico")
            {
                icon = CreateMedallionSprite(key, new Color(0.12f, 0.30f, 0.10f), new Color(0.45f, 0.98f, 0.25f), new Color(0.82f, 1f, 0.50f), GlyphKind.BioFog);
            }
            else
            {
                icon = CreateMedallionSprite(key, new Color(0.36f, 0.22f, 0.08f), new Color(1f, 0.64f, 0.18f), Color.white, GlyphKind.Warning);
            }

            SpriteCache[key] = icon;
            return icon;
        }

        public static Sprite GetRespawnGraceSprite()
        {
            if (SpriteCache.TryGetValue("RespawnGrace_Shield", out Sprite cached) && cached != null) return cached;
            Sprite icon = CreateMedallionSprite("RespawnGrace_Shield", new Color(0.35f, 0.26f, 0.06f), new Color(1f, 0.84f, 0.22f), Color.white, GlyphKind.ShieldTorch);
            SpriteCache["RespawnGrace_Shield"] = icon;
            return icon;
        }

        /// <summary>
        /// Each pixel is classified by its distance from the centre: outside the anti-aliased edge
        /// it is clear, in the band from innerR outward it is the gold-to-dark ring, and inside it
        /// is a radial gradient with a possible glyph stroke on top.
        /// </summary>
        private static Sprite CreateMedallionSprite(string name, Color bg, Color primary, Color accent, GlyphKind glyph)
        {
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "WC_Icon_" + name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            // 31.5 is the midpoint between pixels 31 and 32, so the disk is centred on the 0..63
            // grid.
            const float c = 31.5f;
            const float outerR = 29.5f;
            // Alpha fades from 1 at distance 29.3 to 0 at 30.7, because (30.7 - 29.3) / 1.4 = 1;
            // this softens the outer edge.
            float cAA = outerR + 1.2f;
            const float innerR = 25.5f;
            Color ring = new Color(0.86f, 0.72f, 0.36f, 1f);
            Color ringInner = new Color(0.06f, 0.07f, 0.09f, 0.95f);
            // SetPixels reads this array row by row from the bottom, so a positive ry, and so a
            // positive ny in DrawGlyph, points up on the sprite.
            Color[] pixels = new Color[64 * 64];

            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float rx = x - c;
                    float ry = y - c;
                    float dist = Mathf.Sqrt(rx * rx + ry * ry);
                    if (dist > cAA)
                    {
                        pixels[y * 64 + x] = Color.clear;
                        continue;
                    }

                    float alpha = Mathf.Clamp01((cAA - dist) / 1.4f);
                    Color pixel;
                    if (dist >= innerR)
                    {
                        float mid = Mathf.InverseLerp(innerR, outerR, dist);
                        // The ring is pure gold where mid is 0.45. It moves toward the dark inner
                        // colour on both sides: by 0.72 at innerR (mid 0) and by 0.88 from outerR
                        // outward, where InverseLerp clamps mid to 1.
                        pixel = Color.Lerp(ring, ringInner, Mathf.Abs(mid - 0.45f) * 1.6f);
                    }
                    else
                    {
                        float t = dist / innerR;
                        // The centre mixes 22% primary into bg and darkens toward bg*0.65 at the
                        // rim. Multiplying by 0.65 also scales alpha, but alpha is overwritten
                        // below.
                        pixel = Color.Lerp(Color.Lerp(bg, primary, 0.22f), bg * 0.65f, t * t);
                        // Dividing by innerR maps the inner disk to radius 1, which is the
                        // coordinate space every glyph in DrawGlyph uses.
                        if (DrawGlyph(glyph, rx / innerR, ry / innerR, out float strength, out bool useAccent))
                        {
                            Color strokeColor = useAccent ? accent : primary;
                            pixel = Color.Lerp(pixel, strokeColor, Mathf.Clamp01(strength));
                        }
                    }

                    pixel.a = alpha;
                    pixels[y * 64 + x] = pixel;
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            // The pivot is at the centre, at 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Returns whether the normalized point lies on the glyph. strength is how far the stroke
        /// colour replaces the background, and useAccent chooses accent over primary. Points beyond
        /// radius 0.86 are never drawn, which keeps a margin inside the ring.
        /// </summary>
        private static bool DrawGlyph(GlyphKind kind, float nx, float ny, out float strength, out bool useAccent)
        {
            strength = 0f;
            useAccent = false;
            float r = Mathf.Sqrt(nx * nx + ny * ny);
            if (r > 0.86f) return false;

            switch (kind)
            {
                case GlyphKind.Lightning:
                    // The bolt's centre line uses two offsets, one above ny 0.05 and one below, so
                    // the halves are staggered. At ny 0.5 it sits at nx 0.075; at ny -0.5 it sits
                    // at nx -0.125.
                    float lightningCenter = ny > 0.05f ? -0.25f + ny * 0.65f : 0.20f + ny * 0.65f;
                    if (Mathf.Abs(ny) < 0.1f && Mathf.Abs(nx) < 0.28f)
                    {
                        strength = 1f; useAccent = true; return true;
                    }

                    float dist = Mathf.Abs(nx - lightningCenter);
                    if (Mathf.Abs(ny) < 0.72f && dist < 0.16f)
                    {
                        // The stroke fades linearly across a half-width of 0.16; for example, dist
                        // 0.08 gives strength 0.5. Only the core within 0.06 uses the accent
                        // colour.
                        strength = 1f - (dist / 0.16f);
                        useAccent = dist < 0.06f;
                        return true;
                    }

                    return false;

                case GlyphKind.Snowflake:
                    float snowAngle = Mathf.Atan2(ny, nx);
                    // |cos(3θ)| peaks at every multiple of 60 degrees, which gives six spokes. A
                    // ring at radius 0.42 is added to them.
                    float spike = Mathf.Abs(Mathf.Cos(snowAngle * 3f));
                    bool snowSpike = r < 0.72f && spike > 0.86f;
                    bool snowRing = Mathf.Abs(r - 0.42f) < 0.07f;
                    if (snowSpike || snowRing) { strength = 0.95f; useAccent = r < 0.24f || snowRing; return true; }
                    return false;

                case GlyphKind.Vortex:
                    float vortexAngle = Mathf.Atan2(ny, nx);
                    // The 2θ term makes two arms, and subtracting 7.5r twists them into spirals.
                    // strength rises from 0 at a sine of 0.35 to 1 at 0.95.
                    float spiral = Mathf.Sin((vortexAngle * 2f) - r * 7.5f);
                    if (r > 0.12f && r < 0.75f && spiral > 0.35f)
                    {
                        strength = Mathf.InverseLerp(0.35f, 0.95f, spiral);
                        useAccent = r < 0.36f;
                        return true;
                    }
                    return false;

                case GlyphKind.Meteor:
                    // The head is a disk of radius 0.30 centred at (-0.22, -0.22), lower left.
                    float meteorHead = Mathf.Sqrt((nx + 0.22f) * (nx + 0.22f) + (ny + 0.22f) * (ny + 0.22f));
                    if (meteorHead < 0.30f) { strength = 1f; useAccent = meteorHead < 0.15f; return true; }
                    float streak = Mathf.Abs(nx - ny);
                    // The tail follows the nx = ny diagonal toward the upper right and narrows
                    // with radius: its half-width is 0.22 at the centre and 0.132 at r 0.8.
                    if (nx > -0.2f && ny > -0.2f && streak < 0.22f * (1f - r * 0.5f))
                    {
                        strength = 0.88f;
                        useAccent = streak < 0.08f;
                        return true;
                    }
                    return false;

                case GlyphKind.Wave:
                    // The crest is a sine curve around ny -0.1. Everything below it, down to ny
                    // -0.65, is filled at strength 0.75, while the crest band itself is drawn at
                    // strength 1.
                    float waveCenter = -0.1f + Mathf.Sin(nx * 4.5f) * 0.22f;
                    float waveDist = Mathf.Abs(ny - waveCenter);
                    if (waveDist < 0.16f || (ny < waveCenter && ny > -0.65f))
                    {
                        strength = waveDist < 0.16f ? 1f : 0.75f;
                        useAccent = waveDist < 0.08f;
                        return true;
                    }
                    return false;

                case GlyphKind.AuroraStar:
                    // An exponent below 1 makes the outline concave, a four-pointed star along the
                    // axes. For example, (0.5, 0) gives 0.637 and is drawn at strength 0.625,
                    // while (0.2, 0.2) gives 0.702 and is left empty.
                    float starBox = Mathf.Pow(Mathf.Abs(nx), 0.65f) + Mathf.Pow(Mathf.Abs(ny), 0.65f);
                    if (starBox < 0.68f)
                    {
                        strength = 1f - (starBox / 0.68f) * 0.4f;
                        useAccent = starBox < 0.32f;
                        return true;
                    }
                    return false;

                case GlyphKind.BioFog:
                    float clover1 = Mathf.Sqrt((nx + 0.24f) * (nx + 0.24f) + (ny - 0.14f) * (ny - 0.14f));
                    float clover2 = Mathf.Sqrt((nx - 0.24f) * (nx - 0.24f) + (ny - 0.14f) * (ny - 0.14f));
                    float clover3 = Mathf.Sqrt(nx * nx + (ny + 0.26f) * (ny + 0.26f));
                    float cloverMin = Mathf.Min(clover1, Mathf.Min(clover2, clover3));
                    if (cloverMin < 0.24f)
                    {
                        strength = 1f - (cloverMin / 0.24f) * 0.30f;
                        useAccent = cloverMin < 0.10f;
                        return true;
                    }
                    return false;

                case GlyphKind.ShieldTorch:
                    // The half-width is 0.48 from ny 0 upward and narrows below, to 0.255 at ny
                    // -0.5. This forms a shield with a pointed lower half, and the accent cross
                    // inside it is made of two bars 0.09 wide.
                    bool inShield = Mathf.Abs(nx) < 0.48f - Mathf.Max(0f, -ny * 0.45f) && ny < 0.55f && ny > -0.65f;
                    if (inShield)
                    {
                        bool innerFire = Mathf.Abs(nx) < 0.09f || Mathf.Abs(ny - 0.05f) < 0.09f;
                        strength = innerFire ? 1f : 0.80f;
                        useAccent = innerFire;
                        return true;
                    }
                    return false;

                default:
                    // The half-width (0.58 - ny) * 0.52 is 0 at the top and about 0.59 at the
                    // bottom, so the shape is a triangle pointing up. The accent forms an
                    // exclamation mark: a bar from -0.15 to 0.32 and a dot from -0.42 to -0.26.
                    if (ny > -0.55f && ny < 0.58f && Mathf.Abs(nx) < (0.58f - ny) * 0.52f)
                    {
                        bool warningAccent = (Mathf.Abs(nx) < 0.08f && ((ny > -0.15f && ny < 0.32f) || (ny > -0.42f && ny < -0.26f)));
                        strength = 0.95f; useAccent = warningAccent; return true;
                    }
                    return false;
            }
        }

        internal static void AppendHudStatusEffects(SEMan seman, List<StatusEffect> effects)
        {
            // If the config entry is null, icons are shown; only an explicit false turns them off.
            // Nothing is added without a list, a local player or an event manager.
            if (Config.ModConfig.ShowStatusEffectIcons != null && !Config.ModConfig.ShowStatusEffectIcons.Value) return;
            if (effects == null || Player.m_localPlayer == null) return;

            WorldEventManager mgr = WorldEventManager.Instance;
            if (mgr == null) return;

            Player player = Player.m_localPlayer;

            float graceRemaining = RespawnProtection.RemainingSeconds(player);
            // The grace effect is appended before the event effect, so when both apply it comes
            // first among the added entries.
            if (graceRemaining > 0f)
            {
                if (respawnEffect == null)
                {
                    respawnEffect = ScriptableObject.CreateInstance<CataclysmDynamicStatusEffect>();
                    respawnEffect.name = "WC_SE_RespawnGrace";
                }

                respawnEffect.m_name = "Escudo del Renacido";
                respawnEffect.m_icon = GetRespawnGraceSprite();
                respawnEffect.m_flashIcon = graceRemaining < 3f;
                // Rounding up means 2.1 seconds left reads "3s", and the text never shows "0s"
                // while grace remains.
                respawnEffect.DynamicIconText = $"{Mathf.CeilToInt(graceRemaining)}s";
                respawnEffect.DynamicTooltip =
                    "Protección divina tras caer en un cataclismo:\n" +
                    "• <color=#FFD700>100% Inmune a todo daño y empuje</color>\n" +
                    "• <color=#80FF80>+20% Velocidad de movimiento</color>\n" +
                    "• <color=#80FF80>+50 Capacidad de peso</color>";

                // The Contains check stops the shared instance from being added twice when the
                // same list already holds it.
                if (!effects.Contains(respawnEffect))
                {
                    effects.Add(respawnEffect);
                }
            }

            if (mgr.Phase == EventPhase.Warning || mgr.Phase == EventPhase.Active)
            {
                if (eventEffect == null)
                {
                    eventEffect = ScriptableObject.CreateInstance<CataclysmDynamicStatusEffect>();
                    eventEffect.name = "WC_SE_ActiveCataclysm";
                }

                // For example, 125.3 seconds rounds up to 126, which shows "02:06" while active
                // and "! 126s" during the warning phase.
                int totalSecs = Mathf.CeilToInt(mgr.RemainingSeconds);
                int min = totalSecs / 60;
                int sec = totalSecs % 60;

                string durationText = mgr.Phase == EventPhase.Warning
                    ? $"! {totalSecs}s"
                    : $"{min:00}:{sec:00}";

                // The fields are rewritten on every call, so one instance follows whatever event
                // is current.
                eventEffect.m_name = EventTitle(mgr.EventType);
                eventEffect.m_icon = GetEventSprite(mgr.EventType);
                eventEffect.m_flashIcon = mgr.Phase == EventPhase.Warning;
                eventEffect.DynamicIconText = durationText;
                eventEffect.DynamicTooltip = BuildEventTooltip(mgr, player);

                if (!effects.Contains(eventEffect))
                {
                    effects.Add(eventEffect);
                }
            }
        }

        /// <summary>
        /// Movement change wins over weight change, and each is shown only when it is at least 1 in
        /// magnitude. A movement multiplier of 0.8 gives "-20% Vel"; positive values get no plus
        /// sign here.
        /// </summary>
        private static string ShortBadge(Player player)
        {
            float moveDelta = (SurvivalManager.MovementMultiplier - 1f) * 100f;
            float wDelta = CataclysmStatBalance.GetCarryWeightDelta(player);
            if (Mathf.Abs(moveDelta) >= 1f) return $"{moveDelta:F0}% Vel";
            if (Mathf.Abs(wDelta) >= 1f) return $"{wDelta:F0} Peso";
            return "EXPUESTO";
        }

        /// <summary>
        /// Unlisted event types fall back to the enum name.
        /// </summary>
        private static string EventTitle(WorldEventType type)
        {
            switch (type)
            {
                case WorldEventType.Thunderstorm: return "Tormenta Eléctrica";
                case WorldEventType.ToxicFog: return "Niebla Tóxica";
                case WorldEventType.Blizzard: return "Ventisca Polar";
                case WorldEventType.Hurricane: return "Huracán";
                case WorldEventType.MeteorShower: return "Lluvia de Meteoros";
                case WorldEventType.Tsunami: return "Maremoto";
                case WorldEventType.MagicalAurora: return "Aurora Mágica";
                default: return type.ToString();
            }
        }

        private static string BuildEventTooltip(WorldEventManager mgr, Player player)
        {
            // The intensity is shown as a percentage, so a scale of 1.35 prints "135%" in both the
            // header and the wild creatures line.
            int day = CataclysmDayScaling.GetWorldDay();
            float scale = CataclysmDayScaling.GetDayIntensity();
            string stats = CataclysmStatBalance.BuildCompactStatsLine(player);

            return $"<color=#FFD700>Día del Mundo {day}</color> (Escala de severidad: <color=#FFA500>{(scale * 100f):F0}%</color>)\n" +
                   "Estado: <color=#80D8FF>" + (mgr.Phase == EventPhase.Warning ? "Alerta previa" : "Cataclismo activo") + "</color>\n" +
                   (!string.IsNullOrEmpty(stats) ? "Efectos en Jugador: <color=#FF9966>" + stats + "</color>\n" : "") +
                   $"Criaturas Salvajes: <color=#FF6666>Furia y resistencia escaladas por Día ({(scale * 100f):F0}%)</color>\n" +
                   $"Criaturas Domesticadas: <color=#80FF80>Protegidas bajo techo o a <18m de tu Antorcha Ápex</color>";
        }

        /// <summary>
        /// Each multiplier is turned into a signed percentage change. A "+" is added by hand for
        /// non-negative values because F0 only prints the minus sign, so 1.15 prints "+15%" and 0.9
        /// prints "-10%".
        /// </summary>
        private static string BuildExposureTooltip(ExposureSample s, Player player)
        {
            float wDelta = CataclysmStatBalance.GetCarryWeightDelta(player);
            float mDelta = (SurvivalManager.MovementMultiplier - 1f) * 100f;
            float dmgOut = (CataclysmStatBalance.GetPlayerOutgoingDamageMultiplier(player, null) - 1f) * 100f;
            float dmgIn = (CataclysmStatBalance.GetPlayerIncomingDamageMultiplier(player, null) - 1f) * 100f;
            float hpReg = (CataclysmStatBalance.GetHealthRegenMultiplier(player) - 1f) * 100f;
            float stReg = (SurvivalManager.RecoveryMultiplier - 1f) * 100f;
            float eRg = (CataclysmStatBalance.GetEitrRegenMultiplier(player) - 1f) * 100f;

            return $"Protección: <color=#FFD700>{s.Protection}</color> ({s.Effect})\n" +
                   $"• Peso Máximo: <color=#FFA500>{(wDelta >= 0f ? "+" : "")}{wDelta:F0}</color>\n" +
                   $"• Velocidad de Movimiento: <color=#FFA500>{(mDelta >= 0f ? "+" : "")}{mDelta:F0}%</color>\n" +
                   $"• Daño al Atacar: <color=#FFA500>{(dmgOut >= 0f ? "+" : "")}{dmgOut:F0}%</color>\n" +
                   $"• Daño Recibido: <color=#FFA500>{(dmgIn >= 0f ? "+" : "")}{dmgIn:F0}%</color>\n" +
                   $"• Regen Salud / Estamina / Eitr: <color=#FFA500>{(hpReg >= 0f ? "+" : "")}{hpReg:F0}% / {(stReg >= 0f ? "+" : "")}{stReg:F0}% / {(eRg >= 0f ? "+" : "")}{eRg:F0}%</color>\n" +
                   $"• Temp: {s.Temperature:F0}% | Hidratación: {s.Hydration:F0}% | Aire: {s.AirQuality * 100f:F0}%";
        }
    }

    /// <summary>
    /// The HUD reads icon text and tooltip through these overrides, so setting the two fields
    /// changes what is shown without creating a new effect; a null field shows as empty.
    /// </summary>
    internal sealed class CataclysmDynamicStatusEffect : SE_Stats
    {
        public string DynamicIconText = "";
        public string DynamicTooltip = "";
        public override string GetIconText() => DynamicIconText ?? "";
        public override string GetTooltipString() => DynamicTooltip ?? "";
    }

    /// <summary>
    /// Priority.Last runs this postfix after other patches' postfixes on the same method, so its
    /// entries are appended after theirs.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.GetHUDStatusEffects))]
    [HarmonyPriority(Priority.Last)]
    internal static class SEManHudStatusEffectsIconsPatch
    {
        /// <summary>
        /// Harmony binds the effects argument by its name, so it must match the patched method's
        /// parameter name. The reference check limits the additions to the local player's own
        /// SEMan.
        /// </summary>
        private static void Postfix(SEMan __instance, List<StatusEffect> effects)
        {
            if (__instance == null || Player.m_localPlayer == null) return;
            if (!ReferenceEquals(__instance, Player.m_localPlayer.GetSEMan())) return;
            CataclysmStatusIcons.AppendHudStatusEffects(__instance, effects);
        }
    }
}
