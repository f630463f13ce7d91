using Google.Protobuf;

namespace App.Trading
{
    /// <summary>
    /// A live connection to the cTrader Open API: sends payloads, exposes the
    /// inbound message stream and reports transport errors.
    /// </summary>
    internal interface ICTraderConnection : IDisposable
    {
        Task ConnectAsync(CancellationToken cancellationToken);

        IObservable<TMessage> ObserveMessages<TMessage>() where TMessage : class;

        Task SendAsync(IMessage message, ProtoOAPayloadType payloadType, string clientMessageId);

        /// <summary>
        /// These default members apply when an implementation does not override them: it reports
        /// always connected, ignores error handlers, has no inbound time and no on-connect
        /// application authentication.
        /// </summary>
        bool IsConnected => true;

        void SubscribeErrors(Action<Exception> handler)
        {
        }

        void UnsubscribeErrors(Action<Exception> handler)
        {
        }

        DateTime? LastInboundUtc => null;

        bool ApplicationAuthenticatedOnConnect => false;
    }
}
