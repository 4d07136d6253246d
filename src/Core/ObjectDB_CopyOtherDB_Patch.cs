/*
 * Re-syncs every torch item after the ObjectDB copies another database's contents.
 */
using HarmonyLib;

namespace WorldCataclysms.Core
{
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDB_CopyOtherDB_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            CataclysmItems.SyncAllTorches(__instance);
        }
    }
}
