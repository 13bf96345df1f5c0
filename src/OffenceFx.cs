/*
 * Shared visual helpers for arts. Named effects are spawned through FxApi, falling back to a
 * stripped, non-networked copy of a game prefab, and line and ring shapes are drawn through
 * SignatureFx. Fx tries FxApi first and builds a Ball only when that yields nothing. Both paths
 * dress the object with MeginFx, using particle and light counts set by SignatureFx's quality
 * flags. ZNetView.m_forceDisableInit is raised around each spawn and restored in a finally block.
 * Follow and Bound are coroutines that redraw on a timer until their time ends or the character
 * dies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    internal static class OffenceFx
    {
        internal static readonly Color Iron = new Color(0.72f, 0.74f, 0.80f, 1f);
        internal static readonly Color Gold = new Color(1.00f, 0.80f, 0.40f, 1f);
        internal static readonly Color Sea = new Color(0.35f, 0.65f, 0.95f, 1f);
        internal static readonly Color Bolt = new Color(0.55f, 0.75f, 1.00f, 1f);
        /// <summary>
        /// Names already reported as missing, so each missing prefab is warned about once.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        internal static bool Light
        {
            get
            {
                return SignatureFx.Light;
            }
        }

        /// <summary>
        /// Light quality gives 12 particles and otherwise 28; Full quality adds one light.
        /// </summary>
        private static FxStyle Style(Color tone, bool tint, Transform follow, bool loop)
        {
            return new FxStyle
            {
                Tone = tone,
                Tint = tint,
                Loop = loop,
                Particles = Light ? 12 : 28,
                Lights = SignatureFx.Full ? 1 : 0,
                LightPower = 0.4f,
                LightRange = 4f,
                Follow = follow
            };
        }

        /// <summary>
        /// Looks in the scene's prefab table first and then in Jotunn's PrefabManager; without a
        /// ZNetScene it returns null.
        /// </summary>
        private static GameObject Prefab(string name)
        {
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null)
            {
                return null;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null && Jotunn.Managers.PrefabManager.Instance != null)
            {
                prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            }

            if (prefab == null && Warned.Add(name))
            {
                Plugin.Log.LogWarning("The Megin art look " + name + " is not in this game, so it is skipped.");
            }

            return prefab;
        }

        internal static GameObject Fx(string name, Vector3 at, Vector3 dir, float scale, float life, Color tone, bool tint, Transform follow = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Only the horizontal part of dir sets the facing. A direction that is nearly vertical
            // after flattening (squared length 0.001 or less) falls back to the identity rotation.
            Vector3 level = new Vector3(dir.x, 0f, dir.z);
            Quaternion turn = level.sqrMagnitude > 0.001f ? Quaternion.LookRotation(level.normalized) : Quaternion.identity;
            GameObject made = null;
            bool saved = ZNetView.m_forceDisableInit;
            // Spawned network views skip their init while the flag is raised, and the finally
            // block puts the old value back even if Show throws.
            ZNetView.m_forceDisableInit = true;
            try
            {
                made = MidgardPlus.Api.FxApi.Show(name, at, turn, Mathf.Clamp(scale, 0.2f, 3f), Mathf.Clamp(life, 0.3f, 30f));
            }
            catch (Exception ex)
            {
                // An exception is logged at debug level only and leaves made null, which sends the
                // call to the fallback below.
                Plugin.Log.LogDebug("A Megin art look failed: " + ex.Message);
            }
            finally
            {
                ZNetView.m_forceDisableInit = saved;
            }

            if (made == null)
            {
                // The fallback copy is rotated and destroyed after the clamped life, and it is not
                // parented to follow.
                made = Ball(name, at, tone, tint, scale);
                if (made != null)
                {
                    made.transform.rotation = turn;
                    UnityEngine.Object.Destroy(made, Mathf.Clamp(life, 0.3f, 30f));
                }

                return made;
            }

            // Objects from FxApi are dressed with a non-looping style marked Borrowed, while
            // Ball's copies use a looping style.
            FxStyle style = Style(tone, tint, follow, false);
            style.Borrowed = true;
            MeginFx.Dress(made, style);
            if (follow != null)
            {
                made.transform.SetParent(follow, true);
            }

            return made;
        }

        /// <summary>
        /// Builds a purely visual copy of a game prefab. It returns null when the prefab is missing
        /// or instantiation throws. Scale is applied relative to the prefab's own scale and held to
        /// 0.2..3.
        /// </summary>
        internal static GameObject Ball(string name, Vector3 at, Color tone, bool tint, float scale)
        {
            GameObject prefab = Prefab(name);
            if (prefab == null)
            {
                return null;
            }

            GameObject made;
            bool saved = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("A Megin art ball failed: " + ex.Message);
                return null;
            }
            finally
            {
                ZNetView.m_forceDisableInit = saved;
            }

            made.name = "MPL_ArtB_" + name;
            Strip(made);
            made.transform.localScale = prefab.transform.localScale * Mathf.Clamp(scale, 0.2f, 3f);
            MeginFx.Dress(made, Style(tone, tint, null, true));
            return made;
        }

        /// <summary>
        /// Takes out the copy's gameplay behaviour: projectiles, area damage, transform sync, timed
        /// destruction and network views are destroyed at once. Rigidbodies become kinematic with
        /// no collisions, and colliders are disabled.
        /// </summary>
        private static void Strip(GameObject made)
        {
            foreach (Projectile proj in made.GetComponentsInChildren<Projectile>(true))
            {
                UnityEngine.Object.DestroyImmediate(proj);
            }

            foreach (Aoe aoe in made.GetComponentsInChildren<Aoe>(true))
            {
                UnityEngine.Object.DestroyImmediate(aoe);
            }

            foreach (ZSyncTransform zsync in made.GetComponentsInChildren<ZSyncTransform>(true))
            {
                UnityEngine.Object.DestroyImmediate(zsync);
            }

            foreach (TimedDestruction timed in made.GetComponentsInChildren<TimedDestruction>(true))
            {
                UnityEngine.Object.DestroyImmediate(timed);
            }

            foreach (Rigidbody body in made.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.detectCollisions = false;
            }

            foreach (Collider shape in made.GetComponentsInChildren<Collider>(true))
            {
                shape.enabled = false;
            }

            foreach (ZNetView view in made.GetComponentsInChildren<ZNetView>(true))
            {
                UnityEngine.Object.DestroyImmediate(view);
            }
        }

        /// <summary>
        /// The ring centre is snapped to the ground before drawing.
        /// </summary>
        internal static void Ring(Vector3 at, float from, float to, Color tone, float life, float width, float hold = 0f)
        {
            SignatureFx.Ring(SignatureFx.Ground(at), from, to, tone, life, width, hold);
        }

        internal static void Line(Vector3 from, Vector3 to, Color tone, float width, float life)
        {
            SignatureFx.Line(from, to, tone, width, life);
        }

        internal static void Burst(string element, Vector3 at, Color tone, float scale)
        {
            SignatureFx.Burst(element, at, tone, scale);
        }

        internal static void Spark(string element, Vector3 at, Color tone, float scale)
        {
            SignatureFx.Hit(element, at, tone, scale);
        }

        internal static void Chain(Vector3 from, Vector3 to, Color tone, float width, float life)
        {
            // Light quality draws 5 links and otherwise 9. Each point sags below the straight line
            // by sin(πt) × 0.35, so the middle hangs lowest; with 9 links the fifth point sags
            // about 0.34. Every second link uses the Rune colour.
            int links = Light ? 5 : 9;
            Vector3 last = from;
            for (int i = 1; i <= links; i++)
            {
                float t = (float)i / links;
                Vector3 at = Vector3.Lerp(from, to, t) + Vector3.down * Mathf.Sin(t * Mathf.PI) * 0.35f;
                Line(last, at, i % 2 == 0 ? SignatureFx.Rune : tone, width, life);
                last = at;
            }
        }

        internal static void Glyph(Vector3 at, float radius, Color tone, float life)
        {
            // Draws a ring lifted 0.05 above the ground and three diameters at 0°, 60° and 120°,
            // each 1.6 × radius long; the middle one uses the Rune colour.
            Vector3 c = SignatureFx.Ground(at) + Vector3.up * 0.05f;
            Ring(c, radius, radius, tone, life, 0.12f, 0f);
            for (int i = 0; i < 3; i++)
            {
                float a = i * Mathf.PI / 3f;
                Vector3 span = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius * 0.8f;
                Line(c - span, c + span, i == 1 ? SignatureFx.Rune : tone, 0.07f, life);
            }
        }

        internal static void Crown(Character who, Color tone, float life)
        {
            if (who == null)
            {
                return;
            }

            // Draws an eight-sided ring 0.35 above the head (height at least 1.2), with radius 0.7
            // × the body radius but no less than 0.35. Even edges use the Rune colour.
            float high = Mathf.Max(1.2f, who.GetHeight());
            Vector3 ring = who.transform.position + Vector3.up * (high + 0.35f);
            float r = Mathf.Max(0.35f, who.GetRadius() * 0.7f);
            Vector3 last = ring + new Vector3(r, 0f, 0f);
            for (int i = 1; i <= 8; i++)
            {
                float a = i * Mathf.PI * 2f / 8f;
                Vector3 at = ring + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                Line(last, at, i % 2 == 0 ? SignatureFx.Rune : tone, 0.06f, life);
                last = at;
            }
        }

        internal static IEnumerator Follow(Character who, string look, Color tone, bool tint, float seconds, float every, float scale)
        {
            // Seconds are held to 0.5..120. An effect is spawned every interval (at least 0.3 s),
            // and each lives interval + 0.4 s (at most 3), so consecutive effects overlap.
            float until = Time.time + Mathf.Clamp(seconds, 0.5f, 120f);
            while (Time.time < until && who != null && !who.IsDead())
            {
                Fx(look, who.GetCenterPoint(), who.transform.forward, scale, Mathf.Min(every + 0.4f, 3f), tone, tint);
                yield return new WaitForSeconds(Mathf.Max(0.3f, every));
            }
        }

        internal static IEnumerator Bound(Character who, Color tone, float seconds)
        {
            // Every 0.4 seconds, three chains run from points on a circle of radius span + 1.4 to
            // half the character's height. Adding Time.time to the angle turns the anchors over
            // time, and each chain lives 0.5 s, so it overlaps the next draw.
            float until = Time.time + Mathf.Clamp(seconds, 0.5f, 120f);
            while (Time.time < until && who != null && !who.IsDead())
            {
                Vector3 at = SignatureFx.Ground(who.transform.position);
                float span = Mathf.Max(0.8f, who.GetRadius() + 0.5f);
                float height = Mathf.Max(1.2f, who.GetHeight());
                for (int i = 0; i < 3; i++)
                {
                    float a = i * Mathf.PI * 2f / 3f + Time.time;
                    Chain(at + new Vector3(Mathf.Cos(a), 0.05f, Mathf.Sin(a)) * (span + 1.4f), at + Vector3.up * height * 0.5f, tone, 0.12f, 0.5f);
                }

                yield return new WaitForSeconds(0.4f);
            }
        }
    }
}
