// Part of a stand-in for the Unity engine (see README): Transform and RectTransform with parents,
// children and the anchor layout of the UI, Canvas, and the fixed Screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRef;
        internal readonly List<Transform> Children = new List<Transform>();
        protected Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        internal void TakeOver(Transform old)
        {
            localPos = old.localPos; localRot = old.localRot; localScl = old.localScl;
            parentRef = old.parentRef;
            if (parentRef != null) parentRef.Children[parentRef.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (var c in Children) c.parentRef = this;
            old.Children.Clear();
        }

        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public int hierarchyCount => 1 + Children.Sum(c => c.hierarchyCount);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentRef) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool was = gameObject.activeInHierarchy;
            parentRef?.Children.Remove(this);
            parentRef = p;
            p?.Children.Add(this);
            if (p != null) gameObject.sceneRef = p.root.gameObject.sceneRef;
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            bool now = gameObject.activeInHierarchy;
            if (was != now) ActiveChanged(now);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        internal void Detach() { parentRef?.Children.Remove(this); parentRef = null; }

        internal void ActiveChanged(bool now)
        {
            foreach (var c in gameObject.components.ToArray())
                if (c is Behaviour b && !c.destroyed)
                {
                    if (now) b.Wake(); else b.Disable();
                }
            foreach (var child in Children.ToArray())
                if (child.gameObject.activeSelf) child.ActiveChanged(now);
        }

        /// <summary>
        /// A root transform always gives 0 in this stub, unlike Unity, which returns the root's
        /// index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentRef != null ? parentRef.Children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is in this stub, unlike Unity, which reorders the
            // scene's root objects.
            if (parentRef == null) return;
            var list = parentRef.Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentRef) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public void DetachChildren() { foreach (var c in Children.ToArray()) c.SetParent(null); }

        internal virtual Vector3 LocalPos { get => localPos; set => localPos = value; }
        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(LocalPos, localRot, localScl);
                return parentRef != null ? parentRef.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentRef != null ? parentRef.localToWorldMatrix.MultiplyPoint3x4(LocalPos) : LocalPos;
            set => LocalPos = parentRef != null ? parentRef.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parentRef != null ? parentRef.rotation * localRot : localRot;
            set => localRot = parentRef != null ? Quaternion.Inverse(parentRef.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get
            {
                var p = parentRef != null ? parentRef.lossyScale : Vector3.one;
                return new Vector3(p.x * localScl.x, p.y * localScl.y, p.z * localScl.z);
            }
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        /// <summary>
        /// This stub adds d straight to localPosition, unlike Unity, where the default Space.Self
        /// moves the transform along its own rotated axes.
        /// </summary>
        public void Translate(Vector3 d) => localPosition += d;
        public void Rotate(Vector3 euler) => localRot = localRot * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        internal T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            var own = gameObject.GetComponent<T>();
            if (own != null) return own;
            foreach (var c in Children)
            {
                var found = c.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            list.AddRange(gameObject.GetComponents<T>());
            foreach (var c in Children) c.Collect(list, includeInactive);
        }
        internal T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = this; t != null; t = t.parentRef)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        Vector2 anchorMinValue = new Vector2(0.5f, 0.5f), anchorMaxValue = new Vector2(0.5f, 0.5f);
        Vector2 anchoredPos, size = new Vector2(100f, 100f), pivotValue = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 anchoredPosition { get => anchoredPos; set => anchoredPos = value; }
        public Vector3 anchoredPosition3D { get => new Vector3(anchoredPos.x, anchoredPos.y, localPos.z); set { anchoredPos = value; localPos.z = value.z; } }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }

        RectTransform ParentRect => parentRef as RectTransform;
        Canvas RootCanvas
        {
            get
            {
                if (ParentRect != null) return null;
                var c = gameObject.GetComponent<Canvas>();
                return c != null && c.renderMode != RenderMode.WorldSpace ? c : null;
            }
        }
        Vector2 ParentSize => ParentRect != null ? ParentRect.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                Vector2 s;
                var canvas = RootCanvas;
                if (canvas != null) s = new Vector2(Screen.width, Screen.height) / Mathf.Max(0.0001f, canvas.scaleFactor);
                else
                {
                    var ps = ParentSize;
                    s = new Vector2(ps.x * (anchorMaxValue.x - anchorMinValue.x), ps.y * (anchorMaxValue.y - anchorMinValue.y)) + size;
                }
                return new Rect(-pivotValue.x * s.x, -pivotValue.y * s.y, s.x, s.y);
            }
        }

        Vector2 AnchorReference()
        {
            var pr = ParentRect;
            if (pr == null) return Vector2.zero;
            var r = pr.rect;
            float ax = Mathf.Lerp(anchorMinValue.x, anchorMaxValue.x, pivotValue.x);
            float ay = Mathf.Lerp(anchorMinValue.y, anchorMaxValue.y, pivotValue.y);
            return new Vector2(r.xMin + r.width * ax, r.yMin + r.height * ay);
        }

        internal override Vector3 LocalPos
        {
            get
            {
                if (RootCanvas is Canvas canvas)
                {
                    localScale = Vector3.one * canvas.scaleFactor;
                    return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                }
                var a = AnchorReference() + anchoredPos;
                return new Vector3(a.x, a.y, localPos.z);
            }
            set { anchoredPos = (Vector2)value - AnchorReference(); localPos.z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPos - Vector2.Scale(size, pivotValue);
            set
            {
                var d = value - offsetMin;
                size -= d;
                anchoredPos += Vector2.Scale(d, Vector2.one - pivotValue);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPos + Vector2.Scale(size, Vector2.one - pivotValue);
            set
            {
                var d = value - offsetMax;
                size += d;
                anchoredPos += Vector2.Scale(d, pivotValue);
            }
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]);
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float value)
        {
            var ps = ParentSize;
            int i = (int)axis;
            var s = size;
            s[i] = value - ps[i] * (anchorMaxValue[i] - anchorMinValue[i]);
            size = s;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float value)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            var min = anchorMinValue; var max = anchorMaxValue;
            min[axis] = max[axis] = end ? 1f : 0f;
            anchorMinValue = min; anchorMaxValue = max;
            var s = size; s[axis] = value; size = s;
            var p = anchoredPos;
            p[axis] = end ? -inset - value * (1f - pivotValue[axis]) : inset + value * pivotValue[axis];
            anchoredPos = p;
        }
        /// <summary>
        /// An empty body in this stub, so nothing is recomputed, unlike Unity, which forces the
        /// RectTransform's layout to be recalculated at once.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
        /// <summary>
        /// An empty body in this stub, unlike Unity, which forces a layout and geometry update of
        /// all canvases.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public int refreshRate => (int)refreshRateRatio.value;
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }
    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }
    public struct DisplayInfo
    {
        public int width, height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;
    }

    // A fixed screen: the stand-in has no window.
    public static class Screen
    {
        static int w = 1920, h = 1080;
        static FullScreenMode mode = FullScreenMode.FullScreenWindow;
        public static int width => w;
        public static int height => h;
        /// <summary>
        /// A fixed 96 in this stub, unlike Unity, which reports the display's real DPI and gives 0
        /// when it cannot be found.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get => mode != FullScreenMode.Windowed; set => mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static FullScreenMode fullScreenMode { get => mode; set => mode = value; }
        static readonly RefreshRate Hz60 = new RefreshRate { numerator = 60, denominator = 1 };
        public static Resolution currentResolution => new Resolution { width = w, height = h, refreshRateRatio = Hz60 };
        /// <summary>
        /// A fixed list of three sizes in this stub, unlike Unity, which lists the modes the
        /// monitor supports.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = Hz60 },
            new Resolution { width = 1600, height = 900, refreshRateRatio = Hz60 },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = Hz60 },
        };
        /// <summary>
        /// Fixed values in this stub that do not follow SetResolution, unlike Unity, which
        /// describes the display the window is on.
        /// </summary>
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = 1920, height = 1080, refreshRate = Hz60, name = "stand-in display", workArea = new RectInt(0, 0, 1920, 1080) };
        public static void GetDisplayLayout(List<DisplayInfo> displays) { displays.Clear(); displays.Add(mainWindowDisplayInfo); }
        /// <summary>
        /// This stub ignores both arguments and returns an operation that is already finished,
        /// unlike Unity, which moves the window and completes the operation later.
        /// </summary>
        public static AsyncOperation MoveMainWindowTo(in DisplayInfo display, Vector2Int position) { var op = new AsyncOperation(); op.Finish(); return op; }
        /// <summary>
        /// This stub changes width and height at once, unlike Unity, where the switch takes effect
        /// only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { w = width; h = height; mode = fullscreenMode; }
        /// <summary>
        /// This stub ignores preferredRefreshRate, unlike Unity, which uses it to pick the refresh
        /// rate.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate) => SetResolution(width, height, fullscreenMode);
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }
}
