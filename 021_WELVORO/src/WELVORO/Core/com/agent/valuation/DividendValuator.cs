/*
 * Values an instrument as its next dividend, read from external daily data, times a random
 * price-to-dividend multiple, then adds Gaussian noise to the implied percent gap. The multiple
 * and a countdown horizon are redrawn together whenever the horizon reaches zero, so one multiple
 * holds for several days. Volatility and a range-based scaler are taken from the daily bars and
 * stored for callers that size positions and scale signals.
 */
using System;
using System.Runtime.CompilerServices;
using welvoro.collections.buffers;
using welvoro.collections.utils;
using welvoro.engine.com.agents.helpers;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.valuation;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.agent.valuation
{
    public class DividendValuator : IValuator
    {
        private double _DEFAULT_VOL;
        
        private IInstrument _inst;
        private AMAgentManager _manager;
        private OHLCVStream _dailyBars;
        private (int,int) _forecastRange;
        private Random _random;
        private double _priceToDividend;
        private (double, double) _dividendToPriceRange;
        /// <summary>
        /// Falls back to an unseeded Random only when SetRandom has not been called.
        /// </summary>
        private Random Rand { get { return _random ?? (_random = new Random()); } }
        private double _valuationStd;


      
        public double LastValuation { get; private set; }
        public double LastScaledPctDiff { get; private set; }
        public double LastPctDiff { get; private set; }
        public int LastHorizon { get; private set; }
        public double LastVolatility { get; private set; }
        public double LastVolScaler { get; private set; } = 1;
        public double PriceToDividend { get { return _priceToDividend; } }

        private double _dividend;
        public double Dividend { get { return _dividend; } }
        /// <summary>
        /// Draws uniformly between the two bounds. Every read draws again, which is why it is read
        /// only when the horizon resets.
        /// </summary>
        private double NextPriceToDividend { get { return _dividendToPriceRange.Item1 + Rand.NextDouble() * (_dividendToPriceRange.Item2 - _dividendToPriceRange.Item1); } }

        private IExternalMarketRPCClient _externalMarket;

        public OHLCVStream DailyBars { get { return _dailyBars; } }

        public DividendValuator(IInstrument inst, AMAgentManager manager, OHLCVStream dailyBars,  
            (int, int) forecastRange, double defaultVol, IExternalMarketRPCClient externalMarket, double valuationStd,
            (double, double) dividendToPriceRange)
        {
            _inst = inst;
            _manager = manager;
            _dailyBars = dailyBars;
            
            _forecastRange = forecastRange;
            _DEFAULT_VOL = defaultVol;

            LastHorizon = 0;
            LastVolatility = 1;

            _externalMarket = externalMarket;

            _valuationStd = valuationStd;

            _dividendToPriceRange = dividendToPriceRange;
        }

       

        /// <summary>
        /// Volatility uses price times the default when fewer than three closes exist. Otherwise it
        /// comes from close-to-close returns and is floored at price times the default.
        /// </summary>
        public (int,double,double,double) DailyValuationUpdate(double price, int? horizon = null, int dayNumber = 0)
        {
            var curPos = _manager.GetPosition(_inst);
            double trueVol = (_dailyBars.Closes.getLength()<3) ? price*_DEFAULT_VOL : _dailyBars.CloseCloseReturns.getStdDev();
            if (trueVol / price < _DEFAULT_VOL)
            {
                trueVol = price * _DEFAULT_VOL;
            }
            LastVolatility = trueVol;
            if (_dailyBars.Closes.getLength() > 2)
            {
                // Above 1 when the last bar's range exceeds the mean range; it stays at 1 until
                // more than two closes exist.
                LastVolScaler = _dailyBars.Ranges.getLastT() / _dailyBars.Ranges.getMean();
            }
            
            if (LastHorizon <= 0)
            {
                _priceToDividend = NextPriceToDividend;
                // The horizon drops by one on each call, so a horizon of 5 keeps the same multiple
                // for five updates.
                LastHorizon = horizon ?? Rand.Next(_forecastRange.Item1, _forecastRange.Item2);
            }
            _dividend = _externalMarket.Data[dayNumber]["NextDividend"];
            // Example: a dividend of 2 and a multiple of 25 give a fair value of 50, so at price
            // 40 this is 0.25.
            double pctDiff_init = (_dividend*_priceToDividend - price)/price;
            

            double pctDiff= 1 + pctDiff_init + RandomUtils.BoxMullerGaussian(Rand)*_valuationStd;

            // With zero noise the valuation equals dividend times multiple; each unit of noise
            // moves it by valuationStd times price.
            LastValuation = price* pctDiff;
            LastHorizon--;
            (double abs1,double valScaled) = CalcPctDiffs(price);
            LastPctDiff = abs1;
            LastScaledPctDiff = valScaled;
            return (LastHorizon, LastValuation, LastPctDiff, LastScaledPctDiff);

        }

        public (int, double, double, double) DailyValuationUpdate(double price, int? horizon = null)
        {
            throw new NotSupportedException("Dividend valuation needs a day number.");
        }

        /// <summary>
        /// pctDiff is relative: price 100 with pctDiff 0.05 gives a valuation of 105.
        /// </summary>
        public void SetValuation(double price, double pctDiff, int forecastHorizon)
        {
            LastValuation = price * pctDiff+price;
            (double abs1, double valScaled) = CalcPctDiffs(price);
            LastPctDiff = abs1;
            LastScaledPctDiff = valScaled;
            LastHorizon = forecastHorizon;
                
        }
        /// <summary>
        /// Returns the raw relative gap and the same gap times LastVolScaler; a valuation below
        /// price makes both negative.
        /// </summary>
        public (double,double) CalcPctDiffs(double price)
        {
            return ((LastValuation - price) / price, LastVolScaler*((LastValuation - price) / price));
        }

        public void SetRandom(Random random)
        {
            _random = random;
        }
    }
}
