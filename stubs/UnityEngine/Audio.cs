// Stand-in for the Unity engine (UnityEngine.AudioModule): AudioClip, AudioSource and AudioListener, silent; the
// values set are kept and a playing source stays playing until stopped (a clip's length is not counted down).
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        /// <summary>In seconds.</summary>
        public float length { get; internal set; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        /// <summary>0 is 2D, 1 is fully 3D.</summary>
        public float spatialBlend { get; set; }

        /// <summary>True from Play with a clip until Stop.</summary>
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;

        public void Stop() => isPlaying = false;

        /// <summary>Nothing is heard; the source's own clip and state are unchanged, as in Unity.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
        }
    }

    public sealed class AudioListener : Behaviour
    {
    }
}
