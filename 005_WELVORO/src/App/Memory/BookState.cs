/*
 * Groups the state of a simulated book at one step: the step, generator state, bid and ask, regime
 * and burst levels, and the depth and wall arrays. Every property is required and init-only, so
 * each must be set when the object is created.
 */
namespace App.Memory;

internal sealed class BookState {
    public required int Step { get; init; }
    public required ulong Rng { get; init; }
    public required int Bid { get; init; }
    public required int Ask { get; init; }
    public required double Regime { get; init; }
    public required double Burst { get; init; }
    public required int LastMove { get; init; }
    public required int EventIndex { get; init; }
    public required int WindowLow { get; init; }
    public required double[] Bids { get; init; }
    public required double[] Asks { get; init; }
    public required double[] WallBids { get; init; }
    public required double[] WallAsks { get; init; }
    public required Reading[] Walls { get; init; }
}
