/*
 * Wire shapes for the strategy host: command name constants, a request carrying a command, an id,
 * an optional strategy name and a raw payload, and a response with nullable slots for hello,
 * health, strategy definitions, and single or portfolio transform results.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Execution;

public static class StrategyHostCommandNames
{
    public const string Health = "health";
    public const string DescribeStrategies = "describe_strategies";
    public const string ValidateStrategy = "validate_strategy";
    public const string TransformSignal = "transform_signal";
    public const string TransformPortfolioSignals = "transform_portfolio_signals";
}

public sealed class StrategyHostRequest
{
    public string Command { get; set; } = string.Empty;

    public string RequestId { get; set; } = string.Empty;

    public string? Strategy { get; set; }

    /// <summary>
    /// The payload is kept as an unparsed JsonElement, so each command can read its own payload
    /// shape.
    /// </summary>
    public JsonElement? Payload { get; set; }
}

public sealed class StrategyHostResponse
{
    public string RequestId { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string? Error { get; set; }

    public StrategyHostHelloPayload? Hello { get; set; }

    public StrategyHostHealthSnapshot? Health { get; set; }

    public List<ManagedStrategyDefinition>? Strategies { get; set; }

    public StrategyTransformResult? Result { get; set; }

    public PortfolioSignalTransformResult? PortfolioResult { get; set; }
}
