using QuaroTro.Bridge.Edge.Core.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Orchestrates the "Open Tenant Portal" flow: gate the action behind the
/// tenant admin PIN, then try the three-branch browser fallback chain. The
/// caller injects the UI side-effects (a PIN-prompt callback and an alert
/// presenter) so this class stays UI-free and unit-testable.
/// </summary>
/// <remarks>
/// <para>
/// <b>PIN gating</b>: Every open requires a verified admin PIN unless the
/// bypass window is active. <c>VerifyPinAsync</c> returns a three-state
/// <see cref="PinVerificationResult"/> (Verified / Rejected /
/// ServiceUnavailable); this orchestrator distinguishes "wrong PIN" from
/// "cloud unreachable" with separate copy because the customer-facing fix
/// differs — Rejected: re-check the PIN; ServiceUnavailable: retry once
/// the device has connectivity. Cancelling the prompt OR a mismatched PIN
/// aborts with a customer-facing alert; success falls through to the
/// launcher chain.
/// </para>
/// <para>
/// <b>Fallback chain</b>: (1) the single-use auto-login URL when the edge
/// can mint one, (2) the tenant dashboard URL, (3) the tenant root URL as
/// the last resort. The auto-login branch reads <c>LoginUrl</c> verbatim
/// from the cloud response, so the edge never has to know the onboarding
/// host. Falling back to the dashboard keeps the button working when the
/// cloud cannot hand out an auto-login URL.
/// </para>
/// </remarks>
public sealed class TenantPortalOpener
{
    private readonly IAdminPinService _adminPin;
    private readonly ICloudClient _cloud;
    private readonly IOptions<CloudClientOptions> _cloudOptions;
    private readonly IUrlLauncher _launcher;
    private readonly IAdminPinBypass _bypass;
    private readonly ILogger<TenantPortalOpener> _logger;

    public TenantPortalOpener(
        IAdminPinService adminPin,
        ICloudClient cloud,
        IOptions<CloudClientOptions> cloudOptions,
        IUrlLauncher launcher,
        IAdminPinBypass bypass,
        ILogger<TenantPortalOpener> logger)
    {
        _adminPin = adminPin ?? throw new ArgumentNullException(nameof(adminPin));
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        _cloudOptions = cloudOptions ?? throw new ArgumentNullException(nameof(cloudOptions));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _bypass = bypass ?? throw new ArgumentNullException(nameof(bypass));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Open the tenant portal, prompting for the admin PIN first.
    /// </summary>
    /// <param name="pinPromptAsync">
    /// Awaited callback that returns the PIN plus the operator's
    /// "Remember for this session" choice. Return a result with a null
    /// or empty PIN to cancel.
    /// </param>
    /// <param name="showAlertAsync">
    /// Awaited alert callback. Optional — when null, no popups are
    /// surfaced and the orchestrator just returns a
    /// <see cref="PortalOpenResult"/> the caller can inspect.
    /// </param>
    public async Task<PortalOpenResult> OpenAsync(
        Func<CancellationToken, Task<PortalPinPromptResult>> pinPromptAsync,
        Func<string, string, Task>? showAlertAsync,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pinPromptAsync);

        // The PIN gate runs only when no bypass window is active; a granted bypass skips straight
        // to the launcher branches.
        if (!_bypass.IsActive())
        {
            // ---- Step 1 + 2: prompt then verify ----
            var gate = await GatePinAsync(pinPromptAsync, showAlertAsync, ct).ConfigureAwait(false);
            // A non-null gate result means the prompt was cancelled, rejected or could not be
            // verified, so no URL is ever launched.
            if (gate is not null)
            {
                return gate;
            }
        }
        else
        {
            _logger.LogInformation(
                "Portal PIN gate skipped: 15-minute bypass window active");
        }

        // ---- Step 3: try the freshly-minted auto-login URL ----
        AutoLoginResult? auto = null;
        // Any exception from the auto-login call is logged and treated as "not usable" so the
        // dashboard branch still runs.
        try
        {
            auto = await _cloud.GetAutoLoginUrlAsync(redirect: null, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Defence in depth — a misbehaving client must not strand the
            // operator. Fall through to the dashboard branch.
            _logger.LogWarning(ex,
                "Portal auto-login call threw; falling back to dashboard URL");
        }

        // Both a success flag and a non-empty URL are required; a success with an empty URL falls
        // back like a failure.
        if (auto?.Success == true && !string.IsNullOrEmpty(auto.LoginUrl))
        {
            // The cloud has already built the full onboarding URL. The edge
            // does not split, re-encode, or second-guess the URL; it opens
            // what the cloud handed us.
            var onboardingUrl = auto.LoginUrl;
            // A refused or throwing launch here does not abort; control continues to the dashboard
            // branch.
            if (TryLaunch(onboardingUrl, "auto_login"))
            {
                return new PortalOpenResult(PortalOpenOutcome.OpenedAutoLogin, onboardingUrl);
            }
            _logger.LogWarning(
                "Portal auto-login URL refused by launcher; attempting dashboard fallback");
        }
        else
        {
            _logger.LogInformation(
                "Portal auto-login not usable (success={Success}, hasUrl={HasUrl}); using dashboard fallback",
                auto?.Success ?? false, !string.IsNullOrEmpty(auto?.LoginUrl));
        }

        // ---- Step 4: dashboard URL fallback ----
        var opts = _cloudOptions.Value;
        // The dashboard URL is only attempted when both the API base and bridge key are
        // configured; otherwise the root fallback runs directly.
        if (opts is not null
            && !string.IsNullOrWhiteSpace(opts.ApiBase)
            && !string.IsNullOrWhiteSpace(opts.BridgeKey))
        {
            string dashboardUrl;
            try
            {
                dashboardUrl = BrowserLaunchHelper.BuildDashboardUrl(opts);
            }
            catch (Exception buildEx)
            {
                // Defensive: a bad config row should still resolve to the
                // final tenant-root fallback below.
                _logger.LogWarning(buildEx,
                    "BuildDashboardUrl threw; falling through to tenant root");
                // An empty URL makes the check below skip the launch and reach the tenant-root
                // branch.
                dashboardUrl = string.Empty;
            }

            if (!string.IsNullOrEmpty(dashboardUrl) && TryLaunch(dashboardUrl, "dashboard"))
            {
                return new PortalOpenResult(PortalOpenOutcome.OpenedDashboardFallback, dashboardUrl);
            }
        }

        // ---- Step 5: tenant root fallback (last resort) ----
        var rootUrl = TenantPortalUrlResolver.Resolve(opts?.ApiBase);
        if (TryLaunch(rootUrl, "tenant_root"))
        {
            return new PortalOpenResult(PortalOpenOutcome.OpenedTenantRootFallback, rootUrl);
        }

        _logger.LogError(
            "Portal open aborted — no launcher branch succeeded");

        // The failure alert is shown only after all three branches fail to launch.
        await TryShowAlertAsync(showAlertAsync,
            "Portal",
            "Couldn't open the tenant portal. Contact support if this persists.")
            .ConfigureAwait(false);

        return new PortalOpenResult(PortalOpenOutcome.Aborted, OpenedUrl: null);
    }

    private async Task<PortalOpenResult?> GatePinAsync(
        Func<CancellationToken, Task<PortalPinPromptResult>> pinPromptAsync,
        Func<string, string, Task>? showAlertAsync,
        CancellationToken ct)
    {
        PortalPinPromptResult prompt;
        try
        {
            // A null answer from the callback is normalised to a cancelled prompt rather than
            // throwing.
            var answer = await pinPromptAsync(ct).ConfigureAwait(false);
            prompt = answer ?? new PortalPinPromptResult(null, false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Portal PIN prompt threw");
            // A throwing prompt is reported as a cancel, without an alert.
            return new PortalOpenResult(PortalOpenOutcome.PinCancelled, OpenedUrl: null);
        }

        // Empty submit or null = user cancelled.
        if (string.IsNullOrEmpty(prompt.Pin))
        {
            await TryShowAlertAsync(showAlertAsync,
                "Cancelled",
                "PIN entry was cancelled.")
                .ConfigureAwait(false);
            return new PortalOpenResult(PortalOpenOutcome.PinCancelled, OpenedUrl: null);
        }

        PinVerificationResult verify;
        try
        {
            verify = await _adminPin.VerifyPinAsync(prompt.Pin, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // If verification throws, treat as service-unavailable so the
            // operator still gets a friendly retry copy.
            _logger.LogWarning(ex, "Portal PIN verification threw; treating as service unavailable");
            verify = PinVerificationResult.ServiceUnavailable;
        }

        switch (verify)
        {
            case PinVerificationResult.ServiceUnavailable:
                await TryShowAlertAsync(showAlertAsync,
                    "Server Unavailable",
                    "Could not reach the server to verify your PIN. Please check your internet connection and try again.")
                    .ConfigureAwait(false);
                return new PortalOpenResult(PortalOpenOutcome.PinVerificationServiceUnavailable, OpenedUrl: null);
            case PinVerificationResult.Rejected:
            // Any unrecognised verification value is handled as a rejection, so only Verified
            // reaches the launcher.
            default:
                await TryShowAlertAsync(showAlertAsync,
                    "Access Denied",
                    "Incorrect PIN. Please try again.")
                    .ConfigureAwait(false);
                return new PortalOpenResult(PortalOpenOutcome.PinRejected, OpenedUrl: null);
            case PinVerificationResult.Verified:
                break;
        }

        // Grant the 15-min bypass when the operator opts in via the
        // Remember prompt. The bypass only short-circuits THIS gate; it
        // never skips the launcher branches.
        if (prompt.RememberForSession)
        {
            // The bypass is granted only after a Verified result, never on rejection or
            // cancellation.
            _bypass.Grant();
            _logger.LogInformation(
                "Portal PIN verified with Remember checked — 15-minute bypass granted");
        }
        // Null signals the caller to continue to the launcher chain.
        return null;
    }

    /// <summary>
    /// Returns false instead of throwing, so each branch failure moves to the next branch.
    /// </summary>
    private bool TryLaunch(string url, string branch)
    {
        try
        {
            var accepted = _launcher.Launch(url);
            if (accepted)
            {
                _logger.LogInformation(
                    "Portal opened via {Branch}: {Url}", branch, url);
            }
            else
            {
                _logger.LogWarning(
                    "Portal launcher refused {Branch}: {Url}", branch, url);
            }
            return accepted;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Portal launcher threw for {Branch}: {Url}", branch, url);
            return false;
        }
    }

    private async Task TryShowAlertAsync(
        Func<string, string, Task>? showAlertAsync,
        string title,
        string body)
    {
        // With no alert delegate the outcome is reported only through the returned result.
        if (showAlertAsync is null)
        {
            return;
        }
        try
        {
            await showAlertAsync(title, body).ConfigureAwait(false);
        }
        catch (Exception alertEx)
        {
            // A throwing alert delegate is swallowed so it cannot change the returned outcome.
            _logger.LogWarning(alertEx, "Portal alert delegate threw");
        }
    }
}

/// <summary>
/// Result of the PIN prompt: the entered PIN plus whether the operator
/// asked to skip the prompt for the next 15 minutes.
/// </summary>
public sealed record PortalPinPromptResult(string? Pin, bool RememberForSession);

/// <summary>
/// Outcome from <see cref="TenantPortalOpener.OpenAsync"/>. The
/// <paramref name="Outcome"/> distinguishes every meaningful branch so
/// the caller (and tests) can react without re-deriving the verdict.
/// </summary>
public sealed record PortalOpenResult(PortalOpenOutcome Outcome, string? OpenedUrl = null);
