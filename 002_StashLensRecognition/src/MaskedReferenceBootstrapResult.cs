/*
 * Immutable result holding masked icon references, three integer tallies and diagnostic messages.
 */
using System.Collections.Generic;

namespace StashLens.Recognition
{
    /// <summary>
    /// Record equality compares both lists by reference, not by their elements.
    /// </summary>
    public sealed record MaskedReferenceBootstrapResult(
        IReadOnlyList<MaskedIconReference> References,
        int Downloaded,
        int Reused,
        int Failed,
        IReadOnlyList<string> Diagnostics);
}
