// Stand-in for Valheim's Location (the game's assembly, not available here), written for this project:
// the component on a location's prefab with the settings of its site.
using UnityEngine;

/// <summary>A location's settings: its radius, and whether its ground is cleared, kept free of building or worn.</summary>
public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;
    public bool m_clearArea = true;
    public bool m_applyRandomDamage;
}
