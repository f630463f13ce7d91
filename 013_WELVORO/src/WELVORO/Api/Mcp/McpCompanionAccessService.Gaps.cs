using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Mcp;

public sealed partial class McpCompanionAccessService
{
    private readonly object syncLock = new();

    /// <param name="configPath">Folder of the connection file and of the access flag; null outside customer mode.</param>
    public McpCompanionAccessService(string? configPath, int listenPort, string? listenHost, ILogger<McpCompanionAccessService> logger)
    {
        this.configPath = configPath;
        this.listenPort = listenPort;
        this.listenHost = listenHost;
        this.logger = logger;
    }
}
