/*
 * Builds Discord message payloads for notifications. The text goes in content, an optional chart
 * attachment section is added, and reply codes become button rows. BuildEmbedPayload calls
 * BuildActionRows only when there are replies. Both throw before returning if a reply limit is
 * exceeded.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Validation;

namespace WELVORO.Api.Services.Notifications;

public sealed partial class DiscordBotClient
{
    private IHttpClientFactory httpClientFactory;
    private NotificationRuntimeStatus runtimeStatus;

    public const string HttpClientName = "notification-discord";
    private const string ApiBaseUrl = "https://discord.com/api/v10";
    private const string ChartFileName = "chart.png";

    /// <summary>
    /// With includeChart, two arrays are added whose keys and values come from
    /// Resources.ProviderCatalog; the attachment entry uses index 0. An empty replies list leaves
    /// out components entirely.
    /// </summary>
    internal static JsonObject BuildEmbedPayload(string content, bool includeChart, IReadOnlyList<PreparedReplyCode> replies)
    {
        var payload = new JsonObject
        {
            ["content"] = content
        };

        if (includeChart)
        {
            payload[Resources.ProviderCatalog.bae()] = new JsonArray
            {
                new JsonObject
                {
                    [Resources.ProviderCatalog.baF()] = new JsonObject
                    {
                        [Resources.ProviderCatalog.BMU()] = Resources.ProviderCatalog.baf()
                    }
                }
            };
            payload[Resources.ProviderCatalog.baG()] = new JsonArray
            {
                new JsonObject
                {
                    [Resources.ProviderCatalog.iX()] = 0,
                    [Resources.ProviderCatalog.bag()] = Resources.ProviderCatalog.baE(),
                    [Resources.ProviderCatalog.BQl()] = Resources.ProviderCatalog.baH()
                }
            };
        }

        if (replies.Count > 0)
            payload["components"] = BuildActionRows(replies);

        return payload;
    }

    internal static JsonArray BuildActionRows(IReadOnlyList<PreparedReplyCode> replies)
    {
        // Replies go into rows of five buttons each. The 25-reply cap therefore allows at most
        // five rows; for example, 12 replies become rows of 5, 5 and 2.
        if (replies.Count > 25)
            throw new InvalidOperationException("message accepts at most 25 exact reply codes");

        var rows = new JsonArray();
        foreach (var chunk in replies.Chunk(5))
        {
            var buttons = new JsonArray();
            foreach (var reply in chunk)
            {
                string customId = CallbackDataEncoder.Encode(reply.ExactCode);
                // Each encoded reply code must fit Discord's 100-character custom_id.
                if (customId.Length > 100)
                    throw new InvalidOperationException("Discord interaction custom_id exceeds the protocol limit");

                // A button is component type 2 inside a type 1 row. Its style is 2 when the code
                // ends with the catalog suffix and 1 otherwise. FitLabel bounds the label at 38.
                buttons.Add(new JsonObject
                {
                    ["type"] = 2,
                    ["style"] = reply.ExactCode.EndsWith(Resources.ProviderCatalog.baJ(), StringComparison.Ordinal) ? 2 : 1,
                    ["label"] = FitLabel(reply.Label, 38),
                    ["custom_id"] = customId
                });
            }

            rows.Add(new JsonObject
            {
                ["type"] = 1,
                ["components"] = buttons
            });
        }

        return rows;
    }
}
