namespace App.Conversion;

/// <summary>
/// The identity a broker-history deal carries: its broker, broker account, account currency and
/// instrument, compared whole against the identity its instrument maps to.
/// </summary>
internal readonly record struct BacktestWindow(string BrokerId, string BrokerAccountId, string AccountCurrency, string InstrumentId);
