/*
 * Computes a checksum as the SHA-256 of a value's UTF-8 JSON, returned as uppercase hex. The two
 * option sets differ only in newline characters.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace StashLens.Recognition;

internal static class DescriptorChecksums
{
    private static readonly JsonSerializerOptions Portable = new(HybridRecognizer.JsonOptions)
    {
        NewLine = "\n",
    };
    /// <summary>
    /// NewLine changes the serialized bytes, and so the hash, only when the copied options write
    /// indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions LegacyWindows = new(HybridRecognizer.JsonOptions)
    {
        NewLine = "\r\n",
    };

    public static string Compute<T>(T value, bool windowsNewlines = false) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            value, windowsNewlines ? LegacyWindows : Portable)));
}
