// Stand-in for Epic Loot: its public API with the rarity background it draws behind an item's icon, and
// its own hook that draws it behind the selected recipe's icon.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    public static class API
    {
        public const string RarityKey = "EpicLoot.Rarity";
        static readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>
        {
            { "Magic", new Color(0f, 0.5f, 1f, 1f) }, { "Rare", new Color(1f, 1f, 0f, 1f) },
            { "Epic", new Color(0.7f, 0.2f, 1f, 1f) }, { "Legendary", new Color(0f, 1f, 0.6f, 1f) },
        };

        /// <summary>Shows "magicItemIconBG" beside the icon in the item's rarity colour, or hides it for a plain item.</summary>
        public static void ApplyMagicItemBackgroundToIcon(GameObject icon, ItemDrop.ItemData item)
        {
            Transform holder = icon.transform.parent;
            Transform bg = holder.Find("magicItemIconBG");
            bool magic = item.m_customData.TryGetValue(RarityKey, out string rarity) && Colors.ContainsKey(rarity);
            if (bg == null)
            {
                if (!magic) return;
                bg = GameObject.CreateUI("magicItemIconBG", holder).transform;
                bg.gameObject.AddComponent<Image>();
            }
            bg.gameObject.SetActive(magic);
            if (magic) bg.GetComponent<Image>().color = Colors[rarity];
        }
    }

    [BepInPlugin("epicloot", "Epic Loot", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("epicloot").PatchCategory(typeof(Plugin).Assembly, "epicloot");
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe"), HarmonyPatchCategory("epicloot")]
    static class RecipeIconBackground
    {
        static void Postfix(InventoryGui __instance)
        {
            ItemDrop.ItemData item = __instance.m_selectedRecipe.Value ?? __instance.m_selectedRecipe.Key?.m_item?.m_itemData;
            if (__instance.m_recipeIcon != null && item != null) API.ApplyMagicItemBackgroundToIcon(__instance.m_recipeIcon.gameObject, item);
        }
    }
}
