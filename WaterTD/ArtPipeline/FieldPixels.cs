using System;
using UnityEngine;

namespace WaterTD.ArtPipeline
{
    /// The game reports *meanings* (a cannon went off, water hit land, a ball landed);
    /// nothing in it spawns grains or touches time — so the rendering idea lives here. One
    /// component owns a small dense list of grains. A grain has a kind, an ORIGIN IN WORLD
    /// SPACE, a velocity or a landing, and a ramp; `LateUpdate` advances every one by
    /// `Time.deltaTime` and writes the survivors into ONE PixelMesh. So:
    ///
    ///   - time-stop freezes it for free (deltaTime is 0),
    ///   - slow motion is automatic (deltaTime is Time.deltaTime,
    ///     and the game scales that).
    public sealed class FieldPixels : MonoBehaviour
    {
        /// Beyond this a frame is a pause (Alt-Tab, the inspector), not a step of the sim:
        /// process it as `MaxStep` instead, so a half-second arc doesn't scatter.
        public const float MaxStep = 0.05f;
        /// Grains are tiny; the only way this overflows is something spawning every frame,
        /// which is a bug somewhere else. Cap it so that bug can't make the mesh unbounded.
        public const int Cap = 4096;

        /// How long a resting bounced grain takes to darken out through its ramp once its
        /// hold is over.
        public const float DarkSeconds = 0.5f;

        /// The upward speed a grain drifts at as smoke once its ramp is spent.
        public const float SmokeRise = 0.6f;
        public const float SmokeSeconds = 0.6f;

        /// Bounced grains: side-view gravity, the share of speed kept on a bounce, and the
        /// speed under which a grain comes to rest.
        public const float Gravity = 14f;
        public const float Restitution = 0.42f;
        public const float RestSpeed = 0.9f;
        /// Hop scatter speed: this many hops a second.
        public const float HopsPerSecond = 30f;

        int count;
        PixelMesh mesh;

        public static FieldPixels Current { get; private set; }
        public int Flying => count;

        public static FieldPixels Attach(Transform parent, float cell = 0.1f, int sortingOrder = 11)
        {
            var go = new GameObject("FieldPixels");
            go.transform.SetParent(parent, false);
            var pixels = go.AddComponent<FieldPixels>();
            pixels.mesh = PixelMesh.Create(go.transform, "FieldPixelCells", sortingOrder, cell, null, -0.6f);
            // The last instance attached becomes Current.
            Current = pixels;
            return pixels;
        }

        void OnDestroy()
        {
            // Cleared only if no later Attach has replaced it.
            if (Current == this) Current = null;
        }

        // ---- structure: a dense list, removal compacts, the mesh is written once -------

        enum Kind : byte { Fly, Bounce, Hop }

        struct Px
        {
            public Kind kind;
            public int lastHop;     // the tick a Hop's origin was last redrawn
            public Vector2 p, v, hop;
            public float z, vz, age, life, drag, lift, hold, smoke, radius, rest;
            public Color32[] ramp;
        }

        Px[] px = new Px[256];

        /// Reserve the next grain, or decline at the cap. Doubling up to 4096 lands on Cap
        /// exactly.
        bool Claim(out int i)
        {
            // The out index is set before the cap check because every path must assign it.
            i = count;
            if (count >= Cap) return false;
            if (count == px.Length) Array.Resize(ref px, Mathf.Min(Cap, px.Length * 2));
            count++;
            // Slots past count still hold a compacted-away grain's fields, so the claimed slot is
            // wiped. Otherwise rest, lastHop or smoke would carry over.
            px[i] = default;
            return true;
        }

        /// Generic grain. Drag is `exp(-drag·t)` along the way; `lift` is a constant
        /// vertical acceleration. Once its ramp is spent, a grain with `smoke` time left
        /// drifts up as smoke for that long.
        public void Fly(Vector2 at, Vector2 vel, float life, Color32[] ramp,
                        float drag = 0f, float lift = 0f, float smoke = 0f, float age = 0f)
        {
            if (ramp == null || ramp.Length == 0 || !Claim(out var i)) return;
            px[i].kind = Kind.Fly;
            // A positive age starts the grain partway along its ramp.
            px[i].age = Mathf.Max(0f, age);
            px[i].p = at;
            px[i].v = vel;
            // Floored so age / life never divides by zero.
            px[i].life = Mathf.Max(0.001f, life);
            px[i].ramp = ramp;
            px[i].drag = drag;
            px[i].lift = lift;
            px[i].smoke = smoke;
        }

        /// A grain that falls under side-view gravity from height `z`, bounces and comes to
        /// rest; it keeps its first tone for `hold` seconds, then darkens through the rest
        /// of its ramp.
        public void Bounce(Vector2 at, Vector2 vel, float z, float vz, float hold,
                           Color32[] ramp)
        {
            if (ramp == null || ramp.Length == 0 || !Claim(out var i)) return;
            px[i].kind = Kind.Bounce;
            px[i].p = at;
            px[i].v = vel;
            px[i].z = Mathf.Max(0f, z);
            px[i].vz = vz;
            px[i].hold = hold;
            // A negative rest means still in flight; from landing on, it counts seconds at rest.
            px[i].rest = -1f;
            px[i].ramp = ramp;
            // Bounce grains end through their dark ramp, never through life.
            px[i].life = float.MaxValue;
        }

        /// A grain that jumps to a random point within `radius` of its origin
        /// `HopsPerSecond` times a second until its life is spent.
        public void Hop(Vector2 at, float radius, float life, Color32[] ramp)
        {
            if (ramp == null || ramp.Length == 0 || !Claim(out var i)) return;
            px[i].kind = Kind.Hop;
            px[i].p = at;
            px[i].radius = radius;
            px[i].life = Mathf.Max(0.001f, life);
            px[i].ramp = ramp;
            // Tick 0 differs from -1, so the first frame already picks an offset.
            px[i].lastHop = -1;
        }

        /// The shared tone curve: maps k in [0, 1) onto an index into a ramp of `tones`.
        public static int Tone(float k, int tones)
            => Mathf.Clamp((int)(k * tones), 0, Mathf.Max(0, tones - 1));

        /// Distance covered under drag `exp(-drag·t)`, bounded though time runs on.
        public static float Coast(float speed, float drag, float t)
            => drag <= 0.0001f ? speed * t : speed * (1f - Mathf.Exp(-drag * t)) / drag;

        /// One ballistic step under side-view gravity: down, then the bounce — velocity
        /// flips and scales by `Restitution` — or, under `RestSpeed`, the pixel rests.
        /// Detached from any mesh so it can be tested on its own.
        public static bool BounceStep(ref float z, ref float vz, float dt, out bool bounced)
        {
            bounced = false;
            // Gravity is applied before the move. While z stays above 0 the grain is airborne.
            vz -= Gravity * dt;
            z += vz * dt;
            if (z > 0f) return false;
            z = 0f;
            // A landing at vz -2 rebounds at 0.84 upward; the next landing comes in slower than
            // RestSpeed, so the grain rests.
            if (Mathf.Abs(vz) < RestSpeed) { vz = 0f; return true; }
            vz = -vz * Restitution;
            bounced = true;
            return false;
        }

        void LateUpdate()
        {
            // A 0.4 s hitch is stepped as 0.05 s. With time stopped, dt is 0, so ages, hops and
            // positions all hold.
            float dt = Mathf.Min(Time.deltaTime, MaxStep);

            // Without the mesh that Attach sets up, nothing is drawn and no grain ages.
            if (mesh == null) return;
            mesh.Clear();

            int n = 0;
            for (int i = 0; i < count; i++)
            {
                ref Px q = ref px[i];
                q.age += dt;

                Vector2 where;
                Color32 c;
                bool keep = true;
                switch (q.kind)
                {
                    case Kind.Bounce:
                        if (q.rest < 0f)
                        {
                            q.p += q.v * dt;
                            if (BounceStep(ref q.z, ref q.vz, dt, out bool hit))
                                q.rest = 0f;
                            // Each bounce halves the sideways speed. Once resting, p no longer
                            // advances.
                            if (hit) q.v *= 0.5f;
                        }
                        else q.rest += dt;
                        where = q.p + new Vector2(0f, q.z);
                        // ramp[0] is the hold tone and the dark phase uses ramp[1..]. With 5 tones
                        // and k 0.5, Tone(0.5, 4) is 2, so ramp[3] shows. A one-tone ramp drops
                        // the grain as soon as its hold ends.
                        if (q.rest > q.hold)
                        {
                            float k = (q.rest - q.hold) / DarkSeconds;
                            if (k >= 1f || q.ramp.Length < 2) { keep = false; c = default; }
                            else c = q.ramp[1 + Tone(k, q.ramp.Length - 1)];
                        }
                        else c = q.ramp[0];
                        break;
                    case Kind.Hop:
                        if (q.age >= q.life) { keep = false; c = default; where = default; }
                        else
                        {
                            // The offset is redrawn at most once a frame, however many ticks a
                            // long frame spans. With dt 0 the tick holds, so the grain stays
                            // still.
                            int tick = (int)(q.age * HopsPerSecond);
                            if (tick != q.lastHop) { q.lastHop = tick; q.hop = UnityEngine.Random.insideUnitCircle * q.radius; }
                            where = q.p + q.hop;
                            c = q.ramp[Tone(q.age / q.life, q.ramp.Length)];
                        }
                        break;
                    default:
                        // Applied per step, so over many frames the path follows Coast's
                        // exp(-drag·t) curve.
                        if (q.drag > 0f) q.v *= Mathf.Exp(-q.drag * dt);
                        q.v.y += q.lift * dt;
                        q.p += q.v * dt;
                        where = q.p;
                        if (q.age < q.life)
                            c = q.ramp[Tone(q.age / q.life, q.ramp.Length)];
                        else if (q.age < q.life + q.smoke)
                        {
                            // This runs on every smoke frame, so sideways speed halves each frame
                            // while the rise stays at SmokeRise. Zeroing lift and drag keeps the
                            // next step from bending it.
                            q.v = new Vector2(q.v.x * 0.5f, FieldPixels.SmokeRise);
                            q.lift = q.drag = 0f;
                            c = Smoke;
                        }
                        else { keep = false; c = default; }
                        break;
                }

                if (keep)
                {
                    mesh.Quad(where, c, 1);
                    // Survivors slide down in order. n never passes i, so copying q to px[n]
                    // cannot overwrite a grain not yet visited.
                    if (n != i) px[n] = q;
                    n++;
                }
            }

            for (int i = n; i < count; i++) px[i].ramp = null;   // drop references past the new end
            count = n;
            mesh.Apply();
        }

        public static readonly Color32 Smoke = new Color32(60, 66, 84, 255);
    }
}
