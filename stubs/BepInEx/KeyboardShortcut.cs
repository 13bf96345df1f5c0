// Stand-in for BepInEx's KeyboardShortcut (BepInEx loader, not available here): a main key with
// modifier keys, read from the stand-in Input and written in a .cfg file as "LeftAlt + J".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A key to press while some modifier keys are held.</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftCommand, KeyCode.RightCommand
        };

        private readonly KeyCode[] _modifiers;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? new KeyCode[0]; } }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = mainKey == KeyCode.None || modifiers == null
                ? new KeyCode[0]
                : modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k).ToArray();
        }

        /// <summary>The text of the .cfg file: the modifiers, then the main key, joined by " + ".</summary>
        public string Serialize()
        {
            return MainKey == KeyCode.None ? "" : string.Join(" + ", Modifiers.Append(MainKey));
        }

        /// <summary>Reads "LeftAlt + J" (or "J + LeftAlt"); text that names no key gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            List<KeyCode> keys = new List<KeyCode>();
            foreach (string part in (text ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key)) return Empty;
                keys.Add(key);
            }
            if (keys.Count == 0) return Empty;
            // The main key is the last one, unless only the first is not a modifier key.
            int main = keys.Count - 1;
            if (ModifierKeys.Contains(keys[main]) && !ModifierKeys.Contains(keys[0])) main = 0;
            KeyCode mainKey = keys[main];
            keys.RemoveAt(main);
            return new KeyboardShortcut(mainKey, keys.ToArray());
        }

        public override string ToString()
        {
            return Serialize();
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override bool Equals(object obj) { return obj is KeyboardShortcut other && Equals(other); }

        public override int GetHashCode() { return Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k); }
    }
}
