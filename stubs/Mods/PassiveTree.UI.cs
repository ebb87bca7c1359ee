// Stand-in for Path of Valheiman's interface parts: the equipment sheet with its static folded state and
// character preview (Gear.Sheet), the trash button beside the inventory (UI.TrashMode), the rule that keeps
// ascended (branded) items off every crafting row but their own ascension (Loot.ItemAscension), and the
// craft grid it builds under the crafting panel when the inventory opens (UI.CraftCategories).
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gear
{
    /// <summary>The equipment window: folded to a narrow panel or open; the character preview belongs to the open one.</summary>
    public static class Sheet
    {
        public static bool Folded { get; set; }
        public static GameObject portrait;
    }
}

namespace PassiveTree.Loot
{
    public static class ItemAscension
    {
        public const string Key = "pt.ascended";

        public class Pair
        {
            public Recipe Recipe { get; }
            public ItemDrop.ItemData ItemData { get; }
            public Pair(Recipe recipe, ItemDrop.ItemData item) { Recipe = recipe; ItemData = item; }
        }

        /// <summary>Whether the item may show in the recipe's row: an ascended item only in its ascension upgrade.</summary>
        public static bool Pairs(Recipe recipe, ItemDrop.ItemData item) =>
            !item.m_customData.ContainsKey(Key) || recipe.name.StartsWith("Recipe_Ascend_");

        /// <summary>The rows' recipes, each with the bag's items it makes or upgrades and that pair with it.</summary>
        public static List<Pair> List(IEnumerable<Recipe> recipes, Inventory inventory)
        {
            var pairs = new List<Pair>();
            foreach (Recipe r in recipes)
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    if (r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name && Pairs(r, item))
                        pairs.Add(new Pair(r, item));
            return pairs;
        }
    }
}

namespace PassiveTree.UI
{
    /// <summary>The "Delete items" button beside the inventory.</summary>
    public static class TrashMode
    {
        public static Button plate;

        internal static void Place(InventoryGui gui)
        {
            if (plate != null || gui.m_player == null) return;
            RectTransform p = gui.m_player;
            GameObject go = GameObject.CreateUI("PT_Trash", p);
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(40, 40);
            rt.position = p.position + new Vector3(p.sizeDelta.x * (1f - p.pivot.x) + 30f, 20f - p.sizeDelta.y * p.pivot.y, 0f);
            go.AddComponent<Image>();
            plate = go.AddComponent<Button>();
        }
    }

    /// <summary>The craft grid: one cell per recipe row and item of the bag that pairs with it.</summary>
    public static class CraftCategories
    {
        /// <summary>The recipes of the station in use.</summary>
        public static readonly List<Recipe> Rows = new List<Recipe>();

        internal static void Build(InventoryGui gui)
        {
            if (gui.m_crafting == null || Player.m_localPlayer == null) return;
            Transform old = gui.m_crafting.Find("PT_CraftGrid");
            if (old != null) Object.Destroy(old.gameObject);
            Transform grid = GameObject.CreateUI("PT_CraftGrid", gui.m_crafting).transform;
            int i = 0;
            foreach (Loot.ItemAscension.Pair pair in Loot.ItemAscension.List(Rows, Player.m_localPlayer.GetInventory()))
                Cell1(gui, pair, grid, i++);
        }

        public static GameObject Cell1(InventoryGui gui, Loot.ItemAscension.Pair pair, Transform grid, int index)
        {
            GameObject cell = GameObject.CreateUI(pair.Recipe.name + "|" + pair.ItemData.m_shared.m_name, grid);
            cell.transform.localPosition = new Vector3(64 * (index % 5), -64 * (index / 5), 0);
            var e = cell.AddComponent<InventoryElement>();
            e.m_icon = GameObject.CreateUI("icon", cell.transform).AddComponent<Image>();
            e.m_tooltip = cell.AddComponent<UITooltip>();
            e.m_tooltip.Set(pair.ItemData.m_shared.m_name, pair.ItemData.m_shared.m_name);
            return cell;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    [HarmonyPatchCategory("passivetree")]
    static class InventoryShowPatch
    {
        static void Postfix(InventoryGui __instance)
        {
            if (Gear.Sheet.portrait == null) Gear.Sheet.portrait = new GameObject("PT_SheetPortrait");
            TrashMode.Place(__instance);
            CraftCategories.Build(__instance);
        }
    }
}
