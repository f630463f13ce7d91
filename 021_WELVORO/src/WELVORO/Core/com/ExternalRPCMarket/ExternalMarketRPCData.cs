/*
 * Keeps one market RPC client per simulation id in a single lazily created shared instance. A
 * client is registered once through one of the two create methods, then looked up by id, and
 * CloseConnections closes every registered client. Each method throws if an id is registered twice
 * or is looked up before it was registered.
 */
using System.Collections.Concurrent;
using welvoro.engine.com.agents.helpers;

namespace welvoro.core.com.ExternalRPCMarket;

public class ExternalMarketRPCData
{
   public static ExternalMarketRPCData Instance { get { return _instance.Value; } }

   private ExternalMarketRPCData()
   {
      _rpcClients = new Dictionary<int, IExternalMarketRPCClient>();
   }

   private Dictionary<int, IExternalMarketRPCClient> _rpcClients;
   /// <summary>
   /// Lazy builds the only instance on the first read of Instance, so the private constructor runs
   /// once.
   /// </summary>
   private static readonly Lazy<ExternalMarketRPCData> _instance = new Lazy<ExternalMarketRPCData>(() => new ExternalMarketRPCData());

   /// <summary>
   /// Connects this simulation id to a client built from a host and queue name. It returns true on
   /// success and throws ArgumentException if the id already has a client.
   /// </summary>
   public bool CreateExternalMarketRpcForSim(int simulationId,string hostName, string queueName)
   {
      var hark = new HarkRPCClient(hostName, queueName);
      var isSuccess = _rpcClients.TryAdd(simulationId, hark);
      if (!isSuccess)
         throw new ArgumentException("Already created rpc client for this Simulation Id " + simulationId);

      return true;
   }
   /// <summary>
   /// Same registration as the host overload but builds its client from the given Random. A
   /// duplicate id throws the same way.
   /// </summary>
   public bool CreateExternalMarketRpcForSim(int simulationId, Random random)
   {
      var hark = new SimulatedRCPClient(random);
      var isSuccess = _rpcClients.TryAdd(simulationId, hark);
      if (!isSuccess)
         throw new ArgumentException("Already created rpc client for this Simulation Id " + simulationId);

      return true;
   }

   /// <summary>
   /// Throws KeyNotFoundException rather than returning null when no create call was made for the
   /// id.
   /// </summary>
   public IExternalMarketRPCClient GetExternalMarketRpcForSim(int simulationId)
   {
      IExternalMarketRPCClient rpcClient;
      var valueFound = _rpcClients.TryGetValue(simulationId, out rpcClient);
      if (!valueFound)
         throw new KeyNotFoundException("No rpc client Created For Simulation Id " + simulationId);
      return rpcClient;
   }

   /// <summary>
   /// Clients stay in the map after Close, so later lookups still return the closed client.
   /// </summary>
   public void CloseConnections()
   {
      foreach (var rpcClient in _rpcClients.Values)
         rpcClient.Close();
   }
}
