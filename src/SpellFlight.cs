/*
 * Moves a spell object in a straight line toward To at Speed units per second, and on arrival
 * snaps it there, stops new particles, turns off its light, destroys it after one second and runs
 * Arrive once.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MidgardPlus.Lodge
{
    internal sealed class SpellFlight : MonoBehaviour
    {
        internal Vector3 To;
        internal float Speed = 20f;
        internal Action Arrive;
        internal ParticleSystem Motes;

        private bool _done;

        private void Update()
        {
            if (_done) return;
            var pos = transform.position;
            var delta = To - pos;
            float step = Speed * Time.deltaTime;
            // Whole steps are taken only while farther than one step away, so it never overshoots;
            // at Speed 20 and a 0.05 s frame the step is 1 unit, so within 1 unit it lands.
            if (delta.magnitude > step) { transform.position = pos + delta.normalized * step; return; }

            transform.position = To;
            _done = true;
            if (Motes != null)
            {
                var emit = Motes.emission;
                emit.rateOverTime = 0f;   // let the burst finish, then fade away
            }
            var lit = GetComponentInChildren<Light>();
            if (lit != null) lit.enabled = false;
            Destroy(gameObject, 1f);
            try { Arrive?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning("A spell could not land: " + e.Message); }
        }

    }
}
