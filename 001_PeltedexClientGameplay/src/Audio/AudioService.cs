/*
 * Plays catalog cues through a Unity component that is created on first use and kept across scene
 * loads, reached through the static Play, SetZoneMusic and SetCombat. Sound effects rotate over
 * eight non-looping sources. A play only happens after the catalog lookup, a clip load, the cue
 * gate's cooldown check and a non-zero volume. Music follows the director: when its wanted cue
 * changes, StartMusic swaps which of two looping sources is active, and Update fades the new one
 * in and the old one out over FadeSeconds. Loaded clips are cached by path, and volume changes
 * from AudioVolume are applied to the music at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Audio
{
    /// <summary>
    /// Joue les sons du catalogue sur plusieurs AudioSource en rotation et les musiques sur
    /// deux AudioSource qui se croisent en fondu : un son manquant, un catalogue absent ou un
    /// clip introuvable se rabattent sur le silence, jamais sur une erreur.
    /// </summary>
    public sealed class AudioService : MonoBehaviour
    {
        /// <summary>Nombre de sources one-shot utilisées en rotation.</summary>
        public const int SfxVoices = 8;

        /// <summary>Durée du fondu croisé entre deux musiques, en secondes.</summary>
        public const float FadeSeconds = 1.5f;

        private static AudioService _instance;
        /// <summary>
        /// Set after any exception during creation or Awake and never cleared, so Instance stops
        /// trying to build the service for the rest of the run.
        /// </summary>
        private static bool _failed;

        private readonly CueGate _gate = new CueGate();
        private readonly MusicDirector _director = new MusicDirector();
        private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);

        private AudioCatalog _catalog;
        private readonly AudioSource[] _sfx = new AudioSource[SfxVoices];
        private readonly AudioSource[] _music = new AudioSource[2];
        private int _nextSfx;
        private int _activeMusic;
        private float _fade = 1f;
        private float _entryVolume = 1f;
        private string _playingMusic = string.Empty;

        /// <summary>L'instance du service, créée à la première demande ; null hors partie en cours d'exécution.</summary>
        public static AudioService Instance
        {
            get
            {
                // Outside play mode this returns null. AddComponent runs Awake right away, so if
                // Awake fails, _failed is set but the component is still stored and returned; the
                // null checks on the catalog and the sources then keep it silent.
                if (_instance == null && !_failed && Application.isPlaying)
                {
                    try
                    {
                        var go = new GameObject("AudioService");
                        DontDestroyOnLoad(go);
                        _instance = go.AddComponent<AudioService>();
                    }
                    catch (Exception)
                    {
                        _failed = true;
                    }
                }

                return _instance;
            }
        }

        /// <summary>Joue un cue s'il est au catalogue, hors de son délai anti-mitraille et avec un volume non nul ; sinon silence.</summary>
        public static void Play(string cue)
        {
            var service = Instance;
            if (service != null)
            {
                service.PlayCue(cue);
            }
        }

        /// <summary>Passe la musique calme d'une zone, ou la coupe (cue vide ou inconnu).</summary>
        public static void SetZoneMusic(string cue)
        {
            var service = Instance;
            // StartMusic runs only when the director's call returns true.
            if (service != null && service._director.SetZone(cue))
            {
                service.StartMusic();
            }
        }

        /// <summary>La musique de combat passe au-dessus de celle de la zone, ou redescend quand le combat finit.</summary>
        public static void SetCombat(bool inCombat)
        {
            var service = Instance;
            if (service != null && service._director.SetCombat(inCombat))
            {
                service.StartMusic();
            }
        }

        private void Awake()
        {
            try
            {
                _catalog = AudioCatalog.LoadDefault();
                for (var i = 0; i < _sfx.Length; i++)
                {
                    _sfx[i] = NewSource("Sfx" + i, loop: false);
                }

                for (var i = 0; i < _music.Length; i++)
                {
                    _music[i] = NewSource("Music" + i, loop: true);
                }

                AudioVolume.Changed += ApplyMusicVolume;
            }
            catch (Exception)
            {
                _failed = true;
                enabled = false;
            }
        }

        private void OnDestroy()
        {
            AudioVolume.Changed -= ApplyMusicVolume;
            // Clears the static only if this component is the one held, so the next Instance call
            // can build a fresh service.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private AudioSource NewSource(string name, bool loop)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform, false);
            var source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            // A spatialBlend of 0 makes every source 2D, so volume does not depend on where the
            // listener is.
            source.spatialBlend = 0f;
            return source;
        }

        private void PlayCue(string cue)
        {
            if (_catalog == null || !_catalog.TryGet(cue, out var entry))
            {
                return;
            }

            // The gate is checked only after a clip has loaded, so a cue whose clip is missing
            // never uses up its cooldown.
            var clip = LoadClip(AudioCatalog.PickClip(entry, UnityEngine.Random.value));
            if (clip == null || !_gate.Allow(cue, entry.cooldownMs, Time.unscaledTime))
            {
                return;
            }

            var gain = AudioVolume.SfxGain(entry.volume);
            if (gain <= 0f)
            {
                return;
            }

            var source = _sfx[_nextSfx];
            // Rotates over the eight sources: after index 7 comes 0.
            _nextSfx = (_nextSfx + 1) % _sfx.Length;
            // Pitch is spread evenly over 1 ± pitchVar. With pitchVar 0.1 and Random.value 0.75,
            // pitch is 1 + 0.5 × 0.1 = 1.05.
            source.pitch = 1f + (UnityEngine.Random.value * 2f - 1f) * entry.pitchVar;
            source.PlayOneShot(clip, gain);
        }

        private void StartMusic()
        {
            var wanted = _director.Current;
            // If the wanted cue is already playing, nothing restarts. _playingMusic is updated
            // before the catalog lookup, so an empty or unknown cue still counts as current; its
            // null clip lets the old music fade out to silence.
            if (wanted == _playingMusic)
            {
                return;
            }

            _playingMusic = wanted;
            AudioClip clip = null;
            _entryVolume = 1f;
            if (_catalog != null && _catalog.TryGet(wanted, out var entry))
            {
                clip = LoadClip(AudioCatalog.PickClip(entry, UnityEngine.Random.value));
                _entryVolume = entry.volume;
            }

            // Skipped if Awake failed before the music sources were created.
            if (_music[0] == null || _music[1] == null)
            {
                return;
            }

            // Flips between 0 and 1. The source that was active becomes the outgoing one and keeps
            // playing while its volume falls.
            _activeMusic = 1 - _activeMusic;
            var incoming = _music[_activeMusic];
            incoming.Stop();
            incoming.clip = clip;
            incoming.volume = 0f;
            if (clip != null)
            {
                incoming.Play();
            }

            // Setting the fade back to 0 hands the volume ramp over to Update.
            _fade = 0f;
        }

        private void Update()
        {
            if (_fade >= 1f)
            {
                return;
            }

            // Unscaled time keeps the fade running even when Time.timeScale is 0. At 60 frames per
            // second each step adds about 0.011, so a full fade takes about 90 frames.
            _fade = Mathf.Min(1f, _fade + Time.unscaledDeltaTime / FadeSeconds);
            ApplyMusicVolume();
            if (_fade >= 1f)
            {
                // When the fade ends, the outgoing source is stopped and its clip cleared, which
                // ApplyMusicVolume treats as silent.
                var outgoing = _music[1 - _activeMusic];
                outgoing.Stop();
                outgoing.clip = null;
            }
        }

        private void ApplyMusicVolume()
        {
            if (_music[0] == null)
            {
                return;
            }

            var gain = AudioVolume.MusicGain(_entryVolume);
            // Both sources use the gain of the current entry: the incoming one gets gain × fade,
            // the outgoing one gain × (1 − fade). For example, gain 0.8 at fade 0.25 gives 0.2 in
            // and 0.6 out.
            _music[_activeMusic].volume = gain * _fade;
            _music[1 - _activeMusic].volume = _music[1 - _activeMusic].clip != null ? gain * (1f - _fade) : 0f;
        }

        private AudioClip LoadClip(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (!_clips.TryGetValue(path, out var clip))
            {
                // Resources.Load returns null for a missing path. That null is cached as well, so
                // the same path is not loaded again.
                clip = Resources.Load<AudioClip>(path);
                _clips[path] = clip;
            }

            return clip;
        }
    }
}
