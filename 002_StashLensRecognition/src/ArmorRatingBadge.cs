/*
 * Immutable record pairing armor class and grade with display text, color and description.
 */
namespace StashLens.Recognition;

public sealed record ArmorRatingBadge(
    string Text,
    string Color,
    int ArmorClass,
    int Grade,
    string Description
);
