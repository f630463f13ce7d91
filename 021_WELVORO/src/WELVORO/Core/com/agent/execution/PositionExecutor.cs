using welvoro.model.api.com.agent.execution;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.agent.execution
{
    /// <summary>
    /// Handles the execution of positions
    /// </summary>
    public class PositionExecutor : IPositionExecutor
    {

        // PositionExecutor can use either normal delay range or intraday delay range. This is required to deal with intraday idiosyncracies where we need to place orders in quicker succession to achieve execution.
        static (int, int) normalDelayRange = (1, 300);  
        static (int, int) intradayDelayRange = (1, 10);

        IInstrumentExecutor _instExecutor;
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
        /// The target position we are working towards with the allocation
        /// </summary>
        public long Target { get; set; }


        private Random Rand { get { return _random ?? (_random = new Random()); } }

        /// <summary>
        /// The same even split as in the allocator, using integer division.
        /// </summary>
        private long ExecToday { get { return (Target - _position.PositionSize) / Math.Max(1, DaysRemaining); } }


        public PositionExecutor(IInstrumentExecutor instExecutor, AMPosition position, ExecutionAlgoEnum[] accumulationAlgo, ExecutionAlgoEnum[] distributionAlgo=null)
        {
            _position = position;
            _instExecutor = instExecutor;
            _accumulationAlgo = accumulationAlgo;
            _distributionAlgo = distributionAlgo == null ? accumulationAlgo : distributionAlgo;

            CurrentMode = ExecutionModeEnum.NONE;
        }

        /// <summary>
        /// Begins a new accumulation of the position
        /// </summary>
        /// <param name="targetPosition">The target position to work towards</param>
        /// <param name="executionDays">The number of days to execute the start</param>
        public bool InitiatePosition(long targetPosition, int executionDays, double valuation, bool useNormalDelay=true)
        {
            if (executionDays == 0)
            {
                return false;
            }
            CurrentMode = ExecutionModeEnum.ACCUMULATION;
            Target = targetPosition;
            DaysRemaining = executionDays;

            ExecuteNextDay(valuation, useNormalDelay);

            return true;
        }

        /// <summary>
        /// Begins the closure of the position
        /// </summary>
        /// <param name="executionDays">The number of days to execute the closure</param>
        public bool ClosePosition(int executionDays)
        {
            if(executionDays == 0)
            {
                return false;
            }
            
            CurrentMode = ExecutionModeEnum.DISTRIBUTION;
            Target = 0;
            DaysRemaining = executionDays;

            // NaN turns off the valuation stop when distributing.
            ExecuteNextDay(double.NaN);

            return true;
        }

        /// <summary>
        /// Increment the target for the next day or close out.
        /// </summary>
        /// <returns>True if we can execute the next day, false otherwise</returns>
        public bool ExecuteNextDay(double valuation, bool useNormalDelay=true)
        {
            // end the position if we have no days remaining
            if(DaysRemaining == 0 && CurrentMode != ExecutionModeEnum.DISTRIBUTION)
            {
                return false;
            }

            var executionAlgo = (CurrentMode == ExecutionModeEnum.ACCUMULATION) ? _accumulationAlgo[Rand.Next(_accumulationAlgo.Length)] : _distributionAlgo[Rand.Next(_distributionAlgo.Length)];

            // adjust the instrument alloator delay range to the correct values based on current mode.
            if (useNormalDelay)
            {
                _instExecutor.DelayRange = normalDelayRange;
            }
            else
            {
                _instExecutor.DelayRange = intradayDelayRange;
            }

            _instExecutor.InitiateExecution(executionAlgo, ExecToday, valuation);

            // update the state to reflect one less day
            DaysRemaining--;

            // returns succes
            return true;
        }

        public ExecutionModeEnum CheckPosition()
        {
            if(CurrentMode == ExecutionModeEnum.ACCUMULATION)
            {
                // An exact match is required, so an overshoot keeps accumulation running.
                if(_position.PositionSize == Target)
                {
                    CurrentMode = ExecutionModeEnum.OPTIMAL; // End it. It get turned on in the accumulation if there's a target to accumulate
                }
            } else if(CurrentMode == ExecutionModeEnum.DISTRIBUTION)
            {
                if(_position.isFlat())
                {
                    CurrentMode = ExecutionModeEnum.NONE; // End it. It get turned on in the closePosition.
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
