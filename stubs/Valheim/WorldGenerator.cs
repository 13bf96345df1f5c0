// Stand-in for Valheim's WorldGenerator (the game's assembly, not available here), written for this
// project: the land of a world from its seed. The land is flat at height 0, above the sea, with rings of
// biomes around the centre; which biome a ring holds turns with the seed and the direction.
using UnityEngine;

/// <summary>The ground height and biome of every point of the world.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    private readonly int m_seed;

    public WorldGenerator(int seed)
    {
        m_seed = seed;
        instance = this;
    }

    public int GetSeed() => m_seed;

    public float GetHeight(float wx, float wy) => 0f;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float distance = Mathf.Sqrt(wx * wx + wy * wy);
        // Half of each outer ring (by direction, turned by the seed) holds its second biome.
        float angle = Mathf.Atan2(wy, wx) * Mathf.Rad2Deg + Mathf.Abs(m_seed % 360);
        bool second = Mathf.Repeat(angle, 90f) >= 45f;
        if (distance < 1000f)
        {
            return Heightmap.Biome.Meadows;
        }
        if (distance < 3000f)
        {
            return second ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        }
        if (distance < 6000f)
        {
            return second ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        }
        if (distance < 9000f)
        {
            return Heightmap.Biome.Mistlands;
        }
        return wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }
}
