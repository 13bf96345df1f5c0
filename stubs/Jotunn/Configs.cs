// Stand-in for Jotunn's Configs (the Jotunn modding library, not available here): the plain
// settings a plug-in fills in to describe a skill, a location, a piece or a creature.
namespace Jotunn.Configs
{
    /// <summary>A new skill: the identifier it is saved under, its name and how fast it rises.</summary>
    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public float IncreaseStep { get; set; } = 1f;
    }

    /// <summary>Where and how often a custom location is placed in a world.</summary>
    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public int Quantity { get; set; }
        public bool Unique { get; set; }
        public float MinDistance { get; set; }
        public float MaxDistance { get; set; }
        public float MinDistanceFromSimilar { get; set; }
        public float ExteriorRadius { get; set; }
        public bool ClearArea { get; set; }
        public bool RandomRotation { get; set; } = true;
        public bool SlopeRotation { get; set; }
        public float MinTerrainDelta { get; set; }
        public float MaxTerrainDelta { get; set; } = 2f;
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public bool InForest { get; set; }
        public string Group { get; set; } = "";
        public bool IconAlways { get; set; }
        public bool IconPlaced { get; set; }
    }

    /// <summary>One material a piece costs to build.</summary>
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; }
    }

    /// <summary>How a build piece shows in a build menu and what it costs.</summary>
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>A creature's name and side.</summary>
    public class CreatureConfig
    {
        public string Name { get; set; }
        public Character.Faction? Faction { get; set; }
    }

    /// <summary>The names of the game's build menus.</summary>
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    /// <summary>The names of the game's crafting stations.</summary>
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }
}
