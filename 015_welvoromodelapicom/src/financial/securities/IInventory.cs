namespace welvoro.model.api.com.financial.securities
{
    /// <summary>
    /// Account-level cash, exposure and buying power for an agent.
    /// </summary>
    public interface IInventory
    {
        bool IsInitialized { get; }
        string AccountDenomination { get; }
        double AccountValue { get; }

        /// <summary>
        /// This is the value preferable in non-HFT algo trading aimed at minimizing portfolio drawdown and fulfilling a maximum pain threshold.  /Trade size * % maintenence margin required = margin requirement/
        /// </summary>
        double LongMarginReq { get; }  /// <summary>
                                       /// This is the value preferable in non-HFT algo trading aimed at minimizing portfolio drawdown and fulfilling a maximum pain threshold.  /Trade size * % maintenence margin required = margin requirement/
                                       /// </summary>
        double ShortMarginReq { get; }   
        double CashValue { get; }
        double LongValue { get; }
        double ShortValue { get; }
        double ClosedPL { get; }
        double OpenPL { get; }
        double BuyingPower { get; }
        double ShortingPower { get; }

        /// <summary>
        /// Margin requirements are fractions: 1 means fully funded, and the defaults are 1 and USD.
        /// </summary>
        void InitializeAccount(double initialCashValue, string accountDenomination = "USD", double buyMarginReq = 1, double shortMarginReq = 1);
        /// <summary>
        /// Notifies the account that a trade changed this instrument's exposure.
        /// </summary>
        void InstrumentTraded(IInstrument inst);
    }
}
