/*
 * Strips every character except ASCII letters and digits after upper-casing, and folds two other
 * spellings onto HYDRASHOK.
 */
using System.Text.RegularExpressions;

namespace StashLens.Recognition;

public static class AmmoNames
{
    public static string NormalizeAlias(string text)
    {
        var value = Regex.Replace(text.ToUpperInvariant(), "[^A-Z0-9]", "");
        return value is "HYDRASHO" or "HYDRASHOCK" ? "HYDRASHOK" : value;
    }
}
