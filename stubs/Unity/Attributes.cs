// Stand-in for UnityEngine's RequireComponent attribute (Unity engine, not available here),
// written for this project: RequireComponent is honoured by AddComponent.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Components that AddComponent adds first when this one is added.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        private readonly Type[] types;

        public RequireComponent(Type requiredComponent) => types = new[] { requiredComponent };

        internal static IEnumerable<Type> Of(Type componentType)
        {
            foreach (RequireComponent attribute in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in attribute.types)
                {
                    yield return t;
                }
            }
        }
    }
}
