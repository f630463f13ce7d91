/*
 * Records the price gap between two futures contracts frozen at a roll, and checks whether a roll
 * matches by symbols and time.
 */
using System;

namespace WELVORO.Core.Futures
{
    public sealed record FuturesFrozenRollOffset(
        string FromSymbol,
        string ToSymbol,
        DateTime RollTimeUtc,
        decimal FromPrice,
        decimal ToPrice,
        string Source,
        DateTime FrozenAtUtc)
    {
        /// <summary>
        /// Positive when the new contract is dearer: a roll from 100 to 102.5 gives 2.5.
        /// </summary>
        public decimal Offset => ToPrice - FromPrice;

        /// <summary>
        /// Roll times must be equal to the tick, and symbols are compared ignoring case.
        /// </summary>
        public bool Matches(string fromSymbol, string toSymbol, DateTime rollTimeUtc) =>
            RollTimeUtc == DateTime.SpecifyKind(rollTimeUtc, DateTimeKind.Utc) &&
            string.Equals(FromSymbol, fromSymbol, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(ToSymbol, toSymbol, StringComparison.OrdinalIgnoreCase);
    }
}
