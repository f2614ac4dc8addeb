using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using WaterTD.ArtPipeline;
using WaterTD.Fluid;
using WaterTD.Game;
using WaterTD.Terrain;

namespace WaterTD.Game
{
  // the sea drawn by a shader on a fullscreen quad behind the world; the camera's background colour follows the sea's deepest colour.
  public class SeaSky : MonoBehaviour
  {
    static readonly Unity.Profiling.ProfilerMarker PerfSea = new("WaterTD.Render.Sea");

    // the night palette, deepest first.
    public static readonly Color32[] Ramp =
    {
      new(6, 11, 18, 255), new(8, 17, 27, 255), new(11, 25, 37, 255),
      new(15, 34, 48, 255), new(21, 46, 61, 255),
    };

    public static readonly Color32 Foam = new(74, 106, 122, 255);

    public static readonly Color32 FoamSoft = new(40, 64, 80, 255);

    public static readonly Color32 FoamHi = new(128, 162, 180, 255);

    public static readonly Color32 Glint = new(150, 186, 204, 255);

    // the day palette, deepest first.
    public static readonly Color32[] DayRamp =
    {
      new(18, 58, 87, 255), new(21, 68, 95, 255), new(25, 78, 105, 255),
      new(30, 88, 115, 255), new(36, 99, 125, 255),
    };

    public static readonly Color32 DayFoam = new(107, 155, 182, 255);

    public static readonly Color32 DayFoamSoft = new(61, 111, 140, 255);

    public static readonly Color32 DayFoamHi = new(169, 207, 224, 255);

    public static readonly Color32 DayGlint = new(220, 240, 248, 255);

    // seconds for a full swap between day and night.
    public const float NightSeconds = 3f;

    // the pour regions, registered by their sources while they are alive; read by the sea shader.
    public static readonly List<Boil> Boils = new();
    /// <summary>
    /// Caps the pour regions sent to the shader; non-null entries past the eighth are left out for
    /// that frame. The four arrays are always sent at this full length, since Unity fixes a
    /// material array's size the first time it is set.
    /// </summary>
    public const int MaxBoils = 8;
    readonly Vector4[] boilA = new Vector4[MaxBoils];
    readonly Vector4[] boilB = new Vector4[MaxBoils];
    readonly Vector4[] boilC = new Vector4[MaxBoils];
    readonly Vector4[] boilD = new Vector4[MaxBoils];

    // the sea's texel size at the reference orthographic size; it doubles or halves with each octave of zoom.
    public const float BaseTexel = 0.0625f;
    /// <summary>
    /// At this orthographic size the texel is BaseTexel: ortho 18 gives 0.0625, ortho 36 gives
    /// 0.125.
    /// </summary>
    public const float RefOrtho = 18f;
    /// <summary>
    /// The handover share falls from 1 to 0 over this many seconds of unscaled time.
    /// </summary>
    public const float HandoverSeconds = 0.3f;
    public const float Hysteresis = 0.04f;
    static readonly int LabLookId = Shader.PropertyToID("_LabLook");
    /// <summary>
    /// Starts well in the past so the lab look is off until the lab sets a frame: at frame 0, 0 -
    /// (-10) = 10 &gt; 1.
    /// </summary>
    public static int LabLookFrame = -10;
    public static float LabLook;

    // hook for the lab to override the sea material while its look is active.
    public static System.Action<Material> LabSea;
    readonly Vector4[] rippleA = new Vector4[MaxRipples];
    readonly Vector4[] rippleB = new Vector4[MaxRipples];

    // touches registered while they are alive; the pool is static and cleared on load (see ResetRipples).
    public static readonly List<Ripple> Ripples = new();

    /// <summary>
    /// Caps the ripples sent to the shader; the two ripple arrays are always sent at this length.
    /// </summary>
    public const int MaxRipples = 16;

    // night fraction 0..1, eased towards NightTarget over NightSeconds.
    public float NightTarget { get; set; }
    public float Night { get; private set; }

    // the deepest colour of the night and day palettes.
    public static Color32 Deep => Ramp[0];
    public static Color32 DayDeep => DayRamp[0];

    // the held texel size and the handover from the previous one.
    float heldTexel;
    float oldTexel;
    float handover;

    /// <summary>
    /// Render queue 2000, Unity's Geometry queue.
    /// </summary>
    const int QSea = 2000;
    bool hasRect;

    // the level's rectangle, min and max, for the shader.
    Vector4 rect;

    // per-level phase from the level name.
    Vector2 seed;
    Material mat;
    Mesh quad;

    // the baked sea grids, one per texel size, filled by a command buffer.
    RenderTexture bakeA, bakeB;

    public bool fixedZoom;

    // the texel size held while fixedZoom is set; 0 follows the screen.
    public float heldWorldTexel;
    CommandBuffer bake;
    MaterialPropertyBlock bakePropsA, bakePropsB;
    /// <summary>
    /// Bake targets grow in steps of this many texels on each side.
    /// </summary>
    public const int BakeStep = 64;

    /// <summary>
    /// Night for any phase other than the enum's default value, day for the default.
    /// </summary>
    public static float NightFor(LevelPhase p) => p != default ? 1f : 0f;

    /// <summary>
    /// Moves at 1/NightSeconds per second of scaled time; a negative dt counts as 0. With dt 0.5
    /// the fraction moves by about 0.167.
    /// </summary>
    public static float StepNight(float now, float target, float dt) => Mathf.MoveTowards(now, target, Mathf.Max(0f, dt) / NightSeconds);

    // smoothstep easing between the day and night colours.
    public static Color Mix(Color32 day, Color32 night, float night01)
    {
      var t = Mathf.Clamp01(night01);
      // The eased fraction is 0.5 at 0.5 and 0.15625 at 0.25, so the colours hold near each end
      // and change fastest mid-swap.
      return Color.Lerp(day, night, t * t * (3 - 2 * t));
    }

    // the pool is static, so it is cleared when the runtime loads.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetRipples()
    {
      Ripples.Clear();
    }

    // world position of a pool entry this frame: the touch is held in screen pixels so it stays put on the glass while the ground moves under it.
    public static Vector4 RippleWorld(Ripple r, Vector2 camPos, float ortho, Vector2 screenSize)
    {
      // World units per screen pixel: the orthographic size is half the view height. Ortho 18 on a
      // 1080-pixel screen gives 36/1080 ≈ 0.0333. The Max guards a zero screen height.
      var wpp = 2f * ortho / Mathf.Max(screenSize.y, 1f);
      // The stored position is measured from the screen centre, then scaled into world units
      // around the camera.
      var p = camPos + (r.screen - screenSize * 0.5f) * wpp;
      // The radius is converted to world units; front passes through unchanged.
      return new Vector4(p.x, p.y, r.radiusPx * wpp, r.front);
    }

    public void SetLevel(Vector2 min, Vector2 max)
    {
      // Once set, the shown code never clears it.
      hasRect = true;
      rect = new Vector4(min.x, min.y, max.x, max.y);
    }

    public void SetSeed(string name)
    {
      var h = StableHash(name);
      // Two 12-bit fields of the hash become the phase: x is at most 4095 × 3.7 ≈ 15151, y at most
      // 4095 × 2.9 ≈ 11875.
      seed = new Vector2((h & 0xFFF) * 3.7f, ((h >> 12) & 0xFFF) * 2.9f);
    }
    // the texel size for a zoom: the nearest octave of BaseTexel, kept while the held size stays within 0.54 octaves of the zoom.
    public static float TexelStep(float ortho, float held = 0f)
    {
      // Octaves of zoom from RefOrtho: ortho 36 gives 1, ortho 9 gives -1. The Max keeps the log
      // away from zero.
      var raw = Mathf.Log(Mathf.Max(ortho, 0.001f) / RefOrtho, 2f);
      if (held > 0f)
      {
        var wanted = Mathf.Log(held / BaseTexel, 2f); // which band the held size belongs to (held is always a whole-band size): stay while raw remains within 0.54 of it.
        // Band edges lie at half-octaves, so the extra 0.04 stops a zoom hovering near an edge
        // from flipping bands. With held 0.125 (wanted 1), raw 1.52 keeps 0.125 while raw 1.55
        // moves to 0.25.
        if (Mathf.Abs(raw - wanted) <= 0.54f) return held;
      }
      // Nearest octave: raw 0.4 gives 0.0625, raw 0.6 gives 0.125.
      return BaseTexel * Mathf.Pow(2f, Mathf.Floor(raw + 0.5f));
    }

    public static float StepHandover(float share, float dt) => Mathf.MoveTowards(share, 0f, Mathf.Max(0f, dt) / HandoverSeconds);

    /// <summary>
    /// Follows the zoom without snapping: ortho 27 gives 0.09375.
    /// </summary>
    public static float ScreenTexel(float ortho) => BaseTexel * Mathf.Max(ortho, 0.001f) / RefOrtho;
    /// <summary>
    /// During Wake the rate climbs from 0.35 to 1.3 as wake goes from 0 to 1, meeting the Pour rate
    /// without a jump; Spent stops the rings, and other phases keep the idle 0.35.
    /// </summary>
    public static float RingRate(EntryRift.Phase p, float wake) => p switch
    {
      EntryRift.Phase.Wake => 0.35f + 0.95f * Smooth(wake),
      EntryRift.Phase.Pour => 1.3f,
      EntryRift.Phase.Spent => 0f,
      _ => 0.35f,
    };

    // clamped smoothstep.
    static float Smooth(float v)
    {
      v = Mathf.Clamp01(v);
      return v * v * (3f - 2f * v);
    }

    // per-frame work, in order: tick the night and recolour the material when it changes; pick the texel sizes; write the per-frame sea uniforms, the pour regions and the ripples; bake the grids; then draw the sea quad.
    void LateUpdate()
    {
      var cam = Camera.main;
      // With no main camera nothing is ticked or drawn this frame.
      if (cam == null) return;
      // the material is built on the first late update.
      if (mat == null && !Build()) return;
      using var _ = PerfSea.Auto();
      // The night follows scaled time and pauses with the time scale; the handover below uses
      // unscaled time and does not.
      Night = StepNight(Night, NightTarget, Time.deltaTime);

      // Night only changes through MoveTowards, which lands exactly on its target, so the exact
      // comparison stops recolouring once the swap ends.
      if (Night != pushedNight) PushColours(cam);

      float texelA, texelB, handoverAmount;
      if (fixedZoom)
      {
        // A held texel of 0 follows the screen without snapping. The B size is doubled only to
        // have a value; the handover share is 0.
        texelA = heldWorldTexel > 0 ? heldWorldTexel : ScreenTexel(cam.orthographicSize);
        texelB = texelA * 2f;
        handoverAmount = 0f;
      }
      else
      {
        // Passing the held size gives hysteresis. On the first frame heldTexel is 0, which picks
        // the plain nearest octave.
        texelA = SeaSky.TexelStep(cam.orthographicSize, heldTexel);
        // The heldTexel > 0 test keeps the first frame from starting a handover.
        if (heldTexel > 0 && texelA != heldTexel)
        {
          // a band change: ease from the old texel size to the new one.
          oldTexel = heldTexel;
          handover = 1f;
        }
        else
        {
          handover = StepHandover(handover, Time.unscaledDeltaTime);
        }
        heldTexel = texelA;
        // oldTexel keeps the last band left; once the share is at or below 0.001 the B grid is no
        // longer baked (see BuildBake).
        texelB = oldTexel > 0 ? oldTexel : texelA * 2f;
        handoverAmount = handover;
      }

      mat.SetFloat(Ids.Now, VisualClock.Now);
      // the lab's override is live for the frame it was set and the next.
      var labOn = Time.frameCount - LabLookFrame <= 1 ? LabLook : 0f;
      mat.SetFloat(LabLookId, labOn);
      // The hook runs before the texel, mix, rect and seed uniforms are written, so anything it
      // sets for those is overwritten this frame.
      if (labOn != 0f) LabSea?.Invoke(mat);
      mat.SetFloat(Ids.TexelA, texelA);
      mat.SetFloat(Ids.TexelB, texelB);
      mat.SetFloat(Ids.Mix, handoverAmount);
      mat.SetFloat(Ids.HasRect, hasRect ? 1f : 0f);
      mat.SetVector(Ids.Rect, rect);
      mat.SetVector(Ids.Seed, seed);
      var n = 0;
      // Null entries take no slot.
      for (var i = 0; i < Boils.Count && n < MaxBoils; i++)
      {
        var b = Boils[i];
        if (b == null) continue;
        boilA[n] = new Vector4(b.centre.x, b.centre.y, b.outward.x, b.outward.y);
        // The phase goes over as its enum value, and the ring phase is wrapped into 0..1.
        boilB[n] = new Vector4(b.half, (float)b.phase, b.phaseTime, Mathf.Repeat(b.ringPhase, 1f));
        // The clock is wrapped into 0..600, so the shader sees it jump back to 0 every 600 units.
        boilC[n] = new Vector4(b.edge, b.fade, Mathf.Repeat(b.clock, 600f), b.surge);
        boilD[n] = new Vector4(b.lava, b.balls ? 1f : 0f, 0f, 0f);
        n++;
      }
      // Slots from n onward still hold earlier frames' values; only the first n are this frame's.
      mat.SetFloat(Ids.BoilCount, n);
      mat.SetVectorArray(Ids.BoilA, boilA);
      mat.SetVectorArray(Ids.BoilB, boilB);
      mat.SetVectorArray(Ids.BoilC, boilC);
      mat.SetVectorArray(Ids.BoilD, boilD);

      // ripple pool: the first MaxRipples live entries, screen position → world via the drawn camera, strength 0 is dead space in the pool.
      var rn = 0;
      // Ripples are placed against the full screen size, not the camera's pixel rect.
      var scr = new Vector2(Screen.width, Screen.height);
      var camPos = (Vector2)cam.transform.position;
      for (var i = 0; i < Ripples.Count && rn < MaxRipples; i++)
      {
        var r = Ripples[i];
        // A strength of 0 or less marks a dead pool entry; it takes no slot.
        if (r.strength <= 0f) continue;
        rippleA[rn] = RippleWorld(r, camPos, cam.orthographicSize, scr);
        // Only x carries a value.
        rippleB[rn] = new Vector4(r.strength, 0, 0, 0);
        rn++;
      }
      mat.SetFloat(Ids.RippleCount, rn);
      mat.SetVectorArray(Ids.RippleA, rippleA);
      mat.SetVectorArray(Ids.RippleB, rippleB);

      // Half extents of the view; the aspect is floored at 0.1 so a degenerate window still gives
      // a width.
      var half = new Vector2(cam.orthographicSize * Mathf.Max(cam.aspect, 0.1f), cam.orthographicSize);
      // The B grid is baked only while the handover share is above 0.001.
      BuildBake(cam.transform.position, half, texelA, texelB, handoverAmount > 0.001f);
      // Runs the recorded bake at once, so the grids are filled before the sea quad is queued
      // below.
      Rebake();

      // the sea's own quad: a tenth larger than the camera's view, behind the world.
      var h = cam.orthographicSize * 2 * 1.1f;
      var w = h * Mathf.Max(cam.aspect, 0.1f);
      var center = cam.transform.position;
      // Queued at z 2, layer 0; with no camera given, DrawMesh draws in every camera this frame.
      Graphics.DrawMesh(quad, Matrix4x4.TRS(new Vector3(center.x, center.y, 2f), Quaternion.identity, new Vector3(w, h, 1f)), mat, 0);
    }

    // the view rectangle in texels, padded by two texels on each side.
    public static void ViewTexels(Vector2 centre, Vector2 half, float texel, out Vector2Int first, out Vector2Int count)
    {
      // FloorToInt keeps negative coordinates in the right texel: -1 / 0.0625 gives -16.
      var low = new Vector2Int(Mathf.FloorToInt((centre.x - half.x) / texel), Mathf.FloorToInt((centre.y - half.y) / texel));
      var high = new Vector2Int(Mathf.FloorToInt((centre.x + half.x) / texel), Mathf.FloorToInt((centre.y + half.y) / texel));
      first = low - new Vector2Int(2, 2);
      // The +5 covers both ends inclusive plus two texels of padding on each side: low 0, high 9
      // gives first -2 and count 14.
      count = high - low + new Vector2Int(5, 5);
    }

    // rounded up to a whole multiple of BakeStep.
    public static int BakeSize(int count) => (Mathf.Max(count, 1) + BakeStep - 1) / BakeStep * BakeStep;

    public void Rebake()
    {
      // Nothing is recorded before the first BuildBake.
      if (bake == null) return;
      using (SimStage.RenderSeaBake.Auto()) Graphics.ExecuteCommandBuffer(bake);
    }

    void BuildBake(Vector2 centre, Vector2 half, float texelA, float texelB, bool withB)
    {
      // The one command buffer is reused: cleared and recorded again every frame.
      bake ??= new CommandBuffer { name = "SeaTexels" };
      if (bakePropsA == null) bakePropsA = new MaterialPropertyBlock();
      if (bakePropsB == null) bakePropsB = new MaterialPropertyBlock();
      bake.Clear();
      BakeGrid(ref bakeA, bakePropsA, "_SeaTexA", "_SeaRectA", centre, half, texelA);
      if (withB) BakeGrid(ref bakeB, bakePropsB, "_SeaTexB", "_SeaRectB", centre, half, texelB);
      else mat.SetTexture(Ids.SeaTexB, bakeA); // unused when _Mix is 0, but never a null texture.
      mat.SetFloat(Ids.SeaBaked, 1f);
    }

    void BakeGrid(ref RenderTexture rt, MaterialPropertyBlock props, string texName, string rectName, Vector2 centre, Vector2 half, float texel)
    {
      ViewTexels(centre, half, texel, out var first, out var count);
      // the target grows to a multiple of BakeStep when the view no longer fits, and is reused otherwise.
      if (rt == null || rt.width < count.x || rt.height < count.y)
      {
        // The target never shrinks: each side is the larger of the view and the current size, so a
        // size reached at the widest zoom is kept.
        var w = BakeSize(Mathf.Max(count.x, rt != null ? rt.width : 0));
        var h = BakeSize(Mathf.Max(count.y, rt != null ? rt.height : 0));
        if (rt != null)
        {
          rt.Release();
          Destroy(rt);
        }
        // One 8-bit channel per texel, linear, so the stored value is not sRGB-converted.
        rt = new RenderTexture(w, h, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear)
        {
          name = "SeaTexels",
          filterMode = FilterMode.Point, // colours do not interpolate.
          wrapMode = TextureWrapMode.Clamp,
          useMipMap = false,
        };
        rt.Create();
      }
      // One property block per grid, so the two draws carry their own origin and texel size.
      props.SetVector(Ids.BakeRect, new Vector4(first.x, first.y, texel, 0));
      bake.SetRenderTarget(rt);
      // Only the bottom-left count.x × count.y texels are drawn; the rest of a larger target keeps
      // older contents.
      bake.SetViewport(new Rect(0, 0, count.x, count.y));
      // Pass 1 of the sea material, three procedural vertices and no mesh.
      bake.DrawProcedural(Matrix4x4.identity, mat, 1, MeshTopology.Triangles, 3, properties: props);
      mat.SetTexture(texName, rt);
      // The rect holds the first texel and the drawn count, not the texture size, so the shader
      // can find the used corner.
      mat.SetVector(rectName, new Vector4(first.x, first.y, count.x, count.y));
    }

    bool Build()
    {
      var shader = Shader.Find("WaterTD/Sea");
      if (shader == null) return false;
      mat = new Material(shader) { renderQueue = QSea };
      // The first frame starts at the target rather than fading in.
      Night = NightTarget;
      // Camera.main may be null here; the colours are still set, only the background is skipped.
      PushColours(Camera.main);
      quad = MakeQuad(-0.5f, -0.5f, 1f, 1f); // unit quad centred on the origin; LateUpdate scales and places it each frame.
      return true;
    }

    // every palette colour the shader uses, mixed between day and night, with the camera's background matching the mixed deep colour.
    void PushColours(Camera cam)
    {
      // seaNow is sized from Ramp, so DayRamp needs at least as many entries as Ramp.
      for (var i = 0; i < seaNow.Length; i++) seaNow[i] = Mix(DayRamp[i], Ramp[i], Night);
      mat.SetVectorArray(Ids.Sea, seaNow);
      mat.SetVector(Ids.Foam, (Vector4)Mix(DayFoam, Foam, Night));
      mat.SetVector(Ids.FoamSoft, (Vector4)Mix(DayFoamSoft, FoamSoft, Night));
      mat.SetVector(Ids.FoamHi, (Vector4)Mix(DayFoamHi, FoamHi, Night));
      mat.SetVector(Ids.Glint, (Vector4)Mix(DayGlint, Glint, Night));
      if (cam != null) cam.backgroundColor = Mix(DayDeep, Deep, Night);
      pushedNight = Night;
    }
    readonly Vector4[] seaNow = new Vector4[SeaSky.Ramp.Length];
    /// <summary>
    /// Starts outside 0..1 so it never matches a real night value before the first push.
    /// </summary>
    float pushedNight = -1f;
    void OnDestroy()
    {
      if (mat != null) Destroy(mat);
      if (quad != null) Destroy(quad);
      bake?.Release();
      bake = null;
      if (bakeA != null)
      {
        bakeA.Release();
        Destroy(bakeA);
        bakeA = null;
      }
      if (bakeB != null)
      {
        bakeB.Release();
        Destroy(bakeB);
        bakeB = null;
      }
    }

    // a quad of four vertices from (x,y) with size (w,h), uv spanning 0..1.
    public static Mesh MakeQuad(float x, float y, float w, float h)
    {
      var mesh = new Mesh
      {
        vertices = new[] { new Vector3(x, y, 0), new Vector3(x, y + h, 0), new Vector3(x + w, y + h, 0), new Vector3(x + w, y, 0) },
        uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) },
        triangles = new[] { 0, 1, 2, 0, 2, 3 },
      };
      mesh.RecalculateBounds();
      return mesh;
    }

    // string.GetHashCode is randomised per run in .NET: a fixed multiply-by-31 hash over UTF-16 units instead, so a level keeps its own sea.
    public static int StableHash(string s)
    {
      // unchecked lets the multiply wrap on overflow instead of throwing.
      unchecked
      {
        // A null string hashes like an empty one, giving 23; "a" gives 23 × 31 + 97 = 810.
        var h = 23;
        foreach (var c in s ?? "") h = h * 31 + c;
        // Clearing the sign bit keeps the result in 0..int.MaxValue, so the shifts in SetSeed give
        // non-negative fields.
        return h & 0x7FFFFFFF;
      }
    }

    static class Ids
    {
      public static readonly int BakeRect = Shader.PropertyToID("_BakeRect");
      public static readonly int BoilA = Shader.PropertyToID("_BoilA");
      public static readonly int BoilB = Shader.PropertyToID("_BoilB");
      public static readonly int BoilC = Shader.PropertyToID("_BoilC");
      public static readonly int BoilCount = Shader.PropertyToID("_BoilCount");
      public static readonly int BoilD = Shader.PropertyToID("_BoilD");
      public static readonly int Foam = Shader.PropertyToID("_Foam");
      public static readonly int FoamHi = Shader.PropertyToID("_FoamHi");
      public static readonly int FoamSoft = Shader.PropertyToID("_FoamSoft");
      public static readonly int Glint = Shader.PropertyToID("_Glint");
      public static readonly int HasRect = Shader.PropertyToID("_HasRect");
      public static readonly int Mix = Shader.PropertyToID("_Mix");
      public static readonly int Now = Shader.PropertyToID("_Now");
      public static readonly int Rect = Shader.PropertyToID("_Rect");
      public static readonly int RippleA = Shader.PropertyToID("_RippleA");
      public static readonly int RippleB = Shader.PropertyToID("_RippleB");
      public static readonly int RippleCount = Shader.PropertyToID("_RippleCount");
      public static readonly int Sea = Shader.PropertyToID("_Sea");
      public static readonly int SeaBaked = Shader.PropertyToID("_SeaBaked");
      public static readonly int SeaTexB = Shader.PropertyToID("_SeaTexB");
      public static readonly int Seed = Shader.PropertyToID("_Seed");
      public static readonly int TexelA = Shader.PropertyToID("_TexelA");
      public static readonly int TexelB = Shader.PropertyToID("_TexelB");
    }

    // one rift's footprint for the drawn sea.
    public sealed class Boil
    {
      public Vector2 centre;
      public Vector2 outward;
      public float half;
      public float edge;
      public EntryRift.Phase phase;
      public float phaseTime;
      public float ringPhase;
      public float clock;
      public float surge;
      public float lava;
      /// <summary>
      /// Starts at full strength unless the source lowers it.
      /// </summary>
      public float fade = 1f;
      public bool balls;
    }

    /// <summary>
    /// A screen-space touch for the ripple pool; an entry with a strength of 0 or less is treated
    /// as dead.
    /// </summary>
    public struct Ripple
    {
      public Vector2 screen;
      public float radiusPx;
      public float front;
      public float strength;
    }
  }
}
