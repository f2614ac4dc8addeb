/*
 * Loads the mixer asset from Resources once, caches five named groups, and pushes the master,
 * music and effects volumes from GameSettings into the mixer's exposed parameters as decibels.
 * Apply calls SetFloat only for values that changed since the last push. A different mixer
 * instance or an audio configuration change clears that cache, so all three values are pushed
 * again. Forget resets everything so the next Load tries the asset again.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace WaterTD.Game
{
    public static class AudioBuses
    {
        public const string ResourcePath = "Audio/Mix";
        public const float MinLinear = 0.0001f;
        public const float MinDb = -80f;

        public static AudioMixer Mixer { get; private set; }
        public static AudioMixerGroup Music { get; private set; }
        public static AudioMixerGroup Sfx { get; private set; }
        public static AudioMixerGroup World { get; private set; }
        public static AudioMixerGroup Hud { get; private set; }
        public static AudioMixerGroup Ui { get; private set; }

        public static bool Available => Mixer != null;

        /// <summary>
        /// 1 gives 0 dB, 0.5 gives about -6.02 dB, and 0.0001 or less gives -80 dB; values above 1
        /// clamp to 0 dB.
        /// </summary>
        public static float LinearToDb(float linear) =>
            linear <= MinLinear ? MinDb : 20f * Mathf.Log10(Mathf.Clamp01(linear));

        private static bool tried;

        public static void Load()
        {
            if (tried) return;
            // Set before loading, so a missing asset is not looked up again until Forget runs.
            tried = true;
            Mixer = Resources.Load<AudioMixer>(ResourcePath);
            if (Mixer == null) return;
            Music = Find("Music");
            Sfx   = Find("Sfx");
            World = Find("World");
            Hud   = Find("Hud");
            Ui    = Find("Ui");
        }

        private static AudioMixerGroup Find(string name)
        {
            AudioMixerGroup[] g = Mixer.FindMatchingGroups(name);
            // Takes the first match; a missing group stays null while the other groups still load.
            return g == null || g.Length == 0 ? null : g[0];
        }

        /// <summary>
        /// NaN starts as unequal to every volume, so the first Apply after a reset always pushes
        /// all three.
        /// </summary>
        private static float pushedMaster = float.NaN;
        private static float pushedMusic = float.NaN;
        private static float pushedSfx = float.NaN;
        private static AudioMixer pushedTo;
        private static bool listening;

        public static void Apply()
        {
            if (!Available) return;
            if (!ReferenceEquals(pushedTo, Mixer))
            {
                if (!listening)
                {
                    listening = true;
                    // Subscribed only once; clearing pushedTo forces the next Apply to push every
                    // volume again.
                    AudioSettings.OnAudioConfigurationChanged += _ => pushedTo = null;
                }
                pushedTo = Mixer;
                pushedSfx = pushedMusic = pushedMaster = float.NaN;
            }
            float master = GameSettings.Master;
            float music = GameSettings.Music;
            float sfx = GameSettings.Effects;
            if (master != pushedMaster) { Mixer.SetFloat("MasterVolume", LinearToDb(master)); pushedMaster = master; }
            if (music != pushedMusic) { Mixer.SetFloat("MusicVolume",  LinearToDb(music));  pushedMusic  = music;  }
            if (sfx   != pushedSfx)   { Mixer.SetFloat("SfxVolume", LinearToDb(sfx));   pushedSfx    = sfx;    }
        }

        public static void Forget()
        {
            tried = false;
            Mixer = null;
            Ui = Hud = World = Sfx = Music = null;
            pushedTo = null;
        }
    }
}
