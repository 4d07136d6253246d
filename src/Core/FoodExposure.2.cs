/*
 * Lowers how much the local player's food adds to maximum health, stamina and eitr while a
 * damaging world event is active, and scales stamina use, stamina and eitr recovery, and healing.
 * FoodExposure decides whether exposure applies and returns a loss fraction for each event, scaled
 * by day intensity. Harmony postfixes on the maximum getters subtract that fraction of the food
 * bonus, which they read through reflection. AdjustCurrentResources keeps current values at the
 * same fraction when the maximums change.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Events;
using WorldCataclysms.NPC;

namespace WorldCataclysms.Core
{
    internal static class FoodExposure
    {
        /// <summary>
        /// These reflection handles are looked up once. They are null if the member is not found,
        /// and each use checks for that.
        /// </summary>
        private static readonly MethodInfo GetTotalFoodValueMethod = AccessTools.Method(typeof(Player), "GetTotalFoodValue");
        private static readonly MethodInfo SetHealthMethod = AccessTools.Method(typeof(Character), "SetHealth", new[] { typeof(float) });
        private static readonly FieldInfo StaminaField = AccessTools.Field(typeof(Player), "m_stamina");
        private static readonly FieldInfo EitrField = AccessTools.Field(typeof(Player), "m_eitr");

        /// <summary>
        /// Returns false when there is no manager or the event is not Active, during MagicalAurora,
        /// under respawn protection, with no survival state or while sheltered, when an apex
        /// protection item covers the event, or when the event does not apply to the player's
        /// biome. The biome check is skipped when there is no local player. The out type is only a
        /// placeholder when the result is false.
        /// </summary>
        private static bool Active(out WorldEventType type)
        {
            type = WorldEventType.Thunderstorm;
            WorldEventManager manager = WorldEventManager.Instance;
            bool _;
            if (manager == null || manager.Phase != EventPhase.Active || manager.EventType == WorldEventType.MagicalAurora || RespawnProtection.IsProtected(Player.m_localPlayer) || WorldCataclysms.Survival.SurvivalManager.Current == null || WorldCataclysms.Survival.SurvivalManager.Current.Sheltered || CataclysmItems.HasApexProtection(manager.EventType, Player.m_localPlayer, out _)
                || (Player.m_localPlayer != null && !WorldEventManager.IsBiomeApplicable(manager.EventType, Player.m_localPlayer.GetCurrentBiome())))
            {
                return false;
            }
            type = manager.EventType;
            return true;
        }

        internal static float HealthLoss()
        {
            if (!Active(out WorldEventType type)) return 0f;
            float scale = CataclysmDayScaling.GetDayIntensity();
            // Example: ToxicFog at day intensity 1.5 gives 0.18 × 1.5 = 0.27. At intensity 2 it
            // gives 0.36, which the clamp below caps at 0.32. Event types not listed give 0.
            float value = type == WorldEventType.ToxicFog ? 0.18f
                : type == WorldEventType.Blizzard ? 0.15f
                : type == WorldEventType.MeteorShower ? 0.14f
                : type == WorldEventType.Tsunami ? 0.10f
                : type == WorldEventType.Thunderstorm ? 0.08f
                : type == WorldEventType.Hurricane ? 0.06f : 0f;
            return Mathf.Clamp(value * scale, 0f, 0.32f);
        }

        internal static float StaminaLoss()
        {
            if (!Active(out WorldEventType type)) return 0f;
            float scale = CataclysmDayScaling.GetDayIntensity();
            float value = type == WorldEventType.Hurricane ? 0.18f
                : type == WorldEventType.Tsunami ? 0.16f
                : type == WorldEventType.MeteorShower || type == WorldEventType.Blizzard ? 0.14f
                : type == WorldEventType.Thunderstorm || type == WorldEventType.ToxicFog ? 0.10f : 0f;
            // Stamina and eitr losses are capped at 0.28, lower than the 0.32 cap for health.
            return Mathf.Clamp(value * scale, 0f, 0.28f);
        }

        internal static float EitrLoss()
        {
            if (!Active(out WorldEventType type)) return 0f;
            float scale = CataclysmDayScaling.GetDayIntensity();
            float value = type == WorldEventType.MeteorShower ? 0.16f
                : type == WorldEventType.ToxicFog ? 0.14f
                : type == WorldEventType.Thunderstorm ? 0.12f
                : type == WorldEventType.Tsunami || type == WorldEventType.Hurricane || type == WorldEventType.Blizzard ? 0.08f : 0f;
            return Mathf.Clamp(value * scale, 0f, 0.28f);
        }

        internal static void Food(Player player, out float health, out float stamina, out float eitr)
        {
            health = stamina = eitr = 0f;
            if (player == null || GetTotalFoodValueMethod == null) return;
            // GetTotalFoodValue returns its three totals through out parameters. Reflection writes
            // them back into this array, so they are read from args after the call.
            object[] args = { 0f, 0f, 0f };
            GetTotalFoodValueMethod.Invoke(player, args);
            health = (float)args[0]; stamina = (float)args[1]; eitr = (float)args[2];
        }
        internal static string Description()
        {
            List<string> parts = new List<string>();
            // Returns an empty string when no loss applies.
            if (HealthLoss() > 0f) parts.Add("salud");
            if (StaminaLoss() > 0f) parts.Add("aguante");
            if (EitrLoss() > 0f) parts.Add("eitr");
            return parts.Count == 0 ? "" : "Comida reducida: " + string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Keeps each resource at the same fraction of its maximum. Example: old maximum 100, old
        /// health 50, new maximum 80 gives health 40. Health is clamped to at least 1, while
        /// stamina and eitr may reach 0. Changes of 0.01 or less, or an old maximum of 0, leave the
        /// value as it is.
        /// </summary>
        internal static void AdjustCurrentResources(Player player, float oldMaxHealth, float oldHealth, float oldMaxStamina, float oldStamina, float oldMaxEitr, float oldEitr)
        {
            if (player == null) return;
            float maxHealth = player.GetMaxHealth(), maxStamina = player.GetMaxStamina(), maxEitr = player.GetMaxEitr();
            if (oldMaxHealth > 0f && Mathf.Abs(maxHealth - oldMaxHealth) > 0.01f && SetHealthMethod != null)
                SetHealthMethod.Invoke(player, new object[] { Mathf.Clamp(oldHealth / oldMaxHealth * maxHealth, 1f, maxHealth) });
            if (oldMaxStamina > 0f && Mathf.Abs(maxStamina - oldMaxStamina) > 0.01f && StaminaField != null)
                StaminaField.SetValue(player, Mathf.Clamp(oldStamina / oldMaxStamina * maxStamina, 0f, maxStamina));
            if (oldMaxEitr > 0f && Mathf.Abs(maxEitr - oldMaxEitr) > 0.01f && EitrField != null)
                EitrField.SetValue(player, Mathf.Clamp(oldEitr / oldMaxEitr * maxEitr, 0f, maxEitr));
        }
    }

    /// <summary>
    /// Priority.Last runs this postfix after the others, so the reduction applies to their result.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealth))]
    [HarmonyPriority(Priority.Last)]
    internal static class FoodHealthPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            Player player = __instance as Player;
            float loss = FoodExposure.HealthLoss();
            if (player == null || player != Player.m_localPlayer || loss <= 0f) return;
            FoodExposure.Food(player, out float healthFood, out float stamina, out float eitr);
            // The Max keeps the cut to a fraction of the food bonus. Example: result 200, food 120
            // and loss 0.27 give 200 − 32.4 = 167.6 rather than 80.
            __result = Mathf.Max(__result - healthFood, __result - healthFood * loss);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxStamina))]
    [HarmonyPriority(Priority.Last)]
    internal static class FoodStaminaPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            float loss = FoodExposure.StaminaLoss();
            if (__instance != Player.m_localPlayer || loss <= 0f) return;
            FoodExposure.Food(__instance, out float health, out float staminaFood, out float eitr);
            __result = Mathf.Max(__result - staminaFood, __result - staminaFood * loss);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxEitr))]
    [HarmonyPriority(Priority.Last)]
    internal static class FoodEitrPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer) return;
            // Under MagicalAurora, a positive maximum eitr is raised by 25% (100 becomes 125) and
            // the food loss is skipped.
            if (ActiveEventRules.Active(WorldEventType.MagicalAurora) && __result > 0f)
            {
                __result *= 1.25f;
                return;
            }
            float loss = FoodExposure.EitrLoss();
            if (loss <= 0f) return;
            FoodExposure.Food(__instance, out float health, out float stamina, out float eitrFood);
            __result = Mathf.Max(__result - eitrFood, __result - eitrFood * loss);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    internal static class EnvironmentalStaminaCostPatch
    {
        /// <summary>
        /// __0 is the first argument, the stamina amount, which is scaled before the original
        /// method runs.
        /// </summary>
        private static void Prefix(ref float __0) => __0 *= WorldCataclysms.Survival.SurvivalManager.StaminaCostMultiplier;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddStamina))]
    internal static class EnvironmentalStaminaRecoveryPatch
    {
        private static void Prefix(ref float __0) => __0 *= WorldCataclysms.Survival.SurvivalManager.RecoveryMultiplier;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddEitr))]
    internal static class EnvironmentalEitrRecoveryPatch
    {
        private static void Prefix(Player __instance, ref float __0) => __0 *= CataclysmStatBalance.GetEitrRegenMultiplier(__instance);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Heal), new[] { typeof(float), typeof(bool) })]
    internal static class EnvironmentalHealingPatch
    {
        private static void Prefix(Character __instance, ref float __0)
        {
            // Only players are scaled. Other characters heal by the unchanged amount.
            if (__instance is Player player) __0 *= CataclysmStatBalance.GetHealthRegenMultiplier(player);
        }
    }
}
