using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WaterTD.Game
{
    /// <summary>
    /// Every developer overlay widget comes from here.
    ///
    /// Developer overlays are authored at 1920x1080 logical coordinates and scaled by
    /// Scale so the same layout fills both 1080p and 4K screens. One skin is shared by
    /// every panel, which keeps the immediate-mode overlays visually consistent.
    ///
    /// Overlays are drawn fresh every frame by OnGUI rather than stored as Unity
    /// objects. Calling a widget is the whole job: Button returns true on the frame it
    /// was pressed, and nothing needs creating, parenting, or pooling.
    /// </summary>
    public static class DevGui
    {
        /// <summary>
        /// Panel width and margin are in logical 1080p units, not pixels.
        /// </summary>
        public const float PanelWidth = 320f;
        public const float Margin = 10f;

        /// <summary>
        /// Built once by Build and reused; Begin rebuilds it only while it is null.
        /// </summary>
        static GUISkin skin;
        /// <summary>
        /// Numeric fields are named by call order, so the same field must be drawn in the same
        /// position every pass for its name to stay stable.
        /// </summary>
        static int fieldCounter;
        /// <summary>
        /// Only one field is edited at a time; its typed text lives here, not in the caller's
        /// value.
        /// </summary>
        static string editingName;    // control being typed into
        static string editingText;
        /// <summary>
        /// Holds a single handover, so a second handover before the first field is drawn again
        /// replaces it.
        /// </summary>
        static string pendingName;    // control whose text is to be committed
        static string pendingText;

        /// <summary>
        /// A panel counts as drawn when it was registered on this frame or the previous one.
        /// Panels only register themselves while their overlay is shown.
        /// </summary>
        static bool Live(int frame)
        {
            // The previous frame counts too, because a click can be checked before the panel has
            // registered on the current frame. Registered on frame 100: live on 100 and 101, stale
            // from 102.
            return Time.frameCount - frame <= 1;
        }

        /// <summary>
        /// UI scale for the current screen: 1x at 1080p, 2x at 4K.
        ///
        /// Scales with height only, so ultrawide displays, which are wider and lower
        /// than 16:9, get the same scale as a 16:9 screen of the same height.
        /// </summary>
        public static float Scale => Mathf.Clamp(Screen.height / 1080f, 1f, 2f);

        public static GUIStyle Header { get; private set; }
        public static GUIStyle Small { get; private set; }
        public static GUIStyle Rich { get; private set; }
        public static GUIStyle Fold { get; private set; }
        public static GUIStyle Tab { get; private set; }
        public static GUIStyle Big { get; private set; }
        public static GUIStyle Card { get; private set; }

        // Panels registered so far, with the frame they were registered on.
        // OverPanel uses this to stop a click landing on world geometry through
        // the interface.
        static readonly Dictionary<string, (Rect rect, int frame)> panels =
            new Dictionary<string, (Rect, int)>();

        // Collapsed sections remembered between frames.
        static readonly Dictionary<string, bool> folds = new Dictionary<string, bool>();

        static GUIStyle CheckStyle;

        /// <summary>
        /// Call once per OnGUI before drawing anything. Builds the shared skin on first
        /// use and scales the whole GUI to logical coordinates.
        /// </summary>
        public static void Begin()
        {
            // Derived styles come from the skin, so they are null until this first Build.
            if (skin == null) Build();

            GUI.skin = skin;
            float scale = Scale;
            Event current = Event.current;

            // Clicking empty screen away from an input field releases the keyboard,
            // so keys stop going to wherever they were last typed and fall through
            // to the game again.
            if (current.type == EventType.MouseDown && GUIUtility.keyboardControl != 0)
            {
                // Panel rects are logical, so the mouse position is divided by the scale before
                // the test.
                Vector2 pos = current.mousePosition / scale;
                bool overPanel = false;
                foreach (var entry in panels.Values)
                {
                    var (rect, frame) = entry;
                    if (Live(frame) && rect.Contains(pos)) { overPanel = true; break; }
                }
                if (!overPanel) GUI.FocusControl(null);
            }

            // Everything drawn after this point uses logical coordinates; the unscaled test above
            // must stay before it.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // Restarts field naming so the first numeric field of every pass is devgui.num.0.
            fieldCounter = 0;
        }

        /// <summary>
        /// Numeric field that waits for a real entry before rewriting its value.
        ///
        /// Unity's float field reparses and reformats on every keystroke, so
        /// backspacing the last digit reads as empty, is refused, and snaps the
        /// field back - the digit never goes. Here the player's text is shown
        /// as typed and the number only changes once the field is committed,
        /// on Enter, on leaving the field, or on Tab.
        /// </summary>
        static float NumberText(float value, string shown, params GUILayoutOption[] opts)
        {
            string name = "devgui.num." + (fieldCounter++);
            bool focused = GUI.GetNameOfFocusedControl() == name;
            Event e = Event.current;
            bool commit = false;

            // Enter or Tab is consumed before the text field sees it, and focus is dropped. The
            // branch below then commits the text on this same call.
            if (focused && editingName == name && e.type == EventType.KeyDown &&
                (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter ||
                 e.keyCode == KeyCode.Tab))
            {
                commit = true;
                e.Use();
                GUI.FocusControl(null);
            }

            GUI.SetNextControlName(name);
            // While the field is focused the caller's value is returned unchanged; only
            // editingText moves.
            if (focused && !commit)
            {
                if (editingName != name)
                {
                    // Typing moved from another field straight to this one, so hand
                    // the other field its text before adopting the new one.
                    if (editingName != null)
                    {
                        pendingName = editingName;
                        pendingText = editingText;
                    }
                    editingName = name;
                    // Editing starts from the formatted text, not the raw float.
                    editingText = shown;
                }
                editingText = GUILayout.TextField(editingText, opts);
                return value;
            }

            string candidate = null;
            if (editingName == name)
            {
                candidate = editingText;             // lost keyboard focus by clicking away
                editingName = null;
            }
            else if (pendingName == name)
            {
                // This branch only fires when this field is drawn after the field that took focus.
                candidate = pendingText;             // focus moved by Tab this frame
                pendingName = null;
            }

            if (candidate != null)
            {
                // Invariant culture means "1.5" parses on every locale. Empty or unparsable text
                // keeps the old value, and the field redisplays it.
                if (float.TryParse(candidate, NumberStyles.Float, CultureInfo.InvariantCulture,
                        out float parsed))
                {
                    value = parsed;
                }
                // Only the display is rounded: 3.14159 shows as "3.14", but the full parsed value
                // is returned.
                shown = value.ToString("0.##", CultureInfo.InvariantCulture);
            }

            GUILayout.TextField(shown, opts);
            return value;
        }

        /// <summary>Logical (1080p-unit) screen size.</summary>
        public static Vector2 LogicalScreen => new Vector2(Screen.width, Screen.height) / Scale;

        /// <summary>
        /// At 1080 high this is 1060 tall, leaving a margin top and bottom.
        /// </summary>
        public static Rect LeftColumn() => new Rect(Margin, Margin, PanelWidth,
            LogicalScreen.y - 2 * Margin);

        /// <summary>
        /// On a 1920-wide logical screen x is 1920 - 10 - 320 = 1590.
        /// </summary>
        public static Rect RightColumn() => new Rect(LogicalScreen.x - Margin - PanelWidth,
            Margin, PanelWidth, LogicalScreen.y - 2 * Margin);

        /// <summary>
        /// Draws a darkened, bordered panel and positions the layout area inside it.
        /// Pair with EndPanel.
        /// </summary>
        public static void BeginPanel(string id, Rect logicalRect)
        {
            // Registration happens before drawing, so the click checks already see this panel on
            // this frame.
            panels[id] = (logicalRect, Time.frameCount);
            GUILayout.BeginArea(logicalRect, GUI.skin.box);
        }

        public static void EndPanel() => GUILayout.EndArea();

        public static Vector2 BeginScroll(Vector2 scroll) =>
            GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none,
                GUI.skin.verticalScrollbar, GUILayout.ExpandHeight(true));

        public static void EndScroll() => GUILayout.EndScrollView();

        /// <summary>
        /// True when a physical-pixel position (Screen.height - event Y) lies over a
        /// registered panel. Used to stop clicks piercing the interface.
        /// </summary>
        public static bool OverPanel(Vector2 screen)
        {
            float scale = Scale;
            // Screen Y starts at the bottom and GUI Y at the top, so Y is flipped. At 2160 high,
            // screen y 2000 becomes (2160 - 2000) / 2 = 80.
            Vector2 logical = new Vector2(screen.x / scale,
                (Screen.height - screen.y) / scale);
            foreach (var entry in panels.Values)
            {
                var (rect, frame) = entry;
                if (Live(frame) && rect.Contains(logical)) return true;
            }
            return false;
        }

        // ----------------------------------------------------------------- widgets

        public static void Heading(string text)
        {
            GUILayout.Space(6);
            GUILayout.Label(text, Header);
        }

        /// <summary>A collapsible group. Returns whether it is currently expanded.</summary>
        public static bool Section(string key, string title, bool openByDefault = true)
        {
            // The default applies only until the first draw stores a state; sections sharing a key
            // share that state.
            if (!folds.TryGetValue(key, out bool open)) open = openByDefault;
            GUILayout.Space(4);
            if (GUILayout.Button((open ? "▾  " : "▸  ") + title, Fold)) open = !open;
            folds[key] = open;
            return open;
        }

        /// <summary>Labelled slider showing the value passed in.</summary>
        public static float Slider(string label, float value, float min, float max,
            string fmt = "0.0")
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(88));
            GUILayout.BeginVertical();
            GUILayout.Space(6);    // centres the slider against the taller number box
            float result = GUILayout.HorizontalSlider(value, min, max);
            GUILayout.EndVertical();
            // Shows the incoming value, so while dragging the number trails the slider by one
            // pass.
            GUILayout.Label(value.ToString(fmt), Small, GUILayout.Width(44));
            GUILayout.EndHorizontal();
            return result;
        }

        /// <summary>
        /// The slider itself is continuous; rounding makes it step in whole numbers.
        /// </summary>
        public static int IntSlider(string label, int value, int min, int max) =>
            Mathf.RoundToInt(Slider(label, value, min, max, "0"));

        /// <summary>Labelled numeric text field.</summary>
        public static float FloatField(string label, float value, float labelWidth = 88f)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(labelWidth));
            value = NumberText(value, value.ToString("0.##", CultureInfo.InvariantCulture));
            GUILayout.EndHorizontal();
            return value;
        }

        /// <summary>Labelled integer text field.</summary>
        public static int IntField(string label, int value, float labelWidth = 88f)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(labelWidth));
            // Typed decimals are rounded, so "2.6" is stored as 3.
            value = Mathf.RoundToInt(NumberText(value, value.ToString()));
            GUILayout.EndHorizontal();
            return value;
        }

        /// <summary>Small numeric field without its own label, for tables of values.</summary>
        public static float Number(float value, float width = 60f) =>
            NumberText(value, value.ToString("0.##", CultureInfo.InvariantCulture),
                GUILayout.Width(width));

        /// <summary>Row of mutually exclusive buttons. Returns the selected index.</summary>
        public static int Segmented(int selected, params string[] labels)
        {
            GUILayout.BeginHorizontal();
            for (int i = 0; i < labels.Length; i++)
            {
                // A toggle that is already on reports true every pass; only a newly pressed button
                // changes the selection, and pressing the selected one cannot clear it.
                if (GUILayout.Toggle(selected == i, labels[i], GUI.skin.button) &&
                    selected != i)
                {
                    selected = i;
                }
            }
            GUILayout.EndHorizontal();
            return selected;
        }

        /// <summary>Toggle with an explicit filled/empty box.</summary>
        public static bool Check(bool value, string label) =>
            GUILayout.Toggle(value, (value ? "☑  " : "☐  ") + label, CheckStyle);

        /// <summary>Button that can be disabled and greyed out.</summary>
        public static bool Button(string label, bool enabled = true, float height = 0f)
        {
            bool previous = GUI.enabled;
            // An enclosing disabled state still wins, and restoring the previous value keeps this
            // button from leaving later widgets disabled.
            GUI.enabled = previous && enabled;
            // A height of 0 falls back to the skin's fixed button height of 28.
            bool pressed = height > 0f ? GUILayout.Button(label, GUILayout.Height(height))
                                       : GUILayout.Button(label);
            GUI.enabled = previous;
            return pressed;
        }

        /// <summary>Small grey note text.</summary>
        public static void Note(string text) => GUILayout.Label(text, Small);

        /// <summary>Two-column readout of a sampled value.</summary>
        public static void Readout(string label, string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Small, GUILayout.Width(110));
            GUILayout.Label(value, Small);
            GUILayout.EndHorizontal();
        }

        // ----------------------------------------------------------------- skin

        static void Build()
        {
            // Works on a copy so the default skin stays untouched; HideAndDontSave keeps it
            // through scene loads and out of the scene.
            skin = UnityEngine.Object.Instantiate(GUI.skin);
            skin.hideFlags = HideFlags.HideAndDontSave;

            int baseSize = 14;
            skin.label.fontSize = baseSize;
            skin.label.padding = new RectOffset(2, 2, 3, 3);
            skin.label.wordWrap = false;
            skin.label.normal.textColor = new Color(0.9f, 0.9f, 0.92f);

            skin.button.fontSize = baseSize;
            skin.button.fixedHeight = 28;
            skin.button.padding = new RectOffset(8, 8, 4, 4);
            skin.button.margin = new RectOffset(2, 2, 2, 2);
            Tint(skin.button.normal, new Color(0.22f, 0.24f, 0.28f), new Color(0.9f, 0.9f, 0.92f));
            Tint(skin.button.hover, new Color(0.30f, 0.33f, 0.38f), Color.white);
            Tint(skin.button.active, new Color(0.16f, 0.18f, 0.22f), Color.white);
            Tint(skin.button.onNormal, new Color(0.24f, 0.48f, 0.72f), Color.white);
            Tint(skin.button.onHover, new Color(0.30f, 0.55f, 0.80f), Color.white);
            Tint(skin.button.onActive, new Color(0.20f, 0.40f, 0.62f), Color.white);
            skin.button.border = new RectOffset(3, 3, 3, 3);

            skin.toggle.fontSize = baseSize;
            skin.toggle.padding = new RectOffset(24, 4, 4, 4);
            skin.toggle.margin = new RectOffset(2, 2, 2, 2);
            skin.toggle.fixedHeight = 26;

            skin.textField.fontSize = baseSize;
            skin.textField.fixedHeight = 26;
            skin.textField.padding = new RectOffset(6, 6, 4, 4);
            skin.textField.margin = new RectOffset(2, 2, 2, 2);
            Tint(skin.textField.normal, new Color(0.19f, 0.20f, 0.24f), new Color(0.95f, 0.95f, 0.95f));
            Tint(skin.textField.focused, new Color(0.24f, 0.30f, 0.40f), Color.white);
            Tint(skin.textField.hover, new Color(0.22f, 0.24f, 0.28f), Color.white);
            skin.textField.border = new RectOffset(3, 3, 3, 3);

            skin.horizontalSlider.fixedHeight = 16;
            skin.horizontalSlider.margin = new RectOffset(4, 4, 4, 4);
            Tint(skin.horizontalSlider.normal, new Color(0.19f, 0.20f, 0.24f), Color.white);
            skin.horizontalSlider.border = new RectOffset(4, 4, 4, 4);
            skin.horizontalSliderThumb.fixedWidth = 18;
            skin.horizontalSliderThumb.fixedHeight = 22;
            Tint(skin.horizontalSliderThumb.normal, new Color(0.62f, 0.66f, 0.72f), Color.white);
            Tint(skin.horizontalSliderThumb.hover, new Color(0.78f, 0.82f, 0.88f), Color.white);
            Tint(skin.horizontalSliderThumb.active, new Color(0.35f, 0.62f, 0.90f), Color.white);
            skin.horizontalSliderThumb.border = new RectOffset(4, 4, 4, 4);

            skin.verticalScrollbar.fixedWidth = 10;
            skin.verticalScrollbarThumb.fixedWidth = 10;
            skin.box.padding = new RectOffset(10, 10, 8, 8);
            Tint(skin.box.normal, new Color(0.075f, 0.08f, 0.10f, 0.94f), Color.white);
            skin.box.border = new RectOffset(2, 2, 2, 2);

            // Derived styles copy the skin's styles as they are now, so every change to the skin
            // must come before this point.
            Header = new GUIStyle(skin.label)
            {
                fontSize = baseSize + 1,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(1f, 0.85f, 0.45f) },
                margin = new RectOffset(0, 0, 4, 0)
            };
            Small = new GUIStyle(skin.label)
            {
                fontSize = baseSize - 2,
                wordWrap = true,
                normal = { textColor = new Color(0.68f, 0.70f, 0.74f) }
            };
            Rich = new GUIStyle(skin.label) { richText = true, wordWrap = true };
            Fold = new GUIStyle(skin.button)
            {
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Bold,
                fixedHeight = 26
            };
            Tint(Fold.normal, new Color(0.14f, 0.15f, 0.19f), new Color(1f, 0.85f, 0.45f));
            Tint(Fold.hover, new Color(0.20f, 0.22f, 0.27f), new Color(1f, 0.9f, 0.6f));
            Tint(Fold.active, new Color(0.12f, 0.13f, 0.16f), new Color(1f, 0.85f, 0.45f));

            Card = new GUIStyle(skin.box)
            {
                padding = new RectOffset(8, 8, 6, 8),
                margin = new RectOffset(0, 0, 4, 4)
            };
            Tint(Card.normal, new Color(0.12f, 0.13f, 0.16f, 1f), Color.white);

            CheckStyle = new GUIStyle(skin.button) { alignment = TextAnchor.MiddleLeft };
            Tab = new GUIStyle(skin.button) { fixedHeight = 30, fontStyle = FontStyle.Bold };
            Big = new GUIStyle(skin.button)
            {
                fixedHeight = 38,
                fontSize = baseSize + 2,
                fontStyle = FontStyle.Bold
            };
        }

        static void Tint(GUIStyleState state, Color background, Color text)
        {
            // Every call makes a new texture. Build runs once, so the number made stays fixed.
            state.background = Solid(background);
            state.textColor = text;
        }

        static Texture2D Solid(Color c)
        {
            // HideAndDontSave stops scene unloads from destroying the texture while the shared
            // skin still uses it.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color[16];
            for (int i = 0; i < 16; i++) pixels[i] = c;
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }
    }
}
