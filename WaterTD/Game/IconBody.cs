/*
 * Set splits card text into pieces with CardIcons and builds an object for each icon piece before
 * anything else: a caution sign, an @key sprite, or a key icon. It then has CardIcons.Rows wrap
 * all pieces to the given width using the measured sizes. For each row, runs of words merge into
 * one rich-text label, and icons are taken from a queue in the same order they were built, so that
 * order must match the pieces' order. The row is then placed from its centre. The root's
 * LayoutElement receives the total height, and KeyPress animates the key icons, each offset by its
 * order.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;

namespace WaterTD.Game
{
    /// Card body text that can carry small inline sprites and key icons.
    /// Every cell is a RectTransform anchored top-centre and placed by hand,
    /// so each line is word-wrapped and centred on its own.
    public sealed class IconBody
    {
        public const float SignHeight = 16f;
        public const float LineGap = 4f;

        public GameObject Root { get; }
        private readonly RectTransform rt;
        /// <summary>
        /// Every object Set creates; the next Set destroys all of them.
        /// </summary>
        private readonly List<GameObject> made = new List<GameObject>();
        private readonly LayoutElement height;
        private readonly Text ruler;

        public IconBody(Transform parent)
        {
            Root = new GameObject("IconBody", typeof(RectTransform));
            Root.transform.SetParent(parent, false);
            rt = (RectTransform)Root.transform;
            height = Root.AddComponent<LayoutElement>();
            // A transparent label of body size, used only to measure phrases
            // the way they will be drawn.
            ruler = HudSkin.Label(Root.transform, "", 16);
            ruler.color = Color.clear;
            ruler.raycastTarget = false;
        }

        private float Measure(string s)
        {
            ruler.text = s;
            // Rounds up to whole pixels and empties the ruler again, so it never shows text.
            float w = Mathf.Ceil(ruler.preferredWidth);
            ruler.text = "";
            return w;
        }

        /// A caution sign at SignHeight, keeping its sprite's aspect.
        private static GameObject SignIcon(Transform parent)
        {
            var go = new GameObject("Sign", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var image = go.AddComponent<Image>();
            SpriteLibrary lib = SpriteLibrary.Load();
            if (lib != null && lib.HasReal("fx.caution")) image.sprite = lib.Resolve("fx.caution");
            image.preserveAspect = true;

            // With no sprite, the aspect is 1, which gives a 16×16 cell.
            float aspect = image.sprite != null
                ? image.sprite.rect.width / image.sprite.rect.height
                : 1f;
            var le = go.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = Mathf.Round(IconBody.SignHeight * aspect);
            le.minHeight = le.preferredHeight = IconBody.SignHeight;
            return go;
        }

        /// A sprite named by an @key piece, at its own size unless it is taller
        /// than SignHeight.
        private static GameObject SpriteIcon(Transform parent, string key)
        {
            var go = new GameObject("Icon", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var image = go.AddComponent<Image>();
            SpriteLibrary lib = SpriteLibrary.Load();
            if (lib != null && lib.HasReal(key)) image.sprite = lib.Resolve(key);
            image.preserveAspect = true;

            float width = image.sprite != null ? image.sprite.rect.width : SignHeight;
            float sprHeight = image.sprite != null ? image.sprite.rect.height : SignHeight;
            if (sprHeight > SignHeight)
            {
                // Scale down to SignHeight, keeping a whole-pixel width.
                width = Mathf.Round(width * SignHeight / sprHeight);
                sprHeight = SignHeight;
            }

            var le = go.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = width;
            le.minHeight = le.preferredHeight = sprHeight;
            return go;
        }

        private void Clear()
        {
            for (int i = 0; i < made.Count; i++)
            {
                GameObject o = made[i];
                if (o == null) continue;
                o.SetActive(false);
                // In play mode Destroy waits until the end of the frame, so the object is
                // deactivated first to hide it at once; outside play mode DestroyImmediate is
                // used.
                if (Application.isPlaying) Object.Destroy(o);
                else Object.DestroyImmediate(o);
            }
            made.Clear();
        }

        private struct Item
        {
            public string Words;
            public RectTransform Icon;
            public float W, H;
            public bool Space;
        }

        /// Rebuild for new text, word-wrapped to width and centred line by
        /// line. Icon widths are measured once per key.
        public void Set(string text, float width, Color color)
        {
            Clear();

            var pieces = CardIcons.Pieces(text);
            // SIGN is its own art, @keys are sprites, everything else is a key icon.
            var cells = new Queue<(RectTransform rt, float w, float h)>();
            int key = 0;
            var widths = new Dictionary<string, float>();
            foreach (CardIcons.Piece p in pieces)
            {
                if (!p.Icon) continue;
                // An @ sprite needs at least one character after the @; a lone "@" becomes a key
                // icon.
                bool spriteIcon = p.Text.Length > 1 && p.Text[0] == '@';
                GameObject go = p.Text == "SIGN"
                    ? SignIcon(rt)
                    : spriteIcon ? SpriteIcon(rt, p.Text.Substring(1)) : HudSkin.KeyIcon(rt, p.Text);
                made.Add(go);
                foreach (Graphic g in go.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
                // Only key icons get KeyPress, numbered 0, 1, 2… in order of appearance to stagger
                // their presses.
                if (p.Text != "SIGN" && !spriteIcon) go.AddComponent<KeyPress>().Order = key++;
                var r = (RectTransform)go.transform;
                LayoutRebuilder.ForceRebuildLayoutImmediate(r);
                float w = Mathf.Ceil(LayoutUtility.GetPreferredWidth(r));
                float h = Mathf.Ceil(LayoutUtility.GetPreferredHeight(r));
                cells.Enqueue((r, w, h));
                // Widths are keyed by text, so icons with the same text share one width in
                // wrapping.
                widths[p.Text] = w;
            }

            float WidthOf(CardIcons.Piece p) => p.Icon ? widths[p.Text] : Measure(p.Text);
            // The width of a space is measured as the difference between "a a" and "aa".
            float space = Measure("a a") - Measure("aa");
            var rows = CardIcons.Rows(pieces, WidthOf, space, width);

            // One glyph band at the ruler's size is the minimum height of each row.
            float lineH = HudSkin.GlyphBand(ruler.fontSize);
            float cursor = 0;
            foreach (List<CardIcons.Piece> row in rows)
            {
                // A line is its items in order, each optionally after a space.
                var items = new List<Item>();
                var words = new StringBuilder();
                bool wordsSpace = false;
                void FlushWords()
                {
                    if (words.Length == 0) return;
                    string s = words.ToString();
                    items.Add(new Item { Words = s, W = Measure(s), H = lineH, Space = wordsSpace });
                    words.Clear();
                }
                foreach (CardIcons.Piece p in row)
                {
                    if (p.Icon)
                    {
                        FlushWords();
                        var (ir, iw, ih) = cells.Dequeue();
                        items.Add(new Item { Icon = ir, W = iw, H = ih, Space = p.SpaceBefore });
                    }
                    else
                    {
                        // A word run takes its leading space from its first piece; later pieces in
                        // the run add a literal space inside the label.
                        if (words.Length == 0) wordsSpace = p.SpaceBefore;
                        else if (p.SpaceBefore) words.Append(' ');
                        if (p.Ink != null) words.Append("<color=").Append(p.Ink).Append('>')
                            .Append(p.Text).Append("</color>");
                        else words.Append(p.Text);
                    }
                }
                FlushWords();

                float lineW = 0, maxH = lineH;
                for (int i = 0; i < items.Count; i++)
                {
                    // Spaces are counted only between items, never before the first one.
                    lineW += items[i].W + (i > 0 && items[i].Space ? space : 0);
                    maxH = Mathf.Max(maxH, items[i].H);
                }
                // Starts half the line width left of the top-centre anchor, so the row is centred.
                // For example, lineW 101 starts at −50.
                float x = Mathf.Round(-lineW * 0.5f);
                // Each item's pivot is at its vertical middle, so every item is centred on the
                // middle of the row's tallest item.
                float cy = cursor + maxH * 0.5f;
                for (int i = 0; i < items.Count; i++)
                {
                    Item it = items[i];
                    if (i > 0 && it.Space) x += space;
                    RectTransform cr = it.Icon;
                    if (cr == null)
                    {
                        Text t = HudSkin.Label(rt, it.Words, 16);
                        t.color = color;
                        t.raycastTarget = false;
                        t.alignment = TextAnchor.MiddleLeft;
                        t.horizontalOverflow = HorizontalWrapMode.Overflow;
                        t.verticalOverflow = VerticalWrapMode.Overflow;
                        made.Add(t.gameObject);
                        cr = t.rectTransform;
                    }
                    cr.anchorMin = cr.anchorMax = new Vector2(0.5f, 1);
                    cr.pivot = new Vector2(0, 0.5f);
                    cr.sizeDelta = new Vector2(it.W, it.H);
                    cr.anchoredPosition = new Vector2(x, -Mathf.Round(cy));
                    // Stores the placed position as the key's rest position, so KeyPress dips from
                    // the right spot.
                    if (it.Icon != null && it.Icon.TryGetComponent<KeyPress>(out var kp)) kp.Rest = cr.anchoredPosition;
                    x += it.W;
                }
                cursor += maxH + LineGap;
            }
            // Leaves out the gap after the last row; empty text gives a height of 0.
            height.minHeight = height.preferredHeight = Mathf.Max(0, cursor - LineGap);
        }
    }

    /// Inline key icons look pressed for a moment in every period, staggered
    /// by their order on the card.
    public sealed class KeyPress : MonoBehaviour
    {
        /// Seconds between presses of one key.
        public const float Period = 1.6f;
        public const float Down = 0.22f;
        public const float Stagger = 0.4f;
        public const float Dip = 1f;
        public const float Shade = 0.7f;

        public int Order;
        public Vector2 Rest;

        private RectTransform rt;
        private Image[] plates;
        private bool down;

        /// <summary>
        /// Shifted back by order·Stagger, a key is down for the last Down seconds of each Period.
        /// For example, order 1 is down from 1.78 s to 2.0 s.
        /// </summary>
        public static bool DownAt(float now, int order) =>
            Mathf.Repeat(now - order * Stagger, Period) >= Period - Down;

        private void Update()
        {
            bool d = DownAt(WaterTD.ArtPipeline.VisualClock.Now, Order);
            // Only touch the cell when its state changes.
            if (d == down && rt != null) return;
            if (rt == null) { rt = (RectTransform)transform; plates = GetComponentsInChildren<Image>(true); }
            down = d;
            // Moves the key down by Dip and tints every image by Shade, or restores the rest
            // position and white.
            rt.anchoredPosition = d ? Rest + new Vector2(0, -Dip) : Rest;
            Color tint = d ? new Color(Shade, Shade, Shade, 1f) : Color.white;
            foreach (Image img in plates) if (img != null) img.color = tint;
        }
    }
}
