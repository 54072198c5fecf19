namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>The operator's answer to an <see cref="OcrReviewRequest"/>.</summary>
public enum OcrReviewChoice
{
    /// <summary>Keep the scan, with <see cref="OcrReviewResponse.Edits"/> applied when given.</summary>
    Confirm,

    /// <summary>Keep the scan as an identity-unknown session.</summary>
    SaveUnknown,

    /// <summary>Drop the scan without saving it.</summary>
    Discard,

    /// <summary>Drop the scan and ask for the card again.</summary>
    Rescan,
}

/// <summary>Completes the review request's response task.</summary>
public sealed record OcrReviewResponse(OcrReviewChoice Choice, OcrFieldEdits? Edits = null);
