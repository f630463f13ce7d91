namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Distinguishes WELVORO algorithm orders from manual chart orders.
///
/// Algorithm orders carry `MS-&lt;localOrderId&gt;-&lt;rest&gt;` where the local id
/// and rest are separated by a literal `-`. Manual chart orders carry the strategy fallback `Manual`
/// or the generic `UnknownStrategy` as the rest, or `MANUAL-` directly after the prefix.
/// Historical `WELVORO-` labels remain recognised.
/// </summary>
public static class BrokerOrderLabelRules
{
    /// <summary>The active WELVORO-owned broker-label prefix.</summary>
    public const string Prefix = "MS-";
    /// <summary>Historical WELVORO-owned prefix, still recognised.</summary>
    public const string LegacyPrefix = "WELVORO-";
    /// <summary>
    /// Matched case-sensitively, and only as the whole remainder or followed by '-'.
    /// </summary>
    public const string ManualToken = "Manual";
    public const string LegacyManualToken = "UnknownStrategy";
    /// <summary>
    /// Leading segment of a manual chart composite label directly after the owned prefix.
    /// </summary>
    public const string ManualCompositeToken = "MANUAL-";

    /// <summary>
    /// Length in characters of the WELVORO-owned prefix on <paramref name="label"/>, or zero when the label
    /// is not WELVORO-owned.
    /// </summary>
    public static int OwnedPrefixLength(string label)
    {
        // A null or empty label counts as not owned, so every caller gets zero or null instead of
        // an exception.
        if (string.IsNullOrEmpty(label))
            return 0;
        // The prefix match ignores case, so "ms-12-x" is owned. The two prefixes cannot both match
        // one label.
        if (label.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return Prefix.Length;
        return label.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase)
            ? LegacyPrefix.Length
            : 0;
    }

    /// <summary>True for any recognised WELVORO label.</summary>
    public static bool IsOwned(string label) => OwnedPrefixLength(label) > 0;

    /// <summary>
    /// Whether a label remainder identifies manual chart trading rather than an algorithm order.
    /// </summary>
    public static bool IsManualChartRest(string rest)
        => StartsWithToken(rest, ManualToken) || StartsWithToken(rest, LegacyManualToken);

    /// <summary>
    /// True when <paramref name="label"/> is an WELVORO label whose text after the prefix starts with
    /// `MANUAL-` (case-insensitive).
    /// </summary>
    public static bool IsManualCompositeLabel(string label)
    {
        var prefixLength = OwnedPrefixLength(label);
        return prefixLength > 0
               && System.MemoryExtensions.StartsWith(
                   System.MemoryExtensions.AsSpan(label, prefixLength),
                   System.MemoryExtensions.AsSpan(ManualCompositeToken),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for manual chart composites and for manual/unknown-strategy fallbacks.</summary>
    public static bool IsManualChartLabel(string label)
    {
        // A label with a numeric local id is judged by its remainder alone. The MANUAL- composite
        // check applies only when there is no such id.
        var rest = RestAfterLocalOrderId(label);
        if (rest is not null)
            return IsManualChartRest(rest);
        return IsManualCompositeLabel(label);
    }

    /// <summary>True when the label should be treated as an automated strategy order, not plain manual chart work.</summary>
    public static bool IsAlgorithmOrderLabel(string label)
        => IsOwned(label) && !IsManualChartLabel(label);

    /// <summary>
    /// The strategy remainder of a `{prefix}{localOrderId}-{rest}` composite label after the digit local id and one
    /// literal `-` character, or null when the label is not such a composite.
    /// </summary>
    public static string RestAfterLocalOrderId(string label)
    {
        var prefixLength = OwnedPrefixLength(label);
        if (prefixLength == 0)
            return null;

        var index = prefixLength;
        // Only ASCII digits form the local id.
        while (index < label.Length && char.IsAsciiDigit(label[index]))
            index++;
        // With no digits straight after the prefix, the label is not a composite, as in
        // "MS-MANUAL-x".
        if (index == prefixLength)
            return null;
        // A '-' must follow the digits and be followed by at least one character. "MS-12-" gives
        // null, and "MS-12-A" gives "A".
        if (index >= label.Length - 1 || label[index] != '-')
            return null;

        return label.Substring(index + 1);
    }

    private static bool StartsWithToken(string rest, string token)
    {
        if (rest is null || rest.Length == 0)
            return false;
        if (!rest.StartsWith(token, StringComparison.Ordinal))
            return false;
        // The token must end the remainder or be followed by '-'. "Manual-x" counts as manual, and
        // "Manually" does not.
        return rest.Length == token.Length || rest[token.Length] == '-';
    }
}
