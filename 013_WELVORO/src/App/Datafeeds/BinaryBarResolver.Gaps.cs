namespace App.Datafeeds;

internal sealed partial class BinaryBarResolver
{
    /// <summary>The name the messages give the feed whose local bar file is checked.</summary>
    private string FormatFeedName(string? feedId) => GetName(feedId);
}
