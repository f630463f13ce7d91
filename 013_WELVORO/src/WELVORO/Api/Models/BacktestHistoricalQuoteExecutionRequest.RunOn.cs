using Messages = Localization.Messages;

namespace WELVORO.Api.Models;

public sealed partial record BacktestHistoricalQuoteExecutionRequest
{
    /// <summary>
    /// A run on another machine reads the default archive there; a cache named by path on this
    /// machine cannot go with it.
    /// </summary>
    internal string? GetRunOnValidationError() =>
        UsesDefaultMassiveArchive ? null : Messages.RunOnProviderNotSupported();
}
