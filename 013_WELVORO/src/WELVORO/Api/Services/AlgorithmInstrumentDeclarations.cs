using WELVORO.Api.Models;
using WELVORO.Algorithms;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data;
using Analytics.Series;
using App.Conversion;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Reads and installs unified algorithm instrument declarations.
///
/// <para>
/// <c>GetRequiredInstruments()</c> may use algorithm-owned code, which can read
/// remote data or take arbitrary time. It must therefore never run on a Web
/// request thread: a hung user algorithm would hold an HttpContext and exhaust
/// thread-pool throughput. The bounded <see cref="Task.WaitAsync"/> continuation
/// ensures the caller cannot block for more than
/// <see cref="DeclarationTimeLimit"/> while a faulted, expensive user task
/// finishes and releases its resources on a thread-pool thread.
/// </para>
/// </summary>
public static partial class AlgorithmInstrumentDeclarations
{
    /// <summary>
    /// Builds an instance with no parameters. If the factory returns null, the request comes back
    /// unchanged.
    /// </summary>
    public static OptimizationRequest PrepareOptimization(
        OptimizationRequest request,
        Func<string, Dictionary<string, object?>?, AlgorithmBase> factory,
        SymbolPropertiesDatabase database)
    {
        var algorithm = factory(request.Algorithm, null);
        if (algorithm is null)
            return request;

        if (HasDeclarations(algorithm))
        {
            // Each named parameter starts at Start, else Min, else 0. Blank names are skipped, and
            // a repeated name makes ToDictionary throw.
            var parameters = BacktestSession.MergeParameters(
                request.Parameters
                    .Where(parameter => !string.IsNullOrWhiteSpace(parameter.Name))
                    .ToDictionary(
                        parameter => parameter.Name!,
                        parameter => (object?)(parameter.Start ?? parameter.Min ?? 0m),
                        StringComparer.Ordinal),
                request.FixedParameters);
            // The merged values are applied to the instance before it is passed on.
            ValueConverter.ApplyParameters(algorithm, parameters, null);
            return PrepareDeclaredOptimization(request, algorithm, parameters, database);
        }

        var probe = Merge(
            OptimizationRequestNormalizer.ToBacktestRequest(request, new Dictionary<string, object?>(), null, null),
            algorithm,
            database);
        // The request is only copied when the probe's instruments differ.
        return probe.Instruments == request.Instruments
            ? request
            : request with { Instruments = probe.Instruments };
    }

    public static BacktestRequest Merge(
        BacktestRequest request,
        AlgorithmBase? algorithm,
        SymbolPropertiesDatabase database)
    {
        // Without declarations, instruments added from the algorithm are dropped. When there are
        // none, the same request object is returned.
        if (!HasDeclarations(algorithm))
            return request.Instruments.Any(instrument => instrument.Source == nameof(InstrumentSource.Algorithm))
                ? request with
                {
                    Instruments = request.Instruments
                        .Where(instrument => instrument.Source != nameof(InstrumentSource.Algorithm))
                        .ToList()
                }
                : request;

        var declarations = ReadDeclarations(algorithm!, request.Algorithm);
        var configured = request.Instruments
            .Where(instrument => instrument.Source != nameof(InstrumentSource.Algorithm))
            .ToList();
        // The set is seeded with the configured symbols, so a declaration that reuses a configured
        // symbol is rejected as a duplicate. Matching is case-sensitive.
        var ownership = configured
            .Select(instrument => instrument.Symbol)
            .ToHashSet(StringComparer.Ordinal);
        // Configured instruments keep their order and come first; declared ones follow in
        // declaration order.
        var merged = new List<BacktestInstrumentRequest>(configured);
        foreach (var declaration in declarations)
        {
            if (declaration is null)
                throw new InvalidOperationException(
                    $"Algorithm '{request.Algorithm}' declared a null instrument.");
            if (!ownership.Add(declaration.Id))
                throw new InvalidOperationException(
                    $"Algorithm declares duplicate instrument '{declaration.Id}'.");
            // Each declaration resolves against the configured instruments only, never against
            // earlier declarations.
            merged.Add(Resolve(request with { Instruments = configured }, declaration, database, InstrumentSource.Algorithm, null));
        }

        return request with { Instruments = merged };
    }

    /// <summary>Runs user code off of the HTTP request thread and bounds its wait.</summary>
    private static async Task<IReadOnlyList<InstrumentDeclaration>> ReadDeclarationsAsync(
        AlgorithmBase algorithm,
        string algorithmName)
    {
        var context = new DeclarationLoadContext();
        context.Algorithm = algorithm;
        if (!HasDeclarations(context.Algorithm)) return [];

        // Task.Run so a synchronous user implementation cannot execute on the
        // caller's (request / UI) thread; the continuation-based WaitAsync then
        // returns the caller to its own context after at most DeclarationTimeLimit.
        try
        {
            context.Declarations = ValueConverter.CaptureDeclarations(context.Algorithm);
            // On timeout, WaitAsync stops waiting but does not stop the Task.Run work.
            return await Task.Run(() => context.LoadDeclarations())
                .WaitAsync(DeclarationTimeLimit)
                .ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            // The user's own task may still be running on its thread-pool
            // thread, while the caller is back on its own context, never blocked.
            throw new InvalidOperationException(
                $"Algorithm '{algorithmName}' did not declare its instruments within " +
                $"{DeclarationTimeLimit.TotalSeconds:0}s. Configure the scan to avoid the " +
                "limit, or use a lighter instrument-discovery mode.", ex);
        }
        catch (Exception ex)
        {
            // Any other failure, including one from CaptureDeclarations, is reported with the
            // algorithm name and kept as the inner exception.
            throw new InvalidOperationException(
                $"Algorithm '{algorithmName}' could not declare its instruments: {ex.Message}", ex);
        }
    }
}
