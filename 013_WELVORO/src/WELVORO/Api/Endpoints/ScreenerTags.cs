namespace WELVORO.Api.Endpoints;

/// <summary>OpenAPI tag and summaries of the screener routes.</summary>
public static class ScreenerTags
{
    public const string Group = "Screener";
    public const string RowLayout = "Apply screener row layout";
    public const string RemoveRows = "Remove screener rows";
}
