using System.Collections.Immutable;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// The result of decoding a code line into date-of-birth candidates.
/// </summary>
public sealed class CodlineDecodeResult
{
    /// <summary>The decoded candidate list.</summary>
    public ImmutableArray<CodlineDateCandidate> Candidates { get; init; }
        = ImmutableArray<CodlineDateCandidate>.Empty;

    /// <summary>The selected date-of-birth candidate, or <c>null</c>.</summary>
    public CodlineDateCandidate? SelectedDob { get; init; }

    /// <summary>The confidence of the result.</summary>
    public double Confidence { get; init; }

    /// <summary>Log of the decoding steps.</summary>
    public ImmutableArray<string> EvidenceLog { get; init; }
        = ImmutableArray<string>.Empty;

    /// <summary>The raw ASCII text that was decoded.</summary>
    public string RawAscii { get; init; } = string.Empty;

    /// <summary>The fields split from the raw text.</summary>
    public ImmutableArray<string> Fields { get; init; }
        = ImmutableArray<string>.Empty;
}
