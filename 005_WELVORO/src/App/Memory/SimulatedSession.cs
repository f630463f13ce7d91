/*
 * Builds the fixed inputs of one simulated futures session in a single call to Create. These are a
 * 100 ms step clock over the exchange session, per-minute open and RTH flags with base activity
 * rates, a few seeded shock events, a per-tick Stick weight grid around the open, and RTH and ETH
 * target depth curves. The result is init-only, and IsOpenAt and IsRthAt map any step onto its
 * minute's flags. Random draws come from hashes of the stream key, split, date or product root.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.Futures;
using WELVORO.Simulation;
using Localization;

namespace App.Memory;

internal sealed class SimulatedSession {
    public const int TickPaddingSteps = 100;
    /// <summary>
    /// Six hundred sub-steps per minute make each step 100 ms, the same unit EventAt uses, and step
    /// k belongs to minute k / 600.
    /// </summary>
    public const int SubStepsPerMinute = 600;
    public const int PaddingTicks = 60;
    public const int SmallPadTicks = 40;
    public const int PaddingTicksEnd = 100;
    public const double RateWeight = 0.55;
    public const double SizeWeight = 0.16;
    public const double DailyDriftRate = 0.004;
    public const double BookNoise = 0.09;

    public required DateOnly TradingDate { get; init; }
    public required long StartMs { get; init; }
    public required long EndMs { get; init; }
    public required int StepCount { get; init; }
    public required bool[] MinuteOpen { get; init; }
    public required bool[] MinuteRth { get; init; }
    public required double[] MinuteBaseRate { get; init; }
    public required ShockEvent[] Events { get; init; }
    public required int BaseTick { get; init; }
    public required int GridSize { get; init; }
    public required int OpenTick { get; init; }
    public required int TargetCloseTick { get; init; }
    public required double DailySdTicks { get; init; }
    public required double[] Stick { get; init; }
    public required double[] SqrtStick { get; init; }
    public required double[] TargetRth { get; init; }
    public required double[] TargetEth { get; init; }
    public required double[] SqrtTargetRth { get; init; }
    public required double[] SqrtTargetEth { get; init; }
    public required double ProductRateScale { get; init; }
    public required double SizeScale { get; init; }
    public required double BookScale { get; init; }
    public required ulong Seed { get; init; }
    public required int FirstOpenStep { get; init; }
    public required int LastOpenStep { get; init; }
    public required long RthStartMs { get; init; }
    public required long RthEndMs { get; init; }
    public bool HasOpenSteps => FirstOpenStep >= 0;

    /// <summary>
    /// k must be within 0..StepCount-1; for example, step 1,250 reads the flag of minute 2.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsOpenAt(int k) => MinuteOpen[k / SubStepsPerMinute];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsRthAt(int k) => MinuteRth[k / SubStepsPerMinute];

    public static SimulatedSession Create(
        SimulationOrderFlowContract contract,
        DateOnly tradingDate,
        decimal deterministicOpen,
        decimal closeAnchor,
        int splitIndex) {
        var product = contract.Product;
        var tick = contract.TickSize;
        var startUtc = CmeGlobexSession.GetSessionStartUtc(tradingDate);
        var endUtc = CmeGlobexSession.GetSessionEndUtc(tradingDate);
        var startMs = new DateTimeOffset(startUtc).ToUnixTimeMilliseconds();
        var endMs = new DateTimeOffset(endUtc).ToUnixTimeMilliseconds();
        var minutes = (int)((endMs - startMs) / 60_000L);
        var steps = minutes * SubStepsPerMinute;
        var rthStartChicago = ConvertChicagoWallClockToUtc(tradingDate, new TimeSpan(8, 30, 0));
        var rthEndChicago = ConvertChicagoWallClockToUtc(tradingDate, new TimeSpan(15, 0, 0));
        var minuteOpen = new bool[minutes];
        var minuteRth = new bool[minutes];
        var minuteRate = new double[minutes];
        var firstOpen = -1;
        var lastOpen = -1;
        for (var minute = 0; minute < minutes; minute++) {
            var minuteUtc = startUtc.AddMinutes(minute);
            minuteOpen[minute] = CmeTradingHoursDefinitions.IsOpen(CmeProductGroup.EquityIndex, minuteUtc);
            if (!minuteOpen[minute]) {
                continue;
            }
            if (firstOpen < 0) {
                firstOpen = minute;
            }
            lastOpen = minute;
            // Closed minutes skip this line through the continue above, so only open minutes can
            // be RTH; the window includes 8:30 and excludes 15:00.
            minuteRth[minute] = minuteUtc >= rthStartChicago && minuteUtc < rthEndChicago;
        }
        var rthStartMs = new DateTimeOffset(rthStartChicago).ToUnixTimeMilliseconds();
        var rthEndMs = new DateTimeOffset(rthEndChicago).ToUnixTimeMilliseconds();
        // When any RTH minute exists, the RTH end moves to the end of the last such minute, so an
        // early close shortens the countdown passed to ActivityMultiplier; otherwise the 15:00
        // value stays.
        for (var minute = minutes - 1; minute >= 0; minute--) {
            if (minuteRth[minute]) {
                rthEndMs = startMs + (minute + 1) * 60_000L;
                break;
            }
        }
        for (var minute = 0; minute < minutes; minute++) {
            if (!minuteOpen[minute]) {
                continue;
            }
            // Each open minute is rated at its midpoint, so the first RTH minute has an age of
            // 0.5; closed minutes keep a rate of 0.
            var midMs = startMs + minute * 60_000L + 30_000L;
            var chicago = CmeGlobexSession.ToChicago(DateTimeOffset.FromUnixTimeMilliseconds(midMs).UtcDateTime);
            minuteRate[minute] = ActivityMultiplier(
                minuteRth[minute],
                (midMs - rthStartMs) / 60_000d,
                (rthEndMs - midMs) / 60_000d,
                (midMs - startMs) / 3_600_000d,
                chicago.TimeOfDay.TotalHours);
        }
        // The seed combines the split index, the stream-key hash and the day number, so events
        // vary per stream, split and day.
        var seedInput = SimulationOrderFlowInstruments.MixSeed(
            SimulationOrderFlowInstruments.MixSeed((uint)splitIndex, (uint)SimulationOrderFlowInstruments.Fnv1aHash(contract.StreamKey)),
            (ulong)tradingDate.DayNumber);
        var events = ScenarioEvents(tradingDate, startMs, seedInput);
        var openTick = (int)decimal.Round(deterministicOpen / tick, 0, MidpointRounding.AwayFromZero);
        ulong gridSeed = (uint)SimulationOrderFlowInstruments.Fnv1aHash(string.Concat(StringTable.StringAt57(), product.Root));
        var targetCloseTick = (int)decimal.Round(closeAnchor / tick, 0, MidpointRounding.AwayFromZero);
        // The grid covers the open ±15 % plus 160 padding ticks: an open of 5000 at tick 0.25
        // gives 3000 + 60 + 100 = 3160, so BaseTick is 20000 − 3160 = 16840 and GridSize is 6320.
        var halfRange = (int)Math.Ceiling((double)deterministicOpen * 0.15 / (double)tick) + PaddingTicks + PaddingTicksEnd;
        var baseTick = openTick - halfRange;
        var gridSize = 2 * halfRange;
        var stick = new double[gridSize];
        var sqrtStick = new double[gridSize];
        for (var i = 0; i < gridSize; i++) {
            var gridTick = baseTick + i;
            var u1 = NextUnitDouble(unchecked((ulong)gridTick ^ gridSeed));
            // Addition binds before XOR, so this is (gridTick+77777)^gridSeed, which keeps u2 apart from
            // u1.
            var u2 = NextUnitDouble(unchecked((ulong)gridTick + 77777uL ^ gridSeed));
            // Box-Muller, with 6.283 for 2π, turns u1 and u2 into a normal draw that is scaled by
            // 0.22 and exponentiated into a log-normal weight near 1; the 1e-9 keeps the log
            // finite when u1 is 0.
            var rate = Math.Exp(0.22 * Math.Sqrt(-2.0 * Math.Log(u1 + 1e-9)) * Math.Cos(6.283 * u2));
            var relative = gridTick * tick;
            // Multiples of 5 are also whole numbers, so 5000.00 gets both boosts, 1.35 × 1.25 =
            // 1.6875, while 5000.25 gets neither.
            if (relative == decimal.Truncate(relative)) {
                rate *= 1.35;
            }
            if (relative / 5m == decimal.Truncate(relative / 5m)) {
                rate *= 1.25;
            }
            stick[i] = rate;
            sqrtStick[i] = Math.Sqrt(rate);
        }
        var targetRth = new double[62];
        var targetEth = new double[62];
        var sqrtTargetRth = new double[62];
        var sqrtTargetEth = new double[62];
        for (var i = 0; i < targetRth.Length; i++) {
            // Depth rises by 24 per level up to level 12, then by 3: level 0 is 95, level 12 is
            // 383 and level 61 is 530 before BookScale, and ETH is half of RTH.
            var depth = 95 + 24 * Math.Min(i, 12) + 3 * Math.Max(0, i - 12);
            targetRth[i] = depth * product.BookScale;
            targetEth[i] = depth * 0.5 * product.BookScale;
            sqrtTargetRth[i] = Math.Sqrt(targetRth[i]);
            sqrtTargetEth[i] = Math.Sqrt(targetEth[i]);
        }
        // LastOpenStep is the final sub-step of the last open minute, so minute 1379 gives
        // 827,999; DailySdTicks is the open in ticks times the daily return SD, 20000 × 0.01 =
        // 200.
        return new SimulatedSession {
            TradingDate = tradingDate,
            StartMs = startMs,
            EndMs = endMs,
            StepCount = steps,
            MinuteOpen = minuteOpen,
            MinuteRth = minuteRth,
            MinuteBaseRate = minuteRate,
            Events = events,
            BaseTick = baseTick,
            GridSize = gridSize,
            OpenTick = openTick,
            TargetCloseTick = targetCloseTick,
            DailySdTicks = (double)(deterministicOpen / tick) * product.DailyReturnSd,
            Stick = stick,
            SqrtStick = sqrtStick,
            TargetRth = targetRth,
            TargetEth = targetEth,
            SqrtTargetRth = sqrtTargetRth,
            SqrtTargetEth = sqrtTargetEth,
            ProductRateScale = product.RateScale,
            SizeScale = product.SizeScale,
            BookScale = product.BookScale,
            Seed = seedInput,
            FirstOpenStep = firstOpen < 0 ? -1 : firstOpen * SubStepsPerMinute,
            LastOpenStep = lastOpen < 0 ? -1 : (lastOpen + 1) * SubStepsPerMinute - 1,
            RthStartMs = rthStartMs,
            RthEndMs = rthEndMs
        };
    }

    /// <summary>
    /// The open argument receives the RTH flag. RTH minutes add a fading surge after the open, a
    /// rise into the close and a bump near minute 30, so age 0.5 gives about 26.7 and midday about
    /// 5.2. Outside RTH, the first two session hours (2.5 fading to 1.1) are tested before the
    /// Chicago-hour windows and win where both apply; other hours get 0.9.
    /// </summary>
    private static double ActivityMultiplier(bool open, double ageMinutes, double remainingMinutes, double hoursSinceSessionStart, double rthHour) {
        if (open) {
            var closeH = Math.Max(0d, remainingMinutes);
            return 5.2 + 22d * Math.Exp(-ageMinutes / 22d) + 9d * Math.Exp(-closeH / 25d) + 2.5 * Math.Exp(-Math.Abs(ageMinutes - 30d) / 6d);
        }
        if (hoursSinceSessionStart < 2d) {
            return 1.1 + 1.4 * Math.Exp(-hoursSinceSessionStart / 0.3);
        }
        var hour = rthHour;
        // The 2:00–7:30 window starts at 2.8 and decays toward 1.6, 7:30–8:30 is flat at 3.2, and
        // 15:00–16:00 starts at 4.3 and decays toward 0.8.
        if (hour is >= 2d and < 7.5) {
            return 1.6 + 1.2 * Math.Exp(-(hour - 2d) / 0.6);
        }
        if (hour is >= 7.5 and < 8.5) {
            return 3.2;
        }
        if (hour is >= 15d and < 16d) {
            return 3.5 * Math.Exp(-(hour - 15d) / 0.25) + 0.8;
        }
        return 0.9;
    }

    /// <summary>
    /// The low draw precedes the extra draw, so swapping them changes which days get which
    /// scenario. About one day in five gets a stronger 7:30 event (hazard 6.0 and shock 1.6 instead
    /// of 3.5 and 1.0), and about one in eight adds a 13:00 event; sorting leaves the array in
    /// ascending step order.
    /// </summary>
    private static ShockEvent[] ScenarioEvents(DateOnly tradingDate, long baseMs, ulong hash) {
        var random = new XorShiftRandom(SimulationOrderFlowInstruments.MixSeed(hash, 0xE7E7_0001UL));
        var low = random.NextDouble() < 0.2;
        var extra = random.NextDouble() < 0.125;
        var items = new List<ShockEvent>(4) {
            EventAt(tradingDate, new TimeSpan(2, 0, 0), baseMs, 2.0, 0.6),
            EventAt(tradingDate, new TimeSpan(7, 30, 0), baseMs, low ? 6.0 : 3.5, low ? 1.6 : 1.0),
            EventAt(tradingDate, new TimeSpan(9, 0, 0), baseMs, 3.0, 0.9)
        };
        if (extra) {
            items.Add(EventAt(tradingDate, new TimeSpan(13, 0, 0), baseMs, 5.0, 1.4));
        }
        items.Sort(static (left, right) => left.Step.CompareTo(right.Step));
        return items.ToArray();
    }

    /// <summary>
    /// Steps count 100 ms from the session start, so an event 16 hours after StartMs lands at step
    /// 576,000.
    /// </summary>
    private static ShockEvent EventAt(DateOnly tradingDate, TimeSpan chicagoTime, long startMs, double hazard, double shock) {
        var ms = new DateTimeOffset(ConvertChicagoWallClockToUtc(tradingDate, chicagoTime)).ToUnixTimeMilliseconds();
        return new ShockEvent((int)((ms - startMs) / 100L), hazard, shock);
    }

    /// <summary>
    /// Unspecified kind is needed because ConvertTimeToUtc with an explicit source zone rejects
    /// Local or Utc values that belong to another zone.
    /// </summary>
    private static DateTime ConvertChicagoWallClockToUtc(DateOnly tradingDate, TimeSpan time) {
        return TimeZoneInfo.ConvertTimeToUtc(
            tradingDate.ToDateTime(TimeOnly.FromTimeSpan(time), DateTimeKind.Unspecified),
            CmeGlobexSession.ChicagoTimeZone);
    }

    /// <summary>
    /// Keeps the top 53 bits of the mixed value and multiplies them by 2^-53, giving a double in
    /// [0, 1) that can be 0 but never 1.
    /// </summary>
    internal static double NextUnitDouble(ulong value) => (SimulationOrderFlowInstruments.MixSeed(value, 0x51ED_2701UL) >> 11) * 1.1102230246251565E-16;
}
