/*
 * Holds a research group's preview rows and the symbols to add, both empty by default.
 */
namespace WELVORO.Api.Models;

public sealed class ResearchGroupPreviewResponse
{
    public List<ResearchGroupPreviewRow> Rows { get; init; } = new();
    public List<string> SymbolsToAdd { get; init; } = new();
}
