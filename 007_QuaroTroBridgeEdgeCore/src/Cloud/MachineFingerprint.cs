using System;
using System.Security.Cryptography;
using System.Text;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Lowercase hex SHA-256 fingerprint of a kiosk installation. Either wraps an
/// already-computed 64-char lowercase hex value (<see cref="FromHex"/>) or hashes
/// a string's UTF-8 bytes (<see cref="FromSha256Utf8"/>). Legacy 32-char truncated
/// values can be recognised with <see cref="IsLegacyTruncated"/>.
/// </summary>
public readonly record struct MachineFingerprint : IEquatable<MachineFingerprint>
{
    /// <summary>
    /// Length of a full SHA-256 hex digest — 32 bytes = 64 hex chars.
    /// </summary>
    public const int RequiredHexLength = 64;

    /// <summary>
    /// Length of a legacy truncated fingerprint (32 hex chars).
    /// </summary>
    public const int LegacyTruncatedLength = 32;

    /// <summary>The hex string. Lowercase, no separators.</summary>
    public string Value { get; }

    /// <summary>
    /// Only FromHex and FromSha256Utf8 reach this constructor; a default instance still holds a
    /// null Value.
    /// </summary>
    private MachineFingerprint(string value) => Value = value;

    /// <summary>
    /// Wraps an already-computed lowercase hex fingerprint.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="hex"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="hex"/> is not the canonical length (<see cref="RequiredHexLength"/>)
    /// or contains non-lowercase-hex chars.
    /// </exception>
    public static MachineFingerprint FromHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);

        // Length is checked first, so a 32-char legacy value fails here; IsLegacyTruncated is the
        // way to recognise those.
        if (hex.Length != RequiredHexLength)
            throw new ArgumentException(
                $"Machine fingerprint must be {RequiredHexLength} hex characters, got {hex.Length}.",
                nameof(hex));

        // Only lowercase hex digits are accepted.
        for (var i = 0; i < hex.Length; i++)
        {
            var c = hex[i];
            // Uppercase hex is rejected rather than normalised, so callers must lowercase before
            // wrapping.
            if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f'))
                throw new ArgumentException(
                    $"Machine fingerprint must be lowercase hex, invalid char at position {i}.",
                    nameof(hex));
        }

        return new MachineFingerprint(hex);
    }

    /// <summary>
    /// Computes <c>SHA-256(input)</c> over the UTF-8 bytes of <paramref name="input"/>
    /// and returns it as a 64-char lowercase hex fingerprint with no separators.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="input"/> is null.</exception>
    public static MachineFingerprint FromSha256Utf8(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Hashing the UTF-8 bytes means the same text always gives the same fingerprint on any
        // machine, independent of culture.
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = SHA256.HashData(bytes);
        // Convert.ToHexString emits uppercase; lowercase it.
        var hex = Convert.ToHexString(hash).ToLowerInvariant();
        // The private constructor does no validation, so this output must already be 64 lowercase
        // hex chars, which the 32-byte SHA-256 digest and the lowercasing ensure.
        return new MachineFingerprint(hex);
    }

    /// <summary>
    /// True when <paramref name="storedValue"/> has the legacy 32-char truncated length.
    /// </summary>
    public static bool IsLegacyTruncated(string? storedValue)
        => storedValue is not null && storedValue.Length == LegacyTruncatedLength;

    /// <inheritdoc/>
    public override string ToString() => Value;

    /// <summary>Implicit unwrap to <c>string</c>.</summary>
    public static implicit operator string(MachineFingerprint fp) => fp.Value;
}
