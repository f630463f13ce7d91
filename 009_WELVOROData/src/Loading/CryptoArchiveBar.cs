namespace WELVORO.Data.Loading;

/// <summary>One price bar as stored in a crypto archive.</summary>
public sealed record CryptoArchiveBar(long OpenTimeMs, decimal Open, decimal High, decimal Low, decimal Close, decimal Volume);
