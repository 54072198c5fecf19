using QuaroTro.Bridge.Edge.Core.Identity;

namespace QuaroTro.Bridge.Edge.Core.Decision
{
    public static partial class IdentityLessScanPolicy
    {
        /// <summary>
        /// True when the data names a person well enough to look them up: an ID number, or a
        /// surname together with a date of birth.
        /// </summary>
        public static bool HasResolvableIdentity(ExtractedBarcodeData? data)
            => data is not null
               && (!string.IsNullOrWhiteSpace(data.IdNumber)
                   || (!string.IsNullOrWhiteSpace(data.LastName) && data.DateOfBirth is not null));
    }
}
