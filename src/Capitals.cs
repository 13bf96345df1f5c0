using System;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // A map pin for each of the two capitals, each with an icon of its own: Ydalir a star, Himinbjorg
    // a crenellated tower, both inside a gold ring.
    public static class Capitals
    {
        public const string HallId = "ydalir";
        public const string TowerId = "himinbjorg";
        private const int IconSize = 128;

        /// <summary>
        /// Pins by id. They belong to the map held in _map and are cleared when that map changes.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>(StringComparer.Ordinal);
        private static Minimap _map;
        private static float _next;

        // Drawn once, on first use.
        private static Sprite _hallSprite;
        private static Sprite _towerSprite;
        private static bool _sought;

        internal static int Shown { get { return Pins.Count; } }

        internal static void Reset()
        {
            Pins.Clear();
            _map = null;
            // A zero _next lets the next Step run at once.
            _next = 0;
        }

        // Keeps a pin that already stands where it should; one that has moved is removed and placed anew.
        internal static Minimap.PinData Pin(string id, Vector3 where, string label)
        {
            Minimap map = Minimap.instance;
            // A zero position counts as unknown, and no pin is placed.
            if (map == null || where == Vector3.zero) return null;
            if (!ReferenceEquals(_map, map))
            {
                // A new map is a new world's: nothing of the last is still there to be undone.
                Pins.Clear();
                _map = map;
            }

            Minimap.PinData pin;
            if (Pins.TryGetValue(id, out pin) && pin != null)
            {
                // Distance is measured on the ground plane only, so a height change alone never
                // moves the pin.
                if (Utils.DistanceXZ(pin.m_pos, where) < 1f) return pin;
                map.RemovePin(pin);
            }

            pin = map.AddPin(where, Minimap.PinType.Icon3, label, false, false, 0L, default(Splatform.PlatformUserID));
            Sprite icon = Icon(id);
            // If the icons could not be drawn, the pin keeps the default Icon3 sprite.
            if (pin != null && icon != null) pin.m_icon = icon;
            Pins[id] = pin;
            return pin;
        }

        private static void Drop(string id)
        {
            Minimap.PinData pin;
            if (!Pins.TryGetValue(id, out pin)) return;
            // The pin is taken off the map only if it is the same map it was placed on; the entry
            // is dropped either way.
            if (pin != null && Minimap.instance != null && ReferenceEquals(Minimap.instance, _map)) Minimap.instance.RemovePin(pin);
            Pins.Remove(id);
        }

        internal static void Step(float dt)
        {
            // Every two seconds while a local player and the map are up.
            if (Time.time < _next || Player.m_localPlayer == null || Minimap.instance == null || ZNet.instance == null) return;
            _next = Time.time + 2f;
            try
            {
                if (Lodge.On && Ydalir.Registered && Ydalir.Known) Pin(HallId, Ydalir.Where, TextApi.T("lodgew_hall_name"));
                else Drop(HallId);

                if (ArenaSettings.On && Himinbjorg.Registered && Himinbjorg.Known) Pin(TowerId, Himinbjorg.Where, TextApi.T("lodgea_hall_name"));
                else Drop(TowerId);
            }
            catch (Exception ex)
            {
                // After a failure the next try waits thirty seconds, so the log is not flooded.
                _next = Time.time + 30f;
                Plugin.Log.LogWarning("The capitals could not be marked on the map: " + ex.Message);
            }
        }

        // The tower icon for Himinbjorg, the star for every other id.
        private static Sprite Icon(string id)
        {
            // _sought is set before drawing, so a failed draw is not retried, and both sprites may
            // stay null.
            if (!_sought) { _sought = true; try { _towerSprite = Draw(true); _hallSprite = Draw(false); } catch (Exception ex) { Plugin.Log.LogWarning("The capital pin icons could not be made: " + ex.Message); } }
            return string.Equals(id, TowerId, StringComparison.Ordinal) ? _towerSprite : _hallSprite;
        }

        // 4x4 supersampling per pixel, averaged with premultiplied alpha, for smooth edges.
        private static Sprite Draw(bool tower)
        {
            Texture2D texture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
            texture.name = tower ? "MPL_Icon_Pin_Himinbjorg" : "MPL_Icon_Pin_Capital";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[IconSize * IconSize];
            Color dark = new Color(0.13f, 0.14f, 0.16f, 1f);
            Color gold = new Color(0.85f, 0.66f, 0.24f, 1f);

            for (int y = 0; y < IconSize; y++)
            {
                for (int x = 0; x < IconSize; x++)
                {
                    Color colour = new Color(0f, 0f, 0f, 0f);
                    for (int oy = 0; oy < 4; oy++)
                    {
                        for (int ox = 0; ox < 4; ox++)
                        {
                            // Four sub-samples per axis, at offsets 0.125, 0.375, 0.625 and 0.875
                            // within the pixel.
                            float sx = x + (ox + 0.5f) / 4f;
                            float sy = y + (oy + 0.5f) / 4f;
                            Color sample = Shade(sx, sy, tower, dark, gold);
                            // Premultiplied, so transparent samples outside the disc add no black
                            // to the edge colour.
                            colour += new Color(sample.r * sample.a, sample.g * sample.a, sample.b * sample.a, sample.a);
                        }
                    }
                    colour /= 16f;
                    // Colour is divided back by alpha. Eight gold and eight transparent samples
                    // give gold at alpha 0.5. Alpha below 0.001 is fully transparent.
                    Color linear = colour.a > 0.001f ? new Color(colour.r / colour.a, colour.g / colour.a, colour.b / colour.a, colour.a) : new Color(0f, 0f, 0f, 0f);
                    pixels[y * IconSize + x] = linear;
                }
            }

            texture.SetPixels32(pixels);
            // The second true drops the CPU copy, which leaves the texture unreadable.
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Color Shade(float x, float y, bool tower, Color dark, Color gold)
        {
            // A dark disc with a gold ring, the emblem in gold inside it; outside is transparent.
            float x0 = x - 64f;
            // Centred at (64, 64). Radius above 62 is transparent, 52..58 is the gold ring, and
            // 58..62 is a dark rim outside the ring.
            float y0 = y - 64f;
            float distance = Mathf.Sqrt(x0 * x0 + y0 * y0);
            if (distance > 62f) return new Color(0f, 0f, 0f, 0f);
            if (distance >= 52f && distance <= 58f) return gold;
            bool filled = tower ? InTower(x, y) : InStar(x0, y0);
            return filled ? gold : dark;
        }

        // Base, shaft with a window and crenellated top; the arched doorway at the foot is cut out.
        private static bool InTower(float x, float y)
        {
            // A rectangle x 58..70, y 30..40 under a half disc of radius 6 centred at (64, 40). It
            // is cut out of the base and the shaft. Texture y grows upward, so y 25..31 is the
            // base at the bottom.
            bool doorway = x >= 58f && x <= 70f && y >= 30f && y <= 46f
                && (y <= 40f || (x - 64f) * (x - 64f) + (y - 40f) * (y - 40f) <= 36f);
            if (doorway) return false;

            if (x >= 38f && x <= 90f && y >= 25f && y <= 31f) return true;
            // The window, x 61..67 and y 58..70, is left out of the shaft.
            if (x >= 48f && x <= 80f && y >= 31f && y <= 84f) return !(x >= 61f && x <= 67f && y >= 58f && y <= 70f);
            // Three merlons, each 9 wide, with gaps of 5 and 5.5 between them.
            if (y >= 84f && y <= 96f)
            {
                // The crenellation.
                return (x >= 45f && x <= 54f) || (x >= 59.5f && x <= 68.5f) || (x >= 74f && x <= 83f);
            }
            return false;
        }

        // A star whose radius follows the square of |cos(4 * angle)|.
        private static bool InStar(float cx, float cy)
        {
            float angle = Mathf.Atan2(cy, cx);
            float distance = Mathf.Sqrt(cx * cx + cy * cy);
            float weaving = Mathf.Abs(Mathf.Cos(angle * 4f));
            // The radius runs from 16 to 38, still inside the ring's inner edge of 52.
            // |cos(4·angle)| peaks eight times, giving eight points.
            return distance <= 16f + 22f * weaving * weaving;
        }
    }
}
