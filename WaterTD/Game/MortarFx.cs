using UnityEngine;
using WaterTD.ArtPipeline;
using WaterTD.Buildables;

namespace WaterTD.Game
{
    /// <summary>
    /// The mortar shells: a puff where each is thrown, the shell and its shadow along the arc, and
    /// <see cref="AbilityFx.Burst"/> where it lands. Fed by <see cref="BuildableSystem"/>'s
    /// MortarThrown and MortarLanded events; the arcs are read off <see cref="BuildableSystem.Shells"/>.
    /// </summary>
    public class MortarFx : MonoBehaviour
    {
        /// <summary>Parents the shells under <paramref name="parent"/>; landings burst through <paramref name="fx"/>.</summary>
        public static MortarFx Attach(Transform parent, AbilityFx fx)
        {
            var go = new GameObject("MortarFx");
            go.transform.SetParent(parent, false);
            var m = go.AddComponent<MortarFx>();
            m.fx = fx;
            // Every shell and shadow is drawn through this one pixel mesh, which is rebuilt each
            // LateUpdate.
            m.cells = PixelMesh.Create(go.transform, "MortarShells", 12, PixelMesh.ArtPixel, null, -0.6f);
            // These are static events: OnDestroy must unsubscribe, or the events keep calling a
            // destroyed component.
            BuildableSystem.MortarThrown += m.OnThrown;
            BuildableSystem.MortarLanded += m.OnLanded;
            return m;
        }

        public const int PuffGrains = 6;
        private static readonly Color32[] PuffRamp = { new(236, 232, 220, 255), new(170, 166, 158, 255), new(110, 108, 104, 255) };
        private static readonly Color ShellTone = new Color32(44, 40, 38, 255);
        private static readonly Color ShadowTone = new Color(0f, 0f, 0f, 0.35f);

        private AbilityFx fx;
        private PixelMesh cells;

        private void OnThrown(Vector2 at)
        {
            var field = FieldPixels.Current;
            // With no field pixels in the scene the throw shows no puff, but the shell still flies
            // and lands.
            if (field == null) return;
            for (int i = 0; i < PuffGrains; i++)
                field.Fly(at, Random.insideUnitCircle * 0.6f + Vector2.up * 0.4f, 0.3f, PuffRamp, 3f, 0.5f, 0.4f);
        }

        private void OnLanded(Vector2 at, float radius)
        {
            // Without an AbilityFx a landing draws nothing.
            if (fx != null) fx.Burst(at, radius);
        }

        private void LateUpdate()
        {
            // Cleared and refilled from the flying list every frame, so a landed shell simply
            // stops being drawn.
            cells.Clear();
            foreach (var s in BuildableSystem.Shells.Flying)
            {
                if (!s.InTheAir) continue;
                // The shadow runs along the ground; the shell rides a parabola peaking at the shell's peak.
                Vector2 ground = Vector2.Lerp(s.from, s.to, s.U);
                cells.Quad(ground, ShadowTone, 2);
                // 4·peak·U·(1−U) is 0 at both ends and equals peak at U = 0.5. With peak 8, the
                // shell rides 6 units above its shadow at U = 0.25.
                cells.Quad(ground + Vector2.up * (4f * s.peak * s.U * (1f - s.U)), ShellTone, 2);
            }
            cells.Apply();
        }

        private void OnDestroy()
        {
            BuildableSystem.MortarThrown -= OnThrown;
            BuildableSystem.MortarLanded -= OnLanded;
        }
    }
}
