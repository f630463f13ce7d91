/*
 * Drives the cTrader connection against a loopback TcpListener playing the server. ReadFrameAsync
 * and WriteFrameAsync speak the server side of the wire format: a four-byte big-endian length
 * followed by a serialized ProtoMessage whose Payload holds the inner message. ConnectAsync hands
 * each test a connected pair. The first test checks an outgoing request's framing and an incoming
 * event's routing to a typed subscription; the second checks that a closed peer ends the message
 * stream and the connection.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using ConnectionFactories;
using Google.Protobuf;
using OpenAPI.Net;
using Xunit;

namespace WELVORO.Tests.CTrader;

/// <summary>
/// The TCP transport that CTraderClient sends every request through, against a peer on
/// 127.0.0.1 that speaks the length-prefixed ProtoMessage framing.
/// </summary>
public class CTraderTransportTests
{
    [Fact]
    public async Task FramesAnOrderRequestAndRoutesTheExecutionEventItAnswers()
    {
        var (connection, peer) = await ConnectAsync();
        using (connection)
        using (peer)
        {
            var stream = peer.GetStream();
            var executed = new TaskCompletionSource<ProtoOAExecutionEvent>();
            // Subscribing before the send means the reply cannot arrive unobserved, and
            // TrySetResult keeps a second matching event from throwing.
            using var subscription = connection.ObserveMessages<ProtoOAExecutionEvent>().Subscribe(e => executed.TrySetResult(e));

            await connection.SendAsync(new ProtoOANewOrderReq { CtidTraderAccountId = 7, SymbolId = 3, Volume = 100000 }, ProtoOAPayloadType.ProtoOaNewOrderReq, "order-1");
            // The peer sees the request as one frame: payload type and client message id sit on
            // the envelope, and the order itself is nested in Payload.
            var request = await ReadFrameAsync(stream);
            Assert.Equal((uint)ProtoOAPayloadType.ProtoOaNewOrderReq, request.PayloadType);
            Assert.Equal("order-1", request.ClientMsgId);
            Assert.Equal(3, ProtoOANewOrderReq.Parser.ParseFrom(request.Payload).SymbolId);

            var fill = new ProtoOAExecutionEvent { CtidTraderAccountId = 7, ExecutionType = ProtoOAExecutionType.OrderFilled, Order = new ProtoOAOrder { OrderId = 42 } };
            await WriteFrameAsync(stream, new ProtoMessage { PayloadType = (uint)ProtoOAPayloadType.ProtoOaExecutionEvent, ClientMsgId = "order-1", Payload = fill.ToByteString() });
            // The ten-second bound turns an event that is never routed into a timeout failure
            // instead of a hung test.
            var received = await executed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(42, received.Order.OrderId);
            Assert.Equal(ProtoOAExecutionType.OrderFilled, received.ExecutionType);
        }
    }

    [Fact]
    public async Task APeerThatClosesEndsTheMessageStreamAndTheConnection()
    {
        var (connection, peer) = await ConnectAsync();
        using (connection)
        {
            var ended = new TaskCompletionSource();
            // Both the error and the completion callbacks finish the wait, so the test holds
            // whichever way the connection ends the stream on a closed socket.
            using var subscription = connection.ObserveMessages<ProtoMessage>().Subscribe(_ => { }, _ => ended.TrySetResult(), () => ended.TrySetResult());
            Assert.True(connection.IsConnected);

            peer.Dispose();
            await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(connection.IsConnected);
        }
    }

    private static async Task<(App.Trading.ICTraderConnection Connection, TcpClient Peer)> ConnectAsync()
    {
        // Port 0 lets the operating system choose a free port, which is read back from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var connection = new PlainConnectionFactory().Schedule("127.0.0.1", port, TimeSpan.FromSeconds(10));
            // The accept is started before the connect is awaited and collected after it, so the
            // returned peer is the server end of this connection.
            var accepting = listener.AcceptTcpClientAsync();
            await connection.ConnectAsync(CancellationToken.None);
            return (connection, await accepting);
        }
        finally
        {
            // Stop closes only the listening socket; the accepted peer stays open for the test.
            listener.Stop();
        }
    }

    private static async Task<ProtoMessage> ReadFrameAsync(NetworkStream stream)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header);
        // The header gives the body length, e.g. bytes 00 00 01 2C announce a 300-byte body;
        // ReadExactlyAsync throws if the stream ends before that many bytes arrive.
        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        await stream.ReadExactlyAsync(body);
        return ProtoMessage.Parser.ParseFrom(body);
    }

    private static async Task WriteFrameAsync(NetworkStream stream, ProtoMessage message)
    {
        var body = message.ToByteArray();
        var header = new byte[4];
        // The length is written big-endian ahead of the body, the same layout ReadFrameAsync
        // expects, so the connection can split the stream into messages.
        BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
        await stream.WriteAsync(header);
        await stream.WriteAsync(body);
    }
}
