namespace WELVORO.Api.Models;

/// <summary>One indicator line an algorithm declares, with the declaration text it came from.</summary>
public sealed record AlgorithmDeclaredLineInfo(string Key, string IndicatorDeclaration);
