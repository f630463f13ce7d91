/*
 * Defines immutable records for exchange holidays and a per-ticker snapshot of splits and
 * dividends, plus date helpers. The snapshot keeps separate coverage start dates and observation
 * times for splits and dividends. ResolveObservedAtUtc falls back to the download time only when
 * neither observation time is set. DateParser accepts a plain yyyy-MM-dd value or a timestamp that
 * begins with one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using WELVORO.Engine.Native;

namespace WELVORO.Massive.Models
{
    public sealed record MassiveHolidayRecord (
        string  Exchange ,
        DateOnly Date ,
        string  Name ,
        string  Status ,
        DateTime? OpenUtc ,
        DateTime? CloseUtc ) ;

    public sealed record MassiveCorporateActionsSnapshot (
        string Ticker ,
        DateTime DownloadedAtUtc ,
        IReadOnlyList<MassiveSplitRecord> Splits ,
        IReadOnlyList<MassiveDividendRecord> Dividends )
    {
        public DateOnly? SplitsCoveredFrom { get ; init ; }
        public DateOnly? DividendsCoveredFrom { get ; init ; }
        public DateTime? SplitsObservedAtUtc { get ; init ; }
        public DateTime? DividendsObservedAtUtc { get ; init ; }

        /// <summary>
        /// If only one observation time is set, asking for the other kind returns null rather than
        /// DownloadedAtUtc.
        /// </summary>
        internal DateTime? ResolveObservedAtUtc ( bool forSplits )
        {
            if ( !SplitsObservedAtUtc.HasValue && !DividendsObservedAtUtc.HasValue )
                return DownloadedAtUtc ;

            return forSplits ? SplitsObservedAtUtc : DividendsObservedAtUtc ;
        }
    }
}

namespace Archive
{
    internal static class DateParser
    {
        public static DateOnly ParseDate ( string value )
        {
            ArgumentException.ThrowIfNullOrWhiteSpace ( value ) ;

            var text = value.Trim ( ) ;

            // A value shaped like yyyy-MM-ddTHH:mm:ss, or with a space instead of the T, is cut to
            // its first ten characters.
            if ( text.Length > 10 &&
                 text [ 4 ] == '-' &&
                 text [ 7 ] == '-' &&
                 ( text [ 10 ] == 'T' || text [ 10 ] == ' ' ) )
                text = text [ ..10 ] ;

            // The exact invariant-culture parse rejects any other shape, and the exception quotes
            // the untrimmed input.
            if ( DateOnly.TryParseExact (
                    text ,
                    "yyyy-MM-dd" ,
                    CultureInfo.InvariantCulture ,
                    DateTimeStyles.None ,
                    out var date ) )
                return date ;

            throw new FormatException ( $"无效的 Massive 日期值：{value}。" ) ;
        }

        public static DateTime FromUnixMilliseconds ( long milliseconds ) => NativeEngine.UnixMillisecondsToUtcDateTime ( milliseconds ) ;
    }
}
