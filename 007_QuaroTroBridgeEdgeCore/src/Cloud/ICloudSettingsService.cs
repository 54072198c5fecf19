using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Reads and writes the tenant's cloud account settings: email, phone and password.
/// </summary>
public interface ICloudSettingsService
{
    Task<CloudSettingsGetResult> GetSettingsAsync(CancellationToken ct);
    Task<CloudSettingsSetResult> SetSettingsAsync(string? email = null, string? phone = null, string? password = null, CancellationToken ct = default);
}
