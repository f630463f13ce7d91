/*
 * Defines the JSON shape of a credential store. The store is a versioned document whose Entries
 * list holds CredentialEntry records. Each record carries a provider, profile, API key and secret,
 * endpoints, flags and migration details. Serialization goes through the public properties.
 * Because Version and Entries are marked JsonRequired, deserialization fails if either is missing
 * from the input instead of falling back to the field defaults.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace WELVORO.Core.Security
{
    internal sealed class CredentialStoreDocument
    {
        /// <summary>
        /// JsonRequired only checks that the key is present in the input. The backing default of 1
        /// therefore applies to documents built in code, not to deserialized ones missing the key,
        /// which throw.
        /// </summary>
        [JsonRequired]
        public int Version
        {
            get
            {
                return this.version;
            }
            set
            {
                this.version = value;
            }
        }

        /// <summary>
        /// The setter stores the given list reference as is, so assigning here replaces the default
        /// empty list without copying.
        /// </summary>
        [JsonRequired]
        public List<CredentialEntry> Entries
        {
            get
            {
                return entries;
            }
            set
            {
                entries = value;
            }
        }

        private int version = 1;
        private List<CredentialEntry> entries = new List<CredentialEntry>();
    }
    internal sealed class CredentialEntry
    {
        public string Provider
        {
            get
            {
                return this.provider;
            }
            set
            {
                this.provider = value;
            }
        }

        public string Profile
        {
            get
            {
                return this.profile;
            }
            set
            {
                this.profile = value;
            }
        }

        /// <summary>
        /// Revision and UpdatedAtUtc are not required, so a missing key leaves them at 0 and
        /// DateTime.MinValue.
        /// </summary>
        public long Revision
        {
            get
            {
                return revision;
            }
            set
            {
                revision = value;
            }
        }

        public DateTime UpdatedAtUtc
        {
            get
            {
                return updatedAtUtc;
            }
            set
            {
                updatedAtUtc = value;
            }
        }

        public bool Disabled
        {
            get
            {
                return disabled;
            }
            set
            {
                disabled = value;
            }
        }

        public string ApiKey
        {
            get
            {
                return this.apiKey;
            }
            set
            {
                this.apiKey = value;
            }
        }

        public string ApiSecret
        {
            get
            {
                return this.apiSecret;
            }
            set
            {
                this.apiSecret = value;
            }
        }

        public List<string> Endpoints
        {
            get
            {
                return endpoints;
            }
            set
            {
                endpoints = value;
            }
        }

        /// <summary>
        /// Nullable, so an entry without this flag stays null instead of reading as false.
        /// </summary>
        public bool? IsDemo
        {
            get
            {
                return isDemo;
            }
            set
            {
                isDemo = value;
            }
        }

        public string MigrationSource
        {
            get
            {
                return this.migrationSource;
            }
            set
            {
                this.migrationSource = value;
            }
        }

        public List<string> TransportOrigins
        {
            get
            {
                return transportOrigins;
            }
            set
            {
                transportOrigins = value;
            }
        }

        /// <summary>
        /// Provider and Profile start from a StringTable value, while ApiKey, ApiSecret and
        /// MigrationSource start as null.
        /// </summary>
        private string provider = WELVORO.Core.Resources.StringTable.Cl();
        private string profile = WELVORO.Core.Resources.StringTable.Cl();
        private long revision;
        private DateTime updatedAtUtc;
        private bool disabled;
        private string apiKey;
        private string apiSecret;
        private List<string> endpoints = new List<string>();
        private bool? isDemo;
        private string migrationSource;
        /// <summary>
        /// Unlike Endpoints, this list defaults to null, so readers must check it before
        /// enumerating.
        /// </summary>
        private List<string> transportOrigins;
    }
}
