/*
 * Decides whether orders may go out by the US Eastern clock. The Eastern zone is resolved once,
 * when the class is first used. IsMarketOpen converts a UTC instant into that zone and tests it
 * against weekday regular hours. IsTradingAllowed and EnsureTradingAllowed act only on
 * extended-hours US-dollar stock orders before consulting that test, and answer with a flag or an
 * exception.
 */
using System;
using WELVORO.InteractiveBrokers;

namespace Trading;

internal static class MarketClock
{
	# region Internal constants

	private const int
	  RegularMarketOpenMinutes = // 9:30 AM Eastern.
	    (9 * 60) + 30;

	private const int
	  RegularMarketCloseMinutes = // 4:00 PM Eastern.
	    16 * 60;

	# endregion

	# region Private static methods

	/// <summary>
	/// Tries the IANA id first, then the Windows id, so either platform resolves. If neither
	/// exists, the throw surfaces through the static field initializer as a
	/// TypeInitializationException on first use of the class.
	/// </summary>
	private static TimeZoneInfo
	  ResolveEasternTimeZone()
	{
		if (TimeZoneInfo.TryFindSystemTimeZoneById(
		      "America/New_York",
		      out var
		        ianaTimeZone)) // macOS/Linux timezone identifiers.
		{
			return
			  (ianaTimeZone);
		}

		if (TimeZoneInfo.TryFindSystemTimeZoneById(
		      "Eastern Standard Time",
		      out var
		        windowsTimeZone)) // Windows timezone identifiers.
		{
			return
			  (windowsTimeZone);
		}

		throw new TimeZoneNotFoundException(
		            "Unable to resolve the Eastern timezone on this platform.");
	}

	# endregion

	# region Private static fields

	private static readonly TimeZoneInfo EasternTimeZone =
	  ResolveEasternTimeZone();

	# endregion

	# region Public static methods

	/// <summary>
	/// Both comparisons ignore case, and a null security type or currency never matches.
	/// </summary>
	public static bool
	  IsUsStock(
	    string?
	      securityType,
	    string?
	      currency) =>
	  string.Equals(
	    securityType,
	    InteractiveBrokersOrderCapabilities.
	      StockSecurityType,
	    StringComparison.
	      OrdinalIgnoreCase) &&
	  string.Equals(
	    currency,
	    InteractiveBrokersOrderCapabilities.
	      UsDollarCurrency,
	    StringComparison.
	      OrdinalIgnoreCase);

	public static bool
	  IsMarketOpen(
	    DateTime valueUtc)
	{
		// SpecifyKind relabels the value as UTC without shifting it, so a Local or Unspecified
		// input is read as UTC rather than rejected by ConvertTimeFromUtc.
		var
		  easternTimestamp =
		    TimeZoneInfo.ConvertTimeFromUtc(
		      DateTime.
		             SpecifyKind(
		               value: valueUtc,
		               kind: DateTimeKind.
		                 Utc),
		      destinationTimeZone: EasternTimeZone);

		// This counts minutes since Eastern midnight: 15:59 gives 959, inside the window, while
		// 16:00 gives 960, the exclusive close.
		var
		  totalMinutes =
		    (easternTimestamp.
		       Hour *
		     60) +
		    easternTimestamp.
		      Minute;

		// Regular trading hours: 09:30-16:00 Eastern on weekdays only.
		if (totalMinutes < RegularMarketOpenMinutes ||
		    totalMinutes >= RegularMarketCloseMinutes)
			return
			  (false);

		var
		  isWeekend =
		    false;

		switch (easternTimestamp.
		          DayOfWeek)
		{
			case DayOfWeek.
			       Saturday:
			case DayOfWeek.
			       Sunday:	// Fall through by design.
				isWeekend =
				  true;
				break;
		}

		return
		  (!isWeekend);
	}

	public static bool
	  IsTradingAllowed(
	    bool?
	      useExtendedHours,
	    string?
	      securityType,
	    string?
	      currency,
	    string?
	      symbol,
	    bool
	      usesExchangeRoute,
	    DateTime
	      marketValueUtc)
	{
		// A null flag counts the same as false.
		if (useExtendedHours != true)
			return
			  (false);

		if (!IsUsStock(
		       securityType,
		       currency))
			return
			  (false);

		// An exchange-specific route returns true at any hour, with no clock check.
		if (usesExchangeRoute)
			return
			  (true);

		// Outside regular hours, a non-exchange route throws instead of returning.
		if (!IsMarketOpen(
		       marketValueUtc))
		{
			throw new InvalidOperationException(
			            $"Extended-hours trading cannot use IB's SMART route for symbol '{symbol}'. Configure an exchange-specific route such as IEX or OVERNIGHT and retry.");
		}

		// This is reached only during regular weekday hours, where the answer is false.
		return
		  (false);
	}

	/// <summary>
	/// This returns silently unless an extended-hours order for a US stock falls
	/// outside regular hours.
	/// </summary>
	public static void
	  EnsureTradingAllowed(
	    bool?
	      useExtendedHours,
	    string?
	      securityType,
	    string?
	      currency,
	    string?
	      symbol,
	    DateTime
	      marketValueUtc)
	{
		if (useExtendedHours != true)
			return;

		if (!IsUsStock(
		       securityType,
		       currency))
			return;

		if (!IsMarketOpen(
		       marketValueUtc))
		{
			throw new InvalidOperationException(
			            $"Extended-hours order for symbol '{symbol}' cannot be submitted outside regular trading hours.");
		}
	}

	# endregion
}
