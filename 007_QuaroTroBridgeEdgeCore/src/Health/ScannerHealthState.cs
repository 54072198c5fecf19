/*
 * Holds one health state that threads can read and replace without locking.
 */
namespace QuaroTro.Bridge.Edge.Core.Health
{
    public sealed class ScannerHealthState
    {
        private volatile HealthState _state;

        public HealthState CurrentState
        {
            get => _state;
            set => _state = value;
        }

    }
}
