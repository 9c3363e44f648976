// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, Event,
// GUIUtility). Nothing is drawn: each Repaint pass records the texts drawn and the screen
// rectangles of buttons, text fields and sliders, so a host can read the page and click on it.
// Mouse events come from the Input System's mouse; typed text goes to the focused text field.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's immediate-mode GUI without drawing anything: GUI.RunPasses calls OnGUI on
    /// each active behaviour once for each event of the frame, the controls read Event.current and
    /// the shared focus and press ids, and only the Repaint pass fills LastDrawn.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    public enum FocusType { Passive, Keyboard }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();
        internal Vector2 screenMouse;
        public EventType type { get; set; } = EventType.Layout;
        public Vector2 mousePosition
        {
            get => GUI.ToGui(screenMouse);
            set => screenMouse = GUI.matrix.MultiplyPoint3x4(new Vector3(value.x, value.y, 0));
        }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public void Use() => type = EventType.Used;
    }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32 }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(Texture image) { text = ""; this.image = image; }
        public GUIContent(GUIContent other) { text = other.text; image = other.image; tooltip = other.tooltip; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }

    public sealed class GUIStyle
    {
        public static GUIStyle none => new GUIStyle { name = "none" };
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.15f;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            // The copy takes only the normal state, so hover, active and focused stay fresh
            // defaults, unlike Unity, whose copy constructor copies every state.
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public static implicit operator GUIStyle(string name) => new GUIStyle { name = name };
        /// <summary>Text measured at about half an em per character.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            string text = System.Text.RegularExpressions.Regex.Replace(content?.text ?? "", "<[^>]*>", "");
            float widest = text.Split('\n').Max(l => l.Length) * size * (fontStyle == FontStyle.Bold ? 0.58f : 0.54f);
            return new Vector2(widest + padding.horizontal, text.Split('\n').Length * lineHeight + padding.vertical);
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", fontSize = 13, wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", fontSize = 13, alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield", fontSize = 13 };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", fontSize = 13, alignment = TextAnchor.UpperCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle", fontSize = 13 };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", fontSize = 13 };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
    }

    /// <summary>One thing a Repaint pass drew: its kind (label, button, field, slider, box), text and screen rectangle.</summary>
    public readonly struct Drawn
    {
        public readonly string Kind, Text;
        public readonly Rect Screen;
        public Drawn(string kind, string text, Rect screen) { Kind = kind; Text = text; Screen = screen; }
        public override string ToString() => Kind == "label" ? Text : $"[{Kind}{(string.IsNullOrEmpty(Text) ? "" : " " + Text)}]";
    }

    public static class GUIUtility
    {
        // The machine's clipboard, shared by every running copy: a file in the temp folder.
        static readonly string clipboard = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "clipboard.txt");
        public static string systemCopyBuffer
        {
            get => System.IO.File.Exists(clipboard) ? System.IO.File.ReadAllText(clipboard) : "";
            set => System.IO.File.WriteAllText(clipboard, value ?? "");
        }
        public static int GetControlID(FocusType focus) => ++GUI.controlId;
        public static int GetControlID(int hint, FocusType focus) => ++GUI.controlId;
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            Matrix4x4 m = Matrix4x4.TRS(pivot, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
            GUI.matrix = m * GUI.matrix;
        }
    }

    public static class GUI
    {
        static Matrix4x4 matrixField = Matrix4x4.identity;
        internal static int controlId, focusedId, pressedId;
        static string nextName, focusedName = "";
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static string typed = "";
        static bool backspace;
        static Vector2 lastMouse;
        static bool wasDown;

        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        public static Matrix4x4 matrix { get => matrixField; set => matrixField = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        /// <summary>
        /// Only stored: it does not change the order in which drawers run, unlike Unity, where
        /// depth orders OnGUI calls across scripts.
        /// </summary>
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";

        /// <summary>What the last Repaint pass drew, in drawing order.</summary>
        public static IReadOnlyList<Drawn> LastDrawn { get; private set; } = new List<Drawn>();
        static List<Drawn> drawing = new List<Drawn>();

        /// <summary>Text for the focused field, given by the host; applied in the next pass.</summary>
        public static void Type(string text) => typed += text;
        public static void Backspace() => backspace = true;

        internal static Vector2 ToGui(Vector2 screen) => matrixField.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0));
        static Rect ToScreen(Rect r)
        {
            Vector3 a = matrixField.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0)), b = matrixField.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }
        static void Record(string kind, string text, Rect r)
        {
            if (Event.current.type == EventType.Repaint) drawing.Add(new Drawn(kind, text ?? "", ToScreen(r)));
        }
        static bool Inside(Rect r) => r.Contains(Event.current.mousePosition);

        /// <summary>Runs the OnGUI passes of one frame: the mouse events since the last frame, a Layout and a Repaint.</summary>
        internal static void RunPasses(List<MonoBehaviour> drawers)
        {
            var passes = new List<Event>();
            Vector2 mouse = lastMouse;
            bool down = wasDown;
            var device = Mouse.current;
            if (device != null)
            {
                Vector2 p = device.position.ReadValue();
                mouse = new Vector2(p.x, Screen.height - p.y);
                down = device.leftButton.isPressed;
                Vector2 scroll = device.scroll.ReadValue();
                if (scroll != Vector2.zero) passes.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(scroll.x, -scroll.y) / 40f });
            }
            // Mouse and key events get no Layout pass ahead of them, and the frame's single Layout
            // runs just before Repaint, unlike Unity, which sends a Layout event before each other
            // event.
            if (down && !wasDown) passes.Add(new Event { type = EventType.MouseDown });
            else if (down && mouse != lastMouse) passes.Add(new Event { type = EventType.MouseDrag, delta = mouse - lastMouse });
            if (!down && wasDown) passes.Add(new Event { type = EventType.MouseUp });
            // One KeyDown carries all text typed since the last frame and sets neither keyCode nor
            // character, unlike Unity, which sends one KeyDown per key with both set.
            if (typed.Length > 0 || backspace) passes.Add(new Event { type = EventType.KeyDown });
            passes.Add(new Event { type = EventType.Layout });
            passes.Add(new Event { type = EventType.Repaint });
            lastMouse = mouse; wasDown = down;
            drawing = new List<Drawn>();
            foreach (var e in passes)
            {
                e.screenMouse = mouse;
                foreach (var b in drawers)
                {
                    if (!b.isActiveAndEnabled) continue;
                    Event.current = e;
                    matrixField = Matrix4x4.identity;
                    color = Color.white;
                    enabled = true;
                    controlId = 0;
                    nextName = null;
                    b.Message("OnGUI");
                }
            }
            typed = ""; backspace = false;
            if (!down) pressedId = 0;
            LastDrawn = drawing;
            Event.current = new Event { type = EventType.Layout, screenMouse = mouse };
        }

        static int NextControl()
        {
            int id = ++controlId;
            if (nextName != null) { names[id] = nextName; nextName = null; } else names.Remove(id);
            return id;
        }

        public static void Label(Rect r, string text) => Label(r, text, skin.label);
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", text, r);
        public static void Label(Rect r, GUIContent content) => Record("label", content?.text, r);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record("label", content?.text, r);
        /// <summary>
        /// Draws and records nothing, while DrawTexture records an image; Unity draws the texture
        /// here.
        /// </summary>
        public static void Label(Rect r, Texture image) { }
        public static void Box(Rect r, string text) => Record("box", text, r);
        public static void Box(Rect r, string text, GUIStyle style) => Record("box", text, r);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("box", content?.text, r);

        public static bool Button(Rect r, string text) => Button(r, new GUIContent(text), skin.button);
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        public static bool Button(Rect r, GUIContent content) => Button(r, content, skin.button);
        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            int id = NextControl();
            Record("button", content?.text, r);
            Event e = Event.current;
            if (!enabled) return false;
            if (e.type == EventType.MouseDown && Inside(r)) { pressedId = id; e.Use(); }
            else if (e.type == EventType.MouseUp && pressedId == id)
            {
                pressedId = 0;
                e.Use();
                if (Inside(r)) { changed = true; return true; }
            }
            return false;
        }
        /// <summary>
        /// Drawn and recorded as a button, unlike Unity, which draws a check box beside the text.
        /// </summary>
        public static bool Toggle(Rect r, bool value, string text) => Button(r, text) ? !value : value;
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style) => Button(r, text, style) ? !value : value;

        public static string TextField(Rect r, string text) => TextField(r, text, -1, skin.textField);
        public static string TextField(Rect r, string text, GUIStyle style) => TextField(r, text, -1, style);
        public static string TextField(Rect r, string text, int maxLength) => TextField(r, text, maxLength, skin.textField);
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            int id = NextControl();
            text ??= "";
            Record("field", text, r);
            Event e = Event.current;
            if (e.type == EventType.MouseDown)
            {
                if (Inside(r)) { focusedId = id; focusedName = names.TryGetValue(id, out var n) ? n : ""; e.Use(); }
                else if (focusedId == id) { focusedId = 0; focusedName = ""; }
            }
            if (e.type == EventType.KeyDown && focusedId == id && enabled)
            {
                // Edits only at the end of the text: backspace removes the last character and
                // typed text is appended, unlike Unity, which edits at the cursor.
                if (backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                text += typed;
                if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                changed = true;
                e.Use();
            }
            return text;
        }

        public static float HorizontalSlider(Rect r, float value, float min, float max) => HorizontalSlider(r, value, min, max, skin.horizontalSlider, skin.horizontalSliderThumb);
        public static float HorizontalSlider(Rect r, float value, float min, float max, GUIStyle slider, GUIStyle thumb)
        {
            int id = NextControl();
            Record("slider", value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), r);
            Event e = Event.current;
            if (!enabled) return value;
            if (e.type == EventType.MouseDown && Inside(r)) pressedId = id;
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && pressedId == id)
            {
                float t = Mathf.Clamp01((e.mousePosition.x - r.x) / Mathf.Max(1, r.width));
                value = Mathf.Lerp(min, max, t);
                changed = true;
                e.Use();
            }
            return value;
        }

        public static void DrawTexture(Rect r, Texture image) => Record("image", "", r);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) => Record("image", "", r);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend) => Record("image", "", r);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float aspect) => Record("image", "", r);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float aspect, Color color, float borderWidth, float borderRadius) => Record("image", "", r);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float aspect, Color color, Vector4 borderWidths, float borderRadius) => Record("image", "", r);
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) => Record("image", "", r);
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords, bool alphaBlend) => Record("image", "", r);

        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() => focusedName;
        public static void FocusControl(string name)
        {
            focusedName = name ?? "";
            focusedId = string.IsNullOrEmpty(name) ? 0 : names.FirstOrDefault(kv => kv.Value == name).Key;
        }
    }

    public sealed class GUILayoutOption { internal readonly float width, height; internal GUILayoutOption(float w, float h) { width = w; height = h; } }

    /// <summary>Automatic layout as a single column of rows inside the current area.</summary>
    public static class GUILayout
    {
        static readonly Stack<(Rect area, float y)> areas = new Stack<(Rect, float)>();
        /// <summary>
        /// Outside any BeginArea the column starts at the top left and is 400 wide, unlike Unity,
        /// which lays out across the whole screen.
        /// </summary>
        static Rect area = new Rect(0, 0, 400, 10000);
        static float y;
        static Rect Next(GUIStyle style, GUIContent content, GUILayoutOption[] options)
        {
            float w = options?.FirstOrDefault(o => o.width > 0)?.width ?? area.width;
            float h = options?.FirstOrDefault(o => o.height > 0)?.height ?? Mathf.Max(20, style.CalcSize(content).y);
            var r = new Rect(area.x, area.y + y, w, h);
            y += h + 2;
            return r;
        }
        public static GUILayoutOption Width(float w) => new GUILayoutOption(w, 0);
        public static GUILayoutOption Height(float h) => new GUILayoutOption(0, h);
        public static void BeginArea(Rect r) { areas.Push((area, y)); area = r; y = 0; }
        /// <summary>
        /// The style and text are ignored and nothing is drawn for the area, unlike Unity, which
        /// draws them as the area's background.
        /// </summary>
        public static void BeginArea(Rect r, GUIStyle style) => BeginArea(r);
        public static void BeginArea(Rect r, string text, GUIStyle style) => BeginArea(r);
        public static void EndArea() { if (areas.Count > 0) (area, y) = areas.Pop(); }
        /// <summary>
        /// Opens no group, so the controls that follow keep stacking in the area's single column,
        /// unlike Unity, which starts a vertical group that EndVertical closes.
        /// </summary>
        public static void BeginVertical(params GUILayoutOption[] o) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] o) { }
        public static void BeginVertical(string style, params GUILayoutOption[] o) { }
        public static void Space(float pixels) => y += pixels;
        public static void Label(string text, params GUILayoutOption[] o) => GUI.Label(Next(GUI.skin.label, new GUIContent(text), o), text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Label(Next(style, new GUIContent(text), o), text, style);
        public static void Box(string text, params GUILayoutOption[] o) => GUI.Box(Next(GUI.skin.box, new GUIContent(text), o), text);
        public static bool Button(string text, params GUILayoutOption[] o) => GUI.Button(Next(GUI.skin.button, new GUIContent(text), o), text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Button(Next(style, new GUIContent(text), o), text, style);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) => GUI.Toggle(Next(GUI.skin.toggle, new GUIContent(text), o), value, text);
        public static string TextField(string text, params GUILayoutOption[] o) => GUI.TextField(Next(GUI.skin.textField, new GUIContent(text), o), text);
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] o) => GUI.HorizontalSlider(Next(GUI.skin.horizontalSlider, new GUIContent(""), o), value, min, max);
    }
}
