/*
 * Activates and revalidates this kiosk against the cloud and keeps the outcome on disk, in memory
 * and in CloudClientOptions. Each cloud call sends a machine fingerprint, which is a SHA-256 hash
 * of the OS descriptor, machine GUID and first physical MAC. Results are saved through
 * ActivationStateStore at _statePath and cached in _cachedState. LoadState is the single read
 * path: it reads the file lazily and backfills a blank or legacy-truncated fingerprint. After each
 * change, ApplyToOptions copies the key, API base and fingerprints into the options object and
 * refreshes the connectivity probe, while the optional upload allowance is paused or resumed from
 * validation results.
 */
using QuaroTro.Bridge.Edge.Core.Health;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http;
using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed class ActivationService
{
    /// <summary>§12 Door Pair gate copy when the check_activation ladder refuses.</summary>
    public const string DoorPairNotActivatedMessage =
        "This kiosk isn't activated yet.\nActivate it, then reopen Door Pair.";

    private readonly ICloudClient _cloudClient;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IFingerprintSource _fingerprintSource;
    private readonly CloudClientOptions _options;
    private readonly ILogger<ActivationService> _logger;
    private readonly string _statePath;
    /// <summary>
    /// Optional collaborators: every use below is null-conditional, so without them no probe
    /// refresh or upload pause/resume happens.
    /// </summary>
    private readonly ICloudConnectivityMonitor? _connectivityMonitor;
    private readonly IUploadAllowance? _uploadAllowance;
    /// <summary>
    /// Clock for ActivatedAtUtc and LastValidatedAtUtc, falling back to TimeProvider.System when
    /// none is passed.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Null means the file has not been read yet, was cleared, or held no readable state. In those
    /// cases the next LoadState goes back to disk.
    /// </summary>
    private ActivationState? _cachedState;

    public ActivationService(
        ICloudClient cloudClient,
        IHttpClientFactory httpFactory,
        IFingerprintSource fingerprintSource,
        IOptions<CloudClientOptions> options,
        ILogger<ActivationService> logger,
        ICloudConnectivityMonitor? connectivityMonitor = null,
        IUploadAllowance? uploadAllowance = null,
        TimeProvider? timeProvider = null)
        : this(cloudClient, httpFactory, fingerprintSource, options, logger, ActivationStateStore.DefaultPath, connectivityMonitor, uploadAllowance, timeProvider)
    {
    }

    /// <summary>§12: Uses the Windows fingerprint source and the default state path.</summary>
    public ActivationService(
        ICloudClient cloudClient,
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<ActivationService> logger)
        : this(cloudClient, httpFactory, WindowsFingerprintSource.Default, options, logger, ActivationStateStore.DefaultPath, null, null, null)
    {
    }

    /// <summary>§13.3: Cloud connectivity monitor refreshes its probe target after activation.</summary>
    internal ActivationService(
        ICloudClient cloudClient,
        IHttpClientFactory httpFactory,
        IFingerprintSource fingerprintSource,
        IOptions<CloudClientOptions> options,
        ILogger<ActivationService> logger,
        string statePath,
        ICloudConnectivityMonitor? connectivityMonitor = null,
        IUploadAllowance? uploadAllowance = null,
        TimeProvider? timeProvider = null)
    {
        _cloudClient = cloudClient;
        _httpFactory = httpFactory;
        _fingerprintSource = fingerprintSource;
        // The Value object is captured once; ApplyToOptions, HealMachineFingerprint,
        // PersistBuildingFingerprint and ClearState all write into this same instance.
        _options = options.Value;
        _logger = logger;
        _statePath = statePath;
        _connectivityMonitor = connectivityMonitor;
        _uploadAllowance = uploadAllowance;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>§12: Test convenience (fingerprint from provider).</summary>
    internal ActivationService(
        ICloudClient cloudClient,
        IHttpClientFactory httpFactory,
        IOptions<CloudClientOptions> options,
        ILogger<ActivationService> logger,
        string statePath)
        : this(cloudClient, httpFactory, WindowsFingerprintSource.Default, options, logger, statePath, null, null, null)
    {
    }

    /// <summary>
    /// Goes through LoadState, so checking this can read the file and even re-save it when the
    /// fingerprint needs healing; true only for a non-empty key.
    /// </summary>
    public bool IsActivated => LoadState()?.IsValid ?? false;

    public async Task<ActivationResult> ActivateAsync(string key, CancellationToken ct)
    {
        // The fingerprint is recomputed from the source on every activation rather than taken from
        // any stored state.
        var fingerprint = ComputeFingerprint();
        var result = await _cloudClient.ValidateAsync(key, fingerprint.Value, ct);

        // Only an explicit false refuses. For example, Success=true with UploadAllowed=null
        // activates, while Success=true with UploadAllowed=false takes the else branch.
        if (result.Success && result.UploadAllowed != false)
        {
            var now = _timeProvider.GetUtcNow().UtcDateTime;
            // Both timestamps get the same instant, and ApiBase falls back to the currently
            // configured one when the cloud returns none.
            var state = new ActivationState(
                Key: key,
                TenantId: result.TenantId,
                ApiBase: result.ApiBase ?? _options.ApiBase,
                MachineFingerprint: fingerprint.Value,
                ActivatedAtUtc: now,
                LastValidatedAtUtc: now,
                BuildingFingerprint: result.BuildingFingerprint);

            // Order matters: the file is saved and the cache set before ApplyToOptions.
            // ApplyToOptions reads through LoadState, which would otherwise return the older
            // cached state.
            ActivationStateStore.Save(_statePath, state, _logger);
            _cachedState = state;
            ApplyToOptions();
            _uploadAllowance?.Resume();

            _logger.LogInformation("Activation succeeded for tenant {TenantId}", result.TenantId ?? "<none>");
        }
        else
        {
            // A successful call that forbids uploads is rewritten as a failure, keeping any cloud
            // message and otherwise using the fixed text. Nothing is saved, so an earlier stored
            // activation stays as it was.
            if (result.Success && result.UploadAllowed == false)
            {
                result = result with
                {
                    Success = false,
                    ErrorMessage = result.ErrorMessage ?? "Uploads are not allowed for this machine. Complete activation or contact support.",
                };
            }

            // Uploads pause with the cloud error code, or "validate_failed" when the cloud sent
            // none.
            _uploadAllowance?.Pause(result.ErrorCode ?? "validate_failed");
            _logger.LogWarning("Activation failed: {Error}", result.ErrorMessage);
        }

        return result;
    }

    /// <summary>§12: Startup machine-key validate — gate on <c>upload_allowed</c>.</summary>
    public async Task<ActivationResult> ValidateMachineOnlineAsync(CancellationToken ct)
    {
        var state = LoadState();
        // With no stored key, the cloud is not contacted; a synthetic refusal tells the caller to
        // scan the activation QR.
        if (state == null || !state.IsValid)
        {
            return new ActivationResult(
                Success: false,
                TenantId: null,
                ApiBase: null,
                ErrorMessage: "Not activated")
            {
                UploadAllowed = false,
                Action = "scan_activation_qr",
            };
        }

        var fingerprint = ComputeFingerprint();
        // Uses the stored key but a freshly computed fingerprint, the same pairing ActivateAsync
        // sends.
        var result = await _cloudClient.ValidateAsync(state.Key, fingerprint.Value, ct);

        if (result.Success && result.UploadAllowed != false)
        {
            // Timestamp first, then the building fingerprint, then options. Each step rewrites
            // _cachedState, so later steps build on the earlier updates.
            UpdateLastValidatedUtc(_timeProvider.GetUtcNow().UtcDateTime);
            PersistBuildingFingerprint(result.BuildingFingerprint);
            ApplyToOptions();
            // §13: a successful validation is a reconcile point.
            _uploadAllowance?.Resume();
            _logger.LogInformation("Startup machine validate succeeded");
            return result;
        }

        // Unreachable / 5xx / HTTP failure: leave prior activation intact (offline grace).
        if (result.IsTransportFailure)
        {
            _logger.LogWarning("Startup machine validate transport failure — offline grace applies");
            return result;
        }

        // Logical failure: do NOT clear the stored key; surface the cloud code.
        if (result.Success && result.UploadAllowed == false)
        {
            result = result with
            {
                Success = false,
                ErrorMessage = result.ErrorMessage ?? "Uploads are not allowed for this machine. Complete activation or contact support.",
                UploadAllowed = false,
            };
        }

        // Logical refusals pause uploads but keep the stored key, so a later validate can succeed
        // without re-activation.
        _uploadAllowance?.Pause(result.ErrorCode ?? "validate_failed");
        _logger.LogWarning(
            "Startup machine validate failed: code={ErrorCode} action={Action}",
            result.ErrorCode ?? "<none>",
            result.Action ?? "<none>");
        return result;
    }

    /// <summary>§12: Door Pair gate — same fingerprint/key as activate + last validate; 503 = transport.</summary>
    public async Task<DoorPairGateResult> EvaluateDoorPairGateAsync(CancellationToken ct)
    {
        var state = LoadState();
        if (state == null || !state.IsValid)
        {
            // Positional form: not allowed, no fingerprint, not a transport failure.
            return new DoorPairGateResult(false, null, DoorPairNotActivatedMessage, false);
        }

        // Heal an empty persisted machine fingerprint.
        var machineFp = state.MachineFingerprint;
        // A blank stored fingerprint is replaced with a computed one and saved before the cloud
        // check, so the request never carries an empty machine fingerprint.
        if (string.IsNullOrWhiteSpace(machineFp))
        {
            machineFp = ComputeFingerprint().Value;
            state = state with { MachineFingerprint = machineFp };
            ActivationStateStore.Save(_statePath, state, _logger);
            _cachedState = state;
            ApplyToOptions();
        }

        // Sends the stored key, the machine fingerprint and the stored building fingerprint, which
        // may be null.
        var check = await _cloudClient.CheckActivationAsync(state.Key, machineFp, state.BuildingFingerprint, ct).ConfigureAwait(false);
        if (check.IsTransportFailure)
        {
            _logger.LogWarning("Door Pair check_activation transport failure: {Error}", check.ErrorMessage);

            // Transport failures get their own text and the IsTransportFailure flag; a blank cloud
            // message becomes "Please try again." after the newline.
            return new DoorPairGateResult(
                Allowed: false,
                MachineFingerprint: machineFp,
                DenyMessage: $"Couldn't reach the cloud to verify Door Pair.\n{(string.IsNullOrWhiteSpace(check.ErrorMessage) ? "Please try again." : check.ErrorMessage)}",
                IsTransportFailure: true);
        }

        if (!check.Success)
        {
            _logger.LogWarning("Door Pair check_activation failed: {Error}", check.ErrorMessage);
            return new DoorPairGateResult(
                Allowed: false,
                MachineFingerprint: machineFp,
                DenyMessage: $"Couldn't verify Door Pair readiness.\n{(string.IsNullOrWhiteSpace(check.ErrorMessage) ? "Please try again." : check.ErrorMessage)}",
                IsTransportFailure: false);
        }

        // Runs after any successful check, so a returned building fingerprint is kept even when
        // Door Pair is then denied.
        PersistBuildingFingerprint(check.BuildingFingerprint);
        ApplyToOptions();

        if (!check.IsDoorPairAllowed)
        {
            // The three flags are logged so a denial can be traced to the readiness condition that
            // failed.
            _logger.LogWarning(
                "Door Pair denied by check_activation (fully_activated={Fully} door_pair_ready={Ready} registered={Reg})",
                check.FullyActivated,
                check.DoorPairReady,
                check.MachineRegistered);
            return new DoorPairGateResult(
                Allowed: false,
                MachineFingerprint: machineFp,
                DenyMessage: DoorPairNotActivatedMessage,
                IsTransportFailure: false);
        }

        return new DoorPairGateResult(
            Allowed: true,
            MachineFingerprint: machineFp,
            DenyMessage: null,
            IsTransportFailure: false);
    }

    /// <summary>
    /// Tries a form POST first; on a non-success status, HttpRequestException or
    /// TaskCanceledException it retries as a GET with the same key and debug values. Any other POST
    /// exception returns a transport failure at once without the GET.
    /// </summary>
    public async Task<SerialValidationResult> ValidateSerialAsync(CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("CloudApi");
        var serial = _options.NormalizedSerial.Value;
        var baseUrl = $"{_options.ApiBase}/bridge/validate_serial.php";

        try
        {
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["key"] = serial,
                ["debug"] = "1"
            });

            // A JSON or parse error in the success branch is not one of the two fallback
            // exceptions, so the general catch reports it as a transport failure.
            using var response = await client.PostAsync(baseUrl, content, ct);
            if (response.IsSuccessStatusCode)
            {
                return await ParseValidateSerialResponseAsync(response, ct);
            }

            _logger.LogDebug("validate_serial.php POST returned {Status}; falling back to GET per Bridge48 contract",
                (int)response.StatusCode);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogDebug(ex, "validate_serial.php POST threw wire exception; falling back to GET per Bridge48 contract");
        }
        catch (TaskCanceledException ex)
        {
            // This also covers cancellation through ct, which then falls through to the GET with
            // that same token.
            _logger.LogDebug(ex, "validate_serial.php POST threw wire exception; falling back to GET per Bridge48 contract");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "validate_serial.php POST threw unrecoverable exception");
            return new SerialValidationResult(false, false, false, ex.Message, IsTransportFailure: true);
        }

        try
        {
            // The serial is URL-escaped here because, unlike the form body, it is placed directly
            // in the query string.
            var url = $"{baseUrl}?key={Uri.EscapeDataString(serial)}&debug=1";
            using var response = await client.GetAsync(url, ct);
            // A non-success GET status makes the parser's EnsureSuccessStatusCode throw, which the
            // catch below turns into a transport failure.
            return await ParseValidateSerialResponseAsync(response, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "validate_serial.php GET fallback also failed");
            return new SerialValidationResult(false, false, false, ex.Message, IsTransportFailure: true);
        }
    }

    private static async Task<SerialValidationResult> ParseValidateSerialResponseAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        // Redundant on the POST path, which only parses success responses, but required for the
        // GET fallback, which parses any response.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing property counts as false, but a present non-boolean value makes GetBoolean
        // throw. An error message is set only when ok is false.
        var ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
        var pinSet = root.TryGetProperty("pin_set", out var pinEl) && pinEl.GetBoolean();
        var online = root.TryGetProperty("bridge_online", out var onlineEl) && onlineEl.GetBoolean();
        return new SerialValidationResult(ok, pinSet, online, ok ? null : "Serial validation failed", IsTransportFailure: false);
    }

    public ActivationState? LoadState()
    {
        // A null read leaves the cache null, so every later call retries the file until a state
        // exists.
        if (_cachedState == null)
            _cachedState = ActivationStateStore.TryRead(_statePath, _logger);
        // Healing runs on each read, including cached ones, and may save the file and update
        // options as a side effect.
        return HealMachineFingerprint(_cachedState);
    }

    public void ApplyToOptions()
    {
        var state = LoadState();
        // The key is always copied, while API base and fingerprints are copied only when
        // non-blank. Blank stored values therefore never overwrite configured ones, the same rule
        // ActivationOptionsConfigurator applies.
        if (state == null || !state.IsValid) return;

        _options.BridgeKey = state.Key;
        if (!string.IsNullOrWhiteSpace(state.ApiBase))
        {
            _options.ApiBase = state.ApiBase!;
        }
        if (!string.IsNullOrWhiteSpace(state.MachineFingerprint))
        {
            _options.MachineFingerprint = state.MachineFingerprint!;
        }
        // Reflect persisted building_fingerprint back into CloudClientOptions.
        if (!string.IsNullOrWhiteSpace(state.BuildingFingerprint))
        {
            _options.BuildingFingerprint = state.BuildingFingerprint!;
        }

        // §13.3: the probe must validate the post-activation ApiBase, not the seeded scaffold.
        _connectivityMonitor?.RefreshProbeTarget();
    }

    /// <summary>Re-saves the state with a freshly computed machine fingerprint when it is empty or legacy-truncated.</summary>
    private ActivationState? HealMachineFingerprint(ActivationState? state)
    {
        // Null or key-less states are returned unchanged and never written back.
        if (state == null || !state.IsValid) return state;
        if (!string.IsNullOrWhiteSpace(state.MachineFingerprint) &&
            !MachineFingerprint.IsLegacyTruncated(state.MachineFingerprint))
        {
            return state;
        }

        // Calls ComputeFingerprint directly rather than LoadState, so healing cannot re-enter
        // itself.
        var bridgeFingerprint = ComputeFingerprint().Value;
        var healed = state with { MachineFingerprint = bridgeFingerprint };
        // Save, cache and options are all updated so the next LoadState returns the healed copy
        // without healing again.
        ActivationStateStore.Save(_statePath, healed, _logger);
        _cachedState = healed;
        _options.MachineFingerprint = bridgeFingerprint;
        _logger.LogInformation("Backfilled machine_fingerprint on activation state (was empty or legacy-truncated)");
        return healed;
    }

    /// <summary>
    /// Persist a new building_fingerprint only when it changes. Uses the cached state first
    /// and falls back to reading it from disk.
    /// </summary>
    private void PersistBuildingFingerprint(string? buildingFingerprint)
    {
        // A blank fingerprint from the cloud is ignored, keeping whatever is already stored and
        // configured.
        if (string.IsNullOrWhiteSpace(buildingFingerprint)) return;
        // Reads the cache or the file directly rather than through LoadState, so no fingerprint
        // healing happens here.
        var state = _cachedState ?? ActivationStateStore.TryRead(_statePath, _logger);
        if (state == null)
        {
            // With no stored state there is nothing to save, so only the in-memory options change.
            _options.BuildingFingerprint = buildingFingerprint;
            return;
        }
        // Same value under ordinal comparison: the file is not rewritten, but the options are
        // still synced.
        if (string.Equals(state.BuildingFingerprint, buildingFingerprint, StringComparison.Ordinal))
        {
            _options.BuildingFingerprint = buildingFingerprint;
            return;
        }

        var updated = state with { BuildingFingerprint = buildingFingerprint };
        ActivationStateStore.Save(_statePath, updated, _logger);
        _cachedState = updated;
        _options.BuildingFingerprint = buildingFingerprint!;
    }

    /// <summary>§8: Update LastValidatedAtUtc on successful validation.</summary>
    public void UpdateLastValidatedUtc(DateTime when)
    {
        // Only a null state is skipped; a state with an empty key is still re-saved with the new
        // time.
        var state = LoadState();
        if (state == null) return;
        
        var updated = state with { LastValidatedAtUtc = when };
        ActivationStateStore.Save(_statePath, updated, _logger);
        _cachedState = updated;
    }

    public void ClearState()
    {
        // Deletes the file and blanks the key and fingerprints in options. ApiBase, the
        // connectivity probe and the upload allowance are left as they are.
        ActivationStateStore.Delete(_statePath, _logger);
        _cachedState = null;
        _options.BridgeKey = string.Empty;
        _options.MachineFingerprint = string.Empty;
        _options.BuildingFingerprint = string.Empty;
        _logger.LogWarning("Activation state cleared; re-activation required");
    }

    internal MachineFingerprint ComputeFingerprint()
    {
        // Missing parts become empty strings, so the hash still succeeds, but several machines
        // lacking the same parts can produce equal fingerprints.
        var osDesc = _fingerprintSource.GetOsDescriptor() ?? string.Empty;
        var guid = _fingerprintSource.GetMachineGuid() ?? string.Empty;
        var mac = _fingerprintSource.GetFirstPhysicalMac() ?? string.Empty;

        // The input looks like "os=…;guid=…;mac=…". Any change to its layout or order gives the
        // same machine a different fingerprint.
        return MachineFingerprint.FromSha256Utf8($"os={osDesc};guid={guid};mac={mac}");
    }
}
