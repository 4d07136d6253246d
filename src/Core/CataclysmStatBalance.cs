/*
 * Computes the stat changes players and creatures get during an active world event and applies
 * them through Harmony patches. Most player methods follow the same order. Respawn protection is
 * checked first, then whether the event is active and reaches that character's region. Next come
 * the aurora event, apex protection and shelter, which return fixed values. After that a per-event
 * penalty is scaled by day intensity and by a protection factor: the wisp factor, 0.5 for partial
 * apex protection, or 1. The patches read these results for the local player's carry weight and
 * for creature motion, and the status line reuses them to show the current numbers.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Core
{
    [HarmonyPatch(typeof(Player), "OnRespawn")]
    internal static class PlayerOnRespawnGracePatch
    {
        /// <summary>
        /// Runs only for the local player, so each client grants protection to its own character
        /// only.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
                RespawnProtection.Grant(__instance, "OnRespawn");
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyPriority(Priority.First)]
    internal static class RespawnInvulnerabilityDamagePatch
    {
        /// <summary>
        /// Runs before other Damage prefixes. For a protected character it zeroes the hit and
        /// returns false, so the original Damage method is skipped.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (!RespawnProtection.IsProtected(__instance))
                return true;

            if (hit != null)
            {
                hit.ApplyModifier(0f);
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
            }

            return false;
        }
    }

    public static class CataclysmStatBalance
    {
        /// <summary>
        /// Returns true only when an active event reaches the player and no exemption applies. The
        /// exemptions are respawn protection, the aurora event, apex protection, shelter or being
        /// sheltered. The out values are filled in even when it returns false. In that case type
        /// may still be the Thunderstorm default, so callers should read type only after a true
        /// result.
        /// </summary>
        public static bool IsExposedPlayer(Player player, out WorldEventType type, out float dayScale)
        {
            type = WorldEventType.Thunderstorm;
            dayScale = CataclysmDayScaling.GetDayIntensity();
            if (player == null || RespawnProtection.IsProtected(player))
                return false;

            WorldEventManager events = WorldEventManager.Instance;
            if (events == null || events.Phase != EventPhase.Active)
                return false;
            if (!RegionalEventRules.Affects(events.EventType, player))
                return false;

            type = events.EventType;
            if (type == WorldEventType.MagicalAurora)
                return false;

            bool partial;
            if (CataclysmItems.HasApexProtection(type, player, out partial))
                return false;
            if (EventProtection.HasShelter(player, events.EventType))
                return false;
            if (EventProtection.IsSheltered(player, type))
                return false;

            return true;
        }

        /// <summary>
        /// Returns a flat change to maximum carry weight. Fixed bonuses come first: +50 while
        /// respawn-protected, +30 for the aurora event, +35 with apex protection. Shelter returns
        /// 0. Otherwise the per-event penalty is rounded. For example, in a Blizzard at day
        /// intensity 0.8 with no protection the result is -Round(36) = -36. An active event type
        /// missing from the switch falls through to the survival-sample check below.
        /// </summary>
        public static float GetCarryWeightDelta(Player player)
        {
            if (player == null)
                return 0f;

            if (RespawnProtection.IsProtected(player))
                return 50f;

            WorldEventManager events = WorldEventManager.Instance;
            if (events != null && events.Phase == EventPhase.Active
                && RegionalEventRules.Affects(events.EventType, player))
            {
                if (events.EventType == WorldEventType.MagicalAurora)
                    return 30f;

                bool partial;
                if (CataclysmItems.HasApexProtection(events.EventType, player, out partial))
                    return 35f;
                if (EventProtection.HasShelter(player, events.EventType))
                    return 0f;

                float day = CataclysmDayScaling.GetDayIntensity();
                float protection = CataclysmItems.HasWispProtection(player) ? ProtectionRules.WispFactor
                    : partial ? 0.5f : 1f;
                switch (events.EventType)
                {
                    case WorldEventType.Blizzard:
                        return -Mathf.Round(45f * day * protection);
                    case WorldEventType.ToxicFog:
                        return -Mathf.Round(30f * day * protection);
                    case WorldEventType.MeteorShower:
                        return -Mathf.Round(25f * day * protection);
                    case WorldEventType.Thunderstorm:
                        return -Mathf.Round(20f * day * protection);
                }
            }

            // Used when no event penalty applied. A sample penalty counts only if it is not
            // "Ninguna" and starts with neither "Ninguna" nor "Efectos del evento". "Exposición
            // moderada" gives -10. Any other text gives -25, and both are scaled by the wisp
            // factor.
            ExposureSample sample = SurvivalManager.Current;
            if (sample != null && sample.Penalty != null && sample.Penalty != "Ninguna"
                && !sample.Penalty.StartsWith("Ninguna") && !sample.Penalty.StartsWith("Efectos del evento"))
            {
                float protection = CataclysmItems.HasWispProtection(player) ? ProtectionRules.WispFactor : 1f;
                return (sample.Penalty == "Exposición moderada" ? -10f : -25f) * protection;
            }

            return 0f;
        }

        /// <summary>
        /// Makes no check of event phase or region, so callers must have done that already. Respawn
        /// protection, the aurora event and apex protection give fixed speed bonuses above 1.
        /// Otherwise the result is 1 - loss × effort × protection, kept between 0.55 and 1. For
        /// example, a loss of 0.3 at effort 1 with no protection gives 0.7.
        /// </summary>
        public static float GetEventMovementFactor(WorldEventType type, Player player, float dayScale)
        {
            if (RespawnProtection.IsProtected(player))
                return 1.2f;
            if (type == WorldEventType.MagicalAurora)
                return 1.25f;

            bool partial;
            if (CataclysmItems.HasApexProtection(type, player, out partial))
                return 1.08f;

            float protection = CataclysmItems.HasWispProtection(player) ? ProtectionRules.WispFactor
                : partial ? 0.5f : 1f;
            float loss = EventBalanceRules.MovementLoss(type);
            // DustStorm scales with the raw day intensity. Every other event first passes it
            // through EffortIntensity.
            float effort = type == WorldEventType.DustStorm ? dayScale : EventBalanceRules.EffortIntensity(dayScale);
            return Mathf.Clamp(1f - loss * effort * protection, 0.55f, 1f);
        }

        /// <summary>
        /// The victim is never read, so only the attacker's situation changes the result. For
        /// example, in ToxicFog at day intensity 1 the result is 1 - 0.18 = 0.82. With partial apex
        /// protection it is 1 - 0.09 = 0.91.
        /// </summary>
        public static float GetPlayerOutgoingDamageMultiplier(Player attacker, Character victim)
        {
            if (attacker == null)
                return 1f;

            WorldEventManager events = WorldEventManager.Instance;
            if (events == null || events.Phase != EventPhase.Active)
                return 1f;
            if (!RegionalEventRules.Affects(events.EventType, attacker))
                return 1f;
            if (events.EventType == WorldEventType.MagicalAurora)
                return 1f;

            bool partial;
            if (CataclysmItems.HasApexProtection(events.EventType, attacker, out partial))
                return 1.12f;
            if (EventProtection.HasShelter(attacker, events.EventType))
                return 1f;

            float day = CataclysmDayScaling.GetDayIntensity();
            float protection = CataclysmItems.HasWispProtection(attacker) ? ProtectionRules.WispFactor
                : partial ? 0.5f : 1f;
            float penalty;
            switch (events.EventType)
            {
                case WorldEventType.ToxicFog:
                    penalty = 0.18f;
                    break;
                case WorldEventType.Blizzard:
                    penalty = 0.16f;
                    break;
                case WorldEventType.MeteorShower:
                    penalty = 0.14f;
                    break;
                case WorldEventType.Thunderstorm:
                    penalty = 0.08f;
                    break;
                default:
                    penalty = 0.1f;
                    break;
            }

            return Mathf.Clamp(1f - penalty * day * protection, 0.65f, 1.15f);
        }

        /// <summary>
        /// The attacker is checked only during the aurora event, where an enraged attacker doubles
        /// incoming damage. A respawn-protected victim takes 0×. Apex protection gives 0.85 and
        /// shelter 0.95. Otherwise the result is 1 + penalty × day × protection, kept between 0.8
        /// and 1.45. A MeteorShower at day 3 gives 1.6, which is clamped to 1.45.
        /// </summary>
        public static float GetPlayerIncomingDamageMultiplier(Player victim, Character attacker)
        {
            if (victim == null)
                return 1f;

            if (RespawnProtection.IsProtected(victim))
                return 0f;

            WorldEventManager events = WorldEventManager.Instance;
            if (events == null || events.Phase != EventPhase.Active)
                return 1f;
            if (!RegionalEventRules.Affects(events.EventType, victim))
                return 1f;

            if (events.EventType == WorldEventType.MagicalAurora)
                return attacker != null && AuroraRetaliation.IsEnraged(attacker) ? 2f : 1f;

            bool partial;
            if (CataclysmItems.HasApexProtection(events.EventType, victim, out partial))
                return 0.85f;
            if (EventProtection.HasShelter(victim, events.EventType))
                return 0.95f;

            float day = CataclysmDayScaling.GetDayIntensity();
            float protection = CataclysmItems.HasWispProtection(victim) ? ProtectionRules.WispFactor
                : partial ? 0.5f : 1f;
            float penalty;
            switch (events.EventType)
            {
                case WorldEventType.MeteorShower:
                    penalty = 0.2f;
                    break;
                case WorldEventType.ToxicFog:
                    penalty = 0.18f;
                    break;
                case WorldEventType.Blizzard:
                    penalty = 0.16f;
                    break;
                case WorldEventType.Thunderstorm:
                    penalty = 0.12f;
                    break;
                default:
                    penalty = 0.12f;
                    break;
            }

            return Mathf.Clamp(1f + penalty * day * protection, 0.8f, 1.45f);
        }

        /// <summary>
        /// apex protection is checked here before IsExposedPlayer so its 1.2 bonus wins. A player
        /// who is sheltered or otherwise not exposed gets the shared survival recovery multiplier
        /// instead.
        /// </summary>
        public static float GetHealthRegenMultiplier(Player player)
        {
            if (player == null || RespawnProtection.IsProtected(player))
                return 1.5f;

            WorldEventManager events = WorldEventManager.Instance;
            if (events != null && events.Phase == EventPhase.Active
                && RegionalEventRules.Affects(events.EventType, player))
            {
                if (events.EventType == WorldEventType.MagicalAurora)
                    return 1.15f;

                bool partial;
                if (CataclysmItems.HasApexProtection(events.EventType, player, out partial))
                    return 1.2f;

                WorldEventType type;
                float dayScale;
                if (IsExposedPlayer(player, out type, out dayScale))
                {
                    float protection = CataclysmItems.HasWispProtection(player) ? ProtectionRules.WispFactor
                        : partial ? 0.5f : 1f;
                    float penalty;
                    switch (type)
                    {
                        case WorldEventType.MeteorShower:
                        case WorldEventType.Blizzard:
                            penalty = 0.35f;
                            break;
                        case WorldEventType.ToxicFog:
                            penalty = 0.4f;
                            break;
                        default:
                            penalty = 0.15f;
                            break;
                    }

                    // For example, in ToxicFog at day 1 the result is 1 - 0.4 = 0.6. At day 2 it
                    // would be 0.2, so the floor of 0.35 applies.
                    return Mathf.Clamp(1f - penalty * dayScale * protection, 0.35f, 1f);
                }
            }

            return SurvivalManager.RecoveryMultiplier;
        }

        /// <summary>
        /// Same flow as health regeneration, with its own bonuses and penalties. For example, in a
        /// Thunderstorm at day 1 the result is 1 - 0.22 = 0.78, with a floor of 0.4.
        /// </summary>
        public static float GetEitrRegenMultiplier(Player player)
        {
            if (player == null || RespawnProtection.IsProtected(player))
                return 1.5f;

            WorldEventManager events = WorldEventManager.Instance;
            if (events != null && events.Phase == EventPhase.Active
                && RegionalEventRules.Affects(events.EventType, player))
            {
                if (events.EventType == WorldEventType.MagicalAurora)
                    return 1.2f;

                bool partial;
                if (CataclysmItems.HasApexProtection(events.EventType, player, out partial))
                    return 1.25f;

                WorldEventType type;
                float dayScale;
                if (IsExposedPlayer(player, out type, out dayScale))
                {
                    float protection = CataclysmItems.HasWispProtection(player) ? ProtectionRules.WispFactor
                        : partial ? 0.5f : 1f;
                    float penalty;
                    switch (type)
                    {
                        case WorldEventType.Thunderstorm:
                            penalty = 0.22f;
                            break;
                        case WorldEventType.ToxicFog:
                            penalty = 0.3f;
                            break;
                        case WorldEventType.MeteorShower:
                            penalty = 0.35f;
                            break;
                        default:
                            penalty = 0.15f;
                            break;
                    }

                    return Mathf.Clamp(1f - penalty * dayScale * protection, 0.4f, 1f);
                }
            }

            return SurvivalManager.RecoveryMultiplier;
        }

        /// <summary>
        /// A tamed creature counts as protected when it is indoors or under a player-built roof. It
        /// also counts when any player within 22 units has apex or wisp protection, or is near fire
        /// during a Blizzard. The distance check compares squared lengths (484) and so needs no
        /// square root.
        /// </summary>
        public static bool IsTamedProtected(Character tamed, WorldEventType eventType)
        {
            if (tamed == null)
                return false;

            if (Character.InInterior(tamed.transform.position) || HasRoofAt(tamed.GetCenterPoint()))
                return true;

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null)
                    continue;
                if ((player.transform.position - tamed.transform.position).sqrMagnitude > 22f * 22f)
                    continue;
                bool _;
                if (CataclysmItems.HasApexProtection(eventType, player, out _))
                    return true;
                if (CataclysmItems.HasWispProtection(player))
                    return true;
                if (eventType == WorldEventType.Blizzard && StrikeDamage.IsNearFire(player))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reused by every HasRoofAt call so the raycast allocates nothing. Only 16 hits are kept
        /// per cast, and colliders beyond that are not examined.
        /// </summary>
        private static readonly RaycastHit[] RoofBuffer = new RaycastHit[16];

        /// <summary>
        /// Casts up to 60 units straight up on all layers, ignoring triggers. It returns true on
        /// the first hit whose parent Piece was placed by a player, so terrain and natural objects
        /// never count as roof.
        /// </summary>
        public static bool HasRoofAt(Vector3 point)
        {
            int count = Physics.RaycastNonAlloc(
                point, Vector3.up, RoofBuffer, 60f, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider collider = RoofBuffer[i].collider;
                if (collider == null)
                    continue;
                Piece piece = collider.GetComponentInParent<Piece>();
                if (piece != null && piece.IsPlacedByPlayer())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Multiplies hit damage in stages that stack. A wild creature hitting a wild creature gets
        /// both the attacker boost and the victim reduction. Bosses are skipped on both sides, and
        /// during the aurora event only the tamed rules run.
        /// </summary>
        public static void ApplyCreatureCombatScaling(Character victim, Character attacker, HitData hit)
        {
            if (hit == null || victim == null)
                return;

            WorldEventManager events = WorldEventManager.Instance;
            if (events == null || events.Phase != EventPhase.Active)
                return;

            WorldEventType type = events.EventType;
            if (!RegionalEventRules.Affects(type, victim))
                return;

            float day = CataclysmDayScaling.GetDayIntensity();

            if (attacker != null && !(attacker is Player) && !attacker.IsTamed()
                && !attacker.IsBoss() && type != WorldEventType.MagicalAurora)
            {
                // Large wild attackers, at physical size 5 or more or base health 300 or more, use
                // 1.28 instead of 1.15. For a large attacker at day 1 the interpolation factor is
                // 0.7, so the modifier is 1.05 + 0.7 × (1.6 - 1.05) = 1.435.
                float sizeScale = CreatureResponseController.PhysicalSize(attacker) >= 5.0f
                    || attacker.GetMaxHealthBase() >= 300f
                    ? 1.28f : 1.15f;
                hit.ApplyModifier(Mathf.Lerp(1.05f, sizeScale * 1.25f, Mathf.Clamp01(day * 0.7f)));

                // Computed from physical damage that has already been scaled, then added as the
                // event's element. For example, 50 physical damage at day 1 adds 6. Amounts of 0.5
                // or less are skipped, as are event types without a listed element.
                float elementalDamage = hit.GetTotalPhysicalDamage() * (0.12f * day);
                if (elementalDamage > 0.5f)
                {
                    switch (type)
                    {
                        case WorldEventType.Thunderstorm:
                            hit.m_damage.m_lightning += elementalDamage;
                            break;
                        case WorldEventType.ToxicFog:
                            hit.m_damage.m_poison += elementalDamage;
                            break;
                        case WorldEventType.Blizzard:
                            hit.m_damage.m_frost += elementalDamage;
                            break;
                        case WorldEventType.MeteorShower:
                            hit.m_damage.m_fire += elementalDamage;
                            break;
                    }
                }
            }

            // Tamed attackers hit harder when protected and weaker when exposed. Because of the
            // floor, the exposed multiplier is never above 0.92. At day 1 it is 1 - 0.14 = 0.86.
            if (attacker != null && attacker.IsTamed() && !(attacker is Player))
            {
                if (type == WorldEventType.MagicalAurora || IsTamedProtected(attacker, type))
                    hit.ApplyModifier(1.12f);
                else
                    hit.ApplyModifier(Mathf.Clamp(1f - 0.14f * day, 0.72f, 0.92f));
            }

            if (!(victim is Player) && !victim.IsTamed() && !victim.IsBoss()
                && type != WorldEventType.MagicalAurora)
            {
                // At day 1 wild victims take 0.9×. The clamp keeps the range between 0.78 and
                // 0.94.
                hit.ApplyModifier(Mathf.Clamp(1f - 0.1f * day, 0.78f, 0.94f));
            }

            if (!(victim is Player) && victim.IsTamed())
            {
                // A protected tamed victim takes 0.8×. An exposed one takes 1 + 0.14 × day, kept
                // between 1.08 and 1.28, so 1.14 at day 1.
                if (type == WorldEventType.MagicalAurora || IsTamedProtected(victim, type))
                {
                    hit.ApplyModifier(0.8f);
                    return;
                }

                hit.ApplyModifier(Mathf.Clamp(1f + 0.14f * day, 1.08f, 1.28f));
            }
        }

        /// <summary>
        /// Builds the status text from the same methods that apply the stats. While respawn
        /// protection lasts it shows fixed bonuses and the seconds left. Otherwise it joins the
        /// non-zero parts with " · ". For example, a Blizzard at day 1 with no protection can show
        /// "Peso -45 · Atq -16% · DañoRec +16%" next to the speed part.
        /// </summary>
        public static string BuildCompactStatsLine(Player player)
        {
            if (player == null)
                return "";

            if (RespawnProtection.IsProtected(player))
                return string.Format("🛡️ Invulnerable ({0:F0}s) · Vel +20% · Peso +50",
                    RespawnProtection.RemainingSeconds(player));

            float weight = GetCarryWeightDelta(player);
            float speed = (EventProtection.PlayerMovement(player) - 1f) * 100f;
            float outDmg = (GetPlayerOutgoingDamageMultiplier(player, null) - 1f) * 100f;
            // A null attacker skips the enraged check, so during the aurora event incoming damage
            // reads as unchanged.
            float inDmg = (GetPlayerIncomingDamageMultiplier(player, null) - 1f) * 100f;

            // Values under 1, in percent or weight units, are left out, so rounding leftovers
            // never show as "+0". Only positive values get an explicit "+", because the number
            // format already prints the minus sign.
            const float ZeroEpsilon = 1f;
            var parts = new List<string>(5);
            if (Mathf.Abs(speed) >= ZeroEpsilon)
                parts.Add(string.Format("Vel {0}{1:F0}%", speed >= 0f ? "+" : "", speed));
            if (Mathf.Abs(weight) >= ZeroEpsilon)
                parts.Add(string.Format("Peso {0}{1:F0}", weight >= 0f ? "+" : "", weight));
            if (Mathf.Abs(outDmg) >= ZeroEpsilon)
                parts.Add(string.Format("Atq {0}{1:F0}%", outDmg >= 0f ? "+" : "", outDmg));
            if (Mathf.Abs(inDmg) >= ZeroEpsilon)
                parts.Add(string.Format("DañoRec {0}{1:F0}%", inDmg >= 0f ? "+" : "", inDmg));

            return parts.Count > 0 ? string.Join(" · ", parts.ToArray()) : "";
        }
    }

    /// <summary>
    /// Runs after other postfixes so the delta applies to the final value.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    [HarmonyPriority(Priority.Last)]
    internal static class CataclysmCarryWeightPatch
    {
        /// <summary>
        /// Only the local player's carry weight changes. When a delta applies, the result never
        /// goes below 150. For example, a base of 300 with -45 gives 255, and a base of 160 with
        /// -45 gives 150.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance == null || !(__instance == Player.m_localPlayer))
                return;
            float delta = CataclysmStatBalance.GetCarryWeightDelta(__instance);
            if (Mathf.Abs(delta) > 0.01f)
                __result = Mathf.Max(150f, __result + delta);
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class CreatureCataclysmMotionPatch
    {
        /// <summary>
        /// Scaling dt changes how much motion a creature gets this frame, which slows or speeds it
        /// up. Unlike combat scaling, no regional check is made here. Players and bosses are
        /// skipped, and so is the aurora event.
        /// </summary>
        private static void Prefix(Character __instance, ref float dt)
        {
            if (__instance == null || __instance is Player || __instance.IsBoss())
                return;
            WorldEventManager events = WorldEventManager.Instance;
            if (events == null || events.Phase != EventPhase.Active
                || events.EventType == WorldEventType.MagicalAurora)
                return;

            float day = CataclysmDayScaling.GetDayIntensity();

            if (__instance.IsTamed())
            {
                if (CataclysmStatBalance.IsTamedProtected(__instance, events.EventType))
                {
                    // Protected tamed creatures move 6% faster. Exposed ones are slowed by 1 -
                    // 0.14 × day, kept between 0.72 and 0.92.
                    dt *= 1.06f;
                    return;
                }

                dt *= Mathf.Clamp(1f - 0.14f * day, 0.72f, 0.92f);
                return;
            }

            // Wild creatures that are not small speed up by 1 + 0.09 × day, kept between 1.04 and
            // 1.18. At day 1 that is 1.09.
            if (!CreatureResponseController.IsSmall(__instance))
                dt *= Mathf.Clamp(1f + 0.09f * day, 1.04f, 1.18f);
        }
    }
}
