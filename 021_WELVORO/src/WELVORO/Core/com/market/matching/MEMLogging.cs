/*
 * Formats order-book snapshots as comma-separated text rows and hands each row to the shared
 * VeryBasicLogger queue, tagged with the instrument and one of two entry types: top of book or
 * book depth. Both methods reuse one StringBuilder and clear it first, so one instance must not be
 * called from two threads at once.
 */
using welvoro.model;
using welvoro.model.api.com.financial.securities;
using welvoro.collections.time;
using welvoro.core.com.financial.securities;
using welvoro.logging.com.basic;

using System.Text;
using welvoro.model.com.financial.marketdata;

namespace welvoro.core.com.market.matching
{
  public class MEMLogging
  {
    /// <summary>
    /// Reused buffer: each method clears it before writing, so a row never carries text from an
    /// earlier call.
    /// </summary>
    private StringBuilder sb = new StringBuilder();
    /// <summary>
    /// Row layout is the raw nanosecond timestamp and its local-time string, then bid order count,
    /// size and price, then ask price, size and order count, so the two sides mirror each other
    /// around the spread.
    /// </summary>
    public void ProcessTOBLogger(IOrderBook book, IInstrument inst, long timestamp)
    {

      sb.Clear();

      sb.Append(timestamp).Append(",").Append(Time.NanosToLocalString(timestamp)).Append(",");

      // A missing book still produces a row, with the timestamp columns followed by empty value
      // columns, so the log keeps one row per call.
      if (book == null)
      {
        sb.Append(",,,,,");

        VeryBasicLogger.Instance.EnqueueMessage(VeryBasicLogger.VBLEntryType.MarketEngineTOB, inst, sb.ToString());

        return;
      }

      if (book.HasBid())
      {
        sb.Append(book.BestBid.NumOrders).Append(",").
        Append(book.BestBid.Size).Append(",").
        Append(book.BestBid.Price).Append(",");
      }
      else
      {
        // Empty placeholders keep the ask columns in their usual place when the book has no bid.
        sb.Append(",,,");
      }

      if (book.HasAsk())
      {
        sb.Append(book.BestAsk.Price).Append(",").
         Append(book.BestAsk.Size).Append(",").
         Append(book.BestAsk.NumOrders);
      }
      else
      {
        sb.Append(",,");
      }

      VeryBasicLogger.Instance.EnqueueMessage(VeryBasicLogger.VBLEntryType.MarketEngineTOB, inst, sb.ToString());
    }

    /// <summary>
    /// Writes every bid level as a price,size pair, then every ask level, padding each side with
    /// empty pairs.
    /// </summary>
    public void ProcessBookLogging(IOrderBook book, IInstrument inst, long timestamp)
    {

      sb.Clear();

      sb.Append(timestamp).Append(",").Append(Time.NanosToLocalString(timestamp)).Append(",");

      if (book == null)
      {
        sb.Append(",,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,");

        VeryBasicLogger.Instance.EnqueueMessage(VeryBasicLogger.VBLEntryType.MarketEngineBook, inst, sb.ToString());

        return;
      }

      if (book.HasBid())
      {
        foreach (IBookEntry e in book.Bids)
        {
          sb.Append(e.Price).Append(",").Append(e.Size).Append(",");
        }
        // Pads the bid side to ten pairs: with 3 bid levels, 7 empty pairs follow. With more than
        // ten levels the loop does not run, and the row is wider.
        for (int i = 0; i < 10 - book.Bids.Count; i++)
        {
          sb.Append(",,");
        }
      }
      else
      {
        sb.Append(",,,,,,,,,,,,,,,,,,,,");
      }

      if (book.HasAsk())
      {
        foreach (IBookEntry e in book.Asks)
        {
          sb.Append(e.Price).Append(",").Append(e.Size).Append(",");
        }
        for (int i = 0; i < 9 - book.Asks.Count; i++)
        {
          sb.Append(",,");
        }
      }
      else
      {
        sb.Append(",,,,,,,,,,,,,,,,,,");
      }

      VeryBasicLogger.Instance.EnqueueMessage(VeryBasicLogger.VBLEntryType.MarketEngineBook, inst, sb.ToString());
    }
  }
}
