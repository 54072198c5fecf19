namespace QuaroTro.Bridge.Edge.Core.Scanning;

public enum ScannerFamily
{
    /// <summary>
    /// Unknown is the zero value, so an unset family reads as Unknown.
    /// </summary>
    Unknown,
    Microbarcode,
    M500,
    Norvevo,
    Handheld,
    Manual,
    Remote,
    Belmeza,
    IndustrialOcr,
    RemoteInspection,
    BioSelfie,
    Webcam,
    LookupOverride,
    Mock,
}
