using WELVORO.Core.Futures;

namespace WELVORO.Data.Futures;

/// <summary>
/// A member contract of a continuous futures series with its activity window.
/// </summary>
public sealed record FuturesContinuousSourceContract(
    string Symbol,
    int ContractMonth,
    DateOnly? ExpirationDate,
    DateTime ActiveFromUtc,
    DateTime? ActiveUntilUtc);
