/*
 * Records carrying font recognition data: a labelled training tile image, one character's sized
 * glyph ink bytes, and a scored reading.
 */
using SkiaSharp;

namespace StashLens.Recognition;

public sealed record FontTrainingTile(PixelImage Pixels, string Title, string Source);
public sealed record FontGlyph(string Character, int Width, int Height, byte[] Ink, string Source);
public sealed record FontReading(string Title, double Score, double Margin, double WholeWordScore, double WeakestCharacterScore);
