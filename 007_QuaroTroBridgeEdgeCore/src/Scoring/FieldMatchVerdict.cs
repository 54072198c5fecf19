namespace QuaroTro.Bridge.Edge.Core.Scoring;

public enum FieldMatchVerdict
{
    Match,
    Mismatch,
    /// <summary>
    /// Missing means there was no value to compare, which is not a mismatch.
    /// </summary>
    Missing,
}
