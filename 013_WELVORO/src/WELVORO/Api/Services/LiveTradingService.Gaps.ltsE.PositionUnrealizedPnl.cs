using Microsoft.Extensions.Logging;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

// The members that piece .PositionUnrealizedPnl reads and that no file declares, written from
// its calls; they read the piece's own members, so this file joins the build with the piece.
public sealed partial class LiveTradingService
{
    /// <summary>How often a broker source that does not push is asked for its positions' unrealized P&amp;L.</summary>
    private static readonly TimeSpan PositionUnrealizedPnlPollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Asks a non-pushing source for the figures of the connection's open positions until the
    /// connection stops, caching (and so republishing) each changed figure.
    /// </summary>
    private async Task PollPositionUnrealizedPnlAsync(PositionKey connection, ILiveBrokerPositionUnrealizedPnlSource source)
    {
        var cancellationToken = connection.PollCts.Token;
        while (!connection.isStopping && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                var figures = await source.GetPositionUnrealizedPnlAsync(cancellationToken).ConfigureAwait(false);
                foreach (var positionId in GetOpenPositionIds(connection))
                {
                    if (figures.TryGetValue(positionId, out var figure))
                        CachePositionUnrealizedPnl(connection, figure);
                }
                await Task.Delay(PositionUnrealizedPnlPollInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Logger.LogWarning(ex, "Position unrealized P&L poll failed for broker connection {BrokerKey}", connection.Key);
                await Task.Delay(PositionUnrealizedPnlPollInterval, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Mirrors the connection's open position ids into a pushing source's subscriptions.</summary>
    private void OnOpenPositionIdsChanged(PositionKey connection)
    {
        if (!LiveBrokerCapabilities.TryGet<ILiveBrokerPositionUnrealizedPnlSource>(connection.BrokerClient, out var source)
            || !source.PushesPositionUnrealizedPnl)
            return;
        _ = source.SyncPositionUnrealizedPnlSubscriptionsAsync(GetOpenPositionIds(connection), connection.PollCts.Token)
            .ContinueWith(
                task => Logger.LogWarning(task.Exception, "Position unrealized P&L subscriptions failed for broker connection {BrokerKey}", connection.Key),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>A session's positions take broker P&amp;L only while it runs here (a remote session's come from its worker).</summary>
    private static bool IsPositionFeedActive(LiveSessionEntry session)
        => session.Status == LiveSessionStatus.Running && !session.IsRemote;
}
