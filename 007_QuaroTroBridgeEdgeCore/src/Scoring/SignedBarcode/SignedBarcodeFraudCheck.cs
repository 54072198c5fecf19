using System.Security.Cryptography;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scoring.SignedBarcode;

/// <summary>
/// "Signed barcode" fraud check. Examines the state-issued PDF417 barcode
/// captured alongside the ID image, locates the optional ZV / SAV /
/// signature security subfile embedded in it, and verifies the
/// cryptographic signature against the issuing jurisdiction's
/// publisher key.
///
/// <para>
/// A copied real barcode pasted onto a forged license may still match the
/// altered VIZ, but the RSA / ECDSA signature can't be forged without the
/// issuer's private key.
/// </para>
///
/// <para>
/// <b>Wire format.</b> The signature lives inside a ZV security subfile
/// embedded somewhere in the decoded barcode payload, parsed by
/// <see cref="Pdf417SecuritySubfileParser"/>, which also yields the signed
/// region.
/// </para>
///
/// <para>
/// <b>Pass / fail / not-applicable graceful handling.</b> The check
/// distinguishes three operator-visible verdicts:
/// </para>
/// <list type="bullet">
///   <item><term>verified</term>   <description>— key found, parser found ZV,
///         signature valid → score = <c>SuccessScore</c>.</description></item>
///   <item><term>mismatch</term>   <description>— key found, parser found ZV,
///         signature INVALID → score = <c>MismatchScore</c>.</description></item>
///   <item><term>not_applicable</term> <description>— one of: weight zero,
///         no barcode, no ZV subfile, no key for jurisdiction, unknown
///         algorithm, or cryptographic error. Score = 0, RiskWeight = 0
///         so the result does not contribute to overall risk.</description></item>
/// </list>
/// </summary>
public sealed class SignedBarcodeFraudCheck : IFraudCheck
{
    private readonly ISignedBarcodePublicKeySource _keySource;
    private readonly ILogger<SignedBarcodeFraudCheck> _logger;
    private readonly IOptions<SignedBarcodeOptions> _options;

    public SignedBarcodeFraudCheck(
        ISignedBarcodePublicKeySource keySource,
        ILogger<SignedBarcodeFraudCheck> logger,
        IOptions<SignedBarcodeOptions> options)
    {
        _keySource = keySource;
        _logger = logger;
        _options = options;
    }

    /// <inheritdoc />
    public string Name => "SignedBarcode";

    /// <inheritdoc />
    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        var cfg = _options.Value;

        // 1) Weight-zero short-circuit.
        if (cfg.Weight <= 0f)
        {
            return Task.FromResult(EmitNotApplicable(SkipReason.WeightZero, jurisdiction: null, keyId: null));
        }

        // 2) No barcode → not applicable.
        var rawBarcode = context.BarcodeData?.RawData ?? context.Captured.RawBarcodeData;
        if (string.IsNullOrWhiteSpace(rawBarcode))
        {
            return Task.FromResult(EmitNotApplicable(SkipReason.NoBarcode, jurisdiction: null, keyId: null));
        }

        // 3) Parse the ZV security subfile. Absence of ZV terminates the
        // check here without throwing.
        var parsed = Pdf417SecuritySubfileParser.TryParse(rawBarcode);
        if (parsed is null)
        {
            return Task.FromResult(EmitNotApplicable(SkipReason.NoZvSubfile, jurisdiction: null, keyId: null));
        }

        // 4) Resolve the issuing jurisdiction. The context's jurisdiction
        // wins over the barcode's fields when both are present.
        var jurisdiction = ResolveJurisdiction(context);

        // 5) Look the key up.
        var key = _keySource.GetKey(jurisdiction, parsed.KeyId);
        if (key is null)
        {
            return Task.FromResult(EmitNotApplicable(SkipReason.NoKeyForJurisdiction, jurisdiction, parsed.KeyId));
        }

        // 6) Algorithm — the key entry's algorithm is authoritative; the
        // wire-declared algorithm is only used when the key entry does not
        // name one. Unknown both-sides → not_applicable. A declared
        // algorithm that disagrees with the key's is a mismatch.
        var algorithm = key.Algorithm == SignedBarcodeAlgorithm.Unknown
            ? parsed.DeclaredAlgorithm
            : key.Algorithm;
        if (algorithm == SignedBarcodeAlgorithm.Unknown)
        {
            return Task.FromResult(EmitNotApplicable(SkipReason.UnknownAlgorithm, jurisdiction, parsed.KeyId));
        }
        var declaredConflicts = parsed.DeclaredAlgorithm != SignedBarcodeAlgorithm.Unknown
            && parsed.DeclaredAlgorithm != algorithm;

        // 7) Verify the signature.
        bool verified;
        float score;
        try
        {
            // A declared algorithm that disagrees with the key's counts as a mismatch without
            // calling Verify, so a barcode cannot steer verification onto a weaker algorithm than
            // the registered key names.
            verified = !declaredConflicts && Verify(parsed, key, algorithm);
        }
        catch (CryptographicException cex)
        {
            _logger.LogWarning(
                cex,
                "SignedBarcodeFraudCheck: cryptographic error verifying jurisdiction={Jurisdiction} keyId={KeyId} algorithm={Algorithm}; treating as NotApplicable.",
                jurisdiction, parsed.KeyId ?? "(none)", algorithm);
            return Task.FromResult(EmitNotApplicable(
                SkipReason.CryptographicError, jurisdiction, parsed.KeyId, errorTag: cex.GetType().Name));
        }

        var detail = BuildDetail(
            jurisdiction,
            parsed.KeyId,
            parsed.DeclaredAlgorithm,
            algorithm,
            parsed.SignedRegion.Length,
            parsed.SignatureBytes.Length,
            verified ? "verified" : "mismatch");

        // Scores come from configuration read once at the top, so a reload between steps cannot
        // mix settings within one evaluation.
        if (verified)
        {
            score = cfg.SuccessScore;
        }
        else
        {
            score = cfg.MismatchScore;
        }

        // Configured scores outside 0..100 are pinned to the range, e.g. a MismatchScore of 140
        // becomes 100 and a SuccessScore of -5 becomes 0.
        score = Math.Clamp(score, 0f, 100f);

        if (!verified)
        {
            _logger.LogWarning(
                "SignedBarcodeFraudCheck: signature mismatch jurisdiction={Jurisdiction} keyId={KeyId} algorithm={Algorithm}.",
                jurisdiction, parsed.KeyId ?? "(none)", algorithm);
        }
        else
        {
            _logger.LogDebug(
                "SignedBarcodeFraudCheck: signature verified jurisdiction={Jurisdiction} keyId={KeyId} algorithm={Algorithm}.",
                jurisdiction, parsed.KeyId ?? "(none)", algorithm);
        }

        // Passed stays false even on a verified signature; the verdict is carried by Score and the
        // "verdict" field in DetailJson, so callers must not read Passed to tell verified from
        // mismatch.
        return Task.FromResult(new FraudCheckResult(
            Score: score,
            Weight: cfg.Weight,
            IsApplicable: true,
            DetailJson: detail));
    }

    /// <summary>
    /// Resolve the jurisdiction code. The context's jurisdiction code is
    /// the canonical source; the barcode's jurisdiction code, then its
    /// state, fill in if it is missing. All sources are uppercased for the
    /// key lookup.
    /// </summary>
    private static string? ResolveJurisdiction(FraudCheckContext context)
    {
        // Each source is used only if it has non-whitespace text, and the first such source wins;
        // a context code of "  ca " yields "CA". When all three are empty the result is null and
        // the detail reports "(unknown)".
        var fromHint = context.Jurisdiction?.Code;
        if (!string.IsNullOrWhiteSpace(fromHint)) return fromHint.Trim().ToUpperInvariant();

        var fromBarcode = context.BarcodeData?.JurisdictionCode;
        if (!string.IsNullOrWhiteSpace(fromBarcode)) return fromBarcode.Trim().ToUpperInvariant();

        var fromData = context.BarcodeData?.State;
        if (!string.IsNullOrWhiteSpace(fromData)) return fromData.Trim().ToUpperInvariant();

        return null;
    }

    /// <summary>
    /// Dispatch to the algorithm-specific verification routine. The signed
    /// region is encoded as ASCII; the signature bytes are passed as-is.
    /// </summary>
    private static bool Verify(SecuritySubfile subfile, SignedBarcodePublicKey key, SignedBarcodeAlgorithm algorithm)
    {
        // Only the signed region is hashed, not the whole barcode; a non-ASCII character in it
        // becomes '?' here, so such a region would no longer match the issuer's signature.
        var signedBytes = System.Text.Encoding.ASCII.GetBytes(subfile.SignedRegion);
        return algorithm switch
        {
            SignedBarcodeAlgorithm.EcdsaP256Sha256 =>
                VerifyEcdsa(signedBytes, subfile.SignatureBytes, key, HashAlgorithmName.SHA256),
            SignedBarcodeAlgorithm.EcdsaP384Sha384 =>
                VerifyEcdsa(signedBytes, subfile.SignatureBytes, key, HashAlgorithmName.SHA384),
            SignedBarcodeAlgorithm.RsaPkcs1Sha256 =>
                VerifyRsa(signedBytes, subfile.SignatureBytes, key),
            _ => false,
        };
    }

    private static bool VerifyEcdsa(
        byte[] signedBytes,
        byte[] signature,
        SignedBarcodePublicKey key,
        HashAlgorithmName hash)
    {
        // ImportSubjectPublicKeyInfo throws CryptographicException on malformed key bytes, and
        // that reaches the catch in EvaluateAsync, giving not_applicable rather than mismatch.
        // ImportSubjectPublicKeyInfo also raises CryptographicException for an RSA key under an
        // ECDSA algorithm and the reverse.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(key.PublicKeyBytes, out _);
        // Signatures are raw IEEE P1363 (concatenation of r and s, each
        // padded to the field element size).
        return ecdsa.VerifyData(signedBytes, signature, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    private static bool VerifyRsa(byte[] signedBytes, byte[] signature, SignedBarcodePublicKey key)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(key.PublicKeyBytes, out _);
        // RSA signatures are PKCS#1 v1.5 over SHA-256 of the signed region.
        return rsa.VerifyData(signedBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>Build the not-applicable result. Score / weight stay zero.</summary>
    private FraudCheckResult EmitNotApplicable(
        SkipReason reason,
        string? jurisdiction,
        string? keyId,
        string? errorTag = null)
    {
        // Algorithms and lengths are always written as Unknown and 0 here, even when the parser
        // had already succeeded, so these fields carry no meaning on a not_applicable verdict.
        var detail = BuildDetail(
            jurisdiction,
            keyId,
            declaredAlgorithm: SignedBarcodeAlgorithm.Unknown,
            effectiveAlgorithm: SignedBarcodeAlgorithm.Unknown,
            signedRegionLength: 0,
            signatureBytes: 0,
            verdict: "not_applicable",
            skipReason: SkipReasonWire(reason),
            errorTag: errorTag);

        // Both Score and RiskWeight are zero so the check contributes nothing to the overall risk,
        // whatever the configured weight is.
        return new FraudCheckResult(
            Score: 0f,
            Weight: 0f,
            IsApplicable: false,
            DetailJson: detail);
    }

    private static string BuildDetail(
        string? jurisdiction,
        string? keyId,
        SignedBarcodeAlgorithm declaredAlgorithm,
        SignedBarcodeAlgorithm effectiveAlgorithm,
        int signedRegionLength,
        int signatureBytes,
        string verdict,
        string? skipReason = null,
        string? errorTag = null)
    {
        // key_id is written as null when absent, unlike jurisdiction, which gets the "(unknown)"
        // placeholder; skip_reason and error appear only when supplied.
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["verdict"] = verdict,
            ["jurisdiction"] = jurisdiction ?? "(unknown)",
            ["key_id"] = keyId,
            ["declared_algorithm"] = declaredAlgorithm.ToString(),
            ["effective_algorithm"] = effectiveAlgorithm.ToString(),
            ["signed_region_length"] = signedRegionLength,
            ["signature_bytes"] = signatureBytes,
        };

        if (skipReason is not null) payload["skip_reason"] = skipReason;
        if (errorTag is not null) payload["error"] = errorTag;

        return JsonSerializer.Serialize(payload, DetailJsonOptions);
    }

    /// <summary>
    /// These strings are the wire values written to DetailJson; renaming one changes the output
    /// that readers of the detail see.
    /// </summary>
    private static string SkipReasonWire(SkipReason reason) => reason switch
    {
        SkipReason.WeightZero => "weight_zero",
        SkipReason.NoBarcode => "no_barcode",
        SkipReason.NoZvSubfile => "no_zv_subfile",
        SkipReason.NoKeyForJurisdiction => "no_key_for_jurisdiction",
        SkipReason.UnknownAlgorithm => "unknown_algorithm",
        SkipReason.CryptographicError => "cryptographic_error",
        _ => "unknown",
    };

    /// <summary>
    /// Shared and never altered after construction, so all calls serialize detail with the same
    /// settings.
    /// </summary>
    private static readonly JsonSerializerOptions DetailJsonOptions = new()
    {
        WriteIndented = false,
    };

    private enum SkipReason
    {
        WeightZero,
        NoBarcode,
        NoZvSubfile,
        NoKeyForJurisdiction,
        UnknownAlgorithm,
        CryptographicError,
    }
}
