// Stand-in for Valheim's Container (the game's assembly, not available here), written for this project:
// a chest with its inventory. Opening, stacking and taking all go as requests to the owner, whose
// answer opens the chest in InventoryGui; a fresh chest is filled once with its default items. The
// request handlers are the RPC_ methods the plug-in patches.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A chest, cart box or grave holding items.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 8;
    public int m_height = 4;
    public DropTable m_defaultItems = new DropTable();

    protected Inventory m_inventory;
    protected ZNetView m_nview;
    protected Piece m_piece;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
            m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
            m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
            m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
            m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
            m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
            if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool("addedDefaultItems", false))
            {
                AddDefaultItems();
                m_nview.GetZDO().Set("addedDefaultItems", true);
            }
        }
    }

    public Inventory GetInventory() => m_inventory;

    public string GetHoverText() => GetHoverName() + "\n[E] Open";

    public string GetHoverName() => m_name;

    /// <summary>Asks the owner to open the chest for the user.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player))
        {
            return false;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
        }
        else
        {
            RPC_OpenResponse(0L, true);
        }
        return true;
    }

    /// <summary>Puts the default items in the chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems())
        {
            m_inventory.AddItem(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStack(long uid, long playerID)
    {
        m_nview.InvokeRPC(uid, "RPC_StackResponse", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", true);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted && InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this);
        }
    }

    public void RPC_StackResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null)
        {
            foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems().ToArray())
            {
                if (!item.m_equipped && m_inventory.CountItems(item.m_shared.m_name) > 0)
                {
                    m_inventory.MoveItemToThis(Player.m_localPlayer.GetInventory(), item);
                }
            }
        }
    }

    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
        }
    }
}

/// <summary>A grave a dead player leaves, holding what they carried.</summary>
public class TombStone : MonoBehaviour
{
    private string m_ownerName = "";
    private long m_ownerID;

    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_ownerID = ownerUID;
    }

    public string GetOwnerName() => m_ownerName;
}

/// <summary>A list of items that may drop, with their chances.</summary>
public class DropTable
{
    /// <summary>One entry: a prefab, an amount range and its weight.</summary>
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
    }

    public System.Collections.Generic.List<DropData> m_drops = new System.Collections.Generic.List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    /// <summary>The items one roll of the table gives.</summary>
    public System.Collections.Generic.List<ItemDrop.ItemData> GetDropListItems()
    {
        var items = new System.Collections.Generic.List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || Random.value > m_dropChance)
        {
            return items;
        }
        int count = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count; i++)
        {
            DropData data = m_drops[Random.Range(0, m_drops.Count)];
            ItemDrop drop = data.m_item != null ? data.m_item.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = data.m_item;
            item.m_stack = Random.Range(data.m_stackMin, data.m_stackMax + 1);
            items.Add(item);
        }
        return items;
    }
}
