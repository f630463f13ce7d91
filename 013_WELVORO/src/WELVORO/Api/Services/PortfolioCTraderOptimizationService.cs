/*
 * Validates portfolio cTrader optimization requests and backtest producer identities, reconciles
 * saved jobs left in the Running state, serves results and sleeve states, and writes reuse markers
 * that bind an existing backtest run to a complete optimization spec. Reads look in the in-memory
 * jobs map first and fall back to the saved history held by resultSerializer. Startup
 * reconciliation takes a cross-process lock on each job folder, so only the host holding that lock
 * rewrites the job. Reuse markers are written to a temporary file and then moved into place, with
 * the run and producer revalidated around the move. IsValidSpec checks a spec on its own, and
 * MatchesSpec compares two specs field by field using ordinal string comparison.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using WELVORO.Api.Models;
using WELVORO.Core.Concurrency;
using WELVORO.Data;
using WELVORO.Optimization.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class PortfolioCTraderOptimizationService : IDisposable, IAsyncDisposable
{
    private const int RetainedProcessOutputLimit = 128;
    private const string ReuseMarkerFileName = ".welvoro-reuse.json";

    /// <summary>
    /// Used when serializing the optimization spec into a reuse marker.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions;
    private static readonly Dictionary<string, string> LookupTable;

    private readonly ILogger<PortfolioCTraderOptimizationService> logger;
    /// <summary>
    /// Store for saved jobs: it lists saved optimizations, gives job folders, and loads and saves
    /// requests and results.
    /// </summary>
    private readonly PortfolioCTraderOptimizationResultSerializer resultSerializer;
    private readonly PortfolioOptimizationResultSerializer portfolioResultSerializer;
    private readonly OptimizationResultSerializer optimizationResultSerializer;
    private readonly WebSocketHandler webSocketHandler;
    private Task backgroundTask;
    private Func<Task> backgroundWork;
    private Func<CancellationToken, Task> runOverride;
    private Func<PortfolioCTraderOptimizationJob, WELVORO.Api.Models.PortfolioCTraderOptimizationResult, PortfolioJobStatus, string, Task> persistOverride;

    /// <summary>
    /// Runs synchronously, blocking on each async load and save. Every saved job still marked
    /// Running is rewritten as Failed, unless another process holds that job's folder lock. The
    /// first job whose request is missing or whose save fails aborts the whole pass, so any later
    /// Running entries are left untouched.
    /// </summary>
    private void ReconcileInterruptedJobs()
    {
        // Materialized before the loop so the list of jobs to process is fixed before any of them
        // is rewritten.
        var entries = resultSerializer.GetSavedOptimizations()
            .Where(static entry => entry.Status == PortfolioJobStatus.Running).ToArray();
        for (var index = 0; index < entries.Length; index++)
        {
            var reference = entries[index];
            // The using declaration holds the lock for the rest of the iteration, covering both
            // the load and the save, and releases it even when the catch block rethrows.
            using var claim = CrossProcessFileLock.TryAcquire(
                resultSerializer.GetJobFolder(reference.Id),
                Resources.ProviderCatalog.JobLockName());
            // A null claim means the lock could not be taken. The job is skipped and keeps its
            // Running status in history.
            if (claim is null)
            {
                logger.LogInformation(
                    "Saved portfolio optimization job {JobId} is running in another host.",
                    reference.Id);
                continue;
            }

            WELVORO.Api.Models.PortfolioCTraderOptimizationRecordedRequest? request;
            try
            {
                // A missing request is thrown as an exception here so that the catch block below
                // reports it with the same corrupt-history error as any other failure.
                request = resultSerializer.LoadRequestAsync(reference.Id)
                    .GetAwaiter().GetResult()
                    ?? throw new InvalidDataException(
                        "The canonical request was not found for portfolio " +
                        "optimization job " + reference.Id + ".");
                // One timestamp is used for both the result and the saved completion time, so the
                // two never disagree.
                var completedAtUtc = DateTime.UtcNow;
                var result = BuildInterruptedResult(
                    reference,
                    request,
                    completedAtUtc,
                    "The recorded process ended before it could persist a " +
                    "terminal result. Start a new portfolio optimization to " +
                    "refresh this combined result from current source data.");
                // The original start time and strategy progress counts are kept, so history shows
                // how far the interrupted job got before it was marked Failed.
                resultSerializer.SaveAsync(
                    reference.Id,
                    request,
                    result,
                    WELVORO.Optimization.Portfolio.PortfolioJobStatus.Failed,
                    reference.StartedAtUtc,
                    completedAtUtc,
                    reference.CompletedStrategies,
                    reference.TotalStrategies,
                    "The recorded process ended before it could persist a " +
                    "terminal result. Start a new portfolio optimization to " +
                    "refresh this combined result from current source data.",
                    CancellationToken.None)
                    .GetAwaiter().GetResult();
                logger.LogWarning(
                    "Portfolio optimization job {JobId} was marked failed during startup reconciliation.",
                    reference.Id);
            }
            catch (Exception exception)
            {
                // Wraps every failure, including a missing request, and keeps the cause as the
                // inner exception. The exception leaves the method and stops reconciliation.
                throw new InvalidDataException(
                    "Portfolio optimization history is corrupt at job " +
                    reference.Id + ".",
                    exception);
            }
        }
    }

    /// <summary>
    /// Decides whether an existing spec describes the same inputs as a requested one. ReportSha256
    /// is not among the compared fields. Strings must match exactly, including case. Decimal
    /// equality ignores scale, so a StartingCash of 10000 matches 10000.00.
    /// </summary>
    private static bool MatchesSpec(
        OptimizationSpec existing,
        OptimizationSpec requested)
    {
        // Parameter sets match only when the counts are equal and every requested key exists with
        // an ordinally equal value. For example, existing {a:"1", b:"2"} against requested {a:"1"}
        // fails on the count, and {a:"1"} against {a:"01"} fails on the value.
        return existing.SchemaVersion == requested.SchemaVersion &&
            string.Equals(existing.StrategyId, requested.StrategyId, StringComparison.Ordinal) &&
            string.Equals(existing.StrategyType, requested.StrategyType, StringComparison.Ordinal) &&
            string.Equals(existing.InstrumentId, requested.InstrumentId, StringComparison.Ordinal) &&
            string.Equals(existing.Symbol, requested.Symbol, StringComparison.Ordinal) &&
            string.Equals(existing.Period, requested.Period, StringComparison.Ordinal) &&
            string.Equals(existing.BotProject, requested.BotProject, StringComparison.Ordinal) &&
            string.Equals(existing.AlgoSha256, requested.AlgoSha256, StringComparison.Ordinal) &&
            string.Equals(existing.DataMode, requested.DataMode, StringComparison.Ordinal) &&
            string.Equals(existing.ExecutionAccountId, requested.ExecutionAccountId, StringComparison.Ordinal) &&
            string.Equals(existing.BrokerId, requested.BrokerId, StringComparison.Ordinal) &&
            string.Equals(existing.BrokerAccountId, requested.BrokerAccountId, StringComparison.Ordinal) &&
            string.Equals(existing.AccountCurrency, requested.AccountCurrency, StringComparison.Ordinal) &&
            string.Equals(existing.ReportingCurrency, requested.ReportingCurrency, StringComparison.Ordinal) &&
            existing.StartDateUtc == requested.StartDateUtc &&
            existing.EndDateUtc == requested.EndDateUtc &&
            existing.StartingCash == requested.StartingCash &&
            existing.SpreadPips == requested.SpreadPips &&
            existing.CommissionRate == requested.CommissionRate &&
            string.Equals(existing.ProducerTransport, requested.ProducerTransport, StringComparison.Ordinal) &&
            string.Equals(existing.ProducerReference, requested.ProducerReference, StringComparison.Ordinal) &&
            string.Equals(existing.ProducerCliVersion, requested.ProducerCliVersion, StringComparison.Ordinal) &&
            string.Equals(existing.ProducerCliSha256, requested.ProducerCliSha256, StringComparison.Ordinal) &&
            existing.Parameters.Count == requested.Parameters.Count &&
            requested.Parameters.All(parameter =>
                existing.Parameters.TryGetValue(parameter.Key, out var value) &&
                string.Equals(value, parameter.Value, StringComparison.Ordinal));
    }

    /// <summary>
    /// A spec is valid only with schema version 2, well-formed hashes, non-blank identity fields
    /// and one of the two catalog data modes. Its dates must be set and in order, starting cash
    /// must be positive, costs must not be negative, parameter keys must not be blank, and its
    /// producer fields must fit its transport.
    /// </summary>
    private static bool IsValidSpec(OptimizationSpec spec)
    {
        if (spec.SchemaVersion != 2 ||
            !IsSha256(spec.ReportSha256) ||
            string.IsNullOrWhiteSpace(spec.StrategyId) ||
            string.IsNullOrWhiteSpace(spec.StrategyType) ||
            string.IsNullOrWhiteSpace(spec.InstrumentId) ||
            string.IsNullOrWhiteSpace(spec.Symbol) ||
            string.IsNullOrWhiteSpace(spec.Period) ||
            string.IsNullOrWhiteSpace(spec.BotProject) ||
            !IsSha256(spec.AlgoSha256) ||
            string.IsNullOrWhiteSpace(spec.ExecutionAccountId) ||
            string.IsNullOrWhiteSpace(spec.BrokerId) ||
            string.IsNullOrWhiteSpace(spec.BrokerAccountId) ||
            string.IsNullOrWhiteSpace(spec.AccountCurrency) ||
            string.IsNullOrWhiteSpace(spec.ReportingCurrency))
        {
            return false;
        }

        if (spec.DataMode != Resources.ProviderCatalog.FirstDataMode() &&
            spec.DataMode != Resources.ProviderCatalog.SecondDataMode())
        {
            return false;
        }

        // An end date equal to the start date passes. A starting cash of zero fails, while a
        // spread or commission of zero passes.
        if (spec.StartDateUtc == default ||
            spec.EndDateUtc == default ||
            spec.EndDateUtc < spec.StartDateUtc ||
            spec.StartingCash <= decimal.Zero ||
            spec.SpreadPips < decimal.Zero ||
            spec.CommissionRate < decimal.Zero ||
            spec.Parameters is null ||
            spec.Parameters.Any(parameter => string.IsNullOrWhiteSpace(parameter.Key)))
        {
            return false;
        }

        // A local producer must carry a reference, a CLI version and a well-formed CLI hash.
        if (spec.ProducerTransport == Resources.ProviderCatalog.LocalProducerTransport())
        {
            return !string.IsNullOrWhiteSpace(spec.ProducerReference) &&
                IsSha256(spec.ProducerCliSha256) &&
                !string.IsNullOrWhiteSpace(spec.ProducerCliVersion);
        }

        // A remote producer must point at a sidecar endpoint and must leave both CLI fields null.
        // A version or hash on a remote spec makes it invalid.
        if (spec.ProducerTransport == Resources.ProviderCatalog.RemoteProducerTransport())
        {
            return IsSidecarEndpoint(spec.ProducerReference) &&
                spec.ProducerCliSha256 is null &&
                spec.ProducerCliVersion is null;
        }

        // Any other transport value is rejected.
        return false;
    }

    /// <summary>
    /// Throws unless the report's settings object names the expected kind, holds a numeric value
    /// decimal-equal to expectedValue and has its applied flag set to true. Because decimal
    /// equality ignores scale, an expected 10000 accepts a report value of 10000.0.
    /// </summary>
    private static void EnsureReportSetting(
        JsonElement report,
        decimal expectedValue,
        string reportPath)
    {
        // The conditions short-circuit in order. GetBoolean is only reached once the kind has been
        // checked to be True or False, because it throws on any other kind.
        if (!report.TryGetProperty(Resources.ProviderCatalog.ReportSettingsProperty(), out var settings) ||
            settings.ValueKind != JsonValueKind.Object ||
            !settings.TryGetProperty(Resources.ProviderCatalog.ReportKindProperty(), out var kind) ||
            kind.ValueKind != JsonValueKind.String ||
            !string.Equals(
                kind.GetString(),
                Resources.ProviderCatalog.ExpectedReportKind(),
                StringComparison.Ordinal) ||
            !settings.TryGetProperty(Resources.ProviderCatalog.ReportValueProperty(), out var amount) ||
            amount.ValueKind != JsonValueKind.Number ||
            !amount.TryGetDecimal(out var value) ||
            value != expectedValue ||
            !settings.TryGetProperty(Resources.ProviderCatalog.ReportAppliedProperty(), out var applied) ||
            applied.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
            !applied.GetBoolean())
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.ReportMismatchPrefix() +
                reportPath +
                Resources.ProviderCatalog.ReportMismatchSuffix());
        }
    }

    /// <summary>
    /// Accepts only a data profile with exactly one instrument whose id is the primary instrument
    /// id. Zero or two instruments, or a mismatched id, throws.
    /// </summary>
    private static StrategyInstrumentReference ResolveInstrument(
        StrategyOptimizationSpec spec)
    {
        if (spec.DataProfile.Instruments.Count != 1)
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.StrategyPrefix() +
                spec.StrategyId +
                Resources.ProviderCatalog.SingleInstrumentRequired());
        }

        var instrument = spec.DataProfile.Instruments[0];
        if (!string.Equals(
                instrument.Id,
                spec.DataProfile.PrimaryInstrumentId,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.StrategyPrefix() +
                spec.StrategyId +
                Resources.ProviderCatalog.InstrumentMismatchHead() +
                instrument.Id +
                Resources.ProviderCatalog.InstrumentMismatchMiddle() +
                Resources.ProviderCatalog.InstrumentMismatchTail() +
                spec.DataProfile.PrimaryInstrumentId +
                ".");
        }

        return instrument;
    }

    /// <summary>
    /// The checks run in a fixed order, and the first failure throws. They cover null and blank
    /// ids, source selection, the algos root, the data mode, the timeout, the backtests-root rules
    /// and finally the execution settings.
    /// </summary>
    internal static void ValidateRequest(
        WELVORO.Api.Models.PortfolioCTraderOptimizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(
            request,
            Resources.ProviderCatalog.RequestParameterName());
        ArgumentException.ThrowIfNullOrWhiteSpace(
            request.SourcePortfolioOptimizationId,
            Resources.ProviderCatalog.SourceOptimizationIdParameterName());
        ArgumentException.ThrowIfNullOrWhiteSpace(
            request.SourceCandidateId,
            Resources.ProviderCatalog.SourceCandidateIdParameterName());
        ValidateSourceSelection(request);
        ValidateAlgosRoot(request.CTraderAlgosRoot);
        ValidateDataMode(request.DataMode);
        // The timeout must be at least 60 seconds, so 59 is rejected and 60 is accepted.
        if (request.TimeoutSeconds < 60)
        {
            throw new ArgumentOutOfRangeException(
                Resources.ProviderCatalog.TimeoutParameterName(),
                Resources.ProviderCatalog.TimeoutTooShort());
        }

        if (request.ReuseExistingBacktests)
        {
            if (string.IsNullOrWhiteSpace(request.ExistingBacktestsRoot))
            {
                throw new ArgumentException(
                    Resources.ProviderCatalog.BacktestsRootRequired());
            }

            // GetFullPath resolves a relative root against the current directory before the
            // existence check.
            var root = Path.GetFullPath(request.ExistingBacktestsRoot);
            if (!Directory.Exists(root))
            {
                throw new DirectoryNotFoundException(
                    Resources.ProviderCatalog.BacktestsRootMissing() + root);
            }
        }
        else if (!string.IsNullOrWhiteSpace(request.ExistingBacktestsRoot))
        {
            throw new ArgumentException(
                Resources.ProviderCatalog.BacktestsRootWithoutReuse());
        }

        ValidateExecutionSettings(request);
    }

    /// <summary>
    /// Only native CLI producers are checked; any other transport returns without checks. The
    /// stored Reference must equal the full path that IdentifyProducer records, and the file's
    /// current version and SHA-256 must match. A relative reference, or a binary that has changed
    /// since it was recorded, therefore throws.
    /// </summary>
    internal static void ValidateProducerIdentity(
        WELVORO.Api.Models.CTraderBacktestProducerIdentity producer)
    {
        ArgumentNullException.ThrowIfNull(
            producer,
            Resources.ProviderCatalog.ProducerParameterName());
        if (producer.Transport != CTraderBacktestTransport.NativeCli)
        {
            return;
        }

        if (!File.Exists(producer.Reference))
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.ProducerPrefix() +
                producer.Reference +
                Resources.ProviderCatalog.ProducerFileMissing());
        }

        var current = IdentifyProducer(producer.Reference);
        if (!string.Equals(current.Reference, producer.Reference, StringComparison.Ordinal) ||
            !string.Equals(current.CliVersion, producer.CliVersion, StringComparison.Ordinal) ||
            !string.Equals(current.CliSha256, producer.CliSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.ProducerPrefix() +
                producer.Reference +
                Resources.ProviderCatalog.ProducerChanged());
        }
    }

    /// <summary>
    /// Turns a parameter value into text without trimming. JSON strings are unwrapped, JSON numbers
    /// keep their raw text so 1.50 stays "1.50", booleans use the catalog literals, and
    /// IFormattable values use the invariant culture, so 1.5m gives "1.5" under any locale.
    /// </summary>
    private static string FormatValue(object? value)
    {
        return value switch
        {
            null => string.Empty,
            JsonElement { ValueKind: JsonValueKind.String } element =>
                element.GetString() ?? string.Empty,
            JsonElement { ValueKind: JsonValueKind.Number } element =>
                element.GetRawText(),
            JsonElement { ValueKind: JsonValueKind.True } =>
                Resources.ProviderCatalog.TrueLiteral(),
            JsonElement { ValueKind: JsonValueKind.False } =>
                Resources.ProviderCatalog.FalseLiteral(),
            bool flag => flag
                ? Resources.ProviderCatalog.TrueLiteral()
                : Resources.ProviderCatalog.FalseLiteral(),
            IFormattable formattable =>
                formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };
    }

    /// <summary>
    /// Like FormatValue, but trims surrounding whitespace and sends every JsonElement, whatever its
    /// kind, through NormalizeJsonValue. For example, the string " 5 " becomes "5".
    /// </summary>
    private static string NormalizeValue(object? value)
    {
        return value switch
        {
            null => string.Empty,
            JsonElement element => NormalizeJsonValue(element),
            bool flag => flag
                ? Resources.ProviderCatalog.TrueLiteral()
                : Resources.ProviderCatalog.FalseLiteral(),
            IFormattable formattable =>
                formattable.ToString(null, CultureInfo.InvariantCulture).Trim(),
            _ => (value.ToString() ?? string.Empty).Trim(),
        };
    }

    /// <summary>
    /// Reads root[section][property] as an int and returns null when either is missing. A number
    /// must fit in Int32, so 3.5 or 3e10 gives null. A string is parsed with NumberStyles.Integer,
    /// so "42" and " 42 " both give 42 while "4.2" gives null.
    /// </summary>
    private static int? ReadNestedInt(
        JsonElement root,
        string sectionName,
        string propertyName)
    {
        // TryGetProperty throws on non-object elements, so root and any section present must be
        // JSON objects.
        if (!root.TryGetProperty(sectionName, out var section) ||
            !section.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        if (property.ValueKind == JsonValueKind.Number)
        {
            return property.TryGetInt32(out var number) ? number : null;
        }

        if (property.ValueKind == JsonValueKind.String)
        {
            return int.TryParse(
                property.GetString(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsed)
                ? parsed
                : null;
        }

        return null;
    }

    /// <summary>
    /// An existing file wins over URL parsing. It becomes a native CLI identity with its full path,
    /// a fixed version string and a lowercase hex SHA-256 of its contents. Otherwise, an absolute
    /// http or https URL with a host becomes a sidecar identity with the reference kept exactly as
    /// given. Anything else throws.
    /// </summary>
    private static WELVORO.Api.Models.CTraderBacktestProducerIdentity IdentifyProducer(
        string reference)
    {
        if (File.Exists(reference))
        {
            var path = Path.GetFullPath(reference);
            using var stream = File.OpenRead(path);
            return new WELVORO.Api.Models.CTraderBacktestProducerIdentity
            {
                Transport = CTraderBacktestTransport.NativeCli,
                Reference = path,
                CliVersion = "welvoro-ctrader-backtest 0.1.0",
                CliSha256 = Convert.ToHexString(
                    SHA256.HashData(stream)).ToLowerInvariant(),
            };
        }

        if (Uri.TryCreate(
                reference,
                UriKind.Absolute,
                out var uri) &&
            uri.IsAbsoluteUri &&
            (uri.Scheme == Uri.UriSchemeHttp ||
                uri.Scheme == Uri.UriSchemeHttps) &&
            !string.IsNullOrWhiteSpace(uri.Host))
        {
            return new WELVORO.Api.Models.CTraderBacktestProducerIdentity
            {
                Transport = CTraderBacktestTransport.OciTcpJson,
                Reference = reference,
            };
        }

        throw new InvalidDataException(
            "The cTrader backtest producer '" + reference + "' is " +
            "neither an existing local file nor an absolute HTTP/HTTPS " +
            "sidecar endpoint.");
    }

    /// <summary>
    /// Awaits the restore of saved jobs, which runs through the background dispatcher.
    /// </summary>
    public async Task InitializeAsync()
    {
        await backgroundDispatcher.RunAsync(RestoreSavedJobs).ConfigureAwait(false);
    }

    /// <summary>
    /// A live job answers from its current snapshot, whose Result may still be null. Otherwise the
    /// saved result is loaded, and load errors propagate to the caller.
    /// </summary>
    public async Task<WELVORO.Api.Models.PortfolioCTraderOptimizationResult?> GetResultAsync(
        string jobId,
        CancellationToken cancellationToken = default)
    {
        if (jobs.TryGetValue(jobId, out var job))
        {
            return job.GetSnapshot().Result;
        }

        return await resultSerializer.LoadResultAsync(jobId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A live job yields a copy of its sleeve list. For saved jobs, unreadable history
    /// (InvalidDataException, IOException or JsonException) is reported as null, the same as a
    /// missing result. Other exceptions, including cancellation, propagate. One sleeve state is
    /// built per strategy result.
    /// </summary>
    public async Task<List<WELVORO.Api.Models.PortfolioCTraderSleeveState>?> LoadSleevesAsync(
        string jobId,
        CancellationToken cancellationToken)
    {
        if (jobs.TryGetValue(jobId, out var job))
        {
            return job.Sleeves.ToList();
        }

        WELVORO.Api.Models.PortfolioCTraderOptimizationResult? result;
        try
        {
            result = await resultSerializer.LoadResultAsync(jobId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException or JsonException)
        {
            return null;
        }

        return result?.StrategyResults
            .Select(strategy => CreateSleeveState(result, strategy))
            .ToList();
    }

    /// <summary>
    /// Only in-memory jobs can be awaited, so an unknown or history-only id returns null at once.
    /// Otherwise the call waits for the terminal state and returns a captured copy, and
    /// cancellation throws out of WaitAsync.
    /// </summary>
    public async Task<PortfolioCTraderOptimizationJob?> WaitForJobAsync(
        string jobId,
        CancellationToken cancellationToken)
    {
        if (!jobs.TryGetValue(jobId, out var job))
        {
            return null;
        }

        await job.TerminalState.WaitAsync(cancellationToken).ConfigureAwait(false);
        return CaptureJob(job);
    }

    /// <summary>
    /// The caller's data mode must equal the candidate's. The spec is built from the run's report,
    /// written to a uniquely named temporary file and moved over the marker path. Run and producer
    /// validation repeats before and after the move, so a change to either during the write fails
    /// the call.
    /// </summary>
    private static async Task WriteReuseMarkerAsync(
        string dataMode,
        OptimizationCandidate candidate,
        RunSpec run,
        WELVORO.Api.Models.CTraderBacktestProducerIdentity producer,
        string runPath,
        RequestedRun requested,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(dataMode, candidate.DataMode, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                Resources.ProviderCatalog.DataModeMismatch());
        }

        ValidateRun(run);
        ValidateProducerIdentity(producer);
        var spec = BuildOptimizationSpec(
            LoadRunReport(runPath),
            run.AlgoSha256,
            candidate,
            requested.SourceRequest.StartDate,
            requested.SourceRequest.EndDate,
            requested.StartingCash,
            producer);
        // The marker path is runPath with the catalog suffix appended. The GUID in the temporary
        // name keeps concurrent writers from sharing a file.
        var markerPath = runPath + Resources.ProviderCatalog.ReuseMarkerSuffix();
        var temporaryPath = markerPath +
            Resources.ProviderCatalog.TemporaryPrefix() +
            Guid.NewGuid().ToString(Resources.ProviderCatalog.GuidFormat()) +
            Resources.ProviderCatalog.TemporarySuffix();
        try
        {
            try
            {
                await File.WriteAllTextAsync(
                    temporaryPath,
                    JsonSerializer.Serialize(spec, SerializerOptions),
                    cancellationToken).ConfigureAwait(false);
                ValidateRun(run);
                ValidateProducerIdentity(producer);
                // Overwrite is allowed, so an earlier marker is replaced in a single move.
                File.Move(temporaryPath, markerPath, true);
                ValidateRun(run);
                ValidateProducerIdentity(producer);
            }
            catch
            {
                // On any failure, the marker at this path is deleted, including one left by an
                // earlier successful write, so no marker remains for a run that failed here.
                if (File.Exists(markerPath))
                {
                    File.Delete(markerPath);
                }

                throw;
            }
        }
        finally
        {
            // The temporary file is removed whether the write succeeded, failed or was cancelled.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// One strategy's inputs for a run. SpreadPips may be null here, and Parameters keeps the raw
    /// values before they are formatted.
    /// </summary>
    private sealed record OptimizationCandidate(
        string StrategyId,
        string StrategyType,
        StrategyOptimizationSpec Spec,
        double Weight,
        Dictionary<string, object> Parameters,
        string Symbol,
        string Period,
        string BotProject,
        string DataMode,
        decimal? SpreadPips,
        decimal CommissionRate,
        string InstrumentId,
        string ExecutionAccountId,
        string BrokerId,
        string BrokerAccountId,
        string AccountCurrency,
        string ReportingCurrency);

    /// <summary>
    /// The instrument, account, currency and cost settings of a run. As a record, two scopes with
    /// equal field values compare equal.
    /// </summary>
    private sealed record ExecutionScope(
        string InstrumentId,
        string ExecutionAccountId,
        string BrokerId,
        string BrokerAccountId,
        string AccountCurrency,
        string ReportingCurrency,
        decimal? SpreadPips,
        decimal CommissionRate);

    /// <summary>
    /// The final metrics, equity curve and trades of a result, plus a completeness flag. Under
    /// record equality, the two lists are compared by reference, not by content.
    /// </summary>
    private sealed record ResultSnapshot(
        decimal FinalEquity,
        decimal NetProfit,
        decimal TotalReturnPercent,
        decimal MaxDrawdown,
        decimal MaxDrawdownPercent,
        decimal SharpeRatio,
        decimal ProfitFactor,
        decimal WinRate,
        int TradeCount,
        IReadOnlyList<PortfolioEquityPoint> EquityCurve,
        IReadOnlyList<WELVORO.Core.Models.Trade> Trades,
        bool IsComplete);
}
