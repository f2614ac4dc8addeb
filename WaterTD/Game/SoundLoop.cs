/*
 * Holds one looping clip as an AudioSource with its own low-pass filter on a child GameObject,
 * plus an optional second source on the same clip pitched slightly lower. Callers set the public
 * Target fields and call Step every frame. Step eases private current values toward the targets,
 * and Drive writes them to the sources, skipping any value unchanged since its last write and
 * stopping a source whose level falls to SilenceGain. Silence cuts both sources at once, and
 * Destroy removes their GameObjects.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace WaterTD.Game
{
    /// <summary>
    /// One loop's output chain: an <c>AudioSource</c> -> <c>AudioLowPassFilter</c> -> the
    /// mixer group, with an optional detuned twin layer playing the same clip.
    ///
    /// Everything eases: level, twin amount, cutoff, pan and pitch each move toward their
    /// targets every step instead of jumping.
    /// </summary>
    public sealed class SoundLoop
    {
        /// <summary>
        /// Seconds for a full 0→1 change. Levels rise faster than they fall: 0 to 1 takes 0.1 s,
        /// and 1 to 0 takes 0.35 s.
        /// </summary>
        public const float RiseSeconds = 0.1f;
        public const float FallSeconds = 0.35f;
        public const float CutoffSeconds = 0.45f;
        public const float PanSeconds = 0.5f;
        public const float PitchSeconds = 0.25f;

        /// <summary>At or below this level the source is stopped rather than played silent.</summary>
        public const float SilenceGain = 0.01f;
        /// <summary>
        /// Twin detune is 7·(1 + 4t) cents for twin amount t: 7 cents at 0, reaching 35 at 1,
        /// capped at TwinMaxCents.
        /// </summary>
        public const float TwinCents = 7f;
        public const float TwinMaxCents = 35f;

        public readonly string Key;
        private readonly AudioSource main, twin;
        private readonly AudioLowPassFilter mainFilter, twinFilter;
        /// <summary>
        /// Eased current values; pan, cutoff and pitch are shared by both layers.
        /// </summary>
        private float gain, pan, twinGain;

        public float TargetGain;
        /// <summary>
        /// Cutoff starts fully open at 22000 Hz.
        /// </summary>
        public float TargetCutoff = 22000f, TargetPan, TargetPitch = 1f, TargetTwin;

        private float cutoff = 22000f, pitch = 1f;

        /// <summary>
        /// One record per source, so each source writes only its own changes.
        /// </summary>
        private readonly Pushed mainPushed = new Pushed(), twinPushed = new Pushed();

        public SoundLoop(string key, Transform parent, AudioMixerGroup bus, bool twinned)
        {
            Key = key;
            AudioClip clip = Sound.Clip(key);
            main = Make(key, parent, bus, clip, out mainFilter);
            if (twinned)
                twin = Make(key + " (twin)", parent, bus, clip, out twinFilter);
        }

        /// <summary>
        /// Each source sits on its own child GameObject so it can carry its own filter. The source
        /// starts silent, stopped and looping, and the filter starts open with Q 1.
        /// </summary>
        private static AudioSource Make(string name, Transform parent, AudioMixerGroup bus, AudioClip clip,
                                        out AudioLowPassFilter filter)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            AudioSource source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.volume = 0f;
            source.resource = clip;
            source.outputAudioMixerGroup = bus;

            filter = holder.AddComponent<AudioLowPassFilter>();
            filter.cutoffFrequency = 22000f;
            filter.lowpassResonanceQ = 1f;
            return source;
        }

        /// <summary>Moves linearly toward the target, taking <paramref name="rise"/> seconds for a
        /// full unit upward and <paramref name="fall"/> seconds downward.</summary>
        public static float Approach(float current, float target, float rise, float fall, float dt)
        {
            // Jumps straight to the target when the duration is zero or less. With rise 0.1 s and
            // dt 0.02, each step moves 0.2.
            float seconds = target > current ? rise : fall;
            return seconds > 0f ? Mathf.MoveTowards(current, target, dt / seconds) : target;
        }

        /// <summary>Moves a frequency toward the target in octaves, six octaves per
        /// <paramref name="seconds"/>, never below 20 Hz.</summary>
        public static float ApproachHz(float current, float target, float seconds, float dt)
        {
            // The 20 Hz floor keeps the log finite. Each step covers 6·dt/seconds octaves; at 0.45
            // s and dt 0.02 that is about 0.27 octave, so 22000 to 12000 Hz (about 0.87 octave)
            // takes four steps.
            current = Mathf.Max(current, 20f);
            target = Mathf.Max(target, 20f);
            float octaves = dt / Mathf.Max(seconds, 0.0001f) * 6f;
            float from = Mathf.Log(current, 2f);
            float to = Mathf.Log(target, 2f);
            return Mathf.Pow(2f, Mathf.MoveTowards(from, to, octaves));
        }

        /// <summary>
        /// settings and onMixer pass unchanged to Sound.SourceVolume. Does nothing for a loop
        /// without a main source.
        /// </summary>
        public void Step(float dt, float settings, bool onMixer)
        {
            if (main == null)
                return;

            gain = Approach(gain, TargetGain, RiseSeconds, FallSeconds, dt);
            twinGain = Approach(twinGain, TargetTwin, RiseSeconds, FallSeconds, dt);
            cutoff = ApproachHz(cutoff, TargetCutoff, CutoffSeconds, dt);
            pan = Approach(pan, TargetPan, PanSeconds, PanSeconds, dt);
            pitch = Approach(pitch, TargetPitch, PitchSeconds, PitchSeconds, dt);

            Drive(main, mainFilter, mainPushed, gain, pitch, settings, onMixer);
            if (twin != null)
            {
                // The twin level multiplies the main level, so it never exceeds the main layer. At
                // twin 1 the pitch ratio is 2^(−35/1200) ≈ 0.980.
                float cents = Mathf.Min(TwinCents * (1f + twinGain * 4f), TwinMaxCents);
                Drive(twin, twinFilter, twinPushed, gain * twinGain, pitch * Mathf.Pow(2f, -cents / 1200f),
                      settings, onMixer);
            }
        }

        /// <summary>
        /// At or below SilenceGain the source stops and only its volume is zeroed. Above it, each
        /// property is written only when it differs from the recorded value, and then a stopped
        /// source with a resource is started.
        /// </summary>
        private void Drive(AudioSource src, AudioLowPassFilter filter, Pushed p,
                           float level, float rate, float settings, bool onMixer)
        {
            if (src == null)
                return;
            if (level <= SilenceGain)
            {
                if (src.isPlaying)
                    src.Stop();
                if (p.volume != 0f)
                {
                    src.volume = 0f;
                    p.volume = 0f;
                }
                return;
            }

            float chain = Sound.SourceVolume(level, settings, onMixer);
            // Both layers read the shared eased pan and cutoff.
            float clampedPan = Mathf.Clamp(pan, -1f, 1f);
            if (chain != p.volume)
            {
                src.volume = chain;
                p.volume = chain;
            }
            if (rate != p.pitch)
            {
                src.pitch = rate;
                p.pitch = rate;
            }
            if (clampedPan != p.pan)
            {
                src.panStereo = clampedPan;
                p.pan = clampedPan;
            }
            if (filter != null && cutoff != p.cutoff)
            {
                filter.cutoffFrequency = cutoff;
                p.cutoff = cutoff;
            }
            // Starting only after the writes means a source begins at its new volume, pitch and
            // pan.
            if (!src.isPlaying && src.resource != null)
                src.Play();
        }

        /// <summary>
        /// Silences both layers at once, skipping the fade, and stops their sources.
        /// </summary>
        public void Silence()
        {
            // Zeroing the targets as well keeps the next Step from fading back up unless a caller
            // sets them again. Pitch, pan and cutoff keep their eased values.
            TargetGain = TargetTwin = 0f;
            gain = twinGain = 0f;
            if (main != null)
            {
                main.Stop();
                main.volume = 0f;
                mainPushed.volume = 0f;
            }
            if (twin != null)
            {
                twin.Stop();
                twin.volume = 0f;
                twinPushed.volume = 0f;
            }
        }

        /// <summary>
        /// Unity treats destroyed components as null, so a later Step or Drive returns early once
        /// destruction completes.
        /// </summary>
        public void Destroy()
        {
            if (main != null)
                Object.Destroy(main.gameObject);
            if (twin != null)
                Object.Destroy(twin.gameObject);
        }

        /// <summary>The values last written to a source; each is written again only when it changes.</summary>
        private sealed class Pushed
        {
            /// <summary>
            /// NaN never equals any float, so the first comparison always differs and the first
            /// Drive writes every property.
            /// </summary>
            public float volume = float.NaN, pitch = float.NaN, pan = float.NaN, cutoff = float.NaN;
        }
    }
}
