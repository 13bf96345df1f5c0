// Stand-in for Valheim's Console (the game's assembly, not available here), written for this project:
// the F5 console. Typed lines run commands through Terminal; everything it prints is written to
// standard output as "[console] text".
using UnityEngine;

/// <summary>The game's console window.</summary>
public class Console : Terminal
{
    public static Console instance;

    public bool m_cheat;
    private static bool s_visible;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    protected override void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => s_visible;

    public bool IsCheatsEnabled() => m_cheat;

    public void Print(string text)
    {
        AddString(text);
    }

    public override void AddString(string text)
    {
        base.AddString(text);
        System.Console.WriteLine("[console] " + text);
    }
}
