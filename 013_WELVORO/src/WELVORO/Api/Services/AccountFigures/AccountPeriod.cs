namespace WELVORO.Api.Services.AccountFigures;

/// <summary>The periods the account figures are measured over: the trading day, the week and the month.</summary>
public enum AccountPeriod
{
    Today,
    Week,
    Month
}
