/*
 * Binds the mod's settings, applies every Harmony patch in its assembly and passes Unity's
 * per-frame callbacks on to the painter panel. Awake must run first: it sets Log and the config
 * entries that Update, Debug and the patches read. Update reads the two hotkeys only while the
 * painter is closed and no other screen holds input, but it ticks the panel on every frame.
 * OnDestroy removes the patches and clears the sail textures.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Sailwright.Game;
using Sailwright.UI;
using UnityEngine;

namespace Sailwright
{
    [BepInPlugin(ModGuid, ModName, "0.1.0")]
    public class SailwrightPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.galladex.sailwright";
        public const string ModName = "Sailwright";

        internal static SailwrightPlugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> SeeThroughEnabled;
        internal static ConfigEntry<KeyboardShortcut> SeeThroughKey;
        internal static ConfigEntry<float> SeeThroughIntensity;
        internal static ConfigEntry<KeyboardShortcut> PaintKey;
        internal static ConfigEntry<int> TextureSize;
        internal static ConfigEntry<bool> DebugLog;

        private Harmony _harmony;

        private void Awake()
        {
            // Log is set before anything else, because the patches' warning handlers and Debug
            // write through it.
            Instance = this;
            Log = Logger;

            const string seeThrough = "See-through";
            SeeThroughEnabled = Config.Bind(seeThrough, "See-through sail", true,
                "Make the sail see-through for you while you are aboard (only your view; others see it as normal).");
            SeeThroughKey = Config.Bind(seeThrough, "Toggle key", new KeyboardShortcut(KeyCode.Y),
                "Turns the see-through sail on and off.");
            // AcceptableValueRange holds the opacity between 0 and 1, so the see-through code
            // never sees a value outside that range.
            SeeThroughIntensity = Config.Bind(seeThrough, "Opacity", 0.20f,
                new ConfigDescription(
                    "How solid the sail stays while see-through: 0 hides it, 1 is fully solid.",
                    new AcceptableValueRange<float>(0f, 1f)));

            const string painting = "Painting";
            PaintKey = Config.Bind(painting, "Paint key", new KeyboardShortcut(KeyCode.P),
                "At the helm of a ship you may paint, this opens the sail painter.");
            // AcceptableValueList limits the size to 256, 512 or 1024 pixels.
            TextureSize = Config.Bind(painting, "Texture size", 512,
                new ConfigDescription(
                    "Resolution of painted sails on your screen. Lower saves memory on big fleets.",
                    new AcceptableValueList<int>(256, 512, 1024)));

            const string debug = "Debug";
            DebugLog = Config.Bind(debug, "Debug logging", false, "Log painting, permission and texture details.");

            // Changes made while the game runs take effect at once: a new opacity updates the
            // see-through sails, and a new texture size repaints every tracked sail.
            SeeThroughIntensity.SettingChanged += (_, __) => SailTextures.RefreshSeeThroughOpacity();
            TextureSize.SettingChanged += (_, __) => SailTracker.RepaintAll();

            // PatchAll applies every [HarmonyPatch] class in this assembly under this id, and
            // UnpatchSelf in OnDestroy removes them with the same id.
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll(typeof(SailwrightPlugin).Assembly);

            Log.LogInfo(ModName + " 0.1.0 loaded.");
        }

        private void Update()
        {
            try
            {
                if (!PainterPanel.IsOpen && !InputBlocked())
                {
                    // The toggle key is checked first, so if both keys go down in the same frame,
                    // only the see-through toggle acts.
                    if (SeeThroughKey.Value.IsDown())
                    {
                        SeeThroughEnabled.Value = !SeeThroughEnabled.Value;
                        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                            SeeThroughEnabled.Value ? "See-through sail: on" : "See-through sail: off");
                    }
                    else if (PaintKey.Value.IsDown())
                    {
                        PainterPanel.TryOpenAtHelm();
                    }
                }

                // Tick runs even when the panel is closed, so Apply confirmations are still
                // checked and can time out.
                PainterPanel.Tick();
            }
            catch (Exception e)
            {
                // A failure is logged with its full stack trace, and the rest of that frame's work
                // is skipped.
                Log.LogWarning("Update: " + e);
            }
        }

        private void OnGUI()
        {
            PainterPanel.OnGUI();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            SailTextures.Clear();
        }

        /// <summary>
        /// Returns true when there is no local player or when chat, the console, a text prompt, the
        /// menu, the inventory or the map is open, so the hotkeys never fire while the player is
        /// typing or in another screen.
        /// </summary>
        internal static bool InputBlocked()
        {
            if (Player.m_localPlayer == null) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible()) return true;
            if (TextInput.IsVisible()) return true;
            if (Menu.IsVisible()) return true;
            if (InventoryGui.IsVisible()) return true;
            if (Minimap.IsOpen()) return true;
            return false;
        }

        internal static void Debug(string msg)
        {
            // The null check lets Debug be called before Awake has bound the config. Until then it
            // logs nothing.
            if (DebugLog != null && DebugLog.Value) Log.LogInfo(msg);
        }
    }
}
