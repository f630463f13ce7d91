/*
 * Generates day entries locally instead of over a queue, so Close and StartListening do nothing.
 * HasDataForDay creates and stores the entry for any day that lacks one and always returns true.
 */
using welvoro.collections.utils;
using welvoro.engine.com.agents.helpers;

namespace welvoro.core.com.ExternalRPCMarket;

public class SimulatedRCPClient : IExternalMarketRPCClient
{
    Random _random = new Random();
    double _dividend = 0.0819;
    double _dividendGrowthRate = 1.000628;
    double _dividendStd = 0.011988;

    private int _daysToDividend = 0;
    private int _daysToNextDividend = 0;
    public bool EndSim { get; }
    public Dictionary<int, Dictionary<string, object>> Data { get; set; } = new();
    

    public SimulatedRCPClient(Random random)
    {
        _random = random;
        
    }

    public void Close()
    {
        
    }

    public void StartListening()
    {
        
    }

    public bool HasDataForDay(int dayNumber)
    {
        if (Data.ContainsKey(dayNumber))
        {
            return true;
        }
        
        // _daysToDividend stays 0, so the countdown returns to 0 after each call. Every new day
        // after day 0 therefore compounds the dividend, for example 0.0819 × (1.000628 + g ×
        // 0.011988).
        if(dayNumber > 0 && _daysToNextDividend == 0)
        {
            _dividend =  _dividend * (_dividendGrowthRate + RandomUtils.BoxMullerGaussian(_random) * _dividendStd);
        }
        var day = new Dictionary<string, object>()
        {
            { "BuyTarget", dayNumber < 20 ?  0 : _random.Next(0,10000) },
            { "SellTarget", dayNumber < 20 ? 0 : (-1 * _random.Next(0,10000)) },
            { "ClosingPrice", 0 },
            { "NextDividend", _dividend },
            { "DaysToNextDividend", _daysToNextDividend}
        };
        _daysToNextDividend--;
        if (_daysToNextDividend < 0)
        {
            _daysToNextDividend = _daysToDividend;
        }
        Data.Add(dayNumber, day);
        return true;
    }
}
