// J09 folded-panel fix, J10 trash button, J13 ascended items on the enchant table, J14 enchant preview,
// J15 Epic Loot backgrounds, J16 main menu fit, J30 side panels beside the inventory.
using System.Linq;
using EpicLoot;
using Example;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Helpers build the crafting panel, items and recipe rows. The tests show the inventory and
    /// check the craft cells, their tooltips and backgrounds, the main menu's placement and the
    /// side panels' positions.
    /// </summary>
    public class InterfaceTests
    {
        // The crafting panel with the recipe icon in its holder, and the player's grid.
        static InventoryGui Crafting()
        {
            InventoryGui gui = InventoryGui.instance;
            gui.m_crafting = (RectTransform)GameObject.CreateUI("Crafting", gui.transform).transform;
            // The icon sits inside a "RecipeIcon" holder; that holder is where J15 looks for the
            // stray background.
            gui.m_recipeIcon = GameObject.CreateUI("icon", GameObject.CreateUI("RecipeIcon", gui.m_crafting).transform).AddComponent<Image>();
            gui.m_playerGrid = GameObject.CreateUI("PlayerGrid", gui.m_player).AddComponent<InventoryGrid>();
            return gui;
        }

        // Makes the item's prefab and puts one (with the data pairs) into the player's bag.
        static ItemDrop.ItemData Give(string prefab, params string[] data)
        {
            GameObject p = GameObject.CreatePrefab(prefab);
            ItemDrop.ItemData it = p.AddComponent<ItemDrop>().m_itemData;
            it.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
            it.m_dropPrefab = p;
            it = it.Clone();
            // Data is read as key and value pairs; the i + 1 bound skips a trailing key that has
            // no value.
            for (int i = 0; i + 1 < data.Length; i += 2) it.m_customData[data[i]] = data[i + 1];
            Inventory inv = Player.m_localPlayer.GetInventory();
            // The item goes into row 0 at the column equal to the current item count, so each
            // given item takes the next slot.
            inv.AddItem(it, new Vector2i(inv.NrOfItems(), 0));
            return it;
        }

        static void Row(string name, ItemDrop.ItemData item)
        {
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.name = name;
            r.m_item = item.m_dropPrefab.GetComponent<ItemDrop>();
            // The craft grid draws its cells from these rows; each recipe's item is the given
            // item's prefab.
            CraftCategories.Rows.Add(r);
        }

        /// <summary>
        /// Cells are named "recipe|item name", as the assertions spell them.
        /// </summary>
        static string[] Cells() => InventoryGui.instance.m_crafting.Find("PT_CraftGrid").Cast<Transform>().Select(t => t.name).ToArray();
        static InventoryElement Cell(string name) => InventoryGui.instance.m_crafting.Find("PT_CraftGrid/" + name).GetComponent<InventoryElement>();
        static string Tip(string name) => Cell(name).m_tooltip.m_text;

        [Fact]
        public void J09_FoldedSheetHidesTheCharacterPreview() => Sandbox.Run(() =>
        {
            World.Play();
            InventoryGui.instance.Show();
            Sheet.Folded = true;
            Engine.Run(2f);
            // Folding must hide the portrait within the run, and unfolding shows it again after
            // one step.
            Assert.False(Sheet.portrait.activeSelf);
            Sheet.Folded = false;
            Engine.Step();
            Assert.True(Sheet.portrait.activeSelf);
        });

        [Fact]
        public void J10_TrashButtonIsHiddenAndShownAgainWhenTheKeyIsTurnedOff() => Sandbox.Run(() =>
        {
            World.Play();
            InventoryGui.instance.Show();
            Engine.Run(0.3f);
            // The plate is hidden by default; turning the key off brings it back within 0.3 s.
            Assert.False(TrashMode.plate.gameObject.activeSelf);
            World.Setting<bool>("Path of Valheiman", "HideTrashButton").Value = false;
            Engine.Run(0.3f);
            Assert.True(TrashMode.plate.gameObject.activeSelf);
        });

        [Fact]
        public void J13_AscendedItemsShowOnTheEnchantTableOnly() => Sandbox.Run(() =>
        {
            World.Play();
            Crafting();
            ItemDrop.ItemData axe = Give("Axe", ItemAscension.Key, "1"), sword = Give("Sword");
            foreach (string r in new[] { "Recipe_Axe", "Recipe_Ascend_Axe", "Recipe_Disenchant_Axe", "Recipe_Enchant_Elder_Axe_2" }) Row(r, axe);
            Row("Recipe_Enchant_Eikthyr_Sword_3", sword);
            InventoryGui.instance.Show();
            // For the axe marked with ItemAscension.Key, only the Ascend and Enchant rows remain
            // and the plain and Disenchant rows drop; the sword's Enchant row stays.
            Assert.Equal(new[] { "Recipe_Ascend_Axe|$item_axe", "Recipe_Enchant_Elder_Axe_2|$item_axe", "Recipe_Enchant_Eikthyr_Sword_3|$item_sword" }, Cells());
        });

        [Fact]
        public void J14_EnchantCellsShowThePreviewAboveTheEnchantedItem() => Sandbox.Run(() =>
        {
            World.Play();
            Crafting();
            ItemDrop.ItemData sword = Give("Sword"), axe = Give("Axe");
            axe.m_quality = 2;
            Row("Recipe_Enchant_Eikthyr_Sword_3", sword);
            Row("Recipe_Enchant_Eikthyr_Axe_3", axe);
            InventoryGui.instance.Show();
            // The first {0} is filled with each bonus value, and the stock text's {0} with the
            // item's quality.
            const string head = "<color=yellow>Enchant preview: level 3</color>\n  Lightning: <color=#00FFFF>+{0}</color>\n  Attack speed: <color=#00FFFF>+{0}</color>\n\n";
            const string stock = " (quality {0})\nWeaponAttributes_Enchant: Lightning,Speed\nWeaponAttributes_Boss: Eikthyr\nWeaponAttributes_Level: 3";
            Assert.Equal(string.Format(head, 9) + "$item_sword" + string.Format(stock, 1), Tip("Recipe_Enchant_Eikthyr_Sword_3|$item_sword"));
            // Quality 2 raises the bonus by half: 9 for the quality 1 sword, 13.5 for the axe.
            Assert.Equal(string.Format(head, "13.5") + "$item_axe" + string.Format(stock, 2), Tip("Recipe_Enchant_Eikthyr_Axe_3|$item_axe"));
            // The preview lives only in the tooltip; the sword's own data stays empty.
            Assert.Empty(sword.m_customData);
        });

        [Fact]
        public void J14_OneLinePerBossAttributeFromTheBossItemOrTheMap() => Sandbox.Run(() =>
        {
            World.Play();
            Crafting();
            ItemDrop.ItemData sword = Give("Sword"), staff = Give("StaffSkeleton");
            // A trophy in the bag carries three attributes, so the Eikthyr preview lists Frost
            // too, not just Lightning and Speed, and the stock line names all three.
            Give("TrophyEikthyr", "WeaponAttributes_Attributes", "Lightning,Speed,Frost");
            Row("Recipe_Enchant_Eikthyr_Sword_1", sword);
            Row("Recipe_Enchant_Elder_StaffSkeleton_9", staff);
            Row("Recipe_Sword", sword);
            InventoryGui.instance.Show();
            string[] lines = Tip("Recipe_Enchant_Eikthyr_Sword_1|$item_sword").Split('\n');
            Assert.Equal(new[] { "  Lightning: <color=#00FFFF>+2</color>", "  Attack speed: <color=#00FFFF>+2</color>", "  Frost: <color=#00FFFF>+2</color>" },
                lines.Where(l => l.Contains("#00FFFF")));
            Assert.Contains("WeaponAttributes_Enchant: Lightning,Speed,Frost", lines);
            string staffTip = Tip("Recipe_Enchant_Elder_StaffSkeleton_9|$item_staffskeleton");
            // The recipe ends in 9, yet the header shows level 5.
            Assert.StartsWith("<color=yellow>Enchant preview: level 5</color>\n  Poison (summons): <color=#00FFFF>+30</color>\n\n", staffTip);
            // A recipe that is not an enchant keeps the plain item name as its tooltip.
            Assert.Equal("$item_sword", Tip("Recipe_Sword|$item_sword"));
        });

        [Fact]
        public void J15_MagicCellsGetTheirBackgroundAndTheStrayOneHidesBesideTheGrid() => Sandbox.Run(() =>
        {
            World.Play();
            InventoryGui gui = Crafting();
            ItemDrop.ItemData sword = Give("Sword", API.RarityKey, "Epic"), axe = Give("Axe");
            Row("Recipe_Sword", sword);
            Row("Recipe_Axe", axe);
            gui.Show();
            // The Epic sword's cell gets an active background; the plain axe's cell has none at
            // all.
            Assert.True(Cell("Recipe_Sword|$item_sword").transform.Find("magicItemIconBG").gameObject.activeSelf);
            Assert.Null(Cell("Recipe_Axe|$item_axe").transform.Find("magicItemIconBG"));

            // Selecting the sword recipe fills the recipe icon. Its background must stay hidden
            // while the craft grid shows and come back once the grid is hidden.
            gui.m_selectedRecipe = new System.Collections.Generic.KeyValuePair<Recipe, ItemDrop.ItemData>(CraftCategories.Rows[0], sword);
            Engine.Step();
            GameObject bg = gui.m_recipeIcon.transform.parent.Find("magicItemIconBG").gameObject;
            Assert.False(bg.activeSelf);
            gui.m_crafting.Find("PT_CraftGrid").gameObject.SetActive(false);
            Engine.Step();
            Assert.True(bg.activeSelf);
        });

        static float[] Span(FejdStartup menu)
        {
            var c = new Vector3[4];
            // GetWorldCorners puts bottom-left at index 0 and top-left at index 1, so the min and
            // max span every button's bottom and top.
            var ys = menu.m_menuList.GetComponentsInChildren<Button>().SelectMany(b => { ((RectTransform)b.transform).GetWorldCorners(c); return new[] { c[0].y, c[1].y }; });
            return new[] { ys.Min(), ys.Max() };
        }

        [Fact]
        public void J16_MenuBelowTheScreenIsLiftedOntoIt() => Sandbox.Run(() =>
        {
            World.Start();
            FejdStartup menu = Host.OpenMainMenu(12);
            Engine.Run(2f);
            // The lowest button ends at 3% of the screen height.
            Assert.Equal(Screen.height * 0.03f, Span(menu)[0], 2);
        });

        [Fact]
        public void J16_LiftedOnlyByWhatIsNeededAndCappedByTheRoomAbove() => Sandbox.Run(() =>
        {
            World.Start();
            FejdStartup menu = Host.OpenMainMenu(6);
            Vector3 at = menu.m_menuList.transform.position;
            Engine.Run(2f);
            // A menu already on screen is not moved.
            Assert.Equal(at, menu.m_menuList.transform.position);

            Object.Destroy(menu.gameObject);
            menu = Host.OpenMainMenu(30);
            Engine.Run(2f);
            // A menu too tall for the screen is raised only until its top reaches 97%, so its
            // bottom stays below zero and one warning line is logged.
            Assert.Equal(Screen.height * 0.97f, Span(menu)[1], 2);
            Assert.True(Span(menu)[0] < 0f);
            Assert.Equal(1, World.Count("lowest button is still"));
        });

        // A panel right of the inventory frame (x 200..800, y 300..700), its top at the given height.
        static RectTransform Panel(string name, Transform parent, float w, float h, float top)
        {
            var rt = (RectTransform)GameObject.CreateUI(name, parent).transform;
            rt.sizeDelta = new Vector2(w, h);
            // The left edge sits at 810, 10 units right of the frame's right edge at 800; Top
            // below assumes a centred pivot.
            rt.position = new Vector3(810 + w / 2, top - h / 2, 0);
            rt.gameObject.AddComponent<Image>();
            return rt;
        }

        static InventoryGui Frame()
        {
            InventoryGui gui = InventoryGui.instance;
            // Centre 500,500 and size 600 by 400 put the frame at x 200 to 800 and y 300 to 700.
            gui.m_player.position = new Vector3(500, 500, 0);
            gui.m_player.sizeDelta = new Vector2(600, 400);
            return gui;
        }

        static float Top(RectTransform rt) => rt.position.y + rt.sizeDelta.y / 2;

        [Fact]
        public void J30_SidePanelsAreStackedFromTheTopOfTheInventory() => Sandbox.Run(() =>
        {
            World.Play();
            InventoryGui gui = Frame();
            RectTransform armor = Panel("Armor", gui.transform, 150, 100, 650), weight = Panel("Weight", gui.m_player, 100, 80, 540),
                mod = Panel("ModButton", gui.transform, 60, 60, 400);
            gui.Show();
            Engine.Run(1.5f);
            // Stacked in order from the frame top at 700 with a gap that fits 8: armor spans 700
            // to 600, weight 592 to 512, and mod starts at 504.
            Assert.Equal(new[] { 700f, 592f, 504f }, new[] { Top(armor), Top(weight), Top(mod) });
        });

        [Fact]
        public void J30_TallPanelsFirstAndGapsShrunkEvenlyToFit() => Sandbox.Run(() =>
        {
            World.Play("Inventory/SidePanelGap=30");
            InventoryGui gui = Frame();
            RectTransform small = Panel("Small", gui.transform, 80, 100, 690), big = Panel("Big", gui.transform, 200, 150, 600),
                mid = Panel("Mid", gui.m_player, 120, 120, 420);
            gui.Show();
            Engine.Run(1.5f);
            // Tallest first, and 150 + 120 + 100 = 370 leaves 30 of the 400 height, so the two
            // gaps of 30 shrink to 15 each: big spans 700 to 550, mid 535 to 415, small 400 to
            // 300.
            Assert.Equal(new[] { 700f, 535f, 400f }, new[] { Top(big), Top(mid), Top(small) });
        });
    }
}
