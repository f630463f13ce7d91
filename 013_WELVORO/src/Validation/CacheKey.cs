/*
 * Six-string positional record; its value equality makes records with identical fields compare
 * equal.
 */
namespace Validation;

internal sealed record CacheKey(
    string Scope,
    string Broker,
    string AccountId,
    string Symbol,
    string Timeframe,
    string Variant);
