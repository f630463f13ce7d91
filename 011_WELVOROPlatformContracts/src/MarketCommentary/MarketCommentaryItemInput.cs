/*
 * Carries one commentary item as supplied by a caller, with its classification, text, timing,
 * tags, themes and cited sources.
 */
namespace WELVORO.Platform.Contracts.MarketCommentary;

public sealed class MarketCommentaryItemInput
{
    public required string Key { get; init; }
    public required string Kind { get; init; }
    public required string Headline { get; init; }
    public required string Summary { get; init; }
    /// <summary>
    /// Optional members default to an empty string, Confirmed, or empty arrays, never null, when a
    /// caller omits them.
    /// </summary>
    public string Commentary { get; init; } = string.Empty;
    public required string Impact { get; init; }
    public string Confirmation { get; init; } = MarketCommentaryConfirmation.Confirmed;
    public required DateTimeOffset OccurredAtUtc { get; init; }
    public IReadOnlyList<MarketCommentaryTag> Tags { get; init; } = Array.Empty<MarketCommentaryTag>();
    public IReadOnlyList<string> Themes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<MarketCommentarySource> Sources { get; init; } = Array.Empty<MarketCommentarySource>();
}
