// Stand-in for Valheim's Chat (the game's assembly, not available here), written for this project:
// the chat window. Lines sent or received are written to standard output as "[chat] name: text".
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

    /// <summary>Says the text as the local player.</summary>
    public void SendText(Talker.Type type, string text)
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        OnNewChatMessage(null, 0L, Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero, type, name, text);
    }

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, string user, string text)
    {
        System.Console.WriteLine("[chat] " + user + ": " + text);
    }

    public override void AddString(string text)
    {
        System.Console.WriteLine("[chat] " + text);
    }
}
