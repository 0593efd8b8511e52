// Stand-in for the Unity engine (UnityEngine.AudioModule): AudioClip, AudioSource and AudioListener, silent; the
// values set are kept, a playing source stays playing until stopped (a clip's length is not counted down), and what a
// source is asked to play (Play with a clip, PlayOneShot) is written to the log.
using System;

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

        public void Play()
        {
            isPlaying = clip != null;
            if (isPlaying)
            {
                Debug.Log($"AudioSource {gameObject.name} plays {clip.name} (loop {loop})");
            }
        }

        public void Stop() => isPlaying = false;

        /// <summary>Nothing is heard; the source's own clip and state are unchanged, as in Unity.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null)
            {
                Debug.Log(FormattableString.Invariant($"AudioSource {gameObject.name} plays {clip.name} once at {volumeScale:0.###}"));
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
    }
}
