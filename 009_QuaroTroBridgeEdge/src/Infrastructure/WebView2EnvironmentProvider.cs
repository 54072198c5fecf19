using System.IO;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Where embedded browser views keep their profile data.</summary>
public interface IWebView2EnvironmentProvider
{
    string UserDataFolder { get; }
}

/// <summary>One shared profile folder under the user's local application data.</summary>
public sealed class WebView2EnvironmentProvider : IWebView2EnvironmentProvider
{
    public string UserDataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaroTro", "WebView2");
}
