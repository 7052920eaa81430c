// Stand-in for the Unity engine: AudioClip (sample data kept in memory), AudioSource, AudioListener, UnityEngine.Audio mixer types (no sound output).
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>
    /// An in-memory imitation of Unity audio. A clip keeps its samples in a float array, and a
    /// source counts as playing until Time.time passes the clip length divided by the absolute
    /// pitch. No sound is ever produced, and output and spectrum reads give silence.
    /// </summary>
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioVelocityUpdateMode { Auto, Fixed, Dynamic }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public sealed class AudioClip : Object
    {
        float[] m_Data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public bool ambisonic => false;
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            var c = new AudioClip { name = name, samples = lengthSamples, channels = Math.Max(1, channels), frequency = frequency };
            c.m_Data = new float[Math.Max(0, lengthSamples) * c.channels];
            // Unlike Unity, which may call the reader callback repeatedly to fill or stream data,
            // this stub calls it once, at creation, with the whole buffer.
            if (pcmreadercallback != null) pcmreadercallback(c.m_Data);
            return c;
        }
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool UnloadAudioData() => true;
        public bool SetData(float[] data, int offsetSamples)
        {
            int off = offsetSamples * channels;
            for (int i = 0; i < data.Length && off + i < m_Data.Length; i++) m_Data[off + i] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            int off = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = off + i < m_Data.Length ? m_Data[off + i] : 0f;
            return true;
        }
    }

    public class AudioBehaviour : Behaviour { }

    public class AudioSource : AudioBehaviour
    {
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool spatialize { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float time { get; set; }
        public int timeSamples { get; set; }
        /// <summary>
        /// Unlike Unity, where a paused source reports false, Pause here clears only m_Playing, so
        /// isPlaying stays true until m_PlayingUntil passes.
        /// </summary>
        public bool isPlaying => m_PlayingUntil > Time.time || (m_Playing && loop);
        public bool isVirtual => false;
        bool m_Playing; float m_PlayingUntil;
        // Stand-in only: the clips started with PlayOneShot, most recent last.
        public readonly List<AudioClip> playedOneShots = new List<AudioClip>();
        public void Play() { m_Playing = true; m_PlayingUntil = Time.time + (clip != null ? clip.length / Math.Max(0.01f, Math.Abs(pitch)) : 0f); }
        /// <summary>
        /// All three delayed forms ignore their delay and start at once, unlike Unity.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void PlayScheduled(double time) => Play();
        public void Stop() { m_Playing = false; m_PlayingUntil = 0f; }
        public void Pause() => m_Playing = false;
        public void UnPause() => m_Playing = true;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// volumeScale is ignored, and the clip is only recorded, whereas Unity plays it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) playedOneShots.Add(clip); }
        public void SetScheduledEndTime(double time) { }
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        /// <summary>
        /// Does nothing, unlike Unity, which creates a temporary object to play the clip.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }

    public class AudioListener : AudioBehaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public static void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
    }
    public class AudioReverbZone : Behaviour { }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
    public class AudioHighPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_Params = new Dictionary<string, float>();
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// Always returns true, unlike Unity, which returns false for a parameter the mixer does
        /// not expose.
        /// </summary>
        public bool SetFloat(string name, float value) { m_Params[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_Params.TryGetValue(name, out value);
        public bool ClearFloat(string name) => m_Params.Remove(name);
        /// <summary>
        /// Always empty, unlike Unity, which searches the mixer's groups.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => new AudioMixerGroup[0];
        public AudioMixerSnapshot FindSnapshot(string name) => new AudioMixerSnapshot { name = name };
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
    public class AudioMixerSnapshot : Object { public AudioMixer audioMixer { get; set; } public void TransitionTo(float timeToReach) { } }
}
