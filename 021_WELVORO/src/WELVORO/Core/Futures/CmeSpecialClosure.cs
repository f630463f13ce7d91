namespace WELVORO.Core.Futures;

/// <summary>A dated closure or modified session that applies to one product group only.</summary>
public sealed record CmeSpecialClosure(CmeProductGroup Group, CmeHoliday Holiday);
