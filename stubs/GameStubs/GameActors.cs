// Stand-in for the game's own classes (characters, creatures, status effects, hits): plain health,
// stamina, eitr, food and a simple creature AI, so the mod builds and runs here. Prints go to stdout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    private static readonly List<Character> s_characters = new List<Character>();
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 100f;              // base maximum health
    public float m_speed = 4f, m_runSpeed = 7f;
    public HitData.DamageModifiers m_damageModifiers;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected internal BaseAI m_baseAI;
    protected float m_maxHealth, m_currentHealth;
    protected bool m_dead, m_running;
    protected Vector3 m_moveDir;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_baseAI != null) m_baseAI.m_character = this;
        m_seman = new SEMan(this);
        m_maxHealth = m_currentHealth = GetMaxHealthBase();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        UpdateMotion(dt);
        if (!m_dead && m_currentHealth <= 0f) OnDeath();
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public Faction GetFaction() => IsTamed() ? Faction.Players : m_faction;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public bool IsTamed()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null && tameable.IsTamed();
    }
    public bool IsRunning() => m_running;
    public void SetRun(bool run) { m_running = run; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public bool InInterior() => InInterior(transform.position);
    public static bool InInterior(Vector3 position) => position.y > 3000f;   // interiors lie far above the world
    public HitData.DamageModifier GetDamageModifier(HitData.DamageType type) => m_damageModifiers.GetModifier(type);
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealthBase() => m_health;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float health) { m_maxHealth = health; }
    public void SetHealth(float health) { m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true)
    {
        if (m_dead || hp <= 0f) return;
        m_currentHealth = Mathf.Min(GetMaxHealth(), m_currentHealth + hp);
        // Printed even without the floating number (showText), as a log of every heal.
        GameOut.Print("[Heal] " + name + " +" + GameOut.F(hp) + " hp " + GameOut.F(m_currentHealth) + "/" + GameOut.F(GetMaxHealth()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || hit == null) return;
        // A hit on a creature that has not noticed anyone gets the hit's sneak-attack bonus.
        if (m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f) hit.ApplyModifier(hit.m_backstabBonus);
        // Unlike the game, where armor and resistance modifiers scale each damage type before the
        // hit lands, this stub never applies m_damageModifiers, blocking or parrying, so the
        // summed raw damage comes off health in full.
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        GameOut.Hurt(this, ref m_currentHealth, GetMaxHealth(), total, hit);
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetAttacker());
        if (m_currentHealth <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        GameOut.Print("[Death] " + name);
        AfterDeath();
    }

    protected virtual void AfterDeath() { UnityEngine.Object.Destroy(gameObject); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        float speed = GetMoveSpeed();
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        if (m_moveDir != Vector3.zero) transform.position = transform.position + m_moveDir * (speed * dt);
    }

    protected virtual float GetMoveSpeed() => m_running ? m_runSpeed : m_speed;
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory");
    }

    protected override void Update()
    {
        base.Update();
        // Equipped items that wear (a burning torch) lose durability and are unequipped when spent.
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
        {
            if (!item.m_shared.m_useDurability || item.m_shared.m_durabilityDrain <= 0f) continue;
            item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * Time.deltaTime);
            if (item.m_durability <= 0f) UnequipItem(item);
        }
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped && m_inventory.ContainsItem(item);

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (item.m_equipped) return true;
        // One item per slot: another item of the same type is taken off first.
        foreach (ItemDrop.ItemData other in m_inventory.GetEquippedItems())
            if (other.m_shared.m_itemType == item.m_shared.m_itemType) UnequipItem(other);
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        GameOut.Print("[Equip] " + name + " " + item.m_shared.m_name);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.m_equipped) return;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        GameOut.Print("[Unequip] " + name + " " + item.m_shared.m_name);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) UnequipItem(item);
    }
}

public class Player : Humanoid
{
    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public float m_baseHP = 100f, m_baseStamina = 100f, m_maxCarryWeight = 300f;
    public float m_staminaRegen = 5f, m_staminaRegenDelay = 1f, m_eitrRegen = 2f, m_runStaminaDrain = 10f;
    public bool m_nearFire;   // OWN: a fire burns next to the player (the host's "fire on")
    private readonly List<Food> m_foods = new List<Food>();
    private float m_stamina, m_eitr, m_maxStamina, m_maxEitr, m_staminaRegenTimer, m_healthRegenTimer;
    private float m_nearFireTimer = 999f;
    private int m_comfortLevel = 1;
    private long m_playerID;
    private bool m_intro, m_attachedToShip;
    private Transform m_attachPoint;
    private Ship m_controlledShip;
    private CraftingStation m_currentStation;
    private static readonly RaycastHit[] s_roofHits = new RaycastHit[16];

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
        m_localPlayer = this;
        UpdateFood(0f);
        m_currentHealth = GetMaxHealth();
        m_stamina = GetMaxStamina();
        m_eitr = GetMaxEitr();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        if (m_dead) return;
        float dt = Time.deltaTime;
        UpdateFood(dt);
        m_nearFireTimer = m_nearFire ? 0f : m_nearFireTimer + dt;
        if (m_running)
        {
            UseStamina(m_runStaminaDrain * dt);
            if (m_stamina <= 0f) m_running = false;
        }
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < GetMaxStamina())
        {
            float multiplier = 1f;
            m_seman.ModifyStaminaRegen(ref multiplier);
            m_stamina += m_staminaRegen * multiplier * dt;
        }
        if (m_eitr < GetMaxEitr())
        {
            float multiplier = 1f;
            m_seman.ModifyEitrRegen(ref multiplier);
            m_eitr += m_eitrRegen * multiplier * dt;
        }
        // Food heals every ten seconds.
        m_healthRegenTimer += dt;
        if (m_healthRegenTimer >= 10f)
        {
            m_healthRegenTimer = 0f;
            float regen = 0f, multiplier = 1f;
            foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
            m_seman.ModifyHealthRegen(ref multiplier);
            if (regen * multiplier > 0f && m_currentHealth < GetMaxHealth()) Heal(regen * multiplier, false);
        }
        m_currentHealth = Mathf.Min(m_currentHealth, GetMaxHealth());
        m_stamina = Mathf.Clamp(m_stamina, 0f, GetMaxStamina());
        m_eitr = Mathf.Clamp(m_eitr, 0f, GetMaxEitr());
    }

    // Food wears off after its burn time; the totals set the maxima.
    private void UpdateFood(float dt)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time > 0f) continue;
            GameOut.Print("[Food] " + name + " " + m_foods[i].m_name + " wore off");
            m_foods.RemoveAt(i);
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
    }

    protected override void AfterDeath()
    {
        UnequipAllItems();
        m_seman.RemoveAllStatusEffects(true);
        m_foods.Clear();
        OnRespawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRespawn()
    {
        m_dead = false;
        m_running = false;
        UpdateFood(0f);
        m_currentHealth = GetMaxHealth();
        m_stamina = GetMaxStamina();
        m_eitr = GetMaxEitr();
        GameOut.Print("[Respawn] " + name + " hp " + GameOut.F(m_currentHealth));
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; this.name = name; }
    public bool InIntro() => m_intro;
    public bool IsAttachedToShip() => m_attachedToShip;
    public Ship GetControlledShip() => m_controlledShip;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }
    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.None;

    // In water where the ground lies below the water level and the player below its surface.
    public bool InWater()
    {
        ZoneSystem zones = ZoneSystem.instance;
        Vector3 p = transform.position;
        return zones != null && p.y < zones.m_waterLevel && (WorldGenerator.instance == null || WorldGenerator.instance.GetHeight(p) < zones.m_waterLevel);
    }

    // Sheltered when something other than the player lies straight above.
    public bool InShelter()
    {
        // The game also measures how much cover lies around the player and calls them sheltered
        // only when enough of it is roofed; this stub counts any single collider straight above
        // the center point as shelter.
        int count = Physics.RaycastNonAlloc(GetCenterPoint(), Vector3.up, s_roofHits, 100f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
            if (s_roofHits[i].collider != null && s_roofHits[i].collider.GetComponentInParent<Player>() != this) return true;
        return false;
    }

    public float GetStamina() => m_stamina;
    public float GetEitr() => m_eitr;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMaxStamina() => m_maxStamina;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMaxEitr() => m_maxEitr;
    /// <summary>
    /// In the game, status effects such as a strength belt add to the carry limit; here the field
    /// is returned unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMaxCarryWeight() => m_maxCarryWeight;
    /// <summary>
    /// Nothing in this stub ever changes this from 1, whereas the game recomputes comfort from the
    /// comfort pieces near the player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetComfortLevel() => m_comfortLevel;
    /// <summary>
    /// Both speed factors are fixed at 1 here; in the game, run speed grows with the Run skill, and
    /// equipped gear can slow running and jogging.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetRunSpeedFactor() => 1f;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetJogSpeedFactor() => 1f;
    protected override float GetMoveSpeed() => m_running ? m_runSpeed * GetRunSpeedFactor() : m_speed * GetJogSpeedFactor();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddEitr(float v) { m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr()); }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    // Eats a food: it takes one of three food slots (eating the same food again renews it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (checkWorldLevel && item.m_worldLevel < Game.m_worldLevel) return false;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        int same = m_foods.FindIndex(f => f.m_name == shared.m_name);
        // The game refuses a food that still fills a slot until it has partly worn off; this stub
        // instead accepts it at once and restarts its full burn time.
        if (same < 0 && m_foods.Count >= 3) return false;
        if (same >= 0) m_foods.RemoveAt(same);
        m_foods.Add(new Food
        {
            m_name = shared.m_name, m_item = item, m_time = shared.m_foodBurnTime,
            m_health = shared.m_food, m_stamina = shared.m_foodStamina, m_eitr = shared.m_foodEitr
        });
        if (inventory != null) inventory.RemoveOneItem(item);
        UpdateFood(0f);
        GameOut.Print("[Eat] " + name + " " + shared.m_name);
        return true;
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    // Each character gets its own copy of the effect, named like the original.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect copy = UnityEngine.Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;
    public void RemoveAllStatusEffects(bool quiet = false) { m_statusEffects.Clear(); }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            m_statusEffects[i].UpdateStatusEffect(dt);
            if (m_statusEffects[i].IsDone()) m_statusEffects.RemoveAt(i);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.m_icon != null) effects.Add(se);
    }

    // The stand-in's effects change neither regeneration nor speed; the mod's patches may.
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyStaminaRegen(ref float staminaMultiplier) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyEitrRegen(ref float eitrMultiplier) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyHealthRegen(ref float regenMultiplier) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public float m_ttl;            // seconds; 0 lasts until removed
    protected float m_time;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
    public void ResetTime() { m_time = 0f; }
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(m_ttl - m_time) + "s" : "";
    public virtual string GetTooltipString() => m_tooltip;
}

public class SE_Stats : StatusEffect
{
}

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();
    public bool m_serpentMovement;
    public float m_viewRange = 30f;
    protected internal Character m_character;
    protected bool m_alerted, m_sleeping;
    protected float m_alertedTime;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_baseAI = this;
        s_instances.Add(this);
    }

    protected virtual void OnDestroy() { s_instances.Remove(this); }

    // An alerted creature calms down 20 s after the last alarm when it has nothing to chase.
    protected virtual void Update()
    {
        if (m_alerted && !HaveTarget() && Time.time - m_alertedTime > 20f) SetAlerted(false);
    }

    public static List<BaseAI> GetAllInstances() => s_instances;
    public bool IsSleeping() => m_sleeping;
    public bool IsAlerted() => m_alerted;
    public void Alert() { SetAlerted(true); }
    protected virtual bool HaveTarget() => false;

    protected void SetAlerted(bool alert)
    {
        if (alert) m_alertedTime = Time.time;
        if (m_alerted == alert) return;
        m_alerted = alert;
        GameOut.Print("[AI] " + name + (alert ? " alerted" : " calm"));
    }

    public virtual void OnDamaged(Character attacker) { SetAlerted(true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    // Players (and tamed creatures) and monsters are enemies; passive animals are nobody's enemy.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        return (fa == Character.Faction.Players) != (fb == Character.Faction.Players);
    }

    // Walks toward the point; true once within dist of it.
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        bool arrived = delta.magnitude <= dist;
        m_character.SetMoveDir(arrived ? Vector3.zero : delta.normalized);
        m_character.SetRun(run && !arrived);
        return arrived;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_avoidLand;
    public float m_attackRange = 2f, m_attackInterval = 2f, m_attackDamage = 10f;
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private Character m_lastAttacker;
    private float m_lastHitTime = -999f, m_attackTimer, m_searchTimer;

    protected override bool HaveTarget() => m_targetCreature != null;

    // Hits back at whoever hurt it for 20 s.
    public override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        if (attacker == null || attacker == m_character) return;
        m_lastAttacker = attacker;
        m_lastHitTime = Time.time;
        if (m_targetCreature == null) m_targetCreature = attacker;
    }

    // Once a second it picks the nearest enemy in view; it walks up to its target and hits it.
    protected override void Update()
    {
        base.Update();
        if (m_character == null || m_character.IsDead() || m_sleeping) return;
        float dt = Time.deltaTime;
        m_searchTimer -= dt;
        if (m_searchTimer <= 0f)
        {
            m_searchTimer = 1f;
            if (m_targetCreature != null && !Valid(m_targetCreature)) m_targetCreature = null;
            if (m_targetCreature == null) m_targetCreature = FindEnemy();
        }
        if (m_targetCreature == null)
        {
            m_character.SetMoveDir(Vector3.zero);
            return;
        }
        SetAlerted(true);
        m_attackTimer -= dt;
        if (!MoveTo(dt, m_targetCreature.transform.position, m_attackRange, true) || m_attackTimer > 0f) return;
        m_attackTimer = m_attackInterval;
        var hit = new HitData { m_point = m_targetCreature.GetCenterPoint(), m_dir = (m_targetCreature.transform.position - transform.position).normalized };
        hit.m_damage.m_blunt = m_attackDamage;
        hit.SetAttacker(m_character);
        m_targetCreature.Damage(hit);
    }

    // An enemy in view, or whoever hurt it lately, wherever they are.
    private bool Valid(Character c) => c != null && !c.IsDead()
        && ((IsEnemy(c) && Vector3.Distance(c.transform.position, transform.position) <= m_viewRange)
            || (c == m_lastAttacker && Time.time - m_lastHitTime < 20f));

    private Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !IsEnemy(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= bestDistance) { best = c; bestDistance = d; }
        }
        return best;
    }
}

public class StaticTarget : MonoBehaviour
{
}

public class Tameable : MonoBehaviour
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    private bool m_tamed;

    public bool IsTamed() => m_tamed;

    public void Tame()
    {
        if (m_tamed) return;
        m_tamed = true;
        GameOut.Print("[Tame] " + name + " is tamed");
    }

    // Takes one of an item it eats from the user's inventory and is tamed by it.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_tamed || user == null || item == null) return false;
        if (!m_consumeItems.Exists(food => food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name)) return false;
        user.GetInventory().RemoveOneItem(item);
        Tame();
        return true;
    }
}

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Damage = 1, Blunt = 2, Slash = 4, Pierce = 8, Chop = 16, Pickaxe = 32,
        Fire = 64, Frost = 128, Lightning = 256, Poison = 512, Spirit = 1024
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // Chop and pickaxe damage only harm trees and rocks.
        public float GetTotalDamage() => m_damage + GetTotalPhysicalDamage() + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public DamageType GetMajorityDamageType()
        {
            float[] values = { m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit };
            int best = 0;
            for (int i = 1; i < values.Length; i++) if (values[i] > values[best]) best = i;
            return (DamageType)(1 << best);
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public bool m_dodgeable, m_blockable, m_ignorePVP;
    private Character m_attacker;

    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
}

// Shared printing for the game stand-in: one line each on standard output.
internal static class GameOut
{
    internal static void Print(string line) => System.Console.Out.WriteLine(line);
    internal static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    // Takes damage from a pool that starts full (hp < 0 until the first hit); true when it is empty.
    internal static bool Hurt(Component who, ref float hp, float max, float damage, HitData hit)
    {
        if (hp < 0f) hp = max;
        if (damage <= 0f || hp <= 0f) return false;
        hp = Mathf.Max(0f, hp - damage);
        Print("[Damage] " + who.name + " -" + F(damage) + " (" + hit.m_damage.GetMajorityDamageType() + ") hp " + F(hp) + "/" + F(max));
        return hp <= 0f;
    }

    // Drops what the table gives where the object stood, then removes the object.
    internal static void Break(Component who, DropTable drops)
    {
        if (drops != null) foreach (GameObject prefab in drops.GetDropList()) Spawn(prefab, who.transform.position, 1);
        Print("[Destroyed] " + who.name);
        UnityEngine.Object.Destroy(who.gameObject);
    }

    internal static void Spawn(GameObject prefab, Vector3 position, int stack)
    {
        if (prefab == null) return;
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.m_itemData.m_stack = stack;
            drop.m_itemData.m_dropPrefab = prefab;
        }
        Print("[Drop] " + prefab.name + " x" + stack);
    }
}
