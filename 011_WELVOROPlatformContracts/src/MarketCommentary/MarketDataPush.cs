namespace WELVORO.Platform.Contracts.MarketCommentary;

/// <summary>One commentary item as returned by the API. Identity is
/// <see cref="Key"/> (stable, model- or host-supplied); <see cref="Id"/>
/// is the service-minted internal slug used in withdrawals and pushes.</summary>
public sealed class MarketCommentaryItemContract
{
    /// <summary>
    /// Id and Key are separate required strings, so code that matches an item from a push against a
    /// fetched item must use Id, not Key.
    /// </summary>
    public required string Id { get; init; }
    public required string Key { get; init; }
    public required string Kind { get; init; }
    public required string Headline { get; init; }
    public required string Summary { get; init; }
    public required string Commentary { get; init; }
    public required string Impact { get; init; }
    public required string Confirmation { get; init; }
    /// <summary>
    /// OccurredAtUtc, FirstPublishedAtUtc and UpdatedAtUtc are all required, so none of them can be
    /// left unset.
    /// </summary>
    public required DateTimeOffset OccurredAtUtc { get; init; }
    public required DateTimeOffset FirstPublishedAtUtc { get; init; }
    public required DateTimeOffset UpdatedAtUtc { get; init; }
    public required IReadOnlyList<MarketCommentaryTag> Tags { get; init; }
    public required IReadOnlyList<string> Themes { get; init; }
    public required IReadOnlyList<MarketCommentarySource> Sources { get; init; }
    /// <summary>
    /// RunId and Model are nullable here even though the publish request requires RunId, so readers
    /// must allow items that carry no run.
    /// </summary>
    public string? RunId { get; init; }
    public string? Model { get; init; }
    public required long Revision { get; init; }
}

/// <summary>Result of GET <c>/api/v1/market-commentary/items</c>.
/// An empty result still reports the revision.</summary>
public sealed class MarketCommentaryItemsResponse
{
    /// <summary>
    /// FromUtc and ToUtc are required even when Items is empty.
    /// </summary>
    public required DateTimeOffset FromUtc { get; init; }
    public required DateTimeOffset ToUtc { get; init; }
    /// <summary>Store revision at read time (ETag basis).</summary>
    public required long Revision { get; init; }
    /// <summary>Store last-modified time; null when the store is empty.
    /// Drives If-Modified-Since / Last-Modified.</summary>
    public DateTimeOffset? UpdatedAtUtc { get; init; }
    /// <summary>
    /// Items is required and non-nullable, so an empty result is an empty list, never null.
    /// </summary>
    public required IReadOnlyList<MarketCommentaryItemContract> Items { get; init; }
}

// --- publish write path -------------------------------------------------

/// <summary>POST <c>/api/v1/market-commentary/publish</c>. The service
/// validates each item against the platform vocabularies, sanitizes
/// the text, upserts on Key, and writes the run ledger row in the
/// same transaction as the set it produced.</summary>
public sealed class MarketCommentaryPublishRequest
{
    public required string RunId { get; init; }
    public string? Model { get; init; }
    public required IReadOnlyList<MarketCommentaryItemInput> Items { get; init; }
}

/// <summary>An item the service refused, with the service's own
/// rejection reasons (e.g. "unknown tag symbol 'XYZ'"). Rejection is
/// per item: one bad item never denies the rest of the set.</summary>
public sealed class MarketCommentaryRejectedItem
{
    /// <summary>
    /// A rejection is identified by the Key the caller submitted, not by a service-minted Id.
    /// </summary>
    public required string Key { get; init; }
    public required IReadOnlyList<string> Errors { get; init; }
}

/// <summary>Result of <see cref="MarketCommentaryPublishRequest"/>.
/// Counts partition the submitted items: Added + Updated + Unchanged +
/// Rejected.Count is the submitted total. Warnings are non-fatal.</summary>
public sealed class MarketCommentaryPublishResponse
{
    public required long Revision { get; init; }
    /// <summary>
    /// Example: ten submitted items might come back as Added 3, Updated 2, Unchanged 4 and one
    /// entry in Rejected.
    /// </summary>
    public required int Added { get; init; }
    public required int Updated { get; init; }
    public required int Unchanged { get; init; }
    public required IReadOnlyList<MarketCommentaryRejectedItem> Rejected { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
}

/// <summary>One run ledger entry, as reported by the runs endpoint and
/// returned with each run's outcome summary.</summary>
public sealed class MarketCommentaryRunRecord
{
    public required string RunId { get; init; }
    public required string Process { get; init; }
    public string? Model { get; init; }
    public string? Effort { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    /// <summary>
    /// FinishedAtUtc is nullable, unlike StartedAtUtc, so a run record may have no finish time.
    /// </summary>
    public DateTimeOffset? FinishedAtUtc { get; init; }
    public required string Outcome { get; init; }
    /// <summary>
    /// These counts are not required, so when omitted they stay 0 and look the same as a run that
    /// published or rejected nothing.
    /// </summary>
    public int ItemsPublished { get; init; }
    public int ItemsRejected { get; init; }
    /// <summary>
    /// These are nullable, so a missing cost or token figure stays distinct from a real zero.
    /// </summary>
    public decimal? CostUsd { get; init; }
    public long? InputTokens { get; init; }
    public long? OutputTokens { get; init; }
    public string? Note { get; init; }
}

/// <summary>GET <c>/api/v1/market-commentary/runs</c> result; most
/// recent first.</summary>
public sealed class MarketCommentaryRunsResponse
{
    public required IReadOnlyList<MarketCommentaryRunRecord> Runs { get; init; }
}

/// <summary>GET <c>/api/v1/market-commentary/status</c> —
/// the cheap health read of the commentary service.
/// <para>Revision/UpdatedAtUtc/ItemCount cover the curated store;
/// WithdrawnCount/LastRun cover the run ledger (null LastRun before
/// the first run); EquityTickerCount/EquityTickersRetrievedAtUtc
/// cover the equity-ticker refresh (null retrieval time until
/// the tickers have been loaded — distinct from "loaded with a
/// zero count").</para></summary>
public sealed class MarketCommentaryStatusContract
{
    public required long Revision { get; init; }
    public DateTimeOffset? UpdatedAtUtc { get; init; }
    public required int ItemCount { get; init; }
    /// <summary>
    /// WithdrawnCount is not required and defaults to 0 when unset, unlike ItemCount, which must
    /// always be set.
    /// </summary>
    public int WithdrawnCount { get; init; }
    public MarketCommentaryRunRecord? LastRun { get; init; }
    public required int EquityTickerCount { get; init; }
    public DateTimeOffset? EquityTickersRetrievedAtUtc { get; init; }
}

/// <summary>The model's whole input contract in one read: the
/// vocabulary values it must pick from, the maximum number of tags
/// per item, and where equity tickers are served from.</summary>
public sealed class MarketCommentaryCatalogContract
{
    /// <summary>
    /// MaximumTagsPerItem bounds the length of each item's Tags list.
    /// </summary>
    public required int MaximumTagsPerItem { get; init; }
    public required IReadOnlyList<string> Kinds { get; init; }
    public required IReadOnlyList<string> TagTypes { get; init; }
    public required IReadOnlyList<string> Currencies { get; init; }
    public required IReadOnlyList<string> Indices { get; init; }
    public required IReadOnlyList<string> Markets { get; init; }
    public required IReadOnlyList<string> Sectors { get; init; }
    public required string EquityTickerSource { get; init; }
}
