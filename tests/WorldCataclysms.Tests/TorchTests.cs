using System.Linq;
using UnityEngine;
using WorldCataclysms.Core;
using WorldCataclysms.Events;
using Xunit;

namespace WorldCataclysms.Tests
{
    // The apex torches, protection; then the protection and repair rules.
    public class TorchTests
    {
        private static ItemDrop.ItemData Item(ModFixture host, string prefab) =>
            host.World.Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);

        // Eight torches and their recipes; crafting takes the materials; upgrades to quality 4; a worn one is repaired.
        [Fact]
        public void ApexTorchesAreRegisteredCraftedUpgradedAndRepaired()
        {
            using var host = new ModFixture();
            ObjectDB db = ObjectDB.instance;
            string[] torches = { CataclysmItems.TorchBlizzard, CataclysmItems.TorchSwamp, CataclysmItems.TorchMeadows, CataclysmItems.TorchForest,
                CataclysmItems.TorchPlains, CataclysmItems.TorchMistlands, CataclysmItems.TorchAshlands, CataclysmItems.TorchOcean };
            Assert.All(torches, t => Assert.Equal(4, db.GetItemPrefab(t).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality));
            Recipe[] recipes = db.m_recipes.Where(r => r.m_item.name.StartsWith("WC_Torch_")).ToArray();
            Assert.Equal(15, recipes.Length); // all but the ocean torch have a second recipe
            Assert.All(recipes, r => Assert.Same(host.World.Workbench, r.m_craftingStation));
            Assert.All(recipes, r => Assert.Same(host.World.Workbench, r.m_repairStation));

            Assert.Contains("[Craft] WC_Torch_Plains: missing 1 TrophyLox, 5 FineWood, 4 LoxPelt", host.Line("craft WC_Torch_Plains"));
            // Quality 1, then 2 to 4 at AmountPerLevel times the level reached minus one.
            string output = host.Line("give TrophyLox 7", "give FineWood 23", "give LoxPelt 16",
                "craft WC_Torch_Plains", "craft WC_Torch_Plains", "craft WC_Torch_Plains", "craft WC_Torch_Plains");
            Assert.Contains("[Craft] Player WC_Torch_Plains quality 4", output);
            ItemDrop.ItemData torch = Item(host, "WC_Torch_Plains");
            Assert.Equal("Antorcha de Pelaje de Lox Ápex", torch.m_shared.m_name);
            Assert.Equal(3400f, torch.m_durability); // 400 of the vanilla torch + 3 x 1000
            Assert.Equal(0, host.World.Player.GetInventory().CountItems("$item_finewood") + host.World.Player.GetInventory().CountItems("$item_loxpelt"));

            // A lit torch wears while equipped; the workbench repairs it.
            output = host.Line("equip WC_Torch_Plains", "wait 10", "repair WC_Torch_Plains");
            Assert.Matches(@"\[Repair\] WC_Torch_Plains repaired, durability 3395[.\d]* -> 3400", output);
        }

        // The event's apex torch protects fully and lifts the penalties; a Wisp mitigates.
        [Fact]
        public void EquippedTorchesProtectDuringTheirEvent()
        {
            using var host = new ModFixture();
            string wisp = host.Line("give WC_Torch_Plains", "give Demister", "equip Demister", "wc start DustStorm", "wait 65", "wc exposure");
            Assert.Contains("protección=MITIGADO (WISP)", wisp);
            Assert.Contains("fuente=Wisp equipado y activo: Demister", wisp);
            string apex = host.Line("equip WC_Torch_Plains", "wait 2", "wc exposure");
            Assert.Contains("penalización=Ninguna (Ápex: antorcha equipada); fase=Active; protección=PROTEGIDO (ÁPEX: ANTORCHA EQUIPADA); movimiento x1.08", apex);
            Assert.Contains("fuente=antorcha equipada: WC_Torch_Plains", apex);
        }

        // Full protection only from the event's own torch, equipped, lit and of the world level; partial from a
        // Wisp (not against the aurora) and from a vanilla torch in a blizzard.
        [Fact]
        public void ProtectionRules()
        {
            using var host = new ModFixture();
            Player p = host.World.Player;
            bool Full(WorldEventType type, out bool partial) => CataclysmItems.HasApexProtection(type, p, out partial);
            host.Line("give WC_Torch_Swamp", "give Demister", "wait 1");
            Assert.False(Full(WorldEventType.ToxicFog, out bool partial) || partial); // stowed

            host.Line("equip WC_Torch_Swamp", "wait 1");
            Assert.True(Full(WorldEventType.ToxicFog, out partial) && !partial);
            Assert.False(Full(WorldEventType.DustStorm, out partial) || partial);
            Game.m_worldLevel = 1;
            host.Line("wait 1");
            bool belowWorldLevel = Full(WorldEventType.ToxicFog, out _);
            Game.m_worldLevel = 0;
            Assert.False(belowWorldLevel);
            Item(host, "WC_Torch_Swamp").m_durability = 0.2f;
            Assert.Contains("[Unequip] Player Antorcha Miasmática de Abominación", host.Line("wait 1")); // burnt out
            Assert.False(Full(WorldEventType.ToxicFog, out _));

            host.Line("equip Torch", "wait 1");
            Assert.False(Full(WorldEventType.Blizzard, out partial));
            Assert.True(partial);
            Assert.False(Full(WorldEventType.DustStorm, out partial) || partial);

            host.Line("equip Demister", "wait 1");
            Assert.False(Full(WorldEventType.DustStorm, out partial));
            Assert.True(partial);
            Assert.False(Full(WorldEventType.MagicalAurora, out partial) || partial);
        }

        // A torch is repairable at its recipe's station (the workbench, also for the vanilla torch, whose recipe has
        // none), and at any other station only when worn; other items keep the game's rule.
        [Fact]
        public void RepairRules()
        {
            using var host = new ModFixture();
            Player p = host.World.Player;
            CraftingStation forge = new GameObject("forge", typeof(CraftingStation)).GetComponent<CraftingStation>();
            bool CanRepairAt(CraftingStation station, ItemDrop.ItemData item)
            {
                p.SetCraftingStation(station);
                bool ok = InventoryGui.instance.CanRepair(item);
                p.SetCraftingStation(null);
                return ok;
            }
            host.Line("give WC_Torch_Meadows", "give Demister");
            ItemDrop.ItemData vanilla = Item(host, "Torch"), apex = Item(host, "WC_Torch_Meadows"), wisp = Item(host, "Demister");
            Assert.True(CanRepairAt(host.World.Workbench, vanilla));
            Assert.True(CanRepairAt(host.World.Workbench, apex));
            Assert.False(CanRepairAt(forge, apex));
            apex.m_durability -= 10f;
            vanilla.m_durability -= 10f;
            Assert.True(CanRepairAt(forge, apex));
            Assert.True(CanRepairAt(forge, vanilla));
            Assert.False(CanRepairAt(null, apex));
            wisp.m_durability -= 10f;
            Assert.False(CanRepairAt(forge, wisp));
        }
    }
}
