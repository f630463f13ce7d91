namespace App.Datafeeds;

/// <summary>
/// A history source that a run's data preparation can ask whether it serves a request (Ready, or
/// the reason it does not) and, where it downloads, fetch the missing bars.
/// </summary>
internal abstract class FeedItem
{
}
