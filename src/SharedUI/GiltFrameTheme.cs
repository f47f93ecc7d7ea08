/*
 * The painter's look: a gilded frame over dark metal, built once from plain GUI styles and
 * one-pixel textures. Body and FooterLine give the inner areas of a window rectangle.
 */
using UnityEngine;

namespace SharedUI
{
  internal static class GiltFrameTheme
  {
    public static readonly Color Gold = new Color(0.83f, 0.66f, 0.29f);
    public static readonly Color GoldBright = new Color(1f, 0.85f, 0.42f);
    private static readonly Color Parchment = new Color(0.93f, 0.88f, 0.76f);

    public static GUIStyle Primary, Button, Header, Field, Note, Footer;
    private static GUIStyle _title;
    private static Texture2D _white;

    public static Color MetalDeep(float alpha)
    {
      return new Color(0.08f, 0.08f, 0.09f, alpha);
    }

    /// <summary>
    /// Builds the styles on the first call and keeps them; accent colours the primary buttons,
    /// scale the font sizes, and fontDelta and padDelta add to every font size and padding.
    /// </summary>
    public static void EnsureBuilt(Color accent, float scale, int fontDelta, int padDelta)
    {
      if (_white != null) return;
      _white = Solid(Color.white);
      int font = Mathf.RoundToInt(14f * scale) + fontDelta, pad = 6 + padDelta;

      Button = new GUIStyle { fontSize = font, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(pad, pad, 4, 4) };
      Button.normal.background = Solid(new Color(0.16f, 0.15f, 0.14f));
      Button.hover.background = Solid(new Color(0.24f, 0.22f, 0.19f));
      Button.normal.textColor = Button.hover.textColor = Parchment;

      Primary = new GUIStyle(Button) { fontStyle = FontStyle.Bold };
      Primary.normal.background = Solid(accent);
      Primary.hover.background = Solid(GoldBright);
      Primary.normal.textColor = Primary.hover.textColor = MetalDeep(1f);

      Header = new GUIStyle { fontSize = font + 1, fontStyle = FontStyle.Bold };
      Header.normal.textColor = GoldBright;
      _title = new GUIStyle(Header) { fontSize = font + 4, alignment = TextAnchor.MiddleCenter };

      Field = new GUIStyle { fontSize = font, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(pad, pad, 4, 4) };
      Field.normal.background = Solid(MetalDeep(1f));
      Field.normal.textColor = Parchment;

      Note = new GUIStyle { fontSize = font - 1, fontStyle = FontStyle.Italic };
      Note.normal.textColor = Parchment;
      Footer = new GUIStyle(Note) { fontSize = font - 2, alignment = TextAnchor.MiddleCenter };
      Footer.normal.textColor = Gold;
    }

    public static void DrawFill(Rect r, Color c)
    {
      Color prior = GUI.color;
      GUI.color = c;
      GUI.DrawTexture(r, _white);
      GUI.color = prior;
    }

    public static void DrawOutline(Rect r, Color c, float width)
    {
      DrawFill(new Rect(r.x, r.y, r.width, width), c);
      DrawFill(new Rect(r.x, r.yMax - width, r.width, width), c);
      DrawFill(new Rect(r.x, r.y, width, r.height), c);
      DrawFill(new Rect(r.xMax - width, r.y, width, r.height), c);
    }

    /// <summary>Dark metal, a double gold frame and the title centred along the top.</summary>
    public static void DrawWindow(Rect r, string title)
    {
      DrawFill(r, MetalDeep(0.96f));
      DrawOutline(r, Gold, 3f);
      DrawOutline(new Rect(r.x + 6f, r.y + 6f, r.width - 12f, r.height - 12f), new Color(0.45f, 0.37f, 0.19f), 1f);
      GUI.Label(new Rect(r.x, r.y + 10f, r.width, 28f), title, _title);
    }

    public static Rect Body(Rect r)
    {
      return new Rect(r.x + 18f, r.y + 44f, r.width - 36f, r.height - 80f);
    }

    public static Rect FooterLine(Rect r)
    {
      return new Rect(r.x + 18f, r.yMax - 32f, r.width - 36f, 22f);
    }

    private static Texture2D Solid(Color c)
    {
      var t = new Texture2D(1, 1);
      t.SetPixel(0, 0, c);
      t.Apply();
      return t;
    }
  }
}
