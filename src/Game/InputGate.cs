using HarmonyLib;
using UnityEngine;

namespace Sailwright.Game
{
  /// <summary>
  /// Keeps the painter's keys and cursor from reaching the game: the Esc that closed the painter
  /// does not also open the game's menu, and the cursor stays free while the painter is open.
  /// </summary>
  internal static class InputGate
  {
    /// <summary>The frame on which Esc closed the painter; -1 before it ever did.</summary>
    public static int ClosedByEscFrame = -1;

    public static void EnforceFreeCursor()
    {
      Cursor.lockState = CursorLockMode.None;
      Cursor.visible = true;
    }

    /// <summary>
    /// The game's menu acts on Esc in its Update; on the frame that Esc closed the painter it is
    /// skipped, so that press is spent.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    private static class Menu_Update_Patch
    {
      [HarmonyPrefix]
      private static bool Prefix() => Time.frameCount != ClosedByEscFrame;
    }
  }
}
