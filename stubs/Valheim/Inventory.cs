// Stand-in for Valheim's Inventory (the game's assembly, not available here), written for this project:
// a grid of item stacks that adds (stacking onto stacks of the same kind first), counts by the item's
// name, removes, moves between inventories, saves to and loads from a ZPackage, and raises m_onChanged.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A grid of item stacks, as carried by a humanoid or held by a container.</summary>
public class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);

    public int NrOfItems() => m_inventory.Count;

    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            weight += item.GetWeight();
        }
        return weight;
    }

    /// <summary>Tells the listeners the contents changed.</summary>
    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    // ---- counting and room ----

    /// <summary>How many items with the name (the shared "$item_..." name, or the prefab's name) are held.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (Matches(item, name) && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    private static bool Matches(ItemDrop.ItemData item, string name)
    {
        return item.m_shared.m_name == name || (item.m_dropPrefab != null && item.m_dropPrefab.name == name);
    }

    /// <summary>How many more of the item fit: free room on stacks of its kind plus empty slots.</summary>
    private int Room(ItemDrop.ItemData kind)
    {
        int room = GetEmptySlots() * Mathf.Max(1, kind.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == kind.m_shared.m_name && item.m_quality == kind.m_quality)
            {
                room += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
            }
        }
        return room;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && Room(drop.m_itemData) >= (stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        return item != null && Room(item) >= (stack < 0 ? item.m_stack : stack);
    }

    // ---- adding ----

    /// <summary>Adds the amount of the prefab's item; false when it does not fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || !CanAddItem(prefab, amount))
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>Adds a new stack of the named prefab from the ObjectDB; null when unknown or full.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevelBased = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        if (!HaveEmptySlot())
        {
            return null;
        }
        AddAt(item, FreeSlot());
        return item;
    }

    /// <summary>Adds the stack, topping up stacks of its kind first; false when it does not all fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item))
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (left > 0 && held.m_shared.m_name == item.m_shared.m_name && held.m_quality == item.m_quality
                && held.m_stack < held.m_shared.m_maxStackSize)
            {
                int moved = Mathf.Min(left, held.m_shared.m_maxStackSize - held.m_stack);
                held.m_stack += moved;
                left -= moved;
            }
        }
        if (left > 0 && left == item.m_stack && left <= Mathf.Max(1, item.m_shared.m_maxStackSize))
        {
            // The whole stack goes in as one: the caller's object is kept, as the game does.
            item.m_gridPos = FreeSlot();
            m_inventory.Add(item);
            left = 0;
        }
        while (left > 0)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            left -= part.m_stack;
            part.m_gridPos = FreeSlot();
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    /// <summary>Puts the stack in the given slot when it is free.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || GetItemAt(pos.x, pos.y) != null || !HaveEmptySlot())
        {
            return false;
        }
        AddAt(item, pos);
        return true;
    }

    private void AddAt(ItemDrop.ItemData item, Vector2i pos)
    {
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
    }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    // ---- removing ----

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>Removes up to the amount of items with the name, from any stacks.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0)
            {
                break;
            }
            if (Matches(item, name) && (itemQuality < 0 || item.m_quality == itemQuality))
            {
                int taken = Mathf.Min(amount, item.m_stack);
                item.m_stack -= taken;
                amount -= taken;
                if (item.m_stack <= 0)
                {
                    m_inventory.Remove(item);
                }
            }
        }
        Changed();
    }

    // ---- moving ----

    /// <summary>Moves the amount of the item from another inventory into the slot here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || fromInventory == null || amount <= 0)
        {
            return false;
        }
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = amount;
        moved.m_equipped = false;
        if (!(GetItemAt(x, y) == null ? AddItem(moved, new Vector2i(x, y)) : AddItem(moved)))
        {
            return false;
        }
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Moves the whole stack from another inventory here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (item != null && fromInventory != null && CanAddItem(item))
        {
            fromInventory.RemoveItem(item);
            item.m_equipped = false;
            AddItem(item);
        }
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            MoveItemToThis(fromInventory, item);
        }
    }

    // ---- saving ----

    /// <summary>Writes every stack (prefab name, amount, quality, slot, crafter and custom data).</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    /// <summary>Replaces the contents with what Save wrote; unknown prefabs are left out.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var custom = new Dictionary<string, string>();
            int entries = pkg.ReadInt();
            for (int j = 0; j < entries; j++)
            {
                custom[pkg.ReadString()] = pkg.ReadString();
            }
            GameObject source = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = source != null ? source.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = source;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }
}
