/*
 * Part of a background service that keeps risk runs: it validates requests to start a run and
 * reads saved run files back from disk. LoadRunAsync reads a file through ReadRunFileTextAsync,
 * then rejects anything that is not a schema-1 run whose id matches the file name. Run records and
 * execution states sit in ordinal-keyed concurrent maps. Queued run ids sit in a linked list
 * beside a single-slot semaphore.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public sealed partial class RiskRunService : BackgroundService
{
    private FactorRiskAnalysisService _factorRiskService;
    private LiquidityRiskAnalysisService _liquidityRiskService;
    private ILogger<RiskRunService> _logger;

    private async Task<RiskRun> LoadRunAsync(string path, CancellationToken ct)
    {
        string json = await ReadRunFileTextAsync(path, ct).ConfigureAwait(false);

        var run = WelvoroJsonSerializer.Deserialize<RiskRun>(json)
            ?? throw new InvalidDataException("Risk run file could not be deserialized.");

        // Every rejection uses the same message, so a caller cannot tell a wrong schema from a
        // null result or a mismatched file name.
        if (run.SchemaVersion != 1)
            throw new InvalidDataException("Risk run file could not be deserialized.");

        // The file stem must equal the run id plus ".risk-run", so a run with id abc passes only
        // when the stem is abc.risk-run.
        if (FileUtility.GetFileStem(path) != run.Id + ".risk-run")
            throw new InvalidDataException("Risk run file could not be deserialized.");

        return run;
    }

    private readonly string _storageRoot;
    private readonly ConcurrentDictionary<string, RunExecutionState> _executions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, RiskRun> _runs = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _executionSemaphore;
    private readonly LinkedList<string> _queuedRunIds = new();
    private readonly SemaphoreSlim _queueSemaphore = new(1, 1);

    internal static void ValidateStartRequest(RiskRunStartRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Name is not null)
        {
            // A null name is allowed. A supplied name must be at most 160 characters and contain
            // no control characters such as tab or newline.
            if (request.Name.Length > 160 || request.Name.Any(char.IsControl))
                throw new ArgumentException("Name is invalid.");
        }

        int sources = new object?[]
        {
            request.FactorResearch, request.FactorHoldings, request.FactorPortfolio,
            request.LiquidityResearch, request.LiquidityHoldings,
        }.Count(static value => value is not null);
        bool matches = request.SourceKind switch
        {
            nameof(RiskRunStartRequest.FactorResearch) => request.FactorResearch is not null,
            nameof(RiskRunStartRequest.FactorHoldings) => request.FactorHoldings is not null,
            nameof(RiskRunStartRequest.FactorPortfolio) => request.FactorPortfolio is not null,
            nameof(RiskRunStartRequest.LiquidityResearch) => request.LiquidityResearch is not null,
            nameof(RiskRunStartRequest.LiquidityHoldings) => request.LiquidityHoldings is not null,
            _ => false,
        };
        // Both rules must hold. With SourceKind "FactorHoldings", setting only FactorHoldings
        // passes. Setting FactorResearch instead gives sources 1 but matches false, and setting
        // two sources gives sources 2.
        if (sources != 1 || !matches)
            throw new ArgumentException("Exactly one source must be supplied and SourceKind must match it.");
    }

    private static async Task<string> ReadRunFileTextAsync(string path, CancellationToken ct)
    {
        // A limit of 64 * 1024 * 1024 = 67,108,864 bytes is passed to the read, and only then are
        // the bytes decoded to text.
        byte[] payload = await FileUtility.ReadAllBytesAsync(path, 64 * 1024 * 1024, ct).ConfigureAwait(false);
        using var reader = new StreamReader(new MemoryStream(payload, false));
        return await reader.ReadToEndAsync(ct).ConfigureAwait(false);
    }
}
