using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface IUrlLauncher
{
    /// <summary>
    /// Returns false when the URL could not be opened.
    /// </summary>
    bool Launch(string url);
}
