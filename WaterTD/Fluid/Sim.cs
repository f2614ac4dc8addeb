using System;
using UnityEngine;

namespace WaterTD.Fluid {

/// <summary>Per-kind constants, also pushed as shader tables indexed by <see cref="WaterKind"/>.
/// Each table is a Vector4 in water/lava/heavy/eye order.</summary>
public static class WaterKinds {
    /// <summary>
    /// Kind lives in bits 14 and 15 of the flags. Only values 0..3 fit.
    /// </summary>
    public const int Shift = 14;
    public const uint Mask = 3u;
    /// <summary>
    /// The eye occupies the table's fourth component, after water, lava and heavy.
    /// </summary>
    public const uint EyeKind = 3u;

    /// <summary>Kind bits for a particle's flags word - 0 for Split.</summary>
    public static uint FlagsOf(WaterKind kind) =>
        kind == WaterKind.Split ? 0u : ((uint)kind & Mask) << Shift;

    /// <summary>Kind back out of a particle's flags word.</summary>
    public static WaterKind Of(uint flags) =>
        (WaterKind)((flags >> Shift) & Mask);
    /// <summary>Blows one particle can absorb.</summary>
    public static float Hp(WaterKind kind) => kind switch {
        WaterKind.Heavy => 1.5f,
        WaterKind.Lava  => 4f,
        _               => 1f,
    };

    /// <summary>Push multiplier - heavy is not shoved.</summary>
    public static float Shove(WaterKind kind) => kind == WaterKind.Heavy ? 0f : 1f;
    /// <summary>Lava moves at half pace.</summary>
    public static float Pace(WaterKind kind) => kind == WaterKind.Lava ? 0.5f : 1f;

    /// <summary>Pace of a kind mix, blended over plain water's.</summary>
    public static float Pace(Vector2 mix)
    {
        var m = Mix(mix.x, mix.y);
        // Lava 0.6 and heavy 0.6 scale to 0.5 each, giving a pace of 0.25 + 0.5 = 0.75.
        return 1f - m.x - m.y + m.x * Pace(WaterKind.Lava) + m.y * Pace(WaterKind.Heavy);
    }
    /// <summary>Volume per particle - lava counts half.</summary>
    public static float Volume(WaterKind kind) => kind == WaterKind.Lava ? 0.5f : 1f;

    /// <summary>Resistance to being pushed around - lava is six times as viscous,
    /// the other kinds keep plain water's.</summary>
    public static float Viscosity(WaterKind kind) => kind == WaterKind.Lava ? 6f : 1f;
    /// <summary>Hits a particle deals - the same for every kind.</summary>
    public static int BaseHits(WaterKind kind) => 1;

    /// <summary>Erosion rate - heavy erodes hard, plain water is the unit.</summary>
    public static float Erode(WaterKind kind) => kind == WaterKind.Heavy ? 3f : 1f;

    /// <summary>Lava only.</summary>
    public static bool Fireproof(WaterKind kind) => kind == WaterKind.Lava;

    /// <summary>Kind mix from the two levers - each clamped to [0,1], scaled down
    /// so the parts sum to at most one.</summary>
    public static Vector2 Mix(float lava, float heavy)
    {
        var m = new Vector2(Mathf.Clamp01(lava), Mathf.Clamp01(heavy));
        var sum = m.x + m.y;
        // Lava 0.8 and heavy 0.4 sum past one and become 0.667 and 0.333.
        return sum > 1f ? m / sum : m;
    }

    public static void Push(ComputeShader cs)
    {
        for (var k = 0; k < Tables.Length; k++) cs.SetVector(TableIds[k], Tables[k]);
    }

    /// <summary>
    /// w is the eye slot and takes the eye value whatever f returns.
    /// </summary>
    static Vector4 Table(Func<WaterKind, float> f, float eye = 1f) =>
        new(f(WaterKind.Water), f(WaterKind.Lava), f(WaterKind.Heavy), eye);

    static readonly int[] TableIds;
    static readonly Vector4[] Tables;

    /// <summary>
    /// TableIds and Tables pair by index, so the two lists must keep the same order.
    /// </summary>
    static WaterKinds() {
        // Property IDs cached once.
        TableIds = new[] {
            Shader.PropertyToID("_KindHp"), Shader.PropertyToID("_KindShove"),
            Shader.PropertyToID("_KindPace"), Shader.PropertyToID("_KindBaseHits"),
            Shader.PropertyToID("_KindFireproof"), Shader.PropertyToID("_KindErode"),
            Shader.PropertyToID("_KindViscosity") };
        Tables = new[] {
            Table(Hp), Table(Shove), Table(Pace),
            Table(k => BaseHits(k)), Table(k => Fireproof(k) ? 1f : 0f),
            Table(Erode), Table(Viscosity) };
    }
}

/// <summary>Named profiler stages of the fluid update and of rendering.</summary>
public sealed class SimStage
{
    public readonly string Name;
    private Unity.Profiling.ProfilerMarker marker;
    public SimStage(string name) { Name = name; marker = new Unity.Profiling.ProfilerMarker(name); }
    public Scope Auto() => new(this);

    public static readonly SimStage Update = new("WaterTD.Fluid.Update");
    public static readonly SimStage Tick = new("WaterTD.Fluid.Tick");
    public static readonly SimStage Uniforms = new("WaterTD.Fluid.Uniforms");
    public static readonly SimStage Spawns = new("WaterTD.Fluid.Spawns");
    public static readonly SimStage Beams = new("WaterTD.Fluid.Beams");
    public static readonly SimStage Sort = new("WaterTD.Fluid.Sort");
    public static readonly SimStage Reorder = new("WaterTD.Fluid.Reorder");
    public static readonly SimStage ReorderCold = new("WaterTD.Fluid.ReorderCold");
    public static readonly SimStage Viscosity = new("WaterTD.Fluid.Viscosity");
    public static readonly SimStage Density = new("WaterTD.Fluid.Density");
    public static readonly SimStage Displace = new("WaterTD.Fluid.Displace");
    public static readonly SimStage Final = new("WaterTD.Fluid.Finalize");
    public static readonly SimStage Effects = new("WaterTD.Fluid.Effects");
    public static readonly SimStage Blasts = new("WaterTD.Fluid.Blasts");
    public static readonly SimStage Volumes = new("WaterTD.Fluid.Volumes");
    public static readonly SimStage Compact = new("WaterTD.Fluid.Compact");
    public static readonly SimStage CountWater = new("WaterTD.Fluid.CountWater");
    public static readonly SimStage Readback = new("WaterTD.Fluid.Readback");
    public static readonly SimStage ReadbackDone = new("WaterTD.Fluid.ReadbackDone");
    // Sort breakdown.
    public static readonly SimStage SortClear = new("WaterTD.Fluid.Sort.Clear");
    public static readonly SimStage SortBin = new("WaterTD.Fluid.Sort.Bin");
    public static readonly SimStage SortScan = new("WaterTD.Fluid.Sort.Scan");
    public static readonly SimStage EffectTiles = new("WaterTD.Fluid.Effects.Tiles");
    public static readonly SimStage EffectMask = new("WaterTD.Fluid.Effects.Mask");
    public static readonly SimStage EffectInteract = new("WaterTD.Fluid.Effects.Interact");
    public static readonly SimStage VolBudgets = new("WaterTD.Fluid.Volumes.Budgets");
    public static readonly SimStage VolContacts = new("WaterTD.Fluid.Volumes.Contacts");
    public static readonly SimStage VolTiles = new("WaterTD.Fluid.Volumes.Tiles");
    public static readonly SimStage VolApply = new("WaterTD.Fluid.Volumes.Apply");
    public static readonly SimStage VolCulls = new("WaterTD.Fluid.Volumes.CullCheck");
    public static readonly SimStage CompactMark = new("WaterTD.Fluid.Compact.Mark");
    public static readonly SimStage CompactScan = new("WaterTD.Fluid.Compact.Scan");
    public static readonly SimStage CompactHoles = new("WaterTD.Fluid.Compact.Holes");
    public static readonly SimStage CompactMove = new("WaterTD.Fluid.Compact.Move");
    public static readonly SimStage VolHeld = new("WaterTD.Fluid.Volumes.HoleHeld");
    public static readonly SimStage Whirlpools = new("WaterTD.Fluid.Whirlpools");
    public static readonly SimStage Runways = new("WaterTD.Fluid.Runways");
    public static readonly SimStage InletProbe = new("WaterTD.Fluid.InletProbe");
    // Render-side spans.
    public static readonly SimStage RenderWater = new("WaterTD.Render.Water");
    public static readonly SimStage RenderSplats = new("WaterTD.Render.Splats");
    public static readonly SimStage RenderSurface = new("WaterTD.Render.Surface");
    public static readonly SimStage RenderDots = new("WaterTD.Render.Dots");
    public static readonly SimStage RenderCrowd = new("WaterTD.Render.CrowdField");
    public static readonly SimStage RenderStatus = new("WaterTD.Render.Status");
    public static readonly SimStage RenderDotColour = new("WaterTD.Render.DotColour");
    public static readonly SimStage RenderSeaBake = new("WaterTD.Render.SeaBake");

    public readonly struct Scope : IDisposable
    {
        private readonly SimStage stage;
        public Scope(SimStage s) { stage = s; }
        public void Dispose() { }
    }
}

public enum PourKind { Steady, Blobs, Rush }

/// <summary>Credit counters read by the enemy and tower credit listeners.</summary>
public interface ICreditCounters
{
    /// <summary>Generation of the counters - listeners rebaseline on a change.</summary>
    int CounterGeneration { get; }
    /// <summary>Cumulative raw kills for one unit id.</summary>
    uint CreditKillsRaw(uint id);
    /// <summary>Cumulative damage units for one unit id.</summary>
    ulong CreditDamageUnits(uint id);
}

/// <summary>
/// Water, Lava and Heavy index the x, y and z of each kind table.
/// </summary>
public enum WaterKind : byte { Water, Lava, Heavy, Split = 4 }

public enum GravityMode { Uniform, Basin }

}
