using System.Text.Json;
using WELVORO.Api.Models;
using GlobalString = WELVORO.Api.Services.Resources.ProviderCatalog;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// The history's actions from the terminal: a button press, a late trade and its quote, the same
/// action on another account, and the live sessions' alert sources.
/// </summary>
public sealed partial class SentAlertService
{
    /// <summary>
    /// The live sessions that have an alert source, each with the last alert it sent; sessions
    /// without one are skipped.
    /// </summary>
    public async Task<AlgorithmAlertSourcesResponse> GetAlgorithmAlertSourcesAsync(LiveTradingService liveTradingService, CancellationToken cancellationToken)
    {
        var statuses = await liveTradingService.GetSessionsAsync(cancellationToken).ConfigureAwait(false);
        var sources = await SourcesAsync(statuses, liveTradingService.GetAlertSourceInfo(), cancellationToken).ConfigureAwait(false);
        var bySession = statuses.ToDictionary(status => status.Id, StringComparer.Ordinal);
        return new AlgorithmAlertSourcesResponse
        {
            Sources = sources.Select(source => ToSourceDto(bySession[source.SessionId], source.Source, source.LastAlert)).ToList()
        };
    }

    /// <summary>Tells the terminals that a live session's alert source changed, or is gone when the session is.</summary>
    public void OnSessionChanged(string sessionId)
    {
        var source = _sessionSource?.Invoke(sessionId);
        _ = BroadcastAlgorithmSourceAsync(sessionId, source is null ? "removed" : "changed",
            source is { } found ? ToSourceDto(found.Status, found.Source, null) : new AlgorithmAlertSourceDto { Id = sessionId });
    }

    /// <summary>
    /// Presses one of the alert's buttons. Null for an unknown alert. The press is refused when the
    /// code is none of its buttons, when its buttons are no longer active, or when the account the
    /// terminal showed is no longer the one the button targets; otherwise it claims the buttons on
    /// the confirmed account (or the button's own) and is recorded.
    /// </summary>
    public async Task<SentAlertPressResponse?> PressAsync(string id, string code, CancellationToken cancellationToken,
        string? expectedUnconfirmedAccountKey = null, string? expectedUnconfirmedUserId = null, string? confirmedAccountKey = null)
    {
        var alert = await GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (alert is null) return null;
        var button = FindButton(alert, code);
        if (button is null)
            return Refused(alert, code, "This code is none of the alert's buttons. No action was taken.");
        if (alert.ButtonStatus != "active")
            return Refused(alert, code, "This alert's buttons are no longer active. No action was taken.");
        if (!string.IsNullOrWhiteSpace(expectedUnconfirmedAccountKey)
            && !SameAccount(expectedUnconfirmedAccountKey, button.TargetAccountKey))
            return Refused(alert, code, "The button's account changed since it was shown; confirm the account again. No action was taken.");
        var account = string.IsNullOrWhiteSpace(confirmedAccountKey) ? button.TargetAccountKey : confirmedAccountKey.Trim();
        return await ClaimAsync(alert, button, account, "press", expectedUnconfirmedUserId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A quote for entering the alert's trade late, through the reply processor's late-entry check.
    /// Null for an unknown alert or a code that is none of its buttons.
    /// </summary>
    public async Task<SentAlertLateTradeQuote?> QuoteLateAsync(string id, string code, CancellationToken cancellationToken)
    {
        var alert = await GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (alert is null || FindButton(alert, code) is null) return null;
        var quote = await QuoteLateEntryAsync(alert, cancellationToken).ConfigureAwait(false);
        return new SentAlertLateTradeQuote(alert.Symbol, quote.Available && quote.EntryPrice > 0m, null, null, null,
            quote.Available && quote.StopLoss > 0m ? quote.StopLoss : null, quote.Available ? quote.EntryPrice : null,
            quote.Available ? quote.Direction : alert.Direction, null,
            quote.Available ? quote.Notes.ToList() : [quote.Reason ?? "The late entry is not available."],
            null, null, null, quote.Available ? quote.EntryPrice : null, _utcNow());
    }

    /// <summary>
    /// Enters the alert's trade after its buttons expired. Null for an unknown alert; refused when
    /// the code is none of its buttons or the late-entry check finds no entry.
    /// </summary>
    public async Task<SentAlertPressResponse?> PressLateAsync(string id, string code, CancellationToken cancellationToken, string? confirmedAccountKey = null)
    {
        var alert = await GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (alert is null) return null;
        var button = FindButton(alert, code);
        if (button is null)
            return Refused(alert, code, "This code is none of the alert's buttons. No action was taken.");
        var quote = await QuoteLateEntryAsync(alert, cancellationToken).ConfigureAwait(false);
        if (!quote.Available)
            return Refused(alert, code, quote.Reason ?? "The late entry is not available. No action was taken.");
        var account = string.IsNullOrWhiteSpace(confirmedAccountKey) ? button.TargetAccountKey : confirmedAccountKey.Trim();
        return await ClaimAsync(alert, button, account, "late-trade", null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Runs the alert's button on another account. Null for an unknown alert.</summary>
    public async Task<SentAlertPressResponse?> ExecuteCrossAccountAsync(string id, SentAlertCrossAccountExecuteRequest request, CancellationToken cancellationToken)
    {
        var alert = await GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (alert is null) return null;
        var button = FindButton(alert, request.Code ?? "");
        if (button is null)
            return Refused(alert, request.Code ?? "", "This code is none of the alert's buttons. No action was taken.");
        var account = LiveAccountKey.Normalize(request.TargetAccountKey) ?? request.TargetAccountKey!.Trim();
        return await ClaimAsync(alert, button, account, "cross-account", null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// What the alert's trade would be on another account: valid when the code is one of its
    /// buttons and the account key is a live account key. Null for an unknown alert.
    /// </summary>
    public async Task<SentAlertCrossAccountQuoteResponse?> QuoteCrossAccountAsync(string id, SentAlertCrossAccountQuoteRequest request, CancellationToken cancellationToken)
    {
        var alert = await GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (alert is null) return null;
        var account = LiveAccountKey.Normalize(request.TargetAccountKey);
        var error = FindButton(alert, request.Code ?? "") is null ? "This code is none of the alert's buttons."
            : account is null ? "The target account key is not a live account key."
            : null;
        return new SentAlertCrossAccountQuoteResponse
        {
            AccountId = account ?? request.TargetAccountKey,
            Valid = error is null,
            Symbol = alert.Symbol,
            Error = error,
            Errors = error is null ? [] : [error],
            TimestampCapture = _utcNow().ToString("O")
        };
    }

    private static SentAlertButtonDto? FindButton(SentAlertDto alert, string code) =>
        alert.Buttons?.FirstOrDefault(button => string.Equals(button.ExactCode, code.Trim(), StringComparison.OrdinalIgnoreCase));

    private static bool SameAccount(string expected, string? target) =>
        string.Equals(LiveAccountKey.Normalize(expected) ?? expected.Trim(), LiveAccountKey.Normalize(target) ?? target?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static SentAlertPressResponse Refused(SentAlertDto alert, string code, string message) =>
        new() { Id = alert.Id, Code = code.Trim(), Accepted = false, Message = message, Alert = alert };

    private Task<WELVORO.Algorithms.LiveLateEntryQuote> QuoteLateEntryAsync(SentAlertDto alert, CancellationToken cancellationToken) =>
        _replies?.QuoteClaimedAsync([alert.Id], NotificationReplyProcessor.AppChannel, null, cancellationToken)
        ?? Task.FromResult(WELVORO.Algorithms.LiveLateEntryQuote.Unavailable("Late-entry validation is not available in this runtime."));

    /// <summary>Claims the alert's buttons with this press, records it, and tells the terminals.</summary>
    private async Task<SentAlertPressResponse> ClaimAsync(SentAlertDto alert, SentAlertButtonDto button, string? account, string source,
        string? userId, CancellationToken cancellationToken)
    {
        var presses = (alert.Presses ?? []).ToList();
        presses.Add(new SentAlertPressDto
        {
            SentAt = _utcNow(), Content = button.ExactCode, ButtonLabel = button.Label, Outcome = GlobalString.bca(), TargetAccountKey = account
        });
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE sent_alerts SET button_status = $status, pressed_code = $code, presses_json = $presses WHERE id = $id";
            command.Parameters.AddWithValue("$status", GlobalString.bcu());
            command.Parameters.AddWithValue("$code", button.ExactCode);
            command.Parameters.AddWithValue("$presses", JsonSerializer.Serialize(presses));
            command.Parameters.AddWithValue("$id", alert.Id);
            command.ExecuteNonQuery();
        }
        finally
        {
            _writeGate.Release();
        }
        await _actions.LogPressAsync(alert.Id, NotificationReplyProcessor.AppChannel, button.ExactCode, source, userId ?? "pressed", cancellationToken, account).ConfigureAwait(false);
        await BroadcastAsync(new SentAlertWsMessage { Id = alert.Id }).ConfigureAwait(false);
        return new SentAlertPressResponse
        {
            Id = alert.Id, Code = button.ExactCode, Accepted = true, TargetAccountKey = account,
            Alert = await GetAsync(alert.Id, cancellationToken).ConfigureAwait(false)
        };
    }

    private static AlgorithmAlertSourceDto ToSourceDto(LiveSessionStatusResponse status, LiveAlertSourceInfo source, SentAlertDto? lastAlert) => new()
    {
        Id = status.Id,
        Symbol = status.Symbol,
        SourceId = source.DataSource,
        Note = source.Warnings.Count > 0 ? string.Join("; ", source.Warnings) : null,
        SentAlert = lastAlert,
        Indicators = source.AlgorithmIndicators.ToList(),
        HistoricalTimestamps = source.SessionStartsUtc.ToList(),
        ReceivedAt = lastAlert?.SentAtUtc ?? default
    };
}
