namespace welvoro.model.api.com.agent.execution
{
    /// <summary>
    /// Participation target as a share of expected daily volume. The enum names do not match the
    /// percentages given in their comments.
    /// </summary>
    public enum ExecutionAlgoEnum
    {
        VWAP_P01        = 0,    //   0.1% an instrument's expected day volume
        VWAP_P025       = 1,    //  0.25% an instrument's expected day volume
        VWAP_P5         = 2,    //   0.5% an instrument's expected day volume
        VWAP_P10        = 3,    //  1.0% an instrument's expected day volume
        VWAP_P20        = 4,    //  2.0% an instrument's expected day volume
        VWAP_P100       = 5,    // 10.0% an instrument's expected day volume
        No_Rush         = 6,    // Like a more patient 10%, the double delay is used (50x <-> 350x, mean 200x)
        // The palette the executors run, by participation
        Aggressive, Defensive, Passive, VeryPassive, VeryPassive2, Still, None,
        PASSIVE = Passive, VWAP_PASSIVE = Passive
    };

	/// <summary>
	/// Runs an execution or allocation for a single instrument.
	/// </summary>
	public interface IInstrumentExecutor
	{
		(int Min, int Max) DelayRange { get; set; }
		/// <summary>
		/// Average daily volume used to size participation.
		/// </summary>
		double ADV { get; }

		void InitiateExecution(ExecutionAlgoEnum algoType, long targetSize, double valuation);
		void InitiateAllocation(ExecutionAlgoEnum algoType, long targetSize, int daysRemaining);
	}
}
