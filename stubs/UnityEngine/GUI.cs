// Plain stand-in for the game engine's immediate-mode GUI, for building and testing the plug-in.
// Nothing is rendered: every control drawn in the frame's OnGUI pass is recorded in order
// (Host.Screen / Host.ScreenText), and the host's clicks, typing and slides (Host.Click, Host.Type,
// Host.Slide) are answered by the matching control in the next frame's pass. Layout is not computed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Accepts the engine's GUI and GUILayout calls but draws, lays out and measures nothing.
    /// Rects, styles and layout options are taken and then ignored. Each control call only passes
    /// its text, tooltip and value to the internal recorder.
    /// </summary>
    public enum TextAnchor { UpperLeft = 0, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    /// <summary>The event of the current OnGUI pass: KeyDown passes for the keys the host pressed, then one Repaint pass.</summary>
    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public static GUIContent none => new GUIContent();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(0f, 0f, 0f);
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            onNormal = new GUIStyleState { textColor = other.onNormal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        internal GUIStyle(string name, int pad) : this() { this.name = name; padding = new RectOffset(pad, pad, pad / 2, pad / 2); }

        public static GUIStyle none => new GUIStyle();

        /// <summary>An estimate: about 0.55 font sizes a character, 1.3 a line, plus padding (rich-text tags not counted).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            if (richText) text = Regex.Replace(text, "<[^>]*>", "");
            int size = fontSize > 0 ? fontSize : 13;
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2((float)Math.Ceiling(longest * size * 0.55f) + padding.horizontal,
                               (float)Math.Ceiling(lines.Length * size * 1.3f) + padding.vertical);
        }

        /// <summary>Height of the text in that width: wrapped lines when wordWrap is set.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string text = content?.text ?? "";
            if (richText) text = Regex.Replace(text, "<[^>]*>", "");
            int size = fontSize > 0 ? fontSize : 13;
            float perLine = Math.Max(1f, (width - padding.horizontal) / (size * 0.55f));
            int lines = 0;
            foreach (string l in text.Split('\n')) lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length / perLine)) : 1;
            return (float)Math.Ceiling(lines * size * 1.3f) + padding.vertical;
        }
    }

    public class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle("box", 6);
        public GUIStyle button { get; set; } = new GUIStyle("button", 6) { alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; set; } = new GUIStyle("label", 0) { wordWrap = true };
        public GUIStyle toggle { get; set; } = new GUIStyle("toggle", 4);
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind; internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    /// <summary>One drawn control, as the host sees it.</summary>
    public sealed class GuiItem
    {
        /// <summary>Window, Label, Box, Button, Toggle, TextField, Slider or Texture.</summary>
        public string Kind;
        public string Text;
        /// <summary>Toggle: "on"/"off"; TextField: its text; Slider: its value (invariant culture); else null.</summary>
        public string Value;
        /// <summary>Slider value, toggle 1/0.</summary>
        public float Number;
        public float Min, Max;
        /// <summary>For sliders and text fields: the text of the last label drawn before them.</summary>
        public string Label;
        public string Tooltip;
        public bool Enabled = true;

        public override string ToString()
        {
            string s;
            switch (Kind)
            {
                case "Toggle": s = "Toggle [" + (Value == "on" ? "x" : " ") + "] " + Text; break;
                case "TextField": s = "TextField [" + Value + "]"; break;
                case "Slider": s = "Slider " + Value + " (" + Min.ToString(CultureInfo.InvariantCulture) + ".." + Max.ToString(CultureInfo.InvariantCulture) + ")"; break;
                default: s = Kind + " " + Text; break;
            }
            return Enabled ? s : s + " (disabled)";
        }
    }

    /// <summary>Recording and the host's pending actions.</summary>
    internal static class Gui
    {
        internal static List<GuiItem> s_items = new List<GuiItem>();
        internal static List<GuiItem> s_screen = new List<GuiItem>();
        internal static bool s_apply;                  // the pass that answers the host (the Repaint pass)
        internal static string s_lastLabel;
        internal static int s_fieldNo, s_sliderNo;
        internal static string s_tooltip = "";

        internal sealed class Click { public string text; public int nth; public int seen; }
        internal static readonly List<Click> s_clicks = new List<Click>();
        internal static readonly Dictionary<int, string> s_types = new Dictionary<int, string>();
        internal static readonly Dictionary<int, float> s_slides = new Dictionary<int, float>();
        internal static string s_hoverText; internal static int s_hoverNth = 1, s_hoverSeen;

        internal static void Reset()
        {
            s_items = new List<GuiItem>(); s_screen = new List<GuiItem>();
            s_clicks.Clear(); s_types.Clear(); s_slides.Clear();
            s_hoverText = null; s_hoverNth = 1; s_tooltip = "";
            GUI.s_skin = new GUISkin(); GUI.color = Color.white; GUI.enabled = true;
            Event.current = null;
        }

        internal static void BeginPass(Event e, bool apply)
        {
            Event.current = e; s_apply = apply;
            s_items = new List<GuiItem>();
            s_lastLabel = null; s_fieldNo = s_sliderNo = 0; s_hoverSeen = 0; s_tooltip = "";
            foreach (Click c in s_clicks) c.seen = 0;
        }
        internal static void EndPass()
        {
            if (s_apply)
            {
                s_screen = s_items;
                s_clicks.Clear(); s_types.Clear(); s_slides.Clear();
            }
            Event.current = null;
        }

        internal static GuiItem Add(string kind, string text, string tooltip)
        {
            var it = new GuiItem { Kind = kind, Text = text ?? "", Tooltip = tooltip ?? "", Enabled = GUI.enabled };
            s_items.Add(it);
            if (kind == "Label") s_lastLabel = it.Text;
            if (s_hoverText != null && (kind == "Button" || kind == "Toggle") && it.Text.Contains(s_hoverText) && ++s_hoverSeen == s_hoverNth)
                s_tooltip = it.Tooltip;
            return it;
        }

        /// <summary>True when the host clicked this Button/Toggle for this pass.</summary>
        internal static bool Clicked(GuiItem it)
        {
            if (!s_apply) return false;
            foreach (Click c in s_clicks)
            {
                if (!it.Text.Contains(c.text)) continue;
                if (++c.seen == c.nth && it.Enabled) { s_tooltip = it.Tooltip; return true; }
            }
            return false;
        }

        static string Content(GUIContent c) => c?.text ?? "";
        static string Tip(GUIContent c) => c?.tooltip ?? "";

        internal static void Label(string text, string tip) => Add("Label", text, tip);
        internal static void Box(string text, string tip) => Add("Box", text, tip);
        internal static bool Button(string text, string tip) => Clicked(Add("Button", text, tip));
        internal static bool Toggle(bool value, string text, string tip)
        {
            GuiItem it = Add("Toggle", text, tip);
            it.Value = value ? "on" : "off"; it.Number = value ? 1f : 0f;
            return Clicked(it) ? !value : value;
        }
        internal static string TextField(string text)
        {
            GuiItem it = Add("TextField", "", "");
            it.Value = text ?? ""; it.Label = s_lastLabel;
            int no = ++s_fieldNo;
            if (s_apply && it.Enabled && s_types.TryGetValue(no, out string typed)) return typed;
            return text;
        }
        internal static float Slider(float value, float lo, float hi)
        {
            GuiItem it = Add("Slider", s_lastLabel, "");
            it.Value = value.ToString(CultureInfo.InvariantCulture); it.Number = value; it.Min = lo; it.Max = hi; it.Label = s_lastLabel;
            int no = ++s_sliderNo;
            if (s_apply && it.Enabled && s_slides.TryGetValue(no, out float v))
                return lo <= hi ? Mathf.Clamp(v, lo, hi) : Mathf.Clamp(v, hi, lo);
            return value;
        }
        internal static string Text(GUIContent c) => Content(c);
        internal static string Tooltip(GUIContent c) => Tip(c);
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        internal static GUISkin s_skin = new GUISkin();
        public static GUISkin skin { get => s_skin; set => s_skin = value ?? new GUISkin(); }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        /// <summary>The tooltip of the control the mouse is over (the host's Hover or last Click target), once it has been drawn this pass.</summary>
        public static string tooltip { get => Gui.s_tooltip; set => Gui.s_tooltip = value ?? ""; }

        /// <summary>
        /// The rect is ignored here and in every GUI overload below, and so is the style where one
        /// is given. Nothing is placed or drawn, whereas the engine draws each control inside its
        /// rect with its style.
        /// </summary>
        public static void Label(Rect position, string text) => Gui.Label(text, null);
        public static void Label(Rect position, string text, GUIStyle style) => Gui.Label(text, null);
        public static void Label(Rect position, GUIContent content) => Gui.Label(Gui.Text(content), Gui.Tooltip(content));
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Gui.Label(Gui.Text(content), Gui.Tooltip(content));
        public static void Box(Rect position, string text) => Gui.Box(text, null);
        public static void Box(Rect position, string text, GUIStyle style) => Gui.Box(text, null);
        public static void Box(Rect position, GUIContent content) => Gui.Box(Gui.Text(content), Gui.Tooltip(content));
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Gui.Box(Gui.Text(content), Gui.Tooltip(content));
        public static bool Button(Rect position, string text) => Gui.Button(text, null);
        public static bool Button(Rect position, string text, GUIStyle style) => Gui.Button(text, null);
        public static bool Button(Rect position, GUIContent content) => Gui.Button(Gui.Text(content), Gui.Tooltip(content));
        /// <summary>
        /// Only the texture's name is recorded, and no texture is drawn.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => Gui.Add("Texture", image != null ? image.name : "", null);

        /// <summary>Records the window's title, then runs its function at once; the rect comes back unchanged.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Gui.Add("Window", text, null);
            func?.Invoke(id);
            return clientRect;
        }
        /// <summary>
        /// Both overloads are empty, so windows can't be dragged here. In the engine, this call
        /// makes the given part of the window a drag handle.
        /// </summary>
        public static void DragWindow(Rect position) { }
        public static void DragWindow() { }
        /// <summary>
        /// Empty: no control gets keyboard focus, unlike the engine, where the named control takes
        /// it.
        /// </summary>
        public static void FocusControl(string name) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption("Width", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("Height", h);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption("MinWidth", w);

        /// <summary>
        /// Styles and layout options are ignored in every GUILayout overload, while the engine uses
        /// them to size and place the control.
        /// </summary>
        public static void Label(string text, params GUILayoutOption[] options) => Gui.Label(text, null);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Label(text, null);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Gui.Label(Gui.Text(content), Gui.Tooltip(content));
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Gui.Label(Gui.Text(content), Gui.Tooltip(content));
        public static void Box(string text, params GUILayoutOption[] options) => Gui.Box(text, null);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Box(text, null);

        public static bool Button(string text, params GUILayoutOption[] options) => Gui.Button(text, null);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Button(text, null);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Gui.Button(Gui.Text(content), Gui.Tooltip(content));
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Gui.Button(Gui.Text(content), Gui.Tooltip(content));

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Gui.Toggle(value, text, null);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Toggle(value, text, null);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Gui.Toggle(value, Gui.Text(content), Gui.Tooltip(content));
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Gui.Toggle(value, Gui.Text(content), Gui.Tooltip(content));

        public static string TextField(string text, params GUILayoutOption[] options) => Gui.TextField(text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.TextField(text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => Gui.Slider(value, leftValue, rightValue);

        /// <summary>
        /// Space and FlexibleSpace add nothing, since no layout is computed.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        /// <summary>
        /// The Begin and End calls are empty and aren't paired or checked, whereas in the engine
        /// unbalanced layout groups produce GUI errors.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        /// <summary>The scroll position comes back as given: everything inside is drawn (and recorded).</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
}
