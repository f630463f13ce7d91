/*
 * Immutable snapshot of a broker credential's state: its provider and profile, whether a key and
 * secret exist, where it came from, its revision, and its endpoint details, set through object
 * initializers.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Core.Security
{
    public sealed record BrokerCredentialStatus
    {
        /// <summary>
        /// Defaults text to empty and Source to "None", so an unset status carries no null strings;
        /// Endpoint gets no default and stays null.
        /// </summary>
        public BrokerCredentialStatus()
        {
            Provider = string.Empty;
            Profile = string.Empty;
            Source = "None";
            Storage = string.Empty;
            AppliesTo = string.Empty;
            TransportOrigins = Array.Empty<string>();
        }

        public string Provider { get; init; }
        public string Profile { get; init; }
        public bool Configured { get; init; }
        public bool HasApiKey { get; init; }
        public bool HasApiSecret { get; init; }
        public bool Stored { get; init; }
        public bool Disabled { get; init; }
        public bool ExternalOverride { get; init; }
        public string Source { get; init; }
        public long Revision { get; init; }
        public DateTime? UpdatedAtUtc { get; init; }
        public string Storage { get; init; }
        public string AppliesTo { get; init; }
        public string Endpoint { get; init; }
        public bool? IsDemo { get; init; }
        public IReadOnlyList<string> TransportOrigins { get; init; }
    }
}
