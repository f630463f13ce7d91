namespace WELVORO.CTrader.Api
{
    /// <summary>
    /// The socket transport dropped and its reconnect loop has stopped — the
    /// <see cref="ProtoOpenClient.ConnectionLost"/> state. Surfaced out of an
    /// in-flight Send so its caller fails over to its reconnect-and-retry path
    /// instead of spinning the socket's four-minute silence watchdog (which used
    /// to pin the connect/balance threads and trip cTrader's concurrent-request
    /// limit against an endpoint that was already coming back, so the new socket
    /// was shut down before it could be established).
    ///
    /// <c>ReconnectFailed</c> is true only when the dead socket already finished
    /// its reconnect loop and reported its reconnect callback as failed — i.e.
    /// recovery was already exhausted before this caller touched the socket.
    /// Callers then skip their own <c>RecoverConnectionAsync</c>: doing so (or a
    /// caller-side reconnect+retry) would just burn a second full recovery
    /// ladder before falling back, which is how the connect path wrung out
    /// ~4 Google DNS probes + ~15 zero-network open-api.ctrader.com logins.
    /// </summary>
    public sealed class CTraderTransportDisconnectedException : System.IO.IOException
    {
        private readonly bool _reconnectFailed;

        public CTraderTransportDisconnectedException(string message) : base(message) { }
        public CTraderTransportDisconnectedException(string message, System.Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Only this overload can set ReconnectFailed; the other two leave it false, meaning
        /// recovery may still be attempted.
        /// </summary>
        public CTraderTransportDisconnectedException(string message, System.Exception innerException, bool reconnectFailed) : base(message, innerException)
        {
            _reconnectFailed = reconnectFailed;
        }

        /// <summary>
        /// Because the type derives from IOException, existing IOException handlers also catch it;
        /// check this flag before starting another recovery.
        /// </summary>
        public bool ReconnectFailed => _reconnectFailed;
    }
}
