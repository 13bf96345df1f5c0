// Stand-in for Jotunn's PieceManager and CreatureManager (the Jotunn modding library, not available
// here): the plug-ins' build pieces and creatures, registered as networked prefabs.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>Keeps and registers custom build pieces.</summary>
    public class PieceManager
    {
        private static PieceManager _instance;
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public static PieceManager Instance { get { return _instance ?? (_instance = new PieceManager()); } }

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.PiecePrefab || customPiece.Piece == null) return false;
            if (_pieces.Exists(p => p.PiecePrefab && p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }
    }

    /// <summary>Keeps and registers custom creatures.</summary>
    public class CreatureManager
    {
        private static CreatureManager _instance;
        private readonly List<CustomCreature> _creatures = new List<CustomCreature>();

        public static CreatureManager Instance { get { return _instance ?? (_instance = new CreatureManager()); } }

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature == null || !customCreature.Prefab) return false;
            if (_creatures.Exists(c => c.Prefab && c.Prefab.name == customCreature.Prefab.name)) return false;
            _creatures.Add(customCreature);
            PrefabManager.Instance.AddPrefab(customCreature.Prefab);
            return true;
        }
    }
}
