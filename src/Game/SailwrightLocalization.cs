/*
 * The plug-in's own texts. Setup builds the English table once; Apply hands every text to the
 * game's Localization under its key, so the game's own lookup of "$key" knows it. The texts were
 * first written as literals in the older SailwrightPlugin.2.cs and PainterPanel.2.cs.
 */
using System.Collections.Generic;
using Sailwright.Core;

namespace Sailwright.Game
{
  internal static class SailwrightLocalization
  {
    internal static readonly Dictionary<string, string> English = new Dictionary<string, string>();

    public static void Setup()
    {
      var t = English;
      t["sailwright_seethrough_on"] = "See-through sail: on";
      t["sailwright_seethrough_off"] = "See-through sail: off";

      t["sailwright_msg_not_allowed"] = "Only the ship's builder (or its first painter) and admins may paint this sail.";
      t["sailwright_msg_cannot_paint"] = "This ship's sail cannot be painted.";
      t["sailwright_msg_not_taken"] = "The ship did not take the paint. Whoever is sailing her may not have Sailwright.";
      t["sailwright_msg_painted"] = "Sail painted.";
      t["sailwright_msg_no_longer"] = "You may no longer paint this sail.";

      t["sailwright_ui_title"] = "ᚱ  Sailwright: {0}  ᚱ";
      t["sailwright_ui_footer"] = "Picks show on your sail at once; Apply shows them to everyone.  Esc closes.";
      t["sailwright_ui_hint"] = "Pick a pattern, two colours and an emblem; your sail shows them a moment later.";
      t["sailwright_ui_apply"] = "Apply";
      t["sailwright_ui_apply_tip"] = "Paint the sail for everyone aboard and ashore.";
      t["sailwright_ui_vanilla"] = "Vanilla sail";
      t["sailwright_ui_vanilla_tip"] = "Put the game's own sail back for everyone.";
      t["sailwright_ui_cancel"] = "Cancel";
      t["sailwright_ui_cancel_tip"] = "Close without painting; your sail goes back as it was.";
      t["sailwright_ui_hex_tip"] = "Type a colour as #RRGGBB.";

      t["sailwright_sec_pattern"] = "Pattern";
      t["sailwright_sec_main"] = "Main colour";
      t["sailwright_sec_second"] = "Second colour";
      t["sailwright_sec_emblem"] = "Emblem";
      t["sailwright_sec_emblem_colour"] = "Emblem colour";
      t["sailwright_sec_emblem_size"] = "Emblem size";

      t["sailwright_size_small"] = "Small";
      t["sailwright_size_medium"] = "Medium";
      t["sailwright_size_large"] = "Large";

      foreach (var id in SailDesign.Patterns) t["sailwright_pattern_" + id] = Pretty(id);
      foreach (var id in SailDesign.Emblems) t["sailwright_emblem_" + id] = Pretty(id);
    }

    /// <summary>
    /// Only English texts ship, so every language is given them; language is the one the game
    /// shows, or null for its current one.
    /// </summary>
    public static void Apply(Localization loc, string language)
    {
      foreach (var kv in English) loc.AddWord(kv.Key, kv.Value);
    }

    private static string Pretty(string id)
    {
      switch (id)
      {
        case "none": return "None";
        case "sunwheel": return "Sun wheel";
        // Any other id gets its first letter capitalised, for example "cross" becomes "Cross".
        default: return char.ToUpperInvariant(id[0]) + id.Substring(1);
      }
    }
  }
}
