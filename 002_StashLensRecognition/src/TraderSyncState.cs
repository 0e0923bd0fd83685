namespace StashLens.Recognition;

/// <summary>Recognition state of a trader screen.</summary>
/// <param name="TraderId">Recognised trader id, or <see langword="null"/> when unknown.</param>
/// <param name="TraderName">Recognised trader name, or <see langword="null"/> when unknown.</param>
/// <param name="Confirmed">Whether the trader has been confirmed.</param>
/// <param name="Countdown">Time left on the trader's countdown, if it was read.</param>
/// <param name="Reason">Why this state was produced.</param>
public sealed record TraderSyncState(string? TraderId, string? TraderName, bool Confirmed, TimeSpan? Countdown, string Reason);
