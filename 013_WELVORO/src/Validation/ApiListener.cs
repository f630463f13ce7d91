/*
 * Validates device-access API settings and turns them into an HTTPS Kestrel endpoint, and hooks a
 * Windows console control handler to the host lifetime. ShutdownHooks registers at most one
 * handler per process and records it in a static field. ApiListener.Create reads ApiConfiguration
 * and returns the shared Disabled instance when device access is off; otherwise it checks the
 * port, bind address, allowed hosts and certificate before building an enabled listener, which
 * ConfigureKestrel later reads to add one endpoint. PairedDeviceRegistry keeps pairing sessions in
 * a list guarded by _sync, and Revoke removes one and saves the list before cancelling its
 * revocation token.
 */
namespace Validation
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using WELVORO.Core.Configuration;
    using Microsoft.AspNetCore.Server.Kestrel.Core;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;

    internal static partial class ShutdownHooks
    {
        /// <summary>
        /// These values match the Windows console control event codes that a console control
        /// handler receives.
        /// </summary>
        public const uint CtrlCEvent = 0;

        public const uint CtrlBreakEvent = 1;

        public const uint CtrlCloseEvent = 2;

        public const uint CtrlLogOffEvent = 5;

        public const uint CtrlShutdownEvent = 6;

        public const uint Hosting = 256;

        /// <summary>
        /// Holds the delegate given to SetConsoleCtrlHandler so the garbage collector cannot free
        /// it while native code still holds its function pointer; a non-null value also marks that
        /// a handler is already registered.
        /// </summary>
        private static ConsoleCtrlHandler _registeredHandler;

        [DllImport("kernel32.dll", EntryPoint = "SetConsoleCtrlHandler", ExactSpelling = true, SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(nint handler, bool add);

        [DllImport("kernel32.dll", EntryPoint = "GetConsoleCP", ExactSpelling = true)]
        private static extern uint GetConsoleCP();

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern nint GetModuleHandle(string moduleName);

        [DllImport("kernel32.dll", EntryPoint = "GetProcessShutdownParameters", ExactSpelling = true, SetLastError = true)]
        private static extern bool GetProcessShutdownParameters(out uint level, out uint flags);

        [DllImport("kernel32.dll", EntryPoint = "SetProcessShutdownParameters", ExactSpelling = true, SetLastError = true)]
        private static extern bool SetProcessShutdownParameters(uint level, uint flags);

        /// <summary>
        /// Returns true only when a new handler was registered. It returns false on non-Windows
        /// systems, when a handler already exists, or when the native call fails, which is logged
        /// with the last P/Invoke error. A null lifetime or logger throws before any of these
        /// checks.
        /// </summary>
        public static bool RegisterShutdownHook(IHostApplicationLifetime lifetime, ILogger logger, TimeSpan timeout)
        {
            ShutdownContext context = new ShutdownContext();
            context.Lifetime = lifetime;
            context.Logger = logger;
            context.GracePeriod = timeout;
            ArgumentNullException.ThrowIfNull(context.Lifetime, Localization.Messages.cyP());
            ArgumentNullException.ThrowIfNull(context.Logger, Localization.Messages.aV());

            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            if (_registeredHandler != null)
            {
                return false;
            }

            // The handler closes over the context, so the lifetime, logger and grace period reach
            // the native callback through HandleControlEvent.
            ConsoleCtrlHandler handler = new ConsoleCtrlHandler(context.HandleControlEvent);
            if (!SetConsoleCtrlHandler(Marshal.GetFunctionPointerForDelegate(handler), true))
            {
                context.Logger.LogWarning(Localization.Messages.cZg(), Marshal.GetLastPInvokeError());
                return false;
            }

            // Stored only after native registration succeeds, so a failed attempt leaves later
            // calls free to try again.
            _registeredHandler = handler;
            return true;
        }
    }

    internal sealed partial class ApiListener : IDisposable
    {
        private readonly HashSet<string> _allowedHostSet;

        private bool _disposed;

        private readonly bool _enabled;

        private readonly int _port;

        private readonly string _bindAddress;

        private readonly IPAddress _parsedBindAddress;

        /// <summary>
        /// When true the listener binds every interface and _parsedBindAddress may be null.
        /// </summary>
        private readonly bool _listenAnyIp;

        private readonly X509Certificate2 _certificate;

        private readonly IReadOnlyList<string> _allowedHosts;

        private readonly string _serverName;

        private readonly string _fingerprint;

        /// <summary>
        /// A disabled configuration returns before any check, so a disabled section with a bad port
        /// or no certificate is still accepted. An enabled one must pass every check in order, and
        /// the first failure throws InvalidOperationException.
        /// </summary>
        public static ApiListener Create(ApiConfiguration configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration, Localization.Messages.cYH());

            // A missing DeviceAccess section is replaced by a new default instance rather than
            // treated as an error.
            ApiDeviceAccessConfiguration deviceAccess = configuration.DeviceAccess ?? new ApiDeviceAccessConfiguration();

            // Blank or whitespace names fall back to the machine name; others are trimmed, so "
            // kiosk " becomes "kiosk".
            string serverName = string.IsNullOrWhiteSpace(deviceAccess.ServerName)
                ? Environment.MachineName
                : deviceAccess.ServerName.Trim();

            if (!deviceAccess.Enabled)
            {
                return Disabled;
            }

            int port = deviceAccess.Port;
            // Both bounds are inclusive: 1 and 65535 pass, while 0 or 70000 throw.
            bool portOutOfRange = port < 1 || port > 65535;
            if (portOutOfRange)
            {
                throw new InvalidOperationException(Localization.Messages.cZJ());
            }

            // The device port must differ from the main HTTP port, so the two endpoints never
            // share a port.
            if (deviceAccess.Port == configuration.HttpPort)
            {
                throw new InvalidOperationException(Localization.Messages.cZj());
            }

            string bindAddress = SecuredApiListener.From(deviceAccess.BindAddress, Localization.Messages.cZK());
            (IPAddress parsedBindAddress, bool listenAnyIp) = SecuredApiListener.ParseAddress(bindAddress);
            // A parse result with neither the any-address flag nor an IPAddress means the bind
            // address was unusable.
            if (!listenAnyIp && parsedBindAddress == null)
            {
                throw new InvalidOperationException(Localization.Messages.cZk());
            }

            // A null host list is treated as empty, which then fails the non-empty check after
            // normalization.
            List<string> allowedHosts = SecuredApiListener.NormalizeHosts(deviceAccess.AllowedHosts ?? new List<string>());
            if (allowedHosts.Count == 0)
            {
                throw new InvalidOperationException(Localization.Messages.cZL());
            }

            X509Certificate2 certificate = SecuredApiListener.LoadCertificate(deviceAccess.CertificatePath, Localization.Messages.cZl(), deviceAccess.CertificatePasswordFilePath, Localization.Messages.cZM(), allowedHosts, Localization.Messages.cZm());

            return new ApiListener(true, deviceAccess.Port, bindAddress, parsedBindAddress, listenAnyIp, certificate, allowedHosts, serverName);
        }

        /// <summary>
        /// Adds at most one HTTPS listener. Each branch passes binding.ConfigureHttps, so the
        /// endpoint uses the certificate checked below.
        /// </summary>
        public void ConfigureKestrel(KestrelServerOptions options)
        {
            ListenBinding binding = new ListenBinding();
            ArgumentNullException.ThrowIfNull(options, Localization.Messages.lo());

            // A disabled listener adds nothing and leaves options untouched, even without a
            // certificate.
            if (!Enabled)
            {
                return;
            }

            binding.Certificate = Certificate ?? throw new InvalidOperationException(Localization.Messages.cZN());

            if (ListenAnyIp)
            {
                options.ListenAnyIP(Port, binding.ConfigureHttps);
                return;
            }

            // An IPv4-only binding listens on IPAddress.Any at the port instead of the parsed
            // address.
            if (ListensOnIPv4Only)
            {
                options.Listen(IPAddress.Any, Port, binding.ConfigureHttps);
                return;
            }

            // Otherwise the parsed specific address is required; a null address throws rather than
            // binding a default.
            options.Listen(ParsedBindAddress ?? throw new InvalidOperationException(Localization.Messages.cZn()), Port, binding.ConfigureHttps);
        }
    }
}

namespace WELVORO.Api.Security.DeviceAccess
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Init-only properties fix each instance after construction, so a change needs a new instance,
    /// such as one from a with-expression.
    /// </summary>
    public sealed record PairedDevice
    {
        public string Id { get; init; }

        public string Name { get; init; }

        public string TokenHash { get; init; }

        public DateTime PairedAtUtc { get; init; }

        public DateTime? LastSeenAtUtc { get; init; }
    }

    public sealed partial class PairedDeviceRegistry
    {
        public static readonly TimeSpan PairingCodeLifetime = TimeSpan.FromMinutes(5);

        public static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(1);

        public const int MaximumFailedRedeems = 10;

        public const int MaximumOutstandingCodes = 5;

        public const int MaximumDevices = 50;

        /// <summary>
        /// 32 bytes is 256 bits.
        /// </summary>
        private const int TokenSizeBytes = 32;

        private static readonly TimeSpan HousekeepingInterval = TimeSpan.FromHours(1);

        private const string PairingCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        private readonly string _storePath;

        private readonly Func<DateTime> _clock;

        private readonly ILogger<PairedDeviceRegistry> _logger;

        private readonly List<PairingSession> _sessions;

        private byte[] _keyMaterial;

        /// <summary>
        /// Returns true once the device's session is removed and the remaining list is saved.
        /// </summary>
        public bool Revoke(string id)
        {
            // The state object carries the id into the MatchesDevice predicate that FindIndex
            // uses.
            RevocationState state = new RevocationState();
            state.DeviceId = id;
            PairingSession removed;

            lock (_sync)
            {
                int index = _sessions.FindIndex(state.MatchesDevice);
                if (index < 0)
                {
                    // An unknown id returns false without calling SaveDevices().
                    return false;
                }

                // The session is removed before SaveDevices() runs. If SaveDevices() throws, it is reinserted at the
                // same index so the list is unchanged, and the exception propagates.
                removed = _sessions[index];
                _sessions.RemoveAt(index);
                try
                {
                    SaveDevices();
                }
                catch
                {
                    _sessions.Insert(index, removed);
                    throw;
                }
            }

            // Cancellation runs after the lock is released and only once the save has succeeded,
            // so a failed save never cancels the session.
            removed.Revocation.Cancel();
            _logger?.LogInformation(Localization.Messages.cZx(), state.DeviceId);
            return true;
        }
    }
}
