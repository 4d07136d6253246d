/*
 * Shrinks the food-provided part of the local player's maximum health, stamina and eitr while an
 * active world event reaches them, and scales stamina use and regeneration by survival
 * multipliers. The three Loss methods share one gate, Active. Each then turns the event type into
 * a fraction, scales it by day intensity, caps it and multiplies it by the item protection factor.
 * The max-value postfixes read the player's food totals through Food, which caches them for a
 * quarter second, and subtract that fraction of the food share. AdjustCurrentResources takes the
 * maxima and current values captured before a maximum changed. EventProtection gathers the
 * shelter, item and movement rules.
 */
using HarmonyLib;
using System.Linq;
using System.Reflection;
using UnityEngine;
using WorldCataclysms.Events;
using WorldCataclysms.Config;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Core {
  internal static class FoodExposure {
    /// <summary>
    /// The Player comes first so that one open-instance delegate bound to GetTotalFoodValue can
    /// serve any player and return its three out totals.
    /// </summary>
    private delegate void FoodTotals(Player player, out float health, out float stamina, out float eitr);
    private static readonly MethodInfo GetTotalFoodValueMethod = AccessTools.Method(typeof(Player), "GetTotalFoodValue");
    /// <summary>
    /// Must stay declared after GetTotalFoodValueMethod, because static initializers run in text
    /// order. If BindTotals saw a null MethodInfo, CreateDelegate would throw and every read would
    /// use the slower reflection path.
    /// </summary>
    private static readonly FoodTotals ReadTotals = BindTotals();

    /// <summary>
    /// Returns null instead of throwing when the method is missing or does not match the delegate
    /// signature. Food then falls back to MethodInfo.Invoke.
    /// </summary>
    private static FoodTotals BindTotals() {
      try { return (FoodTotals)System.Delegate.CreateDelegate(typeof(FoodTotals), GetTotalFoodValueMethod); }
      catch (System.Exception error) { Plugin.Log.LogWarning("Lectura de comida con respaldo de reflexión: " + error.Message); return null; }
    }
    /// <summary>
    /// Reused by every fallback read. MethodInfo.Invoke writes the out-parameter results back into
    /// these three slots, and Food then unboxes them.
    /// </summary>
    private static readonly object[] FoodArguments = new object[] { 0f, 0f, 0f };
    /// <summary>
    /// These three members are reached by reflection and may each be null; AdjustCurrentResources
    /// then leaves that pool alone.
    /// </summary>
    private static readonly MethodInfo SetHealthMethod = AccessTools.Method(typeof(Character), "SetHealth", new System.Type[] { typeof(float) });
    private static readonly FieldInfo StaminaField = AccessTools.Field(typeof(Player), "m_stamina");
    private static readonly FieldInfo EitrField = AccessTools.Field(typeof(Player), "m_eitr");
    /// <summary>
    /// Cache of one player's food totals. It stays valid while cachedPlayer matches the caller and
    /// Time.time is below nextFoodSample, so the several max-value postfixes in a frame share one
    /// read.
    /// </summary>
    private static Player cachedPlayer;
    private static float nextFoodSample;
    private static float cachedHealth;
    private static float cachedStamina;
    private static float cachedEitr;

    /// <summary>
    /// Nulling cachedPlayer and the sample time forces the next Food call to re-read, whichever
    /// player asks.
    /// </summary>
    internal static void Invalidate() { cachedPlayer = null; nextFoodSample = 0f; }

    /// <summary>
    /// Returns false with no manager, outside the Active phase, during MagicalAurora, under respawn
    /// protection, with no survival state, when sheltered, or with apex protection for the event.
    /// It also returns false when the local player exists and the event does not reach them. On
    /// false, type keeps a placeholder value that callers ignore.
    /// </summary>
    private static bool Active(out WorldEventType type) {
      type = WorldEventType.Thunderstorm;
      WorldEventManager manager = WorldEventManager.Instance;
      if (manager == null || manager.Phase != EventPhase.Active || manager.EventType
          == WorldEventType.MagicalAurora || RespawnProtection.IsProtected
          (Player.m_localPlayer) || SurvivalManager.Current == null || SurvivalManager.Current.Sheltered || CataclysmItems
          .HasApexProtection(manager.EventType, Player.m_localPlayer, out _) || Player.m_localPlayer != null && !RegionalEventRules.Affects(manager.EventType, Player.m_localPlayer)) return false;
      type = manager.EventType;
      return true;
    }

    /// <summary>
    /// The fraction for the event is multiplied by day intensity, capped at 0.32 and multiplied by
    /// the protection factor. Example: ToxicFog at intensity 2 gives 0.36, which is clamped to
    /// 0.32; with a factor of 1 the postfix removes 32% of the food health. Types without a case
    /// yield 0.
    /// </summary>
    internal static float HealthLoss() {
      if (!Active(out WorldEventType type)) return 0f;
      float intensity = CataclysmDayScaling.GetDayIntensity();
      float fraction;
      switch (type) {
        case WorldEventType.ToxicFog: fraction = 0.18f; break;
        case WorldEventType.Blizzard: fraction = 0.15f; break;
        case WorldEventType.MeteorShower: fraction = 0.14f; break;
        case WorldEventType.Tsunami: fraction = 0.10f; break;
        case WorldEventType.Thunderstorm: fraction = 0.08f; break;
        case WorldEventType.Hurricane: fraction = 0.06f; break;
        default: fraction = 0f; break;
      }
      return Mathf.Clamp(fraction * intensity, 0f, 0.32f) * EventProtection.PartialFactor(Player.m_localPlayer, type);
    }

    /// <summary>
    /// Same scheme with stamina fractions and a 0.28 cap. Example: Hurricane at intensity 1.5 gives
    /// 0.18 × 1.5 = 0.27, which is under the cap.
    /// </summary>
    internal static float StaminaLoss() {
      if (!Active(out WorldEventType type)) return 0f;
      float intensity = CataclysmDayScaling.GetDayIntensity();
      float fraction;
      switch (type) {
        case WorldEventType.Hurricane: fraction = 0.18f; break;
        case WorldEventType.Tsunami: fraction = 0.16f; break;
        case WorldEventType.MeteorShower: case WorldEventType.Blizzard: fraction = 0.14f; break;
        case WorldEventType.Thunderstorm: case WorldEventType.ToxicFog: fraction = 0.10f; break;
        default: fraction = 0f; break;
      }
      return Mathf.Clamp(fraction * intensity, 0f, 0.28f) * EventProtection.PartialFactor(Player.m_localPlayer, type);
    }

    /// <summary>
    /// Eitr fractions with a 0.28 cap. Example: MeteorShower at intensity 2 gives 0.32, which is
    /// clamped to 0.28.
    /// </summary>
    internal static float EitrLoss() {
      if (!Active(out WorldEventType type)) return 0f;
      float intensity = CataclysmDayScaling.GetDayIntensity();
      float fraction;
      switch (type) {
        case WorldEventType.MeteorShower: fraction = 0.16f; break;
        case WorldEventType.ToxicFog: fraction = 0.14f; break;
        case WorldEventType.Thunderstorm: fraction = 0.12f; break;
        case WorldEventType.Tsunami: case WorldEventType.Hurricane: case WorldEventType.Blizzard: fraction = 0.08f; break;
        default: fraction = 0f; break;
      }
      return Mathf.Clamp(fraction * intensity, 0f, 0.28f) * EventProtection.PartialFactor(Player.m_localPlayer, type);
    }

    /// <summary>
    /// Returns the part of each maximum that comes from food: the total minus the player's base
    /// health or base stamina, floored at 0. Eitr has no base subtracted. Example: a health total
    /// of 175 with m_baseHP 25 gives 150. All outputs are 0 for a null player or when
    /// GetTotalFoodValue was not found.
    /// </summary>
    internal static void Food(Player player, out float health, out float stamina, out float eitr) {
      health = stamina = eitr = 0f;
      if (player == null || GetTotalFoodValueMethod == null) return;
      // Re-reads only when a different player asks or the 0.25 s sample has expired; otherwise the
      // cached values are returned.
      if (cachedPlayer != player || Time.time >= nextFoodSample) {
        float totalHealth, totalStamina, totalEitr;
        if (ReadTotals != null) ReadTotals(player, out totalHealth, out totalStamina, out totalEitr);
        else {
          GetTotalFoodValueMethod.Invoke(player, FoodArguments);
          totalHealth = (float)FoodArguments[0]; totalStamina = (float)FoodArguments[1]; totalEitr = (float)FoodArguments[2];
        }
        cachedHealth = Mathf.Max(0f, totalHealth - player.m_baseHP);
        cachedStamina = Mathf.Max(0f, totalStamina - player.m_baseStamina);
        cachedEitr = Mathf.Max(0f, totalEitr);
        cachedPlayer = player; nextFoodSample = Time.time + 0.25f;
      }
      health = cachedHealth; stamina = cachedStamina; eitr = cachedEitr;
    }

    /// <summary>
    /// Builds the status text from the three losses, each of which re-runs the Active gate. With no
    /// loss it returns an empty string.
    /// </summary>
    internal static string Description() {
      var losses = new System.Collections.Generic.List<string>();
      if (HealthLoss() > 0f) losses.Add("salud");
      if (StaminaLoss() > 0f) losses.Add("aguante");
      if (EitrLoss() > 0f) losses.Add("eitr");
      return losses.Count == 0 ? "" : "Comida reducida: " + string.Join(", ", losses.ToArray());
    }

    /// <summary>
    /// Rescales current health, stamina and eitr so each keeps its share of a changed maximum.
    /// Example: old max health 200 at 150 and new max 160 sets health to 150 / 200 × 160 = 120.
    /// </summary>
    internal static void AdjustCurrentResources(Player player,
        float oldMaxHealth, float oldHealth,
        float oldMaxStamina, float oldStamina,
        float oldMaxEitr, float oldEitr) {
      if (player == null) return;

      float maxHealth = player.GetMaxHealth();
      float maxStamina = player.GetMaxStamina();
      float maxEitr = player.GetMaxEitr();

      // A pool is skipped when its old maximum is 0, which would divide by zero, or when its
      // maximum moved by 0.01 or less. Health is clamped to at least 1 so rescaling never kills.
      if (oldMaxHealth > 0f && Mathf.Abs(maxHealth - oldMaxHealth) > 0.01f
          && SetHealthMethod != null)
        SetHealthMethod.Invoke(player, new object[]
        {
          Mathf.Clamp(
            oldHealth / oldMaxHealth * maxHealth, 1f, maxHealth)
        });

      if (oldMaxStamina > 0f
          && Mathf.Abs(maxStamina - oldMaxStamina) > 0.01f
          && StaminaField != null)
        StaminaField.SetValue(player,
          Mathf.Clamp(oldStamina / oldMaxStamina * maxStamina,
                      0f, maxStamina));

      if (oldMaxEitr > 0f
          && Mathf.Abs(maxEitr - oldMaxEitr) > 0.01f
          && EitrField != null)
        EitrField.SetValue(player,
          Mathf.Clamp(oldEitr / oldMaxEitr * maxEitr,
                      0f, maxEitr));

      // Final clamp for pools the proportional step skipped. A negative AddStamina or AddEitr
      // pulls a value above its new maximum back down to it.
      float currentStamina = player.GetStamina();
      float currentEitr = player.GetEitr();
      if (currentStamina > maxStamina)
        player.AddStamina(maxStamina - currentStamina);
      if (currentEitr > maxEitr)
        player.AddEitr(maxEitr - currentEitr);
    }
  }

  /// <summary>
  /// Runs last among postfixes, so it trims the value other patches already produced.
  /// </summary>
  [HarmonyPatch(typeof(Character), "GetMaxHealth")]
  [HarmonyPriority(Priority.Last)]
  internal static class FoodHealthPatch {
    /// <summary>
    /// HealthLoss is evaluated for every character, but only the local player's result is changed.
    /// </summary>
    private static void Postfix(Character __instance, ref float __result) {
      Player player = __instance as Player; float loss = FoodExposure.HealthLoss();
      if (player == null || player != Player.m_localPlayer || loss <= 0f) return;
      float food; float s; float e; FoodExposure.Food(player, out food, out s, out e);
      // Equals __result − food × min(loss, 1); the Max keeps the removal within the food share.
      // Example: result 180, food 100 and loss 0.2 give max(80, 160) = 160.
      __result = Mathf.Max(__result - food, __result - food * loss);
    }
  }

  [HarmonyPatch(typeof(Player), "GetMaxStamina")]
  [HarmonyPriority(Priority.Last)]
  internal static class FoodStaminaPatch {
    /// <summary>
    /// Same trim applied to the stamina food share, for the local player only.
    /// </summary>
    private static void Postfix(Player __instance, ref float __result) {
      float loss = FoodExposure.StaminaLoss();
      if (__instance != Player.m_localPlayer || loss <= 0f) return;
      float s; float h; float e; FoodExposure.Food(__instance, out h, out s, out e);
      __result = Mathf.Max(__result - s, __result - s * loss);
    }
  }

  [HarmonyPatch(typeof(Player), "GetMaxEitr")]
  [HarmonyPriority(Priority.Last)]
  internal static class FoodEitrPatch {
    private static void Postfix(Player __instance, ref float __result) {
      if (__instance != Player.m_localPlayer) return;
      // While MagicalAurora applies to the local player and maximum eitr is above 0, the food-eitr
      // trim is skipped entirely.
      if (ActiveEventRules.ActiveFor(WorldCataclysms.Events.WorldEventType.MagicalAurora, Player.m_localPlayer) && __result > 0f) return;
      float loss = FoodExposure.EitrLoss(); if (loss <= 0f) return;
      float e; float h; float s; FoodExposure.Food(__instance, out h, out s, out e);
      __result = Mathf.Max(__result - e, __result - e * loss);
    }
  }

  /// <summary>
  /// The prefix multiplies the first argument, the stamina amount about to be spent, before
  /// UseStamina runs. __0 binds that parameter by position.
  /// </summary>
  [HarmonyPatch(typeof(Player), "UseStamina")]
  internal static class EnvironmentalStaminaCostPatch {
    private static void Prefix(Player __instance, ref float __0) {
      if (__instance == Player.m_localPlayer) __0 *= SurvivalManager.StaminaCostMultiplier;
    }
  }

  [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
  [HarmonyPriority(Priority.Last)]
  internal static class EnvironmentalStaminaRecoveryPatch {
    /// <summary>
    /// Harmony injects the SEMan's private m_character field. __0 is the regen multiplier passed by
    /// reference, so scaling it here, after the other status modifiers, changes the final stamina
    /// regeneration.
    /// </summary>
    private static void Postfix(
        Character ___m_character, ref float __0
    ) {
      var player = ___m_character as Player;
      if (player != null && player == Player.m_localPlayer)
        __0 *= SurvivalManager.RecoveryMultiplier;
    }
  }

  [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
  [HarmonyPriority(Priority.Last)]
  internal static class EnvironmentalEitrRecoveryPatch {
    /// <summary>
    /// Same scheme for eitr regeneration, using a multiplier computed per player.
    /// </summary>
    private static void Postfix(
        Character ___m_character, ref float __0
    ) {
      var player = ___m_character as Player;
      if (player != null && player == Player.m_localPlayer)
        __0 *= CataclysmStatBalance.GetEitrRegenMultiplier(player);
    }
  }

  [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
  [HarmonyPriority(Priority.Last)]
  internal static class EnvironmentalHealingPatch {
    /// <summary>
    /// Same scheme for health regeneration, using a multiplier computed per player.
    /// </summary>
    private static void Postfix(
        Character ___m_character, ref float __0
    ) {
      var player = ___m_character as Player;
      if (player != null && player == Player.m_localPlayer)
        __0 *= CataclysmStatBalance.GetHealthRegenMultiplier(player);
    }
  }

  internal static class EventProtection {
    /// <summary>
    /// Interiors always count as shelter. Otherwise the roof test (InShelter or a detected roof)
    /// goes to ProtectionRules.Sheltered. Nearby fire is considered only for Blizzard and only
    /// under a roof.
    /// </summary>
    internal static bool IsSheltered(Player player, WorldEventType type) {
      if (player == null) return false;
      if (player.InInterior()) return true;
      bool roofed = player.InShelter() || StrikeDamage.HasRoof(player);
      return ProtectionRules.Sheltered(interior: false, covered: roofed,
          nearFire: type == WorldEventType.Blizzard && roofed && StrikeDamage.IsNearFire(player),
          blizzard: type == WorldEventType.Blizzard);
    }

    /// <summary>
    /// Uses SurvivalManager's stored Sheltered flag when it tracks this player, so no fresh roof
    /// test is needed. Any other player is tested directly.
    /// </summary>
    internal static bool HasShelter(Player player, WorldEventType type) {
      var current = SurvivalManager.Current;
      return current != null && current.Player == player ? current.Sheltered : IsSheltered(player, type);
    }

    /// <summary>
    /// Multiplier for the loss fractions: 1 for a null player, 0 with apex protection for the
    /// event, and otherwise ProtectionRules.PartialFactor from wisp and partial protection.
    /// </summary>
    internal static float PartialFactor(Player player, WorldEventType type) {
      if (player == null) return 1f;
      if (CataclysmItems.HasApexProtection(type, player, out bool partial)) return 0f;
      return ProtectionRules.PartialFactor(CataclysmItems.HasWispProtection(player), partial);
    }

    internal static float PlayerMovement(Player player) {
      float movement = SurvivalManager.MovementMultiplier;
      // MagicalAurora replaces the survival movement multiplier with a fixed 1.25 instead of
      // combining the two.
      if (ActiveEventRules.ActiveFor(WorldCataclysms.Events.WorldEventType.MagicalAurora, player)) movement = 1.25f;
      return movement;
    }
  }
}
