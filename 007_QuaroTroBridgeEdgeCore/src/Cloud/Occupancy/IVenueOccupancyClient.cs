using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;

public interface IVenueOccupancyClient
{
    Task<VenueOccupancyGetResult> GetSnapshotAsync(CancellationToken ct);
    /// <summary>
    /// Sends one occupancy adjustment to the cloud and returns its result.
    /// </summary>
    Task<VenueOccupancyAdjustResult> AdjustAsync(VenueOccupancyAdjustRequest request, CancellationToken ct);
}
