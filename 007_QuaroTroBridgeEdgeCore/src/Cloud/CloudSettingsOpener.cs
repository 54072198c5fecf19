/*
 * Opens the cloud settings page in an external launcher after the same admin PIN gate the profile
 * opener uses. OpenAsync runs GatePinAsync unless the bypass is active. It then asks the cloud
 * client for an auto-login URL aimed at SettingsPath. If that fails, it falls back to the settings
 * page under the base from BuildCloudSystemBase and finally to the tenant root, trying each
 * through TryLaunch. No person or profile lookup is involved, so the flow starts directly at the
 * PIN gate. The caller gets the result only as a PortalOpenResult, with alerts sent through the
 * optional delegate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Security;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Cloud Settings portal handoff for Admin. This mirrors the cloud
/// customer portal opener but always targets /cloudSystem/settings.php.
/// </summary>
public sealed class CloudSettingsOpener
{
	/// <summary>
	/// The same path is passed to auto-login, escaped into the redirect parameter, and appended to
	/// the cloudSystem base for the direct fallback.
	/// </summary>
	internal const string SettingsPath = "/settings.php";

	private readonly IAdminPinService _adminPin;
	private readonly ICloudClient _cloud;
	private readonly IOptions<CloudClientOptions> _cloudOptions;
	private readonly IUrlLauncher _launcher;
	private readonly IAdminPinBypass _bypass;
	private readonly ILogger<CloudSettingsOpener> _logger;

	/// <summary>
	/// Every dependency is required; a null argument throws ArgumentNullException at construction.
	/// </summary>
	public CloudSettingsOpener(
		IAdminPinService adminPin,
		ICloudClient cloud,
		IOptions<CloudClientOptions> cloudOptions,
		IUrlLauncher launcher,
		IAdminPinBypass bypass,
		ILogger<CloudSettingsOpener> logger)
	{
		_adminPin = adminPin ?? throw new ArgumentNullException(nameof(adminPin));
		_cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
		_cloudOptions = cloudOptions ?? throw new ArgumentNullException(nameof(cloudOptions));
		_launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
		_bypass = bypass ?? throw new ArgumentNullException(nameof(bypass));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
	}

	public async Task<PortalOpenResult> OpenAsync(
		Func<CancellationToken, Task<PortalPinPromptResult>> pinPromptAsync,
		Func<string, string, Task>? showAlertAsync,
		CancellationToken ct)
	{
		// The prompt delegate is required even when the bypass is active; showAlertAsync may be
		// null, which silences all alerts.
		ArgumentNullException.ThrowIfNull(pinPromptAsync);

		if (!_bypass.IsActive())
		{
			// A non-null gate result is the final outcome; null means the PIN was verified.
			var gate = await GatePinAsync(pinPromptAsync, showAlertAsync, ct).ConfigureAwait(false);
			if (gate is not null)
				return gate;
		}
		else
		{
			_logger.LogInformation("Cloud settings PIN gate skipped: 15-minute bypass window active");
		}

		AutoLoginResult? auto = null;
		try
		{
			// A thrown call, cancellation included, is only logged and leaves auto null, so the
			// direct settings URL is tried next.
			auto = await _cloud.GetAutoLoginUrlAsync(SettingsPath, ct).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "cloud_auto_login threw; falling back to direct settings URL");
		}

		if (auto is not null && auto.Success && !string.IsNullOrEmpty(auto.LoginUrl))
		{
			var redirectUrl = auto.LoginUrl!;
			var sep = redirectUrl.Contains('?') ? "&" : "?";
			// E.g. a login URL without a query gets "?redirect=%2Fsettings.php", and one with a
			// query gets "&redirect=%2Fsettings.php".
			var target = redirectUrl + sep + "redirect=" + Uri.EscapeDataString(SettingsPath);
			if (TryLaunch(target, "auto_login"))
				return new PortalOpenResult(PortalOpenOutcome.OpenedAutoLogin, target);
			_logger.LogWarning("Cloud settings auto-login URL refused by launcher; attempting direct settings fallback");
		}
		else
		{
			_logger.LogInformation("Cloud settings auto-login not usable (success={Success}, hasUrl={HasUrl}); using direct settings fallback",
				auto?.Success ?? false, !string.IsNullOrEmpty(auto?.LoginUrl));
		}

		var opts = _cloudOptions.Value;
		var cloudSystemBase = BuildCloudSystemBase(opts?.ApiBase);

		if (!string.IsNullOrEmpty(cloudSystemBase))
		{
			var directSettingsUrl = cloudSystemBase + SettingsPath;
			// Success here reports OpenedDashboardFallback, the same outcome the profile opener
			// uses for its direct URL.
			if (TryLaunch(directSettingsUrl, "direct_settings"))
				return new PortalOpenResult(PortalOpenOutcome.OpenedDashboardFallback, directSettingsUrl);
		}

		// Tried even when no base could be built; failure here is the last step before the Aborted
		// alert.
		var tenantRootUrl = TenantPortalUrlResolver.Resolve(opts?.ApiBase);
		if (TryLaunch(tenantRootUrl, "tenant_root"))
			return new PortalOpenResult(PortalOpenOutcome.OpenedTenantRootFallback, tenantRootUrl);

		_logger.LogError("Cloud settings open aborted - no launcher branch succeeded");
		await TryShowAlertAsync(showAlertAsync, "Cloud Settings", "Couldn't open the cloud settings page. Contact support if this persists.").ConfigureAwait(false);
		return new PortalOpenResult(PortalOpenOutcome.Aborted);
	}

	/// <summary>
	/// Null means verified. A throwing prompt gives PinCancelled with no alert, and an empty PIN
	/// gives PinCancelled with an alert.
	/// </summary>
	private async Task<PortalOpenResult?> GatePinAsync(
		Func<CancellationToken, Task<PortalPinPromptResult>> pinPromptAsync,
		Func<string, string, Task>? showAlertAsync,
		CancellationToken ct)
	{
		PortalPinPromptResult prompt;
		try
		{
			var result = await pinPromptAsync(ct).ConfigureAwait(false);
			prompt = result ?? new PortalPinPromptResult(null, false);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Cloud settings PIN prompt threw");
			return new PortalOpenResult(PortalOpenOutcome.PinCancelled);
		}

		if (string.IsNullOrEmpty(prompt.Pin))
		{
			await TryShowAlertAsync(showAlertAsync, "Cancelled", "PIN entry was cancelled.").ConfigureAwait(false);
			return new PortalOpenResult(PortalOpenOutcome.PinCancelled);
		}

		PinVerificationResult verification;
		try
		{
			verification = await _adminPin.VerifyPinAsync(prompt.Pin, ct).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			// Only cancellation of ct propagates; any other verification failure becomes
			// ServiceUnavailable.
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Cloud settings PIN verification threw; treating as service unavailable");
			verification = PinVerificationResult.ServiceUnavailable;
		}

		switch (verification)
		{
			case PinVerificationResult.ServiceUnavailable:
				await TryShowAlertAsync(showAlertAsync, "Server Unavailable",
					"Could not reach the server to verify your PIN. Please check your internet connection and try again.").ConfigureAwait(false);
				return new PortalOpenResult(PortalOpenOutcome.PinVerificationServiceUnavailable);

			case PinVerificationResult.Rejected:
			// Any unrecognised enum value is handled like Rejected.
			default:
				await TryShowAlertAsync(showAlertAsync, "Access Denied", "Incorrect PIN. Please try again.").ConfigureAwait(false);
				return new PortalOpenResult(PortalOpenOutcome.PinRejected);

			case PinVerificationResult.Verified:
				// The bypass is extended only on Verified with remember set.
				if (prompt.RememberForSession)
				{
					_bypass.Grant();
					_logger.LogInformation("Cloud settings PIN verified with Remember checked - 15-minute bypass granted");
				}
				return null;
		}
	}

	/// <summary>
	/// Refusal and exceptions both yield false, letting OpenAsync fall through to the next branch.
	/// </summary>
	private bool TryLaunch(string url, string branch)
	{
		try
		{
			var ok = _launcher.Launch(url);
			if (ok)
				_logger.LogInformation("Cloud settings opened via {Branch}", branch);
			else
				_logger.LogWarning("Cloud settings launcher refused {Branch}", branch);
			return ok;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Cloud settings launcher threw for {Branch}", branch);
			return false;
		}
	}

	/// <summary>
	/// Best effort: nothing happens without a delegate, and a throwing delegate is only logged.
	/// </summary>
	private async Task TryShowAlertAsync(Func<string, string, Task>? showAlertAsync, string title, string body)
	{
		if (showAlertAsync is null) return;
		try { await showAlertAsync(title, body).ConfigureAwait(false); }
		catch (Exception ex) { _logger.LogWarning(ex, "Cloud settings alert delegate threw"); }
	}

	/// <summary>
	/// Same derivation as the profile opener: "X/api/" becomes "X/cloudSystem", and an empty result
	/// skips the direct settings branch.
	/// </summary>
	private static string BuildCloudSystemBase(string? apiBase)
	{
		if (string.IsNullOrWhiteSpace(apiBase)) return string.Empty;
		var baseUrl = apiBase.TrimEnd('/');
		if (baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase)) baseUrl = baseUrl[..^"/api".Length];
		baseUrl = baseUrl.TrimEnd('/');
		if (string.IsNullOrWhiteSpace(baseUrl)) return string.Empty;
		return baseUrl + "/cloudSystem";
	}
}
