using UnityEngine;

namespace WaterTD.ArtPipeline
{
    /// <summary>
    /// The time the visual art's animation runs on.
    ///
    /// Under a capture loop — a capture script driving `render` with `-burst N`
    /// or `-interval S`, setting <c>Time.captureDeltaTime</c> —
    /// wall time goes nobody's way: the player callbacks run on the main thread
    /// between render passes, on a clock the log knows nothing about, so the two
    /// halves of that loop hang together only by luck of load.
    ///
    /// Hence this clock: the time that drives animation <i>under</i> a capture loop
    /// is the log's clock, frame × delta, a pure function of the log, so one log
    /// frame is one animation step and the same log is the same picture.
    ///
    /// Play keeps wall time: with delta 0 the clock would freeze, with delta >
    /// unscaledDeltaTime it would lose time.
    /// </summary>
    public static class VisualClock
    {
        /// <summary>
        /// Under capture, frame 120 at a step of 1/60 gives 2.0 seconds, however long rendering
        /// took.
        /// </summary>
        public static float Now => Time.captureDeltaTime > 0
            ? Pinned(Time.frameCount, Time.captureDeltaTime)
            : Time.unscaledTime;

        /// <summary>
        /// Under capture this equals Now's per-frame step, so Now advances by exactly Delta each
        /// frame.
        /// </summary>
        public static float Delta => Time.captureDeltaTime > 0
            ? Time.captureDeltaTime
            : Time.unscaledDeltaTime;

        /// <summary>The pinned instant — the one piece not owed to Unity, tested alone.</summary>
        public static float Pinned(int frame, float step) => frame * step;
    }
}
