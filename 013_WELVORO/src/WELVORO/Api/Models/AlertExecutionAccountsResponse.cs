namespace WELVORO.Api.Models;

/// <summary>The accounts an alert's actions may be executed on.</summary>
public sealed record AlertExecutionAccountsResponse;
