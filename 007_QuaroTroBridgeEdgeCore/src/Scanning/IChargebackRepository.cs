using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public interface IChargebackRepository
{
    Task<ChargebackImageSet> LoadDecryptedAsync(string sessionFolder, CancellationToken ct);
    /// <summary>
    /// Synchronous, unlike the image load, and its nullable return allows null.
    /// </summary>
    ChargebackRecord? ReadMetadata(string sessionFolder);
}
