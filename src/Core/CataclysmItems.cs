/*
 * Registers eight apex torches cloned from the game's Torch prefab. Each gets a main recipe, and
 * all but the ocean torch get a second recipe with another trophy. The code also tunes their
 * shared data and the vanilla torch's so all of them can be upgraded to quality 4 and repaired.
 * Init hooks registration to Jotunn's vanilla-prefab event, then applies the same tuning again to
 * the ObjectDB prefabs and recipes once items are registered. HasApexProtection, HasWispProtection
 * and DescribeProtection all read one cache that RefreshCacheIfNeeded fills by scanning the
 * player's equipped items. That cache is keyed by player instance and event type and lasts half a
 * second of game time.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    /// <summary>
    /// Módulo de Ítems y Antorchas Ápex de Protección Climática Dinámica.
    /// Registra dinámicamente ocho antorchas mágicas basadas en la refinada Antorcha vanilla
    /// que anulan las penalizaciones específicas de los eventos extremos climáticos.
    /// </summary>
    public static class CataclysmItems
    {
        /// <summary>
        /// Prefab names of the eight apex torches. SyncAllTorches and IsAnyTorch recognise them by
        /// the shared WC_Torch_ prefix, so any new torch name must keep that prefix.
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
        /// Set before registration starts and never reset, so it stays true for the session even if
        /// registration throws partway.
        /// </summary>
        private static bool registered;

        // ─── Caché con TTL ───
        private static int s_cachedPlayerId = 0;
        /// <summary>
        /// Together with s_cachedPlayerId, this is the event type the cached results were computed
        /// for. A query with a different player or type refills the cache immediately, whatever the
        /// expiry.
        /// </summary>
        private static WorldEventType s_cachedEventType = (WorldEventType)(-1);
        /// <summary>
        /// True only when the event's own apex torch is equipped and usable.
        /// </summary>
        private static bool s_cachedFullApex = false;
        /// <summary>
        /// Set by a qualifying wisp or, during a blizzard, by a plain vanilla torch. It can be true
        /// at the same time as s_cachedFullApex.
        /// </summary>
        private static bool s_cachedPartial = false;
        /// <summary>
        /// Implies s_cachedPartial. It requires the Demister status effect and an event other than
        /// Aurora, Hurricane or Tsunami.
        /// </summary>
        private static bool s_cachedHasWisp = false;
        /// <summary>
        /// Time.time after which the cache is stale. Starting at 0 means the first query never
        /// passes the freshness test.
        /// </summary>
        private static float s_cacheExpiry = 0f;
        /// <summary>
        /// Items behind the flags, kept so DescribeProtection can name them. All three are reset to
        /// null on every refresh.
        /// </summary>
        private static ItemDrop.ItemData s_cachedApexItem;
        private static ItemDrop.ItemData s_cachedWispItem;
        private static ItemDrop.ItemData s_cachedTorchItem;

        /// <summary>
        /// Only subscribes; nothing is registered until Jotunn raises these events. Registration
        /// waits for vanilla prefabs because RegisterApexItem clones the vanilla Torch.
        /// </summary>
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
            // Kept subscribed, unlike RegisterItems, so the ObjectDB tuning runs again on every
            // raise of this event. It does nothing while ObjectDB.instance is null.
            ItemManager.OnItemsRegistered += delegate
            {
                if (ObjectDB.instance != null)
                {
                    SyncAllTorches(ObjectDB.instance);
                }
            };
        }

        /// <summary>
        /// Creates the eight torches and seven alternate recipes. In each RequirementConfig, Amount
        /// is the crafting cost and AmountPerLevel the cost per upgrade. For example, the blizzard
        /// torch takes 5 Wood to craft and 3 Wood for each later quality level.
        /// </summary>
        private static void RegisterItems()
        {
            // The flag is checked and set before any work, so a second raise of the event cannot
            // register duplicates.
            if (registered) return;
            registered = true;

            // Unsubscribing as well means later raises never reach the guard at all.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;

            // An exception in any registration is logged and skips every later item. Torches and
            // recipes already added stay registered.
            try
            {
                // Blizzard
                RegisterApexItem(TorchBlizzard, "Antorcha Polar Ápex", "Antorcha imbuida con la fiereza de las bestias ápex de la montaña.\n• Disipa ventiscas y frío polar extremo.\n• Anula 100% la penalización de velocidad y fatiga de estamina.",
                    "Torch", new[] {
                        new RequirementConfig { Item = "TrophyWolf", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "Wood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "Resin", Amount = 2, AmountPerLevel = 2 }
                    });

                // Alternate recipe for the same torch with a different trophy. Either recipe
                // crafts the item.
                AddExtraRecipe(TorchBlizzard, new[] {
                    new RequirementConfig { Item = "TrophyFenring", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "Wood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "Resin", Amount = 2, AmountPerLevel = 2 }
                });

                // Swamp
                RegisterApexItem(TorchSwamp, "Antorcha Miasmática de Abominación", "Llama purificadora alimentada por corteza ancestral y esencia de la Abominación.\n• Protege al portador de la exposición y las penalizaciones de niebla tóxica.\n• Mantiene la calidad del aire al 100% y restaura la regeneración natural.",
                    "Torch", new[] {
                        new RequirementConfig { Item = "TrophyAbomination", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "ElderBark", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "Guck", Amount = 4, AmountPerLevel = 2 }
                    });

                AddExtraRecipe(TorchSwamp, new[] {
                    new RequirementConfig { Item = "TrophyWraith", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "ElderBark", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "Guck", Amount = 4, AmountPerLevel = 2 }
                });

                // Meadows
                RegisterApexItem(TorchMeadows, "Antorcha Conductora de Jabalí Ápex", "Antorcha con punta de pedernal y colmillos de jabalí alfa.\n• Conduce y disipa descargas estáticas y rayos cercanos.\n• Cancela el frío de lluvia y la fatiga por vendavales eléctricos.",
                    "Torch", new[] {
                        new RequirementConfig { Item = "TrophyBoar", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "Wood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "Resin", Amount = 2, AmountPerLevel = 2 },
                        new RequirementConfig { Item = "Flint", Amount = 2, AmountPerLevel = 2 }
                    });

                AddExtraRecipe(TorchMeadows, new[] {
                    new RequirementConfig { Item = "TrophyDeer", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "Wood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "Resin", Amount = 2, AmountPerLevel = 2 },
                    new RequirementConfig { Item = "Flint", Amount = 2, AmountPerLevel = 2 }
                });

                // Forest
                RegisterApexItem(TorchForest, "Antorcha de Anclaje de Troll", "Astil reforzado con cuero de troll y resina milenaria.\n• Ancla los pies al suelo con fuerza titánica contra vientos huracanados.\n• Anula el empuje y la reducción de velocidad por vendavales.",
                    "Torch", new[] {
                        new RequirementConfig { Item = "TrophyFrostTroll", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "FineWood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "TrollHide", Amount = 4, AmountPerLevel = 2 }
                    });

                // Unlike the main forest recipe, this one uses Resin instead of TrollHide.
                AddExtraRecipe(TorchForest, new[] {
                    new RequirementConfig { Item = "TrophyGreydwarfBrute", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "FineWood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "Resin", Amount = 5, AmountPerLevel = 3 }
                });

                // Plains
                RegisterApexItem(TorchPlains, "Antorcha de Pelaje de Lox Ápex", "Antorcha pesada envuelta en pelaje térmico y aislante de Lox.\n• Protección aerodinámica y térmica contra polvaredas y vientos áridos.\n• Inmunidad al desgaste y empujes violentos en planicies.",
                    "Torch", new[] {
                        new RequirementConfig { Item = "TrophyLox", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "FineWood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "LoxPelt", Amount = 4, AmountPerLevel = 2 }
                    });

                // Unlike the main plains recipe, this one uses BlackMetal instead of LoxPelt.
                AddExtraRecipe(TorchPlains, new[] {
                    new RequirementConfig { Item = "TrophyGoblinBrute", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "FineWood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "BlackMetal", Amount = 2, AmountPerLevel = 2 }
                });

                // Mistlands
                RegisterApexItem(TorchMistlands, "Farol Espectral de Gjall", "Receptáculo de Eitr forjado con la membrana etérea de un Gjall.\n• Sintoniza y canaliza las fluctuaciones de la Aurora Mágica.\n• Canaliza los beneficios de la aurora; consulta el icono para movimiento y regeneración.",
                    "Torch", new[] {
                        new RequirementConfig { Item = "TrophyGjall", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "YggdrasilWood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "Eitr", Amount = 2, AmountPerLevel = 2 }
                    });

                AddExtraRecipe(TorchMistlands, new[] {
                    new RequirementConfig { Item = "TrophySeekerBrute", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "YggdrasilWood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "Eitr", Amount = 2, AmountPerLevel = 2 }
                });

                // Ashlands
                RegisterApexItem(TorchAshlands, "Antorcha Ígnea de Morgen", "Llama sellada con cenizas de Morgen y metal flamígero.\n• Capullo térmico que estabiliza la temperatura corporal en 55/100.\n• Protección contra el desgaste y los golpes propios del evento de meteoros.",
                    "Torch", new[] {
                        new RequirementConfig { Item = "TrophyMorgen", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "Ashwood", Amount = 5, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "FlametalNew", Amount = 2, AmountPerLevel = 2 }
                    });

                AddExtraRecipe(TorchAshlands, new[] {
                    new RequirementConfig { Item = "TrophyFallenValkyrie", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "Ashwood", Amount = 5, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "FlametalNew", Amount = 2, AmountPerLevel = 2 }
                });

                // Ocean
                RegisterApexItem(TorchOcean, "Antorcha Marina de Serpiente", "Baliza mística sellada con escamas de serpiente y quitina marina.\n• Suprime la ola añadida del maremoto a 25m del portador; transición suave hasta 30m.\n• Protege del golpe y empuje del maremoto al barco cercano; conserva la física y los peligros normales del agua.",
                    "Torch", new[] {
                        new RequirementConfig { Item = "TrophySerpent", Amount = 1, AmountPerLevel = 1 },
                        new RequirementConfig { Item = "SerpentScale", Amount = 4, AmountPerLevel = 2 },
                        new RequirementConfig { Item = "Chitin", Amount = 5, AmountPerLevel = 3 }
                    });


                // Reached only when all eight items and seven extra recipes were added without an
                // exception. The ocean torch has a single recipe.
                Plugin.Log.LogInfo("WorldCataclysms: 8 Antorchas de Protección Ápex registradas correctamente con mejoras y reparación.");
            }
            catch (Exception ex)
            {
                // The interpolated exception includes its type, message and stack trace.
                Plugin.Log.LogError($"Error registrando ítems ápex de WorldCataclysms: {ex}");
            }
        }

        /// <summary>
        /// Builds a level-1 workbench ItemConfig and appends a line telling players the torch
        /// protects only while equipped, lit and with durability left. It then clones basePrefab
        /// into a CustomItem and tunes its shared data before handing it to ItemManager.
        /// </summary>
        private static void RegisterApexItem(string name, string displayName, string description, string basePrefab, RequirementConfig[] requirements)
        {
            var config = new ItemConfig
            {
                Name = displayName,
                Description = description + "\nEquipa y mantén encendida esta antorcha, con durabilidad, para protegerte de su evento. Guardada o con el trofeo suelto no protege.",
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Requirements = requirements
            };

            var item = new CustomItem(name, basePrefab, config);
            // Tuning happens before AddItem. If the clone lacks ItemDrop data, the item is still
            // added with the base torch's values, and SyncAllTorches can tune it later from
            // ObjectDB.
            if (item.ItemDrop != null && item.ItemDrop.m_itemData != null && item.ItemDrop.m_itemData.m_shared != null)
            {
                ConfigureApexTorchShared(item.ItemDrop.m_itemData.m_shared);
            }

            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Changes the SharedData object in place. Per quality level it adds 1000 durability, 8
        /// fire and 5 blunt damage, against 600, 4 and 3 for the vanilla torch. Null input is
        /// ignored.
        /// </summary>
        public static void ConfigureApexTorchShared(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return;
            shared.m_maxQuality = 4;
            shared.m_canBeReparied = true;
            shared.m_durabilityPerLevel = 1000f;
            shared.m_damagesPerLevel.m_fire = 8f;
            shared.m_damagesPerLevel.m_blunt = 5f;
        }

        /// <summary>
        /// Same upgrade cap and repairability as the apex torches but lower per-level gains, so the
        /// vanilla torch stays below them at every quality.
        /// </summary>
        public static void ConfigureVanillaTorchShared(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return;
            shared.m_maxQuality = 4;
            shared.m_canBeReparied = true;
            shared.m_durabilityPerLevel = 600f;
            shared.m_damagesPerLevel.m_fire = 4f;
            shared.m_damagesPerLevel.m_blunt = 3f;
        }

        /// <summary>
        /// Works directly on ObjectDB's prefabs and recipes. Every step only sets fixed values, so
        /// running it again on the same ObjectDB changes nothing further.
        /// </summary>
        public static void SyncAllTorches(ObjectDB db)
        {
            if (db == null) return;

            // 1. Configurar la antorcha vanilla original nativamente en el ObjectDB.
            GameObject vanillaObj = db.GetItemPrefab("Torch");
            if (vanillaObj != null)
            {
                ItemDrop vanillaDrop = vanillaObj.GetComponent<ItemDrop>();
                if (vanillaDrop != null && vanillaDrop.m_itemData != null && vanillaDrop.m_itemData.m_shared != null)
                {
                    ConfigureVanillaTorchShared(vanillaDrop.m_itemData.m_shared);
                }
            }

            // 2. Configurar las 8 antorchas ápex de forma nativa en el ObjectDB.
            if (db.m_items != null)
            {
                for (int i = 0; i < db.m_items.Count; i++)
                {
                    GameObject itemObj = db.m_items[i];
                    // Matching is by name prefix, so any prefab whose name starts with WC_Torch_
                    // gets apex tuning.
                    if (itemObj == null || !itemObj.name.StartsWith("WC_Torch_")) continue;

                    ItemDrop drop = itemObj.GetComponent<ItemDrop>();
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    {
                        ConfigureApexTorchShared(drop.m_itemData.m_shared);
                    }
                }
            }

            // 3. Buscar el prefab real del banco de trabajo en las recetas nativas de ObjectDB.
            CraftingStation workbenchStation = null;
            // A null recipe list ends the method here, but the prefab tuning above has already
            // been applied.
            if (db.m_recipes == null) return;
            // Takes the station from the first recipe whose station is named piece_workbench or
            // $piece_workbench. If no recipe uses it, workbenchStation stays null and repair
            // stations are left as they are.
            for (int i = 0; i < db.m_recipes.Count; i++)
            {
                Recipe rec = db.m_recipes[i];
                if (rec != null && rec.m_craftingStation != null)
                {
                    string stName = rec.m_craftingStation.name;
                    if (stName == "piece_workbench" || stName == "$piece_workbench")
                    {
                        workbenchStation = rec.m_craftingStation;
                        break;
                    }
                }
            }

            // 4. Asignar las estaciones de reparación nativas y descripciones a nivel de recetas en el ObjectDB.
            for (int i = 0; i < db.m_recipes.Count; i++)
            {
                Recipe rec = db.m_recipes[i];
                if (rec == null || rec.m_item == null) continue;

                string itemName = rec.m_item.name;
                // Exact name match, so this branch covers only the vanilla torch recipe. Apex
                // recipes fall to the prefix branch.
                if (itemName == "Torch")
                {
                    if (workbenchStation != null)
                    {
                        // Overwrites any repair station the vanilla torch already had. Apex
                        // recipes below only fill an empty one.
                        rec.m_repairStation = workbenchStation;
                    }
                    if (rec.m_resources != null)
                    {
                        for (int r = 0; r < rec.m_resources.Length; r++)
                        {
                            Piece.Requirement req = rec.m_resources[r];
                            if (req == null) continue;
                            // Each requirement with no per-level amount is raised to 1. For
                            // example, an ingredient with 0 per level then costs 1 per upgrade.
                            // Nonzero values are kept as they are.
                            if (req.m_amountPerLevel == 0)
                            {
                                req.m_amountPerLevel = 1;
                            }
                        }
                    }
                }
                else if (itemName.StartsWith("WC_Torch_"))
                {
                    if (workbenchStation != null && rec.m_repairStation == null)
                    {
                        rec.m_repairStation = workbenchStation;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one more level-1 workbench recipe for an item name. RegisterItems calls it right
        /// after the matching RegisterApexItem.
        /// </summary>
        private static void AddExtraRecipe(string itemName, RequirementConfig[] requirements)
        {
            var recipeConfig = new RecipeConfig
            {
                Item = itemName,
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Requirements = requirements
            };
            ItemManager.Instance.AddRecipe(new CustomRecipe(recipeConfig));
        }

        /// <summary>
        /// Retorna el prefab de la antorcha ápex requerida para cada evento climático.
        /// </summary>
        public static string GetApexPrefabFor(WorldEventType type)
        {
            // Maps each event to its torch. None and any unlisted type get an empty string, which
            // IsMatchingItem treats as no match, so no item can give full protection then.
            switch (type)
            {
                case WorldEventType.Blizzard: return TorchBlizzard;
                case WorldEventType.ToxicFog: return TorchSwamp;
                case WorldEventType.Thunderstorm: return TorchMeadows;
                // The plains torch covers DustStorm and the forest torch covers Hurricane.
                case WorldEventType.DustStorm: return TorchPlains;
                case WorldEventType.Hurricane: return TorchForest;
                case WorldEventType.MeteorShower: return TorchAshlands;
                case WorldEventType.MagicalAurora: return TorchMistlands;
                case WorldEventType.Tsunami: return TorchOcean;
                default: return "";
            }
        }

        /// <summary>
        /// Recomputes every cached flag at most once per 0.5 s of game time for the same player and
        /// event type. Another player or type forces a rescan, so callers alternating types rescan
        /// on every call. Example: a query at Time.time 10.2 sets expiry 10.7; the same query at
        /// 10.5 reuses the results, at 10.7 it rescans.
        /// </summary>
        private static void RefreshCacheIfNeeded(WorldEventType type, Player player)
        {
            if (player == null) return;

            // The Unity instance ID of the player object is the cache key.
            int pid = player.GetInstanceID();
            float now = Time.time;

            if (pid == s_cachedPlayerId && type == s_cachedEventType && now < s_cacheExpiry)
                return;

            s_cachedPlayerId = pid;
            s_cachedEventType = type;
            s_cacheExpiry = now + 0.5f;
            // Everything is cleared before scanning, so the early return below still leaves all
            // flags false under the new expiry.
            s_cachedHasWisp = s_cachedPartial = s_cachedFullApex = false;
            s_cachedTorchItem = null;
            s_cachedWispItem = null;
            s_cachedApexItem = null;

            SEMan se = player.GetSEMan();
            // A wisp counts only while the Demister status effect is on the player, checked by its
            // stable name hash.
            bool demister = se != null && se.HaveStatusEffect(DemisterHash);
            // For Aurora, Hurricane and Tsunami, a wisp never counts, whatever is equipped.
            bool wispExcluded = type == WorldEventType.MagicalAurora || type == WorldEventType.Hurricane || type == WorldEventType.Tsunami;

            string apexPrefab = GetApexPrefabFor(type);
            Inventory inv = player.GetInventory();
            // With no inventory, the cleared flags stay false until the half-second expiry passes.
            if (inv == null) return;

            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // Items that are stowed, below the current world level, or broken when they use
                // durability give nothing.
                if (!IsUsableEquipped(player, item)) continue;

                // There is no break, so one scan can find full and partial protection together.
                // With two matching items, the later one in inventory order is cached.
                if (IsMatchingItem(item, apexPrefab))
                {
                    s_cachedFullApex = true;
                    s_cachedApexItem = item;
                }

                if (!wispExcluded && demister && IsWispItem(item))
                {
                    s_cachedHasWisp = s_cachedPartial = true;
                    s_cachedWispItem = item;
                }

                // During a blizzard, a plain equipped vanilla torch gives partial protection only,
                // never full.
                if (type == WorldEventType.Blizzard && IsMatchingItem(item, "Torch"))
                {
                    s_cachedPartial = true;
                    s_cachedTorchItem = item;
                }
            }
        }

        /// <summary>
        /// Uses the manager's current event type, or None when there is no manager. With None the
        /// wisp exclusion does not apply, so an equipped wisp plus the Demister effect reports
        /// true. Refreshing with this type replaces a cache built for another type.
        /// </summary>
        public static bool HasWispProtection(Player player)
        {
            if (player == null) return false;
            WorldEventManager mgr = WorldEventManager.Instance;
            RefreshCacheIfNeeded(mgr != null ? mgr.EventType : (WorldEventType)(-1), player);
            return s_cachedHasWisp;
        }

        /// <summary>
        /// Verifica si el jugador tiene equipada la antorcha Ápex del evento climático activo.
        /// </summary>
        public static bool HasApexProtection(WorldEventType type, Player player, out bool partial)
        {
            // partial is assigned first so the out value is defined on every path. It reports a
            // wisp or a blizzard vanilla torch and is independent of the return value, which
            // covers only the event's own apex torch.
            partial = false;
            if (player == null) return false;

            RefreshCacheIfNeeded(type, player);
            partial = s_cachedPartial;
            return s_cachedFullApex;
        }

        private static bool IsMatchingItem(ItemDrop.ItemData item, string expectedPrefab)
        {
            // Exact, case-sensitive prefab name comparison. An empty expected name always fails,
            // which is how events without a torch grant nothing.
            if (item == null || item.m_dropPrefab == null || string.IsNullOrEmpty(expectedPrefab)) return false;
            return item.m_dropPrefab.name == expectedPrefab;
        }

        /// <summary>
        /// Finds any stack of the prefab anywhere in the inventory, equipped or not. With
        /// matchWorldLevel, items below the current world level are skipped. For example, at world
        /// level 2 an item of level 1 is ignored, while one of level 2 or 3 counts.
        /// </summary>
        internal static bool HasPrefab(Inventory inventory, string prefab, bool matchWorldLevel = true)
        {
            if (inventory == null || string.IsNullOrEmpty(prefab)) return false;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_stack <= 0 || item.m_dropPrefab == null) continue;
                if (!string.Equals(item.m_dropPrefab.name, prefab, StringComparison.Ordinal)) continue;
                if (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel) return true;
            }
            return false;
        }

        /// <summary>Verifica si un ítem es una antorcha (vanilla o ápex). Incluye comparación por nombre de recurso localizado.</summary>
        public static bool IsAnyTorch(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            if (item.m_dropPrefab != null)
            {
                string n = item.m_dropPrefab.name;
                if (n == "Torch" || n.StartsWith("WC_Torch_")) return true;
            }
            // Also catches torches whose drop prefab is null. It matches $item_torch, or any name
            // containing Antorcha or Farol ignoring case, which covers the display names given to
            // the apex torches.
            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
            {
                string shared = item.m_shared.m_name;
                if (shared == "$item_torch" || shared.IndexOf("Antorcha", StringComparison.OrdinalIgnoreCase) >= 0 || shared.IndexOf("Farol", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The item must carry its own m_equipped flag and the player must also report it equipped.
        /// Items without durability always pass the durability test.
        /// </summary>
        private static bool IsUsableEquipped(Player player, ItemDrop.ItemData item)
        {
            return player != null
                && item != null
                && item.m_shared != null
                && item.m_stack > 0
                && item.m_worldLevel >= Game.m_worldLevel
                && item.m_equipped
                && player.IsItemEquiped(item)
                && (!item.m_shared.m_useDurability || item.m_durability > 0f);
        }

        /// <summary>
        /// Counts the Demister prefab, TM_Demister_Supreme, or any item whose equip status effect
        /// is named Demister.
        /// </summary>
        private static bool IsWispItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            StatusEffect equipped = item.m_shared.m_equipStatusEffect;
            return IsMatchingItem(item, "Demister") || IsMatchingItem(item, "TM_Demister_Supreme") || (equipped != null && equipped.name == "Demister");
        }

        /// <summary>
        /// Diagnostic text in priority order: full apex, then wisp, then partial. Partial can only
        /// be the blizzard vanilla torch by that point, since a wisp sets s_cachedHasWisp too. Last
        /// comes whether the Demister effect is present without a qualifying wisp.
        /// </summary>
        internal static string DescribeProtection(WorldEventType type, Player player)
        {
            if (player == null) return "sin jugador";
            RefreshCacheIfNeeded(type, player);
            // s_cachedApexItem always has a drop prefab here, because IsMatchingItem required one
            // to set the flag.
            if (s_cachedFullApex) return "antorcha equipada: " + s_cachedApexItem.m_dropPrefab.name;
            if (s_cachedHasWisp) return "Wisp equipado y activo: " + s_cachedWispItem.m_dropPrefab?.name;
            if (s_cachedPartial) return "antorcha normal equipada (ventisca)";
            SEMan se = player.GetSEMan();
            return se != null && se.HaveStatusEffect(DemisterHash)
                ? "sin mitigación Wisp para este evento o sin equipo Wisp válido; efecto Demister presente"
                : "sin equipo protector aplicable";
        }

        /// <summary>
        /// Stable hash of the Demister status effect name, the int form HaveStatusEffect takes. It
        /// is computed once when the class loads.
        /// </summary>
        private static readonly int DemisterHash = "Demister".GetStableHashCode();
    }
}
