namespace WELVORO.Api.Services.Screener;

/// <summary>Hands a screener alert on to its delivery channels; false when a channel refused it.</summary>
public interface IScreenerAlertNotifier
{
    bool TryEnqueue(ScreenerAlertNotification notification);
}
