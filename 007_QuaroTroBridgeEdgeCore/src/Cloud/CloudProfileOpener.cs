/*
 * Opens the cloud portal page for one scanned person's profile in an external launcher, trying
 * fallback URLs until one opens. OpenAsync first checks the ID. Unless the bypass reports active,
 * it then runs GatePinAsync. Next it looks the profile up and tries three URLs in order, each
 * through TryLaunch: an auto-login URL, a direct profile URL under the base from
 * BuildCloudSystemBase, and the tenant root. Failures along the way are logged, shown through
 * TryShowAlertAsync, or both, and the caller learns what happened only from the returned
 * PortalOpenResult outcome. A verified PIN with remember set calls Grant on the bypass, so later
 * calls skip the prompt while IsActive returns true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Security;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Reusable "open the cloud customer portal for a given person" flow. Owns the
/// PIN-gate + find_profile + cloud_auto_login + launcher fall-through sequence
/// so different surfaces can re-use it.
/// </summary>
public sealed class CloudProfileOpener
{
	private readonly IAdminPinService _adminPin;
	private readonly ICloudClient _cloud;
	private readonly ICloudProfileLookup _profileLookup;
	private readonly IOptions<CloudClientOptions> _cloudOptions;
	private readonly IUrlLauncher _launcher;
	private readonly IAdminPinBypass _bypass;
	private readonly ILogger<CloudProfileOpener> _logger;

	/// <summary>
	/// Every dependency is required, so a null argument throws ArgumentNullException here and
	/// OpenAsync never has to null-check the fields.
	/// </summary>
	public CloudProfileOpener(
		IAdminPinService adminPin,
		ICloudClient cloud,
		ICloudProfileLookup profileLookup,
		IOptions<CloudClientOptions> cloudOptions,
		IUrlLauncher launcher,
		IAdminPinBypass bypass,
		ILogger<CloudProfileOpener> logger)
	{
		_adminPin = adminPin ?? throw new ArgumentNullException(nameof(adminPin));
		_cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
		_profileLookup = profileLookup ?? throw new ArgumentNullException(nameof(profileLookup));
		_cloudOptions = cloudOptions ?? throw new ArgumentNullException(nameof(cloudOptions));
		_launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
		_bypass = bypass ?? throw new ArgumentNullException(nameof(bypass));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
	}

	/// <summary>
	/// Run the full cloud-profile open flow for a given person. Presents the
	/// PIN prompt (unless the bypass window is active), looks up the cloud profile
	/// by ID, attempts auto-login, and falls back to direct profile / tenant root
	/// if any branch fails.
	///
	/// The caller supplies <paramref name="pinPromptAsync"/> (UI-side PIN
	/// prompt) and <paramref name="showAlertAsync"/> (UI-side modal). Surface
	/// behavior on cancel / denial is surfaced via <see cref="PortalOpenResult.Outcome"/>
	/// so callers can render their own follow-up UI.
	/// </summary>
	public async Task<PortalOpenResult> OpenAsync(
		string idNumber,
		string? displayName,
		Func<CancellationToken, Task<PortalPinPromptResult>> pinPromptAsync,
		Func<string, string, Task>? showAlertAsync,
		CancellationToken ct)
	{
		// Only the prompt delegate is mandatory, and it is required even when the bypass is active
		// and it will not be called; showAlertAsync may be null.
		ArgumentNullException.ThrowIfNull(pinPromptAsync);

		// A null ID is treated as empty. After trimming, an empty ID, "N/A" or "Unknown" in any
		// case (so " n/a " too) aborts before any PIN prompt or network call.
		var cleanedId = (idNumber ?? string.Empty).Trim();
		if (string.IsNullOrEmpty(cleanedId) ||
			cleanedId.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
			cleanedId.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
		{
			_logger.LogInformation("Cloud profile open aborted — scan has no usable ID number (raw={Raw})", idNumber);
			await TryShowAlertAsync(showAlertAsync, "Cloud Profile", "This scan has no ID number on file, so no cloud profile can be opened.").ConfigureAwait(false);
			return new PortalOpenResult(PortalOpenOutcome.Aborted);
		}

		// GatePinAsync returns null only for a verified PIN; any other value is already the final
		// outcome and is returned as is.
		if (!_bypass.IsActive())
		{
			var gate = await GatePinAsync(pinPromptAsync, showAlertAsync, ct).ConfigureAwait(false);
			if (gate is not null)
				return gate;
		}
		else
		{
			_logger.LogInformation("Cloud profile PIN gate skipped: 15-minute bypass window active");
		}

		ProfileResult? profile = null;
		try
		{
			// A thrown lookup, cancellation included, is only logged and leaves profile null. It
			// then ends in the same no-match alert and Aborted outcome as a failed lookup.
			profile = await _profileLookup.FindProfileAsync(cleanedId, ct).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// Log idNumber length, never the value.
			_logger.LogWarning(ex, "find_profile threw for idNumber (length={Len})", cleanedId.Length);
		}

		// A profile counts only if Success is true and ProfileId has non-whitespace text; when
		// displayName is given, it is trimmed into the alert text.
		if (profile is null || !profile.Success || string.IsNullOrWhiteSpace(profile.ProfileId))
		{
			var bodyMismatch = string.IsNullOrWhiteSpace(displayName)
				? "No matching cloud profile was found for this scan."
				: $"No matching cloud profile was found for \"{displayName.Trim()}\".";
			_logger.LogInformation(
				"Cloud profile lookup returned no match (success={Success}, hasId={HasId}, error={Error})",
				profile?.Success ?? false, !string.IsNullOrEmpty(profile?.ProfileId), profile?.ErrorMessage);
			await TryShowAlertAsync(showAlertAsync, "Cloud Profile", bodyMismatch).ConfigureAwait(false);
			return new PortalOpenResult(PortalOpenOutcome.Aborted);
		}

		var profileId = profile.ProfileId!;
		// Both launch branches share this path. The ID is escaped so it stays one query value,
		// e.g. ID "A B" gives "/profile.php?id=A%20B".
		var profilePath = "/profile.php?id=" + Uri.EscapeDataString(profileId);

		AutoLoginResult? auto = null;
		try
		{
			// As with the lookup, a thrown auto-login call (cancellation included) is only logged,
			// leaving auto null so the flow moves on to the direct URLs.
			auto = await _cloud.GetAutoLoginUrlAsync(profilePath, ct).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "cloud_auto_login threw; falling back to direct profile URL");
		}

		if (auto is not null && auto.Success && !string.IsNullOrEmpty(auto.LoginUrl))
		{
			var redirectUrl = auto.LoginUrl!;
			// The redirect parameter is joined with & when the login URL already has a query, else
			// with ?. The whole path is escaped again, so ID 42 gives the suffix
			// redirect=%2Fprofile.php%3Fid%3D42.
			var sep = redirectUrl.Contains('?') ? "&" : "?";
			var target = redirectUrl + sep + "redirect=" + Uri.EscapeDataString(profilePath);
			// A refused or throwing launch falls through to the direct profile URL instead of
			// returning.
			if (TryLaunch(target, "auto_login"))
				return new PortalOpenResult(PortalOpenOutcome.OpenedAutoLogin, target);
			_logger.LogWarning("Cloud profile auto-login URL refused by launcher; attempting direct profile fallback");
		}
		else
		{
			_logger.LogInformation("Cloud profile auto-login not usable (success={Success}, hasUrl={HasUrl}); using direct profile fallback",
				auto?.Success ?? false, !string.IsNullOrEmpty(auto?.LoginUrl));
		}

		var opts = _cloudOptions.Value;
		// An empty base (no ApiBase, or one that reduces to nothing) skips the direct profile
		// branch and goes straight to the tenant root.
		var cloudSystemBase = BuildCloudSystemBase(opts?.ApiBase);

		if (!string.IsNullOrEmpty(cloudSystemBase))
		{
			var directProfileUrl = cloudSystemBase + profilePath;
			if (TryLaunch(directProfileUrl, "direct_profile"))
				return new PortalOpenResult(PortalOpenOutcome.OpenedDashboardFallback, directProfileUrl);
		}

		// The tenant root is tried even when the direct branch was skipped, and it is the last
		// launch attempt before Aborted.
		var tenantRootUrl = TenantPortalUrlResolver.Resolve(opts?.ApiBase);
		if (TryLaunch(tenantRootUrl, "tenant_root"))
			return new PortalOpenResult(PortalOpenOutcome.OpenedTenantRootFallback, tenantRootUrl);

		_logger.LogError("Cloud profile open aborted — no launcher branch succeeded");
		await TryShowAlertAsync(showAlertAsync, "Cloud Profile", "Couldn't open the cloud profile. Contact support if this persists.").ConfigureAwait(false);
		return new PortalOpenResult(PortalOpenOutcome.Aborted);
	}

	/// <summary>
	/// Returns null to let OpenAsync continue, or the outcome that ends the flow. Any exception
	/// from the prompt, cancellation included, becomes PinCancelled with no alert, and a null
	/// prompt result is treated as one with no PIN.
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
			_logger.LogWarning(ex, "Cloud profile PIN prompt threw");
			return new PortalOpenResult(PortalOpenOutcome.PinCancelled);
		}

		// A null or empty PIN counts as the user cancelling and is never sent for verification.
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
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Cloud profile PIN verification threw; treating as service unavailable");
			verification = PinVerificationResult.ServiceUnavailable;
		}

		switch (verification)
		{
			case PinVerificationResult.ServiceUnavailable:
				await TryShowAlertAsync(showAlertAsync, "Server Unavailable",
					"Could not reach the server to verify your PIN. Please check your internet connection and try again.").ConfigureAwait(false);
				return new PortalOpenResult(PortalOpenOutcome.PinVerificationServiceUnavailable);

			case PinVerificationResult.Rejected:
			// Rejected and any unrecognised enum value both end as PinRejected.
			default:
				await TryShowAlertAsync(showAlertAsync, "Access Denied", "Incorrect PIN. Please try again.").ConfigureAwait(false);
				return new PortalOpenResult(PortalOpenOutcome.PinRejected);

			case PinVerificationResult.Verified:
				// The bypass is granted only on Verified with remember set, so a rejected or
				// unavailable verification never extends it.
				if (prompt.RememberForSession)
				{
					_bypass.Grant();
					_logger.LogInformation("Cloud profile PIN verified with Remember checked — 15-minute bypass granted");
				}
				return null; // proceed to lookup
		}
	}

	/// <summary>
	/// Refusal and exceptions both yield false, so OpenAsync can chain branches without try blocks;
	/// the branch name only tags log entries.
	/// </summary>
	private bool TryLaunch(string url, string branch)
	{
		try
		{
			var ok = _launcher.Launch(url);
			if (ok)
				_logger.LogInformation("Cloud profile opened via {Branch}", branch);
			else
				_logger.LogWarning("Cloud profile launcher refused {Branch}", branch);
			return ok;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Cloud profile launcher threw for {Branch}", branch);
			return false;
		}
	}

	/// <summary>
	/// Alerts are best effort. With no delegate nothing is shown, and a throwing delegate is logged
	/// and ignored, so the caller's returned outcome stays the same.
	/// </summary>
	private async Task TryShowAlertAsync(Func<string, string, Task>? showAlertAsync, string title, string body)
	{
		if (showAlertAsync is null) return;
		try { await showAlertAsync(title, body).ConfigureAwait(false); }
		catch (Exception ex) { _logger.LogWarning(ex, "Cloud profile alert delegate threw"); }
	}

	/// <summary>
	/// Trailing slashes are removed, then one trailing "/api" (any case), then any slash left, and
	/// "/cloudSystem" is appended. E.g. "X/api/" and "X" both give "X/cloudSystem". Null,
	/// whitespace, or input such as "/api" that reduces to nothing yields an empty string.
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
