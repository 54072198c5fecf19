using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud
{
    /// <summary>
    /// Activation state kept as DPAPI-protected JSON. Every public member catches and logs its own
    /// failures, so callers never see an exception; a read that cannot produce a state returns
    /// null.
    /// </summary>
    public static class ActivationStateStore
    {
        private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

        /// <summary>
        /// Returns null when the file is missing or empty, when no decoding yields valid JSON, or
        /// on any other failure. A state read through the CurrentUser or plaintext fallback is
        /// re-saved under LocalMachine before it is returned.
        /// </summary>
        public static ActivationState? TryRead(string statePath, ILogger? logger = null)
        {
            try
            {
                if (!File.Exists(statePath))
                {
                    return null;
                }

                var raw = File.ReadAllBytes(statePath);
                if (raw.Length == 0)
                {
                    return null;
                }

                // Default to LocalMachine so the state is readable by any local Windows
                // user, including the service account.
                //
                // The read path tries LocalMachine first, then falls back to CurrentUser for
                // backwards compatibility with any activation.json written with the old
                // DataProtectionScope.CurrentUser default.
                // A successful CurrentUser read triggers an automatic re-save under LocalMachine
                // so the next read is a single-scope hit.
                var protectionProbe = string.Empty;
                var migrationRequired = false;

                // Order matters: LocalMachine is tried first so current files decrypt in one step;
                // only a failure here counts as a migration candidate.
                protectionProbe = TryDecrypt(raw, DataProtectionScope.LocalMachine);
                if (protectionProbe == null)
                {
                    protectionProbe = TryDecrypt(raw, DataProtectionScope.CurrentUser);
                    if (protectionProbe != null)
                    {
                        migrationRequired = true;
                        logger?.LogInformation(
                            "Migrating CurrentUser-scoped activation state at {Path} to LocalMachine",
                            statePath);
                    }
                }

                // Bytes that neither scope can unprotect are read as UTF-8 text. If they are not
                // JSON, deserialization fails below and the method returns null without rewriting
                // the file.
                if (protectionProbe == null)
                {
                    // Plain UTF-8 JSON written by very old paths predating DPAPI; migrate in place.
                    protectionProbe = Encoding.UTF8.GetString(raw);
                    migrationRequired = true;
                    logger?.LogInformation(
                        "Migrating plaintext activation state at {Path} to DPAPI-protected format",
                        statePath);
                }

                ActivationState? state;
                try
                {
                    state = JsonSerializer.Deserialize<ActivationState>(protectionProbe);
                }
                catch (JsonException)
                {
                    return null;
                }

                // Re-save only after a successful parse, so an unreadable file is never
                // overwritten. A literal JSON "null" parses to a null state and is left alone.
                if (state is not null && migrationRequired)
                {
                    // Save logs its own errors and does not throw, so a failed re-save still
                    // returns the state; the next read simply migrates again.
                    Save(statePath, state, logger);
                }

                return state;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to load activation state from {Path}", statePath);
                return null;
            }
        }

        private static string? TryDecrypt(byte[] raw, DataProtectionScope scope)
        {
            try
            {
                // No entropy is used here or in Save; both must stay in step or existing files
                // stop decrypting.
                var plainBytes = ProtectedData.Unprotect(raw, optionalEntropy: null, scope: scope);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Always writes LocalMachine scope, with no CurrentUser option. Failures are logged and
        /// swallowed, so callers cannot tell whether the write landed.
        /// </summary>
        public static void Save(string statePath, ActivationState state, ILogger? logger = null)
        {
            try
            {
                var json = JsonSerializer.Serialize(state, SerializerOptions);
                var protectedBytes = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    optionalEntropy: null,
                    scope: DataProtectionScope.LocalMachine);
                var directory = Path.GetDirectoryName(statePath);
                // A bare file name has no directory part; skip creation then rather than pass an
                // empty path to CreateDirectory.
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllBytes(statePath, protectedBytes);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to save activation state to {Path}", statePath);
            }
        }

        public static void Delete(string statePath, ILogger? logger = null)
        {
            try
            {
                if (File.Exists(statePath))
                {
                    File.Delete(statePath);
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to delete activation state at {Path}", statePath);
            }
        }

        /// <summary>
        /// Canonical ProgramData-scoped activation state path so the service, installer
        /// bootstrapper, CLI, and configurator all agree on a single location.
        /// Using <see cref="Environment.SpecialFolder.CommonApplicationData"/> keeps the state
        /// visible to the LocalSystem-hosted WindowsService, the CLI executed under the user
        /// profile, and any test harness that reaches into the state for regression coverage.
        /// </summary>
        public static string DefaultPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "QuaroTro",
                    "activation.json");
            }
        }

        /// <summary>
        /// Legacy path retained so upgrades can detect and migrate an activation that
        /// was written before the canonical location moved. Older installers defaulted to the
        /// binary directory; if we find a populated activation.json there we move it into the
        /// canonical location and delete the legacy copy.
        /// </summary>
        public static string LegacyPath
        {
            get
            {
                return Path.Combine(AppContext.BaseDirectory, "activation.json");
            }
        }

        /// <summary>
        /// One-shot migration entry point. Safe to call on every service start — a no-op
        /// when the canonical file already exists or when neither file exists yet.
        /// </summary>
        public static void MigrateFromLegacyIfNeeded(ILogger? logger = null)
        {
            MigrateFromLegacyIfNeeded(DefaultPath, LegacyPath, logger);
        }

        /// <summary>
        /// Order is save-then-delete: the legacy copy is removed only after the new file has been
        /// written. Because Save swallows errors, the new file is read back before the delete runs.
        /// </summary>
        internal static void MigrateFromLegacyIfNeeded(string newPath, string legacyPath, ILogger? logger)
        {
            try
            {
                // An existing canonical file always wins; the legacy copy is then left untouched.
                if (File.Exists(newPath))
                {
                    return;
                }

                if (!File.Exists(legacyPath))
                {
                    return;
                }

                // TryRead may itself re-save the legacy file under LocalMachine before it is
                // copied.
                var state = TryRead(legacyPath, logger);
                // A legacy file that cannot be read or holds an invalid state stays in place and
                // nothing is written.
                if (state is null || !state.IsValid)
                {
                    return;
                }

                Save(newPath, state, logger);
                if (TryRead(newPath, logger) is null)
                {
                    return;
                }

                logger?.LogInformation(
                    "Migrated activation state from legacy path {Legacy} to {New}",
                    legacyPath,
                    newPath);

                Delete(legacyPath, logger);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Activation state legacy migration failed");
            }
        }
    }
}
