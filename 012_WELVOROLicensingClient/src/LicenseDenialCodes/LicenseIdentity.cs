/*
 * Holds a license authority, a license ID and an installation ID as one unchangeable value with
 * value equality. Two instances are equal only when all three strings match exactly (ordinal,
 * case-sensitive), and they then produce the same hash code. ToString wraps the three values
 * between localized labels. Clone copies the fields through a private copy constructor, and
 * Deconstruct returns them as a tuple.
 */
namespace LicenseDenialCodes;
internal sealed class LicenseIdentity : System.IEquatable<LicenseIdentity>
{
    private readonly string authority;
    private readonly string licenseId;
    private readonly string installationId;

    public LicenseIdentity(string Authority, string LicenseId, string InstallationId)
    {
        authority = Authority;
        this.licenseId = LicenseId;
        this.installationId = InstallationId;
    }

    /// <summary>
    /// Because the class is sealed, this is always typeof(LicenseIdentity), so it adds the same
    /// constant to every hash and the type check in Equals always passes.
    /// </summary>
    private System.Type EqualityContract => typeof(LicenseIdentity);

    public string Authority
    {
        get
        {
            return authority;
        }

        init
        {
            authority = value;
        }
    }

    public string LicenseId
    {
        get
        {
            return licenseId;
        }

        init
        {
            licenseId = value;
        }
    }

    public string InstallationId
    {
        get
        {
            return installationId;
        }

        init
        {
            installationId = value;
        }
    }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(Localization.StringTable.Text241());
        // PrintMembers always returns true, so a space is always written between the last member
        // and the closing text.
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
        // This throws InsufficientExecutionStackException instead of overflowing when the stack is
        // nearly exhausted.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(Localization.StringTable.Text242());
        builder.Append(Authority);
        builder.Append(Localization.StringTable.Text243());
        builder.Append(LicenseId);
        builder.Append(Localization.StringTable.Text244());
        builder.Append(InstallationId);
        return true;
    }

    public static bool operator !=(LicenseIdentity left, LicenseIdentity right)
    {
        return !(left == right);
    }

    /// <summary>
    /// If both sides are the same reference, including both null, the result is true. A null left
    /// side with a non-null right side gives false. Otherwise the comparison goes to Equals, which
    /// returns false when the right side is null.
    /// </summary>
    public static bool operator ==(LicenseIdentity left, LicenseIdentity right)
    {
        if (!ReferenceEquals(left, right))
        {
            if (left is not null)
            {
                return left.Equals(right);
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    public override int GetHashCode()
    {
        // The hash folds each value in turn: the running total is multiplied by -1521134295 and
        // the next value's hash is added. A value that comes earlier is multiplied more times, so
        // swapping the authority and license ID strings changes the hash. Null strings hash to 0.
        return (((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(authority)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(licenseId)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(installationId);
    }

    public override bool Equals(object obj)
    {
        // The "as" cast turns any object that is not a LicenseIdentity into null, so Equals
        // returns false for it.
        return Equals(obj as LicenseIdentity);
    }

    public bool Equals(LicenseIdentity other)
    {
        if (!ReferenceEquals(this, other))
        {
            if (other is not null)
            {
                if (EqualityContract == other.EqualityContract)
                {
                    // EqualityComparer<string>.Default compares ordinally and treats two null
                    // strings as equal. Each field is checked in order and the method stops at the
                    // first mismatch.
                    if (System.Collections.Generic.EqualityComparer<string>.Default.Equals(authority, other.authority))
                    {
                        if (System.Collections.Generic.EqualityComparer<string>.Default.Equals(licenseId, other.licenseId))
                        {
                            return System.Collections.Generic.EqualityComparer<string>.Default.Equals(installationId, other.installationId);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        return true;
    }

    public LicenseIdentity Clone()
    {
        return new LicenseIdentity(this);
    }

    /// <summary>
    /// Copies the three field references into a new instance without going through the public
    /// constructor.
    /// </summary>
    private LicenseIdentity(LicenseIdentity original)
    {
        authority = original.authority;
        licenseId = original.licenseId;
        installationId = original.installationId;
    }

    public void Deconstruct(out string Authority, out string LicenseId, out string InstallationId)
    {
        Authority = this.Authority;
        LicenseId = this.LicenseId;
        InstallationId = this.InstallationId;
    }
}
