// Stand-in for the engine's immediate-mode GUI (UnityEngine IMGUI). Instead of drawing, each
// frame's OnGUI pass records what it drew (kind, rect on the screen, text): that record is "the
// screen". A click from the driver's device makes the first button or slider under it act.
// A plain replacement; the real engine is not rebuilt here.
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIContent
    {
        public string text;
        public GUIContent() { text = ""; }
        /// <summary>
        /// A new object on each read here, where the engine keeps one shared instance.
        /// </summary>
        public static GUIContent none => new GUIContent();
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText;
        public bool wordWrap;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
            richText = other.richText; wordWrap = other.wordWrap;
        }
        public static GUIStyle none => new GUIStyle();
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public class Event
    {
        private static readonly Event instance = new Event();
        /// <summary>
        /// The same object on every read, even outside an OnGUI pass, where the engine gives null.
        /// </summary>
        public static Event current => instance;
        /// <summary>The pointer in the current GUI coordinates (inside a scroll view: its content's).</summary>
        public Vector2 mousePosition => GUI.ToLocal(Input.pointer);
    }

    /// <summary>One control drawn in a frame's OnGUI pass.</summary>
    public sealed class GuiRecord
    {
        public string Kind;
        public Rect Rect;
        public string Text;
    }

    public static class GUI
    {
        private sealed class View { public Vector2 offset; public Rect clip; }
        private static readonly Stack<View> views = new Stack<View>();
        private static List<GuiRecord> current = new List<GuiRecord>();
        private static bool scrollTaken;
        internal static List<GuiRecord> lastFrame = new List<GuiRecord>();

        public static int depth;
        public static GUISkin skin { get; } = new GUISkin();

        private static Vector2 Offset => views.Count > 0 ? views.Peek().offset : Vector2.zero;
        private static Rect Clip => views.Count > 0 ? views.Peek().clip : new Rect(0, 0, Screen.width, Screen.height);
        internal static Vector2 ToLocal(Vector2 screen) => screen - Offset;
        private static Rect ToScreen(Rect r) => new Rect(r.x + Offset.x, r.y + Offset.y, r.width, r.height);

        internal static void BeginFrame()
        {
            current = new List<GuiRecord>();
            views.Clear();
            scrollTaken = false;
        }

        internal static void EndFrame()
        {
            lastFrame = current;
            Input.clickThisFrame = false;
        }

        internal static void Reset() { lastFrame = new List<GuiRecord>(); current = new List<GuiRecord>(); views.Clear(); }

        private static void Record(string kind, Rect r, string text)
        {
            Rect s = ToScreen(r);
            // What lies outside the visible area of a scroll view is not shown.
            if (!Clip.Contains(s.center)) return;
            current.Add(new GuiRecord { Kind = kind, Rect = s, Text = text ?? "" });
        }

        /// <summary>True once per click, for the first control whose rect holds the pointer.</summary>
        private static bool TakeClick(Rect r)
        {
            if (!Input.clickThisFrame) return false;
            Rect s = ToScreen(r);
            if (!Clip.Contains(Input.pointer) || !s.Contains(Input.pointer)) return false;
            Input.clickThisFrame = false;
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) => Record("Texture", position, "");
        /// <summary>
        /// The style is ignored: the stub only records the rect and text, while the engine lays out
        /// and draws with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Button", position, content?.text);
            return TakeClick(position);
        }

        /// <summary>
        /// A click sets the value at the pointer's place along the track, clamped to the ends;
        /// holding and dragging the thumb does nothing here, unlike the engine's slider.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Record("Slider", position, "");
            if (!TakeClick(position)) return value;
            float t = Mathf.Clamp01((ToLocal(Input.pointer).x - position.x) / Mathf.Max(1f, position.width));
            return leftValue + (rightValue - leftValue) * t;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Rect screen = ToScreen(position);
            // The wheel moves the first view under the pointer, 60 px a notch, within its content.
            if (!scrollTaken && Input.scroll != 0f && screen.Contains(Input.pointer) && Clip.Contains(Input.pointer))
            {
                scrollTaken = true;
                float maxY = Mathf.Max(0f, viewRect.height - position.height);
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + Input.scroll * 600f, 0f, maxY);
            }
            Rect parentClip = Clip;
            float x0 = Mathf.Max(parentClip.x, screen.x), y0 = Mathf.Max(parentClip.y, screen.y);
            float x1 = Mathf.Min(parentClip.xMax, screen.xMax), y1 = Mathf.Min(parentClip.yMax, screen.yMax);
            views.Push(new View
            {
                offset = new Vector2(screen.x - scrollPosition.x - viewRect.x, screen.y - scrollPosition.y - viewRect.y),
                clip = new Rect(x0, y0, Mathf.Max(0f, x1 - x0), Mathf.Max(0f, y1 - y0))
            });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (views.Count > 0) views.Pop();
        }
    }
}
