namespace WELVORO.Screener;

/// <summary>Small causal ring buffer for live sparkline closes. It stores already-emitted closes; a forming close is supplied by [ReplaceLast].</summary>
public sealed class ScreenerSparklineBuffer {
    public const int DefaultCapacity = 64;

    private readonly double[] values;
    private int nextIndex;
    private int valueCount;

    /// <summary>Creates a ring buffer that retains up to [capacity] closes.</summary>
    public ScreenerSparklineBuffer(int capacity = DefaultCapacity) {
        // A zero capacity would make every modulo divide by zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        this.values = new double[capacity];
    }

    /// <summary>Maximum retained closes.</summary>
    public int Capacity => this.values.Length;

    /// <summary>Number of retained closes.</summary>
    public int Count => this.valueCount;

    /// <summary>True when no close has been stored.</summary>
    public bool IsEmpty => this.valueCount == 0;

    /// <summary>Last retained close or null.</summary>
    public double? Last => this.valueCount == 0 ? null : this.values[(this.nextIndex - 1 + this.values.Length) % this.values.Length];

    /// <summary>Replaces the newest close without changing its position in the ring.</summary>
    public void ReplaceLast(double value) {
        // With nothing stored, a replace becomes the first add.
        if (this.valueCount == 0) {
            this.Add(value);
            return;
        }
        // Adding Length keeps the index non-negative: with capacity 64 and nextIndex 0, the newest
        // slot is 63.
        this.values[(this.nextIndex - 1 + this.values.Length) % this.values.Length] = value;
    }

    /// <summary>Adds one completed close, overwriting the oldest value when full.</summary>
    public void Add(double value) {
        this.values[this.nextIndex] = value;
        this.nextIndex = (this.nextIndex + 1) % this.values.Length;
        // Count stops at capacity; further adds overwrite the oldest slot.
        if (this.valueCount < this.values.Length)
            this.valueCount++;
    }

    /// <summary>Returns retained closes from oldest to newest without exposing the internal fixed array.</summary>
    public IReadOnlyList<double> Snapshot() {
        if (this.valueCount == 0)
            return Array.Empty<double>();

        // Before the ring fills, the oldest close sits at 0; after that, at nextIndex. Capacity 4
        // after 6 adds gives nextIndex 2 and order 2,3,0,1.
        var start = this.valueCount < this.values.Length ? 0 : this.nextIndex;
        var result = new List<double>(this.valueCount);
        for (var offset = 0; offset < this.valueCount; offset++)
            result.Add(this.values[(start + offset) % this.values.Length]);
        return result;
    }

    /// <summary>Clears retained closes without allocating a replacement.</summary>
    public void Clear() {
        this.nextIndex = 0;
        this.valueCount = 0;
        Array.Clear(this.values);
    }
}
