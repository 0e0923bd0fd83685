/*
 * Holds an item id, its width and height, and RGBA icon pixel bytes.
 */
namespace StashLens.Recognition;

public sealed record ItemIconTemplate(string Id, int Width, int Height, byte[] Rgba);
