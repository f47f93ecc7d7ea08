/*
 * Keeps the painter's whole state in static fields. TryOpenAtHelm checks helm reach and paint
 * permission, then Open loads the ship's stored design into an editable SailDesign. During GUI
 * events, clicks only queue an action in _pending, and OnGUI runs that action at the next Repaint.
 * Each edit marks the design dirty, and Tick pushes one preview once edits have paused. Apply and
 * ResetToVanilla send a request through SailNet, keep their preview and record it in Applied.
 * TickApplied then watches each recorded request until the stored design matches it or its
 * deadline passes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using SharedUI;
using UnityEngine;

namespace Sailwright.UI
{
  // The sail painter: a single window with textual buttons for every choice.
  // Edits preview the finished sail on a throwaway copy of the mainsail, so the
  // sail in the water never flashes a half-made design, and the real paint rides
  // the ordinary persisted branch on the apply. Closing reverts the preview
  // unless Apply took it.
  internal static class PainterPanel
  {
    private const float Width = 660f, Height = 640f;
    /// <summary>
    /// This distance is measured from the ship's transform, not from the helm.
    /// </summary>
    private const float CloseDistance = 15f;
    private const float PreviewDelay = 0.2f;   // a moment after the last edit, then redo the sail once
    /// <summary>
    /// Seconds of unscaled time an applied design may take to appear in the ship's stored design
    /// before the painter gives up on it.
    /// </summary>
    private const float ApplyTimeout = 6f;

    /// <summary>
    /// The window is given the painter position settings as getters rather than their values.
    /// </summary>
    private static readonly SailwrightWindow Window = new SailwrightWindow("Painter",
      Width, Height, () => SailwrightPlugin.PainterWindowX, () => SailwrightPlugin.PainterWindowY);

    private static Ship _ship;
    private static Game.SailTracker _tracker;
    private static Core.SailDesign _design;
    private static string _message;
    /// <summary>
    /// Holds the text typed into each slot's hex field, keyed by slot name, so that a half-typed
    /// value survives redraws instead of snapping back to the current colour.
    /// </summary>
    private static readonly Dictionary<string, string> HexBuffers = new Dictionary<string, string>();

    /// <summary>
    /// _dirty and _dirtyAt debounce the preview, and _pending holds the single click action waiting
    /// for the next Repaint.
    /// </summary>
    private static bool _dirty;
    private static float _dirtyAt;
    private static Action _pending;

    // Sails our requests put on, as the design and the unscaled time we wait until.
    // Another painter's sail arriving later is theirs, and must win — knowing
    // what we asked for is how we tell the two apart.
    private static readonly List<(Game.SailTracker tracker, string design, float until)> Applied =
      new List<(Game.SailTracker, string, float)>();

    /// <summary>
    /// Being open depends only on _ship, which Open sets and Close clears.
    /// </summary>
    public static bool IsOpen { get { return _ship != null; } }

    // Open the painter on the ship at their helm.
    public static void TryOpenAtHelm()
    {
      Player me = Player.m_localPlayer;
      if (me == null) return;

      // The helm under the cursor is preferred, with the controls of the ship the player is
      // steering used as a fallback.
      ShipControlls helm = null;
      GameObject hover = me.GetHoverObject();
      if (hover != null)
        helm = hover.GetComponentInParent<ShipControlls>();
      if (helm == null && me.GetControlledShip() != null)
        helm = me.GetControlledShip().GetComponentInChildren<ShipControlls>();

      if (helm == null || helm.m_ship == null || !InHelmReach(helm, me)) return;

      Ship ship = helm.m_ship;
      if (!Game.SailNet.LocalMayPaint(ship))
      {
        me.Message(MessageHud.MessageType.Center, T("sailwright_msg_not_allowed"), 0, null);
        return;
      }

      // An existing tracker is reused; if Attach also yields null, the ship cannot be painted.
      Game.SailTracker tracker = ship.GetComponent<Game.SailTracker>() ?? Game.SailTracker.Attach(ship);
      if (tracker == null)
      {
        me.Message(MessageHud.MessageType.Center, T("sailwright_msg_cannot_paint"), 0, null);
        return;
      }

      Open(ship, tracker);
    }

    internal static void Open(Ship ship, Game.SailTracker tracker)
    {
      _ship = ship;
      _tracker = tracker;
      // If the stored design does not parse, editing starts from a new default SailDesign.
      _design = Core.SailDesign.TryParse(tracker.StoredDesign(), out var d) ? d : new Core.SailDesign();
      // Per-session state is reset so typed hex text or a queued click from an earlier ship does
      // not carry over.
      HexBuffers.Clear();
      _message = null;
      _dirty = false;
      _pending = null;
      Window.Open();
    }

    public static void Close(bool keepPreview = false)
    {
      // Closing is only signalled to the window while a ship is set, so a second Close does not
      // signal it again.
      if (_ship != null)
        Window.Closing();
      // Apply and ResetToVanilla pass keepPreview so their requested design stays on show until
      // TickApplied settles it, while Cancel and automatic closes revert the preview.
      if (!keepPreview && _tracker != null)
        _tracker.ClearPreview();     // putting the sail back as it was
      _ship = null;
      _tracker = null;
      _pending = null;
    }

    internal static bool InHelmReach(ShipControlls helm, Player p)
    {
      if (helm.m_attachPoint == null || p == null) return false;
      // A player steering this ship always counts as in reach, and otherwise must stand within the
      // helm's use range of its attach point.
      if (p.GetControlledShip() == helm.m_ship) return true;
      return Vector3.Distance(p.transform.position, helm.m_attachPoint.position) < helm.m_maxUseRange;
    }

    // Called once per frame from the plugin's Update.
    public static void Tick()
    {
      // Requests are settled before the open check, so they resolve even with the panel closed.
      TickApplied();

      if (!IsOpen) return;
      Player me = Player.m_localPlayer;
      if (me == null || me.IsDead() || me.InCutscene() || _ship == null || _tracker == null ||
          Vector3.Distance(me.transform.position, _ship.transform.position) > CloseDistance ||
          SailwrightWindow.VanillaMenuOpen())
      {
        Close();
        return;
      }

      // Escape is handled here in Update, and the frame it closed the painter is recorded in
      // InputGate first.
      if (Input.GetKeyDown(KeyCode.Escape))
      {
        Game.InputGate.ClosedByEscFrame = Time.frameCount;
        Close();
        return;
      }

      // Each edit restarts the wait, so with edits at 1.00 s and 1.15 s nothing happens at 1.30 s
      // (0.15 s since the last), and a single SetPreview carrying both edits runs at 1.35 s.
      if (_dirty && Time.unscaledTime - _dirtyAt >= PreviewDelay)
      {
        _dirty = false;
        _tracker.SetPreview(_design.Format());
      }
    }

    private static void TickApplied()
    {
      // The loop runs backwards so RemoveAt does not skip the entry that follows.
      for (int i = Applied.Count - 1; i >= 0; i--)
      {
        var (tracker, design, until) = Applied[i];
        // Unity's overloaded null test also catches a tracker destroyed with its ship.
        if (tracker == null)
        {
          Applied.RemoveAt(i);
          continue;
        }

        // The request was taken. The preview is cleared, except on the ship the painter is open
        // on, where the preview belongs to the current edit.
        if (tracker.StoredDesign() == design)
        {
          if (tracker != _tracker)
            tracker.ClearPreview();
          Applied.RemoveAt(i);
        }
        else if (Time.unscaledTime > until)
        {
          if (tracker != _tracker)
            tracker.ClearPreview();
          Applied.RemoveAt(i);
          Player.m_localPlayer?.Message(MessageHud.MessageType.Center, T("sailwright_msg_not_taken"), 0, null);
        }
      }
    }

    private static void MarkDirty()
    {
      _dirty = true;
      _dirtyAt = Time.unscaledTime;
    }

    public static void OnGUI()
    {
      // The action is copied out and cleared before it runs, so it cannot run twice if it throws
      // or if it queues another action.
      if (_pending != null && Event.current.type == EventType.Repaint)
      {
        var a = _pending;
        _pending = null;
        try { a(); }
        catch (Exception e) { SailwrightPlugin.Log.LogWarning("Painter: " + e.Message); }
      }

      if (!IsOpen) return;

      // The cursor is freed on every GUI event while the painter is open.
      Game.InputGate.EnforceFreeCursor();
      Window.Draw(T("sailwright_ui_title", ShipTitle(_ship)), DrawBody, _message, DrawButtons, T("sailwright_ui_footer"));
    }

    private static string T(string key, params object[] words)
    {
      return Game.SailwrightText.L(key, words);
    }

    // ---- body --------------------------------------------------------------

    private static void DrawBody()
    {
      GUILayout.Label(T("sailwright_ui_hint"), SailwrightWindow.WrappedNote);

      Section("sailwright_sec_pattern");
      Grid(Core.SailDesign.Patterns, _design.Pattern, 5, id => { _design.Pattern = id; MarkDirty(); },
        id => T("sailwright_pattern_" + id));

      Section("sailwright_sec_main");
      ColourRow("main", _design.Main, c => { _design.Main = c; MarkDirty(); }, true);

      Section("sailwright_sec_second");
      // The second colour is disabled for the solid pattern, and the emblem colour and size below
      // are disabled when the emblem is none.
      ColourRow("second", _design.Second, c => { _design.Second = c; MarkDirty(); }, _design.Pattern != "solid");

      Section("sailwright_sec_emblem");
      Grid(Core.SailDesign.Emblems, _design.Emblem, 4, id => { _design.Emblem = id; MarkDirty(); },
        id => T("sailwright_emblem_" + id));

      var emblem = _design.Emblem != "none";
      Section("sailwright_sec_emblem_colour");
      ColourRow("emblem", _design.EmblemColour, c => { _design.EmblemColour = c; MarkDirty(); }, emblem);

      Section("sailwright_sec_emblem_size");
      GUI.enabled = emblem;
      string[] sizeKeys = { "sailwright_size_small", "sailwright_size_medium", "sailwright_size_large" };
      float w = 110f;
      // The three size buttons share one width of at least 110, wide enough for the longest
      // translated label.
      foreach (var k in sizeKeys) w = Math.Max(w, Fit(new GUIContent(T(k)), GiltFrameTheme.Primary, 110f));
      GUILayout.BeginHorizontal();
      for (int i = 0; i < 3; i++)
      {
        // Sizes 1 to 3 match small, medium and large. Copying the value into a fresh local gives
        // each lambda its own value rather than the shared counter i.
        int size = i + 1;
        if (GUILayout.Button(T(sizeKeys[i]), _design.EmblemSize == size ? GiltFrameTheme.Primary : GiltFrameTheme.Button,
          GUILayout.Width(w)))
        {
          _pending = () => { _design.EmblemSize = size; MarkDirty(); };
        }
        GUILayout.Space(4);
      }
      GUILayout.EndHorizontal();
      // GUI.enabled is restored so later controls are not left disabled.
      GUI.enabled = true;
    }

    private static void DrawButtons()
    {
      var apply = new GUIContent(T("sailwright_ui_apply"), T("sailwright_ui_apply_tip"));
      var reset = new GUIContent(T("sailwright_ui_vanilla"), T("sailwright_ui_vanilla_tip"));
      var cancel = new GUIContent(T("sailwright_ui_cancel"), T("sailwright_ui_cancel_tip"));

      GUILayout.BeginHorizontal();
      // Each button only queues its action, which then runs at the next Repaint through _pending.
      if (GUILayout.Button(apply, GiltFrameTheme.Primary, GUILayout.Width(Fit(apply, GiltFrameTheme.Primary, 150f)))) _pending = Apply;
      GUILayout.Space(4);
      if (GUILayout.Button(reset, GiltFrameTheme.Button, GUILayout.Width(Fit(reset, GiltFrameTheme.Button, 150f)))) _pending = ResetToVanilla;
      GUILayout.FlexibleSpace();
      // Cancel closes without keepPreview, so the sail returns to how it was.
      if (GUILayout.Button(cancel, GiltFrameTheme.Button, GUILayout.Width(Fit(cancel, GiltFrameTheme.Button, 150f)))) _pending = () => Close();
      GUILayout.EndHorizontal();
    }

    private static void Section(string key)
    {
      GUILayout.Space(8);
      GUILayout.Label(T(key), GiltFrameTheme.Header);
    }

    // Wide enough for a word in THIS language rather than English, measured from
    // the skin itself so no language crowds its own button. The floor keeps
    // every button its usual size.
    private static float Fit(GUIContent content, GUIStyle style, float min)
    {
      // A label measuring 160 gives 180, while one measuring 80 stays at the floor of 150.
      return Math.Max(min, style.CalcSize(content).x + 20f);
    }

    // How wide the row of entries may be before one more position must wrap
    // round to the next line.
    private static float BodyWidth()
    {
      var r = Window.Rect;
      // The window's full size is passed through the theme's Body to get the content width, less a
      // 20-pixel margin.
      return GiltFrameTheme.Body(new Rect(0f, 0f, r.width, r.height)).width - 20f;
    }

    // Even rows of buttons; if translated names grow, fewer of them per row.
    private static void Grid(string[] ids, string selected, int maxColumns, Action<string> pick, Func<string, string> label)
    {
      // Every button in a grid is the same width, so it must be wide enough for
      // the widest translated name among them.
      float w = 104f;
      foreach (var id in ids) w = Math.Max(w, Fit(new GUIContent(label(id)), GiltFrameTheme.Primary, 104f));
      // Each button takes w plus 4 of spacing, so the body gets 4 added. For example, a body of
      // 600 with w 104 gives floor(604/108) = 5 columns, and with w 150 gives floor(604/154) = 3,
      // clamped between 1 and maxColumns.
      int per = Mathf.Clamp(Mathf.FloorToInt((BodyWidth() + 4f) / (w + 4f)), 1, maxColumns);
      for (int i = 0; i < ids.Length; i += per)
      {
        GUILayout.BeginHorizontal();
        for (int j = i; j < Math.Min(ids.Length, i + per); j++)
        {
          var id = ids[j];
          if (GUILayout.Button(label(id), id == selected ? GiltFrameTheme.Primary : GiltFrameTheme.Button,
            GUILayout.Width(w)))
          {
            _pending = () => pick(id);
          }
          GUILayout.Space(4);
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(2);
      }
    }

    // The palette drawn as swatches, with a hex field for an exact colour.
    private static void ColourRow(string slot, Core.Rgb current, Action<Core.Rgb> pick, bool enabled)
    {
      GUI.enabled = enabled;
      var palette = Core.SailDesign.Palette;
      // The palette is laid out as two rows of up to eight swatches, with the hex field after the
      // first row.
      for (int row = 0; row < 2; row++)
      {
        GUILayout.BeginHorizontal();
        for (int j = row * 8; j < row * 8 + 8 && j < palette.Length; j++)
        {
          var c = palette[j];
          var r = GUILayoutUtility.GetRect(34f, 26f, GUILayout.Width(34f), GUILayout.Height(26f));
          // Swatches are faded to 0.35 alpha when the row is disabled.
          GiltFrameTheme.DrawFill(r, ToColor(c, enabled ? 1f : 0.35f));
          if (c.Equals(current))
            GiltFrameTheme.DrawOutline(r, GiltFrameTheme.GoldBright, 3f);
          else
            GiltFrameTheme.DrawOutline(r, GiltFrameTheme.MetalDeep(0.9f), 1f);
          // An unstyled button over the swatch catches the click and shows the hex as its tooltip.
          // Picking a swatch also updates the hex buffer, so the field shows the chosen colour.
          if (GUI.Button(r, new GUIContent("", c.Hex), GUIStyle.none))
            _pending = () => { pick(c); HexBuffers[slot] = c.Hex; };
          GUILayout.Space(4);
        }

        if (row == 0)
        {
          GUILayout.Space(10);
          // Typed text takes priority over the current colour, so incomplete input stays in the
          // field.
          if (!HexBuffers.TryGetValue(slot, out var hex)) hex = current.Hex;
          var fieldRect = GUILayoutUtility.GetRect(96f, 26f, GiltFrameTheme.Field, GUILayout.Width(96f));
          string typed = GUI.TextField(fieldRect, hex, 7, GiltFrameTheme.Field);
          // This empty label over the field exists only to carry the hex tooltip.
          GUI.Label(fieldRect, new GUIContent("", T("sailwright_ui_hex_tip")), GUIStyle.none);
          // Every change is kept in the buffer, but the design only changes when the text parses
          // as a colour, so invalid text stays visible without touching the sail.
          if (typed != hex)
          {
            HexBuffers[slot] = typed;
            if (Core.Rgb.TryParse(typed, out var c))
              _pending = () => pick(c);
          }
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(3);
      }
      GUI.enabled = true;
    }

    // ---- actions -----------------------------------------------------------

    private static void Apply()
    {
      // Permission is checked again because it may have changed while the painter was open.
      if (_ship == null || _tracker == null) return;
      if (!Game.SailNet.LocalMayPaint(_ship))
      {
        _message = T("sailwright_msg_no_longer");
        return;
      }

      string design = _design.Format();
      // The preview is set at once, so the sail shows the design without waiting for the debounce
      // or for the request to come back.
      _tracker.SetPreview(design);
      Game.SailNet.Request(_ship, design);
      // Any older request for this ship is dropped, so each tracker has at most one outstanding
      // entry.
      Applied.RemoveAll(a => a.tracker == _tracker);
      Applied.Add((_tracker, design, Time.unscaledTime + ApplyTimeout));
      Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, T("sailwright_msg_painted"), 0, null);
      Close(keepPreview: true);
    }

    private static void ResetToVanilla()
    {
      if (_ship == null || _tracker == null) return;
      // This uses the same request, preview and tracking steps as Apply, but with an empty design.
      Game.SailNet.Request(_ship, "");
      _tracker.SetPreview("");
      Applied.RemoveAll(a => a.tracker == _tracker);
      Applied.Add((_tracker, "", Time.unscaledTime + ApplyTimeout));
      Close(keepPreview: true);
    }

    // ---- helpers -----------------------------------------------------------

    private static string ShipTitle(Ship ship)
    {
      if (ship == null) return "";
      var nv = ship.GetComponent<ZNetView>();
      // A name stored on the ship's network data under this key is used first. Otherwise the piece
      // name, or the object name without "(Clone)", is localized.
      string name = nv != null && nv.IsValid() ? nv.GetZDO().GetString("NjordShipName", "") : "";
      if (!string.IsNullOrEmpty(name)) return name;
      var piece = ship.GetComponent<Piece>();
      string raw = piece != null ? piece.m_name : ship.name.Replace("(Clone)", "");
      return Localization.instance != null ? Localization.instance.Localize(raw) : raw;
    }

    private static Color ToColor(Core.Rgb c, float a)
    {
      // Rgb channels run from 0 to 255 and are scaled to Unity's 0 to 1 range.
      return new Color(c.R / 255f, c.G / 255f, c.B / 255f, a);
    }
  }
}
