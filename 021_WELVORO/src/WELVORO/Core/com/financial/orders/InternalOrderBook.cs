/*
 * Keeps a two-sided book for one instrument by routing each request to a buy-side or a sell-side
 * book chosen from the request's Side. Both sided books are built around the same active-order and
 * delayed-order dictionaries and the same price-bounds object, so they share that state. Replace
 * and cancel requests that a sided book answers with null are turned into a placeholder order
 * carrying a cancel reject. Matching and snapshotting run over the bids first, then the offers.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.securities.enums;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.enums;

namespace welvoro.core.com.financial.orders;

public class InternalOrderBook : IInternalOrderBook
{
	private InternalSidedOrderBook _bids;
	private InternalSidedOrderBook _offers;
	/// <summary>
	/// Created here and handed to both sided books, so orders from either side end up in the same
	/// map.
	/// </summary>
	private Dictionary<string, IVirtualOrderSingle> _activeOrdersMap;
	private Dictionary<string, IVirtualOrderSingle> _delayedOrdersMap;
	private SecurityTradingStatusEnum _securityTradingStatus;
	/// <summary>
	/// One bounds object is shared by both sides, so the max and min recorded span bid and offer
	/// prices together.
	/// </summary>
	private PriceInitializationBounds _initBounds;

	/// <summary>
	/// Max starts at double.MinValue and min at double.MaxValue, so the first price compared
	/// against them replaces both.
	/// </summary>
	public class PriceInitializationBounds
	{
		public double MaxPriceInitialized;
		public double MinPriceInitialized;
		
		public PriceInitializationBounds()
		{
			MaxPriceInitialized = double.MinValue;
			MinPriceInitialized = double.MaxValue;
		}
	}
	
	
	public InternalOrderBook()
	{
		_activeOrdersMap = new Dictionary<string, IVirtualOrderSingle>();
		_delayedOrdersMap = new Dictionary<string, IVirtualOrderSingle>();
		_initBounds = new PriceInitializationBounds();
		
		// The order of these two constructions does not matter for sharing: both get the same
		// dictionary and bounds references.
		_bids = new InternalSidedOrderBook(SideEnum.BUY, _activeOrdersMap, _delayedOrdersMap, _initBounds);
		_offers = new InternalSidedOrderBook(SideEnum.SELL, _activeOrdersMap, _delayedOrdersMap, _initBounds);

	}

	public InternalSidedOrderBook Bids => _bids;

	public InternalSidedOrderBook Offers => _offers;

	public Dictionary<string, IVirtualOrderSingle> ActiveOrdersMap => _activeOrdersMap;

	public Dictionary<string, IVirtualOrderSingle> DelayedOrdersMap => _delayedOrdersMap;

	public SecurityTradingStatusEnum SecurityTradingStatus
	{
		get => _securityTradingStatus;
		set => _securityTradingStatus = value;
	}
	
	/// <summary>
	/// vos must also implement INewOrderSingle or the cast throws; any side other than BUY goes to
	/// the offers.
	/// </summary>
	public IVirtualOrderSingle AddOrder(IVirtualOrderSingle vos, bool forceProcess = false)
	{
		if (((INewOrderSingle)vos).Side == SideEnum.BUY)
			return _bids.AddOrder(vos, forceProcess);
		return _offers.AddOrder(vos, forceProcess);
	}
	
	public IVirtualOrderSingle ReplaceOrder(IOrderReplace or)
	{
		IVirtualOrderSingle replaceResult = null;
		if (or.Side == SideEnum.BUY)
		{
			replaceResult = _bids.ReplaceOrder(or);
		}
		else
		{
			replaceResult = _offers.ReplaceOrder(or);
		}

		// A null from the sided book yields a zero-quantity, zero-price LIMIT Day order built from
		// the request, marked with a cancel reject, so callers never receive null.
		if (replaceResult == null)
		{
			NewOrderSingle nos = new NewOrderSingle(or.Instrument, or.Trader, or.Side, OrdTypeEnum.LIMIT, 0, 0, 0,
				TimeInForceEnum.Day, or.Sender, or.OriginatingAgent);
			IVirtualOrderSingle res = new VirtualOrderSingle(nos);
			res.SetCancelReject(or);
			replaceResult = res;
		}

		return replaceResult;
	}

	public IVirtualOrderSingle CancelOrder(IOrderCancel oc)
	{
		IVirtualOrderSingle cancelResult = null;
		if (oc.Side == SideEnum.BUY)
		{
			cancelResult = _bids.CancelOrder(oc);
		}
		else
		{
			cancelResult = _offers.CancelOrder(oc);
		}

		if (cancelResult == null)
		{
			NewOrderSingle nos = new NewOrderSingle(oc.Instrument, oc.Trader, oc.Side, OrdTypeEnum.LIMIT, 0, 0, 0,
				TimeInForceEnum.Day, oc.Sender, oc.OriginatingAgent);
			IVirtualOrderSingle res = new VirtualOrderSingle(nos);
			res.SetCancelReject(oc);
			cancelResult = res;
		}

		return cancelResult;
	}
	
	/// <summary>
	/// The same keyQtyMap is passed to both sides; the result is the bid list with the offer
	/// matches appended.
	/// </summary>
	public List<IVirtualOrderSingle> MatchOrders(Dictionary<string, KeyValuePair<double, long>> keyQtyMap)
	{
		var lst = _bids.MatchOrders(keyQtyMap);
		lst.AddRange(_offers.MatchOrders(keyQtyMap));
		return lst;
	}

	/// <summary>
	/// Fills the caller's book in place from both sides, then stamps the trading status and the
	/// Merged book type.
	/// </summary>
	public IOrderBook GetOrderBook(IOrderBook book)
	{
		_bids.GetOrderBook(book);
		_offers.GetOrderBook(book);
		book.SecurityTradingStatus = _securityTradingStatus;
		book.BookType = BookTypeEnum.Merged;
		return book;
	}
}
