/*
 * Immutable record of one recognized piece of market text with its role, confidence, source input
 * identity and bounds.
 */
using System.Drawing;

namespace StashLens.Recognition;

public sealed record MarketPiece(string Role,string Text,double Confidence,string InputIdentity,Rectangle Bounds);
