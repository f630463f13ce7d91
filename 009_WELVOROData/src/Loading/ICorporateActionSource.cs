using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>Loads source-backed corporate-action facts without changing persisted price records.</summary>
public interface ICorporateActionSource
{
    /// <summary>Gets the adjustment family represented by stored bars relative to actual exchange prices.</summary>
    /// <param name="symbol">Broker-normalized traded instrument.</param>
    /// <returns>The source-declared bar price basis.</returns>
    CorporateActionPriceBasis GetCorporateActionPriceBasis(Symbol symbol);

    /// <summary>Captures source identity and content metadata for a completed corporate-action query.</summary>
    /// <param name="symbol">Broker-normalized traded instrument.</param>
    /// <returns>Source dataset, version, and digest metadata for the most recent query.</returns>
    CorporateActionSourceFingerprint CaptureCorporateActionSourceFingerprint(Symbol symbol);

    /// <summary>Streams source-reported corporate actions whose declaration or effective timestamp overlaps an inclusive UTC interval.</summary>
    /// <param name="symbol">Broker-normalized traded instrument.</param>
    /// <param name="startUtc">Inclusive UTC start of the requested window.</param>
    /// <param name="endUtc">Inclusive UTC end of the requested window.</param>
    /// <param name="cancellationToken">Cancellation signal.</param>
    /// <returns>Asynchronously streams source records in bounded memory.</returns>
    IAsyncEnumerable<HistoricalCorporateAction> LoadCorporateActionsAsync(
        Symbol symbol,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken = default);
}
