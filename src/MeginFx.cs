/*
 * Holds the component that spins the blade ring, and the style settings that MadeLooks passes to
 * MeginFx.Show.
 */
using UnityEngine;

namespace MidgardPlus.Lodge
{
	/// <summary>Turns its object about the world's up axis</summary>
	internal sealed class Spinner : MonoBehaviour
	{
		internal float Speed = 200f;

		private void Update()
		{
			// Speed is in degrees per second, scaled by frame time, so 200 turns about 0.56
			// revolutions each second at any frame rate.
			transform.Rotate(0f, Speed * Time.deltaTime, 0f, Space.World);
		}
	}

	/// <summary>Settings for how an effect looks</summary>
	internal sealed class FxStyle
	{
		internal Color Tone = Color.white;
		internal bool Tint = true;
		internal bool Loop;
		internal bool Mute = true;
		internal float Speed = 1f;
		internal float Dense = 1f;
		internal int Particles = 36;
		internal int Lights;
		internal float LightRange = 3.5f;
		internal float LightPower = 0.6f;
		internal Transform Follow;
		internal bool KeepScripts;
		internal bool Borrowed;
		internal bool NoSmoke;
	}
}
