using System;

namespace Zalrevik.License
{
    /// <summary>The licence of one product on this device, as read from the cache.</summary>
    public sealed class Entitlement
    {
        public static readonly Entitlement NotLicensed = new Entitlement(false, false, null, TimeSpan.Zero);

        internal Entitlement(bool licensed, bool perpetual, DateTimeOffset? expiresAt, TimeSpan offlineTimeLeft)
        {
            Licensed = licensed;
            Perpetual = perpetual;
            ExpiresAt = expiresAt;
            OfflineTimeLeft = offlineTimeLeft;
        }

        public bool Licensed { get; }
        public bool Perpetual { get; }
        public DateTimeOffset? ExpiresAt { get; }
        /// <summary>How long the licence keeps working without reaching the server.</summary>
        public TimeSpan OfflineTimeLeft { get; }
    }
}
