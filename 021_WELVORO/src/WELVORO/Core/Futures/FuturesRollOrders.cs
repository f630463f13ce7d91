/*
 * Recognises roll orders by a tag compared case-insensitively after trimming whitespace.
 */
namespace WELVORO.Core.Futures;

public static class FuturesRollOrders
{
    public const string Tag = "ROLL";

    public static bool IsRollTag(string? tag) =>
        string.Equals(tag?.Trim(), Tag, StringComparison.OrdinalIgnoreCase);
}
