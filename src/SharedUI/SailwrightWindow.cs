/*
 * A movable window in the gilt frame theme. Open places it where its two position settings say
 * (-1 centres it on that axis); Draw draws frame, title, body, buttons, message and footer, and a
 * drag on any empty part moves it and writes the new corner back to the settings.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace SharedUI
{
  internal sealed class SailwrightWindow
  {
    private readonly int _id;
    private readonly float _width, _height;
    private readonly Func<ConfigEntry<float>> _x, _y;
    private Vector2 _scroll;
    private static GUIStyle _wrappedNote;

    public Rect Rect { get; private set; }

    public SailwrightWindow(string name, float width, float height, Func<ConfigEntry<float>> x, Func<ConfigEntry<float>> y)
    {
      _id = ("Sailwright " + name).GetHashCode();
      _width = width;
      _height = height;
      _x = x;
      _y = y;
    }

    /// <summary>The theme's note style, wrapping at the body's width.</summary>
    public static GUIStyle WrappedNote
    {
      get { return _wrappedNote ?? (_wrappedNote = new GUIStyle(GiltFrameTheme.Note) { wordWrap = true }); }
    }

    /// <summary>True while one of the game's own menus is up.</summary>
    public static bool VanillaMenuOpen()
    {
      return Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen();
    }

    public void Open()
    {
      // The window keeps 40 pixels inside the screen: on 1280x600 it is 660x560.
      float w = Mathf.Min(_width, Screen.width - 40f), h = Mathf.Min(_height, Screen.height - 40f);
      float x = _x().Value, y = _y().Value;
      Rect = new Rect(x < 0f ? (Screen.width - w) * 0.5f : x, y < 0f ? (Screen.height - h) * 0.5f : y, w, h);
      _scroll = Vector2.zero;
    }

    public void Closing()
    {
      // The next opening starts scrolled to the top.
      _scroll = Vector2.zero;
    }

    public void Draw(string title, Action body, string message, Action buttons, string footer)
    {
      GiltFrameTheme.EnsureBuilt(GiltFrameTheme.Gold, 1f, 0, 0);
      Rect r = GUI.Window(_id, Rect, _ =>
      {
        var inner = new Rect(0f, 0f, Rect.width, Rect.height);
        GiltFrameTheme.DrawWindow(inner, title);
        GUILayout.BeginArea(GiltFrameTheme.Body(inner));
        _scroll = GUILayout.BeginScrollView(_scroll);
        body();
        GUILayout.EndScrollView();
        GUILayout.Space(6f);
        buttons();
        if (!string.IsNullOrEmpty(message)) GUILayout.Label(message, GiltFrameTheme.Note);
        GUILayout.EndArea();
        GUI.Label(GiltFrameTheme.FooterLine(inner), footer, GiltFrameTheme.Footer);
        // Any part that no control took drags the window.
        GUI.DragWindow();
      }, "", GUIStyle.none);
      if (r.x != Rect.x || r.y != Rect.y)
      {
        // The dragged corner becomes where the window opens next.
        _x().Value = r.x;
        _y().Value = r.y;
      }
      Rect = r;
    }
  }
}
