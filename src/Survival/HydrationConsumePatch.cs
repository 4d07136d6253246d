/*
 * Runs after Player.ConsumeItem and, only when the local player really consumed an item with
 * hydration enabled, invalidates FoodExposure and adds 15 hydration, which Rehydrate caps at 100.
 */
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Core;

namespace WorldCataclysms.Survival
{
    [HarmonyPatch(typeof(Player),nameof(Player.ConsumeItem))]
    internal static class HydrationConsumePatch
    {
        private static void Postfix(Player __instance,bool __result,ItemDrop.ItemData item)
        {
            if(__instance!=Player.m_localPlayer||!__result||item==null||WorldEventManager.Instance==null||!WorldEventManager.Instance.HydrationEnabled)return;
            FoodExposure.Invalidate();
            SurvivalManager.Rehydrate(15f);
        }
    }
}
