// Stand-in for UnityEngine's AudioSource and AudioClip (Unity engine, not available here), written for this project:
// they hold their settings and playing state; nothing is heard.
namespace UnityEngine
{
    /// <summary>A sound clip, known by its name.</summary>
    public sealed class AudioClip : Object
    {
    }

    /// <summary>Plays a clip at its object.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;

        public void Stop() => isPlaying = false;
    }
}
