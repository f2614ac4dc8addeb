// Part of a stand-in for the Unity engine (see README): audio. There is no sound card: clips keep
// their samples, sources keep their settings and know whether they are playing, and nothing is heard.
using System;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioResource : Object { internal AudioResource() { } }

    public class AudioMixer : Object
    {
        readonly System.Collections.Generic.Dictionary<string, float> floats = new System.Collections.Generic.Dictionary<string, float>();
        internal AudioMixer() { }
        // A mixer holds only the groups authored in it, and the stand-in has no mixer assets.
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Array.Empty<AudioMixerGroup>();
        public bool SetFloat(string name, float value) { floats[name] = value; return true; }
        public bool GetFloat(string name, out float value) => floats.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup() { }
    }
}

namespace UnityEngine
{
    public sealed class AudioClip : AudioResource
    {
        float[] data = Array.Empty<float>();
        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples <= 0) throw new ArgumentException("Length, channels and frequency of an AudioClip must be greater than zero");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (data == null || at < 0 || at >= this.data.Length) return false;
            Array.Copy(data, 0, this.data, at, Math.Min(data.Length, this.data.Length - at));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (data == null || at < 0 || at >= this.data.Length) return false;
            Array.Copy(this.data, at, data, 0, Math.Min(data.Length, this.data.Length - at));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioResource res;
        bool playing, paused;
        double startedAt;   // unscaled seconds at which the clip's first sample sounds
        float pitchValue = 1f;

        public AudioResource resource { get => res; set => res = value; }
        public AudioClip clip { get => res as AudioClip; set => res = value; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get => pitchValue; set => pitchValue = value; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }

        double Now => Time.realtimeSinceStartupAsDouble;
        double Elapsed => (Now - startedAt) * Mathf.Abs(pitchValue);

        /// <summary>
        /// Unity follows the audio output. Here a non-looping source stops once real time since
        /// Play, times the absolute pitch, reaches the clip's length, so a 2 s clip at pitch 2
        /// stops after 1 real second.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                if (!playing || paused) return false;
                var c = clip;
                if (loop || c == null) return playing;
                if (Elapsed >= c.length) playing = false;
                return playing;
            }
        }
        public float time
        {
            get { var c = clip; if (!playing || c == null || c.length <= 0f) return 0f; double e = Math.Max(0, Elapsed); return (float)(loop ? e % c.length : Math.Min(e, c.length)); }
            set { startedAt = Now - value / Math.Max(1e-6f, Mathf.Abs(pitchValue)); }
        }

        public void Play()
        {
            paused = false;
            if (res == null || !isActiveAndEnabled) { playing = false; return; }
            playing = true;
            startedAt = Now;
        }
        public void PlayDelayed(float delay)
        {
            Play();
            if (playing) startedAt = Now + Math.Max(0f, delay);
        }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (playing) paused = true; }
        public void UnPause() { paused = false; }

        void OnEnable() { if (playOnAwake && res != null) Play(); }
        void OnDisable() { Stop(); }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        /// <summary>
        /// Always gives silence: the array is zeroed, where Unity copies the samples the listener
        /// is currently putting out on that channel.
        /// </summary>
        public static void GetOutputData(float[] samples, int channel) { if (samples != null) Array.Clear(samples, 0, samples.Length); }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
#pragma warning disable CS0067 // the stand-in's output device never changes
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
#pragma warning restore CS0067
    }
}
