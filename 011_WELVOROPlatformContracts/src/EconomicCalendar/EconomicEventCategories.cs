/*
 * Lists the category names an economic event can take, each a lowercase, hyphen-separated string
 * constant. Because these are plain strings rather than an enum, callers compare them by their
 * exact text.
 */
namespace WELVORO.Platform.Contracts.EconomicCalendar;

public static class EconomicEventCategories
{
    public const string CentralBank = "central-bank";
    public const string Consumption = "consumption";
    public const string Employment = "employment";
    public const string Energy = "energy";
    public const string Fiscal = "fiscal";
    public const string Growth = "growth";
    public const string Housing = "housing";
    public const string IncomeAndSpending = "income-and-spending";
    public const string Inflation = "inflation";
    public const string Production = "production";
    public const string Sentiment = "sentiment";
    public const string Trade = "trade";
    /// <summary>
    /// Catch-all category for events that fit none of the named ones.
    /// </summary>
    public const string Other = "other";
}
