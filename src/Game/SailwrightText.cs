using System.Globalization;

namespace Sailwright.Game
{
  /// <summary>
  /// Looks a text up by key in the plug-in's own table, so it works before the game's
  /// Localization exists; a key with no text gives the key itself.
  /// </summary>
  internal static class SailwrightText
  {
    public static string L(string key, params object[] words)
    {
      if (!SailwrightLocalization.English.TryGetValue(key, out string text)) return key;
      // {0}, {1}... are filled from the words in order.
      return words == null || words.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, words);
    }
  }
}
