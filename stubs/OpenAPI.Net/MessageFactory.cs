// Stands in for the cTrader Open API client package (OpenAPI.Net): reads the payload of an envelope
// as the message that its payload type names.
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace OpenAPI.Net.Helpers;

public static class MessageFactory
{
    // Each payload message carries its own type as the default of its payloadType field.
    private static readonly Dictionary<uint, MessageParser> Parsers = OpenApiMessagesReflection.Descriptor.MessageTypes
        .Select(descriptor => (descriptor, field: descriptor.FindFieldByName("payloadType")))
        .Where(entry => entry.field is not null)
        .ToDictionary(
            entry => Convert.ToUInt32(entry.field.Accessor.GetValue(entry.descriptor.Parser.ParseFrom(ByteString.Empty))),
            entry => entry.descriptor.Parser);

    public static IMessage GetMessage(ProtoMessage message) => Parsers[message.PayloadType].ParseFrom(message.Payload);
}
