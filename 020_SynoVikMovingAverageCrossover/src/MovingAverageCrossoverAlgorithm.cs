/*
 * Trades one instrument on a moving-average crossover. Each bar at the configured resolution
 * updates rolling sums of the last FastPeriod and SlowPeriod closes. Once the slow window is full,
 * the fast-minus-slow average difference is compared with the previous one: crossing above zero
 * buys a fixed quantity when flat, and crossing below zero liquidates a long. OnInit validates
 * periods, picks resolution and quantity, and resets state; OnEnd closes any long.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using WELVORO.Algorithms;
using WELVORO.Core.Models;

namespace SynoVik.MovingAverageCrossover;

[Description("Example/demo moving average crossover strategy for learning and backtesting (unprotected entries; not intended for live trading).")]
public sealed class MovingAverageCrossoverAlgorithm : AlgorithmBase
{
    private readonly Queue<decimal> _fastCloses = new();
    private readonly Queue<decimal> _slowCloses = new();
    private decimal _fastSum;
    private decimal _slowSum;
    private decimal? _previousDifference;
    private Timeframe _resolution;
    private decimal _quantity;

    public int FastPeriod { get; set; } = 10;
    public int SlowPeriod { get; set; } = 20;

    protected override void OnInit()
    {
        if (FastPeriod < 1 || SlowPeriod <= FastPeriod) throw new ArgumentException("Use a positive fast period and a longer slow period.");
        var config = Engine.Config.Symbols.Single(s => s.Symbol == PrimaryInstrument);
        _resolution = config.DataResolution;
        var step = config.QuantityStep > 0 ? config.QuantityStep : 1;
        // The order size is MinimumQuantity if positive, else QuantityStep if positive, else 1.
        _quantity = config.MinimumQuantity > 0 ? config.MinimumQuantity : step;
        _fastCloses.Clear();
        _slowCloses.Clear();
        _fastSum = _slowSum = 0;
        _previousDifference = null;
    }

    protected override void OnData(Bar bar)
    {
        if (bar.Symbol != PrimaryInstrument || bar.Timeframe != _resolution) return;
        AddClose(_fastCloses, ref _fastSum, FastPeriod, bar.Close);
        AddClose(_slowCloses, ref _slowSum, SlowPeriod, bar.Close);
        // The fast window is full before this, since FastPeriod is smaller than SlowPeriod.
        if (_slowCloses.Count < SlowPeriod) return;

        var difference = _fastSum / FastPeriod - _slowSum / SlowPeriod;
        var previousDifference = _previousDifference;
        // Stored before the warm-up check, so the first bar after warm-up can already detect a
        // cross.
        _previousDifference = difference;
        if (previousDifference is null || Engine.IsWarmingUp) return;
        // A previous difference of exactly zero counts as below, so a move from 0 to positive
        // buys.
        if (previousDifference <= 0 && difference > 0 && !HasPosition(PrimaryInstrument)) MarketOrderNative(PrimaryInstrument, _quantity, OrderDirection.Buy, EntryProtection.ExplicitlyUnprotected(), "Moving average crossover");
        else if (previousDifference >= 0 && difference < 0 && IsLong(PrimaryInstrument)) Liquidate(PrimaryInstrument, "Moving average cross below");
    }

    public override void OnEnd()
    {
        if (IsLong(PrimaryInstrument)) Liquidate(PrimaryInstrument, "Moving average crossover ended");
    }

    private static void AddClose(Queue<decimal> window, ref decimal sum, int period, decimal close)
    {
        // With period 3, window [1,2,3] and sum 6, a close of 4 gives sum 6-1+4=9.
        if (window.Count == period) sum -= window.Dequeue();
        window.Enqueue(close);
        sum += close;
    }
}
