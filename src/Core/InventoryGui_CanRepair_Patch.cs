/*
 * Widens the game's repair check so that a torch below its maximum durability becomes repairable
 * while the local player is at a crafting station. The postfix only ever turns false into true.
 */
using HarmonyLib;

namespace WorldCataclysms.Core
{
    [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
    public static class InventoryGui_CanRepair_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ItemDrop.ItemData item,
                                   ref bool __result)
        {
            // If not repairable but item is a damaged torch
            // AND we are at a crafting station, allow it.
            if (!__result
                && item != null
                && item.m_shared != null
                && CataclysmItems.IsAnyTorch(item)
                && item.m_durability < item.GetMaxDurability())
            {
                // Any current station qualifies; its type is not checked.
                var player = Player.m_localPlayer;
                if (player != null
                    && player.GetCurrentCraftingStation() != null)
                {
                    __result = true;
                }
            }
        }
    }
}
