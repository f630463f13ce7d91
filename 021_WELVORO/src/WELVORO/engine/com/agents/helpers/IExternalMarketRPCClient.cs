/*
 * Client contract for external market data: start and stop listening, keyed data, per-day
 * availability and an end-of-simulation flag.
 */
namespace welvoro.engine.com.agents.helpers
{
    public interface IExternalMarketRPCClient
    {
        public void Close();
        public void StartListening();

        public Dictionary<int, Dictionary<string, dynamic>> Data { get; set; }


        public bool EndSim { get; }
        public bool HasDataForDay(int dayNumber);

    }

}
