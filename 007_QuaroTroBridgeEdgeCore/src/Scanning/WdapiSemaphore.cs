/*
 * Wraps a one-slot SemaphoreSlim so that one caller at a time holds the Wdapi gate. Wait and
 * WaitAsync return false if the timeout runs out first.
 */
namespace QuaroTro.Bridge.Edge.Core.Scanning
{
    public sealed class WdapiSemaphore : IDisposable
    {
        #region Fields and Properties

        private readonly SemaphoreSlim _semaphore = new(1, 1);

        #endregion Fields and Properties

        #region Public Methods

        public bool Wait(int timeoutMs)
        {
            return _semaphore.Wait(timeoutMs);
        }

        public Task<bool> WaitAsync(int timeoutMs, CancellationToken ct = default)
        {
            return _semaphore.WaitAsync(timeoutMs, ct);
        }

        /// <summary>
        /// Only a caller that got true back should call this; releasing a slot that is already free
        /// throws SemaphoreFullException.
        /// </summary>
        public void Release()
        {
            _semaphore.Release();
        }

        public void Dispose()
        {
            _semaphore.Dispose();
        }

        #endregion Public Methods
    }
}
