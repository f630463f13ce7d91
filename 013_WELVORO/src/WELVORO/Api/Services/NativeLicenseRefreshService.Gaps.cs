/*
 * Stores the licence client, the WebSocket handler held as _licensingNotices and the logger, which
 * the rest of NativeLicenseRefreshService works with.
 */
using Microsoft.Extensions.Logging;
using WELVORO.Licensing.Client;

namespace WELVORO.Api.Services;

public sealed partial class NativeLicenseRefreshService
{
    private readonly NativeLicenseService _client;
    private readonly WebSocketHandler _licensingNotices;
    private readonly ILogger<NativeLicenseRefreshService> _logger;

    public NativeLicenseRefreshService(NativeLicenseService client, WebSocketHandler licensingNotices, ILogger<NativeLicenseRefreshService> logger)
    {
        _client = client;
        _licensingNotices = licensingNotices;
        _logger = logger;
    }
}
