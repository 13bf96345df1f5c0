// Stand-in for Valheim's MessageHud (the game's assembly, not available here), written for this project:
// the on-screen messages. Nothing is drawn: each message is written, localized, to standard output
// as "[message] text".
using UnityEngine;

/// <summary>Shows the player's messages.</summary>
public class MessageHud : MonoBehaviour
{
    /// <summary>Where a message appears.</summary>
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool priority = false)
    {
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        System.Console.WriteLine("[message] " + shown + (amount > 1 ? " x" + amount : ""));
    }
}
