/*
 * Packs lists of integer rows into a deduplicated binary form and reads them back, and checks
 * quote ticks and archive manifests, returning a message string for each outcome. The writer
 * stores each distinct row once, followed by one index per row. The reader rebuilds rows from
 * those indices, so equal rows come back as the same shared array. The quote and manifest checks
 * run in a fixed order and return the first message that applies.
 */
using WELVORO.Massive.Models;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Net.WebSockets;
using System.Text.Json;
using System.Net.Http.Json;
using System.Net.Http.Headers;
namespace WELVORO.Massive;

public static partial class MassiveQuoteArchive
{
    private static void WriteIntList(BinaryWriter w,IReadOnlyList<IReadOnlyList<int>> rows)
    {
        // Equal rows, as judged by QuoteGroupComparer, get the id of their first occurrence. For
        // example, rows [1,2], [3], [1,2] give ids 0, 1, 0 and store two groups.
        var groups=new List<IReadOnlyList<int>>();var dictionary=new Dictionary<QuoteGroup,int>(new QuoteGroupComparer());var ids=new Int128[rows.Count];long m=0;
        // The running total m caps the combined row lengths at one million, and each row is capped
        // at 4096 values. The reader checks the same limits.
        for(int i=0;i<rows.Count;i++)
        {m+=rows[i]?.Count??0;if(m>1_000_000L||rows[i]?.Count>4096)throw new InvalidDataException(Resources.Messages.HB());
        var v=new QuoteGroup(rows[i]);if(!dictionary.TryGetValue(v,out var id)){id=groups.Count;dictionary.Add(v,id);groups.Add(rows[i]);}ids[i]=id;}
        // A null row is written with count -1 and no values, so it round-trips as null.
        w.Write(groups.Count);foreach(var v in groups){w.Write(v!=null?v.Count:-1);if(v==null)continue;foreach(var item in v)WriteZigZagInt64(w,item);}WriteIntList(w,ids);
    }
    private static IReadOnlyList<int>[] ReadRows(BinaryReader r,int rowCount)
    {
        // There cannot be more unique groups than rows, so n above rowCount is rejected.
        int n=r.ReadInt32();if(n<0||n>rowCount)throw new InvalidDataException(Resources.Messages.Hb());var unique=new IReadOnlyList<int>[n];long m=0;
        // Each value must fit in an int after zigzag decoding, or the checked cast throws.
        for(int i=0;i<n;i++){int z=r.ReadInt32();if(z<-1||z>4096)throw new InvalidDataException(Resources.Messages.HC());if((m+=Math.Max(z,0))>1_000_000L)throw new InvalidDataException(Resources.Messages.HC());if(z<0)continue;var x=new int[z];for(int k=0;k<z;k++)x[k]=checked((int)ReadZigZagInt64(r));unique[i]=Array.AsReadOnly(x);}
        // Every id must index an existing group. Rows that share an id share one read-only array.
        var rows=new IReadOnlyList<int>[rowCount];var ids=ReadScaledDeltas(r,rowCount);for(int i=0;i<rowCount;i++){if(ids[i]>=n)throw new InvalidDataException(Resources.Messages.Hc());rows[i]=unique[(int)ids[i]];}return rows;
    }
    internal static string GetQuoteIssue(MassiveQuoteTick t) =>GetQuoteIssue(t,Resources.Messages.gW());
    /// <summary>
    /// The checks run in order and the first one that fails picks the message. Prices come before
    /// sizes, then conditions, then indicators.
    /// </summary>
    internal static string GetQuoteIssue(MassiveQuoteTick t,string policy)
    {
        ValidatePolicy(policy);
        if(t.BidPrice==0m||t.AskPrice==0m)return Resources.Messages.Gn();
        if(t.AskPrice<t.BidPrice)return Resources.Messages.GO();
        if(t.BidSize==0L||t.AskSize==0L)return Resources.Messages.Go();
        if(t.Conditions==null||t.Conditions.Count==0)return Resources.Messages.GP();
        if(!MatchesConditions(t.Conditions,policy))return Resources.Messages.Gp();
        return t.Indicators!=null&&t.Indicators.Any(i=>i.ToString()!=Resources.Messages.Kb())?Resources.Messages.GQ():Resources.Messages.GN();
    }
    internal static bool MatchesConditions(IReadOnlyList<int> conditions,string policy)
    {
        // A single condition of 0 or 1 passes under either policy.
        if(conditions!=null&&conditions.Count==1&&conditions[0] is 0 or 1)return true;
        // Only the alternate policy accepts a pair, and only one that combines 0 or 1 with 81, in
        // either order.
        if(policy!=Resources.Messages.Gl()||conditions==null||conditions.Count!=2)return false;
        return (conditions[0] is 0 or 1)&&conditions[1]==81||conditions[0]==81&&(conditions[1] is 0 or 1);
    }
    internal static string ValidatePolicy(string policy)
    {
        // Only two policy values are allowed. Any other throws, and the message names both
        // accepted values.
        if(policy!=Resources.Messages.gW()&&policy!=Resources.Messages.Gl())throw new ArgumentException(Resources.Messages.HD()+policy+Resources.Messages.Hd()+Resources.Messages.gW()+Resources.Messages.HE()+Resources.Messages.Gl()+Resources.Messages.X());
        return policy;
    }
    internal static bool IsArchiveKey(string? objectKey) => objectKey != null && (
        objectKey.StartsWith(Resources.Messages.dC(), StringComparison.Ordinal) ||
        objectKey.StartsWith(Resources.Messages.He(), StringComparison.Ordinal));
    internal static string? DescribeManifest(ArchiveManifest s) { if(s.Records==0L)return null;
        if(s.Sources.Count==0)return Resources.Messages.HF()+s.Generation+Resources.Messages.Hf()+s.Records.ToString(Resources.Messages.DR())+Resources.Messages.HG();
        foreach(var x in s.Sources){if(x.StoredRecords==0L)continue;
        // A source fails if its transport is neither accepted value, its key lacks a known prefix,
        // or Sha256 is not exactly 64 hex digits. Sources with zero stored records are skipped.
        if(x.Transport!=Resources.Messages.dA()&&x.Transport!=Resources.Messages.bK()||!IsArchiveKey(x.ObjectKey)||x.Sha256==null||x.Sha256.Length!=64||!x.Sha256.All(Uri.IsHexDigit))
        return Resources.Messages.HF()+s.Generation+Resources.Messages.Hf()+x.StoredRecords.ToString(Resources.Messages.DR())+Resources.Messages.Hg()+x.CoverageStartUtc.ToString(Resources.Messages.HH())+Resources.Messages.BR()+x.CoverageEndUtc.ToString(Resources.Messages.HH())+Resources.Messages.Hh()+Resources.Messages.HI()+x.Transport+Resources.Messages.Hi();}
        return null;
    }
}
