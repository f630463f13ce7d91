using WELVORO.Algorithms;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// Acts on a notification reply for the live sessions: lists the accounts an alert may trade on and
/// quotes a late entry before it is sent. Optional in the container; the reply processor answers
/// without it.
/// </summary>
public interface INotificationActionExecutor
{
    Task<AlertExecutionAccountsResponse> GetExecutionAccountsAsync(CancellationToken cancellationToken);

    Task<LiveLateEntryQuote> QuoteLateEntryAsync(NotificationActionExecutionRequest request, CancellationToken cancellationToken);
}
