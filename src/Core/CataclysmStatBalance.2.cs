/*
 * Derives player and creature stat changes from the active world event. The player getters share
 * one cascade. Respawn protection comes first, then whether an event is Active and applies to the
 * current biome, then the aurora event, apex protection and shelter. Last is a per-event base
 * value multiplied by the day intensity and a protection factor: 0.35 with wisp, 0.5 when the apex
 * out flag is set, else 1. Two Harmony patches feed these results into the game: a postfix on max
 * carry weight for the local player, and a prefix that rescales creature motion time. HasRoofAt
 * reuses one static hit buffer across calls.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Core
{
    /// <summary>
    /// Exposición real = cataclismo + bioma expuesto + sin techo/refugio.
    /// </summary>
    public static class CataclysmStatBalance
    {
        /// <summary>
        /// Shared hit buffer so roof checks allocate nothing per call. RaycastNonAlloc keeps at
        /// most 16 hits, so colliders beyond the sixteenth are not examined.
        /// </summary>
        private static readonly RaycastHit[] RoofBuffer = new RaycastHit[16];

        /// <summary>
        /// Returns true only when an Active event applies to the player's biome, is not the aurora,
        /// and the player has no apex protection, shelter flag, interior, shelter or roof. Both out
        /// values are assigned before any early return, so callers can read them even on false.
        /// </summary>
        public static bool IsExposedPlayer(Player player, out WorldEventType type, out float dayScale)
        {
            // Placeholder type for the early-false paths; it is replaced by the real event type
            // once the event has been read.
            type = WorldEventType.Thunderstorm;
            dayScale = CataclysmDayScaling.GetDayIntensity();

            if (player == null || RespawnProtection.IsProtected(player))
                return false;

            WorldEventManager em = WorldEventManager.Instance;
            if (em == null || em.Phase != EventPhase.Active)
                return false;

            if (!WorldEventManager.IsBiomeApplicable(em.EventType, player.GetCurrentBiome()))
                return false;

            type = em.EventType;
            if (type == WorldEventType.MagicalAurora)
                return false;

            // Apex protection counts as not exposed whatever the out flag reports.
            if (CataclysmItems.HasApexProtection(type, player, out bool shelteredApex))
                return false;

            SurvivalManager sv = SurvivalManager.Current;
            if (sv != null && sv.Sheltered)
                return false;

            // Roof detection is the last and most costly check, so cheaper flags short-circuit it
            // first.
            if (player.InInterior() || player.InShelter() || StrikeDamage.HasRoof(player))
                return false;

            return true;
        }

        /// <summary>
        /// Cambio del peso máximo según el cataclismo activo y la exposición del jugador.
        /// </summary>
        public static float GetCarryWeightDelta(Player player)
        {
            if (player == null)
                return 0f;

            // Protected players get a flat +50 bonus, matching the "Peso +50" text in
            // BuildCompactStatsLine.
            if (RespawnProtection.IsProtected(player))
                return 50f;

            WorldEventManager em = WorldEventManager.Instance;
            if (em != null && em.Phase == EventPhase.Active && WorldEventManager.IsBiomeApplicable(em.EventType, player.GetCurrentBiome()))
            {
                if (em.EventType == WorldEventType.MagicalAurora)
                    return 60f;

                if (CataclysmItems.HasApexProtection(em.EventType, player, out bool apex))
                    return 35f;
                // The shelter flag cancels the event penalty completely, returning 0 before any
                // scaling.
                if (SurvivalManager.Current != null && SurvivalManager.Current.Sheltered)
                    return 0f;

                float scale = CataclysmDayScaling.GetDayIntensity();
                // The wisp check wins over apex. For example, day intensity 1.2 during a Tsunami
                // gives -60, or -21 with wisp (60 × 0.35 = 21).
                float factor = CataclysmItems.HasWispProtection(player) ? 0.35f
                    : apex ? 0.5f : 1f;
                switch (em.EventType)
                {
                    case WorldEventType.Hurricane:
                        // The shield cuts at most 60% of the hurricane penalty. With scale 1.2,
                        // factor 1 and shield 0, the result is -Round(55 × 1.2) = -66.
                        float shield = HurricaneDefense.ShieldReduction(player);
                        return -Mathf.Round(55f * scale * factor * (1f - (shield * 0.6f)));
                    case WorldEventType.Tsunami:
                        return -Mathf.Round(50f * scale * factor);
                    case WorldEventType.Blizzard:
                        return -Mathf.Round(45f * scale * factor);
                    case WorldEventType.ToxicFog:
                        return -Mathf.Round(30f * scale * factor);
                    case WorldEventType.MeteorShower:
                        return -Mathf.Round(25f * scale * factor);
                    case WorldEventType.Thunderstorm:
                        return -Mathf.Round(20f * scale * factor);
                }
            }

            // Also reached when an active event's type has no case in the switch above, because
            // that switch has no default.
            SurvivalManager sv = SurvivalManager.Current;
            // Any penalty text starting with "Ninguna" means no penalty. "Exposición moderada"
            // gives -10 and any other text gives -25, times 0.35 with wisp (-8.75, not rounded).
            if (sv != null && sv.Penalty != null && sv.Penalty != "Ninguna" && !sv.Penalty.StartsWith("Ninguna"))
            {
                float wispF = CataclysmItems.HasWispProtection(player)
                    ? 0.35f
                    : 1f;
                return (sv.Penalty == "Exposición moderada" ? -10f : -25f) * wispF;
            }

            return 0f;
        }

        /// <summary>
        /// Multiplicador de movimiento del jugador según el evento. 1.25f = bonus de Aurora Mágica.
        /// </summary>
        public static float GetEventMovementFactor(WorldEventType type, Player player, float dayScale)
        {
            // This method never checks event phase, biome or shelter. The caller decides these
            // through the type and dayScale it passes.
            if (RespawnProtection.IsProtected(player))
                return 1.2f;

            if (type == WorldEventType.MagicalAurora)
                return 1.25f;

            if (CataclysmItems.HasApexProtection(type, player, out bool apex))
                return 1.08f;
            float factor = CataclysmItems.HasWispProtection(player) ? 0.35f
                : apex ? 0.5f : 1f;

            float slow;
            switch (type)
            {
                case WorldEventType.Hurricane:
                    float shield = HurricaneDefense.ShieldReduction(player);
                    // Shield 0 gives 0.36 slow and full shield gives 0.12. With dayScale 2 and
                    // factor 1, 0.72 slow gives 0.28, which the clamp raises to 0.42.
                    slow = Mathf.Lerp(0.36f, 0.12f, shield) * dayScale * factor;
                    break;
                case WorldEventType.Blizzard:
                    slow = 0.24f * dayScale * factor;
                    break;
                case WorldEventType.Tsunami:
                    slow = 0.20f * dayScale * factor;
                    break;
                case WorldEventType.ToxicFog:
                    slow = 0.14f * dayScale * factor;
                    break;
                case WorldEventType.MeteorShower:
                    slow = 0.12f * dayScale * factor;
                    break;
                case WorldEventType.Thunderstorm:
                    slow = 0.10f * dayScale * factor;
                    break;
                default:
                    slow = 0f;
                    break;
            }

            // The 0.42 floor caps any slow at 58%. Event types without a case keep 1, and the
            // upper bound keeps the aurora bonus of 1.25 reachable.
            return Mathf.Clamp(1f - slow, 0.42f, 1.25f);
        }

        // ----- Combate: jugador -----

        public static float GetPlayerOutgoingDamageMultiplier(Player attacker, Character victim)
        {
            if (attacker == null)
                return 1f;

            WorldEventManager em = WorldEventManager.Instance;
            if (em == null || em.Phase != EventPhase.Active)
                return 1f;

            if (!WorldEventManager.IsBiomeApplicable(em.EventType, attacker.GetCurrentBiome()))
                return 1f;

            if (em.EventType == WorldEventType.MagicalAurora)
            {
                // Only bosses and enraged creatures take extra aurora damage. A null victim, as
                // BuildCompactStatsLine passes, yields 1.
                if (victim != null && (victim.IsBoss() || AuroraRetaliation.IsEnraged(victim)))
                    return 1.25f;
                return 1f;
            }

            if (CataclysmItems.HasApexProtection(em.EventType, attacker, out bool apex))
                return 1.12f;

            if (SurvivalManager.Current != null && SurvivalManager.Current.Sheltered)
                return 1f;

            float scale = CataclysmDayScaling.GetDayIntensity();
            float factor = CataclysmItems.HasWispProtection(attacker) ? 0.35f
                : apex ? 0.5f : 1f;
            float reduction;

            switch (em.EventType)
            {
                case WorldEventType.ToxicFog:
                    reduction = 0.18f;
                    break;
                case WorldEventType.Blizzard:
                    reduction = 0.16f;
                    break;
                case WorldEventType.Hurricane:
                    reduction = 0.15f;
                    break;
                case WorldEventType.MeteorShower:
                    reduction = 0.14f;
                    break;
                case WorldEventType.Tsunami:
                    reduction = 0.12f;
                    break;
                case WorldEventType.Thunderstorm:
                    reduction = 0.08f;
                    break;
                default:
                    // Event types without a case default to 10%. ToxicFog at scale 1 with factor 1
                    // gives 1 - 0.18 = 0.82.
                    reduction = 0.1f;
                    break;
            }

            // The 0.65 floor bounds the loss at 35% however high the day intensity climbs.
            return Mathf.Clamp(1f - (reduction * scale * factor), 0.65f, 1.15f);
        }

        /// <summary>
        /// Multiplicador de daño del jugador recibido de criaturas hostiles.
        /// >1 expuesto durante evento; <1 protegido/refugiado.
        /// </summary>
        public static float GetPlayerIncomingDamageMultiplier(Player victim, Character attacker)
        {
            if (victim == null)
                return 1f;

            // Zero means a protected player takes no creature damage at all.
            if (RespawnProtection.IsProtected(victim))
                return 0f;

            WorldEventManager em = WorldEventManager.Instance;
            if (em == null || em.Phase != EventPhase.Active)
                return 1f;

            if (!WorldEventManager.IsBiomeApplicable(em.EventType, victim.GetCurrentBiome()))
                return 1f;

            if (em.EventType == WorldEventType.MagicalAurora)
            {
                // Enraged attackers hit far harder under the aurora. Other attackers, or a null
                // one, deal 15% less.
                if (attacker != null && AuroraRetaliation.IsEnraged(attacker))
                    return 1.85f;
                return 0.85f;
            }

            if (CataclysmItems.HasApexProtection(em.EventType, victim, out bool apex))
                return 0.85f;

            if (SurvivalManager.Current != null && SurvivalManager.Current.Sheltered)
                return 0.95f;

            float scale = CataclysmDayScaling.GetDayIntensity();
            float factor = CataclysmItems.HasWispProtection(victim) ? 0.35f
                : apex ? 0.5f : 1f;
            float boost;

            switch (em.EventType)
            {
                case WorldEventType.MeteorShower:
                    boost = 0.20f;
                    break;
                case WorldEventType.ToxicFog:
                    boost = 0.18f;
                    break;
                case WorldEventType.Blizzard:
                    boost = 0.16f;
                    break;
                case WorldEventType.Tsunami:
                    boost = 0.15f;
                    break;
                case WorldEventType.Hurricane:
                    boost = 0.14f;
                    break;
                case WorldEventType.Thunderstorm:
                    boost = 0.12f;
                    break;
                default:
                    boost = 0.12f;
                    break;
            }

            // MeteorShower at scale 2 gives 1.40, and at scale 3 it gives 1.60, which is clamped
            // to 1.45.
            return Mathf.Clamp(1f + (boost * scale * factor), 0.8f, 1.45f);
        }

        public static float GetHealthRegenMultiplier(Player player)
        {
            // A null player gets the same 1.5 as a protected one.
            if (player == null || RespawnProtection.IsProtected(player))
                return 1.5f;

            WorldEventManager em = WorldEventManager.Instance;
            if (em != null && em.Phase == EventPhase.Active && WorldEventManager.IsBiomeApplicable(em.EventType, player.GetCurrentBiome()))
            {
                if (em.EventType == WorldEventType.MagicalAurora)
                    return 1.35f;
                if (CataclysmItems.HasApexProtection(em.EventType, player, out bool apex))
                    return 1.2f;

                // When not exposed, for example under a roof, control falls through to the
                // survival recovery multiplier instead of returning 1.
                if (IsExposedPlayer(player, out WorldEventType type, out float scale))
                {
                    float factor = CataclysmItems.HasWispProtection(player) ? 0.35f
                        : apex ? 0.5f : 1f;
                    float penalty;
                    switch (type)
                    {
                        case WorldEventType.ToxicFog:
                            penalty = 0.40f;
                            break;
                        case WorldEventType.Blizzard:
                            penalty = 0.35f;
                            break;
                        case WorldEventType.MeteorShower:
                            penalty = 0.35f;
                            break;
                        case WorldEventType.Tsunami:
                            penalty = 0.20f;
                            break;
                        default:
                            penalty = 0.15f;
                            break;
                    }

                    // ToxicFog at scale 1 gives 0.60. At scale 2 it gives 0.20, which is raised to
                    // the 0.35 floor.
                    return Mathf.Clamp(1f - (penalty * scale * factor), 0.35f, 1f);
                }
            }

            return SurvivalManager.RecoveryMultiplier;
        }

        public static float GetEitrRegenMultiplier(Player player)
        {
            if (player == null || RespawnProtection.IsProtected(player))
                return 1.5f;

            WorldEventManager em = WorldEventManager.Instance;
            if (em != null && em.Phase == EventPhase.Active && WorldEventManager.IsBiomeApplicable(em.EventType, player.GetCurrentBiome()))
            {
                if (em.EventType == WorldEventType.MagicalAurora)
                    return 1.5f;
                if (CataclysmItems.HasApexProtection(em.EventType, player, out bool apex))
                    return 1.25f;

                if (IsExposedPlayer(player, out WorldEventType type, out float scale))
                {
                    float factor = CataclysmItems.HasWispProtection(player) ? 0.35f
                        : apex ? 0.5f : 1f;
                    // Eitr uses its own ranking: Thunderstorm is penalised here (0.22) but gets
                    // the 0.15 default in health regen.
                    float penalty = type == WorldEventType.MeteorShower ? 0.35f
                        : type == WorldEventType.ToxicFog ? 0.30f
                        : type == WorldEventType.Thunderstorm ? 0.22f
                        : 0.15f;

                    // MeteorShower at scale 2 gives 0.30, clamped to 0.4.
                    return Mathf.Clamp(1f - (penalty * scale * factor), 0.4f, 1f);
                }
            }

            return SurvivalManager.RecoveryMultiplier;
        }

        /// <summary>
        /// A tamed creature is protected when indoors or roofed, or when any player within 22 units
        /// carries apex or wisp protection. During a Blizzard, a nearby player standing near fire
        /// also protects it.
        /// </summary>
        public static bool IsTamedProtected(Character tamed, WorldEventType eventType)
        {
            if (tamed == null)
                return false;

            if (Character.InInterior(tamed.transform.position) || HasRoofAt(tamed.GetCenterPoint()))
                return true;

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null)
                    continue;
                // Squared distances avoid a square root per player. 22² = 484 covers a 22-unit
                // radius.
                if ((p.transform.position - tamed.transform.position).sqrMagnitude > 22f * 22f)
                    continue;

                if (CataclysmItems.HasApexProtection(eventType, p, out bool apex))
                    return true;
                if (CataclysmItems.HasWispProtection(p))
                    return true;
                if (eventType == WorldEventType.Blizzard && StrikeDamage.IsNearFire(p))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Casts straight up 60 units against all layers, ignoring triggers. Only a collider under
        /// a player-placed Piece counts, so terrain, trees and natural cover never count as a roof.
        /// </summary>
        public static bool HasRoofAt(Vector3 point)
        {
            int count = Physics.RaycastNonAlloc(point, Vector3.up, RoofBuffer, 60f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = RoofBuffer[i].collider;
                if (hit == null) continue;
                Piece piece = hit.GetComponentInParent<Piece>();
                if (piece != null && piece.IsPlacedByPlayer())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Four independent blocks each apply their own modifier to the same hit, so modifiers
        /// compound. For example, a wild attacker hitting a tamed victim gets both its own boost
        /// and the tamed-victim multiplier. The aurora disables the wild-creature blocks but not
        /// the tamed ones.
        /// </summary>
        public static void ApplyCreatureCombatScaling(Character victim, Character attacker, HitData hit)
        {
            if (hit == null || victim == null)
                return;

            WorldEventManager em = WorldEventManager.Instance;
            if (em == null || em.Phase != EventPhase.Active)
                return;

            WorldEventType type = em.EventType;
            float scale = CataclysmDayScaling.GetDayIntensity();

            // Criaturas salvajes atacando: más daño según evento y día.
            if (attacker != null && !(attacker is Player) && !attacker.IsTamed() && !attacker.IsBoss()
                && type != WorldEventType.MagicalAurora)
            {
                if (CreatureResponseController.IsSmall(attacker))
                {
                    // Small wild attackers deal zero damage. The early return also skips the
                    // victim blocks below.
                    hit.ApplyModifier(0f);
                    return;
                }
                else
                {
                    // Large creatures, by physical size 5 or base health 300, use 1.28 and others
                    // use 1.15.
                    float mul = CreatureResponseController.PhysicalSize(attacker) >= 5f || attacker.GetMaxHealthBase() >= 300f
                        ? 1.28f : 1.15f;
                    // Interpolates from 1.05 towards mul × 1.25, reaching the full value at scale
                    // ≈1.43. At scale 1 with mul 1.28: 1.05 + 0.7 × 0.55 = 1.435.
                    float strengthMul = Mathf.Lerp(1.05f, mul * 1.25f, Mathf.Clamp01(scale * 0.7f));
                    hit.ApplyModifier(strengthMul);

                    // The bonus is read after the strength modifier, so it grows with it.
                    // Hurricane and Tsunami have no case and add no elemental damage.
                    float bonusDmg = hit.GetTotalPhysicalDamage() * (0.12f * scale);
                    // Bonuses of 0.5 or less are dropped.
                    if (bonusDmg > 0.5f)
                    {
                        switch (type)
                        {
                            case WorldEventType.Thunderstorm:
                                hit.m_damage.m_lightning += bonusDmg;
                                break;
                            case WorldEventType.ToxicFog:
                                hit.m_damage.m_poison += bonusDmg;
                                break;
                            case WorldEventType.Blizzard:
                                hit.m_damage.m_frost += bonusDmg;
                                break;
                            case WorldEventType.MeteorShower:
                                hit.m_damage.m_fire += bonusDmg;
                                break;
                        }
                    }
                }
            }

            // Criaturas domadas del jugador atacando.
            if (attacker != null && attacker.IsTamed() && !(attacker is Player))
            {
                if (type == WorldEventType.MagicalAurora
                    || IsTamedProtected(attacker, type))
                {
                    hit.ApplyModifier(1.12f);
                }
                else
                {
                    // At scale 1 this gives 0.86. The clamp keeps even scale 0 at 0.92, so
                    // unprotected tamed attackers always lose at least 8%.
                    float mul = Mathf.Clamp(1f - (0.14f * scale), 0.72f, 0.92f);
                    hit.ApplyModifier(mul);
                }
            }

            // Criaturas salvajes recibiendo daño: más resistencia = cazar da más trabajo.
            if (!(victim is Player) && !victim.IsTamed() && !victim.IsBoss() && type != WorldEventType.MagicalAurora)
            {
                // Applies to any attacker, players included. Scale 1 gives 0.90, and the 0.94
                // ceiling means some resistance even at scale 0.
                float resist = Mathf.Clamp(1f - (0.10f * scale), 0.78f, 0.94f);
                hit.ApplyModifier(resist);
            }

            // Criaturas domadas del jugador recibiendo daño de enemigos.
            if (!(victim is Player) && victim.IsTamed())
            {
                if (type == WorldEventType.MagicalAurora
                    || IsTamedProtected(victim, type))
                {
                    hit.ApplyModifier(0.8f);
                }
                else
                {
                    // Scale 1 gives 1.14. The 1.08 floor applies even at scale 0.
                    float mul = Mathf.Clamp(1f + (0.14f * scale), 1.08f, 1.28f);
                    hit.ApplyModifier(mul);
                }
            }
        }

        /// <summary>
        /// Joins up to four parts in a fixed order: speed, weight, attack, damage taken. Changes
        /// under 1% are left out and nothing to show yields an empty string. For example, carry -23
        /// and outgoing 0.82 give "Peso -23 · Atq -18%".
        /// </summary>
        public static string BuildCompactStatsLine(Player player)
        {
            if (player == null)
                return string.Empty;

            if (RespawnProtection.IsProtected(player))
                return $"🛡\uFE0F Invulnerable ({RespawnProtection.RemainingSeconds(player):F0}s) · Vel +20% · Peso +50";

            float carryDelta = GetCarryWeightDelta(player);
            // Speed comes from the survival multiplier, not from GetEventMovementFactor.
            float moveMul = SurvivalManager.MovementMultiplier;
            float outgoing = GetPlayerOutgoingDamageMultiplier(player, null);
            float incoming = GetPlayerIncomingDamageMultiplier(player, null);

            List<string> parts = new List<string>(5);
            float movePct = (moveMul - 1f) * 100f;
            if (Mathf.Abs(movePct) >= 1f)
                parts.Add($"Vel {(movePct >= 0f ? "+" : "")}{movePct:F0}%");
            if (Mathf.Abs(carryDelta) >= 1f)
                parts.Add($"Peso {(carryDelta >= 0f ? "+" : "")}{carryDelta:F0}");
            if (Mathf.Abs((outgoing - 1f) * 100f) >= 1f)
                parts.Add($"Atq {((outgoing - 1f) * 100f >= 0f ? "+" : "")}{(outgoing - 1f) * 100f:F0}%");
            if (Mathf.Abs((incoming - 1f) * 100f) >= 1f)
                parts.Add($"DañoRec {((incoming - 1f) * 100f >= 0f ? "+" : "")}{(incoming - 1f) * 100f:F0}%");

            return parts.Count > 0 ? string.Join(" · ", parts) : string.Empty;
        }
    }

    /// <summary>
    /// Priority.Last places this postfix after other postfixes, so the delta is added to their
    /// final result.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    [HarmonyPriority(Priority.Last)]
    internal static class CataclysmCarryWeightPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Only the local player's capacity changes. Other Player instances keep the unmodified
            // result.
            if (__instance == null || __instance != Player.m_localPlayer)
                return;

            float delta = CataclysmStatBalance.GetCarryWeightDelta(__instance);
            // The 150 floor only applies when a delta exists. A base of 180 with -66 becomes 150,
            // and 300 with -66 becomes 234.
            if (Mathf.Abs(delta) > 0.01f)
                __result = Mathf.Max(150f, __result + delta);
        }
    }

    /// <summary>
    /// Velocidad de movimiento de criaturas salvajes y domadas durante un cataclismo.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class CreatureCataclysmMotionPatch
    {
        /// <summary>
        /// Scaling dt changes how far the creature advances per frame. Anything else in
        /// UpdateMotion that uses dt also sees the scaled value. Players and bosses are left
        /// untouched.
        /// </summary>
        private static void Prefix(Character __instance, ref float dt)
        {
            if (__instance == null || __instance is Player || __instance.IsBoss())
                return;

            WorldEventManager em = WorldEventManager.Instance;
            if (em == null || em.Phase != EventPhase.Active || em.EventType == WorldEventType.MagicalAurora)
                return;

            float scale = CataclysmDayScaling.GetDayIntensity();
            if (__instance.IsTamed())
            {
                // Domadas protegidas se mueven un poco más rápido.
                if (CataclysmStatBalance.IsTamedProtected(__instance, em.EventType))
                {
                    dt *= 1.06f;
                }
                else
                {
                    // Scale 1 gives 0.86. The clamp holds unprotected tamed creatures between 72%
                    // and 92% of normal pace.
                    dt *= Mathf.Clamp(1f - (0.14f * scale), 0.72f, 0.92f);
                }
                return;
            }

            // Criaturas agresivas salvajes: un poco más rápidas conforme avanza el cataclismo.
            if (!CreatureResponseController.IsSmall(__instance))
            {
                // Every non-small untamed creature speeds up, from 1.04 at scale 0 to the 1.18 cap
                // reached near scale 2. Small ones keep their normal dt.
                dt *= Mathf.Clamp(1f + (0.09f * scale), 1.04f, 1.18f);
            }
        }
    }
}
