/*
 * Plays end-of-game effects: on Win it seals each non-null rift and schedules firework bursts over
 * the base rect, and on Lose it dims the rifts and starts rain that Update advances every frame.
 * Attach creates the component and fills the rifts, base bounds and optional onBase predicate that
 * Win, Lose and Update read. Each burst borrows one glow and BurstCells sparks from pools, and a
 * tween deactivates them when it finishes so they can be reused. Rain drops are created once up to
 * RainDrops and then wrapped back above the view. All timing uses unscaled time, so a time scale
 * of zero does not stop the effects.
 */
using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Game
{
    /// <summary>
    /// End-of-game atmosphere drawn over the castle: rain on a loss,
    /// brass fireworks on a win.
    ///
    /// Entirely presentational. It seals or dims the rifts and draws over the
    /// base rect, and never touches the simulation.
    /// </summary>
    public class EndFx : MonoBehaviour
    {
        /// <summary>
        /// With the first burst 0.3s after Win and then at least BurstEvery apart, the 4s window
        /// fits at most 9 bursts: 0.3 + 0.45k &lt; 4 holds for k = 0 to 8.
        /// </summary>
        public const float FireworkSeconds = 4f;
        public const float BurstEvery = 0.45f;
        public const float BurstLife = 0.9f;
        public const int BurstCells = 24;
        public const int RainDrops = 140;

        static readonly Color[] BurstColors =
        {
            new Color32(238, 204, 120, 255),   // warm brass
            new Color32(94, 214, 230, 255),    // cyan
            new Color32(222, 228, 238, 255),   // pale star
        };

        static readonly Color RainColor = new Color32(72, 74, 119, 176);

        EntryRift[] rifts;
        Vector2 baseMin, baseMax;
        /// <summary>
        /// Optional courtyard test for burst centres; when it is null, the first random spot is
        /// kept.
        /// </summary>
        System.Func<Vector2, bool> onBase;

        Camera cam;
        Material additive;
        /// <summary>
        /// Starts in the past, so no bursts fire until Win sets it.
        /// </summary>
        float fireworksUntil = -1f;
        float nextBurst;

        readonly List<SpriteRenderer> cells = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> glows = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> rain = new List<SpriteRenderer>();
        readonly List<Vector2> rainVel = new List<Vector2>();
        bool raining;

        /// <summary>Where spark i (of n) sits at time t after its burst opened.</summary>
        public static Vector2 BurstOffset(int i, int n, float t, float radius)
        {
            // Normalises t to 0..1 of BurstLife, and clamps it so later times hold the final pose.
            // At u = 0.5 the spark is 1 - 0.25 = 0.75 of radius out along BuildFx.RingDirection
            // and has sagged 2.2 * 0.25 = 0.55 units down. At u = 1 it is at full radius with 2.2
            // units of sag.
            float u = Mathf.Clamp01(t / BurstLife);
            float outward = 1f - (1f - u) * (1f - u);                  // ease out
            return BuildFx.RingDirection(i, n, 0f) * radius * outward
                 + Vector2.down * (2.2f * u * u);                      // slight sag
        }
        public static EndFx Attach(Transform parent, EntryRift[] rifts,
            Vector2 baseMin, Vector2 baseMax, System.Func<Vector2, bool> onBase = null)
        {
            var go = new GameObject("EndFx");
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<EndFx>();
            fx.rifts = rifts;
            fx.baseMin = baseMin;
            fx.baseMax = baseMax;
            fx.onBase = onBase;
            return fx;
        }

        public void Win()
        {
            if (rifts != null)
                foreach (var r in rifts) if (r != null) r.Seal();
            // A second Win restarts the window from now instead of extending it.
            fireworksUntil = Time.unscaledTime + FireworkSeconds;
            nextBurst = Time.unscaledTime + 0.3f;
        }

        public void Lose()
        {
            if (rifts != null)
                foreach (var r in rifts) if (r != null) r.Dim();
            // Nothing in this class clears the flag, so rain keeps falling for the rest of the
            // component's life.
            raining = true;
        }

        void Update()
        {
            // Camera.main is looked up lazily. Rain does nothing until a camera exists.
            if (cam == null) cam = Camera.main;
            float now = Time.unscaledTime;

            if (now < fireworksUntil && now >= nextBurst)
            {
                // Scheduling from now rather than adding to nextBurst means a slow frame pushes
                // later bursts back instead of firing several to catch up.
                nextBurst = now + BurstEvery;
                var at = new Vector2(
                    Random.Range(baseMin.x, baseMax.x),
                    Random.Range(baseMin.y, baseMax.y));
                // Bursts stay over the courtyard, not on the palisade. Reroll a few
                // times; if none lands there, the last spot is used.
                for (int attempt = 0; onBase != null && !onBase(at) && attempt < 16; attempt++)
                    at = new Vector2(
                        Random.Range(baseMin.x, baseMax.x),
                        Random.Range(baseMin.y, baseMax.y));
                Burst(at, BurstColors[Random.Range(0, BurstColors.Length)]);
            }

            if (raining) Rain();
        }

        void Burst(Vector2 at, Color color)
        {
            // Each burst gets its own spread, from 2.4 to 3.6 units.
            float radius = Random.Range(2.4f, 3.6f);

            // Brief bloom at the centre.
            var flash = Pooled(glows, "Flash", ProceduralSprites.Glow(), 12, true);
            flash.transform.position = new Vector3(at.x, at.y, -0.6f);
            flash.gameObject.SetActive(true);
            Tween.Run(0.35f,
                k =>
                {
                    // Unity's null check catches a renderer that was destroyed, for example along
                    // with this object, while its tween is still running.
                    if (flash == null) return;
                    float s = Mathf.Lerp(0.8f, 2f, k);
                    flash.transform.localScale = new Vector3(s, s, 1f);
                    flash.color = new Color(
                        color.r, color.g, color.b, 0.9f * (1f - k));
                },
                t => t, 0f, () =>
                {
                    if (flash != null) flash.gameObject.SetActive(false);
                });

            for (int i = 0; i < BurstCells; i++)
            {
                var c = Pooled(cells, "Spark", ProceduralSprites.Pixel(), 12, false);
                // Every third spark is drawn slightly larger (4 against 3).
                c.transform.localScale = Vector3.one * (i % 3 == 0 ? 4f : 3f);
                c.gameObject.SetActive(true);
                // The loop variable is copied so each closure keeps its own index. Captured
                // directly, every spark would read the final value of i.
                int idx = i;
                Tween.Run(BurstLife,
                    k =>
                    {
                        if (c == null) return;
                        // The formula lives in BurstOffset so the spread is probed.
                        Vector2 p = at + BurstOffset(idx, BurstCells, k * BurstLife, radius);
                        c.transform.position = new Vector3(p.x, p.y, -0.6f);
                        // Every fourth spark is white, and the rest take the burst colour.
                        var col = idx % 4 == 0 ? Color.white : color;
                        c.color = new Color(col.r, col.g, col.b, BuildFx.FadeTail(k));
                    },
                    t => t, 0f, () =>
                    {
                        if (c != null) c.gameObject.SetActive(false);
                    });
            }
        }

        SpriteRenderer Pooled(List<SpriteRenderer> pool, string name, Sprite sprite,
            int order, bool add)
        {
            SpriteRenderer sr = null;
            // Reuses the first inactive renderer. One only becomes free after its tween's
            // completion callback has deactivated it. With none free the pool grows, and it never
            // shrinks.
            for (int i = 0; i < pool.Count; i++)
                if (!pool[i].gameObject.activeSelf) { sr = pool[i]; break; }

            if (sr == null)
            {
                var go = new GameObject(name);
                go.transform.SetParent(transform, false);
                sr = go.AddComponent<SpriteRenderer>();
                // Sprite, order and material are set only on creation, so a pooled renderer keeps
                // what it was first given.
                sr.sprite = sprite;
                sr.sortingOrder = order;
                if (add)
                {
                    // One additive material is created on first need and shared by every additive
                    // renderer. If the shader is not found, the default sprite material stays.
                    if (additive == null)
                    {
                        var sh = Shader.Find("WaterTD/SpriteAdditive");
                        if (sh != null) additive = new Material(sh);
                    }
                    if (additive != null) sr.sharedMaterial = additive;
                }
                pool.Add(sr);
            }
            return sr;
        }

        void Rain()
        {
            if (cam == null) return;
            float halfH = cam.orthographicSize;
            float halfW = halfH * cam.aspect;
            var pos = (Vector2)cam.transform.position;

            // Tops the pool up to RainDrops, scattered across the camera's current view.
            while (rain.Count < RainDrops)
            {
                var go = new GameObject("Rain");
                go.transform.SetParent(transform, false);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = ProceduralSprites.Pixel();
                sr.sortingOrder = 13;
                sr.color = RainColor;
                sr.transform.localScale = new Vector3(1f, 6f, 1f);
                sr.transform.rotation = Quaternion.Euler(0, 0, 12f);
                sr.transform.position = new Vector3(
                    Random.Range(pos.x - halfW, pos.x + halfW),
                    Random.Range(pos.y - halfH, pos.y + halfH), -0.8f);
                rain.Add(sr);
                // Drops fall down and to the left, each at 0.8 to 1.3 times the base velocity, so
                // they do not move in lockstep.
                rainVel.Add(new Vector2(-2.5f, -14f) * Random.Range(0.8f, 1.3f));
            }

            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < rain.Count; i++)
            {
                var t = rain[i].transform;
                var p = t.position + (Vector3)(rainVel[i] * dt);
                // A drop that leaves the bottom or left edge by more than a unit respawns above
                // the top. Its x range reaches 4 units past the right edge to make up for the
                // leftward drift.
                if (p.y < pos.y - halfH - 1f || p.x < pos.x - halfW - 1f)
                    p = new Vector3(
                        Random.Range(pos.x - halfW, pos.x + halfW + 4f),
                        pos.y + halfH + Random.Range(0f, 2f), -0.8f);
                t.position = p;
            }
        }

        void OnDestroy()
        {
            // This component created the material, so it destroys it here; the renderers go with
            // their child objects.
            if (additive != null) Destroy(additive);
        }
    }
}
