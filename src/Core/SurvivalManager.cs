/*
 * Alters combat, comfort, movement and creature hostility while a world event is in its Active
 * phase, mostly through Harmony patches. ActiveEventRules is the shared phase-and-type test.
 * During a Magical Aurora, players deal scaled damage and mark the non-boss creatures they hit as
 * enraged for 30 seconds. The mark is held in a local realtime dictionary and, by the owner, in
 * the ZDO as network milliseconds. The two IsEnemy postfixes make every other creature
 * non-hostile, while enraged ones hit back for double damage. Frightened creatures lose hostility
 * in any phase.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Core
{
    /// <summary>
    /// True only while a manager exists, its phase is Active and its event matches; warm-up or
    /// ending phases of the same event return false.
    /// </summary>
    internal static class ActiveEventRules
    {
        public static bool Active(WorldEventType type)
        {
            return WorldEventManager.Instance != null &&
                WorldEventManager.Instance.Phase == EventPhase.Active &&
                WorldEventManager.Instance.EventType == type;
        }
    }

    internal static class AuroraRetaliation
    {
        private static readonly int EnragedUntilKey = "WC_AuroraEnragedUntil".GetStableHashCode();
        /// <summary>
        /// Local cache of realtime deadlines keyed by creature; stale entries are removed lazily by
        /// IsEnraged or all at once by Clear.
        /// </summary>
        private static readonly Dictionary<Character, float> Enraged = new Dictionary<Character, float>();

        public static void Mark(Character creature)
        {
            if (creature == null || creature.IsBoss())
            {
                return;
            }
            // The local deadline uses realtimeSinceStartup, so it is valid only on this machine;
            // the ZDO copy below carries the mark to other peers.
            Enraged[creature] = Time.realtimeSinceStartup + 30f;

            ZNetView nview = creature.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.IsOwner() && ZNet.instance != null)
            {
                // Stored in milliseconds of network time: at 1200.5 s the value is (1200.5 + 30) ×
                // 1000 = 1230500. Only the owner writes, so non-owners rely on the local
                // dictionary.
                nview.GetZDO().Set(EnragedUntilKey, (long)((ZNet.instance.GetTimeSeconds() + 30.0) * 1000.0));
            }
        }

        public static void Clear()
        {
            Enraged.Clear();
        }

        public static bool IsEnraged(Character creature)
        {
            // Outside an active aurora no creature is enraged, even if a mark has not expired yet.
            if (!ActiveEventRules.Active(WorldEventType.MagicalAurora) || creature == null)
            {
                return false;
            }

            float endTime = 0f;
            if (Enraged.TryGetValue(creature, out endTime) && Time.realtimeSinceStartup < endTime)
            {
                return true;
            }
            // An expired or absent local entry is dropped before the ZDO check, so marks written
            // by other peers still count.
            Enraged.Remove(creature);

            ZNetView nview = creature.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && ZNet.instance != null)
            {
                long endMs = nview.GetZDO().GetLong(EnragedUntilKey, 0L);
                if (endMs > (long)(ZNet.instance.GetTimeSeconds() * 1000.0))
                {
                    return true;
                }
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyPriority(Priority.Last)]
    internal static class EventDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null)
            {
                return;
            }

            // Respawn protection wins over every event rule: the damage is zeroed, the push is
            // removed, and no other scaling runs.
            if (RespawnProtection.IsProtected(__instance))
            {
                hit.ApplyModifier(0f);
                hit.m_pushForce = 0f;
                return;
            }

            Character attacker = hit.GetAttacker();
            // Every path in this aurora branch returns, so creature combat scaling at the end
            // never applies during a Magical Aurora.
            if (ActiveEventRules.Active(WorldEventType.MagicalAurora))
            {
                Player painter = attacker as Player;
                if (painter != null && !(__instance is Player))
                {
                    float paint = CataclysmStatBalance.GetPlayerOutgoingDamageMultiplier(painter, __instance);
                    hit.ApplyModifier(paint);
                    if (!__instance.IsBoss())
                    {
                        AuroraRetaliation.Mark(__instance);
                    }
                    return;
                }

                // An enraged attacker deals double damage to a player, and the usual incoming
                // multiplier is skipped for that hit.
                if (__instance is Player && AuroraRetaliation.IsEnraged(attacker))
                {
                    hit.ApplyModifier(2f);
                    return;
                }

                Player sufferer = __instance as Player;
                if (sufferer != null)
                {
                    hit.ApplyModifier(CataclysmStatBalance.GetPlayerIncomingDamageMultiplier(sufferer, attacker));
                }
                return;
            }

            WorldEventManager manager = WorldEventManager.Instance;
            // Other events only alter damage during their Active phase.
            if (manager == null || manager.Phase != EventPhase.Active)
            {
                return;
            }

            Player attackerPlayer = attacker as Player;
            if (attackerPlayer != null && !(__instance is Player))
            {
                hit.ApplyModifier(CataclysmStatBalance.GetPlayerOutgoingDamageMultiplier(attackerPlayer, __instance));
            }

            Player targetPlayer = __instance as Player;
            // Incoming scaling needs a known non-player attacker, so player-versus-player and
            // sourceless damage skip it.
            if (targetPlayer != null && attacker != null && !(attacker is Player))
            {
                hit.ApplyModifier(CataclysmStatBalance.GetPlayerIncomingDamageMultiplier(targetPlayer, attacker));
            }

            // Runs for every hit during an active non-aurora event, after the player multipliers
            // above.
            CataclysmStatBalance.ApplyCreatureCombatScaling(__instance, attacker, hit);
        }
    }

    [HarmonyPatch(typeof(Player), "GetComfortLevel")]
    internal static class AuroraComfortPatch
    {
        private static void Postfix(ref int __result)
        {
            if (ActiveEventRules.Active(WorldEventType.MagicalAurora))
            {
                // Raises comfort to at least 10 during the aurora, leaving higher values
                // unchanged.
                __result = Mathf.Max(__result, 10);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    [HarmonyPriority(Priority.Last)]
    internal static class AuroraRunPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            if (!(__instance is Player))
            {
                return;
            }
            float mult = SurvivalManager.MovementMultiplier;
            if (ActiveEventRules.Active(WorldEventType.MagicalAurora))
            {
                // The aurora speed bonus never drops below 1.25: a multiplier of 0.8 gives
                // max(1.25, 1.0) = 1.25, while 1.2 gives 1.5.
                mult = Mathf.Max(1.25f, mult * 1.25f);
            }
            __result *= mult;
        }
    }

    [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
    [HarmonyPriority(Priority.Last)]
    internal static class AuroraJogPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            if (!(__instance is Player))
            {
                return;
            }
            float mult = SurvivalManager.MovementMultiplier;
            if (ActiveEventRules.Active(WorldEventType.MagicalAurora))
            {
                mult = Mathf.Max(1.25f, mult * 1.25f);
            }
            __result *= mult;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character) })]
    [HarmonyPriority(Priority.Last)]
    internal static class AuroraPacifismPatch
    {
        private static void Postfix(BaseAI __instance, Character other, ref bool __result)
        {
            if (__instance == null)
            {
                return;
            }

            Character creature = __instance.GetComponent<Character>();
            // The frightened check runs before the event test, so frightened creatures treat
            // nothing as an enemy in any phase.
            if (CreatureResponseController.IsFrightened(creature))
            {
                __result = false;
                return;
            }

            if (!ActiveEventRules.Active(WorldEventType.MagicalAurora))
            {
                return;
            }
            // Bosses and enraged creatures keep the game's own result; every other creature
            // ignores all targets during the aurora.
            if (creature == null || creature.IsBoss() || AuroraRetaliation.IsEnraged(creature))
            {
                return;
            }

            __result = false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    [HarmonyPriority(Priority.Last)]
    internal static class AuroraStaticPacifismPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (a == null || b == null)
            {
                return;
            }

            // Only the first character is checked for fright, boss status and enrage; the second
            // argument is used only for the null check.
            if (CreatureResponseController.IsFrightened(a))
            {
                __result = false;
                return;
            }

            if (!ActiveEventRules.Active(WorldEventType.MagicalAurora))
            {
                return;
            }

            // Characters without AI, such as players, keep the game's result, so they still count
            // others as enemies during the aurora.
            if (a.GetBaseAI() == null || a.IsBoss() || AuroraRetaliation.IsEnraged(a))
            {
                return;
            }

            __result = false;
        }
    }
}
