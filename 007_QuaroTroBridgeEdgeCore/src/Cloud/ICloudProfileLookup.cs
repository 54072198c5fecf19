using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface ICloudProfileLookup
{
    /// <summary>
    /// Looks up one cloud profile by the person's ID number.
    /// </summary>
    Task<ProfileResult> FindProfileAsync(string idNumber, CancellationToken ct);
}
