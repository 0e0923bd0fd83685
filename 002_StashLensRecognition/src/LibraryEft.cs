using System.Text.Json;

namespace StashLens.Recognition;

/// <summary>
/// Row is a JsonElement, readable only while its JsonDocument is undisposed.
/// </summary>
public sealed record LibraryEft(string Category, JsonElement Row, string? PhotoPath, string? PhotoUrl);
