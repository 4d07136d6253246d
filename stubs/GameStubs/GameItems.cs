// Stand-in for the game's own classes (items, inventory, recipes, harvestable and buildable things,
// effects, soft asset references): plain data and plain rules, so the mod builds and runs here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public static class StringExtensionMethods
{
    // Deterministic across runs and machines (unlike string.GetHashCode).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // Hash values here differ from the game's, which mixes alternate characters into two
            // running hashes and then combines them, so a hash made here does not equal the game's
            // hash for the same string.
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Shield, Torch, Trophy, Utility }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public bool m_useDurability, m_canBeReparied = true;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_durabilityDrain;
            public StatusEffect m_equipStatusEffect;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_food, m_foodStamina, m_foodEitr, m_foodRegen, m_foodBurnTime = 1200f;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        // A new stack shares the prefab's SharedData, as every item of a kind does.
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public bool IsEquipable() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Shield
            || m_shared.m_itemType == ItemType.Torch || m_shared.m_itemType == ItemType.Utility;
    }
}

// Items are matched by their shared name, as the game does.
public class Inventory
{
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name) { m_name = name; }

    // Adds amount of the prefab's item, filling stacks up to their size; returns the last stack.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData source = drop.m_itemData, last = null;
        while (amount > 0)
        {
            // The inventory here has no grid and no size limit, so adding never fails or stops for
            // lack of room, unlike the game, whose inventory is a fixed grid that can fill up.
            ItemDrop.ItemData stack = m_inventory.Find(i => i.m_shared.m_name == source.m_shared.m_name
                && i.m_quality == source.m_quality && i.m_stack < i.m_shared.m_maxStackSize);
            if (stack == null)
            {
                stack = source.Clone();
                stack.m_stack = 0;
                stack.m_equipped = false;
                stack.m_dropPrefab = prefab;
                stack.m_worldLevel = Game.m_worldLevel;
                stack.m_durability = stack.GetMaxDurability();
                m_inventory.Add(stack);
            }
            int n = Mathf.Min(amount, Mathf.Max(1, stack.m_shared.m_maxStackSize) - stack.m_stack);
            stack.m_stack += n;
            amount -= n;
            last = stack;
        }
        return last;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name) continue;
            int n = Mathf.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Takes over another database's items and recipes (the game copies its menu database in).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);

    public Recipe GetRecipe(ItemDrop.ItemData item) => item == null ? null : m_recipes.Find(r => r != null && r.m_item != null
        && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Repairable at the station the local player stands at when that is the item's repair station
    // (or, without one, its crafting station).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station == null || item == null || !item.m_shared.m_canBeReparied) return false;
        Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
        CraftingStation wanted = recipe == null ? null : recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
        return wanted != null && wanted.name == station.name;
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
    }

    private long m_creator;

    public void SetCreator(long uid) { m_creator = uid; }
    public bool IsPlacedByPlayer() => m_creator != 0L;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private float m_hp = -1f;

    public float GetHealthPercentage() => (m_hp < 0f ? m_health : m_hp) / m_health;

    public void Damage(HitData hit)
    {
        if (hit != null && GameOut.Hurt(this, ref m_hp, m_health, hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe, hit))
            GameOut.Break(this, null);
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    private float m_hp = -1f;

    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit != null && GameOut.Hurt(this, ref m_hp, m_health, hit.m_damage.m_chop, hit)) GameOut.Break(this, m_dropWhenDestroyed);
    }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    private float m_hp = -1f;

    public void Damage(HitData hit)
    {
        if (hit != null && GameOut.Hurt(this, ref m_hp, m_health, hit.m_damage.m_chop, hit)) Destroy(hit, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData, bool isFromShatter) { GameOut.Break(this, m_dropWhenDestroyed); }
}

public class MineRock : MonoBehaviour
{
    public float m_health = 100f;
    public DropTable m_dropItems = new DropTable();
    private float m_hp = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (hit != null && GameOut.Hurt(this, ref m_hp, m_health, hit.m_damage.m_pickaxe, hit)) GameOut.Break(this, m_dropItems);
    }
}

public class MineRock5 : MonoBehaviour
{
    public float m_health = 100f;
    public DropTable m_dropItems = new DropTable();
    private float m_hp = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hit == null || !GameOut.Hurt(this, ref m_hp, m_health, hit.m_damage.m_pickaxe, hit)) return false;
        GameOut.Break(this, m_dropItems);
        return true;
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1, m_stackMax = 1;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;

    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    // amount picks from the table, each giving its stack as that many prefab entries.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        for (int i = 0; i < amount && m_drops.Count > 0; i++)
        {
            // Every entry is equally likely here, and there are no weights, drop chance or
            // one-of-each rule, all of which the game's drop table applies.
            DropData drop = m_drops[UnityEngine.Random.Range(0, m_drops.Count)];
            int stack = UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            for (int s = 0; s < stack; s++) list.Add(drop.m_item);
        }
        return list;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    private bool m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || m_itemPrefab == null) return false;
        // Once picked, it stays picked for good here, unlike the game, where a pickable can
        // respawn after a timer.
        m_picked = true;
        Drop(m_itemPrefab, 0, m_amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drop(GameObject prefab, int offset, int stack)
    {
        GameOut.Spawn(prefab, transform.position + Vector3.up * (0.5f + 0.2f * offset), stack);
    }
}

public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public int m_stack = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetStackSize() => Mathf.Max(1, m_stack);

    // Goes straight into the picker's inventory.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (character == null || m_itemPrefab == null) return false;
        int stack = GetStackSize();
        character.GetInventory().AddItem(m_itemPrefab.gameObject, stack);
        GameOut.Print("[Pick] " + character.name + " " + m_itemPrefab.name + " x" + stack);
        UnityEngine.Object.Destroy(gameObject);
        return true;
    }
}

public class Ship : MonoBehaviour
{
}

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();
    public MeshRenderer m_waterSurface;

    private void Awake() { Instances.Add(this); }
    private void OnDestroy() { Instances.Remove(this); }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity, m_rotateVisual, m_rotateVisualY, m_rotateVisualZ;
    public GameObject m_visual;
    public EffectList m_hitEffects = new EffectList();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_attach, m_follow, m_inheritParentRotation, m_inheritParentScale;
        public bool m_multiplyParentVisualScale, m_randomRotation, m_scale;
        public int m_variant = -1;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Spawns each enabled effect (of the variant, when one is asked) at the point.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var list = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null
                || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            // Only the attach and scale flags act here. Follow, parent rotation and scale
            // inheritance, random rotation, child transform and parent visual scale are all
            // ignored, though the game's effect list honours them.
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            if (effect.m_scale) go.transform.localScale = Vector3.one * scale;
            list.Add(go);
        }
        return list.ToArray();
    }
}

namespace SoftReferenceableAssets
{
    // OWN constructor: wraps the placeholder asset; loading completes at once.
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T m_asset;
        private bool m_loaded;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_loaded = false;
        }

        public bool IsValid => (UnityEngine.Object)m_asset != null;
        public bool IsLoaded => m_loaded && IsValid;
        public bool IsLoading => false;
        public T Asset => IsLoaded ? m_asset : null;
        public void LoadAsync() { m_loaded = IsValid; }
        public void Release() { m_loaded = false; }
    }
}
