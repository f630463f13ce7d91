/*
 * Hand-written protobuf messages for asking for, and returning, unrealized PnL per position of one
 * trader account. Each class sizes, writes, parses, merges, clones and compares its fields
 * directly with Google.Protobuf coded streams, so CalculateSize must count exactly the bytes
 * WriteTo emits. Descriptor throws, so any API that needs message reflection cannot be used with
 * these types. The response nests a list of entry messages, each encoded as a length-delimited
 * sub-message.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.CTrader.Api;

public sealed class CTraderGetPositionUnrealizedPnlReq : IMessage<CTraderGetPositionUnrealizedPnlReq>,IMessage,IEquatable<CTraderGetPositionUnrealizedPnlReq>,IDeepCloneable<CTraderGetPositionUnrealizedPnlReq> { 
 /// <summary>
 /// Defaults to payload value 2187, so a freshly built request already carries its type.
 /// </summary>
 public ProtoOAPayloadType PayloadType { get; set; } = (ProtoOAPayloadType)2187;
 public long CtidTraderAccountId { get; set; }
 public MessageDescriptor Descriptor=>throw new NotSupportedException();
 /// <summary>
 /// Each "1 +" is a one-byte tag. PayloadType is skipped only when it equals the enum's zero value,
 /// but the account id is always counted, even when zero. Example: PayloadType 2187 takes two
 /// varint bytes and account id 5 takes one, so the size is (1+2)+(1+1) = 5.
 /// </summary>
 public int CalculateSize(){int size=0; if(PayloadType!=default){ size += 1 + CodedOutputStream.ComputeEnumSize((int)PayloadType);} size += 1 + CodedOutputStream.ComputeInt64Size(CtidTraderAccountId); return size;} 
 /// <summary>
 /// Tags follow protobuf's field-number-shifted-by-three plus wire type: 8 is field 1 varint, 16 is
 /// field 2 varint.
 /// </summary>
 public void WriteTo(CodedOutputStream output){ if(PayloadType!=default){ output.WriteRawTag(8); output.WriteEnum((int)PayloadType);} output.WriteRawTag(16); output.WriteInt64(CtidTraderAccountId);} 
 /// <summary>
 /// Reads until ReadTag returns 0 at end of input. Unknown tags are skipped, and a repeated field
 /// overwrites the earlier value.
 /// </summary>
 public void MergeFrom(CodedInputStream input){ uint tag; while((tag=input.ReadTag())!=0){ switch(tag){ default: input.SkipLastField(); break; case 8: PayloadType=(ProtoOAPayloadType)input.ReadEnum(); break; case 16: CtidTraderAccountId=input.ReadInt64(); break; } } } 
 /// <summary>
 /// Copies every field, zero values included, so this replaces the current values rather than
 /// combining them.
 /// </summary>
 public void MergeFrom(CTraderGetPositionUnrealizedPnlReq other){ if(other==null){ return; } PayloadType=other.PayloadType; CtidTraderAccountId=other.CtidTraderAccountId;} 
 public CTraderGetPositionUnrealizedPnlReq Clone(){ return new CTraderGetPositionUnrealizedPnlReq{PayloadType=PayloadType,CtidTraderAccountId=CtidTraderAccountId};} 
 public bool Equals(CTraderGetPositionUnrealizedPnlReq other){ return other!=null && PayloadType==other.PayloadType && CtidTraderAccountId==other.CtidTraderAccountId;} 
}

public sealed class CTraderPositionUnrealizedPnlEntry : IMessage<CTraderPositionUnrealizedPnlEntry>,IMessage,IEquatable<CTraderPositionUnrealizedPnlEntry>,IDeepCloneable<CTraderPositionUnrealizedPnlEntry> { 
 public long PositionId { get; set; }
 public long GrossUnrealizedPnl { get; set; }
 public long NetUnrealizedPnl { get; set; }
 public MessageDescriptor Descriptor=>throw new NotSupportedException();
 /// <summary>
 /// All three fields are always written, so an empty entry still takes six bytes.
 /// </summary>
 public int CalculateSize(){return 0 + (1 + CodedOutputStream.ComputeInt64Size(PositionId)) + (1 + CodedOutputStream.ComputeInt64Size(GrossUnrealizedPnl)) + (1 + CodedOutputStream.ComputeInt64Size(NetUnrealizedPnl));} 
 /// <summary>
 /// Tags 8, 16 and 24 are fields 1 to 3, all varint.
 /// </summary>
 public void WriteTo(CodedOutputStream output){ output.WriteRawTag(8); output.WriteInt64(PositionId); output.WriteRawTag(16); output.WriteInt64(GrossUnrealizedPnl); output.WriteRawTag(24); output.WriteInt64(NetUnrealizedPnl);} 
 public void MergeFrom(CodedInputStream input){ uint tag; while((tag=input.ReadTag())!=0){ switch(tag){ default: input.SkipLastField(); break; case 8: PositionId=input.ReadInt64(); break; case 16: GrossUnrealizedPnl=input.ReadInt64(); break; case 24: NetUnrealizedPnl=input.ReadInt64(); break; } } } 
 public void MergeFrom(CTraderPositionUnrealizedPnlEntry other){ if(other==null){ return; } PositionId=other.PositionId; GrossUnrealizedPnl=other.GrossUnrealizedPnl; NetUnrealizedPnl=other.NetUnrealizedPnl;} 
 public CTraderPositionUnrealizedPnlEntry Clone(){ return new CTraderPositionUnrealizedPnlEntry{PositionId=PositionId,GrossUnrealizedPnl=GrossUnrealizedPnl,NetUnrealizedPnl=NetUnrealizedPnl};} 
 public bool Equals(CTraderPositionUnrealizedPnlEntry other){ return other!=null && PositionId==other.PositionId && GrossUnrealizedPnl==other.GrossUnrealizedPnl && NetUnrealizedPnl==other.NetUnrealizedPnl;} 
}

public sealed class CTraderGetPositionUnrealizedPnlRes : IMessage<CTraderGetPositionUnrealizedPnlRes>,IMessage,IEquatable<CTraderGetPositionUnrealizedPnlRes>,IDeepCloneable<CTraderGetPositionUnrealizedPnlRes> { 
 public ProtoOAPayloadType PayloadType { get; set; } = (ProtoOAPayloadType)2188;
 public long CtidTraderAccountId { get; set; }
 /// <summary>
 /// Getter-only, so parsing, merging and cloning fill this list in place rather than replacing it.
 /// </summary>
 public List<CTraderPositionUnrealizedPnlEntry> PositionUnrealizedPnl { get; } = new();
 public uint MoneyDigits { get; set; }
 public MessageDescriptor Descriptor=>throw new NotSupportedException();
 /// <summary>
 /// ComputeMessageSize includes each entry's length prefix, matching what WriteMessage emits.
 /// </summary>
 public int CalculateSize(){int size=0; if(PayloadType!=default){ size += 1 + CodedOutputStream.ComputeEnumSize((int)PayloadType);} size += 1 + CodedOutputStream.ComputeInt64Size(CtidTraderAccountId); foreach(var item in PositionUnrealizedPnl){ size += 1 + CodedOutputStream.ComputeMessageSize(item);} size += 1 + CodedOutputStream.ComputeUInt32Size(MoneyDigits); return size;} 
 /// <summary>
 /// Tag 26 is field 3 with the length-delimited wire type, written once per entry in list order.
 /// Tag 32 is field 4.
 /// </summary>
 public void WriteTo(CodedOutputStream output){ if(PayloadType!=default){ output.WriteRawTag(8); output.WriteEnum((int)PayloadType);} output.WriteRawTag(16); output.WriteInt64(CtidTraderAccountId); foreach(var item in PositionUnrealizedPnl){ output.WriteRawTag(26); output.WriteMessage(item);} output.WriteRawTag(32); output.WriteUInt32(MoneyDigits);} 
 /// <summary>
 /// Each tag-26 record becomes a new entry appended to the list, so entries already present are
 /// kept.
 /// </summary>
 public void MergeFrom(CodedInputStream input){ uint tag; while((tag=input.ReadTag())!=0){ switch(tag){ default: input.SkipLastField(); break; case 8: PayloadType=(ProtoOAPayloadType)input.ReadEnum(); break; case 16: CtidTraderAccountId=input.ReadInt64(); break; case 26: var item = new CTraderPositionUnrealizedPnlEntry(); input.ReadMessage(item); PositionUnrealizedPnl.Add(item); break; case 32: MoneyDigits=input.ReadUInt32(); break; } } } 
 /// <summary>
 /// Appends clones of the other list's entries, so the two messages never share entry objects.
 /// </summary>
 public void MergeFrom(CTraderGetPositionUnrealizedPnlRes other){ if(other==null){ return; } PayloadType=other.PayloadType; CtidTraderAccountId=other.CtidTraderAccountId; foreach(var item in other.PositionUnrealizedPnl){ PositionUnrealizedPnl.Add(item.Clone());} MoneyDigits=other.MoneyDigits;} 
 public CTraderGetPositionUnrealizedPnlRes Clone(){ var clone=new CTraderGetPositionUnrealizedPnlRes{PayloadType=PayloadType,CtidTraderAccountId=CtidTraderAccountId,MoneyDigits=MoneyDigits}; foreach(var item in PositionUnrealizedPnl){ clone.PositionUnrealizedPnl.Add(item.Clone());} return clone;} 
 /// <summary>
 /// SequenceEqual compares entries pairwise with their Equals, so order and count must match.
 /// </summary>
 public bool Equals(CTraderGetPositionUnrealizedPnlRes other){ return other!=null && PayloadType==other.PayloadType && CtidTraderAccountId==other.CtidTraderAccountId && PositionUnrealizedPnl.SequenceEqual(other.PositionUnrealizedPnl) && MoneyDigits==other.MoneyDigits;} 
}
