// Stand-in for Valheim's ObjectDB (the game's assembly, not available here), written for this project:
// the game's register of item prefabs, recipes and status effects, looked up by name or name hash.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Every item prefab, recipe and status effect of the game.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    protected virtual void Awake()
    {
        instance = this;
        // The game's own item prefabs are in the database from the start.
        foreach (GameObject prefab in ZNetScene.s_vanillaPrefabs)
        {
            if (prefab.GetComponent<ItemDrop>() != null && !m_items.Contains(prefab))
            {
                m_items.Add(prefab);
            }
        }
    }

    protected virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>The item prefab with the name, or null.</summary>
    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se != null && se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }

    /// <summary>The recipe that makes the item's kind, or null.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return recipe;
            }
        }
        return null;
    }
}
