// Stand-in for Valheim's Talker (the game's assembly, not available here), written for this project:
// only its kinds of speech, which chat lines carry.
using UnityEngine;

/// <summary>Speech of a character.</summary>
public class Talker : MonoBehaviour
{
    /// <summary>How far a line carries.</summary>
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}
