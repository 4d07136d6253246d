/*
 * Declares a per-player hurricane shield-reduction lookup, which returns zero, and a postfix
 * method that takes a Player instance.
 */
using UnityEngine;
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    internal static class HurricaneDefense
    {
        static HurricaneDefense() { }
        internal static float ShieldReduction(Player player)
        {
            return 0f;
        }
    }

    internal static class HurricaneWindPatch
    {
        private static void Postfix(Player __instance) { }
    }
}
