/*
 * Drives one static painter window for a single ship's sail. Opening it at the helm copies the
 * stored design into an editable SailDesign. Each edit marks it dirty, and after a short pause the
 * edit shows as a local preview on the ship's SailTracker. Button clicks only store an action in
 * _pending, which runs at the end of a Repaint event so that the controls never change partway
 * through an IMGUI pass. Apply and Vanilla send the design through SailNet.Request, keep the
 * preview and record an entry in Applied. Tick checks that entry on every frame until the stored
 * design matches it or the timeout passes.
 */
using System;
using System.Collections.Generic;
using Sailwright.Core;
using Sailwright.Game;
using SharedUI;
using UnityEngine;

namespace Sailwright.UI
{
    internal static class PainterPanel
    {
        private const float Width = 660f;
        private const float Height = 640f;
        /// <summary>
        /// Measured from the ship's transform, not from the helm. Moving farther than this closes
        /// the panel.
        /// </summary>
        private const float CloseDistance = 15f;
        /// <summary>
        /// Seconds of unscaled time that must pass after the last edit before the preview updates.
        /// </summary>
        private const float PreviewDelay = 0.2f;
        /// <summary>
        /// Seconds after Apply that the stored design is given to match the request before the
        /// player is warned.
        /// </summary>
        private const float ApplyTimeout = 6f;

        /// <summary>
        /// Holds the text typed in each colour slot ("main", "second", "emblem") so a half-typed
        /// value survives from frame to frame. It is cleared on Open.
        /// </summary>
        private static readonly Dictionary<string, string> HexBuffers = new Dictionary<string, string>();
        /// <summary>
        /// Holds at most one entry per tracker, because Apply and ResetToVanilla remove the old
        /// entry before adding a new one. Each entry holds the design that is expected and a
        /// deadline in unscaled time.
        /// </summary>
        private static readonly List<(SailTracker tracker, string design, float until)> Applied
            = new List<(SailTracker, string, float)>();

        private static Ship _ship;
        private static SailTracker _tracker;
        private static SailDesign _design;
        private static Rect _rect;
        private static Vector2 _scroll;
        private static string _message;
        private static bool _dirty;
        private static float _dirtyAt;
        /// <summary>
        /// Only one action is kept. A later click in the same GUI pass replaces an earlier one.
        /// </summary>
        private static Action _pending;

        public static bool IsOpen { get { return _ship != null; } }

        #region Opening

        /// <summary>
        /// Looks for the helm among the parents of the hovered object, then on the ship the player
        /// is steering. It opens only if the helm is within reach and the local player may paint. A
        /// SailTracker is attached if the ship has none.
        /// </summary>
        public static void TryOpenAtHelm()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            ShipControlls helm = null;
            GameObject hover = player.GetHoverObject();
            if (hover != null) helm = hover.GetComponentInParent<ShipControlls>();
            if (helm == null && player.GetControlledShip() != null)
            {
                helm = player.GetControlledShip().GetComponentInChildren<ShipControlls>();
            }
            if (helm == null || helm.m_ship == null || !InHelmReach(helm, player)) return;

            Ship ship = helm.m_ship;
            if (!SailNet.LocalMayPaint(ship))
            {
                player.Message(MessageHud.MessageType.Center, "Only the ship's builder (or its first painter) and admins may paint this sail.");
                return;
            }
            // Attach can return null, and in that case the painter does not open.
            var tracker = ship.GetComponent<SailTracker>() ?? SailTracker.Attach(ship);
            if (tracker == null)
            {
                player.Message(MessageHud.MessageType.Center, "This ship's sail cannot be painted.");
                return;
            }
            Open(ship, tracker);
        }

        internal static void Open(Ship ship, SailTracker tracker)
        {
            _ship = ship;
            _tracker = tracker;
            // If the stored design does not parse, editing starts from a new default SailDesign.
            _design = SailDesign.TryParse(tracker.StoredDesign(), out var d) ? d : new SailDesign();
            HexBuffers.Clear();
            _message = null;
            _scroll = Vector2.zero;
            _dirty = false;

            // The window is clamped to the screen less a 40 px margin and then centred. On a
            // 1280×720 screen: h = min(640, 680) = 640, y = (720 − 640) / 2 = 40.
            float w = Mathf.Min(Width, Screen.width - 40f), h = Mathf.Min(Height, Screen.height - 40f);
            _rect = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
        }

        public static void Close(bool keepPreview = false)
        {
            // Apply and ResetToVanilla pass keepPreview so the sail keeps showing the new look
            // until the ship's stored design catches up. Clearing _pending stops a queued action
            // from running on a closed panel.
            if (!keepPreview && _tracker != null) _tracker.ClearPreview();
            _ship = null; _tracker = null;
            _pending = null;
        }

        internal static bool InHelmReach(ShipControlls helm, Player p)
        {
            if (helm.m_attachPoint == null || p == null) return false;
            // A player who is steering this ship is always in reach. Anyone else must be strictly
            // nearer the attach point than the helm's maximum use range.
            if (p.GetControlledShip() == helm.m_ship) return true;
            return Vector3.Distance(p.transform.position, helm.m_attachPoint.position) < helm.m_maxUseRange;
        }

        #endregion

        #region Per-frame

        public static void Tick()
        {
            // Apply confirmations are processed before the open check, so they go on after the
            // panel has closed.
            TickApplied();
            if (!IsOpen) return;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || _ship == null || _tracker == null
                || Vector3.Distance(player.transform.position, _ship.transform.position) > CloseDistance
                || Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }

            // Each MarkDirty call resets _dirtyAt, so the preview waits until 0.2 s after the last
            // edit. With edits at 1.00 s and 1.15 s, the preview is set on the first tick at or
            // after 1.35 s.
            if (_dirty && Time.unscaledTime - _dirtyAt >= PreviewDelay)
            {
                _dirty = false;
                _tracker.SetPreview(_design.Format());
            }
        }

        private static void TickApplied()
        {
            // The loop walks backwards so that RemoveAt does not skip the entry after a removed
            // one.
            for (int i = Applied.Count - 1; i >= 0; i--)
            {
                var (tracker, design, until) = Applied[i];
                // Unity's overloaded == also treats a destroyed tracker as null, so entries for
                // ships that have been destroyed are dropped.
                if (tracker == null) { Applied.RemoveAt(i); continue; }
                if (tracker.StoredDesign() == design)
                {
                    // Once the stored design matches, the preview is no longer needed. It is kept
                    // only when the panel is open on this same tracker, because that preview now
                    // shows the current edits.
                    if (tracker != _tracker) tracker.ClearPreview();
                    Applied.RemoveAt(i);
                }
                else if (Time.unscaledTime > until)
                {
                    // When the deadline passes without a match, the preview is dropped so the sail
                    // shows the stored design again, and the player is told.
                    if (tracker != _tracker) tracker.ClearPreview();
                    Applied.RemoveAt(i);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        "The ship did not take the paint. Whoever is sailing her may not have Sailwright.");
                }
            }
        }

        private static void MarkDirty()
        {
            _dirty = true;
            _dirtyAt = Time.unscaledTime;
        }

        #endregion

        #region Drawing

        public static void OnGUI()
        {
            if (!IsOpen) return;

            // Runs once for each IMGUI event, so every control below is laid out again on each
            // call.
            GiltFrameTheme.EnsureBuilt(GiltFrameTheme.Gold, 1f, 0, 0);
            GiltFrameTheme.DrawWindow(_rect, "ᚱ  Sailwright: " + ShipTitle(_ship) + "  ᚱ");
            GUILayout.BeginArea(GiltFrameTheme.Body(_rect));
            _scroll = GUILayout.BeginScrollView(_scroll);

            Section("Pattern");
            Grid(SailDesign.Patterns, _design.Pattern, 5, id => { _design.Pattern = id; MarkDirty(); }, Pretty);

            Section("Main colour");
            ColourRow("main", _design.Main, c => { _design.Main = c; MarkDirty(); }, true);

            Section("Second colour");
            // The second colour does not apply to the "solid" pattern, so its swatches are
            // disabled for it.
            ColourRow("second", _design.Second, c => { _design.Second = c; MarkDirty(); },
                _design.Pattern != "solid");

            Section("Emblem");
            Grid(SailDesign.Emblems, _design.Emblem, 4, id => { _design.Emblem = id; MarkDirty(); }, Pretty);

            // Without an emblem, the emblem colour and size controls are drawn disabled.
            bool hasEmblem = _design.Emblem != "none";
            Section("Emblem colour");
            ColourRow("emblem", _design.EmblemColour, c => { _design.EmblemColour = c; MarkDirty(); }, hasEmblem);

            Section("Emblem size");
            GUI.enabled = hasEmblem;
            GUILayout.BeginHorizontal();
            string[] sizes = { "Small", "Medium", "Large" };
            for (int i = 0; i < 3; i++)
            {
                // Sizes run 1 to 3 from the button index. The local copy gives each closure its
                // own value instead of the shared loop variable.
                int size = i + 1;
                if (GUILayout.Button(sizes[i],
                        _design.EmblemSize == size ? GiltFrameTheme.Primary : GiltFrameTheme.Button,
                        GUILayout.Width(110f)))
                {
                    _pending = () => { _design.EmblemSize = size; MarkDirty(); };
                }
            }
            GUILayout.EndHorizontal();
            GUI.enabled = true;

            GUILayout.EndScrollView();

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Apply", GiltFrameTheme.Primary, GUILayout.Width(150f))) _pending = Apply;
            if (GUILayout.Button("Vanilla sail", GiltFrameTheme.Button, GUILayout.Width(150f))) _pending = ResetToVanilla;
            if (GUILayout.Button("Cancel", GiltFrameTheme.Button, GUILayout.Width(150f)))
                _pending = () => Close();
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(_message)) GUILayout.Label(_message, GiltFrameTheme.Note);

            GUILayout.EndArea();
            GUI.Label(GiltFrameTheme.FooterLine(_rect),
                "Picks show on your sail at once; Apply shows them to everyone.  Esc closes.",
                GiltFrameTheme.Footer);

            // The queued action runs only on Repaint, after every control has been drawn, so the
            // Layout and Repaint passes see the same controls. It is cleared before it runs, so an
            // action that throws is not retried on every repaint.
            if (_pending != null && Event.current.type == EventType.Repaint)
            {
                var run = _pending;
                _pending = null;
                try { run(); }
                catch (Exception e) { SailwrightPlugin.Log.LogWarning("Painter: " + e.Message); }
            }
        }

        private static void Section(string title)
        {
            GUILayout.Space(8f);
            GUILayout.Label(title, GiltFrameTheme.Header);
        }

        /// <summary>
        /// Lays the ids out in rows of the given column count. For example, 7 ids with 5 columns
        /// gives a row of 5 and a row of 2.
        /// </summary>
        private static void Grid(string[] ids, string selected, int columns, Action<string> pick,
            Func<string, string> label)
        {
            for (int start = 0; start < ids.Length; start += columns)
            {
                GUILayout.BeginHorizontal();
                for (int i = start; i < Math.Min(ids.Length, start + columns); i++)
                {
                    string id = ids[i];
                    if (GUILayout.Button(label(id), id == selected ? GiltFrameTheme.Primary : GiltFrameTheme.Button,
                            GUILayout.Width(118f)))
                        _pending = () => pick(id);
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Up to sixteen swatches in two rows, with a text field for anything else. The field is buffered per
        /// slot so a half-typed colour is not thrown away on the next frame.
        /// </summary>
        private static void ColourRow(string slot, Rgb current, Action<Rgb> pick, bool enabled)
        {
            GUI.enabled = enabled;
            Rgb[] palette = SailDesign.Palette;
            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                // Row 0 shows palette entries 0 to 7 and row 1 shows entries 8 to 15, stopping
                // early if the palette is shorter.
                for (int i = row * 8; i < row * 8 + 8 && i < palette.Length; i++)
                {
                    Rgb c = palette[i];
                    Rect r = GUILayoutUtility.GetRect(34f, 26f, GUILayout.Width(34f), GUILayout.Height(26f));
                    GiltFrameTheme.DrawFill(r, ToColor(c, enabled ? 1f : 0.35f));
                    if (c.Equals(current)) GiltFrameTheme.DrawOutline(r, GiltFrameTheme.GoldBright, 3f);
                    else GiltFrameTheme.DrawOutline(r, GiltFrameTheme.MetalDeep(0.9f), 1f);
                    // An invisible button laid over the swatch rectangle makes the drawn fill
                    // clickable.
                    if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                        _pending = () => { pick(c); HexBuffers[slot] = c.Hex; };
                    GUILayout.Space(4f);
                }
                if (row == 0)
                {
                    GUILayout.Space(10f);
                    // With no buffer for this slot yet, the field shows the current colour's hex.
                    if (!HexBuffers.TryGetValue(slot, out string text)) text = current.Hex;
                    string edited = GUILayout.TextField(text, 7, GiltFrameTheme.Field, GUILayout.Width(96f));
                    if (edited != text)
                    {
                        HexBuffers[slot] = edited;
                        // Only text that parses queues a pick. Unparseable text stays in the
                        // buffer and leaves the design unchanged.
                        if (Rgb.TryParse(edited, out Rgb typed)) _pending = () => pick(typed);
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(3f);
            }
            GUI.enabled = true;
        }

        #endregion

        #region Actions

        private static void Apply()
        {
            if (_ship == null || _tracker == null) return;
            // Permission is checked again because it can change while the panel is open.
            if (!SailNet.LocalMayPaint(_ship))
            {
                _message = "You may no longer paint this sail.";
                return;
            }
            string design = _design.Format();
            // The preview is set before the request, so this client shows the design at once,
            // whether the owner writes it locally or over RPC.
            _tracker.SetPreview(design);
            SailNet.Request(_ship, design);
            Applied.RemoveAll(a => a.tracker == _tracker);
            Applied.Add((_tracker, design, Time.unscaledTime + ApplyTimeout));
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Sail painted.");
            Close(keepPreview: true);
        }

        private static void ResetToVanilla()
        {
            if (_ship == null || _tracker == null) return;
            // An empty design means the vanilla sail. SailNet stores it as an empty string, and
            // this entry in Applied waits for that.
            SailNet.Request(_ship, "");
            _tracker.SetPreview("");
            Applied.RemoveAll(a => a.tracker == _tracker);
            Applied.Add((_tracker, "", Time.unscaledTime + ApplyTimeout));
            Close(keepPreview: true);
        }

        private static string ShipTitle(Ship ship)
        {
            if (ship == null) return "";
            var nview = ship.GetComponent<ZNetView>();
            // A name stored on the ship's ZDO comes first. After that the Piece name is used, or
            // the object name without "(Clone)", localised when Localization is available.
            string named = nview != null && nview.IsValid() ? nview.GetZDO().GetString("NjordShipName", "") : "";
            if (!string.IsNullOrEmpty(named)) return named;
            Piece piece = ship.GetComponent<Piece>();
            string prefab = piece != null ? piece.m_name : ship.name.Replace("(Clone)", "");
            return Localization.instance != null ? Localization.instance.Localize(prefab) : prefab;
        }

        private static string Pretty(string id)
        {
            switch (id)
            {
                case "none": return "None";
                case "sunwheel": return "Sun wheel";
                // Upper-cases the first character of any other id, so "abc" becomes "Abc".
                default: return char.ToUpperInvariant(id[0]) + id.Substring(1);
            }
        }

        private static Color ToColor(Rgb c, float a)
        { return new Color(c.R / 255f, c.G / 255f, c.B / 255f, a); }

        #endregion
    }
}
