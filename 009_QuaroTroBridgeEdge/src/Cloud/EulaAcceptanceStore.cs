using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>Where this machine records which EULA (by SHA-256) was accepted.</summary>
public interface IEulaAcceptanceStore
{
    /// <summary>
    /// Null when nothing was accepted or the record cannot be read.
    /// </summary>
    string? GetAcceptedEulaSha256();

    /// <summary>False when the acceptance could not be saved.</summary>
    bool RecordAccepted(string eulaSha256, DateTime acceptedAtUtc);
}

/// <summary>Keeps the acceptance in ProgramData\QuaroTro\eula_acceptance.json, shared by all accounts of the machine.</summary>
public sealed class ProgramDataEulaAcceptanceStore : IEulaAcceptanceStore
{
    private readonly string _path;
    private readonly ILogger<ProgramDataEulaAcceptanceStore>? _logger;

    public ProgramDataEulaAcceptanceStore(ILogger<ProgramDataEulaAcceptanceStore>? logger = null)
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaroTro", "eula_acceptance.json"), logger)
    {
    }

    public ProgramDataEulaAcceptanceStore(string path, ILogger<ProgramDataEulaAcceptanceStore>? logger = null)
    {
        _path = path;
        _logger = logger;
    }

    public string? GetAcceptedEulaSha256()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            // A file holding JSON null also yields null here, the same as no acceptance.
            return JsonSerializer.Deserialize<EulaAcceptanceRecord>(File.ReadAllText(_path))?.EulaSha256;
        }
        catch (Exception ex)
        {
            // A read or parse failure counts as not accepted, so the EULA is shown again instead
            // of startup failing.
            _logger?.LogWarning(ex, "EULA acceptance record {Path} unreadable; acceptance will be asked again", _path);
            return null;
        }
    }

    public bool RecordAccepted(string eulaSha256, DateTime acceptedAtUtc)
    {
        try
        {
            // Creates the QuaroTro folder on first save; it is a no-op when the folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temporary file first means a failed write leaves the existing record
            // untouched.
            var temp = _path + ".tmp";
            // The hash is stored in the form NormalizeHex gives, so compare against that form.
            File.WriteAllText(temp, JsonSerializer.Serialize(new EulaAcceptanceRecord(InstallerChecksum.NormalizeHex(eulaSha256), acceptedAtUtc)));
            File.Copy(temp, _path, overwrite: true);
            File.Delete(temp);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not save EULA acceptance to {Path}", _path);
            return false;
        }
    }

    private sealed record EulaAcceptanceRecord(string EulaSha256, DateTime AcceptedAtUtc);
}
