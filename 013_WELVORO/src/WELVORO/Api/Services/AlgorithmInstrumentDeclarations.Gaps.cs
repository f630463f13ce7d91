using System.Reflection;
using System.Text.Json;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Core.Services;

namespace WELVORO.Api.Services;

public static partial class AlgorithmInstrumentDeclarations
{
    /// <summary>How long an algorithm's GetRequiredInstruments() may take.</summary>
    internal static readonly TimeSpan DeclarationTimeLimit = TimeSpan.FromSeconds(30);

    private const string DeclarationMethodName = "GetRequiredInstruments";

    /// <summary>An algorithm declares its instruments through a public GetRequiredInstruments().</summary>
    public static bool HasDeclarations(AlgorithmBase? algorithm) =>
        algorithm is not null && FindDeclarationMethod(algorithm.GetType()) is not null;

    internal static MethodInfo? FindDeclarationMethod(Type type) =>
        type.GetMethod(DeclarationMethodName, BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes) is { } method
            && typeof(IEnumerable<InstrumentDeclaration>).IsAssignableFrom(method.ReturnType)
            ? method
            : null;

    /// <summary>
    /// The preview's request: the posted body read as a backtest request (web naming, misspelled
    /// fields refused), for the algorithm the route names.
    /// </summary>
    public static BacktestRequest ReadPreview(JsonElement body, string algorithm)
    {
        var request = body.Deserialize<BacktestRequest>(JsonSerializerOptions.Web)
            ?? throw new ArgumentException("Request body required.");
        return request with { Algorithm = algorithm };
    }

    private static IReadOnlyList<InstrumentDeclaration> ReadDeclarations(AlgorithmBase algorithm, string algorithmName) =>
        ReadDeclarationsAsync(algorithm, algorithmName).GetAwaiter().GetResult();

    /// <summary>
    /// One declared instrument as a request instrument: the declaration's identity, feed and
    /// account (the request's account when it names none), over the symbol's properties.
    /// </summary>
    private static BacktestInstrumentRequest Resolve(
        BacktestRequest request,
        InstrumentDeclaration declaration,
        SymbolPropertiesDatabase database,
        InstrumentSource source,
        DateTime? addedAtUtc)
    {
        var properties = database.GetSymbolProperties(declaration.Symbol);
        return new BacktestInstrumentRequest(
            declaration.Symbol, addedAtUtc, declaration, properties.SecurityType.ToString(), null, null, null, null, null, null, null, null, null,
            properties.RootSymbol, null, properties.QuoteCurrency, null, null, null, false, false, false, properties.LotSize, properties.StepVolume,
            properties.MinVolume, null, null, 0m, properties.TickValue ?? 0m, null, null, 0m, null, 0m, 0m, properties.ContractMultiplier, false,
            false, null, null, properties.MinimumPriceVariation, properties.QuoteCurrency, null, null, 1m, null, properties.MarketOpenUtc,
            properties.MarketCloseUtc, null)
        {
            Id = declaration.Id,
            DataFeedId = declaration.DataFeedId,
            DataFeedAccountId = declaration.DataFeedAccountId,
            DataResolution = declaration.DataResolution,
            SourceResolution = declaration.SourceResolution,
            ExecutionAccountId = declaration.ExecutionAccountId ?? request.ExecutionAccountId ?? string.Empty,
            FillStyle = declaration.FillStyle?.ToString(),
            Source = source.ToString(),
            DeclarationState = "initialized",
            AddedAtUtc = addedAtUtc,
            MinimumPriceVariation = properties.MinimumPriceVariation,
            MaximumQuantity = properties.MaxVolume,
            InitialMarginPerContract = properties.InitialMarginPerContract,
        };
    }

    /// <summary>The optimization with its instruments merged from the declarations of the configured instance.</summary>
    private static OptimizationRequest PrepareDeclaredOptimization(
        OptimizationRequest request,
        AlgorithmBase algorithm,
        Dictionary<string, object?> parameters,
        SymbolPropertiesDatabase database)
    {
        var merged = Merge(OptimizationRequestNormalizer.ToBacktestRequest(request, parameters), algorithm, database);
        return request with { Instruments = merged.Instruments };
    }
}

/// <summary>The algorithm and its captured declaration call, read off the request thread.</summary>
internal sealed class DeclarationLoadContext
{
    public AlgorithmBase? Algorithm { get; set; }
    public Func<IEnumerable<InstrumentDeclaration>?>? Declarations { get; set; }

    public IReadOnlyList<InstrumentDeclaration> LoadDeclarations() => (Declarations?.Invoke() ?? []).ToList();
}

/// <summary>Applies parameter values to an algorithm's public properties and captures its declaration call.</summary>
internal static class ValueConverter
{
    public static Func<IEnumerable<InstrumentDeclaration>?> CaptureDeclarations(AlgorithmBase algorithm)
    {
        var method = AlgorithmInstrumentDeclarations.FindDeclarationMethod(algorithm.GetType())
            ?? throw new InvalidOperationException($"Algorithm '{algorithm.GetType().Name}' does not declare instruments.");
        return () =>
        {
            try { return (IEnumerable<InstrumentDeclaration>?)method.Invoke(algorithm, null); }
            catch (TargetInvocationException ex) when (ex.InnerException is not null) { throw ex.InnerException; }
        };
    }

    /// <summary>Each named value is set on the public settable property of that name (case-insensitive); null values and unknown names are skipped.</summary>
    public static void ApplyParameters(AlgorithmBase algorithm, IReadOnlyDictionary<string, object?>? parameters, string? _) =>
        AlgorithmFactory.ApplyParameters(algorithm, parameters);

    /// <summary>A parameter value (a JSON element, text or number) as the given type, as a property set from it would hold it.</summary>
    public static object? ConvertValue(object? value, Type type) =>
        value is null ? null : AlgorithmFactory.ConvertParameter(value, type);
}
