// Stand-in for Jotunn (the modding library the plug-in depends on): console commands, item and recipe
// registration, the vanilla-prefab event, soft asset references and the network compatibility marker.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using SoftReferenceableAssets;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            Terminal.commands[cmd.Name.ToLowerInvariant()] = args => cmd.Run(args);
        }
    }

    public class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        // OWN: the host raises it once the game's ObjectDB holds its items.
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;

        public readonly List<CustomItem> Items = new List<CustomItem>();
        public readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();

        public bool AddItem(CustomItem customItem)
        {
            Items.Add(customItem);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            Recipes.Add(customRecipe);
            return true;
        }
    }

    public class AssetManager
    {
        private readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();

        public static AssetManager Instance { get; } = new AssetManager();

        // OWN: the game's asset table; the host adds its placeholder assets (the game's art can't be had).
        public void AddAsset(UnityEngine.Object asset) => assets[asset.name] = asset;

        // Ready once the game has given its assets.
        public bool IsReady() => assets.Count > 0;

        // Invalid when the game has no asset of that name and type; a valid one loads at once.
        public SoftReference<T> GetSoftReference<T>(string name) where T : UnityEngine.Object
        {
            assets.TryGetValue(name, out UnityEngine.Object asset);
            return new SoftReference<T>(asset as T);
        }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    public class CustomItem
    {
        // Clones the base prefab out of sight (under an inactive holder, as Jotunn keeps its clones)
        // and names it; the clone's shared name becomes the configured display name.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig;
            GameObject basePrefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(basePrefabName);
            if (basePrefab == null) return;
            if (holder == null)
            {
                holder = new GameObject("Jotunn prefabs");
                holder.SetActive(false);
            }
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab, holder.transform);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop != null && !string.IsNullOrEmpty(itemConfig.Name)) ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
        }

        private static GameObject holder;

        public GameObject ItemPrefab { get; set; }
        public ItemDrop ItemDrop { get; set; }
        public ItemConfig ItemConfig { get; set; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            RecipeConfig = recipeConfig;
        }

        public RecipeConfig RecipeConfig { get; set; }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public static string Workbench => "piece_workbench";
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }

    public class RecipeConfig
    {
        public string Item { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
            EnforceModOnClients = enforce;
            EnforceVersion = strictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceVersion { get; }
    }
}
