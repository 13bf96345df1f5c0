// Stand-in for Valheim's body visuals (the game's assembly, not available here), written for this
// project: VisEquipment (the model, colours and worn items shown on a body, kept as values and written
// to the ZDO), Ragdoll (the body a death leaves), ZSyncAnimation (animator values kept by name) and
// CharacterAnimEvent (where the head looks), ZSFX (a sound) and CamShaker. Nothing is drawn or heard.
using System.Collections.Generic;
using UnityEngine;

/// <summary>What a body shows it wears.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;

    private readonly Dictionary<string, int> m_items = new Dictionary<string, int>();
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_leftHand = m_leftHand ?? transform;
        m_rightHand = m_rightHand ?? transform;
        m_helmet = m_helmet ?? transform;
    }

    private void Keep(int key, string slot, int value)
    {
        m_items[slot] = value;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(key, value);
        }
    }

    public void SetModel(int index)
    {
        m_modelIndex = index;
        Keep(ZDOVars.s_modelIndex, "model", index);
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
    }

    public void SetHairItem(int hash) => Keep(ZDOVars.s_hairItem, "hair", hash);

    public void SetBeardItem(int hash) => Keep(ZDOVars.s_beardItem, "beard", hash);

    public void SetChestItem(int hash) => Keep(ZDOVars.s_chestItem, "chest", hash);

    public void SetLegItem(int hash) => Keep(ZDOVars.s_legItem, "legs", hash);

    public void SetHelmetItem(int hash) => Keep(ZDOVars.s_helmetItem, "helmet", hash);

    public void SetShoulderItem(int hash, int variant, int itemLevel) => Keep(ZDOVars.s_shoulderItem, "shoulder", hash);
}

/// <summary>The body a death leaves behind.</summary>
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;

    protected virtual void Start()
    {
        Destroy(gameObject, m_ttl);
    }
}

/// <summary>Animator values of a body, kept by name and shared through the network object.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private readonly List<string> m_triggers = new List<string>();

    public void SetTrigger(string name)
    {
        m_triggers.Add(name);
    }

    public void SetBool(string name, bool value)
    {
        m_values[name] = value;
    }

    public void SetFloat(string name, float value)
    {
        m_values[name] = value;
    }

    public void SetInt(string name, int value)
    {
        m_values[name] = value;
    }
}

/// <summary>Animation events of a body; here only where its head looks.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    public Transform m_lookAt;
}

/// <summary>A sound an effect plays; nothing is heard.</summary>
public class ZSFX : MonoBehaviour
{
}

/// <summary>Shakes the camera near an effect; nothing moves.</summary>
public class CamShaker : MonoBehaviour
{
}
