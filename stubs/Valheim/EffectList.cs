// Stand-in for Valheim's EffectList (the game's assembly, not available here), written for this project:
// a list of effect prefabs (sounds, particles, ragdolls) that Create spawns at a spot.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Effects spawned together, such as on a hit or a death.</summary>
public class EffectList
{
    /// <summary>One effect prefab and how it is placed.</summary>
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns every enabled effect (of the variant, when given) at the spot.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant))
            {
                continue;
            }
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent);
            }
            if (effect.m_scale)
            {
                go.transform.localScale = go.transform.localScale * scale;
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}
