/*
 * Registers the add-on: Awake binds every setting, hooks two setting changes to sail texture
 * updates, sets up the translated text and applies the Harmony patches. Each frame, Update reads
 * the see-through and paint shortcuts only when no menu, chat or painter holds the keyboard, then
 * always ticks the painter panel. OnGUI hands drawing to the panel. OnDestroy undoes the patches
 * and drops the sail textures. The static config entries and the InputBlocked and Debug helpers
 * are shared with the rest of the add-on.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Sailwright
{
  [BepInPlugin(ModGuid, ModName, "0.1.1")]
  public class SailwrightPlugin : BaseUnityPlugin
  {
    public const string ModGuid = "com.galladex.sailwright";
    public const string ModName = "Sailwright";

    internal static SailwrightPlugin Instance;
    internal static ManualLogSource Log;

    /// <summary>
    /// These entries are static so other classes can read them without an instance, and they stay
    /// null until Awake binds them.
    /// </summary>
    internal static ConfigEntry<bool> SeeThroughEnabled;
    internal static ConfigEntry<KeyboardShortcut> SeeThroughKey;
    internal static ConfigEntry<float> SeeThroughIntensity;
    internal static ConfigEntry<KeyboardShortcut> PaintKey;
    internal static ConfigEntry<int> TextureSize;
    internal static ConfigEntry<bool> DebugLog;
    internal static ConfigEntry<float> PainterWindowX;
    internal static ConfigEntry<float> PainterWindowY;

    private Harmony _harmony;

    private void Awake()
    {
      Instance = this;
      Log = Logger;

      SeeThroughEnabled = Config.Bind("See-through", "See-through sail", true,
        "Make the sail see-through for you while you are aboard (only your view; others see it as normal).");
      SeeThroughKey = Config.Bind("See-through", "Toggle key",
        new KeyboardShortcut(KeyCode.Y),
        "Turns the see-through sail on and off.");
      SeeThroughIntensity = Config.Bind("See-through", "Opacity", 0.2f,
        new ConfigDescription("How solid the sail stays while see-through: 0 hides it, 1 is fully solid.",
          new AcceptableValueRange<float>(0f, 1f)));

      PaintKey = Config.Bind("Painting", "Paint key",
        new KeyboardShortcut(KeyCode.P),
        "At the helm of a ship you may paint, this opens the sail painter.");
      TextureSize = Config.Bind("Painting", "Texture size", 512,
        new ConfigDescription("Resolution of painted sails on your screen. Lower saves memory on big fleets.",
          new AcceptableValueList<int>(256, 512, 1024)));

      DebugLog = Config.Bind("Debug", "Debug logging", false,
        "Log painting, permission and texture details.");

      PainterWindowX = Config.Bind("Windows", "Painter X", -1f,
        "Where the sail painter opens (left edge, pixels). Drag the window by any empty part to set it; -1 = centred.");
      PainterWindowY = Config.Bind("Windows", "Painter Y", -1f,
        "Where the sail painter opens (top edge, pixels). -1 = centred.");

      // A new opacity is pushed to the sails already shown, while a new texture size repaints
      // every tracked sail.
      SeeThroughIntensity.SettingChanged += (_, __) => Game.SailTextures.RefreshSeeThroughOpacity();
      TextureSize.SettingChanged += (_, __) => Game.SailTracker.RepaintAll();

      Game.SailwrightLocalization.Setup();
      // Apply runs only if the game's localization already exists, and any exception is swallowed
      // so that a text failure does not stop the patching below.
      try { if (Localization.instance != null) Game.SailwrightLocalization.Apply(Localization.instance, null); }
      catch { /* ignore */ }

      _harmony = new Harmony(ModGuid);
      // PatchAll applies every Harmony patch class found in this assembly.
      _harmony.PatchAll(typeof(SailwrightPlugin).Assembly);
      Log.LogInfo(ModName + " 0.1.1 loaded.");
    }

    private void Update()
    {
      try
      {
        // The shortcuts are skipped while the painter is open or input is blocked, so keys typed
        // into the painter's hex field or into chat do not fire them.
        if (!UI.PainterPanel.IsOpen && !InputBlocked())
        {
          // The else means only one shortcut acts per frame, and the toggle wins if both keys are
          // pressed.
          if (SeeThroughKey.Value.IsDown())
          {
            SeeThroughEnabled.Value = !SeeThroughEnabled.Value;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
              Game.SailwrightText.L(SeeThroughEnabled.Value ? "sailwright_seethrough_on" : "sailwright_seethrough_off"), 0, null);
          }
          else if (PaintKey.Value.IsDown())
          {
            UI.PainterPanel.TryOpenAtHelm();
          }
        }
        // Tick sits outside the guard, so the painter can still close itself and outstanding paint
        // requests still settle while input is blocked.
        UI.PainterPanel.Tick();
      }
      catch (Exception e)
      {
        Log.LogWarning("Update: " + e);
      }
    }

    private void OnGUI()
    {
      UI.PainterPanel.OnGUI();
    }

    private void OnDestroy()
    {
      _harmony?.UnpatchAll(ModGuid);
      Game.SailTextures.Clear();
    }

    internal static bool InputBlocked()
    {
      // With no local player, for example before a world is loaded, all input counts as blocked.
      if (Player.m_localPlayer == null) return true;
      if (Chat.instance != null && Chat.instance.HasFocus()) return true;
      if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()) return true;
      if (Minimap.IsOpen()) return true;
      return false;
    }

    internal static void Debug(string msg)
    {
      // The null check lets this be called safely before Awake has bound the setting.
      if (DebugLog != null && DebugLog.Value)
        Log.LogInfo(msg);
    }
  }
}
