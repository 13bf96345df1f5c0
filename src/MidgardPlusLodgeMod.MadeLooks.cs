using System;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The ring of blades and the stake of light: copies of the loaded models without colliders,
    /// tinted through one shared property block, or the core effects when a model is missing.
    /// </summary>
    internal static class MadeLooks
    {
        internal const string BladeModel = "MPL_Model_MadeBlade";
        internal const string StakeModel = "MPL_Model_Stake";
        internal const string StakeLook = "stake";

        private const float Height = 1.1f;

        private static readonly int ColorId = UnityEngine.Shader.PropertyToID("_Color");
        private static readonly int GlowId = UnityEngine.Shader.PropertyToID("_EmissionColor");

        private static readonly System.Collections.Generic.List<UnityEngine.Collider> Solids =
            new System.Collections.Generic.List<UnityEngine.Collider>(8);
        private static readonly System.Collections.Generic.List<UnityEngine.Renderer> Shown =
            new System.Collections.Generic.List<UnityEngine.Renderer>(8);

        private static UnityEngine.MaterialPropertyBlock _block;

        /// <summary>
        /// The ring of blades: count blades at radius around the owner, turning as one. Each blade
        /// is a copy of the model without colliders, tinted; when the model is not loaded, count
        /// blade effects ride the circle instead.
        /// </summary>
        internal static UnityEngine.GameObject Orbit(UnityEngine.Transform owner, UnityEngine.Color tone,
            float time, int count, float radius)
        {
            if (owner == null || count <= 0) return null;
            time = UnityEngine.Mathf.Clamp(time, 1f, 40f);
            UnityEngine.GameObject ring = new UnityEngine.GameObject("MPL_Blades");
            ring.transform.SetParent(owner, false);
            ring.transform.localPosition = UnityEngine.Vector3.up * Height;
            ring.AddComponent<Spinner>();
            // The ring and every child blade or followed effect goes with it after time seconds.
            UnityEngine.Object.Destroy(ring, time);
            UnityEngine.GameObject model = LodgeArt.Asset<UnityEngine.GameObject>(BladeModel);
            for (int i = 0; i < count; i++)
            {
                // Blades evenly spaced, facing along the circle in its turning direction.
                float angle = i * (float)System.Math.PI * 2f / count;
                UnityEngine.Vector3 at = new UnityEngine.Vector3(
                    UnityEngine.Mathf.Cos(angle), 0f, UnityEngine.Mathf.Sin(angle)) * radius;
                UnityEngine.Vector3 tangent = new UnityEngine.Vector3(
                    -UnityEngine.Mathf.Sin(angle), 0f, UnityEngine.Mathf.Cos(angle));
                if (model != null)
                {
                    UnityEngine.GameObject blade = UnityEngine.Object.Instantiate(model, ring.transform);
                    blade.transform.localPosition = at;
                    blade.transform.localRotation = UnityEngine.Quaternion.LookRotation(tangent);
                    Paint(blade, tone, true);
                }
                else
                {
                    MeginFx.Show("blade", ring.transform.TransformPoint(at), UnityEngine.Quaternion.identity,
                        1f, time, 0, new FxStyle { Tone = tone, Loop = true, Particles = 12,
                            Follow = ring.transform });
                }
            }
            return ring;
        }

        /// <summary>
        /// The stake of light standing at the given point, tinted with the given colour. When the
        /// model is not loaded, the stake effect stands in instead.
        /// </summary>
        internal static UnityEngine.GameObject Stake(UnityEngine.Vector3 at, UnityEngine.Color tone, float time)
        {
            time = UnityEngine.Mathf.Clamp(time, 1f, 40f);
            UnityEngine.GameObject model = LodgeArt.Asset<UnityEngine.GameObject>(StakeModel);
            if (model != null)
            {
                UnityEngine.GameObject stake = UnityEngine.Object.Instantiate(model, at, UnityEngine.Quaternion.identity);
                Paint(stake, tone, false);
                UnityEngine.Object.Destroy(stake, time);
                return stake;
            }
            return MeginFx.Show(StakeLook, at, UnityEngine.Quaternion.identity, 1f, time, 1,
                new FxStyle { Tone = tone, Loop = true, Particles = 24 });
        }

        private static void Paint(UnityEngine.GameObject made, UnityEngine.Color tone, bool whole)
        {
            // Shared lists are reused and emptied after each use so no references are kept.
            made.GetComponentsInChildren<UnityEngine.Collider>(true, Solids);
            for (int i = 0; i < Solids.Count; i++) Solids[i].enabled = false;
            Solids.Clear();
            UnityEngine.MaterialPropertyBlock block = _block ?? (_block = new UnityEngine.MaterialPropertyBlock());
            // The shared block is cleared so a stake does not inherit a blade's base colour.
            block.Clear();
            if (whole)
            {
                // Only blades get a base colour, with alpha 0.62; the stake keeps its own and is
                // only tinted through glow.
                block.SetColor(ColorId, new UnityEngine.Color(tone.r, tone.g, tone.b, 0.62f));
            }
            block.SetColor(GlowId, tone);
            made.GetComponentsInChildren<UnityEngine.Renderer>(true, Shown);
            for (int i = 0; i < Shown.Count; i++) Shown[i].SetPropertyBlock(block);
            Shown.Clear();
        }
    }
}
