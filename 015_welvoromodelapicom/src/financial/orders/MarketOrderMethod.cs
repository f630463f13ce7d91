namespace welvoro.model.api.com.financial.orders
{
	/// <summary>
	/// Used when the amount is positive
	/// 
	/// 		new MarketOrder(inst, +15, MarketOrderMethod.Market_Cross_Ticks, 0); // buy 15 at market, crossing the spread
	/// 		new MarketOrder(inst, +15, MarketOrderMethod.Market_Cross_Ticks_IoC, 12000); // buy 15, immediate-or-cancel order to cross the spread with a limit of $1.2 (1200 ticks)
	/// 		new MarketOrder(inst, +15, MarketOrderMethod.Market_Cross_Ticks_FoK, 12000); // buy 15, fill-or-kill order to cross the spread with a limit of $1.2 (1200 ticks)
	/// 		new MarketOrder(inst, +15, MarketOrderMethod.Limit_At_Ticks, 10000); // GTC or DAY order, join the queue at $1.0 (10000 ticks) unless it crosses the spread with an executable quantity, in which case it will execute as much as possible using limit orders up to $1.0 (10000 ticks) and then the amount remaining, if any, will rest on the book
	/// 		new MarketOrder(inst, +15, MarketOrderMethod.Limit_At_Ticks_IoC, 10000); // buy 15, immediate-or-cancel order to join the queue at $1.0 (10000 ticks)
	/// 		new MarketOrder(inst, +15, MarketOrderMethod.Limit_At_Ticks_FoK, 10000); // buy 15, fill-or-kill order to join the queue at $1.0 (10000 ticks)
	/// 		new MarketOrder(inst, +15, MarketOrderMethod.Join_Bbo_Ticks, 0); // GTC order to join the current best bid queue, do not cross the spread
	/// 		new MarketOrder(inst, +15, MarketOrderMethod.Join_Bbo_Ticks, -1); // GTC order to join the queue, one tick behind the current best bid queue, do not cross the spread
	/// 		new MarketOrder(inst, +15, MarketOrderMethod.Join_Bbo_Ticks, +3); // GTC order to join the queue, three ticks ahead of the current best bid queue, do not cross the spread
	/// 		new MarketOrder(inst, -15, MarketOrderMethod.Market_Cross_Ticks, 0); // sell 15 at market, crossing the spread
	/// 		new MarketOrder(inst, -15, MarketOrderMethod.Market_Cross_Ticks_IoC, 1210); // sell 15, immediate-or-cancel order to cross the spread with a limit of $1.2 (1200 ticks)
	/// 		new MarketOrder(inst, -15, MarketOrderMethod.Market_Cross_Ticks_FoK, 1210); // sell 15, fill-or-kill order to cross the spread with a limit of $1.2 (1200 ticks)
	/// 		new MarketOrder(inst, -15, MarketOrderMethod.Limit_At_Ticks, 1200); // GTC or DAY order, join the queue at $1.2 (1200 ticks) unless it crosses the spread with an executable quantity, in which case it will execute as much as possible using limit orders down to $1.2 (1200 ticks) and then the amount remaining, if any, will rest on the book
	/// 		new MarketOrder(inst, -15, MarketOrderMethod.Limit_At_Ticks_IoC, 2300); // sell 15, immediate-or-cancel order to join the queue at $2.3 (2300 ticks)
	/// 		new MarketOrder(inst, -15, MarketOrderMethod.Limit_At_Ticks_FoK, 2300); // sell 15, fill-or-kill order to join the queue at $2.3 (2300 ticks)
	/// 		new MarketOrder(inst, -15, MarketOrderMethod.Join_Bbo_Ticks, 0); // GTC order to join the current best ask queue, do not cross the spread
	/// 		new MarketOrder(inst, -15, MarketOrderMethod.Join_Bbo_Ticks, -1); // GTC order to join the queue, one tick ahead of the current best ask queue, do not cross the spread
	/// 		new MarketOrder(inst, -15, MarketOrderMethod.Join_Bbo_Ticks, +3); // GTC order to join the queue, three ticks behind the current best ask queue, do not cross the spread
	/// </summary>
	public enum MarketOrderMethod
	{
		/// <summary>
		/// Amount sign picks the side, and the parameter is in ticks or a tick offset per method.
		/// </summary>
		Market,
		/// <summary>
		/// The parameter is a limit in ticks; 0 means no limit.
		/// </summary>
		Market_Cross_Ticks,
		/// <summary>
		/// IoC fills what it can and cancels the rest.
		/// </summary>
		Market_Cross_Ticks_IoC,
		/// <summary>
		/// FoK fills in full or not at all.
		/// </summary>
		Market_Cross_Ticks_FoK,
		/// <summary>
		/// Rests at the given tick price and fills first any part that crosses the spread.
		/// </summary>
		Limit_At_Ticks,
		Limit_At_Ticks_IoC,
		Limit_At_Ticks_FoK,
		/// <summary>
		/// The parameter is a tick offset from the same-side best; positive is more aggressive for
		/// both sides, and it never crosses.
		/// </summary>
		Join_Bbo_Ticks,
		/// <summary>
		/// The methods the market prices. MARKET crosses 1000 ticks through the far touch;
		/// AGGRESSIVE_NO_WORSE_THAN, its IoC form and the fill-or-kill ONE_SHOT cross at most the
		/// parameter's ticks through it; ATTRACT rests the parameter's ticks behind the near touch;
		/// the AT_RATE and NO_WORSE_THAN forms rest at the parameter's tick price.
		/// </summary>
		AGGRESSIVE_NO_WORSE_THAN,
		IOC_AGGRESSIVE_NO_WORSE_THAN,
		ONE_SHOT,
		ATTRACT,
		MARKET = Market,
		PASSIVE_AT_RATE_OR_BETTER = Limit_At_Ticks,
		IOC_PASSIVE_AT_RATE_OR_BETTER = Limit_At_Ticks_IoC,
		PASSIVE_NO_WORSE_THAN = Limit_At_Ticks_FoK,
		/// <summary>
		/// The names the agents and their execution algorithms ask for: firm orders go at market,
		/// aggressive ones and the depth-taking passive one cross at most the parameter's ticks and
		/// rest the remainder, and passive ones rest the parameter's ticks behind the near touch.
		/// </summary>
		AGGRESSIVE_FIRM = MARKET,
		AGGRESSIVE = AGGRESSIVE_NO_WORSE_THAN,
		ACTIVE = AGGRESSIVE_NO_WORSE_THAN,
		VolumeTarget = AGGRESSIVE_NO_WORSE_THAN,
		Limit = AGGRESSIVE_NO_WORSE_THAN,
		BestOffer = AGGRESSIVE_NO_WORSE_THAN,
		PASSIVE_DEPTH_UP = AGGRESSIVE_NO_WORSE_THAN,
		PASSIVE = ATTRACT,
		PASSIVE_PRICE_TO_SIDE = ATTRACT,
		BestBid = ATTRACT
	}
}
