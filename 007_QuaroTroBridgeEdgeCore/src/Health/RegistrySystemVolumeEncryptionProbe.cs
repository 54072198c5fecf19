using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Reads the system volume encryption state recorded by the deploy-time
/// provisioner (<c>Install-BridgeEdge.ps1</c>-family).
/// </summary>
/// <remarks>
/// <para>
/// HKLM is used deliberately. The operator-wizard surface that consumes this
/// state deliberately runs as the wizard operator rather than elevated, and
/// HKCU under a standard user cannot see state the provisioner wrote during
/// an elevated install on an operator-provisioned cabinet. HKLM is readable
/// without elevation and is the same home as
/// <c>SOFTWARE\QuaroTro\BridgeEdge\InstallerBitness</c>.
/// </para>
/// <para>
/// The value is decided at the elevated install prompt, which is the only
/// point in the cabinet's life a standard operator session can be asked for
/// anything that requires elevation. Until the first elevated install has
/// run, both values are absent and this probe reports
/// <see cref="SystemVolumeEncryptionState.Unknown"/>.
/// </para>
/// </remarks>
public sealed class RegistrySystemVolumeEncryptionProbe : ISystemVolumeEncryptionProbe
{
    /// <summary>Registry subkey, relative to HKLM.</summary>
    internal const string SubKey = @"SOFTWARE\QuaroTro\BridgeEdge";

    /// <summary>The classification value name.</summary>
    internal const string StateValueName = "SystemVolumeEncryption";

    /// <summary>The sampling-decision timestamp value name.</summary>
    internal const string RecordedAtValueName = "SystemVolumeEncryptionCheckedLocal";

    private readonly ILogger<RegistrySystemVolumeEncryptionProbe> _logger;

    /// <summary>Initializes the probe.</summary>
    public RegistrySystemVolumeEncryptionProbe(
        ILogger<RegistrySystemVolumeEncryptionProbe> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <inheritdoc />
    public SystemVolumeEncryptionReading Read()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(SubKey);
            // An absent subkey is the normal pre-install state and reads as Unknown without
            // logging.
            if (key is null)
            {
                return new SystemVolumeEncryptionReading(
                    SystemVolumeEncryptionState.Unknown, null);
            }

            // The "as string" casts turn a value of any other registry type into null, which Parse
            // maps to Unknown.
            string? raw = key.GetValue(StateValueName) as string;
            string? recordedAt = key.GetValue(RecordedAtValueName) as string;
            // The timestamp is passed through unparsed; a malformed stamp does not change the
            // state.
            return new SystemVolumeEncryptionReading(Parse(raw), recordedAt);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Could not read the recorded system volume encryption state");
            return new SystemVolumeEncryptionReading(
                SystemVolumeEncryptionState.Unknown, null);
        }
    }

    /// <summary>
    /// Maps the recorded registry string onto the state it encodes. Any value
    /// other than the two the provisioner writes reads as
    /// <see cref="SystemVolumeEncryptionState.Unknown"/>, so a corrupted
    /// value cannot be mistaken for an affirmative either way.
    /// </summary>
    internal static SystemVolumeEncryptionState Parse(string? raw) => raw?.Trim() switch
    {
        "Protected" => SystemVolumeEncryptionState.Protected,
        "Unprotected" => SystemVolumeEncryptionState.Unprotected,
        _ => SystemVolumeEncryptionState.Unknown,
    };
}
