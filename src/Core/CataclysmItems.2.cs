/*
 * Registers eight craftable protection torches through Jotunn once vanilla prefabs exist, adds an
 * alternate trophy recipe for seven of them, and keeps their quality, durability, per-level damage
 * and repair stations in step with the vanilla torch. That sync runs after Jotunn registers items
 * and, through two Harmony postfixes, after each ObjectDB Awake and CopyOtherDB. At runtime, event
 * code asks whether a player is protected from a world event. A single-entry cache answers from
 * equipped items, active status effects and inventory lookups for the matching torch or trophies.
 * A third patch lets any damaged torch enter repair mode while the local player is at a crafting
 * station.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    /// <summary>
    /// Define y gestiona las antorchas de protección Ápex contra las catástrofes climáticas del mundo.
    /// </summary>
    public static class CataclysmItems
    {
        /// <summary>
        /// Prefab names of the eight torches; every one starts with "WC_Torch_", which
        /// SyncAllTorches and IsAnyTorch rely on to recognise them.
        /// </summary>
        public const string TorchBlizzard = "WC_Torch_Blizzard";
        public const string TorchSwamp = "WC_Torch_Swamp";
        public const string TorchMeadows = "WC_Torch_Meadows";
        public const string TorchForest = "WC_Torch_Forest";
        public const string TorchPlains = "WC_Torch_Plains";
        public const string TorchMistlands = "WC_Torch_Mistlands";
        public const string TorchAshlands = "WC_Torch_Ashlands";
        public const string TorchOcean = "WC_Torch_Ocean";

        /// <summary>
        /// Set on the first RegisterItems call so the items and recipes are never added twice.
        /// </summary>
        private static bool registered;

        /// <summary>
        /// Must be called for anything here to happen: it only subscribes handlers, and
        /// registration and stat sync run later from Jotunn's events.
        /// </summary>
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
            // Jotunn item registration can happen after an ObjectDB has already run Awake, so the
            // torch stats and repair stations are reapplied to the live database if one exists at
            // that moment.
            ItemManager.OnItemsRegistered += () =>
            {
                // Sincronizar estaciones y durabilidad al registrar ítems en Jotunn
                if (ObjectDB.instance != null)
                {
                    SyncAllTorches(ObjectDB.instance);
                }
            };
        }

        private static void RegisterItems()
        {
            // One-shot guard: the flag is set and the handler unsubscribed before any work, so
            // later vanilla-prefab notifications are ignored.
            if (registered)
            {
                return;
            }

            registered = true;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;

            // An exception in any call below skips the remaining registrations; items already
            // added stay registered and the error is only logged.
            try
            {
                // Each torch is cloned from the vanilla "Torch" prefab. Amount is the crafting
                // cost and AmountPerLevel the upgrade cost. Under Valheim's requirement scaling,
                // upgrading to quality 3 asks (3-1)×3 = 6 Wood.
                RegisterApexItem(
                    TorchBlizzard,
                    "Antorcha Polar Ápex",
                    "Antorcha imbuida con la fiereza de las bestias ápex de la montaña.\n" +
                    "• Disipa ventiscas y frío polar extremo.\n" +
                    "• Anula 100% la penalización de velocidad y fatiga de estamina.",
                    "Torch",
                    new[]
                    {
                        new RequirementConfig { Item = "TrophyWolf", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "Wood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "Resin", Amount = 2, AmountPerLevel = 2 }
                    }
                );
                // Adds a second Workbench recipe that produces the same item with an alternate
                // trophy; both recipes coexist in the crafting list.
                AddExtraRecipe(
                    TorchBlizzard,
                    new RequirementConfig { Item = "TrophyFenring", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "Wood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "Resin", Amount = 2, AmountPerLevel = 2 }
                );

                RegisterApexItem(
                    TorchSwamp,
                    "Antorcha Miasmática de Abominación",
                    "Llama purificadora alimentada por corteza ancestral y esencia de la Abominación.\n" +
                    "• Purifica la niebla tóxica en un radio de 15m.\n" +
                    "• Mantiene la calidad del aire al 100% y restaura la regeneración natural.",
                    "Torch",
                    new[]
                    {
                        new RequirementConfig { Item = "TrophyAbomination", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "ElderBark", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "Guck", Amount = 4, AmountPerLevel = 2 }
                    }
                );
                AddExtraRecipe(
                    TorchSwamp,
                    new RequirementConfig { Item = "TrophyWraith", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "ElderBark", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "Guck", Amount = 4, AmountPerLevel = 2 }
                );

                RegisterApexItem(
                    TorchMeadows,
                    "Antorcha Conductora de Jabalí Ápex",
                    "Antorcha con punta de pedernal y colmillos de jabalí alfa.\n" +
                    "• Conduce y disipa descargas estáticas y rayos cercanos.\n" +
                    "• Cancela el frío de lluvia y la fatiga por vendavales eléctricos.",
                    "Torch",
                    new[]
                    {
                        new RequirementConfig { Item = "TrophyBoar", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "Wood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "Resin", Amount = 2, AmountPerLevel = 2 },
                        new RequirementConfig { Item = "Flint", Amount = 2, AmountPerLevel = 2 }
                    }
                );
                AddExtraRecipe(
                    TorchMeadows,
                    new RequirementConfig { Item = "TrophyDeer", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "Wood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "Resin", Amount = 2, AmountPerLevel = 2 },
                    new RequirementConfig { Item = "Flint", Amount = 2, AmountPerLevel = 2 }
                );

                RegisterApexItem(
                    TorchForest,
                    "Antorcha de Anclaje de Troll",
                    "Astil reforzado con cuero de troll y resina milenaria.\n" +
                    "• Ancla los pies al suelo con fuerza titánica contra vientos huracanados.\n" +
                    "• Anula el empuje y la reducción de velocidad por vendavales.",
                    "Torch",
                    new[]
                    {
                        new RequirementConfig { Item = "TrophyFrostTroll", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "FineWood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "TrollHide", Amount = 4, AmountPerLevel = 2 }
                    }
                );
                // Unlike its primary recipe, this alternate uses Resin instead of TrollHide as the
                // second material.
                AddExtraRecipe(
                    TorchForest,
                    new RequirementConfig { Item = "TrophyGreydwarfBrute", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "FineWood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "Resin", Amount = 5, AmountPerLevel = 3 }
                );

                RegisterApexItem(
                    TorchPlains,
                    "Antorcha de Pelaje de Lox Ápex",
                    "Antorcha pesada envuelta en pelaje térmico y aislante de Lox.\n" +
                    "• Protección aerodinámica y térmica contra polvaredas y vientos áridos.\n" +
                    "• Inmunidad al desgaste y empujes violentos en planicies.",
                    "Torch",
                    new[]
                    {
                        new RequirementConfig { Item = "TrophyLox", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "FineWood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "LoxPelt", Amount = 4, AmountPerLevel = 2 }
                    }
                );
                // The alternate Plains recipe swaps LoxPelt for BlackMetal.
                AddExtraRecipe(
                    TorchPlains,
                    new RequirementConfig { Item = "TrophyGoblinBrute", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "FineWood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "BlackMetal", Amount = 2, AmountPerLevel = 2 }
                );

                RegisterApexItem(
                    TorchMistlands,
                    "Farol Espectral de Gjall",
                    "Receptáculo de Eitr forjado con la membrana etérea de un Gjall.\n" +
                    "• Sintoniza y canaliza las fluctuaciones de la Aurora Mágica.\n" +
                    "• Otorga visión clara entre la bruma y +50% regeneración de Eitr.",
                    "Torch",
                    new[]
                    {
                        new RequirementConfig { Item = "TrophyGjall", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "YggdrasilWood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "Eitr", Amount = 2, AmountPerLevel = 2 }
                    }
                );
                AddExtraRecipe(
                    TorchMistlands,
                    new RequirementConfig { Item = "TrophySeekerBrute", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "YggdrasilWood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "Eitr", Amount = 2, AmountPerLevel = 2 }
                );

                RegisterApexItem(
                    TorchAshlands,
                    "Antorcha Ígnea de Morgen",
                    "Llama sellada con cenizas de Morgen y metal flamígero.\n" +
                    "• Capullo térmico que estabiliza la temperatura corporal en 55°C.\n" +
                    "• Inmunidad al sofoco térmico, quemaduras por brasas e impactos ígneos.",
                    "Torch",
                    new[]
                    {
                        new RequirementConfig { Item = "TrophyMorgen", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "Ashwood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "FlametalNew", Amount = 2, AmountPerLevel = 2 }
                    }
                );
                AddExtraRecipe(
                    TorchAshlands,
                    new RequirementConfig { Item = "TrophyFallenValkyrie", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "Ashwood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "FlametalNew", Amount = 2, AmountPerLevel = 2 }
                );

                // The Ocean torch is the only one registered without an alternate recipe.
                RegisterApexItem(
                    TorchOcean,
                    "Antorcha Marina de Serpiente",
                    "Baliza mística sellada con escamas de serpiente y quitina marina.\n" +
                    "• Calma el oleaje cataclísmico en un radio de 30m en torno al barco.\n" +
                    "• Previene el volteo de la embarcación y el agotamiento en alta mar.",
                    "Torch",
                    new[]
                    {
                        new RequirementConfig { Item = "TrophySerpent", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "SerpentScale", Amount = 4, AmountPerLevel = 2 },
                        new RequirementConfig { Item = "Chitin", Amount = 5, AmountPerLevel = 3 }
                    }
                );

                Plugin.Log.LogInfo("WorldCataclysms: 8 Antorchas de Protección Ápex registradas correctamente con mejoras y reparación.");
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging, so plugin startup continues with
                // whatever items were registered.
                Plugin.Log.LogError($"Error registrando ítems ápex de WorldCataclysms: {ex}");
            }
        }

        /// <summary>
        /// Wraps Jotunn's item and recipe creation: a Workbench level 1 recipe, then apex stats
        /// written to the cloned prefab's shared data before the item is handed to ItemManager.
        /// </summary>
        private static void RegisterApexItem(string name, string displayName, string description, string basePrefab, RequirementConfig[] requirements)
        {
            ItemConfig config = new ItemConfig
            {
                Name = displayName,
                Description = description,
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Requirements = requirements
            };

            CustomItem item = new CustomItem(name, basePrefab, config);
            // The clone's shared data is only touched when the whole ItemDrop chain exists;
            // otherwise the item is still added with the base torch's stats.
            if (item.ItemDrop != null && item.ItemDrop.m_itemData != null && item.ItemDrop.m_itemData.m_shared != null)
            {
                ConfigureApexTorchShared(item.ItemDrop.m_itemData.m_shared);
            }

            ItemManager.Instance.AddItem(item);
        }

        /// <summary>Configura atributos avanzados exclusivos de las antorchas Ápex (Máxima Calidad 4 y 1000 Durabilidad).</summary>
        public static void ConfigureApexTorchShared(ItemDrop.ItemData.SharedData shared)
        {
            // A null argument is ignored silently, so callers may pass unchecked data.
            if (shared == null) return;
            // Quality 4 allows three upgrades beyond the crafted level, matching the three
            // AmountPerLevel steps in the recipes.
            shared.m_maxQuality = 4;
            shared.m_canBeReparied = true;
            // Valheim adds this amount per quality level above 1, so a quality 4 apex torch has
            // its base durability plus 3 × 1000 = 3000.
            shared.m_durabilityPerLevel = 1000f;
            // Per-level damage bonuses: at quality 4 the torch gains 3 × 8 = 24 fire and 3 × 5 =
            // 15 blunt over its base damage.
            shared.m_damagesPerLevel.m_fire = 8f;
            shared.m_damagesPerLevel.m_blunt = 5f;
        }

        /// <summary>Configura atributos avanzados de las antorchas vanilla de Valheim.</summary>
        public static void ConfigureVanillaTorchShared(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return;
            shared.m_maxQuality = 4;
            shared.m_canBeReparied = true;
            // The vanilla torch gets smaller per-level gains: at quality 4, base durability plus
            // 1800, and 12 extra fire and 9 extra blunt damage.
            shared.m_durabilityPerLevel = 600f;
            shared.m_damagesPerLevel.m_fire = 4f;
            shared.m_damagesPerLevel.m_blunt = 3f;
        }

        /// <summary>Sincroniza las estaciones de reparación y asegura que la receta vanilla tenga demanda por nivel de material.</summary>
        public static void SyncAllTorches(ObjectDB db)
        {
            // Safe to run repeatedly on the same database: every write either sets a fixed value
            // or only fills an unset field, so repeated Awake, CopyOtherDB and registration
            // callbacks give the same result.
            if (db == null) return;

            // 1. Configurar propiedades vanilla
            GameObject vanillaTorch = db.GetItemPrefab("Torch");
            if (vanillaTorch != null)
            {
                ItemDrop vanillaDrop = vanillaTorch.GetComponent<ItemDrop>();
                if (vanillaDrop != null && vanillaDrop.m_itemData != null && vanillaDrop.m_itemData.m_shared != null)
                {
                    ConfigureVanillaTorchShared(vanillaDrop.m_itemData.m_shared);
                }
            }

            // 2. Configurar todas las antorchas ápex
            if (db.m_items != null)
            {
                for (int i = 0; i < db.m_items.Count; i++)
                {
                    GameObject itemGo = db.m_items[i];
                    if (itemGo == null) continue;
                    // The prefix test catches all eight apex torches, including any clones Jotunn
                    // has already injected into this database.
                    if (itemGo.name.StartsWith("WC_Torch_"))
                    {
                        ItemDrop drop = itemGo.GetComponent<ItemDrop>();
                        if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                        {
                            ConfigureApexTorchShared(drop.m_itemData.m_shared);
                        }
                    }
                }
            }

            // 3. Unificar estaciones y forzar Demand por Level (m_amountPerLevel = 1) en recetas
            CraftingStation defaultWorkbench = null;
            // The first recipe whose station is the workbench supplies the station object; both
            // the prefab name and the "$"-token form are accepted. If no such recipe exists,
            // repair stations are left untouched.
            if (db.m_recipes != null)
            {
                for (int i = 0; i < db.m_recipes.Count; i++)
                {
                    Recipe r = db.m_recipes[i];
                    if (r != null && r.m_craftingStation != null)
                    {
                        string stationName = r.m_craftingStation.name;
                        if (stationName == "piece_workbench" || stationName == "$piece_workbench")
                        {
                            defaultWorkbench = r.m_craftingStation;
                            break;
                        }
                    }
                }

                // Second pass over the same recipe list, run only after the workbench search so
                // that defaultWorkbench is already known.
                for (int i = 0; i < db.m_recipes.Count; i++)
                {
                    Recipe r = db.m_recipes[i];
                    if (r == null || r.m_item == null) continue;
                    string itemName = r.m_item.name;
                    if (itemName == "Torch")
                    {
                        if (defaultWorkbench != null)
                        {
                            // The vanilla torch's repair station is overwritten unconditionally
                            // with the workbench.
                            r.m_repairStation = defaultWorkbench;
                        }
                        // Configurar escalado x1 por nivel (Demand por Level)
                        if (r.m_resources != null)
                        {
                            for (int rIdx = 0; rIdx < r.m_resources.Length; rIdx++)
                            {
                                Piece.Requirement req = r.m_resources[rIdx];
                                // Only a zero per-level amount is raised to 1, so the vanilla
                                // torch's upgrades cost one of each material per level; non-zero
                                // values are kept.
                                if (req != null && req.m_amountPerLevel == 0)
                                {
                                    req.m_amountPerLevel = 1;
                                }
                            }
                        }
                    }
                    else if (itemName.StartsWith("WC_Torch_"))
                    {
                        // Apex torch recipes, both primary and alternate, get the workbench only
                        // when no repair station is set, so an existing assignment is preserved.
                        if (defaultWorkbench != null && r.m_repairStation == null)
                        {
                            r.m_repairStation = defaultWorkbench;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a Jotunn recipe that refers to the target item by prefab name, always at
        /// Workbench level 1.
        /// </summary>
        private static void AddExtraRecipe(string itemName, params RequirementConfig[] requirements)
        {
            RecipeConfig recipeConfig = new RecipeConfig
            {
                Item = itemName,
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Requirements = requirements
            };
            ItemManager.Instance.AddRecipe(new CustomRecipe(recipeConfig));
        }

        /// <summary>
        /// Maps an event to the single torch that gives full protection. The Plains torch has no
        /// case here; it is accepted for Hurricane directly in RefreshCacheIfNeeded. Unmapped
        /// events return an empty name, which IsMatchingItem and the inventory check treat as no
        /// match.
        /// </summary>
        public static string GetApexPrefabFor(WorldEventType type)
        {
            switch (type)
            {
                case WorldEventType.Blizzard: return TorchBlizzard;
                case WorldEventType.ToxicFog: return TorchSwamp;
                case WorldEventType.Thunderstorm: return TorchMeadows;
                case WorldEventType.Hurricane: return TorchForest;
                case WorldEventType.MeteorShower: return TorchAshlands;
                case WorldEventType.MagicalAurora: return TorchMistlands;
                case WorldEventType.Tsunami: return TorchOcean;
                default: return "";
            }
        }

        /// <summary>
        /// Hashed once so the status-effect lookup in RefreshCacheIfNeeded does not rehash the name
        /// on every call.
        /// </summary>
        private static readonly int DemisterHash = "Demister".GetStableHashCode();

        /// <summary>
        /// Single-entry cache shared by HasWispProtection and HasApexProtection: it holds results
        /// for one player instance and one event type only, so alternating between players or event
        /// types forces a recompute.
        /// </summary>
        private static int s_cachedPlayerId;
        private static WorldEventType s_cachedEventType;
        private static bool s_cachedFullApex;
        private static bool s_cachedPartial;
        private static bool s_cachedHasWisp;
        private static float s_cacheExpiry;

        /// <summary>
        /// Recomputes the three cached flags unless the same player and event were evaluated less
        /// than 0.5 s ago. Example: a call at Time.time 10.2 sets the expiry to 10.7; same-key
        /// calls before 10.7 reuse the flags, while a different event type recomputes at once. A
        /// null player leaves the cache as it was.
        /// </summary>
        private static void RefreshCacheIfNeeded(WorldEventType type, Player player)
        {
            if (player == null) return;
            int pId = player.GetInstanceID();
            float time = Time.time;
            if (pId == s_cachedPlayerId && type == s_cachedEventType && time < s_cacheExpiry)
            {
                return;
            }

            s_cachedPlayerId = pId;
            s_cachedEventType = type;
            s_cacheExpiry = time + 0.5f;
            // All flags are cleared before recomputing, so a torch unequipped since the last
            // refresh stops counting.
            s_cachedFullApex = false;
            s_cachedPartial = false;
            s_cachedHasWisp = false;

            SEMan sem = player.GetSEMan();
            // An active Demister status effect counts as both wisp and partial protection even if
            // nothing matching is equipped.
            if (sem != null && sem.HaveStatusEffect(DemisterHash))
            {
                s_cachedHasWisp = true;
                s_cachedPartial = true;
            }

            string apexPrefab = GetApexPrefabFor(type);
            Inventory inv = player.GetInventory();
            // Without an inventory the method stops here: the wisp flags from the status effect
            // are kept, but full protection stays false.
            if (inv == null) return;

            List<ItemDrop.ItemData> list = inv.GetAllItems();
            for (int i = 0; i < list.Count; i++)
            {
                ItemDrop.ItemData item = list[i];
                // The loop only considers equipped items; carried items are handled by the
                // fallback after it.
                if (item == null || !item.m_equipped) continue;

                // The event's own torch grants full protection, and during a Hurricane the Plains
                // torch does as well.
                if (IsMatchingItem(item, apexPrefab) || 
                   (type == WorldEventType.Hurricane && IsMatchingItem(item, TorchPlains)))
                {
                    s_cachedFullApex = true;
                }

                if (item.m_dropPrefab != null)
                {
                    string prefab = item.m_dropPrefab.name;
                    if (prefab == "Demister")
                    {
                        s_cachedHasWisp = true;
                        s_cachedPartial = true;
                    }
                    else if (prefab == "Torch")
                    {
                        // An equipped vanilla torch only grants partial protection, never full.
                        s_cachedPartial = true;
                    }
                }
                else if (item.m_shared != null && item.m_shared.m_name != null)
                {
                    // Fallback for items without a drop prefab: any shared name containing
                    // "demister", in any case, counts as wisp protection.
                    if (item.m_shared.m_name.IndexOf("demister", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        s_cachedHasWisp = true;
                        s_cachedPartial = true;
                    }
                }
            }

            // When nothing equipped gave full protection, HaveItem lookups by the apex name, by
            // the Plains name during a Hurricane, and by the event's trophies can still grant it.
            if (!s_cachedFullApex)
            {
                if ((!string.IsNullOrEmpty(apexPrefab) && inv.HaveItem(apexPrefab, true)) ||
                   (type == WorldEventType.Hurricane && inv.HaveItem(TorchPlains, true)) ||
                   HasApexTrophyProtection(type, inv))
                {
                    s_cachedFullApex = true;
                }
            }
        }

        public static bool HasWispProtection(Player player)
        {
            if (player == null) return false;
            // Uses the manager's current event type whatever its phase, or None when there is no
            // manager. A None key misses the cache of any other type and forces a recompute.
            WorldEventType curType = WorldEventManager.Instance != null ? WorldEventManager.Instance.EventType : WorldEventType.None;
            RefreshCacheIfNeeded(curType, player);
            return s_cachedHasWisp;
        }

        public static bool HasApexProtection(WorldEventType type, Player player, out bool partial)
        {
            // Partial is reported alongside full protection, not instead of it, so both can be
            // true. A null player yields false for both.
            partial = false;
            if (player == null) return false;
            RefreshCacheIfNeeded(type, player);
            partial = s_cachedPartial;
            return s_cachedFullApex;
        }

        private static bool IsMatchingItem(ItemDrop.ItemData item, string expectedPrefab)
        {
            // Matches only on the exact drop prefab name; items without a drop prefab never match
            // here.
            if (item == null || item.m_dropPrefab == null || string.IsNullOrEmpty(expectedPrefab))
            {
                return false;
            }
            return item.m_dropPrefab.name == expectedPrefab;
        }

        private static bool HasApexTrophyProtection(WorldEventType type, Inventory inv)
        {
            // Trophies that grant full protection for each event. Blizzard also accepts
            // TrophySGolem, which no recipe here uses. Hurricane accepts the Forest and Plains
            // primary-recipe trophies, and Tsunami accepts only the serpent trophy.
            switch (type)
            {
                case WorldEventType.Blizzard:
                    return inv.HaveItem("TrophyWolf", true) || inv.HaveItem("TrophyFenring", true) || inv.HaveItem("TrophySGolem", true);
                case WorldEventType.ToxicFog:
                    return inv.HaveItem("TrophyAbomination", true) || inv.HaveItem("TrophyWraith", true);
                case WorldEventType.Thunderstorm:
                    return inv.HaveItem("TrophyBoar", true) || inv.HaveItem("TrophyDeer", true);
                case WorldEventType.Hurricane:
                    return inv.HaveItem("TrophyFrostTroll", true) || inv.HaveItem("TrophyLox", true);
                case WorldEventType.MeteorShower:
                    return inv.HaveItem("TrophyMorgen", true) || inv.HaveItem("TrophyFallenValkyrie", true);
                case WorldEventType.MagicalAurora:
                    return inv.HaveItem("TrophyGjall", true) || inv.HaveItem("TrophySeekerBrute", true);
                case WorldEventType.Tsunami:
                    return inv.HaveItem("TrophySerpent", true);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Recognises vanilla and apex torches, first by drop prefab name, then by shared name.
        /// </summary>
        public static bool IsAnyTorch(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            if (item.m_dropPrefab != null)
            {
                string prefab = item.m_dropPrefab.name;
                if (prefab == "Torch" || prefab.StartsWith("WC_Torch_"))
                {
                    return true;
                }
            }
            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
            {
                string sharedName = item.m_shared.m_name;
                // "$item_torch" is the vanilla token. Every apex display name set in RegisterItems
                // begins with "Antorcha" or "Farol", so the substring tests catch apex torches
                // whose drop prefab is missing.
                if (sharedName == "$item_torch" || sharedName.IndexOf("Antorcha", StringComparison.OrdinalIgnoreCase) >= 0 || sharedName.IndexOf("Farol", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Sincroniza reparación y maximización por nivel en el ObjectDB.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_Patch
    {
        /// <summary>
        /// Runs after every ObjectDB Awake so that a freshly built database immediately carries the
        /// torch stats and repair stations.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            CataclysmItems.SyncAllTorches(__instance);
        }
    }

    /// <summary>
    /// After another database's contents are copied in, the same sync is rerun on the receiving
    /// ObjectDB.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDB_CopyOtherDB_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            CataclysmItems.SyncAllTorches(__instance);
        }
    }

    /// <summary>Permite que Valheim habilite el botón de modo reparar si el ítem lo necesita y estamos cerca de la mesa.</summary>
    [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
    public static class InventoryGui_CanRepair_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            // Only turns a refusal into an approval; it never revokes repair that the game already
            // allowed.
            if (__result) return;
            if (item == null || item.m_shared == null) return;
            // Applies only to torches below their maximum durability, which depends on quality
            // through the per-level durability set above.
            if (CataclysmItems.IsAnyTorch(item) && item.m_durability < item.GetMaxDurability())
            {
                Player p = Player.m_localPlayer;
                // Any crafting station the local player is using qualifies, not only the
                // workbench.
                if (p != null && p.GetCurrentCraftingStation() != null)
                {
                    __result = true;
                }
            }
        }
    }
}
