// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, Event):
// nothing is drawn on a screen. It records the texts drawn in the Repaint pass, and a button, text
// field or window answers the click, typing or drag that the host feeds in for the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
  public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8 }

  public sealed class Event
  {
    public static Event current { get; } = new Event();
    public EventType type;
  }

  public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
  public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

  public sealed class RectOffset
  {
    public int left, right, top, bottom;
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    public int horizontal => left + right;
  }

  public sealed class GUIStyleState
  {
    public Texture2D background;
    public Color textColor;
  }

  public sealed class GUIStyle
  {
    public static GUIStyle none { get; } = new GUIStyle();
    public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState();
    public int fontSize;
    public FontStyle fontStyle;
    public TextAnchor alignment;
    public bool wordWrap;
    public RectOffset padding = new RectOffset();

    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
      normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
      hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
      fontSize = other.fontSize;
      fontStyle = other.fontStyle;
      alignment = other.alignment;
      wordWrap = other.wordWrap;
      padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
    }

    /// <summary>A plain measure: 7 pixels a character plus the padding, 20 high.</summary>
    public Vector2 CalcSize(GUIContent content) => new Vector2((content.text ?? "").Length * 7f + padding.horizontal, 20f);
  }

  public sealed class GUIContent
  {
    public string text, tooltip;
    public GUIContent(string text, string tooltip = "") { this.text = text; this.tooltip = tooltip; }
  }

  public sealed class GUILayoutOption { }

  public static class GUI
  {
    public delegate void WindowFunction(int id);

    public static bool enabled = true;
    public static Color color = Color.white;

    /// <summary>For the host: the texts drawn in the last Repaint pass, in order.</summary>
    public static readonly List<string> Drawn = new List<string>();

    private static string _click;
    private static (int field, string text)? _typed;
    private static Vector2? _drag;
    private static int _fields;
    private static bool _clicked, _dragWanted;

    /// <summary>For the host: clicks the enabled button with this text (or, with no text, this tooltip).</summary>
    public static void Click(string label) => _click = label;
    /// <summary>For the host: types text into the field-th text field (1 is the first drawn).</summary>
    public static void Type(int field, string text) => _typed = (field, text);
    /// <summary>For the host: drags a window by an empty part.</summary>
    public static void Drag(float dx, float dy) => _drag = new Vector2(dx, dy);

    private static bool Layout => Event.current.type == EventType.Layout;

    internal static void BeginPass(EventType type)
    {
      Event.current.type = type;
      _fields = 0;
      if (type == EventType.Repaint) Drawn.Clear();
    }

    internal static void EndFrame()
    {
      _click = null;
      _typed = null;
      _drag = null;
      enabled = true;
    }

    internal static void Record(string text)
    {
      if (!Layout && !string.IsNullOrEmpty(text)) Drawn.Add(text);
    }

    internal static bool Pressed(GUIContent c)
    {
      Record(c.text);
      // A click is taken only in the Layout pass, and only by the first matching button that
      // frame; Unity's button returns true on the mouse-up event instead.
      if (!Layout || !enabled || _click == null) return false;
      if (c.text != _click && !(string.IsNullOrEmpty(c.text) && c.tooltip == _click)) return false;
      _click = null;
      _clicked = true;
      return true;
    }

    public static bool Button(Rect position, GUIContent content, GUIStyle style) => Pressed(content);
    public static void Label(Rect position, string text, GUIStyle style) => Record(text);
    public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(content.text);
    public static void DrawTexture(Rect position, Texture image) { }

    public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
    {
      _fields++;
      // Typed text replaces the field's text whole, cut to maxLength, in the Layout pass; Unity
      // edits the text from key events.
      if (Layout && enabled && _typed is var (field, typed) && field == _fields)
      {
        _typed = null;
        text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
      }
      Record(text);
      return text;
    }

    public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
    {
      Record(text);
      _clicked = _dragWanted = false;
      func(id);
      if (Layout && _dragWanted && !_clicked && _drag is Vector2 d)
      {
        _drag = null;
        clientRect = new Rect(clientRect.x + d.x, clientRect.y + d.y, clientRect.width, clientRect.height);
      }
      return clientRect;
    }

    public static void DragWindow() => _dragWanted = true;
  }

  public static class GUILayout
  {
    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);
    public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Pressed(new GUIContent(text));
    public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Pressed(content);
    /// <summary>
    /// The option carries no size, so widths and heights passed this way are ignored, unlike in
    /// Unity's layout.
    /// </summary>
    public static GUILayoutOption Width(float width) => new GUILayoutOption();
    public static GUILayoutOption Height(float height) => new GUILayoutOption();
    public static void Space(float pixels) { }
    public static void FlexibleSpace() { }
    public static void BeginHorizontal(params GUILayoutOption[] options) { }
    public static void EndHorizontal() { }
    public static void BeginArea(Rect screenRect) { }
    public static void EndArea() { }
    /// <summary>
    /// Returns the position unchanged because nothing scrolls here; Unity returns the position as
    /// moved by the user's scrolling.
    /// </summary>
    public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
    public static void EndScrollView() { }
  }

  public static class GUILayoutUtility
  {
    /// <summary>
    /// Always placed at (0, 0) with the asked size; Unity gives the rectangle that the layout
    /// reserves.
    /// </summary>
    public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
  }
}
