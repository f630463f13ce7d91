using System;

namespace welvoro.model.api.com.agent.valuation
{
	/// <summary>
	/// Produces a daily valuation together with the scaling terms that led to it.
	/// </summary>
	public interface IValuator
	{
		/// <summary>
		/// Call on the day you want a new valuation for
		/// </summary>
		(int Horizon, double ScaledPctDiff, double VolScaler, double Valuation) DailyValuationUpdate(double price, int? horizon = null);
		/// <summary>
		/// Inject a seeded Random for reproducible runs.
		/// </summary>
		void SetRandom(Random random);
		double LastValuation { get; }
        double LastVolScaler { get; }
        double LastScaledPctDiff { get; }
        double LastPctDiff { get; }
        int LastHorizon { get; }
		(double pctDiffRaw, double pctDiffVol) CalcPctDiffs(double price);
        double LastVolatility { get; }
    }
}
