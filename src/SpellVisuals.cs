/*
 * Two short-lived visuals. SpellArc redraws a jittering line from From to To every 0.05 seconds,
 * fades it over Life seconds and then destroys itself. SpellSeen keeps a ring at a character's
 * centre each frame, fading over the final 0.4 seconds before Until, and removes itself when the
 * character dies or is gone.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    internal sealed class SpellArc : MonoBehaviour
    {
        internal LineRenderer Line;
        internal Vector3 From, To;
        internal Color Tone;
        internal float Life = 0.35f;

        /// <summary>
        /// Shared by all arcs, which is fine because each redraw fills it and copies it into the
        /// line at once.
        /// </summary>
        private static readonly Vector3[] Points = new Vector3[8];
        private float _born, _next;

        private void Start() { _born = Time.time; }

        private void Update()
        {
            float f = (Time.time - _born) / Life;
            if (f >= 1f || Line == null) { Destroy(gameObject); return; }
            // _next starts at zero, so the first frame draws immediately.
            if (Time.time >= _next)
            {
                _next = Time.time + 0.05f;
                var axis = To - From;
                var side = Vector3.Cross(axis, Vector3.up);
                // A vertical arc gives a zero cross product, so a fixed sideways axis is used
                // instead.
                side = side.sqrMagnitude > 0.001f ? side.normalized : Vector3.right;
                var lift = Vector3.Cross(side, axis.normalized);
                for (int i = 0; i < Points.Length; i++)
                {
                    float t = i / (float)(Points.Length - 1);
                    // Zero at both ends and 0.25 in the middle, so the endpoints stay put while
                    // the centre wobbles most.
                    float bulge = Mathf.Sin(t * Mathf.PI) * 0.25f;
                    Points[i] = From + axis * t + (side * UnityEngine.Random.Range(-1f, 1f)
                              + lift * UnityEngine.Random.Range(-1f, 1f)) * bulge;
                }
                Line.positionCount = Points.Length;
                Line.SetPositions(Points);
            }
            var c = new Color(Tone.r, Tone.g, Tone.b, 0.8f * (1f - f));
            Line.startColor = c; Line.endColor = c;
        }
    }

    internal sealed class SpellSeen : MonoBehaviour
    {
        internal Character Who;
        internal LineRenderer Line;
        internal float Until;

        private void LateUpdate()
        {
            if (Who == null || Who.IsDead() || Time.time > Until) { Destroy(gameObject); return; }
            var at = Who.GetCenterPoint();
            transform.position = at;
            if (Line != null)
            {
                // A radius of 0.1 gives 0.35, clamped up to 0.5; very large creatures stop at 3.
                SpellGlow.Circle(Line, at, Mathf.Clamp(Who.GetRadius() + 0.25f, 0.5f, 3f), false, 0f);
                float fade = Mathf.Clamp01((Until - Time.time) / 0.4f);
                var c = Line.startColor; c.a = 0.55f * fade;
                Line.startColor = c; Line.endColor = c;
            }
        }
    }

}
