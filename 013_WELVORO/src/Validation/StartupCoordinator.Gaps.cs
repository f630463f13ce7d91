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

    /// <summary>Removes this process's connection file.</summary>
    public static void RevokeCompanionAccess(string dataRoot) =>
        LocalApiConnectionFile.DeleteIfOwnedBy(Path.Combine(dataRoot, LocalApiConnectionFile.FileName), Environment.ProcessId);
}
