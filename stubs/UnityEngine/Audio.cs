// Stand-in for Unity's audio (UnityEngine): clips keep their samples; sources hold their settings
// and record what they were asked to play. Nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed class AudioClip : Object
    {
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        /// <summary>Every clip this source was asked to play, in order.</summary>
        public readonly List<AudioClip> played = new List<AudioClip>();
        private float playStarted = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float time { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        public readonly Dictionary<AudioSourceCurveType, AnimationCurve> customCurves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => customCurves[type] = curve;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => clip != null && playStarted >= 0f && (loop || Time.time - playStarted < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        public void Play() { playStarted = Time.time; if (clip != null) played.Add(clip); }
        public void Stop() => playStarted = -1f;
        /// <summary>
        /// Pause here is the same as Stop, so a later Play starts the clip over, whereas Unity
        /// keeps the paused position.
        /// </summary>
        public void Pause() => playStarted = -1f;
        public void PlayOneShot(AudioClip c) { if (c != null) played.Add(c); }
        /// <summary>
        /// The volume scale is ignored.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale) => PlayOneShot(c);
        /// <summary>
        /// Both PlayClipAtPoint overloads do nothing and record nothing, unlike Unity, which makes
        /// a temporary GameObject with an AudioSource to play the clip.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip c, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume) { }
    }

    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
