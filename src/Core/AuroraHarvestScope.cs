/*
 * Doubles resource yields for harvests inside regions affected by an active Magical Aurora.
 * Harvest methods of trees, logs and rocks are wrapped so that Current holds the drop table of the
 * object being hit while they run. The GetDropList postfix duplicates resource entries only for
 * that table, so unrelated drop lists are left alone. Pickables are doubled directly through their
 * stack size, and region checks are cached per component for half a second.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    internal static class AuroraHarvestScope
    {
        /// <summary>
        /// Thread-static, so a harvest running on one thread cannot mark tables for another.
        /// </summary>
        [ThreadStatic] internal static DropTable Current;
        /// <summary>
        /// Weak keys let a cached sample go away with its component.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, RegionSample> Regions = new ConditionalWeakTable<Component, RegionSample>();
        private static readonly ConditionalWeakTable<Component, RegionSample>.CreateValueCallback CreateRegion = delegate { return new RegionSample(); };

        internal static bool InRegion(Component source)
        {
            if (source == null || !ActiveEventRules.Active(WorldEventType.MagicalAurora)) return false;
            RegionSample sample = Regions.GetValue(source, CreateRegion);
            // Recomputed when the world generator has changed or the half-second window has
            // passed; otherwise the cached answer is reused.
            if (sample.World != WorldGenerator.instance || Time.time >= sample.Until)
            {
                sample.World = WorldGenerator.instance; sample.Until = Time.time + 0.5f;
                sample.Eligible = RegionalEventRules.At(WorldEventType.MagicalAurora, source.transform.position);
            }
            return sample.Eligible;
        }

        private sealed class RegionSample { internal WorldGenerator World; internal float Until; internal bool Eligible; }

        internal static bool Resource(GameObject prefab)
        {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return false;
            ItemDrop.ItemData.ItemType type = item.m_itemData.m_shared.m_itemType;
            // Only materials and consumables count as resources.
            return type == ItemDrop.ItemData.ItemType.Material || type == ItemDrop.ItemData.ItemType.Consumable;
        }

        internal static DropTable Table(Component source)
        {
            TreeBase tree = source as TreeBase;
            if (tree != null) return tree.m_dropWhenDestroyed;
            TreeLog log = source as TreeLog;
            if (log != null) return log.m_dropWhenDestroyed;
            MineRock rock = source as MineRock;
            if (rock != null) return rock.m_dropItems;
            MineRock5 rock5 = source as MineRock5;
            // Any other component type has no table and gets null.
            return rock5 != null ? rock5.m_dropItems : null;
        }
    }

    [HarmonyPatch]
    internal static class AuroraResourceScopePatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(TreeBase), "RPC_Damage");
            yield return AccessTools.Method(typeof(TreeLog), "Destroy", new Type[] { typeof(HitData), typeof(bool) });
            yield return AccessTools.Method(typeof(MineRock), "RPC_Hit");
            yield return AccessTools.Method(typeof(MineRock5), "DamageArea");
        }
        private static void Prefix(Component __instance, out DropTable __state)
        {
            // The previous value is kept so that a nested harvest restores the outer scope when it
            // finishes.
            __state = AuroraHarvestScope.Current;
            AuroraHarvestScope.Current = __instance != null && AuroraHarvestScope.InRegion(__instance)
                ? AuroraHarvestScope.Table(__instance) : null;
        }
        /// <summary>
        /// Runs even when the original method throws, restoring Current and passing the exception
        /// on unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, DropTable __state) { AuroraHarvestScope.Current = __state; return __exception; }
    }

    [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { typeof(int) })]
    internal static class AuroraDropTablePatch
    {
        private static void Postfix(DropTable __instance, ref List<GameObject> __result)
        {
            if (__result == null || __instance != AuroraHarvestScope.Current) return;
            // Bounding the loop by the original count keeps appended copies from being doubled
            // again, e.g. [A, B] with both as resources becomes [A, B, A, B]; the match against
            // Current is by reference.
            int count = __result.Count;
            for (int i = 0; i < count; i++) if (AuroraHarvestScope.Resource(__result[i])) __result.Add(__result[i]);
        }
    }

    [HarmonyPatch(typeof(Pickable), "Drop")]
    internal static class AuroraPickablePatch
    {
        private static void Prefix(Pickable __instance, GameObject prefab, ref int stack)
        {
            // The limit of half of int.MaxValue keeps the doubling from overflowing; e.g. a stack
            // of 3 becomes 6.
            if (stack > 0 && stack <= int.MaxValue / 2 && __instance != null && AuroraHarvestScope.InRegion(__instance) && AuroraHarvestScope.Resource(prefab)) stack *= 2;
        }
    }

    [HarmonyPatch(typeof(PickableItem), "GetStackSize")]
    internal static class AuroraPickableItemPatch
    {
        private static void Postfix(PickableItem __instance, ref int __result)
        {
            // Applies the same doubling and the same overflow limit to single pickable items.
            if (__result <= 0 || __result > int.MaxValue / 2 || __instance == null || !AuroraHarvestScope.InRegion(__instance) || __instance.m_itemPrefab == null || !AuroraHarvestScope.Resource(__instance.m_itemPrefab.gameObject)) return;
            __result *= 2;
        }
    }
}
