// Stand-in for the MidgardPlus main mod's BodyApi (the main mod is not available here): builds
// human-bodied character prefabs for add-ons' folk, names them and puts gear in their hands.
using UnityEngine;

namespace MidgardPlus.Api
{
    /// <summary>Player-like bodies for non-player characters.</summary>
    public static class BodyApi
    {
        private static GameObject _shelf;

        /// <summary>
        /// A new prefab of that name: a humanoid body with its network view, rigid body and
        /// creature mind. It waits, inactive, until an add-on registers and spawns it.
        /// </summary>
        public static GameObject Build(string prefabName)
        {
            if (_shelf == null)
            {
                // Prefabs wait under an inactive object, so they do not wake as characters in the world.
                _shelf = new GameObject("MidgardPlus bodies");
                _shelf.SetActive(false);
                Object.DontDestroyOnLoad(_shelf);
            }
            GameObject body = new GameObject(prefabName);
            body.transform.SetParent(_shelf.transform, false);
            body.AddComponent<ZNetView>();
            body.AddComponent<Rigidbody>();
            Humanoid humanoid = body.AddComponent<Humanoid>();
            humanoid.m_name = prefabName;
            humanoid.m_health = 200f;
            body.AddComponent<MonsterAI>();
            return body;
        }

        /// <summary>Names a spawned body, as a player's name is kept in its network record.</summary>
        public static void Dress(ZDO record, string name)
        {
            if (record != null)
            {
                record.Set("playerName", name ?? "");
            }
        }

        /// <summary>Gives the body one of the game's items and puts it in its hands.</summary>
        public static void Arm(Humanoid wearer, string itemPrefab)
        {
            Inventory bag = wearer != null ? wearer.GetInventory() : null;
            ItemDrop.ItemData item = bag != null ? bag.AddItem(itemPrefab, 1, 1, 0, 0L, "") : null;
            if (item != null)
            {
                wearer.EquipItem(item);
            }
        }
    }
}
