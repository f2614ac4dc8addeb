/*
 * Renders the fluid sim's live dots each frame straight from its GPU buffers. LateUpdate waits
 * until the sim, the material and the position buffer exist and at least one dot is alive. It then
 * binds every buffer and setting onto one reused property block and draws quad instances through
 * DotQuads. The shared index buffer is built lazily on the first draw and released in OnDisable,
 * so enabling the component again rebuilds it. Flame and wind inputs get fixed values here, while
 * the napalm duration comes from the sim.
 */
using UnityEngine;
using WaterTD.Fluid;

namespace WaterTD.FluidRendering
{
    /// <summary>
    /// Draws the GPU-resident fluid sim's dots: binds the sim's buffers and
    /// settings to a material property block every frame and draws them as
    /// instanced quads (DotQuads). Buffers only — no per-dot GameObjects,
    /// no per-frame CPU arrays.
    /// </summary>
    public class FluidDebugRenderer : MonoBehaviour
    {
        /// <summary>
        /// Supplies every buffer, the settings and the alive count; while it is unset, nothing is
        /// drawn.
        /// </summary>
        [SerializeField] private FluidSim sim;

        [SerializeField] private Material material;

        /// <summary>
        /// Created on the first draw and then reused; every property is set again each frame, so
        /// the bindings follow whatever buffers and settings the sim exposes at that moment.
        /// </summary>
        MaterialPropertyBlock props;
        GraphicsBuffer dotIndex;

        void OnDisable()
        {
            // Setting the field to null after release lets LateUpdate build a fresh buffer if the
            // component is enabled again.
            dotIndex?.Release();
            dotIndex = null;
        }

        void LateUpdate()
        {
            // Zero alive dots would already produce zero instances; returning here also skips all
            // the binding work for that frame.
            if (sim == null || material == null || sim.AliveCount == 0 || sim.PositionsBuffer == null)
            {
                return;
            }

            if (props == null)
            {
                props = new MaterialPropertyBlock();
            }

            FluidSettings settings = sim.Settings;
            props.SetBuffer(Ids.Positions, sim.PositionsBuffer);
            props.SetBuffer(Ids.Velocities, sim.VelocitiesBuffer);
            props.SetBuffer(Ids.Flags, sim.FlagsBuffer);
            props.SetBuffer(Ids.EffectData, sim.EffectDataBuffer);
            props.SetBuffer(Ids.Hp, sim.HpBuffer);
            props.SetBuffer(Ids.DotCount, sim.AliveCounterBuffer);
            props.SetFloat(Ids.DotSize, settings.dotSize);
            // Effect dots reuse the normal dot size.
            props.SetFloat(Ids.EffectDotSize, settings.dotSize);
            props.SetFloat(Ids.SpeedMax, settings.speedMax);
            props.SetColor(Ids.ColorSlow, settings.colorSlow);
            props.SetColor(Ids.ColorFast, settings.colorFast);
            props.SetFloat(Ids.WaterAlpha, 1f);
            // The four flame ramp stops run fast colour, fast, slow, slow.
            props.SetColor(Ids.FlameRamp0, settings.colorFast);
            props.SetColor(Ids.FlameRamp1, settings.colorFast);
            props.SetColor(Ids.FlameRamp2, settings.colorSlow);
            props.SetColor(Ids.FlameRamp3, settings.colorSlow);
            props.SetFloat(Ids.FlameTongue, 0f);
            props.SetFloat(Ids.FlameTongueScale, 1f);
            props.SetColor(Ids.WindColor, Color.white);
            props.SetFloat(Ids.FlameBudgetFull, 1f);
            props.SetFloat(Ids.FlameLifeFull, 1f);
            props.SetFloat(Ids.FlameLifeJitter, 0f);
            props.SetFloat(Ids.FlameHeatJitter, 0f);
            props.SetFloat(Ids.WindFade, 0.3f);
            props.SetFloat(Ids.NapalmPatchSeconds, sim.NapalmSeconds);

            // The box spans 10000 by 10000 units around the origin, so the draw is not culled for
            // dots anywhere inside it, since their positions exist only on the GPU.
            var rp = new RenderParams(material)
            {
                worldBounds = new Bounds(Vector3.zero, new Vector3(10000f, 10000f, 100f)),
                matProps = props
            };

            if (dotIndex == null)
            {
                dotIndex = DotQuads.MakeIndexBuffer();
            }

            // AliveCount is rounded up to whole instances of 4096 quads; for example, 5000 dots
            // give 2 instances, or 8192 quads.
            DotQuads.Draw(in rp, dotIndex, sim.AliveCount);
        }

        // Named Ids for the shader properties this renderer drives.
        static class Ids
        {
            /// <summary>
            /// Each ID is resolved once when the class loads, so the Set calls made every frame
            /// skip string lookups.
            /// </summary>
            public static readonly int ColorFast = Shader.PropertyToID("_ColorFast");
            public static readonly int ColorSlow = Shader.PropertyToID("_ColorSlow");
            public static readonly int DotCount = Shader.PropertyToID("_DotCount");
            public static readonly int DotSize = Shader.PropertyToID("_DotSize");
            public static readonly int EffectData = Shader.PropertyToID("_EffectData");
            public static readonly int EffectDotSize = Shader.PropertyToID("_EffectDotSize");
            public static readonly int Flags = Shader.PropertyToID("_Flags");
            public static readonly int FlameBudgetFull = Shader.PropertyToID("_FlameBudgetFull");
            public static readonly int FlameHeatJitter = Shader.PropertyToID("_FlameHeatJitter");
            public static readonly int FlameLifeFull = Shader.PropertyToID("_FlameLifeFull");
            public static readonly int FlameLifeJitter = Shader.PropertyToID("_FlameLifeJitter");
            public static readonly int FlameRamp0 = Shader.PropertyToID("_FlameRamp0");
            public static readonly int FlameRamp1 = Shader.PropertyToID("_FlameRamp1");
            public static readonly int FlameRamp2 = Shader.PropertyToID("_FlameRamp2");
            public static readonly int FlameRamp3 = Shader.PropertyToID("_FlameRamp3");
            public static readonly int FlameTongue = Shader.PropertyToID("_FlameTongue");
            public static readonly int FlameTongueScale = Shader.PropertyToID("_FlameTongueScale");
            public static readonly int Hp = Shader.PropertyToID("_Hp");
            public static readonly int NapalmPatchSeconds = Shader.PropertyToID("_NapalmPatchSeconds");
            public static readonly int Positions = Shader.PropertyToID("_Positions");
            public static readonly int SpeedMax = Shader.PropertyToID("_SpeedMax");
            public static readonly int Velocities = Shader.PropertyToID("_Velocities");
            public static readonly int WaterAlpha = Shader.PropertyToID("_WaterAlpha");
            public static readonly int WindColor = Shader.PropertyToID("_WindColor");
            public static readonly int WindFade = Shader.PropertyToID("_WindFade");
        }
    }
}
