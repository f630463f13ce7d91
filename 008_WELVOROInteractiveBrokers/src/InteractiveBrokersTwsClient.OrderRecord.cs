/*
 * Holds an immutable snapshot of one order inside the TWS client, including its contract id,
 * references, order type, timestamps, expected prices, side, quantity and family and grouping
 * flags. Each value is written once, by the constructor or an init accessor, into a readonly
 * backing field. A changed order therefore has to be a new record, for example one made with a
 * `with` expression, and is never edited in place. Record semantics give value equality over these
 * fields. ToString prints every value in declaration order, each after a label taken from
 * Resources.Messages.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers
{
    /// <summary>
    /// Client for communicating with Interactive Brokers Trader Workstation (TWS) or IB Gateway
    /// </summary>
    public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
    {

        private sealed partial record OrderRecord : IEquatable<OrderRecord>
        {
            /// <summary>
            /// The backing fields are readonly, so only the constructor and the init accessors
            /// below can assign them; a `with` copy sets them through the init accessors.
            /// </summary>
            private readonly int id;

            private readonly long conid;

            private readonly string reference;

            private readonly string label;

            private readonly string comment;

            private readonly ProtoOAOrderType orderKind;

            private readonly long created;

            private readonly bool isUnresolved;

            private readonly long updated;

            private readonly string mutation;

            /// <summary>
            /// ExpectedLimit and ExpectedStop are nullable, so a record can carry one, both or
            /// neither; a missing value prints as empty text in AppendFields.
            /// </summary>
            private readonly double? expectedLimit;

            private readonly double? expectedStop;

            private readonly string side;

            private readonly decimal quantity;

            private readonly bool isRejected;

            private readonly int familyId;

            private readonly int parentId;

            private readonly string role;

            private readonly string ocaGroup;

            private readonly bool transmit;

            private readonly bool closeOnly;

            private readonly string brokerOcaGroup;

            private readonly bool outsideRth;

            /// <summary>
            /// Copies each argument into its property, which writes the matching field. Only the
            /// first fourteen values are required. The rest default to false, zero, empty text,
            /// Transmit true or a null BrokerOcaGroup. OcaGroup and Role therefore start as empty
            /// strings when omitted, while BrokerOcaGroup starts as null. Code that compares these
            /// two group values must handle both forms.
            /// </summary>
            public OrderRecord(int Id, long Conid, string Reference, string Label, string Comment, ProtoOAOrderType Type, long Created, bool Unresolved, long Updated, string Mutation, double? ExpectedLimit, double? ExpectedStop, string Side, decimal Quantity, bool Rejected = false, int FamilyId = 0, int ParentId = 0, string Role = "", string OcaGroup = "", bool Transmit = true, bool CloseOnly = false, string BrokerOcaGroup = null, bool OutsideRth = false)
            {
                this.Id = Id;
                this.Conid = Conid;
                this.Reference = Reference;
                this.Label = Label;
                this.Comment = Comment;
                this.Type = Type;
                this.Created = Created;
                this.Unresolved = Unresolved;
                this.Updated = Updated;
                this.Mutation = Mutation;
                this.ExpectedLimit = ExpectedLimit;
                this.ExpectedStop = ExpectedStop;
                this.Side = Side;
                this.Quantity = Quantity;
                this.Rejected = Rejected;
                this.FamilyId = FamilyId;
                this.ParentId = ParentId;
                this.Role = Role;
                this.OcaGroup = OcaGroup;
                this.Transmit = Transmit;
                this.CloseOnly = CloseOnly;
                this.BrokerOcaGroup = BrokerOcaGroup;
                this.OutsideRth = OutsideRth;
            }

            /// <summary>
            /// Under record semantics, equality also requires both instances to report the same
            /// contract type. Because the record is sealed, this always returns OrderRecord, so
            /// only the field values decide equality.
            /// </summary>
            private Type EqualityContract => typeof(OrderRecord);

            public int Id { get => id; init => id = value; }

            public long Conid { get => conid; init => conid = value; }

            public string Reference { get => reference; init => reference = value; }

            public string Label { get => label; init => label = value; }

            public string Comment { get => comment; init => comment = value; }

            public ProtoOAOrderType Type { get => orderKind; init => orderKind = value; }

            public long Created { get => created; init => created = value; }

            public bool Unresolved { get => isUnresolved; init => isUnresolved = value; }

            public long Updated { get => updated; init => updated = value; }

            public string Mutation { get => mutation; init => mutation = value; }

            public double? ExpectedLimit { get => expectedLimit; init => expectedLimit = value; }

            public double? ExpectedStop { get => expectedStop; init => expectedStop = value; }

            public string Side { get => side; init => side = value; }

            public decimal Quantity { get => quantity; init => quantity = value; }

            public bool Rejected { get => isRejected; init => isRejected = value; }

            public int FamilyId { get => familyId; init => familyId = value; }

            public int ParentId { get => parentId; init => parentId = value; }

            public string Role { get => role; init => role = value; }

            public string OcaGroup { get => ocaGroup; init => ocaGroup = value; }

            public bool Transmit { get => transmit; init => transmit = value; }

            public bool CloseOnly { get => closeOnly; init => closeOnly = value; }

            public string BrokerOcaGroup { get => brokerOcaGroup; init => brokerOcaGroup = value; }

            public bool OutsideRth { get => outsideRth; init => outsideRth = value; }

            /// <summary>
            /// Builds the text in a fixed order: two leading labels, then every field, then one
            /// space and a closing brace. The space is added only when AppendFields returns true,
            /// and it always does, so each output ends with " }".
            /// </summary>
            public override string ToString()
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(Resources.Messages.Pr());
                stringBuilder.Append(Resources.Messages.B());
                // The space separates the last field value from the closing brace.
                if (AppendFields(stringBuilder))
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }

            /// <summary>
            /// Appends each property in declaration order, with a label before every value, and
            /// reports whether anything was written. Reference types are appended directly, and
            /// StringBuilder skips a null string. As a result, a null Reference, Label, Comment,
            /// Mutation, Side, Role, OcaGroup or BrokerOcaGroup leaves nothing between its label
            /// and the next one.
            /// </summary>
            private bool AppendFields(StringBuilder builder)
            {
                // Throws InsufficientExecutionStackException when too little stack remains, so
                // formatting stops before it can cause a stack overflow.
                RuntimeHelpers.EnsureSufficientExecutionStack();
                builder.Append(Resources.Messages.In());
                builder.Append(Id.ToString());
                builder.Append(Resources.Messages.c());
                builder.Append(Conid.ToString());
                builder.Append(Resources.Messages.Mf());
                builder.Append(Reference);
                builder.Append(Resources.Messages.Bq());
                builder.Append(Label);
                builder.Append(Resources.Messages.BR());
                builder.Append(Comment);
                builder.Append(Resources.Messages.PJ());
                // Type prints the enum member name, or the underlying number for a value outside
                // the defined members.
                builder.Append(Type.ToString());
                builder.Append(Resources.Messages.PS());
                builder.Append(Created.ToString());
                builder.Append(Resources.Messages.bv());
                builder.Append(Unresolved.ToString());
                builder.Append(Resources.Messages.Ps());
                builder.Append(Updated.ToString());
                builder.Append(Resources.Messages.PT());
                builder.Append(Mutation);
                builder.Append(Resources.Messages.Pt());
                // Nullable.ToString returns an empty string when no value is present, so a missing
                // limit prints as nothing rather than throwing.
                builder.Append(ExpectedLimit.ToString());
                builder.Append(Resources.Messages.PU());
                builder.Append(ExpectedStop.ToString());
                builder.Append(Resources.Messages.BQ());
                builder.Append(Side);
                builder.Append(Resources.Messages.Mg());
                // Quantity is a decimal and keeps its trailing zeros, so 1.50m prints as "1.50".
                // The output uses the current culture.
                builder.Append(Quantity.ToString());
                builder.Append(Resources.Messages.Pu());
                builder.Append(Rejected.ToString());
                builder.Append(Resources.Messages.PV());
                builder.Append(FamilyId.ToString());
                builder.Append(Resources.Messages.PR());
                builder.Append(ParentId.ToString());
                builder.Append(Resources.Messages.CJ());
                builder.Append(Role);
                builder.Append(Resources.Messages.CL());
                builder.Append(OcaGroup);
                builder.Append(Resources.Messages.Pv());
                builder.Append(Transmit.ToString());
                builder.Append(Resources.Messages.PW());
                builder.Append(CloseOnly.ToString());
                builder.Append(Resources.Messages.Pw());
                // BrokerOcaGroup defaults to null, so when it was never set nothing follows its
                // label.
                builder.Append(BrokerOcaGroup);
                builder.Append(Resources.Messages.bY());
                builder.Append(OutsideRth.ToString());
                // Always returns true because at least the labels have been written, which makes
                // ToString add its trailing space on every call.
                return true;
            }

        }
    }
}
