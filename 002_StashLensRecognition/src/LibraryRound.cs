/*
 * Immutable record of one round's identifiers, calibre, penetration, ammo type, JSON-held stats
 * and image paths.
 */
using System.Text.Json;

namespace StashLens.Recognition;

/// <summary>
/// Market is optional; if omitted, it is default(JsonElement), whose ValueKind is Undefined.
/// </summary>
public sealed record LibraryRound(
    string ItemId,
    string Code,
    string FullName,
    string Calibre,
    int Penetration,
    string AmmoType,
    JsonElement Stats,
    LibraryEft Eft,
    JsonElement Kappa,
    string BasePath,
    string GridPath,
    string IconPath,
    JsonElement Market = default
);
