using OpenIddict.Abstractions;
using Quartz;

namespace Dalrazo.OpenId.OpenIddict.Quartz
{
    /// <summary>
    /// Options for session pruning. By default pruning is on and keeps invalid or expired sessions
    /// for at least 14 days.
    /// </summary>
    public sealed class OpenIdQuartzOptions
    {
        /// <summary>
        /// Get or set a boolean indicating whether expired entries shouldn't be deleted.
        /// This property is <see langword="false"/> by default.
        /// </summary>
        public bool DisableSessionPruning { get; set; } = false;

        /// <summary>
        /// Get or sets a <see cref="TimeSpan"/> indicating the minimum retention
        /// period for invalid and expired sessions before they are removed from the database.
        /// The default value is 14 days.
        /// </summary>
        public TimeSpan MinimumSessionLifespan { get; set; } = TimeSpan.FromDays(14);
    }
}
