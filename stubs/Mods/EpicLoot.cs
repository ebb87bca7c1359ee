// Stand-in for Epic Loot's public API: the rarity background it draws behind an item's icon.
using System.Collections.Generic;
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
}
