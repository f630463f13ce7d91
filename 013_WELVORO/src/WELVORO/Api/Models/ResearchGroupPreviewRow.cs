/*
 * Preview row for a keyed group, with an optional Count and an inclusion flag.
 */
namespace WELVORO.Api.Models;

public sealed record ResearchGroupPreviewRow(
    string Key,
    string Label,
    string Description,
    int? Count,
    bool IsIncluded);
