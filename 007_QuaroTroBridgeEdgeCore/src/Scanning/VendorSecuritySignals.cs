/*
 * Turns a vendor's integer security flags into booleans: bit 0 means the IR check failed and bit 1
 * means the UV check failed.
 */
namespace QuaroTro.Bridge.Edge.Core.Scanning
{
    public sealed record VendorSecuritySignals(
        int Raw,
        bool IrCheckFailed,
        bool UvCheckFailed)
    {
        #region Properties

        public bool AnyCheckFailed => IrCheckFailed || UvCheckFailed;

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// For example, raw 3 sets both failures, while raw 4 sets neither, though Raw still keeps
        /// the 4.
        /// </summary>
        public static VendorSecuritySignals FromRaw(int raw) =>
            new(raw, (raw & 0x1) != 0, (raw & 0x2) != 0);

        #endregion Public Methods
    }
}
