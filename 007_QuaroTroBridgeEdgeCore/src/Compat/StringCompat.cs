// Compat: string members .NET Framework 4.8 lacks and the Polyfill package does not add.
using System.Text;

namespace System;

public static class StringCompat
{
    /// <summary><c>string.Replace(oldValue, newValue, comparisonType)</c> of .NET Core 2.0+.</summary>
    public static string Replace(this string source, string oldValue, string? newValue, StringComparison comparisonType)
    {
        if (oldValue.Length == 0)
            throw new ArgumentException("The old value is empty.", nameof(oldValue));
        var index = source.IndexOf(oldValue, comparisonType);
        if (index < 0)
            return source;
        var sb = new StringBuilder(source.Length);
        var start = 0;
        while (index >= 0)
        {
            sb.Append(source, start, index - start).Append(newValue);
            start = index + oldValue.Length;
            index = source.IndexOf(oldValue, start, comparisonType);
        }
        return sb.Append(source, start, source.Length - start).ToString();
    }
}
