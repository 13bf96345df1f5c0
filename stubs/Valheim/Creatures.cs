// Stand-in for Valheim's creature parts (the game's assembly, not available here), written for this
// project: CharacterDrop (the loot a death drops), Tameable, Procreation, Growup and NpcTalk (kept as settings).
using System.Collections.Generic;
using UnityEngine;

/// <summary>What a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    /// <summary>One possible drop.</summary>
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    /// <summary>Rolls the drops: each prefab with its amount.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        Character character = GetComponent<Character>();
        int level = character != null ? character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance)
            {
                continue;
            }
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (amount > 0)
            {
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return list;
    }

    /// <summary>Drops the rolled items where the creature fell.</summary>
    public void OnDeath()
    {
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            ItemDrop item = drop.Key.GetComponent<ItemDrop>();
            if (item != null)
            {
                ItemDrop.DropItem(item.m_itemData, drop.Value, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
            else
            {
                Instantiate(drop.Key, transform.position, Quaternion.identity);
            }
        }
    }
}

/// <summary>What makes a creature tameable, and whether a tame one takes orders.</summary>
public class Tameable : MonoBehaviour
{
    public bool m_commandable;
}

/// <summary>How tame creatures breed.</summary>
public class Procreation : MonoBehaviour
{
}

/// <summary>A young creature that grows into its adult prefab.</summary>
public class Growup : MonoBehaviour
{
}

/// <summary>The lines a creature or villager says when a player comes near.</summary>
public class NpcTalk : MonoBehaviour
{
}
