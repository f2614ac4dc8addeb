using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Buildables
{
    /// <summary>
    /// Idle+firing loop for whatever's placed.
    ///
    /// Frames come from the turret sheets for the buildable's kind, art tier
    /// and specialisation; a specialised sheet is used only when real art for
    /// it exists. Mortar rounds drive their own firing/recoil frames.
    ///
    /// Rotates toward the current aim direction for kinds that rotate.
    /// A ground warning jitters the sprite and blinks it toward DangerTint.
    /// </summary>
    public class BuildableVisuals : MonoBehaviour
    {
        public static readonly Color DangerTint = new Color32(214, 76, 60, 255);

        Buildable buildable;
        SpriteRenderer body;
        /// Lower half of a split-sprite turret.
        SpriteRenderer baseBody;
        SpriteRenderer secondBody;
        static SpriteLibrary library;
        Sprite[] idleFrames, firingFrames;
        Sprite baseSprite;
        BuildableKind cachedKind;
        SpecKind cachedSpec;
        SpriteLibrary cachedLibrary;
        int cachedTier = -1;
        int cachedLibraryVersion = -1;
        /// Last tremor offset written to the renderers' local positions.
        public const float TremorHz = 5f;
        Vector2 tremor;
        float blink;

        /// Local depth of the body, base and second nozzle.
        public const float BodyZ = -0.5f;

        /// Each black-hole disc sits a step further forward, cycling
        /// through HoleDiscCycle distinct depths.
        static int holeSerial;
        public const float HoleDiscStep = 0.001f;
        public const int HoleDiscCycle = 100;

        /// Alpha of a buildable while it is being carried.
        public const float CarriedAlpha = 0.35f;

        public static void Attach(Buildable b)
        {
            if (library == null)
                library = SpriteLibrary.Load();
            var v = b.gameObject.AddComponent<BuildableVisuals>();
            v.buildable = b;
            bool split = BuildRules.IsSplitSprite(b.Definition.kind);
            if (split)
            {
                var baseGo = new GameObject("Base");
                baseGo.transform.SetParent(b.transform, false);
                baseGo.transform.localPosition = new Vector3(0f, 0f, BodyZ);
                v.baseBody = baseGo.AddComponent<SpriteRenderer>();
                // Sorted one below the nozzle at 10, so the nozzle draws over its base.
                v.baseBody.sortingOrder = 9;
            }
            var go = new GameObject(split ? "Nozzle" : "Body");
            go.transform.SetParent(b.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, BodyZ);
            v.body = go.AddComponent<SpriteRenderer>();
            v.body.sortingOrder = 10;
            if (b.Definition.kind == BuildableKind.BlackHole)
            {
                // Each disc gets its own depth so that no two of the last HoleDiscCycle discs
                // share one.
                UnderWater.Sink(v.body, UnderWater.HoleDiscQueue);
                v.bodyZ = HoleDiscZ(holeSerial++);
                go.transform.localPosition = new Vector3(0f, 0f, v.bodyZ);
            }
            if (b.Definition.kind == BuildableKind.Auto)
                MuzzleFlash.Attach(b, v.body.transform);
            if (TurretDepth.Applies(b.Definition.kind))
            {
                TurretDepth.Wear(v.baseBody, false);
                TurretDepth.Wear(v.body, true);
            }
        }

        /// Per-position animation phase in frames (0..64), hashed from the
        /// position snapped to art pixels so neighbours don't animate in lockstep.
        public static float PhaseFrames(Vector2 pos)
        {
            int x = Mathf.RoundToInt(pos.x * 16f);
            int y = Mathf.RoundToInt(pos.y * 16f);
            // Snaps to 1/16 of a world unit, matching the /16 used for art pixels elsewhere here,
            // so sub-pixel moves keep the same phase.
            int h = x * 73856093 ^ y * 19349663;
            h = (h ^ (int)((uint)h >> 15)) * -2048144777;
            h = (h ^ (int)((uint)h >> 13)) * -1028477379;
            // The low 16 bits scaled by 64/65536 give a phase in [0, 64); 64 itself is never
            // reached. For example, 32768 gives 32.
            return (uint)((h ^ (int)((uint)h >> 16)) & 65535) / 65536f * 64f;
        }

        /// Tremor amplitude in art pixels: 1 (or 2 once the warning is at
        /// least half), raised so it stays visible on screen at the current zoom.
        public static int TremorPixels(float warning, float artPixelsPerScreenPixel)
        {
            bool intense = warning >= 0.5f;
            int art = intense ? 2 : 1;
            // The -0.001 stops an exact product from rounding up through float error. At 0.5,
            // intense gives ceil(1.499) = 2, and calm gives ceil(0.999) = 1. An unknown zoom (0)
            // gives 0, so the art size wins.
            int visibility = Mathf.CeilToInt((intense ? 3f : 2f) * Mathf.Max(0f, artPixelsPerScreenPixel) - 0.001f);
            return Mathf.Max(art, visibility);
        }

        /// Jitter offset in world units: every other step of a clock that
        /// speeds up with the warning, a hashed horizontal kick of
        /// TremorPixels art pixels plus an occasional vertical one.
        public static Vector2 Tremor(float warning, float time, float phase, float artPixelsPerScreenPixel = 0f)
        {
            if (warning <= 0f) return Vector2.zero;
            // Mathf.Lerp clamps the warning, so the rate runs from 5 Hz to at most 15 Hz.
            float rate = TremorHz * Mathf.Lerp(1f, 3f, warning);
            int n = Mathf.FloorToInt(time * rate + phase);
            // Even steps rest at zero, so the sprite is displaced only half the time.
            if ((n & 1) == 0) return Vector2.zero;
            int magnitude = TremorPixels(warning, artPixelsPerScreenPixel);
            // Mixing the step with the phase keeps neighbours from kicking the same way on the
            // same step.
            uint hash = (uint)(n * -1640531535
                 ^ Mathf.RoundToInt(phase * 1024f) * 40503);
            hash ^= hash >> 13;
            int ax = (hash & 1) == 0 ? magnitude : -magnitude;
            // The vertical kick happens only when bits 1 and 2 are both clear, which is one in
            // four kicks. Bit 3 picks its sign.
            int ay = (hash & 6) == 0 ? ((hash & 8) == 0 ? 1 : -1) : 0;
            // Converts art pixels to world units at 16 per unit.
            return new Vector2(ax, ay) / 16f;
        }

        /// Danger tint strength: on for the first third of each blink
        /// period, which shortens and brightens as the warning grows.
        public static float Blink(float warning, float time, float phase)
        {
            if (warning <= 0f) return 0f;
            float h = time * Mathf.Lerp(1.5f, 4f, warning) + phase * 0.37f;
            // Written negated so a NaN fraction counts as off. Blinking runs at 1.5 to 4 cycles
            // per second.
            if (!(h - Mathf.Floor(h) < 1f / 3f)) return 0f;
            return Mathf.Lerp(0.45f, 0.75f, warning);
        }

        /// Local depth of the serial-th black-hole disc.
        public static float HoleDiscZ(int serial)
        {
            // The double modulo keeps the ring in 0..99 even for a negative serial, such as after
            // holeSerial wraps. For example, -1 gives 99.
            int ring = (serial % HoleDiscCycle + HoleDiscCycle) % HoleDiscCycle;
            // Ring 0 gives -0.501 and ring 99 gives -0.6, so a disc always sits 0.001 to 0.1 off
            // BodyZ.
            return BodyZ - HoleDiscStep * (ring + 1);
        }

        void ApplyBlink(float k, float alpha = 1f)
        {
            // Colours are rewritten only when the blink or alpha changes.
            if (k == blink && alpha == shownAlpha) return;
            blink = k; shownAlpha = alpha;
            // The carried alpha replaces the tint's alpha, so fading and blinking combine.
            Color tint = Color.Lerp(Color.white, DangerTint, k); tint.a = alpha;
            body.color = tint;
            if (baseBody != null) baseBody.color = tint;
            if (secondBody != null) secondBody.color = tint;
        }

        /// <summary>
        /// bodyZ differs from BodyZ only for black holes. ApplyTremor writes it back so jitter
        /// keeps the disc's own depth.
        /// </summary>
        float bodyZ = BodyZ; float shownAlpha = 1f;

        /// Art pixels per screen pixel for the main orthographic camera,
        /// or 0 when that can't be worked out.
        static float ArtPixelsPerScreenPixel()
        {
            var cam = Camera.main;
            if (cam == null || !cam.orthographic || Screen.height <= 0) return 0f;
            // The view height in world units times 16 art pixels per unit, divided by screen
            // pixels. For example, size 5 at 1080 px gives 160/1080 ≈ 0.148.
            return cam.orthographicSize * 2f * 16f / Screen.height;
        }
        void ApplyTremor(Vector2 at)
        {
            // Positions are rewritten only when the offset changes.
            if (at == tremor) return;
            tremor = at;
            var off = new Vector3(at.x, at.y, BodyZ);
            body.transform.localPosition = new Vector3(at.x, at.y, bodyZ);
            if (baseBody != null) baseBody.transform.localPosition = off;
            if (secondBody != null) secondBody.transform.localPosition = off;
        }

        /// Sheet key and tier for one animation, using the specialised
        /// sheet only when real art for it exists.
        public static (string, int) SheetFor(SpriteLibrary library, BuildableKind kind, SpecKind spec, int artTier, string anim)
        {
            string key = Roster.Key(kind);
            bool specArt = spec != SpecKind.None
                && library.HasReal(SpriteKeys.Turret(key + "_" + Specs.ArtName(spec), TurretSpriteState.SpecTier(key, artTier), anim));
            return TurretSpriteState.Sheet(key, artTier, spec, specArt);
        }

        void Resolve(BuildableKind kind, SpecKind spec, int artTier)
        {
            cachedKind = kind;
            cachedSpec = spec;
            cachedTier = artTier;
            cachedLibrary = library;
            cachedLibraryVersion = library.Version;
            string key = Roster.Key(kind);
            var (idleKey, idleTier) = SheetFor(library, kind, spec, artTier, "idle");
            idleFrames = library.ResolveFrames(SpriteKeys.Turret(idleKey, idleTier, "idle"));
            var (firingKey, firingTier) = SheetFor(library, kind, spec, artTier, "firing");
            firingFrames = library.ResolveFrames(SpriteKeys.Turret(firingKey, firingTier, "firing"));
            if (baseBody != null)
            {
                // The base follows the firing sheet; fall back to the plain kind's base.
                string baseKey = SpriteKeys.Turret(firingKey, firingTier, "base");
                if (!library.HasReal(baseKey))
                    baseKey = SpriteKeys.Turret(key, artTier, "base");
                baseSprite = library.Resolve(baseKey);
            }
        }

        void LateUpdate()
        {
            if (buildable == null) return;
            if (library == null) library = SpriteLibrary.Load();
            BuildableKind kind = buildable.Definition.kind;
            string key = TurretSpriteState.Anim(kind, buildable.WaterContact);
            bool mortar = kind == BuildableKind.Mortar;
            // -1 marks a mortar that has not fired yet.
            float sinceShot = buildable.MortarShotTime < 0f ? -1f : Time.time - buildable.MortarShotTime;
            if (mortar)
                key = TurretSpriteState.MortarAnim(sinceShot);
            int artTier = TurretSpriteState.ArtVariant(kind);
            SpecKind spec = buildable.Specialisation;
            // A changed library instance or Version forces new frames, as does a change of kind,
            // specialisation or tier.
            if (idleFrames == null || kind != cachedKind || spec != cachedSpec
                || artTier != cachedTier || library != cachedLibrary || library.Version != cachedLibraryVersion)
                Resolve(kind, spec, artTier);
            float phase = PhaseFrames(transform.position);
            Sprite[] strip;
            int frame;
            // ShotFrame picks both the sheet and the frame, and it may switch the key to idle.
            if (key == "firing" && !TurretSpriteState.ForceFiring && TurretSpriteState.ShotClock(buildable, out float since, out float range))
            {
                var passiveShot =
                    TurretSpriteState.ShotFrame(Time.time, since, range, firingFrames.Length, idleFrames.Length,
                                                 TurretSpriteState.Fps(kind, "idle"), phase, TurretSpriteState.ShotFrameOffset(kind));
                key = passiveShot.Item1; frame = passiveShot.Item2;
            }
            else if (mortar && key == "firing" && !TurretSpriteState.ForceFiring)
            {
                frame = TurretSpriteState.RecoilFrame(sinceShot, firingFrames.Length);
            }
            else
            {
                strip = key == "firing" ? firingFrames : idleFrames;
                frame = (int)(Time.time * TurretSpriteState.Fps(kind, key) + phase) % strip.Length;
            }
            // The strip is chosen again here because the branches above may change the key or set
            // only the frame.
            strip = key == "firing" ? firingFrames : idleFrames;
            body.sprite = strip[frame];
            if (baseBody != null) baseBody.sprite = baseSprite;
            float warning = BuildRules.NeedsGround(kind) ? BuildableSystem.GroundWarningNow(buildable) : 0f;
            ApplyTremor(warning > 0f ? Tremor(warning, Time.time, phase, ArtPixelsPerScreenPixel()) : Vector2.zero);
            ApplyBlink(Blink(warning, Time.time, phase), buildable.Carried ? CarriedAlpha : 1f);
            if (kind == BuildableKind.BlackHole) body.transform.localScale = Vector3.one * buildable.HoleSpriteScale;
            bool rotates = TurretSpriteState.Rotates(kind);
            Vector2 dir = buildable.CurrentDir(0);
            // Atan2 gives the aim angle in degrees. Kinds that don't rotate are reset to identity.
            body.transform.localRotation = rotates ? Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg) : Quaternion.identity;
            bool twinned = buildable.NozzleCount > 1;
            // The second nozzle is made the first time NozzleCount exceeds 1. It copies sorting,
            // material, colour and the current tremor so it matches the body at once.
            if (twinned && secondBody == null)
            {
                var go2 = new GameObject("Nozzle2");
                go2.transform.SetParent(transform, false);
                go2.transform.localPosition = new Vector3(tremor.x, tremor.y, BodyZ);
                secondBody = go2.AddComponent<SpriteRenderer>();
                secondBody.sortingOrder = body.sortingOrder;
                secondBody.sharedMaterial = body.sharedMaterial;
                secondBody.color = body.color;
            }
            if (secondBody != null)
            {
                // It is hidden, not destroyed, when the count drops, and shown again if it rises.
                secondBody.enabled = twinned;
                if (twinned)
                {
                    secondBody.sprite = body.sprite;
                    Vector2 dir2 = buildable.CurrentDir(1);
                    secondBody.transform.localRotation = rotates ? Quaternion.Euler(0f, 0f, Mathf.Atan2(dir2.y, dir2.x) * Mathf.Rad2Deg) : Quaternion.identity;
                }
            }
        }
    }
}
