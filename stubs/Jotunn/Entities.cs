// Stand-in for Jotunn's Entities (the Jotunn modding library, not available here): the wrappers a
// plug-in hands to the managers: a prefab, an item cloned from a game item, a status effect, a
// location, a build piece and a creature, each set up from its config.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A prefab of a plug-in's own.</summary>
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }
    }

    /// <summary>An item made as a copy of a game item under a new name.</summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop == null) return;
            // A copied prefab owns its item data, as a copy made by the engine does, so changes to
            // the new item leave the game's one as it is.
            ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
            ItemDrop.m_itemData.m_shared = ItemDrop.m_itemData.m_shared.Clone();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }
    }

    /// <summary>A status effect of a plug-in's own.</summary>
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }
    }

    /// <summary>A location built in a container, with where and how often the world places it.</summary>
    public class CustomLocation
    {
        public GameObject Prefab { get; }
        public string Name { get; }
        public Location Location { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; }

        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            Name = exteriorPrefab.name;
            Location = exteriorPrefab.GetComponent<Location>() ?? exteriorPrefab.AddComponent<Location>();
            LocationConfig c = locationConfig ?? new LocationConfig();
            Location.m_exteriorRadius = c.ExteriorRadius;
            Location.m_clearArea = c.ClearArea;
            ZoneLocation = new ZoneSystem.ZoneLocation
            {
                m_prefabName = Name,
                m_prefab = exteriorPrefab,
                m_location = Location,
                m_hash = Name.GetStableHashCode(),
                m_biome = c.Biome,
                m_quantity = c.Quantity,
                m_unique = c.Unique,
                m_group = c.Group ?? "",
                m_minDistance = c.MinDistance,
                m_maxDistance = c.MaxDistance,
                m_minDistanceFromSimilar = c.MinDistanceFromSimilar,
                m_minAltitude = c.MinAltitude,
                m_maxAltitude = c.MaxAltitude,
                m_minTerrainDelta = c.MinTerrainDelta,
                m_maxTerrainDelta = c.MaxTerrainDelta,
                m_exteriorRadius = c.ExteriorRadius,
                m_clearArea = c.ClearArea,
                m_randomRotation = c.RandomRotation,
                m_slopeRotation = c.SlopeRotation,
                m_inForest = c.InForest,
                m_iconAlways = c.IconAlways,
                m_iconPlaced = c.IconPlaced
            };
        }
    }

    /// <summary>A build piece with its menu name and description.</summary>
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig ?? new PieceConfig();
            Piece = piecePrefab.GetComponent<Piece>() ?? piecePrefab.AddComponent<Piece>();
            if (Config.Name != null) Piece.m_name = Config.Name;
            if (Config.Description != null) Piece.m_description = Config.Description;
        }
    }

    /// <summary>A creature prefab under its own name and faction.</summary>
    public class CustomCreature
    {
        public GameObject Prefab { get; }

        public CustomCreature(GameObject creaturePrefab, bool fixReference, CreatureConfig creatureConfig)
        {
            Prefab = creaturePrefab;
            if (creatureConfig == null) return;
            if (!string.IsNullOrEmpty(creatureConfig.Name)) creaturePrefab.name = creatureConfig.Name;
            Character character = creaturePrefab.GetComponent<Character>();
            if (character != null && creatureConfig.Faction.HasValue) character.m_faction = creatureConfig.Faction.Value;
        }
    }
}
