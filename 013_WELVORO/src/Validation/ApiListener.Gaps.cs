namespace Validation
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Server.Kestrel.Core;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;

    /// <summary>A Windows console control handler: the event code in, true when handled.</summary>
    internal delegate bool ConsoleCtrlHandler(uint ctrlType);

    internal static partial class ShutdownHooks
    {
        /// <summary>What the start logs after registering: the handler in place, or none.</summary>
        public static string Describe()
            => _registeredHandler is null ? "none" : "console control handler";

        /// <summary>The lifetime, logger and grace period that one registered handler acts on.</summary>
        private sealed class ShutdownContext
        {
            public IHostApplicationLifetime Lifetime = null!;
            public ILogger Logger = null!;
            public TimeSpan GracePeriod;

            /// <summary>
            /// Every console event stops the application. A close, log-off or shutdown event also
            /// waits for the stop to finish, at most the grace period, because Windows ends the
            /// process when the handler returns.
            /// </summary>
            public bool HandleControlEvent(uint ctrlType)
            {
                Logger.LogInformation("Console control event {CtrlType}: stopping the application.", ctrlType);
                Lifetime.StopApplication();
                if (ctrlType is CtrlCloseEvent or CtrlLogOffEvent or CtrlShutdownEvent)
                    Lifetime.ApplicationStopped.WaitHandle.WaitOne(GracePeriod);
                return true;
            }
        }
    }

    internal sealed partial class ApiListener
    {
        /// <summary>The listener when device access is off: it binds nothing and registers no request.</summary>
        public static readonly ApiListener Disabled = new(false, 0, string.Empty, null, false, null, Array.Empty<string>(), string.Empty);

        private ApiListener(
            bool enabled,
            int port,
            string bindAddress,
            IPAddress? parsedBindAddress,
            bool listenAnyIp,
            X509Certificate2? certificate,
            IReadOnlyList<string> allowedHosts,
            string serverName)
        {
            _enabled = enabled;
            _port = port;
            _bindAddress = bindAddress;
            _parsedBindAddress = parsedBindAddress!;
            _listenAnyIp = listenAnyIp;
            _certificate = certificate!;
            _allowedHosts = allowedHosts;
            _allowedHostSet = new HashSet<string>(allowedHosts, StringComparer.OrdinalIgnoreCase);
            _serverName = serverName;
            // The certificate's SHA-256 thumbprint, which a device pins when it pairs.
            _fingerprint = certificate is null ? string.Empty : certificate.GetCertHashString(HashAlgorithmName.SHA256);
        }

        public bool Enabled => _enabled;

        public int Port => _port;

        public X509Certificate2? Certificate => _certificate;

        public bool ListenAnyIp => _listenAnyIp;

        public IPAddress? ParsedBindAddress => _parsedBindAddress;

        /// <summary>A bind address of the IPv4 wildcard, which binds every IPv4 interface only.</summary>
        public bool ListensOnIPv4Only => IPAddress.Any.Equals(_parsedBindAddress);

        public string ServerName => _serverName;

        public string Fingerprint => _fingerprint;

        /// <summary>The request arrived on the device-access port.</summary>
        public bool IsRegistered(HttpContext context)
            => _enabled && context.Connection.LocalPort == _port;

        /// <summary>The host names a device may use, ignoring case.</summary>
        public bool IsAllowedHost(HostString host)
            => _allowedHostSet.Contains(host.Host);

        /// <summary>The request came through device access, where the desktop-only header is refused.</summary>
        public bool IsDeviceAccessRequest(HttpContext context) => IsRegistered(context);

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _certificate?.Dispose();
        }

        /// <summary>The certificate that a device-access endpoint serves HTTPS with.</summary>
        private sealed class ListenBinding
        {
            public X509Certificate2 Certificate = null!;

            public void ConfigureHttps(ListenOptions listenOptions) => listenOptions.UseHttps(Certificate);
        }
    }
}

namespace WELVORO.Api.Security.DeviceAccess
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using Microsoft.Extensions.Logging;

    public sealed partial class PairedDeviceRegistry
    {
        private readonly object _sync = new();

        /// <summary>Loads the paired devices saved at the store path; a missing store is an empty registry.</summary>
        public PairedDeviceRegistry(string storePath, ILogger<PairedDeviceRegistry> logger, Func<DateTime>? clock = null)
        {
            _storePath = storePath;
            _logger = logger;
            _clock = clock ?? (() => DateTime.UtcNow);
            _sessions = new List<PairingSession>();
            _keyMaterial = Array.Empty<byte>();
            if (File.Exists(storePath))
            {
                var devices = JsonSerializer.Deserialize<List<PairedDevice>>(File.ReadAllText(storePath), JsonOptions) ?? new List<PairedDevice>();
                _sessions.AddRange(devices.Select(device => new PairingSession(device)));
            }
        }

        /// <summary>The paired devices, in pairing order.</summary>
        public IReadOnlyList<PairedDevice> List()
        {
            lock (_sync)
                return _sessions.Select(session => session.Device).ToList();
        }

        /// <summary>Writes the devices to the store through a temporary file, so a failed write leaves the old store.</summary>
        private void SaveDevices()
        {
            string? folder = Path.GetDirectoryName(Path.GetFullPath(_storePath));
            if (folder is not null)
                Directory.CreateDirectory(folder);
            string temporary = _storePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(_sessions.Select(session => session.Device).ToList(), JsonOptions));
            File.Move(temporary, _storePath, overwrite: true);
        }

        /// <summary>One paired device and the token source that ends its open requests when it is revoked.</summary>
        private sealed class PairingSession(PairedDevice device)
        {
            public PairedDevice Device { get; } = device;

            public System.Threading.CancellationTokenSource Revocation { get; } = new();
        }

        private sealed class RevocationState
        {
            public string DeviceId = null!;

            public bool MatchesDevice(PairingSession session) => string.Equals(session.Device.Id, DeviceId, StringComparison.Ordinal);
        }
    }
}
