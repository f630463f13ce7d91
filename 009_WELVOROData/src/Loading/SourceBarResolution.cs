/*
 * Maps requested timeframes to the timeframe that bar data is read from, to a storage category, a
 * string key and a native enum code, and starts a load for one exact bar type. Resolve fills in a
 * missing source from the target. Category keeps Daily, 15-minute, Hour and Tick as they are and
 * folds other timeframes into Second or Minute. Recorded chains the two and keeps a coarse result
 * only when the caller opts in.
 */
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using App.Text;

namespace WELVORO.Data.Loading;

/// <summary>
/// Resolves unspecified source granularity from the requested object.
/// </summary>
public static class SourceBarResolution
{
    /// <summary>
    /// An explicit source always wins. Otherwise second targets read Second, tick targets read
    /// Tick, Daily reads Daily, and all others read Minute. For example, an Hour target with a null
    /// source gives Minute.
    /// </summary>
    public static Timeframe Resolve(Timeframe target, Timeframe? source) => source ?? (target.IsSecond ? Timeframe.Second : target.IsTick ? Timeframe.Tick : target == Timeframe.Daily ? Timeframe.Daily : Timeframe.Minute);

    public static Timeframe Recorded(Timeframe target, Timeframe? source, bool useRecordedCoarseBars)
    {
        var resolved = Category(Resolve(target, source));
        // Target Hour with source Hour and the flag set gives Hour. With a null source it gives
        // Minute, because Resolve already chose Minute. Daily, Second and Tick also fall back to
        // Minute here.
        return useRecordedCoarseBars && IsCoarse(resolved) ? resolved : Timeframe.Minute;
    }

    /// <summary>
    /// A null source is never accepted.
    /// </summary>
    public static bool AcceptsRecordedCoarseBars(Timeframe? source) => source.HasValue && IsCoarse(source.Value);

    public static bool IsCoarse(Timeframe timeframe) => timeframe == Timeframe.Minutes(15) || timeframe == Timeframe.Hour;

    /// <summary>Returns the native storage category requested by user-facing timeframes.</summary>
    public static Timeframe Category(Timeframe timeframe) => timeframe == Timeframe.Daily || IsCoarse(timeframe) || timeframe.IsTick ? timeframe : timeframe.IsSecond ? Timeframe.Second : Timeframe.Minute;

    /// <summary>
    /// Checks run in the same order as Native. Unlike Native, Tick has its own entry here.
    /// </summary>
    public static string Folder(Timeframe timeframe) => timeframe == Timeframe.Hour ? StringTable.LoadText793() :
        timeframe == Timeframe.Minutes(15) ? StringTable.GetCachedString555() :
        timeframe == Timeframe.Daily ? StringTable.Literal90() :
        timeframe.IsSecond ? StringTable.GetCachedString554() :
        timeframe.IsTick ? StringTable.GetCachedString556() :
        StringTable.LoadText792();

    /// <summary>
    /// Tick has no native code and falls through to Minute, like any unlisted timeframe, so
    /// Managed never gives Tick back.
    /// </summary>
    public static NativeAmmbTimeframeType Native(Timeframe timeframe) => timeframe == Timeframe.Hour ? NativeAmmbTimeframeType.Hour :
        timeframe == Timeframe.Minutes(15) ? NativeAmmbTimeframeType.FifteenMinute :
        timeframe == Timeframe.Daily ? NativeAmmbTimeframeType.Daily :
        timeframe.IsSecond ? NativeAmmbTimeframeType.Second :
        NativeAmmbTimeframeType.Minute;

    /// <summary>
    /// This is the inverse of Native for its five codes. Any other value throws
    /// InvalidDataException.
    /// </summary>
    public static Timeframe Managed(NativeAmmbTimeframeType timeframe) => timeframe switch
    {
        NativeAmmbTimeframeType.Minute => Timeframe.Minute,
        NativeAmmbTimeframeType.Hour => Timeframe.Hour,
        NativeAmmbTimeframeType.Daily => Timeframe.Daily,
        NativeAmmbTimeframeType.Second => Timeframe.Second,
        NativeAmmbTimeframeType.FifteenMinute => Timeframe.Minutes(15),
        _ => throw new InvalidDataException(StringTable.LoadText794() + timeframe + StringTable.Literal84()),
    };

    /// <summary>
    /// Streams one exact bar type. Callers select the source series through
    /// <see cref="Resolve"/>.
    /// </summary>
    public static IAsyncEnumerable<Bar> LoadStandard(IDataLoader loader, Symbol symbol, Timeframe timeframe, DateTime from, DateTime to, CancellationToken token)
    {
        if (timeframe == Timeframe.Daily) return loader.LoadDailyBarsAsync(symbol, from, to, token);
        if (timeframe == Timeframe.Minute) return loader.LoadMinuteBarsAsync(symbol, from, to, token);
        if (timeframe == Timeframe.Second) return loader.LoadSecondBarsAsync(symbol, from, to, token);
        // Hour, 15-minute and Tick reach this throw, even though Resolve can return Tick.
        throw new NotSupportedException(StringTable.LoadText795() + timeframe + StringTable.LoadText796());
    }
}
