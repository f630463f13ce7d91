namespace Analytics.Series;

/// <summary>
/// A source of change notices that live services hold to learn when the machine's clock or
/// network context may have moved; subclasses guard their handler lists with <see cref="_gate"/>.
/// </summary>
internal abstract class ClockSource
{
    protected readonly object _gate = new();
}
