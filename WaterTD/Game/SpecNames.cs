/*
 * Shows a short floating name above a buildable whenever a spec is taken, on a full-canvas layer
 * placed first among the overlay's children. Attach builds that layer and sets the root that Show
 * needs, and Listen hooks Show to one BuildController's SpecNamed event. Show reuses a label
 * already showing for the same source, else a hidden one, else makes a new one. LateUpdate then
 * ages each visible label in unscaled time and hides it at LifeSeconds. Place re-projects the
 * label's world point through Camera.main and sets its rise, flash colour and fade from its age.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.Buildables;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>
    /// Names a spec the moment it takes, rising above the piece on the overlay canvas.
    /// </summary>
    public class SpecNames : MonoBehaviour
    {
        /// <summary>
        /// Timing works together: the rise finishes at 0.6 s and the fade starts at LifeSeconds
        /// minus FadeSeconds, so 0.75 s, ending at 1.1 s.
        /// </summary>
        public const float LifeSeconds = 1.1f;
        public const float RiseSeconds = 0.6f;
        public const float FadeSeconds = 0.35f;
        /// <summary>
        /// RisePx is the eased climb and LiftPx a fixed gap over the anchor; both are canvas
        /// pixels.
        /// </summary>
        public const int RisePx = 12;
        public const int LiftPx = 4;
        public const int FlashFrames = 2;

        /// <summary>
        /// One pooled label, with source kept so a repeat event for the same buildable restarts it
        /// rather than stacking a second.
        /// </summary>
        private sealed class Name
        {
            public Text text;
            public Buildable source;
            public Vector2 world;
            public Color colour;
            public float age;
        }

        private readonly List<Name> names = new List<Name>();
        private RectTransform root;
        private BuildController controller;

        /// <summary>
        /// Being first sibling, the layer draws beneath the canvas's other children, and the
        /// stretched anchors with zero offsets make its local space cover the whole canvas.
        /// </summary>
        public static SpecNames Attach(RectTransform canvas)
        {
            GameObject go = new GameObject("SpecNames", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            go.transform.SetAsFirstSibling();
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            SpecNames a = go.AddComponent<SpecNames>();
            a.root = rt;
            return a;
        }

        public void Listen(BuildController c)
        {
            // Returning on the same controller keeps Show from being subscribed twice.
            if (c == null || c == controller) return;
            if (controller != null) controller.SpecNamed -= Show;
            controller = c;
            controller.SpecNamed += Show;
        }

        void OnDestroy()
        {
            // Unsubscribes so the controller no longer calls into a destroyed component.
            if (controller != null) controller.SpecNamed -= Show;
        }

        /// <summary>The word for the sign, loud: a spec taken is a thing worth shouting once.</summary>
        public static string Words(SpecKind spec)
        {
            string words = spec == SpecKind.None ? Loc.T("spec.none") : Specs.Name(spec);
            return Loc.Upper(words);
        }

        public static Color32 Colour(SpecKind spec)
        {
            if (spec == SpecKind.None) return HudSkin.InkSoft;
            return Specs.IsCapstone(spec) ? HudSkin.Gold : HudSkin.BlueInk;
        }

        /// <summary>How far above its anchor the name has climbed at age t (eased, whole pixels).</summary>
        public static int RiseAt(float t)
        {
            // Cubic ease-out: at t = 0.15, k = 0.25, eased = 1 − 0.75³ ≈ 0.578, and 12 × 0.578
            // rounds to 7 px; from 0.6 s on it stays at 12.
            float k = Mathf.Clamp01(t / RiseSeconds);
            float eased = 1f - (1f - k) * (1f - k) * (1f - k);
            return Mathf.RoundToInt(RisePx * eased);
        }

        /// <summary>Opaque while it is speaking, faded to nothing over the last beats.</summary>
        public static float AlphaAt(float t)
        {
            if (t >= LifeSeconds) return 0f;
            // Stays at 1 until 0.75 s; at t = 0.9, (1.1 − 0.9) / 0.35 ≈ 0.57.
            return Mathf.Clamp01((LifeSeconds - t) / FadeSeconds);
        }

        private void Show(Buildable source, Vector2 world, SpecKind spec)
        {
            if (root == null) return;
            // The object cast makes this a plain reference comparison, bypassing any overloaded
            // equality on the source's type.
            Name n = names.Find(x => (object)x.source == source && x.text != null && x.text.gameObject.activeSelf);
            if (n == null)
            {
                n = names.Find(x => x.text != null && !x.text.gameObject.activeSelf);
                if (n == null)
                {
                    // The bottom-centre pivot makes anchoredPosition the text's bottom edge, so
                    // the label grows upward from its anchor.
                    Text t = HudSkin.Label(root, "", 16);
                    t.raycastTarget = false;
                    t.alignment = TextAnchor.LowerCenter;
                    RectTransform r = t.rectTransform;
                    r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                    r.pivot = new Vector2(0.5f, 0f);
                    r.sizeDelta = new Vector2(240f, 16f);
                    PixelOutline.On(t, HudSkin.Recess);
                    n = new Name { text = t };
                    names.Add(n);
                }
            }
            n.source = source;
            n.world = world;
            n.colour = Colour(spec);
            // Resetting age restarts the rise, flash and fade, even on a reused live label.
            n.age = 0f;
            n.text.text = Words(spec);
            n.text.gameObject.SetActive(true);
            // Placed at once so the label does not show a frame at a stale position.
            Place(n);
        }

        void LateUpdate()
        {
            // Unscaled time keeps the names moving when the time scale is zero or changed.
            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < names.Count; i++)
            {
                Name n = names[i];
                if (n.text == null || !n.text.gameObject.activeSelf) continue;
                n.age += dt;
                if (n.age >= LifeSeconds)
                {
                    n.text.gameObject.SetActive(false);
                    n.source = null;
                    continue;
                }
                Place(n);
            }
        }

        private void Place(Name n)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector2 screen = cam.WorldToScreenPoint(n.world);
            // A null camera suits a screen-space overlay canvas; if the point cannot be mapped,
            // the label keeps its last position and colour.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, null, out Vector2 local))
                return;
            n.text.rectTransform.anchoredPosition = new Vector2(Mathf.Round(local.x), Mathf.Round(local.y) + LiftPx + RiseAt(n.age));
            // For the first FlashFrames frames, as counted by PixelMotion.FrameAt, the label is
            // drawn in plain ink before taking the spec colour.
            Color c = PixelMotion.FrameAt(n.age) < FlashFrames ? (Color)HudSkin.Ink : n.colour;
            c.a = AlphaAt(n.age);
            n.text.color = c;
        }
    }
}
