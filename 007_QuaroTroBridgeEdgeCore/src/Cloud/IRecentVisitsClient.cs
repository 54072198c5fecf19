using System.Globalization;
using System.Net;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.VisitHistory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface IRecentVisitsClient
{
    /// <summary>
    /// Recent visits of one person, matched by ID number or by name and birth date, leaving out one
    /// session.
    /// </summary>
    Task<RecentVisitsOutcome> GetRecentForIdentityAsync(string? idNumber, string? firstName, string? lastName, DateOnly? dateOfBirth, int maxResults, string? excludeSessionId, CancellationToken ct);
}
