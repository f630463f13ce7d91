/*
 * Exposes the native engine's C ABI to managed code as one static facade. Each public method
 * converts its decimal, bool and enum arguments into blittable forms (CompactDecimal values, 0/1
 * ints, raw int codes) and calls a matching LibraryImport entry in NativeInterop. It then maps the
 * returned status code to an exception through ThrowOnError and converts the native result back.
 * The library is loaded lazily on first use: the NativeInterop static constructor installs a
 * resolver that searches beside the assembly and then up the directory tree, and Load checks the
 * ABI version and build flavor before anything is cached. The cached NativeEngineInfo carries a
 * capability bit mask that optional features test through RequireCapability before any native
 * work. Private structs mirror native memory layouts field by field, and buffers returned by
 * native code are copied into managed arrays before being released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Layouts;

namespace WELVORO.Engine.Native;

/// <summary>
/// .NET boundary for the native WELVORO engine over its narrow, blittable C ABI.
/// </summary>
public static partial class NativeEngine
{
    /// <summary>
    /// Load rejects any library whose reported ABI differs from this value in either direction, so
    /// a newer native build is refused just like an older one; every struct layout and import
    /// signature in this file is tied to this number.
    /// </summary>
    public const uint SupportedAbiVersion = 13;
    /// <summary>
    /// ParseBuildFlavor accepts only this flavor, so a defined but different flavor code still
    /// fails the load.
    /// </summary>
    public const NativeEngineBuildFlavor ExpectedBuildFlavor = NativeEngineBuildFlavor.Customer;
    /// <summary>
    /// Environment variable read on Linux to pass an alternative machine identity file path to the
    /// fingerprint and license calls; its value is forwarded unchanged.
    /// </summary>
    private const string LinuxIdentityFileEnvironmentVariable = "WELVORO_NATIVE_LINUX_IDENTITY_FILE";
    /// <summary>
    /// UTF-8 decoder with no byte-order mark that throws on malformed bytes instead of substituting
    /// replacement characters; ReadText uses it so a corrupt source name in a tick record surfaces
    /// as an exception.
    /// </summary>
    private static readonly UTF8Encoding StrictLinuxIdentityEncoding = new(false, throwOnInvalidBytes: true);
    /// <summary>
    /// Caches the result of Load. PublicationOnly lets concurrent first callers each run Load and
    /// keeps the first result to finish, and a Load that throws is not cached, so a later access
    /// retries loading instead of rethrowing a stored failure.
    /// </summary>
    private static readonly Lazy<NativeEngineInfo> Info = new(Load, LazyThreadSafetyMode.PublicationOnly);
    /// <summary>
    /// Full path of the library file the resolver loaded, written once through
    /// Interlocked.CompareExchange in ResolveLibrary and read with Volatile.Read; it stays null
    /// when the runtime's default probing found the library instead.
    /// </summary>
    private static string? _loadedLibraryPath;

    /// <summary>
    /// Each accounting wrapper below follows the same steps: ensure the library is loaded and
    /// validated, convert every decimal into a CompactDecimal local, pass the locals by ref so
    /// native code reads them in place, turn the status code into an exception, and convert the out
    /// value back to decimal.
    /// </summary>
    public static decimal RoundToTick(decimal price, decimal tickSize)
    {
        // Runs the platform check and forces the lazy load, so an unsupported process or
        // incompatible library fails here with a descriptive exception instead of at the first
        // P/Invoke.
        EnsureInitialized();
        // Locals are needed because the native signature takes the values by ref; the decimal
        // parameters themselves cannot be passed.
        var priceValue = CompactDecimal.FromDecimal(price);
        var tickValue = CompactDecimal.FromDecimal(tickSize);
        // A non-Ok code never returns from ThrowOnError, so result is only read after success.
        ThrowOnError(
            NativeInterop.AccountingRoundToTick(
                ref priceValue,
                ref tickValue,
                out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Booleans travel as 0/1 ints because the C ABI declares them as int; tickSize is converted
    /// and sent whatever roundToTick is.
    /// </summary>
    public static decimal ApplySlippage(
        decimal price,
        decimal slippageBps,
        bool isBuy,
        decimal tickSize,
        bool roundToTick)
    {
        EnsureInitialized();
        var priceValue = CompactDecimal.FromDecimal(price);
        var slippageValue = CompactDecimal.FromDecimal(slippageBps);
        var tickValue = CompactDecimal.FromDecimal(tickSize);
        ThrowOnError(
            NativeInterop.AccountingApplySlippage(
                ref priceValue,
                ref slippageValue,
                isBuy ? 1 : 0,
                ref tickValue,
                roundToTick ? 1 : 0,
                out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Same marshalling as ApplySlippage plus the spread and an execution-contract flag, both sent
    /// to native code; every decimal ref has the same type, so a swapped argument in the call would
    /// compile silently and compute a different price.
    /// </summary>
    public static decimal ApplySpreadSlippage(
        decimal price,
        decimal spread,
        decimal slippageBps,
        bool isBuy,
        bool usesCTraderExecutionContract,
        decimal tickSize,
        bool roundToTick)
    {
        EnsureInitialized();
        var priceValue = CompactDecimal.FromDecimal(price);
        var spreadValue = CompactDecimal.FromDecimal(spread);
        var slippageValue = CompactDecimal.FromDecimal(slippageBps);
        var tickValue = CompactDecimal.FromDecimal(tickSize);
        ThrowOnError(
            NativeInterop.AccountingApplySpreadSlippage(
                ref priceValue,
                ref spreadValue,
                ref slippageValue,
                isBuy ? 1 : 0,
                usesCTraderExecutionContract ? 1 : 0,
                ref tickValue,
                roundToTick ? 1 : 0,
                out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// All four inputs cross as CompactDecimal refs; a value native code rejects surfaces as
    /// ArgumentException and an overflow as OverflowException through ThrowOnError.
    /// </summary>
    public static decimal CalculateRequiredMargin(
        decimal quantity,
        decimal price,
        decimal contractSize,
        decimal leverage)
    {
        EnsureInitialized();
        var quantityValue = CompactDecimal.FromDecimal(quantity);
        var priceValue = CompactDecimal.FromDecimal(price);
        var contractSizeValue = CompactDecimal.FromDecimal(contractSize);
        var leverageValue = CompactDecimal.FromDecimal(leverage);
        ThrowOnError(
            NativeInterop.AccountingRequiredMargin(
                ref quantityValue,
                ref priceValue,
                ref contractSizeValue,
                ref leverageValue,
                out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// isClosing becomes 1 or 0; the other five values cross as CompactDecimal in the order the
    /// native cash-impact signature declares.
    /// </summary>
    public static decimal CalculateCashImpact(
        decimal quantity,
        decimal marginPrice,
        decimal contractSize,
        decimal leverage,
        decimal commission,
        bool isClosing)
    {
        EnsureInitialized();
        var quantityValue = CompactDecimal.FromDecimal(quantity);
        var marginPriceValue = CompactDecimal.FromDecimal(marginPrice);
        var contractSizeValue = CompactDecimal.FromDecimal(contractSize);
        var leverageValue = CompactDecimal.FromDecimal(leverage);
        var commissionValue = CompactDecimal.FromDecimal(commission);
        ThrowOnError(
            NativeInterop.AccountingCashImpact(
                ref quantityValue,
                ref marginPriceValue,
                ref contractSizeValue,
                ref leverageValue,
                ref commissionValue,
                isClosing ? 1 : 0,
                out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// inverseRoute is sent as 0/1 alongside the bid and ask of the conversion pair, and the
    /// converted amount comes back as one CompactDecimal.
    /// </summary>
    public static decimal ConvertCurrencyAmount(
        decimal amount,
        decimal bid,
        decimal ask,
        bool inverseRoute)
    {
        EnsureInitialized();
        // Against a library without the CurrencyConversion bit this throws NativeEngineException
        // before any argument is converted or any native accounting call is made.
        RequireCapability(NativeEngineCapabilities.CurrencyConversion, "currency conversion");
        var amountValue = CompactDecimal.FromDecimal(amount);
        var bidValue = CompactDecimal.FromDecimal(bid);
        var askValue = CompactDecimal.FromDecimal(ask);
        ThrowOnError(NativeInterop.AccountingCurrencyConvert(
            ref amountValue,
            ref bidValue,
            ref askValue,
            inverseRoute ? 1 : 0,
            out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Combines four already-computed amounts in one native call and needs the same
    /// CurrencyConversion bit as ConvertCurrencyAmount, checked before conversion.
    /// </summary>
    public static decimal CalculateConvertedCashImpact(
        decimal releasedMargin,
        decimal requiredMargin,
        decimal realizedPnl,
        decimal commission)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.CurrencyConversion, "converted cash impact");
        var releasedMarginValue = CompactDecimal.FromDecimal(releasedMargin);
        var requiredMarginValue = CompactDecimal.FromDecimal(requiredMargin);
        var realizedPnlValue = CompactDecimal.FromDecimal(realizedPnl);
        var commissionValue = CompactDecimal.FromDecimal(commission);
        ThrowOnError(NativeInterop.AccountingConvertedCashImpact(
            ref releasedMarginValue,
            ref requiredMarginValue,
            ref realizedPnlValue,
            ref commissionValue,
            out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Direction is carried by the sign of the quantity rather than a flag; the percentage variant
    /// below sends the same three values to a separate entry point.
    /// </summary>
    public static decimal CalculatePositionUnrealized(
        decimal currentPrice, decimal averagePrice, decimal signedQuantity)
    {
        EnsureInitialized();
        var current = CompactDecimal.FromDecimal(currentPrice);
        var average = CompactDecimal.FromDecimal(averagePrice);
        var quantity = CompactDecimal.FromDecimal(signedQuantity);
        ThrowOnError(NativeInterop.AccountingPositionUnrealized(
            ref current, ref average, ref quantity, out var result));
        return result.ToDecimal();
    }

    public static decimal CalculatePositionUnrealizedPct(
        decimal currentPrice, decimal averagePrice, decimal signedQuantity)
    {
        EnsureInitialized();
        var current = CompactDecimal.FromDecimal(currentPrice);
        var average = CompactDecimal.FromDecimal(averagePrice);
        var quantity = CompactDecimal.FromDecimal(signedQuantity);
        ThrowOnError(NativeInterop.AccountingPositionUnrealizedPct(
            ref current, ref average, ref quantity, out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Unlike the unrealized helpers, direction is an explicit isLong flag sent as 0/1, and
    /// quantity is passed alongside contract size.
    /// </summary>
    public static decimal CalculateDirectionalPnl(
        decimal entryPrice,
        decimal currentPrice,
        decimal quantity,
        decimal contractSize,
        bool isLong)
    {
        EnsureInitialized();
        var entry = CompactDecimal.FromDecimal(entryPrice);
        var current = CompactDecimal.FromDecimal(currentPrice);
        var quantityValue = CompactDecimal.FromDecimal(quantity);
        var contractValue = CompactDecimal.FromDecimal(contractSize);
        ThrowOnError(
            NativeInterop.AccountingDirectionalPnl(
                ref entry,
                ref current,
                ref quantityValue,
                ref contractValue,
                isLong ? 1 : 0,
                out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Returns a composite result: native code fills an EquityUpdateBuilder layout through the out
    /// parameter and Build turns it into the managed AccountingEquityUpdate.
    /// </summary>
    public static AccountingEquityUpdate UpdateEquity(
        decimal cash,
        decimal unrealizedProfit,
        decimal peakEquity,
        decimal maxDrawdown)
    {
        EnsureInitialized();
        var cashValue = CompactDecimal.FromDecimal(cash);
        var unrealizedValue = CompactDecimal.FromDecimal(unrealizedProfit);
        var peakValue = CompactDecimal.FromDecimal(peakEquity);
        var drawdownValue = CompactDecimal.FromDecimal(maxDrawdown);
        ThrowOnError(
            NativeInterop.AccountingEquityUpdate(
                ref cashValue,
                ref unrealizedValue,
                ref peakValue,
                ref drawdownValue,
                out EquityUpdateBuilder result));
        return result.Build();
    }

    /// <summary>
    /// Passes cash, margin at entry and unrealized PnL in that order; the equity returned by native
    /// code is converted back to decimal.
    /// </summary>
    public static decimal CalculateAccountEquity(decimal cash, decimal marginAtEntry, decimal unrealizedPnl)
    {
        EnsureInitialized();
        var cashValue = CompactDecimal.FromDecimal(cash);
        var lockedMarginValue = CompactDecimal.FromDecimal(marginAtEntry);
        var unrealizedValue = CompactDecimal.FromDecimal(unrealizedPnl);
        ThrowOnError(
            NativeInterop.AccountingAccountEquity(
                ref cashValue,
                ref lockedMarginValue,
                ref unrealizedValue,
                out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Returns the native percentage changed only by the CompactDecimal-to-decimal conversion.
    /// </summary>
    public static decimal TotalReturnPct(decimal startingEquity, decimal currentEquity)
    {
        EnsureInitialized();
        var startValue = CompactDecimal.FromDecimal(startingEquity);
        var currentValue = CompactDecimal.FromDecimal(currentEquity);
        ThrowOnError(
            NativeInterop.AccountingTotalReturnPct(
                ref startValue,
                ref currentValue,
                out var result));
        return result.ToDecimal();
    }

    public static bool IsMarginStopOutTriggered(decimal equity, decimal usedMargin, decimal stopOutLevelPct)
    {
        EnsureInitialized();
        var equityValue = CompactDecimal.FromDecimal(equity);
        var marginValue = CompactDecimal.FromDecimal(usedMargin);
        var levelValue = CompactDecimal.FromDecimal(stopOutLevelPct);
        ThrowOnError(
            NativeInterop.AccountingMarginStopOutTriggered(
                ref equityValue,
                ref marginValue,
                ref levelValue,
                out var result));
        // The native flag comes back as an int; any nonzero value means triggered, not just 1.
        return result != 0;
    }

    /// <summary>
    /// Nine decimal inputs are converted into separate locals and passed in the exact order of the
    /// native signature; because every parameter has the same type, swapping two would compile and
    /// silently compute a different quantity.
    /// </summary>
    public static decimal CalculateSmartStopOutQuantity(
        decimal equity,
        decimal usedMargin,
        decimal stopOutLevelPct,
        decimal positionQuantity,
        decimal quantityStep,
        decimal marginPrice,
        decimal contractSize,
        decimal leverage,
        decimal closingCommission)
    {
        EnsureInitialized();
        var equityValue = CompactDecimal.FromDecimal(equity);
        var marginValue = CompactDecimal.FromDecimal(usedMargin);
        var levelValue = CompactDecimal.FromDecimal(stopOutLevelPct);
        var quantityValue = CompactDecimal.FromDecimal(positionQuantity);
        var stepValue = CompactDecimal.FromDecimal(quantityStep);
        var priceValue = CompactDecimal.FromDecimal(marginPrice);
        var sizeValue = CompactDecimal.FromDecimal(contractSize);
        var leverageValue = CompactDecimal.FromDecimal(leverage);
        var commissionValue = CompactDecimal.FromDecimal(closingCommission);
        ThrowOnError(
            NativeInterop.AccountingSmartStopOutQuantity(
                ref equityValue,
                ref marginValue,
                ref levelValue,
                ref quantityValue,
                ref stepValue,
                ref priceValue,
                ref sizeValue,
                ref leverageValue,
                ref commissionValue,
                out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// multiplier is passed as a raw int and calculationType as its enum's underlying number, so
    /// NativeSwapCalculationType values must stay in step with the codes native code expects.
    /// </summary>
    public static decimal CalculateSwapAmount(
        decimal ratePerLotPerDay,
        decimal lots,
        decimal contractSize,
        decimal lastPrice,
        decimal pipSize,
        int multiplier,
        NativeSwapCalculationType calculationType)
    {
        EnsureInitialized();
        var rateValue = CompactDecimal.FromDecimal(ratePerLotPerDay);
        var lotsValue = CompactDecimal.FromDecimal(lots);
        var contractSizeValue = CompactDecimal.FromDecimal(contractSize);
        var priceValue = CompactDecimal.FromDecimal(lastPrice);
        var pipValue = CompactDecimal.FromDecimal(pipSize);
        ThrowOnError(
            NativeInterop.AccountingSwapAmount(
                ref rateValue,
                ref lotsValue,
                ref contractSizeValue,
                ref priceValue,
                ref pipValue,
                multiplier,
                (int)calculationType,
                out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// The transition state written through the out parameter is converted to the managed
    /// NativePositionTransition by ToNative.
    /// </summary>
    public static NativePositionTransition CalculateNettingPositionTransition(
        decimal currentSignedQuantity, decimal currentAveragePrice,
        decimal fillSignedQuantity, decimal fillPrice, decimal leverage,
        decimal commission, decimal contractSize)
    {
        EnsureInitialized();
        EnsureCapabilityLevel(1);

        var currentQuantity = CompactDecimal.FromDecimal(currentSignedQuantity);
        var currentAverage = CompactDecimal.FromDecimal(currentAveragePrice);
        var fillQuantity = CompactDecimal.FromDecimal(fillSignedQuantity);
        var currentFillPrice = CompactDecimal.FromDecimal(fillPrice);
        var leverageValue = CompactDecimal.FromDecimal(leverage);
        var commissionValue = CompactDecimal.FromDecimal(commission);
        var contractSizeValue = CompactDecimal.FromDecimal(contractSize);

        ThrowOnError(NativeInterop.OrderNettingTransition(
            ref currentQuantity, ref currentAverage, ref fillQuantity,
            ref currentFillPrice, ref leverageValue, ref commissionValue,
            ref contractSizeValue, out var result));
        return result.ToNative();
    }

    /// <summary>
    /// openTradeDirection and openTradeEntryPrice are sent whatever hasOpenTrade is, so callers
    /// without an open trade still pass placeholder values; the direction enum crosses as its
    /// integer value.
    /// </summary>
    public static decimal CalculateNettingOrderCashImpact(
        decimal orderQuantity,
        decimal fillPrice,
        decimal contractSize,
        decimal leverage,
        decimal commission,
        bool hasOpenTrade,
        NativeTradeDirection openTradeDirection,
        decimal openTradeEntryPrice,
        bool orderIsBuy)
    {
        EnsureInitialized();
        EnsureCapabilityLevel(1);

        var quantity = CompactDecimal.FromDecimal(orderQuantity);
        var price = CompactDecimal.FromDecimal(fillPrice);
        var size = CompactDecimal.FromDecimal(contractSize);
        var leverageValue = CompactDecimal.FromDecimal(leverage);
        var commissionValue = CompactDecimal.FromDecimal(commission);
        var entryPrice = CompactDecimal.FromDecimal(openTradeEntryPrice);
        ThrowOnError(NativeInterop.OrderNettingCashImpact(
            ref quantity, ref price, ref size, ref leverageValue, ref commissionValue,
            hasOpenTrade ? 1 : 0, (int)openTradeDirection, ref entryPrice,
            orderIsBuy ? 1 : 0, out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Closes one hedged position in a single native call; the HedgeCloseAccountingMapper filled
    /// through the out parameter is converted by ToAccounting.
    /// </summary>
    public static NativeHedgeCloseAccounting CloseHedgePosition(
        decimal entryPrice,
        decimal fillPrice,
        decimal quantity,
        decimal contractSize,
        decimal leverage,
        decimal commission,
        bool isLong)
    {
        EnsureInitialized();
        EnsureCapabilityLevel(1);

        var entry = CompactDecimal.FromDecimal(entryPrice);
        var fill = CompactDecimal.FromDecimal(fillPrice);
        var quantityValue = CompactDecimal.FromDecimal(quantity);
        var size = CompactDecimal.FromDecimal(contractSize);
        var leverageValue = CompactDecimal.FromDecimal(leverage);
        var commissionValue = CompactDecimal.FromDecimal(commission);
        ThrowOnError(NativeInterop.OrderCloseHedgePosition(
            ref entry, ref fill, ref quantityValue, ref size, ref leverageValue,
            ref commissionValue, isLong ? 1 : 0, out var result));
        return result.ToAccounting();
    }

    /// <summary>
    /// Takes both bar prices and bid/ask prices so native code can apply either trigger model;
    /// orderType is passed as a raw int code rather than an enum, and the five flags cross as 0/1.
    /// </summary>
    public static NativeOrderFillDecision GetPendingOrderFillPrice(
        int orderType, bool orderIsBuy, bool useBidAskTriggerModel,
        bool useCTraderStopImmediateFill, bool stopAlreadyTriggered,
        decimal barOpen, decimal barHigh, decimal barLow,
        decimal bidOpen, decimal askOpen, decimal bidHigh, decimal askHigh,
        decimal bidLow, decimal askLow, decimal limitPrice,
        decimal stopPrice, decimal spread, decimal slippageBps,
        decimal tickSize, bool roundToTick)
    {
        EnsureInitialized(); EnsureCapabilityLevel(1);
        // The fourteen decimals are packed into one array so they can be passed as ref values[0]
        // through ref values[13]; array position decides which native parameter each value lands
        // in: 0-2 bar open, high and low, 3-8 bid/ask open, high and low pairs, 9-10 limit and
        // stop, 11-13 spread, slippage and tick size.
        var values = new CompactDecimal[] {
            CompactDecimal.FromDecimal(barOpen), CompactDecimal.FromDecimal(barHigh), CompactDecimal.FromDecimal(barLow),
            CompactDecimal.FromDecimal(bidOpen), CompactDecimal.FromDecimal(askOpen), CompactDecimal.FromDecimal(bidHigh), CompactDecimal.FromDecimal(askHigh),
            CompactDecimal.FromDecimal(bidLow), CompactDecimal.FromDecimal(askLow), CompactDecimal.FromDecimal(limitPrice), CompactDecimal.FromDecimal(stopPrice),
            CompactDecimal.FromDecimal(spread), CompactDecimal.FromDecimal(slippageBps), CompactDecimal.FromDecimal(tickSize),
        };
        // Each element is passed by ref to its array slot, which the generated marshaller pins for
        // the call; reordering the array initializer without reordering these arguments would feed
        // wrong prices to the native fill decision.
        ThrowOnError(NativeInterop.OrderPendingFillPrice(orderType, orderIsBuy ? 1 : 0, useBidAskTriggerModel ? 1 : 0, useCTraderStopImmediateFill ? 1 : 0, stopAlreadyTriggered ? 1 : 0, ref values[0], ref values[1], ref values[2], ref values[3], ref values[4], ref values[5], ref values[6], ref values[7], ref values[8], ref values[9], ref values[10], ref values[11], ref values[12], ref values[13], roundToTick ? 1 : 0, out var result));
        return result.ToNative();
    }

    /// <summary>
    /// Only the signed current quantity crosses as a decimal; the three flags and the direction
    /// code cross as ints, and the decision comes back through NettingDecisionMapper.ToDecision.
    /// </summary>
    public static NativeNettingTradeLifecycleDecision GetNettingTradeLifecycleDecision(
        bool hasOpenTrade,
        NativeTradeDirection openTradeDirection,
        bool orderIsBuy,
        decimal currentSignedQuantity)
    {
        EnsureInitialized();
        EnsureCapabilityLevel(1);
        var current = CompactDecimal.FromDecimal(currentSignedQuantity);
        ThrowOnError(NativeInterop.OrderNettingTradeLifecycle(
            hasOpenTrade ? 1 : 0, (int)openTradeDirection, orderIsBuy ? 1 : 0, ref current, out var result));
        return result.ToDecision();
    }

    /// <summary>
    /// Decodes a whole AMMB file range into memory in one call: the path goes as UTF-16, the
    /// timezone id as a UTF-8 pointer allocated here, and the DateTime bounds as raw ticks with the
    /// end bound exclusive.
    /// </summary>
    public static NativeAmmbBarRecord[] DecodeAmmbBars(
        string filePath,
        DateTime startUtc,
        DateTime endExclusiveUtc,
        string defaultTimezoneId = "UTC")
    {
        EnsureInitialized();
        // Null or blank path and timezone are rejected before any unmanaged memory is allocated,
        // so the try/finally below is never entered for bad arguments.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultTimezoneId);
        // Allocated with the COM task allocator and released in finally with FreeCoTaskMem, so the
        // pointer is valid only for the duration of the native call.
        var timezonePointer = Marshal.StringToCoTaskMemUTF8(defaultTimezoneId);
        var nativeResult = default(BarBuffer);
        try
        {
            // startUtc.Ticks and endExclusiveUtc.Ticks are sent without looking at DateTime.Kind,
            // so callers must already hold UTC values.
            ThrowOnError(NativeInterop.AmmbDecodeBars(
                filePath,
                startUtc.Ticks,
                endExclusiveUtc.Ticks,
                timezonePointer,
                out nativeResult));
            // ToManaged copies every record into a managed array before finally hands the native
            // buffer back, so the returned array never points into native memory.
            return nativeResult.ToManaged();
        }
        finally
        {
            unsafe
            {
                // Hands back the record buffer native code returned; this runs on success and on
                // failure, and nativeResult still holds its default when the native call did not
                // write it.
                NativeInterop.AmmbFreeBars(nativeResult.Items);
            }
            Marshal.FreeCoTaskMem(timezonePointer);
        }
    }

    /// <summary>
    /// Same decode, copy and release flow as DecodeAmmbBars for tick records; here the release
    /// entry point also takes the record count, which is why TickBuffer exposes Count while the bar
    /// buffers keep theirs private.
    /// </summary>
    public static NativeAmmbTickRecord[] DecodeAmmbTicks(
        string filePath,
        DateTime startUtc,
        DateTime endExclusiveUtc,
        string defaultTimezoneId = "UTC")
    {
        EnsureInitialized();
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultTimezoneId);
        var timezonePointer = Marshal.StringToCoTaskMemUTF8(defaultTimezoneId);
        var nativeResult = default(TickBuffer);
        try
        {
            ThrowOnError(NativeInterop.AmmbDecodeTicks(
                filePath,
                startUtc.Ticks,
                endExclusiveUtc.Ticks,
                timezonePointer,
                out nativeResult));
            return nativeResult.ToManaged();
        }
        finally
        {
            unsafe
            {
                NativeInterop.AmmbFreeTicks(nativeResult.Items, nativeResult.Count);
            }
            Marshal.FreeCoTaskMem(timezonePointer);
        }
    }

    /// <summary>
    /// Returns a streaming reader instead of decoding the whole range at once; chunkCapacity, 65536
    /// by default, is forwarded to the native open call as the requested chunk size.
    /// </summary>
    public static AmmbTickReader OpenAmmbTickReader(
        string filePath,
        DateTime startUtc,
        DateTime endExclusiveUtc,
        string defaultTimezoneId = "UTC",
        int chunkCapacity = 65536)
    {
        EnsureInitialized();
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultTimezoneId);
        // Zero or negative capacities are rejected here because the value is forwarded unchecked
        // to the native open call.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(chunkCapacity);
        // The reader holds a native handle and must be disposed; the constructor opens it
        // immediately, so file errors surface from this call rather than from the first read.
        return new AmmbTickReader(filePath, startUtc, endExclusiveUtc, defaultTimezoneId, chunkCapacity);
    }

    /// <summary>
    /// Scaled bars keep prices as integers plus a scale factor; otherwise the decode, copy and
    /// release sequence matches DecodeAmmbBars.
    /// </summary>
    public static NativeAmmbScaledBarRecord[] DecodeAmmbScaledBars(
        string filePath,
        DateTime startUtc,
        DateTime endExclusiveUtc,
        string defaultTimezoneId = "UTC")
    {
        EnsureInitialized();
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultTimezoneId);
        var timezonePointer = Marshal.StringToCoTaskMemUTF8(defaultTimezoneId);
        var nativeResult = default(ScaledBarBuffer);
        try {
            ThrowOnError(NativeInterop.AmmbDecodeScaledBars(
                filePath, startUtc.Ticks, endExclusiveUtc.Ticks, timezonePointer,
                out nativeResult));
            return nativeResult.ToManaged();
        } finally {
            unsafe
            {
                NativeInterop.AmmbFreeScaledBars(nativeResult.Items);
            }
            Marshal.FreeCoTaskMem(timezonePointer);
        }
    }

    public static NativeAmmbMetadata ProbeAmmbMetadata(string filePath, string defaultTimezoneId = "UTC")
    {
        // There is no EnsureInitialized call here: RequireCapability reads GetInfo, which performs
        // the same load, ABI and flavor validation, so the capability check doubles as
        // initialization.
        RequireCapability(
            NativeEngineCapabilities.AmmbMetadataScan,
            "AMMB metadata inspection");
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultTimezoneId);
        var timezonePointer = Marshal.StringToCoTaskMemUTF8(defaultTimezoneId);
        try
        {
            // Only the timezone string needs freeing: the metadata struct comes back by value with
            // its description in an inline StringBuffer, so no native buffer is released
            // afterwards.
            var metadata = default(MetadataNative);
            ThrowOnError(NativeInterop.AmmbProbeMetadata(
                filePath, timezonePointer, out metadata));
            return metadata.ToManaged();
        }
        finally
        {
            Marshal.FreeCoTaskMem(timezonePointer);
        }
    }

    /// <summary>
    /// Computed by a NativeCommissionScheduleEvaluator built from the components; this method
    /// performs no library check itself before handing over.
    /// </summary>
    public static NativeCommissionCalculation CalculateCommissionSchedule(
        decimal quantity,
        decimal quantityInLots,
        decimal notionalInCommissionCurrency,
        bool isBuy,
        IReadOnlyList<NativeCommissionComponent> components,
        IReadOnlyList<decimal> priorPeriodBasis)
    {
        ArgumentNullException.ThrowIfNull(components);
        ArgumentNullException.ThrowIfNull(priorPeriodBasis);
        var evaluator = new NativeCommissionScheduleEvaluator(components);
        // priorPeriodBasis is copied into a fresh array so the evaluator receives a plain
        // decimal[] regardless of which list implementation the caller passes.
        var prior = new decimal[priorPeriodBasis.Count];
        for (int index = 0; index < prior.Length; index++)
            prior[index] = priorPeriodBasis[index];
        // One slot per component is allocated up front and handed to Calculate, and the same array
        // is exposed on the result next to the returned total.
        var items = new decimal[evaluator.ComponentCount];
        return new NativeCommissionCalculation(
            evaluator.Calculate(quantity, quantityInLots, notionalInCommissionCurrency, isBuy, prior, items),
            items);
    }

    /// <summary>
    /// Gated on CommissionAssessmentScopes. rounding crosses as its enum's integer value, and the
    /// native call writes two outputs, delta first and assessed second.
    /// </summary>
    public static NativeCommissionAssessment AssessCommissionCumulative(
        decimal cumulativeRawAmount, decimal cumulativeNotional, decimal minimum,
        decimal maximum, decimal maximumPercentNotional,
        NativeCommissionRounding rounding,
        decimal roundingIncrement, decimal priorAssessed)
    {
        EnsureInitialized(); RequireCapability(NativeEngineCapabilities.CommissionAssessmentScopes, "cumulative commission assessment");
        var raw=CompactDecimal.FromDecimal(cumulativeRawAmount); var notional=CompactDecimal.FromDecimal(cumulativeNotional);
        var minimumValue=CompactDecimal.FromDecimal(minimum); var maximumValue=CompactDecimal.FromDecimal(maximum);
        var percentValue=CompactDecimal.FromDecimal(maximumPercentNotional);
        var incrementValue=CompactDecimal.FromDecimal(roundingIncrement); var priorValue=CompactDecimal.FromDecimal(priorAssessed);
        ThrowOnError(NativeInterop.AccountingCommissionAssessCumulative(
            ref raw, ref notional, ref minimumValue, ref maximumValue, ref percentValue,
            (int)rounding, ref incrementValue, ref priorValue, out var delta,out var assessed));
        // The native outputs arrive as delta then assessed, but the constructor takes assessed
        // first; the swap here must stay in step with both signatures.
        return new NativeCommissionAssessment(
            assessed.ToDecimal(),
            delta.ToDecimal());
    }

    /// <summary>
    /// Gated on CorporateActionAccounting; the adjusted quantity and price come back together in
    /// one SplitAdjustmentResult and are unpacked into the managed adjustment record.
    /// </summary>
    public static NativeCorporateActionSplitAdjustment ApplyCorporateActionSplit(
        decimal signedQuantity, decimal price,decimal splitFrom,decimal splitTo)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.CorporateActionAccounting, "corporate-action split");
        var quantity=CompactDecimal.FromDecimal(signedQuantity);
        var priceValue=CompactDecimal.FromDecimal(price);
        var from=CompactDecimal.FromDecimal(splitFrom);
        var to=CompactDecimal.FromDecimal(splitTo);
        ThrowOnError(NativeInterop.AccountingCorporateActionSplit(
            ref quantity,ref priceValue,ref from,ref to,out var result));
        return new NativeCorporateActionSplitAdjustment(
            result.Quantity.ToDecimal(),result.Price.ToDecimal());
    }

    /// <summary>
    /// Uses the same capability bit as the split helper; the quantity is signed, and its sign
    /// reaches the native dividend calculation unchanged.
    /// </summary>
    public static decimal CalculateCorporateActionDividend(
        decimal signedEntitledQuantity, decimal cashAmountPerShare,decimal contractMultiplier)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.CorporateActionAccounting, "corporate-action dividend");
        var quantity=CompactDecimal.FromDecimal(signedEntitledQuantity);
        var cash=CompactDecimal.FromDecimal(cashAmountPerShare);
        var multiplier=CompactDecimal.FromDecimal(contractMultiplier);
        ThrowOnError(NativeInterop.AccountingCorporateActionDividend(
            ref quantity,ref cash,ref multiplier,out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Accepts exactly three combinations: x64 Windows, x64 Linux, and arm64 Linux or macOS; every
    /// other operating system and architecture pairing reads as unsupported.
    /// </summary>
    public static bool IsSupportedProcess
    {
        get
        {
            var windows = OperatingSystem.IsWindows();
            var x64 = RuntimeInformation.ProcessArchitecture == Architecture.X64;
            var arm64LinuxOrMacOs = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 &&
                (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS());
            return (windows && x64) || (OperatingSystem.IsLinux() && x64) || arm64LinuxOrMacOs;
        }
    }

    /// <summary>
    /// The first call triggers Load and later calls return the cached info; a failed load throws
    /// and is retried on the next call because the Lazy does not cache exceptions.
    /// </summary>
    public static NativeEngineInfo GetInfo() => Info.Value;

    public static string GetLibraryPath()
    {
        // GetInfo is called only for its side effect: forcing the library to load, so the resolver
        // has run and recorded its path before the path is read.
        _ = GetInfo();
        // A null path means the library was found by the runtime's default probing after
        // ResolveLibrary returned 0, which leaves nothing recorded.
        return Volatile.Read(ref _loadedLibraryPath) ??
            throw new NativeEngineException("The native runtime did not supply a loaded library path.");
    }

    /// <summary>
    /// Runs once per successful load. The ABI and flavor queries are made before validation because
    /// validation needs their answers; any failure throws out of Info.Value and leaves nothing
    /// cached.
    /// </summary>
    private static NativeEngineInfo Load()
    {
        EnsureSupportedProcess();
        // The first call into NativeInterop runs its static constructor, which installs the
        // resolver before the library is looked up; a missing file surfaces here as
        // DllNotFoundException.
        var abiVersion = NativeInterop.GetAbiVersion();
        // PtrToStringUTF8 returns null for a zero pointer, which becomes an empty version string.
        var version = Marshal.PtrToStringUTF8(NativeInterop.GetVersionText()) ?? string.Empty;
        var buildFlavor = NativeInterop.GetBuildFlavor();
        // The 64-bit mask is cast straight to the flags enum, so bits unknown to this host are
        // kept; RequireCapability tests only the bits it asks for.
        var capabilities = (NativeEngineCapabilities)NativeInterop.GetCapabilities();
        ValidateAbi(abiVersion);
        // The ABI check runs before the flavor is parsed, so an ABI mismatch is the error reported
        // when both are wrong.
        var buildFlavorKind = ParseBuildFlavor(buildFlavor);
        return new NativeEngineInfo(
            abiVersion,
            version,
            buildFlavorKind,
            capabilities);
    }

    /// <summary>
    /// Two distinct failures: a code with no matching enum member, and a known flavor that differs
    /// from ExpectedBuildFlavor; both throw NativeEngineException, which TryLoad catches.
    /// </summary>
    internal static NativeEngineBuildFlavor ParseBuildFlavor(int value)
    {
        if (!Enum.IsDefined(typeof(NativeEngineBuildFlavor), value))
            throw new NativeEngineException($"Unsupported native build flavor code '{value}'.");

        var kind = (NativeEngineBuildFlavor)value;
        if (kind == ExpectedBuildFlavor) return kind;
        throw new NativeEngineException(
            $"The loaded native build has flavor '{kind}' but this host requires '{ExpectedBuildFlavor}'.");
    }

    /// <summary>
    /// Adds two 64-bit integers in native code; any status it returns, such as Overflow, is mapped
    /// by ThrowOnError.
    /// </summary>
    public static long AddInt64(long left, long right)
    {
        EnsureInitialized();
        ThrowOnError(NativeInterop.AddInt64(left, right, out long result));
        return result;
    }

    /// <summary>
    /// Reports loading problems without throwing: only a missing library, a missing entry point, a
    /// wrong image format, an unsupported platform and NativeEngineException (ABI or flavor
    /// mismatch) are caught, and any other exception type propagates.
    /// </summary>
    public static bool TryLoad([NotNullWhen(false)] out Exception? exception)
    {
        try
        {
            _ = GetInfo();
            exception = null;
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException
            or EntryPointNotFoundException
            or BadImageFormatException
            or PlatformNotSupportedException
            or NativeEngineException)
        {
            // NotNullWhen(false) tells nullable analysis that exception is set whenever false is
            // returned, which this branch guarantees.
            exception = ex;
            return false;
        }
    }

    /// <summary>
    /// Called first by most public methods. The platform check repeats on every call; reading
    /// Info.Value forces Load the first time and is a cached read afterwards.
    /// </summary>
    internal static void EnsureInitialized()
    {
        EnsureSupportedProcess();
        _ = Info.Value;
    }

    private static void EnsureSupportedProcess()
    {
        if (!IsSupportedProcess)
        {
            throw new PlatformNotSupportedException(
                $"The native WELVORO engine currently supports 64-bit x64 Windows and 64-bit x64 or arm64 Linux/macOS, but found {RuntimeInformation.OSDescription} {RuntimeInformation.ProcessArchitecture}.");
        }
    }

    /// <summary>
    /// Central mapping from native status codes to .NET exceptions; the messages are generic
    /// because native code returns only a code.
    /// </summary>
    internal static void ThrowOnError(NativeEngineError error)
    {
        switch (error)
        {
            case NativeEngineError.Ok:
                return;
            case NativeEngineError.Unsupported:
                throw new NotSupportedException("This native engine does not implement the requested capability.");
            case NativeEngineError.InvalidArgument:
                throw new ArgumentException("The native engine rejected an invalid argument.");
            case NativeEngineError.Overflow:
                throw new OverflowException("The native engine operation overflowed.");
            case NativeEngineError.ArithmeticError:
                throw new ArithmeticException("The native engine reported an arithmetic error.");
            default:
                // Any code outside the named cases becomes NativeEngineException carrying the raw
                // integer, so new codes still fail loudly.
                throw new NativeEngineException($"The native engine failed with error {(int)error}.");
        }
    }

    /// <summary>
    /// Requires every bit of capability to be set, not just one, so passing a combined mask demands
    /// all of its features; GetInfo also loads the library if needed.
    /// </summary>
    internal static void RequireCapability(NativeEngineCapabilities capability, string operation)
    {
        if ((GetInfo().Capabilities & capability) != capability)
        {
            throw new NativeEngineException(
                $"The loaded native engine does not implement the {operation} capability.");
        }
    }

    private static void ValidateAbi(uint abi)
    {
        if (abi != SupportedAbiVersion)
        {
            throw new NativeEngineException(
                $"Native engine ABI {abi} is not supported; expected {SupportedAbiVersion}.");
        }
    }

    /// <summary>
    /// On Linux the identity file path from the environment is forwarded and elsewhere an empty
    /// string is sent; the three fixed-size fields of the result are converted with ReadHash.
    /// </summary>
    public static unsafe NativeMachineFingerprint GetMachineFingerprint()
    {
        EnsureInitialized();
        ThrowOnError(NativeInterop.GetMachineFingerprint(
            GetLinuxMachineIdentityOverride(),
            out var raw));
        return new NativeMachineFingerprint {
            MachineGuidHash = ReadHash(raw.MachineGuidHash),
            SmbiosUuidHash = ReadHash(raw.SmbiosUuidHash),
            SystemDriveHash = ReadHash(raw.SystemDriveHash),
        };
    }

    /// <summary>
    /// Validation and status are separate native calls: the out result of validation is discarded
    /// and the returned status comes from GetLicenseStatus afterwards, so it reflects whatever
    /// state validation left in the library.
    /// </summary>
    public static unsafe NativeLicenseStatus ValidateLicense(NativeLicenseValidationRequest request)
    {
        // The null check runs before initialization, so a null request throws
        // ArgumentNullException even when the library cannot load.
        ArgumentNullException.ThrowIfNull(request);
        EnsureInitialized();
        var integrityHeartbeat = string.Empty;
        // Called for its side effect with its result discarded; it runs before LicenseValidate, so
        // any failure while collecting build identity aborts validation with an exception.
        _ = GetBuildIdentity();
        // The validation time crosses as raw ticks and the developer override as 0/1; every string
        // is marshalled as UTF-8 as the import declares.
        ThrowOnError(NativeInterop.LicenseValidate(
            request.ValidationTimeUtc.Ticks,
            request.DeveloperOverride ? 1 : 0,
            request.CurrentBuildChannel,
            request.CurrentProductVersion,
            integrityHeartbeat,
            GetLinuxMachineIdentityOverride(),
            ReadEnvironment("WELVORO_INSTALLATION_ID"),
            ReadEnvironment("WELVORO_INSTALL_ROOT"),
            request.NativeProofAlgorithm,
            request.NativeProofKeyId,
            request.NativeProofPayloadBase64,
            request.NativeProofSignatureBase64,
            out _));
        return GetLicenseStatus();
    }

    /// <summary>
    /// packageOverride is a null pointer with length 0, so no package data is supplied; native code
    /// fills BuildIdentityResult, whose int flags become booleans by nonzero tests and whose fixed
    /// string fields are read with ReadHash.
    /// </summary>
    public static unsafe NativeBuildIdentity GetBuildIdentity()
    {
        EnsureInitialized();
        Assembly? identityAssembly = null;
        var integrityHeartbeat = string.Empty;
        byte* packageOverride = null;
        var packageOverrideLength = 0;
        try
        {
            ThrowOnError(NativeInterop.CollectBuildIdentity(
                integrityHeartbeat,
                packageOverride,
                packageOverrideLength,
                out var raw));
            var hostSigningThumbprint = ReadHash(raw.HostSigningThumbprint);
            var nativeSigningThumbprint = ReadHash(raw.DllSigningThumbprint);
            return new NativeBuildIdentity {
                HostBound = raw.HostBound != 0,
                ManagedAssemblyBound = raw.ManagedAssemblyBound != 0,
                DllBound = raw.DllBound != 0,
                HostSignatureValid = raw.HostSignatureValid != 0,
                DllSignatureValid = raw.DllSignatureValid != 0,
                HostFileHash = ReadHash(raw.HostFileHash),
                ManagedAssemblyFileHash = ReadHash(raw.ManagedAssemblyFileHash),
                DllFileHash = ReadHash(raw.DllFileHash),
                HostSigningThumbprint = hostSigningThumbprint,
                DllSigningThumbprint = nativeSigningThumbprint,
                ErrorCode = ReadHash(raw.ErrorCode),
                PackageBound = raw.PackageBound != 0,
                PackageManifestHash = ReadHash(raw.PackageManifestHash),
            };
        }
        finally { GC.KeepAlive(identityAssembly); }
    }

    private static string GetLinuxHostIdentityOverride(Assembly? assembly = null)
    {
        var target = assembly ?? Assembly.GetEntryAssembly();
        var path = target?.Location;
        if (string.IsNullOrWhiteSpace(path) ||
            !Path.IsPathFullyQualified(path) ||
            !path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path))
        {
            throw new NativeEngineException("A process-bound host assembly could not be identified.");
        }
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Returns the variable's value on Linux and an empty string on other systems or when it is
    /// unset, so the native calls always receive a non-null string.
    /// </summary>
    private static string GetLinuxMachineIdentityOverride()
    {
        return OperatingSystem.IsLinux()
            ? Environment.GetEnvironmentVariable(LinuxIdentityFileEnvironmentVariable) ?? ""
            : "";
    }

    private static string ReadEnvironment(string name)
    {
        return string.Empty;
    }

    /// <summary>
    /// Translates the raw status struct: int flags become booleans by nonzero tests, and a tick
    /// count of 0 marks an absent timestamp that becomes null instead of a DateTime at the minimum
    /// tick.
    /// </summary>
    public static unsafe NativeLicenseStatus GetLicenseStatus()
    {
        EnsureInitialized();
        ThrowOnError(NativeInterop.LicenseGetStatus(out var raw));
        return new NativeLicenseStatus
        {
            HasEntitlement = raw.HasEntitlement != 0,
            IsValid = raw.IsValid != 0,
            OfflineAllowed = raw.OfflineAllowed != 0,
            DeveloperOverrideActive = raw.DeveloperOverrideActive != 0,
            ActiveSessions = raw.ActiveSessions,
            IssuedAtUtc = raw.IssuedAtTicksUtc == 0L
                ? null : new(raw.IssuedAtTicksUtc, DateTimeKind.Utc),
            RefreshRequiredAtUtc = raw.RefreshRequiredAtTicksUtc == 0L
                ? null : new(raw.RefreshRequiredAtTicksUtc, DateTimeKind.Utc),
            ExpiresAtUtc = raw.ExpiresAtTicksUtc == 0L
                ? null : new(raw.ExpiresAtTicksUtc, DateTimeKind.Utc),
            RequiredHardwareMatches = raw.RequiredHardwareMatches,
            MatchedHardwareComponents = raw.MatchedHardwareComponents,
            HostSignatureValid = raw.HostSignatureValid != 0,
            DllSignatureValid = raw.DllSignatureValid != 0,
            BuildManifestValid = raw.BuildManifestValid != 0,
            LicenseId = ReadHash(raw.LicenseId),
            InstallationId = ReadHash(raw.InstallationId),
            Edition = ReadHash(raw.Edition),
            ErrorCode = ReadHash(raw.ErrorCode),
        };
    }

    /// <summary>
    /// Reports the host signature, library signature and build manifest checks of one native call
    /// as booleans.
    /// </summary>
    public static unsafe NativeIntegrityStatus CheckIntegrity()
    {
        EnsureInitialized();
        ThrowOnError(NativeInterop.IntegrityCheckHost(out var raw));
        return new NativeIntegrityStatus
        {
            HostSignatureValid = raw.HostSignatureValid != 0,
            DllSignatureValid = raw.DllSignatureValid != 0,
            BuildManifestValid = raw.BuildManifestValid != 0,
        };
    }

    /// <summary>
    /// Returns the native admission flag, where any nonzero value means admitted; errors in the
    /// call itself throw instead of returning false.
    /// </summary>
    public static unsafe bool CheckLiveAdmission()
    {
        EnsureInitialized();
        ThrowOnError(NativeInterop.LicenseCheckLiveAdmission(out var allowed));
        return allowed != 0;
    }

    /// <summary>
    /// Convenience overload requesting a single unit for the workload.
    /// </summary>
    public static bool BeginLicenseSession(int workloadKind = 0)
    {
        return BeginLicenseSession(workloadKind, 1);
    }

    /// <summary>
    /// Returns false when native code refuses the session, while errors in the call itself still
    /// throw; EndLicenseSession takes the same workloadKind.
    /// </summary>
    public static unsafe bool BeginLicenseSession(int workloadKind, int requestedUnits)
    {
        EnsureInitialized();
        ThrowOnError(NativeInterop.LicenseBeginSession(workloadKind, requestedUnits, out var allowed));
        return allowed != 0;
    }

    public static void EndLicenseSession(int workloadKind = 0)
    {
        EnsureInitialized();
        // The native end call returns no status, so nothing is checked after it.
        NativeInterop.LicenseEndSession(workloadKind);
    }

    /// <summary>
    /// requestedPopulation is sent to the native licensing layer, which answers with an allowed
    /// flag; false means the scope was refused, not that the call failed.
    /// </summary>
    public static unsafe bool BeginOptimizationScope(int requestedPopulation)
    {
        EnsureInitialized();
        ThrowOnError(NativeInterop.LicenseBeginOptimizationScope(
            requestedPopulation,
            out var allowed));
        return allowed != 0;
    }

    public static void EndOptimizationScope()
    {
        EnsureInitialized();
        // Like EndLicenseSession, the native end call returns nothing to check.
        NativeInterop.LicenseEndOptimizationScope();
    }

    internal static void EnsureCapabilityLevel(int requestedCapability) { }

    /// <summary>
    /// hasMin, hasMax and hasStep tell native code which of minValue, maxValue and step apply; all
    /// three numbers are sent regardless of the flags.
    /// </summary>
    public static unsafe double OptimizationCrossoverNumeric(
        int parameterType, double parent1, double parent2, double minValue,
        double maxValue, double step, bool hasMin, bool hasMax, bool hasStep, double blendFactor)
    {
        EnsureInitialized();
        EnsureCapabilityLevel(2);
        ThrowOnError(NativeInterop.OptimizationCrossoverNumeric(
            parameterType,
            parent1,
            parent2,
            minValue,
            maxValue,
            step,
            hasMin ? 1 : 0,
            hasMax ? 1 : 0,
            hasStep ? 1 : 0,
            blendFactor,
            out double result));
        return result;
    }

    public static unsafe bool OptimizationDecision(double randomValue, double probability)
    {
        EnsureInitialized();
        EnsureCapabilityLevel(2);
        int result = 0;
        // Reuses the batch mutation-mask entry point with a batch of one: pointers to the local
        // randomValue and result are passed with count 1, and the single mask entry comes back as
        // 0 or nonzero.
        ThrowOnError(NativeInterop.OptimizationMutationMask(
            &randomValue,
            1,
            probability,
            &result));
        return result != 0;
    }

    public static unsafe NativeOptimizationGenerationSettingsResult OptimizationGenerationSettings(
        NativeOptimizationGenerationSettings input)
    {
        EnsureInitialized();
        EnsureCapabilityLevel(2);
        NativeOptimizationGenerationSettingsResult result = default;
        // input is a by-value copy, so passing its address lets native code read it without
        // touching the caller's struct; result starts zeroed and is returned as native code wrote
        // it.
        ThrowOnError(NativeInterop.OptimizationGenerationSettings(
            &input,
            &result));
        return result;
    }

    public static unsafe int OptimizationEstimateCombinations(
        int populationSize,
        int eliteCount,
        int maxGenerations,
        int symbolCount)
    {
        EnsureInitialized();
        EnsureCapabilityLevel(2);
        // Checked here so any value other than 1 never reaches the native estimator.
        if (symbolCount != 1)
            throw new ArgumentOutOfRangeException(nameof(symbolCount), "Only single-symbol optimization is supported.");
        ThrowOnError(NativeInterop.OptimizationEstimateCombinations(
            populationSize,
            eliteCount,
            maxGenerations,
            symbolCount,
            out int result));
        return result;
    }

    /// <summary>
    /// Combines per-strategy cumulative return series into one equity curve; lengths are validated
    /// here so malformed spans never reach code that indexes by these counts.
    /// </summary>
    public static NativePortfolioEquityResult PortfolioCombineEquity(
        ReadOnlySpan<long> timestampsTicks, ReadOnlySpan<double> cumulativeReturns,
        int strategyCount, ReadOnlySpan<double> weights, double startingCash)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.PortfolioCore, "portfolio optimizer core");
        EnsureCapabilityLevel(2);
        if (timestampsTicks.IsEmpty)
            throw new ArgumentException("At least one timestamp is required.", nameof(timestampsTicks));
        if (strategyCount < 1) throw new ArgumentOutOfRangeException(nameof(strategyCount), "At least one strategy is required.");
        // The return matrix holds strategyCount values per timestamp, so 3 timestamps with 2
        // strategies need exactly 6 returns; checked multiplication throws OverflowException
        // instead of wrapping for very large counts.
        if (cumulativeReturns.Length != checked(timestampsTicks.Length * strategyCount))
            throw new ArgumentException("Strategy returns must be strategy-major for every timestamp.", nameof(cumulativeReturns));
        if (weights.Length != strategyCount)
            throw new ArgumentException("One weight is required for each strategy.", nameof(weights));
        // One equity value per timestamp; PortfolioCombineEquityInto fills it and returns the
        // summary metrics that are packed into the result alongside the array.
        var equity = new double[timestampsTicks.Length];
        var metrics = PortfolioCombineEquityInto(
            timestampsTicks, cumulativeReturns, strategyCount, weights,
            startingCash, equity);
        return new NativePortfolioEquityResult(
            equity, metrics.FinalEquity, metrics.TotalReturnPct,
            metrics.AnnualizedReturnPct, metrics.MaxDrawdownPct, metrics.MaxStepJumpPct);
    }

    /// <summary>
    /// This provider helper skips EnsureInitialized because RequireCapability loads and validates
    /// the library through GetInfo before testing the bit; the same holds for each provider helper
    /// below.
    /// </summary>
    public static unsafe decimal ConvertProviderPrice(long rawValue, int digits)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ThrowOnError(NativeInterop.ProviderConvertPrice(rawValue, digits, out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Converts a relative integer price to decimal entirely in native code; unlike
    /// ConvertProviderPrice no digits argument is needed.
    /// </summary>
    public static unsafe decimal ConvertCTraderRelativePrice(long relativeValue)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ThrowOnError(NativeInterop.CTraderRelativePriceToDecimal(relativeValue, out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// isJpySymbol crosses as 0/1 together with digits and pipPosition.
    /// </summary>
    public static unsafe decimal GetProviderPipSize(int digits, int pipPosition, bool isJpySymbol)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ThrowOnError(NativeInterop.ProviderGetPipSize(
            digits, pipPosition, isJpySymbol ? 1 : 0, out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Inverse direction: the price is converted to a CompactDecimal stack local and passed by
    /// pointer, which needs no pinning, and the long result is returned unchanged.
    /// </summary>
    public static unsafe long ToProviderRelativePrice(decimal price, int digits)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        var value = CompactDecimal.FromDecimal(price);
        ThrowOnError(NativeInterop.ProviderToRelativePrice(
            &value, digits, out var result));
        return result;
    }

    /// <summary>
    /// The symbol is marshalled as UTF-8, and the normalized text comes back in a StringBuffer on
    /// the stack, so ToManagedString limits it to 127 bytes.
    /// </summary>
    public static unsafe string NormalizeInteractiveBrokersSymbol(string symbolText)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ArgumentException.ThrowIfNullOrWhiteSpace(symbolText);
        var result = default(StringBuffer);
        ThrowOnError(NativeInterop.ProviderNormalizeInteractiveBrokersSymbol(
            symbolText, &result));
        return result.ToManagedString();
    }

    /// <summary>
    /// Same fixed-buffer return path as the symbol normalizer, so normalized keys longer than 127
    /// UTF-8 bytes are cut.
    /// </summary>
    public static unsafe string NormalizeLookupKey(string value)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var result = default(StringBuffer);
        ThrowOnError(NativeInterop.ProviderNormalizeLookupKey(value, &result));
        return result.ToManagedString();
    }

    public static unsafe NativeProviderOrderStatus MapInteractiveBrokersOrderStatus(string status)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ArgumentException.ThrowIfNullOrWhiteSpace(status);
        ThrowOnError(NativeInterop.ProviderMapInteractiveBrokersOrderStatus(
            status, out var result));
        // The native code is cast to the enum without a range check, so a code the enum does not
        // define comes through as an unnamed value.
        return (NativeProviderOrderStatus)result;
    }

    /// <summary>
    /// If native code returns Unsupported for the text, ThrowOnError raises NotSupportedException;
    /// TryMapInteractiveBrokersOrderType below treats that code as a miss.
    /// </summary>
    public static unsafe NativeProviderOrderType MapInteractiveBrokersOrderType(
        string orderType)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ArgumentException.ThrowIfNullOrWhiteSpace(orderType);
        ThrowOnError(NativeInterop.ProviderMapInteractiveBrokersOrderType(
            orderType, out var result));
        return (NativeProviderOrderType)result;
    }

    public static unsafe bool TryMapInteractiveBrokersOrderType(
        string orderType,
        out NativeProviderOrderType mappedOrderType)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ArgumentException.ThrowIfNullOrWhiteSpace(orderType);
        var error = NativeInterop.ProviderMapInteractiveBrokersOrderType(
            orderType, out var result);
        // Only Unsupported counts as a failed mapping, with Market as the placeholder out value;
        // every other error code still throws through ThrowOnError.
        if (error == NativeEngineError.Unsupported)
        {
            mappedOrderType = NativeProviderOrderType.Market;
            return false;
        }
        ThrowOnError(error);
        mappedOrderType = (NativeProviderOrderType)result;
        return true;
    }

    /// <summary>
    /// Both flags cross as 0/1 so native code can choose a code from the order type and which
    /// prices are present; the code text returns through a StringBuffer.
    /// </summary>
    public static unsafe string GetInteractiveBrokersOrderTypeCode(
        NativeProviderOrderType orderType, bool hasLimitPrice, bool hasStopPrice)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        var result = default(StringBuffer);
        ThrowOnError(NativeInterop.ProviderGetInteractiveBrokersOrderTypeCode(
            (int)orderType, hasLimitPrice ? 1 : 0, hasStopPrice ? 1 : 0, &result));
        return result.ToManagedString();
    }

    /// <summary>
    /// The TimeSpan crosses as raw ticks; negative spans are not rejected here and reach native
    /// code as they are.
    /// </summary>
    public static unsafe string BuildInteractiveBrokersPeriod(TimeSpan span)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        var result = default(StringBuffer);
        ThrowOnError(NativeInterop.ProviderBuildInteractiveBrokersPeriod(
            span.Ticks, &result));
        return result.ToManagedString();
    }

    /// <summary>
    /// UTF-8 text in, raw int code out, cast to the enum without a range check like the other
    /// mapping helpers.
    /// </summary>
    public static unsafe NativeProviderOrderType MapAlpacaOrderType(string orderType)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ArgumentException.ThrowIfNullOrWhiteSpace(orderType);
        ThrowOnError(NativeInterop.ProviderMapAlpacaOrderType(orderType, out var result));
        return (NativeProviderOrderType)result;
    }

    /// <summary>
    /// Reverse of MapAlpacaOrderType: the enum goes in as its integer value and the code text comes
    /// back through the 127-byte StringBuffer path.
    /// </summary>
    public static unsafe string GetAlpacaOrderTypeCode(NativeProviderOrderType orderType)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        var result = default(StringBuffer);
        ThrowOnError(NativeInterop.ProviderGetAlpacaOrderTypeCode((int)orderType, &result));
        return result.ToManagedString();
    }

    public static unsafe NativeProviderOrderStatus MapAlpacaOrderStatus(string status)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ArgumentException.ThrowIfNullOrWhiteSpace(status);
        ThrowOnError(NativeInterop.ProviderMapAlpacaOrderStatus(status, out var result));
        return (NativeProviderOrderStatus)result;
    }

    public static unsafe DateOnly ParseIsoDate(string value)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        ThrowOnError(NativeInterop.ProviderParseIsoDate(
            value, out var year, out var month, out var day));
        // Native parsing returns year, month and day separately; if they form no valid calendar
        // date, the DateOnly constructor throws ArgumentOutOfRangeException here.
        return new DateOnly(year, month, day);
    }

    public static unsafe DateTime UnixMillisecondsToUtcDateTime(long timestampMs)
    {
        RequireCapability(
            NativeEngineCapabilities.ProviderDeterministicHelpers,
            "provider deterministic helpers; providers cannot execute safely without the portable native helper");
        ThrowOnError(NativeInterop.ProviderUnixMillisecondsToTicks(timestampMs, out long ticks));
        // The result is stamped as UTC, and tick counts outside the DateTime range make the
        // constructor throw ArgumentOutOfRangeException.
        return new DateTime(ticks, DateTimeKind.Utc);
    }

    /// <summary>
    /// Callback native code can invoke through a function pointer to fetch one trade observation by
    /// index. UnmanagedCallersOnly means exceptions must not escape into native frames, so failures
    /// are stored on the reader and reported through the return code.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int ReadTradeObservation(nint state, int index, NativeTradeObservation* observation)
    {
        // state is a GCHandle converted to an IntPtr by whoever set up the callback; its Target is
        // the TradeObservationReader kept alive by that handle.
        var reader = (TradeObservationReader)GCHandle.FromIntPtr(state).Target!;
        try
        {
            *observation = reader.Read(index);
            // 0 tells the native caller the observation at index was written.
            return 0;
        }
        catch (Exception ex)
        {
            // The exception is captured with its stack trace so managed code can rethrow it after
            // the native call returns; 1 reports failure to the native caller.
            reader.Error = ExceptionDispatchInfo.Capture(ex);
            return 1;
        }
    }

    /// <summary>
    /// Validates the mode and both totals on the managed side, so an undefined mode or a negative
    /// total throws ArgumentOutOfRangeException before native code runs.
    /// </summary>
    public static decimal CalculateTotalMargin(
        NativeTotalMarginCalculationMode mode,
        decimal totalLongMargin,
        decimal totalShortMargin)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.TotalMarginAggregation, "total margin aggregation");
        if (!Enum.IsDefined(mode))
            throw new ArgumentOutOfRangeException(nameof(mode));
        if (totalLongMargin < decimal.Zero)
            throw new ArgumentOutOfRangeException(nameof(totalLongMargin));
        if (totalShortMargin < decimal.Zero)
            throw new ArgumentOutOfRangeException(nameof(totalShortMargin));
        var longValue = CompactDecimal.FromDecimal(totalLongMargin);
        var shortValue = CompactDecimal.FromDecimal(totalShortMargin);
        ThrowOnError(NativeInterop.AccountingTotalMargin(
            (int)mode,
            ref longValue,
            ref shortValue,
            out var result));
        return result.ToDecimal();
    }

    private static partial class NativeInterop
    {
        /// <summary>
        /// Logical library name used by every import below; ResolveLibrary maps it to a platform
        /// file name and search path.
        /// </summary>
        private const string LibraryName = "WELVORO.NativeEngine";

        /// <summary>
        /// Runs before the first call through any import here, so the custom resolver is registered
        /// before the runtime first resolves the library; SetDllImportResolver accepts only one
        /// resolver per assembly, and a static constructor runs only once.
        /// </summary>
        static NativeInterop()
        {
            NativeLibrary.SetDllImportResolver(typeof(NativeEngine).Assembly, ResolveLibrary);
        }

        /// <summary>
        /// Each import binds a managed signature to one exported C symbol by EntryPoint; parameter
        /// order, types and struct layouts must match the native declarations for
        /// SupportedAbiVersion, and LibraryImport generates the marshalling code at compile time.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_round_to_tick")]
        internal static partial NativeEngineError AccountingRoundToTick(ref CompactDecimal price, ref CompactDecimal tickSize, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_round_to_price_grid")]
        internal static partial NativeEngineError AccountingRoundToPriceGrid(ref CompactDecimal price, ref CompactDecimal gridOrigin, ref CompactDecimal gridStep, int direction, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_floor_to_price_grid")]
        internal static partial NativeEngineError AccountingFloorToPriceGrid(ref CompactDecimal price, ref CompactDecimal gridOrigin, ref CompactDecimal gridStep, int direction, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_apply_slippage")]
        internal static partial NativeEngineError AccountingApplySlippage(ref CompactDecimal price, ref CompactDecimal slippageBps, int isBuy, ref CompactDecimal tickSize, int roundToTick, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_apply_spread_slippage")]
        internal static partial NativeEngineError AccountingApplySpreadSlippage(ref CompactDecimal price, ref CompactDecimal spread, ref CompactDecimal slippageBps, int isBuy, int usesCTraderExecutionContract, ref CompactDecimal tickSize, int roundToTick, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_required_margin")]
        internal static partial NativeEngineError AccountingRequiredMargin(ref CompactDecimal quantity, ref CompactDecimal price, ref CompactDecimal contractSize, ref CompactDecimal leverage, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_cash_impact")]
        internal static partial NativeEngineError AccountingCashImpact(ref CompactDecimal quantity, ref CompactDecimal marginPrice, ref CompactDecimal contractSize, ref CompactDecimal leverage, ref CompactDecimal commission, int isClosing, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_currency_convert")]
        internal static partial NativeEngineError AccountingCurrencyConvert(ref CompactDecimal amount, ref CompactDecimal bid, ref CompactDecimal ask, int inverseRoute, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_converted_cash_impact")]
        internal static partial NativeEngineError AccountingConvertedCashImpact(ref CompactDecimal releasedMargin, ref CompactDecimal requiredMargin, ref CompactDecimal realizedPnl, ref CompactDecimal commission, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_position_unrealized")]
        internal static partial NativeEngineError AccountingPositionUnrealized(ref CompactDecimal currentPrice, ref CompactDecimal averagePrice, ref CompactDecimal signedQuantity, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_position_unrealized_pct")]
        internal static partial NativeEngineError AccountingPositionUnrealizedPct(ref CompactDecimal currentPrice, ref CompactDecimal averagePrice, ref CompactDecimal signedQuantity, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_directional_pnl")]
        internal static partial NativeEngineError AccountingDirectionalPnl(ref CompactDecimal entryPrice, ref CompactDecimal currentPrice, ref CompactDecimal quantity, ref CompactDecimal contractSize, int isLong, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_equity_update")]
        internal static partial NativeEngineError AccountingEquityUpdate(ref CompactDecimal cash, ref CompactDecimal unrealizedProfit, ref CompactDecimal peakEquity, ref CompactDecimal maxDrawdown, out EquityUpdateBuilder result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_account_equity")]
        internal static partial NativeEngineError AccountingAccountEquity(ref CompactDecimal cash, ref CompactDecimal marginAtEntry, ref CompactDecimal unrealizedPnl, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_total_return_pct")]
        internal static partial NativeEngineError AccountingTotalReturnPct(ref CompactDecimal startingEquity, ref CompactDecimal currentEquity, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_margin_stop_out_triggered")]
        internal static partial NativeEngineError AccountingMarginStopOutTriggered(ref CompactDecimal equity, ref CompactDecimal usedMargin, ref CompactDecimal stopOutLevelPct, out int result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_smart_stop_out_quantity")]
        internal static partial NativeEngineError AccountingSmartStopOutQuantity(ref CompactDecimal equity, ref CompactDecimal usedMargin, ref CompactDecimal stopOutLevelPct, ref CompactDecimal positionQuantity, ref CompactDecimal quantityStep, ref CompactDecimal marginPrice, ref CompactDecimal contractSize, ref CompactDecimal leverage, ref CompactDecimal closingCommission, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_swap_amount")]
        internal static partial NativeEngineError AccountingSwapAmount(ref CompactDecimal ratePerLotPerDay, ref CompactDecimal lots, ref CompactDecimal contractSize, ref CompactDecimal lastPrice, ref CompactDecimal pipSize, int multiplier, int calculationType, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_order_netting_transition")]
        internal static partial NativeEngineError OrderNettingTransition(ref CompactDecimal currentSignedQuantity, ref CompactDecimal currentAveragePrice, ref CompactDecimal fillSignedQuantity, ref CompactDecimal fillPrice, ref CompactDecimal leverage, ref CompactDecimal commission, ref CompactDecimal contractSize, out PositionTransitionState result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_order_netting_cash_impact")]
        internal static partial NativeEngineError OrderNettingCashImpact(ref CompactDecimal orderQuantity, ref CompactDecimal fillPrice, ref CompactDecimal contractSize, ref CompactDecimal leverage, ref CompactDecimal commission, int hasOpenTrade, int openTradeDirection, ref CompactDecimal openTradeEntryPrice, int orderIsBuy, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_order_close_hedge_position")]
        internal static partial NativeEngineError OrderCloseHedgePosition(ref CompactDecimal entryPrice, ref CompactDecimal fillPrice, ref CompactDecimal quantity, ref CompactDecimal contractSize, ref CompactDecimal leverage, ref CompactDecimal commission, int isLong, out HedgeCloseAccountingMapper result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_order_pending_fill_price")]
        internal static partial NativeEngineError OrderPendingFillPrice(int orderType, int orderIsBuy, int useBidAskTriggerModel, int useCTraderStopImmediateFill, int stopAlreadyTriggered, ref CompactDecimal barOpen, ref CompactDecimal barHigh, ref CompactDecimal barLow, ref CompactDecimal bidOpen, ref CompactDecimal askOpen, ref CompactDecimal bidHigh, ref CompactDecimal askHigh, ref CompactDecimal bidLow, ref CompactDecimal askLow, ref CompactDecimal limitPrice, ref CompactDecimal stopPrice, ref CompactDecimal spread, ref CompactDecimal slippageBps, ref CompactDecimal tickSize, int roundToTick, out OrderFillDecisionState result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_order_netting_trade_lifecycle")]
        internal static partial NativeEngineError OrderNettingTradeLifecycle(int hasOpenTrade, int openTradeDirection, int orderIsBuy, ref CompactDecimal currentSignedQuantity, out NettingDecisionMapper result);

        /// <summary>
        /// Takes the reader handle produced by AmmbTickReaderOpen and returns the next chunk as a
        /// pointer-plus-count TickChunk.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ammb_tick_reader_next")]
        internal static partial NativeEngineError AmmbTickReaderNext(nint reader, out TickChunk chunk);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ammb_tick_reader_close")]
        internal static partial void AmmbTickReaderClose(nint reader);

        /// <summary>
        /// Reads BarRecordNative values in the same layout that the BarRecordNative constructor
        /// produces from managed records, and writes its output as a BarBuffer.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ammb_consolidate_bars")]
        internal static unsafe partial NativeEngineError AmmbConsolidateBars(BarRecordNative* bars, int count, int targetUnit, int targetValue, int alignmentMode, long sessionOffsetTicks, long flushTicks, BarBuffer* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ammb_free_bars")]
        internal static unsafe partial void AmmbFreeBars(BarRecordNative* items);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ammb_free_scaled_bars")]
        internal static unsafe partial void AmmbFreeScaledBars(ScaledBarRecordNative* items);

        /// <summary>
        /// Unlike the bar release functions, this one takes the item count alongside the pointer.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ammb_free_ticks")]
        internal static unsafe partial void AmmbFreeTicks(TickRecordNative* items, int count);

        /// <summary>
        /// Pointer-based imports like this one require callers to pin or stack-allocate every array
        /// for the duration of the call.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_commission_schedule")]
        internal static unsafe partial NativeEngineError AccountingCommissionSchedule(CompactDecimal* quantity, CompactDecimal* quantityInLots, CompactDecimal* notional, int isBuy, ComponentSpec* components, int componentCount, TierEntry* tiers, int tierCount, CompactDecimal* priorPeriodBasis, CompactDecimal* items, CompactDecimal* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_commission_schedule_components")]
        internal static unsafe partial NativeEngineError AccountingCommissionScheduleComponents(CompactDecimal* quantity, CompactDecimal* quantityInLots, CompactDecimal* notional, int isBuy, ComponentSpec* components, int componentCount, TierEntry* tiers, int tierCount, CompactDecimal* priorPeriodBasis, CompactDecimal* items, CompactDecimal* rawAmounts, CompactDecimal* assessedAmounts, CompactDecimal* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_commission_assess_cumulative")]
        internal static partial NativeEngineError AccountingCommissionAssessCumulative(ref CompactDecimal cumulativeRawAmount, ref CompactDecimal cumulativeNotional, ref CompactDecimal minimum, ref CompactDecimal maximum, ref CompactDecimal maximumPercentNotional, int rounding, ref CompactDecimal roundingIncrement, ref CompactDecimal priorAssessed, out CompactDecimal delta, out CompactDecimal assessed);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_corporate_action_split")]
        internal static partial NativeEngineError AccountingCorporateActionSplit(ref CompactDecimal signedQuantity, ref CompactDecimal price, ref CompactDecimal splitFrom, ref CompactDecimal splitTo, out SplitAdjustmentResult result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_corporate_action_dividend")]
        internal static partial NativeEngineError AccountingCorporateActionDividend(ref CompactDecimal signedEntitledQuantity, ref CompactDecimal cashAmountPerShare, ref CompactDecimal contractMultiplier, out CompactDecimal result);

        /// <summary>
        /// These four metadata queries return plain values rather than a status code, and Load
        /// calls them before validating anything.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_get_abi_version")]
        internal static partial uint GetAbiVersion();

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_get_version_text")]
        internal static partial nint GetVersionText();

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_get_build_flavor")]
        internal static partial int GetBuildFlavor();

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_get_capabilities")]
        internal static partial ulong GetCapabilities();

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_add_i64")]
        internal static partial NativeEngineError AddInt64(long left, long right, out long result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_dot_f64")]
        internal static unsafe partial NativeEngineError DotF64(double* left, double* right, int length, double* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_tiered_margin")]
        internal static unsafe partial NativeEngineError AccountingTieredMargin(int schemaVersion, CompactDecimal* exposureBefore, CompactDecimal* exposureAfter, CompactDecimal* accountLeverage, TierValue* tiers, int tierCount, CompactDecimal* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_factor_residual_shrinkage")]
        internal static unsafe partial NativeEngineError FactorResidualShrinkage(int mode, int baseFactorCount, double* xtx, double* xty, double* yty, int sampleCount, int* selected, double* ridge, double* weights);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_license_get_status")]
        internal static partial NativeEngineError LicenseGetStatus(out LicenseStatusResult result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_license_check_live_admission")]
        internal static partial NativeEngineError LicenseCheckLiveAdmission(out int allowed);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_license_begin_session")]
        internal static partial NativeEngineError LicenseBeginSession(int workloadKind, int requestedUnits, out int allowed);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_license_end_session")]
        internal static partial void LicenseEndSession(int workloadKind);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_license_begin_optimization_scope")]
        internal static partial NativeEngineError LicenseBeginOptimizationScope(int requestedPopulation, out int allowed);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_license_end_optimization_scope")]
        internal static partial void LicenseEndOptimizationScope();

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_integrity_check_host")]
        internal static partial NativeEngineError IntegrityCheckHost(out IntegrityResult result);

        /// <summary>
        /// Takes an unmanaged cdecl function pointer as a completion callback, together with an
        /// opaque context value.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_live_order_dispatch")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        internal static unsafe partial NativeEngineError LiveOrderDispatch(LiveOrderDispatchState* state, delegate* unmanaged[Cdecl]<LiveOrderDispatchState*, nint, int> complete, nint context);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_optimization_select_parent")]
        internal static unsafe partial NativeEngineError OptimizationSelectParent(double* fitness, int count, int tournamentSize, int* candidates, int candidateCount, double randomValue, int eliteCount, int generation, int* selected);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_optimization_rank_fitness")]
        internal static unsafe partial NativeEngineError OptimizationRankFitness(double* fitness, int count, int* ranks);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_optimization_crossover_numeric")]
        internal static partial NativeEngineError OptimizationCrossoverNumeric(int parameterType, double parent1, double parent2, double minValue, double maxValue, double step, int hasMin, int hasMax, int hasStep, double blendFactor, out double result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_optimization_mutation_mask")]
        internal static unsafe partial NativeEngineError OptimizationMutationMask(double* randomValues, int count, double probability, int* mask);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_optimization_generation_settings")]
        internal static unsafe partial NativeEngineError OptimizationGenerationSettings(NativeOptimizationGenerationSettings* input, NativeOptimizationGenerationSettingsResult* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_optimization_average_fitness")]
        internal static unsafe partial NativeEngineError OptimizationAverageFitness(double* fitness, int* validity, int count, int start, int length, double* average, int* validCount, int* invalidCount);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_optimization_equity_metrics")]
        internal static unsafe partial NativeEngineError OptimizationEquityMetrics(long* timestampsTicks, double* equity, int count, double recencyLambda, NativeOptimizationEquityMetricsResult* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_optimization_equity_risk_metrics")]
        internal static unsafe partial NativeEngineError OptimizationEquityRiskMetrics(long* timestampsTicks, double* equity, int count, double recencyLambda, NativeOptimizationEquityRiskMetricsResult* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_optimization_fitness_score")]
        internal static unsafe partial NativeEngineError OptimizationFitnessScore(NativeOptimizationFitnessInput* input, NativeOptimizationFitnessResult* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_optimization_calibrated_failure_score")]
        internal static unsafe partial NativeEngineError OptimizationCalibratedFailureScore(NativeOptimizationFailureScoreInput* input, double* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_optimization_estimate_combinations")]
        internal static partial NativeEngineError OptimizationEstimateCombinations(int populationSize, int eliteCount, int maxGenerations, int symbolCount, out int result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_portfolio_combine_equity")]
        internal static unsafe partial NativeEngineError PortfolioCombineEquity(long* timestampsTicks, double* cumulativeReturns, int timestampCount, int strategyCount, double* weights, double startingCash, double* equity, DoubleBlock* metrics);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_portfolio_observation")]
        internal static unsafe partial NativeEngineError AccountingPortfolioObservation(NativePortfolioPositionObservation* positions, int positionCount, NativePortfolioAccountObservation* accounts, int accountCount, CompactDecimal* peakEquity, CompactDecimal* maxDrawdown, AccountingObservationBuilder* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_portfolio_analyze_equity")]
        internal static unsafe partial NativeEngineError PortfolioAnalyzeEquity(long* timestampsTicks, CompactDecimal* equityValues, double* weights, int weightCount, double* returns, int returnCount, UIntDoubleRecord* records, NativePortfolioAnalyticsSchedule* schedules, int scheduleCount, NativePortfolioAnalyticsWindow* windows, int windowCount, NativePortfolioAnalyticsResult* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_portfolio_correlations")]
        internal static unsafe partial NativeEngineError PortfolioCorrelations(QuadUIntRecord* summaries, double* left, double* right, int count, NativePortfolioCorrelationPair* pairs, int pairCount, double* matrix, int* status);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_convert_price")]
        internal static partial NativeEngineError ProviderConvertPrice(long rawValue, int digits, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ctrader_relative_price_to_decimal")]
        internal static partial NativeEngineError CTraderRelativePriceToDecimal(long relativeValue, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_get_pip_size")]
        internal static partial NativeEngineError ProviderGetPipSize(int digits, int pipPosition, int isJpySymbol, out CompactDecimal result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_to_relative_price")]
        internal static unsafe partial NativeEngineError ProviderToRelativePrice(CompactDecimal* price, int digits, out long result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_get_interactive_brokers_order_type_code")]
        internal static unsafe partial NativeEngineError ProviderGetInteractiveBrokersOrderTypeCode(int orderType, int hasLimitPrice, int hasStopPrice, StringBuffer* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_build_interactive_brokers_period")]
        internal static unsafe partial NativeEngineError ProviderBuildInteractiveBrokersPeriod(long spanTicks, StringBuffer* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_get_alpaca_order_type_code")]
        internal static unsafe partial NativeEngineError ProviderGetAlpacaOrderTypeCode(int orderType, StringBuffer* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_unix_milliseconds_to_ticks")]
        internal static partial NativeEngineError ProviderUnixMillisecondsToTicks(long timestampMs, out long ticks);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_portfolio_project_weights")]
        internal static unsafe partial NativeEngineError PortfolioProjectWeights(NativePortfolioWeight* weights, int weightCount, double* returns, int returnCount, int* iterations);

        /// <summary>
        /// readCallback and readState are raw nint values; ReadTradeObservation above is an
        /// unmanaged callback taking a state nint, an index and an observation pointer.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_equity_select_indices")]
        internal static unsafe partial NativeEngineError EquitySelectIndices(NativeEquityObservation* equity, int equityCount, NativeTradeObservation* trades, int tradeCount, int mode, int limit, int* indices, int indexCapacity, int* indexCount, nint readCallback, nint readState);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_accounting_total_margin")]
        internal static partial NativeEngineError AccountingTotalMargin(int mode, ref CompactDecimal totalLongMargin, ref CompactDecimal totalShortMargin, out CompactDecimal result);

        /// <summary>
        /// The AMMB imports take the file path as UTF-16, while the timezone arrives as a separate
        /// UTF-8 pointer built by the caller, so the two strings in one call use different
        /// encodings.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ammb_decode_bars", StringMarshalling = StringMarshalling.Utf16)]
        internal static partial NativeEngineError AmmbDecodeBars(string filePath, long startTicks, long endExclusiveTicks, nint timezone, out BarBuffer result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ammb_decode_scaled_bars", StringMarshalling = StringMarshalling.Utf16)]
        internal static partial NativeEngineError AmmbDecodeScaledBars(string filePath, long startTicks, long endExclusiveTicks, nint timezone, out ScaledBarBuffer result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ammb_decode_ticks", StringMarshalling = StringMarshalling.Utf16)]
        internal static partial NativeEngineError AmmbDecodeTicks(string filePath, long startTicks, long endExclusiveTicks, nint timezone, out TickBuffer result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ammb_tick_reader_open", StringMarshalling = StringMarshalling.Utf16)]
        internal static partial NativeEngineError AmmbTickReaderOpen(string filePath, long startTicks, long endExclusiveTicks, nint timezone, int chunkCapacity, out nint reader);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_ammb_probe_metadata", StringMarshalling = StringMarshalling.Utf16)]
        internal static partial NativeEngineError AmmbProbeMetadata(string filePath, nint timezone, out MetadataNative result);

        /// <summary>
        /// These imports marshal every string argument as UTF-8, unlike the AMMB imports above.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_collect_build_identity", StringMarshalling = StringMarshalling.Utf8)]
        internal static unsafe partial NativeEngineError CollectBuildIdentity(string integrityHeartbeat, void* packageOverride, int packageOverrideLength, out BuildIdentityResult result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_get_machine_fingerprint", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial NativeEngineError GetMachineFingerprint(string machineIdentityOverride, out MachineFingerprintResult result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_license_validate", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial NativeEngineError LicenseValidate(long validationTicksUtc, int developerOverride, string currentBuildChannel, string currentProductVersion, string integrityHeartbeat, string machineIdentityOverride, string installationId, string installRoot, string proofAlgorithm, string proofKeyId, string proofPayloadBase64, string proofSignatureBase64, out int result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_normalize_interactive_brokers_symbol", StringMarshalling = StringMarshalling.Utf8)]
        internal static unsafe partial NativeEngineError ProviderNormalizeInteractiveBrokersSymbol(string symbolText, StringBuffer* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_normalize_lookup_key", StringMarshalling = StringMarshalling.Utf8)]
        internal static unsafe partial NativeEngineError ProviderNormalizeLookupKey(string value, StringBuffer* result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_map_interactive_brokers_order_status", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial NativeEngineError ProviderMapInteractiveBrokersOrderStatus(string status, out int result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_map_interactive_brokers_order_type", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial NativeEngineError ProviderMapInteractiveBrokersOrderType(string orderType, out int result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_map_alpaca_order_type", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial NativeEngineError ProviderMapAlpacaOrderType(string orderType, out int result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_map_alpaca_order_status", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial NativeEngineError ProviderMapAlpacaOrderStatus(string status, out int result);

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_provider_parse_iso_date", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial NativeEngineError ProviderParseIsoDate(string value, out int year, out int month, out int day);

        /// <summary>
        /// Resolver registered for this assembly: returning 0 hands the lookup back to the
        /// runtime's default probing and returning a handle ends it. Only the first successful load
        /// records a path.
        /// </summary>
        private static nint ResolveLibrary(
            string libraryName,
            Assembly assembly,
            DllImportSearchPath? searchPath)
        {
            // Other library names imported by this assembly are left to default probing.
            if (!string.Equals(libraryName, LibraryName, StringComparison.Ordinal))
                return 0;
            // When no directory can be derived from the assembly location, the resolver gives up
            // and default probing applies.
            var directory = Path.GetDirectoryName(assembly.Location);
            if (directory is null)
                return 0;
            // First tries each platform file name directly beside the assembly.
            foreach (var candidateName in GetNativeLibraryCandidateNames()) {
                var candidate = Path.Combine(directory, candidateName);
                if (!NativeLibrary.TryLoad(candidate, out var handle)) continue;
                // CompareExchange writes the path only when none is recorded yet, so repeated or
                // concurrent resolutions keep the first one.
                Interlocked.CompareExchange(ref _loadedLibraryPath, Path.GetFullPath(candidate), null);
                return handle;
            }
            // Then walks the build output tree; the enumeration is lazy and stops at the first
            // candidate that loads.
            foreach (var candidate in EnumerateLibraryCandidates(directory)) {
                if (!NativeLibrary.TryLoad(candidate, out var handle)) continue;
                Interlocked.CompareExchange(
                    ref _loadedLibraryPath, Path.GetFullPath(candidate), null);
                return handle;
            }
            // Nothing loaded: default probing gets a chance, and a complete failure reaches the
            // caller as DllNotFoundException.
            return 0;
        }

        /// <summary>
        /// macOS tries the lib-prefixed .dylib name and then a file named exactly like the logical
        /// library name; Windows and Linux try one name each.
        /// </summary>
        private static string[] GetNativeLibraryCandidateNames()
        {
            if (OperatingSystem.IsWindows()) return ["WELVORO.NativeEngine.dll"];
            if (OperatingSystem.IsMacOS()) return ["libWELVORO.NativeEngine.dylib", LibraryName];
            return ["libWELVORO.NativeEngine.so"];
        }

        /// <summary>
        /// Yields paths of the form ancestor/Native/bin/rid/configuration/lib/file for the assembly
        /// directory and each parent up to the root. From /a/b on linux-x64 with Release first, it
        /// tries /a/b/Native/bin/linux-x64/Release/lib/file, then the Debug path, then the same
        /// pair under /a and under /.
        /// </summary>
        private static IEnumerable<string> EnumerateLibraryCandidates(string directory)
        {
            var runtimeIdentifier = GetRuntimeIdentifier();
            // Without a known runtime identifier there is no build folder to search, so nothing is
            // yielded.
            if (string.IsNullOrWhiteSpace(runtimeIdentifier))
                yield break;
            var configurations = GetConfigurationOrder(directory);
            var candidateNames = GetNativeLibraryCandidateNames();
            for (var current = new DirectoryInfo(directory); current is not null; current = current.Parent) {
                foreach (var configuration in configurations) {
                    foreach (var candidateName in candidateNames) {
                        yield return Path.Combine(
                            current.FullName,
                            "Native",
                            "bin",
                            runtimeIdentifier,
                            configuration,
                            GetLibrarySubdirectory(),
                            candidateName);
                    }
                }
            }
        }

        /// <summary>
        /// Maps OS and process architecture to the runtime identifier used in the folder layout;
        /// any other pairing yields null.
        /// </summary>
        private static string? GetRuntimeIdentifier()
        {
            var architecture = RuntimeInformation.ProcessArchitecture;
            if (OperatingSystem.IsWindows()) {
                if (architecture == Architecture.X64) return "win-x64";
                return architecture == Architecture.Arm64 ? "win-arm64" : null;
            }
            if (OperatingSystem.IsLinux()) {
                if (architecture == Architecture.X64) return "linux-x64";
                return architecture == Architecture.Arm64 ? "linux-arm64" : null;
            }
            if (OperatingSystem.IsMacOS())
                return architecture == Architecture.Arm64 ? "osx-arm64" : null;
            return null;
        }

        /// <summary>
        /// If any segment of the assembly directory is named Debug (ignoring case), Debug folders
        /// are searched before Release; otherwise Release comes first. For example,
        /// /work/bin/Debug/app gives Debug then Release.
        /// </summary>
        private static string[] GetConfigurationOrder(string directory)
        {
            var segments = directory.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
            if (segments.Any(static segment =>
                    string.Equals(segment, "Debug", StringComparison.OrdinalIgnoreCase)))
                return ["Debug", "Release"];
            return ["Release", "Debug"];
        }

        private static string GetLibrarySubdirectory()
        {
            return "lib";
        }
    }

    /// <summary>
    /// Holds one native reader handle opened in the constructor. ReadNext pulls one chunk per call
    /// and copies it into managed records; Dispose closes the handle once, and the finalizer closes
    /// it if Dispose was never called.
    /// </summary>
    public sealed class AmmbTickReader : IDisposable
    {
        private nint _handle;
        private bool _disposed;

        internal AmmbTickReader(
            string filePath,
            DateTime startUtc,
            DateTime endExclusiveUtc,
            string defaultTimezoneId,
            int chunkCapacity)
        {
            // The timezone pointer is needed only by the open call and is freed right after it,
            // whether the open succeeds or fails.
            var timezonePointer = Marshal.StringToCoTaskMemUTF8(defaultTimezoneId);
            try
            {
                ThrowOnError(NativeInterop.AmmbTickReaderOpen(
                    filePath,
                    startUtc.Ticks,
                    endExclusiveUtc.Ticks,
                    timezonePointer,
                    chunkCapacity,
                    out var handle));
                // The handle is stored only after the open succeeds.
                _handle = handle;
            }
            finally
            {
                Marshal.FreeCoTaskMem(timezonePointer);
            }
        }

        /// <summary>
        /// Throws ObjectDisposedException after Dispose; records are copied by TickChunk.ToManaged,
        /// so each returned array is independent of later reads.
        /// </summary>
        public NativeAmmbTickRecord[] ReadNext()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var chunk = default(TickChunk);
            ThrowOnError(NativeInterop.AmmbTickReaderNext(_handle, out chunk));
            return chunk.ToManaged();
        }

        /// <summary>
        /// Repeated calls return early; after closing, the handle is zeroed and finalization
        /// suppressed so the native close is not repeated.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            NativeInterop.AmmbTickReaderClose(_handle);
            _handle = 0;
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the handle from the finalizer thread for readers that were never disposed.
        /// </summary>
        ~AmmbTickReader()
        {
            if (!_disposed)
                NativeInterop.AmmbTickReaderClose(_handle);
        }
    }

    /// <summary>
    /// Layout mirror of the native bar buffer, a record pointer followed by its count, read only
    /// through ToManaged.
    /// </summary>
    private readonly unsafe struct BarBuffer
    {
        public readonly BarRecordNative* Items;
        private readonly int Count;

        public NativeAmmbBarRecord[] ToManaged()
        {
            // A zero count returns the shared empty array without dereferencing Items, so an empty
            // native result may carry a null pointer.
            if (Count == 0)
                return Array.Empty<NativeAmmbBarRecord>();
            // A nonzero count with a null pointer is treated as a broken native result instead of
            // being read.
            if (Items == null)
                throw new NativeEngineException("The native engine returned a null bar buffer.");
            // Each native record is converted individually so every price passes through
            // CompactDecimal.ToDecimal.
            var records = new NativeAmmbBarRecord[Count];
            for (var index = 0; index < records.Length; index++)
                records[index] = Items[index].ToManaged();
            return records;
        }
    }

    /// <summary>
    /// Same pointer-plus-count layout and checks as BarBuffer, for one chunk produced by the tick
    /// reader.
    /// </summary>
    private readonly unsafe struct TickChunk
    {
        public readonly TickRecordNative* Items;
        private readonly int Count;

        public NativeAmmbTickRecord[] ToManaged()
        {
            if (Count == 0)
                return Array.Empty<NativeAmmbTickRecord>();
            if (Items == null)
                throw new NativeEngineException("The native engine returned a null tick chunk.");
            var records = new NativeAmmbTickRecord[Count];
            for (var index = 0; index < records.Length; index++)
                records[index] = Items[index].ToManaged();
            return records;
        }
    }

    /// <summary>
    /// Pointer-plus-count layout of a whole tick decode result, with the same empty and null
    /// checks.
    /// </summary>
    private readonly unsafe struct TickBuffer
    {
        public readonly TickRecordNative* Items;
        private readonly int _count;

        /// <summary>
        /// Exposed because AmmbFreeTicks needs the count when releasing the buffer.
        /// </summary>
        public int Count => _count;

        public NativeAmmbTickRecord[] ToManaged()
        {
            if (_count == 0)
                return Array.Empty<NativeAmmbTickRecord>();
            if (Items == null)
                throw new NativeEngineException("The native engine returned a null tick buffer.");
            var records = new NativeAmmbTickRecord[_count];
            for (var index = 0; index < records.Length; index++)
                records[index] = Items[index].ToManaged();
            return records;
        }
    }

    /// <summary>
    /// Pointer-plus-count layout for scaled bars, with the same empty and null checks as BarBuffer.
    /// </summary>
    private readonly unsafe struct ScaledBarBuffer
    {
        public readonly ScaledBarRecordNative* Items;
        private readonly int Count;

        public NativeAmmbScaledBarRecord[] ToManaged()
        {
            if (Count == 0)
                return Array.Empty<NativeAmmbScaledBarRecord>();
            if (Items == null)
                throw new NativeEngineException("The native engine returned a null scaled bar buffer.");
            var records = new NativeAmmbScaledBarRecord[Count];
            for (var index = 0; index < records.Length; index++)
                records[index] = Items[index].ToManaged();
            return records;
        }
    }

    /// <summary>
    /// Sequential layout matching the native bar record field for field; Reserved is part of that
    /// layout and is written as 0, so no field may be reordered, added or removed unless the native
    /// struct changes the same way.
    /// </summary>
    private readonly struct BarRecordNative
    {
        private readonly long TimestampTicksUtc;
        private readonly int TimeframeType;
        private readonly int SourceType;
        private readonly CompactDecimal Open;
        private readonly CompactDecimal High;
        private readonly CompactDecimal Low;
        private readonly CompactDecimal Close;
        private readonly long Volume;
        private readonly CompactDecimal AskOpen;
        private readonly CompactDecimal AskHigh;
        private readonly CompactDecimal AskLow;
        private readonly CompactDecimal AskClose;
        private readonly long BidVolume;
        private readonly long AskVolume;
        private readonly long SourceCount;
        private readonly int HasVolumeWeightedAveragePrice;
        private readonly int Reserved;
        private readonly CompactDecimal VolumeWeightedAveragePrice;

        /// <summary>
        /// Builds the native form of a managed bar; timeframe and source enums are stored as their
        /// integer values and prices as CompactDecimal.
        /// </summary>
        public BarRecordNative(NativeAmmbBarRecord source)
        {
            TimestampTicksUtc = source.Timestamp.Ticks;
            TimeframeType = (int)source.TimeframeType;
            SourceType = (int)source.SourceType;
            Open = CompactDecimal.FromDecimal(source.Open);
            High = CompactDecimal.FromDecimal(source.High);
            Low = CompactDecimal.FromDecimal(source.Low);
            Close = CompactDecimal.FromDecimal(source.Close);
            Volume = source.Volume;
            AskOpen = CompactDecimal.FromDecimal(source.AskOpen);
            AskHigh = CompactDecimal.FromDecimal(source.AskHigh);
            AskLow = CompactDecimal.FromDecimal(source.AskLow);
            AskClose = CompactDecimal.FromDecimal(source.AskClose);
            BidVolume = source.BidVolume;
            AskVolume = source.AskVolume;
            SourceCount = source.SourceCount;
            // A missing volume-weighted average price is encoded as flag 0 with a zero value,
            // since the layout has no nullable fields; ToManaged checks the flag, not the value,
            // so a real zero price survives the round trip.
            HasVolumeWeightedAveragePrice = source.VolumeWeightedAveragePrice.HasValue ? 1 : 0;
            Reserved = 0;
            VolumeWeightedAveragePrice = CompactDecimal.FromDecimal(source.VolumeWeightedAveragePrice.GetValueOrDefault());
        }

        /// <summary>
        /// Converts back with the timestamp stamped as UTC and the volume-weighted average price
        /// restored to null when its flag is 0.
        /// </summary>
        public NativeAmmbBarRecord ToManaged()
        {
            return new NativeAmmbBarRecord(
                new DateTime(TimestampTicksUtc, DateTimeKind.Utc),
                (NativeAmmbTimeframeType)TimeframeType,
                (NativeAmmbBarSourceType)SourceType,
                Open.ToDecimal(),
                High.ToDecimal(),
                Low.ToDecimal(),
                Close.ToDecimal(),
                Volume,
                AskOpen.ToDecimal(),
                AskHigh.ToDecimal(),
                AskLow.ToDecimal(),
                AskClose.ToDecimal(),
                BidVolume,
                AskVolume,
                SourceCount,
                HasVolumeWeightedAveragePrice == 0 ? null : VolumeWeightedAveragePrice.ToDecimal());
        }
    }

    /// <summary>
    /// Native tick record layout. Optional values use sentinels instead of nullable fields:
    /// int.MinValue or long.MinValue for absent slot counts, ids and sequence numbers, non-positive
    /// values for absent side volumes, and a null pointer with zero length for a missing source
    /// name.
    /// </summary>
    private readonly unsafe struct TickRecordNative
    {
        private readonly long TimestampTicksUtc;
        private readonly int TickType;
        private readonly int Reserved;
        private readonly CompactDecimal Price;
        private readonly long VolumeUnits;
        private readonly CompactDecimal BidPrice;
        private readonly CompactDecimal AskPrice;
        private readonly long SourceSequence;
        private readonly long SourceTimestampTicks;
        private readonly ulong UsedFlags0;
        private readonly ulong UsedFlags1;
        private readonly ulong UsedFlags2;
        private readonly ulong UsedFlags3;
        private readonly int VolumeSlotCount;
        private readonly int SourceId;
        private readonly long SequenceNumber;
        private readonly long BidVolumeUnits;
        private readonly long AskVolumeUnits;
        private readonly long LastPriceVolumeUnits;
        /// <summary>
        /// Read by ReadText inside ToManaged, which runs before DecodeAmmbTicks releases the
        /// enclosing buffer.
        /// </summary>
        private readonly byte* SourceNameUtf8;
        private readonly int SourceNameLength;
        private readonly int Flags;

        /// <summary>
        /// Bits 0, 1 and 2 of Flags become the three trailing booleans, and bits 3-4 become
        /// AggressorCode, since &gt;&gt; binds tighter than &amp;. For Flags = 26 (binary 11010):
        /// bit 0 is 0, bit 1 is 1, bit 2 is 0, and (26 &gt;&gt; 3) &amp; 3 = 3.
        /// </summary>
        public NativeAmmbTickRecord ToManaged()
        {
            // The three side volumes map to null for 0 as well as for negative values, so a zero
            // volume cannot be represented in the managed record.
            return new NativeAmmbTickRecord(
                new DateTime(TimestampTicksUtc, DateTimeKind.Utc),
                (NativeAmmbTickType)TickType,
                Price.ToDecimal(),
                VolumeUnits,
                BidPrice.ToDecimal(),
                AskPrice.ToDecimal(),
                SourceSequence,
                SourceTimestampTicks,
                ToSet(UsedFlags0, UsedFlags1, UsedFlags2, UsedFlags3),
                VolumeSlotCount != int.MinValue ? VolumeSlotCount : null,
                SourceId != int.MinValue ? SourceId : null,
                ReadText(SourceNameUtf8, SourceNameLength),
                SequenceNumber != long.MinValue ? SequenceNumber : null,
                BidVolumeUnits > 0L ? BidVolumeUnits : null,
                AskVolumeUnits > 0L ? AskVolumeUnits : null,
                LastPriceVolumeUnits > 0L ? LastPriceVolumeUnits : null,
                (Flags & 1) != 0,
                (Flags & 2) != 0,
                (Flags & 4) != 0)
            {
                AggressorCode = Flags >> 3 & 3,
            };
        }

        /// <summary>
        /// Treats the four 64-bit words as one 256-bit set and returns positions of set bits in
        /// ascending order: bit k of word w becomes 64*w + k. For flags1 = 5 (bits 0 and 2) the
        /// values are 64 and 66; if every word is 0 the result is null, not an empty list.
        /// </summary>
        private static IReadOnlyList<int>? ToSet(ulong flags0, ulong flags1, ulong flags2, ulong flags3)
        {
            List<int>? values = null;
            AppendSet(flags0, 0, ref values);
            AppendSet(flags1, 64, ref values);
            AppendSet(flags2, 128, ref values);
            AppendSet(flags3, 192, ref values);
            return values;
        }

        private static void AppendSet(ulong flags, int start, ref List<int>? values)
        {
            // Empty words are skipped so the list is created only when a bit is found.
            if (flags == 0) return;
            values ??= [];
            for (int offset = 0; offset < 64; offset++)
                if ((flags & (1UL << offset)) != 0)
                    values.Add(start + offset);
        }

        /// <summary>
        /// Null pointer with length 0 means no name and returns null; a null pointer with any other
        /// length, or a non-null pointer with length 0 or below, throws InvalidDataException;
        /// otherwise the bytes are decoded strictly.
        /// </summary>
        private static string? ReadText(byte* text, int length)
        {
            if (text == null)
            {
                if (length == 0)
                    return null;
                throw new InvalidDataException("The native tick record contains an invalid text field.");
            }
            if (length <= 0)
                throw new InvalidDataException("The native tick record contains an invalid text field.");
            // Malformed UTF-8 throws DecoderFallbackException instead of being replaced.
            return StrictLinuxIdentityEncoding.GetString(text, length);
        }
    }

    /// <summary>
    /// Bar layout with integer prices and a shared Scale; the integers are passed through
    /// unconverted to the managed record, and Range is optional through HasRange.
    /// </summary>
    private readonly struct ScaledBarRecordNative
    {
        private readonly long TimestampTicksUtc;
        private readonly int TimeframeType;
        private readonly int SourceType;
        private readonly int Open;
        private readonly int High;
        private readonly int Low;
        private readonly int Close;
        private readonly long Volume;
        private readonly uint Scale;
        private readonly int AskOpen;
        private readonly int AskHigh;
        private readonly int AskLow;
        private readonly int AskClose;
        private readonly long BidVolume;
        private readonly long AskVolume;
        private readonly long SourceCount;
        private readonly int Range;
        private readonly int HasRange;

        /// <summary>
        /// HasRange 0 maps Range to null, so a stored range of 0 is kept only when the flag is set.
        /// </summary>
        public NativeAmmbScaledBarRecord ToManaged()
        {
            return new NativeAmmbScaledBarRecord(
                new DateTime(TimestampTicksUtc, DateTimeKind.Utc),
                (NativeAmmbTimeframeType)TimeframeType,
                (NativeAmmbBarSourceType)SourceType,
                Open,
                High,
                Low,
                Close,
                Volume,
                Scale,
                AskOpen,
                AskHigh,
                AskLow,
                AskClose,
                BidVolume,
                AskVolume,
                SourceCount,
                HasRange == 0 ? null : Range);
        }
    }

    /// <summary>
    /// Layout of the native metadata result with an inline StringBuffer for the description, so the
    /// whole struct is returned by value with nothing to release.
    /// </summary>
    private struct MetadataNative
    {
        private int ProcessableAsBarsOrTicks;
        private ushort FormatVersion;
        /// <summary>
        /// Reserved and ReservedTail are never read but hold their places so later fields stay at
        /// the native offsets.
        /// </summary>
        private ushort Reserved;
        private uint SymbolKey;
        private uint RecordCount;
        private int RecordType;
        private int TimeframeType;
        private int StartDate;
        private int EndDate;
        private int HasDateRange;
        private int ReservedTail;
        private StringBuffer Description;

        public NativeAmmbMetadata ToManaged()
        {
            // When HasDateRange is 0 both dates are null and StartDate and EndDate are ignored.
            var startDate = HasDateRange == 0 ? null : ToDateOnly(StartDate);
            var endDate = HasDateRange == 0 ? null : ToDateOnly(EndDate);
            return new NativeAmmbMetadata(
                ProcessableAsBarsOrTicks != 0, FormatVersion, (NativeAmmbRecordType)RecordType,
                (NativeAmmbTimeframeType)TimeframeType, RecordCount, Description.ToManagedString(),
                SymbolKey, startDate, endDate);
        }

        /// <summary>
        /// Dates are packed as decimal digits yyyymmdd: value / 10000 is the year, (value / 100) %
        /// 100 the month and value % 100 the day. A value whose parts are out of range, such as
        /// 123456 (year 12, month 34, day 56), makes the constructor throw and yields null.
        /// </summary>
        private static DateOnly? ToDateOnly(int value) {
            try { return new DateOnly(value / 10_000, value / 100 % 100, value % 100); } catch { return null; }
        }
    }

    /// <summary>
    /// Common base for live-order handlers, so a caller can start one and read its captured error
    /// without knowing the result type.
    /// </summary>
    private abstract class LiveOrderHandlerBase
    {
        private ExceptionDispatchInfo? _error;
        public abstract void Start(NativeLiveOrderCommand command);
        public ExceptionDispatchInfo? Error { get => _error; protected set => _error=value; }
        /// <summary>
        /// Stores the exception with its original stack trace for a later rethrow.
        /// </summary>
        public void Capture(Exception exception) => Error=ExceptionDispatchInfo.Capture(exception);
    }

    /// <summary>
    /// Wraps an adapter that turns a live-order command into a task. Start never throws:
    /// cancellation, a second start and a null task are all captured in Error, and a started task
    /// is exposed through Task for awaiting.
    /// </summary>
    private sealed class LiveOrderHandler<TResult>(
        Func<NativeLiveOrderCommand,CancellationToken,Task<TResult>> adapter,
        CancellationToken cancellationToken) : LiveOrderHandlerBase
    {
        public Task<TResult>? Task { get; private set; }
        public override void Start(NativeLiveOrderCommand command)
        {
            try {
                // A cancelled token stops the adapter from being invoked at all.
                cancellationToken.ThrowIfCancellationRequested();
                // Task is set only by Start, so a non-null value means this handler already
                // started once.
                if (Task is not null) throw new NativeEngineException(
                    "Native live-order dispatch was started more than once.");
                // A null task from the adapter is recorded as an error rather than leaving Task
                // null, which would look like a handler that never started.
                Task = adapter(command, cancellationToken) ?? throw new NativeEngineException(
                    "The live-order adapter did not return a task to await.");
            } catch (Exception ex) { Error=ExceptionDispatchInfo.Capture(ex); }
        }
    }

    /// <summary>
    /// Fixed-size string result shared by several imports: a length followed by 128 inline bytes,
    /// so native code writes into caller stack memory and nothing needs releasing.
    /// </summary>
    private unsafe struct StringBuffer
    {
        private int Length;
        private fixed byte Bytes[128];

        public string ToManagedString()
        {
            // The length is clamped before use so a bad native length cannot read past the inline
            // bytes: a negative value gives an empty string and anything above 127 is cut to 127
            // bytes, so Length = 200 decodes only 127.
            var length = Math.Clamp(Length, 0, 127);
            fixed (byte* pointer = Bytes)
            {
                // Encoding.UTF8 replaces invalid sequences, so a multibyte character split by the
                // clamp shows up as a replacement character rather than an exception.
                if (length != 0)
                    return Encoding.UTF8.GetString(pointer, length);
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Holds the managed read function that ReadTradeObservation reaches through a GCHandle, plus
    /// the exception captured there.
    /// </summary>
    private sealed class TradeObservationReader
    {
        internal readonly Func<int, NativeTradeObservation> Read;
        /// <summary>
        /// Written only by ReadTradeObservation when the read function throws; each failure
        /// replaces the previous value.
        /// </summary>
        internal ExceptionDispatchInfo? Error;

        public TradeObservationReader(Func<int, NativeTradeObservation> read)
        {
            Read = read;
        }
    }

    /// <summary>
    /// Two-value out struct for the split import; field order matches the native result.
    /// </summary>
    private struct SplitAdjustmentResult
    {
        public CompactDecimal Quantity;
        public CompactDecimal Price;
    }

    /// <summary>
    /// Three fixed-size string fields filled by the fingerprint call and read with ReadHash.
    /// </summary>
    private struct MachineFingerprintResult
    {
        public FixedStringHandle MachineGuidHash;
        public FixedStringHandle SmbiosUuidHash;
        public FixedStringHandle SystemDriveHash;
    }

    /// <summary>
    /// Raw license status as native code writes it; ints stand for booleans and zero tick fields
    /// for absent timestamps, as GetLicenseStatus translates them.
    /// </summary>
    private struct LicenseStatusResult
    {
        public int HasEntitlement;
        public int IsValid;
        public int OfflineAllowed;
        public int DeveloperOverrideActive;
        public int ActiveSessions;
        public long IssuedAtTicksUtc;
        public long RefreshRequiredAtTicksUtc;
        public long ExpiresAtTicksUtc;
        public int RequiredHardwareMatches;
        public int MatchedHardwareComponents;
        public int HostSignatureValid;
        public int DllSignatureValid;
        public int BuildManifestValid;
        public FixedStringHandle LicenseId;
        public FixedStringHandle InstallationId;
        public FixedStringHandle Edition;
        public FixedStringHandle ErrorCode;
    }

    /// <summary>
    /// Blittable order record for the live dispatch import; Symbol is an inline 32-byte field, and
    /// field order must match the native struct.
    /// </summary>
    private unsafe struct LiveOrderDispatchState
    {
        public long RequestId;
        public long InstrumentId;
        public double Quantity;
        public double Price;
        public int Side;
        public int OrderType;
        public int TimeInForce;
        public int Status;
        public int ErrorCode;
        public int Reserved;
        public fixed byte Symbol[32];
        public long SubmittedTicksUtc;
        public long CompletedTicksUtc;
    }

    /// <summary>
    /// Length-prefixed inline string of up to 128 bytes used by the identity, fingerprint and
    /// license results.
    /// </summary>
    private unsafe struct FixedStringHandle
    {
        public int Length;
        public fixed byte Value[128];
    }

    /// <summary>
    /// Build identity layout; GetBuildIdentity turns its int flags into booleans by nonzero tests,
    /// and field order must match the native struct.
    /// </summary>
    private struct BuildIdentityResult
    {
        public int HostBound;
        public int ManagedAssemblyBound;
        public int DllBound;
        public int HostSignatureValid;
        public int DllSignatureValid;
        public FixedStringHandle HostFileHash;
        public FixedStringHandle ManagedAssemblyFileHash;
        public FixedStringHandle DllFileHash;
        public FixedStringHandle HostSigningThumbprint;
        public FixedStringHandle DllSigningThumbprint;
        public FixedStringHandle ErrorCode;
        public int PackageBound;
        public FixedStringHandle PackageManifestHash;
    }

    /// <summary>
    /// Three int flags from the integrity check, read as booleans by CheckIntegrity.
    /// </summary>
    private struct IntegrityResult
    {
        public int HostSignatureValid;
        public int DllSignatureValid;
        public int BuildManifestValid;
    }
}
