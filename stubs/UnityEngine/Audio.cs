// Stand-in for UnityEngine's audio types: sources and listeners hold their settings and play nothing; a clip
// loaded through Resources is a blank placeholder of no length.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public void Play() { }
    }
}
