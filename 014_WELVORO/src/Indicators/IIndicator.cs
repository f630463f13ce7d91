namespace WELVORO.Indicators;

/// <summary>
/// Interface for scalar indicators producing decimal values.
/// </summary>
public interface IIndicator : IIndicator<decimal>
{
}

/// <summary>
/// Generic interface for indicators producing values of type TResult.
/// </summary>
public interface IIndicator<TResult>
{
    /// <summary>
    /// Indicator name.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Current indicator value.
    /// </summary>
    TResult Current { get; }

    /// <summary>
    /// Whether the indicator has enough data to produce valid values.
    /// </summary>
    bool IsReady { get; }

    /// <summary>
    /// True when at least one value has been produced since initialization/reset.
    /// </summary>
    bool HasValue { get; }

    /// <summary>
    /// Number of values computed since initialization/reset.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Retrieve the value recorded at the specified index in the circular history buffer.
    /// Index 0 refers to the most recent value, index 1 is the previous, and so on.
    /// </summary>
    /// <param name="index">The index of the value to retrieve (0 = current, 1 = previous).</param>
    /// <returns>The historical value at the specified index, or default if not available.</returns>
    TResult Last(int index);

    /// <summary>
    /// Whether a historical value exists at the specified index.
    /// </summary>
    /// <param name="index">The index to check (0 = current, 1 = previous, etc.).</param>
    /// <returns>True if a value exists at that index; otherwise, false.</returns>
    bool HasLast(int index);

    /// <summary>
    /// Update indicator with a new value and timestamp.
    /// </summary>
    void Update(TResult value, DateTime timestamp);

    /// <summary>
    /// Reset indicator to initial state.
    /// </summary>
    void Reset();
}
