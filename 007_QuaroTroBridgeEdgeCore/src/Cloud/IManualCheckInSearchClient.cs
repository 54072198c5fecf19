using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface IManualCheckInSearchClient
{
    /// <summary>
    /// Searches the cloud for a manual check-in; maxResults caps the matches asked for.
    /// </summary>
    Task<ManualCheckInSearchOutcome> SearchAsync(string query, int maxResults, CancellationToken ct);
}
