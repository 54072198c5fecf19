// Compat: the [GeneratedRegex] attribute of .NET 7. On .NET Framework 4.8 no source generator
// reads it; the partial methods it marks get their bodies in a second partial file.
namespace System.Text.RegularExpressions;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class GeneratedRegexAttribute : Attribute
{
    public GeneratedRegexAttribute(string pattern) : this(pattern, RegexOptions.None) { }

    public GeneratedRegexAttribute(string pattern, RegexOptions options)
    {
        Pattern = pattern;
        Options = options;
    }

    public string Pattern { get; }
    public RegexOptions Options { get; }
}
