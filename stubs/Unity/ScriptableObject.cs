// Stand-in for UnityEngine's ScriptableObject (Unity engine, not available here), written for this project:
// a data object outside the scene; CreateInstance calls its Awake and OnEnable as Unity does.
using System;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A data object not attached to a GameObject.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (string message in new[] { "Awake", "OnEnable" })
            {
                type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(so, null);
            }
            return so;
        }
    }
}
