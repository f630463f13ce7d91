namespace WELVORO.Api.Models;

/// <summary>The instruments of a portfolio candidate that share one instrument key, with that key.</summary>
public record PortfolioCandidateGroup<TKey, TMembers>(TKey InstrumentKey, TMembers Members);
