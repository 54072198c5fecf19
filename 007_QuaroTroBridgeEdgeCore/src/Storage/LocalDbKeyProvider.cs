namespace QuaroTro.Bridge.Edge.Core.Storage;

using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;

#pragma warning disable CA1416

/// <summary>
/// Generates (on first run) and DPAPI-protects (LocalMachine scope) a 32-byte key used to encrypt the local mirror SQLite database.
/// The protected blob lives at <c>%ProgramData%\QuaroTro\sessions.key</c>. The raw key never leaves the process in plaintext,
/// except as the PRAGMA argument consumed by SQLitePCL.
/// On unwrap failure (e.g. the protecting machine identity changed) the provider throws a clear exception so the caller can
/// log and decide how to recover — typically by deleting both the key file and the DB so a fresh seed from the cloud kicks in.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LocalDbKeyProvider : ILocalDbKeyProvider
{
	private const int KeyByteLength = 32;

	private readonly ILogger<LocalDbKeyProvider>? _logger;
	private readonly object _gate = new();
	private byte[]? _cachedKey;

	public LocalDbKeyProvider(ILogger<LocalDbKeyProvider>? logger)
		: this(DefaultKeyPath(), logger)
	{
	}

	/// <summary>
	/// An empty or whitespace path is rejected here, so every later file operation has a usable
	/// path.
	/// </summary>
	public LocalDbKeyProvider(string keyFilePath, ILogger<LocalDbKeyProvider>? logger = null)
	{
		if (string.IsNullOrWhiteSpace(keyFilePath))
		{
			throw new ArgumentException("Key file path is required.", nameof(keyFilePath));
		}

		KeyFilePath = keyFilePath;
		_logger = logger;
	}

	public string KeyFilePath { get; }

	public static string DefaultKeyPath()
	{
		var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		return Path.Combine(programData, "QuaroTro", "sessions.key");
	}

	public string GetPragmaKeyArgument()
	{
		// The key is cached after the first call, so later calls neither touch the file nor run
		// DPAPI again.
		var key = LoadOrCreateKey();
		// SQLCipher accepts a hex string literal as the key: "x'AABBCC...'" with 64 hex characters.
		return "\"x'" + Convert.ToHexString(key) + "'\"";
	}

	private byte[] LoadOrCreateKey()
	{
		// The lock stops two first callers from both finding no file, each generating a different
		// key, and one overwriting the other's file.
		lock (_gate)
		{
			if (_cachedKey is not null)
			{
				return _cachedKey;
			}

			byte[] key = File.Exists(KeyFilePath)
				? LoadAndUnprotect()
				: GenerateAndPersist();

			// Nothing is cached when loading or unwrapping throws, so every later call retries the
			// file.
			_cachedKey = key;
			return key;
		}
	}

	private byte[] LoadAndUnprotect()
	{
		byte[] protectedBytes;
		try
		{
			protectedBytes = File.ReadAllBytes(KeyFilePath);
		}
		catch (Exception ex)
		{
			throw new InvalidOperationException($"Unable to read local database key at {KeyFilePath}.", ex);
		}

		if (protectedBytes.Length == 0)
		{
			throw new InvalidOperationException($"Local database key file at {KeyFilePath} is empty.");
		}

		try
		{
			byte[] key = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.LocalMachine);
			// A blob that unwraps to anything other than 32 bytes is rejected rather than passed
			// on as a short or long key.
			if (key.Length != KeyByteLength)
			{
				throw new InvalidOperationException($"Local database key at {KeyFilePath} has unexpected length {key.Length}.");
			}
			return key;
		}
		catch (CryptographicException ex)
		{
			// Only DPAPI failures get the recovery advice; read errors and bad lengths are
			// reported by their own messages.
			throw new InvalidOperationException(
				$"Unable to decrypt local database key at {KeyFilePath}. " +
				"If this machine was restored from a different host or the DPAPI master key rotated, delete sessions.db and sessions.key and restart to regenerate. " +
				"Watch/ban lists will re-seed from the cloud and the session index will backfill from existing session folders on next launch.",
				ex);
		}
	}

	private byte[] GenerateAndPersist()
	{
		var key = RandomNumberGenerator.GetBytes(KeyByteLength);

		var directory = Path.GetDirectoryName(KeyFilePath);
		if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}

		// With LocalMachine scope, any account on this machine can unwrap the blob, but another
		// machine cannot.
		var protectedBytes = ProtectedData.Protect(key, optionalEntropy: null, DataProtectionScope.LocalMachine);
		File.WriteAllBytes(KeyFilePath, protectedBytes);
		_logger?.LogInformation("Generated new local database key at {Path} (length={Length} bytes)", KeyFilePath, key.Length);
		return key;
	}
}
