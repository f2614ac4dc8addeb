using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using WaterTD.Abilities;
using WaterTD.ArtPipeline;
using WaterTD.Fluid;
using WaterTD.Localization;
using WaterTD.Terrain;

namespace WaterTD.Buildables
{
    /// <summary>
    /// World-space build controls. Reads Mouse.current and Keyboard.current directly.
    /// </summary>
    public class BuildController : MonoBehaviour
    {
        // ─────────────────────── Placement ───────────────────────

        /// <summary>Highest land fraction a riverbed-bound turret may stand on.</summary>
        public const float MaxWaterCoverLandFraction = 0.25f;
        /// <summary>
        /// At 1.5, a drag stamps every 0.75 units.
        /// </summary>
        public const float DefaultReinforceRadius = 1.5f;

        /// <summary>True when a screen point is over UI that owns the click.</summary>
        public Func<Vector2, bool> ScreenGuard;

        /// <summary>The staged guide, while one is shown; null for an ordinary mission.</summary>
        public BuildGuide Guide {
            get => guide;
            set
            {
                guide = value;
                if (value != null) return;
                // Only clearing the guide touches open sessions; a new guide confines only
                // sessions opened after it.
                flow?.Aiming?.Free();
                reaimSession?.Free();
            }
        }

        private void ConfineToGuide(AimSession s)
        {
            if (s == null || guide == null) return;
            Vector2? toward = guide.Toward;
            // With no guide direction, the session is left unconfined.
            if (toward.HasValue) s.Confine(toward.Value, BuildGuide.ConeHalfDegrees, BuildGuide.AimRefusal);
        }

        private static int Standing()
        {
            // Destroyed turrets compare equal to null in Unity, so they are not counted.
            int n = 0;
            var list = BuildableSystem.Active;
            for (int i = 0; i < list.Count; i++) if (list[i] != null) n++;
            return n;
        }

        private BuildTool tool;
        private BuildableDefinition placeDefinition;
        private SpecKind placeSpec;
        /// <summary>The Specialist command: only one turret kind may stand at a time.</summary>
        public bool Specialist;
        public float ReinforceRadius = DefaultReinforceRadius;
        public int LevelStamps = int.MaxValue;
        private readonly HashSet<BuildableKind> lockedKinds =
            new HashSet<BuildableKind>();
        private readonly List<BuildableDefinition> placeable =
            new List<BuildableDefinition>();
        /// <summary>The mission's own building rules.</summary>
        private IBuildPolicy policy;
        /// <summary>Whether the reinforcement tool is offered this level.</summary>
        public bool ReinforceEnabled = true;

        private TerrainErosionGpu erosion;

        /// <summary>The placement state machine that owns place/aim interaction.</summary>
        private PlacementFlow flow;
        /// <summary>The standalone aim session used for re-aiming a placed turret.</summary>
        private AimSession reaimSession;
        /// <summary>Coverage outlines — one per nozzle.</summary>
        private readonly List<CoverageOutline> outlines = new List<CoverageOutline>();
        /// <summary>Turrets placed since the last sweep, so their reveal plays once.</summary>
        private readonly HashSet<Buildable> freshOutlines = new HashSet<Buildable>();
        private Vector2 lastStampWorld;
        private bool stamping;
        private Camera cam;
        private float placeHintUntil;
        private GameObject ghost;
        private SpriteRenderer ghostSr;
        private SpriteRenderer ghostNozzleSr;
        private Material ghostDefaultMaterial;
        private DashedRing ghostRing;
        private SpriteLibrary library;
        private bool ghostRefused;
        private bool ghostSpotOk = true;
        private bool brushSpotOk = true;
        /// <summary>A request is in flight but has not counted both answers home yet.</summary>
        private bool ghostSamplePending;
        private bool ghostBase;
        /// <summary>How many of the two samples have come back this round.</summary>
        private int ghostLanded;
        private int ghostSampleFrame;
        private BrushGhost brushGhost;
        /// <summary>A request is in flight but has not counted both answers home yet.</summary>
        private bool brushSamplePending;
        private bool brushBase;
        /// <summary>How many of the two samples have come back this round.</summary>
        private int brushLanded;
        private int brushSampleFrame;
        // A sample is reused while the cursor stays close, so the ground is not re-asked every frame.
        private Vector2 brushSampledAt = new Vector2(1e9f, 1e9f);
        /// <summary>
        /// Vector2.Distance to a NaN point is NaN, and NaN &lt; BrushSampleTrust is false, so a NaN
        /// sampled point is never trusted and the next frame asks the ground again. Tool, SetPlace,
        /// CycleHandSpec and BeginMove set it back to NaN for that reason.
        /// </summary>
        private Vector2 ghostSampledAt = new Vector2(float.NaN, float.NaN);
        /// <summary>
        /// A cursor that moves less than 0.1 world units reuses the last ground answer.
        /// </summary>
        public const float BrushSampleTrust = 0.1f;
        /// <summary>Extra bar slots shown before the reinforcement slot.</summary>
        public int TeaserSlots;
        /// <summary>The staged guide held over this screen.</summary>
        private BuildGuide guide;
        private bool pausedLastFrame;
        /// <summary>True when something else has claimed the inspect click.</summary>
        public Func<bool> InspectBlocked;
        private bool barDrag;
        private Buildable moving;

        private void LateUpdate()
        {
            // This is written after Update, so EscapePressed sees the pause state of the frame
            // before.
            pausedLastFrame = Time.timeScale == 0f;
        }

        private bool EscapePressed()
        {
            var kb = InputGate.Typing ? null : Keyboard.current;
            if (kb == null || !kb[Key.Escape].wasPressedThisFrame) return false;
            // pausedLastFrame is written in LateUpdate, so during Update it holds the previous
            // frame's pause. An Escape pressed while paused is not also taken as a cancel in the
            // frame play resumes.
            return !pausedLastFrame;
        }
        /// <summary>Reinforcement stamps still available this level.</summary>
        public int ReinforceStampsLeft =>
            policy == null ? int.MaxValue : policy.ReinforceStampsLeft;

        /// <summary>The active build tool.</summary>
        public BuildTool Tool
        {
            get => tool;
            set
            {
                if (value == BuildTool.Reinforce && Guide != null) {
                    SetHint(BuildGuide.WallRefusal);
                    return;
                }
                if (value != BuildTool.Select) Selected = null;
                barDrag = false;
                DropCarry();
                // Re-choosing the current tool stops here, except Place, which goes on so a new
                // definition cancels the open flow and re-samples. The selection, bar drag and
                // carry above are cleared even then.
                if (tool == value && value != BuildTool.Place) return;
                flow?.Cancel();
                DropReaim();
                tool = value;
                if (value != BuildTool.Place) { placeDefinition = null; placeSpec = SpecKind.None; }
                ghostSampledAt = new Vector2(float.NaN, float.NaN);   // a new tool is a new question of the ground
            }
        }
        public BuildableDefinition PlaceDefinition => placeDefinition;
        public SpecKind PlaceSpec => placeSpec;

        public void SetPlace(BuildableDefinition def, SpecKind spec = SpecKind.None)
        {
            if (def == null || KindLocked(def.kind)) { Tool = BuildTool.Select; return; }              // a locked kind cannot take the tool
            if (policy != null && !BuildRules.CapAllows(PlacedOf(def.kind), policy.KindCap(def.kind))) { Tool = BuildTool.Select; SetHint(""); return; }  // at this type's limit: refuse quietly
            if (SpecialistBlocks(def.kind)) { Tool = BuildTool.Select; SetHint(BuildRules.SpecialistRefusal(StandingKind().Value)); return; }  // another kind is standing
            string refuse = Guide != null ? BuildGuide.RefuseTurret(Standing()) : null;
            if (refuse != null) { Tool = BuildTool.Select; SetHint(refuse); return; }
            // A spec that is not open is built stock.
            if (!BuildRules.SpecAllows(spec, def.kind, policy != null && policy.SpecUnlocked(spec))) spec = SpecKind.None;
            // Asking again for the held definition changes nothing. Asking with None keeps a spec
            // chosen earlier, e.g. with Tab, so re-pressing the hotkey does not drop it.
            if (tool == BuildTool.Place && placeDefinition == def && moving == null
                && (placeSpec == spec || spec == SpecKind.None)) return;
            Tool = BuildTool.Place;
            placeDefinition = def;
            placeSpec = spec;
            ghostSampledAt = new Vector2(float.NaN, float.NaN);   // the definition changed; the sample belongs to the last one
        }
        public IReadOnlyList<BuildableDefinition> Placeable => placeable;

        /// <summary>Is this kind withheld from the player?</summary>
        public bool KindLocked(BuildableKind kind)
        {
            return lockedKinds.Contains(kind);
        }

        /// <summary>Withhold these kinds. Existing ones are unaffected; pass empty to unlock everything.</summary>
        public void SetLockedKinds(IEnumerable<BuildableKind> kinds)
        {
            lockedKinds.Clear();
            if (kinds == null) return;
            foreach (var k in kinds) lockedKinds.Add(k);
        }

        /// <summary>The full lockout list.</summary>
        public List<BuildableKind> LockedKinds()
        {
            return new List<BuildableKind>(lockedKinds);
        }

        /// <summary>Is this kind barred by the Specialist command right now?</summary>
        public bool SpecialistBlocks(BuildableKind kind)
        {
            return Specialist && !BuildRules.SpecialistAllows(kind, StandingKind());
        }
        /// <summary>The turret that's currently inspected (null if nothing is selected).</summary>
        public Buildable Selected { get; private set; }
        /// <summary>The last refusal or notice shown to the player.</summary>
        public string PlaceHint { get; private set; }
        public bool PlaceHintActive => Time.unscaledTime < placeHintUntil;

        /// <summary>Raised each time the player places a turret.</summary>
        public event Action<Buildable> Placed;
        /// <summary>Raised just before a turret is sold.</summary>
        public event Action<Buildable> Selling;
        /// <summary>Raised each time a reinforcement stamp is applied.</summary>
        public event Action<Vector2, float> Reinforced;
        /// <summary>A turret was picked up and put down somewhere else.</summary>
        public event Action<Buildable> Moved;
        /// <summary>A turret's specialisation changed.</summary>
        public event Action<Buildable> Specialised;
        /// <summary>A specialisation was named, and where (the turret, or null for the held tool).</summary>
        public event Action<Buildable, Vector2, SpecKind> SpecNamed;
        /// <summary>A placement was refused, and why (empty = a quiet "can't").</summary>
        public event Action<string> Refused;

        // ─────────────────────── Membership & wiring ───────────────────────

        public void Configure(TerrainErosionGpu terrainErosion, IBuildPolicy buildPolicy,
                              IEnumerable<BuildableDefinition> placeableDefs)
        {
            erosion   = terrainErosion;
            policy    = buildPolicy;
            placeable.Clear();
            if (placeableDefs != null)
                foreach (var d in placeableDefs)
                    if (d != null) placeable.Add(d);
        }

        public void Configure(TerrainErosionGpu terrainErosion, IBuildPolicy buildPolicy,
                              BuildableDefinition fan, BuildableDefinition flame,
                              BuildableDefinition auto)
        {
            // The array order is the bar and hotkey order: flame on 1, fan on 2, auto on 3,
            // whatever the parameter order.
            Configure(terrainErosion, buildPolicy,
                      new[] { flame, fan, auto });
        }

        public static int HotkeyCount(int placeableCount, bool reinforce)
        {
            return placeableCount + (reinforce ? 1 : 0);
        }

        /// <summary>
        /// Teaser slots sit between the placeable kinds and the wall: 3 kinds and 2 teasers put the
        /// wall on slot 5, key 6.
        /// </summary>
        public int WallSlot => placeable.Count + TeaserSlots;
        /// <summary>
        /// Slots 0–8 label '1'–'9', slot 9 labels '0', and anything else gets '\0'.
        /// </summary>
        public static char HotkeyLabel(int slot) => slot >= 0 && slot <= 9 ? (char)('0' + (slot + 1) % 10) : '\0';
        private void ApplyHotkey(int slot)
        {
            if (slot < placeable.Count)
            {
                SetPlace(placeable[slot], SpecKind.None);
                return;
            }
            // A teaser slot matches neither branch and does nothing.
            if (slot == WallSlot && ReinforceEnabled) Tool = BuildTool.Reinforce;
        }

        // ─────────────────────── Unity plumbing ───────────────────────
        private void Awake() => EnsureFlow();

        private void EnsureFlow()
        {
            // Creating the flow is idempotent; the bar-drag entry points call it too, so flow
            // exists whichever entry comes first.
            if (flow == null)
                flow = new PlacementFlow(PlaceFor, Discard) { Refused = SetHint, Opened = ConfineToGuide };
        }

        private void Start()
        {
            // Until Start has run, Update and Inspect return early on the null camera.
            cam = Camera.main;
        }

        /// <summary>Outside the build phase: nothing is placed, aimed or stamped; a click only selects.</summary>
        private void Inspect()
        {
            flow.Lock();
            DropReaim();
            HideHandle();
            ForgetStampUndo();
            ShowGhost(false);
            // The tool is checked first so the setter's clean-up does not run every frame.
            if (Tool != BuildTool.Select) Tool = BuildTool.Select;
            UpdateOutlines(true);
            if (Time.timeScale == 0f) return;
            var mouse = Mouse.current;
            if (mouse == null || cam == null) return;
            if (mouse.rightButton.wasPressedThisFrame || EscapePressed())
                Selected = null;
            if (!mouse.leftButton.wasPressedThisFrame) return;
            var shot = mouse.position.ReadValue();
            if (ScreenGuard != null && ScreenGuard(shot)) return;
            if (InspectBlocked != null && InspectBlocked()) return;
            var world = (Vector2)cam.ScreenToWorldPoint(shot);
            Selected = SelectAt(world);
        }

        /// <summary>The living turret a world point lands on, nearest first.</summary>
        private static Buildable SelectAt(Vector2 world)
        {
            var list = BuildableSystem.Active;
            Buildable best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b == null || b.Definition == null) continue;
                float dist = Vector2.Distance(b.transform.position, world);
                // Hits must be strictly inside the pick radius; at equal distance the earlier
                // entry in Active wins.
                if (dist < BuildRules.PickRadius(b.Definition.footprintRadius, b.HoleSpriteScale) && dist < bestDist)
                {
                    best = b;
                    bestDist = dist;
                }
            }
            return best;
        }

        private void Update()
        {
            if (policy == null) { HideOutlines(); return; }
            if (!policy.EditingAllowed) { Inspect(); return; }

            if (Time.timeScale == 0f) { ShowGhost(false); return; }   // paused: no ghost, and a click must not land

            var mouse = Mouse.current;
            if (mouse == null || cam == null) return;

            var screenPos = mouse.position.ReadValue();
            var world = (Vector2)cam.ScreenToWorldPoint(screenPos);
            bool overUi = ScreenGuard != null && ScreenGuard(screenPos);

            // Each press steps back one level: the re-aim session, then the placement flow, then
            // the tool, then the selection.
            if (mouse.rightButton.wasPressedThisFrame || EscapePressed())
            {
                // Right-click/Escape is Cancel.
                if (reaimSession != null) { reaimSession.Cancel(); DropReaim(); }
                else if (!flow.Cancel())
                {
                    // Already idle: leave the active mode / deselect.
                    if (Tool != BuildTool.Select) Tool = BuildTool.Select;
                    else if (Selected != null) Selected = null;
                }
            }

            var kb = InputGate.Typing ? null : Keyboard.current;
            // With Shift or Ctrl held, the digits belong to TurretKeys instead.
            if (kb != null && !kb.shiftKey.isPressed && !kb.ctrlKey.isPressed)
            {
                // Slot = roster order starting at 1; the tenth slot is on 0.
                int slots = HotkeyCount(WallSlot, ReinforceEnabled), n = Mathf.Min(slots, 10);
                for (int i = 0; i < n; i++)
                {
                    // This relies on Digit1 to Digit9 being consecutive in the Key enum.
                    var key = i < 9 ? (Key)((int)Key.Digit1 + i) : Key.Digit0;
                    if (kb[key].wasPressedThisFrame) { ApplyHotkey(i); break; }
                }
            }

            if (tool == BuildTool.Reinforce && !ReinforceEnabled)
                Tool = BuildTool.Select;
            if (!ReferenceEquals(moving, null) && moving == null) Tool = BuildTool.Select;   // the carried turret was destroyed
            if (kb != null && Keybinds.Pressed(kb, KeyAction.RemoveReinforce) && !overUi) RemoveStampAt(world);   // erase reinforcement under the cursor
            if (kb != null) TurretKeys(kb, overUi ? null : SelectAt(world));   // keys act on the hovered turret, else the selected one
            if (kb != null && kb.tabKey.wasPressedThisFrame && !kb.altKey.isPressed)
                CycleHandSpec(world);                      // Tab: cycle the specialisation at hand
            if (!overUi) flow.Tick(world);
            // A session that finished through its own Tick is forgotten.
            if (reaimSession != null && !reaimSession.Alive) DropReaim();

            if (draggingHandle)                      // the grabbed handle owns the mouse
            {
                if (mouse.leftButton.isPressed) DragHandle(world);
                else ReleaseHandle(world);
            }
            else if (!overUi) reaimSession?.Tick(world);
            // A bar drag goes on over UI; EndDrag is told overUi, so a drop on the bar places
            // nothing.
            if (barDrag)
            {
                if (mouse.leftButton.isPressed) DragTo(world);
                else EndDrag(world, overUi);
            }

            // UpdateGhost runs before WantCursor, so the cursor reads this frame's ghostRefused.
            UpdateGhost(world, overUi);
            UpdateOutlines();
            UpdateHandle(world, overUi);
            WantCursor(world, overUi);

            if (overUi)
            {
                if (!mouse.leftButton.isPressed) stamping = false;   // a drag must not reopen on the way back to the map
                return;
            }

            if (mouse.leftButton.wasPressedThisFrame && GrabHandle(world)) return;   // grab before re-aim or place
            if (draggingHandle) return;

            // A standalone re-aim session owns the click: a legal point ends it, an illegal one
            // says why and stays open, and Escape (handled above) cancels.
            if (reaimSession != null)
            {
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    string refuse = reaimSession.Refusal(world);
                    if (refuse != null) { SetHint(refuse); return; }
                    if (reaimSession.Click(world)) DropReaim();
                }
                return;
            }

            if (mouse.leftButton.wasPressedThisFrame)
            {
                Press(world);
            }
            else if (mouse.leftButton.isPressed)
            {
                Drag(world);
            }
            else if (mouse.leftButton.wasReleasedThisFrame)
            {
                stamping = false;
            }
        }

        // ─────────────────────── Coverage outlines ───────────────────────

        /// <summary>
        /// Updates the coverage outlines — one per nozzle, on every living turret (or only the
        /// selected one when <paramref name="selectedOnly"/>). The pool grows to the count and
        /// spare outlines are hidden rather than destroyed.
        /// </summary>
        private void UpdateOutlines(bool selectedOnly = false)
        {
            int n = 0;
            var list = BuildableSystem.Active;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                // The carried turret is left out; the ghost draws its ring instead.
                if (b == null || b.Definition == null || (selectedOnly && b != Selected) || b == moving) continue;
                for (int s = 0; s < b.NozzleCount; s++)
                {
                    if (n == outlines.Count) outlines.Add(new CoverageOutline());
                    // Remove succeeds only the first time, so the reveal plays once, on the
                    // turret's first nozzle outline. A turret skipped here, as when only the
                    // selection is drawn, keeps its pending reveal.
                    if (freshOutlines.Remove(b)) outlines[n].Reveal();   // a fresh placement's reveal
                    outlines[n++].Show(b, s);
                }
            }
            for (int i = n; i < outlines.Count; i++) outlines[i].Hide();
        }

        private void HideOutlines()
        {
            for (int i = 0; i < outlines.Count; i++) outlines[i].Hide();
            HideHandle();
        }

        // ─────────────────────── Re-aim handle ───────────────────────

        private bool draggingHandle;
        private Vector2 grabOffset;
        private Vector2 grabHandle;
        private PixelMesh handleMesh;
        private (Vector2Int, bool, int)? handleDrawn;

        /// <summary>Frame rate of the bracket animation keys.</summary>
        public const float KeyFps = 30f;

        /// <summary>The bracket frame for a time since it appeared; 0 once the animation is over.</summary>
        public static int BracketAt(float seconds)
        {
            // !(seconds >= 0f) also catches NaN. lockedAt starts at negative infinity, so Now
            // minus it is positive infinity and this returns 0: no bracket until a re-aim is
            // confirmed.
            if (!(seconds >= 0f) || seconds * KeyFps >= CoverageOutline.BracketKeys.Length) return 0;
            // The 0.001 nudge keeps a time landing exactly on a key, such as 2/30 s, from flooring
            // to the key before through float error. The next line covers the nudge pushing past
            // the last key.
            int f = Mathf.FloorToInt(seconds * KeyFps + 0.001f);
            return f >= CoverageOutline.BracketKeys.Length ? 0 : CoverageOutline.BracketKeys[f];
        }

        /// <summary>The handle is hovered or held.</summary>
        public bool HandleHot { get; private set; }

        /// <summary>The bracket frame around the handle now.</summary>
        public int HandleBracket { get; private set; }

        /// <summary>The turret whose re-aim handle is shown, or null if none.</summary>
        private Buildable HandleTarget()
        {
            var b = Selected;
            if (b == null || b.Definition == null || policy == null || !policy.EditingAllowed) return null;
            // The handle shows only with the Select tool during editing, on kinds that aim.
            if (Tool != BuildTool.Select || !BuildRules.Aims(b.Definition.kind)) return null;
            return b;
        }

        /// <summary>Let go of whatever aim session the controller holds.</summary>
        private void DropReaim()
        {
            // This only forgets the session; the Escape path calls Cancel first.
            reaimSession = null;
            draggingHandle = false;
            grabOffset = Vector2.zero;
        }

        /// <summary>The handle may be used: no session open, or the open one is the handle's own drag.</summary>
        private bool HandleFree => reaimSession == null || draggingHandle;

        public bool GrabHandle(Vector2 world)
        {
            var b = HandleTarget();
            if (b == null || !HandleFree) return false;
            // Only nozzle 0 carries a handle.
            var p = b.HandlePoint(0);
            if (Vector2.Distance(world, p) > CoverageOutline.HandleGrabRadius) return false;
            // While the handle is held, its open session is reused; otherwise a new one is opened
            // and confined to the guide.
            if (reaimSession == null)
            {
                reaimSession = new AimSession(b);
                ConfineToGuide(reaimSession);
            }
            draggingHandle = true;
            grabOffset = p - world;
            grabHandle = p;
            return true;
        }

        /// <summary>Moves the held handle's aim toward the mouse point.</summary>
        public void DragHandle(Vector2 world)
        {
            if (!draggingHandle) return;
            if (reaimSession == null || !reaimSession.Alive) { DropReaim(); return; }
            reaimSession.Tick(HeldAt(world));
        }

        /// <summary>Where the held handle is asking to go, moved in whole pixels.</summary>
        private Vector2 HeldAt(Vector2 world)
        {
            // move is how far the cursor has travelled since the grab; grabOffset keeps the handle
            // from jumping onto the cursor when grabbed off-centre.
            Vector2 move = world + grabOffset - grabHandle;
            return grabHandle + WholePixels(move);
        }

        /// <summary>A displacement rounded to whole pixels.</summary>
        public static Vector2 WholePixels(Vector2 move)
        {
            // Mathf.Round sends halves to the even integer, so a move of 2.5 art pixels snaps to 2
            // and 3.5 to 4.
            return new Vector2(Mathf.Round(move.x / PixelMesh.ArtPixel), Mathf.Round(move.y / PixelMesh.ArtPixel))
                 * PixelMesh.ArtPixel;
        }

        /// <summary>Finish the session on a legal target, or return the refusal and leave the aim unchanged.</summary>
        public string ReleaseHandle(Vector2 world)
        {
            if (!draggingHandle) return null;
            // HeldAt reads grabOffset, so the held point is taken before that is cleared.
            Vector2 held = HeldAt(world);
            draggingHandle = false;
            grabOffset = Vector2.zero;
            if (reaimSession == null || !reaimSession.Alive) { DropReaim(); return null; }
            string refuse = reaimSession.Refusal(held);
            // A refused release keeps the session open but no longer held; pressing on the handle
            // again regrabs it.
            if (refuse != null) { SetHint(refuse); return refuse; }
            reaimSession.Click(held);
            DropReaim();
            // A confirmed re-aim restarts the bracket animation from frame zero.
            lockedAt = VisualClock.Now;   // start the confirm bracket
            return null;
        }

        private void UpdateHandle(Vector2 world, bool overUi)
        {
            Buildable target = HandleTarget();
            if (target == null || !HandleFree) { HideHandle(); return; }
            if (handleMesh == null)
                handleMesh = PixelMesh.Create(transform, "ReaimHandle", 11, PixelMesh.ArtPixel, null, -0.6f);

            Vector2 p = target.HandlePoint(0);
            bool hot = draggingHandle || (!overUi && Vector2.Distance(world, p) <= CoverageOutline.HandleGrabRadius);
            HandleHot = hot;
            HandleBracket = BracketAt(VisualClock.Now - lockedAt);   // 0 = settled
            Vector2Int cell = PixelMesh.CellOf(p, PixelMesh.ArtPixel);

            // Redraw only when the handle's cell, hot state or bracket frame changes.
            if (!handleMesh.gameObject.activeSelf) handleMesh.gameObject.SetActive(true);
            // handleDrawn starts null, so the first visible frame always draws. Hiding only
            // deactivates the object, so a handle shown again in the same cell, state and frame
            // keeps the mesh it had.
            if (handleDrawn.Equals((cell, hot, HandleBracket))) return;
            handleDrawn = (cell, hot, HandleBracket);
            handleMesh.Clear();
            if (HandleBracket > 0)
            {
                CoverageOutline.BracketPixels(HandleBracket, bracketPx, bracketShadow);
                foreach (var s in bracketShadow) handleMesh.Quad(handleMesh.Centre(cell + s), BracketShadow, 1);
                foreach (var d in bracketPx) handleMesh.Quad(handleMesh.Centre(cell + d), BracketInk, 1);
            }
            CoverageOutline.HandlePixels(hot, handlePx);
            foreach (var q in handlePx) handleMesh.Quad(handleMesh.Centre(cell + q), HandleInk, 1);
            handleMesh.Apply();
        }

        /// <summary>Ask for the cursor this world point deserves.</summary>
        private void WantCursor(Vector2 world, bool overUi)
        {
            if (draggingHandle) { PixelCursor.Want(PixelCursor.Kind.Hold); return; }
            if (barDrag && overUi) { PixelCursor.Want(PixelCursor.Kind.Hold); return; }   // dragging from the bar
            if (overUi) return;                                                              // the widget decides
            var aim = reaimSession ?? flow.Aiming;
            // An open aim shows the No cursor wherever it would refuse.
            if (aim != null) { PixelCursor.Want(aim.Refusal(world) != null ? PixelCursor.Kind.No : PixelCursor.Kind.Place); return; }
            if (Tool != BuildTool.Select) { PixelCursor.Want(moving != null ? PixelCursor.Kind.Hold : PixelCursor.Kind.Place); if (ghostRefused) PixelCursor.Want(PixelCursor.Kind.No); return; }
            var b = HandleTarget();
            if (b != null && HandleFree && Vector2.Distance(world, b.HandlePoint(0)) <= CoverageOutline.HandleGrabRadius)
                PixelCursor.Want(PixelCursor.Kind.Grab);
        }

        private void HideHandle()
        {
            HandleHot = false;
            HandleBracket = 0;
            if (handleMesh != null && handleMesh.gameObject.activeSelf)
                handleMesh.gameObject.SetActive(false);
        }

        /// <summary>Open a re-aim session for the selected turret — the next click sets its facing.</summary>
        public void BeginReaim()
        {
            // Only kinds that need a second click open a session.
            if (Selected == null || !BuildRules.NeedsSecondClick(Selected.Definition.kind)) return;
            reaimSession = new AimSession(Selected);
            ConfineToGuide(reaimSession);
        }

        public bool Reaiming => reaimSession != null;

        public bool Aiming => flow != null && flow.Aiming != null;

        private void OnDestroy()
        {
            if (ghost != null) Destroy(ghost);
            foreach (var o in outlines) o.Destroy();
            ghostRing?.Destroy();
            if (handleMesh != null)
            {
                // Destroy cannot be used outside play mode, hence DestroyImmediate there.
                if (Application.isPlaying) Destroy(handleMesh.gameObject);
                else DestroyImmediate(handleMesh.gameObject);
            }
            ForgetStampUndo();
        }

        private void OnDisable()
        {
            HideOutlines();
            ShowGhost(false);
        }

        // ─────────────────────── Mouse input ───────────────────────

        private void Press(Vector2 world)
        {
            switch (Tool)
            {
                case BuildTool.Place:
                    // A carried turret takes the click before anything is placed.
                    if (moving != null) { PutDown(world); break; }
                    if (placeDefinition != null)
                    {
                        // True means placed; otherwise the tool stays, as while the flow waits for
                        // an aim click.
                        if (flow.Click(placeDefinition, placeSpec, world)) Tool = BuildTool.Select;
                    }
                    break;
                case BuildTool.Reinforce:
                    StampAt(world, true);
                    stamping = true;
                    break;
                case BuildTool.Select:
                    Selected = SelectAt(world);
                    break;
            }
        }

        private void Drag(Vector2 world)
        {
            // A drag lays the next stamp once the cursor is half a radius from the last one laid:
            // 0.75 units at the default 1.5. lastStampWorld moves only on a successful stamp.
            if (Tool == BuildTool.Reinforce && stamping && Vector2.Distance(world, lastStampWorld) >= ReinforceRadius * 0.5f)
            {
                StampAt(world, false);
            }
        }

        // ─────────────────────── Placement logic ───────────────────────

        /// <summary>The flow's place callback — the refusal goes out through the hint.</summary>
        private Buildable PlaceFor(BuildableDefinition def, SpecKind spec, Vector2 world)
        {
            string refused = Refusal(def, world, true, null, spec);
            // An empty refusal still raises Refused but leaves the hint line as it was.
            if (refused != null) { SetHint(refused); return null; }
            return TryPlace(def, spec, world);
        }

        /// <summary>Would a turret of this kind be accepted here? Nothing is placed.</summary>
        public bool CanPlaceAt(BuildableDefinition def, Vector2 world, bool guided = true)
        {
            return def != null && policy != null && Refusal(def, world, guided) == null;
        }

        /// <summary>Has the terrain mirror caught up?</summary>
        public bool GroundSettled => erosion == null || erosion.MirrorSettled;

        public bool? LandAt(Vector2 world)
        {
            return erosion == null ? (bool?)null : erosion.LandAt(world);
        }

        /// <summary>
        /// Why a turret may not stand here, or null if it may. An empty string is a quiet refusal.
        /// <paramref name="ignore"/> is a turret being carried: it is not in its own way.
        /// </summary>
        private string Refusal(BuildableDefinition def, Vector2 world, bool guided = true, Buildable ignore = null,
            SpecKind spec = SpecKind.None)
        {
            // The briefing's refusal comes first whenever a guide is shown.
            if (guided && guide != null)
            {
                string refused = BuildGuide.RefuseTurret(Standing()) ?? guide.RefuseSpot(world);
                if (refused != null) return refused;
            }
            if (erosion != null && !BuildRules.FootprintOnMap(erosion.WorldRect, world, def.footprintRadius))
                return Loc.T("build.off_map");
            if (erosion != null && erosion.FootprintTouchesBase(world, def.footprintRadius))
                return Loc.T("build.on_base");
            if (BuildRules.NeedsRiverbed(def.kind) && !WaterSpotValid(def, world))
                return Loc.F("build.needs_riverbed", ("turret", Roster.Title(def.kind)));
            // Ground kinds need at least half land, while riverbed kinds need 0.25 or less
            // (WaterSpotValid). Between the two, say 0.4 land, both are refused.
            if (BuildRules.NeedsGround(def.kind) && erosion != null
                && erosion.SampleLandFractionGpu(world, def.footprintRadius) < 0.5f)
                return Loc.F("build.needs_ground", ("turret", Roster.Title(def.kind)));
            // policy is dereferenced here, so Refusal needs a configured policy; CanPlaceAt checks
            // it first.
            if (!BuildRules.CapAllows(PlacedOf(def.kind, ignore), policy.KindCap(def.kind))) return "";   // at the kind's cap: a quiet refusal
            BuildableKind? standing = StandingKind(ignore);
            if (Specialist && !BuildRules.SpecialistAllows(def.kind, standing))
                return BuildRules.SpecialistRefusal(standing.Value);
            // The carried turret is already counted in SlotsUsed, so one slot is taken off when
            // moving a kind that takes one. At 16 used, moving such a turret is checked against 15
            // and passes.
            int wouldUse = BuildableSystem.SlotsUsed - (ignore != null && BuildableSystem.TakesSlot(def.kind) ? 1 : 0);
            if (BuildableSystem.TakesSlot(def.kind) && wouldUse >= 16) return Loc.T("build.no_room." + Roster.Key(def.kind));
            // Both checks skip the carried turret. The footprint overlap is asked first, then the
            // core clash with CoreOf's radius.
            var clash = BuildableSystem.OverlapAt(world, def.footprintRadius, ignore)
                        ?? BuildableSystem.CoreClashAt(world, CoreOf(def, spec, ignore), ignore);
            if (clash != null) return Loc.T("build.too_close." + Roster.Key(clash.Definition.kind));
            return null;
        }

        /// <summary>The core radius a turret of this kind/spec would stand on.</summary>
        private static float CoreOf(BuildableDefinition def, SpecKind spec, Buildable moving)
            => Buildable.CoreRadiusOf(def, moving != null ? moving.Specialisation : spec);

        /// <summary>Undo a placement the flow gave up on — removed through the system, then destroyed.</summary>
        private void Discard(Buildable b)
        {
            if (b == null) return;
            // The selection is cleared and the turret unplaced before Destroy, which Unity defers
            // to the end of the frame.
            if (Selected == b) Selected = null;
            BuildableSystem.Unplace(b);
            Destroy(b.gameObject);
        }

        /// <summary>A reinforcement stamp at the world point.</summary>
        public bool StampAt(Vector2 world, bool newStroke)
        {
            if (policy == null || !policy.EditingAllowed) return false;
            // Every stamp of one drag shares the stroke id, so one undo removes the whole drag.
            if (newStroke) strokeId++;       // a new mouse-down: its own undo frame
            return Stamp(world);
        }

        private bool Stamp(Vector2 world)
        {
            // The reinforcement tool is barred while a guide is shown.
            if (guide != null) { SetHint(BuildGuide.WallRefusal); stamping = false; return false; }
            if (erosion != null)
            {
                // Reuse the brush ring's sample when it is fresh for this point.
                bool fresh = !brushSamplePending && Vector2.Distance(world, brushSampledAt) < BrushSampleTrust;
                bool touches = fresh ? brushBase : erosion.FootprintTouchesBase(world, ReinforceRadius);
                // A refusal also ends the drag, so dragging across the base does not retry at
                // every step.
                if (touches) { SetHint(Loc.T("build.reinforce_base")); stamping = false; return false; }
                bool spotOk = fresh ? brushSpotOk : erosion.SampleLandFractionGpu(world, ReinforceRadius) > 0f;
                if (!spotOk) { SetHint(Loc.T("build.reinforce_nothing")); stamping = false; return false; }
            }
            // A stamp is spent only after every ground check passes, so a refused stamp costs
            // nothing.
            if (!policy.TrySpendStamp())
            {
                SetHint(Loc.T("build.reinforce_none_left"));
                stamping = false;
                return false;
            }
            Reinforce(world);
            lastStampWorld = world;
            if (brushGhost != null) brushGhost.Flash();
            Reinforced?.Invoke(world, ReinforceRadius);
            return true;
        }

        private void Reinforce(Vector2 world)
        {
            // The patch is copied before ReinforceGpu, so it holds the ground as it was before
            // this stamp; undo pastes it back.
            var patch = erosion != null ? erosion.CopyReinforceArea(world, ReinforceRadius) : null;
            erosion?.ReinforceGpu(world, ReinforceRadius);
            // stampsPlaced and stampUndo grow together and stay index-aligned. UndoStamp,
            // RemoveStampAt and ForgetStampUndo all rely on that.
            stampsPlaced.Add(world);
            // A stamp is undoable when there is no terrain at all (nothing to restore) or when a
            // patch was captured. With terrain and no patch it can never be undone.
            stampUndo.Add(new StampUndo { stroke = strokeId, patch = patch,
                                          undoable = erosion == null || patch != null });
            TrimStampUndo();
        }

        /// <summary>Once more than StampUndoDepth stamps are undoable, release the oldest one's patch.</summary>
        private void TrimStampUndo()
        {
            // This walks from the newest entry. Undoable entries form one run at the tail, so
            // counting stops at the first non-undoable one. Each Reinforce adds one entry, so at
            // most one patch passes the limit per call: with 64 undoable and a 65th laid, the
            // oldest of the 65 is released.
            int haveUndo = 0;
            for (int i = stampUndo.Count - 1; i >= 0; i--)
            {
                if (!stampUndo[i].undoable) break;            // everything older already lost its buffer
                if (++haveUndo <= StampUndoDepth) continue;
                var s = stampUndo[i];
                s.patch?.Release();
                s.patch = null;
                s.undoable = false;
                stampUndo[i] = s;
                return;
            }
        }

        /// <summary>True when the last stroke can still be undone.</summary>
        public bool CanUndoStamp => policy != null && policy.EditingAllowed && stampUndo.Count > 0
                                    && stampUndo[stampUndo.Count - 1].undoable;

        /// <summary>
        /// Undo the most recent stroke — every stamp it laid, restored patch by patch in
        /// reverse, each stamp refunded. False when there is nothing undoable.
        /// </summary>
        public bool UndoStamp()
        {
            if (!CanUndoStamp) return false;
            int s = stampUndo[stampUndo.Count - 1].stroke;
            // This pops entries of the newest stroke only, from the end, pasting each patch back
            // so the ground unwinds stamp by stamp. A stroke whose older stamps were trimmed past
            // the undo depth is undone only as far as its undoable stamps.
            while (stampUndo.Count > 0)
            {
                var u = stampUndo[stampUndo.Count - 1];
                if (u.stroke != s || !u.undoable) break;
                if (u.patch != null)
                {
                    erosion?.PastePatch(u.patch);
                    u.patch.Release();
                }
                stampUndo.RemoveAt(stampUndo.Count - 1);
                // The position is removed with its undo entry to keep the two lists aligned.
                stampsPlaced.RemoveAt(stampsPlaced.Count - 1);
                policy.RefundStamp();
            }
            stamping = false;
            return true;
        }

        // ─────────────────────── Remove one reinforcement ───────────────────────
        //
        // Finds the stamp under the cursor, restores its patch and every patch laid
        // after it (newest first), refunds them, then re-lays the later stamps.

        private int strokeId;
        /// <summary>How many stamps keep an undo patch.</summary>
        public const int StampUndoDepth = 64;

        private readonly List<StampUndo> stampUndo = new List<StampUndo>();
        private readonly List<Vector2> stampsPlaced = new List<Vector2>();

        /// <summary>Raised when a bar drag is dropped on a refused spot, with the ghost parts left showing.</summary>
        public event Action<IReadOnlyList<SpriteRenderer>> GhostLost;
        /// <summary>
        /// This stays at negative infinity until a bar drag is first lost.
        /// </summary>
        public float LostAt { get; private set; } = float.NegativeInfinity;
        /// <summary>The definition of the last refused bar drag.</summary>
        public BuildableDefinition LostFrom { get; private set; }

        private SpriteLibrary ghostSpritesOf;
        private (BuildableKind kind, SpecKind spec, int artTier, int version) ghostSpritesKey;
        private (Sprite body, Sprite nozzle) ghostSprites;
        private readonly List<SpriteRenderer> lostParts = new List<SpriteRenderer>(2);

        private readonly List<Vector2Int> handlePx = new List<Vector2Int>(32);
        private readonly List<Vector2Int> bracketPx = new List<Vector2Int>(24);
        private readonly List<Vector2Int> bracketShadow = new List<Vector2Int>(24);
        /// <summary>When the last re-aim was confirmed.</summary>
        private float lockedAt = float.NegativeInfinity;

        public static readonly Color32 HandleInk = new Color32(214, 220, 228, 255);
        public static readonly Color32 BracketInk = new Color32(222, 228, 238, 255);
        public static readonly Color32 BracketShadow = new Color32(24, 18, 40, 255);
        public static readonly Color RefusedTint = new Color(1f, 0.36f, 0.3f, 1f);

        /// <summary>Index of the nearest stamp within the radius, or -1.</summary>
        public static int StampUnder(IReadOnlyList<Vector2> stamps, Vector2 world, float radius)
        {
            int best = -1;
            float bestSq = radius * radius;
            for (int i = 0; i < stamps.Count; i++)
            {
                float sq = (stamps[i] - world).sqrMagnitude;
                // With <=, a later stamp at equal distance wins and a stamp exactly on the radius
                // still counts; an empty list gives -1.
                if (sq <= bestSq)
                {
                    bestSq = sq;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>Can the stamp under this point be removed — found, and it and every later stamp still undoable?</summary>
        public bool CanRemoveStampAt(Vector2 world)
        {
            if (policy == null || !policy.EditingAllowed) return false;
            int target = StampUnder(stampsPlaced, world, ReinforceRadius);
            // stampUndo and stampsPlaced are kept index for index, and a count mismatch means the
            // indices cannot be matched, so nothing is removed. Every stamp from the target on
            // gets pasted or laid again, so each must still hold its patch.
            if (target < 0 || stampUndo.Count != stampsPlaced.Count) return false;
            for (int i = target; i < stampUndo.Count; i++)
                if (!stampUndo[i].undoable) return false;
            return true;
        }

        /// <summary>Remove the reinforcement stamp nearest the world point (within the
        /// brush radius). True when a stamp was removed.</summary>
        public bool RemoveStampAt(Vector2 world)
        {
            if (!CanRemoveStampAt(world)) return false;
            int target = StampUnder(stampsPlaced, world, ReinforceRadius);
            // Pasting the patches newest first, down to the target, puts the ground back as it was
            // before the target stamp. The later stamps are then laid again on that ground. With
            // five stamps and the target at index 2, patches 4, 3 and 2 are pasted and three
            // stamps are refunded. Two are then spent again, so one stamp comes back.
            for (int i = stampUndo.Count - 1; i >= target; i--) // newest first
            {
                var u = stampUndo[i];
                if (u.patch != null) { erosion?.PastePatch(u.patch); u.patch.Release(); }
            }
            // The stamps laid after the target, to be laid again.
            var later = new List<(Vector2 at, int stroke)>();
            for (int i = target + 1; i < stampsPlaced.Count; i++)
                later.Add((stampsPlaced[i], stampUndo[i].stroke));
            int removeCount = stampsPlaced.Count - target;
            stampsPlaced.RemoveRange(target, removeCount);
            stampUndo.RemoveRange(target, removeCount);
            // The refunds come before the re-lay spends, so the later stamps can be paid for even
            // when none were left.
            for (int i = 0; i < removeCount; i++) policy.RefundStamp();
            int savedStroke = strokeId;
            foreach (var (at, stroke) in later)
            {
                // Spending stops at the first refusal, and every stamp after it is dropped rather
                // than laid.
                if (!policy.TrySpendStamp()) break;
                strokeId = stroke;                          // keep each stamp in its original stroke
                Reinforce(at);
            }
            // strokeId goes back to its value from before the re-lay, so the next mouse-down still
            // opens a new undo frame.
            strokeId = savedStroke;
            stamping = false;
            return true;
        }

        /// <summary>Release held patches and forget them.</summary>
        private void ForgetStampUndo()
        {
            // Kept one for one with stampsPlaced, only no longer undoable.
            for (int i = 0; i < stampUndo.Count; i++)
            {
                stampUndo[i].patch?.Release();
                // Entries are replaced, not removed, so stampsPlaced keeps its partner, and with
                // undoable false, trimming, undo and removal all stop at them. Inspect calls this
                // every frame outside the build phase, so stamps laid before then can no longer be
                // undone or removed.
                stampUndo[i] = new StampUndo { stroke = stampUndo[i].stroke };
            }
        }

        // ─────────────────────── Save / load ───────────────────────

        /// <summary>The stamp positions placed so far.</summary>
        public List<Vector2> StampSnapshot() => new List<Vector2>(stampsPlaced);

        /// <summary>Re-place one reinforcement from a save, as a fresh stroke. Returns the refusal, or null.</summary>
        public string RestoreStamp(Vector2 world)
        {
            if (policy == null || !policy.EditingAllowed) return Loc.T("build.not_build_phase");
            if (erosion == null) return Loc.T("build.no_terrain");
            if (erosion.FootprintTouchesBase(world, ReinforceRadius)) return Loc.T("build.reinforce_base");
            // These are the same checks as a live stamp, asked directly of the ground, with no
            // brush sample and no guide check.
            if (erosion.SampleLandFractionGpu(world, ReinforceRadius) <= 0f) return Loc.T("build.reinforce_nothing");
            if (!policy.TrySpendStamp()) return Loc.T("build.reinforce_none_left");
            strokeId++;                             // its own undo frame
            Reinforce(world);
            Reinforced?.Invoke(world, ReinforceRadius);
            return null;
        }

        private bool WaterSpotValid(BuildableDefinition def, Vector2 world)
        {
            if (erosion == null) return true;
            float f = erosion.SampleLandFractionGpu(world, def.footprintRadius);
            return f <= MaxWaterCoverLandFraction;
        }

        private Buildable TryPlace(BuildableDefinition def, SpecKind spec, Vector2 world)
        {
            // Init runs before the spec is set and before visuals and effects attach.
            var go = new GameObject(def.kind.ToString()) { transform = { position = world } };
            var body = go.AddComponent<Buildable>();
            body.Init(def);
            body.Specialisation = spec;
            BuildableVisuals.Attach(body);
            BuildableEffects.Attach(body);
            freshOutlines.Add(body);
            // Placed fires for restored turrets too, since Restore goes through here.
            Placed?.Invoke(body);
            return body;
        }

        /// <summary>The footprint preview, drawn straight at world coordinates.</summary>
        private void UpdateGhost(Vector2 world, bool overUi)
        {
            // There is no ghost over UI, while an aim is open, or with the Select tool.
            bool show = !overUi && flow.Aiming == null && Tool != BuildTool.Select;
            ghostRefused = false;
            ShowGhost(show);

            if (!show) return;

            if (library == null) library = SpriteLibrary.Load();

            if (Tool == BuildTool.Reinforce)
            {
                ghostSr.enabled = false;
                ghostNozzleSr.enabled = false;
                ghostRing?.Hide();   // the brush ring is this tool's footprint
                if (brushGhost == null) brushGhost = BrushGhost.Create(transform);
                RefreshBrushSample(world);
                bool brushRefused = !brushSpotOk || brushBase;
                ghostRefused = brushRefused;
                brushGhost.Show(world, ReinforceRadius, brushRefused);
            }
            else if (placeDefinition != null)
            {
                ghostSr.enabled = true;
                if (brushGhost != null) brushGhost.Hide();

                bool split = BuildRules.IsSplitSprite(placeDefinition.kind);
                int artTier = TurretSpriteState.ArtVariant(placeDefinition.kind);
                // A carried turret keeps its own spec.
                var placeSpec = moving != null ? moving.Specialisation : this.placeSpec;
                var (roof, barrel) = GhostSprites(placeDefinition.kind, placeSpec, artTier, split);

                ghostSr.sprite = roof;
                ghostNozzleSr.enabled = split;
                if (split) ghostNozzleSr.sprite = barrel;
                ghostNozzleSr.transform.localRotation = Quaternion.identity;
                ghost.transform.localRotation = Quaternion.identity;

                // The material is captured once, before any depth material is worn, so a kind
                // without depth can be put back on it.
                if (ghostDefaultMaterial == null) ghostDefaultMaterial = ghostSr.sharedMaterial;
                // Depth-lit body and barrel, like the placed turret.
                if (TurretDepth.Applies(placeDefinition.kind))
                {
                    TurretDepth.Wear(ghostSr, !split);
                    TurretDepth.Wear(ghostNozzleSr, true);
                }
                else if (ghostDefaultMaterial != null && ghostSr.sharedMaterial != ghostDefaultMaterial)
                    ghostSr.sharedMaterial = ghostDefaultMaterial;

                // GhostBlocked reads the last answers that came back; until a new request lands,
                // the tint reflects the previous sample.
                RefreshSpotSample(world);
                bool blocked = GhostBlocked(world);
                ghostRefused = blocked;
                var tint = blocked ? RefusedTint : Color.white;

                // Only the black hole scales its ghost, by its core radius.
                float ghostScale = placeDefinition.kind != BuildableKind.BlackHole ? 1f
                    : moving != null ? moving.HoleSpriteScale
                    : Buildable.CoreRadiusOf(placeDefinition, placeSpec);
                ghost.transform.localScale = Vector3.one * ghostScale;

                ghostSr.color = tint;
                ghostNozzleSr.color = tint;

                float ghostRadius = moving != null && !BuildRules.Aims(placeDefinition.kind)
                    ? CoverageOutline.CircleOf(moving)
                    : CoverageOutline.PreviewRadius(placeDefinition, placeSpec);
                if (ghostRadius > 0f)
                {
                    if (ghostRing == null) ghostRing = new DashedRing();
                    ghostRing.Show(world, ghostRadius, blocked);
                }
                else ghostRing?.Hide();
            }

            ghost.transform.position = new Vector3(world.x, world.y, -0.5f);
        }

        /// <summary>
        /// Asks the ground under the brush whether it has land to stamp and whether it touches
        /// the base. The answer is kept for nearby points so the ground is not asked every frame.
        /// </summary>
        private void RefreshBrushSample(Vector2 world)
        {
            if (erosion == null) { brushSpotOk = true; brushBase = false; return; }
            if (brushSamplePending && Time.frameCount - brushSampleFrame > 30) brushSamplePending = false;   // a lost request must not freeze the ring
            if (brushSamplePending || Vector2.Distance(world, brushSampledAt) < BrushSampleTrust) return;
            brushSamplePending = true;
            brushSampledAt = world;
            brushSampleFrame = Time.frameCount;
            brushLanded = 0;
            erosion.RequestLandFraction(world, ReinforceRadius, frac => {
                brushSpotOk = frac > 0f;
                // The flag clears only when both the land and the base answers have landed;
                // brushLanded counts them.
                if (++brushLanded >= 2) brushSamplePending = false;
            });
            erosion.RequestBaseTouch(world, ReinforceRadius, touches => {
                brushBase = touches;
                if (++brushLanded >= 2) brushSamplePending = false;
            });
        }

        /// <summary>Whether the current footprint must be drawn red.</summary>
        private bool GhostBlocked(Vector2 world)
        {
            var def = placeDefinition;
            if (def == null) return false;
            // Only spot checks tint the ghost; the cap, Specialist and slot refusals surface on
            // the click.
            if (guide != null && (BuildGuide.RefuseTurret(Standing()) ?? guide.RefuseSpot(world)) != null) return true;
            if (erosion != null && !BuildRules.FootprintOnMap(erosion.WorldRect, world, def.footprintRadius)) return true;
            if (BuildableSystem.OverlapAt(world, def.footprintRadius, moving) != null) return true;
            if (BuildableSystem.CoreClashAt(world, CoreOf(def, placeSpec, moving), moving) != null) return true;
            return !ghostSpotOk || ghostBase;
        }

        /// <summary>The ghost's sprites, cached per kind, spec, art tier and library version.</summary>
        private (Sprite roof, Sprite barrel) GhostSprites(BuildableKind kind, SpecKind spec, int artTier,
                                                          bool split)
        {
            (BuildableKind kind, SpecKind spec, int artTier, int version) key = (kind, spec, artTier, library.Version);
            // The library is compared by reference and its Version is in the key, so another or
            // changed library rebuilds the sprites.
            if (ReferenceEquals(ghostSpritesOf, library) && ghostSpritesKey.kind == key.kind && ghostSpritesKey.spec == key.spec
                && ghostSpritesKey.artTier == key.artTier && ghostSpritesKey.version == key.version)
                return ghostSprites;
            var (index, frame) = BuildableVisuals.SheetFor(library, kind, spec, artTier, "idle");
            string roofKey = SpriteKeys.Turret(index, frame, "idle");
            string barrelKey = SpriteKeys.Turret(index, frame, "base");
            // This falls back to the roster key when the sheet has no real base sprite.
            if (split && !library.HasReal(barrelKey)) barrelKey = SpriteKeys.Turret(Roster.Key(kind), artTier, "base");
            ghostSpritesOf = library;
            ghostSpritesKey = key;
            // With a split sprite the first renderer gets the base sheet and the nozzle renderer
            // the idle one; unsplit, only the first is shown.
            return (ghostSprites = (library.Resolve(split ? barrelKey : roofKey),
                                    library.Resolve(roofKey)));
        }

        private void RefreshSpotSample(Vector2 world)
        {
            if (erosion == null) { ghostSpotOk = true; ghostBase = false; return; }
            if (ghostSamplePending && Time.frameCount - ghostSampleFrame > 30)    // a lost request must not freeze the ring
                ghostSamplePending = false;
            if (ghostSamplePending || Vector2.Distance(world, ghostSampledAt) < BrushSampleTrust) return;
            if (placeDefinition == null) { ghostSpotOk = true; ghostBase = false; return; }
            RequestSpotSample(world, placeDefinition);
        }

        /// <summary>Asks the ground under the placement ghost for its land fraction and whether it touches the base.</summary>
        private void RequestSpotSample(Vector2 world, BuildableDefinition def)
        {
            ghostSamplePending = true;
            ghostSampledAt = world;
            ghostSampleFrame = Time.frameCount;
            ghostLanded = 0;
            // Riverbed kinds pass at 0.25 land or less, other kinds need at least 0.5; a spot at
            // 0.4 land is red for both.
            erosion.RequestLandFraction(world, def.footprintRadius, frac => {
                // Both callbacks count themselves before the stale-definition check, so the
                // pending flag clears even when the answer is thrown away.
                if (++ghostLanded >= 2) ghostSamplePending = false;
                // An answer for a definition no longer held is dropped rather than tinting the new
                // one.
                if (placeDefinition != def) return;
                // Riverbed kinds want water; the rest want ground.
                ghostSpotOk = BuildRules.NeedsRiverbed(def.kind)
                    ? frac <= MaxWaterCoverLandFraction : frac >= 0.5f;
            });
            erosion.RequestBaseTouch(world, def.footprintRadius, touches => {
                if (++ghostLanded >= 2) ghostSamplePending = false;
                if (placeDefinition != def) return;
                ghostBase = touches;
            });
        }

        /// <summary>Shows or hides the placement ghost, creating it on first show.</summary>
        private void ShowGhost(bool show)
        {
            if (ghost == null)
            {
                // Nothing is created just to be hidden.
                if (!show) return;
                ghost = new GameObject("PlacementGhost");
                ghostSr = ghost.AddComponent<SpriteRenderer>();
                ghostSr.sortingOrder = 11;

                var g = new GameObject("Nozzle");
                g.transform.SetParent(ghost.transform, false);
                ghostNozzleSr = g.AddComponent<SpriteRenderer>();
                // Sorting order 12 over the body's 11 puts the nozzle in front.
                ghostNozzleSr.sortingOrder = 12;
            }

            if (ghost.activeSelf != show) ghost.SetActive(show);
            if (!show) { if (brushGhost != null) brushGhost.Hide(); }
            if (!show) ghostRing?.Hide();
        }

        // ─────────────────────── Counts & specialisations ───────────────────────

        public int PlacedOf(BuildableKind kind)
        {
            return PlacedOf(kind, null);
        }

        /// <summary>Living turrets of this kind, not counting <paramref name="except"/>.</summary>
        public int PlacedOf(BuildableKind kind, Buildable except)
        {
            int n = 0;
            var list = BuildableSystem.Active;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b != null && b.Definition != null && b.Definition.kind == kind && !ReferenceEquals(b, except)) n++;
            }
            return n;
        }

        public int KindCap(BuildableKind kind)
        {
            return policy == null ? int.MaxValue : policy.KindCap(kind);
        }

        /// <summary>The kind of the first living turret other than <paramref name="except"/>, or null.</summary>
        public BuildableKind? StandingKind(Buildable except = null)
        {
            var list = BuildableSystem.Active;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                // Under the Specialist command the first living turret stands for the kind in
                // play.
                if (b != null && b.Definition != null && !ReferenceEquals(b, except)) return b.Definition.kind;
            }
            return null;
        }

        public bool SpecOpen(SpecKind spec)
        {
            // None is never open, and a locked kind's specs are closed too.
            if (spec == SpecKind.None) return false;
            if (KindLocked(Specs.KindOf(spec))) return false;
            return policy != null && policy.SpecUnlocked(spec);
        }

        public bool Specialise(SpecKind spec)
        {
            return Specialise(Selected, spec);
        }

        /// <summary>Set a turret's specialisation; choosing the one it already has turns it off.</summary>
        public bool Specialise(Buildable b, SpecKind spec)
        {
            if (b == null || b.Definition == null || policy == null || !policy.EditingAllowed) return false;
            var kind = b.Definition.kind;
            if (spec != SpecKind.None && !BuildRules.SpecAllows(spec, kind, policy.SpecUnlocked(spec))) return false;
            b.Specialisation = b.Specialisation == spec ? SpecKind.None : spec;
            Specialised?.Invoke(b);
            SpecNamed?.Invoke(b, TopOf(b), b.Specialisation);
            return true;
        }

        private static Vector2 TopOf(Buildable b)
        {
            return (Vector2)b.transform.position + Vector2.up * (b.Definition != null ? b.Definition.footprintRadius : 1f);
        }

        /// <summary>Cycle the specialisation of whatever is at hand: the aimed turret, the re-aimed one, or the held tool.</summary>
        public bool CycleHandSpec(Vector2 world)
        {
            if (policy == null || !policy.EditingAllowed) return false;
            Buildable b = flow != null && flow.Aiming != null ? flow.Aiming.Target : null;
            if (b == null && reaimSession != null && reaimSession.Alive) b = reaimSession.Target;
            BuildableDefinition def = b != null ? b.Definition : tool == BuildTool.Place ? placeDefinition : null;
            if (def == null) return false;
            var kind = def.kind;
            SpecKind current = b != null ? b.Specialisation : moving != null ? moving.Specialisation : placeSpec;
            SpecKind next = NextSpec(kind, current, s => BuildRules.SpecAllows(s, kind, policy.SpecUnlocked(s)));
            if (next == current)
            {
                // No step is possible. The quiet refusal plays only when the kind has specs but
                // none is open.
                if (current == SpecKind.None && Specs.Nth(kind, 0) != SpecKind.None) SetHint("");
                return false;
            }
            // When the cycle wraps to None, the current spec is passed so Specialise's toggle
            // turns it off.
            if (b != null) return Specialise(b, next == SpecKind.None ? current : next);
            placeSpec = next;
            ghostSampledAt = new Vector2(float.NaN, float.NaN);
            if (moving != null)
            {
                // A carried turret takes the new spec at once.
                moving.Specialisation = next;
                Specialised?.Invoke(moving);
            }
            SpecNamed?.Invoke(null, world + Vector2.up * def.footprintRadius, next);
            return true;
        }

        /// <summary>The spec after <paramref name="current"/> in the kind's open cycle, starting from None.</summary>
        public static SpecKind NextSpec(BuildableKind kind, SpecKind current, Func<SpecKind, bool> open)
        {
            var cycle = new List<SpecKind> { SpecKind.None };
            foreach (var s in Specs.ForKind(kind))
                if (open == null || open(s)) cycle.Add(s);
            // With specs A and B and only B open, the cycle runs None → B → None. A current spec
            // not in the cycle goes back to None.
            int at = cycle.IndexOf(current);
            return at >= 0 ? cycle[(at + 1) % cycle.Count] : SpecKind.None;
        }

        public bool ToggleTeslaTarget()
        {
            if (Selected == null || policy == null || !policy.EditingAllowed) return false;
            if (Selected.Definition == null || Selected.Definition.kind != BuildableKind.Tesla) return false;
            // Any setting but NearestBase goes to NearestBase; NearestBase goes to Densest.
            Selected.Targeting = Selected.Targeting != TeslaTarget.NearestBase ? TeslaTarget.NearestBase : TeslaTarget.Densest;
            return true;
        }

        // ─────────────────────── Selling ───────────────────────

        public void Sell()
        {
            Sell(Selected);
        }

        public void Sell(Buildable b)
        {
            if (b == null || policy == null || !policy.EditingAllowed) return;
            if (guide != null) { SetHint(BuildGuide.SellRefusal); return; }
            // A turret still being aimed or carried cannot be sold.
            if (flow != null && flow.Aiming != null && ReferenceEquals(flow.Aiming.Target, b)) return;
            if (ReferenceEquals(b, moving)) return;
            if (reaimSession != null && ReferenceEquals(reaimSession.Target, b)) DropReaim();
            SellOne(b);
            if (ReferenceEquals(Selected, b)) Selected = null;
        }

        // ─────────────────────── Bar drag ───────────────────────

        public bool BarDragging => barDrag;

        /// <summary>Start dragging a turret out of the bar.</summary>
        public bool BeginDragFrom(BuildableDefinition def)
        {
            EnsureFlow();
            if (def == null || policy == null || !policy.EditingAllowed) return false;
            SetPlace(def, SpecKind.None);
            // SetPlace may refuse and fall back to Select, so success is read back from the state.
            if (tool != BuildTool.Place || placeDefinition != def || moving != null) return false;
            barDrag = true;
            // NaN means no drag point yet.
            DragPoint = new Vector2(float.NaN, float.NaN);
            return true;
        }

        public Vector2 DragPoint { get; private set; }

        public void DragTo(Vector2 world)
        {
            if (barDrag) DragPoint = world;
        }

        /// <summary>Drop a bar drag: place it, open its aim, or mark the ghost as lost.</summary>
        public bool EndDrag(Vector2 world, bool overUi)
        {
            if (!barDrag) return false;
            barDrag = false;
            EnsureFlow();
            var def = placeDefinition;
            if (def == null || tool != BuildTool.Place) return false;
            if (!overUi && policy != null && policy.EditingAllowed)
            {
                if (flow.Click(def, placeSpec, world)) { Tool = BuildTool.Select; return true; }
                // The drop opened an aim, so the tool stays Place for the aim click.
                if (flow.Aiming != null) return true;
                // lostParts is reused, so listeners see its contents only until the next lost
                // drop.
                lostParts.Clear();
                if (ghost != null && ghost.activeSelf)
                {
                    if (ghostSr != null && ghostSr.enabled) lostParts.Add(ghostSr);
                    if (ghostNozzleSr != null && ghostNozzleSr.enabled) lostParts.Add(ghostNozzleSr);
                    foreach (var sr in lostParts) sr.color = RefusedTint;
                }
                LostFrom = def;
                LostAt = VisualClock.Now;
                GhostLost?.Invoke(lostParts);
            }
            Tool = BuildTool.Select;
            return false;
        }

        // ─────────────────────── Move ───────────────────────

        public Buildable Moving => moving;

        public bool BeginMove()
        {
            return BeginMove(Selected);
        }

        /// <summary>Pick a turret up to carry it somewhere else.</summary>
        public bool BeginMove(Buildable b)
        {
            if (b == null || b.Definition == null || policy == null || !policy.EditingAllowed) return false;
            if (guide != null) { SetHint(BuildGuide.MoveRefusal); return false; }
            // The setter drops an earlier carry and cancels the flow, so the carried state is set
            // after it and that clean-up cannot undo it.
            Tool = BuildTool.Place;
            placeDefinition = b.Definition;
            placeSpec = b.Specialisation;
            moving = b;
            b.Carried = true;
            ghostSampledAt = new Vector2(float.NaN, float.NaN);
            return true;
        }

        /// <summary>Put the carried turret down here. Returns the refusal, or null.</summary>
        public string PutDown(Vector2 world)
        {
            var b = moving;
            if (b == null) return Loc.T("build.nothing_in_hand");
            if (policy == null || !policy.EditingAllowed) return Loc.T("build.not_build_phase");
            string refused = Refusal(b.Definition, world, true, b);
            if (refused != null) { SetHint(refused); return refused; }
            b.transform.position = new Vector3(world.x, world.y, b.transform.position.z);
            // Tool = Select runs before the re-aim session opens because the setter drops any
            // re-aim session and clears the carry; the other order would lose the new session at
            // once.
            Tool = BuildTool.Select;
            erosion?.RequestGround(world, b.Definition.footprintRadius, (land, fixedLand) => {
                // b == null is Unity's destroyed-object test, so a turret sold before the answer
                // returns is left alone.
                if (b == null) return;
                b.GroundFraction = land;
                b.FixedGroundFraction = fixedLand;
            });
            freshOutlines.Add(b);
            if (BuildRules.NeedsSecondClick(b.Definition.kind))
            {
                reaimSession = new AimSession(b);
                ConfineToGuide(reaimSession);
            }
            Moved?.Invoke(b);
            return null;
        }

        private void DropCarry()
        {
            // ReferenceEquals tells a destroyed turret from none: the reference is still cleared,
            // but Carried is set only on a live one.
            if (ReferenceEquals(moving, null)) return;
            if (moving != null) moving.Carried = false;
            moving = null;
        }

        public void Deselect()
        {
            Selected = null;
        }

        /// <summary>Sell every turret and undo every stamp. Returns the number of turrets sold.</summary>
        public int SellAll()
        {
            if (policy == null || !policy.EditingAllowed) return 0;
            if (guide != null) { SetHint(BuildGuide.SellRefusal); return 0; }
            // This is taken before Cancel, so the aimed turret is skipped even if cancelling
            // removes it.
            Buildable aimed = flow != null && flow.Aiming != null ? flow.Aiming.Target : null;
            flow?.Cancel();
            DropReaim();
            Tool = BuildTool.Select;
            Selected = null;
            int sold = 0;
            // This iterates a copy of Active, since selling goes through BuildableSystem.
            foreach (var b in new List<Buildable>(BuildableSystem.Active))
            {
                if (b == null || ReferenceEquals(b, aimed)) continue;
                SellOne(b);
                sold++;
            }
            // This undoes stroke after stroke until none is left undoable.
            while (UndoStamp()) { }
            return sold;
        }

        /// <summary>Per-turret keys: Shift/Ctrl+1/2 specialise, sell, move, and Tesla targeting.</summary>
        private void TurretKeys(Keyboard kb, Buildable hovered)
        {
            // Keys act on the hovered turret first, else the selection; the Tesla key below uses
            // the selection only.
            var target = hovered != null && hovered.Definition != null ? hovered : Selected;
            if (target != null && target.Definition != null)
            {
                if (kb.shiftKey.isPressed)
                {
                    int slot = kb.digit1Key.wasPressedThisFrame ? 0 : kb.digit2Key.wasPressedThisFrame ? 1 : -1;
                    if (slot >= 0)
                    {
                        SpecialiseFamily(target, Specs.Nth(target.Definition.kind, slot));
                        return;
                    }
                }
                else if (kb.ctrlKey.isPressed)
                {
                    int slot = kb.digit1Key.wasPressedThisFrame ? 0 : kb.digit2Key.wasPressedThisFrame ? 1 : -1;
                    if (slot >= 0)
                    {
                        var spec = Specs.Nth(target.Definition.kind, slot);
                        if (spec != SpecKind.None && !BuildRules.SpecAllows(spec, target.Definition.kind, policy.SpecUnlocked(spec)))
                        {
                            SetHint("");
                            return;
                        }
                        Specialise(target, spec);
                        return;
                    }
                }
                if (Keybinds.Pressed(kb, KeyAction.Sell))
                {
                    if (kb.shiftKey.isPressed) SellFamily(target);
                    else Sell(target);
                    return;
                }
                // Moving works only from the Select tool.
                if (Keybinds.Pressed(kb, KeyAction.Move) && tool == BuildTool.Select)
                {
                    BeginMove(target);
                    return;
                }
            }
            if (Selected == null || Selected.Definition == null) return;
            if (Keybinds.Pressed(kb, KeyAction.Target)) ToggleTeslaTarget();
        }

        public int SellFamily()
        {
            return SellFamily(Selected);
        }

        /// <summary>Sell every turret of this one's kind. Returns the number sold.</summary>
        public int SellFamily(Buildable of)
        {
            if (of == null || of.Definition == null) return 0;
            if (policy == null || !policy.EditingAllowed) return 0;
            if (guide != null) { SetHint(BuildGuide.SellRefusal); return 0; }
            var kind = of.Definition.kind;
            Buildable aimed = flow != null && flow.Aiming != null ? flow.Aiming.Target : null;
            // The open aim is cancelled only when it belongs to the family being sold.
            if (aimed != null && aimed.Definition != null && aimed.Definition.kind == kind) flow.Cancel();
            DropReaim();
            Tool = BuildTool.Select;
            Selected = null;
            int sold = 0;
            foreach (var b in new List<Buildable>(BuildableSystem.Active))
            {
                if (b == null || b.Definition == null || b.Definition.kind != kind || ReferenceEquals(b, aimed)) continue;
                SellOne(b);
                sold++;
            }
            return sold;
        }

        public bool SpecialiseFamily(SpecKind spec)
        {
            return SpecialiseFamily(Selected, spec);
        }

        /// <summary>Give every turret of this kind the spec; if all already have it, turn it off for all.</summary>
        public bool SpecialiseFamily(Buildable of, SpecKind spec)
        {
            if (of == null || of.Definition == null || policy == null || !policy.EditingAllowed) return false;
            var kind = of.Definition.kind;
            if (spec == SpecKind.None || Specs.KindOf(spec) != kind) return false;
            if (!BuildRules.SpecAllows(spec, kind, policy.SpecUnlocked(spec)))
            {
                SetHint("");
                return false;
            }
            var family = new List<Buildable>();
            bool allHave = true;
            foreach (var b in BuildableSystem.Active)
            {
                if (b == null || b.Definition == null || b.Definition.kind != kind) continue;
                family.Add(b);
                if (b.Specialisation != spec) allHave = false;
            }
            // If every turret of the kind already has the spec, it is turned off for all.
            var to = allHave ? SpecKind.None : spec;
            bool changed = false;
            foreach (var b in family)
            {
                if (b.Specialisation == to) continue;
                b.Specialisation = to;
                Specialised?.Invoke(b);
                SpecNamed?.Invoke(b, TopOf(b), to);
                changed = true;
            }
            return changed;
        }

        private void SellOne(Buildable b)
        {
            // Selling is raised first, while the turret is still whole.
            Selling?.Invoke(b);
            BuildableSystem.Sold(b);
            // Destroy cannot be used outside play mode, hence DestroyImmediate there.
            if (Application.isPlaying) Destroy(b.gameObject);
            else DestroyImmediate(b.gameObject);
        }

        private void SetHint(string hint)
        {
            // An empty hint keeps the old text and timer but still raises Refused, as a quiet
            // refusal.
            if (!string.IsNullOrEmpty(hint))
            {
                PlaceHint = hint;
                // Unscaled time lets the hint run out while paused.
                placeHintUntil = Time.unscaledTime + 2f;
            }
            Refused?.Invoke(hint);
        }

        // ─────────────────────── Turret save / load ───────────────────────

        /// <summary>Every living turret as a saved placement.</summary>
        public static List<Placement> Snapshot()
        {
            var list = new List<Placement>();
            foreach (var b in BuildableSystem.Active)
            {
                if (b == null || b.Definition == null) continue;
                // Only nozzle 0's aim, cone and range are saved.
                list.Add(new Placement
                {
                    kind = b.Definition.kind,
                    position = b.transform.position,
                    spec = b.Specialisation,
                    aim = b.GetAim(0),
                    cone = b.GetCone(0),
                    range = b.GetRange(0),
                    teslaTarget = b.Targeting
                });
            }
            return list;
        }

        /// <summary>Re-place one saved turret. Returns the refusal, or null.</summary>
        public string Restore(Placement p)
        {
            if (policy == null || !policy.EditingAllowed) return Loc.T("build.not_build_phase");
            // Only kinds in this level's placeable list can be restored.
            var def = placeable.Find(d => d != null && d.kind == p.kind);
            if (def == null) return Loc.T("build.no_such_turret");
            if (KindLocked(p.kind)) return Loc.T("build.locked");
            // A spec for another kind, or one not open, is restored stock.
            SpecKind spec = p.spec != SpecKind.None && Specs.KindOf(p.spec) == p.kind && SpecOpen(p.spec) ? p.spec : SpecKind.None;
            string refused = Refusal(def, p.position, true, null, spec);
            if (refused != null) return refused;
            var b = TryPlace(def, spec, p.position);
            // Spot kinds restore a range, the rest a cone.
            if (BuildRules.PicksSpot(p.kind)) b.SetSpot(0, p.aim, p.range);
            else b.SetAim(0, p.aim, p.cone);
            if (p.kind == BuildableKind.Tesla) b.Targeting = p.teslaTarget;
            return null;
        }

        /// <summary>Show a notice in the hint line for a while.</summary>
        public void Notice(string text)
        {
            PlaceHint = text;
            // Four seconds, twice a refusal, and Refused is not raised.
            placeHintUntil = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// On restore, cone applies to aiming kinds and range to spot-picking kinds.
        /// </summary>
        public struct Placement
        {
            public BuildableKind kind;
            public Vector2 position;
            public SpecKind spec;
            public Vector2 aim;
            public float cone;
            public float range;
            public TeslaTarget teslaTarget;
        }

        /// <summary>
        /// There is one per stamp, index for index with stampsPlaced.
        /// </summary>
        private struct StampUndo
        {
            public int stroke;
            /// <summary>
            /// This is null once released.
            /// </summary>
            public TerrainErosionGpu.MaterialPatch patch;
            /// <summary>
            /// This is false once the patch is gone, or when none could be taken.
            /// </summary>
            public bool undoable;
        }
    }
}
