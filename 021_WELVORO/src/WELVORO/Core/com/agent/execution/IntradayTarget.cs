/*
 * Holds one intraday position target, made of a price, a signed size, a momentum-entry flag, and
 * stop-loss and take-profit levels, plus flags that record whether the entry or an exit has fired.
 * Callers mark entry and exit; an exit zeroes the size while Direction keeps the original sign,
 * and the flags are cleared at end of day. ToString and StringHeaders give a CSV row and header
 * with matching columns.
 */
using System;
using System.Linq;
using System.Text;

namespace welvoro.core.com.agent.execution
{
    public class IntradayTarget
    {
        /// <summary>
        /// Wait for a good price (basically what a order book thinks of this level of liquidity)
        /// </summary>
        public double TargetPrice { get; private set; }
        public long TargetSize { get; private set; }
        public bool MomentumEntry { get; private set; }
        public double StopLoss { get; private set; }
        public double TakeProfit { get; private set; }
        /// <summary>
        /// Decouple sign from size to allow the executor to decide whether to go long
        /// </summary>
        public int Direction { get; private set; }
        public bool EntryTriggered { get; private set; }
        public bool StopLossTiggered { get; private set; }
        public bool TakeProfitTriggered { get; private set; }

        public IntradayTarget(double targetPrice, long targetSize, bool momentumEntry, double stopLoss, double takeProfit)
        {
            TargetPrice = targetPrice;
            TargetSize = targetSize;
            MomentumEntry = momentumEntry;
            StopLoss = stopLoss;
            TakeProfit = takeProfit;

            StopLossTiggered = false;
            TakeProfitTriggered = false;
            EntryTriggered = false;

            // A zero size gives a direction of 0. Direction is set only here, so it survives
            // TriggerExit zeroing the size.
            Direction = Math.Sign(targetSize);
        }

        public void TriggerEntry()
        {
            EntryTriggered = true;
        }

        public void TriggerExit(bool isTakeProfit)
        {
            if (isTakeProfit)
            {
                TakeProfitTriggered = true;
            }
            else
            {
                StopLossTiggered = true;
            }
            // Either exit drops the size to 0, and ResetTriggersOnEOD does not restore it.
            TargetSize = 0;
        }

        /// <summary>
        /// Clears all three flags only; the size and levels keep their values.
        /// </summary>
        public void ResetTriggersOnEOD()
        {
            EntryTriggered = false;
            TakeProfitTriggered = false;
            StopLossTiggered = false;
        }

        /// <summary>
        /// Columns follow StringHeaders in the same order; the trigger flags are not written.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Direction).Append(",").Append(TargetPrice).Append(",").Append(TargetSize).Append(",").Append(MomentumEntry)
              .Append(",").Append(StopLoss).Append(",").Append(TakeProfit);
            return sb.ToString();
        }

        public static String StringHeaders()
        {
            return "Direction,TargetPrice,TargetSize,MomentumEntry,StopLoss,TakeProfit";
        }
    }
}
