/*
 * Loads signed-barcode public keys from a JSON catalog file and answers lookups by jurisdiction
 * code and an optional key id. Each lookup goes through GetCurrentKeys. Under a lock, it compares
 * the file's last-write stamp with the stamp cached beside the parsed list, and it calls LoadKeys
 * only when they differ or nothing has loaded yet. LoadKeys reads and deserializes the file into
 * the nested catalog types, then Materialize turns each entry into a normalized key and drops bad
 * entries with a warning. Stat, read and parse failures fall back to the cached or an empty list
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.Scoring.SignedBarcode
{
    /// <summary>
    /// File-backed public-key catalog. By default the catalog is
    /// <c>signed-barcode-keys.json</c> in the program's ProgramData folder;
    /// edits to the file are picked up on the next lookup without a restart.
    /// </summary>
    /// <remarks>
    /// <para>Absence is a normal, persistent operating mode, not an error. With no
    /// catalog file — or with a file that holds no keys — every lookup returns
    /// <see langword="null"/>.</para>
    /// <para>The file is re-read only when its last-write time changes, so a
    /// missing or idle key catalog costs one file stat per lookup.</para>
    /// </remarks>
    public sealed class ConfigFileSignedBarcodePublicKeySource : ISignedBarcodePublicKeySource
    {
        /// <summary>
        /// ResolvePath places this folder under CommonApplicationData, but only for relative
        /// catalog paths.
        /// </summary>
        private const string ProgramDataFolderName = "QuaroTro";

        /// <summary>
        /// Skipping comments and allowing trailing commas lets hand-edited catalogs still parse.
        /// The explicit JsonPropertyName attributes on the entry types fix the property names
        /// regardless of the naming policy.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        private readonly ILogger<ConfigFileSignedBarcodePublicKeySource> _logger;
        private readonly string _catalogPath;
        /// <summary>
        /// Serializes the stat-and-reload step so concurrent lookups never load twice or see _keys
        /// and _loadedStampUtc out of step.
        /// </summary>
        private readonly object _reloadLock = new();
        private IReadOnlyList<SignedBarcodePublicKey> _keys = Array.Empty<SignedBarcodePublicKey>();
        /// <summary>
        /// Null means the file was absent at the last load. A missing file is therefore cached as
        /// absent and not reloaded until it appears.
        /// </summary>
        private DateTime? _loadedStampUtc;
        /// <summary>
        /// Tells "never loaded" apart from "loaded while absent", since both have a null stamp. It
        /// makes the very first lookup always run LoadKeys.
        /// </summary>
        private bool _loadedOnce;

        public ConfigFileSignedBarcodePublicKeySource(
            IOptions<SignedBarcodeOptions> options,
            ILogger<ConfigFileSignedBarcodePublicKeySource> logger)
            : this(ResolvePath(options.Value.CatalogPath), logger)
        {
        }

        /// <summary>
        /// Takes an already resolved path and skips options and ResolvePath.
        /// </summary>
        internal ConfigFileSignedBarcodePublicKeySource(string catalogPath, ILogger<ConfigFileSignedBarcodePublicKeySource> logger)
        {
            _catalogPath = catalogPath;
            _logger = logger;
        }

        /// <summary>
        /// A blank value falls back to the default file name; a rooted path is used as given; a
        /// relative one lands under CommonApplicationData in the QuaroTro folder.
        /// </summary>
        internal static string ResolvePath(string configured)
        {
            // For example, a configured "keys/prod.json" becomes CommonApplicationData, then
            // QuaroTro, then keys/prod.json. A blank value gets the same treatment with the
            // default name.
            if (string.IsNullOrWhiteSpace(configured))
            {
                configured = "signed-barcode-keys.json";
            }

            if (Path.IsPathRooted(configured))
            {
                return configured;
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                ProgramDataFolderName,
                configured);
        }

        /// <summary>
        /// Jurisdictions compare trimmed and case-insensitively. Without a key id, the first
        /// matching key in file order wins. Returns null when nothing matches.
        /// </summary>
        public SignedBarcodePublicKey? GetKey(string jurisdictionCode, string? keyId = null)
        {
            if (string.IsNullOrWhiteSpace(jurisdictionCode))
            {
                return null;
            }

            var keys = GetCurrentKeys();
            if (keys.Count == 0)
            {
                return null;
            }

            // If a key id is given but no entry has it, the result is null. It does not fall back
            // to a jurisdiction-only match.
            if (!string.IsNullOrWhiteSpace(keyId))
            {
                return keys.FirstOrDefault(k =>
                    Matches(k.JurisdictionCode, jurisdictionCode)
                    && string.Equals(k.KeyId, keyId, StringComparison.OrdinalIgnoreCase));
            }

            return keys.FirstOrDefault(k => Matches(k.JurisdictionCode, jurisdictionCode));
        }

        /// <summary>
        /// Only catalogCode is null-guarded. scanCode arrives non-blank because GetKey rejects
        /// blank codes first.
        /// </summary>
        private static bool Matches(string catalogCode, string scanCode)
            => string.Equals(catalogCode?.Trim(), scanCode.Trim(), StringComparison.OrdinalIgnoreCase);

        private IReadOnlyList<SignedBarcodePublicKey> GetCurrentKeys()
        {
            lock (_reloadLock)
            {
                // Stays null when the file does not exist, which is the value stored for an absent
                // catalog.
                DateTime? stamp = default;
                try
                {
                    if (File.Exists(_catalogPath))
                    {
                        stamp = File.GetLastWriteTimeUtc(_catalogPath);
                    }
                }
                catch (IOException ex)
                {
                    _logger.LogWarning(ex, "Could not stat signed-barcode key catalog {Path}; keeping {Count} cached key(s)", Path.GetFileName(_catalogPath), _keys.Count);
                    // Returns the cache without touching the stamp, so the next lookup stats the
                    // file again.
                    return _keys;
                }
                catch (UnauthorizedAccessException ex)
                {
                    _logger.LogWarning(ex, "Access denied stating signed-barcode key catalog {Path}; keeping {Count} cached key(s)", Path.GetFileName(_catalogPath), _keys.Count);
                    return _keys;
                }

                // Nullable comparison makes a missing file match a cached null stamp, so nothing
                // reloads. Deleting a loaded file turns the stamp to null, which differs from the
                // cached one and triggers a reload to an empty list.
                if (_loadedOnce && stamp == _loadedStampUtc)
                {
                    return _keys;
                }

                // The stamp is recorded even when LoadKeys failed and returned empty. A broken
                // file is therefore not re-read until its write time changes.
                _keys = LoadKeys();
                _loadedStampUtc = stamp;
                _loadedOnce = true;
                return _keys;
            }
        }

        private IReadOnlyList<SignedBarcodePublicKey> LoadKeys()
        {
            if (!File.Exists(_catalogPath))
            {
                // Signature verification simply has no keys to verify against.
                // Not an error.
                _logger.LogDebug("No signed-barcode key catalog at {Path}; signature verification stays inactive", Path.GetFileName(_catalogPath));
                return Array.Empty<SignedBarcodePublicKey>();
            }

            string raw;
            try
            {
                raw = File.ReadAllText(_catalogPath);
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Could not read signed-barcode key catalog {Path}", Path.GetFileName(_catalogPath));
                return Array.Empty<SignedBarcodePublicKey>();
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning(ex, "Access denied reading signed-barcode key catalog {Path}", Path.GetFileName(_catalogPath));
                return Array.Empty<SignedBarcodePublicKey>();
            }

            // A whitespace-only file counts as an empty catalog rather than a JSON error.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Array.Empty<SignedBarcodePublicKey>();
            }

            SignedBarcodeKeyCatalog? document;
            try
            {
                document = JsonSerializer.Deserialize<SignedBarcodeKeyCatalog>(raw, SerializerOptions);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Signed-barcode key catalog {Path} is malformed; no keys loaded", Path.GetFileName(_catalogPath));
                return Array.Empty<SignedBarcodePublicKey>();
            }

            // The document is null when the file holds a JSON null, and Keys is null when the
            // "keys" property is missing.
            var entries = document?.Keys;
            if (entries is null || entries.Count == 0)
            {
                return Array.Empty<SignedBarcodePublicKey>();
            }

            var keys = new List<SignedBarcodePublicKey>(entries.Count);
            foreach (var entry in entries)
            {
                var key = Materialize(entry);
                if (key is not null)
                {
                    keys.Add(key);
                }
            }

            // Lists distinct jurisdictions ignoring case, for example "CA,NY" for three keys
            // spread over those two codes.
            _logger.LogInformation(
                "Loaded {Count} signed-barcode key(s) for jurisdiction(s) {Jurisdictions} from {Path}",
                keys.Count,
                string.Join(",", keys.Select(k => k.JurisdictionCode).Distinct(StringComparer.OrdinalIgnoreCase)),
                Path.GetFileName(_catalogPath));
            return keys;
        }

        private SignedBarcodePublicKey? Materialize(SignedBarcodeKeyEntry entry)
        {
            if (string.IsNullOrWhiteSpace(entry.Jurisdiction))
            {
                _logger.LogWarning("Signed-barcode key catalog entry has no jurisdiction; skipped");
                return null;
            }

            // A null or unrecognized algorithm name fails TryParse. Unknown is rejected explicitly
            // because it parses successfully as a member name.
            if (!Enum.TryParse<SignedBarcodeAlgorithm>(entry.Algorithm, ignoreCase: true, out var algorithm)
                || algorithm == SignedBarcodeAlgorithm.Unknown)
            {
                _logger.LogWarning("Signed-barcode key for {Jurisdiction} names unsupported algorithm '{Algorithm}'; skipped", entry.Jurisdiction, entry.Algorithm);
                return null;
            }

            if (string.IsNullOrWhiteSpace(entry.PublicKeyBase64))
            {
                _logger.LogWarning("Signed-barcode key for {Jurisdiction} has no public key material; skipped", entry.Jurisdiction);
                return null;
            }

            byte[] pkcs;
            try
            {
                // Only the outer whitespace is trimmed here before decoding.
                pkcs = Convert.FromBase64String(entry.PublicKeyBase64.Trim());
            }
            catch (FormatException ex)
            {
                _logger.LogWarning(ex, "Signed-barcode key for {Jurisdiction} is not valid base64; skipped", entry.Jurisdiction);
                return null;
            }

            if (pkcs.Length == 0)
            {
                _logger.LogWarning("Signed-barcode key for {Jurisdiction} decoded to zero bytes; skipped", entry.Jurisdiction);
                return null;
            }

            // Jurisdiction is stored trimmed and upper-cased. The key id is trimmed but keeps its
            // case, and a blank key id becomes null.
            return new SignedBarcodePublicKey(
                JurisdictionCode: entry.Jurisdiction.Trim().ToUpperInvariant(),
                Algorithm: algorithm,
                PublicKeyBytes: pkcs,
                KeyId: string.IsNullOrWhiteSpace(entry.KeyId) ? null : entry.KeyId.Trim());
        }

        /// <summary>
        /// On-disk catalog document shape.
        /// </summary>
        internal sealed class SignedBarcodeKeyCatalog
        {
            /// <summary>
            /// Stays null when the document has no "keys" property, which LoadKeys treats as no
            /// keys.
            /// </summary>
            [JsonPropertyName("keys")]
            public List<SignedBarcodeKeyEntry>? Keys { get; set; }
        }

        internal sealed class SignedBarcodeKeyEntry
        {
            [JsonPropertyName("jurisdiction")]
            public string? Jurisdiction { get; set; }

            [JsonPropertyName("algorithm")]
            public string? Algorithm { get; set; }

            /// <summary>The public key, base64-encoded.</summary>
            [JsonPropertyName("publicKeyBase64")]
            public string? PublicKeyBase64 { get; set; }

            [JsonPropertyName("keyId")]
            public string? KeyId { get; set; }
        }
    }

    /// <summary>
    /// A key source with nothing in it: every lookup misses.
    /// </summary>
    public sealed class EmptySignedBarcodePublicKeySource : ISignedBarcodePublicKeySource
    {
        /// <summary>
        /// Ignores both arguments.
        /// </summary>
        public SignedBarcodePublicKey? GetKey(string jurisdictionCode, string? keyId = null) => null;
    }
}
