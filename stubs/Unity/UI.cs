// Part of a stand-in for the Unity engine (see README): the UI's graphics — Graphic, Text, Image,
// RawImage, masks and mesh effects, CanvasScaler and the GraphicRaycaster's hit test — plus the
// UnityEngine types they stand on (CanvasGroup, CanvasRenderer, Font, RectTransformUtility …).
// Nothing is drawn: a graphic keeps what is set on it and builds its vertices when it is dirty.
// Text has no font rasteriser behind it, so its sizes come from a fixed advance per character.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's UI rendering path without drawing anything. Changing a graphic's vertices
    /// registers it with CanvasUpdateRegistry. At each frame end the registry lays out every active
    /// root canvas, then rebuilds each dirty graphic that is active, keeping inactive ones dirty. A
    /// rebuild fills a shared VertexHelper, lets the mesh effects edit it, and copies the result
    /// onto the graphic's CanvasRenderer. Text sizes and lines come from TextMetrics, which
    /// TextGenerator also uses. GraphicRaycaster walks its canvas's hierarchy in drawing order,
    /// numbers each graphic's depth, tests each rect and then the graphic's own filters, and
    /// reports hits deepest first.
    /// </summary>
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        float alphaValue = 1f;
        public float alpha { get => alphaValue; set => alphaValue = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    public sealed class CanvasRenderer : Component
    {
        Color colorValue = Color.white;
        internal readonly List<UIVertex> vertices = new List<UIVertex>();
        internal readonly List<int> indices = new List<int>();
        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public int absoluteDepth { get; internal set; } = -1;
        public void SetColor(Color color) => colorValue = color;
        public Color GetColor() => colorValue;
        public void SetAlpha(float alpha) => colorValue.a = alpha;
        public float GetAlpha() => colorValue.a;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        /// <summary>
        /// Both arguments are ignored in this stub; Unity's CanvasRenderer keeps the material and
        /// texture it is given for drawing.
        /// </summary>
        public void SetMaterial(Material material, Texture texture) { }
    }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance { get; set; }
        public int glyphWidth { get; set; }
        public int glyphHeight { get; set; }
    }

    // A font with no glyph images: every character is there, half the font size wide
    // (full width for CJK and other wide scripts), and a line is 1.15 of the font size high.
    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size, fontNames = new[] { fontname } };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size, fontNames = fontnames };

        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; private set; } = 16;
        public bool dynamic => true;
        public Material material { get; set; }
        /// <summary>
        /// Any non-control character counts as present here. In Unity the answer depends on the
        /// glyphs the font really has.
        /// </summary>
        public bool HasCharacter(char c) => !char.IsControl(c) || c == '\t';
        /// <summary>
        /// Does nothing here, and GetCharacterInfo below succeeds without it. In Unity a dynamic
        /// font has character info only for characters requested into its texture.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            if (size <= 0) size = fontSize;
            info = default;
            if (!HasCharacter(ch)) return false;
            int adv = Mathf.RoundToInt(Advance(ch, size));
            info = new CharacterInfo { index = ch, size = size, style = style, advance = adv, glyphWidth = adv, glyphHeight = size };
            return true;
        }

        internal const float LineFactor = 1.15f;
        internal static float Advance(char c, int size)
        {
            if (c == '\n' || c == '\r') return 0f;
            bool wide = c >= 0x1100 && (c <= 0x115F || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFF60));
            return wide ? size : size * 0.5f;
        }
    }

    [Serializable]
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect rect) => Rect.MinMaxRect(rect.xMin - left, rect.yMin - bottom, rect.xMax + right, rect.yMax + top);
        public Rect Remove(Rect rect) => Rect.MinMaxRect(rect.xMin + left, rect.yMin + bottom, rect.xMax - right, rect.yMax - top);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    // Lays text out with the stand-in font's metrics (see Font): it counts the lines.
    public sealed class TextGenerator
    {
        public TextGenerator() { }
        public int lineCount { get; private set; }
        public int characterCount { get; private set; }

        static string Visible(string str, TextGenerationSettings settings) => settings.richText ? UI.TextMetrics.StripTags(str) : str ?? "";
        static float WrapAt(TextGenerationSettings settings) => settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0 ? settings.generationExtents.x : float.PositiveInfinity;

        /// <summary>
        /// Only the line and character counts are kept, and no vertices or per-line data are built.
        /// Best fit and font style, which Unity's generator applies, have no effect here.
        /// </summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            if (settings.font == null) { lineCount = 0; characterCount = 0; return false; }
            var visible = Visible(str, settings);
            lineCount = UI.TextMetrics.Lines(visible, settings.fontSize, WrapAt(settings)).Count;
            characterCount = visible.Length + 1;
            return true;
        }
    }

    // Screen and rectangle conversions. With no camera (a screen-space overlay canvas) world space
    // is screen pixels; with a camera the camera's own conversions are used.
    public static class RectTransformUtility
    {
        static void Ray(Camera cam, Vector2 screen, out Vector3 origin, out Vector3 direction)
        {
            if (cam == null) { origin = new Vector3(screen.x, screen.y, -100f); direction = Vector3.forward; return; }
            var a = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 1f));
            var b = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 2f));
            origin = a; direction = (b - a).normalized;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            Ray(cam, screenPoint, out var origin, out var dir);
            var normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(dir, normal);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float dist = Vector3.Dot(rect.position - origin, normal) / denom;
            if (dist < 0f) return false;
            worldPoint = origin + dir * dist;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => RectangleContainsScreenPoint(rect, screenPoint, cam, Vector4.zero);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset)
        {
            if (rect == null || !ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p)) return false;
            var r = rect.rect;
            return p.x >= r.xMin + offset.x && p.x <= r.xMax - offset.z && p.y >= r.yMin + offset.y && p.y <= r.yMax - offset.w;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender, MaxUpdateValue }

    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }
    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }

    // The end of a frame, where Unity rebuilds its canvases: the layout of every canvas, then the
    // vertices of every dirty graphic. It runs once a frame, at the engine's FrameEnded (or when
    // the engine calls StandInPerformUpdate after LateUpdate); the EventSystem calls
    // StandInEnsureFresh before it hit-tests, which runs it if the previous frame's run is missing.
    public static class CanvasUpdateRegistry
    {
        static readonly HashSet<Graphic> dirtyGraphics = new HashSet<Graphic>();
        static int lastFrame = int.MinValue;

        static CanvasUpdateRegistry() => Engine.FrameEnded += StandInPerformUpdate;

        internal static void GraphicDirty(Graphic g) => dirtyGraphics.Add(g);

        public static void StandInEnsureFresh()
        {
            if (lastFrame < Time.frameCount - 1) Run();
        }

        public static void StandInPerformUpdate()
        {
            if (lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount;
            Run();
        }

        static void Run()
        {
            // Every active root canvas gets a layout pass on each run, whether or not anything on
            // it changed; Unity rebuilds only the layouts that were marked for rebuild.
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (canvas.isActiveAndEnabled && canvas.isRootCanvas && canvas.transform is RectTransform rt)
                    LayoutRebuilder.Pass(() => LayoutRebuilder.LayoutRoots(rt));
            if (dirtyGraphics.Count == 0) return;
            var list = new List<Graphic>(dirtyGraphics);
            dirtyGraphics.Clear();
            foreach (var g in list)
                if (g != null && g.IsActive()) g.Rebuild(CanvasUpdate.PreRender);
                else if (g != null) dirtyGraphics.Add(g);
        }
    }

    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> indices = new List<int>();

        public VertexHelper() { }
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void Dispose() => Clear();
        public int currentVertCount => verts.Count;
        public int currentIndexCount => indices.Count;

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => verts[i] = vertex;

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent)
            => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, uv2 = uv2, uv3 = uv3, normal = normal, tangent = tangent });
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
            => AddVert(position, color, uv0, uv1, Vector4.zero, Vector4.zero, normal, tangent);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
            => AddVert(position, color, uv0, Vector4.zero, UIVertex.simpleVert.normal, UIVertex.simpleVert.tangent);
        public void AddVert(UIVertex v) => verts.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            for (int i = 0; i < 4; i++) AddVert(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            if (verts != null) this.verts.AddRange(verts);
            if (indices != null) this.indices.AddRange(indices);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null) return;
            int start = currentVertCount;
            this.verts.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) indices.Add(start + i);
        }

        // One vertex per triangle corner, as Unity hands them to mesh effects.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (var i in indices) stream.Add(verts[i]);
        }

        internal void CopyTo(CanvasRenderer r)
        {
            r.vertices.Clear(); r.vertices.AddRange(verts);
            r.indices.Clear(); r.indices.AddRange(indices);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_DefaultUI;
        static readonly VertexHelper s_VertexHelper = new VertexHelper();

        protected Material m_Material;
        Color m_Color = Color.white;
        bool m_RaycastTarget = true;
        CanvasRenderer m_CanvasRenderer;

        protected Graphic() { }

        public static Material defaultGraphicMaterial => s_DefaultUI ??= new Material(Shader.Find("UI/Default"));
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }
        public virtual Material materialForRendering
        {
            get
            {
                var m = material;
                foreach (var c in GetComponents<IMaterialModifier>())
                    if (!(c is Behaviour b) || b.isActiveAndEnabled) m = c.GetModifiedMaterial(m);
                return m;
            }
        }
        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public Vector4 raycastPadding { get; set; }
        public int depth => canvasRenderer.absoluteDepth;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }
        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// Does nothing in this stub, where Unity marks the layout for rebuild. Layout still
        /// happens because CanvasUpdateRegistry lays out every root canvas on each run.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() => CanvasUpdateRegistry.GraphicDirty(this);
        /// <summary>
        /// Does nothing in this stub, where Unity queues a material update. UpdateMaterial runs
        /// only as part of a vertex rebuild, and SetMaterial then ignores what it is given.
        /// </summary>
        public virtual void SetMaterialDirty() { }

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnDisable() { if (m_CanvasRenderer != null) m_CanvasRenderer.Clear(); base.OnDisable(); }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            UpdateGeometry();
            UpdateMaterial();
        }

        protected virtual void UpdateMaterial() => canvasRenderer.SetMaterial(materialForRendering, mainTexture);
        protected virtual void UpdateGeometry()
        {
            var vh = s_VertexHelper;
            vh.Clear();
            try
            {
                if (rectTransform != null && rectTransform.rect.width >= 0 && rectTransform.rect.height >= 0) OnPopulateMesh(vh);
                foreach (var c in GetComponents<IMeshModifier>())
                    if (!(c is Behaviour b) || b.isActiveAndEnabled) c.ModifyMesh(vh);
            }
            catch (Exception e) { Debug.LogException(e); }
            vh.CopyTo(canvasRenderer);
            vh.Clear();
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// Returns the rect unchanged; Unity snaps it to whole pixels when the canvas is pixel
        /// perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        // Hit test against the filters above this graphic: raycast filters (masks, images) and
        // canvas groups, up to a canvas that overrides sorting.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (var t = transform; t != null; )
            {
                bool stop = false;
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is Canvas cv && cv.overrideSorting) stop = true;
                    if (!(c is ICanvasRaycastFilter filter)) continue;
                    bool valid = true;
                    if (c is CanvasGroup group)
                    {
                        if (!group.enabled) continue;
                        if (!ignoreParentGroups)
                        {
                            if (group.ignoreParentGroups) ignoreParentGroups = true;
                            valid = filter.IsRaycastLocationValid(sp, eventCamera);
                        }
                    }
                    else valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    if (!valid) return false;
                }
                t = stop ? null : t.parent;
            }
            return true;
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        /// <summary>
        /// Applies the target color at once. Unlike Unity there is no tween, so duration and
        /// ignoreTimeScale are unused.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (!useRGB && !useAlpha) return;
            var c = canvasRenderer.GetColor();
            if (useRGB) { c.r = targetColor.r; c.g = targetColor.g; c.b = targetColor.b; }
            if (useAlpha) c.a = targetColor.a;
            canvasRenderer.SetColor(c);
        }
    }

    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        public bool maskable { get; set; } = true;
        /// <summary>
        /// Returns the material unchanged, where Unity swaps in a stencil material for a graphic
        /// under a Mask.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }

    public class Text : MaskableGraphic, ILayoutElement
    {
        string m_Text = string.Empty;
        Font m_Font;
        int m_FontSize = 14;
        FontStyle m_FontStyle;
        TextAnchor m_Alignment;
        HorizontalWrapMode m_HorizontalOverflow;
        VerticalWrapMode m_VerticalOverflow;
        float m_LineSpacing = 1f;
        bool m_RichText = true, m_BestFit, m_AlignByGeometry;


        public virtual string text
        {
            get => m_Text;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    if (string.IsNullOrEmpty(m_Text)) return;
                    m_Text = "";
                    SetVerticesDirty();
                }
                else if (m_Text != value) { m_Text = value; SetVerticesDirty(); SetLayoutDirty(); }
            }
        }
        public Font font { get => m_Font; set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        public int fontSize { get => m_FontSize; set { if (m_FontSize == value) return; m_FontSize = value; SetAllDirty(); } }
        public FontStyle fontStyle { get => m_FontStyle; set { m_FontStyle = value; SetAllDirty(); } }
        public TextAnchor alignment { get => m_Alignment; set { m_Alignment = value; SetVerticesDirty(); } }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set { m_HorizontalOverflow = value; SetAllDirty(); } }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set { m_VerticalOverflow = value; SetAllDirty(); } }
        public float lineSpacing { get => m_LineSpacing; set { m_LineSpacing = value; SetAllDirty(); } }
        public bool supportRichText { get => m_RichText; set { m_RichText = value; SetAllDirty(); } }
        /// <summary>
        /// Stored and copied into TextGenerationSettings, but neither the mesh nor the preferred
        /// sizes change to fit. Unity's best fit picks a size between resizeTextMinSize and
        /// resizeTextMaxSize.
        /// </summary>
        public bool resizeTextForBestFit { get => m_BestFit; set { m_BestFit = value; SetAllDirty(); } }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public bool alignByGeometry { get => m_AlignByGeometry; set { m_AlignByGeometry = value; SetVerticesDirty(); } }
        public float pixelsPerUnit { get { var c = canvas; return c == null ? 1f : c.scaleFactor; } }

        TextGenerator m_LayoutGenerator;
        public TextGenerator cachedTextGeneratorForLayout => m_LayoutGenerator ??= new TextGenerator();
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            generationExtents = extents, font = font, fontSize = fontSize, color = color, lineSpacing = lineSpacing,
            richText = supportRichText, scaleFactor = pixelsPerUnit, fontStyle = fontStyle, textAnchor = alignment,
            alignByGeometry = alignByGeometry, resizeTextForBestFit = resizeTextForBestFit,
            resizeTextMinSize = resizeTextMinSize, resizeTextMaxSize = resizeTextMaxSize,
            updateBounds = false, verticalOverflow = verticalOverflow, horizontalOverflow = horizontalOverflow,
            pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f), generateOutOfBounds = false,
        };

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => font == null ? 0f : TextMetrics.Width(Visible(), fontSize);

        // The layout asks for the sizes many times a frame: the last answers are kept.
        string m_SizedText; int m_SizedFont; bool m_SizedRich; float m_SizedWrap = float.NaN, m_SizedLines;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight
        {
            get
            {
                if (font == null) return 0f;
                float wrapAt = horizontalOverflow == HorizontalWrapMode.Wrap ? GetPixelAdjustedRect().width : float.PositiveInfinity;
                if (!ReferenceEquals(m_SizedText, m_Text) || m_SizedFont != fontSize || m_SizedRich != supportRichText || !(m_SizedWrap == wrapAt))
                {
                    m_SizedText = m_Text; m_SizedFont = fontSize; m_SizedRich = supportRichText; m_SizedWrap = wrapAt;
                    m_SizedLines = TextMetrics.Lines(Visible(), fontSize, wrapAt).Count;
                }
                return m_SizedLines * fontSize * Font.LineFactor * lineSpacing;
            }
        }
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        string Visible() => supportRichText ? TextMetrics.StripTags(m_Text) : m_Text;

        // One quad per printed character, laid out line by line by the same metrics as the sizes.
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            // Each quad takes the whole texture's 0 to 1 UVs and the full font size as its height,
            // instead of a glyph's own UVs and size as in Unity. fontStyle and alignByGeometry do
            // not change the quads.
            toFill.Clear();
            if (font == null || string.IsNullOrEmpty(m_Text)) return;
            var r = GetPixelAdjustedRect();
            float wrapAt = horizontalOverflow == HorizontalWrapMode.Wrap ? r.width : float.PositiveInfinity;
            var lines = TextMetrics.Lines(Visible(), fontSize, wrapAt);
            float lineH = fontSize * Font.LineFactor * lineSpacing;
            float ax = (int)alignment % 3 * 0.5f, ay = (int)alignment / 3 * 0.5f;
            float top = r.yMax - (r.height - lines.Count * lineH) * ay;
            Color32 c = color;
            for (int l = 0; l < lines.Count; l++)
            {
                float y = top - (l + 1) * lineH;
                if (verticalOverflow == VerticalWrapMode.Truncate && y < r.yMin - 0.001f) break;
                float x = r.xMin + (r.width - TextMetrics.Width(lines[l], fontSize)) * ax;
                foreach (char ch in lines[l])
                {
                    float w = Font.Advance(ch, fontSize);
                    if (!char.IsWhiteSpace(ch))
                    {
                        int v = toFill.currentVertCount;
                        toFill.AddVert(new Vector3(x, y), c, Vector2.zero);
                        toFill.AddVert(new Vector3(x, y + fontSize), c, Vector2.up);
                        toFill.AddVert(new Vector3(x + w, y + fontSize), c, Vector2.one);
                        toFill.AddVert(new Vector3(x + w, y), c, Vector2.right);
                        toFill.AddTriangle(v, v + 1, v + 2);
                        toFill.AddTriangle(v + 2, v + 3, v);
                    }
                    x += w;
                }
            }
        }

        public override string ToString() => m_Text;
    }

    internal static class TextMetrics
    {
        internal static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '<')
                {
                    int end = s.IndexOf('>', i + 1);
                    if (end > i && IsTag(s.Substring(i + 1, end - i - 1))) { i = end; continue; }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        static bool IsTag(string inner)
        {
            var t = inner.TrimStart('/');
            int cut = t.IndexOfAny(new[] { '=', ' ' });
            var name = (cut >= 0 ? t.Substring(0, cut) : t).ToLowerInvariant();
            return name == "b" || name == "i" || name == "color" || name == "size" || name == "material" || name == "quad";
        }

        internal static float Width(string s, int size)
        {
            float best = 0f, w = 0f;
            foreach (char c in s ?? "")
            {
                if (c == '\n') { best = Mathf.Max(best, w); w = 0f; continue; }
                w += Font.Advance(c, size);
            }
            return Mathf.Max(best, w);
        }

        // The text's lines: its own line breaks, and word wrap at the given width.
        internal static List<string> Lines(string s, int size, float wrapAt)
        {
            var lines = new List<string>();
            foreach (var raw in (s ?? "").Replace("\r", "").Split('\n'))
            {
                if (float.IsInfinity(wrapAt) || Width(raw, size) <= wrapAt) { lines.Add(raw); continue; }
                var line = new StringBuilder();
                float w = 0f;
                foreach (var word in raw.Split(' '))
                {
                    float ww = Width(word, size), space = line.Length > 0 ? Font.Advance(' ', size) : 0f;
                    if (line.Length > 0 && w + space + ww > wrapAt)
                    {
                        lines.Add(line.ToString());
                        line.Clear(); w = 0f; space = 0f;
                    }
                    if (space > 0f) line.Append(' ');
                    line.Append(word);
                    w += space + ww;
                }
                lines.Add(line.ToString());
            }
            return lines;
        }
    }

    public class Image : MaskableGraphic, ILayoutElement, ICanvasRaycastFilter
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        Sprite m_Sprite, m_OverrideSprite;
        Type m_Type;
        bool m_PreserveAspect, m_FillClockwise = true;
        FillMethod m_FillMethod = FillMethod.Radial360;
        float m_FillAmount = 1f, m_PixelsPerUnitMultiplier = 1f;
        int m_FillOrigin;


        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => activeSprite; set { if (m_OverrideSprite == value) return; m_OverrideSprite = value; SetAllDirty(); } }
        Sprite activeSprite => m_OverrideSprite != null ? m_OverrideSprite : sprite;
        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }
        public FillMethod fillMethod { get => m_FillMethod; set { m_FillMethod = value; m_FillOrigin = 0; SetVerticesDirty(); } }
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool fillClockwise { get => m_FillClockwise; set { m_FillClockwise = value; SetVerticesDirty(); } }
        public int fillOrigin { get => m_FillOrigin; set { m_FillOrigin = value; SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }
        public float pixelsPerUnit
        {
            get
            {
                float sprite = activeSprite != null ? activeSprite.pixelsPerUnit : 100f;
                var c = canvas;
                float reference = c != null ? c.referencePixelsPerUnit : 100f;
                return sprite / reference;
            }
        }
        public override Texture mainTexture => activeSprite != null ? activeSprite.texture : base.mainTexture;

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth
        {
            get
            {
                var s = activeSprite;
                if (s == null) return 0f;
                if (type == Type.Sliced || type == Type.Tiled) return (s.border.x + s.border.z) / pixelsPerUnit;
                return s.rect.size.x / pixelsPerUnit;
            }
        }
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight
        {
            get
            {
                var s = activeSprite;
                if (s == null) return 0f;
                if (type == Type.Sliced || type == Type.Tiled) return (s.border.y + s.border.w) / pixelsPerUnit;
                return s.rect.size.y / pixelsPerUnit;
            }
        }
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        /// <summary>
        /// Always true here. Unity's Image tests the sprite's alpha at the point when
        /// alphaHitTestMinimumThreshold is set above zero.
        /// </summary>
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) => true;

        /// <summary>
        /// Sliced, tiled and filled meshes, preserveAspect, partial fills and the sprite's UVs are
        /// not modeled here. Apart from a fill of zero, every type gets Graphic's plain quad, while
        /// Unity builds a different mesh for each type.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            if (type == Type.Filled && fillAmount <= 0f) { toFill.Clear(); return; }
            base.OnPopulateMesh(toFill);
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); SetMaterialDirty(); } }
        /// <summary>
        /// RawImage keeps Graphic's mesh, whose UVs span 0 to 1, so uvRect has no effect here;
        /// Unity maps the vertex UVs into it.
        /// </summary>
        public Rect uvRect { get => m_UVRect; set { if (m_UVRect == value) return; m_UVRect = value; SetVerticesDirty(); } }
        public override Texture mainTexture => m_Texture != null ? m_Texture : base.mainTexture;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour, ICanvasRaycastFilter, IMaterialModifier
    {
        public RectTransform rectTransform => transform as RectTransform;
        public bool showMaskGraphic { get; set; } = true;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
            => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        /// <summary>
        /// Returns the material unchanged with no stencil, so children are not clipped and
        /// showMaskGraphic changes nothing. Unity's Mask supplies stencil materials here.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        /// <summary>
        /// Only the raycast test reads padding. Unlike Unity's RectMask2D, this one neither clips
        /// nor culls its children, and softness is unused.
        /// </summary>
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
            => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera, padding);
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected Graphic graphic => GetComponent<Graphic>();
        protected BaseMeshEffect() { }
        protected override void OnEnable() { base.OnEnable(); if (graphic != null) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic != null) graphic.SetVerticesDirty(); base.OnDisable(); }
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        Vector2 m_EffectDistance = new Vector2(1f, -1f);
        bool m_UseGraphicAlpha = true;
        const float kMaxEffectDistance = 600f;


        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public Vector2 effectDistance
        {
            get => m_EffectDistance;
            set
            {
                value.x = Mathf.Clamp(value.x, -kMaxEffectDistance, kMaxEffectDistance);
                value.y = Mathf.Clamp(value.y, -kMaxEffectDistance, kMaxEffectDistance);
                if (m_EffectDistance == value) return;
                m_EffectDistance = value;
                if (graphic != null) graphic.SetVerticesDirty();
            }
        }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set { m_UseGraphicAlpha = value; if (graphic != null) graphic.SetVerticesDirty(); } }

        // Copies verts[start..end) to the end of the list, offset and tinted, and leaves the copies
        // in front: the shadow is drawn first, the original over it.
        protected void ApplyShadowZeroAlloc(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
        {
            int needed = verts.Count + end - start;
            if (verts.Capacity < needed) verts.Capacity = needed;
            for (int i = start; i < end; ++i)
            {
                var vt = verts[i];
                verts.Add(vt);
                var v = vt.position;
                v.x += x; v.y += y;
                vt.position = v;
                var c = color;
                if (m_UseGraphicAlpha) c.a = (byte)(c.a * verts[i].color.a / 255);
                vt.color = c;
                verts[i] = vt;
            }
        }
        protected void ApplyShadow(List<UIVertex> verts, Color32 color, int start, int end, float x, float y) => ApplyShadowZeroAlloc(verts, color, start, end, x, y);

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var output = new List<UIVertex>();
            vh.GetUIVertexStream(output);
            ApplyShadow(output, effectColor, 0, output.Count, effectDistance.x, effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(output);
        }
    }

    public class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            int start = 0, end = verts.Count;
            foreach (var d in new[] { new Vector2(1, 1), new Vector2(1, -1), new Vector2(-1, 1), new Vector2(-1, -1) })
            {
                ApplyShadowZeroAlloc(verts, effectColor, start, end, effectDistance.x * d.x, effectDistance.y * d.y);
                start = end;
                end = verts.Count;
            }
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }

        ScaleMode m_UiScaleMode;
        float m_ScaleFactor = 1f, m_ReferencePixelsPerUnit = 100f, m_MatchWidthOrHeight;
        Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        ScreenMatchMode m_ScreenMatchMode;
        float m_DynamicPixelsPerUnit = 1f;


        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Apply(); } }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set { m_ReferencePixelsPerUnit = value; Apply(); } }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Mathf.Max(0.01f, value); Apply(); } }
        public Vector2 referenceResolution
        {
            get => m_ReferenceResolution;
            set
            {
                const float min = 0.00001f;
                if (value.x > -min && value.x < min) value.x = min * Mathf.Sign(value.x);
                if (value.y > -min && value.y < min) value.y = min * Mathf.Sign(value.y);
                m_ReferenceResolution = value;
                Apply();
            }
        }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set { m_ScreenMatchMode = value; Apply(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Apply(); } }
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get => m_DynamicPixelsPerUnit; set { m_DynamicPixelsPerUnit = value; Apply(); } }

        Canvas Target => GetComponent<Canvas>();
        void Apply() { if (isActiveAndEnabled) Handle(); }

        protected override void OnEnable() { base.OnEnable(); Handle(); }
        protected override void OnDisable()
        {
            var c = Target;
            if (c != null) { c.scaleFactor = 1f; c.referencePixelsPerUnit = 100f; }
            base.OnDisable();
        }
        protected virtual void Update() => Handle();

        protected virtual void Handle()
        {
            var c = Target;
            if (c == null || !c.isRootCanvas) return;
            if (c.renderMode == RenderMode.WorldSpace) { Set(c, m_DynamicPixelsPerUnit, m_ReferencePixelsPerUnit); return; }
            switch (m_UiScaleMode)
            {
                case ScaleMode.ConstantPixelSize: Set(c, m_ScaleFactor, m_ReferencePixelsPerUnit); break;
                case ScaleMode.ScaleWithScreenSize: Set(c, ScreenSizeFactor(), m_ReferencePixelsPerUnit); break;
                case ScaleMode.ConstantPhysicalSize:
                {
                    float dpi = Screen.dpi > 0 ? Screen.dpi : fallbackScreenDPI;
                    float target = physicalUnit switch { Unit.Centimeters => 2.54f, Unit.Millimeters => 25.4f, Unit.Inches => 1f, Unit.Points => 72f, _ => 6f };
                    Set(c, dpi / target, m_ReferencePixelsPerUnit * target / defaultSpriteDPI);
                    break;
                }
            }
        }

        float ScreenSizeFactor()
        {
            var screen = new Vector2(Screen.width, Screen.height);
            switch (m_ScreenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(screen.x / m_ReferenceResolution.x, screen.y / m_ReferenceResolution.y);
                case ScreenMatchMode.Shrink: return Mathf.Max(screen.x / m_ReferenceResolution.x, screen.y / m_ReferenceResolution.y);
                default:
                    float logW = Mathf.Log(screen.x / m_ReferenceResolution.x, 2f);
                    float logH = Mathf.Log(screen.y / m_ReferenceResolution.y, 2f);
                    return Mathf.Pow(2f, Mathf.Lerp(logW, logH, m_MatchWidthOrHeight));
            }
        }

        static void Set(Canvas c, float scale, float ppu)
        {
            if (c.scaleFactor != scale) c.scaleFactor = scale;
            if (c.referencePixelsPerUnit != ppu) c.referencePixelsPerUnit = ppu;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public bool ignoreReversedGraphics { get; set; } = true;

        Canvas canvas => GetComponent<Canvas>();

        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null)) return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }
        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;
        public override int renderOrderPriority
        {
            get
            {
                var c = canvas;
                if (c == null || c.renderMode != RenderMode.ScreenSpaceOverlay) return base.renderOrderPriority;
                var root = c.rootCanvas;
                // Stands in for the root canvas's render order by using its index in an unsorted
                // FindObjectsByType result, where Unity uses the canvas's renderOrder.
                return Array.IndexOf(Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None), root);
            }
        }

        // A world transform carried down the hierarchy, so that each graphic costs one step.
        struct Affine
        {
            public Vector3 x, y, z, t;
            public Vector3 Point(Vector3 p) => x * p.x + y * p.y + z * p.z + t;
            public Affine Then(Transform child)
            {
                Vector3 s = child.localScale; var q = child.localRotation;
                Vector3 cx = q * new Vector3(s.x, 0f, 0f), cy = q * new Vector3(0f, s.y, 0f), cz = q * new Vector3(0f, 0f, s.z);
                return new Affine { x = x * cx.x + y * cx.y + z * cx.z, y = x * cy.x + y * cy.y + z * cy.z, z = x * cz.x + y * cz.y + z * cz.z, t = Point(child.localPosition) };
            }
            public static Affine Of(Matrix4x4 m) => new Affine
            {
                x = new Vector3(m.m00, m.m10, m.m20), y = new Vector3(m.m01, m.m11, m.m21),
                z = new Vector3(m.m02, m.m12, m.m22), t = new Vector3(m.m03, m.m13, m.m23),
            };
        }

        // The graphics drawn by this canvas (not those of a nested canvas), in drawing order.
        static void Collect(Transform t, Affine world, Canvas owner, List<(Graphic g, Affine world)> list)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var c = t.GetComponent<Canvas>();
            if (c != null && c != owner && c.enabled) return;
            foreach (var g in t.GetComponents<Graphic>()) list.Add((g, world));
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                Collect(child, world.Then(child), owner, list);
            }
        }

        // The screen point inside the graphic's (padded) rect, seen straight on as an overlay sees it.
        static bool Contains(Graphic g, Affine world, Vector2 p)
        {
            var r = g.rectTransform.rect;
            var pad = g.raycastPadding;
            Vector2 a = world.Point(new Vector3(r.xMin + pad.x, r.yMin + pad.y)), b = world.Point(new Vector3(r.xMin + pad.x, r.yMax - pad.w));
            Vector2 c = world.Point(new Vector3(r.xMax - pad.z, r.yMax - pad.w)), d = world.Point(new Vector3(r.xMax - pad.z, r.yMin + pad.y));
            float Cross(Vector2 u, Vector2 v) => (v.x - u.x) * (p.y - u.y) - (v.y - u.y) * (p.x - u.x);
            float e0 = Cross(a, b), e1 = Cross(b, c), e2 = Cross(c, d), e3 = Cross(d, a);
            const float eps = -1e-3f;
            return (e0 >= eps && e1 >= eps && e2 >= eps && e3 >= eps) || (e0 <= -eps && e1 <= -eps && e2 <= -eps && e3 <= -eps);
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            var graphics = new List<(Graphic g, Affine world)>();
            Collect(c.transform, Affine.Of(c.transform.localToWorldMatrix), c, graphics);
            var cam = eventCamera;
            var pos = eventData.position;
            var hits = new List<(Graphic g, int depth)>();
            for (int i = 0; i < graphics.Count; i++)
            {
                var (g, world) = graphics[i];
                // Here depth is the graphic's index in this canvas's hierarchy walk, rewritten on
                // every raycast. Unity's renderer takes it from the canvas's drawing instead.
                g.canvasRenderer.absoluteDepth = i;
                if (!g.raycastTarget || g.canvasRenderer.cull || !g.isActiveAndEnabled) continue;
                bool inside = cam == null ? Contains(g, world, pos) : RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, pos, cam, g.raycastPadding);
                if (inside && g.Raycast(pos, cam)) hits.Add((g, i));
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));
            foreach (var (g, d) in hits)
            {
                var go = g.gameObject;
                if (ignoreReversedGraphics)
                {
                    var forward = cam == null ? Vector3.forward : cam.transform.rotation * Vector3.forward;
                    if (Vector3.Dot(forward, go.transform.rotation * Vector3.forward) <= 0f) continue;
                }
                float distance = 0f;
                if (cam != null)
                {
                    var tf = go.transform;
                    var normal = tf.forward;
                    distance = Vector3.Dot(normal, tf.position - cam.transform.position) / Vector3.Dot(normal, cam.transform.forward);
                    if (distance < 0f) continue;
                }
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = go, module = this, distance = distance, screenPosition = pos,
                    index = resultAppendList.Count, depth = d,
                    sortingLayer = c.sortingLayerID, sortingOrder = c.sortingOrder,
                    worldPosition = go.transform.position, worldNormal = -go.transform.forward,
                });
            }
        }
    }
}
