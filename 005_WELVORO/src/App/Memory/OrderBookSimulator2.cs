/*
 * Simulates a limit order book on a fixed tick grid and appends synthetic trades to an
 * `EventBuffer`, one step per `AdvanceStep` call. Each step applies scheduled shocks, draws a
 * trade count and sizes, and fills trades against the touch, moving the best ticks when a level
 * empties. It then narrows the spread, refills depth toward the plan's targets, and adds or
 * removes large resting walls. Depth lives in four grid-sized arrays indexed relative to
 * `BaseTick`. Only a window of about 100 ticks past each touch is kept non-zero, so
 * `CreateCheckpoint` can save just that slice and `FromCheckpoint` can resume from it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace App.Memory;

/// <summary>
/// All mutable state lives in fields so a checkpoint can capture it. `bid` and `ask` hold ordinary
/// depth per grid index. `right` and `left` hold extra wall size on the bid and ask side. `regime`
/// and `burst` are slowly varying drivers of direction and trade intensity.
/// </summary>
internal sealed class OrderBookSimulator2
{
    private const int window = 12;
    private const long horizon = 75L * 60L * 1000L;
    private const double retain = 0.00016666666666666666;
    private static readonly double factor = Math.Exp(-0.025);

    /// <summary>
    /// Equals 0.98^4 blending compounded over four steps, about 0.0776. `Replenish` uses it for
    /// deep levels that are only updated every fourth step.
    /// </summary>
    private static readonly double blend = 1.0 - Math.Pow(0.98, 4.0);

    private readonly SimulatedSession model;
    private readonly double[] ask;
    private readonly double[] bid;
    private readonly double[] right;
    private readonly double[] left;
    /// <summary>
    /// A mutable struct-like generator whose `state` is saved and restored verbatim. Every draw in
    /// this class goes through it, so runs are reproducible from `plan.Seed`.
    /// </summary>
    private XorShiftRandom random;
    private int bid_tick;
    private int ask_tick;
    private double regime;
    private double burst;
    private int last_move;
    private int event_index;
    private int window_low;
    private int window_high;
    /// <summary>
    /// Each `Reading` records one wall. `FirstValue` is the grid index, `Delta` is +1 for the ask
    /// side and -1 for the bid side, and `SecondValue` is the expiry step. When `IsValid` is set,
    /// the wall is pulled once price comes within 2 ticks.
    /// </summary>
    private readonly List<Reading> walls = [];
    public OrderBookSimulator2(SimulatedSession plan)
    {
        model = plan;
        bid = new double[plan.GridSize];
        ask = new double[plan.GridSize];
        right = new double[plan.GridSize];
        left = new double[plan.GridSize];
        random = new XorShiftRandom(plan.Seed);
        // Indices are relative to `BaseTick`. The spread starts at one tick, and seeding 60 levels
        // on each side assumes `bid_tick` ≥ 59 and `ask_tick` + 59 < `GridSize`.
        ask_tick = plan.OpenTick - plan.BaseTick;
        bid_tick = ask_tick - 1;
        for (var i = 0; i < 60; i++)
        {
            // Each level gets its ETH target scaled by `Stick` and a uniform factor in [0.7, 1.3).
            // Bid and ask draws interleave, so changing the order changes every later random
            // value.
            bid[bid_tick - i] = plan.TargetEth[i] * plan.Stick[bid_tick - i] * (0.7 + 0.6 * random.NextDouble());
            ask[ask_tick + i] = plan.TargetEth[i] * plan.Stick[ask_tick + i] * (0.7 + 0.6 * random.NextDouble());
        }

        window_low = Math.Max(0, bid_tick - 100);
        window_high = Math.Min(plan.GridSize - 1, ask_tick + 100);
        NextStep = 0;
    }

    private OrderBookSimulator2(SimulatedSession plan, BookState checkpoint)
    {
        model = plan;
        bid = new double[plan.GridSize];
        ask = new double[plan.GridSize];
        right = new double[plan.GridSize];
        left = new double[plan.GridSize];
        // Restores the generator state directly instead of reseeding, so the next draws continue
        // the sequence from the moment the checkpoint was taken.
        random = new XorShiftRandom { state = checkpoint.Rng };
        bid_tick = checkpoint.Bid;
        ask_tick = checkpoint.Ask;
        regime = checkpoint.Regime;
        burst = checkpoint.Burst;
        last_move = checkpoint.LastMove;
        event_index = checkpoint.EventIndex;
        window_low = checkpoint.WindowLow;
        // The window's upper edge is derived from the saved slice length. Everything outside the
        // copied slice stays zero, matching what `Recenter` keeps outside the window.
        window_high = checkpoint.WindowLow + checkpoint.Bids.Length - 1;
        checkpoint.Bids.CopyTo(bid, window_low);
        checkpoint.Asks.CopyTo(ask, window_low);
        checkpoint.WallBids.CopyTo(right, window_low);
        checkpoint.WallAsks.CopyTo(left, window_low);
        walls.AddRange(checkpoint.Walls);
        NextStep = checkpoint.Step;
    }

    public static OrderBookSimulator2 FromCheckpoint(SimulatedSession plan, BookState checkpoint) => new(plan, checkpoint);

    public SimulatedSession Plan => model;

    public int NextStep { get; private set; }

    public int BestBidTick => model.BaseTick + bid_tick;

    public int BestAskTick => model.BaseTick + ask_tick;

    public BookState CreateCheckpoint()
    {
        // The window is inclusive on both ends. For example, `window_low` 400 and `window_high`
        // 600 give 201 entries per array.
        var size = window_high - window_low + 1;
        return new()
        {
            Step = NextStep,
            Rng = random.state,
            Bid = bid_tick,
            Ask = ask_tick,
            Regime = regime,
            Burst = burst,
            LastMove = last_move,
            EventIndex = event_index,
            WindowLow = window_low,
            Bids = bid.AsSpan(window_low, size).ToArray(),
            Asks = ask.AsSpan(window_low, size).ToArray(),
            WallBids = right.AsSpan(window_low, size).ToArray(),
            WallAsks = left.AsSpan(window_low, size).ToArray(),
            Walls = [.. walls],
        };
    }

    /// <summary>
    /// Returns 0.0 for ticks inside or beyond the spread on the asked side, and null for ticks
    /// deeper than the 60 levels the simulator maintains. Otherwise it returns book plus wall
    /// depth. For example, with `bid_tick` 500: index 501 gives 0.0, index 440 gives null, and
    /// index 441..500 give a value.
    /// </summary>
    public double? DepthAt(bool bid_side, int tick)
    {
        var number = tick - model.BaseTick;
        return bid_side
            ? number > bid_tick ? 0.0 : number < bid_tick - 60 + 1 ? null : bid[number] + right[number]
            : number < ask_tick ? 0.0 : number > ask_tick + 60 - 1 ? null : ask[number] + left[number];
    }

    /// <summary>
    /// Indexes without bounds checks, so `depth` must be within the maintained levels. The
    /// fractional depth is rounded half away from zero, so 2.5 becomes 3.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int SampleDepth(bool bid_side, int depth) => (int)Math.Round(bid_side
        ? bid[bid_tick - depth] + right[bid_tick - depth]
        : ask[ask_tick + depth] + left[ask_tick + depth],
        MidpointRounding.AwayFromZero);

    public void AdvanceStep(EventBuffer buffer)
    {
        // The step counter advances even when the session is closed, so closed steps are consumed
        // without emitting trades.
        var step = NextStep++;

        var index = step;
        if (!model.IsOpenAt(index)) return;
        var session = model;
        // Step times are `StartMs` plus 100 per step, and trade times below are spread uniformly
        // inside that 100-unit slot.
        var offset = index * 100;
        var regular = session.IsRthAt(index);
        var shocks = session.Events;
        var start = buffer.Count;
        var drift = Target(session.StartMs + offset);
        // Applies every scheduled event whose step has been reached. Several events can land in
        // one step, and `event_index` guarantees each is applied once.
        while (event_index < shocks.Length && index >= shocks[event_index].Step)
        {
            burst += shocks[event_index].Burst * 3.0;
            regime += shocks[event_index].Shock * random.NextGaussian();
            event_index++;
        }

        // Mean-reverts `regime` slightly toward zero and adds Gaussian noise. `burst` decays by
        // e^-0.025 each step.
        regime += -regime * retain + 0.0115 * random.NextGaussian();
        burst *= factor;
        var rate = 0.55 * session.ProductRateScale * session.MinuteBaseRate[index / 600];
        // The expected trade count for one step. For example, `rate` 2 and `burst` 0.5 give 2 ×
        // 1.5 × 0.1 = 0.3.
        var mean = rate * (1.0 + burst) * 100.0 / 1000.0;
        var trades = ProcessCount(mean);
        if (trades > 0)
        {
            var pressure = 0.16 * Math.Tanh(regime);
            for (var i = 0; i < trades; i++)
            {
                var time = offset + (int)(random.NextDouble() * 100.0);
                var bid_depth = bid[bid_tick] + right[bid_tick];
                var ask_depth = ask[ask_tick] + left[ask_tick];
                // The +1 in the denominator keeps the imbalance finite when both touch levels are
                // empty.
                var imbalance = (bid_depth - ask_depth) / (bid_depth + ask_depth + 1.0);
                // The buy probability combines regime pressure (at most ±0.16), touch imbalance,
                // momentum from the last tick move, and the close drift. It is clamped to [0.1,
                // 0.9].
                var buy_chance = Math.Min(0.9,
                    Math.Max(0.1, 0.5 + pressure + 0.08 * imbalance + 0.03 * last_move + drift));
                // Near either edge of the grid the direction is forced to push price back inward,
                // keeping the 60-level loops inside the arrays.
                if (bid_tick < 160) buy_chance = 0.9;
                else if (ask_tick > session.GridSize - 60 - 100) buy_chance = 0.1;
                var size = TradeSize(regular);
                if (random.NextDouble() >= buy_chance) Sell(buffer, time, size, regular);
                else Buy(buffer, time, size, regular);
                // Each trade self-excites intensity, more for larger sizes and relatively more
                // when the base rate is low. `burst` is capped at 4.
                burst = Math.Min(4.0, burst + (0.45 + 0.02 * Math.Sqrt(size)) / (rate * 4.0));
            }

            // Only the events appended in this step are sorted, because trade times were drawn out
            // of order within the slot.
            buffer.InsertionSort(start);
        }

        var target = regular ? session.TargetRth : session.TargetEth;
        var spread = regular ? session.SqrtTargetRth : session.SqrtTargetEth;
        // When the spread is wider than one tick, there is a 60% chance one side steps inward by a
        // tick with a thin new level at 15% of the top target.
        if (ask_tick - bid_tick > 1 && random.NextDouble() < 0.6)
        {
            if (random.NextDouble() < 0.5)
            {
                bid_tick++;
                bid[bid_tick] = target[0] * 0.15;
            }
            else
            {
                ask_tick--;
                ask[ask_tick] = target[0] * 0.15;
            }
        }

        Replenish(index, target, spread);
        // Clears bid depth on the three levels starting at `ask_tick`, and ask depth on the three
        // levels ending at `bid_tick`. This keeps either side from holding size on levels the
        // other side now occupies after the touches moved.
        for (var i = 1; i <= 3; i++)
        {
            bid[ask_tick + i - 1] = 0.0;
            ask[bid_tick - i + 1] = 0.0;
        }

        for (var i = bid_tick + 1; i < ask_tick; i++)
        {
            bid[i] = 0.0;
            ask[i] = 0.0;
        }

        // For regular hours the chance of a new wall is 100 / 300000, or 1 in 3000 per step.
        // Outside regular hours it is 0.4 of that.
        if (random.NextDouble() < (regular ? 1.0 : 0.4) * 100.0 / 300000.0)
        {
            var side = random.NextDouble() < 0.5 ? (sbyte)1 : (sbyte)(-1);
            var distance = 6 + (int)(random.NextDouble() * 12.0);
            var size = Math.Round(((regular ? 700 : 350) + random.NextDouble() * (regular ? 1300 : 500)) *
                                  session.BookScale);
            var level = side > 0 ? ask_tick + distance : bid_tick - distance;
            // Expiry is between 2 and 14 multiples of 600 steps after the current step.
            var expiry = index + (int)((2.0 + random.NextDouble() * 12.0) * 600.0);
            var flagged = random.NextDouble() < 0.35;
            walls.Add(new Reading { FirstValue = level, Delta = side, SecondValue = expiry, IsValid = flagged });
            if (side > 0) left[level] += size;
            else right[level] += size;
        }

        // Iterates backwards so `RemoveAt` does not shift walls that are still to be visited.
        for (var i = walls.Count - 1; i >= 0; i--)
        {
            var wall = walls[i];
            var distance = wall.Delta > 0 ? wall.FirstValue - ask_tick : bid_tick - wall.FirstValue;
            var depth = wall.Delta > 0 ? left[wall.FirstValue] : right[wall.FirstValue];
            // A wall is dropped when it has been mostly consumed, when price has moved through its
            // level, when it has expired, or when it is flagged and price is within 2 ticks. Its
            // remaining size is cleared along with it.
            var gone = depth < 1.0 || distance < 0;
            var pulled = index > wall.SecondValue || wall.IsValid && distance <= 2;
            if (!(pulled | gone)) continue;
            if (wall.Delta > 0) left[wall.FirstValue] = 0.0;
            else right[wall.FirstValue] = 0.0;
            walls.RemoveAt(i);
        }

        // Must run last, after all tick moves of the step, so the window matches the final
        // touches.
        Recenter();
    }

    private void Replenish(int index, double[] target, double[] spread)
    {
        var session = model;
        var sticks = session.Stick;
        var roots = session.SqrtStick;
        for (var i = 0; i < 60; i++)
        {
            double rate, noise;
            if (i >= 12)
            {
                // `+` binds tighter than `&`, so this is (index + i) mod 4. Each deep level is
                // refreshed on every fourth step, staggered by depth so only a quarter of them
                // change per step.
                if ((index + i & 3) != 0) continue;
                rate = blend;
                noise = 0.44;
            }
            else
            {
                rate = i < 2 ? 0.012 : i < 5 ? 0.016 : 0.02;
                noise = 0.22;
            }

            var bid_level = bid_tick - i;
            var ask_level = ask_tick + i;
            var bid_target = target[i] * sticks[bid_level];
            var ask_target = target[i] * sticks[ask_level];
            // Moves each level a fraction `rate` toward its target and adds noise scaled by the
            // spread table and `SqrtStick`. The result is floored at 1.0, so maintained levels
            // never empty through replenishment alone.
            var bid_size = bid[bid_level] + (bid_target - bid[bid_level]) * rate +
                           spread[i] * roots[bid_level] * noise * random.NextGaussian();
            var ask_size = ask[ask_level] + (ask_target - ask[ask_level]) * rate +
                           spread[i] * roots[ask_level] * noise * random.NextGaussian();
            bid[bid_level] = bid_size < 1.0 ? 1.0 : bid_size;
            ask[ask_level] = ask_size < 1.0 ? 1.0 : ask_size;
        }
    }

    private double Target(long time)
    {
        var session = model;
        // `mid` can be a half tick. A positive distance to `TargetCloseTick` makes the drift
        // positive, which raises the buy chance.
        var mid = session.BaseTick + (bid_tick + ask_tick) * 0.5;
        var expected_close = session.TargetCloseTick - mid;
        var span = session.EndMs - horizon - session.StartMs;
        // The fraction of the session left before the final horizon is clamped to [0.0025, 1] so
        // the square root and division stay finite. At the start the multiplier is 0.004. Near the
        // end it is about 0.004 + 0.09 × 0.9975^1.5, roughly 0.094.
        var time_left = Math.Clamp((double)(session.EndMs - horizon - time) / span, 0.0025, 1.0);
        var move_sigma = session.DailySdTicks * Math.Sqrt(time_left);
        var remaining = 1.0 - time_left;
        return (0.004 + 0.09 * remaining * Math.Sqrt(remaining)) *
               Math.Tanh(expected_close / (move_sigma + 4.0));
    }

    private void Buy(EventBuffer buffer, int time, int size, bool regular)
    {
        var session = model;
        var remaining = size;
        while (remaining > 0)
        {
            var available = ask[ask_tick] + left[ask_tick];
            // Takes at least one lot even from a level with under one unit of depth. For example,
            // ask 1.6 with wall 1.0 and 5 remaining gives a fill of 2. The book gives up 1.6 and
            // the wall 0.4, leaving 0.6, which triggers a tick move.
            var fill = Math.Min(remaining, Math.Max(1, (int)Math.Floor(available)));
            var from_book = Math.Min((double)fill, ask[ask_tick]);
            ask[ask_tick] -= from_book;
            left[ask_tick] -= fill - from_book;
            if (left[ask_tick] < 0.0) left[ask_tick] = 0.0;
            buffer.Add(time, session.BaseTick + ask_tick, fill, (sbyte)1);
            remaining -= fill;
            if (ask[ask_tick] + left[ask_tick] >= 1.0) continue;
            // Near the top of the grid the level is refilled instead of moving, so `ask_tick` + 60
            // stays inside the arrays.
            if (ask_tick + 60 + 4 >= session.GridSize)
            {
                ask[ask_tick] = session.TargetEth[0];
                continue;
            }

            ask[ask_tick] = 0.0;
            left[ask_tick] = 0.0;
            var previous = ask_tick;
            ask_tick++;
            // 72% of the time the bid follows into the vacated tick, keeping the spread at one
            // tick. Otherwise the spread widens until the narrowing step in `AdvanceStep` closes
            // it.
            if (random.NextDouble() < 0.72)
            {
                bid_tick = previous;
                bid[bid_tick] = (regular ? session.TargetRth[0] : session.TargetEth[0]) *
                                (0.25 + 0.4 * random.NextDouble());
            }

            last_move = 1;
            if (ask[ask_tick] < 1.0)
                ask[ask_tick] = (regular ? session.TargetRth[1] : session.TargetEth[1]) *
                                session.Stick[ask_tick] * 0.5;
        }
    }

    private void Sell(EventBuffer buffer, int time, int size, bool regular)
    {
        var session = model;
        var remaining = size;
        while (remaining > 0)
        {
            var available = bid[bid_tick] + right[bid_tick];
            var fill = Math.Min(remaining, Math.Max(1, (int)Math.Floor(available)));
            // Unlike `Buy`, the event is added before depth is reduced. Both orders record the
            // same fill.
            buffer.Add(time, session.BaseTick + bid_tick, fill, (sbyte)(-1));
            remaining -= fill;
            var from_book = Math.Min((double)fill, bid[bid_tick]);
            bid[bid_tick] -= from_book;
            right[bid_tick] -= fill - from_book;
            if (right[bid_tick] < 0.0) right[bid_tick] = 0.0;
            if (bid[bid_tick] + right[bid_tick] >= 1.0) continue;
            // Mirror of the upper-edge guard in `Buy`, keeping `bid_tick` − 60 at or above zero.
            if (bid_tick - 60 - 4 <= 0)
            {
                bid[bid_tick] = session.TargetEth[0];
                continue;
            }

            bid[bid_tick] = 0.0;
            right[bid_tick] = 0.0;
            var previous = bid_tick;
            bid_tick--;
            if (random.NextDouble() < 0.72)
            {
                ask_tick = previous;
                ask[ask_tick] = (regular ? session.TargetRth[0] : session.TargetEth[0]) *
                                (0.25 + 0.4 * random.NextDouble());
            }

            last_move = -1;
            if (bid[bid_tick] < 1.0)
                bid[bid_tick] = (regular ? session.TargetRth[1] : session.TargetEth[1]) *
                                session.Stick[bid_tick] * 0.5;
        }
    }

    private int TradeSize(bool regular)
    {
        double size;
        var uniform = random.NextDouble();
        // A four-part size mixture. 58% are small geometric sizes from 1 to 5, and the rest are
        // log-normal with rising medians. The last 0.3% are block trades of at least 40.
        if (uniform < 0.58)
            size = 1.0 + Math.Min(4.0, Math.Floor(-Math.Log(random.NextDoubleInclusive()) / 0.9));
        else if (uniform < 0.92)
            size = Math.Max(1.0, Math.Round(Math.Exp(Math.Log(regular ? 6 : 4) + 0.6 * random.NextGaussian())));
        else if (uniform < 0.997)
            size = Math.Max(5.0, Math.Round(Math.Exp(Math.Log(regular ? 30 : 18) + 0.5 * random.NextGaussian())));
        else
            size = Math.Max(40.0, Math.Round(Math.Exp(Math.Log(regular ? 150 : 80) + 0.55 * random.NextGaussian())));

        var scale = model.SizeScale;
        // Scaled sizes are rounded and floored at 1, so a size of 3 with scale 0.1 gives 1, not 0.
        return scale != 1.0 ? Math.Max(1, (int)Math.Round(size * scale)) : (int)size;
    }

    private int ProcessCount(double intensity)
    {
        if (intensity <= 0.0) return 0;
        // For large means, a rounded normal approximation replaces the exact loop below, which
        // would need more than 30 draws.
        if (intensity > 30.0)
            return Math.Max(0, (int)Math.Round(intensity + Math.Sqrt(intensity) * random.NextGaussian()));

        // Multiplies uniforms until the product falls to e^-intensity or below, then returns the
        // number of multiplications minus one. For intensity 2 the limit is about 0.135.
        var limit = Math.Exp(-intensity);
        var remaining = 1.0;
        var count = 0;
        do
        {
            remaining *= random.NextDouble();
            count++;
        } while (remaining > limit);

        return count - 1;
    }

    /// <summary>
    /// Zeroes all four arrays only on the parts of the old window that fall outside the new one.
    /// This keeps everything beyond 100 ticks from the touches at zero, which checkpointing relies
    /// on.
    /// </summary>
    private void Recenter()
    {
        var low = Math.Max(0, bid_tick - 100);
        var high = Math.Min(model.GridSize - 1, ask_tick + 100);
        if (low > window_low) ClearRange(window_low, Math.Min(low, window_high + 1));
        if (high < window_high) ClearRange(Math.Max(high + 1, window_low), window_high + 1);
        window_low = low;
        window_high = high;
    }

    private void ClearRange(int from, int to)
    {
        if (to <= from) return;
        var length = to - from;
        Array.Clear(ask, from, length);
        Array.Clear(right, from, length);
        Array.Clear(left, from, length);
        Array.Clear(bid, from, length);
    }
}
