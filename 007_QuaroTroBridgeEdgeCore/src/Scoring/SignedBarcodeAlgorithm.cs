namespace QuaroTro.Bridge.Edge.Core.Scoring;

public enum SignedBarcodeAlgorithm
{
    /// <summary>
    /// Unknown is the zero value, for an unset or unrecognised algorithm.
    /// </summary>
    Unknown,
    EcdsaP256Sha256,
    EcdsaP384Sha384,
    RsaPkcs1Sha256,
}
