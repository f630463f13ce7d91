/*
 * Keeps price-alert subscriptions and their delivery history in memory, loaded once from two JSON
 * files and rewritten whole after each change. Every edit of the alert list takes the
 * single-permit gate, loads the cache if needed, changes the shared list, and writes the file
 * before releasing the gate. Delivery records use their own lock because dispatcher reports arrive
 * through an event outside the gate. Test and retry sends check the alert's channel and its
 * settings, record a queued delivery and enqueue an envelope. The envelope's NotificationId
 * matches the delivery id, so the later report can mark that delivery delivered or failed.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// The standalone alerts: price-condition subscriptions on a market's symbol, kept with their
/// delivery history as JSON under {DataFolder}/alerts. Test and retried notifications go through
/// the notification queue to the alert's configured channel; the dispatcher's delivery report
/// settles each delivery. Markets resolve through <see cref="StandaloneAlertDataSourceFactory"/>.
/// </summary>
public sealed class StandaloneAlertService
{
    /// <summary>
    /// Origin tags stored on each alert: ListAsync hides NotificationOrigin alerts unless asked,
    /// and SaveAsync gives a new alert StandaloneOrigin while an existing one keeps its own.
    /// </summary>
    public const string NotificationOrigin = "notification";
    public const string StandaloneOrigin = "standalone";
    /// <summary>
    /// Values of an alert's State; a toggle treats any state other than StateEnabled as disabled,
    /// so it enables that alert.
    /// </summary>
    public const string StateEnabled = "enabled";
    public const string StateDisabled = "disabled";

    private readonly string _alertsPath;
    private readonly string _deliveriesPath;
    private readonly IServiceProvider _services;
    private readonly INotificationPublisher _publisher;
    private readonly NotificationSettingsStore _settings;
    /// <summary>
    /// One permit, so loading the cache and every load-change-write of the alert list run one at a
    /// time; ReadAsync takes it too, so a reader never copies a list mid-change.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first LoadAsync, then the one shared list that writers change in place under
    /// the gate; the file is not read again after that.
    /// </summary>
    private List<StandaloneAlertDto>? _alerts;
    /// <summary>
    /// Loaded together with the alerts; it is guarded by locking the list itself rather than the
    /// gate, because OnDelivered changes it without the gate; null until the first load.
    /// </summary>
    private List<StandaloneAlertDelivery>? _deliveries;

    /// <summary>
    /// The data source factory is resolved when a preview needs it: it is built over
    /// LiveTradingService, which the alert list and its edits never need.
    /// </summary>
    public StandaloneAlertService(WelvoroConfiguration configuration, IServiceProvider services,
        INotificationPublisher publisher, NotificationSettingsStore settings, NotificationDeliveryFeed? deliveryFeed = null)
    {
        // With DataFolder "/data" the alerts file is "/data/alerts/standalone-alerts.json";
        // without it the application's base directory is used, and WriteAsync creates the folder
        // on the first write.
        var folder = Path.Combine(configuration.DataFolder ?? AppContext.BaseDirectory, "alerts");
        _alertsPath = Path.Combine(folder, "standalone-alerts.json");
        _deliveriesPath = Path.Combine(folder, "standalone-alert-deliveries.json");
        _services = services;
        _publisher = publisher;
        _settings = settings;
        // Without a feed nothing settles deliveries, so they stay "queued".
        if (deliveryFeed is not null)
            deliveryFeed.Delivered += OnDelivered;
    }

    /// <summary>
    /// Sorted oldest first by CreatedAt; alerts tagged NotificationOrigin are dropped unless
    /// includeNotificationSubscribers is true.
    /// </summary>
    public async Task<List<StandaloneAlertDto>> ListAsync(bool includeNotificationSubscribers, CancellationToken cancellationToken)
    {
        var alerts = await ReadAsync(cancellationToken).ConfigureAwait(false);
        return alerts.Where(alert => includeNotificationSubscribers || alert.Origin != NotificationOrigin)
            .OrderBy(alert => alert.CreatedAt).ToList();
    }

    /// <summary>The newest deliveries first, of one alert or of all when the id is null.</summary>
    public async Task<List<StandaloneAlertDelivery>> HistoryAsync(string? id, int limit, CancellationToken cancellationToken)
    {
        // Called only so that _deliveries is loaded; the copied alert list it returns is not
        // needed.
        await ReadAsync(cancellationToken).ConfigureAwait(false);
        // The lock keeps OnDelivered from changing the list during the query; a limit of zero or
        // less gives an empty list.
        lock (_deliveries!)
            return _deliveries.Where(delivery => id is null || string.Equals(delivery.AlertId, id, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(delivery => delivery.SentAtUtc).Take(limit).ToList();
    }

    /// <summary>The first rule a definition breaks, or null when it is valid.</summary>
    public string? Validate(StandaloneAlertDefinition? definition, bool requireId)
    {
        if (definition is null) return "An alert definition is required.";
        if (requireId && string.IsNullOrWhiteSpace(definition.Id)) return "An alert id is required.";
        if (string.IsNullOrWhiteSpace(definition.Market)) return "A market is required.";
        if (string.IsNullOrWhiteSpace(definition.Symbol)) return "A symbol is required.";
        if (!StandaloneAlertConditions.All.Contains(definition.Condition))
            return $"Condition must be one of {string.Join(", ", StandaloneAlertConditions.All)}.";
        // The pattern also matches null, so a missing, zero or negative threshold fails, while
        // 0.01 passes.
        if (definition.Threshold is not > 0) return "A positive threshold price is required.";
        // Channels are compared after normalizing, so any spelling that Normalize maps to Telegram
        // or Discord passes; the first other one is reported as written, and an empty channel list
        // passes.
        var unknown = definition.Channels.FirstOrDefault(channel => NotificationProviderChannels.Normalize(channel)
            is not (NotificationChannelBindingStore.ChannelTelegram or NotificationChannelBindingStore.ChannelDiscord));
        return unknown is null ? null : $"Unknown notification channel '{unknown}'.";
    }

    /// <summary>
    /// Creates the alert (a null route id; its id must be new) or creates or replaces the alert of
    /// the route id. Null when the definition's id is not the route's.
    /// </summary>
    public async Task<StandaloneAlertDto?> SaveAsync(StandaloneAlertDefinition definition, string? routeId, CancellationToken cancellationToken)
    {
        // Both ids are trimmed and compared ignoring case, so route " Abc" matches definition id
        // "abc"; this method does not call Validate itself.
        if (routeId is not null && !string.Equals(routeId.Trim(), definition.Id.Trim(), StringComparison.OrdinalIgnoreCase))
            return null;
        // The gate stays held across load, change and write, so two saves cannot both read the
        // list before either writes it.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var alerts = await LoadAsync(cancellationToken).ConfigureAwait(false);
            var existing = Find(alerts, definition.Id);
            // Without a route id the call may only create; with a route id it creates or replaces.
            if (routeId is null && existing is not null)
                throw new InvalidOperationException($"An alert with id '{definition.Id}' already exists.");
            var saved = Upsert(alerts, definition, existing, existing?.Origin ?? StandaloneOrigin);
            await WriteAsync(_alertsPath, alerts, cancellationToken).ConfigureAwait(false);
            return saved;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Upserts the definitions by id; with replaceAll the set becomes exactly these definitions and
    /// every other alert is removed. An invalid definition is reported and skipped.
    /// </summary>
    public async Task<StandaloneAlertBulkResponse> BulkAsync(StandaloneAlertBulkRequest request, bool replaceAll, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var alerts = await LoadAsync(cancellationToken).ConfigureAwait(false);
            var items = new List<StandaloneAlertBulkItem>();
            // Holds the ids that were accepted, compared ignoring case like Find; with replaceAll
            // an existing alert whose incoming definition was rejected is not in this set and is
            // removed.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int created = 0, updated = 0, rejected = 0;
            foreach (var definition in request.Alerts)
            {
                var error = Validate(definition, requireId: true);
                if (error is not null)
                {
                    rejected++;
                    items.Add(Item(definition, "rejected", null, error));
                    continue;
                }

                var existing = Find(alerts, definition.Id);
                // An origin on the request, trimmed, overrides the stored one even on update;
                // otherwise the existing alert keeps its origin and a new alert gets
                // StandaloneOrigin.
                var saved = Upsert(alerts, definition, existing, string.IsNullOrWhiteSpace(request.Origin) ? existing?.Origin ?? StandaloneOrigin : request.Origin.Trim());
                keep.Add(saved.Id);
                // The same new id given twice in one request counts as created once and updated
                // once, and the second definition wins.
                if (existing is null) created++; else updated++;
                items.Add(Item(definition, existing is null ? "created" : "updated", saved.Id, null) with { ExistingAlertId = existing?.Id, ExistingStatus = existing?.State });
            }

            var removed = 0;
            if (replaceAll)
            {
                // The stale alerts are copied first, because removing from the list while the
                // Where query enumerates it would throw.
                foreach (var stale in alerts.Where(alert => !keep.Contains(alert.Id)).ToList())
                {
                    alerts.Remove(stale);
                    removed++;
                    items.Add(new StandaloneAlertBulkItem { Symbol = stale.Symbol, Market = stale.Market, Timeframe = stale.Timeframe, Status = "removed", AlertId = stale.Id, ExistingStatus = stale.State });
                }
            }

            // Written once for the whole batch, even when every definition was rejected.
            await WriteAsync(_alertsPath, alerts, cancellationToken).ConfigureAwait(false);
            return new StandaloneAlertBulkResponse { Items = items, Created = created, Updated = updated, Removed = removed, Rejected = rejected };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Enables or disables an alert; an alert whose triggers are used up cannot be enabled.</summary>
    public async Task<StandaloneAlertDto?> SetStateAsync(string id, StandaloneAlertStateRequest request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var alerts = await LoadAsync(cancellationToken).ConfigureAwait(false);
            var alert = Find(alerts, id);
            if (alert is null) return null;
            // An alert whose triggers are used up makes WithState throw InvalidOperationException,
            // which is not caught here, so it reaches the caller and nothing is written.
            var changed = WithState(alert, request.Enabled);
            // Replaced at the same index, so the order of the stored file is kept.
            alerts[alerts.IndexOf(alert)] = changed;
            await WriteAsync(_alertsPath, alerts, cancellationToken).ConfigureAwait(false);
            return changed;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<StandaloneAlertResult<StandaloneAlertBulkStateResponse>> BulkStateAsync(StandaloneAlertBulkStateRequest request, CancellationToken cancellationToken)
    {
        // Trimmed and lower-cased, so " Toggle " is accepted and a null action becomes "" and is
        // rejected.
        var action = (request.Action ?? "").Trim().ToLowerInvariant();
        if (action is not ("enable" or "disable" or "toggle"))
            return StandaloneAlertResult<StandaloneAlertBulkStateResponse>.Fail(StatusCodes.Status400BadRequest, "Action must be enable, disable or toggle.");
        if (request.Ids.Count == 0)
            return StandaloneAlertResult<StandaloneAlertBulkStateResponse>.Fail(StatusCodes.Status400BadRequest, "At least one alert id is required.");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var alerts = await LoadAsync(cancellationToken).ConfigureAwait(false);
            var changed = new List<StandaloneAlertDto>();
            var notFound = new List<string>();
            foreach (var id in request.Ids)
            {
                var alert = Find(alerts, id);
                if (alert is null)
                {
                    notFound.Add(id);
                    continue;
                }

                // For toggle, an enabled alert is disabled and an alert in any other state is
                // enabled; an id repeated in the request is toggled again and listed twice in the
                // result.
                var enable = action == "enable" || (action == "toggle" && alert.State != StateEnabled);
                try
                {
                    var next = WithState(alert, enable);
                    alerts[alerts.IndexOf(alert)] = next;
                    changed.Add(next);
                }
                catch (InvalidOperationException error)
                {
                    // The first alert that cannot be enabled ends the request with 400, and this
                    // return comes before the write.
                    return StandaloneAlertResult<StandaloneAlertBulkStateResponse>.Fail(StatusCodes.Status400BadRequest, error.Message);
                }
            }

            await WriteAsync(_alertsPath, alerts, cancellationToken).ConfigureAwait(false);
            return StandaloneAlertResult<StandaloneAlertBulkStateResponse>.Ok(new StandaloneAlertBulkStateResponse { Alerts = changed, NotFound = notFound });
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Deletes the alert and its delivery history.</summary>
    public async Task<StandaloneAlertResult<StandaloneAlertDto>> DeleteAsync(string id, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var alerts = await LoadAsync(cancellationToken).ConfigureAwait(false);
            var alert = Find(alerts, id);
            if (alert is null)
                return StandaloneAlertResult<StandaloneAlertDto>.Fail(StatusCodes.Status404NotFound, $"Alert '{id}' was not found.");
            alerts.Remove(alert);
            List<StandaloneAlertDelivery> deliveries;
            // The snapshot is copied inside the lock so the file write can be awaited outside it,
            // since await is not allowed inside a lock.
            lock (_deliveries!)
            {
                _deliveries.RemoveAll(delivery => string.Equals(delivery.AlertId, alert.Id, StringComparison.OrdinalIgnoreCase));
                deliveries = _deliveries.ToList();
            }

            await WriteAsync(_alertsPath, alerts, cancellationToken).ConfigureAwait(false);
            // The alerts file is written first and then the deliveries file.
            await WriteAsync(_deliveriesPath, deliveries, cancellationToken).ConfigureAwait(false);
            return StandaloneAlertResult<StandaloneAlertDto>.Ok(alert);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Queues a test message of the alert to one of its channels, which must be configured.</summary>
    public async Task<StandaloneAlertResult<StandaloneAlertDelivery>> TestAsync(StandaloneAlertTestRequest request, CancellationToken cancellationToken)
    {
        // The alert is looked up in a copy; whether the requested channel belongs to the alert and
        // is configured is checked in SendAsync.
        var alert = Find(await ReadAsync(cancellationToken).ConfigureAwait(false), request.AlertId);
        if (alert is null)
            return StandaloneAlertResult<StandaloneAlertDelivery>.Fail(StatusCodes.Status404NotFound, $"Alert '{request.AlertId}' was not found.");
        return await SendAsync(alert, request.Channel, $"Test of alert {Describe(alert)}", null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Sends a failed delivery's message again, through the channel given.</summary>
    public async Task<StandaloneAlertResult<StandaloneAlertDelivery>> RetryDeliveryAsync(string id, string deliveryId, string channel, CancellationToken cancellationToken)
    {
        var alert = Find(await ReadAsync(cancellationToken).ConfigureAwait(false), id);
        StandaloneAlertDelivery? delivery;
        lock (_deliveries!)
            delivery = _deliveries.FirstOrDefault(candidate => candidate.Id == deliveryId && string.Equals(candidate.AlertId, id, StringComparison.OrdinalIgnoreCase));
        if (alert is null || delivery is null)
            return StandaloneAlertResult<StandaloneAlertDelivery>.Fail(StatusCodes.Status404NotFound, $"Delivery '{deliveryId}' of alert '{id}' was not found.");
        // A delivery is "failed" after the dispatcher reported an error for it in OnDelivered, or
        // when SendAsync found the queue full.
        if (delivery.Status != "failed")
            return StandaloneAlertResult<StandaloneAlertDelivery>.Fail(StatusCodes.Status409Conflict, $"Delivery '{deliveryId}' is {delivery.Status}; only failed deliveries are retried.");
        // The stored message is sent again; the channel may differ from the failed delivery's, but
        // SendAsync requires it to be one of the alert's channels.
        return await SendAsync(alert, channel, delivery.Message, delivery, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a definition once: its rules, the source its market resolves to, whether a cTrader
    /// source lists its symbol, and whether the last price an alert on it has seen would fire it.
    /// </summary>
    public async Task<StandaloneAlertPreviewResponse> PreviewAsync(StandaloneAlertDefinition definition, CancellationToken cancellationToken)
    {
        var error = Validate(definition, requireId: false);
        if (error is not null)
            return new StandaloneAlertPreviewResponse { Valid = false, Error = error };

        string sourceType;
        bool? listed = null;
        try
        {
            // GetRequiredService throws InvalidOperationException when the factory is not
            // registered, and the catch below turns that into an invalid preview.
            var dataSources = _services.GetRequiredService<StandaloneAlertDataSourceFactory>();
            sourceType = dataSources.GetSourceType(definition.Market);
            if (sourceType == AlertChartSourceTypes.CTrader)
            {
                var symbols = await dataSources.GetInstrumentsAsync(definition.Market, definition.Symbol, cancellationToken).ConfigureAwait(false);
                // The symbol is looked up upper-cased and then as typed, so "eurusd " tries
                // "EURUSD" and then "eurusd".
                listed = symbols.ContainsKey(definition.Symbol.Trim().ToUpperInvariant()) || symbols.ContainsKey(definition.Symbol.Trim());
            }
        }
        catch (Exception failure) when (failure is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // Only these three exception types become an invalid preview; any other exception
            // reaches the caller.
            return new StandaloneAlertPreviewResponse { Valid = false, Error = failure.Message };
        }

        // The price comes from the most recently updated stored alert on the same market and
        // symbol that has one; it is null when there is none.
        var lastPrice = (await ReadAsync(cancellationToken).ConfigureAwait(false))
            .Where(alert => alert.LastPrice is not null && SameInstrument(alert, definition))
            .OrderByDescending(alert => alert.UpdatedAt).Select(alert => alert.LastPrice).FirstOrDefault();
        // Evaluate gets no previous price, and a lifted comparison with null is false, so a
        // crossing condition never reports WouldTrigger true here; Threshold has a value because
        // Validate passed.
        return new StandaloneAlertPreviewResponse
        {
            Valid = true,
            SourceType = sourceType,
            SymbolListed = listed,
            LastPrice = lastPrice,
            WouldTrigger = lastPrice is { } price ? Evaluate(definition.Condition, definition.Threshold!.Value, null, price) : null,
        };
    }

    /// <summary>
    /// Whether a price fires a condition: above and below compare the price with the threshold;
    /// a cross needs the previous price on the other side (or on it), so a first price never crosses.
    /// </summary>
    public static bool Evaluate(string condition, decimal threshold, decimal? previousPrice, decimal price) => condition switch
    {
        StandaloneAlertConditions.PriceAbove => price > threshold,
        StandaloneAlertConditions.PriceBelow => price < threshold,
        StandaloneAlertConditions.CrossesAbove => previousPrice <= threshold && price > threshold,
        StandaloneAlertConditions.CrossesBelow => previousPrice >= threshold && price < threshold,
        _ => false,
    };

    /// <summary>
    /// Blocks the calling thread until the cache is loaded, then returns the chart stored with the
    /// delivery, or null when this alert has no delivery with that id.
    /// </summary>
    public StandaloneAlertChartArtifact? GetDeliveryChartArtifact(string id, string deliveryId)
    {
        ReadAsync(CancellationToken.None).GetAwaiter().GetResult();
        lock (_deliveries!)
            return _deliveries.FirstOrDefault(delivery => delivery.Id == deliveryId && string.Equals(delivery.AlertId, id, StringComparison.OrdinalIgnoreCase))?.Chart;
    }

    private async Task<StandaloneAlertResult<StandaloneAlertDelivery>> SendAsync(StandaloneAlertDto alert, string channel, string message, StandaloneAlertDelivery? retryOf, CancellationToken cancellationToken)
    {
        var normalized = NotificationProviderChannels.Normalize(channel);
        // Both sides are normalized, so a channel asked for as "Telegram" matches a stored
        // "telegram" when Normalize maps both to the same value.
        if (!alert.Channels.Any(candidate => NotificationProviderChannels.Normalize(candidate) == normalized))
            return StandaloneAlertResult<StandaloneAlertDelivery>.Fail(StatusCodes.Status400BadRequest, $"Channel '{channel}' is not one of the alert's channels.");
        var settings = _settings.Get(true);
        // Any channel other than Telegram reads the Discord settings.
        var (enabled, token) = normalized == NotificationChannelBindingStore.ChannelTelegram
            ? (settings.Telegram.Enabled, settings.Telegram.BotToken)
            : (settings.Discord.Enabled, settings.Discord.BotToken);
        // When the channel is disabled or has no token, nothing is queued and no delivery is
        // recorded.
        if (!enabled || string.IsNullOrWhiteSpace(token))
            return StandaloneAlertResult<StandaloneAlertDelivery>.Fail(StatusCodes.Status400BadRequest, $"The {normalized} channel is not configured.");

        // Recorded as "queued" before the outcome is known, and its 32-character id doubles as the
        // envelope's NotificationId so OnDelivered can find it; a retry links to the failed
        // delivery through RetryOf and reuses its chart.
        var delivery = new StandaloneAlertDelivery
        {
            Id = Guid.NewGuid().ToString("N"),
            AlertId = alert.Id,
            Channel = normalized,
            Status = "queued",
            Message = message,
            SentAtUtc = DateTime.UtcNow,
            RetryOf = retryOf?.Id,
            Chart = retryOf?.Chart ?? new StandaloneAlertChartArtifact { Symbol = alert.Symbol, Range = alert.Timeframe, ChartWindowRangeLabel = alert.Timeframe },
        };
        // The title falls back to the Describe text when the alert has no display label.
        var queued = _publisher.TryEnqueue(new NotificationEnvelope
        {
            NotificationId = delivery.Id,
            Id = alert.Id,
            Title = string.IsNullOrWhiteSpace(alert.DisplayLabel) ? Describe(alert) : alert.DisplayLabel,
            Message = message,
            SourceKind = NotificationSources.MarketAlert,
            SourceId = alert.Id,
            Symbol = alert.Symbol,
            Timeframe = alert.Timeframe,
            Market = alert.Market,
            Timestamp = delivery.SentAtUtc.ToString("O", CultureInfo.InvariantCulture),
        });
        // A full queue is still recorded, as a failed delivery, so the attempt shows in history
        // and can be retried.
        if (!queued)
            delivery = delivery with { Status = "failed", Error = "The notification queue is full." };
        // The result is Ok even when the queue was full; the caller reads the outcome from the
        // delivery's Status.
        await AppendDeliveryAsync(delivery, cancellationToken).ConfigureAwait(false);
        return StandaloneAlertResult<StandaloneAlertDelivery>.Ok(delivery);
    }

    /// <summary>The dispatcher's report on a queued alert notification settles its delivery.</summary>
    private void OnDelivered(NotificationEnvelope envelope, IReadOnlyDictionary<string, string> results)
    {
        // Reports from other sources are ignored, and so are reports that arrive before the first
        // load, because the cache is still null.
        if (envelope.SourceKind != NotificationSources.MarketAlert || _deliveries is null)
            return;
        List<StandaloneAlertDelivery> snapshot;
        lock (_deliveries)
        {
            var index = _deliveries.FindIndex(delivery => delivery.Id == envelope.NotificationId);
            // The results are keyed by channel; a report with no entry for this delivery's channel
            // leaves it as it was.
            if (index < 0 || !results.TryGetValue(_deliveries[index].Channel, out var error))
                return;
            // An empty string means success: "" gives "delivered" with no error, while "timeout"
            // gives "failed" with that text as the error.
            _deliveries[index] = _deliveries[index] with { Status = error.Length == 0 ? "delivered" : "failed", Error = error.Length == 0 ? null : error };
            snapshot = _deliveries.ToList();
        }

        // The event handler returns void, so the write is started and not awaited.
        _ = WriteAsync(_deliveriesPath, snapshot, CancellationToken.None);
    }

    private async Task AppendDeliveryAsync(StandaloneAlertDelivery delivery, CancellationToken cancellationToken)
    {
        List<StandaloneAlertDelivery> snapshot;
        lock (_deliveries!)
        {
            _deliveries.Add(delivery);
            snapshot = _deliveries.ToList();
        }

        await WriteAsync(_deliveriesPath, snapshot, cancellationToken).ConfigureAwait(false);
    }

    private static StandaloneAlertDto WithState(StandaloneAlertDto alert, bool enable)
    {
        // Checked only on enabling and only when MaxTriggers is positive: MaxTriggers 3 with 0
        // remaining throws, while an alert without MaxTriggers can always be enabled.
        if (enable && alert.MaxTriggers is > 0 && alert.RemainingTriggers <= 0)
            throw new InvalidOperationException($"Alert '{alert.Id}' has used all {alert.MaxTriggers} triggers; reset it before enabling it.");
        // Enabling clears DeactivatedAt and disabling stamps it; Revision goes up on every call,
        // even when the state does not change.
        return alert with
        {
            State = enable ? StateEnabled : StateDisabled,
            DeactivatedAt = enable ? null : DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            Revision = alert.Revision + 1,
        };
    }

    private static StandaloneAlertDto Upsert(List<StandaloneAlertDto> alerts, StandaloneAlertDefinition definition, StandaloneAlertDto? existing, string origin)
    {
        var now = DateTime.UtcNow;
        // A new alert starts enabled with CreatedAt set to now; an existing one keeps its state,
        // its creation time and every field not set below.
        var saved = (existing ?? new StandaloneAlertDto { State = StateEnabled, CreatedAt = now }) with
        {
            Id = definition.Id.Trim(),
            Market = definition.Market.Trim(),
            Symbol = definition.Symbol.Trim(),
            Timeframe = definition.Timeframe.Trim(),
            Condition = definition.Condition,
            Threshold = definition.Threshold,
            Channels = definition.Channels.Select(NotificationProviderChannels.Normalize).Distinct().ToList(),
            Origin = origin,
            UpdatedAt = now,
            Revision = (existing?.Revision ?? 0) + 1,
        };
        // An existing alert is replaced at its index, so its place in the file does not change.
        if (existing is null) alerts.Add(saved);
        else alerts[alerts.IndexOf(existing)] = saved;
        return saved;
    }

    private static StandaloneAlertBulkItem Item(StandaloneAlertDefinition definition, string status, string? alertId, string? error) => new()
    {
        Symbol = definition.Symbol,
        Market = definition.Market,
        Timeframe = definition.Timeframe,
        Status = status,
        AlertId = alertId,
        Error = error,
    };

    /// <summary>
    /// The searched id is trimmed and compared ignoring case against ids that Upsert stored
    /// trimmed; a blank id finds nothing.
    /// </summary>
    private static StandaloneAlertDto? Find(List<StandaloneAlertDto> alerts, string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : alerts.FirstOrDefault(alert => string.Equals(alert.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the second definition is trimmed, because the first is a stored alert whose fields
    /// Upsert already trimmed.
    /// </summary>
    private static bool SameInstrument(StandaloneAlertDefinition alert, StandaloneAlertDefinition other) =>
        string.Equals(alert.Market, other.Market.Trim(), StringComparison.OrdinalIgnoreCase)
        && string.Equals(alert.Symbol, other.Symbol.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Underscores in the condition become spaces and the threshold is written with the invariant
    /// culture, so 1.5 never appears as "1,5"; with no threshold the text ends after the condition.
    /// </summary>
    private static string Describe(StandaloneAlertDefinition alert) =>
        $"{alert.Symbol} {alert.Condition.Replace('_', ' ')} {alert.Threshold?.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>The alerts as stored, read once; a copy, so callers never see a write half done.</summary>
    private async Task<List<StandaloneAlertDto>> ReadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A copy is returned, so a caller's enumeration is not affected by later writes to the
            // cached list.
            return (await LoadAsync(cancellationToken).ConfigureAwait(false)).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<StandaloneAlertDto>> LoadAsync(CancellationToken cancellationToken)
    {
        // Both caches are filled at most once, always under the gate; the deliveries are loaded
        // here so every path that loads the alerts also loads the deliveries.
        _deliveries ??= await ReadFileAsync<StandaloneAlertDelivery>(_deliveriesPath, cancellationToken).ConfigureAwait(false);
        return _alerts ??= await ReadFileAsync<StandaloneAlertDto>(_alertsPath, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<List<T>> ReadFileAsync<T>(string path, CancellationToken cancellationToken)
    {
        // A missing file, or one holding JSON null, gives an empty list.
        if (!File.Exists(path)) return [];
        await using var stream = File.OpenRead(path);
        // The web defaults use camelCase names and match property names ignoring case.
        return await JsonSerializer.DeserializeAsync<List<T>>(stream, JsonSerializerOptions.Web, cancellationToken).ConfigureAwait(false) ?? [];
    }

    private static async Task WriteAsync<T>(string path, List<T> items, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each write gets its own temp file, so two writes never share one; the move with
        // overwrite puts the whole new file in place of the old one.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(items, JsonSerializerOptions.Web), cancellationToken).ConfigureAwait(false);
        File.Move(temp, path, true);
    }
}

/// <summary>A standalone alert operation's outcome: its value, or the status code and error of its failure.</summary>
public sealed record StandaloneAlertResult<T>(T? Value, int StatusCode, string? Error)
{
    /// <summary>
    /// Success is always reported with status 200 and no error.
    /// </summary>
    public static StandaloneAlertResult<T> Ok(T value) => new(value, StatusCodes.Status200OK, null);

    /// <summary>
    /// Value is the default of T, which is null for reference types.
    /// </summary>
    public static StandaloneAlertResult<T> Fail(int statusCode, string error) => new(default, statusCode, error);
}
