// Stand-in for Valheim's ItemDrop (the game's assembly, not available here), written for this project:
// an item lying in the world (and every item prefab), with ItemData (one stack: its shared definition,
// amount, quality, crafter and custom data), SharedData (what all items of a kind share) and ItemType.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>An item in the world, or an item prefab in the ObjectDB.</summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    internal static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        if (m_itemData == null)
        {
            m_itemData = new ItemData();
        }
        // A copy made by Instantiate would share its item with the prefab; each drop owns its own.
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Prefab(name)) : null;
        }
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>The prefab name of a spawned copy, without Unity's "(Clone)".</summary>
    private static string Prefab(string objectName) => objectName.Replace("(Clone)", "").Trim();

    /// <summary>Makes a drop of the item in the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go;
        if (item.m_dropPrefab != null)
        {
            go = Instantiate(item.m_dropPrefab, position, rotation);
        }
        else
        {
            go = new GameObject(item.m_shared.m_name);
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.AddComponent<ItemDrop>();
        }
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        return drop;
    }

    /// <summary>
    /// The prompt here is a fixed English "[E] Pick up". The game builds its prompt from localized
    /// tokens and the bound use key.
    /// </summary>
    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] Pick up";

    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_itemData.m_shared.m_name) : m_itemData.m_shared.m_name;

    /// <summary>Picks the drop up into the user's inventory.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // The game hands the pickup to Humanoid.Pickup and takes ownership of the networked drop
        // first. This stub instead adds the stack straight to the user's inventory and removes the
        // object at once.
        if (hold || user == null || !user.GetInventory().CanAddItem(m_itemData))
        {
            return false;
        }
        user.GetInventory().AddItem(m_itemData);
        // A trophy taken up is kept in the player's trophy list, as the game's pickup does.
        if (user is Player player && m_itemData.m_shared.m_itemType == ItemData.ItemType.Trophy && m_itemData.m_dropPrefab != null)
        {
            player.AddTrophy(m_itemData.m_dropPrefab.name);
        }
        if (ZNetScene.instance != null && GetComponent<ZNetView>() != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
        return true;
    }

    /// <summary>One stack of items.</summary>
    public class ItemData
    {
        /// <summary>What kind of thing an item is, and so where it is equipped.</summary>
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24
        }

        /// <summary>What all items of one kind share.</summary>
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public int m_toolTier;
            public bool m_blockable = true;
            public bool m_dodgeable = true;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;

            public SharedData Clone()
            {
                var copy = (SharedData)MemberwiseClone();
                copy.m_attack = m_attack?.Clone();
                copy.m_secondaryAttack = m_secondaryAttack?.Clone();
                return copy;
            }
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public Vector2i m_gridPos = new Vector2i(0, 0);
        public bool m_equipped;
        public bool m_pickedUp;
        public GameObject m_dropPrefab;

        /// <summary>A copy of the stack, sharing the kind's definition as the game does.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Torch:
                case ItemType.Tool:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsTwoHanded()
        {
            return m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft
                || m_shared.m_itemType == ItemType.Bow;
        }

        public bool IsEquipable()
        {
            return IsWeapon() || m_shared.m_itemType == ItemType.Shield || m_shared.m_itemType == ItemType.Helmet
                || m_shared.m_itemType == ItemType.Chest || m_shared.m_itemType == ItemType.Legs
                || m_shared.m_itemType == ItemType.Shoulder || m_shared.m_itemType == ItemType.Utility
                || m_shared.m_itemType == ItemType.Ammo || m_shared.m_itemType == ItemType.Trinket;
        }

        /// <summary>The weapon's damage at its quality.</summary>
        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            if (m_quality > 1)
            {
                damage.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            }
            return damage;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        /// <summary>The tooltip text the inventory shows for an item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool hideDurability = false)
        {
            // This stub writes only the description, weight, quality, crafter and total damage,
            // and ignores crafting, worldLevel, stackOverride and hideDurability. The game's
            // tooltip uses those arguments and also lists durability, value, armor, food and more.
            var text = new StringBuilder();
            text.Append(item.m_shared.m_description);
            text.Append("\n$item_weight: ").Append(item.GetWeight().ToString("0.0"));
            if (item.m_shared.m_maxQuality > 1)
            {
                text.Append("\n$item_quality: ").Append(qualityLevel);
            }
            if (item.m_crafterID != 0L)
            {
                text.Append("\n$item_crafter: ").Append(item.m_crafterName);
            }
            float damage = item.GetDamage().GetTotalDamage();
            if (damage > 0f)
            {
                text.Append("\n$inventory_damage: ").Append(damage.ToString("0"));
            }
            return text.ToString();
        }

        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }
}
