using System;

namespace Zalrevik.License
{
    /// <summary>One entitlement of the signed-in account, as the server lists it.</summary>
    public sealed class LicenseSummary
    {
        public string ProductCode { get; internal set; }
        public string ProductName { get; internal set; }
        public string Status { get; internal set; }
        /// <summary>Status "active" and not past ExpiresAt.</summary>
        public bool IsActive { get; internal set; }
        public bool IsPerpetual { get; internal set; }
        public DateTimeOffset? ExpiresAt { get; internal set; }
    }
}
