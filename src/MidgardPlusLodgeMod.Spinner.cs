using System;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Turns its object about its own up axis at Speed degrees a second.
    /// </summary>
    internal sealed class Spinner : UnityEngine.MonoBehaviour
    {
        internal float Speed = 200f;

        private void Update()
        {
            transform.Rotate(0f, Speed * UnityEngine.Time.deltaTime, 0f, UnityEngine.Space.Self);
        }
    }
}
