using System;
using System.Collections.Generic;
using WaterTD.Buildables;
using WaterTD.Fluid;
using WaterTD.Game;
using WaterTD.Terrain;
using UnityEngine;

namespace WaterTD.Meta
{
    // The menu title, drawn by water rather than by MenuArt.
    //
    // Rain carves the field, water closes in on the dark title, or a falling river fills the letters
    // as canals. The plan gives every land cell a step id; the lift clears them one step at a time
    // (TerrainErosionGpu.ClearRegion).
    public class TitleBoot : MonoBehaviour
    {
        public const int Off = 0, Carve = 1, CloseIn = 2, Canals = 3;
        public static int Stage;
        /// <summary>
        /// Only Finish sets this, and this class never clears it. It is static, so it is shared by
        /// every TitleBoot.
        /// </summary>
        public static bool Finished;
        public const int Steps = 48;
        public const float GravityBoost = 7f;
        public const float CarveSeconds = 2.2f;
        public const float CarveTail = 0.2f;
        public const float CloseSeconds = 1.7f;
        public const float HoldClosed = 0.25f;
        public const float RainFadeSeconds = 0.45f;
        public const float FillSeconds = 2.2f;
        public const float SweepSeconds = 0.8f;   // left-to-right, like a page turning
        public const float TailSeconds = 1.4f;
        /// <summary>
        /// These must stay above the lift steps 1..48 and every letter id 49 + k.
        /// </summary>
        public const uint FloorId = 60000;
        public const uint DrainId = 60001;

        private int stage;
        private FluidSim sim;
        private TerrainErosionGpu erosion;
        private TerrainRenderer terrain;
        private GraphicsBuffer ids;
        private Vector2 gravity;
        private Vector2[] emitters;
        private int perEmitter, target;
        private Vector2 jet;
        private byte material;
        // Canals only: the bounds of the title's letters.
        private List<RectInt> letterBounds;
        private bool[] restored;
        private Action onDone;
        private Material veilMat;
        private GameObject veil;
        private bool started, killing, tailDone;
        private int W;
        private float t, tail;
        private int pullTick;
        private int stepsDone;

        // The id of every cell: floor and drain rows at the bottom, a lift step 1..48 for each land
        // cell, and for the canals each letter's own id (49 + its index) with a winding channel cut
        // from it through the land.
        public static uint[] Plan(int stage, bool[] land, bool[] letters, int W, int H,
            int floorRows, int holeHalf, out List<int> feeders, out List<RectInt> bounds)
        {
            // land is written in place: floor rows, letter texels and channels become false. land
            // and letters each need W * H entries.
            feeders = new List<int>();
            bounds = new List<RectInt>();
            var idArr = new uint[W * H];
            for (int row = 0; row < floorRows; row++)
                for (int x = 0; x < W; x++)
                {
                    int i = row * W + x;
                    land[i] = false;
                    // Cells within holeHalf of the middle column drain. With W 200 and holeHalf
                    // 10, x 91..109 drain.
                    idArr[i] = Mathf.Abs(x - W / 2) < holeHalf ? DrainId : FloorId;
                }
            // CloseIn matches no case, so only the floor rows get ids. The top floorRows rows are
            // never given an id and stay 0.
            switch (stage)
            {
                case Carve:    // the carve
                case Canals:    // the canals
                    int bottom = H - floorRows;
                    float depth = bottom - floorRows;
                    var clear = TerrainField.SquaredDistance(letters, W, H, true);
                    for (int y = floorRows; y < bottom; y++)
                        for (int x = 0; x < W; x++)
                        {
                        int i = y * W + x, id;
                        // Letter texels get no step and keep id 0 here; only Canals gives them
                        // their own ids.
                        if (letters[i]) continue;
                        land[i] = true;
                        float k;
                        if (stage == Carve)    // the rain: humidity by row, plus grain
                        {
                            // wet is near 1 just above the floor and 0 on the top row. Wet rows
                            // get high ids and are lifted last, so the carve runs downward.
                            float wet = (bottom - 1 - y) / depth;
                            float grain = Mathf.PerlinNoise(x * 0.017f + 3.1f, y * 0.0035f + 9.7f) * 0.7f
                                       + Mathf.PerlinNoise(x * 0.06f + 1.7f, y * 0.02f + 4.2f) * 0.3f;
                            // Stone near the title's strokes is lifted later, so no stroke is undermined.
                            float rim = 1f - Mathf.Clamp01(Mathf.Sqrt(clear[i]) / 26f);
                            k = 0.45f * wet + 0.5f * grain + 0.14f * rim * rim - 0.06f;
                        }
                        else              // the canals: left to right, with a little noise
                            k = x / (float)W + 0.09f * (Mathf.PerlinNoise(x * 0.01f, y * 0.03f) - 0.5f);
                        // Hash depends only on the cell index, so the jitter is the same on every
                        // run.
                        k = Mathf.Clamp01(k + 0.012f * Hash(i));
                        // k 0 maps to step 1 and k 1 to step 48; k 0.25 rounds 11.75 to 12, so
                        // step 13.
                        id = 1 + Mathf.Clamp(Mathf.RoundToInt(k * 47), 0, 47);
                        idArr[i] = (uint)id;
                        }
                    if (stage != Canals) return idArr;
                    var component = new uint[W * H];
                    var pieces = TitleLetters.Segment(letters, W, H, 64, component);
                    for (int k = 0; k < pieces.Count; k++)
                    {
                        var b = pieces[k].Bounds;
                        bounds.Add(b);
                        foreach (int i in pieces[k].Texels)
                        {
                            land[i] = false;
                            idArr[i] = (uint)(49 + k);
                        }
                        // The channel starts at the letter's first texel in its centre column, counted
                        // from the top of its bounds, and sways wider as it runs on to the last row.
                        int cx = b.xMin + b.width / 2;
                        int top = b.yMax;
                        while (top > b.yMin && !letters[(top - 1) * W + cx]) top--;
                        for (int y = top - 1; y < bottom; y++)
                        {
                            // The sway ramps in over the first 45 rows, up to 26 columns either
                            // side. The channel is 25 texels wide.
                            float along = (y - top) / 90f;
                            int at = cx + Mathf.RoundToInt(Mathf.Sin(y * 0.021f + k * 2.1f) * 26f * Mathf.Clamp01(along * 2f));
                            for (int x = Mathf.Max(0, at - 12); x <= Mathf.Min(W - 1, at + 12); x++)
                            {
                                int i = y * W + x;
                                // Channel cells keep their step id and only lose land; letter
                                // texels are skipped.
                                if (!letters[i]) land[i] = false;
                            }
                        }
                        feeders.Add(cx);
                    }
                    return idArr;
            }
            return idArr;
        }

        private static float Hash(int i)
        {
            uint h = unchecked((uint)i * 2654435761u);
            h = (h ^ (h >> 15)) * 0x7FEB352Du;
            return ((h ^ (h >> 13)) & 0xFFFF) / 65535f;
        }

        public static TitleBoot Attach(Transform parent, int stage, uint[] idArr, List<int> feeders, List<RectInt> bounds,
            TerrainField field,
            TerrainErosionGpu erosion, FluidSim sim, TerrainRenderer terrain,
            Vector2 boundsMin, Vector2 boundsMax, byte material, Action onDone)
        {
            var go = new GameObject("TitleBoot");
            go.transform.SetParent(parent, false);
            var boot = go.AddComponent<TitleBoot>();
            boot.stage = stage;
            boot.sim = sim; boot.erosion = erosion; boot.terrain = terrain;
            boot.material = material;
            boot.onDone = onDone;
            boot.letterBounds = bounds;
            boot.W = field.Width;
            boot.restored = new bool[bounds.Count];
            // A stride of 4 bytes matches one uint per cell.
            boot.ids = new GraphicsBuffer(GraphicsBuffer.Target.Structured, idArr.Length, 4);
            boot.ids.SetData(idArr);
            boot.gravity = sim.Settings.gravity;
            // The normal gravity is kept here and restored when the tail ends.
            sim.Settings.gravity = boot.gravity * GravityBoost;

            float top = boundsMax.y - 2f;
            float width = boundsMax.x - boundsMin.x;
            if (stage == CloseIn)    // the closing: a ring of emitters around the whole box, the four sides
                               // each flowing inward toward a point pull in the middle
            {
                sim.Settings.riverPull = false;
                sim.Settings.gravityMode = GravityMode.Basin;
                sim.Settings.gravitySoftening = 0.5f;
                sim.GravityPoint = new Vector2(0f, TitleWater.LogoCentreY);
                float half = TitleWater.Ortho - 0.6f;
                // 64 slots: 24 top, 24 bottom, 8 left, 8 right.
                boot.emitters = new Vector2[16 * 4];
                for (int i = 0; i < 24; i++)
                {
                    float x = boundsMin.x + width * (i + 0.5f) / 24f;
                    boot.emitters[i] = new Vector2(x, half + 1.5f);        // top, flowing down
                    boot.emitters[24 + i] = new Vector2(x, -half);          // bottom, flowing up
                }
                for (int i = 0; i < 8; i++)
                {
                    // Spread evenly over -half..half: i 0 sits at -half + half / 8.
                    float y = -half + 2f * half * (i + 0.5f) / 8f;
                    boot.emitters[48 + i] = new Vector2(boundsMin.x + 1f, y);   // left, flowing right
                    boot.emitters[56 + i] = new Vector2(boundsMax.x - 1f, y); // right, flowing left
                }
                // target is the live particle count the emitters top up to.
                boot.perEmitter = 12; boot.target = 34000; boot.jet = Vector2.zero;
                boot.BuildVeil(field, boundsMin, boundsMax);
            }
            else
            {
                boot.emitters = new Vector2[16];
                for (int i = 0; i < 16; i++)
                    boot.emitters[i] = new Vector2(boundsMin.x + width * (i + 0.5f) / 16f, top);
                boot.perEmitter = 18;
                boot.target = stage == Canals ? 32000 : 26000;
                boot.jet = new Vector2(0f, -14f);
            }
            return boot;
        }

        // The closing's veil: a dark quad over the field, so the rain reads as falling out of the sky
        // onto stone that is not lit yet.
        private void BuildVeil(TerrainField field, Vector2 min, Vector2 max)
        {
            var shader = Shader.Find("Sprites/Default");
            veilMat = new Material(shader) { renderQueue = 2980 };
            veilMat.color = new Color32(6, 11, 18, 255);
            veil = new GameObject("BootVeil");
            veil.transform.SetParent(transform, false);
            veil.transform.position = new Vector3(0f, 0f, 1f);
            veil.AddComponent<MeshFilter>().mesh = SeaSky.MakeQuad(min.x, min.y, max.x - min.x, max.y - min.y);
            var rend = veil.AddComponent<MeshRenderer>();
            rend.material = veilMat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            terrain.Fade = 0f;   // the field is dark until the veil lifts
        }

        // Emits this frame's water; false once the boot is completely done.
        public bool Rain()
        {
            if (tailDone) return false;
            if (stage == CloseIn)    // the pull swings side to side
            {
                pullTick++;
                sim.GravityPoint = new Vector2(Mathf.Sin(pullTick * 2.4f) * 16f, TitleWater.LogoCentreY);
            }
            // Once started, killing runs every frame, even after Finished, until the tail ends.
            if (Finished || killing) sim.KillInRegion(ids, FloorId);
            if (Finished) return true;
            if (!started) return true;    // the screen is still arriving: no water in an empty sky
            // The carve stops raining at 1.54 s but keeps clearing steps until 2.4 s.
            if (stage == Carve && t > 1.54f) return true;
            if (stage == CloseIn && t > CloseSeconds) return true;
            int needed = target - sim.AliveCount;
            if (needed <= 0) return true;
            // The shortfall is split across the emitters and capped. Needing 500 over 16 emitters
            // spawns 18 each; needing 10 spawns none.
            int per = Mathf.Min(perEmitter, needed / emitters.Length);
            if (per <= 0) return true;
            foreach (var e in emitters)
                sim.SpawnJet(per, e, jet * 0.7f * TailSeconds, 1f);
            return true;
        }

        private void Update()
        {
            if (tailDone) return;
            // Once Finished, Update only runs the tail, so each Step method reaches Finish once.
            if (Finished)  // after the finish, a tail before gravity and the floor come back
            {
                tail += Time.deltaTime;
                if (tail < TailSeconds) return;
                tailDone = true;
                sim.Settings.gravity = gravity;
                erosion.RestoreRegion(ids, (int)FloorId, 2);
                return;
            }
            if (!started)
            {
                // The water starts once the scene wipe has settled.
                if (!SceneWipe.LiveSettled) return;
                started = true;
                killing = true;
            }
            // A hitch advances the timeline by at most 1/30 s, so slow frames stretch it rather
            // than skip ahead.
            t += Mathf.Min(Time.deltaTime, 1f / 30f);
            if (stage == Carve) StepCarve();
            else if (stage == CloseIn) StepClose();
            else StepCanals();
        }

        // Opens the lift steps up to the fraction k of all of them; each step is cleared only once.
        private void ClearUpTo(float k)
        {
            // k 0.5 clears ids 1..24. stepsDone never goes down, so a smaller k clears nothing.
            int done = Mathf.Clamp(Mathf.CeilToInt(k * Steps), 0, Steps);
            for (; stepsDone < done; stepsDone++) erosion.ClearRegion(ids, stepsDone + 1, 0, 1);
        }

        private void StepCarve()
        {
            float p = Mathf.Clamp01(t / CarveSeconds);
            // A blend of smoothstep and linear: 0 at p 0, 0.5 at p 0.5, 1 at p 1, with no flat
            // start.
            ClearUpTo((p * p * (3f - 2f * p)) * 0.35f + p * 0.65f);
            if (t >= CarveSeconds + CarveTail) Finish();
        }

        // Closing: the gravity switches off all at once. What was in motion keeps its momentum and
        // crosses the block line, so the block forms out of water that was passing through it.
        const float HoldOpen = 1.95f;
        private void StepClose()
        {
            if (t <= HoldOpen) return;
            // Gravity is zeroed again every frame after HoldOpen.
            sim.Settings.gravity = Vector2.zero;
            float fade = Mathf.Clamp01((t - HoldOpen) / RainFadeSeconds);
            veilMat.color = new Color(veilMat.color.r, veilMat.color.g, veilMat.color.b, 1f - fade);
            terrain.Fade = fade;             // the stone arrives as the veil leaves
            if (fade >= 1f) { Destroy(veil); Finish(); }
        }

        private void StepCanals()
        {
            // After the fill, the sweep clears the lift left to right and restores each letter's
            // stone once the sweep passes its centre.
            if (t < FillSeconds) return;
            float p = Mathf.Clamp01((t - FillSeconds) / SweepSeconds);
            ClearUpTo(p);
            for (int k = 0; k < restored.Length; k++)
            {
                if (restored[k]) continue;
                // A letter is restored when the sweep fraction passes its centre as a share of W.
                // A centre at x 300 of W 1000 restores at p 0.3.
                if (p < letterBounds[k].center.x / W) continue;
                restored[k] = true;
                erosion.RestoreRegion(ids, 49 + k, material);
            }
            // The fill (2.2 s) plus the sweep (0.8 s) end at 3.0 s, so this ends 0.1 s after the
            // sweep.
            if (t >= 3.1f) Finish();
        }

        private void Finish()
        {
            Finished = true;
            onDone?.Invoke();
        }

        private void OnDestroy()
        {
            // The veil object is a child and goes with this one; its material is created here and
            // destroyed here.
            ids?.Release(); ids = null;
            if (veilMat != null) Destroy(veilMat);
        }
    }
}
