using welvoro.core.com.agent.portfolio;
using welvoro.model.api.com.agent.execution;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.agent.execution
{
    /// <summary>
    /// Handles the execution of positions
    /// </summary>
    public class PositionAllocator
    {
        // PositionExecutor can use either normal delay range or intraday delay range. This is required to deal with intraday idiosyncracies where we need to place orders in quicker succession to achieve execution.
        static (int, int) normalDelayRange = (1, 120);  
        static (int, int) intradayDelayRange = (1, 10);

        InstrumentAllocator _instAllocator;
        AMPosition _position;

        /// <summary>
        /// Execution that will be performed for the purposes of accumulating a position
        /// </summary>
        ExecutionAlgoEnum[] _accumulationAlgo;

        /// <summary>
        /// Execution that will be performed for the purposes of distributing a position
        /// </summary>
        ExecutionAlgoEnum[] _distributionAlgo;

        Random _random;

        /// <summary>
        /// The current execution mode
        /// </summary>
        public ExecutionModeEnum CurrentMode { get;  private set; }

        /// <summary>
        /// Specifies the number of days remaining for this allocation
        /// </summary>
        public int DaysRemaining { get; private set; }

        /// <summary>
        /// The target deviation we send to the instrument allocator
        /// </summary>
        public double AllocationFraction { get;  set; }

        /// <summary>
        /// The tarrget threshold for being under allocation. If we think the portfolio manager is under target, we want him to be over his threshold by this amount.
        /// </summary>
        public double AllocationThresholdPct { get; set; } 

        /// <summary>
        /// The target position we are working towards with the allocation
        /// </summary>
        public long Target { get; set; }


        private Random Rand { get { return _random ?? (_random = new Random()); } }

        /// <summary>
        /// Today's share of the gap, rounded toward zero. For example, (1,000 − 100) / 4 = 225.
        /// DaysRemaining of 0 is treated as 1.
        /// </summary>
        private long ExecToday { get { return (Target - _position.PositionSize) / Math.Max(1, DaysRemaining); } }


        IInstrument _instrument;
        RandomAllocationTargeter _targeter;
        public PositionAllocator(InstrumentAllocator instAllocator, AMPosition position,  IInstrument instrument, RandomAllocationTargeter targeter, double allocationThresholdPct , ExecutionAlgoEnum[] accumulationAlgo, ExecutionAlgoEnum[] distributionAlgo=null)
        {
            AllocationThresholdPct = allocationThresholdPct;
            _position = position;
            _instrument = instrument;
            _targeter = targeter;
            _instAllocator = instAllocator;
            _accumulationAlgo = accumulationAlgo;
            _distributionAlgo = distributionAlgo == null ? accumulationAlgo : distributionAlgo;

            CurrentMode = ExecutionModeEnum.OPTIMAL;
        }

        /// <summary>
        /// Begins a new allocation of the position
        /// </summary>
        /// <param name="targetPosition">The target position to work towards</param>
        /// <param name="executionDays">The number of days to execute the start</param>
        private bool InitiatePosition(long targetPosition, int executionDays, bool useNormalDelay = true)
        {
            // Zero days would leave nothing to plan, so the request is refused and state is not
            // changed.
            if (executionDays == 0)
            {
                return false;
            }
            Target = targetPosition;
            DaysRemaining = executionDays;

            ExecuteNextDay(useNormalDelay);

            return true;
        }

        /// <summary>
        /// Begins the rebalancing process which works to close a position in order not to under/over perform a benchmark.
        /// </summary>
        /// <param name="targetPosition">The target position to work towards</param>
        /// <param name="executionDays">The number of days to execute the start</param>
        public bool RebalancePosition(long targetPosition, int executionDays, bool useNormalDelay=true)
        {
            CurrentMode = ExecutionModeEnum.REBALANCING;
            return InitiatePosition(targetPosition, executionDays, useNormalDelay);
        }
        public bool UpdatePosition(long targetPosition, int executionDays)
        {
            CurrentMode = ExecutionModeEnum.ADJUSTMENT;
            // Adjustments always use the intraday delay range and the distribution algorithms.
            return InitiatePosition(targetPosition, executionDays, false);
        }

        /// <summary>
        /// Increment the target for the next day or close out.
        /// </summary>
        /// <returns>True if we can execute the next day, false otherwise</returns>
        public bool ExecuteNextDay(bool useNormalDelay = true)
        {
            // end the allocation if we have no days remaining
            if (DaysRemaining == 0)
            {
                CurrentMode = ExecutionModeEnum.OPTIMAL;
                return false;
            }

            // Drawn first in any case, so every call uses the same number of random draws before
            // the intraday choice may replace it.
            var algo = _accumulationAlgo[Rand.Next(_accumulationAlgo.Length)];

            if(!useNormalDelay)
            {
                algo = _distributionAlgo[Rand.Next(_distributionAlgo.Length)];
            }

            // adjust the instrument allocator delay range to the correct values based on current mode.
            if (useNormalDelay)
            {
                _instAllocator.DelayRange = normalDelayRange;
            } else
            {
                _instAllocator.DelayRange = intradayDelayRange;
            }

            // Initate the instrument allocation
            // note at this point we have not decremented our days requirements. These are used within the allocator for its plans.
            _instAllocator.InitiateAllocation(algo, ExecToday, AllocationFraction, AllocationThresholdPct, this.DaysRemaining);

            // update the state to reflect one less day
            DaysRemaining--;

            // returns succes
            return true;
        }

    
        public ExecutionModeEnum CheckPosition()
        {


            // Rebalancing is never ended here. Other modes switch between OPTIMAL and ADJUSTMENT
            // depending on whether the target percentage gap is within the threshold.
            if (CurrentMode != ExecutionModeEnum.REBALANCING)
            {

                if (Math.Abs(_targeter.GetTargetPctDiff(_instrument)) <= AllocationThresholdPct)
                {
                    CurrentMode = ExecutionModeEnum.OPTIMAL; // End it. It get turned on in the scheduleAllocation if there's a target to execute

                }
                else
                {
                    CurrentMode = ExecutionModeEnum.ADJUSTMENT; // Turn on if it wasn't because of rebalancing
                }
            }

            return CurrentMode;
        }

        public void SetRandom(Random random)
        {
            _random = random;
        }

    }
}
