namespace QuaroTro.Bridge.Edge.Core.Scoring.SignedBarcode;

/// <summary>
/// One registered publisher key (state DMV / FLEET / etc.) used to verify
/// the optional ZV / SAV / signature security subfile embedded in a
/// state-issued barcode.
///
/// <para>
/// Keys are keyed by <c>(JurisdictionCode, KeyId)</c>: KeyId can be null
/// and the (Jurisdiction, null) entry serves every signature from that
/// issuer. The optional KeyId lets a state that publishes several keys map
/// distinct KeyIds to distinct entries; the parsed subfile's <c>KeyId</c>
/// flows through to narrow the lookup.
/// </para>
///
/// <para>
/// <paramref name="PublicKeyBytes"/> is the DER-encoded
/// SubjectPublicKeyInfo (SPKI), consumed by
/// <see cref="System.Security.Cryptography.ECDsa.ImportSubjectPublicKeyInfo"/> /
/// <see cref="System.Security.Cryptography.RSA.ImportSubjectPublicKeyInfo"/>.
/// </para>
/// </summary>
/// <param name="JurisdictionCode">
/// Two-letter US state code ("CA", "AZ", ...).
/// </param>
/// <param name="Algorithm">
/// The cryptographic algorithm this key is valid for. Takes precedence
/// over any algorithm the barcode declares.
/// </param>
/// <param name="PublicKeyBytes">
/// DER-encoded SubjectPublicKeyInfo bytes. Imports directly via
/// <see cref="System.Security.Cryptography.ECDsa.ImportSubjectPublicKeyInfo"/>
/// for ECDSA keys and <see cref="System.Security.Cryptography.RSA.ImportSubjectPublicKeyInfo"/>
/// for RSA keys.
/// </param>
/// <param name="KeyId">
/// Optional per-key identifier. Null means the entry is the
/// "any-key-from-this-jurisdiction" fallback. Non-null lets the lookup
/// narrow to a specific key when the barcode declares one.
/// </param>
public sealed record SignedBarcodePublicKey(
    string JurisdictionCode,
    SignedBarcodeAlgorithm Algorithm,
    byte[] PublicKeyBytes,
    string? KeyId = null);
