// Stand-in for Valheim's Humanoid (the game's assembly, not available here), written for this project:
// a character with an inventory, equipped items and attacks. StartAttack builds the attack of the
// weapon in hand and triggers it (there is no animation to wait for), so the blow lands as the game's does.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A character that carries and uses items.</summary>
public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected float m_attackUntil;
    private bool defaultsGiven;

    public ItemDrop.ItemData RightItem => m_rightItem;

    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected virtual void Start()
    {
        if (!defaultsGiven && !IsPlayer())
        {
            defaultsGiven = true;
            GiveDefaultItems();
        }
    }

    /// <summary>Puts the creature's default and random gear into its inventory and equips it.</summary>
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            GiveDefaultItem(prefab);
        }
        if (m_randomWeapon.Length > 0)
        {
            GiveDefaultItem(m_randomWeapon[Random.Range(0, m_randomWeapon.Length)]);
        }
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return;
        }
        ItemDrop.ItemData item = m_inventory.AddItem(prefab.name, 1, 1, 0, 0L, "");
        if (item != null)
        {
            EquipItem(item, false);
        }
    }

    public Inventory GetInventory() => m_inventory;

    public override bool InAttack() => m_currentAttack != null && Time.time < m_attackUntil;

    /// <summary>
    /// Always false in this stub, whereas in Valheim a humanoid can report that it is blocking.
    /// </summary>
    public override bool IsBlocking() => false;

    // ---- equipment ----

    /// <summary>The weapon in hand, or the bare hands.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : BareHands;
    }

    /// <summary>The fists of a body that has no unarmed weapon prefab.</summary>
    private static ItemDrop.ItemData BareHands => s_bareHands ?? (s_bareHands = new ItemDrop.ItemData
    {
        m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_unarmed",
            m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
            m_skillType = Skills.SkillType.Unarmed,
            m_damages = new HitData.DamageTypes { m_blunt = 6f },
            m_attack = new Attack { m_attackStamina = 4f, m_attackRange = 1.5f }
        }
    });

    private static ItemDrop.ItemData s_bareHands;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);
    }

    /// <summary>Puts the item on the slot its type belongs to, taking off what was there.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is never read in this stub, here or in UnequipItem, so no equip
        // effects ever play; in Valheim it decides whether the item's equip effects are triggered.
        if (item == null || item.m_shared == null || IsItemEquiped(item))
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.IsTwoHanded())
                {
                    UnequipItem(m_leftItem, false);
                }
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                {
                    m_rightItem = item;
                }
                else
                {
                    m_leftItem = item;
                }
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.IsTwoHanded())
                {
                    UnequipItem(m_rightItem, false);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect, false);
        }
        m_inventory.Changed();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (item.m_equipped && item.m_shared?.m_equipStatusEffect != null)
        {
            m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash(), true);
        }
        item.m_equipped = false;
        m_inventory.Changed();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetEquippedItems()))
        {
            UnequipItem(item, false);
        }
    }

    /// <summary>Uses an item from the inventory: equips gear, or consumes food and potions.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null)
        {
            return;
        }
        inventory = inventory ?? m_inventory;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item))
            {
                UnequipItem(item);
            }
            else
            {
                EquipItem(item);
            }
        }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            ConsumeItem(inventory, item, false);
        }
    }

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_consumeStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        }
        inventory.RemoveOneItem(item);
        return true;
    }

    /// <summary>Drops the amount of the item from the inventory in front of the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0)
        {
            return false;
        }
        inventory = inventory ?? m_inventory;
        if (IsItemEquiped(item))
        {
            UnequipItem(item, false);
        }
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = amount;
        inventory.RemoveItem(item, amount);
        // What a player drops is not taken up again by the auto-pickup, as in the game.
        ItemDrop.DropItem(dropped, amount, transform.position + transform.forward + Vector3.up, transform.rotation).m_autoPickup = false;
        return true;
    }

    // ---- attacks ----

    /// <summary>Starts the attack of the weapon in hand; it triggers at once, as there is no animation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack() || IsStaggering())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared == null)
        {
            return false;
        }
        Attack attack = secondaryAttack && weapon.m_shared.m_secondaryAttack != null
            ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null)
        {
            return false;
        }
        m_currentAttack = attack.Clone();
        if (!m_currentAttack.Start(this, target, weapon))
        {
            m_currentAttack = null;
            return false;
        }
        m_attackUntil = Time.time + Mathf.Max(0.1f, m_currentAttack.m_attackDuration * GetAttackSpeedFactorMovement());
        OnAttackTrigger();
        return true;
    }

    /// <summary>The moment the blow lands (an animation event in the game).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_currentAttack != null)
        {
            m_currentAttack.OnAttackTrigger();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackSpeedFactorMovement()
    {
        return m_currentAttack != null ? m_currentAttack.m_speedFactor : 1f;
    }

    // ---- death ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnRagdollCreated(Ragdoll ragdoll)
    {
        if (m_visEquipment != null && ragdoll.GetComponent<VisEquipment>() is VisEquipment vis)
        {
            vis.SetModel(m_visEquipment.m_modelIndex);
        }
    }
}
