using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Printing;

/// <summary>
/// Prints HTML through a hidden browser control hosted by a window of the UI thread. Until
/// <see cref="InitializeAsync"/> has run, or where no browser engine is available, printing
/// reports false.
/// </summary>
public abstract class HtmlPrintHost : IChargebackPrintHost
{
    private readonly ILogger _logger;
    private WebBrowser? _browser;

    protected HtmlPrintHost(ILogger logger) => _logger = logger;

    public Task InitializeAsync(Control host)
    {
        if (_browser is null)
        {
            _browser = new WebBrowser { Visible = false, ScriptErrorsSuppressed = true };
            host.Controls.Add(_browser);
        }

        return Task.CompletedTask;
    }

    public Task<bool> PrintHtmlAsync(string html, CancellationToken ct)
    {
        var browser = _browser;
        if (browser is null || browser.IsDisposed)
        {
            return Task.FromResult(false);
        }

        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Run()
        {
            try
            {
                WebBrowserDocumentCompletedEventHandler? onLoaded = null;
                onLoaded = (_, _) =>
                {
                    browser.DocumentCompleted -= onLoaded;
                    browser.Print();
                    tcs.TrySetResult(true);
                };
                browser.DocumentCompleted += onLoaded;
                browser.DocumentText = html;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "HTML print failed");
                tcs.TrySetResult(false);
            }
        }

        if (browser.InvokeRequired)
        {
            browser.BeginInvoke(new Action(Run));
        }
        else
        {
            Run();
        }

        ct.Register(() => tcs.TrySetCanceled());
        return tcs.Task;
    }
}

/// <summary>Prints chargeback evidence sheets.</summary>
public sealed class ChargebackPrintHost : HtmlPrintHost
{
    public ChargebackPrintHost(ILogger<ChargebackPrintHost> logger) : base(logger)
    {
    }
}

/// <summary>Prints visitor badges.</summary>
public sealed class BadgePrintHost : HtmlPrintHost
{
    public BadgePrintHost(ILogger<BadgePrintHost> logger) : base(logger)
    {
    }
}
