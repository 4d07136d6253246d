/*
 * During a Magical Aurora, when the creature rules prevent surprise for the damaged character,
 * sets the hit's backstab bonus to 1 and marks the character for retaliation if a player dealt the
 * hit. Only the owning instance does this, and Priority.Last runs this prefix after other
 * prefixes.
 */
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPriority(Priority.Last)]
    internal static class AuroraSurprisePatch
    {
        private static void Prefix(Character __instance, ZNetView ___m_nview, HitData hit)
        {
            if (__instance == null || hit == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            if (!CreatureEventRules.PreventSurprise(ActiveEventRules.ActiveFor(WorldEventType.MagicalAurora, __instance), __instance is Player, __instance.IsTamed(), __instance.IsBoss())) return;

            hit.m_backstabBonus = 1f;
            if (hit.GetAttacker() is Player) AuroraRetaliation.Mark(__instance);
        }
    }
}
