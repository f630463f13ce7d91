/*
 * Describes the JSON settings for running a backtest against historical quotes, and validates them
 * together with the enclosing backtest request. Unknown JSON members make deserialization fail.
 * The property defaults apply when the JSON leaves a member out. AddValidationErrors reads the
 * quote settings from the request, checks each rule independently, and appends one message per
 * broken rule to a caller-owned list. UsesDefaultMassiveArchive feeds into that validation to
 * decide whether an explicit cache source is needed.
 */
using System.Text.Json.Serialization;
using WELVORO.Engine;
using WELVORO.Optimization;
using Messages = Localization.Messages;

namespace WELVORO.Api.Models;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed partial record BacktestHistoricalQuoteExecutionRequest
{
    [JsonPropertyName("mode")]
    public string Mode { get; init; } = HistoricalQuoteExecutionModes.Disabled;

    [JsonPropertyName("symbolMapping")]
    public string SymbolMapping { get; init; } = HistoricalQuoteSymbolMappingModes.LocalSymbol;

    [JsonPropertyName("missingQuotePolicy")]
    public string MissingQuotePolicy { get; init; } = MissingHistoricalQuotePolicies.Reject;

    [JsonPropertyName("invalidQuotePolicy")]
    public string InvalidQuotePolicy { get; init; } = InvalidHistoricalQuotePolicies.Reject;

    /// <summary>
    /// Defaults to 0, which fails the (0, 86400] range check, so a request must supply a positive
    /// age of at most one day.
    /// </summary>
    [JsonPropertyName("maxQuoteAgeSeconds")]
    public decimal MaxQuoteAgeSeconds { get; init; }

    /// <summary>
    /// Null means no gap limit; only a supplied value is range-checked.
    /// </summary>
    [JsonPropertyName("maxQuoteGapSeconds")]
    public decimal? MaxQuoteGapSeconds { get; init; }

    [JsonPropertyName("cacheManifestPath")]
    public string? CacheManifestPath { get; init; }

    [JsonPropertyName("cacheDirectory")]
    public string? CacheDirectory { get; init; }

    [JsonPropertyName("downloadMissingQuotes")]
    public bool DownloadMissingQuotes { get; init; }

    [JsonPropertyName("fallbackCacheDirectory")]
    public string? FallbackCacheDirectory { get; init; }

    [JsonPropertyName("provider")]
    public string? Provider { get; init; }

    [JsonPropertyName("feed")]
    public string? Feed { get; init; }

    [JsonPropertyName("cacheVersion")]
    public string? CacheVersion { get; init; }

    [JsonPropertyName("sessionCalendar")]
    public EquitySessionCalendarDataset? SessionCalendar { get; init; }

    /// <summary>
    /// True only when the normalized mode is not explicit ticks and no manifest, cache directory,
    /// fallback directory or download is requested. AddValidationErrors uses it to waive the rule
    /// that exactly one cache source is required.
    /// </summary>
    public bool UsesDefaultMassiveArchive =>
        HistoricalQuoteExecutionModes.Normalize(Mode) != HistoricalQuoteExecutionModes.ExplicitTicks &&
        string.IsNullOrWhiteSpace(CacheManifestPath) &&
        string.IsNullOrWhiteSpace(CacheDirectory) &&
        !DownloadMissingQuotes &&
        string.IsNullOrWhiteSpace(FallbackCacheDirectory);

    /// <summary>
    /// Only appends to errors and never throws or clears the list, so callers can merge messages
    /// from other validators. A request without quote settings adds nothing.
    /// </summary>
    internal static void AddValidationErrors(BacktestRequest request, List<string> errors)
    {
        var quote = request.HistoricalQuoteExecution;
        if (quote is null)
        {
            return;
        }

        var mode = quote.Mode;
        // The setup is unsupported when the mode matches the disabled value, is neither quotes nor
        // explicit ticks, or the provider is neither of the two accepted providers.
        var unsupported = mode == Messages.DisabledMode() ||
            !(mode == Messages.QuotesMode() || mode == Messages.ExplicitTicksMode()) ||
            !(quote.Provider == Messages.PrimaryQuoteProvider() || quote.Provider == Messages.DefaultArchiveProvider());
        if (unsupported ||
            quote.Feed != Messages.RequiredFeed() ||
            quote.SymbolMapping != Messages.RequiredSymbolMapping())
        {
            errors.Add(Messages.UnsupportedQuoteExecutionSetup());
        }

        if (quote.MaxQuoteAgeSeconds <= 0m || quote.MaxQuoteAgeSeconds > 86400m)
        {
            errors.Add(Messages.InvalidMaxQuoteAge());
        }

        if (quote.MaxQuoteGapSeconds is decimal maxQuoteGap && (maxQuoteGap <= 0m || maxQuoteGap > 86400m))
        {
            errors.Add(Messages.InvalidMaxQuoteGap());
        }

        var missingPolicy = quote.MissingQuotePolicy;
        // The explicit-ticks pairing check in the else branch runs only after both policies are
        // accepted, so a bad policy yields one message, not two.
        if (!(missingPolicy == Messages.StrictMissingQuotePolicy() || missingPolicy == Messages.ExplicitTicksMissingQuotePolicy()) ||
            quote.InvalidQuotePolicy != Messages.RequiredInvalidQuotePolicy())
        {
            errors.Add(Messages.UnsupportedQuotePolicies());
        }
        else if (quote.MissingQuotePolicy == Messages.ExplicitTicksMissingQuotePolicy() &&
                 quote.Mode != Messages.ExplicitTicksMode())
        {
            errors.Add(Messages.MissingQuotePolicyRequiresExplicitTicks());
        }

        if (quote.CacheVersion != Messages.SupportedCacheVersion())
        {
            errors.Add(Messages.UnsupportedCacheVersion());
        }

        var hasManifest = !string.IsNullOrWhiteSpace(quote.CacheManifestPath);
        var hasDirectory = !string.IsNullOrWhiteSpace(quote.CacheDirectory);
        // Equal flags mean both or neither source is set. For example, manifest plus directory
        // always errors, because a non-blank manifest makes UsesDefaultMassiveArchive false.
        // Neither source with quotes mode and no download or fallback passes.
        if (hasManifest == hasDirectory && !quote.UsesDefaultMassiveArchive)
        {
            errors.Add(Messages.CacheSourceRequired());
        }

        // A manifest must be an absolute path, and its extension must match the expected one,
        // ignoring case.
        if (hasManifest &&
            (!Path.IsPathFullyQualified(quote.CacheManifestPath!) ||
             !string.Equals(Path.GetExtension(quote.CacheManifestPath), Messages.CacheManifestExtension(), StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add(Messages.InvalidCacheManifestPath());
        }

        if (hasDirectory && !Path.IsPathFullyQualified(quote.CacheDirectory!))
        {
            errors.Add(Messages.InvalidCacheDirectory());
        }

        // A fallback directory is accepted only alongside a primary cache directory, and it must
        // itself be absolute.
        if (!string.IsNullOrWhiteSpace(quote.FallbackCacheDirectory) &&
            (!hasDirectory || !Path.IsPathFullyQualified(quote.FallbackCacheDirectory)))
        {
            errors.Add(Messages.InvalidFallbackCacheDirectory());
        }

        if (hasManifest && quote.DownloadMissingQuotes)
        {
            errors.Add(Messages.DownloadWithManifestNotAllowed());
        }

        if (quote.Provider == Messages.DefaultArchiveProvider() &&
            (hasManifest || !string.IsNullOrWhiteSpace(quote.FallbackCacheDirectory)))
        {
            errors.Add(Messages.ProviderCacheSourceNotAllowed());
        }

        // RunOn is allowed only with the default archive provider; any non-null message from
        // GetRunOnValidationError is recorded.
        if (!string.IsNullOrWhiteSpace(request.RunOn))
        {
            if (quote.Provider != Messages.DefaultArchiveProvider())
            {
                errors.Add(Messages.RunOnProviderNotSupported());
            }
            else
            {
                var runOnError = quote.GetRunOnValidationError();
                if (runOnError != null)
                {
                    errors.Add(runOnError);
                }
            }
        }

        if (request.FillMarketOrdersOnBarClose)
        {
            errors.Add(Messages.FillOnBarCloseNotSupported());
        }

        // A drawdown limit on the request or on any execution account triggers this single error.
        if (request.MaxDrawdownStopPct.HasValue ||
            request.MaxDrawdownFromStartPct.HasValue ||
            request.ExecutionAccounts?.Any(account => account.MaxDrawdownPct.HasValue) == true)
        {
            errors.Add(Messages.DrawdownStopsNotSupported());
        }

        // The calendar can come from the quote settings or from the index universe; either one is
        // enough.
        if (quote.SessionCalendar is null && request.IndexUniverse?.SessionCalendar is null)
        {
            errors.Add(Messages.SessionCalendarRequired());
        }

        // Returning here still keeps every error gathered above.
        if (request.Instruments is null)
        {
            return;
        }

        // Null instrument entries are skipped rather than reported.
        foreach (var instrument in request.Instruments.Where(instrument => instrument is not null))
        {
            var expectedFeedId = quote.Provider == Messages.DefaultArchiveProvider()
                ? Messages.DefaultArchiveFeedId()
                : Messages.QuoteFeedId();

            // Any mismatch adds one combined message per instrument, naming its id and the
            // provider. Both resolutions must equal the same required value, and the spread value
            // must be exactly zero.
            if (instrument.DataFeedId != expectedFeedId ||
                instrument.HistoricalAdjustmentMode != Messages.RequiredAdjustmentMode() ||
                instrument.DataResolution != Messages.RequiredResolution() ||
                instrument.SourceResolution != Messages.RequiredResolution() ||
                instrument.EnableTickCallbacks ||
                instrument.EnableExtendedHours ||
                instrument.SpreadModel != Messages.RequiredSpreadModel() ||
                instrument.SpreadValue != 0m)
            {
                errors.Add($"{Messages.InstrumentErrorPrefix()}{instrument.Id}{Messages.InstrumentErrorProviderPart()}{quote.Provider}{Messages.InstrumentErrorSuffix()}");
            }
        }
    }
}
