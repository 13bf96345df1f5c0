using System;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The art for Ullr's tablet, drawn in code: wooden planks, a bone plate, the file-stamp
    /// sigil, a rune-portrait, the inventory icon, and a 3D render of the hunter in his own kit
    /// where there is a display to render it on.
    /// </summary>
    internal static class LicenseArt
    {
        internal static readonly Color32 Ink = new Color32(46, 32, 21, 255);
        internal static readonly Color32 InkSoft = new Color32(104, 82, 60, 255);
        internal static readonly Color32 Bone = new Color32(214, 201, 170, 255);
        internal static readonly Color32 BoneDark = new Color32(184, 168, 135, 255);
        internal static readonly Color32 Iron = new Color32(66, 66, 70, 255);
        internal static readonly Color32 IronLit = new Color32(112, 110, 106, 255);

        /// <summary>
        /// Built once and shared by every caller for the rest of the session.
        /// </summary>
        static Texture2D _wood, _sigil, _plate;
        static Sprite _icon;

        static Texture2D Blank(int w, int h)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        /// <summary>
        /// Clamping lets noise sums that stray below 0 or above 1 saturate at the end colours.
        /// </summary>
        static Color Mix(Color32 a, Color32 b, float t) { return Color.Lerp(a, b, Mathf.Clamp01(t)); }

        /// <summary>
        /// Planks of dark walnut, generated rather than shipped.
        /// </summary>
        internal static Texture2D Wood()
        {
            if (_wood != null) return _wood;
            var t = Blank(256, 160);
            var dark = new Color32(66, 45, 29, 255);
            var lit = new Color32(110, 78, 50, 255);
            var px = new Color[256 * 160];
            for (int y = 0; y < 160; y++)
            for (int x = 0; x < 256; x++)
            {
                float wave = Mathf.PerlinNoise(x * 0.012f, y * 0.040f) * 18f;
                // Offsetting y by `wave` bends the grain lines instead of leaving them straight.
                float grain = Mathf.PerlinNoise(x * 0.015f, (y + wave) * 0.32f);
                float worm = Mathf.PerlinNoise(x * 0.20f + 31f, y * 1.3f) * 0.18f;
                float streak = Mathf.Sin((y + wave) * 0.42f) * 0.07f;
                px[y * 256 + x] = Mix(dark, lit, grain * 0.75f + worm + streak);
            }
            t.SetPixels(px);
            // Apply with false, false builds no mipmaps and keeps the pixels readable on the CPU,
            // which Icon needs because it samples this texture and the sigil with
            // GetPixelBilinear.
            t.Apply(false, false);
            _wood = t;
            return t;
        }

        /// <summary>Bone-coloured plate.</summary>
        internal static Texture2D Plate()
        {
            if (_plate != null) return _plate;
            var t = Blank(256, 160);
            var px = new Color[256 * 160];
            for (int y = 0; y < 160; y++)
            for (int x = 0; x < 256; x++)
            {
                float wave = Mathf.PerlinNoise(x * 0.03f + 7f, y * 0.05f) * 0.5f
                           + Mathf.PerlinNoise(x * 0.25f, y * 0.25f) * 0.15f;
                // A darker plate round the edges.
                float edge = Mathf.Min(Mathf.Min(x, 255 - x) / 40f, Mathf.Min(y, 159 - y) / 30f);
                px[y * 256 + x] = Mix(BoneDark, Bone, wave + Mathf.Clamp01(edge) * 0.55f);
            }
            t.SetPixels(px);
            t.Apply(false, false);
            _plate = t;
            return t;
        }

        // === the file stamp ===

        static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // The floor on the squared length keeps a zero-length segment from dividing by zero; t
            // then becomes 0 and the distance is to `a`.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }

        /// <summary>
        /// Distance in pixels from `p` to the stroke, degrees clockwise from the positive x
        /// axis the way atan2 reads them, which are clockwise here because y runs down.
        /// </summary>
        static float Arc(Vector2 p, Vector2 centre, float radius, float from, float to)
        {
            var d = p - centre;
            float deg = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            // Atan2 gives -180 to 180; this folds it into 0 to 360, so `from` must not exceed `to`
            // and a range that wraps past 0 degrees is not supported.
            if (deg < 0f) deg += 360f;
            if (deg >= from && deg <= to) return Mathf.Abs(d.magnitude - radius);
            var a = centre + new Vector2(Mathf.Cos(from * Mathf.Deg2Rad), Mathf.Sin(from * Mathf.Deg2Rad)) * radius;
            var b = centre + new Vector2(Mathf.Cos(to * Mathf.Deg2Rad), Mathf.Sin(to * Mathf.Deg2Rad)) * radius;
            return Mathf.Min((p - a).magnitude, (p - b).magnitude);
        }

        /// <summary>
        /// The stamp as a distance field, negative inside the lead. Centred at (128,128) in
        /// a 256 pixel field: a ring with four batons, an arc closed by a chord, and a
        /// horizontal stave with strokes at either end.
        /// </summary>
        internal static float SigilDistance(Vector2 p)
        {
            var c = new Vector2(128f, 128f);
            // The ring.
            float d = Mathf.Abs((p - c).magnitude - 100f) - 3.5f;
            // Four batons outside it, every 90 degrees.
            for (int i = 0; i < 4; i++)
            {
                // Batons start at 45 degrees, so they sit on the diagonals; their tips reach 125.5
                // px from the centre, inside the 128 px half-field.
                float ang = (45f + 90f * i) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                d = Mathf.Min(d, Segment(p, c + dir * 106f, c + dir * 122f) - 3.5f);
            }
            // The heavy arc, with a thin chord across its opening.
            var o = new Vector2(150f, 128f);
            d = Mathf.Min(d, Arc(p, o, 76f, 118f, 242f) - 4f);
            var a = o + new Vector2(Mathf.Cos(118f * Mathf.Deg2Rad), Mathf.Sin(118f * Mathf.Deg2Rad)) * 76f;
            // The chord joins the arc's ends near x 114, closing the arc into a D.
            var e = o + new Vector2(Mathf.Cos(242f * Mathf.Deg2Rad), Mathf.Sin(242f * Mathf.Deg2Rad)) * 76f;
            d = Mathf.Min(d, Segment(p, a, e) - 1.4f);
            // The horizontal stave and the strokes at its ends.
            d = Mathf.Min(d, Segment(p, new Vector2(52f, 128f), new Vector2(196f, 128f)) - 2.6f);
            d = Mathf.Min(d, Segment(p, new Vector2(212f, 128f), new Vector2(192f, 140f)) - 3f);
            d = Mathf.Min(d, Segment(p, new Vector2(212f, 128f), new Vector2(192f, 116f)) - 3f);
            d = Mathf.Min(d, Segment(p, new Vector2(52f, 128f), new Vector2(40f, 142f)) - 2.2f);
            d = Mathf.Min(d, Segment(p, new Vector2(52f, 128f), new Vector2(40f, 114f)) - 2.2f);
            d = Mathf.Min(d, Segment(p, new Vector2(64f, 128f), new Vector2(52f, 142f)) - 2.2f);
            d = Mathf.Min(d, Segment(p, new Vector2(64f, 128f), new Vector2(52f, 114f)) - 2.2f);
            return d;
        }

        /// <summary>
        /// The stamp, inked on clear with an antialiased edge, 256 pixels square.
        /// </summary>
        internal static Texture2D Sigil()
        {
            if (_sigil != null) return _sigil;
            var t = Blank(256, 256);
            var px = new Color[256 * 256];
            var ink = (Color)Ink;
            for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                float dist = SigilDistance(new Vector2(x + 0.5f, y + 0.5f));
                // A soft antialiased edge.
                float a = Mathf.Clamp01(0.5f - dist) * 0.92f;
                px[y * 256 + x] = new Color(ink.r, ink.g, ink.b, a);
            }
            t.SetPixels(px);
            t.Apply(false, false);
            _sigil = t;
            return t;
        }

        /// <summary>
        /// A rune-portrait on a vignetted bone ground: an eye with a lid arc and a nose
        /// bridge drawn in ink, and a bone-coloured mark painted over it.
        /// </summary>
        internal static Texture2D RunePortrait(int affinity)
        {
            // A new texture each call, never cached, so the caller owns it.
            var t = Blank(200, 250);
            var px = new Color[200 * 250];
            var paper = new Color32(92, 70, 48, 255);
            var eye = new Vector2(100f, 150f);
            for (int y = 0; y < 250; y++)
            for (int x = 0; x < 200; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                // Darkening starts 70 px from the centre and reaches the full 0.35 at 190 px; a
                // corner, about 160 px out, gets 1 - 0.75 * 0.35, about 0.74.
                float vignette = 1f - Mathf.Clamp01(((p - new Vector2(100f, 125f)).magnitude - 70f) / 120f) * 0.35f;
                var bg = Mix(BoneDark, Bone, Mathf.PerlinNoise(x * 0.05f, y * 0.05f) * 0.6f) * vignette;
                // The eye itself: an iris disc, a lid arc above it, and a nose bridge below.
                float dEye = (p - eye).magnitude - 40f;
                var ap = new Vector2((p.x - 100f) / 82f, (p.y - 30f) / 58f);
                // The lid is an ellipse centred at (100, 30) with semi-axes 82 and 58, scaled back
                // to pixels by 58; 999 removes it from the min below its bottom at y 88.
                float lids = p.y < 88f ? (ap.magnitude - 1f) * 58f : 999f;
                dEye = Mathf.Min(dEye, lids);
                dEye = Mathf.Min(dEye, Segment(p, new Vector2(100f, 98f), new Vector2(100f, 112f)) - 13f);
                float dLine = Mathf.Clamp01(0.5f - dEye);
                // The mark, painted after the eye so it wins the pixels it covers.
                float mark = Mathf.Min(Mathf.Min(Segment(p, new Vector2(84f, 22f), new Vector2(84f, 66f)),
                                                   Segment(p, new Vector2(84f, 66f), new Vector2(116f, 56f))),
                                              Segment(p, new Vector2(116f, 56f), new Vector2(116f, 22f))) - 2.5f;
                float dMark = Mathf.Clamp01(0.5f - mark);
                var lidCol = Color.Lerp(bg, paper, dLine * 0.85f);
                px[y * 200 + x] = Color.Lerp(lidCol, Bone, dMark * 0.8f);
            }
            t.SetPixels(px);
            t.Apply(false, false);
            return t;
        }

        /// <summary>
        /// The inventory icon: a rounded wooden tablet with a bone face carrying the sigil,
        /// and an iron rivet in each corner.
        /// </summary>
        internal static Sprite Icon()
        {
            if (_icon != null) return _icon;
            // A failure is logged and returns null without caching, so the next call tries again.
            try
            {
                var t = Blank(64, 64);
                var wood = Wood();
                var sigil = Sigil();
                var px = new Color[64 * 64];
                for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // A rounded rectangle, antialiased at its rim.
                    float qx = Mathf.Max(Mathf.Abs(x + 0.5f - 32f) - 22f, 0f);
                    float qy = Mathf.Max(Mathf.Abs(y + 0.5f - 32f) - 27f, 0f);
                    float dist = new Vector2(qx, qy).magnitude - 3f;
                    if (dist > 1f)
                    {
                        px[y * 64 + x] = Color.clear;
                        continue;
                    }
                    var col = wood.GetPixelBilinear(x / 64f, y / 64f);
                    if (Mathf.Abs(x + 0.5f - 32f) < 19f && Mathf.Abs(y + 0.5f - 32f) < 24f)
                    {
                        col = Bone;
                        var s = sigil.GetPixelBilinear((x - 13f) / 38f, (y - 13f) / 38f);
                        // The bone face runs from y 8 to 56 but the sigil square only from 13 to
                        // 51; this test keeps the clamped edge texels from being smeared over the
                        // rest of the face.
                        if (x >= 13 && x < 51 && y >= 13 && y < 51)
                            col = Color.Lerp(col, new Color(s.r, s.g, s.b, 1f), s.a);
                    }
                    bool rivet = new Vector2(x - 15.5f, y - 7.5f).magnitude < 2.2f
                              || new Vector2(x - 48.5f, y - 7.5f).magnitude < 2.2f
                              || new Vector2(x - 15.5f, y - 56.5f).magnitude < 2.2f
                              || new Vector2(x - 48.5f, y - 56.5f).magnitude < 2.2f;
                    if (rivet) col = IronLit;
                    // Alpha is set last so the bone face and rivets keep the rim's fade; it ramps
                    // from 1 at dist 0 to 0 at dist 1.
                    col.a = Mathf.Clamp01(1f - dist);
                    px[y * 64 + x] = col;
                }
                t.SetPixels(px);
                t.Apply(false, false);
                // At 100 pixels per unit the sprite is 0.64 units across.
                _icon = Sprite.Create(t, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
                _icon.name = "MPL_Ullarspjald_icon";
                return _icon;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not draw the icon for Ullr's tablet: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A 3D render of the hunter standing in his own gear, or null where there is none to
        /// be had (a headless server, portraits switched off, or a render that came out dark).
        /// `rendered` tells the caller whether a portrait was made.
        /// </summary>
        internal static Texture Portrait(global::Player player, out bool rendered)
        {
            rendered = false;
            if (player == null || Lodge.Headless || !HuntSettings.PortraitsOn) return null;
            GameObject rig = null;
            RenderTexture rt = null;
            try
            {
                // The head: the helmet from `VisEquipment` when it has one, otherwise the
                // head bone of a humanoid animator in the player's children.
                Transform head = null;
                var vis = player.GetComponent<global::VisEquipment>();
                if (vis != null && vis.m_helmet != null) head = vis.m_helmet;
                if (head == null)
                {
                    var anim = player.GetComponentInChildren<Animator>();
                    if (anim != null && anim.isHuman) head = anim.GetBoneTransform(HumanBodyBones.Head);
                }
                var focus = head != null ? head.position + Vector3.up * 0.06f
                    : player.transform.position + Vector3.up * 1.65f;
                var forward = player.transform.forward;
                // The direction is flattened so the camera sits level with the face; a player
                // facing almost straight up or down falls back to world forward.
                forward.y = 0f;
                if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
                forward.Normalize();

                // The player's own render layers, so the picture shows his kit.
                int mask = 0;
                // The mask holds every layer an enabled renderer uses, so anything else near the
                // head on those layers also shows in the picture.
                foreach (var r in player.GetComponentsInChildren<Renderer>())
                    if (r != null && r.enabled) mask |= 1 << r.gameObject.layer;
                // No enabled renderers means nothing to draw; the finally block still runs and rig
                // is still null here.
                if (mask == 0) return null;

                rig = new GameObject("MPL_LicencePortrait");
                var cam = rig.AddComponent<Camera>();
                // A disabled camera draws only on the explicit Render call below, not every frame.
                cam.enabled = false;
                cam.transform.position = focus + forward * 1.15f + Vector3.up * 0.02f;
                // Aiming 0.10 below the focus from 0.02 above it tilts the view slightly downward.
                cam.transform.LookAt(focus - Vector3.up * 0.10f);
                cam.fieldOfView = 26f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 8f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.36f, 0.29f, 0.21f, 1f);
                cam.cullingMask = mask;
                cam.allowHDR = false;
                cam.allowMSAA = false;

                // Its own light on the same layers, so the render is not left dark.
                var lampGo = new GameObject("Lamp");
                lampGo.transform.SetParent(rig.transform, false);
                lampGo.transform.localPosition = new Vector3(0.35f, 0.3f, 0f);
                var lamp = lampGo.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.range = 4f;
                lamp.intensity = 1.3f;
                lamp.color = new Color(1f, 0.9f, 0.76f);
                lamp.shadows = LightShadows.None;
                // The lamp only lights the masked layers, so it adds no light to the rest of the
                // scene during its life.
                lamp.cullingMask = mask;

                rt = new RenderTexture(256, 320, 24, RenderTextureFormat.ARGB32);
                rt.Create();
                cam.targetTexture = rt;
                cam.Render();
                // The camera lets go of the texture before the rig is destroyed, so on success the
                // caller alone owns `rt` and must release and destroy it.
                cam.targetTexture = null;
                // A render that came out dark, or showing little but the ground colour,
                // counts as no portrait at all.
                if (!Lit(rt))
                {
                    rt.Release(); UnityEngine.Object.Destroy(rt);
                    return null;
                }
                rendered = true;
                return rt;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not draw a portrait for Ullr's tablet: " + e.Message);
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                return null;
            }
            finally
            {
                // This runs on every path, success included, because the rig is only needed for
                // the single Render call.
                if (rig != null) UnityEngine.Object.Destroy(rig);
            }
        }

        /// <summary>
        /// Whether the render put any pixels on its target at all: a small downscale is read
        /// back and checked for its mean brightness and for how many of its pixels stand clear
        /// of the ground colour the camera fills first.
        /// </summary>
        static bool Lit(RenderTexture target)
        {
            // The active render texture is restored in finally, since ReadPixels needs this one to
            // be active.
            var was = RenderTexture.active;
            // 32 by 40 keeps the 4:5 shape of the 256 by 320 render.
            var read = new Texture2D(32, 40, TextureFormat.RGBA32, false);
            try
            {
                var small = RenderTexture.GetTemporary(32, 40, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(target, small);
                RenderTexture.active = small;
                read.ReadPixels(new Rect(0f, 0f, 32f, 40f), 0, 0);
                read.Apply(false);
                RenderTexture.ReleaseTemporary(small);
                var px = read.GetPixels32();
                const float P = 255f;
                // This is the camera's background colour in bytes: 0.36, 0.29 and 0.21 times 255
                // give about 92, 74 and 54, so a change to one must be copied to the other.
                var ground = new Color32(92, 74, 54, 255);
                int stands = 0;
                float sum = 0f;
                foreach (var p in px)
                {
                    sum += (p.r + p.g + p.b) / (3f * P);
                    if (Mathf.Abs(p.r - ground.r) + Mathf.Abs(p.g - ground.g) + Mathf.Abs(p.b - ground.b) > 30) stands++;
                }
                sum /= px.Length;
                // For the 32 by 40 readback, 1280 pixels, at least 107 must differ from the ground
                // by more than 30 summed over the channels, and the mean brightness must pass
                // 0.08, about 20 of 255.
                return sum > 0.08f && stands > px.Length / 12;
            }
            finally { RenderTexture.active = was; UnityEngine.Object.Destroy(read); }
        }
    }
}
