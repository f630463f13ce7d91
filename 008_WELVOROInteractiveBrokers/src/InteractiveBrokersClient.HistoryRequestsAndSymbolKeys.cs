/*
 * Builds the pieces of historical bar requests and normalizes symbols, asset classes, digit counts
 * and order volumes for the client. BuildHistoricalRequestPath joins a contract id, a period text
 * from NativeEngine, a bar size, an end time and a data source into one path, URL-escaping each
 * value. GetBarSizeCode and GetBarDuration accept the same eight trendbar periods and throw
 * NotSupportedException for any other. Every helper is static and shares no state, and the string
 * checks trim and upper-case their input before comparing.
 */
using System;
using System.Globalization;
using System.IO;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
    : ILiveBrokerAccountPositions,
      ILiveBrokerAccountValuesSource,
      ILiveBrokerEquityHistorySource,
      IInteractiveBrokersClient,
      IDisposable,
      IInteractiveBrokersProtectedOrders,
      ILiveBrokerPositionProtectionCapabilities,
      ILiveBrokerPositionUnrealizedPnlSource,
      ILiveBrokerProtectionOrderSource,
      ILiveBrokerNativeProtectionExecutionSource,
      ILiveBrokerExecutionFeeSource,
      ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
      ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
      ILiveBrokerOwnedExitOrderProbe,
      ILiveBrokerProtectionResizePolicy,
      ILiveBrokerCapabilityGate
{
    /// <summary>
    /// The period is endTime minus startTime, so a start two days before the end sends a two-day
    /// TimeSpan to BuildIbPeriodText. The end time is formatted with the invariant culture, so the
    /// text does not change with the thread's culture. Each value is escaped with
    /// Uri.EscapeDataString, and the source defaults to "Trades".
    /// </summary>
    private static string BuildHistoricalRequestPath(long conid, string barSize, DateTime startTime, DateTime endTime, string source = "Trades")
    {
        return $"{Resources.Messages.ed()}{conid}{Resources.Messages.eE()}{Uri.EscapeDataString(BuildIbPeriodText(endTime - startTime))}{Resources.Messages.ee()}{Uri.EscapeDataString(barSize)}{Resources.Messages.eF()}{Uri.EscapeDataString(endTime.ToString(Resources.Messages.ef(), CultureInfo.InvariantCulture))}{Resources.Messages.eG()}{Uri.EscapeDataString(source)}";
    }

    /// <summary>
    /// Period formatting is done entirely by NativeEngine.BuildInteractiveBrokersPeriod.
    /// </summary>
    private static string BuildIbPeriodText(TimeSpan period)
    {
        return NativeEngine.BuildInteractiveBrokersPeriod(period);
    }

    /// <summary>
    /// Only M1, M5, M15, M30, H1, H4, D1 and W1 have a code. Any other value, such as a wider
    /// monthly period, reaches the default branch and throws NotSupportedException.
    /// </summary>
    private static string GetBarSizeCode(ProtoOATrendbarPeriod period)
    {
        string result;
        switch (period)
        {
            case ProtoOATrendbarPeriod.M1:
                result = Resources.Messages.eg();
                break;
            case ProtoOATrendbarPeriod.M5:
                result = Resources.Messages.eH();
                break;
            case ProtoOATrendbarPeriod.M15:
                result = Resources.Messages.eh();
                break;
            case ProtoOATrendbarPeriod.M30:
                result = Resources.Messages.eI();
                break;
            case ProtoOATrendbarPeriod.H1:
                result = Resources.Messages.ei();
                break;
            case ProtoOATrendbarPeriod.H4:
                result = Resources.Messages.eJ();
                break;
            case ProtoOATrendbarPeriod.D1:
                result = Resources.Messages.ej();
                break;
            case ProtoOATrendbarPeriod.W1:
                result = Resources.Messages.eK();
                break;
            default:
            {
                string text = $"{Resources.Messages.ek()}{period}{Resources.Messages.eD()}";
                throw new NotSupportedException(text);
            }
        }

        return result;
    }

    /// <summary>
    /// The result is a time window that grows with the bar size, not the length of one bar. M1
    /// gives 8 hours, which holds 480 one-minute bars, and H1 gives 30 days. D1 and W1 share the
    /// same 365-day window.
    /// </summary>
    private static TimeSpan GetBarDuration(ProtoOATrendbarPeriod period)
    {
        TimeSpan result;
        switch (period)
        {
            case ProtoOATrendbarPeriod.M1:
                result = TimeSpan.FromHours(8);
                break;
            case ProtoOATrendbarPeriod.M5:
                result = TimeSpan.FromDays(3);
                break;
            case ProtoOATrendbarPeriod.M15:
                result = TimeSpan.FromDays(7);
                break;
            case ProtoOATrendbarPeriod.M30:
                result = TimeSpan.FromDays(14);
                break;
            case ProtoOATrendbarPeriod.H1:
                result = TimeSpan.FromDays(30);
                break;
            case ProtoOATrendbarPeriod.H4:
                result = TimeSpan.FromDays(120);
                break;
            case ProtoOATrendbarPeriod.D1:
            case ProtoOATrendbarPeriod.W1:
                result = TimeSpan.FromDays(365);
                break;
            default:
            {
                string text = $"{Resources.Messages.ek()}{period}{Resources.Messages.eD()}";
                throw new NotSupportedException(text);
            }
        }

        return result;
    }

    /// <summary>
    /// Input is trimmed and upper-cased first, so leading spaces and lower case still match one of
    /// the five accepted values. A null value throws on the Trim call.
    /// </summary>
    private static bool IsRecognizedSymbol(string value)
    {
        string text = value.Trim().ToUpperInvariant();
        return text == Resources.Messages.aX()
            || text == Resources.Messages.EI()
            || text == Resources.Messages.Df()
            || text == Resources.Messages.Dp()
            || text == Resources.Messages.f();
    }

    /// <summary>
    /// Null or unmatched text leaves assetClass as Equity and returns false. The return list has
    /// eight values, but the branches above match only six of them. A value found only in the
    /// return list therefore also yields Equity, yet returns true.
    /// </summary>
    private static bool TryParseAssetClass(string? secType, out AssetClass assetClass)
    {
        string? text = secType?.Trim().ToUpperInvariant();
        if (text == Resources.Messages.EI())
        {
            assetClass = AssetClass.Forex;
        }
        else if (text == Resources.Messages.f())
        {
            assetClass = AssetClass.CFD;
        }
        else if (text == Resources.Messages.Dp())
        {
            assetClass = AssetClass.Crypto;
        }
        else if (text == Resources.Messages.eL())
        {
            assetClass = AssetClass.Future;
        }
        else if (text == Resources.Messages.el() || text == Resources.Messages.eM())
        {
            assetClass = AssetClass.Option;
        }
        else
        {
            assetClass = AssetClass.Equity;
        }

        return text == Resources.Messages.aX()
            || text == Resources.Messages.EI()
            || text == Resources.Messages.Df()
            || text == Resources.Messages.Dp()
            || text == Resources.Messages.f()
            || text == Resources.Messages.eL()
            || text == Resources.Messages.el()
            || text == Resources.Messages.eM();
    }

    /// <summary>
    /// A forex symbol of exactly three letters gets the trimmed, upper-cased currency appended, so
    /// "eur" with " usd" becomes "EURUSD". Longer symbols and blank currencies are left as they
    /// are. The result then has two resource strings removed, using ordinal comparison.
    /// </summary>
    private static string BuildNormalizedSymbolKey(string symbol, AssetClass assetClass, string currency)
    {
        string text = symbol.Trim().ToUpperInvariant();
        if (assetClass == AssetClass.Forex && text.Length == 3 && !string.IsNullOrWhiteSpace(currency))
        {
            text += currency.Trim().ToUpperInvariant();
        }

        return text
            .Replace(Resources.Messages.aE(), string.Empty, StringComparison.Ordinal)
            .Replace(Resources.Messages.EK(), string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Lookup-key rules are done entirely by NativeEngine.NormalizeLookupKey.
    /// </summary>
    private static string NormalizeSymbolKey(string value)
    {
        return NativeEngine.NormalizeLookupKey(value);
    }

    /// <summary>
    /// Forex lowers the digit count by one and never goes below zero, so 5 becomes 4 and 0 stays 0.
    /// Every other asset class returns the digits unchanged.
    /// </summary>
    private static int ApplyAssetClassLotOffset(AssetClass assetClass, int digits, string symbol)
    {
        if (assetClass == AssetClass.Forex)
        {
            return Math.Max(0, digits - 1);
        }

        return digits;
    }

    /// <summary>
    /// Exponents from 0 to 9 are accepted, so the result runs from 1 to 1,000,000,000, which fits
    /// in a long. For example, 3 gives 1000, and 0 skips the loop and returns 1.
    /// </summary>
    private static long PowerOfTen(int exponent)
    {
        if (exponent < 0 || exponent > 9)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.dv());
        }

        long result = 1L;
        for (int i = 0; i < exponent; i++)
        {
            result = checked(result * 10L);
        }

        return result;
    }

    /// <summary>
    /// The checks run in a fixed order: contract fields, then range, then step. Each kind of
    /// failure throws a different exception type, and a valid volume is returned unchanged.
    /// </summary>
    private static long ValidateVolume(long volume, PositionSnapshot contract)
    {
        if (contract.LotSize <= 0L || contract.MinVolume <= 0L || contract.MaxVolume < contract.MinVolume || contract.StepVolume <= 0L)
        {
            throw new InvalidDataException(
                $"{Resources.Messages.DC()}{contract.DisplayTicker}{Resources.Messages.em()}" +
                $"{Resources.Messages.eN()}{contract.LotSize}{Resources.Messages.en()}{contract.MinVolume}{Resources.Messages.eO()}{contract.StepVolume}{Resources.Messages.eo()}{contract.MaxVolume}{Resources.Messages.aE()}");
        }

        // The bounds are inclusive, so a volume equal to MinVolume or MaxVolume passes.
        if (volume < contract.MinVolume || volume > contract.MaxVolume)
        {
            throw new ArgumentOutOfRangeException(
                Resources.Messages.eP(),
                volume,
                $"{Resources.Messages.ep()}{contract.MinVolume}{Resources.Messages.eQ()}{contract.MaxVolume}{Resources.Messages.aE()}");
        }

        // Steps are counted from MinVolume, not from zero. With MinVolume 1000 and StepVolume
        // 1000, a volume of 3000 passes because 2000 % 1000 is 0, while 2500 leaves 500 and
        // throws.
        if ((volume - contract.MinVolume) % contract.StepVolume != 0L)
        {
            throw new ArgumentException(
                $"{Resources.Messages.aU()}{volume}{Resources.Messages.eq()}{contract.StepVolume}{Resources.Messages.eR()}{contract.MinVolume}{Resources.Messages.aE()}",
                Resources.Messages.eP());
        }

        return volume;
    }
}
