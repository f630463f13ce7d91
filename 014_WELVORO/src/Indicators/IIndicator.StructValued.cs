using WELVORO.Core.Models;

namespace WELVORO.Indicators;

/// <summary>
/// Non-generic base contract for indicators.
/// </summary>
public interface IIndicator
{
    /// <summary>
    /// Gets the name of the indicator.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets a value indicating whether the indicator is ready for use.
    /// </summary>
    bool IsReady { get; }

    /// <summary>
    /// Gets the number of data points processed by the indicator.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Resets the indicator to its initial state.
    /// </summary>
    void Reset();
}

/// <summary>
/// Generic base contract for indicators that produce typed results.
/// </summary>
/// <typeparam name="T">The type of value produced by the indicator.</typeparam>
public interface IIndicator<T> : IIndicator where T : struct
{
    /// <summary>
    /// Gets the current indicator value.
    /// </summary>
    T Current { get; }

    /// <summary>
    /// Gets the previous indicator value without allocating history.
    /// </summary>
    /// <param name="index">Zero-based index where 0 means the latest completed value.</param>
    T Last(int index);

    /// <summary>
    /// Gets a value indicating whether a previous value is available at the requested index.
    /// </summary>
    /// <param name="index">Zero-based index where 0 means the latest completed value.</param>
    bool HasLast(int index);

    /// <summary>
    /// Updates the indicator with a new numeric value.
    /// </summary>
    /// <param name="value">The numeric value to process.</param>
    /// <param name="timestamp">The timestamp associated with the value.</param>
    void Update(decimal value, DateTime timestamp);

    /// <summary>
    /// Updates the indicator with a bar.
    /// </summary>
    /// <param name="bar">The bar to process.</param>
    void Update(Bar bar);
}
