using HarmonyLib;
using Sailwright.UI;

namespace Sailwright.Game
{
    /// <summary>
    /// Registers the paint request handler and attaches the sail tracker when a ship starts.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Start")]
    internal static class Ship_Start_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Ship __instance)
        {
            // Caught so a failure for one ship never escapes into the game's Ship.Start.
            try { SailNet.Register(__instance); SailTracker.Attach(__instance); }
            catch (System.Exception e) { SailwrightPlugin.Log.LogWarning($"Could not set up {__instance?.name}: " + e.Message); }
        }
    }

    /// <summary>
    /// Adds "[key] Paint sail" after the steering hover text, only at the helm of a ship the player may paint.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
    internal static class ShipControlls_GetHoverText_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ShipControlls __instance, ref string __result)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (__instance == null || __instance.m_ship == null || player == null) return;
                // Uses the same reach and permission checks as TryOpenAtHelm, so the prompt shows
                // only where the key would open the painter.
                if (!PainterPanel.InHelmReach(__instance, player)) return;
                if (!SailNet.LocalMayPaint(__instance.m_ship)) return;
                // The key is shown in KeyboardShortcut's own text form.
                __result += "\n[<color=yellow><b>" + SailwrightPlugin.PaintKey.Value + "</b></color>] Paint sail";
            }
            catch (System.Exception e) { SailwrightPlugin.Debug("Hover text: " + e.Message); }
        }
    }

    /// <summary>
    /// Reports the store as visible while the painter is open.
    /// </summary>
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.IsVisible))]
    internal static class StoreGui_IsVisible_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            // Game code that asks StoreGui.IsVisible then treats the painter like an open store
            // window.
            if (PainterPanel.IsOpen) __result = true;
        }
    }

    /// <summary>
    /// Retries the shader search once the scene is awake.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Runs after every ZNetScene.Awake, so the search is retried each time a scene starts.
            SailTextures.RetryShaderSearch();
        }
    }
}
