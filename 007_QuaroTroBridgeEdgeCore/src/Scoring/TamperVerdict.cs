namespace QuaroTro.Bridge.Edge.Core.Scoring;

public enum TamperVerdict
{
    /// <summary>
    /// Unavailable is the zero value: it means no verdict, which is not Clean.
    /// </summary>
    Unavailable,
    Clean,
    Suspect,
    Tampered,
}
