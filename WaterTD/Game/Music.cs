using UnityEngine;

namespace WaterTD.Game
{
    public static class Music
    {
        // Holds or resumes whatever plays through the music bus, with the level's pause.
        public static void SetPaused(bool paused)
        {
            // With no music bus nothing is touched; otherwise every source with no mixer group
            // would match the null below.
            if (AudioBuses.Music == null) return;
            foreach (AudioSource source in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (source.outputAudioMixerGroup != AudioBuses.Music) continue;
                if (paused) source.Pause();
                else source.UnPause();
            }
        }
    }
}
