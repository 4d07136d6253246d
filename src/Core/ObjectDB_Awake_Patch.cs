/*
 * Syncs every torch item once the ObjectDB has finished its Awake setup.
 */
using HarmonyLib;

namespace WorldCataclysms.Core
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            CataclysmItems.SyncAllTorches(__instance);
        }
    }
}
