using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace QuaroTro.Bridge.Edge.Core.UserAnnotations;

/// <summary>
/// SHA-256 hash of a Pass's identity components, used as a stable lookup key
/// in the operator-side annotation store. Sibling to AdmissionV2.AdmissionIdHasher
/// but trimmed to the fields a Pass record carries.
/// </summary>
public readonly record struct UserAnnotationKey(string Value)
{
    /// <summary>
    /// Build a key from a Pass's identity fields. Prefers ID-number alone when
    /// the shopper provided one (most stable). Falls back to
    /// FirstName+LastName+DOB for foreign-document or partial-data cases.
    /// Returns null when neither path looks trustworthy — callers must skip
    /// the lookup rather than guess.
    /// </summary>
    public static UserAnnotationKey? FromIdentity(
        string? idNumber,
        string? firstName,
        string? lastName,
        DateOnly? dateOfBirth)
    {
        // Whitespace-only input counts as missing, so "  " falls through to the name path.
        var id = Trim(idNumber);
        string payload;

        if (!string.IsNullOrEmpty(id))
        {
            // Upper-casing makes the key case-insensitive; the prefix keeps an ID payload from
            // ever equalling a name payload.
            payload = $"id:{id.ToUpperInvariant()}";
        }
        else
        {
            var first = Trim(firstName);
            var last = Trim(lastName);
            // Both names are required; a DOB alone never produces a key.
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(last))
            {
                return null;
            }

            // A missing DOB hashes as "*", so name-only keys differ from any key that carries a
            // date.
            var dob = dateOfBirth?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "*";
            // The pipe separates the parts, so "AB"+"C" and "A"+"BC" hash differently.
            payload = $"nm:{first.ToUpperInvariant()}|{last.ToUpperInvariant()}|{dob}";
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return new UserAnnotationKey(Convert.ToHexString(hash));
    }

    /// <summary>
    /// Build the candidate set of lookup keys for a Pass: the primary
    /// (ID-preferred) key plus, when a DOB is available, the
    /// identity-only fallback. Used by
    /// <see cref="PortalNotesService"/> to fall back to a name-only read
    /// when the primary key has no rows.
    /// </summary>
    public static IReadOnlyList<UserAnnotationKey> LookupCandidates(
        string? idNumber,
        string? firstName,
        string? lastName,
        DateOnly? dateOfBirth)
    {
        // Holds at most two keys, ID key first, so callers try the most stable one first.
        var list = new List<UserAnnotationKey>(2);

        // Primary: SA-ID alone (when present).
        var idKey = FromIdentity(idNumber, null, null, null);
        if (idKey is { } primary)
        {
            list.Add(primary);
        }

        // Identity-only: names plus DOB, only when a DOB is known.
        if (dateOfBirth.HasValue)
        {
            var identityKey = FromIdentity(null, firstName, lastName, dateOfBirth);
            // The ID and name payloads differ by prefix, so this check only matters if those
            // payloads change.
            if (identityKey is { } identity && !list.Contains(identity))
            {
                list.Add(identity);
            }
        }

        return list;
    }

    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public override string ToString() => Value;
}
