/*
 * Holds the fields an operator can edit during OCR review, and two exceptions for discarding a
 * scan or requesting a rescan, each with a constant failure-reason string that a static helper
 * recognises.
 */
namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public sealed record OcrFieldEdits(
    string FirstName,
    string LastName,
    string IdNumber,
    DateOnly? DateOfBirth,
    DateOnly? ExpirationDate,
    string JurisdictionCode,
    string Sex,
    string Address);

public sealed class OcrReviewDiscardedException : Exception
{
    public const string SessionFailureReason = "Operator discarded scan";

    public OcrReviewDiscardedException()
        : base("Operator discarded scan during OCR review")
    {
    }
}

public sealed class OcrReviewRescanException : Exception
{
    public const string SessionFailureReason = "Operator requested rescan";

    public OcrReviewRescanException()
        : base("Operator requested rescan during OCR review")
    {
    }
}

public static class OcrReviewOperatorCancel
{
    /// <summary>
    /// Constant patterns compare strings exactly and case-sensitively, so null or any other text
    /// returns false.
    /// </summary>
    public static bool Matches(string? failureReason) =>
        failureReason is OcrReviewDiscardedException.SessionFailureReason
            or OcrReviewRescanException.SessionFailureReason;
}
