namespace QuaroTro.Bridge.Edge.Core.Security;

/// <summary>In-memory 15-minute admin PIN bypass window; it ends with the process.</summary>
public sealed class AdminPinBypass : IAdminPinBypass
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

    private readonly TimeProvider _timeProvider;
    private readonly object _lock = new();
    private DateTimeOffset? _expiresAt;

    public AdminPinBypass()
        : this(TimeProvider.System)
    {
    }

    /// <summary>
    /// An injected TimeProvider lets the window be checked against a controlled clock.
    /// </summary>
    public AdminPinBypass(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public bool IsActive()
    {
        lock (_lock)
        {
            // The check is strict, so the bypass is already off at the expiry instant. It is never
            // on before the first Grant.
            return _expiresAt is { } expires && _timeProvider.GetUtcNow() < expires;
        }
    }

    public void Grant()
    {
        lock (_lock)
        {
            // A second Grant restarts the full window from now. A grant at 10:00 and another at
            // 10:10 end at 10:25.
            _expiresAt = _timeProvider.GetUtcNow() + Window;
        }
    }
}
