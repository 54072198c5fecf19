namespace QuaroTro.Bridge.Edge.Core.Identity.Dod;

/// <summary>
/// Base-32 helpers for DoD CAC and retired military IDs.
/// </summary>
public static class DodBase32
{
    /// <summary>
    /// 32-symbol Base-32 alphabet that DoD CAC payload uses. Not standard
    /// RFC 4648; it is 0-9 then a-v.
    /// </summary>
    public const string Alphabet = "0123456789abcdefghijklmnopqrstuv";

    /// <summary>Day-zero for the DoD Base-32 date envelope: 1000-01-01.</summary>
    public static readonly DateOnly DodEpoch = new(1000, 1, 1);

    /// <summary>
    /// Parse <paramref name="length"/> Base-32 characters starting at
    /// <paramref name="offset"/> as a big-endian unsigned integer.
    /// Returns -1 on any out-of-range offset / length / unknown character.
    /// Comparison is case-insensitive.
    /// </summary>
    public static long DecodeBase32(string text, int offset, int length)
    {
        if (text is null)
        {
            return -1;
        }

        if (offset < 0 || length <= 0)
        {
            return -1;
        }

        if (text.Length < offset + length)
        {
            return -1;
        }

        // Four characters give at most 32^4-1 = 1,048,575. A long only overflows beyond 12
        // characters.
        long value = 0;
        for (var i = offset; i < offset + length; i++)
        {
            // Upper-case A-V map to the same values as a-v. For example, "0010" = 1*32 = 32.
            var c = char.ToLowerInvariant(text[i]);
            var idx = Alphabet.IndexOf(c);
            if (idx < 0)
            {
                return -1;
            }

            value = (value * 32) + idx;
        }

        return value;
    }

    /// <summary>
    /// Decode the 4-character DoD CAC Base-32 date starting at <paramref name="offset"/>.
    /// Returns null if the slice falls outside <see cref="Alphabet"/> or the
    /// resulting date overflows a <see cref="DateOnly"/>. Range filters (e.g.
    /// DoB-age, future-expiry) are the caller's responsibility — the parser
    /// only enforces the encoding contract.
    /// </summary>
    public static DateOnly? DecodeBase32Date(string text, int offset)
    {
        // Fixed width of 4, so the day count ranges from 0 to 1,048,575 days after the epoch.
        var days = DecodeBase32(text, offset, 4);
        if (days < 0)
        {
            return null;
        }

        try
        {
            // The largest count reaches roughly the year 3870, well within DateOnly. The catch
            // only guards AddDays against overflow.
            return DodEpoch.AddDays((int)days);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
