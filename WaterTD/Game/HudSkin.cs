/*
 * Builds and animates the game's screen-space HUD entirely from code. Static factory methods
 * assemble panels, buttons, labels, sliders, meters, toolbar slots and pip rows from nine-sliced
 * sprites out of the sprite library, using the current language's bitmap font. Shared caches hold
 * sliced sprites, art offsets, fonts and a runtime close glyph, so repeated builds reuse the same
 * assets. The panel animations (Settle, SlideIn, FadeIn, Leave, Swap) share per-panel state in
 * static tables: a leaving set, a token counter that makes stale tweens stop, recorded rest
 * positions, and a LivePolicy component that holds the raycast and input switches to restore.
 * Canvas scale is a whole number chosen from the screen size and the UI scale setting, and each
 * canvas's IntegerScale component applies it again whenever the screen size or ScaleVersion
 * changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using WaterTD.ArtPipeline;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>Shared runtime builders/styling for the HUD so every panel matches the
    /// pixel theme without scene wiring. Fonts follow the UI language.</summary>
    public static class HudSkin
    {
        /// <summary>
        /// Default label size in font pixels. GlyphBand turns it into a row height of 12 for a
        /// square-glyph language and 9 otherwise.
        /// </summary>
        public const int FontSize = 16;
        /// <summary>
        /// Side of a toolbar slot in canvas units. MakeSlot sets both the slot's layout box and its
        /// lock plate to this size.
        /// </summary>
        public const int SlotSize = 40;
        /// <summary>
        /// Created lazily by the TruePixel property and shared by every icon that needs a
        /// half-pixel shift.
        /// </summary>
        private static Material truePixel;
        /// <summary>
        /// The box every IconCell takes up in a layout. Larger icons are shrunk to fit it and
        /// smaller ones keep their native size.
        /// </summary>
        public const int SmallIconCell = 16;
        /// <summary>A dialog's default width.</summary>
        public const float DialogWidth = 260f;
        public const int IconSize = 32;
        public const float KeyRowGap = 7f;
        /// <summary>
        /// Border passed when the keycap sprite is sliced. It only takes effect if the library
        /// sprite has no border of its own.
        /// </summary>
        public const float KeycapBorder = 3f;
        public const float CloseSize = 16f;
        /// <summary>
        /// Side in texels of the generated close texture, whose two diagonals form the X.
        /// </summary>
        public const int CloseGlyphSize = 6;
        /// <summary>
        /// Built once by CloseGlyph and reused. It is rebuilt only if the sprite has been
        /// destroyed.
        /// </summary>
        private static Sprite closeGlyph;
        /// <summary>
        /// Chrome keys for skill-tree buttons. IsPrimaryChrome also counts the lit variant, so
        /// SetChrome makes lit tree buttons taller.
        /// </summary>
        public const string TreeChrome = "button_tree";
        public const string TreeLitChrome = "button_tree_primary";
        public const float HandleWidth = 12f;
        public const float HandleHeight = 14f;
        public const float TrackHeight = 10f;
        /// <summary>
        /// Height of a slider row, and the starting height of every IconButton until SetChrome
        /// changes it.
        /// </summary>
        public const float SliderRowHeight = 20f;
        public const float ReadoutWidth = 34f;
        /// <summary>The slider's one name for its readout label, so callers look up the same
        /// thing the builder created.</summary>
        private const string ReadoutName = "Value";
        /// <summary>
        /// Default duration for Settle and FadeIn.
        /// </summary>
        public const float SettleSeconds = 0.18f;
        /// <summary>
        /// FadeTo treats any alpha from this value up as live. FadeIn and Arrive switch input back
        /// on once their tween step reaches it.
        /// </summary>
        public const float LiveAtAlpha = 0.85f;
        public const float LeaveSeconds = 0.12f;
        /// <summary>
        /// Guards the sceneUnloaded subscription, so ResetLeaves adds the handler only once even
        /// when static fields persist into a later play session.
        /// </summary>
        private static bool leavesHooked;
        /// <summary>
        /// Reference resolution for AutoScale: the automatic scale is how many whole copies of
        /// 960x540 fit the screen on both axes.
        /// </summary>
        public const int BaseWidth = 960;
        public const int BaseHeight = 540;
        /// <summary>
        /// Smallest canvas size a scale may leave. A scale is allowed only while the screen divided
        /// by it is at least 840x480.
        /// </summary>
        public const int FitWidth = 840;
        public const int FitHeight = 480;
        /// <summary>
        /// When above zero, ScaleFor returns this value whatever the screen size or the UI scale
        /// setting.
        /// </summary>
        public static int CaptureScale;
        /// <summary>
        /// Reused across PointerOverUi queries. It is tied to the EventSystem stored in
        /// pointerDataOwner and rebuilt when the current EventSystem is a different one.
        /// </summary>
        private static PointerEventData pointerData;
        private static EventSystem pointerDataOwner;

        // Ink on chrome.
        public static readonly Color32 Ink = new Color32(222, 228, 238, 255);
        public static readonly Color32 InkSoft = new Color32(128, 140, 164, 255);
        public static readonly Color32 Gold = new Color32(238, 204, 120, 255);
        public static readonly Color32 Accent = new Color32(240, 120, 60, 255);
        public static readonly Color32 BlueInk = new Color32(94, 214, 230, 255);
        public static readonly Color32 RedInk = new Color32(214, 76, 60, 255);
        public static readonly Color32 GreenInk = new Color32(120, 200, 90, 255);
        public static readonly Color32 HpRed = new Color32(198, 60, 44, 255);
        public static readonly Color32 WaterBlue = new Color32(60, 140, 220, 255);
        public static readonly Color32 IconDim = new Color32(70, 78, 96, 255);
        public static readonly Color32 IconLocked = new Color32(38, 44, 58, 255);
        public static readonly Color32 Plate = new Color32(22, 27, 38, 255);
        /// <summary>
        /// Dark colour used for the pixel outlines on hotkeys, slot counts, cooldown text and
        /// readout digits.
        /// </summary>
        public static readonly Color32 Recess = new Color32(6, 8, 13, 255);
        public static readonly Color32 PipLost = new Color32(58, 68, 88, 255);
        /// <summary>
        /// Pale colour kept for shield pips and the meter band, outside the HP ramp.
        /// </summary>
        public static readonly Color32 PipShield = new Color32(200, 212, 230, 255);
        public static readonly Color32 Edge = new Color32(78, 96, 128, 255);
        public static readonly Color32 EdgeFocus = new Color32(214, 222, 234, 255);
        public static readonly Color Wash = new Color(0.035294119f, 0.047058824f, 0.07450981f, 0.6f);

        /// <summary>A panel's resting anchored position, recorded the first time it is animated.</summary>
        public class RestPosition : MonoBehaviour
        {
            /// <summary>
            /// Written once by RestOf from the panel's position at that moment, or by SetRest.
            /// Arrive and Leave animate relative to it when the panel is not inside a layout group.
            /// </summary>
            public Vector2 rest;
        }

        /// <summary>Whether a panel's CanvasGroup blocks raycasts and takes input once it is live.
        /// The fade and slide animations switch both off while they run, so they record the
        /// panel's own settings here once and put them back afterwards.</summary>
        public class LivePolicy : MonoBehaviour
        {
            /// <summary>
            /// Filled from the CanvasGroup the first time Hide, FadeIn or Arrive sees the panel.
            /// Later animations therefore restore the switches the panel had before any animation
            /// turned them off.
            /// </summary>
            public bool blocks = true;
            public bool interactable = true;
        }

        /// <summary>
        /// Sits on each HUD canvas and, from LateUpdate, applies the whole-number scale factor
        /// again whenever the screen size or HudSkin.ScaleVersion changes.
        /// </summary>
        public sealed class IntegerScale : MonoBehaviour
        {
            /// <summary>
            /// The start values (size 0, version -1) match no real state, so the first LateUpdate
            /// always applies a scale.
            /// </summary>
            private int lastW, lastH, lastVersion = -1;

            void LateUpdate()
            {
                // Most frames take this early exit, so the scale work only runs on a resize or
                // after ScaleChanged.
                if (Screen.width == lastW && Screen.height == lastH && HudSkin.ScaleVersion == lastVersion)
                    return;
                lastW = Screen.width; lastH = Screen.height; lastVersion = HudSkin.ScaleVersion;

                // Without a CanvasScaler nothing is scaled, but the new size and version are
                // already stored, so the lookup is not repeated until the next change.
                var scaler = GetComponent<CanvasScaler>();
                if (scaler == null)
                    return;
                var before = scaler.scaleFactor;
                scaler.scaleFactor = HudSkin.IntegerScaleFor(lastW, lastH);
                // An unchanged factor, for example a resize that stays within the same whole
                // scale, skips the text rebuild below.
                if (scaler.scaleFactor == before)
                    return;

                // Text meshes are rebuilt once per scale change.
                foreach (var text in GetComponentsInChildren<Text>(true))
                    text.SetVerticesDirty();
            }
        }

        // Resolved at the point of use, so a panel reads the language as it is now; the cache
        // keeps that down to one load per language.
        public static Font PixelFont => FontFor(Loc.Current);

        /// <summary>
        /// One font per language. A destroyed font is replaced in place rather than removed.
        /// </summary>
        private static readonly Dictionary<Language, Font> fonts = new Dictionary<Language, Font>();

        /// <summary>The language's bitmap font, falling back to monogram and then the built-in
        /// font. A cached font that has been destroyed is loaded again.</summary>
        public static Font FontFor(Language lang)
        {
            // The null test uses Unity's overloaded comparison, so a font object that has been
            // destroyed fails it and is loaded again.
            if (fonts.TryGetValue(lang, out var cached) && cached != null) return cached;
            // The Resources path is Fonts/ followed by the font name configured for the language.
            var loaded = Resources.Load<Font>("Fonts/" + LangInfo.Of(lang).Font);
            if (loaded == null) loaded = Resources.Load<Font>("Fonts/monogram");
            // Last fallback: the runtime font built into Unity.
            if (loaded == null) loaded = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Whatever was found, fallback included, is cached under the requested language, so a
            // missing font is not searched for again on later calls.
            return fonts[lang] = loaded;
        }

        /// <summary>
        /// Every use calls SpriteLibrary.Load(). Whether that loads anew or returns an existing
        /// instance is decided by SpriteLibrary.
        /// </summary>
        static SpriteLibrary Library => SpriteLibrary.Load();

        public static bool HasRealIcon(string key) => Library.HasReal(key);

        /// <summary>
        /// Keyed by sprite key alone, so a cache hit returns the sprite built by the first
        /// NineSlice call for that key, with that call's border, whatever border is passed later.
        /// </summary>
        static readonly Dictionary<string, Sprite> sliced = new Dictionary<string, Sprite>();
        /// <summary>
        /// Offsets computed by ArtOffset, keyed by sprite.
        /// </summary>
        static readonly Dictionary<Sprite, Vector2> artOffsets = new Dictionary<Sprite, Vector2>();
        /// <summary>
        /// Panels whose Leave is still running. Leave refuses to start a second leave while a panel
        /// is in this set.
        /// </summary>
        static readonly HashSet<GameObject> leaving = new HashSet<GameObject>();
        /// <summary>
        /// Counter per panel, raised by Leave and CancelLeave. Tween callbacks that captured an
        /// older value stop touching the panel.
        /// </summary>
        static readonly Dictionary<GameObject, int> leaveTokens = new Dictionary<GameObject, int>();
        /// <summary>
        /// The rest position a running Leave animates from, kept so CancelLeave can put the panel
        /// back.
        /// </summary>
        static readonly Dictionary<GameObject, Vector2> leaveRest = new Dictionary<GameObject, Vector2>();
        /// <summary>
        /// Scratch list that lets DropDeadLeaves remove keys without changing a dictionary while
        /// enumerating it.
        /// </summary>
        static readonly List<GameObject> deadPanels = new List<GameObject>();
        /// <summary>
        /// Hit buffer reused by every PointerOverUi call.
        /// </summary>
        static readonly List<RaycastResult> raycastHits = new List<RaycastResult>();

        /// <summary>
        /// Returns a sprite that can be drawn with Image.Type.Sliced, or null when the library
        /// cannot resolve the key. A library sprite that already has a border is used as it is.
        /// Otherwise a new sprite is made over the same texture rect with an equal border on all
        /// four sides.
        /// </summary>
        public static Sprite NineSlice(string key, float border = 6f)
        {
            // The cached sprite converts to false once destroyed, so a destroyed entry is built
            // again.
            if (sliced.TryGetValue(key, out var cached) && cached) return cached;
            var s = Library.Resolve(key);
            if (s == null) return null;
            if (s.border != Vector4.zero) return sliced[key] = s;
            // Sprite.Create expects a 0 to 1 pivot, so the pixel pivot is divided by the rect
            // size: a 32x32 rect with pivot (16,16) passes (0.5,0.5). The mesh type is FullRect
            // because a sliced Image needs the full quad.
            var ns = Sprite.Create(s.texture, s.rect, new Vector2(s.pivot.x / s.rect.width, s.pivot.y / s.rect.height), s.pixelsPerUnit, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            ns.name = s.name + " (9-slice)";
            return sliced[key] = ns;
        }

        /// <summary>Offset of the opaque rect's centre from the sprite's own centre, in source pixels.
        /// The scan walks the sprite's whole rect on a readable texture; results are cached per sprite.</summary>
        public static Vector2 ArtOffset(Sprite s)
        {
            // A null sprite, a missing texture or an unreadable texture gives no offset, and
            // nothing is cached for it. CentreArt then leaves such icons centred on their rect.
            if (s == null || s.texture == null || !s.texture.isReadable) return Vector2.zero;
            if (artOffsets.TryGetValue(s, out var hit)) return hit;
            var r = s.rect;
            int ox = (int)r.x, oy = (int)r.y, w = (int)r.width, h = (int)r.height;
            int tw = s.texture.width;
            // GetPixels32 returns the whole texture, not just the sprite's rect, so the index
            // below adds the rect's origin and uses the texture width as the row stride.
            var px = s.texture.GetPixels32();
            // The bounds start inverted so the first opaque pixel sets all four. maxX stays -1
            // only when no pixel is opaque.
            int minX = w, maxX = -1, minY = h, maxY = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (px[(oy + y) * tw + ox + x].a > 0)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
            // The doubled centre of the opaque box minus the rect width, halved. For w=16 with
            // opaque columns 2..11: (2+11+1-16)/2 = -1, so the art sits one pixel left of centre.
            // Columns 2..10 give -1.5. A fully transparent sprite gives zero.
            var off = maxX < 0 ? Vector2.zero : new Vector2((minX + maxX + 1 - w) * 0.5f, (minY + maxY + 1 - h) * 0.5f);
            return artOffsets[s] = off;
        }

        /// <summary>Centre a fixed-size icon rect on its art.</summary>
        public static void CentreArt(Image icon)
        {
            var s = icon.sprite;
            var rt = icon.rectTransform;
            // The icon may have been scaled from its native atlas block, so the offset scales by the ratio.
            float kx = s != null && s.rect.width > 0 ? rt.sizeDelta.x / s.rect.width : 1f;
            // ArtOffset gives zero for a null or unreadable sprite, so such an icon is not moved
            // and gets no special material. The ratio comes from the width alone and is applied to
            // both axes.
            var off = ArtOffset(s);
            // The rect moves opposite to the offset, which puts the art's centre on the rect's
            // centre: an offset of -1 at twice native size moves the rect +2 units.
            rt.anchoredPosition = -off * kx;
            // Offsets of a whole pixel land on the integer grid, so only the half-pixel cases pay for the shader.
            bool half = off.x != Mathf.Round(off.x) || off.y != Mathf.Round(off.y);
            // If the TruePixel shader is missing, TruePixel is null and half-pixel icons also fall
            // back to the default material.
            icon.material = half ? TruePixel : null;
        }

        /// <summary>
        /// Lazily created material for the TruePixel UI shader. It stays null while Shader.Find
        /// cannot locate the shader, and creation is tried again on the next access.
        /// </summary>
        public static Material TruePixel
        {
            get
            {
                if (truePixel == null)
                {
                    var shader = Shader.Find("WaterTD/UI/TruePixel");
                    // HideAndDontSave keeps the runtime material out of the hierarchy and out of
                    // saved scenes.
                    if (shader != null) truePixel = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                }
                return truePixel;
            }
        }

        /// <summary>Native pixel size of a programmer-art sprite (atlased rects must not scale).</summary>
        static Vector2 NativeSize(Sprite s)
        {
            // A missing sprite is treated as 32x32. IconCell caps that to its cell, and
            // IconSquareButton and MakeSlot use it as the icon size.
            return s != null ? s.rect.size : new Vector2(32, 32);
        }

        /// <summary>
        /// Builds a fixed 16x16 layout cell with a centred icon child and returns the icon's Image.
        /// A null or empty key, or a key the library cannot resolve, gives a disabled Image inside
        /// a cell of the same size.
        /// </summary>
        public static Image IconCell(Transform parent, string iconKey)
        {
            var cell = new GameObject("IconCell", typeof(RectTransform));
            cell.transform.SetParent(parent, false);
            // Same box at one scale, so the flow column never shifts when the art does.
            var cellLE = cell.AddComponent<LayoutElement>();
            cellLE.minWidth = cellLE.preferredWidth = SmallIconCell;
            bool empty = string.IsNullOrEmpty(iconKey);
            cellLE.minHeight = cellLE.preferredHeight = SmallIconCell;
            var go = new GameObject("Icon", typeof(RectTransform));
            go.transform.SetParent(cell.transform, false);
            var img = go.AddComponent<Image>();
            img.sprite = empty ? null : Library.Resolve(iconKey);
            // An Image with no sprite draws a solid rectangle, so it is switched off instead.
            img.enabled = img.sprite != null;
            img.color = Color.white;
            img.raycastTarget = false;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Pivoting on the sprite's own pivot makes anchoredPosition zero put that pivot at the
            // cell centre. A 16x16 sprite pivoted at (8,4) gets a pivot of (0.5,0.25).
            rt.pivot = img.sprite != null ? new Vector2(img.sprite.pivot.x / img.sprite.rect.width, img.sprite.pivot.y / img.sprite.rect.height) : new Vector2(0.5f, 0.5f);
            var box = NativeSize(img.sprite);
            // Each axis is capped on its own: a 32x32 sprite becomes 16x16, while a 12x10 sprite
            // stays 12x10.
            rt.sizeDelta = new Vector2(Mathf.Min(box.x, HudSkin.SmallIconCell), Mathf.Min(box.y, HudSkin.SmallIconCell));
            rt.anchoredPosition = Vector2.zero;
            return img;
        }

        /// <summary>A chrome panel: a nine-slice backing outside the layout and a vertical column for its children.</summary>
        public static GameObject Panel(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);

            // Created first, so the backing draws behind every child added to the panel later.
            var bg = new GameObject("Bg", typeof(RectTransform));
            bg.transform.SetParent(go.transform, false);
            var brt = (RectTransform)bg.transform;
            brt.anchorMin = Vector2.zero;
            brt.anchorMax = Vector2.one;
            brt.offsetMin = Vector2.zero;
            brt.offsetMax = Vector2.zero;
            // ignoreLayout keeps the vertical group from placing the backing as a row; its anchors
            // stretch it over the whole panel instead. Bare finds chrome by this same flag.
            bg.AddComponent<LayoutElement>().ignoreLayout = true;
            var img = bg.AddComponent<Image>();
            img.sprite = NineSlice(SpriteKeys.Ui("panel"));
            img.type = Image.Type.Sliced;
            // A multiplier of 1 draws the border at the sprite's own pixels per unit, so corners
            // stay one texel per unit at a given canvas scale.
            img.pixelsPerUnitMultiplier = 1f;
            img.color = Color.white;

            // Child heights come from their own layout elements, such as a Label's glyph band, and
            // are not stretched. Widths are stretched across the panel.
            var v = go.AddComponent<VerticalLayoutGroup>();
            v.childControlHeight = true;
            v.padding = new RectOffset(7, 7, 6, 6); v.spacing = 4;
            v.childForceExpandHeight = false; v.childForceExpandWidth = true;
            return go;
        }

        /// <summary>A wide bar panel: same chrome, but lays its children out in a row (for the
        /// bottom-centre build bar). Replaces the Panel's VerticalLayoutGroup.</summary>
        public static GameObject RowPanel(Transform parent, string name)
        {
            // Starts from Panel, so the backing, padding and spacing match a vertical panel
            // exactly.
            var go = Panel(parent, name);
            // DestroyImmediate removes the vertical group at once. A deferred Destroy would leave
            // it on the object when the horizontal group is added on the next line.
            Object.DestroyImmediate(go.GetComponent<VerticalLayoutGroup>());
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.padding = new RectOffset(7, 7, 6, 6); h.spacing = 4;
            h.childForceExpandWidth = false; h.childForceExpandHeight = false;
            h.childControlWidth = true; h.childControlHeight = true;
            h.childAlignment = TextAnchor.MiddleCenter;
            return go;
        }

        /// <summary>
        /// Creates a single-line text in the current language's font and Ink colour, and returns
        /// it. With overflow on both axes, long text spills past its rect instead of wrapping or
        /// being cut off. In a layout, its width comes from the Text's own preferred width.
        /// </summary>
        public static Text Label(Transform parent, string text, int size = FontSize)
        {
            var go = new GameObject("Label", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.font = PixelFont; t.fontSize = size; t.text = text;
            t.color = Ink;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.alignment = TextAnchor.MiddleLeft;
            // The cell's height follows the current language's glyph band.
            var le = go.AddComponent<LayoutElement>();
            // At the default size 16 this is 12 for a square-glyph language and 9 otherwise. At
            // size 32 it is 24 or 18.
            le.minHeight = le.preferredHeight = GlyphBand(size);
            return t;
        }
        /// <summary>The pixel height a glyph needs for the current UI language.</summary>
        public static int GlyphBand(int size)
            => Mathf.CeilToInt(size * (LangInfo.Of(Loc.Current).Square ? 0.75f : 0.5625f));

        /// <summary>Turns off a selectable's transition and clears any tint left on its graphic.</summary>
        public static void NoTint(Selectable s)
        {
            if (s == null) return;
            s.transition = Selectable.Transition.None;
            // Switching the transition off does not undo a tint already applied to the renderer,
            // so the colour is set back to white here.
            if (s.targetGraphic != null) s.targetGraphic.canvasRenderer.SetColor(Color.white);
        }

        /// <param name="chrome">Nine-slice variant key; null keeps the default button chrome.</param>
        /// <param name="labelColor">Ink override; null keeps the label's Ink.</param>
        public static Button IconButton(Transform parent, string iconKey, string label, UnityEngine.Events.UnityAction onClick,
                                       string chrome = null, Color32? labelColor = null)
        {
            var go = new GameObject("Btn_" + label, typeof(RectTransform));
            go.transform.SetParent(parent, false);

            // The backing is its own first child, so it draws under the icon and the label.
            var bg = new GameObject("Bg", typeof(RectTransform));
            bg.transform.SetParent(go.transform, false);
            var brt = (RectTransform)bg.transform;
            brt.anchorMin = Vector2.zero;
            brt.anchorMax = Vector2.one;
            brt.offsetMin = Vector2.zero;
            brt.offsetMax = Vector2.zero;
            bg.AddComponent<LayoutElement>().ignoreLayout = true;
            var img = bg.AddComponent<Image>();
            // A null chrome uses the plain button backing with a 5-pixel border. NineSlice caches
            // by key, so a key first sliced elsewhere keeps that earlier border.
            img.sprite = NineSlice(SpriteKeys.Ui(chrome ?? "button"), 5);
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 1f;

            var btn = go.AddComponent<Button>();
            NoTint(btn);
            btn.targetGraphic = img;
            // A null handler leaves the button with no listener.
            if (onClick != null) btn.onClick.AddListener(onClick);
            var le = go.AddComponent<LayoutElement>();
            // Starts at the slider-row height. MenuButton, through SetChrome, raises it to 28, or
            // 32 for primary chrome.
            le.minHeight = SliderRowHeight;
            le.preferredHeight = SliderRowHeight;
            le.flexibleHeight = 0;
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.padding = new RectOffset(7, 7, 4, 4);
            h.spacing = 4; h.childForceExpandWidth = false; h.childForceExpandHeight = false;
            h.childAlignment = TextAnchor.MiddleLeft;
            // The icon is optional. The label is always added, even when empty, which CornerClose
            // relies on when it passes an empty label.
            if (!string.IsNullOrEmpty(iconKey)) IconCell(go.transform, iconKey);
            var txt = Label(go.transform, label);
            if (labelColor != null) txt.color = labelColor.Value;
            btn.transition = Selectable.Transition.None;
            // The chrome key is handed to ButtonFeel, and SetChrome keeps it in step when the
            // backing changes.
            var feel = go.AddComponent<ButtonFeel>();
            feel.Chrome = chrome ?? "button";
            return btn;
        }

        /// <summary>
        /// A centred panel with a fixed width and a height that follows its content through the
        /// ContentSizeFitter. Its padding and spacing are wider than a plain Panel's.
        /// </summary>
        public static GameObject Dialog(Transform parent, string name, float width = DialogWidth)
        {
            var p = Panel(parent, name);
            var fit = p.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            var v = p.GetComponent<VerticalLayoutGroup>();
            v.padding = new RectOffset(14, 14, 12, 12);
            v.spacing = 6; v.childControlWidth = true; v.childForceExpandWidth = true;
            var rt = (RectTransform)p.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // The zero height is only a starting value. The fitter replaces it with the column's
            // preferred height.
            rt.sizeDelta = new Vector2(width, 0);
            return p;
        }

        /// <summary>A key legend plate: one row per key, its housing beside the words, with an
        /// optional second line in soft ink. <paramref name="fit"/> sizes the plate to its content.</summary>
        public static GameObject KeyPlate(Transform parent, string name,
                                          (string keyLabel, string text, string choice)[] rows,
                                          float keyWidth, bool fit = true)
        {
            var panel = Panel(parent, name);
            var col = panel.GetComponent<VerticalLayoutGroup>();
            col.childControlWidth = true;
            col.spacing = KeyRowGap;
            // With fit on, the plate shrinks to its rows in both directions. Without it, the
            // caller sizes the plate.
            if (fit)
            {
                var sf = panel.AddComponent<ContentSizeFitter>();
                sf.horizontalFit = sf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            foreach (var r in rows)
            {
                var rowGo = new GameObject("Key_" + r.keyLabel, typeof(RectTransform));
                rowGo.transform.SetParent(panel.transform, false);
                var row = rowGo.AddComponent<HorizontalLayoutGroup>();
                row.spacing = 8;
                row.childControlWidth = row.childControlHeight = true;
                row.childForceExpandWidth = row.childForceExpandHeight = false;
                row.childAlignment = TextAnchor.MiddleLeft;
                var chip = KeyIcon(rowGo.transform, r.keyLabel);
                // Every row's housing gets the same minimum width, so the word columns line up
                // across rows even when the key labels differ in length, for example Esc beside
                // Shift.
                chip.AddComponent<LayoutElement>().minWidth = keyWidth;
                // The words share one column beside the housing.
                var words = new GameObject("Words", typeof(RectTransform));
                words.transform.SetParent(rowGo.transform, false);
                var wv = words.AddComponent<VerticalLayoutGroup>();
                wv.spacing = 2;
                wv.childControlWidth = wv.childControlHeight = true;
                wv.childForceExpandWidth = wv.childForceExpandHeight = false;
                Label(words.transform, r.text);
                // The second line is only made when a choice string is given.
                if (!string.IsNullOrEmpty(r.choice)) Label(words.transform, r.choice).color = InkSoft;
                // A legend row is never a tap target.
                foreach (var g in rowGo.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            }
            return panel;
        }

        /// <summary>A key's housing: a keycap for letters and words, a small mouse glyph for buttons.</summary>
        public static GameObject KeyIcon(Transform parent, string key)
        {
            var go = new GameObject("Icon", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var row = go.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 2;
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            row.childAlignment = TextAnchor.MiddleCenter;

            // LMB, LMB2, RMB and MMB get a mouse glyph. Every other string becomes a keycap.
            if (IsMouseKey(key))
            {
                var mouse = new GameObject("Mouse", typeof(RectTransform));
                mouse.transform.SetParent(go.transform, false);
                // One glyph per button; LMB2 is the left glyph with an "x2" beside it.
                var img = mouse.AddComponent<Image>();
                img.sprite = IconSprite(SpriteKeys.Ui(key == "RMB" ? "icon.mouse_right_s" : key == "MMB" ? "icon.mouse_middle_s" : "icon.mouse_left_s"));
                var mle = mouse.gameObject.AddComponent<LayoutElement>();
                mle.minWidth = mle.preferredWidth = SmallIconCell;
                mle.minHeight = mle.preferredHeight = SmallIconCell;
                if (key == "LMB2") Label(go.transform, "x2").color = BlueInk;
            }
            else
            {
                // Any non-mouse key, such as Shift or A, is drawn as its own label text on a
                // keycap.
                Keycap(go.transform, key);
            }
            return go;
        }

        /// <summary>
        /// An exact, case-sensitive match. A lowercase "lmb" is drawn as a keycap.
        /// </summary>
        public static bool IsMouseKey(string key) => key == "LMB" || key == "LMB2" || key == "RMB" || key == "MMB";

        /// <summary>A keycap for keyboard labels (letters / words, e.g. AWSD, Shift, Esc).</summary>
        static void Keycap(Transform parent, string key)
        {
            // The cap's width follows its label's preferred width through the horizontal group,
            // with 14 units as a floor so single letters still get a square-ish cap.
            var cap = new GameObject("Key_" + key, typeof(RectTransform));
            cap.transform.SetParent(parent, false);
            var img = cap.AddComponent<Image>();
            img.sprite = NineSlice(SpriteKeys.Ui("keycap"), KeycapBorder);
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 1f;
            var row = cap.AddComponent<HorizontalLayoutGroup>();
            // Uneven padding: 3 units below the label and 2 above.
            row.padding = new RectOffset(3, 3, 2, 3);
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            row.childAlignment = TextAnchor.MiddleCenter;
            var le = cap.AddComponent<LayoutElement>();
            le.minWidth = 14f;
            Label(cap.transform, key).alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>Strips a panel's chrome: every child that sits outside the layout (the Bg
        /// backing, a corner close) is hidden, and the laid-out content stays.</summary>
        public static GameObject Bare(GameObject panel)
        {
            // Only direct children are checked, and they are deactivated rather than destroyed.
            // This also hides other ignoreLayout children such as a corner close, a cooldown ring
            // or a slot count.
            foreach (Transform t in panel.transform)
            {
                var le = t.GetComponent<LayoutElement>();
                if (le != null && le.ignoreLayout) t.gameObject.SetActive(false);
            }
            return panel;
        }

        public static Text Title(Transform parent, string text, int size = 32)
        {
            // At the default size 32 the glyph band is 24 or 18, so the title row becomes 30 or 24
            // units tall.
            var t = Label(parent, text, size);
            t.alignment = TextAnchor.MiddleCenter;
            t.GetComponent<LayoutElement>().preferredHeight += 6;
            return t;
        }

        /// <summary>A chrome panel button showing a word instead of a glyph (menus read better spelled
        /// out, e.g. New Game / Quit). Uses the chrome backing so it matches the pixel theme.</summary>
        public static Button MenuButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick,
                                       string chrome = null, Color32? labelColor = null, bool isBack = false)
        {
            // Built as an IconButton with no icon. The row is then changed so the label stretches
            // across the button and is centred.
            var b = IconButton(parent, null, label, onClick, chrome, labelColor);
            // The Back flag is set on the ButtonFeel only for back buttons.
            if (isBack && b.TryGetComponent<ButtonFeel>(out var back)) back.Back = true;

            var h = b.GetComponent<HorizontalLayoutGroup>();
            h.childControlWidth = true; h.childForceExpandWidth = true;
            h.childAlignment = TextAnchor.MiddleCenter;
            b.GetComponentInChildren<Text>(true).alignment = TextAnchor.MiddleCenter;
            // Applied even for the default chrome, because SetChrome also sets the 28 or 32 height
            // that replaces IconButton's 20.
            SetChrome(b, chrome ?? "button");
            return b;
        }

        /// <summary>A corner close for any dialog: a small X on button chrome, anchored top-right and
        /// NOT in the panel's centred column, so each dialog adds it without re-wiring its layout.</summary>
        public static Button CornerClose(Transform panel, UnityEngine.Events.UnityAction onClick)
        {
            // Passes an empty label, so the button's row holds only that empty text, and the glyph
            // below is placed freely over the backing.
            var x = IconButton(panel, null, "", onClick);
            x.gameObject.name = "Close";
            x.GetComponent<LayoutElement>().ignoreLayout = true;   // keep it out of the centred layout
            var glyph = new GameObject("X", typeof(RectTransform));
            glyph.transform.SetParent(x.transform, false);
            // ignoreLayout like the Bg it draws over, so the button's row leaves it centred.
            glyph.AddComponent<LayoutElement>().ignoreLayout = true;
            var img = glyph.AddComponent<Image>();
            img.sprite = CloseGlyph();
            img.color = Ink;
            img.raycastTarget = false;
            var gr = (RectTransform)glyph.transform;
            gr.anchorMin = gr.anchorMax = gr.pivot = new Vector2(0.5f, 0.5f);
            // The 6x6 glyph is drawn at 6x6 units in the middle of the 16x16 button.
            gr.sizeDelta = new Vector2(CloseGlyphSize, CloseGlyphSize);
            gr.anchoredPosition = Vector2.zero;
            var rt = (RectTransform)x.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 1f);
            // With the pivot and anchors at the top-right corner, (-3,-3) places the button 3
            // units in from both edges.
            rt.sizeDelta = new Vector2(CloseSize, CloseSize); rt.anchoredPosition = new Vector2(-3, -3);
            return x;
        }

        /// <summary>The close mark: a 6x6 one-pixel X built at runtime, point-filtered and cached.</summary>
        static Sprite CloseGlyph()
        {
            // The sprite converts to false once destroyed, so a destroyed glyph is built again.
            if (closeGlyph) return closeGlyph;
            const int n = CloseGlyphSize;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "CloseGlyph",
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave };
            // A new Color32 array is all zeros, so every texel off the two diagonals is
            // transparent.
            var px = new Color32[n * n];
            var ink = new Color32(255, 255, 255, 255);
            for (int i = 0; i < n; i++)
            {
                // Main diagonal and anti-diagonal. For n=6, row i lights columns i and 5-i, which
                // never coincide because n is even, so 12 texels are lit.
                px[i * n + i] = ink;
                px[i * n + (n - 1 - i)] = ink;
            }
            tex.SetPixels32(px);
            tex.Apply();
            // Pixels per unit is CloseSize, and the pivot is the centre.
            closeGlyph = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), CloseSize, 0, SpriteMeshType.FullRect);
            closeGlyph.name = "CloseGlyph";
            return closeGlyph;
        }

        public static bool IsPrimaryChrome(string chrome) => chrome == "button_primary" || chrome == TreeLitChrome;

        /// <summary>A skill-tree node button. <paramref name="lit"/> picks the purchasable/highlighted backing.</summary>
        public static Button TreeButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick, bool lit = false)
            => MenuButton(parent, label, onClick, lit ? TreeLitChrome : TreeChrome, null);

        /// <summary>Swap a button's backing to another chrome variant (reusable, e.g. a pressed/latched toggle).</summary>
        public static void SetChrome(Button btn, string chrome)
        {
            // Looks for a child named Bg, which IconButton and IconSquareButton create. A MakeSlot
            // button keeps its backing on itself, so only its height and feel are updated here.
            var bg = btn.transform.Find("Bg");
            if (bg != null) bg.GetComponent<Image>().sprite = NineSlice(SpriteKeys.Ui(chrome), 5);
            var le = btn.GetComponent<LayoutElement>();
            // Primary chrome (button_primary or the lit tree chrome) gets 32 units, every other
            // key gets 28.
            if (le != null) le.minHeight = le.preferredHeight = IsPrimaryChrome(chrome) ? 32 : 28;
            var feel = btn.GetComponent<ButtonFeel>();
            if (feel != null) feel.Chrome = chrome;
        }

        /// <summary>
        /// Builds a labelled row: a fixed-width label, a flexible track with a bevelled fill and a
        /// handle, and a right-aligned percent readout. The returned Slider sits on the track
        /// object and runs from 0 to 1. Each value change updates the readout, calls onChange and
        /// marks a SliderCommit that holds onCommit.
        /// </summary>
        public static Slider SliderRow(Transform parent, string label, float value01, UnityEngine.Events.UnityAction<float> onChange,
                                       UnityEngine.Events.UnityAction onCommit = null)
        {
            var go = new GameObject("Slider_" + label, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 8; h.childControlWidth = true; h.childControlHeight = true;
            h.childForceExpandWidth = false; h.childForceExpandHeight = false;
            h.childAlignment = TextAnchor.MiddleLeft;
            // Only the preferred height is set. The row's width comes from its parent's layout.
            go.AddComponent<LayoutElement>().preferredHeight = SliderRowHeight;

            var lbl = Label(go.transform, label);
            // A fixed 90-unit label width, so tracks in stacked slider rows start at the same x.
            lbl.GetComponent<LayoutElement>().preferredWidth = 90;

            var track = new GameObject("Slider", typeof(RectTransform));
            track.transform.SetParent(go.transform, false);
            var trackLE = track.AddComponent<LayoutElement>();
            trackLE.flexibleWidth = 1; trackLE.preferredHeight = TrackHeight;
            var trackImg = track.AddComponent<Image>();
            trackImg.sprite = NineSlice(SpriteKeys.Ui("meter"), 3);
            trackImg.type = Image.Type.Sliced;
            trackImg.pixelsPerUnitMultiplier = 1f;
            trackImg.color = Color.white;

            // The fill sits inside the housing's border; the handle slides across the inset track.
            float inset = 6f;
            // The fill area leaves 2 units on the left and top and bottom, and inset units on the
            // right. The handle area is inset 6 on both sides, so at value 0 the 12-wide handle
            // covers the track's first 12 units.
            var fillArea = Stretch(track.transform, "FillArea", new Vector2(2, 2), new Vector2(-inset, -2));
            var fill = new GameObject("Fill", typeof(RectTransform));
            fill.transform.SetParent(fillArea, false);
            var fillRt = (RectTransform)fill.transform;
            fillRt.anchorMin = Vector2.zero; fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = Vector2.zero; fillRt.offsetMax = Vector2.zero;
            // Flat fill; the lit, dark and lead edge lines carry the bevel.
            var fillImg = fill.AddComponent<Image>();
            fillImg.color = WaterBlue;
            fillImg.raycastTarget = false;

            // Channels are scaled and clamped one by one: WaterBlue's blue 220/255 times 1.25 is
            // about 1.08 and clamps to 1, while its red 60/255 times 1.25 becomes about 0.29.
            var lit = Scale(WaterBlue, 1.25f);
            var dark = Scale(WaterBlue, 0.7f);

            // Lit is a full-width line along the fill's top edge and Dark one along the bottom.
            // Lead is a full-height column at the fill's right end. Each is 1 unit thick, and all
            // of them are children of the fill, so they follow its end as the value moves.
            MeterLine(fill.transform, "Lit", lit, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, 1));
            MeterLine(fill.transform, "Dark", dark, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 0), new Vector2(0, 1));
            MeterLine(fill.transform, "Lead", dark, new Vector2(1, 0), new Vector2(1, 1), new Vector2(1, 0.5f), new Vector2(1, 0));

            var handleArea = Stretch(track.transform, "HandleArea", new Vector2(inset, 0), new Vector2(-inset, 0));
            var handleGo = new GameObject("Handle", typeof(RectTransform));
            handleGo.transform.SetParent(handleArea, false);
            var handle = (RectTransform)handleGo.transform;
            handle.sizeDelta = new Vector2(HandleWidth, 4);
            var handleImg = handleGo.AddComponent<Image>();
            handleImg.sprite = IconSprite(SpriteKeys.Ui("slider_handle"));
            handleImg.color = Color.white;

            var readout = Label(go.transform, Percent(value01));
            // Named with the shared readout name, so SetSliderValue can find it as a sibling of
            // the track.
            readout.gameObject.name = ReadoutName;
            readout.alignment = TextAnchor.MiddleRight;
            readout.GetComponent<LayoutElement>().preferredWidth = ReadoutWidth;

            var slider = track.AddComponent<Slider>();
            NoTint(slider);
            slider.targetGraphic = handleImg;
            slider.fillRect = fillRt;
            slider.handleRect = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // NoTint cleared any tint first. The slider then uses sprite swaps on the handle for
            // hover, selected and pressed instead of colour tints.
            slider.transition = Selectable.Transition.SpriteSwap;
            var ss = slider.spriteState;
            ss.highlightedSprite = IconSprite(SpriteKeys.Ui("slider_handle_hover"));
            ss.selectedSprite = ss.highlightedSprite;
            ss.pressedSprite = IconSprite(SpriteKeys.Ui("slider_handle_pressed"));
            slider.spriteState = ss;
            // The value is set without notifying and before any listener is attached, so building
            // the row neither calls onChange nor marks a commit.
            slider.SetValueWithoutNotify(value01);
            // Listeners run in the order they are added: readout text first, then the caller's
            // onChange, then the commit mark.
            slider.onValueChanged.AddListener(v => readout.text = Percent(v));
            slider.onValueChanged.AddListener(onChange);
            var commit = track.AddComponent<SliderCommit>();
            commit.OnCommit = onCommit;
            // Every change marks the commit helper dirty. When OnCommit finally runs is up to
            // SliderCommit.
            slider.onValueChanged.AddListener(_ => commit.MarkDirty());
            return slider;
        }

        /// <summary>Sets a slider built by SliderRow without notifying, and refreshes its readout.</summary>
        public static void SetSliderValue(Slider slider, float value01)
        {
            if (slider == null) return;
            slider.SetValueWithoutNotify(value01);
            // The readout is looked up under the track's parent, which is the row SliderRow built.
            // A slider built elsewhere just gets its value set.
            var readout = slider.transform.parent == null ? null : slider.transform.parent.Find(ReadoutName);
            if (readout != null)
            {
                var text = readout.GetComponent<Text>();
                if (text != null) text.text = Percent(value01);
            }
        }

        /// <summary>
        /// Clamped before rounding: 0.456 gives "46%", and 1.3 or -0.2 give "100%" and "0%".
        /// </summary>
        public static string Percent(float value01) => Mathf.RoundToInt(Mathf.Clamp01(value01) * 100f).ToString() + "%";

        /// <summary>
        /// Makes a child that fills its parent minus the given offsets. offsetMin moves the
        /// bottom-left corner inward, and a negative offsetMax moves the top-right corner inward.
        /// </summary>
        static RectTransform Stretch(Transform parent, string name, Vector2 offsetMin, Vector2 offsetMax)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = offsetMin; rt.offsetMax = offsetMax;
            return rt;
        }

        /// <summary>Sets a group's alpha; it is live (blocks and takes input) from LiveAtAlpha up.</summary>
        public static void FadeTo(CanvasGroup cg, float alpha)
        {
            if (cg == null) return;
            cg.alpha = alpha;
            // 0.85 is live and 0.84 is not. Unlike MakeLive, this ignores LivePolicy and turns
            // both switches on whenever the group is live.
            bool live = alpha >= LiveAtAlpha;
            cg.blocksRaycasts = live;
            cg.interactable = live;
        }

        /// <summary>Hides a panel at once, recording its live policy first.</summary>
        public static void Hide(GameObject panel)
        {
            if (panel == null) return;
            var cg = FadeGroup(panel);
            // The policy is captured only once. The switches as they are at this moment, before
            // FadeTo turns them off, are what later animations restore. The panel stays active.
            if (panel.GetComponent<LivePolicy>() == null)
            {
                var policy = panel.AddComponent<LivePolicy>();
                policy.blocks = cg.blocksRaycasts;
                policy.interactable = cg.interactable;
            }
            FadeTo(cg, 0f);
        }

        /// <summary>Puts a group's raycast and input switches back to its recorded live policy.</summary>
        public static void MakeLive(CanvasGroup cg)
        {
            if (cg == null) return;
            var policy = cg.GetComponent<LivePolicy>();
            // A group without a recorded policy gets both switches turned on.
            cg.blocksRaycasts = policy == null || policy.blocks;
            cg.interactable = policy == null || policy.interactable;
        }

        /// <summary>Drops a panel into its rest position, fading it in.</summary>
        public static void Settle(GameObject panel, bool fade = true, float delay = 0f, float drop = 10f, System.Func<bool> skip = null)
        {
            // Arrive starts the panel drop units above its rest position and brings it down, 10
            // units by default.
            Arrive(panel, new Vector2(0f, drop), fade, delay, SettleSeconds, skip);
        }

        /// <summary>Fades a panel out with a small rise, then deactivates it and restores its
        /// position, alpha and live policy. <paramref name="done"/> runs once it has left.</summary>
        public static void Leave(GameObject panel, System.Action done = null, float seconds = LeaveSeconds, float rise = 6f)
        {
            // Early exits still run done at once: for a null or inactive panel, or one already
            // leaving. In the last case the running leave continues, and its own callback fires
            // later.
            if (panel == null || !panel.activeSelf || leaving.Contains(panel))
            {
                done?.Invoke();
                return;
            }
            leaving.Add(panel);
            // A new token makes any older tween on this panel, a previous leave or a FadeIn, see a
            // different value and stop.
            int token = Bump(panel);
            // With rise 0 there is no position work at all; the panel only fades.
            var rt = rise != 0f ? panel.transform as RectTransform : null;
            var layout = rt != null ? LayoutParent(rt) : null;
            // Inside a layout group, the rest is where the group places the panel right now.
            // Otherwise it is the recorded RestPosition.
            var rest = rt == null ? Vector2.zero : layout != null ? LayoutRest(rt, layout) : RestOf(rt);
            if (rt != null) leaveRest[panel] = rest;
            var cg = FadeGroup(panel);
            float from = cg.alpha;
            // Input goes off immediately, so the panel cannot be clicked while it fades.
            cg.blocksRaycasts = false;
            cg.interactable = false;
            Tween.Run(seconds, k =>
            {
                if (cg == null || Token(panel) != token) return;
                cg.alpha = Mathf.Lerp(from, 0f, k);
                if (rt != null) rt.anchoredPosition = rest + new Vector2(0f, rise * k);
            }, Ease.OutCubic, 0f, () =>
            {
                // A leave that was cancelled or replaced does nothing when it ends, so it cannot
                // hide a panel that has since been brought back.
                if (Token(panel) != token) return;
                leaving.Remove(panel);
                leaveRest.Remove(panel);
                if (rt != null) rt.anchoredPosition = rest;
                // The panel is deactivated first and its alpha restored after, so it vanishes now
                // but shows at its old alpha when it is next activated.
                if (panel != null) panel.SetActive(false);
                if (cg != null)
                {
                    cg.alpha = from;
                    var policy = panel != null ? panel.GetComponent<LivePolicy>() : null;
                    // Same rule as MakeLive: without a policy, both switches come back on.
                    cg.blocksRaycasts = policy == null || policy.blocks;
                    cg.interactable = policy == null || policy.interactable;
                }
                done?.Invoke();
            }, false);
        }

        static int Token(GameObject panel)
        {
            // A panel never seen, or one that has been destroyed, reports 0.
            return panel != null && leaveTokens.TryGetValue(panel, out var token) ? token : 0;
        }

        static int Bump(GameObject panel)
        {
            // The first bump for a panel stores 1, so it always differs from the 0 that Token
            // reports for unknown panels.
            return leaveTokens[panel] = Token(panel) + 1;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads in each play session. The static
        /// tables are cleared here because they can outlive a session when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetLeaves()
        {
            leaving.Clear();
            leaveTokens.Clear();
            leaveRest.Clear();
            if (leavesHooked) return;
            leavesHooked = true;
            // Subscribed once. After every scene unload, entries for destroyed panels are dropped
            // from all three tables.
            SceneManager.sceneUnloaded += _ => DropDeadLeaves();
        }

        static void DropDeadLeaves()
        {
            // Unity's overloaded equality reports a destroyed object as null, which is what these
            // tests rely on.
            leaving.RemoveWhere(p => p == null);
            deadPanels.Clear();
            foreach (var p in leaveTokens.Keys)
                if (p == null) deadPanels.Add(p);
            foreach (var p in leaveRest.Keys)
                if (p == null) deadPanels.Add(p);
            foreach (var p in deadPanels)
            {
                leaveTokens.Remove(p);
                leaveRest.Remove(p);
            }
            deadPanels.Clear();
        }

        public static bool Leaving(GameObject panel) => panel != null && leaving.Contains(panel);

        /// <summary>Stops a running Leave and puts the panel back at its rest position.
        /// Returns whether a leave was running.</summary>
        public static bool CancelLeave(GameObject panel)
        {
            if (panel == null) return false;
            // Removing from the set also tells the caller whether a leave was actually running.
            bool wasLeaving = leaving.Remove(panel);
            // Bumped even when no leave was running. A FadeIn that is still going compares against
            // the same counter, so it stops here too.
            Bump(panel);
            if (leaveRest.TryGetValue(panel, out var rest))
            {
                leaveRest.Remove(panel);
                // The position is put back only when a leave was actually stopped. A stale entry
                // is just discarded.
                if (wasLeaving && panel.transform is RectTransform rt) rt.anchoredPosition = rest;
            }
            return wasLeaving;
        }

        /// <summary>Activates a panel and fades it to full alpha; it goes live at LiveAtAlpha
        /// unless <paramref name="liveAtOnce"/>.</summary>
        public static void FadeIn(GameObject panel, float seconds = SettleSeconds, bool liveAtOnce = false)
        {
            if (panel == null) return;
            var cg = FadeGroup(panel);
            // As in Hide, the policy is recorded once, from the group's current switches.
            var policy = panel.GetComponent<LivePolicy>();
            if (policy == null)
            {
                policy = panel.AddComponent<LivePolicy>();
                policy.blocks = cg.blocksRaycasts;
                policy.interactable = cg.interactable;
            }
            CancelLeave(panel);
            // An inactive panel always starts from alpha 0. An active one starts from its current
            // alpha, so a fade-in that interrupts a leave continues from the partly faded value.
            float from = panel.activeSelf ? cg.alpha : 0f;
            panel.SetActive(true);
            cg.alpha = from;
            bool blocks = policy.blocks;
            bool interactable = policy.interactable;
            // With liveAtOnce, input is on from the start, still limited by the policy.
            cg.blocksRaycasts = liveAtOnce && blocks;
            cg.interactable = liveAtOnce && interactable;
            // The token is read after CancelLeave's bump, so this tween survives its own cancel
            // but stops on any later Leave or CancelLeave.
            int token = Token(panel);
            Tween.Run(seconds, k =>
            {
                if (cg == null || Token(panel) != token) return;
                cg.alpha = Mathf.Lerp(from, 1f, k);
                // The threshold is compared with the tween step k, not with alpha, so a fade that
                // starts partway up turns input on later in alpha terms.
                if (k >= LiveAtAlpha)
                {
                    cg.blocksRaycasts = blocks;
                    cg.interactable = interactable;
                }
            }, Ease.OutCubic, 0f, () =>
            {
                // At the end alpha is exactly 1 and the policy switches are applied, unless a
                // later bump has taken over the panel.
                if (cg == null || Token(panel) != token) return;
                cg.alpha = 1f;
                cg.blocksRaycasts = blocks;
                cg.interactable = interactable;
            }, false);
        }

        /// <summary>Lets one panel leave, then settles the other in its place.</summary>
        public static void Swap(GameObject from, GameObject to, float drop = 10f)
        {
            // Swapping a panel with itself does nothing.
            if (from == to) return;
            // If from is null, inactive or already leaving, Leave calls back at once, so to
            // settles without waiting.
            Leave(from, () =>
            {
                if (to == null) return;
                to.SetActive(true);
                Settle(to, true, 0f, drop);
            }, LeaveSeconds, 6f);
        }

        public static void SlideIn(GameObject go, Vector2 from, float delay = 0f, float seconds = 0.25f)
        {
            // from is an offset from the rest position: (0,-40) slides the panel up from 40 units
            // below while it fades in over 0.25 seconds.
            Arrive(go, from, true, delay, seconds);
        }

        /// <summary>Whether a panel is fully shown and not leaving.</summary>
        public static bool Arrived(GameObject panel)
        {
            if (panel == null) return false;
            var cg = panel.GetComponent<CanvasGroup>();
            // A panel with no CanvasGroup counts as arrived. Otherwise it needs alpha of at least
            // 0.99, which tolerates float error, and no running leave.
            return cg == null || (cg.alpha >= 0.99f && !Leaving(panel));
        }

        /// <summary>
        /// Shared by Settle and SlideIn: it places the panel at rest plus an offset and tweens it
        /// back to rest, optionally fading it in. An optional skip function can finish the
        /// animation early.
        /// </summary>
        static void Arrive(GameObject go, Vector2 from, bool fade, float delay, float seconds, System.Func<bool> skip = null)
        {
            // Stops any leave first, so that leave's end step cannot deactivate the panel halfway
            // through its arrival.
            CancelLeave(go);
            var rt = (RectTransform)go.transform;
            var layout = LayoutParent(rt);
            var rest = layout != null ? LayoutRest(rt, layout) : RestOf(rt);
            // With fade off there is no group, so only the position animates and the input
            // switches are left alone.
            var cg = fade ? FadeGroup(go) : null;
            bool wasBlocking = true, wasInteractable = true;
            if (cg != null)
            {
                var policy = go.GetComponent<LivePolicy>();
                if (policy == null)
                {
                    policy = go.AddComponent<LivePolicy>();
                    policy.blocks = cg.blocksRaycasts;
                    policy.interactable = cg.interactable;
                }
                wasBlocking = policy.blocks;
                wasInteractable = policy.interactable;
                // The panel starts invisible and with input off. The recorded policy decides what
                // comes back.
                cg.alpha = 0f;
                cg.blocksRaycasts = false;
                cg.interactable = false;
            }
            // The panel is at its start offset right away, even while the delay runs.
            rt.anchoredPosition = rest + from;
            // While waiting out the delay, a skip request snaps the panel straight into place.
            if (skip != null && delay > 0f)
                Tween.Run(delay, _ =>
                {
                    // Runs on every step of the delay tween. Once skip returns true, the panel
                    // snaps to rest and becomes fully visible and live.
                    if (rt == null || !skip()) return;
                    rt.anchoredPosition = layout != null ? LayoutRest(rt, layout) : RestOf(rt);
                    if (cg == null) return;
                    cg.alpha = 1f;
                    cg.blocksRaycasts = wasBlocking;
                    cg.interactable = wasInteractable;
                }, null, 0f, null, false);
            // The main tween starts after the delay and passes no easing function, so alpha
            // follows k linearly.
            Tween.Run(seconds, k =>
            {
                if (rt == null) return;
                // Forcing k to 1 puts the panel at rest and fully visible on this step.
                if (skip != null && skip()) k = 1f;
                // The rest is recomputed on every step, so a layout reflow during the animation is
                // followed.
                rest = layout != null ? LayoutRest(rt, layout) : RestOf(rt);
                rt.anchoredPosition = rest + from * (1f - k);
                if (cg == null) return;
                cg.alpha = k;
                if (k >= LiveAtAlpha)
                {
                    cg.blocksRaycasts = wasBlocking;
                    cg.interactable = wasInteractable;
                }
            }, null, delay, () =>
            {
                if (cg != null)
                {
                    cg.blocksRaycasts = wasBlocking;
                    cg.interactable = wasInteractable;
                }
                // Once the animation ends, the layout group is asked to rebuild so it takes back
                // control of the child's position.
                if (rt != null && layout != null) LayoutRebuilder.MarkLayoutForRebuild(rt);
            }, false);
        }

        /// <summary>
        /// The first call records the current position. Later calls return that recorded value even
        /// after the panel has moved, until SetRest replaces it.
        /// </summary>
        public static Vector2 RestOf(RectTransform rt)
        {
            var pos = rt.GetComponent<RestPosition>();
            if (pos == null)
            {
                pos = rt.gameObject.AddComponent<RestPosition>();
                pos.rest = rt.anchoredPosition;
            }
            return pos.rest;
        }

        public static void SetRest(RectTransform rt, Vector2 rest)
        {
            var pos = rt.GetComponent<RestPosition>();
            if (pos == null) pos = rt.gameObject.AddComponent<RestPosition>();
            pos.rest = rest;
        }

        /// <summary>The parent when it runs a layout group, else null.</summary>
        public static RectTransform LayoutParent(RectTransform rt)
        {
            // Any LayoutGroup on the direct parent counts. A grandparent's layout is not
            // considered.
            var parent = rt.parent as RectTransform;
            return parent != null && parent.GetComponent<LayoutGroup>() != null ? parent : null;
        }

        public static Vector2 LayoutRest(RectTransform rt, RectTransform layout)
        {
            // Forces the parent's layout to rebuild at once, so the position read is where the
            // group puts the child right now. Arrive calls this on every step while a panel inside
            // a layout group moves.
            LayoutRebuilder.ForceRebuildLayoutImmediate(layout);
            return rt.anchoredPosition;
        }

        public static CanvasGroup FadeGroup(GameObject page)
        {
            var cg = page.GetComponent<CanvasGroup>();
            return cg != null ? cg : page.AddComponent<CanvasGroup>();
        }

        /// <summary>A screen-space overlay HUD canvas kept at a whole-number scale.</summary>
        public static UnityEngine.Canvas Canvas(Transform parent)
        {
            // Creates the canvas under the given parent with an overlay render mode, a scaler and
            // a raycaster, and returns the Canvas.
            var go = new GameObject("HudCanvas", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var canvas = go.AddComponent<UnityEngine.Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = go.AddComponent<CanvasScaler>();
            // ConstantPixelSize makes scaleFactor alone set the UI size. The initial factor is
            // applied here, and IntegerScale keeps it up to date afterwards.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.referenceResolution = new Vector2(BaseWidth, BaseHeight);
            scaler.scaleFactor = IntegerScaleFor(Screen.width, Screen.height);
            go.AddComponent<IntegerScale>();
            // 16 pixels per unit, matching the CanvasScaler's reference for sprites.
            scaler.referencePixelsPerUnit = 16f;
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// <summary>
        /// Reads GameSettings.UiScale on every call, so a changed setting takes effect at the next
        /// IntegerScale update after ScaleChanged.
        /// </summary>
        public static float IntegerScaleFor(int width, int height) => ScaleFor(width, height, GameSettings.UiScale);

        /// <summary>The largest whole scale of the base resolution, one step larger when the fit size still fits.</summary>
        public static int AutoScale(int width, int height)
        {
            // The whole number of base resolutions that fit, never below 1: 1920x1080 gives 2, and
            // 2560x1440 gives floor(2.67) = 2.
            int scale = Mathf.Max(1, Mathf.FloorToInt(Mathf.Min(width / (float)BaseWidth, height / (float)BaseHeight)));
            // One step more is taken if the fit size still fits: 2560x1440 at 3 leaves 853x480, so
            // it returns 3, while 1920x1080 at 3 leaves 640x360 and stays at 2.
            return Fits(width, height, scale + 1) ? scale + 1 : scale;
        }

        /// <summary>
        /// The largest scale that leaves at least 840x480, never below 1: 2560x1440 gives min(3.05,
        /// 3) = 3, and 1920x1080 gives 2.
        /// </summary>
        public static int MaxScale(int width, int height)
            => Mathf.Max(1, Mathf.FloorToInt(Mathf.Min(width / (float)FitWidth, height / (float)FitHeight)));

        /// <summary>
        /// Float division, so 1440/3 = 480 meets the height limit exactly.
        /// </summary>
        static bool Fits(int width, int height, int scale)
            => (float)width / scale >= FitWidth && (float)height / scale >= FitHeight;

        /// <summary>A capture scale wins; a setting of 0 or less is automatic; otherwise the setting, capped to what fits.</summary>
        public static float ScaleFor(int width, int height, int setting)
            => CaptureScale > 0 ? CaptureScale : setting <= 0 ? AutoScale(width, height) : Mathf.Min(setting, MaxScale(width, height));

        /// <summary>The next UI scale setting: auto, then 1 up to the largest that fits, then auto again.</summary>
        public static int NextUiScale(int setting, int width, int height)
        {
            // Cycles through the settings. On 1920x1080 the maximum is 2, so the order is 0, 1, 2,
            // 0. A setting already above the maximum, for example after the window shrank, also
            // goes back to 0.
            int max = MaxScale(width, height);
            if (setting <= 0) return 1;
            return setting < max ? setting + 1 : 0;
        }

        public static string UiScaleLabel(int setting, int width, int height)
        {
            // ScaleFor gives the effective scale. A CaptureScale in force shows up here as the
            // scale too.
            int scale = (int)ScaleFor(width, height, setting);
            if (setting <= 0) return Loc.F("settings.ui_scale.auto", ("scale", scale));
            // A setting capped by the screen shows both numbers: setting 3 on 1920x1080 runs at 2.
            if (scale != setting) return Loc.F("settings.ui_scale.fits", ("setting", setting), ("scale", scale));
            // The setting applies unchanged, so it shows as X followed by the scale, for example
            // X2.
            return string.Format("X{0}", scale);
        }

        /// <summary>
        /// Starts at 0. IntegerScale compares it with the last value it saw.
        /// </summary>
        public static int ScaleVersion { get; private set; }

        /// <summary>Tells every HUD canvas to recompute its scale.</summary>
        public static void ScaleChanged()
        {
            // Each call makes every IntegerScale apply the scale again on its next LateUpdate,
            // even if the screen size is unchanged.
            ScaleVersion++;
        }

        public static RectTransform Anchor(GameObject go, Vector2 anchor, Vector2 offset)
        {
            // Anchors and pivot share one point, so the offset is measured from that corner or
            // edge: an anchor of (1,0) with offset (-8,8) puts the bottom-right corner 8 units in
            // from both edges.
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = offset;
            return rt;
        }

        public static Transform IconRow(Transform parent, string iconKey)
        {
            // A left-aligned row that starts with one IconCell. Callers add further children, such
            // as an odometer, after it.
            var go = new GameObject("IconRow", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 2;
            h.childForceExpandWidth = false; h.childForceExpandHeight = false;
            h.childControlWidth = true; h.childControlHeight = true;
            h.childAlignment = TextAnchor.MiddleLeft;
            IconCell(go.transform, iconKey);
            return go.transform;
        }

        /// <summary>
        /// Pairs an icon row with an odometer field and tints the digits between a cold and a warm
        /// colour according to a heat value. Heat jumps when the target climbs and cools over time.
        /// Set takes the frame's delta time, which drives both the odometer and the cooling.
        /// </summary>
        public sealed class Readout
        {
            /// <summary>How quickly the shown value closes on its target (exponential, per second).</summary>
            public const float RollRate = 9f;
            /// <summary>How fast the row cools back once the value stops climbing.</summary>
            public const float CoolPerSecond = 3f;

            /// <summary>Digits in the odometer field.</summary>
            public const int FieldDigits = 8;
            public readonly Odometer Digits;
            public readonly Transform Row;
            public readonly Image Icon;
            /// <summary>
            /// The colour at heat 0 and at heat 1. Heats in between blend the two.
            /// </summary>
            readonly Color32 cold, warm;
            float heat;
            /// <summary>
            /// -1 lies outside heat's 0 to 1 range, so the first Set always applies a colour.
            /// </summary>
            float wasHeat = -1f;
            /// <summary>
            /// A sentinel: the first Set takes its target as the previous value, so a readout that
            /// starts at a large number does not flare up.
            /// </summary>
            int last = int.MinValue;

            internal Readout(Odometer digits, Transform row, Image icon, Color32 cold, Color32 warm)
            {
                Digits = digits; Row = row; Icon = icon; this.cold = cold; this.warm = warm;
            }

            /// <summary>How far the displayed value has travelled toward its target after one frame:
            /// exponential settle, never overshooting, and snapping shut for the last half-point.</summary>
            public static float RollStep(float shown, int target, float dt)
            {
                // The gap closes by dt times 9 each frame, clamped to at most the whole gap. From
                // 0 toward 100 at dt 1/60 the step is 15 points. A dt of 1/9 second or more lands
                // on the target directly, and a negative dt counts as 0.
                float v = Mathf.Lerp(shown, target, Mathf.Clamp01(Mathf.Max(0f, dt) * RollRate));
                // Near the end, for example at 99.66 toward 100, the remaining gap is under half a
                // point, so the target is returned exactly.
                return Mathf.Abs(target - v) < 0.5f ? target : v;
            }

            /// <summary>How hot the readout is after one frame at <paramref name="climb"/> points up.</summary>
            public static float HeatStep(float heat, int climb, float dt)
            {
                // Cools by 3 per second and never goes below 0: from 1, heat reaches 0 after a
                // third of a second with no climb.
                float cooled = Mathf.Max(0f, heat - CoolPerSecond * Mathf.Max(0f, dt));
                if (climb <= 0) return cooled;
                // A climb sets a floor that grows with its logarithm: 1 point gives about 0.38, 9
                // gives 0.58, 99 gives about 0.86, and about 316 or more reaches 1. A hotter
                // current heat is kept.
                return Mathf.Max(cooled, Mathf.Clamp01(0.3f + 0.28f * Mathf.Log10(1f + climb)));
            }

            public void Set(int target, float dt)
            {
                if (last == int.MinValue) last = target;
                // A falling target gives a negative climb, which only cools.
                heat = HeatStep(heat, target - last, dt);
                last = target;
                Digits.Set(target, dt);
                // The colour is set only when heat changes, so once heat rests at 0 no further
                // SetColour calls are made.
                if (heat == wasHeat) return;
                wasHeat = heat;
                Digits.SetColour(Color32.Lerp(cold, warm, heat));
            }
        }

        public static Readout IconReadout(Transform parent, string iconKey, Color32 cold, Color32 warm)
        {
            var row = IconRow(parent, iconKey);
            // Looked up before the odometer is created, so the only Image in the row at this point
            // is the IconCell's icon.
            var icon = row.GetComponentInChildren<Image>();
            return new Readout(Odometer.Create(row, Readout.FieldDigits, cold, FontSize), row, icon, cold, warm);
        }

        /// <summary>Outlines a readout's digits in the recess colour.</summary>
        public static void OutlineReadout(Readout r)
        {
            if (r == null || r.Digits == null) return;
            // Every text in the odometer gets the Recess outline.
            foreach (var t in r.Digits.Texts)
                PixelOutline.On(t, Recess);
        }

        public static Sprite IconSprite(string key) => Library.Resolve(key);

        /// <summary>Square one-icon button (play/pause, speed).</summary>
        public static Button IconSquareButton(Transform parent, string iconKey, UnityEngine.Events.UnityAction onClick, out Image iconImg)
        {
            var go = new GameObject("IconBtn", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // The square backing is its own first child, so it stays behind the icon.
            var bg = new GameObject("Bg", typeof(RectTransform));
            bg.transform.SetParent(go.transform, false);
            var bgRt = (RectTransform)bg.transform; bgRt.anchorMin = Vector2.zero; bgRt.anchorMax = Vector2.one;
            bgRt.offsetMax = bgRt.offsetMin = Vector2.zero;
            bg.AddComponent<LayoutElement>().ignoreLayout = true;
            var img = bg.AddComponent<Image>();
            img.sprite = NineSlice(SpriteKeys.Ui("button"), 5);
            img.type = Image.Type.Sliced; img.pixelsPerUnitMultiplier = 1f;
            var rowLe = go.AddComponent<LayoutElement>();
            // A fixed 24x24 box that neither grows nor stretches.
            rowLe.minWidth = rowLe.preferredWidth = 24; rowLe.minHeight = rowLe.preferredHeight = 24;
            rowLe.flexibleWidth = 0;
            var btn = go.AddComponent<Button>();
            NoTint(btn);
            btn.targetGraphic = img;
            btn.onClick.AddListener(onClick);

            var iconGo = new GameObject("Icon", typeof(RectTransform));
            iconGo.transform.SetParent(go.transform, false);
            iconImg = iconGo.AddComponent<Image>();
            iconImg.sprite = Library.Resolve(iconKey);
            iconImg.color = Color.white;
            iconImg.raycastTarget = false;
            var irt = (RectTransform)iconGo.transform;
            irt.anchorMin = irt.anchorMax = new Vector2(0.5f, 0.5f);
            // The icon keeps its full native size, with no cap.
            irt.sizeDelta = NativeSize(iconImg.sprite);
            // Here the size equals the sprite rect, so the ratio in CentreArt is 1 and the offset
            // is applied unscaled.
            CentreArt(iconImg);   // square icons can still ship trimmed art
            btn.transition = Selectable.Transition.None;
            var feel = go.AddComponent<ButtonFeel>();
            feel.Chrome = "button";
            return btn;
        }

        /// <summary>A wide bar: castle HP ramp, etc. Built full.</summary>
        public static Meter MakeMeter(Transform parent, Color32 fillColor, float height = 10f)
        {
            // The housing is one sliced Image whose width flexes and whose height is fixed. Inside
            // it are the fill with its edge lines, the tick marks and a hidden band, in that
            // drawing order.
            var go = new GameObject("Meter", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Image>();
            t.sprite = NineSlice(SpriteKeys.Ui("meter"), 3);
            t.type = Image.Type.Sliced;
            t.pixelsPerUnitMultiplier = 1f;
            t.color = Color.white; t.raycastTarget = false;
            // A fixed height in the column; the width flexes.
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = height; le.flexibleWidth = 1f;

            // The fill sits 2 px inside the housing's border.
            var fillGo = new GameObject("Fill", typeof(RectTransform));
            fillGo.transform.SetParent(go.transform, false);
            var fillRt = (RectTransform)fillGo.transform;
            fillRt.anchorMin = Vector2.zero; fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = new Vector2(2, 2); fillRt.offsetMax = new Vector2(-2, -2);
            // Flat fill; the lit, dark and lead edge lines carry the bevel.
            var fillImg = fillGo.AddComponent<Image>();
            fillImg.color = fillColor;
            fillImg.raycastTarget = false;

            // The edge lines ride on the fill, so they follow its end as the value changes.
            var lineArea = new GameObject("Lines", typeof(RectTransform));
            lineArea.transform.SetParent(fillGo.transform, false);
            var lineRt = (RectTransform)lineArea.transform;
            lineRt.anchorMin = Vector2.zero; lineRt.anchorMax = Vector2.one;
            lineRt.offsetMin = Vector2.zero; lineRt.offsetMax = Vector2.zero;
            var lit = Scale(fillColor, 1.25f);
            var dark = Scale(fillColor, 0.7f);
            MeterLine(lineArea.transform, "Lit", lit, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, 1));
            MeterLine(lineArea.transform, "Dark", dark, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 0), new Vector2(0, 1));
            MeterLine(lineArea.transform, "Lead", dark, new Vector2(1, 0), new Vector2(1, 1), new Vector2(1, 0.5f), new Vector2(1, 0));
            // Two 1x2 marks per fraction, one hanging from the top and one rising from the bottom,
            // each 2 units inside the housing, so three fractions give six marks. They belong to
            // the housing, not the fill, so they stay put and draw over the fill.
            foreach (var f in MeterTicks)
            for (int s = 0; s < 2; s++)
            {
                var tickGo = new GameObject("Tick", typeof(RectTransform));
                tickGo.transform.SetParent(go.transform, false);
                var tick = (RectTransform)tickGo.transform;
                float edge = s == 0 ? 1f : 0f;
                tick.anchorMin = tick.anchorMax = new Vector2(f, edge);
                tick.pivot = new Vector2(0.5f, edge);
                tick.sizeDelta = new Vector2(1, 2);
                tick.anchoredPosition = new Vector2(0, s == 0 ? -2 : 2);
                var timg = tickGo.AddComponent<Image>();
                timg.color = new Color32(36, 44, 60, 255);
                timg.raycastTarget = false;
            }

            // Range highlight inside the border ring, hidden until SetBand gives it a range.
            var bandGo = new GameObject("Band", typeof(RectTransform));
            bandGo.transform.SetParent(go.transform, false);
            var band = (RectTransform)bandGo.transform;
            // Only the vertical insets are set here. SetBand supplies the anchors later, which
            // keep the band 2 units inside the top and bottom and let it span from..to of the
            // housing width.
            band.offsetMin = new Vector2(0, 2); band.offsetMax = new Vector2(0, -2);
            var bandImg = bandGo.AddComponent<Image>();
            bandImg.color = PipShield;
            bandImg.raycastTarget = false;
            bandGo.SetActive(false);

            // The meter starts full. Ramped is off by default, so the fill keeps the colour passed
            // in.
            var meter = new Meter { Root = go.transform as RectTransform, Fill = fillRt, Band = band, Lines = lineArea };
            meter.Set(1f);
            return meter;
        }

        public sealed class Meter
        {
            public RectTransform Root, Fill, Band;
            /// <summary>The edge-line holder. Hidden while the bar is empty and shown again the
            /// moment a value appears.</summary>
            public GameObject Lines;
            /// <summary>Only a ramped meter recolours its fill with fullness; elsewhere the fill
            /// colour keeps its own meaning.</summary>
            public bool Ramped;
            /// <summary>
            /// Looked up on the first ramped Set and reused after that.
            /// </summary>
            Image fillImage;

            public void Set(float fraction01)
            {
                float f = Mathf.Clamp01(fraction01);
                // The fill keeps its 2-unit offsets, so its right edge sits 2 units left of the
                // fraction point of the housing width.
                Fill.anchorMax = new Vector2(f, 1);
                // Below 0.002 the edge lines are hidden, so an empty bar shows no stray bevel.
                // SetActive is called only when the state changes.
                if (Lines != null && Lines.activeSelf != (f > 0.002f)) Lines.SetActive(f > 0.002f);
                if (!Ramped) return;
                if (fillImage == null) fillImage = Fill.GetComponent<Image>();
                // Ramp colours by fraction: 0.8 gives Ink, 0.5 gives Gold, 0.3 gives HpRed.
                if (fillImage != null) fillImage.color = PipRow.RampFor(f);
            }

            /// <summary>Highlight a range on the axis (power upgrade: ghost gain / guides).</summary>
            public void SetBand(float from01, float to01)
            {
                if (Band == null) return;
                float a = Mathf.Clamp01(from01), b = Mathf.Clamp01(to01);
                // An empty or reversed range, for example from 0.6 to 0.4, hides the band.
                Band.gameObject.SetActive(b > a);
                Band.anchorMin = new Vector2(a, 0); Band.anchorMax = new Vector2(b, 1);
            }
        }

        /// <summary>Tick marks at a quarter, half and three quarters of a meter.</summary>
        public static readonly float[] MeterTicks = { 0.25f, 0.5f, 0.75f };

        /// <summary>
        /// Alpha is not scaled, only the colour channels.
        /// </summary>
        static Color Scale(Color32 c, float k) =>
            new Color(Mathf.Clamp01(c.r / 255f * k), Mathf.Clamp01(c.g / 255f * k), Mathf.Clamp01(c.b / 255f * k), c.a / 255f);

        /// <summary>
        /// Along the axis whose anchors differ, a size of 0 stretches the line over the full
        /// length. The other component, 1, makes it one unit thick.
        /// </summary>
        static void MeterLine(Transform parent, string name, Color col, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
            rt.pivot = pivot; rt.sizeDelta = size; rt.anchoredPosition = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.color = col;
            img.raycastTarget = false;
        }

        /// <summary>Darken overlay that fills the panel's slot (for cooldown sweeps).</summary>
        public static Image CooldownRing(Transform parent)
        {
            var go = new GameObject("Cooldown", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var le = go.AddComponent<LayoutElement>();
            le.ignoreLayout = true;
            var img = go.AddComponent<Image>();
            // Same sprite as the slot so the radial fill covers the slot's shape.
            img.sprite = Library.Resolve(SpriteKeys.Ui("slot"));
            img.type = Image.Type.Filled;
            img.fillMethod = Image.FillMethod.Radial360;
            // The radial fill starts at the top and runs counter-clockwise. fillAmount is not set
            // here, so the slot is fully covered until the caller changes it.
            img.fillOrigin = (int)Image.Origin360.Top;
            img.fillClockwise = false;
            img.color = new Color(0.05f, 0.05f, 0.1f, 0.65f);
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Small countdown text for inside a cooldown ring.</summary>
        public static Text CooldownSeconds(Transform slot)
        {
            // Created at size 32, centred over the whole slot and outside its layout.
            var t = Label(slot, "", 32);
            t.raycastTarget = false;
            t.alignment = TextAnchor.MiddleCenter;
            var le = t.GetComponent<LayoutElement>();
            if (le != null) le.ignoreLayout = true;
            var rt = t.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            PixelOutline.On(t, Recess);
            // Hidden at creation. The caller shows it while a cooldown is running.
            t.gameObject.SetActive(false);
            return t;
        }

        /// <summary>Toolbar slot: a backing with a child icon, a lock plate and an optional hotkey
        /// label in the top-left corner. <paramref name="iconScale"/> in MakeSlot scales the icon
        /// from its native size.</summary>
        public sealed class Slot
        {
            public Button Button;
            internal Image Bg, IconImage;
            internal Text Hotkey;
            public Text Count;
            /// <summary>
            /// Backing sprites resolved once in MakeSlot and swapped by SetState.
            /// </summary>
            internal Sprite Normal, Selected, Disabled, Active, Ready;
            /// <summary>Shows the ready backing on the slot.</summary>
            public void ShowReadyRim()
            {
                // Overrides the backing only until the next SetState call picks one again.
                if (Ready != null) Bg.sprite = Ready;
            }
            /// <summary>The lock plate, shown on locked slots only.</summary>
            public Image Lock;

            /// <summary>
            /// The shorter overloads pass false for running and locked.
            /// </summary>
            public void SetState(bool isSelected, bool affordable) => SetState(isSelected, affordable, false, false);
            public void SetState(bool isSelected, bool affordable, bool running) => SetState(isSelected, affordable, running, false);
            public void SetState(bool isSelected, bool affordable, bool running, bool locked)
            {
                if (Lock != null && Lock.gameObject.activeSelf != locked) Lock.gameObject.SetActive(locked);
                // Precedence is locked, then running, then selected, then affordable. A selected
                // but unaffordable slot still shows the Selected backing.
                Bg.sprite = locked ? Disabled : running ? Active : isSelected ? Selected : affordable ? Normal : Disabled;
                // Locked icons take the locked tint, live but unaffordable ones the dim tint.
                bool enabled = !locked && (affordable || running);
                // Locked icons take IconLocked, a running or affordable one is white, and the rest
                // take IconDim.
                IconImage.color = locked ? IconLocked : enabled ? Color.white : IconDim;
                if (Hotkey != null) Hotkey.color = locked ? InkSoft : running ? Gold : affordable ? Ink : InkSoft;
                if (Count != null) Count.color = (!locked && affordable) ? Ink : InkSoft;
                // A running slot that is not affordable shows the Active backing and a white icon,
                // but it cannot be clicked.
                Button.interactable = affordable && !locked;
            }
        }

        public static Slot MakeSlot(Transform parent, string iconKey, string hotkey, UnityEngine.Events.UnityAction onClick, float iconScale = 1f)
        {
            // Named after the hotkey when there is one, otherwise after the icon key.
            var go = new GameObject("Slot_" + (string.IsNullOrEmpty(hotkey) ? iconKey : hotkey), typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var bg = go.AddComponent<Image>();
            bg.sprite = Library.Resolve(SpriteKeys.Ui("slot"));
            // Drawn as a Simple image, not sliced, so the slot sprite is stretched to the fixed
            // 40x40 box.
            bg.type = Image.Type.Simple;
            var butLE = go.AddComponent<LayoutElement>();
            butLE.minWidth = butLE.preferredWidth = SlotSize; butLE.minHeight = butLE.preferredHeight = SlotSize;
            butLE.flexibleWidth = butLE.flexibleHeight = 0;

            var btn = go.AddComponent<Button>();
            NoTint(btn);
            btn.targetGraphic = bg;
            if (onClick != null) btn.onClick.AddListener(onClick);
            btn.transition = Selectable.Transition.None;
            var feel = go.AddComponent<ButtonFeel>();
            feel.SpriteStates = false;

            var iconGo = new GameObject("Icon", typeof(RectTransform));
            iconGo.transform.SetParent(go.transform, false);
            var iconRt = (RectTransform)iconGo.transform;
            var iconImg = iconGo.AddComponent<Image>();
            iconImg.sprite = Library.Resolve(iconKey);
            iconImg.color = Color.white;
            iconImg.raycastTarget = false;
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            iconRt.pivot = iconImg.sprite != null ? new Vector2(iconImg.sprite.pivot.x / iconImg.sprite.rect.width, iconImg.sprite.pivot.y / iconImg.sprite.rect.height) : new Vector2(0.5f, 0.5f);
            // iconScale multiplies the native size, so a 32x32 sprite at 1.5 becomes 48x48.
            // CentreArt then scales the art offset by the same 1.5.
            iconRt.sizeDelta = NativeSize(iconImg.sprite) * iconScale;
            CentreArt(iconImg);   // per-icon trim centring

            var lockGo = new GameObject("Lock", typeof(RectTransform));
            lockGo.transform.SetParent(go.transform, false);
            var lockImg = lockGo.AddComponent<Image>();
            lockImg.sprite = Library.Resolve(SpriteKeys.Ui("slot_lock"));
            lockImg.raycastTarget = false;
            var lockRt = (RectTransform)lockGo.transform;
            lockRt.anchorMin = lockRt.anchorMax = new Vector2(0.5f, 0.5f);
            lockRt.pivot = new Vector2(0.5f, 0.5f);
            // The lock covers the whole slot.
            lockRt.sizeDelta = Vector2.one * HudSkin.SlotSize;
            lockRt.anchoredPosition = Vector2.zero;
            // Hidden until SetState is called with locked.
            lockGo.SetActive(false);

            Text hk = null;
            if (!string.IsNullOrEmpty(hotkey))
            {
                hk = Label(go.transform, hotkey, FontSize);
                hk.raycastTarget = false;
                var hkrt = hk.rectTransform;
                hkrt.pivot = new Vector2(0f, 1f);
                hkrt.anchorMax = hkrt.anchorMin = new Vector2(0f, 1f);
                // The label's top-left corner sits 4 units right of and 3 units below the slot's
                // top-left corner, in an 8x10 box that the text may overflow.
                hkrt.anchoredPosition = new Vector2(4, -3);
                hkrt.sizeDelta = new Vector2(8f, 10f);
                PixelOutline.On(hk, Recess);
            }

            var slot = new Slot
            {
                Lock = lockImg, Button = btn, Bg = bg, IconImage = iconImg, Hotkey = hk, Ready = Library.Resolve(SpriteKeys.Ui("slot_ready")),
                Normal = Library.Resolve(SpriteKeys.Ui("slot")),
                Selected = Library.Resolve(SpriteKeys.Ui("slot_selected")),
                Disabled = Library.Resolve(SpriteKeys.Ui("slot_disabled")),
                Active = Library.Resolve(SpriteKeys.Ui("slot_active")),
            };
            // Starts unselected and affordable: the Normal backing, a white icon and a clickable
            // button.
            slot.SetState(false, true);
            return slot;
        }

        /// <summary>Daily-count label inside a toolbar slot.</summary>
        public static Text SlotCount(Slot slot)
        {
            var t = Label(slot.Button.transform, "", FontSize);
            t.raycastTarget = false;
            t.alignment = TextAnchor.MiddleRight;
            var le = t.GetComponent<LayoutElement>();
            if (le != null) le.ignoreLayout = true;
            // Anchored to the slot's bottom-right corner.
            var rt = t.rectTransform;
            rt.pivot = new Vector2(1f, 0f);
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            // A 34x10 box whose bottom-right corner sits 3 units in from the right edge and 2
            // units up from the bottom. The text is right-aligned inside it.
            rt.sizeDelta = new Vector2(34f, 10f);
            rt.anchoredPosition = new Vector2(-3, 2);
            PixelOutline.On(t, Recess);
            slot.Count = t;
            return t;
        }

        /// <summary>A row of health pips, drawn full.</summary>
        public static PipRow Pips(Transform parent)
        {
            var go = new GameObject("Pips", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 1;
            h.childForceExpandWidth = false; h.childForceExpandHeight = false;
            h.childControlWidth = true; h.childControlHeight = true;
            h.childAlignment = TextAnchor.MiddleLeft;
            // Twelve pips of 12x10 with 1 unit between them, making the row 12*12 + 11 = 155 units
            // wide.
            var pips = new Image[PipRow.Cells];
            for (int i = 0; i < pips.Length; i++)
            {
                var pip = new GameObject("Pip", typeof(RectTransform));
                pip.transform.SetParent(go.transform, false);
                pips[i] = pip.AddComponent<Image>();
                pips[i].raycastTarget = false;
                var le = pip.AddComponent<LayoutElement>();
                le.minWidth = le.preferredWidth = 12f;
                le.minHeight = le.preferredHeight = 10f;
            }
            var row = new PipRow(pips);
            // Starts full with no shield.
            row.Set(1f);
            return row;
        }

        /// <summary>Whether the given screen point is over any UI raycast target.</summary>
        public static bool PointerOverUi(Vector2 screen) => PointerOverUi(screen, null);

        /// <summary>As above, but hits on <paramref name="ignore"/> itself do not count.</summary>
        public static bool PointerOverUi(Vector2 screen, GameObject ignore)
        {
            var es = EventSystem.current;
            // With no EventSystem there is nothing to hit, so the screen point counts as not over
            // UI.
            if (es == null) return false;
            // The event data belongs to one EventSystem, so it is rebuilt when the current one
            // changes.
            if (pointerData == null || pointerDataOwner != es)
            {
                pointerData = new PointerEventData(es);
                pointerDataOwner = es;
            }
            pointerData.position = screen;
            raycastHits.Clear();
            es.RaycastAll(pointerData, raycastHits);
            // Without an ignore object, any hit counts.
            if (ignore == null) return raycastHits.Count > 0;
            for (int i = 0; i < raycastHits.Count; i++)
            {
                var hit = raycastHits[i].gameObject;
                // Only the hit object itself is compared, so hits on children of the ignored
                // object still count.
                if (hit != null && hit != ignore) return true;
            }
            return false;
        }

        /// <summary>A row of health pips: HP in the ramp colour, then shield, then lost.</summary>
        public sealed class PipRow
        {
            public const int Cells = 12;
            readonly Image[] pips;
            /// <summary>
            /// Starts in the past, so there is no flash until Flash is called.
            /// </summary>
            float flashUntil = -1f;

            internal PipRow(Image[] p) => pips = p;

            /// <summary>The row itself.</summary>
            public RectTransform Root => (RectTransform)pips[0].transform.parent;

            /// <summary>Fraction to colour: ink above two thirds, gold above one third, red below.</summary>
            public static Color32 RampFor(float fraction01)
            {
                // The comparisons are strict, so exactly two thirds is Gold and exactly one third
                // is HpRed. For example, 0.5 gives Gold and 0.3 gives HpRed.
                if (fraction01 > 2f / 3f) return HudSkin.Ink;
                if (fraction01 > 1f / 3f) return HudSkin.Gold;
                return HudSkin.HpRed;
            }

            /// <summary>Round UP, floored at one pip while any health remains, so a sliver of
            /// health never reads as empty.</summary>
            public static int LitFor(float fraction01)
            {
                float f = UnityEngine.Mathf.Clamp01(fraction01);
                // Rounds up over 12 cells: 0.01 gives 1, 0.5 gives 6, 0.51 gives 7, and 0 gives 0.
                int lit = UnityEngine.Mathf.CeilToInt(f * Cells);
                return f > 0f ? UnityEngine.Mathf.Max(1, lit) : 0;
            }

            public void Set(float fraction01) => Set(fraction01, 0f);

            /// <summary>HP over shield: the first <paramref name="fraction01"/> are HP in the ramp
            /// colour, the next <paramref name="shieldFraction"/> are SHIELD in a reserved pale
            /// colour (deliberately outside the ramp, so a full shield cannot read as full health).</summary>
            public void Set(float fraction01, float shieldFraction)
            {
                int hpLit = LitFor(fraction01);
                // The shield fills the cells after HP and is capped at the row: HP 0.5 with shield
                // 0.25 lights pips 0 to 5 in Gold, pips 6 to 8 in the shield colour, and leaves 9
                // to 11 as lost.
                int shLit = UnityEngine.Mathf.Min(Cells, hpLit + UnityEngine.Mathf.CeilToInt(UnityEngine.Mathf.Clamp01(shieldFraction) * Cells));
                // During a flash the HP pips show white.
                UnityEngine.Color32 hp = VisualClock.Now < flashUntil ? (UnityEngine.Color32)UnityEngine.Color.white : RampFor(UnityEngine.Mathf.Clamp01(fraction01));
                for (int i = 0; i < pips.Length; i++)
                    pips[i].color = i < hpLit ? hp : (i < shLit ? PipShield : PipLost);
            }

            /// <summary>Bullet impact flash: HP pips show a brief white after-image. A new flash
            /// while one is running re-extends it.</summary>
            public void Flash(float seconds = 0.12f)
            {
                flashUntil = VisualClock.Now + seconds;
            }
        }
    }
}
