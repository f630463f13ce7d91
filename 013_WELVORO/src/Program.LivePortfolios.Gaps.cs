using WELVORO.Api.Models;
using WELVORO.Api.Security;

public partial class Program
{
    /// <summary>
    /// A portfolio session that needs the Professional tier: one that runs on a remote worker, as
    /// the in-process MCP facade's portfolio start decides.
    /// </summary>
    private static readonly Func<LiveSessionStartRequest, bool> LiveSessionStartPredicate =
        session => CustomerReleaseMode.IsRemoteWorkerTarget(session.RunOn);
}
