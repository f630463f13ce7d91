/*
 * Pairs a trading-settings response with the outcome of reading it, as one immutable struct value.
 * Two values are equal when both fields are equal, and the hash code combines the same two fields.
 * ToString wraps the members between localized labels. In default(UserTradingSettingsRead),
 * Settings is null and Outcome holds its default value.
 */
using WELVORO.Execution;

namespace WELVORO.Licensing.Client;

public readonly struct UserTradingSettingsRead : System.IEquatable<UserTradingSettingsRead>
{
    private readonly UserTradingSettingsResponse settings;
    private readonly UserTradingSettingsReadOutcome outcome;

    public UserTradingSettingsRead(UserTradingSettingsResponse Settings, UserTradingSettingsReadOutcome Outcome)
    {
        settings = Settings;
        outcome = Outcome;
    }

    public UserTradingSettingsResponse Settings
    {
        get
        {
            return settings;
        }

        init
        {
            settings = value;
        }
    }

    public UserTradingSettingsReadOutcome Outcome
    {
        get
        {
            return outcome;
        }

        init
        {
            outcome = value;
        }
    }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(Localization.StringTable.Text245());
        if (PrintMembers(builder))
        {
            builder.Append(" ");
        }

        builder.Append(Localization.StringTable.Text135());
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append(Localization.StringTable.Text246());
        // Append(object) writes the settings' ToString result, and writes nothing when Settings is
        // null.
        builder.Append(Settings);
        builder.Append(Localization.StringTable.Text247());
        System.Text.StringBuilder target = builder;
        UserTradingSettingsReadOutcome outcomeValue = Outcome;
        target.Append(outcomeValue.ToString());
        return true;
    }

    public static bool operator !=(UserTradingSettingsRead left, UserTradingSettingsRead right)
    {
        return !(left == right);
    }

    public static bool operator ==(UserTradingSettingsRead left, UserTradingSettingsRead right)
    {
        // A struct can never be null, so == needs no reference check and defers straight to
        // Equals.
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // For example, the settings hash is multiplied by -1521134295 before the outcome hash is
        // added. A null Settings contributes 0, so the result is then just the outcome's hash.
        return System.Collections.Generic.EqualityComparer<UserTradingSettingsResponse>.Default.GetHashCode(settings) * -1521134295 + System.Collections.Generic.EqualityComparer<UserTradingSettingsReadOutcome>.Default.GetHashCode(outcome);
    }

    public override bool Equals(object obj)
    {
        // The type test rejects null and any other type before the unboxing cast runs, so the cast
        // cannot throw.
        return obj is UserTradingSettingsRead && Equals((UserTradingSettingsRead)obj);
    }

    public bool Equals(UserTradingSettingsRead other)
    {
        // The outcome is compared only after the settings match. Two null settings count as equal.
        if (System.Collections.Generic.EqualityComparer<UserTradingSettingsResponse>.Default.Equals(settings, other.settings))
        {
            return System.Collections.Generic.EqualityComparer<UserTradingSettingsReadOutcome>.Default.Equals(outcome, other.outcome);
        }

        return false;
    }

    /// <summary>
    /// Allows "var (settings, outcome) = read;" to unpack both fields in declaration order.
    /// </summary>
    public void Deconstruct(out UserTradingSettingsResponse Settings, out UserTradingSettingsReadOutcome Outcome)
    {
        Settings = this.Settings;
        Outcome = this.Outcome;
    }
}
