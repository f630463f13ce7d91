/*
 * Contract mapping a host, port and delay to a connection object.
 */
using System.Collections.Concurrent;

namespace App.Trading;

internal interface IScheduler
{
   ICTraderConnection Schedule(string host, int port, TimeSpan delay);
}
