// Stand-in for the MidgardPlus main mod's HudApi (the main mod is not available here): the HUD
// layout that add-ons' elements join, so a player can move them; it keeps how far each was moved.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Api
{
    /// <summary>Add-ons' HUD elements in the main mod's layout.</summary>
    public static class HudApi
    {
        private static readonly Dictionary<string, Func<RectTransform>> Elements = new Dictionary<string, Func<RectTransform>>();
        private static readonly Dictionary<string, Vector2> Offsets = new Dictionary<string, Vector2>();

        /// <summary>Adds an element under its id, with its name token and a way to find its rect.</summary>
        public static void Add(string id, string nameToken, Func<RectTransform> rect)
        {
            Elements[id] = rect;
        }

        /// <summary>Whether the player has moved the element in the layout.</summary>
        public static bool Moved(string id)
        {
            return Offsets.ContainsKey(id);
        }
    }
}
