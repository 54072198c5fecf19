/*
 * Lets callers take turns through a single-slot SemaphoreSlim gate. PauseAsync claims the one
 * slot, waiting while another caller holds it, and ResumeAsync hands it back, so calls are meant
 * to come in Pause-then-Resume pairs. A Resume with no Pause to match is logged and ignored. After
 * Dispose, both methods return at once without touching the gate.
 */
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning
{
    public sealed class NorvevoWdapiArbitrator : INorvevoWdapiArbitrator, IDisposable
    {
        #region Fields and Properties

        /// <summary>
        /// Initial and maximum count are both one, so a second Release without a Pause in between
        /// throws SemaphoreFullException, which ResumeAsync catches.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly ILogger<NorvevoWdapiArbitrator>? _logger;
        /// <summary>
        /// Changed from 0 to 1 only once, by Interlocked.Exchange in Dispose; Volatile.Read lets
        /// the other methods see the change.
        /// </summary>
        private int _disposed;

        #endregion Fields and Properties

        #region Constructors

        public NorvevoWdapiArbitrator()
        {
        }

        public NorvevoWdapiArbitrator(ILogger<NorvevoWdapiArbitrator> logger)
        {
            _logger = logger;
        }

        #endregion Constructors

        #region Public Methods

        public async Task PauseAsync(CancellationToken ct)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            try
            {
                // If the gate is disposed while this wait is pending, the ObjectDisposedException
                // is swallowed and the method returns quietly.
                await _gate.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public Task ResumeAsync(CancellationToken ct)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return Task.CompletedTask;
            }

            try
            {
                _gate.Release();
            }
            catch (SemaphoreFullException ex)
            {
                _logger?.LogWarning(ex, "NorvevoWdapiArbitrator: duplicate Resume ignored (semaphore already at max count)");
            }
            catch (ObjectDisposedException)
            {
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _gate.Dispose();
        }

        #endregion Public Methods
    }
}
