using WELVORO.Api.Models;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

public sealed partial class ConnectionsStatusService
{
    private readonly WelvoroConfiguration _algosConfig;

    /// <summary>Without settings the direct venue adapters read as off.</summary>
    public ConnectionsStatusService(WelvoroConfiguration? configuration = null)
    {
        _algosConfig = configuration ?? new WelvoroConfiguration();
    }

    /// <summary>The direct venue connections (CQG, then Rithmic), all checked at the same time.</summary>
    public async Task<List<ConnectionStatusDto>> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var checkedAtUtc = DateTime.UtcNow;
        return
        [
            await GetCqgStatusAsync(checkedAtUtc, null, cancellationToken).ConfigureAwait(false),
            await GetRithmicStatusAsync(checkedAtUtc, null, cancellationToken).ConfigureAwait(false)
        ];
    }
}
