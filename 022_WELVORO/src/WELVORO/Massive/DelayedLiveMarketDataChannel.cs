using WELVORO.Massive.Models;

namespace WELVORO.Massive;

/// <summary>The delayed live trade feed, whose trade stream also carries feed control records.</summary>
internal static class DelayedLiveMarketDataChannel
{
    /// <summary>A feed control record rather than an execution: it trades no shares.</summary>
    internal static bool IsMsfScopedControlMessage(MassiveTradeTick trade) => trade.Size == 0m;
}
