/*
 * Defines two immutable value types nested in MassiveDataService. SymbolScope pairs a symbol and a
 * security identity with a from/to time range. ArchivePage holds an offset, a length, a record
 * count and a Sha256 string. Each compares by value over all its fields plus an exact-type check,
 * and hashes over the same values, so equal instances hash alike and can act as dictionary or set
 * keys. ToString builds text from resource strings, and Clone copies the fields into a new
 * instance.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Hashing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        private sealed class SymbolScope : IEquatable<SymbolScope>
        {
            /// <summary>
            /// Fields are readonly and set only by the constructors or init accessors, so an
            /// instance never changes after creation and its hash code stays stable.
            /// </summary>
            private readonly string symbol;
            private readonly DateTime fromUtc;
            private readonly DateTime toUtc;
            private readonly string securityIdentity;

            /// <summary>
            /// No validation is done: FromUtc may fall after ToUtc, either string may be null, and
            /// the DateTime Kind is neither checked nor converted.
            /// </summary>
            public SymbolScope(string Symbol, DateTime FromUtc, DateTime ToUtc, string SecurityIdentity)
            {
                symbol = Symbol;
                fromUtc = FromUtc;
                toUtc = ToUtc;
                securityIdentity = SecurityIdentity;
            }
            /// <summary>
            /// Because the class is sealed this is always typeof(SymbolScope), but Equals still
            /// compares it and GetHashCode mixes it in.
            /// </summary>
            private Type EqualityContract => typeof(SymbolScope);

            public string Symbol
            {
                get => symbol;
                init => symbol = value;
            }

            public DateTime FromUtc
            {
                get => fromUtc;
                init => fromUtc = value;
            }

            public DateTime ToUtc
            {
                get => toUtc;
                init => toUtc = value;
            }

            public string SecurityIdentity
            {
                get => securityIdentity;
                init => securityIdentity = value;
            }

            /// <summary>
            /// AppendFields always returns true, so the output is always the leading resource
            /// texts, the fields, one space and a closing brace.
            /// </summary>
            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append(Resources.Messages.jo());
                builder.Append(Resources.Messages.av());
                if (AppendFields(builder))
                    builder.Append(' ');
                builder.Append('}');
                return builder.ToString();
            }

            private bool AppendFields(StringBuilder builder)
            {
                // Throws InsufficientExecutionStackException when the stack is nearly exhausted,
                // instead of overflowing while formatting.
                RuntimeHelpers.EnsureSufficientExecutionStack();
                builder.Append(Resources.Messages.Eo());
                // The object cast picks Append(object), which appends nothing for a null Symbol
                // instead of throwing.
                builder.Append((object)Symbol);
                builder.Append(Resources.Messages.EP());
                // DateTime.ToString() uses the current culture, so this text differs between
                // machines and is unsuitable for parsing or as a key.
                builder.Append(FromUtc.ToString());
                builder.Append(Resources.Messages.Ep());
                builder.Append(ToUtc.ToString());
                builder.Append(Resources.Messages.EQ());
                builder.Append((object)SecurityIdentity);
                return true;
            }

            public static bool operator !=(SymbolScope left, SymbolScope right) => !(left == right);

            /// <summary>
            /// Same reference, including both null, gives true. A null left with a non-null right
            /// gives false. Otherwise Equals handles a null right.
            /// </summary>
            public static bool operator ==(SymbolScope left, SymbolScope right)
            {
                if ((object)left != right)
                    return (object)left != null && left.Equals(right);
                return true;
            }

            public override int GetHashCode()
            {
                // Folds hashes as ((((hT*k+hS)*k+hF)*k+hTo)*k+hId) with k = -1521134295, wrapping
                // on overflow in the default unchecked context. A null string contributes 0.
                return (((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(symbol)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(fromUtc)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(toUtc)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(securityIdentity);
            }

            public override bool Equals(object? obj) => Equals(obj as SymbolScope);

            public bool Equals(SymbolScope? other)
            {
                // Strings compare ordinally and case-sensitively. DateTime equality compares ticks
                // only, so a Utc and a Local value with the same ticks count as equal.
                if ((object)this != other)
                    return (object)other != null && this.EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(symbol, other.symbol) && EqualityComparer<DateTime>.Default.Equals(fromUtc, other.fromUtc) && EqualityComparer<DateTime>.Default.Equals(toUtc, other.toUtc) && EqualityComparer<string>.Default.Equals(securityIdentity, other.securityIdentity);
                return true;
            }

            /// <summary>
            /// Shallow copy. The two strings are shared with the original, which is harmless
            /// because strings are immutable.
            /// </summary>
            public SymbolScope Clone() => new SymbolScope(this);

            private SymbolScope(SymbolScope original)
            {
                symbol = original.symbol;
                fromUtc = original.fromUtc;
                toUtc = original.toUtc;
                securityIdentity = original.securityIdentity;
            }

            /// <summary>
            /// Enables positional deconstruction such as var (symbol, from, to, identity) = scope;
            /// </summary>
            public void Deconstruct(out string Symbol, out DateTime FromUtc, out DateTime ToUtc, out string SecurityIdentity)
            {
                Symbol = this.Symbol;
                FromUtc = this.FromUtc;
                ToUtc = this.ToUtc;
                SecurityIdentity = this.SecurityIdentity;
            }
        }

        private sealed partial class ArchivePage : IEquatable<ArchivePage>
        {
            /// <summary>
            /// Like SymbolScope, these never change after construction, which keeps the hash
            /// stable.
            /// </summary>
            private readonly long offset;
            private readonly int length;
            private readonly int records;
            private readonly string sha256;

            /// <summary>
            /// Nothing rejects a negative Offset, Length or Records, or a null Sha256, so callers
            /// must supply consistent values.
            /// </summary>
            public ArchivePage(long Offset, int Length, int Records, string Sha256)
            {
                offset = Offset;
                length = Length;
                records = Records;
                sha256 = Sha256;
            }

            /// <summary>
            /// Always typeof(ArchivePage) because the class is sealed, yet it is still part of
            /// equality and the hash.
            /// </summary>
            private Type EqualityContract => typeof(ArchivePage);

            public long Offset
            {
                get => offset;
                init => offset = value;
            }

            public int Length
            {
                get => length;
                init => length = value;
            }

            public int Records
            {
                get => records;
                init => records = value;
            }

            public string Sha256
            {
                get => sha256;
                init => sha256 = value;
            }

            /// <summary>
            /// Same layout as SymbolScope.ToString: resource texts, the fields, one always-present
            /// space, then '}'.
            /// </summary>
            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append(Resources.Messages.jP());
                builder.Append(Resources.Messages.av());
                if (AppendFields(builder))
                    builder.Append(' ');
                builder.Append('}');
                return builder.ToString();
            }

            private bool AppendFields(StringBuilder builder)
            {
                RuntimeHelpers.EnsureSufficientExecutionStack();
                builder.Append(Resources.Messages.jp());
                // Numbers are formatted with the current culture, so the text is for display only.
                builder.Append(Offset.ToString());
                builder.Append(Resources.Messages.jQ());
                builder.Append(Length.ToString());
                builder.Append(Resources.Messages.em());
                builder.Append(Records.ToString());
                builder.Append(Resources.Messages.EU());
                // A null Sha256 appends nothing, through the Append(object) overload.
                builder.Append((object)Sha256);
                return true;
            }

            public static bool operator !=(ArchivePage left, ArchivePage right) => !(left == right);

            public static bool operator ==(ArchivePage left, ArchivePage right)
            {
                if ((object)left != right)
                    return (object)left != null && left.Equals(right);
                return true;
            }

            public override int GetHashCode()
            {
                // Same fold as SymbolScope with k = -1521134295: the type, then offset, length,
                // records and sha256, with overflow wrapping.
                return (((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(offset)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(length)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(records)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(sha256);
            }

            public override bool Equals(object? obj) => Equals(obj as ArchivePage);

            public bool Equals(ArchivePage? other)
            {
                // Two pages are equal only if all four fields match exactly. Sha256 strings
                // differing only in letter case make the pages unequal.
                if ((object)this != other)
                    return (object)other != null && this.EqualityContract == other.EqualityContract && EqualityComparer<long>.Default.Equals(offset, other.offset) && EqualityComparer<int>.Default.Equals(length, other.length) && EqualityComparer<int>.Default.Equals(records, other.records) && EqualityComparer<string>.Default.Equals(sha256, other.sha256);
                return true;
            }

            /// <summary>
            /// Returns a new instance holding the same four values. The Sha256 string reference is
            /// shared.
            /// </summary>
            public ArchivePage Clone() => new ArchivePage(this);

            private ArchivePage(ArchivePage original)
            {
                offset = original.offset;
                length = original.length;
                records = original.records;
                sha256 = original.sha256;
            }
        }
    }
}
