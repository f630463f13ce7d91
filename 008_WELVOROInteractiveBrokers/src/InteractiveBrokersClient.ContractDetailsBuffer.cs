namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
{
    /// <summary>
    /// The lists ParseContractDetails fills while it walks a gateway reply: notes, tags, keys and
    /// rejection labels, read back by ParseErrorDetails.
    /// </summary>
    private struct ContractDetailsBuffer
    {
        public List<string> Notes;
        public List<string> Tags;
        public List<string> Keys;
        public List<string> Labels;
    }
}
