// Stand-in for the Path of the Fallen enchanting mod (WeaponAttributesMod): enchant recipes named
// Recipe_Enchant_<boss>_..._<level>, the attributes each boss gives (from an upgraded boss item in the bag,
// else its fixed map), the damage an enchant adds per attribute, and its texts.
using System.Collections.Generic;
using System.Globalization;

namespace WeaponAttributesMod
{
    public static class Patch_InventoryGui_UpdateRecipeList
    {
        public static int GetTargetLevelFromRecipe(Recipe recipe)
        {
            string[] parts = recipe.name.Split('_');
            return int.TryParse(parts[parts.Length - 1], out int level) ? level : 1;
        }

        public static string GetBossKeyFromRecipe(Recipe recipe)
        {
            string[] parts = recipe.name.Split('_');
            return parts.Length > 2 ? parts[2] : null;
        }

        public static string GetBossPrefabFromRecipe(Recipe recipe)
        {
            string key = GetBossKeyFromRecipe(recipe);
            return key == null ? null : "Trophy" + key;
        }
    }

    public static class WeaponAttributesPlugin
    {
        public const float DamagePerLevel = 6f;
        public static Dictionary<string, string[]> BossKeyAttributesMap = new Dictionary<string, string[]>
        {
            { "Eikthyr", new[] { "Lightning", "Speed" } },
            { "Elder", new[] { "Poison" } },
        };

        public static ItemDrop.ItemData FindInventoryItem(Inventory inventory, string prefab) =>
            inventory.GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        /// <summary>An upgraded boss item carries the attributes it grants.</summary>
        public static string[] GetBossAttributesFromItem(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue("WeaponAttributes_Attributes", out string a) ? a.Split(',') : null;

        /// <summary>The enchant's damage shared out over the attributes, half again per quality level.</summary>
        public static float GetEnchantDamagePerAttribute(ItemDrop.ItemData item, string[] attributes, int level, int quality) =>
            DamagePerLevel * level * (1f + 0.5f * (quality - 1)) / attributes.Length;

        public static string FormatEnchantValue(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        public static string GetAttributeNameLocalized(string attribute) =>
            WeaponAttributesLocalization.Loc("$wa_attr_" + attribute.ToLowerInvariant());

        public static bool IsPureSummonStaff(ItemDrop.ItemData item) => item.m_shared.m_name == "$item_staffskeleton";
        public static bool IsHybridSummonStaff(ItemDrop.ItemData item) => item.m_shared.m_name == "$item_staffgreenroots";
    }

    public static class WeaponAttributesLocalization
    {
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "$wa_preview_header", "Enchant preview: level {0}" }, { "$wa_summon_suffix", " (summons)" },
            { "$wa_roots_suffix", " (roots)" }, { "$wa_attr_lightning", "Lightning" }, { "$wa_attr_speed", "Attack speed" },
            { "$wa_attr_poison", "Poison" }, { "$wa_attr_frost", "Frost" },
        };

        /// <summary>The English text of a key; an unknown key stays as it is.</summary>
        public static string Loc(string key) => English.TryGetValue(key, out string text) ? text : key;
    }
}
