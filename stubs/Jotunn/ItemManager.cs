// Stand-in for Jotunn's ItemManager (the Jotunn modding library, not available here): the
// plug-ins' items and status effects, registered into the game's ObjectDB (and the items into
// ZNetScene) now and whenever a world opens.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>Keeps and registers custom items and status effects.</summary>
    public class ItemManager
    {
        private static ItemManager _instance;
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();

        public static ItemManager Instance { get { return _instance ?? (_instance = new ItemManager()); } }

        /// <summary>Adds the item to the game's items and networked prefabs; an item without prefab or with a name taken is refused.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemPrefab || customItem.ItemDrop == null) return false;
            if (_items.Exists(i => i.ItemPrefab && i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Main.Logger.LogWarning("A custom item named " + customItem.ItemPrefab.name + " already exists; the new one is left out.");
                return false;
            }
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            Register(customItem);
            return true;
        }

        /// <summary>Adds the effect to the game's status effects; an effect with a name taken is refused.</summary>
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffect effect = customStatusEffect?.StatusEffect;
            if (!effect) return false;
            if (_effects.Exists(e => e.StatusEffect && e.StatusEffect.name == effect.name))
            {
                Main.Logger.LogWarning("A custom status effect named " + effect.name + " already exists; the new one is left out.");
                return false;
            }
            _effects.Add(customStatusEffect);
            Register(customStatusEffect);
            return true;
        }

        /// <summary>Puts every kept item and effect into the open world's ObjectDB.</summary>
        internal void RegisterAll()
        {
            foreach (CustomItem item in _items) Register(item);
            foreach (CustomStatusEffect effect in _effects) Register(effect);
        }

        private static void Register(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || !item.ItemPrefab) return;
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
        }

        private static void Register(CustomStatusEffect effect)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || !effect.StatusEffect) return;
            if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
        }
    }
}
