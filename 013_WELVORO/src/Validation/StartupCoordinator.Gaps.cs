using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Security;

namespace Validation;

internal sealed partial class StartupCoordinator
{
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _aliveTimer?.Dispose();
        _stream?.Dispose();
    }

    /// <summary>Name of the stop signal of the companion process with this id.</summary>
    private static string StopEventName(int processId) => $"WELVORO-STARTUP-stop-{processId}";

    /// <summary>Records in <see cref="CompanionAccessFileName"/> whether companion access is granted.</summary>
    public static void SetCompanionAccess(string dataRoot, bool enabled) =>
        OwnerOnlyAtomicFile.WriteAllText(Path.Combine(dataRoot, CompanionAccessFileName),
            JsonSerializer.Serialize(new Dictionary<string, bool> { ["companion_profile"] = enabled }));

    /// <summary>Writes the connection file for the loopback listener at host:port, with a fresh bearer token.</summary>
    public static void PublishConnectionFile(string dataRoot, int port, string host, ILogger logger)
    {
        var path = Path.Combine(dataRoot, LocalApiConnectionFile.FileName);
        var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(BearerTokenFile.MinimumDecodedBytes));
        LocalApiConnectionFile.Write(path, new LocalApiConnection(new UriBuilder(Uri.UriSchemeHttp, host, port).Uri, token, Environment.ProcessId));
        logger.LogInformation("MCP companion connection file published at {Path}", path);
    }

    /// <summary>How long a stop may take before the process ends (the shutdown hook waits this long).</summary>
    public static readonly TimeSpan ShutdownGracePeriod = TimeSpan.FromSeconds(30);

    /// <summary>The bearer token that this start publishes with its endpoint; drawn by <see cref="Initialize"/>.</summary>
    public string? AccessToken { get; private set; }

    /// <summary>Draws this start's access token, once.</summary>
    public void Initialize() =>
        AccessToken ??= Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(BearerTokenFile.MinimumDecodedBytes));

    /// <summary>Writes the customer's connection file for the listener at host:port with the given token.</summary>
    public static void PublishEndpoint(string host, int port, string? accessToken, ILogger logger)
    {
        var path = LocalApiConnectionFile.DefaultCustomerPath();
        LocalApiConnectionFile.Write(path, new LocalApiConnection(new UriBuilder(Uri.UriSchemeHttp, host, port).Uri, accessToken!, Environment.ProcessId));
        logger.LogInformation("API endpoint published at {Path}", path);
    }

    /// <summary>Removes this process's connection file.</summary>
    public static void RevokeCompanionAccess(string dataRoot) =>
        LocalApiConnectionFile.DeleteIfOwnedBy(Path.Combine(dataRoot, LocalApiConnectionFile.FileName), Environment.ProcessId);
}
