// Stand-in for UnityEngine's Animator and HumanBodyBones (Unity engine, not available here), written for this
// project: holds its settings and parameters; bones are found as children named after them.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Plays a model's animations (the stand-in keeps parameters and finds bones by name).</summary>
    public class Animator : Behaviour
    {
        private static readonly Dictionary<string, int> hashes = new Dictionary<string, int>();

        private readonly Dictionary<int, object> parameters = new Dictionary<int, object>();

        public bool applyRootMotion { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public void SetBool(int id, bool value) => parameters[id] = value;

        /// <summary>Clears a trigger (the stand-in plays no state that would use it).</summary>
        public void ResetTrigger(int id) => parameters.Remove(id);

        public AnimatorCullingMode cullingMode { get; set; }

        /// <summary>True when the model has a humanoid skeleton (a child named Hips).</summary>
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;

        public static int StringToHash(string name)
        {
            if (!hashes.TryGetValue(name, out int hash))
            {
                hash = hashes.Count + 1;
                hashes[name] = hash;
            }
            return hash;
        }

        /// <summary>The descendant named after the bone (case and separators ignored), or null.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string wanted = humanBoneId.ToString().ToLowerInvariant();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name.Replace(" ", "").Replace("_", "").ToLowerInvariant().EndsWith(wanted))
                {
                    return t;
                }
            }
            return null;
        }
    }

    /// <summary>The state machine an animator plays.</summary>
    public class RuntimeAnimatorController : Object
    {
    }

    /// <summary>Whether an animator runs when unseen.</summary>
    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms,
        CullCompletely
    }

    /// <summary>The bones of a humanoid skeleton.</summary>
    public enum HumanBodyBones
    {
        Hips,
        Head,
        LeftUpperArm,
        RightUpperArm,
        LeftLowerArm,
        RightLowerArm,
        LeftHand,
        RightHand,
        LeftThumbProximal,
        LeftThumbIntermediate,
        LeftMiddleProximal,
        RightThumbProximal,
        RightThumbIntermediate,
        RightMiddleProximal
    }
}
