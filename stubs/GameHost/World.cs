// The host's world: it does what the game and BepInEx do around the plug-in, with the
// stand-ins. Program.cs drives it from standard input; the tests use it directly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

namespace GameHost
{
    public sealed class World
    {
        public const float FrameTime = 0.05f; // 20 frames per second of simulated time

        // Options: --data DIR, --port N, --connect HOST:PORT, --name NAME, --admin NAME, --seed N.
        public string DataDir = "data", Connect, Name = "Player", Admin;
        public int Port, Seed; // Port 0: a server that does not listen

        public Player Player;
        public Character Wild, Tame;
        public TreeBase Tree;
        public TreeLog Log;
        public Piece Built;
        public Pickable Pickable;
        public CraftingStation Workbench;
        public BaseUnityPlugin Plugin;
        public bool Closed { get; private set; }
        private GameObject roof, fire;

        // The vanilla items the mod names: its recipe materials and trophies.
        private static readonly string[] Materials = { "Wood", "Resin", "FineWood", "ElderBark", "Guck", "Flint", "TrollHide", "LoxPelt",
            "BlackMetal", "YggdrasilWood", "Eitr", "Ashwood", "FlametalNew", "SerpentScale", "Chitin" };
        private static readonly string[] Trophies = { "TrophyWolf", "TrophyFenring", "TrophyAbomination", "TrophyWraith", "TrophyBoar", "TrophyDeer",
            "TrophyFrostTroll", "TrophyGreydwarfBrute", "TrophyLox", "TrophyGoblinBrute", "TrophyGjall", "TrophySeekerBrute", "TrophyMorgen",
            "TrophyFallenValkyrie", "TrophySerpent" };

        public World(params string[] args)
        {
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException("missing value for " + args[i]);
                switch (args[i])
                {
                    case "--data": DataDir = value; break;
                    case "--port": Port = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--connect": Connect = value; break;
                    case "--name": Name = value; break;
                    case "--admin": Admin = value; break;
                    case "--seed": Seed = int.Parse(value, CultureInfo.InvariantCulture); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            EngineLoop.Reset();
            Terminal.commands.Clear(); // a fresh game knows no mod's commands or items yet
            ItemManager.Instance.Items.Clear();
            ItemManager.Instance.Recipes.Clear();
            Paths.ConfigPath = Path.Combine(DataDir, "BepInEx", "config");
            PlayerPrefs.FilePath = Path.Combine(DataDir, "PlayerPrefs.txt");
            UnityEngine.Random.InitState(Seed);
            GameObject main = new GameObject("_GameMain", typeof(Game), typeof(ZNet), typeof(ZoneSystem), typeof(EnvMan));
            ObjectDB menuDb = Build(main);
            LoadPlugin();
            // The game scene's ObjectDB wakes and takes over the menu's items, as when a world is entered.
            main.AddComponent<ObjectDB>().CopyOtherDB(menuDb);
            UnityEngine.Object.DestroyImmediate(menuDb.gameObject);
            Network(main.GetComponent<ZNet>());
            Frame(); // the world is running before the player can type
        }

        private ObjectDB Build(GameObject main)
        {
            ZNet znet = main.GetComponent<ZNet>();
            znet.m_isServer = Connect == null;
            if (Admin != null) znet.m_adminList.Add(Admin);
            main.GetComponent<ZoneSystem>().m_waterLevel = -30f; // the ground lies at 0, above the sea
            new WorldGenerator { m_height = 0f, m_biome = Heightmap.Biome.Meadows };
            EnvMan env = main.GetComponent<EnvMan>();
            env.m_dirLight = new GameObject("Directional Light").AddComponent<Light>();
            env.m_dirLight.type = LightType.Directional;
            foreach ((string name, bool wet, bool cold, float wind) in new[] { ("ThunderStorm", true, false, 0.9f), ("Rain", true, false, 0.5f),
                ("SwampRain", true, false, 0.3f), ("Misty", false, false, 0.2f), ("Twilight_Clear", false, false, 0.2f), ("Clear", false, false, 0.2f),
                ("Ashlands_RainCinder", false, false, 0.6f), ("SnowStorm", false, true, 0.9f) })
                env.m_environments.Add(new EnvSetup { m_name = name, m_isWet = wet, m_isCold = cold, m_isFreezing = cold, m_windMin = wind * 0.5f, m_windMax = wind });
            env.m_worldEnvironment = "Clear";
            new GameObject("Main Camera", typeof(Camera)).transform.position = new Vector3(0f, 2f, -4f);
            new GameObject("GUI", typeof(RectTransform), typeof(Hud), typeof(MessageHud), typeof(InventoryGui), typeof(Console));

            // The menu's ObjectDB with the item prefabs (kept out of sight under an inactive holder).
            ObjectDB db = new GameObject("ObjectDB (menu)").AddComponent<ObjectDB>();
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            GameObject Item(string name, ItemType type, int stack, Action<ItemDrop.ItemData.SharedData> set = null)
            {
                var go = new GameObject(name, typeof(ItemDrop));
                go.transform.SetParent(prefabs.transform, false);
                ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                s.m_name = "$item_" + name.ToLowerInvariant();
                s.m_itemType = type;
                s.m_maxStackSize = stack;
                set?.Invoke(s);
                db.m_items.Add(go);
                return go;
            }
            foreach (string name in Materials) Item(name, ItemType.Material, 50);
            foreach (string name in Trophies) Item(name, ItemType.Trophy, 20);
            GameObject torch = Item("Torch", ItemType.Torch, 1, s => { s.m_useDurability = true; s.m_maxDurability = 400f; s.m_durabilityDrain = 0.5f; s.m_damages.m_fire = 15f; });
            SE_Stats demister = ScriptableObject.CreateInstance<SE_Stats>();
            demister.name = "Demister";
            demister.m_name = "$se_demister_name";
            demister.m_icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), default, 100f);
            Item("Demister", ItemType.Utility, 1, s => s.m_equipStatusEffect = demister);
            Item("CookedMeat", ItemType.Consumable, 20, s => { s.m_food = 30f; s.m_foodStamina = 10f; s.m_foodRegen = 2f; s.m_foodBurnTime = 1200f; });
            Item("MeadTasty", ItemType.Consumable, 10, s => { s.m_foodStamina = 5f; s.m_foodBurnTime = 600f; });
            // Blank placeholders of the game's art the mod asks for by name.
            var meteor = new GameObject("projectile_meteor", typeof(Projectile));
            var visual = new GameObject("visual");
            var impact = new GameObject("fx_meteor_hit");
            meteor.transform.SetParent(prefabs.transform, false);
            impact.transform.SetParent(prefabs.transform, false);
            visual.transform.SetParent(meteor.transform, false);
            Projectile projectile = meteor.GetComponent<Projectile>();
            projectile.m_visual = visual;
            projectile.m_gravity = 5f;
            projectile.m_hitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = impact } };
            AssetManager.Instance.AddAsset(meteor);
            foreach (string name in new[] { "dust_particle", "slowwispysmoke_nearfade" })
                AssetManager.Instance.AddAsset(new Material(Shader.Find("Particles/Standard Unlit")) { name = name, mainTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) });
            // The vanilla torch is made by hand (no station), from wood and resin.
            Recipe torchRecipe = ScriptableObject.CreateInstance<Recipe>();
            torchRecipe.name = "Recipe_Torch";
            torchRecipe.m_item = torch.GetComponent<ItemDrop>();
            torchRecipe.m_resources = new[] { Requirement(db, "Wood", 1), Requirement(db, "Resin", 1) };
            db.m_recipes.Add(torchRecipe);

            // The ground, the local player at the origin with a Torch, and around them the things the events touch.
            Spawn("Terrain", 0f, 0f, "terrain", new Vector3(2000f, 1f, 2000f), typeof(Heightmap)).GetComponent<Collider>().center = new Vector3(0f, -0.5f, 0f);
            Player = Spawn("Player", 0f, 0f, "character", new Vector3(0.6f, 1.8f, 0.6f), typeof(ZNetView), typeof(Player)).GetComponent<Player>();
            Player.SetPlayerID((uint)Name.GetStableHashCode(), Name);
            Player.GetInventory().AddItem(torch, 1);
            Wild = Creature("Boar", 6f, 3f, Character.Faction.AnimalsVeg);
            Tame = Creature("Wolf", -4f, 4f, Character.Faction.ForestMonsters);
            Tame.gameObject.AddComponent<Tameable>().Tame();
            Workbench = Spawn("piece_workbench", -3f, -2f, "piece", new Vector3(1.5f, 1f, 1f), typeof(Piece), typeof(CraftingStation)).GetComponent<CraftingStation>();
            Workbench.GetComponent<Piece>().SetCreator(Player.GetPlayerID());
            Built = Spawn("wood_wall", 0f, -6f, "piece", new Vector3(2f, 2f, 0.2f), typeof(ZNetView), typeof(Piece), typeof(WearNTear)).GetComponent<Piece>();
            Built.SetCreator(Player.GetPlayerID());
            Plant();
            Log = Spawn("Beech_log", -5f, -5f, "Default", new Vector3(4f, 0.6f, 0.6f), typeof(ZNetView), typeof(TreeLog)).GetComponent<TreeLog>();
            Log.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = db.GetItemPrefab("Wood"), m_stackMin = 2, m_stackMax = 3 });
            return db;
        }

        // A server listens on 127.0.0.1:Port when --port is given; a client joins HOST:PORT.
        private void Network(ZNet znet)
        {
            try
            {
                if (Connect != null)
                {
                    int colon = Connect.LastIndexOf(':');
                    if (colon < 0) throw new FormatException("--connect needs HOST:PORT");
                    znet.Connect(Connect.Substring(0, colon), int.Parse(Connect.Substring(colon + 1), CultureInfo.InvariantCulture));
                }
                else if (Port > 0) znet.StartServer(Port);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Say("[ZNet] cannot " + (Connect != null ? "connect to " + Connect : "listen on port " + Port) + ": " + ex.Message);
            }
        }

        private static Piece.Requirement Requirement(ObjectDB db, string item, int amount) =>
            new Piece.Requirement { m_resItem = db.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = amount };

        private static GameObject Spawn(string name, float x, float z, string layer, Vector3 size, params Type[] components)
        {
            var go = new GameObject(name, components) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = new Vector3(x, 0f, z);
            Collider collider = go.AddComponent<Collider>();
            collider.size = size;
            collider.center = new Vector3(0f, size.y * 0.5f, 0f);
            return go;
        }

        // A creature is made as the game spawns one, from a prefab, so its Awakes see all its components.
        private static Character Creature(string name, float x, float z, Character.Faction faction)
        {
            GameObject prefab = Spawn(name, x, z, "character", new Vector3(1f, 1f, 1.4f), typeof(ZNetView), typeof(Character), typeof(MonsterAI));
            prefab.GetComponent<Character>().m_faction = faction;
            prefab.GetComponent<MonsterAI>().m_attackDamage = 2f; // small Meadows creatures: the player here does not fight back
            prefab.GetComponent<MonsterAI>().m_viewRange = 5f;    // grazing: they notice only who comes close (or hits them)
            GameObject go = UnityEngine.Object.Instantiate(prefab);
            UnityEngine.Object.DestroyImmediate(prefab);
            go.name = name;
            return go.GetComponent<Character>();
        }

        // A tree and a pickable near the player (again, once the last ones were harvested).
        private void Plant()
        {
            GameObject wood = ObjectDB.instance.GetItemPrefab("Wood"), flint = ObjectDB.instance.GetItemPrefab("Flint");
            if (Tree == null)
            {
                Tree = Spawn("Beech1", 5f, -4f, "Default", new Vector3(1f, 8f, 1f), typeof(ZNetView), typeof(TreeBase)).GetComponent<TreeBase>();
                Tree.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = wood, m_stackMin = 2, m_stackMax = 3 });
            }
            if (Pickable == null)
            {
                Pickable = Spawn("Pickable_Flint", 2f, 4f, "Default", new Vector3(0.5f, 0.3f, 0.5f), typeof(Pickable)).GetComponent<Pickable>();
                Pickable.m_itemPrefab = flint;
            }
        }

        // Loads the plug-in as BepInEx does, then lets Jotunn announce the game's prefabs.
        private void LoadPlugin()
        {
            Type type = Assembly.Load("WorldCataclysms").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        public void Frame() => EngineLoop.Step(FrameTime);

        public void Wait(float seconds)
        {
            for (int n = Mathf.RoundToInt(seconds / FrameTime); n > 0 && !Closed; n--) Frame();
        }

        // The game closes: every object is destroyed (which unloads the plug-in) and PlayerPrefs are written.
        public void Quit()
        {
            if (Closed) return;
            Closed = true;
            EngineLoop.Reset();
            PlayerPrefs.Save();
        }

        private static void Say(string text) => System.Console.Out.WriteLine(text);
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        // Runs one typed line (the README lists them); anything the host does not know goes to the game console.
        public void Line(string line)
        {
            string[] w = line.Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || Closed) return;
            string arg = w.Length > 1 ? w[1].Trim() : "";
            try
            {
                Run(w[0].ToLowerInvariant(), arg, line);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                Say("[Host] cannot run '" + line.Trim() + "': " + ex.Message);
            }
        }

        private void Run(string word, string arg, string line)
        {
            switch (word)
            {
                case "wait": Wait(float.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "biome": WorldGenerator.instance.m_biome = Enum.Parse<Heightmap.Biome>(arg, true); break;
                case "day": EnvMan.instance.m_day = int.Parse(arg, CultureInfo.InvariantCulture); break;
                case "setkey": ZoneSystem.instance.SetGlobalKey(arg); break;
                case "removekey": ZoneSystem.instance.RemoveGlobalKey(arg); break;
                case "roof": Roof(arg == "on"); break;
                case "fire": Fire(arg == "on"); break;
                case "run": Player.SetRun(arg == "on"); break;
                case "give": Give(arg); break;
                case "equip": Equip(arg); break;
                case "craft": Craft(arg); break;
                case "eat": Eat(arg); break;
                case "hit": Hit(); break;
                case "harvest": Harvest(); break;
                case "die": Player.SetHealth(0f); Player.OnDeath(); break;
                case "repair": Repair(arg); break;
                case "player": ShowPlayer(); break;
                case "hud": ShowHud(); break;
                case "scene": foreach (GameObject go in EngineLoop.Objects) if (go.transform.parent == null) ShowTree(go, ""); break;
                case "quit": Quit(); break;
                default: if (Console.instance != null) Console.instance.TryRunCommand(line); break;
            }
        }

        // A player-built roof above the player's head, which roof checks find by casting upwards.
        private void Roof(bool on)
        {
            if (roof != null) UnityEngine.Object.DestroyImmediate(roof);
            roof = null;
            if (!on) return;
            roof = Spawn("wood_roof", 0f, 0f, "piece", new Vector3(4f, 0.2f, 4f), typeof(ZNetView), typeof(Piece), typeof(WearNTear));
            roof.transform.position = new Vector3(0f, 2.6f, 0f);
            roof.GetComponent<Piece>().SetCreator(Player.GetPlayerID());
        }

        // A fire beside the player; the player's own update notices it (its near-fire timer).
        private void Fire(bool on)
        {
            if (fire != null) UnityEngine.Object.DestroyImmediate(fire);
            fire = on ? Spawn("fire_pit", 1.5f, 0f, "piece", new Vector3(1f, 0.5f, 1f), typeof(Piece)) : null;
            if (on) fire.GetComponent<Piece>().SetCreator(Player.GetPlayerID());
            Player.m_nearFire = on;
        }

        private ItemDrop.ItemData Find(string name) => Player.GetInventory().GetAllItems().Find(i =>
            (i.m_dropPrefab != null && i.m_dropPrefab.name == name) || i.m_shared.m_name == name);

        private ItemDrop.ItemData Have(string name)
        {
            ItemDrop.ItemData item = Find(name);
            if (item == null) Say("[Host] no " + name + " in the inventory");
            return item;
        }

        private void Give(string arg)
        {
            string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            GameObject prefab = p.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(p[0]) : null;
            int amount = p.Length > 1 ? int.Parse(p[1], CultureInfo.InvariantCulture) : 1;
            if (prefab == null) Say("[Host] unknown item " + arg);
            else if (Player.GetInventory().AddItem(prefab, amount) != null) Say("[Give] " + Player.name + " " + prefab.name + " x" + amount);
        }

        private void Equip(string name)
        {
            ItemDrop.ItemData item = Have(name);
            if (item != null && !Player.EquipItem(item)) Say("[Host] " + name + " cannot be equipped");
        }

        private void Eat(string name)
        {
            ItemDrop.ItemData item = Have(name);
            if (item != null && !Player.ConsumeItem(Player.GetInventory(), item)) Say("[Host] " + name + " cannot be eaten now");
        }

        // Crafts at the workbench from the first of the item's recipes whose requirements the inventory
        // holds; an item of it already owned below its top quality is upgraded instead.
        private void Craft(string name)
        {
            Inventory inv = Player.GetInventory();
            List<Recipe> recipes = ObjectDB.instance.m_recipes.FindAll(r => r != null && r.m_item != null && r.m_item.name == name
                && (r.m_craftingStation == null || r.m_craftingStation.name == Workbench.name));
            ItemDrop.ItemData owned = Find(name);
            int quality = owned != null && owned.m_quality < owned.m_shared.m_maxQuality ? owned.m_quality + 1 : 1;
            int Amount(Piece.Requirement r) => quality == 1 ? r.m_amount : r.m_amountPerLevel * (quality - 1);
            // Unlike the game, no station level is checked: Valheim allows quality N only at a
            // station of high enough level, while here any matching recipe without a station or
            // for the workbench is used. The costs follow the game's rule: quality 1 takes
            // m_amount, and an upgrade to quality 3 takes m_amountPerLevel × 2.
            Recipe recipe = recipes.Find(r => r.m_resources.All(q => inv.CountItems(q.m_resItem.m_itemData.m_shared.m_name) >= Amount(q)));
            if (recipe == null)
            {
                Say("[Craft] " + name + (recipes.Count == 0 ? ": no recipe" : ": missing " + string.Join(", ", recipes[0].m_resources.Select(q => Amount(q) + " " + q.m_resItem.name))));
                return;
            }
            foreach (Piece.Requirement q in recipe.m_resources) inv.RemoveItem(q.m_resItem.m_itemData.m_shared.m_name, Amount(q));
            if (quality > 1)
            {
                owned.m_quality = quality;
                owned.m_durability = owned.GetMaxDurability();
            }
            else inv.AddItem(recipe.m_item.gameObject, recipe.m_amount);
            Say("[Craft] " + Player.name + " " + name + " quality " + quality);
        }

        private void Repair(string name)
        {
            ItemDrop.ItemData item = Have(name);
            if (item == null) return;
            Player.SetCraftingStation(Workbench);
            bool ok = InventoryGui.instance.CanRepair(item);
            Player.SetCraftingStation(null);
            float before = item.m_durability;
            if (ok) item.m_durability = item.GetMaxDurability();
            Say("[Repair] " + name + (ok ? " repaired, durability " + F(before) + " -> " + F(item.m_durability) : " cannot be repaired here"));
        }

        private HitData HitFrom(Component target)
        {
            var hit = new HitData { m_point = target.transform.position + Vector3.up, m_dir = (target.transform.position - Player.transform.position).normalized, m_backstabBonus = 3f };
            hit.SetAttacker(Player);
            return hit;
        }

        private void Hit()
        {
            if (Wild == null || Wild.IsDead())
            {
                Say("[Host] the creature is gone");
                return;
            }
            HitData hit = HitFrom(Wild);
            hit.m_damage.m_slash = 10f;
            Wild.Damage(hit);
        }

        // Picks the pickable and fells the tree (both grow again for the next harvest).
        private void Harvest()
        {
            Plant();
            Pickable.Interact(Player, false, false);
            UnityEngine.Object.Destroy(Pickable.gameObject);
            HitData hit = HitFrom(Tree);
            hit.m_damage.m_chop = 1000f;
            Tree.Damage(hit);
        }

        private void ShowPlayer()
        {
            Player p = Player;
            Say("[Player] health " + F(p.GetHealth()) + "/" + F(p.GetMaxHealth()) + " stamina " + F(p.GetStamina()) + "/" + F(p.GetMaxStamina())
                + " eitr " + F(p.GetEitr()) + "/" + F(p.GetMaxEitr()) + " carry " + F(p.GetMaxCarryWeight()) + " comfort " + p.GetComfortLevel()
                + " run " + F(p.GetRunSpeedFactor()) + " speed " + F(SpeedFactor(p)));
        }

        // What the status effects (and the mod's patches of them) make of the player's base speed.
        private static float SpeedFactor(Player p)
        {
            float speed = 1f;
            p.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            return speed;
        }

        // The status-effect bar (name, icon text, tooltip), then every visible HUD text (debuff rows, status list).
        private void ShowHud()
        {
            var effects = new List<StatusEffect>();
            Player.GetSEMan().GetHUDStatusEffects(effects);
            foreach (StatusEffect se in effects)
                Say("[HUD] " + (string.IsNullOrEmpty(se.m_name) ? se.name : se.m_name) + " | " + se.GetIconText() + " | " + se.GetTooltipString().Replace("\n", " / "));
            foreach (GameObject go in EngineLoop.Objects)
            {
                if (!go.activeInHierarchy) continue;
                Text text = go.GetComponent<Text>();
                TMPro.TMP_Text tmp = go.GetComponent<TMPro.TMP_Text>();
                string s = text != null && text.enabled ? text.text : tmp != null && tmp.enabled ? tmp.text : null;
                if (!string.IsNullOrEmpty(s)) Say("[HUD] " + go.name + ": " + s.Replace("\n", " / "));
            }
        }

        // Live GameObjects as a tree; an inactive one is shown but not opened.
        private static void ShowTree(GameObject go, string indent)
        {
            Say("[Scene] " + indent + go.name + (go.activeSelf ? "" : " (inactive)"));
            if (!go.activeSelf) return;
            for (int i = 0; i < go.transform.childCount; i++) ShowTree(go.transform.GetChild(i).gameObject, indent + "  ");
        }
    }
}
