using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface IProfileImageEndpoint
{
    /// <summary>
    /// excludeSessionId keeps one session's image out of the result; null excludes nothing.
    /// </summary>
    Task<ProfileImageResult> FetchAsync(long profileId, ProfileImageKind kind, string? excludeSessionId, CancellationToken ct);
}
