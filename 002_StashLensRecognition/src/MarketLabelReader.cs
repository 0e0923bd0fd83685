using System.Drawing;

namespace StashLens.Recognition;

public sealed record MarketWord(
    Rectangle Bounds,
    string Text,
    double Confidence,
    string InputIdentity,
    string Scope = "page",
    IReadOnlyList<MarketPiece>? Parts = null);

public sealed record MarketObservation(
    string Text,
    double Confidence,
    string InputIdentity,
    string Scope,
    string ItemId,
    IReadOnlyList<MarketPiece>? Parts = null);

public sealed record MarketOffer(
    Rectangle Bounds,
    string VisibleName,
    VerifiedAmmoItem? Item,
    MarketAvailability Availability,
    MarketBand Band,
    bool Best,
    string Reason,
    IReadOnlyList<MarketObservation>? Observations = null,
    Rectangle? TitleBounds = null)
{
    /// <summary>
    /// Order matters: a missing item drops the pen prefix, Locked outranks every other state, any
    /// availability but PurchaseVisible asks for a check, a Check band outranks Best, Best
    /// outranks the band, and any other band reads LOWER PEN.
    /// </summary>
    public string Caption =>
        Item is null
            ? "CHECK IDENTITY"
            : $"Pen {Item.Penetration} · {(Availability == MarketAvailability.Locked
                ? "LOCKED"
                : Availability != MarketAvailability.PurchaseVisible
                    ? "CHECK AVAILABILITY"
                    : Band == MarketBand.Check ? "CHECK IDENTITY" : Best ? "BEST VISIBLE" : Band == MarketBand.High ? "HIGHER PEN" : Band == MarketBand.Middle ? "MID PEN" : "LOWER PEN")}";
}

public sealed record MarketScan(
    IReadOnlyList<MarketOffer> Offers,
    string DataDescription,
    IReadOnlyList<MarketWord>? RawWords = null);
