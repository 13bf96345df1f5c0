// Stand-in for Valheim's ZInput (the game's assembly, not available here), written for this project:
// the game's named buttons read from the keys the host presses. No gamepad is attached here, so the
// gamepad's buttons are never down.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The game's named buttons over the keyboard.</summary>
public class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "Jump", KeyCode.Space },
        { "Inventory", KeyCode.Tab },
        { "Map", KeyCode.M },
        { "Crouch", KeyCode.LeftControl },
        { "Run", KeyCode.LeftShift },
        { "Sit", KeyCode.X }
    };

    public static bool IsGamepadActive() => false;

    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
}
