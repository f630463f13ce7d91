/*
 * Tracks a signed position in one instrument: size, average entry price, realized and unrealized
 * P/L, and running trade statistics. Fills from execution reports go through ProcessChange to
 * AddFill or removeFill, and both apply the signed quantity and then call adjustPosition.
 * adjustPosition either averages the price up when the position grows on the same side or books
 * realized P/L when it shrinks or crosses zero. These mutations lock on the instance. An attached
 * inventory is told after each processed change or reset.
 */
using welvoro.model.com.financial.securities;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.financial.marketdata;

namespace welvoro.core.com.financial.securities;

[Serializable]
public class Position: IPosition, AMPosition
{
    private long _positionSize;
    private double _averagePrice;
    private double _closedPL;
    private double _lastClosedPLChange;
    private long _lastPositionChange;
    private long _lastTradeSize;
    private long _lastTradeTime;
    private long _totalSharesTraded;
    private long _totalNumTrades;
    /// <summary>
    /// NaN until the first fill or reset, so it marks that no trade price is known yet.
    /// </summary>
    private double _lastPx = double.NaN;
    /// <summary>
    /// Not serialized, so a deserialized position has no instrument until Inst is set or
    /// ProcessChange takes it from a report; adjustPosition throws without it.
    /// </summary>
    [NonSerialized]
    private IInstrument _secDef;
    private IInventory _inventory;

    public Position() { }

    public Position(IInstrument secDef) : this(0, 0.0, 0.0, secDef)
    {
    }

    public Position(long positionSize, double averagePrice, double closedPL, IInstrument secDef)
    {
        PositionSize = positionSize;
        AveragePrice = averagePrice;
        ClosedPL = closedPL;
        _secDef = secDef;
    }

    /// <summary>
    /// Clears trade statistics and sets the last-change fields equal to the new totals, as if the
    /// whole position and P/L arrived in one change.
    /// </summary>
    public void ResetPositionTo(long positionSize, double averagePrice, double closedPL = 0)
    {
        _lastTradeSize = 0;
        _lastTradeTime = 0;
        _totalSharesTraded = 0;
        _totalNumTrades = 0;
        _lastPx = Double.NaN;

        _positionSize = positionSize;
        _averagePrice = averagePrice;
        _closedPL = closedPL;
        _lastClosedPLChange = closedPL;
        _lastPositionChange = positionSize;

        _inventory?.InstrumentTraded(_secDef);
    }

    public long PositionSize
    {
        get => _positionSize;
        set => _positionSize = value;
    }

    public double AveragePrice
    {
        get => _averagePrice;
        set => _averagePrice = value;
    }

    public double ClosedPL
    {
        get => _closedPL;
        set => _closedPL = value;
    }

    public long LastTradeQty { get => _lastTradeSize;
        set => _lastTradeSize = value;
    }

    public long LastTradeTime { get => _lastTradeTime;
        set => _lastTradeTime = value;
    }

    public long TotalSharesTraded { get => _totalSharesTraded;
        set => _totalSharesTraded = value;
    }

    public long TotalNumTrades { get => _totalNumTrades;
        set => _totalNumTrades = value;
    }

    public double LastPx { get => _lastPx;
        set => _lastPx = value;
    }

    /// <summary>
    /// A null assignment is ignored, so once set the instrument can only be replaced, not cleared.
    /// </summary>
    public IInstrument Inst { get => _secDef;
        set {
            if (value != null) _secDef = value;
        }
    }

    public long LastPositionChange {
        get => _lastPositionChange;
        set => _lastPositionChange = value;
    }

    public double LastClosedPLChange {
        get => _lastClosedPLChange;
        set => _lastClosedPLChange = value;
    }

    public bool isFlat() => _positionSize == 0;

    public bool isLong() => _positionSize > 0;

    public bool isShort() => _positionSize < 0;

    /// <summary>
    /// Values the position at the size-weighted micro price; for example bid 100 x 30 and ask 101 x
    /// 10 gives 100 + 30/40 * 1 = 100.75. Returns 0 with no book, an empty side or a flat position.
    /// </summary>
    public double OpenPL(AMOrderBook book)
    {
        if (book == null || book.Asks.Count == 0 || book.Bids.Count == 0 || isFlat()) return 0;
        
        var microPrice = book.BestBid.Price + 
                         (double) book.BestBid.Size / (book.BestBid.Size + book.BestAsk.Size) * 
                         (book.BestAsk.Price - book.BestBid.Price); 
        
        return (microPrice - _averagePrice) * 
               _positionSize * 
               _secDef.PointValue * 
               _secDef.CurrencyValue;
    }

    /// <summary>
    /// A NaN or infinite price gives 0; a flat position gives 0 through the zero size.
    /// </summary>
    public double OpenPL(double price)
    {
        if (!double.IsFinite(price))
            return 0;
        return (price - _averagePrice) * 
               _positionSize * 
               _secDef.PointValue * 
               _secDef.CurrencyValue;
    }
    
    /// <summary>
    /// Percent move from the average price, signed by direction; for example short at 50 with price
    /// 55 gives 5/50 * -1 * 100 = -10.
    /// </summary>
    public double OpenPLPct(double price)
    {
        if (isFlat() || !double.IsFinite(price)) return 0.0;
        return (price - _averagePrice) / _averagePrice * Math.Sign(_positionSize) * 100.0;
    }

    public double TotalPL(AMOrderBook book)
    {
        return ClosedPL + OpenPL(book);
    }

    
    /// <summary>
    /// Buys add and SELL or SHORT subtract; any other side adds. Size is updated before
    /// adjustPosition, which compares it with the previous size.
    /// </summary>
    public void AddFill(SideEnum side, long tradeSize, double price, long transactTime)
    {
        lock (this)
        {
            _lastTradeSize = tradeSize;
            _lastPx = price;
            _totalNumTrades++;
            _totalSharesTraded += tradeSize;
            _lastTradeTime = transactTime;
            var prevNumberOfUnits = _positionSize;

            if (side == SideEnum.SELL || side == SideEnum.SHORT)
                tradeSize = -tradeSize;
            _positionSize += tradeSize;

            adjustPosition(tradeSize, prevNumberOfUnits);
        }
    }
    
    /// <summary>
    /// Reverses a fill: a BUY is taken away by adding a negative quantity, any other side by adding
    /// it back, and the trade counters are decreased.
    /// </summary>
    private void removeFill(SideEnum side, long numUnits, double price, long transactTime)
    {
        lock (this)
        {
            _lastTradeSize = numUnits;
            _lastPx = price;
            _totalNumTrades--;
            _totalSharesTraded -= numUnits;
            _lastTradeTime = transactTime;
            var prevNumberOfUnits = _positionSize;

            if (side == SideEnum.BUY)
                numUnits = -numUnits;
            _positionSize += numUnits;
            _lastPositionChange = numUnits;

            adjustPosition(numUnits, prevNumberOfUnits);
        }
    }

    /// <summary>
    /// Example: long 100 at 10, buy 50 at 13 gives average (1000 + 650) / 150 = 11. Long 150 at 11,
    /// sell 50 at 12 books (12 - 11) * 50. Long 100 at 10, sell 150 at 12 books (12 - 10) * 100 and
    /// resets the average to 12. Booked amounts are multiplied by PointValue and CurrencyValue.
    /// </summary>
    private void adjustPosition(long numUnits, long prevNumberOfUnits)
    {
        if (_secDef == null)
            throw new Exception("No security definition initialized for this Position object!");
        
        // Same sign before and after means the position grew or shrank without crossing zero;
        // opening from flat or crossing goes to the else branch.
        if ((prevNumberOfUnits > 0 && _positionSize > 0) || (prevNumberOfUnits < 0 && _positionSize < 0))
        {
            if (Math.Abs(_positionSize) > Math.Abs(prevNumberOfUnits))
            {
                _averagePrice = (_averagePrice * prevNumberOfUnits + numUnits * _lastPx) / _positionSize;
                _lastClosedPLChange = 0;
            }
            else
            {
                _lastClosedPLChange = -((_lastPx - _averagePrice) * numUnits * _secDef.PointValue * _secDef.CurrencyValue);
                _closedPL += _lastClosedPLChange;
            }
        }
        else
        {
            // From flat, prevNumberOfUnits is 0, so nothing is booked and the average becomes the
            // fill price.
            _lastClosedPLChange = (_lastPx - _averagePrice) * prevNumberOfUnits * _secDef.PointValue * _secDef.CurrencyValue;
            _closedPL += _lastClosedPLChange;
            if (_positionSize == 0)
                _averagePrice = 0;
            else
                _averagePrice = _lastPx;

        }
    }
    
    public void AddToTotalSharesTrades(long qty)
    {
        _totalSharesTraded += qty;
    }

    /// <summary>
    /// The ExecType/OrdStatus test is read with &amp;&amp; before ||, so PARTIALLY_FILLED status
    /// alone takes the first branch. Reports that match neither fill test are reversed through
    /// removeFill. Exceptions are swallowed, which also skips the inventory notice.
    /// </summary>
    public void ProcessChange(IExecutionReport erm)
    {
        lock (this)
        {
            if (_secDef == null)
                _secDef = erm.Instrument;
            try
            {
                if (erm.ExecType == null && erm.OrdStatus == OrdStatusEnum.FILLED || erm.OrdStatus == OrdStatusEnum.PARTIALLY_FILLED)
                {
                    AddFill(erm.Side, erm.LastShares, erm.LastPx, erm.TransactTime);
                } else if (erm.ExecType == ExecTypeEnum.FILL || erm.ExecType == ExecTypeEnum.PARTIAL_FILL || erm.ExecType == ExecTypeEnum.TRADE )
                {
                    AddFill(erm.Side, erm.LastShares, erm.LastPx, erm.TransactTime);
                }
                else
                {
                    removeFill(erm.Side, erm.LastShares, erm.LastPx, erm.TransactTime);
                }
            
                _inventory?.InstrumentTraded(_secDef);
            }
            catch (Exception)
            {
                return;
            }
        }
    }
    
    /// <summary>
    /// Adjusts only size and counters, leaving average price, closed P/L and the inventory
    /// untouched; any non-BUY side is added back.
    /// </summary>
    public void UndoChange(IExecutionReport erm)
    {
        lock(this)
        {
            _totalNumTrades--;
            _totalSharesTraded -= erm.LastShares;
            if (erm.Side == SideEnum.BUY)
                _positionSize -= erm.LastShares;
            else
                _positionSize += erm.LastShares;
        }
    }
    
    public void AttachInventory(IInventory inventory)
    {
        _inventory = inventory;
    }

}
