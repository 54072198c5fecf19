using System.Net.Http.Headers;
using QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface IScanImageClient
{
    /// <summary>
    /// Fetches one scan image from a full URL or a path; urlOrPath may be null.
    /// </summary>
    Task<ScanImageResult> FetchAsync(string? urlOrPath, bool? cloudHasImage, string correlationId, CancellationToken ct);
}
