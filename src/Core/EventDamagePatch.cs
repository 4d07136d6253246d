/*
 * Harmony patches that apply event rules to combat, comfort, movement and creature hostility. The
 * Character.Damage prefix runs at last priority, before damage is dealt. It zeroes hits on
 * respawn-protected characters. During an Aurora affecting the victim, it scales
 * player-versus-creature damage, marks hit creatures and doubles hits from enraged ones. During
 * any other active event, it scales damage and applies creature combat scaling. Comfort is floored
 * at 5 in the Aurora, the local player's speed is multiplied by EventProtection.PlayerMovement,
 * and both IsEnemy overloads are forced true when CreatureResponseController reports event
 * aggression.
 */
using HarmonyLib;
using WorldCataclysms.Config;
using WorldCataclysms;
using UnityEngine;
using WorldCataclysms.Core;
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyPriority(Priority.Last)]
    internal static class EventDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) return;
            // Zeroes damage and push and skips every event rule, so respawn protection overrides
            // all of them.
            if (RespawnProtection.IsProtected(__instance)) { hit.ApplyModifier(0f); hit.m_pushForce = 0f; return; }
            var source = hit.GetAttacker();
            // This branch always returns, so ApplyCreatureCombatScaling never runs on characters
            // affected by the Aurora.
            if (ActiveEventRules.ActiveFor(WorldEventType.MagicalAurora, __instance))
            {
                // Player hits on creatures get the outgoing multiplier and mark the target. A
                // player hit by an enraged creature takes exactly double, in place of the normal
                // incoming multiplier. Other hits on players use the incoming multiplier.
                var player = source as Player;
                if (player != null && !(__instance is Player))
                {
                    float multiplier = CataclysmStatBalance.GetPlayerOutgoingDamageMultiplier(player, __instance);
                    hit.ApplyModifier(multiplier);
                    if (!__instance.IsBoss()) AuroraRetaliation.Mark(__instance);
                }
                else if (__instance is Player && AuroraRetaliation.IsEnraged(source)) hit.ApplyModifier(2f);
                else if (__instance is Player p) hit.ApplyModifier(CataclysmStatBalance.GetPlayerIncomingDamageMultiplier(p, source));
                return;
            }
            var manager = WorldEventManager.Instance;
            // With no active event nothing is scaled. Player-versus-player hits get neither
            // multiplier but still reach creature scaling.
            if (manager == null || manager.Phase != EventPhase.Active) return;

            if (source is Player attacker && !(__instance is Player))
                hit.ApplyModifier(CataclysmStatBalance.GetPlayerOutgoingDamageMultiplier(attacker, __instance));
            else if (__instance is Player victim && source != null && !(source is Player))
                hit.ApplyModifier(CataclysmStatBalance.GetPlayerIncomingDamageMultiplier(victim, source));

            CataclysmStatBalance.ApplyCreatureCombatScaling(__instance, source, hit);
        }
    }

    // Durante la Aurora el confort del jugador local es como mínimo 5.
    [HarmonyPatch(typeof(Player), nameof(Player.GetComfortLevel))]
    internal static class AuroraComfortPatch
    {
        private static void Postfix(ref int __result)
        {
            // Checks the local player rather than the instance being asked.
            if (ActiveEventRules.ActiveFor(WorldEventType.MagicalAurora, Player.m_localPlayer)) __result = Mathf.Max(__result, 5);
        }
    }

    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    internal static class AuroraRunPatch
    {
        private static void Postfix(Character __instance, ref float __result) { }
    }

    [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
    internal static class AuroraJogPatch
    {
        private static void Postfix(Character __instance, ref float __result) { }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
    [HarmonyPriority(Priority.Last)]
    internal static class EnvironmentalMovementPatch
    {
        private static void Postfix(Character ___m_character, ref float __0)
        {
            Player p = ___m_character as Player;
            // Only the local player is affected. __0 is the speed argument passed by reference, so
            // the multiplier changes the value the caller reads back.
            if (p != null && p == Player.m_localPlayer) __0 *= EventProtection.PlayerMovement(p);
        }
    }

    // Si la respuesta del evento vuelve agresiva a la criatura, el otro personaje cuenta como enemigo.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new System.Type[] { typeof(Character) })]
    [HarmonyPriority(Priority.Last)]
    internal static class AuroraPacifismPatch
    {
        private static void Postfix(BaseAI __instance, Character ___m_character, Character other, ref bool __result)
        {
            if (__instance == null) return;
            // The patch can only force true. When the event response is not aggressive the
            // original result stands, so it never makes creatures friendlier.
            if (CreatureResponseController.EventAggressive(___m_character, other, __instance is MonsterAI)) { __result = true; return; }
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new System.Type[] { typeof(Character), typeof(Character) })]
    [HarmonyPriority(Priority.Last)]
    internal static class AuroraStaticPacifismPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (a == null || b == null) return;
            // Same rule for the static overload, passing whether a's AI is a MonsterAI.
            if (CreatureResponseController.EventAggressive(a, b, a.GetBaseAI() is MonsterAI)) { __result = true; return; }
        }
    }
}
