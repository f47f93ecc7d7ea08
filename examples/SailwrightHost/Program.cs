/*
 * The example host: builds the World, then reads host events from standard input, one a line,
 * and prints what a player would see after each: messages, the painter's labels, the sail's
 * material and the ship's stored design. Events: key <KeyCode>, click <label or swatch hex>,
 * type <field> <text>, drag <dx> <dy>, frames <n>, hover, as me|other, set <section>/<name>
 * <value>, walk <metres>, inventory, owner <session>, builder <playerID>, admin <player name>,
 * scene, dump <file.ppm>, quit; # comments.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Out = System.Console;

namespace Sailwright.Host
{
  internal static class Program
  {
    private static World _world;
    /// <summary>
    /// Each field holds the text last reported for one section, so Report prints a section only
    /// when it changed; the empty start means a closed painter and a vanilla sail print nothing at
    /// first, while the material and game lines always print once.
    /// </summary>
    private static string _drawn = "", _stored = "", _material = "", _game = "";

    private static void Main()
    {
      _world = new World();
      Out.WriteLine("world: " + _world.Me.name + " at the helm of " + _world.Ship.name + ", " + _world.Other.name + " aboard");
      string line;
      while ((line = Out.In.ReadLine()) != null)
      {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) continue;
        Out.WriteLine("> " + line);
        // Only the first space splits, so the argument keeps its own spaces: "type 0 Red ship"
        // gives command "type" and argument "0 Red ship".
        string[] w = line.Split(' ', 2);
        string arg = w.Length > 1 ? w[1] : "";
        Run(w[0], arg);
        // Report follows every event, unknown ones too.
        Report();
      }
    }

    private static void Run(string command, string arg)
    {
      Player me = Player.m_localPlayer;
      switch (command)
      {
        // The key name is matched ignoring case, so "escape" gives KeyCode.Escape; a name that is
        // not a KeyCode throws and, with no handler here, ends the host.
        case "key": Input.Press(Enum.Parse<KeyCode>(arg, true)); Engine.Frame(); break;
        case "click": GUI.Click(arg); Engine.Frame(); break;
        case "type":
          string[] t = arg.Split(' ', 2);
          // The field number comes first and the rest is the text, which may be empty.
          GUI.Type(int.Parse(t[0]), t.Length > 1 ? t[1] : "");
          Engine.Frame();
          break;
        case "drag":
          string[] d = arg.Split(' ');
          GUI.Drag(float.Parse(d[0]), float.Parse(d[1]));
          Engine.Frame();
          Out.WriteLine($"  painter position settings: {SailwrightPlugin.PainterWindowX.Value}, {SailwrightPlugin.PainterWindowY.Value}");
          break;
        // A count of zero or less runs no frame.
        case "frames": for (int i = int.Parse(arg); i > 0; i--) Engine.Frame(); break;
        case "hover": Out.WriteLine("  hover: " + _world.Helm.GetHoverText().Replace("\n", " / ")); break;
        // Any argument other than "other" selects session 1, the World's own player.
        case "as": ZDOMan.SetSessionID(arg == "other" ? 2 : 1); break;
        case "set":
          // The value is whatever follows the last space, and the part before it is split once at
          // '/': "Painter/Window X 100" sets section "Painter", name "Window X" to "100"; an
          // argument with no space makes Substring throw.
          int cut = arg.LastIndexOf(' ');
          string[] key = arg.Substring(0, cut).Split('/', 2);
          _world.Plugin.Config[key[0], key[1]].SetSerializedValue(arg.Substring(cut + 1));
          Engine.Frame();
          break;
        case "walk":
          me.transform.position = new Vector3(float.Parse(arg), 0f, 0f);
          // Clearing both links takes the player off the helm and off the ship, so only the
          // distance along x places him.
          me.m_controlledShip = me.m_standingOnShip = null;
          Engine.Frame();
          break;
        // Flips the flag that InventoryGui.IsVisible reports, which
        // SailwrightWindow.VanillaMenuOpen reads.
        case "inventory": InventoryGui.m_visible = !InventoryGui.m_visible; Engine.Frame(); break;
        case "owner": _world.ShipView.GetZDO().SetOwner(long.Parse(arg)); break;
        case "builder": _world.Ship.GetComponent<Piece>().SetCreator(long.Parse(arg)); break;
        // Adds the named player's platform id as text, the form ZNet.PlayerIsAdmin compares.
        case "admin": _world.Net.m_adminList.Add(_world.Net.m_players.Find(p => p.m_name == arg).m_userInfo.m_id.ToString()); break;
        case "scene": _world.LoadScene(); Engine.Frame(); break;
        case "dump": Dump(arg); break;
        case "quit":
          // Once the plug-in is destroyed, the count shows how many painted textures
          // Game.SailTextures still holds.
          UnityEngine.Object.Destroy(_world.Plugin);
          Out.WriteLine("  painted textures left: " + Game.SailTextures.LiveTextures);
          break;
        default: Out.WriteLine("  unknown event: " + command); break;
      }
    }

    private static void Report()
    {
      foreach (var p in Player.GetAllPlayers())
      {
        foreach (string m in p.m_messages) Out.WriteLine("  message to " + p.name + ": " + m);
        // Cleared after printing, so each message appears once.
        p.m_messages.Clear();
      }
      string drawn = string.Join(" | ", GUI.Drawn);
      // An empty join means nothing was drawn, reported as the painter closing.
      if (drawn != _drawn) Out.WriteLine(drawn.Length > 0 ? "  painter: " + drawn : "  painter closed");
      _drawn = drawn;
      Material shown = _world.Sail.sharedMaterial;
      // Opacity is shown only under the see-through shader; with no tracker, or an empty design,
      // the sail counts as vanilla.
      string material = shown.name + (shown.shader.name == "Custom/LitParticles" ? ", opacity " + shown.GetColor("_Color").a : "") +
        ", " + shown.mainTexture.width + "px, showing " + (_world.Ship.GetComponent<Game.SailTracker>()?.Shown is string d && d.Length > 0 ? d : "the vanilla sail");
      if (material != _material) Out.WriteLine("  sail material: " + material);
      _material = material;
      // The ship's data gives "" when no design is stored, which is reported as vanilla.
      string stored = _world.ShipView.GetZDO().GetString(Game.SailNet.DesignKey, "");
      if (stored != _stored) Out.WriteLine("  stored design: " + (stored.Length > 0 ? stored : "(vanilla)") +
        ", claimed by " + _world.ShipView.GetZDO().GetLong(Game.SailNet.ClaimKey, 0L));
      _stored = stored;
      string game = $"menu open {Menu.IsVisible()}, store reported visible {StoreGui.IsVisible()}";
      if (game != _game) Out.WriteLine("  game: " + game);
      _game = game;
    }

    /// <summary>Writes the sail's shown texture as a binary PPM, top row first.</summary>
    private static void Dump(string file)
    {
      // A PPM file is the header "P6", width, height and 255, then three bytes per pixel; each
      // pixel here takes 4 bytes and only the first 3 are written.
      Texture tex = _world.Sail.sharedMaterial.mainTexture;
      using (var f = File.Create(file))
      {
        byte[] head = System.Text.Encoding.ASCII.GetBytes($"P6\n{tex.width} {tex.height}\n255\n");
        f.Write(head, 0, head.Length);
        // Rows are written from the highest y down, so that the top row comes first; for the 64 x
        // 64 cloth the first pixel written starts at byte (63 * 64 + 0) * 4 = 16128.
        for (int y = tex.height - 1; y >= 0; y--)
          for (int x = 0; x < tex.width; x++)
            f.Write(tex.pixels, (y * tex.width + x) * 4, 3);
      }
      Out.WriteLine($"  dumped {tex.name} ({tex.width}x{tex.height}) to {file}");
    }
  }
}
