using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Validates the EDGE configuration at startup (v8.5.2).
/// Checks IOptions, file existence, CloudClient readiness, and activation state.
/// Degraded components are reported but do NOT crash the app --
/// the app starts in wait mode and QrTokenHeartbeat will heal the state.
/// </summary>
public sealed class ConfigurationValidator
{
    private readonly CloudClientOptions _cloudOptions;
    private readonly VisionOptions _visionOptions;
    private readonly SessionStorageOptions _storageOptions;
    private readonly ScannerOptions _scannerOptions;
    private readonly ActivationService _activationService;
    // v8.14.59: handheld scanner toggle is runtime-configurable (settings.json),
    // so validation must consult it too — otherwise a tenant that enabled the
    // handheld gets a spurious "No scanners enabled" warning.
    private readonly QuaroTro.Bridge.Edge.Core.Scanning.IHandheldScannerController? _handheldController;
    private readonly ILogger<ConfigurationValidator> _logger;

    public ConfigurationValidator(
        IOptions<CloudClientOptions> cloudOptions,
        IOptions<VisionOptions> visionOptions,
        IOptions<SessionStorageOptions> storageOptions,
        IOptions<ScannerOptions> scannerOptions,
        ActivationService activationService,
        ILogger<ConfigurationValidator> logger,
        QuaroTro.Bridge.Edge.Core.Scanning.IHandheldScannerController? handheldController = null)
    {
        // Options are read once at construction, so later option reloads are not seen by this
        // validator.
        _cloudOptions = cloudOptions.Value;
        _visionOptions = visionOptions.Value;
        _storageOptions = storageOptions.Value;
        _scannerOptions = scannerOptions.Value;
        _activationService = activationService;
        _handheldController = handheldController;
        _logger = logger;
    }

    /// <summary>
    /// Run all startup validation checks. Returns a report; does not throw.
    /// </summary>
    public ConfigurationReport Validate()
    {
        var warnings = new List<string>();
        var errors = new List<string>();

        // Each check only appends to the shared lists and none throws, so all of them run even
        // when an earlier one finds a problem.
        ValidateCloud(warnings, errors);
        ValidateVision(warnings);
        ValidateStorage(warnings);
        ValidateScanner(warnings);

        foreach (var w in warnings)
            _logger.LogWarning("Configuration: {Warning}", w);
        foreach (var e in errors)
            _logger.LogError("Configuration: {Error}", e);

        // Only errors make the report invalid; warnings such as a missing BridgeKey, model path or
        // scanner still leave IsValid true, so the app starts degraded rather than failing.
        bool isValid = errors.Count == 0;
        // Activation state is read separately from IsValid, so a first-run station can be valid
        // and still need activation.
        bool needsActivation = !_activationService.IsActivated;

        _logger.LogInformation(
            "Configuration validation: valid={IsValid}, needsActivation={NeedsActivation}, " +
            "warnings={Warnings}, errors={Errors}",
            isValid, needsActivation, warnings.Count, errors.Count);

        return new ConfigurationReport(isValid, needsActivation, warnings, errors);
    }

    private void ValidateCloud(List<string> warnings, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(_cloudOptions.ApiBase))
        {
            errors.Add("Cloud.ApiBase is not configured");
        }
        else if (!Uri.TryCreate(_cloudOptions.ApiBase, UriKind.Absolute, out _))
        {
            errors.Add($"Cloud.ApiBase is not a valid URL: {_cloudOptions.ApiBase}");
        }

        // BridgeKey and Serial may be empty at first run -- that's OK.
        // Activation completes the provisioning.
        if (string.IsNullOrWhiteSpace(_cloudOptions.BridgeKey))
            warnings.Add("Cloud.BridgeKey is not configured — activation required");

        if (string.IsNullOrWhiteSpace(_cloudOptions.Serial))
            warnings.Add("Cloud.Serial is not configured — activation required");
    }

    private void ValidateVision(List<string> warnings)
    {
        if (_visionOptions.UseNoOp)
        {
            return; // NoOp vision engines need no model files
        }

        // Tesseract TessData
        if (string.IsNullOrWhiteSpace(_visionOptions.TessDataPath))
        {
            warnings.Add("Vision.TessDataPath is empty — Tesseract OCR will fail");
        }
        else if (!Directory.Exists(_visionOptions.TessDataPath))
        {
            warnings.Add($"Vision.TessDataPath directory not found: {_visionOptions.TessDataPath}");
        }

        // YuNet model
        if (string.IsNullOrWhiteSpace(_visionOptions.FaceModelPath))
        {
            warnings.Add("Vision.FaceModelPath is empty — face detection will fail");
        }
        else if (!Directory.Exists(_visionOptions.FaceModelPath))
        {
            warnings.Add($"Vision.FaceModelPath directory not found: {_visionOptions.FaceModelPath}");
        }
    }

    private void ValidateStorage(List<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(_storageOptions.BasePath))
        {
            // Only blankness is checked here; an existing but unwritable path passes.
            warnings.Add("SessionStorage.BasePath is empty — will use {AppDir}/sessions default");
        }
    }

    private void ValidateScanner(List<string> warnings)
    {
        if (_scannerOptions.UseSimulated)
        {
            return; // Simulated scanner needs no devices
        }

        // v8.14.59: consult the effective (runtime-aware) handheld state, not
        // just the first-run appsettings value — otherwise a tenant that turns
        // the handheld on in the UI gets "No scanners enabled".
        bool handheldEnabled = _handheldController?.IsEnabled
                               ?? _scannerOptions.HandheldEnabledOnFirstRun;

        // The warning needs all three sources off; any single enabled scanner suppresses it.
        if (!_scannerOptions.EnableNorvevo && !_scannerOptions.EnableM500 && !handheldEnabled)
        {
            warnings.Add("No scanners enabled (Norvevo, M500 disabled and handheld is off) — the app will not scan");
        }
    }
}

/// <summary>
/// Result of startup configuration validation.
/// </summary>
public sealed record ConfigurationReport(
    bool IsValid,
    bool NeedsActivation,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);
