// Plain stand-in of the Unity engine (UnityEngine): the immediate-mode GUI. Nothing is drawn:
// each control that OnGUI asks for in the Repaint pass is recorded (kind, text, rect on screen),
// and a control returns the value it was given unless an input event changes it: a click (mouse
// up over it) on a button or toggle, a press or drag on a slider, typed characters in the focused
// text field. GUILayout places controls one after another.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12,
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Event
    {
        private static readonly Queue<Event> Pending = new();
        public static Event current { get; internal set; } = new() { type = EventType.Layout };

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;

        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
        /// <summary>
        /// controlID is ignored and the event's type comes back unchanged. Unity filters the type
        /// per control, for example giving Ignore for mouse events while another control holds
        /// hotControl.
        /// </summary>
        public EventType GetTypeForControl(int controlID) => type;

        /// <summary>A key press as OnGUI gets it, with the modifiers that Input holds.</summary>
        public static Event KeyboardEvent(KeyCode key)
        {
            var m = EventModifiers.None;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) m |= EventModifiers.Alt;
            return new Event { type = EventType.KeyDown, keyCode = key, modifiers = m, mousePosition = GUI.ScreenMouse() };
        }

        /// <summary>Queues an input event for the next frame's OnGUI.</summary>
        public static void Queue(Event e) => Pending.Enqueue(e);

        internal static List<Event> TakePending()
        {
            var list = Pending.ToList();
            Pending.Clear();
            return list;
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIContent
    {
        /// <summary>
        /// A new GUIContent is made on each call here. Unity returns one shared instance.
        /// </summary>
        public static GUIContent none => new("");
        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip; }
        public GUIContent(Texture image) : this("") { this.image = image; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
        public Texture2D[] scaledBackgrounds { get; set; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new() { name = "none" };
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState focused { get; set; } = new();
        public GUIStyleState onNormal { get; set; } = new();
        public GUIStyleState onHover { get; set; } = new();
        public GUIStyleState onActive { get; set; } = new();
        public GUIStyleState onFocused { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset margin { get; set; } = new(4, 4, 2, 2);
        public RectOffset padding { get; set; } = new(2, 2, 2, 2);
        public RectOffset overflow { get; set; } = new();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            focused = Copy(other.focused); onNormal = Copy(other.onNormal); onHover = Copy(other.onHover);
            onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding); overflow = Copy(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        private static GUIStyleState Copy(GUIStyleState s) => new() { background = s.background, textColor = s.textColor, scaledBackgrounds = s.scaledBackgrounds };
        private static RectOffset Copy(RectOffset o) => new(o.left, o.right, o.top, o.bottom);

        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;

        /// <summary>Text measured at half the font size a character, rich-text tags left out.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string plain = System.Text.RegularExpressions.Regex.Replace(content?.text ?? "", "<[^>]+>", "");
            // Width is estimated at half the font size per character, with 13 when fontSize is 0,
            // rather than measured with a font as in Unity. With fontSize 0 and the default
            // padding, "Play" gives 4 × 13 × 0.5 + 4 = 30 wide by 13 × 1.2 + 4 = 19.6 high.
            float w = fixedWidth > 0 ? fixedWidth : plain.Length * (fontSize > 0 ? fontSize : 13) * 0.5f + padding.horizontal;
            float h = fixedHeight > 0 ? fixedHeight : lineHeight + padding.vertical;
            return new Vector2(w, h);
        }

        /// <summary>
        /// Nothing is rendered. The call is recorded like a control, with isHover, isActive and
        /// hasKeyboardFocus ignored and on stored as its value, where Unity draws the style.
        /// </summary>
        public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record("Draw", text, position, on);
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record("Draw", content?.text, position, on);
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record("Draw", "", position, on);
    }

    public class GUISkin
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new() { name = "box" };
        public GUIStyle label { get; set; } = new() { name = "label", fontSize = 13 };
        public GUIStyle button { get; set; } = new() { name = "button", fontSize = 13, alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new() { name = "toggle" };
        public GUIStyle window { get; set; } = new() { name = "window" };
        public GUIStyle textField { get; set; } = new() { name = "textfield" };
        public GUIStyle horizontalSlider { get; set; } = new() { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new() { name = "horizontalsliderthumb" };
        public GUIStyle verticalScrollbar { get; set; } = new() { name = "verticalscrollbar" };
        public GUIStyle horizontalScrollbar { get; set; } = new() { name = "horizontalscrollbar" };
        public GUISettings settings { get; } = new();
    }

    /// <summary>
    /// This class is empty in the stub. Unity's GUISettings holds the cursor colour, cursor flash
    /// speed, selection colour and double- and triple-click selection settings.
    /// </summary>
    public sealed class GUISettings
    {
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    /// <summary>A control that OnGUI drew in the last Repaint pass: its kind, its text, its rect on
    /// the screen (GUI space, y down), and the value it showed.</summary>
    public sealed class GuiControl
    {
        public string Kind { get; init; }
        public string Text { get; init; }
        public string Name { get; init; }
        public Rect Rect { get; init; }
        public object Value { get; init; }
        public override string ToString() => $"{Kind} \"{Text}\"{(Value != null ? " = " + Value : "")}";
    }

    public static class GUI
    {
        private static readonly List<GuiControl> Drawing = new();
        private static readonly Stack<Vector2> Clips = new();
        private static Vector2 _screenMouse;
        private static string _nextName, _focusRequest, _focusedName = "";
        private static int _controlId;
        private static int _windowId = -1, _dragWindow = -1;
        private static Rect _windowRect, _dragStartRect;
        private static Vector2 _dragStartMouse;

        /// <summary>The controls of the last complete Repaint pass.</summary>
        public static IReadOnlyList<GuiControl> Controls { get; private set; } = new List<GuiControl>();

        public static GUISkin skin { get; set; } = new();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static Vector2 ScreenMouse() => new(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

        /// <summary>Each queued input event gets a pass of its own, each pass a Layout pass before
        /// it, and the frame ends with a Layout and a Repaint pass.</summary>
        internal static void RunFrame(Action onGui)
        {
            foreach (var e in Event.TakePending())
            {
                Pass(new Event { type = EventType.Layout, mousePosition = e.mousePosition }, onGui);
                Pass(e, onGui);
            }
            Pass(new Event { type = EventType.Layout, mousePosition = ScreenMouse() }, onGui);
            Drawing.Clear();
            Pass(new Event { type = EventType.Repaint, mousePosition = ScreenMouse() }, onGui);
            Controls = Drawing.ToList();
        }

        private static void Pass(Event e, Action onGui)
        {
            Event.current = e;
            _screenMouse = e.mousePosition;
            _controlId = 0;
            Clips.Clear();
            Clips.Push(Vector2.zero);
            GUILayout.Reset();
            color = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
            onGui();
        }

        /// <summary>Inside a window, an area or a scroll view, positions (the mouse's too) are
        /// measured from its corner.</summary>
        internal static Vector2 Offset => Clips.Count > 0 ? Clips.Peek() : Vector2.zero;
        internal static void PushClip(Rect r) { Clips.Push(Offset + r.position); Event.current.mousePosition = _screenMouse - Offset; }
        internal static void PopClip() { if (Clips.Count > 1) Clips.Pop(); Event.current.mousePosition = _screenMouse - Offset; }
        internal static int NextId() => ++_controlId;

        private static bool Is(EventType type) => enabled && Event.current.type == type;
        private static bool Hit(Rect rect) => rect.Contains(Event.current.mousePosition);

        /// <summary>Records the control in a Repaint pass.</summary>
        internal static void Record(string kind, string text, Rect rect, object value, string name = null)
        {
            if (Event.current.type != EventType.Repaint) return;
            Drawing.Add(new GuiControl
            {
                Kind = kind, Text = text ?? "", Name = name, Value = value,
                Rect = new Rect((rect.position + Offset) * matrix.m00, rect.size * matrix.m00),
            });
        }

        private static string TakeName()
        {
            string name = _nextName;
            _nextName = null;
            return name;
        }

        /// <summary>A click is a mouse button released over the control.</summary>
        internal static bool Clicked(string kind, string text, Rect rect, object value = null)
        {
            Record(kind, text, rect, value, TakeName());
            // A mouse-up over the rect counts as a click on its own, with no matching mouse-down
            // and no use of hotControl. Unity's button needs the press to have started on the same
            // control.
            if (!Is(EventType.MouseUp) || !Hit(rect)) return false;
            Event.current.Use();
            changed = true;
            return true;
        }

        internal static float Slide(Rect rect, float value, float left, float right)
        {
            Record("Slider", "", rect, value, TakeName());
            // Only a press or drag inside the rect changes the value, so dragging past either end
            // stops moving it. Unity's slider keeps the mouse while the button is held and clamps
            // the value at the ends.
            if (!(Is(EventType.MouseDown) || Is(EventType.MouseDrag)) || !Hit(rect) || rect.width <= 0f) return value;
            Event.current.Use();
            changed = true;
            return Mathf.Lerp(left, right, (Event.current.mousePosition.x - rect.x) / rect.width);
        }

        /// <summary>A text field takes the keyboard when clicked or focused by name; then typed
        /// characters go into it and Backspace takes the last one off.</summary>
        internal static string Edit(Rect rect, string text, int maxLength)
        {
            string name = TakeName();
            int id = NextId();
            if (name != null && name == _focusRequest) { GUIUtility.keyboardControl = id; _focusedName = name; _focusRequest = null; }
            if (Is(EventType.MouseDown) && Hit(rect)) { GUIUtility.keyboardControl = id; _focusedName = name ?? ""; Event.current.Use(); }
            bool focused = GUIUtility.keyboardControl == id;
            // Only appending a printable character and Backspace at the end are handled, and
            // maxLength is applied only after a key. There is no cursor, selection, Delete or
            // arrow key, all of which Unity's text field supports.
            if (focused && Is(EventType.KeyDown))
            {
                var e = Event.current;
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) { text = text.Substring(0, text.Length - 1); e.Use(); changed = true; }
                else if (e.character >= ' ') { text += e.character; e.Use(); changed = true; }
                if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            }
            Record("TextField", text, rect, focused, name);
            return text;
        }

        public static void Label(Rect position, string text) => Record("Label", text, position, null, TakeName());
        /// <summary>
        /// The style is ignored by every styled GUI overload here, and only the rect decides
        /// placement. Unity draws the control with the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content?.text);
        public static void Box(Rect position, string text) => Record("Box", text, position, null, TakeName());
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Box(position, content?.text);
        public static bool Button(Rect position, string text) => Clicked("Button", text, position);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked("Button", text, position);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked("Button", content?.text, position);
        public static bool Toggle(Rect position, bool value, string text) => Clicked("Toggle", text, position, value) ? !value : value;
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, text);
        public static string TextField(Rect position, string text) => Edit(position, text, -1);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength);
        public static float HorizontalSlider(Rect position, float value, float left, float right) => Slide(position, value, left, right);
        public static float HorizontalSlider(Rect position, float value, float left, float right, GUIStyle slider, GUIStyle thumb) =>
            Slide(position, value, left, right);
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", image?.name, position, null);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);

        public delegate void WindowFunction(int id);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => Window(id, clientRect, func, content?.text, style);

        /// <summary>Calls the window's function with positions measured from the window; a drag
        /// begun in its DragWindow rect moves it.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            if (_dragWindow == id && Event.current.type == EventType.MouseDrag)
            {
                clientRect.position = _dragStartRect.position + (_screenMouse - _dragStartMouse);
                Event.current.Use();
            }
            else if (_dragWindow == id && Event.current.type == EventType.MouseUp)
                _dragWindow = -1;
            Record("Window", text, clientRect, null);
            _windowId = id;
            _windowRect = clientRect;
            PushClip(clientRect);
            GUILayout.BeginWindowLayout(clientRect);
            try { func(id); }
            finally { GUILayout.EndWindowLayout(); PopClip(); _windowId = -1; }
            return clientRect;
        }

        public static void DragWindow() => DragWindow(new Rect(0f, 0f, 10000f, 10000f));

        public static void DragWindow(Rect position)
        {
            if (_windowId < 0 || !Is(EventType.MouseDown) || !Hit(position)) return;
            _dragWindow = _windowId;
            _dragStartMouse = _screenMouse;
            _dragStartRect = _windowRect;
            Event.current.Use();
        }

        /// <summary>
        /// This does nothing here. Unity brings the window to the front and gives it focus.
        /// </summary>
        public static void FocusWindow(int windowID) { }
        public static void SetNextControlName(string name) => _nextName = name;
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl != 0 ? _focusedName : "";
        public static void FocusControl(string name)
        {
            _focusRequest = name;
            if (string.IsNullOrEmpty(name)) GUIUtility.keyboardControl = 0;
        }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// The hint and focus type are ignored. Ids are just a count from 1 in each pass, shared
        /// with text fields, so adding a control shifts every later id. Unity derives ids from the
        /// hint so that they stay stable.
        /// </summary>
        public static int GetControlID(FocusType focus) => GUI.NextId();
        public static int GetControlID(int hint, FocusType focus) => GUI.NextId();
        /// <summary>
        /// Only the matrix's m00 scale is applied, so rotation, translation and unequal scaling are
        /// lost. Unity transforms the point by the full GUI.matrix.
        /// </summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => (guiPoint + GUI.Offset) * GUI.matrix.m00;
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => GUILayout.Last;
        public static Rect GetRect(float width, float height) => GUILayout.Place(width, height, null, Array.Empty<GUILayoutOption>());
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Place(width, height, null, options);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => GUILayout.Place(width, height, style, options);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Vector2 size = (style ?? GUI.skin.label).CalcSize(content);
            return GUILayout.Place(size.x, size.y, style, options);
        }
    }

    /// <summary>Places each control after the last one in its group: down a vertical group,
    /// across a horizontal one; widths and heights from the options, the style, or the text.</summary>
    public static class GUILayout
    {
        private sealed class Group
        {
            public Rect Area;
            public bool Horizontal;
            public float Cursor, Extent;
            public bool Clip;
            public Rect View;
        }

        private static readonly Stack<Group> Groups = new();
        internal static Rect Last;
        private const float Gap = 4f;

        internal static void Reset()
        {
            Groups.Clear();
            Groups.Push(new Group { Area = new Rect(0, 0, Screen.width, Screen.height) });
            Last = default;
        }

        internal static void BeginWindowLayout(Rect window) =>
            Groups.Push(new Group { Area = new Rect(0, 0, window.width, window.height) });

        internal static void EndWindowLayout() { if (Groups.Count > 1) Groups.Pop(); }

        private static Group Top => Groups.Count > 0 ? Groups.Peek() : new Group { Area = new Rect(0, 0, Screen.width, Screen.height) };

        private static float Option(GUILayoutOption[] options, string kind, float fallback)
        {
            foreach (var o in options ?? Array.Empty<GUILayoutOption>()) if (o.Kind == kind) return o.Value;
            return fallback;
        }

        /// <summary>
        /// Rects are placed in a single pass as controls arrive, with no measuring Layout pass as
        /// Unity's GUILayout has, and spare space is never shared out. In a vertical group 300
        /// wide, a button with no options gets the whole 300 width, and the next control starts its
        /// height plus 4 further down.
        /// </summary>
        internal static Rect Place(float width, float height, GUIStyle style, GUILayoutOption[] options)
        {
            var g = Top;
            if (style != null && style.fixedWidth > 0) width = style.fixedWidth;
            if (style != null && style.fixedHeight > 0) height = style.fixedHeight;
            bool expandW = Option(options, "ExpandWidth", g.Horizontal ? 0 : 1) > 0;
            width = Option(options, "Width", expandW && !g.Horizontal ? g.Area.width : width);
            width = Math.Max(width, Option(options, "MinWidth", 0));
            height = Option(options, "Height", height);
            height = Math.Max(height, Option(options, "MinHeight", 0));
            Rect r = g.Horizontal
                ? new Rect(g.Area.x + g.Cursor, g.Area.y, width, height)
                : new Rect(g.Area.x, g.Area.y + g.Cursor, width, height);
            g.Cursor += (g.Horizontal ? width : height) + Gap;
            g.Extent = Math.Max(g.Extent, g.Horizontal ? height : width);
            Last = r;
            return r;
        }

        private static Rect PlaceContent(GUIStyle style, string text, GUILayoutOption[] options)
        {
            Vector2 size = (style ?? GUI.skin.label).CalcSize(new GUIContent(text));
            return Place(size.x, size.y, style, options);
        }

        public static GUILayoutOption Width(float w) => new("Width", w);
        public static GUILayoutOption Height(float h) => new("Height", h);
        public static GUILayoutOption MinWidth(float w) => new("MinWidth", w);
        public static GUILayoutOption MinHeight(float h) => new("MinHeight", h);
        /// <summary>
        /// MaxWidth, MaxHeight and ExpandHeight create options that Place never reads, so they have
        /// no effect in this stub. Unity honours them.
        /// </summary>
        public static GUILayoutOption MaxWidth(float w) => new("MaxWidth", w);
        public static GUILayoutOption MaxHeight(float h) => new("MaxHeight", h);
        public static GUILayoutOption ExpandWidth(bool e) => new("ExpandWidth", e ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool e) => new("ExpandHeight", e ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(PlaceContent(GUI.skin.label, text, options), text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(PlaceContent(style, text, options), text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Label(content?.text, style, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => GUI.DrawTexture(PlaceContent(GUI.skin.label, "", options), image);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Clicked("Button", text, PlaceContent(style, text, options));
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Button(content?.text, style, options);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Clicked("Toggle", text, PlaceContent(style, text, options), value) ? !value : value;

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = Place(100f, (style ?? GUI.skin.textField).CalcSize(new GUIContent(text)).y, style, options);
            return GUI.Edit(r, text, maxLength);
        }

        public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] options) =>
            HorizontalSlider(value, left, right, GUI.skin.horizontalSlider, GUI.skin.horizontalSliderThumb, options);
        public static float HorizontalSlider(float value, float left, float right, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            return GUI.Slide(Place(100f, 12f, slider, options), value, left, right);
        }

        public static void Space(float pixels) { Top.Cursor += pixels; }
        /// <summary>
        /// FlexibleSpace takes no space in this stub. Unity's flexible space absorbs the spare room
        /// and pushes the following controls to the far end of the group.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true, options);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(false, options);
        public static void EndVertical() => End();

        private static void Begin(bool horizontal, GUILayoutOption[] options)
        {
            var parent = Top;
            float w = Option(options, "Width", parent.Horizontal ? 0 : parent.Area.width);
            float h = Option(options, "Height", parent.Horizontal ? parent.Area.height : 0);
            Rect area = parent.Horizontal
                ? new Rect(parent.Area.x + parent.Cursor, parent.Area.y, w, h)
                : new Rect(parent.Area.x, parent.Area.y + parent.Cursor, w, h);
            Groups.Push(new Group { Area = area, Horizontal = horizontal });
        }

        private static void End()
        {
            if (Groups.Count <= 1) return;
            var g = Groups.Pop();
            var parent = Top;
            float w = g.Horizontal ? g.Cursor : Math.Max(g.Area.width, g.Extent);
            float h = g.Horizontal ? Math.Max(g.Area.height, g.Extent) : Math.Max(g.Area.height, g.Cursor);
            Last = new Rect(g.Area.x, g.Area.y, w, h);
            parent.Cursor += (parent.Horizontal ? w : h) + Gap;
            parent.Extent = Math.Max(parent.Extent, parent.Horizontal ? h : w);
        }

        public static void BeginArea(Rect screenRect)
        {
            GUI.PushClip(screenRect);
            Groups.Push(new Group { Area = new Rect(0, 0, screenRect.width, screenRect.height), Clip = true });
        }

        public static void EndArea()
        {
            while (Groups.Count > 1 && !Groups.Pop().Clip) { }
            GUI.PopClip();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, GUIStyle.none, GUIStyle.none, options);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            var parent = Top;
            Rect view = new(parent.Horizontal ? parent.Area.x + parent.Cursor : parent.Area.x,
                parent.Horizontal ? parent.Area.y : parent.Area.y + parent.Cursor,
                parent.Area.width, Math.Max(0, parent.Area.height - parent.Cursor));
            view = Place(view.width, view.height, null, Array.Empty<GUILayoutOption>());
            // The wheel over the view scrolls it, 20 px a notch.
            if (Event.current.type == EventType.ScrollWheel && view.Contains(Event.current.mousePosition))
            {
                // No scrollbars are drawn or handled, and the offset is limited only at 0, with no
                // upper bound. For example, a wheel delta.y of 3 adds 60. Unity draws scrollbars
                // and clamps the position to the content size.
                scrollPosition.y = Math.Max(0f, scrollPosition.y + Event.current.delta.y * 20f);
                Event.current.Use();
            }
            GUI.PushClip(new Rect(view.x - scrollPosition.x, view.y - scrollPosition.y, view.width, view.height));
            Groups.Push(new Group { Area = new Rect(0, 0, view.width - 16f, 0), Clip = true, View = view });
            return scrollPosition;
        }

        /// <summary>The scroll view's own rect is the last one laid out after it.</summary>
        public static void EndScrollView()
        {
            while (Groups.Count > 1) { var g = Groups.Pop(); if (g.Clip) { Last = g.View; break; } }
            GUI.PopClip();
        }
    }
}
