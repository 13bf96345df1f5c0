// Stand-in for Jotunn's Extensions namespace (the Jotunn modding library, not available here): src
// imports it, and uses none of its extension methods, so only this one the callers of GameObject
// may need is kept.
using UnityEngine;

namespace Jotunn.Extensions
{
    /// <summary>Extensions of GameObject.</summary>
    public static class GameObjectExtensions
    {
        /// <summary>The component of type T on the object, added when there is none.</summary>
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
        {
            T had = gameObject.GetComponent<T>();
            return had != null ? had : gameObject.AddComponent<T>();
        }
    }
}
