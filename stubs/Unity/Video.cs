// Part of a stand-in for the Unity engine (see README): UnityEngine.Video. There is no decoder: the
// player keeps its settings and knows whether it was told to play, and no frame is ever shown.
using System;

namespace UnityEngine.Video
{
    /// <summary>
    /// Play sets the playing flag only when a clip or URL is set, Pause only marks a playing
    /// player, and Stop clears both flags.
    /// </summary>
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoTimeUpdateMode { DSPTime = 0, GameTime = 1, UnscaledGameTime = 2 }

    public sealed class VideoClip : Object
    {
        internal VideoClip() { }
        public double length { get; internal set; }
        public ulong frameCount { get; internal set; }
        public uint width { get; internal set; }
        public uint height { get; internal set; }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        bool playing, paused;

        public VideoClip clip { get; set; }
        public string url { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public VideoTimeUpdateMode timeUpdateMode { get; set; } = VideoTimeUpdateMode.GameTime;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Always null in this stub, whereas Unity gives the internal texture the video content is
        /// placed in.
        /// </summary>
        public Texture texture => null;
        public bool isPlaying => playing && !paused;
        public double time { get; set; }
        public long frame { get; set; } = -1;

#pragma warning disable CS0067 // no frame is ever decoded, so these are never raised
        public event FrameReadyEventHandler frameReady;
#pragma warning restore CS0067

        public void Play()
        {
            if (clip == null && string.IsNullOrEmpty(url)) return;
            playing = true; paused = false;
        }
        public void Pause() { if (playing) paused = true; }
        public void Stop() { playing = false; paused = false; time = 0; frame = -1; }

        void OnEnable() { if (playOnAwake) Play(); }
        void OnDisable() => Stop();
    }
}
