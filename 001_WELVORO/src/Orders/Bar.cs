/*
 * Immutable record of one price bar: timestamp, open/high/low/close prices and volume.
 */
using System;

namespace Orders
{
    internal sealed record Bar(DateTime TimestampUtc, decimal Open, decimal High, decimal Low, decimal Close, long Volume);
}
