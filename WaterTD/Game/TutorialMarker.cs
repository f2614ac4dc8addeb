using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>One procedural corner-bracket ring plus a card the tutorial points with.</summary>
    public sealed class TutorialMarker
    {
        public const float PulseSeconds = 0.8f;
        public const float PulseGrow = 4f;
        public const float Pad = 3f;
        public const float CardGap = 4f;
        public const float EdgeMargin = 8f;
        /// <summary>One width for every card.</summary>
        public const float CardWidth = 320f;
        public const float CardPadX = 12f, TextWidth = 296f;
        /// <summary>Line spacing of the card's body and warning text.</summary>
        public const float BodyLineSpacing = 1.25f;
        public const int CardPadY = 12, CardSpacing = 8;
        public const float TitleAir = 3f;
        /// <summary>Card width and text width while the card docks above a bar, and the gap
        /// between the bar's top edge and the card.</summary>
        public const float DockWidth = 320f, DockTextWidth = 296f, DockGap = 32f;
        public const float ArrowInk = 1.1f, ArrowEdge = 1f;
        public const float ArrowHeadLength = 9f, ArrowHeadHalf = 6f, ArrowGap = 3f;
        public const float ArrowCornerInset = 16f, ArrowTuck = 3f, ArrowMinLength = 14f;
        public const float MinSize = 26f;
        public const int TexSize = 32, Arm = 12, Band = 4;
        public Action Next, Skip;
        public static string NextLabel { get { return Loc.T("tut.next"); } }
        /// <summary>What Next looks like: the primary button chrome.</summary>
        public const string NextChrome = "button_primary";
        /// <summary>What Skip looks like: the plain button chrome.</summary>
        public const string SkipChrome = "button";

        /// <summary>Timing of the arrow's grow-in and of the bracket landing after it.</summary>
        public const float ArrowWait = 0.12f, ArrowGrow = 0.28f, LandSeconds = 0.18f, LandGrow = 14f;

        public const float CompactWidth = 236f;
        public const float CompactPadX = 10f;
        public const float CompactLineSpacing = 1f;
        public const int CompactPadY = 8, CompactSpacing = 4;

        /// <summary>The narrowest strip a card beside its target may take.</summary>
        public const float MinBesideWidth = 200f;

        /// <summary>The least of a clipped world box that must stay visible.</summary>
        public const float MinSeen = 16f;

        RectTransform root, ringRt, cardRt, arrowRt;
        Image ringImg, alsoImg;
        RawImage arrowImg;
        Texture2D arrowTex;
        Color32[] arrowPx;
        /// <summary>
        /// arrowTo starts at int.MinValue so the first PlaceArrow always finds the endpoints
        /// changed and draws the texture.
        /// </summary>
        Vector2Int arrowFrom, arrowTo = new Vector2Int(int.MinValue, 0);
        Vector2 arrowAt;
        Func<RectTransform> dock;
        Button skipCorner;
        GameObject card, nextGo, skipGo;
        Button nextBtn, skipBtn;
        Text cardTitle, cardBody, cardWarn;
        RectTransform alsoRing;
        RectTransform canvasRt;
        Camera uiCam;
        RectTransform target;
        Vector3 worldPoint, worldMin, worldMax;
        Camera worldCam;
        float worldSize;
        Mode mode;
        bool avoidWorld;
        Vector3 avoidMin, avoidMax;
        RectTransform outsideRect;
        Rect outsideBox;
        bool hasOutside;
        float pulse;
        bool pulsing;
        bool centreDocks;
        bool noArrow;
        readonly List<RectTransform> avoidRects = new List<RectTransform>();
        readonly List<Rect> avoidBoxes = new List<Rect>();
        /// <summary>
        /// Fixed buffers reused every frame by ChooseCard.
        /// </summary>
        readonly Vector2[] candidates = new Vector2[8];
        readonly bool[] ok = new bool[8];
        static Sprite brackets;

        enum Mode { Rect, WorldPoint, WorldRect, Centre }

        /// <summary>
        /// Stays true while a Dismiss fade is still running.
        /// </summary>
        public bool Showing { get { return root != null && root.gameObject.activeSelf; } }

        /// <summary>Draw the marker above its siblings.</summary>
        public void Lift()
        {
            if (root != null) root.SetAsLastSibling();
        }

        public RectTransform CardRect { get { return cardRt; } }

        /// <summary>Build the brackets, the arrow, the card with its Next/Skip buttons and the
        /// corner Skip under <paramref name="canvas"/>; the marker starts hidden.</summary>
        public void Build(Transform canvas)
        {
            var host = canvas.GetComponentInParent<Canvas>();
            // Positions are measured in the root canvas's space even when the marker is built
            // under a nested child.
            canvasRt = host != null ? host.transform as RectTransform : canvas as RectTransform;
            uiCam = host != null && host.renderMode != RenderMode.ScreenSpaceOverlay
                ? host.worldCamera : null;
            var go = new GameObject("TutorialMarker", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            root = (RectTransform)go.transform;
            // Root has no size and sits at the target's centre; every child is placed relative to
            // it.
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = Vector2.zero;

            var ringGo = new GameObject("Brackets", typeof(RectTransform));
            ringGo.transform.SetParent(root, false);
            ringRt = (RectTransform)ringGo.transform;
            ringRt.anchorMin = ringRt.anchorMax = ringRt.pivot = new Vector2(0.5f, 0.5f);
            ringImg = ringGo.AddComponent<Image>();
            ringImg.sprite = Brackets();
            ringImg.type = Image.Type.Sliced;
            ringImg.pixelsPerUnitMultiplier = 1f;
            ringImg.raycastTarget = false;

            var alsoGo = new GameObject("BracketsToo", typeof(RectTransform));
            alsoGo.transform.SetParent(root, false);
            alsoRing = (RectTransform)alsoGo.transform;
            alsoRing.anchorMin = alsoRing.anchorMax = alsoRing.pivot = new Vector2(0.5f, 0.5f);
            alsoImg = alsoGo.AddComponent<Image>();
            alsoImg.sprite = ringImg.sprite;
            alsoImg.type = Image.Type.Sliced;
            alsoImg.pixelsPerUnitMultiplier = 1f;
            alsoImg.raycastTarget = false;
            alsoGo.SetActive(false);

            var arrowGo = new GameObject("Arrow", typeof(RectTransform));
            arrowGo.transform.SetParent(root, false);
            arrowRt = (RectTransform)arrowGo.transform;
            arrowRt.anchorMin = arrowRt.anchorMax = new Vector2(0.5f, 0.5f);
            arrowRt.pivot = Vector2.zero;
            arrowImg = arrowGo.AddComponent<RawImage>();
            arrowImg.raycastTarget = false;
            arrowGo.SetActive(false);

            var holder = new GameObject("CardHolder", typeof(RectTransform));
            holder.transform.SetParent(root, false);
            var holderRt = (RectTransform)holder.transform;
            holderRt.anchorMin = holderRt.anchorMax = holderRt.pivot = new Vector2(0.5f, 0.5f);
            // The holder sits at root's centre, so the card's anchoredPosition is its offset from
            // the target.
            holderRt.sizeDelta = Vector2.zero;

            card = HudSkin.Dialog(holder.transform, "Card", CardWidth);
            cardRt = (RectTransform)card.transform;
            cardRt.anchorMin = cardRt.anchorMax = cardRt.pivot = new Vector2(0.5f, 0.5f);
            var v = card.GetComponent<VerticalLayoutGroup>();
            v.padding = new RectOffset((int)CardPadX, (int)CardPadX, CardPadY, CardPadY);
            v.spacing = CardSpacing;

            cardTitle = HudSkin.Title(card.transform, "", 16);
            cardTitle.color = HudSkin.BlueInk;
            cardTitle.horizontalOverflow = HorizontalWrapMode.Wrap;

            cardBody = HudSkin.Label(card.transform, "", 16);
            cardBody.color = HudSkin.InkSoft;
            cardBody.alignment = TextAnchor.MiddleCenter;
            cardBody.horizontalOverflow = HorizontalWrapMode.Wrap;
            cardBody.lineSpacing = BodyLineSpacing;

            iconBody = new IconBody(card.transform);
            iconBody.Root.SetActive(false);

            cardWarn = HudSkin.Label(card.transform, "", 16);
            cardWarn.color = HudSkin.RedInk;
            cardWarn.lineSpacing = BodyLineSpacing;
            cardWarn.alignment = TextAnchor.MiddleCenter;
            cardWarn.horizontalOverflow = HorizontalWrapMode.Wrap;
            cardWarn.gameObject.SetActive(false);

            var planks = new GameObject("Planks", typeof(RectTransform));
            planks.transform.SetParent(card.transform, false);
            var row = planks.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 6f;
            row.childControlWidth = true;
            row.childForceExpandWidth = true;
            row.childControlHeight = true;
            row.childForceExpandHeight = false;
            row.childAlignment = TextAnchor.MiddleCenter;

            // The lambdas read Next and Skip at click time, so handlers can be set after Build.
            nextBtn = HudSkin.MenuButton(planks.transform, NextLabel, () => Next?.Invoke(), NextChrome, null, false);
            nextGo = nextBtn.gameObject;
            skipBtn = HudSkin.MenuButton(planks.transform, Tutorial.SkipLabel, () => Skip?.Invoke(), SkipChrome, null, false);
            skipGo = skipBtn.gameObject;

            // The corner Skip hangs off the canvas, not root, so it neither follows the target nor
            // hides with the marker, and the raycast pass below leaves it alone.
            skipCorner = HudSkin.MenuButton(canvas, Tutorial.SkipLabel, () => Skip?.Invoke(), SkipChrome, null, false);
            var cornerRt = (RectTransform)skipCorner.transform;
            cornerRt.anchorMin = cornerRt.anchorMax = cornerRt.pivot = new Vector2(0f, 1f);
            cornerRt.anchoredPosition = new Vector2(8f, -8f);
            cornerRt.sizeDelta = new Vector2(120f, 20f);
            skipCorner.gameObject.SetActive(false);

            // Nothing under root takes clicks except Next and Skip; the order of these three lines
            // matters.
            foreach (var g in root.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            foreach (var g in nextGo.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = true;
            foreach (var g in skipGo.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = true;
            root.gameObject.SetActive(false);
        }

        /// <summary>Show or hide the Skip button resting in the canvas corner.</summary>
        public void ShowSkip(bool on)
        {
            if (skipCorner == null) return;
            // SetActive is called only on a change.
            if (skipCorner.gameObject.activeSelf != on) skipCorner.gameObject.SetActive(on);
        }

        /// <summary>Hold the card above the bar <paramref name="bar"/> returns; null releases it.</summary>
        public void DockAbove(Func<RectTransform> bar)
        {
            dock = bar;
            // The width changes at once, even on a card already showing.
            if (cardRt != null) cardRt.sizeDelta = new Vector2(bar != null ? DockWidth : CardWidth, cardRt.sizeDelta.y);
        }
        public bool Docked { get { return dock != null; } }

        /// <summary>Text the player just triggered: shown in red in place of the body.</summary>
        string noteText;
        public void Note(string text)
        {
            // Empty text is treated as null, so clearing an already clear note does not rebuild
            // the layout.
            if (string.IsNullOrEmpty(text)) text = null;
            if (text == noteText) return;
            noteText = text;
            // While the card is hidden the note is only stored, and the next Show clears it.
            if (card == null || !card.activeSelf) return;
            WriteBody();
            LayoutRebuilder.ForceRebuildLayoutImmediate(cardRt);
        }
        /// <summary>Replace the body of the card that is showing.</summary>
        string bodyText;
        public void Body(string text)
        {
            bodyText = text;
            if (card == null || !card.activeSelf) return;
            WriteBody();
            LayoutRebuilder.ForceRebuildLayoutImmediate(cardRt);
        }
        /// <summary>The text the card is showing now; null when no body is visible.</summary>
        public string BodyShown
        {
            get
            {
                if (cardBody == null) return null;
                // With the text body hidden, a body counts as shown only when the icon art is up.
                if (!cardBody.gameObject.activeSelf)
                    return iconBody != null && iconBody.Root.activeSelf ? bodyText : null;
                return noteText ?? bodyText;
            }
        }

        /// <summary>Show the body -- as wrapped text or as icon art -- or the red note once one
        /// has been given, then the warning under it.</summary>
        IconBody iconBody;
        void WriteBody()
        {
            var show = noteText ?? bodyText;
            bool iconed = CardIcons.In(show);
            cardBody.gameObject.SetActive(!string.IsNullOrEmpty(show) && !iconed);
            iconBody.Root.SetActive(iconed);
            // Body ink is softer under a title and full ink when the body stands alone.
            var ink = cardTitle.gameObject.activeSelf ? HudSkin.InkSoft : HudSkin.Ink;
            cardBody.color = noteText != null ? HudSkin.RedInk : ink;
            if (iconed) iconBody.Set(show, TextWidthNow, ink);
            else SetWrapped(cardBody, CardIcons.Rich(show), 0f, TextWidthNow, compact);

            // The warning shows only while no note does.
            cardWarn.gameObject.SetActive(noteText == null && !string.IsNullOrEmpty(warnText));
            SetWrapped(cardWarn, warnText, 0f, TextWidthNow, compact);
        }
        string warnText;
        /// <summary>A red warning line for the next card; cleared on Hide.</summary>
        public void Warn(string text) { warnText = text; }

        /// <summary>A second target circled with the same brackets as the first; cleared on Hide.</summary>
        public void AlsoAt(RectTransform rect) { alsoTarget = rect; }

        /// <summary>The width the card's text wraps at.</summary>
        float TextWidthNow => dock != null ? DockTextWidth
            : besideWidth > 0 ? besideWidth - 2f * PadXNow : compact ? 216f : TextWidth;
        float PadXNow => compact ? CompactPadX : CardPadX;

        /// <summary>Show the next card narrower and tighter; reset on Hide.</summary>
        bool compact;
        public void Compact() { compact = true; }

        /// <summary>Let the next card widen into the strip right of its target; reset on Hide.</summary>
        bool besideRight;
        public void BesideRight() { besideRight = true; }

        void Tighten(bool on)
        {
            var v = card.GetComponent<VerticalLayoutGroup>();
            // Compact padding is two pixels less than CardPadX each side, which equals
            // CompactPadX.
            var pad = (int)(on ? CardPadX - 2f : CardPadX);
            v.padding = new RectOffset(pad, pad, on ? CompactPadY : CardPadY, on ? CompactPadY : CardPadY);
            v.spacing = on ? CompactSpacing : CardSpacing;
            var s = on ? CompactLineSpacing : BodyLineSpacing;
            cardBody.lineSpacing = s;
            cardWarn.lineSpacing = s;
        }

        /// <summary>The widest the card can be beside the target: the strip between its edge
        /// and the canvas edge, capped at the card width. Negative: too narrow a strip.</summary>
        public static float BesideWidth(float leftEdge, float halfWidth)
        {
            // Free strip right of leftEdge minus gap and margin, floored, less one pixel. E.g.
            // half 480, edge 250: 480 - 8 - 254 = 218, so 217; at edge 270 it is 197, under
            // MinBesideWidth, so -1.
            float strip = Mathf.Floor(halfWidth - EdgeMargin - (leftEdge + CardGap)) - 1f;
            return strip < MinBesideWidth ? -1f : Mathf.Min(CardWidth, strip);
        }

        /// <summary>Show on one UI control, fitted to its corners; null hides.</summary>
        public void PointAt(RectTransform rect, string title = null, string body = null,
            bool next = false, bool skip = false)
        {
            if (rect == null) { Hide(); return; }
            target = rect;
            mode = Mode.Rect;
            Show(title, body, next, skip);
        }

        /// <summary>Show on a 3D spot: the bracket and the card follow it on screen, clamped while
        /// off it. <paramref name="diameter"/> is the bracket, in canvas pixels.</summary>
        public void PointAtWorld(Vector3 point, Camera cam, float diameter,
            string title = null, string body = null, bool next = false, bool skip = false)
        {
            if (cam == null) { Hide(); return; }
            worldPoint = point;
            worldCam = cam;
            worldSize = diameter;
            mode = Mode.WorldPoint;
            target = null;
            Show(title, body, next, skip);
        }

        /// <summary>Show on a 3D rectangle: the bracket drawn around its visible screen box;
        /// when none of it is on the canvas the bracket hides.</summary>
        public void PointAtWorldRect(Vector3 min, Vector3 max, Camera cam,
            string title = null, string body = null, bool next = false, bool skip = false)
        {
            if (cam == null) { Hide(); return; }
            worldMin = min;
            worldMax = max;
            worldCam = cam;
            mode = Mode.WorldRect;
            target = null;
            Show(title, body, next, skip);
        }

        /// <summary>Show a card with nothing to point at: no bracket, just the card at the
        /// canvas centre.</summary>
        public void Card(string title, string body, bool next = false, bool skip = false, bool dressed = false)
        {
            mode = Mode.Centre;
            target = null;
            centreDocks = false;
            Show(title, body, next, skip, dressed);
        }

        /// <summary>A centre card without buttons that docks above the held bar.</summary>
        public void CardDocked(string body)
        {
            mode = Mode.Centre;
            target = null;
            centreDocks = true;
            Show(null, body, false, false);
        }

        /// <summary>Dress the card's two buttons with other labels and chrome.</summary>
        public void Planks(string nextLabel, string nextChrome, string skipLabel, string skipChrome, bool skipIsBack = false)
        {
            Dress(nextBtn, nextLabel, nextChrome, false);
            Dress(skipBtn, skipLabel, skipChrome, skipIsBack);
        }

        static void Dress(Button btn, string label, string chrome, bool back = false)
        {
            if (btn == null) return;
            var t = btn.GetComponentInChildren<Text>(true);
            if (t != null) t.text = label;
            HudSkin.SetChrome(btn, chrome);
            if (btn.TryGetComponent(out ButtonFeel f)) f.Back = back;
        }

        /// <summary>Shared tail of the Point* callers: arms the bracket and raises the card.
        /// <paramref name="dressed"/> keeps the button dressing the caller set with Planks.</summary>
        void Show(string title, string body, bool next, bool skip = false, bool dressed = false)
        {
            if (root == null) return;
            bool has = !string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(body);
            bool wasOff = !root.gameObject.activeSelf;
            // Restore the root's alpha if a Dismiss fade was still running.
            if (HudSkin.CancelLeave(root.gameObject)) HudSkin.FadeTo(HudSkin.FadeGroup(root.gameObject), 1f);
            root.gameObject.SetActive(true);
            bool sprung = !card.activeSelf;
            card.SetActive(has);
            besideWidth = -1f;
            // Beside sizing only applies to a text card on a UI rect that is not docked; far is
            // the right edge of the bracket, or of the outside box when that reaches further.
            if (has && besideRight && dock == null && mode == Mode.Rect && Measure(out var c, out var s))
            {
                MeasureAvoid();
                float far = c.x + RestSize(s).x * 0.5f;
                if (hasOutside) far = Mathf.Max(far, outsideBox.xMax);
                besideWidth = BesideWidth(far, canvasRt.rect.width * 0.5f);
                if (compact && besideWidth > CompactWidth) besideWidth = CompactWidth;
            }
            // While docked the width stays as DockAbove set it.
            if (dock == null) cardRt.sizeDelta = new Vector2(besideWidth > 0 ? besideWidth : (compact ? CompactWidth : CardWidth), cardRt.sizeDelta.y);
            // Padding and spacing are reapplied every Show because compact resets on Hide.
            Tighten(compact);
            // The card lands only when the marker was off or the card was hidden; a card already
            // up just moves.
            bool settle = has && (wasOff || sprung);
            if (has)
            {
                nextGo.SetActive(next);
                skipGo.SetActive(skip);
                // The button row is dropped only for a compact card without buttons; a full card
                // keeps its height.
                nextGo.transform.parent.gameObject.SetActive(next || skip || !compact);
                // Without dressed, each Show restores the default labels and chrome over whatever
                // Planks set.
                if (!dressed) { Dress(nextBtn, NextLabel, NextChrome); Dress(skipBtn, Tutorial.SkipLabel, SkipChrome); }
                // The title must be active before WriteBody, which picks the body ink from it, and
                // before SetWrapped, which skips inactive text.
                cardTitle.gameObject.SetActive(!string.IsNullOrEmpty(title));
                SetWrapped(cardTitle, title, TitleAir, TextWidthNow);
                // A note or body given while the card was hidden is replaced here; only text given
                // after Show survives.
                bodyText = body; noteText = null;
                WriteBody();
                // Rebuild now so cardRt.rect.size is current when Tick places the card and arrow
                // later in this call.
                LayoutRebuilder.ForceRebuildLayoutImmediate(cardRt);
            }
            // Clearing sided makes the first Tick of this Show choose a side afresh instead of
            // reusing the last step's offset.
            sided = false;
            // int.MinValue never equals a rounded endpoint, so the next PlaceArrow always redraws
            // the texture.
            arrowTo = new Vector2Int(int.MinValue, 0);
            settleUntil = -1f;
            shownAt = VisualClock.Now;
            Pulse();
            // Tick runs before the settle window opens, so settleUntil is still -1 and PutCard
            // snaps the card to its pose; the landing set up just below then animates into that
            // pose.
            Tick();

            // A card that just appeared lands into the pose Tick placed it at; settleUntil
            // keeps PutCard from snapping it there meanwhile.
            if (settle)
            {
                settleUntil = VisualClock.Now + LandSeconds;
                HudSkin.Settle(card, true);
            }
        }

        /// <summary>Set a text and reserve the height of the lines it wraps to at
        /// <paramref name="width"/>; <paramref name="exact"/> takes the laid-out line count as is.</summary>
        public static void SetWrapped(Text t, string text, float air = 0, float width = TextWidth, bool exact = false)
        {
            // Inactive text is left untouched, text included, so callers activate first.
            if (t == null || !t.gameObject.activeSelf) return;
            t.text = text ?? "";
            var layout = t.GetComponent<LayoutElement>();
            // Without a LayoutElement the text is set but no height is reserved.
            if (layout == null) return;
            // Rough line count from the single-line width over 95% of the wrap width; this leaves
            // room for words that wrap before the line is full. E.g. 600 px of text at width 296
            // gives ceil(600 / 281.2) = 3.
            int worst = Mathf.Max(1, Mathf.CeilToInt(t.preferredWidth / (width * 0.95f)));
            if (!string.IsNullOrEmpty(t.text))
            {
                // The lines the text takes when laid out at the width it will have.
                var gen = t.cachedTextGeneratorForLayout;
                gen.Populate(t.text, t.GetGenerationSettings(new Vector2(width, 0)));
                if (gen.lineCount > 0)
                    worst = exact ? gen.lineCount : Mathf.Max(worst, gen.lineCount);
            }
            // Height = one glyph band plus one rounded line step per extra line plus air; at font
            // 16 and spacing 1.25 each extra line adds 20.
            layout.minHeight = layout.preferredHeight =
                HudSkin.GlyphBand(t.fontSize) + (worst - 1) * Mathf.Round(t.fontSize * t.lineSpacing) + air;
        }

        /// <summary>
        /// Scratch shared by every marker; each use fills all four entries before reading.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];

        /// <summary>UI rects the card must stand clear of; cleared on Hide.</summary>
        public void Avoid(params RectTransform[] rects)
        {
            avoidRects.Clear();
            if (rects == null) return;
            // Replaces the previous list; null entries are skipped.
            foreach (var r in rects) if (r != null) avoidRects.Add(r);
        }

        /// <summary>A 3D box, seen through the world camera, the card must stand clear of.</summary>
        public void AvoidWorld(Vector3 min, Vector3 max)
        {
            // ClearAvoid releases this too, so it lasts one step.
            avoidWorld = true;
            avoidMin = min;
            avoidMax = max;
        }

        /// <summary>A rect the card must be placed outside of; cleared on Hide.</summary>
        public void Outside(RectTransform rect)
        {
            outsideRect = rect;
        }

        /// <summary>Draw no arrow for this step. Reset on Hide.</summary>
        public void Arrowless() { noArrow = true; }

        /// <summary>Release every per-step option Show and the Point* callers use.</summary>
        void ClearAvoid()
        {
            avoidRects.Clear();
            avoidWorld = false;
            outsideRect = null;
            noArrow = false;
            besideRight = false;
            compact = false;
            warnText = null;
            alsoTarget = null;
            if (alsoRing != null) alsoRing.gameObject.SetActive(false);
        }

        /// <summary>Release the target and hide at once; safe before the root is built.</summary>
        public void Hide()
        {
            ClearAvoid();
            target = null;
            sided = false;
            if (root == null) return;
            // Cancel any running fade so the next Show starts opaque.
            if (card != null) HudSkin.CancelLeave(card);
            if (HudSkin.CancelLeave(root.gameObject)) HudSkin.FadeTo(HudSkin.FadeGroup(root.gameObject), 1f);
            root.gameObject.SetActive(false);
        }

        /// <summary>Fade the marker out instead of hiding it at once. No-op on a marker
        /// already off or already leaving.</summary>
        public void Dismiss()
        {
            if (root == null || !root.gameObject.activeSelf) return;
            if (HudSkin.Leaving(root.gameObject)) return;
            // The per-step options and the target are released only when the fade ends.
            HudSkin.Leave(root.gameObject, () => { ClearAvoid(); target = null; }, ArrowWait, 0);
        }

        /// <summary>Follow the target every frame; hides while it cannot be measured.</summary>
        public void Tick()
        {
            if (!Showing) return;

            // Mode.Centre is the card alone: no bracket, no arrow.
            if (mode == Mode.Centre)
            {
                if (ringRt.gameObject.activeSelf) ringRt.gameObject.SetActive(false);
                root.anchoredPosition = Vector2.zero;
                ShowArrow(false);
                if (!card.activeSelf) return;
                // A docked centre card sits above the bar; otherwise cardAt is zeroed so CardAt
                // reports the centre.
                if (centreDocks && dock != null) PlaceDocked(Vector2.zero);
                else
                {
                    cardAt = Vector2.zero;
                    PutCard(Vector2.zero);
                }
                return;
            }

            // An unmeasurable target hides the marker and drops the step's options.
            if (!Measure(out var target, out var rest)) { Hide(); return; }
            var half = canvasRt.rect.size * 0.5f;
            // onScreen uses the unclipped centre; PlaceCard compares it with the last frame to
            // decide on a new side.
            bool onScreen = OnCanvas(target, half);
            bool clipped = false;

            // A 3D rectangle is bracketed around its visible part; a point off the canvas
            // is clamped below.
            if (mode == Mode.WorldRect)
            {
                // The bracket follows only the visible part of a world rect; too little visible
                // counts as clipped.
                if (ClipToCanvas(target, rest, half, out var seen, out var seenSize))
                { target = seen; rest = seenSize; }
                else clipped = true;
            }
            else if (mode == Mode.WorldPoint && !OnCanvas(target, half - new Vector2(8, 8))) clipped = true;
            // A clipped target shows no bracket; the card still shows.
            if (ringRt.gameObject.activeSelf == clipped) ringRt.gameObject.SetActive(!clipped);
            var ringRest = RestSize(rest);
            // While the ring lands it is drawn larger and hidden until the arrow has grown in.
            float grown = Landing(out bool done);
            ringRt.sizeDelta = ringRest + new Vector2(pulse + grown, pulse + grown);
            ringImg.enabled = done;
            alsoImg.enabled = done;

            // A docked card whose target is clipped points at the canvas edge instead: root moves
            // to where the line from card to target meets the edge, 9 px in, and the arrow aims at
            // that point.
            if (clipped && dock != null && card.activeSelf && !noArrow)
            {
                // cardAt must be fresh before EdgePoint uses it.
                UpdateDockedAt();
                var at = EdgePoint(cardAt, target, half, 9f);
                root.anchoredPosition = at;
                PlaceSecondBrackets(at);
                PlaceDocked(at);
                PlaceArrow(at, Vector2.zero);
                return;
            }
            if (mode == Mode.WorldPoint || clipped)
            {
                // Keep the whole ring plus margin on the canvas; e.g. half width 480 and a 40 px
                // ring clamp x to ±452.
                var keep = ringRest * 0.5f + new Vector2(EdgeMargin, EdgeMargin);
                target.x = Mathf.Clamp(target.x, -half.x + keep.x, half.x - keep.x);
                target.y = Mathf.Clamp(target.y, -half.y + keep.y, half.y - keep.y);
            }
            root.anchoredPosition = target;
            PlaceSecondBrackets(target);
            if (!card.activeSelf) { ShowArrow(false); return; }
            if (dock != null)
            {
                PlaceDocked(target);
                // The arrow stops at the ring plus CardGap and Pad on each side, not at the target
                // itself.
                PlaceArrow(target, ringRest + new Vector2(CardGap, CardGap) + 2f * new Vector2(Pad, Pad));
                return;
            }
            PlaceCard(target, ringRest, half, onScreen);
            // An undocked card beside its target draws no arrow.
            ShowArrow(false);
        }

        /// <summary>Brackets around the second target while it is live and measurable.</summary>
        RectTransform alsoTarget;
        void PlaceSecondBrackets(Vector2 centre)
        {
            bool on = alsoTarget != null && alsoTarget.gameObject.activeInHierarchy;
            if (on)
            {
                alsoTarget.GetWorldCorners(corners);
                on = Span(false, out var at, out var size);
                if (on)
                {
                    var grown = Landing(out _);
                    // alsoRing is a child of root, so its position is relative to the main
                    // bracket's centre.
                    alsoRing.anchoredPosition = at - centre;
                    alsoRing.sizeDelta = RestSize(size) + new Vector2(pulse + grown, pulse + grown);
                }
            }
            if (alsoRing.gameObject.activeSelf != on) alsoRing.gameObject.SetActive(on);
        }

        /// <summary>Grow-in of the arrow: 0 until ArrowWait, then eased to 1 over ArrowGrow.</summary>
        public static float ArrowGrown(float age)
        {
            // Quadratic ease-out; e.g. age 0.26 gives f = 0.5 and 0.75 grown, and age 0.40 or more
            // gives 1.
            float f = Mathf.Clamp01((age - ArrowWait) / ArrowGrow);
            return 1f - (1f - f) * (1f - f);
        }

        void ShowArrow(bool on)
        {
            if (arrowRt != null && arrowRt.gameObject.activeSelf != on) arrowRt.gameObject.SetActive(on);
        }

        /// <summary>Draw the arrow from the card to the box of size <paramref name="reach"/>
        /// around <paramref name="centre"/>, growing in after the card shows.</summary>
        void PlaceArrow(Vector2 centre, Vector2 reach)
        {
            var cardSize = cardRt.rect.size;
            // The card's offset is local to root, so adding centre gives the card box in canvas
            // space like the target box.
            var cardBox = new Rect(centre + cardRt.anchoredPosition - cardSize * 0.5f, cardSize);
            var targetBox = new Rect(centre - reach * 0.5f, reach);
            if (noArrow || !ArrowEnds(cardBox, targetBox, out var from, out var to))
            { ShowArrow(false); return; }
            float grown = ArrowGrown(VisualClock.Now - shownAt);
            if (grown < 1f)
            {
                to = Vector2.Lerp(from, to, grown);
                // While growing, a run shorter than 13 px is hidden instead of drawn as a stub.
                if ((to - from).magnitude < ArrowCornerInset - ArrowTuck)
                { ShowArrow(false); return; }
            }
            var af = new Vector2Int(Mathf.RoundToInt(from.x), Mathf.RoundToInt(from.y));
            var at = new Vector2Int(Mathf.RoundToInt(to.x), Mathf.RoundToInt(to.y));
            // The texture is redrawn and uploaded only when a rounded endpoint moves.
            if (af != arrowFrom || at != arrowTo) { DrawArrow(af, at); arrowFrom = af; arrowTo = at; }
            // arrowAt is the texture's bottom-left in canvas space; the pivot is zero, so it lands
            // there once made relative to root.
            arrowRt.anchoredPosition = arrowAt - centre;
            ShowArrow(true);
        }

        /// <summary>The arrow's run: it starts on the card side nearest the target and ends at
        /// the target's nearest point. False when card and target overlap or the run would be
        /// shorter than ArrowMinLength.</summary>
        public static bool ArrowEnds(Rect card, Rect target, out Vector2 from, out Vector2 to)
        {
            from = to = default;
            // Overlapping boxes have no space between them for an arrow.
            if (card.Overlaps(target)) return false;
            // The anchor is the overlap of the facing sides, kept clear of the card's corners.
            float x = Facing(card.xMin + ArrowCornerInset, card.xMax - ArrowCornerInset, target.xMin, target.xMax);
            float y = Facing(card.yMin + ArrowCornerInset, card.yMax - ArrowCornerInset, target.yMin, target.yMax);
            float dx = Mathf.Max(target.xMin - card.xMax, card.xMin - target.xMax, 0f);
            // When the vertical gap is at least the horizontal one, the arrow leaves through the
            // top or bottom side, ArrowGap inside it; otherwise through the left or right side.
            if (Mathf.Max(target.yMin - card.yMax, card.yMin - target.yMax, 0f) >= dx)
                y = target.center.y > card.center.y ? card.yMax - ArrowGap : card.yMin + ArrowGap;
            else
                x = target.center.x > card.center.x ? card.xMax - ArrowGap : card.xMin + ArrowGap;
            from = new Vector2(x, y);
            // The tip is the point of the target box nearest the start.
            to = new Vector2(Mathf.Clamp(from.x, target.xMin, target.xMax), Mathf.Clamp(from.y, target.yMin, target.yMax));
            // The run less ArrowGap must reach ArrowMinLength, 14 px.
            return (to - from).magnitude - ArrowGap >= ArrowMinLength;
        }

        /// <summary>Where <paramref name="lo"/>..<paramref name="hi"/> faces the span
        /// <paramref name="a"/>..<paramref name="b"/>: their overlap's midpoint,
        /// or failing that the end nearer the span.</summary>
        static float Facing(float lo, float hi, float a, float b)
        {
            // A side shorter than both insets collapses to its middle.
            if (hi < lo) lo = hi = (lo + hi) * 0.5f;
            float low = Mathf.Max(lo, a), high = Mathf.Min(hi, b);
            if (low <= high) return (low + high) * 0.5f;
            // With no overlap the end nearer the span is taken; e.g. lo 10, hi 50 against 60..80
            // gives 50.
            return b < lo ? lo : hi;
        }

        /// <summary>Redraw the arrow texture for a run from <paramref name="a"/> to
        /// <paramref name="b"/>, sized up to whole TexSize blocks.</summary>
        void DrawArrow(Vector2Int a, Vector2Int b)
        {
            // Padding by the head length keeps the head and its edge inside the texture at either
            // end.
            int pad = Mathf.CeilToInt(ArrowHeadLength);
            int gx = Mathf.Min(a.x, b.x) - pad, gy = Mathf.Min(a.y, b.y) - pad;
            int w = Mathf.Abs(a.x - b.x) + 2 * pad, h = Mathf.Abs(a.y - b.y) + 2 * pad;
            // Sizes round up to whole 32 px blocks, so small moves often reuse the texture
            // unchanged; e.g. 100 becomes 128.
            int texW = (w + TexSize - 1) / TexSize * TexSize, texH = (h + TexSize - 1) / TexSize * TexSize;
            if (arrowTex == null)
            {
                arrowTex = new Texture2D(texW, texH, TextureFormat.RGBA32, false)
                { name = "TutorialArrow", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
                arrowImg.texture = arrowTex;
            }
            else if (arrowTex.width != texW || arrowTex.height != texH) arrowTex.Reinitialize(texW, texH);
            // The buffer must be cleared, because edge pixels are painted only where alpha is
            // still 0.
            if (arrowPx == null || arrowPx.Length != texW * texH) arrowPx = new Color32[texW * texH];
            else Array.Clear(arrowPx, 0, arrowPx.Length);
            ArrowPixels(arrowPx, texW, texH,
                new Vector2(a.x - gx, a.y - gy), new Vector2(b.x - gx, b.y - gy),
                HudSkin.BlueInk, HudSkin.Recess);
            arrowTex.SetPixels32(arrowPx);
            arrowTex.Apply();
            arrowAt = new Vector2(gx, gy);
            arrowRt.sizeDelta = new Vector2(texW, texH);
        }

        /// <summary>Paint one arrow into an RGBA32 buffer, rows bottom-up: the shaft and the
        /// head in ink, an edge around both only where nothing is painted yet.</summary>
        public static void ArrowPixels(Color32[] px, int w, int h, Vector2 a, Vector2 b, Color32 ink, Color32 edge)
        {
            var delta = b - a;
            float len = delta.magnitude;
            // Runs under a pixel draw nothing.
            if (len < 1f) return;
            var dir = delta / len;
            var cross = new Vector2(-dir.y, dir.x);
            // The head is capped at the run length, so its base never passes behind the start.
            float headLen = Mathf.Min(ArrowHeadLength, len);
            var baseC = b - dir * headLen;
            Vector2 left = baseC + cross * ArrowHeadHalf, right = baseC - cross * ArrowHeadHalf;
            float stroke = ArrowInk + ArrowEdge;

            // The shaft: walk the segment and test the pixels around each step.
            int steps = Mathf.CeilToInt((baseC - a).magnitude) + 1;
            // Scan radius: ceil(2.1) + 1 = 4 pixels around each sample.
            int strokePad = Mathf.CeilToInt(stroke) + 1;
            for (int s = 0; s <= steps; s++)
            {
                var at = Vector2.Lerp(a, baseC, (float)s / steps);
                int cx = Mathf.FloorToInt(at.x), cy = Mathf.FloorToInt(at.y);
                for (int y = cy - strokePad; y <= cy + strokePad; y++) for (int x = cx - strokePad; x <= cx + strokePad; x++)
                {
                    if (x < 0 || y < 0 || x >= w || y >= h) continue;
                    float d = SegmentDistance(new Vector2(x + .5f, y + .5f), a, baseC);
                    // Within 1.1 px of the shaft is ink, within 2.1 px is edge.
                    Paint(px, y * w + x, d <= ArrowInk ? 2 : d <= stroke ? 1 : 0, ink, edge);
                }
            }

            // The head, full colour inside the triangle, the edge around it.
            int minX = Mathf.FloorToInt(Mathf.Min(b.x, Mathf.Min(left.x, right.x)) - stroke) - 1;
            int maxX = Mathf.CeilToInt(Mathf.Max(b.x, Mathf.Max(left.x, right.x)) + stroke) + 1;
            int minY = Mathf.FloorToInt(Mathf.Min(b.y, Mathf.Min(left.y, right.y)) - stroke) - 1;
            int maxY = Mathf.CeilToInt(Mathf.Max(b.y, Mathf.Max(left.y, right.y)) + stroke) + 1;
            for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
            {
                if (x < 0 || y < 0 || x >= w || y >= h) continue;
                var p = new Vector2(x + .5f, y + .5f);
                if (InTriangle(p, b, left, right)) { Paint(px, y * w + x, 2, ink, edge); continue; }
                var d = Mathf.Min(SegmentDistance(p, b, left), Mathf.Min(SegmentDistance(p, left, right), SegmentDistance(p, right, b)));
                if (d <= ArrowEdge) Paint(px, y * w + x, 1, ink, edge);
            }
        }

        /// <summary>Level 2 paints ink, level 1 paints the edge on a still empty pixel.</summary>
        static void Paint(Color32[] px, int i, int level, Color32 ink, Color32 edge)
        {
            // Ink always wins, and edge never covers a painted pixel, so drawing order does not
            // matter.
            if (level == 2) px[i] = ink;
            else if (level == 1 && px[i].a == 0) px[i] = edge;
        }

        /// <summary>Distance from a point to a segment.</summary>
        static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var e = b - a;
            // A zero-length segment measures distance to its start.
            float t = e.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, e) / e.sqrMagnitude) : 0f;
            return (p - (a + e * t)).magnitude;
        }

        static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(b - a, p - a), d2 = Cross(c - b, p - b), d3 = Cross(a - c, p - c);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            // Sign test that works for either winding; points on an edge count as inside.
            return !(neg && pos);
        }

        static float Cross(Vector2 u, Vector2 v) { return u.x * v.y - u.y * v.x; }

        /// <summary>Where the card stands, in canvas space, and its offset from the target.</summary>
        Vector2 cardAt, cardOffset;
        bool sided, targetWasOn;

        void PlaceDocked(Vector2 centre)
        {
            UpdateDockedAt();
            // Docked placement counts as sided.
            sided = true;
            PutCard(cardAt - centre);
        }

        void UpdateDockedAt()
        {
            var bar = dock != null ? dock() : null;
            if (bar == null || !bar.gameObject.activeInHierarchy) return;
            bar.GetWorldCorners(corners);
            // A missing, inactive or unmeasurable bar leaves the card where it last stood.
            if (Span(false, out var at, out var size))
                cardAt = DockedAt(at, size, cardRt.rect.size);
        }

        /// <summary>The part of a box that is on the canvas, inset from its edge. False when
        /// less than MinSeen of it shows.</summary>
        public static bool ClipToCanvas(Vector2 centre, Vector2 size, Vector2 half, out Vector2 seenAt, out Vector2 seenSize)
        {
            // Boxes are clipped 11 px inside the canvas edge.
            var box = half - new Vector2(11f, 11f);
            var min = Vector2.Max(centre - size * 0.5f, -box);
            var max = Vector2.Min(centre + size * 0.5f, box);
            seenSize = max - min;
            seenAt = (min + max) * 0.5f;
            // At least MinSeen, or the whole box when smaller, must show on each axis; the .001
            // absorbs float error. E.g. half (480, 270) and a 40 px box at x 470 keeps 19 px from
            // 450 to 469.
            return seenSize.x >= Mathf.Min(MinSeen, size.x) - .001f && seenSize.y >= Mathf.Min(MinSeen, size.y) - .001f
                && seenSize.x > 0f && seenSize.y > 0f;
        }

        /// <summary>Walk from <paramref name="from"/> toward <paramref name="to"/> and stop
        /// where the ray meets the canvas edge, inset by <paramref name="inset"/>.</summary>
        public static Vector2 EdgePoint(Vector2 from, Vector2 to, Vector2 half, float inset)
        {
            var box = half - new Vector2(inset, inset);
            var delta = to - from;
            // t starts at 1, so a target inside the box is returned as is; a negative t, with from
            // already outside, stays at from.
            float t = 1f;
            if (delta.x > 0.0001f) t = Mathf.Min(t, (box.x - from.x) / delta.x);
            else if (delta.x < -0.0001f) t = Mathf.Min(t, (-box.x - from.x) / delta.x);
            if (delta.y > 0.0001f) t = Mathf.Min(t, (box.y - from.y) / delta.y);
            else if (delta.y < -0.0001f) t = Mathf.Min(t, (-box.y - from.y) / delta.y);
            // E.g. from (0, 0) toward (1000, 0) with half width 480 and inset 9 stops at (471, 0).
            return from + delta * Mathf.Max(0f, t);
        }

        /// <summary>The card's centre for a dock below it: the dock's top edge plus the
        /// gap plus half the card.</summary>
        public static Vector2 DockedAt(Vector2 barCentre, Vector2 barSize, Vector2 cardSize)
            => new Vector2(barCentre.x, barCentre.y + barSize.y * 0.5f + DockGap + cardSize.y * 0.5f);

        /// <summary>The bracket box for a target: its own size plus a margin, never below
        /// MinSize.</summary>
        public static Vector2 RestSize(Vector2 target) =>
            new Vector2(Mathf.Max(target.x + 6f, MinSize), Mathf.Max(target.y + 6f, MinSize));

        /// <summary>The ring's pulse in canvas pixels.</summary>
        public float Breath { get => pulse; set => pulse = value; }

        public Vector2 CardAt { get { return cardAt; } }

        public Vector2 BracketSize { get { return ringRt != null ? ringRt.sizeDelta : Vector2.zero; } }

        static bool OnCanvas(Vector2 p, Vector2 half)
        {
            return Mathf.Abs(p.x) <= half.x && Mathf.Abs(p.y) <= half.y;
        }

        /// <summary>Place the card beside the target, keeping the side it took until it no
        /// longer fits or covers something.</summary>
        void PlaceCard(Vector2 centre, Vector2 rest, Vector2 half, bool onScreen)
        {
            var cardHalf = cardRt.rect.size * 0.5f;
            var keep = half - new Vector2(EdgeMargin, EdgeMargin) - cardHalf;
            MeasureAvoid();
            bool world = mode == Mode.WorldPoint || mode == Mode.WorldRect;
            // A UI target keeps the card's offset and carries it along; a world target leaves the
            // card where it stood until a reanchor.
            if (sided && !world) cardAt = centre + cardOffset;
            if (!sided || Reanchor(targetWasOn, onScreen, cardAt, cardHalf, keep, new Rect(centre - rest * 0.5f, rest), avoidBoxes))
            {
                cardAt = ChooseCard(centre, rest, cardHalf, keep);
                cardOffset = cardAt - centre;
                sided = true;
            }
            // Remembered so the next frame can reanchor when the target crosses the canvas edge.
            targetWasOn = onScreen;
            PutCard(cardAt - centre);
        }

        void PutCard(Vector2 local)
        {
            HudSkin.SetRest(cardRt, local);
            // During a landing only the rest pose is updated; the settle moves the card there.
            if (VisualClock.Now >= settleUntil) cardRt.anchoredPosition = local;
        }

        /// <summary>Whether the card must choose its place anew: the target came on or went off
        /// the canvas, the card left the canvas, or it covers the target or an avoided box.</summary>
        public static bool Reanchor(bool targetWasOn, bool targetOn, Vector2 cardAt, Vector2 cardHalf, Vector2 keep, Rect target, IReadOnlyList<Rect> avoid)
        {
            if (targetWasOn != targetOn) return true;
            // Half a pixel of slack keeps a card placed exactly at the limit from reanchoring
            // every frame.
            if (Mathf.Abs(cardAt.x) > keep.x + 0.5f || Mathf.Abs(cardAt.y) > keep.y + 0.5f) return true;
            if (Overlaps(cardAt, cardHalf, target)) return true;
            if (avoid != null)
                foreach (var box in avoid) if (Overlaps(cardAt, cardHalf, box)) return true;
            return false;
        }

        /// <summary>Right, left, above, below, then the same sides slid onto the canvas: the
        /// first that fits and covers nothing, else under the avoided boxes, else the first
        /// that fits.</summary>
        Vector2 ChooseCard(Vector2 centre, Vector2 rest, Vector2 cardHalf, Vector2 keep)
        {
            float dx = rest.x * 0.5f + CardGap + cardHalf.x;
            float dy = rest.y * 0.5f + CardGap + cardHalf.y;
            var right = new Vector2(centre.x + dx, centre.y);
            var left = new Vector2(centre.x - dx, centre.y);
            var above = new Vector2(centre.x, centre.y + dy);
            var below = new Vector2(centre.x, centre.y - dy);
            if (hasOutside)
            {
                // With an outside rect, each side is pushed past that rect as well as past the
                // bracket.
                right.x = Mathf.Max(right.x, outsideBox.xMax + CardGap + cardHalf.x);
                left.x = Mathf.Min(left.x, outsideBox.xMin - CardGap - cardHalf.x);
                above.y = Mathf.Max(above.y, outsideBox.yMax + CardGap + cardHalf.y);
                below.y = Mathf.Min(below.y, outsideBox.yMin - CardGap - cardHalf.y);
            }
            float slideX = Mathf.Clamp(centre.x, -keep.x, keep.x);
            float slideY = Mathf.Clamp(centre.y, -keep.y, keep.y);
            candidates[0] = right; ok[0] = Fits(right, keep);
            candidates[1] = left; ok[1] = Fits(left, keep);
            candidates[2] = above; ok[2] = Fits(above, keep);
            candidates[3] = below; ok[3] = Fits(below, keep);
            // Slid candidates are clamped on the slid axis, so only the other axis needs checking.
            candidates[4] = new Vector2(slideX, above.y); ok[4] = above.y <= keep.y;
            candidates[5] = new Vector2(slideX, below.y); ok[5] = below.y >= -keep.y;
            candidates[6] = new Vector2(right.x, slideY); ok[6] = right.x <= keep.x;
            candidates[7] = new Vector2(left.x, slideY); ok[7] = left.x >= -keep.x;
            int pick = -1;
            // The first pass, skipping covered places, runs only when there are boxes to avoid.
            if (avoidBoxes.Count > 0)
                for (int k = 0; k < candidates.Length && pick < 0; k++)
                    if (ok[k] && !Covers(candidates[k], cardHalf)) pick = k;
            if (pick < 0 && avoidBoxes.Count > 0 && UnderAvoided(centre, rest, cardHalf, keep, slideX, avoidBoxes, out var under))
                return under;
            for (int k = 0; k < candidates.Length && pick < 0; k++)
                if (ok[k]) pick = k;
            // When nothing fits, the left side slid vertically is used as it is.
            return pick < 0 ? candidates[7] : candidates[pick];
        }

        /// <summary>A place just below the lowest avoided box, when that stays on the canvas and
        /// covers neither the target nor any box.</summary>
        public static bool UnderAvoided(Vector2 centre, Vector2 grown, Vector2 cardHalf, Vector2 keep, float slideX, IReadOnlyList<Rect> boxes, out Vector2 at)
        {
            at = default;
            if (boxes == null || boxes.Count == 0) return false;
            float lowest = float.MaxValue;
            foreach (var box in boxes) lowest = Mathf.Min(lowest, box.yMin);
            // Centred at slideX, CardGap below the lowest box's bottom edge.
            at = new Vector2(slideX, lowest - CardGap - cardHalf.y);
            if (at.y < -keep.y) return false;
            if (Overlaps(at, cardHalf, new Rect(centre - grown * 0.5f, grown))) return false;
            foreach (var box in boxes) if (Overlaps(at, cardHalf, box)) return false;
            return true;
        }

        /// <summary>Measure the outside rect, the corner Skip, the avoided rects and the avoided
        /// world box into canvas space.</summary>
        void MeasureAvoid()
        {
            avoidBoxes.Clear();
            hasOutside = false;
            if (outsideRect != null && outsideRect.gameObject.activeInHierarchy)
            {
                outsideRect.GetWorldCorners(corners);
                if (Span(false, out var at, out var size))
                {
                    outsideBox = new Rect(at - size * 0.5f, size);
                    hasOutside = true;
                }
            }
            // The corner Skip is always avoided while it shows.
            if (skipCorner != null && skipCorner.gameObject.activeInHierarchy)
            {
                ((RectTransform)skipCorner.transform).GetWorldCorners(corners);
                if (Span(false, out var at, out var size)) avoidBoxes.Add(new Rect(at - size * 0.5f, size));
            }
            foreach (var r in avoidRects)
            {
                if (r == null || !r.gameObject.activeInHierarchy) continue;
                r.GetWorldCorners(corners);
                if (Span(false, out var at, out var size)) avoidBoxes.Add(new Rect(at - size * 0.5f, size));
            }
            if (avoidWorld && worldCam != null)
            {
                // The world box is taken on the z = 0 plane; the z values of min and max are
                // ignored.
                corners[0] = new Vector3(avoidMin.x, avoidMin.y, 0f);
                corners[1] = new Vector3(avoidMin.x, avoidMax.y, 0f);
                corners[2] = new Vector3(avoidMax.x, avoidMax.y, 0f);
                corners[3] = new Vector3(avoidMax.x, avoidMin.y, 0f);
                if (Span(true, out var at, out var size)) avoidBoxes.Add(new Rect(at - size * 0.5f, size));
            }
        }

        public static bool Overlaps(Vector2 at, Vector2 cardHalf, Rect box)
        {
            // Strict comparisons: boxes that only touch do not overlap.
            return Mathf.Abs(at.x - box.center.x) < cardHalf.x + box.width * 0.5f
                && Mathf.Abs(at.y - box.center.y) < cardHalf.y + box.height * 0.5f;
        }

        bool Covers(Vector2 at, Vector2 cardHalf)
        {
            foreach (var box in avoidBoxes) if (Overlaps(at, cardHalf, box)) return true;
            return false;
        }

        static bool Fits(Vector2 at, Vector2 keep)
        {
            return Mathf.Abs(at.x) <= keep.x && Mathf.Abs(at.y) <= keep.y;
        }

        /// <summary>The centre and size the bracket should fit, in canvas space. False while
        /// the target cannot be measured.</summary>
        bool Measure(out Vector2 centre, out Vector2 size)
        {
            centre = Vector2.zero;
            size = Vector2.zero;
            if (canvasRt == null) return false;
            if (mode == Mode.WorldPoint)
            {
                if (worldCam == null) return false;
                if (!ToCanvas(worldCam.WorldToScreenPoint(worldPoint), out centre)) return false;
                size = new Vector2(worldSize, worldSize);
                return true;
            }
            if (mode == Mode.WorldRect)
            {
                if (worldCam == null) return false;
                // The world rect is taken on the z = 0 plane, like the avoided world box.
                corners[0] = new Vector3(worldMin.x, worldMin.y, 0f);
                corners[1] = new Vector3(worldMin.x, worldMax.y, 0f);
                corners[2] = new Vector3(worldMax.x, worldMax.y, 0f);
                corners[3] = new Vector3(worldMax.x, worldMin.y, 0f);
                return Span(true, out centre, out size);
            }
            if (target == null || !target.gameObject.activeInHierarchy) return false;
            target.GetWorldCorners(corners);
            return Span(false, out centre, out size);
        }

        /// <summary>The canvas-space box around the four corners, seen through the world
        /// camera or the UI camera.</summary>
        bool Span(bool throughWorldCam, out Vector2 centre, out Vector2 size)
        {
            centre = Vector2.zero;
            size = Vector2.zero;
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                Vector2 screen = throughWorldCam
                    ? (Vector2)worldCam.WorldToScreenPoint(corners[i])
                    : RectTransformUtility.WorldToScreenPoint(uiCam, corners[i]);
                // If any corner fails to map, the whole box is unmeasurable.
                if (!ToCanvas(screen, out var local)) return false;
                min = Vector2.Min(min, local);
                max = Vector2.Max(max, local);
            }
            centre = (min + max) * 0.5f;
            size = max - min;
            return true;
        }

        bool ToCanvas(Vector2 screen, out Vector2 local)
        {
            // uiCam is null for an overlay canvas, as RectTransformUtility expects there.
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRt, screen, uiCam, out local);
        }

        /// <summary>When the current Show began.</summary>
        float shownAt = -10f;

        /// <summary>The card width measured beside the target by Show; -1 when not measured.</summary>
        float besideWidth = -1f;

        /// <summary>Until this time PutCard leaves the card's position to its landing.</summary>
        float settleUntil = -1f;

        /// <summary>The extra bracket size while the ring lands after the arrow has grown in;
        /// only while docked with an arrow.</summary>
        float Landing(out bool landed)
        {
            landed = true;
            // No landing unless docked with an arrow and a card; then the growth is 0 and the ring
            // counts as landed.
            if (dock == null || noArrow || card == null || !card.activeSelf) return 0;
            float t = (VisualClock.Now - shownAt - ArrowWait - ArrowGrow) / LandSeconds;
            landed = t >= 0;
            t = Mathf.Clamp01(t);
            // E.g. halfway through the landing this is round(14 × 0.25) = 4 extra pixels.
            return Mathf.Round(LandGrow * (1f - t) * (1f - t));
        }

        void Pulse()
        {
            // Only one pulse loop runs at a time, however often Show is called.
            if (pulsing) return;
            pulsing = true;
            Breathe();
        }

        void Breathe()
        {
            // Pulse rises from 0 to 4 and back over 0.8 s; the loop restarts until the marker is
            // off when a cycle ends.
            Tween.Run(PulseSeconds, k => pulse = PulseGrow * Mathf.Sin(k * Mathf.PI),
                Ease.InOutSine, 0, () =>
                {
                    pulse = 0;
                    if (root == null || !root.gameObject.activeSelf) { pulsing = false; return; }
                    Breathe();
                });
        }

        /// <summary>The shared corner-bracket sprite: four L-shaped corners, sliced so the
        /// corners keep their size at any bracket size.</summary>
        static Sprite Brackets()
        {
            if (brackets != null) return brackets;
            var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false)
            { name = "TutorialBrackets", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            var px = new Color32[TexSize * TexSize];
            var clear = new Color32(0, 0, 0, 0);
            for (int i = 0; i < px.Length; i++) px[i] = clear;
            var ink = HudSkin.BlueInk;
            var edge = HudSkin.Recess;
            // Each of the four corners gets two arms of 12 px, 4 px thick; the outer and inner
            // rows take the edge colour, the two middle rows ink.
            for (int gy = 0; gy < 2; gy++)
            for (int gx = 0; gx < 2; gx++)
            for (int band = 0; band < Band; band++)
            {
                var c = band == 0 || band == Band - 1 ? edge : ink;
                for (int k = 0; k < Arm; k++)
                {
                    Put(px, gx == 0 ? k : TexSize - 1 - k, gy == 0 ? band : TexSize - 1 - band, c);
                    Put(px, gx == 0 ? band : TexSize - 1 - band, gy == 0 ? k : TexSize - 1 - k, c);
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // The 12 px slice border equals Arm, so the arms sit in the fixed corners and the
            // middle stays clear at any size.
            brackets = Sprite.Create(tex, new Rect(0f, 0f, TexSize, TexSize), new Vector2(0.5f, 0.5f), 16f, 0,
                SpriteMeshType.FullRect, new Vector4(Arm, Arm, Arm, Arm));
            brackets.name = "TutorialBrackets";
            return brackets;
        }

        static void Put(Color32[] px, int x, int y, Color32 c)
        {
            // Rows bottom-up; writes outside the texture are dropped.
            if (x < 0 || y < 0 || x >= TexSize || y >= TexSize) return;
            px[y * TexSize + x] = c;
        }
    }
}
