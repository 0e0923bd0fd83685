/*
 * Derives OCR settings from a pass name. The prefix chooses a digit, letter or mixed character
 * set, and the suffix chooses a page segmentation mode, with 7 used when no known suffix matches.
 */
namespace StashLens.Recognition;

public static class LabelOcrPasses
{
    public static string Alphabet(string pass) =>
        pass.StartsWith("component-digits-", StringComparison.Ordinal) ? "0123456789" :
        pass.StartsWith("component-letters-", StringComparison.Ordinal)
            ? "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"
            : "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-. ";

    public static int PageSegmentation(string pass) =>
        pass.EndsWith("-block", StringComparison.Ordinal) ? 6 :
        pass.EndsWith("-word", StringComparison.Ordinal) ? 8 :
        pass.EndsWith("-raw-line", StringComparison.Ordinal) ? 13 : 7;
}
