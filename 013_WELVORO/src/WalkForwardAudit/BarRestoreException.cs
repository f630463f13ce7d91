namespace WalkForwardAudit;

/// <summary>Stored bars that cannot be restored as asked: an unreadable bar or a timeframe finer than the stored one.</summary>
public sealed class BarRestoreException(string message, Exception? inner = null) : Exception(message, inner);
