/*
 * Builds a marker pillar of light at a world position and keeps it resting on the ground. Raise
 * makes the root, an optional beam drawn with a lazily built shared material, and a point light.
 * Ground and Floor pick the height: first the highest non-tree collider under the site, then the
 * zone's ground height, then the generator's terrain height. Settle repeats that placement once
 * the site's zone is loaded. Band sorts a distance into six steps.
 */
using UnityEngine;

namespace MidgardPlus.Lodge
{
    internal static class QuestBeacon
    {
        /// <summary>
        /// Full beam height in world units; Raise halves it for both the beam's offset and its Y
        /// scale.
        /// </summary>
        internal const float Tall = 70f;
        internal const float FindReveal = 70f;
        internal const float ShowRange = 400f;

        /// <summary>
        /// One pale beam of light, of no substance: no collider. It is a sign of where
        /// to look, never something to walk into.
        /// </summary>
        private static readonly Color Tone = new Color(1f, 0.78f, 0.32f, 0.38f);
        private static Material _look;
        private static bool _sought;

        /// <summary>Mask is resolved once and cached.</summary>
        private static int _mask;

        /// <summary>Ground-scan scratch buffer, hoisted to avoid a per-call allocation.</summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        internal static GameObject Raise(Vector3 site)
        {
            var root = new GameObject("MPL_QuestBeacon");
            root.transform.position = Ground(site);

            // When no shader can be found, the beam is skipped and the beacon is only the glow
            // light.
            Material look = Look();
            if (look != null)
            {
                GameObject beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Collider col = beam.GetComponent<Collider>();
                // The collider is disabled at once because Destroy only takes effect at the end of
                // the frame.
                if (col != null) { col.enabled = false; Object.Destroy(col); }
                beam.transform.SetParent(root.transform, false);
                // Unity's cylinder is 2 units tall, so a Y scale of 35 gives a 70-unit beam, and
                // centring it at 35 puts its base on the root.
                beam.transform.localPosition = new Vector3(0f, Tall * 0.5f, 0f);
                beam.transform.localScale = new Vector3(0.8f, Tall * 0.5f, 0.8f);

                var renderer = beam.GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.sharedMaterial = look;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }

            var glow = new GameObject("Glow");
            glow.transform.SetParent(root.transform, false);
            glow.transform.localPosition = Vector3.up * 2.5f;
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            // Alpha is forced to 1 because Tone's 0.38 alpha is meant only for the see-through
            // beam.
            light.color = new Color(Tone.r, Tone.g, Tone.b, 1f);
            light.range = 18f;
            light.intensity = 2.5f;
            light.shadows = LightShadows.None;

            return root;
        }

        internal static void Settle(GameObject beacon, Vector3 site)
        {
            // Before the zone is loaded the beacon keeps its earlier position, usually the
            // generator-height estimate from Raise.
            if (beacon == null || ZoneSystem.instance == null
                || !ZoneSystem.instance.IsZoneLoaded(site))
                return;
            beacon.transform.position = Ground(site);
        }

        internal static Vector3 Ground(Vector3 site)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(site)
                && Floor(site, out float top))
                return new Vector3(site.x, top, site.z);

            if (WorldGenerator.instance != null)
                return new Vector3(site.x, Mathf.Max(site.y, WorldGenerator.instance.GetHeight(site.x, site.z)), site.z);

            return site;
        }

        internal static bool Floor(Vector3 site, out float height)
        {
            height = 0f;
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

            bool found = false;
            // Starting 1000 above and casting 2000 down covers everything within 1000 units above
            // or below site.y.
            int n = Physics.RaycastNonAlloc(new Vector3(site.x, site.y + 1000f, site.z), Vector3.down, Hits, 2000f, _mask);
            for (int i = 0; i < n; i++)
            {
                Collider hit = Hits[i].collider;
                // Rigidbody-attached colliders and tree parts are ignored, so moving objects and
                // foliage never lift the beacon.
                if (hit == null || hit.attachedRigidbody != null || Growing(hit))
                    continue;
                // Keeps the highest valid hit, so the beacon stands on top of buildings or rocks
                // rather than the terrain beneath them.
                if (!found || Hits[i].point.y > height) { height = Hits[i].point.y; found = true; }
            }

            if (!found && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(site, out float ground))
            { height = ground; found = true; }

            return found;
        }

        private static bool Growing(Collider hit)
        {
            if (hit.GetComponentInParent<TreeBase>() != null || hit.GetComponentInParent<TreeLog>() != null)
                return true;
            var d = hit.GetComponentInParent<Destructible>();
            return d != null && d.m_destructibleType == DestructibleType.Tree;
        }

        private static Material Look()
        {
            if (_sought) return _look;
            // The flag is set before the lookup, so a failed search is cached too and every later
            // call returns null.
            _sought = true;

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return null;

            _look = new Material(shader) { name = "MPL_QuestBeacon", hideFlags = HideFlags.HideAndDontSave, color = Tone };
            // Turning off depth writes keeps the see-through beam from hiding objects drawn after
            // it.
            if (_look.HasProperty("_ZWrite")) _look.SetInt("_ZWrite", 0);
            if (_look.HasProperty("_Cull")) _look.SetInt("_Cull", 0);      // both faces
            _look.renderQueue = 3100;                                      // after the transparent queue
            return _look;
        }

        internal static int Band(float far)
        {
            // Upper bounds are exclusive: 24.9 gives 0, 25 gives 1, 100 gives 2, and anything from
            // 350 up gives 5.
            if (far < 25f) return 0;
            if (far < 70f) return 1;
            if (far < 130f) return 2;
            if (far < 220f) return 3;
            if (far < 350f) return 4;
            return 5;
        }
    }
}
