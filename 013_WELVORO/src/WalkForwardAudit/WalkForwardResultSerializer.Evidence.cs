/*
 * Builds the selection-evidence JSON by serializing the evidence, stripping the listed fields from
 * the top level and from each optimization point, attaching the inner-validation config, and
 * passing the tree to Normalize.
 */
using System.Text.Json.Nodes;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;

namespace WalkForwardAudit;

internal static partial class WalkForwardEvidenceFormatter
{
    public static string BuildEvidenceJson(WalkForwardSelectionEvidence evidence, WalkForwardInnerValidationConfig config)
    {
        // Round-trips through the shared serializer, so the tree holds the same property names and
        // values that serializer writes.
        var root = JsonNode.Parse(WelvoroJsonSerializer.Serialize(evidence))!.AsObject();
        foreach (var removed in new[]
        {
            "shortlist", "sourcePointCount", "shortlistSize", "consideredCombinationCount",
            "discardedCombinationCount", "evaluatorRecoveryRequired", "probabilityOfBacktestOverfitting",
            "performanceDegradation"
        })
        {
            // Keys are matched by exact name, and a key that is absent is simply not removed.
            root.Remove(removed);
        }
        root["innerValidation"] = JsonNode.Parse(WelvoroJsonSerializer.Serialize(config));
        // A missing optimizationPoints key gives null here and throws, so the serialized evidence
        // must contain that array.
        foreach (var point in root["optimizationPoints"]!.AsArray())
        {
            var value = point!.AsObject();
            foreach (var removed in new[] { "sourceTrialId", "evaluatorRecoveryRequired", "holdoutTotalPnL", "holdoutWorstPositionPercent" })
            {
                value.Remove(removed);
            }
        }
        return Normalize(root);
    }
}
