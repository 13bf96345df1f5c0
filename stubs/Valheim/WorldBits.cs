// Stand-in for small Valheim gameplay classes (the game's assembly, not available here), written for
// this project: TerrainModifier (a terrain shaping, kept as settings), EffectArea (an area with kinds
// such as a player base, found by point), Floating and LiquidType (the water level), Cover (how much a
// point is sheltered, from the pieces above it) and GameCamera (the camera's object).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Levels, smooths and paints the ground around it.</summary>
public class TerrainModifier : MonoBehaviour
{
    /// <summary>The ground paint.</summary>
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
        ClearVegetation
    }

    public int m_sortOrder;
    public bool m_useTerrainCompiler;
    public bool m_playerModifiction;
    public bool m_level;
    public float m_levelOffset;
    public float m_levelRadius = 2f;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public bool m_paintHeightCheck;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
    public float m_paintStrength = 1f;
}

/// <summary>An area with special kinds, such as a player base or no monsters.</summary>
public class EffectArea : MonoBehaviour
{
    /// <summary>The kinds an area can have.</summary>
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type;

    protected virtual void Awake()
    {
        s_allAreas.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_allAreas.Remove(this);
    }
}

/// <summary>Which liquids a level check counts.</summary>
public enum LiquidType
{
    Water,
    Tar,
    All = 10
}

/// <summary>Makes a body float; here only the liquid level.</summary>
public class Floating : MonoBehaviour
{
    /// <summary>The surface height of the liquid at the point: the sea's level.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type == LiquidType.Tar)
        {
            return -10000f;
        }
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }
}

/// <summary>How sheltered a point is.</summary>
public static class Cover
{
    /// <summary>The share of the sky hidden (all of it under a piece close overhead) and whether a roof is above.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        underRoof = false;
        coverPercentage = 0f;
        foreach (Piece piece in Piece.GetAllPieces())
        {
            Vector3 d = piece.transform.position - startPos;
            if (d.y > offset && d.y < 10f && new Vector2(d.x, d.z).magnitude < 3f)
            {
                underRoof = true;
                coverPercentage = 1f;
            }
        }
    }
}

/// <summary>The player's camera.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    protected virtual void Awake()
    {
        instance = this;
    }
}
