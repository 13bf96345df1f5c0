// Stand-in for the MidgardPlus main mod's own items (the main mod is not available here): the
// runestone and the Great Runes of the oaths (Haldor pays them for his Megin bounties), made through
// Jotunn when the game's prefabs are there, each with its shown name, so add-ons give and read them
// by their prefab names.
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;

namespace MidgardPlus.Api
{
    /// <summary>The main mod's items that add-ons give and read.</summary>
    internal static class MidgardItems
    {
        // The oaths a Great Rune is made for, one rune each.
        private static readonly string[] Oaths =
        {
            "night", "day", "wounded", "weapon", "fasting", "rooted", "blood", "spoken", "single",
            "frith", "wilds", "bare", "once", "doom", "storm", "shore", "kin", "lone"
        };

        private static bool _added;

        /// <summary>Makes the items once, when the game's prefabs first come.</summary>
        internal static void Apply()
        {
            if (_added)
            {
                return;
            }
            _added = true;
            PrefabManager.OnVanillaPrefabsAvailable += Make;
        }

        private static void Make()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Make;
            var words = new Dictionary<string, string>();
            Item("MP_Runestone", "Runestone", words);
            foreach (string oath in Oaths)
            {
                Item("MP_MeginRune_" + oath, "Great Rune of " + CultureInfo.InvariantCulture.TextInfo.ToTitleCase(oath), words);
            }
            string english = "English";
            LocalizationManager.Instance.GetLocalization().AddTranslation(ref english, words);
        }

        // A light carried thing made from the game's crystal, shown by its own word.
        private static void Item(string prefab, string shown, Dictionary<string, string> words)
        {
            var item = new CustomItem(prefab, "Crystal");
            if (item.ItemDrop == null)
            {
                return;
            }
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$" + prefab.ToLowerInvariant();
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_weight = 0.1f;
            words[prefab.ToLowerInvariant()] = shown;
            ItemManager.Instance.AddItem(item);
        }
    }
}
