/*
 * Turns per-instrument weights and a fraction of account value into share targets. Weights are
 * redrawn at random and normalised to sum to 1. Each target is the instrument's share of the
 * invested wealth divided by the book midprice, and GetTargetPctDiff measures how far the current
 * holding is from that value.
 */
#nullable enable
using System;
using System.Collections.Generic;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.agent.portfolio;

public class RandomAllocationTargeter
{
    private AMAgentManager _manager;
    private Dictionary<IInstrument, double> _portfolioWeights;
    public double fractionOfWeathInAssets;

    public Dictionary<IInstrument, long> Target;
    public Dictionary<IInstrument, double?> TargetPrice;

    private Random? _random;
    private Random Rand => _random ??= new Random();
    
    public RandomAllocationTargeter(AMAgentManager manager, double fractionOfWeathInAssets)
    {
        _manager = manager;
        _portfolioWeights = new Dictionary<IInstrument, double>();
        Target = new Dictionary<IInstrument, long>();
        TargetPrice = new Dictionary<IInstrument, double?>();
        this.fractionOfWeathInAssets = fractionOfWeathInAssets;
    }

    public void AddInstrument(IInstrument instrument, double weight)
    {
        // TryAdd keeps the first weight when an instrument is added twice; targets start at 0 and
        // target prices start as null.
        Target.TryAdd(instrument, 0);
        _portfolioWeights.TryAdd(instrument, weight);
        TargetPrice.TryAdd(instrument, null);
    }

    /// <summary>
    /// Works backwards from the current holding to the fraction that would make it the target:
    /// 4,000 shares at mid 50, weight 0.4 and account 1,000,000 give 0.5.
    /// </summary>
    public void SetTargetPosToCurrent(IInstrument inst)
    {
        var mid = _manager.GetOrderBookForInstrument(inst).Midprice;
        fractionOfWeathInAssets =
            _manager.GetPosition(inst).PositionSize * mid /
            (_portfolioWeights[inst] * _manager.Inventory.AccountValue);
    }
    
    public void UpdateTargetForInstrument(IInstrument inst)
    {
        var mid = _manager.GetOrderBookForInstrument(inst).Midprice;

        // The cast truncates toward zero: weight 0.4 × 1,000,000 × 0.5 / mid 50 gives 4,000
        // shares.
        var targetPos = (long)(_portfolioWeights[inst] * _manager.Inventory.AccountValue * fractionOfWeathInAssets/ mid);

        Target[inst] = targetPos;
    }

    public void UpdatePortfolioWeights()
    {
        double sum = 0;
        
        foreach (var inst in _portfolioWeights.Keys)
        {
            // Each raw weight is drawn from [0.75, 1.25), so no instrument gets more than
            // 1.25/0.75 times another's raw weight.
            var var = (0.75 + 0.5 * Rand.NextDouble());
            sum += var;
            
            _portfolioWeights[inst] = var;
        }

        foreach (var inst in _portfolioWeights.Keys)
        {
            // Normalises so the weights sum to 1; for example, raw weights 0.8 and 1.2 become 0.4
            // and 0.6.
            _portfolioWeights[inst] /= sum;
        }


    }
    
    public double GetTargetPctDiff(IInstrument instrument)
    {
        var mid = _manager.GetOrderBookForInstrument(instrument).Midprice;
        var targetValue = _manager.Inventory.AccountValue * fractionOfWeathInAssets * _portfolioWeights[instrument];
        // A positive result means the holding is over target: 4,400 shares at 50 is 220,000
        // against a 200,000 target, giving 0.1.
        return (_manager.GetPosition(instrument).PositionSize * mid - targetValue) / targetValue;
    }

    public void SetRandom(Random random)
    {
        this._random = random;
    }

}
