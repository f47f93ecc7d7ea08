// Stand-in for the ship game's own types that the plug-in uses (ships, helm, players, pieces,
// network views and data, localization, menus): plain replacements with the members the plug-in
// calls, so its code runs without the game. One process plays every machine: ZDOMan.SetSessionID
// switches which session (and local player) acts, and an RPC runs the view's handler, which stands
// for every machine's copy, as the ZDO's owner when that session has a player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Ship : MonoBehaviour
{
  public GameObject m_sailObject;

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Start() { }
}

public class ShipControlls : MonoBehaviour
{
  public Ship m_ship;
  public Transform m_attachPoint;
  public float m_maxUseRange = 2f;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public string GetHoverText() => "[<color=yellow><b>E</b></color>] Steer";
}

public class Player : MonoBehaviour
{
  private static readonly List<Player> s_players = new List<Player>();
  public static Player m_localPlayer;

  public long m_playerID;
  public GameObject m_hovering;
  public Ship m_controlledShip, m_standingOnShip;
  public bool m_dead, m_inCutscene;
  /// <summary>Every message shown to this player, for the host.</summary>
  public readonly List<string> m_messages = new List<string>();

  private void Awake() => s_players.Add(this);
  private void OnDestroy() => s_players.Remove(this);

  public static List<Player> GetAllPlayers() => s_players;
  public long GetPlayerID() => m_playerID;
  public GameObject GetHoverObject() => m_hovering;
  public Ship GetControlledShip() => m_controlledShip;
  public Ship GetStandingOnShip() => m_standingOnShip;
  public bool IsDead() => m_dead;
  public bool InCutscene() => m_inCutscene;

  public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
    m_messages.Add(type + ": " + msg);
}

public class Piece : MonoBehaviour
{
  public string m_name = "";
  private long m_creator;
  public long GetCreator() => m_creator;
  public void SetCreator(long uid) => m_creator = uid;
}

public readonly record struct ZDOID(long UserID, uint ID);

public static class ZDOVars
{
  public static readonly string s_playerID = "playerID";
}

public sealed class ZDO
{
  private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
  private long m_owner;

  public void Set(string name, string value) => m_values[name] = value;
  public void Set(string name, long value) => m_values[name] = value;
  public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
  public long GetLong(string name, long defaultValue = 0L) => m_values.TryGetValue(name, out var v) && v is long l ? l : defaultValue;
  public long GetOwner() => m_owner;
  public void SetOwner(long uid) => m_owner = uid;
  public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

public sealed class ZDOMan
{
  public static ZDOMan instance;
  private static long s_sessionID;
  private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

  public ZDOMan() { instance = this; }

  public static long GetSessionID() => s_sessionID;

  /// <summary>For the host: this process now acts as that session, and its player is the local one.</summary>
  public static void SetSessionID(long session)
  {
    s_sessionID = session;
    Player.m_localPlayer = PlayerOf(session);
  }

  /// <summary>The player whose machine plays that session, or null for a session with none.</summary>
  internal static Player PlayerOf(long session) =>
    Player.GetAllPlayers().FirstOrDefault(p => p.GetComponent<ZNetView>()?.GetZDO()?.GetOwner() == session);

  public ZDO CreateNewZDO(ZDOID id, long owner)
  {
    var zdo = new ZDO();
    zdo.SetOwner(owner);
    return m_objects[id] = zdo;
  }

  public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
}

public class ZNetView : MonoBehaviour
{
  private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
  private ZDO m_zdo;

  public void SetZDO(ZDO zdo) => m_zdo = zdo;
  public bool IsValid() => m_zdo != null;
  public bool IsOwner() => m_zdo.IsOwner();
  public ZDO GetZDO() => m_zdo;

  /// <summary>Registers the handler, as every machine does on its copy; a second one under the same name throws.</summary>
  public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, f);

  /// <summary>Runs the handler as the owner, with this session as sender; dropped when no player plays the owner's session.</summary>
  public void InvokeRPC(string method, params object[] parameters)
  {
    long sender = ZDOMan.GetSessionID(), owner = m_zdo.GetOwner();
    if (!m_functions.TryGetValue(method, out Delegate f) || ZDOMan.PlayerOf(owner) == null) return;
    ZDOMan.SetSessionID(owner);
    try { f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray()); }
    finally { ZDOMan.SetSessionID(sender); }
  }
}

public sealed class ZNet
{
  public struct CrossNetworkUserInfo { public Splatform.PlatformUserID m_id; }

  public struct PlayerInfo
  {
    public string m_name;
    public ZDOID m_characterID;
    public CrossNetworkUserInfo m_userInfo;
  }

  public static ZNet instance;
  /// <summary>For the host: the players connected, the admin list and the session that hosts.</summary>
  public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
  public readonly List<string> m_adminList = new List<string>();
  public long m_hostSession;

  public ZNet() { instance = this; }

  public List<PlayerInfo> GetPlayerList() => m_players;
  public bool PlayerIsAdmin(Splatform.PlatformUserID id) => m_adminList.Contains(id.ToString());

  public bool LocalPlayerIsAdminOrHost()
  {
    long session = ZDOMan.GetSessionID();
    return session == m_hostSession || m_players.Any(p => p.m_characterID.UserID == session && PlayerIsAdmin(p.m_userInfo.m_id));
  }
}

public class ZNetScene : MonoBehaviour
{
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Awake() { }
}

public sealed class Localization
{
  public static Localization instance;
  private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

  public Localization() { instance = this; }

  public void AddWord(string key, string text) => m_words[key] = text;

  /// <summary>Replaces each $word it knows with its text; unknown words stay as they are.</summary>
  public string Localize(string text) =>
    Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
}

public static class MessageHud
{
  public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class StoreGui
{
  public static bool m_visible;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static bool IsVisible() => m_visible;
}

public class Chat : MonoBehaviour
{
  public static Chat instance;
  public bool m_focus;
  public bool HasFocus() => m_focus;
}

public static class Console
{
  public static bool m_visible;
  public static bool IsVisible() => m_visible;
}

public static class TextInput
{
  public static bool m_visible;
  public static bool IsVisible() => m_visible;
}

public static class InventoryGui
{
  public static bool m_visible;
  public static bool IsVisible() => m_visible;
}

public static class Minimap
{
  public static bool m_open;
  public static bool IsOpen() => m_open;
}

/// <summary>The game's own menu, which opens and closes on Esc in its Update.</summary>
public class Menu : MonoBehaviour
{
  private static bool m_visible;
  public static bool IsVisible() => m_visible;

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Update()
  {
    if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
  }

  private void OnDestroy() => m_visible = false;
}
