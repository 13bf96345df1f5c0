// Stand-in for Valheim's Utils (the game's assembly, not available here), written for this project:
// the small helpers of the game: flat distances, prefab names of copies, the main camera and a child
// search by name.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Small helpers the game uses everywhere.</summary>
public static class Utils
{
    /// <summary>The order a child search takes.</summary>
    public enum IterativeSearchType
    {
        BreadthFirst,
        DepthFirst
    }

    /// <summary>The distance between two points seen from above (height left out).</summary>
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

    /// <summary>The name of the prefab an object was copied from: its name up to "(Clone)", trimmed.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;

    /// <summary>The first transform named so below the given one, searched in the given order.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        var queue = new List<Transform> { aParent };
        while (queue.Count > 0)
        {
            Transform t;
            if (searchType == IterativeSearchType.DepthFirst)
            {
                t = queue[queue.Count - 1];
                queue.RemoveAt(queue.Count - 1);
            }
            else
            {
                t = queue[0];
                queue.RemoveAt(0);
            }
            if (t != aParent && t.name == aName)
            {
                return t;
            }
            var children = new List<Transform>();
            for (int i = 0; i < t.childCount; i++)
            {
                children.Add(t.GetChild(i));
            }
            if (searchType == IterativeSearchType.DepthFirst)
            {
                children.Reverse();
            }
            queue.AddRange(children);
        }
        return null;
    }
}
