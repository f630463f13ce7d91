namespace WELVORO.Api.Models;

/// <summary>A request to run a catalogued UI command.</summary>
public sealed record UiInvokeCommandRequest;
