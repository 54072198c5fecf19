// Compat: ImportSubjectPublicKeyInfo and DSASignatureFormat for .NET Framework 4.8 (both arrived in
// .NET Core 3.0 / .NET 5). The X.509 SubjectPublicKeyInfo DER is read with System.Formats.Asn1.
using System.Formats.Asn1;

namespace System.Security.Cryptography;

public enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
    Rfc3279DerSequence,
}

public static class PublicKeyImport
{
    private const string EcPublicKeyOid = "1.2.840.10045.2.1";
    private const string RsaEncryptionOid = "1.2.840.113549.1.1.1";

    public static void ImportSubjectPublicKeyInfo(this ECDsa ecdsa, byte[] source, out int bytesRead)
    {
        var (algorithm, parameters, key) = ReadSpki(source, out bytesRead);
        if (algorithm != EcPublicKeyOid || parameters is null || key.Length < 3 || key[0] != 0x04)
            throw new CryptographicException("The key is not an uncompressed EC public key.");
        var half = (key.Length - 1) / 2;
        ecdsa.ImportParameters(new ECParameters
        {
            Curve = ECCurve.CreateFromValue(parameters),
            Q = new ECPoint
            {
                X = key.AsSpan(1, half).ToArray(),
                Y = key.AsSpan(1 + half, half).ToArray(),
            },
        });
    }

    public static void ImportSubjectPublicKeyInfo(this RSA rsa, byte[] source, out int bytesRead)
    {
        var (algorithm, _, key) = ReadSpki(source, out bytesRead);
        if (algorithm != RsaEncryptionOid)
            throw new CryptographicException("The key is not an RSA public key.");
        var reader = new AsnReader(key, AsnEncodingRules.DER).ReadSequence();
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = reader.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray(),
            Exponent = reader.ReadIntegerBytes().ToArray(),
        });
    }

    /// <summary>The framework's <c>VerifyData</c> reads IEEE P1363 signatures; DER ones are converted first.</summary>
    public static bool VerifyData(this ECDsa ecdsa, byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
    {
        if (signatureFormat == DSASignatureFormat.Rfc3279DerSequence)
        {
            var fieldBytes = (ecdsa.KeySize + 7) / 8;
            var sequence = new AsnReader(signature, AsnEncodingRules.DER).ReadSequence();
            var p1363 = new byte[fieldBytes * 2];
            foreach (var (value, offset) in new[] { (sequence.ReadIntegerBytes(), 0), (sequence.ReadIntegerBytes(), fieldBytes) })
            {
                var trimmed = value.Span;
                while (trimmed.Length > 0 && trimmed[0] == 0)
                    trimmed = trimmed.Slice(1);
                if (trimmed.Length > fieldBytes)
                    return false;
                trimmed.CopyTo(p1363.AsSpan(offset + fieldBytes - trimmed.Length));
            }
            signature = p1363;
        }
        return ecdsa.VerifyData(data, signature, hashAlgorithm);
    }

    private static (string Algorithm, string? Parameters, byte[] Key) ReadSpki(byte[] source, out int bytesRead)
    {
        var outer = new AsnReader(source, AsnEncodingRules.DER);
        var spki = outer.ReadSequence();
        var algorithmId = spki.ReadSequence();
        var algorithm = algorithmId.ReadObjectIdentifier();
        string? parameters = algorithmId.HasData && algorithmId.PeekTag().HasSameClassAndValue(Asn1Tag.ObjectIdentifier)
            ? algorithmId.ReadObjectIdentifier()
            : null;
        var key = spki.ReadBitString(out _);
        bytesRead = source.Length - outer.PeekEncodedValue().Length;
        return (algorithm, parameters, key);
    }
}
