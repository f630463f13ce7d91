/*
 * Registers one GET endpoint that returns a relay monitor snapshot as JSON. It combines the
 * relay's metrics and client list with the monitor service's connected-client count. When a shared
 * secret is configured, a request header must match it.
 */
namespace WELVORO.BrokerManager.Services;

using System.Security.Cryptography;
using System.Text;
using WELVORO.BrokerManager.Serialization;

public static class RelayMonitorRestEndpoints
{
    public static void MapRelayMonitorRestEndpoints(this WebApplication app, string sharedSecret)
    {
        app.MapGet(hd.jz.cf(), (HttpContext context, BrokerRelayService relay, RelayMonitorService monitor) =>
            {
                // A blank or whitespace-only secret skips the check entirely.
                if (!string.IsNullOrWhiteSpace(sharedSecret))
                {
                    // A missing header becomes an empty string, which never matches the trimmed
                    // non-blank secret; only the secret is trimmed, so header whitespace causes a
                    // mismatch.
                    var supplied = Encoding.UTF8.GetBytes(context.Request.Headers[hd.jz.y()].ToString());
                    var expected = Encoding.UTF8.GetBytes(sharedSecret.Trim());
                    // FixedTimeEquals returns false for unequal lengths and otherwise compares
                    // every byte without stopping early.
                    if (!CryptographicOperations.FixedTimeEquals(supplied, expected))
                    {
                        return Results.Unauthorized();
                    }
                }

                // ConnectedMonitorClients is taken from the monitor service, so the relay's
                // snapshot is copied with that field replaced.
                return Results.Json(new RelayMonitorEventMessage
                {
                    EventType = hd.jz.HH(),
                    Metrics = relay.GetMonitorMetricsSnapshot() with
                    {
                        ConnectedMonitorClients = monitor.ConnectedMonitorClients
                    },
                    Clients = relay.GetMonitorClientsSnapshot()
                }, BrokerManagerJsonSerializerContext.Default.RelayMonitorEventMessage);
            })
            .WithName(hd.jz.cG())
            .WithTags(hd.jz.cg())
            .WithSummary(hd.jz.cH())
            .Produces<RelayMonitorEventMessage>()
            .Produces(StatusCodes.Status401Unauthorized);
    }
}
