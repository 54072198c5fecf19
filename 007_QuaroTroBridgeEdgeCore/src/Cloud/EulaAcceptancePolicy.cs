namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Installed-EULA vs tenant-acceptance comparison. Hashes are SHA-256 hex
/// strings normalised by <see cref="InstallerChecksum"/>.
/// </summary>
public static class EulaAcceptancePolicy
{
    /// <summary>True when the installed EULA hash is valid and no matching accepted hash is recorded.</summary>
    public static bool NeedsAcceptance(string? installedEulaSha256, string? acceptedEulaSha256)
    {
        var installed = InstallerChecksum.NormalizeHex(installedEulaSha256);
        // Anything other than 64 hex characters after normalisation is treated as no installed
        // EULA, so no acceptance is asked for.
        if (installed.Length != 64)
            return false;

        var accepted = InstallerChecksum.NormalizeHex(acceptedEulaSha256);
        // A missing or malformed accepted hash means acceptance is needed.
        if (accepted.Length != 64)
            return true;

        // Ordinal comparison relies on NormalizeHex having already brought both hashes to the same
        // casing.
        return !string.Equals(installed, accepted, StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the EULA has not been activated this session, the installed
    /// EULA hash is valid, and no valid accepted hash is recorded yet.
    /// </summary>
    public static bool ShouldSeedAcceptanceFromPriorInstall(
        string? installedEulaSha256,
        string? acceptedEulaSha256,
        bool activatedThisSession)
    {
        // Activation this session takes precedence, so no seeding happens even when the hashes
        // would otherwise allow it.
        if (activatedThisSession)
            return false;

        if (InstallerChecksum.NormalizeHex(installedEulaSha256).Length != 64)
            return false;

        return InstallerChecksum.NormalizeHex(acceptedEulaSha256).Length != 64;
    }
}
