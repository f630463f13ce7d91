using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class LiveSettingsStore
{
    /// <summary>A copy of the session with every secret removed, for answers and audit records.</summary>
    public static LiveSessionStartRequest RedactSecrets(LiveSessionStartRequest request) => CloneSession(request, true, null);
}
