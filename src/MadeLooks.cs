/*
 * Builds two tinted visual effects: a spinning ring of blades attached to an owner, and a stake
 * placed at a world point. Each one uses a model from LodgeArt.Asset when it exists, and otherwise
 * falls back to a looping MeginFx effect. Model copies go through Paint, which turns off their
 * colliders and tints them through one shared property block. Blades also get a fading trail. The
 * scratch lists and the block are static and shared across calls, and they are cleared after each
 * use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
	/// <summary>Orbiting blades and a placed stake</summary>
	internal static class MadeLooks
	{
		internal const string BladeModel = "MPL_Model_MadeBlade";
		internal const string StakeModel = "MPL_Model_Stake";
		internal const string StakeLook = "stake";

		// Waist height
		private const float Height = 1.1f;

		private static readonly int ColorId = Shader.PropertyToID("_Color");
		private static readonly int GlowId = Shader.PropertyToID("_EmissionColor");

		// Scratch for what is solid, and what takes the colour, between uses
		private static readonly List<Collider> Solids = new List<Collider>(8);
		private static readonly List<Renderer> Shown = new List<Renderer>(8);
		private static MaterialPropertyBlock _block;

		/// <summary>A spinning ring of blades around the owner</summary>
		internal static GameObject Orbit(Transform owner, Color tone, float time, int count, float radius)
		{
			// Returns null when there is no owner or no blades, so callers must allow for a null
			// ring.
			if (owner == null || count <= 0)
			{
				return null;
			}

			// Keeps the lifetime between 1 and 40 seconds, so 0.2 becomes 1 and 60 becomes 40.
			// Destroying the ring also removes every blade parented under it.
			time = Mathf.Clamp(time, 1f, 40f);

			GameObject ring = new GameObject("MPL_Blades");
			ring.transform.SetParent(owner, false);
			ring.transform.localPosition = Vector3.up * Height;
			ring.AddComponent<Spinner>();
			UnityEngine.Object.Destroy(ring, time);

			GameObject blade = LodgeArt.Asset<GameObject>(BladeModel);
			for (int i = 0; i < count; i++)
			{
				// Spaces the blades evenly around the ring: a count of 4 gives 0, 90, 180 and 270
				// degrees. With a radius of 2, blade 1 sits at (0, 0, 2) locally.
				float a = i * Mathf.PI * 2f / count;
				Vector3 offset = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;

				// Tangent to the ring
				Vector3 along = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a));
				if (blade != null)
				{
					GameObject made = UnityEngine.Object.Instantiate(blade, ring.transform);
					made.transform.localPosition = offset;
					// Points the blade's forward axis along the ring's tangent at its spot.
					made.transform.localRotation = Quaternion.LookRotation(along);
					Paint(made, tone, true);
					Trail(made, tone);
				}
				else
				{
					// Without the model, each blade becomes its own looping effect, placed at the
					// blade's world position and set to follow the ring.
					MeginFx.Show("blade", ring.transform.TransformPoint(offset), Quaternion.identity,
						1f, time, MeginFx.Push, new FxStyle { Tone = tone, Loop = true, Particles = 12, Follow = ring.transform });
				}
			}

			return ring;
		}

		/// <summary>A glowing stake placed at a point</summary>
		internal static GameObject Stake(Vector3 at, Color tone, float time)
		{
			// Keeps the stake's lifetime within the LookRules bounds.
			time = Mathf.Clamp(time, LookRules.StakeShortest, LookRules.StakeLongest);

			GameObject stake = LodgeArt.Asset<GameObject>(StakeModel);
			if (stake != null)
			{
				GameObject aimed = UnityEngine.Object.Instantiate(stake, at, Quaternion.identity);
				Paint(aimed, tone, false);
				UnityEngine.Object.Destroy(aimed, time);

				// The impact and glyph are added only on the model path.
				Layers.Impact(at, tone, 1.8f, 0.8f, true);
				Layers.Glyph(at, tone, 1.5f, time, 0.5f, null);
				return aimed;
			}

			// Without the model, a looping ground effect is returned, lasting for the clamped
			// time.
			return MeginFx.Show(StakeLook, at, Quaternion.identity,
				1f, time, MeginFx.Ground, new FxStyle { Tone = tone, Loop = true, Particles = 24 });
		}

		/// <summary>Fading wake behind a blade</summary>
		private static void Trail(GameObject blade, Color tone)
		{
			Material wake = Layers.Beam;
			// Adds no trail when there is no beam material or when effects run at the light level.
			if (wake == null || MeginFx.Level == MeginFx.LevelLight)
			{
				return;
			}

			TrailRenderer trail = blade.AddComponent<TrailRenderer>();
			trail.sharedMaterial = wake;
			trail.textureMode = LineTextureMode.Stretch;
			// The wake lasts 0.22 seconds and tapers from 0.22 wide to nothing, fading from half
			// alpha to clear.
			trail.time = 0.22f;
			trail.startWidth = 0.22f;
			trail.endWidth = 0f;
			trail.minVertexDistance = 0.1f;
			trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			trail.receiveShadows = false;
			trail.startColor = new Color(tone.r, tone.g, tone.b, 0.5f);
			trail.endColor = new Color(tone.r, tone.g, tone.b, 0f);
		}

		/// <summary>
		/// Turns off every collider and tints every renderer
		/// </summary>
		private static void Paint(GameObject made, Color tone, bool whole)
		{
			// Nothing solid, so it blocks nothing
			made.GetComponentsInChildren<Collider>(true, Solids);
			// Includes inactive children, because the lookup above passes true.
			foreach (Collider part in Solids)
			{
				part.enabled = false;
			}
			Solids.Clear();

			// Clearing the shared block drops colours left by earlier calls, so a stake painted
			// after a blade keeps no blade base colour.
			MaterialPropertyBlock block = _block ?? (_block = new MaterialPropertyBlock());
			block.Clear();
			// Also takes the base colour, not only the glow
			if (whole)
			{
				// A base colour at 0.62 alpha is set only for blades; stakes pass false and get
				// glow alone.
				block.SetColor(ColorId, new Color(tone.r, tone.g, tone.b, 0.62f));
			}
			block.SetColor(GlowId, tone);

			made.GetComponentsInChildren<Renderer>(true, Shown);
			foreach (Renderer renderer in Shown)
			{
				renderer.SetPropertyBlock(block);
			}
			// Emptied so the shared list holds no renderers between calls.
			Shown.Clear();
		}
	}
}
