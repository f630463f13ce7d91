namespace WELVORO.Api.Models;

/// <summary>An indicator an algorithm declares, offered as an alert source.</summary>
public sealed record AlgorithmIndicatorInfo;
