using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Game
{
    // One frame-swap player for every bitmap effect.  It runs on the shared `Tween` clock and swaps the
    // frames of a sprite library entry over the given duration on pooled sprite renderers.
    public class FxSprites : MonoBehaviour
    {
        static FxSprites instance;
        readonly System.Collections.Generic.Stack<SpriteRenderer> freeRenderers =   // renderers between effects
            new System.Collections.Generic.Stack<SpriteRenderer>();
        public static bool Has(string key)
        {
            // Null or empty keys never reach the library.
            if (string.IsNullOrEmpty(key)) return false;
            if (library == null) library = SpriteLibrary.Load();   // lazy — play sites don't know boot order
            return library.HasReal(key);
        }

        /// <summary>
        /// The player is created on demand and is not kept across scene loads; OnDestroy clears the
        /// field so the next Play makes a fresh one. Pooled renderers are its children and go with
        /// it.
        /// </summary>
        static FxSprites Instance
        {
            get
            {
                if (instance != null) return instance;
                var go = new GameObject("FxSprites");
                instance = go.AddComponent<FxSprites>();
                return instance;
            }
        }

        static SpriteLibrary library;   // cached

        SpriteRenderer Take()
        {
            SpriteRenderer sr = null;
            while (freeRenderers.Count > 0 && sr == null) sr = freeRenderers.Pop();
            if (sr == null)
            {
                var go = new GameObject("Fx");
                // Renderers are parented to the player so they are destroyed with it; false keeps
                // the local transform as made.
                go.transform.SetParent(transform, false);
                sr = go.AddComponent<SpriteRenderer>();
            }
            sr.transform.localRotation = Quaternion.identity;   // canonical pose for reuse
            // Flip, tint and active state are reset as well, since a previous effect may have
            // changed them.
            sr.flipX = false; sr.color = Color.white; sr.gameObject.SetActive(true);
            return sr;
        }

        void GiveBack(SpriteRenderer sr)
        {
            if (sr == null) return;
            sr.gameObject.SetActive(false);
            freeRenderers.Push(sr);
        }

        // A shot's whole state — the tween bodies are static delegates over it, so no closure is made per play.
        sealed class Shot
        {
            public FxSprites owner;
            public SpriteRenderer sr;
            public Sprite[] frames;
            public void Step(float k)
            {
                if (sr == null || frames == null) return;
                // The frame index comes from BuildFx.Frame over progress k and the frame count.
                sr.sprite = frames[BuildFx.Frame(k, frames.Length)];
            }
            public void Done()
            {
                if (owner == null) return;
                owner.GiveBack(sr);
                // These are cleared so a pooled shot holds no renderer and a late Step does
                // nothing.
                sr = null; frames = null;
                owner.freeShots.Push(this);   // shots are pooled too
            }
        }
        readonly System.Collections.Generic.Stack<Shot> freeShots = new System.Collections.Generic.Stack<Shot>();

        // No easing.
        static readonly System.Action<object, float> StepShot = (o, k) => ((Shot)o).Step(k);
        static readonly System.Action<object> DoneShot = o => ((Shot)o).Done();
        static readonly System.Func<float, float> LinearEase = t => t;

        // Plays the effect `key` at `worldPos` for `seconds`; `z` is where the sprite stands in depth.
        public static bool Play(string key, Vector3 worldPos, float seconds, int sortingOrder,
            float rotationDeg = 0f, float scale = 1f, bool flipX = false, float z = -0.6f)
        {
            // Has also loads the library, which ResolveFrames below depends on.
            if (!Has(key)) return false;
            var self = Instance;
            if (self == null) return false;
            var frames = library.ResolveFrames(key);
            // This is checked before a renderer or shot is taken, so a failed play takes nothing
            // from the pools.
            if (frames == null || frames.Length == 0) return false;
            // A new shot gets its owner once, and pooled shots keep it.
            var shot = self.freeShots.Count > 0 ? self.freeShots.Pop() : new Shot { owner = self };
            var sr = shot.sr = self.Take();
            shot.frames = frames;
            // The first frame shows at once, not whatever sprite the renderer last held.
            sr.sprite = frames[0];
            sr.sortingOrder = sortingOrder;
            sr.flipX = flipX;
            // The z argument replaces worldPos.z, so callers set depth only through z.
            sr.transform.position = new Vector3(worldPos.x, worldPos.y, z);
            sr.transform.localRotation = rotationDeg == 0f ? Quaternion.identity : Quaternion.Euler(0f, 0f, rotationDeg);
            // Z scale stays 1; only the sprite plane is scaled.
            sr.transform.localScale = new Vector3(scale, scale, 1f);
            // Unscaled, so the effect runs its full life across slow-motion.
            Tween.Run(seconds, shot, StepShot, LinearEase, 0f, DoneShot, true);
            return true;
        }
        void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
