/*
 * Pairs a symbol and its security identity with a UTC date span.
 */
namespace Archive
{
    using System;

    internal sealed record SecurityDateRange(string Symbol, string SecurityIdentity, DateTime FromUtc, DateTime ToUtc);
}
