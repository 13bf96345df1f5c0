// Stand-in for Valheim's Heightmap (the game's assembly, not available here), written for this project:
// the biome kinds, as flags, and the biome at a point (from WorldGenerator).
using UnityEngine;

/// <summary>The ground of a zone; here only its biome kinds and lookup.</summary>
public class Heightmap : MonoBehaviour
{
    /// <summary>The biomes of the world, as flags so that sets of them can be given.</summary>
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}
