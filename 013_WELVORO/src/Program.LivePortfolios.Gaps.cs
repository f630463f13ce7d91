using WELVORO.Api.Models;

public partial class Program
{
    /// <summary>
    /// A portfolio session that needs the Professional tier: the in-process MCP facade's
    /// portfolio-start rule (a session that runs on a remote worker).
    /// </summary>
    private static readonly Func<LiveSessionStartRequest, bool> LiveSessionStartPredicate =
        WELVORO.Api.Mcp.SessionFilters.SessionPredicateHolder.gcye;
}
