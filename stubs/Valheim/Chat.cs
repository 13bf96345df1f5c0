// Stand-in for Valheim's Chat (the game's assembly, not available here), written for this project:
// the chat window. Lines added to it are written to standard output as "[chat] text".
using UnityEngine;

/// <summary>The game's chat.</summary>
public class Chat : Terminal
{
    public static Chat instance;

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

    /// <summary>Whether the chat input has the keyboard; the host never opens it.</summary>
    public bool HasFocus() => m_focused;

    public override void AddString(string text)
    {
        System.Console.WriteLine("[chat] " + text);
    }
}
