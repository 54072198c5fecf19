using System;
using System.IO;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class SessionStorageOptions
{
    /// <summary>
    /// Binding section for session storage.
    /// </summary>
    public const string SectionName = "SessionStorage";

    /// <summary>
    /// Default session store under the common application data folder.
    /// </summary>
    public static string ResolveDefaultBasePath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro",
            "sessions");
    }

    /// <summary>
    /// Default resolved once per instance from the common application data folder; configuration
    /// can replace it.
    /// </summary>
    public string BasePath { get; set; } = ResolveDefaultBasePath();
}
