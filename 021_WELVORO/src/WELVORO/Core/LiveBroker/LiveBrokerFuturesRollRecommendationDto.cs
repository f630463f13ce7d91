/*
 * Converts a futures roll recommendation to and from its wire DTO. From maps nested contracts
 * through LiveBrokerFuturesContractDto.From, writes the mode as its enum name and normalizes the
 * timestamp with LiveBrokerFuturesWire.NormalizeUtc. ToRecommendation checks the top-level fields
 * first and parses the mode string back with TryParseRollMode. It then runs each nested contract
 * through ToSpec, so a bad nested contract also throws InvalidDataException.
 */
using WELVORO.Core.Futures;

namespace WELVORO.Core.LiveBroker;

public sealed class LiveBrokerFuturesRollRecommendationDto
{
    public required string ProviderId { get; init; }
    public required string Root { get; init; }
    public required string Exchange { get; init; }
    public required LiveBrokerFuturesContractDto Recommended { get; init; }
    public required List<LiveBrokerFuturesContractDto> Candidates { get; init; }
    public required string ModeUsed { get; init; }
    public required bool RollDue { get; init; }
    public required List<string> Warnings { get; init; }
    public required DateTime GeneratedAtUtc { get; init; }

    /// <summary>
    /// A null recommendation throws ArgumentNullException. ModeUsed is written with ToString, which
    /// is the text that TryParseRollMode must accept later. Warnings and Candidates are copied into
    /// new lists.
    /// </summary>
    public static LiveBrokerFuturesRollRecommendationDto From(FuturesRollRecommendation recommendation)
    {
        ArgumentNullException.ThrowIfNull(recommendation);
        return new LiveBrokerFuturesRollRecommendationDto
        {
            ProviderId = recommendation.ProviderId,
            Root = recommendation.Root,
            Exchange = recommendation.Exchange,
            Recommended = LiveBrokerFuturesContractDto.From(recommendation.Recommended),
            Candidates = recommendation.Candidates.Select(LiveBrokerFuturesContractDto.From).ToList(),
            ModeUsed = recommendation.ModeUsed.ToString(),
            RollDue = recommendation.RollDue,
            Warnings = recommendation.Warnings.ToList(),
            GeneratedAtUtc = LiveBrokerFuturesWire.NormalizeUtc(recommendation.GeneratedAtUtc)
        };
    }

    /// <summary>
    /// The checks follow the order of the fields, and the first failure throws
    /// InvalidDataException. The nested contracts are validated only after all of these top-level
    /// checks pass.
    /// </summary>
    public FuturesRollRecommendation ToRecommendation()
    {
        if (string.IsNullOrWhiteSpace(ProviderId))
        {
            throw new InvalidDataException("providerId is required.");
        }

        if (string.IsNullOrWhiteSpace(Root))
        {
            throw new InvalidDataException("root is required for roll recommendations.");
        }

        if (string.IsNullOrWhiteSpace(Exchange))
        {
            throw new InvalidDataException("exchange is required for roll recommendations.");
        }

        if (Recommended is null)
        {
            throw new InvalidDataException("recommended contract specification is required.");
        }

        if (Candidates is null)
        {
            throw new InvalidDataException("candidates are required (use an empty array when none).");
        }

        // The cap is checked before any candidate is converted. A list of 501 entries fails here
        // without any ToSpec call, while exactly 500 entries are allowed.
        if (Candidates.Count > 500)
        {
            throw new InvalidDataException("roll recommendation contains too many candidates (max 500).");
        }

        if (!LiveBrokerFuturesWire.TryParseRollMode(ModeUsed, out var mode))
        {
            throw new InvalidDataException($"unknown modeUsed '{ModeUsed}'.");
        }

        // Warnings may be empty, but a single null message rejects the whole recommendation.
        if (Warnings is null || Warnings.Any(static w => w is null))
        {
            throw new InvalidDataException("warnings are required and must contain non-null messages.");
        }

        // Only the Kind of the value is tested. A value with Local or Unspecified kind throws even
        // when its clock time is correct.
        if (GeneratedAtUtc.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException("generatedAtUtc must be expressed in UTC (ISO-8601 Z suffix).");
        }

        // Recommended is converted before Candidates, so its errors come first. A null candidate
        // throws its own message, and any candidate that fails ToSpec aborts the whole conversion
        // with no partial result.
        return new FuturesRollRecommendation
        {
            ProviderId = ProviderId,
            Root = Root,
            Exchange = Exchange,
            Recommended = Recommended.ToSpec(),
            Candidates = Candidates.Select(static c => (c ?? throw new InvalidDataException("candidate contract entry is malformed.")).ToSpec()).ToList(),
            ModeUsed = mode,
            RollDue = RollDue,
            Warnings = Warnings.ToList(),
            GeneratedAtUtc = GeneratedAtUtc
        };
    }
}
