using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.ArtPipeline
{
    /// Hardware cursors loaded from baked PNGs in Resources, one per kind and canvas size.
    /// Senders state what they want each frame; one place resolves the priority and
    /// swaps the OS pointer only when the result changes.
    public static class PixelCursor
    {
        /// Highest first: the first wanted kind in this order wins.
        public static readonly Kind[] Priority =
            { Kind.No, Kind.Hold, Kind.Place, Kind.Grab, Kind.Arrow };

        /// The sizes the driver is handed and the sizes we bake.
        public static readonly int[] Canvases = { 32, 48, 64, 96, 128 };

        /// Per kind, in authored glyph pixels.
        public static readonly Vector2Int[] Hotspots =
        {
            new Vector2Int(0, 0), new Vector2Int(6, 0), new Vector2Int(5, 0),
            new Vector2Int(6, 6), new Vector2Int(5, 5)
        };

        /// <summary>
        /// Indexed by Kind's value, as Hotspots is; both must follow the enum's order.
        /// </summary>
        static readonly string[] Names = { "arrow", "grab", "hold", "place", "no" };

        /// The authored glyph size the art scale is measured against.
        public const int Drawn = 16;

        public static string FileName(Kind k) => Names[(int)k];

        public static string ResourcePath(Kind k, int canvas)
            => $"Cursors/cursor_{FileName(k)}_{canvas}";

        /// The nominal cursor size for a display's DPI.
        public static int NominalForDpi(float dpi)
            => dpi >= 384f ? 128 : dpi >= 288f ? 96 : dpi >= 192f ? 64 : dpi >= 144f ? 48 : 32;

        /// The largest baked size ≤ the wanted one, or the smallest if none is.
        public static int CanvasFor(int nominal)
        {
            int best = Canvases[0];
            // Canvases is ascending, so the last match is the largest. 80 gives 64, and 20 gives
            // 32.
            foreach (int c in Canvases) if (c <= nominal) best = c;
            return best;
        }

        /// <summary>
        /// Rounds to the nearest whole scale, at least 1. For 32, 48, 64, 96 and 128 this gives 1,
        /// 2, 2, 4 and 5.
        /// </summary>
        public static int ArtScaleFor(int canvas) => Mathf.Max(1, Mathf.FloorToInt(canvas * 19f / 32f / Drawn + 0.5f));

        public static Vector2 HotspotAt(Kind k, int canvas)
        {
            Vector2Int h = Hotspots[(int)k];
            int s = ArtScaleFor(canvas);
            // The scaled point is one glyph pixel further in. Grab (6,0) at 64 gives (14,2).
            return new Vector2((h.x + 1) * s, (h.y + 1) * s);
        }

        public static int Bit(Kind k) => 1 << (int)k;

        /// The single place priority is applied — senders only say what they want.
        public static Kind Resolve(int wanted)
        {
            foreach (Kind k in Priority) if ((wanted & Bit(k)) != 0) return k;
            // No bits set, or no known kind, gives Arrow.
            return Kind.Arrow;
        }

        public static Kind Resolve(params Kind[] wanted)
        {
            int bits = 0;
            // A null array counts as nothing wanted.
            if (wanted != null) foreach (Kind k in wanted) bits |= Bit(k);
            return Resolve(bits);
        }

        static int wantFrame = -1;
        static int wantBits;

        /// Resets static state on each play-mode start; statics otherwise survive it
        /// when domain reload is off.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            wantFrame = -1;
            wantBits = 0;
            Shown = Kind.Arrow;
            ShownCanvas = 0;
            cache.Clear();
        }

        /// Re-stated by every sender every frame. Last frame's reports are
        /// erased by the first one this frame → back to Arrow.
        public static void Want(Kind k)
        {
            int f = Time.frameCount;
            // The first call in a new frame drops the previous frame's bits.
            if (f != wantFrame) { wantFrame = f; wantBits = 0; }
            wantBits |= Bit(k);
        }

        /// <summary>
        /// If no sender has called Want this frame, this is Arrow.
        /// </summary>
        public static Kind Current => wantFrame == Time.frameCount ? Resolve(wantBits) : Kind.Arrow;

        /// What is actually on the OS pointer right now — owned HERE, not by a sender.
        public static Kind Shown { get; private set; }
        public static int ShownCanvas { get; private set; }

        /// Sends the cursor only when the kind or canvas changed; a missing texture falls
        /// back to the OS arrow.
        public static bool Apply(Kind k, int nominal)
        {
            int canvas = CanvasFor(nominal);
            // Canvases are always at least 32, so a ShownCanvas of 0 or -1 never matches and the
            // cursor is sent.
            if (k == Shown && canvas == ShownCanvas) return false;
            Texture2D tex = TextureFor(k, canvas);
            if (tex == null)
            {
                // ShownCanvas is 0 only after Release or reset, so nothing custom is on the
                // pointer. After Invalidate it is -1, so a miss still releases.
                if (ShownCanvas == 0) return false;      // never loaded — the OS arrow stands
                Release();
                return true;
            }
            Cursor.SetCursor(tex, HotspotAt(k, canvas), CursorMode.Auto);
            Shown = k;
            ShownCanvas = canvas;
            return true;
        }

        /// Forces the next `Apply` to send regardless of what was last shown.
        public static void Invalidate() => ShownCanvas = -1;

        /// Restores the OS default cursor.
        public static void Release()
        {
            Cursor.SetCursor((Texture2D)null, Vector2.zero, CursorMode.Auto);
            Shown = Kind.Arrow;
            ShownCanvas = 0;
        }
        static readonly Dictionary<int, Texture2D> cache = new Dictionary<int, Texture2D>();

        public static Texture2D TextureFor(Kind k, int canvas)
        {
            // Canvases stay below 1024, so the shifted kind and the canvas never overlap in the
            // key. A null entry is loaded again, including one whose resource is missing.
            int key = ((int)k << 10) | canvas;
            if (!cache.TryGetValue(key, out Texture2D t) || t == null)
                cache[key] = t = Resources.Load<Texture2D>(ResourcePath(k, canvas));
            return t;
        }

        /// Holds back a change until it has been wanted for `Seconds`; Hold, and going
        /// back to the kind already shown, pass at once.
        public sealed class Settle
        {
            public const float Seconds = 0.06f;

            float since = -1f;
            Kind pending;
            public Kind Shown { get; private set; }

            public Kind Step(Kind wanted, float now)
            {
                if (wanted == Shown || wanted == Kind.Hold) { Shown = wanted; since = -1f; return Shown; }
                // A different kind restarts the wait.
                if (since < 0f || wanted != pending) { pending = wanted; since = now; }
                if (now - since >= Seconds) { Shown = wanted; since = -1f; }
                return Shown;
            }
        }

        public enum Kind
        {
            Arrow = 0,
            Grab = 1,
            Hold = 2,
            Place = 3,
            No = 4,
        }
    }
}
