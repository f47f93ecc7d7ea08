/*
 * The host's part of the game for the example and the tests: a small world with a local player
 * (session 1) at the helm of a karve he built, whose sail has a mesh with UVs and a material with
 * a readable cloth texture, and a second player (session 2) aboard who is not the builder. The
 * plug-in is created as BepInEx would create it, so its Awake runs at once; Ship.Start runs on the
 * first frame.
 */
using Splatform;
using UnityEngine;

namespace Sailwright.Host
{
  internal sealed class World
  {
    public readonly ZNet Net;
    public readonly Player Me, Other;
    public readonly SailwrightPlugin Plugin;
    public readonly Ship Ship;
    public readonly ShipControlls Helm;
    public readonly ZNetView ShipView;
    public readonly SkinnedMeshRenderer Sail;
    public readonly Material SailMaterial;

    public World()
    {
      Engine.Reset();
      new ZDOMan();
      Net = new ZNet();
      new Localization().AddWord("ship_karve", "Karve");
      Me = NewPlayer("Me", 1001, 1);
      Other = NewPlayer("Other", 2002, 2);
      Other.transform.position = new Vector3(1f, 0f, 0f);
      ZDOMan.SetSessionID(1);

      Plugin = new GameObject("BepInEx_Manager").AddComponent<SailwrightPlugin>();
      // The game's menu updates after the plug-in, as its Esc would.
      new GameObject("_GameMain").AddComponent<Menu>();

      var hull = new GameObject("Karve(Clone)");
      ShipView = hull.AddComponent<ZNetView>();
      ShipView.SetZDO(ZDOMan.instance.CreateNewZDO(new ZDOID(1, 100), 1));
      var piece = hull.AddComponent<Piece>();
      piece.m_name = "$ship_karve";
      piece.SetCreator(Me.GetPlayerID());
      Ship = hull.AddComponent<Ship>();

      var sail = new GameObject("Sail");
      sail.transform.SetParent(hull.transform);
      Ship.m_sailObject = sail;
      Sail = sail.AddComponent<SkinnedMeshRenderer>();
      Sail.sharedMesh = new Mesh
      {
        name = "Karve_Sail",
        vertices = new[] { new Vector3(-2f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(-2f, 3f, 0f), new Vector3(2f, 3f, 0f) },
        uv = new[] { new Vector2(0.1f, 0.2f), new Vector2(0.9f, 0.2f), new Vector2(0.1f, 0.8f), new Vector2(0.9f, 0.8f) },
        triangles = new[] { 0, 2, 1, 1, 2, 3 },
      };
      SailMaterial = new Material(new Shader("Standard")) { name = "sail_mat", mainTexture = Cloth() };
      Sail.sharedMaterial = SailMaterial;

      var rudder = new GameObject("rudder");
      rudder.transform.SetParent(hull.transform);
      Helm = rudder.AddComponent<ShipControlls>();
      Helm.m_ship = Ship;
      Helm.m_attachPoint = rudder.transform;
      foreach (var p in new[] { Me, Other }) { p.m_hovering = rudder; p.m_standingOnShip = Ship; }
      Me.m_controlledShip = Ship;
    }

    /// <summary>The scene wakes with the game's shaders loaded, among them the see-through one.</summary>
    public void LoadScene()
    {
      new Shader("Custom/LitParticles");
      new GameObject("_ZNetScene").AddComponent<ZNetScene>();
    }

    private Player NewPlayer(string name, long id, long session)
    {
      var go = new GameObject(name);
      var character = new ZDOID(session, 1);
      ZDO zdo = ZDOMan.instance.CreateNewZDO(character, session);
      zdo.Set(ZDOVars.s_playerID, id);
      go.AddComponent<ZNetView>().SetZDO(zdo);
      var p = go.AddComponent<Player>();
      p.m_playerID = id;
      Net.m_players.Add(new ZNet.PlayerInfo
      {
        m_name = name, m_characterID = character,
        m_userInfo = new ZNet.CrossNetworkUserInfo { m_id = new PlatformUserID("Steam_" + id) },
      });
      return p;
    }

    /// <summary>64 x 64 sailcloth with darker folds every 16 pixels and a see-through edge.</summary>
    private static Texture2D Cloth()
    {
      var t = new Texture2D(64, 64) { name = "sail_cloth" };
      for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
          float fold = x % 16 < 2 ? 0.8f : 1f;
          bool edge = x < 4 || x > 59 || y < 4 || y > 59;
          t.SetPixel(x, y, new Color(0.9f * fold, 0.86f * fold, 0.75f * fold, edge ? 0f : 1f));
        }
      return t;
    }
  }
}
