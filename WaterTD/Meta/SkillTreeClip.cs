/*
 * Plays a looping, silent video clip loaded from Resources into a render texture shown by a
 * RawImage, keeping the image hidden until the first frame arrives. Play adds and configures one
 * VideoPlayer on its first call and reuses it afterwards, while the render texture is rebuilt only
 * when the requested size changes. The frameReady handler re-enables the image once and then
 * switches frame events off. OnDisable stops playback, and OnDestroy releases the texture.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace WaterTD.Meta
{
    // Plays one of the engine's recordings inside a RawImage.
    public sealed class SkillTreeClip : MonoBehaviour
    {
        public const string Folder = "Clips";

        public const int TextureWidth = 528;
        public const int TextureHeight = 288;

        VideoPlayer player;
        RawImage image;
        RenderTexture target;

        // Loaded from Resources/Clips.
        public static VideoClip Load(string name)
        {
            // A null or empty name returns null without touching Resources, and a name such as
            // "flame" loads "Clips/flame".
            return string.IsNullOrEmpty(name) ? null : Resources.Load<VideoClip>(Folder + "/" + name);
        }

        public VideoClip Clip { get { return player == null ? null : player.clip; } }

        /// <summary>
        /// player.time is a double in seconds narrowed to float, and it reads 0 before the first
        /// Play.
        /// </summary>
        public float Time { get { return player == null ? 0f : (float)player.time; } }

        public void Play(RawImage target, VideoClip clip)
        {
            Play(target, clip, TextureWidth, TextureHeight);
        }

        public void Play(RawImage target, VideoClip clip, int width, int height)
        {
            image = target;
            if (player == null)
            {
                player = gameObject.AddComponent<VideoPlayer>();
                player.playOnAwake = false;
                player.isLooping = true;
                player.audioOutputMode = VideoAudioOutputMode.None;
                player.renderMode = VideoRenderMode.RenderTexture;
                player.timeUpdateMode = VideoTimeUpdateMode.UnscaledGameTime;
                player.waitForFirstFrame = true;
                player.skipOnDrop = true;
                player.frameReady += Shown;
            }

            // A size change releases the old texture and destroys it, using DestroyImmediate
            // outside play mode, where Destroy is not allowed.
            if (this.target != null && (this.target.width != width || this.target.height != height))
            {
                this.target.Release();
                if (Application.isPlaying) Destroy(this.target);
                else DestroyImmediate(this.target);
                this.target = null;
            }
            if (this.target == null)
            {
                this.target = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
                {
                    name = "SkillTreeClip",
                    filterMode = FilterMode.Bilinear,
                };
                this.target.Create();
            }

            player.Stop();
            player.targetTexture = this.target;
            player.clip = clip;
            image.texture = this.target;
            // Invisible until a real picture exists; the first presented frame shows it.
            image.enabled = false;
            // A null clip leaves the image hidden and the player stopped, with frame events left
            // as they were.
            if (clip == null) return;

            // Frame events are switched back on for each call so that Shown reveals the image
            // again after a clip swap.
            player.sendFrameReadyEvents = true;

            // Outside play mode the player is set up but never started, so the image stays hidden.
            if (Application.isPlaying)
            {
                player.Play();
            }
        }

        void Shown(VideoPlayer source, long frame)
        {
            // Turning events off here limits the handler to one call per Play.
            source.sendFrameReadyEvents = false;
            if (image != null)
                image.enabled = true;
        }

        void OnDisable()
        {
            // Only playback stops, and the player and texture are kept for a later Play.
            if (player != null) player.Stop();
        }

        void OnDestroy()
        {
            if (target != null)
            {
                target.Release();
                if (Application.isPlaying) Destroy(target);
                else DestroyImmediate(target);
            }
        }

        public static readonly string[] Names =
        {
            "auto", "flame", "fan", "laser", "tesla", "mortar",
            "blackhole", "wall", "fireball", "tidalwall",
            "lightning", "reverse", "napalm", "wildfire",
            "cannon", "shotgun", "slipstream", "intake",
            "bounce", "overload", "chain", "jolt", "cluster", "barrage",
            "event_horizon", "supernova", "twin_charge",
            "meteor", "glacier", "storm", "ball", "undertow",
        };
    }
}
