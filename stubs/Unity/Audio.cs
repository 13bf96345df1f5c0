// Stand-in for UnityEngine's AudioSource (Unity engine, not available here), written for this project:
// it holds its settings; nothing is heard.
namespace UnityEngine
{
    /// <summary>Plays a clip at its object.</summary>
    public sealed class AudioSource : Behaviour
    {
        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        /// <summary>Stops playing (the stand-in plays nothing).</summary>
        public void Stop()
        {
        }
    }
}
