/*
 * Serialises one named TWS request and sends it on the open socket. The method checks disposal and
 * the connection, picks the writer for the operation name and checks the argument count. It then
 * converts the loose arguments to the types that writer takes and sends the finished message as
 * one frame under the send lock.
 */
namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsSocketTransport
{
    /// <summary>
    /// Sends one client request. The operation names are those the reflection transport calls on
    /// the TWS API client, and each is framed by its writer; an operation without a writer throws
    /// NotSupportedException before anything is sent.
    /// </summary>
    public void Invoke(string method, params object[] arguments)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // The stream is read once, so the check and the final write use the same instance even if
        // the field changes meanwhile.
        var current = stream;
        if (current is null || !connectionActive) throw new IOException("Interactive Brokers is not connected.");
        // The whole message is built in memory first, so a conversion or argument-count failure
        // puts nothing on the wire.
        var writer = new MessageWriter();
        switch (method)
        {
            // Argument 0 is the request id in every case. Contract, execution-filter, order and
            // cancel requests also pass the server version so their writers can choose which
            // fields to send.
            case "reqContractDetails":
                ValidateArgumentCount(method, arguments, 2);
                WriteContractFields(writer, ConvertToInt(arguments[0]), arguments[1], serverVersion);
                break;
            case "reqExecutions":
                ValidateArgumentCount(method, arguments, 2);
                WriteScanFilter(writer, ConvertToInt(arguments[0]), arguments[1], serverVersion);
                break;
            case "reqMktData":
                ValidateArgumentCount(method, arguments, 6);
                WriteMarketDataRequest(writer, ConvertToInt(arguments[0]), arguments[1], ToInvariantString(arguments[2]),
                    ConvertToBool(arguments[3]), ConvertToBool(arguments[4]), arguments[5]);
                break;
            case "reqHistoricalData":
                ValidateArgumentCount(method, arguments, 10);
                WriteHistoricalDataRequest(writer, ConvertToInt(arguments[0]), arguments[1], ToInvariantString(arguments[2]),
                    ToInvariantString(arguments[3]), ToInvariantString(arguments[4]), ToInvariantString(arguments[5]),
                    ConvertToBool(arguments[6]), ConvertToInt(arguments[7]), ConvertToBool(arguments[8]), arguments[9]);
                break;
            case "reqTickByTickData":
                ValidateArgumentCount(method, arguments, 5);
                WriteSimpleRequestWithFlag(writer, ConvertToInt(arguments[0]), arguments[1], ToInvariantString(arguments[2]),
                    ConvertToInt(arguments[3]), ConvertToBool(arguments[4]));
                break;
            case "placeOrder":
                ValidateArgumentCount(method, arguments, 3);
                WriteOrder(writer, ConvertToInt(arguments[0]), arguments[1], arguments[2], serverVersion);
                break;
            case "cancelOrder":
                ValidateArgumentCount(method, arguments, 2);
                WriteOrderCancel(writer, ConvertToInt(arguments[0]), arguments[1], serverVersion);
                break;
            default:
                throw new NotSupportedException($"The TWS socket transport has no writer for {method}.");
        }

        // The lock stops frames from concurrent callers from interleaving. Building happens
        // outside it, so the lock is held only for the write.
        lock (sendLock)
        {
            WriteFrame(current, writer.ToBytes());
        }
    }
}
