using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WaterTD.Game {
/// <summary>
/// A fluid wipe across the screen that answers every scene change in the game: enter a
/// level, back out, win, lose, dismiss the victory sheet, return to the title. The screen
/// is covered, the destination loads under the cover, and the cover comes off once the
/// destination has settled.
/// The quad is always full screen; the shader draws the water level over it in the same
/// square cells the game's own surfaces use.
/// </summary>
public class SceneWipe : MonoBehaviour {
    public enum Phase { Covering, Hold, Revealing, Done }

    /// <summary>
    /// The timing of one transition, kept apart from the drawing so the numbers can be
    /// tested on their own.
    /// </summary>
    public sealed class Clock {
        public Phase Phase { get; private set; } = Phase.Covering;

        /// <summary>How far across the screen the covering water has come, 0 to 1.</summary>
        public float Coverage { get; private set; }

        public Action OnLoad { get; }

        /// <summary>
        /// Whether the destination can be revealed yet. Null means ready.
        /// </summary>
        public Func<bool> Ready { get; set; }

        /// <summary>
        /// What the wipe is waiting to be done with. Once the destination has settled the
        /// screen waits this out too before it opens.
        /// </summary>
        public Func<bool> Gate { get; set; }

        public bool Settled { get; private set; }

        /// <summary>
        /// True when the cover simply lets go once it opens, with no reveal of its own.
        /// </summary>
        public bool NoReveal { get; set; }

        private float t;
        private float steady;
        private float held;
        private readonly float hold;
        private bool fired;

        public Clock(Action onLoad, bool startCovered = false) {
            OnLoad = onLoad;
            // A scene that starts under the cover gets the boot's longer hold.
            hold = startCovered ? BootHoldSeconds : HoldSeconds;
            if (startCovered) {
                // The cover is already up: the hold begins at once and there is nothing to load.
                Phase = Phase.Hold; Coverage = 1; fired = true;
            } else {
                Phase = Phase.Covering;
            }
        }

        /// <summary>Runs the load once, the moment the screen is fully covered.</summary>
        private void Fire() {
            // startCovered sets fired, so a cover that starts up never loads anything.
            if (fired) return;
            fired = true;
            OnLoad?.Invoke();
        }

        /// <summary>Seconds until the screen is clear again, counting the hold as its minimum.</summary>
        public float RemainingUntilClear {
            get {
                switch (Phase) {
                    case Phase.Covering: return CoverSeconds - t + hold + RevealSeconds;
                    case Phase.Hold:     return Mathf.Max(0, hold - t) + RevealSeconds;
                    case Phase.Revealing: return RevealSeconds - t;
                    default:             return 0;
                }
            }
        }

        public void Advance(float dt) {
            // A negative step counts as zero.
            dt = Mathf.Max(0, dt);
            if (Phase == Phase.Hold) {
                // held counts only ready time. steady counts the run of frames of 0.05 s or less,
                // and any longer frame resets it.
                if (IsReady) held += dt;
                steady = dt <= SteadyFrame ? steady + dt : 0f;
            }

            // The boot's hold waits for frames to come steadily. A long frame here does not
            // advance the clock; only the give-up ceiling can settle it.
            if (Phase == Phase.Hold && hold == BootHoldSeconds && dt > SettledFrame) {
                if (held >= GiveUpSeconds && IsReady) Settled = true;
                if (Settled && IsOpen) Open();
                return;
            }
            // The step is clamped, so a hitch cannot jump the sequence forward in one frame.
            t += Mathf.Min(dt, MaxStep);
            switch (Phase) {
                case Phase.Covering:
                    // The cover eases in: halfway through its time it covers a quarter of the
                    // screen.
                    Coverage = InQuad(t / CoverSeconds);
                    if (t >= CoverSeconds) {
                        // t restarts, so the hold is measured from full cover. The load fires the
                        // same frame.
                        Phase = Phase.Hold; t = 0; Coverage = 1;
                        Fire();
                    }
                    break;
                case Phase.Hold: {
                    Coverage = 1;
                    // Settled latches. It needs ready, plus either the hold served on steady
                    // frames or 5 s of ready time. The cover then still waits on Gate.
                    if (IsReady && ((t >= hold && steady >= SteadySeconds) || held >= GiveUpSeconds)) Settled = true;
                    if (Settled && IsOpen) { Open(); }
                    break;
                }
                case Phase.Revealing: {
                    Coverage = 1 - Ease.InOutSine(t / RevealSeconds);
                    if (t >= RevealSeconds) { Phase = Phase.Done; Coverage = 0; }
                    break;
                }
            }
        }

        /// <summary>
        /// t restarts so the reveal runs from 0.
        /// </summary>
        private void Open() {
            t = 0;
            if (NoReveal) { Phase = Phase.Done; Coverage = 0; return; }
            Phase = Phase.Revealing;
        }

        private bool IsReady => Ready == null || Ready();
        private bool IsOpen => Gate == null || Gate();

        private static float InQuad(float k) { k = Mathf.Clamp01(k); return k * k; }
    }

    /// <summary>
    /// The water level behind the boot logo: it rises to a plateau while the destination
    /// loads, fills once the destination has settled, holds full for a moment and, when
    /// asked to, drains back out.
    /// </summary>
    public sealed class BootFill {
        public const float AppearSeconds = 0.35f;
        public const float Plateau = 0.85f;
        public const float Rate = 1.4f;
        public const float FinishRate = 0.75f;
        public const float FullHoldSeconds = 0.3f;
        public const float DrainSeconds = 1.2f;
        public const float DrainOpensAt = 0.35f;

        private float fullHeld;
        private bool finishing;

        public float LeadSeconds { get; set; }
        public float SpillSeconds { get; set; }
        public bool Drains { get; set; }

        public float Lead { get; private set; }
        public float FullHeld => fullHeld;
        public float Drain { get; private set; }
        public float Level { get; private set; }
        public float Appear { get; private set; }
        public bool Done { get; private set; }

        /// <summary>
        /// The step is clamped to MaxStep. finishing latches once settled is seen. Nothing rises
        /// until Lead reaches LeadSeconds.
        /// </summary>
        public void Advance(float dt, bool settled) {
            dt = Mathf.Clamp(dt, 0f, MaxStep);
            finishing |= settled;
            Appear = Mathf.Min(1f, Appear + dt / AppearSeconds);
            Lead += dt;
            if (Lead < LeadSeconds) return;

            // Eases toward the plateau while loading; once finishing it climbs to full at no less than the finish rate.
            float target = finishing ? 1f : Plateau;
            // The rate shrinks with the gap, so the level only approaches the plateau. From 0 it
            // climbs at 1.4 × 0.85 = 1.19 per second. Finishing keeps at least 0.75 per second so
            // full is reached.
            float rate = Rate * (target - Level);
            if (finishing) rate = Mathf.Max(rate, FinishRate);
            // The level never falls and never passes its target.
            Level = Mathf.Min(target, Level + Mathf.Max(0f, rate) * dt);
            if (Level < 1f) return;

            fullHeld += dt;
            float holdFor = FullHoldSeconds + SpillSeconds;
            if (Drains) {
                if (fullHeld >= holdFor) Drain = Mathf.Min(1f, Drain + dt / DrainSeconds);
                // Done comes once the drain is 0.35 along, 0.42 s into draining. Drain keeps
                // advancing after that.
                Done = Drain >= DrainOpensAt;
                return;
            }
            Done = fullHeld >= holdFor;
        }
    }

    public const float CoverSeconds = 0.8f;
    public const float HoldSeconds = 0.25f;
    public const float RevealSeconds = 0.95f;
    public const float BootHoldSeconds = 0.4f;

    /// <summary>
    /// A boot hold frame longer than this does not count toward the hold. MaxStep is the
    /// most the clock advances in one frame, whatever the frame took.
    /// </summary>
    public const float SettledFrame = 0.1f;
    public const float MaxStep = 1f / 30f;

    /// <summary>
    /// How short a frame has to be to count as steady, and how long the frames must have
    /// been steady before the hold settles.
    /// </summary>
    public const float SteadyFrame = 0.05f;
    public const float SteadySeconds = 0.25f;

    /// <summary>
    /// The longest the boot hold waits for steady frames, counted in held frame time.
    /// </summary>
    public const float GiveUpSeconds = 5f;

    /// <summary>
    /// How long a quit keeps the cover standing, in unscaled seconds.
    /// </summary>
    public const float QuitHoldSeconds = 10f;

    // How long a live cover takes to fade once its scene has said it is done.
    private const float LiveFadeSeconds = 0.3f;

    static SceneWipe instance;
    static Clock clock;

    /// <summary>
    /// Under a capture frame rate, game time steps evenly per frame. Otherwise unscaled time keeps
    /// the wipe running when timeScale is 0.
    /// </summary>
    static float Now => Time.captureFramerate > 0 ? Time.time : Time.unscaledTime;
    static float StepDt => Time.captureFramerate > 0 ? Time.deltaTime : Time.unscaledDeltaTime;
    /// <summary>
    /// -1 means no quit hold is standing.
    /// </summary>
    static float quitHoldUntil = -1f;

    /// <summary>True while a transition is playing, so a click mid sequence is not served twice.</summary>
    public static bool Active => clock != null && clock.Phase != Phase.Done;

    static Action whenClear;

    /// <summary>
    /// Runs once the screen is clear: at once when nothing is playing, otherwise when the
    /// current transition has finished.
    /// </summary>
    public static void WhenClear(Action then) {
        // A null callback is ignored. With nothing playing, the callback runs at once, before
        // WhenClear returns.
        if (then == null) return;
        if (!Active) { then(); return; }
        whenClear += then;
    }

    /// <summary>
    /// What to do about a load asked for while a transition may be playing. A load starts
    /// over a finished sequence or when it starts covered; over a cover that is still rising,
    /// or standing on a load still arriving, it is dropped; otherwise it is queued once.
    /// </summary>
    public enum Admit { Start, Queue, Drop }

    /// <summary>
    /// A covered start always wins, even over a transition still playing, which it replaces.
    /// </summary>
    public static Admit Decide(Clock current, bool startCovered, bool loadPending = false) {
        if ((current == null || current.Phase == Phase.Done) || startCovered) return Admit.Start;
        return current.Phase == Phase.Covering || loadPending ? Admit.Drop : Admit.Queue;
    }
    static Action queued;

    // The async operation of the load this screen is covering. Null outside one.
    static AsyncOperation loading;
    static bool LoadPending => loading != null && !loading.isDone;

    /// <summary>Cover the screen, load a scene, uncover.</summary>
    public static void LoadScene(string name) => Begin(() => loading = SceneManager.LoadSceneAsync(name));
    public static void LoadScene(int buildIndex) => Begin(() => loading = SceneManager.LoadSceneAsync(buildIndex));

    /// <summary>Cover the screen, run some code under the cover, load a scene, uncover.</summary>
    public static void LoadScene(string name, Action underCover) => Begin(() => {
        underCover?.Invoke();
        loading = SceneManager.LoadSceneAsync(name);
    });

    /// <summary>
    /// Start with the screen already covered and lift the cover off the scene that is
    /// there. Nothing is loaded.
    /// </summary>
    public static void Reveal() => Begin(null, startCovered: true);

    static BootFill bootFill;

    /// <summary>
    /// The boot logo the cover shows, the texels it occupies in its texture, and where it
    /// sits on screen.
    /// </summary>
    static Texture bootLogo;
    static RectInt bootLogoTexels;
    static Func<Rect> bootLogoRect;

    /// <summary>Which look the boot cover's water is drawn in; passed to the shader.</summary>
    public static int BootLook;

    /// <summary>
    /// One bit per gesture of the boot cover: 1 spill, 2 slosh, 4 lead, 8 drain.
    /// </summary>
    public static int BootSpice;

    /// <summary>Which of the boot logo's boards reveals it; passed to the shader.</summary>
    public static int BootVariant;

    public static void Reveal(Texture logo, RectInt texels, Func<Rect> screenRect) {
        Begin(null, startCovered: true);
        // Outside play mode Begin sets no clock, and nothing more is set up.
        if (clock == null || logo == null || screenRect == null) return;
        bootFill = new BootFill {
            LeadSeconds = (BootSpice & 4) != 0 ? CoverSeconds : 0f,
            SpillSeconds = (BootSpice & 1) != 0 ? 0.75f : 0f,
            Drains = (BootSpice & 8) != 0,
        };
        bootLogo = logo; bootLogoTexels = texels; bootLogoRect = screenRect;
        var fill = bootFill;
        clock.Gate = () => fill.Done; // the cover does not open until the logo's fill is done
        instance.Apply();
    }

    static bool live;
    static float liveCover;

    /// <summary>
    /// Stand over the scene that is already there until it says it is done, then fade off
    /// without a reveal. Nothing is loaded.
    /// </summary>
    public static void RevealLive(Func<bool> done) {
        Begin(null, startCovered: true);
        if (clock == null) return;
        clock.Gate = done;         // the one place that decides whether this may end
        clock.NoReveal = true;     // and nothing was loaded, so there is nothing to reveal
        live = true;
        liveCover = 1f;
        instance.Apply();
    }

    /// <summary>True once a live cover's scene has said it is clear. False when no such cover stands.</summary>
    public static bool LiveSettled => live && clock != null && clock.Settled;

    /// <summary>
    /// Cover the screen, then run some code with it standing. No scene load is implied.
    /// </summary>
    public static void CoverThen(Action then) => Begin(then ?? (() => { }));

    /// <summary>
    /// A user-initiated quit, covered first, so the wipe's cover cue plays on the scene
    /// still live before the application exits.
    /// </summary>
    public static void QuitUnderCover(string who) => CoverThen(() => {
        if (Application.isEditor) Debug.Log($"[{who}] QUIT: the cover closed; Application.Quit does nothing in the Editor.");
        HoldForQuit();
        Application.Quit();
    });

    /// <summary>
    /// Keeps the cover from opening for QuitHoldSeconds while the application quits.
    /// Does nothing in the Editor.
    /// </summary>
    public static void HoldForQuit() {
        if (!Application.isEditor) quitHoldUntil = Time.unscaledTime + QuitHoldSeconds;
    }

    static bool QuitHeld => Time.unscaledTime < quitHoldUntil;

    static void Begin(Action load, bool startCovered = false) {
        // Outside play mode there is nothing to draw: just run the load.
        if (!Application.isPlaying) { load?.Invoke(); return; }
        var admit = Decide(clock, startCovered, LoadPending);
        // Only the first queued request is kept; later ones are lost. It calls Begin again when
        // run, so it is decided afresh.
        if (admit == Admit.Queue) { queued ??= () => Begin(load); return; }
        if (admit == Admit.Drop) return;

        Ensure();
        // Per-transition state from any earlier run is cleared before the new clock starts.
        loading = null;
        bootFill = null; live = false;
        // The cover cannot settle while a scene load is still arriving or a quit hold stands.
        clock = new Clock(load, startCovered) { Ready = () => !LoadPending && !QuitHeld };
        began = Now;
        // The cover cue plays only when the cover actually has to rise.
        if (!startCovered) SoundKit.WipeCover();
        instance.Apply();
    }

    static void Ensure() {
        if (instance != null) return;
        // One hidden overlay that lives across scene loads. It is built on first use.
        var go = new GameObject("SceneWipe", typeof(RectTransform));
        go.hideFlags = HideFlags.HideInHierarchy;
        DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorted above the game's own canvases.
        canvas.sortingOrder = 1000;
        // Without a raycaster on this canvas, the quad's raycastTarget would block nothing.
        go.AddComponent<GraphicRaycaster>();
        instance = go.AddComponent<SceneWipe>();
    }

    RawImage quad;
    Material material;

    static readonly int fillId = Shader.PropertyToID("_Fill");
    static readonly int cellId = Shader.PropertyToID("_Cell");
    static readonly int revealId = Shader.PropertyToID("_Reveal");
    static readonly int timeId = Shader.PropertyToID("_T");
    static readonly int logoOnId = Shader.PropertyToID("_LogoOn");
    static readonly int logoId = Shader.PropertyToID("_Logo");
    static readonly int logoRectId = Shader.PropertyToID("_LogoRect");
    static readonly int logoTexRectId = Shader.PropertyToID("_LogoTexRect");
    static readonly int levelId = Shader.PropertyToID("_Level");
    static readonly int appearId = Shader.PropertyToID("_Appear");
    static readonly int variantId = Shader.PropertyToID("_Variant");
    static readonly int ditherId = Shader.PropertyToID("_Dither");
    static readonly int lookId = Shader.PropertyToID("_Look");

    static readonly int spillId = Shader.PropertyToID("_Spill");
    static readonly int leadId = Shader.PropertyToID("_Lead");
    static readonly int drainId = Shader.PropertyToID("_Drain");

    static readonly int sloshId = Shader.PropertyToID("_Slosh");

    // When the current transition began; the shader's time is measured from here.
    static float began;

    void Awake() {
        var go = new GameObject("Cover", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;

        quad = go.AddComponent<RawImage>();
        // Without the shader, material stays null, Apply sets no properties, and the quad draws as
        // plain white.
        var shader = Shader.Find("WaterTD/SceneWipe");
        if (shader != null) {
            quad.material = material = new Material(shader);
        } else {
            Debug.LogWarning("SceneWipe: shader missing, the transition will be a flat quad");
        }
        quad.color = Color.white;
        // Eats input while standing: a click struck while the current scene is half
        // unloaded, or a second press while one is already playing, lands nowhere.
        quad.raycastTarget = true;
    }

    void Update() {
        if (clock == null) return;

        var was = clock.Phase;
        clock.Advance(StepDt);

        // The boot logo's fill keeps pace with the clock and finishes once the destination has settled.
        bootFill?.Advance(StepDt, clock.Settled);

        // A live cover fades out once its scene has said it is done.
        if (live && clock.Settled) {
            // The fade takes 0.3 s and uses unscaled time, clamped so a hitch cannot skip it.
            liveCover = Mathf.Max(0, liveCover - Mathf.Min(Time.unscaledDeltaTime, MaxStep) / LiveFadeSeconds);
        }

        // The reveal cue plays once, on the frame the phase turns to Revealing.
        if (was != Phase.Revealing && clock.Phase == Phase.Revealing) SoundKit.WipeReveal();
        Apply();

        if (clock.Phase != Phase.Done) return;
        // The clock is cleared first, so a queued request sees no transition and starts at once.
        clock = null; loading = null; bootFill = null; bootLogo = null; bootLogoRect = null; live = false;

        // A request queued behind this run goes first.
        var queuedNext = queued; queued = null; queuedNext?.Invoke();

        // Snapshot and clear before firing, so a callback that itself queues more work runs after this set.
        var fire = whenClear;
        whenClear = null;
        if (fire != null)
            foreach (Action callback in fire.GetInvocationList()) {
                // One failing callback is logged and does not stop the others.
                try { callback(); }
                catch (Exception e) { Debug.LogException(e); }
            }
    }

    void Apply() {
        bool up = clock != null && clock.Phase != Phase.Done;
        quad.enabled = up;
        // The quad eats input while the cover rises and stands, and lets it through once the reveal begins.
        if (quad != null) quad.raycastTarget = up && clock.Phase != Phase.Revealing;
        if (!up || material == null) return;

        // A live cover stands whole until it has faded out; otherwise the clock's coverage.
        float fill = live ? liveCover > 0 ? 1f : 0f : clock.Coverage;
        material.SetFloat(fillId, fill);
        // The live cover's fade is drawn as dither.
        material.SetFloat(ditherId, live ? liveCover : 0f);
        // For example, 1080 rows give 3-pixel cells, 1440 give 4, and 480 give 2.
        material.SetFloat(cellId, CellPixels(Screen.height));
        material.SetFloat(revealId, clock.Phase == Phase.Revealing ? 1f : 0f);
        // Shader time restarts with each transition.
        material.SetFloat(timeId, Now - began);

        bool boot = bootFill != null && bootLogo != null;
        material.SetFloat(logoOnId, boot ? 1f : 0f);
        if (!boot) return;

        var r = bootLogoRect();
        material.SetTexture(logoId, bootLogo);
        material.SetVector(logoRectId, new Vector4(r.x, r.y, r.width, r.height));
        material.SetVector(logoTexRectId, new Vector4(bootLogoTexels.x, bootLogoTexels.y, bootLogoTexels.width, bootLogoTexels.height));
        material.SetFloat(levelId, bootFill.Level);
        material.SetFloat(appearId, bootFill.Appear);
        material.SetFloat(variantId, (float)BootVariant);
        material.SetFloat(lookId, (float)BootLook);
        // Each gesture that is switched off is passed as -1 (or 0 for the slosh).
        material.SetFloat(spillId, (BootSpice & 1) != 0 ? bootFill.FullHeld : -1f);
        material.SetFloat(leadId, (BootSpice & 4) != 0 ? bootFill.Lead : -1f);
        material.SetFloat(drainId, (BootSpice & 8) != 0 ? bootFill.Drain : -1f);
        material.SetFloat(sloshId, (BootSpice & 2) != 0 ? 1f : 0f);
    }

    /// <summary>Cell size in screen pixels: one per 360 rows of screen height, never under two.</summary>
    public static float CellPixels(int screenHeight) =>
        Mathf.Max(2f, Mathf.Round(screenHeight / 360f));

    void OnDestroy() {
        if (material != null) Destroy(material);
        // Clearing the statics lets the next Begin rebuild the overlay through Ensure.
        if (instance == this) { instance = null; clock = null; whenClear = null; queued = null; loading = null; bootFill = null; bootLogo = null; bootLogoRect = null; }
    }
}
}
