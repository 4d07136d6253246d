// Stand-in for Jotunn (the modding library the plug-in depends on): console commands, item and recipe
// registration, the vanilla-prefab event, soft asset references, the network compatibility marker and its join check.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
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

        // Like the library, it patches the game: whenever an ObjectDB wakes or copies another, the
        // custom items and their recipes go into it, then the mods hear OnItemsRegistered.
        static ItemManager()
        {
            var harmony = new Harmony(Main.ModGuid);
            var postfix = new HarmonyMethod(typeof(ItemManager), nameof(RegisterIn));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: postfix);
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), postfix: postfix);
        }

        private static void RegisterIn(ObjectDB __instance)
        {
            foreach (CustomItem item in Instance.Items)
                if (item.ItemPrefab != null && !__instance.m_items.Contains(item.ItemPrefab)) __instance.m_items.Add(item.ItemPrefab);
            foreach (CustomItem item in Instance.Items) item.Recipe?.AddTo(__instance);
            foreach (CustomRecipe recipe in Instance.Recipes) recipe.AddTo(__instance);
            OnItemsRegistered?.Invoke();
        }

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
            if (ItemDrop != null && !string.IsNullOrEmpty(itemConfig.Description)) ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            if (itemConfig.Requirements != null)
                Recipe = new CustomRecipe(new RecipeConfig { Item = name, CraftingStation = itemConfig.CraftingStation,
                    MinStationLevel = itemConfig.MinStationLevel, Requirements = itemConfig.Requirements });
        }

        private static GameObject holder;

        public GameObject ItemPrefab { get; set; }
        public ItemDrop ItemDrop { get; set; }
        public ItemConfig ItemConfig { get; set; }
        public CustomRecipe Recipe { get; set; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            RecipeConfig = recipeConfig;
            Recipe = ScriptableObject.CreateInstance<global::Recipe>();
            Recipe.name = "Recipe_" + recipeConfig.Item;
        }

        public RecipeConfig RecipeConfig { get; set; }
        public global::Recipe Recipe { get; set; }

        // Resolves the item, the station (a crafting station of that name in the world) and the
        // requirements to the database's items; a recipe whose items it lacks is left out of it.
        internal void AddTo(ObjectDB db)
        {
            RecipeConfig c = RecipeConfig;
            GameObject item = db.GetItemPrefab(c.Item);
            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig r in c.Requirements ?? new RequirementConfig[0])
            {
                GameObject res = db.GetItemPrefab(r.Item);
                if (res == null) return;
                resources.Add(new Piece.Requirement { m_resItem = res.GetComponent<ItemDrop>(), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel });
            }
            if (item == null) return;
            Recipe.m_item = item.GetComponent<ItemDrop>();
            Recipe.m_minStationLevel = c.MinStationLevel;
            Recipe.m_resources = resources.ToArray();
            Recipe.m_craftingStation = EngineLoop.Objects.Where(go => go.name == c.CraftingStation)
                .Select(go => go.GetComponent<CraftingStation>()).FirstOrDefault(s => s != null);
            if (!db.m_recipes.Contains(Recipe)) db.m_recipes.Add(Recipe);
        }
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

    // OWN: Jotunn's join check. A joining client sends its plug-ins (GUID, version, level, strictness); the
    // server refuses it when a plug-in marked EveryoneMustHaveMod on either side is missing on the other, or
    // the versions differ in the parts the stricter of the two attributes names.
    public static class ModCompatibility
    {
        private static List<(string guid, string version, int level, int strictness)> Local()
        {
            var list = new List<(string, string, int, int)>();
            foreach (GameObject go in EngineLoop.Objects)
            {
                BepInEx.BaseUnityPlugin plugin = go.GetComponent<BepInEx.BaseUnityPlugin>();
                if (plugin == null) continue;
                var compat = (NetworkCompatibilityAttribute)Attribute.GetCustomAttribute(plugin.GetType(), typeof(NetworkCompatibilityAttribute));
                list.Add((plugin.Info.GUID, plugin.Info.Version, (int)(compat?.EnforceModOnClients ?? CompatibilityLevel.NotEnforced), (int)(compat?.EnforceVersion ?? VersionStrictness.None)));
            }
            return list;
        }

        public static ZPackage GetModList()
        {
            var p = new ZPackage();
            var mods = Local();
            p.Write(mods.Count);
            foreach (var m in mods)
            {
                p.Write(m.guid);
                p.Write(m.version);
                p.Write(m.level);
                p.Write(m.strictness);
            }
            return p;
        }

        // Null when the client may join, else the reason it is refused.
        public static string Check(ZPackage clientMods)
        {
            var client = new List<(string guid, string version, int level, int strictness)>();
            for (int n = clientMods.ReadInt(); n > 0; n--) client.Add((clientMods.ReadString(), clientMods.ReadString(), clientMods.ReadInt(), clientMods.ReadInt()));
            var server = Local();
            var errors = new List<string>();
            foreach (var s in server)
            {
                int i = client.FindIndex(c => c.guid == s.guid);
                if (i < 0)
                {
                    if (s.level == (int)CompatibilityLevel.EveryoneMustHaveMod) errors.Add(s.guid + " " + s.version + " is missing on the client");
                    continue;
                }
                var c = client[i];
                int parts = Math.Max(s.level == (int)CompatibilityLevel.EveryoneMustHaveMod ? s.strictness : 0, c.level == (int)CompatibilityLevel.EveryoneMustHaveMod ? c.strictness : 0);
                string[] sv = s.version.Split('.'), cv = c.version.Split('.');
                for (int k = 0; k < parts; k++)
                    if ((k < sv.Length ? sv[k] : "0") != (k < cv.Length ? cv[k] : "0"))
                    {
                        errors.Add(s.guid + " is " + c.version + " on the client, " + s.version + " on the server");
                        break;
                    }
            }
            foreach (var c in client)
                if (c.level == (int)CompatibilityLevel.EveryoneMustHaveMod && !server.Exists(s => s.guid == c.guid))
                    errors.Add(c.guid + " " + c.version + " is missing on the server");
            return errors.Count == 0 ? null : "incompatible mods: " + string.Join("; ", errors);
        }
    }
}
