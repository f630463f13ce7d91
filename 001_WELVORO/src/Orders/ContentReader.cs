namespace Orders;

/// <summary>Reads HTTP response bodies for the Alpaca clients and shortens text kept in errors.</summary>
internal static class ContentReader
{
    public static Task<Stream> ReadStreamAsync(HttpContent content, CancellationToken cancellationToken)
        => content.ReadAsStreamAsync(cancellationToken);

    public static Task<string> ReadStringAsync(HttpContent content, CancellationToken cancellationToken)
        => content.ReadAsStringAsync(cancellationToken);

    /// <summary>Null stays null; longer text is cut to its first maxLength characters.</summary>
    public static string? Truncate(string? value, int maxLength)
        => value is null || value.Length <= maxLength ? value : value[..maxLength];
}
