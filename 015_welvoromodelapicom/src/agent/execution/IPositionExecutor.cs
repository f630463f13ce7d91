using System;
namespace welvoro.model.api.com.agent.execution
{
    /// <summary>
    /// Numeric values are fixed, so code that stores or compares them relies on these numbers.
    /// </summary>
    public enum ExecutionModeEnum
    {
        // How far the current position is from a longer-term target position
        Accumulating = 0, // Accumulation goals are being set and acted on
        Holding = 1, // Target may be nonzero, but is within tolerance of current position
        Distributing = 2, // Distribution goals are being set and acted on
        // Manually adjusting trajectory goals
        Flat = 3, // Attempting to reach zero and holding
        Rebalancing = 4, // Target is nonzero, so long as the position is further along the trajectory curve, the valuation will be ignored
        Updating = 5, // Any new trade details indicate that the current target should be updated to the new execution target.  Ignores valuation.
        // The names the executors set and the portfolios read
        ACCUMULATION = Accumulating, EXECUTING = Accumulating, Executing = Accumulating,
        OPTIMAL = Holding, Rest = Holding, READY_FOR_CLOSE = Holding,
        DISTRIBUTION = Distributing, CLOSING = Distributing,
        NONE = Flat, NEW = Flat, NEUTRAL = Flat,
        REBALANCING = Rebalancing,
        ADJUSTMENT = Updating
    };

	/// <summary>
	/// Drives a position toward a target over several days.
	/// </summary>
	public interface IPositionExecutor
	{
		// Are we accumulating (as bullish signs), distributing (as bearish signs), or flat (holding our current position only)
		ExecutionModeEnum CurrentMode { get; } // readonly set by: InitiatePosition() , ClosePosition() , Holding(), Rebalancing(), Updating()
		int DaysRemaining { get; } // readonly set by: InitiatePosition() , ClosePosition() , ExecuteNextDay()
		long Target { get; } // readonly set by: InitiatePosition() , ClosePosition() , ExecuteNextDay() , CheckPosition()
	

		/// <summary>
		/// Call on the day that you are setting the target position
		/// </summary>
		/// <param name="targetPosition"></param>
		/// <param name="executionDays"></param>
		/// <param name="useNormalDelay">Set to true for regular trading using a half-day expected floating window between execution events.</param>
		bool InitiatePosition(long targetPosition, int executionDays, double valuation, bool useNormalDelay = true);
		/// <summary>
		/// Sets the target to zero over executionDays.
		/// </summary>
		bool ClosePosition(int executionDays);
		/// <summary>
		/// Call once per trading day after InitiatePosition.
		/// </summary>
		bool ExecuteNextDay(double valuation, bool useNormalDelay = true);
		ExecutionModeEnum CheckPosition();
        void SetRandom(Random random);
	}

}
